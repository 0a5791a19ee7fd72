/*
 * Declares a contract for shaping provisional crown meshes: building adjoin settings for a tooth,
 * fitting a crown's bottom against a comparison mesh, and trimming from a mesh's top, each mesh
 * operation offered for viewer objects or native mesh pointers.
 */
using DentalBaseDotNet;
using System.Runtime.InteropServices;

public interface IProvisionalCrownService {
	/// <summary>
	/// The flag is marshalled as a one-byte value when this method crosses a native interop
	/// boundary.
	/// </summary>
	AdjoinPonticSettings CreateSettingsForDuplicateDenture(DentalData.Tooth tooth, [MarshalAs(UnmanagedType.U1)] bool crownMode);
	void AdjoinPonticBottom(ViewerObject inout_crownViewerObject, ViewerObject compareMesh, Vec3 direction, Vec3 lingualDirection, AdjoinPonticSettings settings);
	unsafe void AdjoinPonticBottom_native(DentalBase.IMesh* crownMesh, DentalBase.IMesh* compareMesh, Vec3 direction, Vec3 lingualDirection, AdjoinPonticSettings settings);
	void RemoveFromTopMesh(ViewerObject viewerObject, float length, Vec3 direction);
	unsafe void RemoveFromTopMesh_native(DentalBase.IMesh* viewerObject, float length, Vec3 direction);
}
