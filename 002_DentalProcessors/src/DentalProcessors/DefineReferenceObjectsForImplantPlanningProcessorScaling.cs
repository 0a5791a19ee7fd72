using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors;

public partial class DefineReferenceObjectsForImplantPlanningProcessor
{
	/// <summary>
	/// Makes the direction object the cylinder of the radius from start to end, as AddReferenceObject
	/// makes one: its mesh is made anew in world coordinates.
	/// </summary>
	private static unsafe void ScaleDirectionObject(ImplantPlanningReferenceDirectionObject directionObject, Vec3 start, Vec3 end, double radius)
	{
		Scene scene = ImplantPlanningHelper.ScenePrimary;
		ViewerObject cylinder = MeshFactoryDotNet.CreateCylinder(scene, start + (end - start) * 0.5, end - start, (float)radius, (float)start.distanceTo(end), DentalData.Config.ApplicationSettings.AddRemoveMeshCreateCylinderSlices, DentalData.Config.ApplicationSettings.AddRemoveMeshCreateCylinderStacks, 1, FeatureLabel.FloatingNoLabel, FeatureLabel.FloatingNoLabel, FeatureLabel.FloatingNoLabel);
		directionObject.SetMesh(IMesh.Copy(cylinder.GetMesh()));
		directionObject.MatrixToWorld = Matrix4.Identity;
		((Viewer)scene).RemoveObject(cylinder, true);
	}
}
