// Stand-in for the CAD host's DentalData.ImplantPlanningToothPart (a tooth part of the implant
// planning: implant, anchor pin, nerve, sleeve ...); not the host's code. Holds the collision state
// that the collision detection sets and reads back; draws nothing.
namespace DentalData
{
    public class ImplantPlanningToothPart : ToothPart
    {
        public ImplantPlanningToothPart(ToothPartType partType, Scene scene)
            : base(partType, scene)
        {
        }

        /// <summary>Set by the collision detection when the part collides with another.</summary>
        public bool IsColliding { get; set; }

        /// <summary>The part keeps its own colour although it collides (the collision was accepted).</summary>
        public bool KeepsOriginalColorEvenOnCollision { get; set; }

        public bool HasAcceptedIntersectionsWithInvasiveParts { get; set; }

        /// <summary>Redraws the part with its collision state: nothing is drawn here.</summary>
        public void UpdateVisualization()
        {
        }
    }
}
