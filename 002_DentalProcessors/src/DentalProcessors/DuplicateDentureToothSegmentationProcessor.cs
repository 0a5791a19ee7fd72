using System;
using System.Collections.Generic;
using System.Linq;

using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalNesting;
using DentalServices;

namespace DentalProcessors
{
	/// <summary>
	/// Processor to generate the segmented tooth part of a generated dental prosthesis in a duplicate denture.
	/// Based on the base-processor function, we don't need as input an impression-mesh, we can also work with a structured mesh, so we can use it for duplicate dentures.
	/// </summary>
	public class DuplicateDentureToothSegmentationProcessor : MultiToothSegmentationProcessor
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public DuplicateDentureToothSegmentationProcessor() : base()
		{
			ControlTypeName = "DentalProcessorControls.DuplicateDenture.DuplicateDentureToothSegmentationProcessorControl";
			m_DongleModuleID = 9;
			SkippingWizardStep_IsAllowedForAllTeeth = false;
		}


		/// <summary>
		/// Return the reconstruction types, for which segmentation must be done before execution is allowed.
		/// </summary>
		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			return new ReconstructionTypeCollection(ReconstructionType.Universal, ReconstructionType.DuplicateDenture, ReconstructionType.TemplateTooth);
		}


		/// <summary>
		/// Returns about if the dongle module with the given ID is required in order to execute this processor -considering only the dongle module ID, and only for the current tooth (return null, if this method can not tell whether the processor can be executed or not directly by checking the dongle module ID)
		/// </summary>
		public override bool? DongleModuleCheckDirect(HashSet<int> activatedModules)
		{
			// This must match the module ID set in the constructor. A null set counts as not
			// activated. This method never returns null.
			if(activatedModules != null && activatedModules.Contains(9))
			{
				return true;
			}

			return false;
		}


		/// <summary>
		/// Get the set of segmented tooth part types.
		/// </summary>
		public override ToothPartTypeCollection GetSegmentedToothPartTypes()
		{
			return new ToothPartTypeCollection(
				ToothPartType.DuplicateDenture
				);
		}


		/// <summary>
		/// Returns if the given tooth is applicable for the sub-processing, and changes the given priority if necessary.
		/// </summary>
		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			if(t != null)
			{
				// teeth of other reconstruction types are only applicable if the duplicate denture workflow is used for them
				if(t.ReconstructionType != ReconstructionType.TemplateTooth)
				{
					if(ProstheticToothSet.UseDuplicateDentureToothWorkflow(t) != true)
					{
						return false;
					}
				}

				// With a jaw selected, teeth of the other jaw and teeth with unknown IsUpper are
				// rejected. This runs before the None check, so a tooth without a reconstruction
				// type is only left undecided (null) when it is on the selected jaw.
				if(_workingOnUpperJaw != null && (t.IsUpper == null || t.IsUpper != _workingOnUpperJaw))
				{
					return false;
				}

				if(t.ReconstructionType == ReconstructionType.None)
				{
					return null;
				}

				if(HasSegmentedToothPartAndGingivaIfRequiredForWizardPriorityCheck(t, true))
				{
					// Already segmented teeth drop to priority 0. The result stays null, so no
					// direct decision is made here.
					toothPriority = 0;
				}
			}

			return null;
		}


		/// <summary>
		/// Returns the teeth to process.
		/// </summary>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			if(ProstheticToothSet.UseDuplicateDentureToothWorkflow(tryTeeth) != true)
			{
				return new List<Tooth>();
			}

			// get the teeth of the base processor
			var returnteeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			// and split it up and only return the teeth on the upper or lower jaw
			var upperteeth = new List<Tooth>();
			var lowerteeth = new List<Tooth>();
			foreach(var t in returnteeth)
			{
				// Teeth with unknown IsUpper belong to neither jaw and are dropped.
				if(t.IsUpper != null)
				{
					if(t.IsUpper == true)
					{
						upperteeth.Add(t);
					}
					else
					{
						lowerteeth.Add(t);
					}
				}
			}

			// Each jaw is checked on its own. A jaw that does not use the duplicate denture
			// workflow contributes no teeth, even if the whole set does.
			if(ProstheticToothSet.UseDuplicateDentureToothWorkflow(upperteeth) != true)
			{
				upperteeth.Clear();
			}

			if(ProstheticToothSet.UseDuplicateDentureToothWorkflow(lowerteeth) != true)
			{
				lowerteeth.Clear();
			}

			// Once a jaw is selected, its teeth are returned whether they are finished or not, and
			// the priority set by the base processor is kept.
			if(_workingOnUpperJaw != null)
			{
				if(_workingOnUpperJaw == true)
				{
					return upperteeth;
				}
				else
				{
					return lowerteeth;
				}
			}

			// The upper jaw is checked before the lower, so when both jaws are unfinished the
			// upper one is returned first. Teeth with skipping active are left out. If all of them
			// skip, All over the empty sequence is true and the jaw counts as finished.
			if(upperteeth.Count > 0 && WhereSkippingWizardStepIsNOTActive(upperteeth).All(HasSegmentedToothPartAndGingivaIfRequiredForWizardPriorityCheck) == false)
			{
				// the upper jaw still has teeth that are not segmented
				priority = HighPriority;
				return upperteeth;
			}

			if(lowerteeth.Count > 0 && WhereSkippingWizardStepIsNOTActive(lowerteeth).All(HasSegmentedToothPartAndGingivaIfRequiredForWizardPriorityCheck) == false)
			{
				// the lower jaw still has teeth that are not segmented
				priority = HighPriority;
				return lowerteeth;
			}

			// if for example only the upper jaw is complete, we want to get the upper jaw segmented
			if(upperteeth.Count > 0 && lowerteeth.Count == 0)
			{
				priority = 0;
				return upperteeth;
			}

			if(lowerteeth.Count > 0 && upperteeth.Count == 0)
			{
				priority = 0;
				return lowerteeth;
			}

			// Both jaws are present and finished, so no teeth are returned. Outside duplicate
			// denture mode, a positive priority from the base is also reset to 0.
			if(Config.ApplicationSettings.DuplicateDentureMode != true && priority > 0)
			{
				priority = 0;
			}

			return new List<Tooth>();
		}


		/// <summary>
		/// Returns a collection of tooth part types, that will be modified by the execution of this processor.
		/// </summary>
		public override ToothPartTypeCollection GetModifiedParts()
		{
			var segmentedparttypes = GetSegmentedToothPartTypes();

			var additionalparttypes = new ToothPartTypeCollection(
				ToothPartType.GeneratorMeshForTooth,
				ToothPartType.FirstImage,
				// dynamic gingiva also for concave areas
				ToothPartType.CombinedGingiva
				);

			var returnlist = segmentedparttypes.Join(additionalparttypes);

			return returnlist;
		}


		/// <summary>
		/// Returns the part types that are affected by this processor - but not in the means of being deleted, but in the means of that the resulting mesh will be adapted to the constructed tooth
		/// </summary>
		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			var returnlist = new ToothPartTypeCollection(
				ToothPartType.CombinedMesh,
				ToothPartType.MiddleImpressionMesh
				);

			return returnlist;
		}


		/// <summary>
		/// Return the tooth part types that are necessary as input for this processor.
		/// </summary>
		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(
				ToothPartType.PrimaryFirstImageForEditingAndVisualization
				);
		}


		/// <summary>
		/// Generates the "GingivaAfterSegmentation" ToothPartType
		/// </summary>
		public override ToothPartType? GenerateGingivaAfterSegmentationPartType(List<Tooth> teeth)
		{
			return ToothPartType.CombinedGingiva;
		}


		/// <summary>
		/// Returns the generation mode that applies to the specified tooth.
		/// </summary>
		public static int GetDuplicateDentureToothGenerationMode(Tooth t)
		{
			int	retValue = Config.ApplicationSettings.DuplicateDentureToothGenerationMode,
				toothParamValue;

			toothParamValue = t.GetConstructionParamAsInteger(ConstructionParam.DuplicateDentureToothGenerationMode, int.MaxValue);
			// The tooth's own construction parameter overrides the application setting.
			// int.MaxValue is the default passed in and means "not set on this tooth". Example:
			// setting 1 with tooth parameter 2 gives 2, and setting 1 with no tooth parameter
			// gives 1. A stored value of exactly int.MaxValue cannot be told apart from unset. t
			// must not be null.
			retValue = (toothParamValue != int.MaxValue)? toothParamValue: retValue;

			return retValue;
		}

		/// <summary>
		/// A value indicating whether to create a segmented margin automatically, in every case.
		/// We don't need a segmented margin if we have an entirely-construced tooth, because there we have no access to the base anyway.
		/// </summary>
		public override bool CreateSegmentedMarginDrawingInterfaceAutomatically
		{
			get { return Config.ApplicationSettings.DuplicateDentureToothGenerationMode != 2; }
		}


		/// <summary>
		/// Returns the construction parameters necessary for the generation of the bottom
		/// </summary>
		public override ConstructionParamCollection GetModifiedConstructionParametersForBottomGeneration()
		{
			var constructionParams = new ConstructionParamCollection(
				ConstructionParam.DesignAbutmentBaseFromMargin,
				ConstructionParam.DesignMarginSearchDirectionX,
				ConstructionParam.DesignMarginSearchDirectionY,
				ConstructionParam.DesignMarginSearchDirectionZ,
				ConstructionParam.DesignMarginSearchMode,
				ConstructionParam.DesignMarginSegmentFactor,
				ConstructionParam.DesignMarginToAntagonistDistance,
				ConstructionParam.DesignVoidOrFullness
				);

			return constructionParams;
		}

		/// <summary>
		/// Return a value indicating whether this tooth may be skipped while tooth segmentation.
		/// </summary>
		/// <returns>Null: no direct info, true: allowed, false: not allowed</returns>
		public override bool? SkippingWizardStep_IsAllowed(Tooth t)
		{
			return base.SkippingWizardStep_IsAllowed(t);
		}

		public override ReconstructionType? UserCanChangeMissingToothToReconstructionType(Tooth t)
		{
			return ReconstructionType.Universal;
		}


		public override bool? ToothShapeMissingInInputMeshMarker_GuessByReconstructionTypeAndImplantType(Tooth t, ToothPart inputPart)
		{
			// Template teeth are always treated as missing from the input mesh, and universal and
			// duplicate denture teeth as present. Other types give no guess (null). t must not be
			// null.
			if(t.ReconstructionType == ReconstructionType.TemplateTooth)
			{
				return true;
			}

			if(t.ReconstructionType == ReconstructionType.Universal || t.ReconstructionType == ReconstructionType.DuplicateDenture)
			{
				return false;
			}

			return null;
		}
	}
}
