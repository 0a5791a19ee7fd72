/*
 * Decides which teeth the virtual tooth extraction step may act on and with what wizard priority,
 * and extracts the active tooth segment. IsAllowedToothForVirtualToothExtraction filters single
 * teeth, by planned jaw in implant planning mode or by reconstruction type otherwise, and
 * IsApplicableTooth delegates to it. GetApplicableTeeth starts from the base class list and then
 * does one of three things: pins the list to a remembered tooth, empties it when implant planning
 * lacks a usable registration, or picks one tooth by its wizard mode parameter and sets the
 * priority. Extract runs on Delete key presses once NoGUIMode has hooked the viewer events.
 */
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DentalProcessors
{
	public partial class VirtualToothExtractionProcessor : CopyAndPasteToothProcessor
	{
		private bool _NoGUIMode;

		/// <summary>
		/// Read together with _wasActiveWithThisTooth in GetApplicableTeeth to pin the result to
		/// that single tooth.
		/// </summary>
		private bool _forceApplicableBecauseReattached;

		private Tooth _wasActiveWithThisTooth;

		/// <summary>
		/// Static, so it is shared across all instances; PrepareAction resets it to null.
		/// </summary>
		private static unsafe CanvasObject* debugCanvas = null;

		public VirtualToothExtractionProcessor()
		{
			_NoGUIMode = false;
			_forceApplicableBecauseReattached = false;
			_wasActiveWithThisTooth = null;
			ControlTypeName = "DentalProcessorControls.CopyAndPasteToothProcessorControl";
		}

		public override bool IsAvailableInImplantPlanning => true;

		public override bool IsAvailableInSurgicalGuideStandaloneMode => true;

		public bool NoGUIMode
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return _NoGUIMode;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				// Handlers are attached or detached only when a scene exists at the moment of the
				// change. True attaches the mouse-up and key-up handlers, and false detaches them.
				_NoGUIMode = value;
				if (GetScene() != null)
				{
					if (value)
					{
						((Viewer)GetScene()).OnMouseUpObject += new OnMouseUpObjectEvent(OnOnMouseUpObject);
						((Viewer)GetScene()).OnViewerKeyUp += new KeyEventHandler(OnOnViewerKeyUp);
					}
					else
					{
						((Viewer)GetScene()).OnMouseUpObject -= new OnMouseUpObjectEvent(OnOnMouseUpObject);
						((Viewer)GetScene()).OnViewerKeyUp -= new KeyEventHandler(OnOnViewerKeyUp);
					}
				}
				GC.KeepAlive(this);
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsAllowedToothForVirtualToothExtraction(Tooth t, ToothPartType targetType)
		{
			// A null tooth is never allowed.
			if (t == null)
			{
				return false;
			}
			// In implant planning mode, only teeth on the jaw selected for planning pass. For any
			// other selection every tooth passes, and the reconstruction-type checks below are
			// skipped.
			if (Config.ApplicationSettings.ImplantPlanningMode && t.Jaw != null && t.Jaw.ImplantPlanningData != null)
			{
				if (t.Jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.UPPER && t.IsUpper == false)
				{
					return false;
				}
				if (t.Jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.LOWER && t.IsUpper == true)
				{
					return false;
				}
				return true;
			}
			// These are the reconstruction types that are accepted when the target part type is a
			// reconstruction.
			ReconstructionTypeCollection reconstructionTypeCollection = new ReconstructionTypeCollection(new ReconstructionType[7]
			{
				ReconstructionType.IMMEDIATE_IMPLANT_PROVISIONAL,
				ReconstructionType.PONTIC_REPLACEMENT,
				ReconstructionType.ANATOMIC_PONTIC_REPLACEMENT,
				ReconstructionType.SOCKET_PRESERVATION,
				ReconstructionType.FOUR_POINTER_IMMEDIATE_TEMPORARY_ARCH,
				ReconstructionType.PONTIC_LOCALIZED,
				ReconstructionType.DENTURE_3D_IMPLANT_PLACEMENT
			});
			// With a reconstruction target, a tooth whose reconstruction type is outside the list
			// above is rejected unless one of the exceptions below applies. Any other combination
			// reaches the final true.
			if (ToothPartTypeCollection.Reconstructions.Contains(targetType) && !reconstructionTypeCollection.Contains(t.ReconstructionType))
			{
				if (ReconstructionTypeCollection.TeethWithReconstructions.Contains(t.ReconstructionType) && ImplantTypeCollection.ImplantPlanningTypesToBeSet.Contains(t.ImplantType))
				{
					return true;
				}
				int wizardMode = (int)t.GetConstructionParam(ConstructionParam.MODE_VIRTUAL_EXTRACTION_IN_WIZARD);
				if (Enum.IsDefined(typeof(VirtualExtractionInWizardMode), wizardMode))
				{
					switch (wizardMode)
					{
					case (int)VirtualExtractionInWizardMode.WizardProvisional:
					case (int)VirtualExtractionInWizardMode.Setup:
					case (int)VirtualExtractionInWizardMode.BiteSplint:
					case (int)VirtualExtractionInWizardMode.SetupRoutineTooth:
					case (int)VirtualExtractionInWizardMode.SpecialCaseNoProvisional:
						return true;
					}
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// No particular reconstruction type is required, so the full collection is returned.
		/// </summary>
		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			ReconstructionTypeCollection all = ReconstructionTypeCollection.All;
			GC.KeepAlive(this);
			return all;
		}

		public unsafe override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			// The tooth is judged with target type NONE. tryTeeth and toothPriority are neither
			// used nor changed.
			bool? result = IsAllowedToothForVirtualToothExtraction(t, ToothPartType.NONE);
			GC.KeepAlive(this);
			return result;
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			Tooth wasActiveWithThisTooth = _wasActiveWithThisTooth;
			// When the reattach flag is set with a remembered tooth, the list is replaced by just
			// that tooth if tryTeeth contains it. Otherwise the base list is returned untouched,
			// and priority keeps the value the base set.
			if (wasActiveWithThisTooth != null && _forceApplicableBecauseReattached)
			{
				if (tryTeeth.Contains(wasActiveWithThisTooth))
				{
					applicableTeeth.Clear();
					applicableTeeth.Add(_wasActiveWithThisTooth);
				}
				GC.KeepAlive(this);
				return applicableTeeth;
			}
			if (Config.ApplicationSettings.ImplantPlanningMode)
			{
				Jaw jaw = null;
				if (applicableTeeth != null && applicableTeeth.Count > 0 && applicableTeeth[0] != null)
				{
					jaw = applicableTeeth[0].Jaw;
				}
				DicomRegistrationInformation dicomRegistrationInformation = null;
				if (jaw != null && jaw.ImplantPlanningData != null)
				{
					dicomRegistrationInformation = jaw.ImplantPlanningData.RegistrationInformation;
				}
				// The jaw comes from the first applicable tooth. The list is emptied unless that
				// jaw exists and either its registration matrix is not identity, or the
				// registration was performed precisely. Without registration information, the
				// jaw's imported-planning flag is used instead, with null counting as false.
				if (jaw == null || !((dicomRegistrationInformation != null) ? (!dicomRegistrationInformation.MatrixOfPerformedRegistration.isIdentity || dicomRegistrationInformation.RegistrationWasPerformedAndWasPrecise) : (jaw.HasImportedImplantPlanningInformationWithPreciseRegistration ?? false)))
				{
					GC.KeepAlive(this);
					return new List<Tooth>();
				}
			}
			Tooth pickedTooth = null;
			// Picks the first tooth whose wizard mode code is 3, 4 or 7. A tooth is skipped when
			// its modified part carries a positive CreatedByCopyAndPaste mesh value.
			foreach (Tooth item in applicableTeeth)
			{
				int wizardMode = (int)item.GetConstructionParam(ConstructionParam.MODE_VIRTUAL_EXTRACTION_IN_WIZARD);
				if (!Enum.IsDefined(typeof(VirtualExtractionInWizardMode), wizardMode))
				{
					continue;
				}
				if (wizardMode != (int)VirtualExtractionInWizardMode.WizardProvisional && wizardMode != (int)VirtualExtractionInWizardMode.Setup && wizardMode != (int)VirtualExtractionInWizardMode.SpecialCaseNoProvisional)
				{
					continue;
				}
				ToothPart partByType = item.GetPartByType(GetModifiedParts());
				if (!(partByType == null))
				{
					int? meshData_Int = ((ViewerObject)partByType).GetMeshData_Int("CreatedByCopyAndPaste");
					if (meshData_Int.GetValueOrDefault() > 0)
					{
						continue;
					}
				}
				pickedTooth = item;
				break;
			}
			bool pickedByProvisionalFallback = false;
			// This is a fallback when no tooth was picked. An immediate-implant-provisional tooth
			// qualifies when its bridge replacement part has not yet been processed by this
			// processor and its mode code is not 6. There is no break, so the last match wins.
			if (Config.ApplicationSettings.ProvisionalPonticExtractInWizard && pickedTooth == null)
			{
				foreach (Tooth provisionalTooth in applicableTeeth)
				{
					if (provisionalTooth.ReconstructionType != ReconstructionType.IMMEDIATE_IMPLANT_PROVISIONAL)
					{
						continue;
					}
					ToothPart toothPart = provisionalTooth[ToothPartType.BRIDGE_REPLACEMENT];
					if (toothPart != null && !toothPart.GetProcessorsUsed(GetType()))
					{
						int provisionalWizardMode = (int)provisionalTooth.GetConstructionParam(ConstructionParam.MODE_VIRTUAL_EXTRACTION_IN_WIZARD);
						if (!Enum.IsDefined(typeof(VirtualExtractionInWizardMode), provisionalWizardMode) || provisionalWizardMode != (int)VirtualExtractionInWizardMode.SetupRoutineTooth)
						{
							pickedTooth = provisionalTooth;
							pickedByProvisionalFallback = true;
						}
					}
				}
			}
			// A picked tooth gets HighPriority, which is raised to 200000 for bite splints or for
			// a fallback pick. For example, a fallback provisional tooth yields priority 200000,
			// and when computing for the wizard, a one-element list.
			if (pickedTooth != null || pickedByProvisionalFallback)
			{
				priority = HighPriority;
				if (ReconstructionTypeCollection.BiteSplints.Contains(pickedTooth.ReconstructionType) || pickedByProvisionalFallback)
				{
					priority = 200000;
				}
				if (CalculateApplicableTeethForWizard == true)
				{
					applicableTeeth.Clear();
					applicableTeeth.Add(pickedTooth);
				}
			}
			else
			{
				// If no tooth was picked, the priority is 0 and the base list is returned
				// unchanged.
				priority = 0;
			}
			GC.KeepAlive(this);
			return applicableTeeth;
		}

		/// <summary>
		/// These parameters are reported as changed by this processor.
		/// </summary>
		public override ConstructionParamCollection GetModifiedConstructionParameters()
		{
			ConstructionParam[] modifiedParameters = new ConstructionParam[5]
			{
				ConstructionParam.NO_EXTRACTION_OF_ANTAGONIST,
				ConstructionParam.SURGICAL_GUIDE_REMOVAL_INDICATOR_USED,
				ConstructionParam.MODE_VIRTUAL_EXTRACTION_IN_WIZARD,
				ConstructionParam.HEALTHYTOOTH_MODIFICATION_MODE,
				ConstructionParam.HEALTHYTOOTH_SEG_TEMPERATURE
			};
			return new ConstructionParamCollection(modifiedParameters);
		}

		public unsafe override void PrepareAction()
		{
			base.PrepareAction();
			if (debugCanvas != null)
			{
				debugCanvas = default(CanvasObject*);
			}
			// In implant planning mode, the viewer-object visibilities meant for this processor
			// are applied to the jaw's modified parts.
			if (Config.ApplicationSettings.ImplantPlanningMode)
			{
				ImplantPlanning.ViewerObjectVisibilities vovs = ImplantPlanning.ViewerObjectVisibilities.VisibleInVirtualToothExtractionProcessor;
				ToothPartTypeCollection modifiedParts = GetModifiedParts();
				ImplantPlanningProcessorBase.ApplyViewerObjectVisibilityForProcessor(GetJaw(), modifiedParts, vovs);
			}
			GC.KeepAlive(this);
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return GetSourceInputParts();
		}

		public void Extract()
		{
			// This does nothing unless there is an active segment and it is segmented. The
			// segment's source scan is passed to the inherited Extract overload.
			if (ActiveSegment != null && ActiveSegment.IsSegmented)
			{
				ToothSegment activeSegment = ActiveSegment;
				Extract((ViewerObject)ActiveSegment.SourceScan, 64, 0, activeSegment);
				GC.KeepAlive(this);
			}
		}

		public static bool? WasToothNumberExtractedFromScanCheckMetaDataAndParam(ToothPart tpScan, int ToothNumber)
		{
			// A null part yields false rather than null.
			if (tpScan == null)
			{
				return false;
			}
			// A scanned-tooth part that this processor has processed counts as extracted when a
			// tooth with the requested number has wizard mode code 6.
			if (tpScan.PartType == ToothPartType.SCANNED_TOOTH && tpScan.GetProcessorsUsed(typeof(VirtualToothExtractionProcessor)))
			{
				bool extractedInWizardMode = false;
				foreach (Tooth tooth in tpScan.Teeth)
				{
					if (tooth.ToothNumber == ToothNumber)
					{
						double constructionParam = tooth.GetConstructionParam(ConstructionParam.MODE_VIRTUAL_EXTRACTION_IN_WIZARD);
						if (!double.IsNaN(constructionParam) && constructionParam == (double)VirtualExtractionInWizardMode.SetupRoutineTooth)
						{
							extractedInWizardMode = true;
						}
					}
				}
				if (extractedInWizardMode)
				{
					return true;
				}
			}
			// The count entry gates the metadata lookup. If it is absent, the default of -1 makes
			// the method return null, and a recorded count with no matching tooth number returns
			// false.
			int? meshData_Int = ((ViewerObject)tpScan).GetMeshData_Int("ModifiedByVirtualToothExtractionProcessor");
			int modifiedToothCount = meshData_Int ?? (-1);
			if (modifiedToothCount > -1)
			{
				for (int i = 0; i < modifiedToothCount; i++)
				{
					string toothNumberKey = "ModifiedByVirtualToothExtractionProcessor_" + (i + 1) + "_" + "ToothNumber";
					int? toothNumberEntry = ((ViewerObject)tpScan).GetMeshData_Int(toothNumberKey);
					int valueOrDefault = toothNumberEntry.GetValueOrDefault();
					if (valueOrDefault > 0 && valueOrDefault == ToothNumber)
					{
						return true;
					}
				}
				return false;
			}
			return null;
		}

		private void OnOnViewerKeyUp(object sender, KeyEventArgs args)
		{
			// Delete extracts the active segment. This handler is wired only while NoGUIMode is
			// true.
			if (args.KeyCode == Keys.Delete)
			{
				Extract();
			}
		}
	}
}
