// Stand-in for the CAD host's angle edit part (DentalData.AngleEditToothPart); not the host's code.
namespace DentalData
{
    public class AngleEditToothPart : ToothPart
    {
        public AngleEditToothPart(Scene scene)
            : base(scene)
        {
        }
    }
}
