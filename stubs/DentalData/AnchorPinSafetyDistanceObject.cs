// Stand-in for the CAD host's DentalData.AnchorPinSafetyDistanceObject (the safety zone of an anchor
// pin); not the host's code.
namespace DentalData
{
    public class AnchorPinSafetyDistanceObject : ImplantPlanningSafetyDistanceObject
    {
        public AnchorPinSafetyDistanceObject(Scene scene)
            : base(ToothPartType.SafetyDistanceOfAnchorPins, scene)
        {
        }
    }
}
