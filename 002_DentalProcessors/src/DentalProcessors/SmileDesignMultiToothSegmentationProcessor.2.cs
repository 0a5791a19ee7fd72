/*
 * Runs multi-tooth segmentation for smile design. It segments border and finishing lines,
 * generates finishing-line gingiva, and reports restorative models as indirectly modified so that
 * they stay available from the start. Teeth are filtered one at a time in IsApplicableTooth and as
 * a set in GetApplicableTeeth. Both read application settings, and both can clear the priority
 * passed by reference to zero without dropping the tooth. Removal from the set happens for teeth
 * without an input part and for teeth carrying an occlusal splint outside the planning modes.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Design;
using DentalData;
using DentalProcessors.EditorControls;
using DentalHelperLib;
using DentalHelperLib.ImplantPlanning;
using System.Linq;
using DentalConfig;

using DentalBaseDotNet;

namespace DentalProcessors
{
	public class SmileDesignMultiToothSegmentationProcessor : MultiToothSegmentationProcessor
	{
		public SmileDesignMultiToothSegmentationProcessor()
		{
			try
			{
				// The numeric module id is passed on as set and not interpreted here.
				this.m_DongleModuleID = 35;
				base.ControlTypeName = "DentalProcessorControls.SmileDesign.SmileDesignMultiToothSegmentationProcessorControl";
			}
			catch
			{
				this.Dispose(true);
				throw;
			}
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			return null;
		}

		public override ToothPartTypeCollection GetSegmentedToothPartTypes()
		{
			return new ToothPartTypeCollection(
				ToothPartType.BorderLine,
				ToothPartType.FinishingLine
			);
		}

		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			// The base result is computed first but returned only at the end, so the checks below
			// can still answer false or lower the priority that the base call set.
			bool? basisResult = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);

			if ((t.ReconstructionType == ReconstructionType.ProstheticTooth) || (t.ReconstructionType == ReconstructionType.IndividualTooth))
			{
				// Individual was not disabled for prosthetic tooth because we do not know yet what they are duplicates or not.
				bool? isDuplicate = ProstheticToothSet.UseDuplicateDentureToothWorkflow(t);
				// GetValueOrDefault treats a null duplicate answer as not a duplicate, so only a
				// definite true excludes the tooth.
				if (isDuplicate.GetValueOrDefault())
				{
					toothPriority = 0;
					return false;
				}
			}

			// Disable Smile Creator with PhysicalModel scan data
			ToothPart inputPart = GetCurrentInputPart(t);
			// A missing input part or one with no triangles makes the tooth inapplicable, whatever
			// the base class said.
			if ((inputPart == null) || (inputPart.TriangleCount == 0))
			{
				return false;
			}
			if (inputPart.PartType == ToothPartType.Antagonist)
			{
				// Antagonist input is allowed only when the setting permits it, and a second
				// setting can also force its priority to zero.
				if (!Config.ApplicationSettings.SmileDesignMultiToothSegmentationAllowedAntagonistAllowed)
				{
					return false;
				}
				if (Config.ApplicationSettings.SmileDesignMultiToothSegmentationAllowedAntagonistHasZeroPriority)
				{
					toothPriority = 0;
				}
			}
			// Outside preoperative planning mode, and also when a segmented part already exists,
			// the tooth stays applicable but gets zero priority.
			if (!Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode)
			{
				toothPriority = 0;
			}
			if (GetSegmentedToothPart(t) != null)
			{
				toothPriority = 0;
			}

			return basisResult;
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			// A null or empty list is returned unchanged and the base class is not asked.
			if ((tryTeeth == null) || (tryTeeth.Count == 0))
			{
				return tryTeeth;
			}

			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			if ((applicableTeeth == null) || (applicableTeeth.Count == 0))
			{
				return applicableTeeth;
			}

			// The setting is checked after the base call, so the base filtering always runs before
			// an empty list is returned.
			if (!Config.ApplicationSettings.SmileDesignMultiToothSegmentationAllowed)
			{
				return new List<Tooth>();
			}

			// The loop walks an array copy because teeth are removed from the list inside it, and
			// removing during enumeration of the list itself would throw.
			Tooth[] applicableTeethCopy = applicableTeeth.ToArray();
			for (int i = 0; i < applicableTeethCopy.Length; i++)
			{
				Tooth applicableTooth = applicableTeethCopy[i];
				ToothPart inputPart = GetCurrentInputPart(applicableTooth);
				if (inputPart == null)
				{
					//^maybe with planning data...
					applicableTeeth.Remove(applicableTooth);
				}
				else
				{
					// Every tooth sharing the input part is scanned, and the tooth removed is the
					// splint-bearing one, not necessarily the tooth being checked; the loop stops
					// at the first removal.
					foreach (Tooth tooth in inputPart.Teeth)
					{
						if (ReconstructionTypeCollection.BiteSplints.Contains(tooth.ReconstructionType))
						{
							// Do not execute if any tooth has an occlusal splint
							if (!Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode && !Config.ApplicationSettings.ExoOrthoMode && ((tooth.ReconstructionType != ReconstructionType.CompleteRestorativeSetup) || (tooth[ToothPartType.BiteSplint] == null)))
							{
								// But do not disable this feature if the complete set-up part contains a bite splint...
								applicableTeeth.Remove(tooth);
								break;
							}
						}
					}
				}
			}
			if (applicableTeeth.Count == 0)
			{
				return applicableTeeth;
			}

			// Outside both modes a positive priority is cleared. Inside them it is kept as soon as
			// one tooth has no segmented part; for example, with three teeth that are all already
			// segmented, the loop ends and priority becomes zero.
			if (priority > 0)
			{
				if (!Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode && !Config.ApplicationSettings.ExoOrthoMode)
				{
					priority = 0;
				}
				else
				{
					foreach (var applicableTooth in applicableTeeth)
					{
						if (GetSegmentedToothPart(applicableTooth) == null)
						{
							//^only when there is no restorative model
							return applicableTeeth;
						}

					}
					priority = 0;
				}
			}

			return applicableTeeth;
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			// Border and finishing lines are listed here as well as among the indirect parts.
			ToothPartTypeCollection segmentedToothPartTypes = GetSegmentedToothPartTypes();
			// Do not set modified models (restorative...) here to make available at the beggining, but instead set is as indirectly modified!
			ToothPartTypeCollection otherToothPartTypes = new ToothPartTypeCollection(
				ToothPartType.LowerPontics,
				ToothPartType.UpperPontics,
				ToothPartType.FinishingLineGingiva
			);
			return segmentedToothPartTypes.Join(otherToothPartTypes);  //use "Join()" otherwise you will loose some TPs
		}

		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			ToothPartTypeCollection directFromThisProcessor = new ToothPartTypeCollection(
				ToothPartType.BorderLine,
				ToothPartType.FinishingLine,
				ToothPartType.InitialPrep
			);
			ToothPartTypeCollection resorativePartsOfRest = ToothPartTypeCollection.RestorativeToothModelsBeforeAdaptation;
			return directFromThisProcessor.Join(resorativePartsOfRest);  //use "Join()" otherwise you will loose some TPs
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(
				ToothPartType.BiteSplint,
				ToothPartType.ScanDataOfJaw,
				ToothPartType.Antagonist,
				ToothPartType.Pontics
			);
		}

		public override ToothPart GetPartForInput(Tooth t)
		{
			//^origin overide
			return base.GetPartForInput(t);
		}

		public override ToothPartType? GenerateGingivaAfterSegmentationPartType(List<Tooth> teeth)
		{
			return ToothPartType.FinishingLineGingiva;
		}

		/// <summary>
		/// Always returns 2; the tooth argument is not read.
		/// </summary>
		public static int GetSmileDesignMultiToothGenerationMode(Tooth t)
		{
			return 2;
		}


		public override bool CreateSegmentedMarginDrawingInterfaceAutomatically
		{
			get
			{
				return false;
			}
		}

		//^p22230
		public override ConstructionParamCollection GetModifiedConstructionParametersForBottomGeneration()
		{
			// A new empty collection is returned on each call.
			ConstructionParamCollection constructionParams = new ConstructionParamCollection();
			return constructionParams;
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}
	}
}
