using DentalBase;
using DentalBaseDotNet;
using DentalConstruction;
using DentalData;

namespace DentalProcessors;

public partial class BoneReductionProfileProcessor
{
	/// <summary>
	/// Reduces the bone to the masks: every corner of the input mesh inside a mask (seen along its
	/// direction, above its bottom and up to its top) is lowered onto the mask's bottom. The reduced
	/// bone becomes the working jaw's bone pillar object, in place of one made before. Aborted
	/// without a mesh or a mask; UserBreak when the user cancels.
	/// </summary>
	public virtual unsafe RetVal RunReduction(ToothPart inputMeshTp, bool IsLowerJaw, AsyncOperationWatchDog watch_dog)
	{
		if (inputMeshTp == null || inputMeshTp.GetMesh() == null || rpc == null || rpc.ReductionMasks.Count == 0)
		{
			return RetVal.Aborted;
		}
		IMesh* reduced = IMesh.Copy(inputMeshTp.GetMesh());
		for (int i = 0; i < reduced->VertexCount; i++)
		{
			if (watch_dog != null && watch_dog.CancellationPending)
			{
				IMesh.Release(reduced);
				return RetVal.UserBreak;
			}
			Vec3 p = inputMeshTp.MatrixToWorld.Mult(reduced->GetVertex(i));
			foreach (ReductionMaskCube mask in rpc.ReductionMasks)
			{
				GingivaMaskEditObject* shape = mask.shapeobj;
				if (shape == null || NativeMethods.ReductionMaskVanishes(shape))
				{
					continue;
				}
				double height = NativeMethods.GetHeight(shape, p);
				if (height > shape->Bottom && height <= shape->Top && NativeMethods.IsInsideOutline(shape, p))
				{
					p -= shape->Arc.Direction * (height - shape->Bottom);
				}
			}
			reduced->SetVertex(i, p);
		}
		RevertReduction(IsLowerJaw ? JawType.Lower : JawType.Upper);
		ToothPart bonePillar = new ToothPart(ToothPartType.ImplantPlanningBonePillarObject, GetScene());
		bonePillar.SetMesh(reduced);
		foreach (Tooth tooth in inputMeshTp.Teeth)
		{
			tooth.AddPart(bonePillar);
		}
		GetScene()?.AddObject(bonePillar);
		return RetVal.OK;
	}
}
