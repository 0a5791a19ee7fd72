/*
 * Lets the user move and rotate prosthetic teeth, held as model builder parts, while a heuristic
 * indicator shows intersections and distances to neighbouring and antagonist teeth. PrepareAction
 * builds the indicator after the base preparation. FinalizeActionForTooth writes each changed
 * tooth's jaw transformation into its mesh and repositions its library model, and FinalizeAction
 * then removes the indicator. A static flag shared by all instances decides whether molars and
 * premolars move in groups, and single-arch denture cases never do. Undo/redo information created
 * in the constructor is released on dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using DentalProcessors.Models.Interface;

namespace DentalProcessors
{
	/// <summary>
	/// Jaw level processor for correcting the placement of prosthetic teeth while indicating intersections.
	/// </summary>
	public class CorrectProstheticToothPlacementProcessor : JawModelingProsthesisProcessor
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="CorrectProstheticToothPlacementProcessor"/> class.
		/// </summary>
		public CorrectProstheticToothPlacementProcessor()
		{
			ControlTypeName = "DentalProcessorControls.CorrectProstheticToothPlacementProcessorControl";
			ModifiesOnlyOnePart = true;
			MultithreadAction = false;
			// This information is used in FinalizeActionForTooth to tell whether a part changed
			// since its backup. Disposing it also removes those backups.
			m_UndoRedoControlInformation = new UndoRedoControlInformation();
			JawMovementAllowed = true;
			m_DongleModuleID = 9;
			m_distanceVisual = null;
		}

		/// <summary>
		/// Removes the distance visual and disposes of the undo/redo information.
		/// </summary>
		private void DisposeVisualsAndUndoInformation()
		{
			// The indicator is taken off its own viewer before the reference is dropped.
			if (m_distanceVisual != null)
			{
				m_distanceVisual.Viewer.RemoveObject(m_distanceVisual, true);
				m_distanceVisual = null;
			}

			DisposeUndoInformation();
		}

		/// <summary>
		/// Disposes of the undo/redo information.
		/// </summary>
		private void DisposeUndoInformation()
		{
			UndoRedoControlInformation info = m_UndoRedoControlInformation;

			// The field is cleared before disposal, so a second call finds null and does nothing.
			m_UndoRedoControlInformation = null;
			if (info != null)
			{
				info.RemoveBackupsAfterUndoRedoControlInformationUsage();
				((IDisposable)info).Dispose();
			}
		}

		/// <summary>
		/// Retrieves the forbidden parts for the implant.
		/// </summary>
		public override ToothPartTypeCollection GetForbiddenParts()
		{
			// Adapted prosthetic bases block this step unless the application setting allows them;
			// when it does, nothing is forbidden.
			if (!DentalData.Config.ApplicationSettings.TotalProsthesisCorrectPlacementAllowWithAdaptedProstheticBase)
			{
				return new ToothPartTypeCollection(ToothPartType.AdaptedProstheticBase);
			}
			return new ToothPartTypeCollection();
		}

		/// <summary>
		/// Prepares the action for the tooth.
		/// </summary>
		public override void PrepareActionForTooth(Tooth t)
		{
			UpdateAxisForTooth(t);
		}

		/// <summary>
		/// Retrieves the input parts for the tooth.
		/// </summary>
		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(ToothPartType.ModelBuilder);
		}

		/// <summary>
		/// Retrieves the modified parts for the tooth.
		/// </summary>
		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.ModelBuilder);
		}

		/// <summary>
		/// Retrieves the modified parts indirectly.
		/// </summary>
		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			// Moving the model builder part also changes the axis data and the prosthetic base.
			ToothPartTypeCollection modifiedPartsIndirectly = new ToothPartTypeCollection(ToothPartType.AxisData, ToothPartType.ProstheticBase);

			return modifiedPartsIndirectly;
		}

		/// <summary>
		/// Retrieves the required reconstruction type.
		/// </summary>
		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			return new ReconstructionTypeCollection(ReconstructionType.ProstheticTooth);
		}

		/// <summary>
		/// Retrieves the modified construction parameters.
		/// </summary>
		public override ConstructionParamCollection GetModifiedConstructionParameters()
		{
			return new ConstructionParamCollection(ConstructionParam.PositionAndRotation);
		}

		/// <summary>
		/// Updates the axes of the prosthetic tooth.
		/// </summary>
		public void UpdateAxisForTooth(Tooth t)
		{
			// The axes are recomputed from the tooth's current part to modify.
			CorrectPlacementProcessorNew.UpdateAxisForTooth(t, GetPartToModify(t));
		}

		/// <summary>
		/// Creates or updates the intersection indicator.
		/// </summary>
		/// <param name="movePosteriorsInBlocks">whether posterior teeth are moved in groups</param>
		public void CreateOrUpdateIntersectionIndicator(bool movePosteriorsInBlocks)
		{
			// Create or update intersection indicator between neighbor or antagonist teeth

			List<Tooth> teeth = new List<Tooth>();

			foreach (Tooth tooth in ApplicableTeeth)
			{
				// When posteriors move in groups, molars and premolars are left out of the
				// indicator. For example, with grouping on, a selection of a premolar and an
				// incisor gives an indicator over the incisor only.
				if (!tooth.ToothNumberIsMolarOrPremolar || !movePosteriorsInBlocks)
				{
					teeth.Add(tooth);
				}
			}

			// The indicator is built on the first call only. Later calls reuse it, replace its
			// tooth list and refresh its data and visuals.
			if (m_distanceVisual == null)
			{
				m_distanceVisual = new HeuristicNeighborAndAntagonistToothIntersectionAndDistanceIndicator((Viewer)GetScene(), teeth, ToothPartType.ModelBuilder);
				// There is no lower limit. The upper limit is the configured maximum intersection
				// tolerated between teeth.
				m_distanceVisual.RangeLimitMin = double.NegativeInfinity;
				m_distanceVisual.RangeLimitMax = DentalData.Config.ApplicationSettings.TotalProsthesisMaximumIntersectionToleranceBetweenTeeth;
				// The static predicate below is passed as the callback that decides which tooth
				// pairs to ignore.
				m_distanceVisual.IgnoreIntersection = IgnoreToothIntersection;
			}
			else
			{
				HeuristicNeighborAndAntagonistToothIntersectionAndDistanceIndicator distanceVisual = m_distanceVisual;

				distanceVisual.Teeth = teeth;
				distanceVisual.UpdateData();
				distanceVisual.UpdateVisuals();
			}
		}

		/// <summary>
		/// Prepares the action.
		/// </summary>
		public override void PrepareAction()
		{
			base.PrepareAction();

			Jaw jaw = GetJaw();

			// Distances to antagonists are shown automatically only in single-arch denture cases.
			if (jaw != null && jaw.IsSingleArchDentureCase)
			{
				AutoShowDistanceToAntagonistsIfRequired();
			}

			// Grouping is worked out from the same jaw, so in single-arch cases the posteriors are
			// always included in the indicator.
			CreateOrUpdateIntersectionIndicator(MovePosteriorsInGroups(jaw));
		}

		/// <summary>
		/// Finalizes the action.
		/// </summary>
		public override void FinalizeAction()
		{
			// Base finalization runs first and the indicator is removed afterwards. The undo
			// information is kept until dispose.
			base.FinalizeAction();
			if (m_distanceVisual != null)
			{
				m_distanceVisual.Viewer.RemoveObject(m_distanceVisual, true);
				m_distanceVisual = null;
			}
		}

		/// <summary>
		/// Finalizes the action for the tooth.
		/// </summary>
		public override void FinalizeActionForTooth(Tooth t)
		{
			ToothPart partInView = GetPartToModify(t);

			if (partInView != null)
			{
				UndoRedoControlInformation undoRedoControlInformation = m_UndoRedoControlInformation;

				// If there is no undo information, or the change state is unknown (null), the part
				// is treated as changed and its mesh is rewritten.
				if (undoRedoControlInformation == null || undoRedoControlInformation.PartChangedSinceBackup(partInView).GetValueOrDefault(true))
				{
					UpdateAxisForTooth(t);
					// The axes are updated before the jaw matrix is written into the mesh, and the
					// library model is placed afterwards to match the moved tooth.
					partInView.ApplyTransformationToMeshUsingJawMatrix();

					ProstheticToothPlacementProcessor.PlaceOriginalProstheticToothLibraryModelAccordingToProstheticTooth(t);

					EnqueueToothPartMeshModifiedEvent(partInView, new OnToothPartChangedEventArgs());
				}

				// These direction entries are cleared for every finalized part, whether it changed
				// or not.
				partInView.ClearMeshData("MesialDirection");
				partInView.ClearMeshData("OcclusalDirection");
			}
		}

		/// <summary>
		/// Retrieves the visible part types.
		/// </summary>
		public ToothPartTypeCollection GetVisiblePartTypes()
		{
			// The visible parts are the jaw scan data plus the model builder helper parts, minus
			// the original library model and the denture scan parts hidden during denture design.
			ToothPartTypeCollection partTypes = (((ToothPartTypeCollection.ScanDataOfJaw.Join(ToothPartTypeCollection.ModelBuilderHelperParts)).Minus(ToothPartType.OriginalProstheticToothLibraryModel)).Minus(ToothPartTypeCollection.DentureScanPartsToBeHiddenDuringDentureDesign));

			return partTypes;
		}

		// Determines whether the whole posterior group is applicable otherwise false.
		// <param name="t">tooth to investigate</param>
		public bool IsWholePosteriorGroupApplicable(Tooth t)
		{
			// A tooth that is not a molar or premolar, or that has no jaw, counts as applicable.
			if (t.ToothNumberIsMolarOrPremolar && (t.Jaw != null))
			{
				// Quadrants 1 and 4 form one side and quadrants 2 and 3 the other, so each group
				// holds the upper and lower posteriors of one side.
				bool rightSide = t.Quadrant == 1 || t.Quadrant == 4;
				List<Tooth> listOfPosteriorsToCheck = new List<Tooth>();

				foreach (Tooth tooth in t.Jaw.Teeth)
				{
					// Only posteriors with a prosthetic tooth reconstruction and at least one
					// model builder part join the group.
					if (tooth.ToothNumberIsMolarOrPremolar && (GetRequiredReconstructionType().Contains(tooth.ReconstructionType) && tooth.GetPartsOfTypes(GetInputParts()).Count > 0))
					{
						if (rightSide)
						{
							if (tooth.Quadrant == 1 || tooth.Quadrant == 4)
							{
								listOfPosteriorsToCheck.Add(tooth);
							}
						}
						else
						{
							if (tooth.Quadrant == 2 || tooth.Quadrant == 3)
							{
								listOfPosteriorsToCheck.Add(tooth);
							}
						}
					}
				}

				int priority = 0;
				// The group is applicable only if the base accepts every tooth in it. For example,
				// 8 candidates with 7 accepted gives false, and an empty group gives true.
				bool wholeGroupIsApplicable = (base.GetApplicableTeeth(listOfPosteriorsToCheck, ref priority).Count == listOfPosteriorsToCheck.Count);

				return wholeGroupIsApplicable;
			}
			return true;
		}

		/// <summary>
		/// Returns the applicable teeth for the given tryTeeth list.
		/// </summary>
		/// <param name="tryTeeth">The list of teeth to try.</param>
		/// <param name="priority">The priority value.</param>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> tryTeethForApplicability = new List<Tooth>();
			bool movePosterions = MovePosteriorsInGroups(GetJaw());

			// Filtering uses two base passes. The first finds the teeth that qualify one by one.
			// Posteriors are then dropped unless their whole side qualifies, and the second pass
			// rechecks the shorter list and sets the final priority.
			foreach (Tooth t in base.GetApplicableTeeth(tryTeeth, ref priority))
			{
				if (!movePosterions || !t.ToothNumberIsMolarOrPremolar || IsWholePosteriorGroupApplicable(t))
				{
					tryTeethForApplicability.Add(t);
				}
			}

			tryTeethForApplicability = base.GetApplicableTeeth(tryTeethForApplicability, ref priority);

			// In the duplicate denture workflow with the hide setting on, the teeth stay
			// applicable but their priority becomes zero.
			if (ProstheticToothSet.UseDuplicateDentureToothWorkflow(tryTeethForApplicability) == true && DentalData.Config.ApplicationSettings.DuplicateDentureHideCorrectProstheticToothPlacementInWizard)
			{
				priority = 0;
			}

			return tryTeethForApplicability;
		}

		public static bool MovePosteriorsInGroups(Jaw jaw)
		{
			// In single-arch denture cases this always overrides the user preference.
			if (jaw != null && jaw.IsSingleArchDentureCase)
			{
				return false;
			}
			return m_MovePosteriorsInGroupsIsDesired;
		}

		/// <summary>
		/// Chain mode always groups posteriors, whatever the preference, except in single-arch
		/// denture cases.
		/// </summary>
		public static bool MovePosteriorsInGroupsForChainMode(Jaw jaw)
		{
			if (jaw != null && jaw.IsSingleArchDentureCase)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// The flag is static, so the preference applies to every instance.
		/// </summary>
		public static void MovePosteriorsInGroupsIsDesired(bool value)
		{
			m_MovePosteriorsInGroupsIsDesired = value;
		}

		public static bool IgnoreToothIntersection(Tooth tooth1, Tooth tooth2)
		{
			int pattern = 0;
			// When both teeth have a known jaw flag, this is true only if they are in the same
			// jaw. An unknown flag falls back to a different default for each tooth.
			bool BridgesHaveTheSameType = (tooth1.IsUpper.GetValueOrDefault(false) == tooth2.IsUpper.GetValueOrDefault(true));
			ToothPart prosTooth1 = tooth1.GetPartByType(ToothPartType.ProstheticBase);
			ToothPart prosTooth2 = tooth2.GetPartByType(ToothPartType.ProstheticBase);

			// Two teeth in the same jaw are ignored if they share one non-null prosthetic base or
			// belong to the same bridge.
			if (prosTooth1 != null && prosTooth1 == prosTooth2)
			{
				pattern = 1;
			}

			ToothList bridge1 = tooth1.GetBridge(false);
			ToothList bridge2 = tooth2.GetBridge(false);
			bool tooth1AndTooth2AreInTheSameBridge = bridge1.AreEqual(bridge2);

			if (BridgesHaveTheSameType && (pattern != 0 || tooth1AndTooth2AreInTheSameBridge))
				return true;

			return false;
		}

		/// <summary>
		/// Disposes of the resources used by the <see cref="CorrectProstheticToothPlacementProcessor"/>.
		/// </summary>
		/// <param name="disposing">True if called from Dispose</param>
		protected override void Dispose(bool disposing)
		{
			// Managed disposal also removes the indicator from the viewer, while the finalizer
			// path releases only the undo information. In both cases the base dispose runs through
			// the finally block.
			if (disposing)
			{
				try
				{
					DisposeVisualsAndUndoInformation();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				try
				{
					DisposeUndoInformation();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}

		private HeuristicNeighborAndAntagonistToothIntersectionAndDistanceIndicator m_distanceVisual = null;

		/// <summary>
		/// Posteriors are grouped by default until MovePosteriorsInGroupsIsDesired changes the
		/// flag.
		/// </summary>
		private static bool m_MovePosteriorsInGroupsIsDesired = true;
	}
}
