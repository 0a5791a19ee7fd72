/*
 * Generates a PostPreparationModel part for a tooth, reusing the EndoMarginProcessor flow with its
 * own part types and a margin control. IsApplicableTooth rejects teeth whose clean preparation
 * input is missing, has a degenerate occlusal axis, has no triangles, is unregistered, or whose
 * jaw needs tilt projection. Remaining teeth are ranked high until the post preparation exists.
 * After generation, FinalizeActionForTooth tags the part as used by this processor and two related
 * ones.
 */
namespace DentalProcessors
{
	using System.Collections.Generic;
	using System.Windows.Media.Media3D;
	using DentalData;
	using static DentalData.Config;
	using DentalConfig;
	using DentalBaseDotNet;
	using DentalHelperLib;
    using DentalNesting;
    using System.Windows;

    public class PostPreparationProcessor : EndoMarginProcessor
	{
		public PostPreparationProcessor()
		{
			ControlTypeName = "DentalProcessorControls.PreparationMarginProcessorControl";
			ModifiesOnlyOnePart = false;
			m_DongleModuleID = 32;
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.PostPreparationModel);
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			// With endo crown design disallowed, every part type is forbidden.
			if (ApplicationSettings.PermitEndoCrownDesign == false)
			{
				return ToothPartTypeCollection.All;
			}
			// Otherwise only an existing crown bottom or endo preparation model is forbidden.
			ToothPartTypeCollection result = new ToothPartTypeCollection(ToothPartType.CrownBottom, ToothPartType.EndoPreparationModel);
			
			return result;
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			ToothPartTypeCollection result = new ToothPartTypeCollection(ToothPartType.PreparationModelClean, ToothPartType.BoneModel, ToothPartType.OppositeTooth);
			
			return result;
		}

		/// <summary>
		/// Returns false to reject a tooth. A tooth that passes every check gets null, with
		/// toothPriority set.
		/// </summary>
		public override bool? IsApplicableTooth(Tooth tooth, List<Tooth> tryTeeth, ref int toothPriority)
		{
			ToothPartType PartTypeToBeGenerated = DetermineGenerateToothPartType(tooth);
			ToothPart TPgenerationPart = tooth.GetPartByType(PartTypeToBeGenerated);
			ToothPart TPinputPart = GetPartForInput(tooth);

			if (TPinputPart is null)
			{
				return false;
			}
			// A NaN, infinite or zero occlusal axis, or an empty mesh, cannot orient or supply the
			// post preparation.
			if (TPinputPart.AxisOcclusal.isNaN_Or_Infinity || TPinputPart.AxisOcclusal.isZeroVector ||
				TPinputPart.TriangleCount == 0)
			{
				return false;
			}

			if (TPinputPart.IsUnregistered == true)
			{ // Do not use unregistered teeth
				return false;
			}

			if (tooth.Jaw != null && tooth.Jaw.TiltProjectRequired == true)
			{
				return false;
			}

			// A tooth without a post preparation yet gets high priority; one that already has it
			// gets 0.
			toothPriority = TPgenerationPart == null ? HighPriority : 0;

			return null;
		}

		public override ToothPartType DetermineGenerateToothPartType(Tooth tooth)
		{
			return ToothPartType.PostPreparationModel;
		}

		public override ToothPartType GetImportedMarginType()
		{
			return ToothPartType.EndoImportedMarginModel;

		}

		public override void FinalizeActionForTooth(Tooth tooth)
		{
			// The base runs first; if it produced no post preparation part, nothing is tagged.
			base.FinalizeActionForTooth(tooth);

			ToothPart part = tooth.GetPartByType(ToothPartType.PostPreparationModel);

			if (part == null)
			{
				return;
			}

			part.SetProcessorsUsed(GetType());
			part.SetProcessorsUsed(typeof(CrownBottomProcessor));
			part.SetProcessorsUsed(typeof(EndoCrownPreparationProcessor));
		}
	}
}
