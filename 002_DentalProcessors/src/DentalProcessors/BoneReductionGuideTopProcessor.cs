/*
 * Specializes the surgical guide top processor for bone reduction guides. It always reports itself
 * as used for bone reduction guide design and names SurgicalBoneReductionGuide as its design
 * result part. It also widens the list of modified parts with the static and moving undercut mask
 * parts. The two jaw-specific subclasses only choose which jaw they serve in a dual-jaw case.
 */
using System.Numerics;
using DentalBase;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalProcessors.Models.Interface;
namespace DentalProcessors
{
	public class BoneReductionGuideTopProcessor : SurgicalGuideTopProcessor
	{
		public override bool IsUsedForBoneReductionGuideDesign
		{
			get
			{
				return true;
			}
		}

		public override ToothPartType GuideDesignResultPartType
		{
			get
			{
				return ToothPartType.SurgicalBoneReductionGuide;
			}
		}

		public override void PrepareAction()
		{
			base.PrepareAction();
		}

		public override void ClearOutput()
		{
			base.ClearOutput();
			ClearParts();
		}

		public override void RemoveAllMasks()
		{
			RemoveBoneReductionMasks();
			base.RemoveAllMasks();
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			// GuideDesignResultPartType here is SurgicalBoneReductionGuide, the same as entry 3,
			// so RemoveDuplictates drops one copy. Unless a subclass overrides it, or the
			// counterpart type repeats another entry, five distinct types remain.
			ToothPartType[] array = new ToothPartType[6]
			{
				default(ToothPartType),
				default(ToothPartType),
				default(ToothPartType),
				default(ToothPartType),
				default(ToothPartType),
				default(ToothPartType)
			};
			ToothPartType guideDesignResultPartType = GuideDesignResultPartType;
			array[0] = guideDesignResultPartType;
			ToothPartType guideDesignResultCounterPartType = GuideDesignResultCounterPartType;
			array[1] = guideDesignResultCounterPartType;
			array[2] = ToothPartType.SurgicalGuideTop;
			array[3] = ToothPartType.SurgicalBoneReductionGuide;
			array[4] = ToothPartType.SurgicalBoneReductionGuideUndercutMask_static;
			array[5] = ToothPartType.SurgicalBoneReductionGuideUndercutMask_moving;
			ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(array);
			toothPartTypeCollection.RemoveDuplictates();
			System.GC.KeepAlive(this);
			return toothPartTypeCollection;
		}

		private void CreateBoneReductionMasks()
		{
		}

		private void RemoveBoneReductionMasks()
		{
		}
	}
}
