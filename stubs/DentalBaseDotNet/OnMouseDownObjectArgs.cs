// Stand-in for the CAD host's arguments of a mouse press on a viewer object (DentalBaseDotNet.OnMouseDownObjectArgs); not the host's code.
namespace DentalBaseDotNet
{
    public class OnMouseDownObjectArgs
    {
        public OnMouseDownObjectArgs(Vec3 collisionPoint)
        {
            CollisionPoint = collisionPoint;
        }

        /// <summary>Where the mouse ray hit the object, in world coordinates.</summary>
        public Vec3 CollisionPoint { get; }
    }
}
