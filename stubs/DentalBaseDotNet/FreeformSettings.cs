// Stand-in for the CAD host's DentalBaseDotNet.FreeformSettings (how the viewer lets the user drag
// objects with the mouse: kind of movement, axis and centre); not the host's code. A value type: it
// is copied on assignment.
namespace DentalBaseDotNet
{
    public struct FreeformSettings
    {
        public FreeformType type;

        /// <summary>Whether the moved objects follow the first one.</summary>
        public bool FixedToFirstObject;

        /// <summary>The axis of a restricted movement.</summary>
        public Vec3 Direction;

        /// <summary>The fixed centre of a rotation.</summary>
        public Vec3 CenterPoint;

        /// <summary>How strongly the brush (or drag) acts with the distance from its centre.</summary>
        public WeightFunction wfnc;

        /// <summary>Whether Direction is in screen or in world coordinates.</summary>
        public FreeformDirectionType DirectionType;

        /// <summary>Whether a drag moves, turns or scales all the objects that may be moved, not only the one grabbed.</summary>
        public bool MoveRotateScaleAll;
    }
}
