using DentalBaseDotNet;

namespace DentalProcessors
{
	public partial class TiltProjectProcessor : ITiltProjectProcessor
	{
		/// <summary>
		/// Whether the given world axis (of +X, +Y, +Z, -X, -Y, -Z) is the one closest to the
		/// direction, i.e. has the largest projection on it; the first axis wins a tie.
		/// </summary>
		public static bool IsDirectionClosestToGivenAxis(Axes axis, Vec3 direction)
		{
			Vec3[] axes = { Vec3.AxisX, Vec3.AxisY, Vec3.AxisZ, -Vec3.AxisX, -Vec3.AxisY, -Vec3.AxisZ };
			int closest = 0;
			for (int i = 1; i < axes.Length; i++)
			{
				if (axes[i].Dot(direction) > axes[closest].Dot(direction))
					closest = i;
			}
			return (int)axis == closest;
		}
	}
}
