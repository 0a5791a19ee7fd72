/*
 * Defines a processor for implant planning data. It reads the prosthesis designer part and reports
 * the radial-offset-dependant parts and the SurgicalGuided parameter as modified. It can also
 * highlight and frame the relevant parts in the scene. Availability is gated twice through
 * DongleLicense: GetForbiddenParts and GetApplicableTeeth each run the check for module 34 once,
 * record the outcome in their own state field and reuse it on later calls. Whether a tooth applies
 * also depends on planning mode, a force-disable setting and the tooth's existing implant output
 * data.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Runtime.ExceptionServices;
using DentalBaseDotNet;
using DentalHelperLib;
using DentalData;
using static DentalData.Config;
using DentalConstruction;

namespace DentalProcessors
{
	public class SurgicalGuideManufacturingParametersProcessor : IProcessor
	{
		/// <summary>
		/// The base is disposed in a finally block, so it is released even if the release step
		/// throws. Managed disposal also goes through ReleaseNativeResources, which is empty.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				try
				{
					ReleaseManagedResources();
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
					ReleaseNativeResources();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}

		private void ReleaseManagedResources()
		{
			ReleaseNativeResources();
		}

		private void ReleaseNativeResources()
		{
		}

		/// <summary>
		/// If any setup step throws, constructed stays false and the base object is disposed before the
		/// exception leaves the constructor.
		/// </summary>
		public SurgicalGuideManufacturingParametersProcessor()
		{
			bool constructed = false;
			try
			{
				// The same module id is passed to DongleActivatorCheckSyncT in GetForbiddenParts
				// and GetApplicableTeeth.
				m_DongleModuleID = 34;
				// Fully qualified control type name, kept as a string on the base.
				base.ControlTypeName = "DentalProcessorControls.SurgicalGuide.SurgicalGuideManufacturingParametersProcessorControl";
				base.JawMovementAllowed = false;
				base.MultithreadAction = false;
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
                    base.Dispose(true);
                }
			}
		}

		/// <summary>
		/// An empty collection means no parts are required.
		/// </summary>
		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection();
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(new ToothPartType[1]
			{
				ToothPartType.PlanningImplantProsthesisDesigner
			});
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return ToothPartTypeCollection.SurgicalGuideManufacturingParametersProcessorRadialOffsetDependantParts;
		}

		/// <summary>
		/// forbiddenPartsCheckState is 0 when unchecked, 1 when failed or in progress, and 2 when
		/// passed. It is set to 1 before the check, so a failed or throwing check makes every later
		/// call return All without checking again. With a missing dongle, the first call reports it
		/// once and returns All, and later calls return All from state 1. With the dongle present,
		/// the state moves to 2 and calls return an empty collection.
		/// </summary>
		public override ToothPartTypeCollection GetForbiddenParts()
		{
			if (DongleLicense.forbiddenPartsCheckState == 0)
			{
				DongleLicense.forbiddenPartsCheckState = 1;
				if (!DongleLicense.DongleActivatorCheckSyncT(34, 0))
				{
                    DongleLicense.ReportMissingDongle();
					return ToothPartTypeCollection.All;
				}
				DongleLicense.forbiddenPartsCheckState = 2;
			}
			else if (DongleLicense.forbiddenPartsCheckState == 1)
			{
				return ToothPartTypeCollection.All;
			}
			return new ToothPartTypeCollection();
		}

		/// <summary>
		/// The gates run in order: planning mode, the licence check, the force-disable setting,
		/// then the base selection. The check keeps its own applicableTeethCheckState, separate
		/// from the forbidden-parts state. It is skipped outside planning mode, so a missing dongle
		/// is reported here only once that mode is on.
		/// </summary>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			if (!ApplicationSettings.ImplantPlanningMode)
			{
				return new List<Tooth>();
			}
			if (DongleLicense.applicableTeethCheckState == 0)
			{
				DongleLicense.applicableTeethCheckState = 1;
				if (!DongleLicense.DongleActivatorCheckSyncT(34, 0))
				{
					DongleLicense.ReportMissingDongle();
					return new List<Tooth>();
				}
				DongleLicense.applicableTeethCheckState = 2;
			}
			else if (DongleLicense.applicableTeethCheckState == 1)
			{
				return new List<Tooth>();
			}
			if (ApplicationSettings.SurgicalGuideSupportedForceAlwaysDisabled)
			{
				return new List<Tooth>();
			}
			return base.GetApplicableTeeth(tryTeeth, ref priority);
		}

		/// <summary>
		/// PrepareAction, FinalizeAction and UndoAction add nothing to the base behaviour.
		/// </summary>
		public override void PrepareAction()
		{
			base.PrepareAction();
		}

		public override void FinalizeAction()
		{
			base.FinalizeAction();
		}

		/// <summary>
		/// Reports SurgicalGuided as the construction parameter this processor modifies.
		/// </summary>
		public override ConstructionParamCollection GetModifiedConstructionParameters()
		{
			return new ConstructionParamCollection(new ConstructionParam[1]
			{
				ConstructionParam.SurgicalGuided
			});
		}

		public override void UndoAction()
		{
			base.UndoAction();
		}

		/// <summary>
		/// Runs only when a jaw is present. Every part of the focused types on each applicable
		/// tooth is collected for zooming, whatever its type. The switch changes display settings
		/// for only a few types and leaves the rest as they are.
		/// </summary>
		public void HighlightActiveParts()
		{
			if (GetJaw() != null)
			{
				List<ViewerObject> activeParts = new List<ViewerObject>();
				foreach (Tooth applicableTooth in base.ApplicableTeeth)
				{
					foreach (ToothPart partsOfType in applicableTooth.GetPartsOfTypes(ToothPartTypeCollection.SurgicalGuideManufacturingParametersFocusedToothParts))
					{
						activeParts.Add(partsOfType);
						switch (partsOfType.PartType)
						{
						// Output data and prosthesis designer parts become fully opaque.
						case ToothPartType.PlanningImplantOutputData:
							partsOfType.Opacity = 1.0;
							break;
						case ToothPartType.PlanningImplantOnlySupport:
							break;
						case ToothPartType.PlanningImplantOnlySupportBoundingBox:
							break;
						case ToothPartType.PlanningImplantOutputDataDebug:
							break;
						case ToothPartType.PlanningImplantOverlapsHullOnly:
							break;
						case ToothPartType.PlanningImplantProsthesisDesigner:
							partsOfType.Opacity = 1.0;
							break;
						case ToothPartType.PlanningImplantPro3ModelDummy:
							break;
						case ToothPartType.PlanningImplantPro3Request:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideGlobalConvexHullForRequest:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideGlobalProlongedConvexHullForRequest:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideSupportNeck:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideGlobalZapfen:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideGlobalZapfenPart:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideSupportSidePiece:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideSupportNeckVisualization:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideSupportCollisionResolvingEqualBound:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideSupportCollisionResolvingEqualBox:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideSupportCollisionResolvingEqualBoundBiggerOverlap:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideOverlap:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideMergeOverlap:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideMergeBottom:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideMergeTop:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideBiggerOverlap:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideMergeOverlapBiggerOverlap:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideMergeBottomBiggerOverlap:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideMergeTopBiggerOverlap:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideSupportTop:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideSupport:
							break;
						// Support clones, support-for-location-visualization parts and
						// non-prolonged global Zapfen parts are drawn at 0.6 opacity.
						case ToothPartType.PlanningImplantSurgicalGuideSupportClone:
							partsOfType.Opacity = 0.6;
							break;
						case ToothPartType.PlanningImplantHolesResolvedLocationVisualization:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideSupportNeckVisualizationLocationVisualization:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideSupportNeckLocationVisualization:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideGlobalZapfenLocationVisualization:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideGlobalZapfenPartLocationVisualization:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideSupportSidePieceLocationVisualization:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideOverlapLocationVisualization:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideGlobalConvexHullForRequestLocationVisualization:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideGlobalProlongedConvexHullForRequestLocationVisualization:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideGlobalConvexHullForRequestLocationVisualizationAntagonistCaseCutter:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideGlobalProlongedConvexHullForRequestLocationVisualizationAntagonistCaseCutter:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideSupportCollisionResolvingEqualBoundLocationVisualization:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideSupportCollisionResolvingEqualBoundBiggerOverlapLocationVisualization:
							break;
						// This visualization is forced visible but nearly transparent at 0.1
						// opacity.
						case ToothPartType.PlanningImplantSurgicalGuideSupportCollisionResolvingEqualBoxLocationVisualization:
							partsOfType.Visible = true;
							partsOfType.Opacity = 0.1;
							break;
						case ToothPartType.PlanningImplantSurgicalGuideOverlapLocationVisualizationReduced:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideOverlapLocationVisualizationReducedMergeBottom:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideOverlapLocationVisualizationReducedMergeOverlap:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideOverlapLocationVisualizationReducedMergeOverlapBiggerOverlap:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideOverlapLocationVisualizationReducedMergeTop:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideOverlapLocationVisualizationReducedBiggerOverlap:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideOverlapLocationVisualizationReducedMergeBottomBiggerOverlap:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideOverlapLocationVisualizationReducedMergeTopBiggerOverlap:
							break;
						case ToothPartType.PlanningImplant3dPrintModelDeviceSimulationCutBase:
							break;
						case ToothPartType.PlanningImplant3dPrintModelDeviceSimulationCutBaseUnclean:
							break;
						case ToothPartType.PlanningImplant3dPrintModelDeviceSimulationCutBaseUncleanRough:
							break;
						case ToothPartType.PlanningImplant3dPrintModelDeviceSimulationLaboratoryOutput:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideSupportForLocationVisualization:
							partsOfType.Opacity = 0.6;
							break;
						case ToothPartType.PlanningImplant3dPrintModelDeviceSimulationCutBaseForPrintingRough:
							break;
						case ToothPartType.PlanningImplant3dPrintModelDeviceSimulationCutBaseForPrinting:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideFinalSupport:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideFinalSupportSelfIntersectionResolved:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideFinalSupportSubtracted:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideFinalSupportSelfIntersectionResolvedLocationVisualizationTop:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideFinalSupportSelfIntersectionResolvedLocationVisualizationBottom:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideFinalSupportLocationVisualization:
							break;
						case ToothPartType.PlanningImplantSurgicalGuideGlobalZapfenNotProlonged:
							partsOfType.Opacity = 0.6;
							break;
						}
					}
				}
				// Zooms to every collected part, then asks for a redraw so the opacity changes
				// appear.
				GetScene().ZoomToObjects(activeParts);
				GetScene().EnforceDrawSoon();
			}
		}

		/// <summary>
		/// Both availability properties return true unconditionally.
		/// </summary>
		public override bool IsAvailableInImplantPlanning
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return true;
			}
		}

		public override bool IsAvailableInSurgicalGuideStandaloneMode
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Returns false for a null tooth, and whenever the tooth has no jaw, no
		/// PlanningImplantOutputData part, or one that is not a PlanningImplant. It returns null,
		/// never true, when IsOutputDataGeneratedForMe is set or the jaw holds imported planning
		/// information with precise registration. A null registration flag counts as false.
		/// </summary>
		public override Nullable<bool> IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			if (t == null)
			{
				return false;
			}
            DentalData.ImplantPlanning.PlanningImplant planningImplant = t[ToothPartType.PlanningImplantOutputData] as DentalData.ImplantPlanning.PlanningImplant;
			if (t.Jaw != null && planningImplant != null)
			{
				if (planningImplant.IsOutputDataGeneratedForMe || (t.Jaw.HasImportedImplantPlanningInformationWithPreciseRegistration ?? false))
				{
					return null;
				}
			}
			return false;
		}
	}
}
