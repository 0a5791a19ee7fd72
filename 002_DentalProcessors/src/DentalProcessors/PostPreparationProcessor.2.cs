/*
 * Processor that generates the PREPARATION_ENDO part from a tooth's input part, relying on the
 * endo margin base to pick a single tooth. IsApplicableTooth rejects a tooth if its input part is
 * missing, has a NaN, infinite or zero occlusal axis, has no triangles or is unregistered, or if
 * its jaw needs a tilt projection. Any other tooth gets a null answer. After each tooth is
 * finished, the new part records this processor, the crown-bottom processor and the endo-crown
 * preparation processor as used.
 */
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalData.Conversion;
using DentalData.CRepresentation;
using DentalData.Model;
using DentalData.Model.Collision;
using DentalData.Model.Design.Shape;
using DentalData.Produce;
using DentalHelperLib.Config;
using DentalServices;
using System;
using System.Collections.Generic;

namespace DentalProcessors
{
	public class PostPreparationProcessor : EndoMarginProcessor
	{
		public PostPreparationProcessor()
		{
			bool flag = false;
			try
			{
				base.ControlTypeName = "DentalProcessorControls.PreparationMarginProcessorControl";
				base.ModifiesOnlyOnePart = false;
				this.m_DongleModuleID = 32;
				flag = true;
			}
			finally
			{
				if (!flag)
				{
					base.Dispose(true);
				}
			}
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
            return new ToothPartTypeCollection(ToothPartType.PREPARATION_ENDO);
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			// With endo-crown design off, every part type is forbidden; otherwise only the endo
			// post or core and abutment post or core parts are.
			if (!ApplicationSettings.PermitEndoCrownDesign)
			{
				ToothPartTypeCollection all = ToothPartTypeCollection.All;
				GC.KeepAlive(this);
				return all;
			}
			ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(ToothPartType.ENDOPOST_OR_CORE, ToothPartType.ABUTMENT_POST_OR_CORE);
			GC.KeepAlive(this);
			return toothPartTypeCollection;
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(ToothPartType.POST_HOLE, ToothPartType.COLLISION_VOLUME, ToothPartType.CORE);
			GC.KeepAlive(this);
			return toothPartTypeCollection;
		}

		public override bool? IsApplicableTooth(Tooth tooth, List<Tooth> tryTeeth, ref int toothPriority)
		{
			// Looks up the part this processor would generate now, so the priority set at the end
			// can depend on whether that part already exists.
			ToothPart partByType = tooth.GetPartByType(this.DetermineGenerateToothPartType(tooth));
			ToothPart partForInput = this.GetPartForInput(tooth);
			if (partForInput == null)
			{
				bool? flag = false;
				bool? result = flag;
				GC.KeepAlive(this);
				return result;
			}
			Vec3 axisOcclusal = partForInput.AxisOcclusal;
			if (axisOcclusal.isNaN_Or_Infinity)
			{
				bool? flag = false;
				bool? result2 = flag;
				GC.KeepAlive(this);
				return result2;
			}
            Vec3 axisOcclusal2 = partForInput.AxisOcclusal;
			if (axisOcclusal2.isZeroVector)
			{
				bool? flag = false;
				bool? result3 = flag;
				GC.KeepAlive(this);
				return result3;
			}
			if (partForInput.TriangleCount == 0)
			{
				bool? flag = false;
				bool? result4 = flag;
				GC.KeepAlive(this);
				return result4;
			}
			// An unknown registration state counts as registered.
			bool? flag2 = partForInput.IsUnregistered;
			if (flag2.GetValueOrDefault(false))
			{
				bool? flag = false;
				bool? result5 = flag;
				GC.KeepAlive(this);
				return result5;
			}
			Jaw jaw = tooth.Jaw;
			// A jaw whose tilt-projection flag is unknown is treated as not needing one.
			if (jaw != null && jaw.TiltProjectRequired.GetValueOrDefault(false))
			{
				bool? flag = false;
				bool? result6 = flag;
				GC.KeepAlive(this);
				return result6;
			}
			// Null leaves the decision open but counts as applicable in GetFirstHighPrioTooth. A
			// tooth without a PREPARATION_ENDO part gets HighPriority, so it is picked ahead of
			// teeth that already have one, which get 0, whenever HighPriority is non-zero.
			toothPriority = ((partByType == null) ? base.HighPriority : 0);
			return null;
		}

		public override ToothPartType DetermineGenerateToothPartType(Tooth tooth)
		{
			return ToothPartType.PREPARATION_ENDO;
		}

		public override void FinalizeActionForTooth(Tooth tooth)
		{
			// The base finalizing runs first; if no PREPARATION_ENDO part exists afterwards,
			// nothing is recorded.
			base.FinalizeActionForTooth(tooth);
			ToothPart partByType = tooth.GetPartByType(ToothPartType.PREPARATION_ENDO);
			if (partByType == null)
			{
				GC.KeepAlive(this);
				return;
			}
			// base.GetType() returns the runtime type, so a derived processor records itself
			// rather than PostPreparationProcessor.
			partByType.SetProcessorsUsed(base.GetType());
			partByType.SetProcessorsUsed(typeof(CrownBottomProcessor));
			partByType.SetProcessorsUsed(typeof(EndoCrownPreparationProcessor));
			GC.KeepAlive(this);
		}
	}
}
