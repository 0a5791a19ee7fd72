// Stand-in for the CAD host's DentalData.AnchorPin (an anchor pin of a surgical guide); not the host's code.
namespace DentalData
{
    public class AnchorPin : ImplantPlanningToothPart
    {
        public AnchorPin(Scene scene)
            : base(ToothPartType.AnchorPin, scene)
        {
        }

        /// <summary>The zone around the pin that other parts must keep clear of, or null.</summary>
        public AnchorPinSafetyDistanceObject SafetyDistanceObject { get; set; }

        /// <summary>The pin is the one the user works on.</summary>
        public bool IsFocused { get; set; }

        /// <summary>A pin loaded from the library, of the given part type (e.g. LoadedAnchorPin).</summary>
        public AnchorPin(ToothPartType partType, Scene scene)
            : base(partType, scene)
        {
        }

        /// <summary>The hull the collision detection tests the pin with, or null.</summary>
        public DentalBaseDotNet.ViewerObject CollisionHullObject_InternalForCollisionDetection { get; set; }

        /// <summary>The first part of the type attached to the pin (directly or further down), or null.</summary>
        public ToothPart GetAssociatedPartOfType(ToothPartType type)
        {
            return ChildObjectsRecursive.Find(o => o is ToothPart part && part.PartType == type) as ToothPart;
        }

        private static int s_PinsMade;

        /// <summary>The pin's key among the planned pins (its number as a text; each pin made gets the next).</summary>
        public string PinIndex { get; set; } = System.Threading.Interlocked.Increment(ref s_PinsMade).ToString();

        /// <summary>The tooth that holds the pin's parts (a tooth of its own, not one of the jaw's).</summary>
        public Tooth ArtificialTooth { get; set; } = new Tooth(0);

        /// <summary>The pin is selected in the planning views.</summary>
        public bool IsSelected { get; set; }
    }
}
