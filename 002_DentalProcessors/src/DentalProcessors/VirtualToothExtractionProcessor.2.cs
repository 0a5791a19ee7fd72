/*
 * Decides which teeth can be virtually extracted and triggers the extraction, building on the
 * copy-and-paste tooth processor it derives from. IsAllowedToothForVirtualToothExtraction is the
 * static check behind IsApplicableTooth. GetApplicableTeeth narrows the base result further,
 * limits implant planning to a registered jaw, auto-selects one tooth for wizard setups and sets
 * the selection priority. Setting NoGUIMode attaches or detaches viewer mouse-up and key-up
 * handlers, so a Delete key-up calls Extract on the active segment.
 * WasToothNumberExtractedFromScanCheckMetaDataAndParam answers from scan metadata, and returns
 * null when the scan holds no record either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalData.ImplantPlanning;
using DentalHelperLib;
using DentalServices;

namespace DentalProcessors;

public partial class VirtualToothExtractionProcessor : CopyAndPasteToothProcessor
{
    /// <summary>
    /// Backing value for NoGUIMode; the setter also changes viewer event subscriptions, so assign
    /// through the property.
    /// </summary>
    private bool _NoGUIMode;
    /// <summary>
    /// Together with _wasActiveWithThisTooth, pins GetApplicableTeeth to that single tooth when
    /// both are set.
    /// </summary>
    private bool _forceApplicableBecauseReattached;
    private Tooth _wasActiveWithThisTooth;
    /// <summary>
    /// Static, so one value is shared by every instance; PrepareAction resets it to null.
    /// </summary>
    private static unsafe CanvasObject* debugCanvas = null;
    
    /// <summary>
    /// If setting the control type name throws, the finally block disposes the base object before
    /// the exception leaves the constructor.
    /// </summary>
    public VirtualToothExtractionProcessor()
    {
        _NoGUIMode = false;
        _forceApplicableBecauseReattached = false;
        _wasActiveWithThisTooth = null;
        bool initialized = false;
        try
        {
            base.ControlTypeName = "DentalProcessorControls.CopyAndPasteToothProcessorControl";
            initialized = true;
        }
        finally
        {
            if (!initialized)
            {
                base.Dispose(true);
            }
        }
    }
    /// <summary>
    /// The processor is offered both in implant planning and in standalone surgical guide mode.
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
    /// Assigning true adds OnOnMouseUpObject and OnOnViewerKeyUp to the scene's viewer events, and
    /// assigning false removes them; with no scene only the field changes. Each true assignment
    /// runs += again, so setting true twice attaches each handler twice.
    /// </summary>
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
            _NoGUIMode = value;
            if (GetScene() != null)
            {
                if (value)
                {
                    Scene scene = GetScene();
                    OnMouseUpObjectEvent mouseUpHandler = OnOnMouseUpObject;
                    ((Viewer)scene).OnMouseUpObject += mouseUpHandler;
                    Scene scene2 = GetScene();
                    KeyEventHandler keyUpHandler = OnOnViewerKeyUp;
                    ((Viewer)scene2).OnViewerKeyUp += keyUpHandler;
                }
                else
                {
                    Scene scene3 = GetScene();
                    OnMouseUpObjectEvent mouseUpHandler2 = OnOnMouseUpObject;
                    ((Viewer)scene3).OnMouseUpObject -= mouseUpHandler2;
                    Scene scene4 = GetScene();
                    KeyEventHandler keyUpHandler2 = OnOnViewerKeyUp;
                    ((Viewer)scene4).OnViewerKeyUp -= keyUpHandler2;
                }
            }
            GC.KeepAlive(this);
        }
    }
    /// <summary>
    /// Returns false for null. In implant planning mode with planning data, a tooth is rejected
    /// only when IsUpper is known and places it on the jaw not selected for planning; otherwise it
    /// is accepted without the reconstruction checks. In all other cases, a reconstruction target
    /// on a tooth whose type is not in the listed set needs either a reconstruction with an implant
    /// type still to be set, or one of five wizard modes. Every other combination returns true,
    /// including teeth whose type is in the list.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool IsAllowedToothForVirtualToothExtraction(Tooth t, ToothPartType targetType)
    {
        if (t == null)
        {
            return false;
        }
        if (Config.ApplicationSettings.ImplantPlanningMode && t.Jaw != null && t.Jaw.ImplantPlanningData != null)
        {
            if (t.Jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.Lower)
            {
                bool? flag = t.IsUpper;
                if (flag.HasValue)
                {
                    flag = t.IsUpper;
                    if (!flag.Value)
                    {
                        return false;
                    }
                }
            }
            if (t.Jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.Upper)
            {
                bool? flag2 = t.IsUpper;
                if (flag2.HasValue)
                {
                    flag2 = t.IsUpper;
                    if (flag2.Value)
                    {
                        return false;
                    }
                }
            }
            return true;

        }
        // List of reconstruction types for virtual tooth extraction
        var forbiddenReconstructionTypes = new ReconstructionTypeCollection
        {
            ReconstructionType.ProvisionalPontic,
            ReconstructionType.BiteSplint,
            ReconstructionType.ProvisionalReconstruction,
            ReconstructionType.ToothPosition,
            ReconstructionType.Setup,
            ReconstructionType.WizardProvisional 
        };

        // If the target type is a reconstruction and the reconstruction type is NOT in the list
        if (ToothPartTypeCollection.Reconstructions.Contains(targetType) && !forbiddenReconstructionTypes.Contains(t.ReconstructionType))
        {
            if (ReconstructionTypeCollection.TeethWithReconstructions.Contains(t.ReconstructionType) && ImplantTypeCollection.ImplantPlanningTypesToBeSet.Contains(t.ImplantType))
            {
                return true;
            }
            // The parameter is cast to int, which drops any fraction; a value outside the enum
            // fails IsDefined and returns false.
            int extractionMode = (int)t.GetConstructionParam(ConstructionParam.VirtualExtractonInWizardMode);
            if (Enum.IsDefined(typeof(VirtualExtractionInWizardMode), extractionMode))
            {
                switch ((VirtualExtractionInWizardMode)extractionMode)
                {
                    case VirtualExtractionInWizardMode.WizardProvisional:
                    case VirtualExtractionInWizardMode.Setup:
                    case VirtualExtractionInWizardMode.SetupRoutineTooth:
                    case VirtualExtractionInWizardMode.BiteSplint:
                    case VirtualExtractionInWizardMode.SpecialCaseNoProvisional:
                        return true;
                    default:
                        return false;
                }
            }
            return false;
        }
        else
        {
            return true;
        }
    }
    /// <summary>
    /// Returns the collection of all reconstruction types, so no reconstruction type excludes a
    /// tooth at this level.
    /// </summary>
    public override ReconstructionTypeCollection GetRequiredReconstructionType()
    {
        var result = ReconstructionTypeCollection.All;
        GC.KeepAlive(this);
        return result;
    }
    /// <summary>
    /// Checks only the tooth itself, with ToothComplete as the target type; the try list and
    /// priority are left untouched.
    /// </summary>
    public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
    {
        var result = IsAllowedToothForVirtualToothExtraction(t, ToothPartType.ToothComplete);
        GC.KeepAlive(this);
        return result;
    }
    /// <summary>
    /// Starts from the base result and narrows it in this order: a pinned reattached tooth, then
    /// the implant planning registration check, then wizard auto-selection, which also sets
    /// priority. If no tooth is auto-selected, the list is returned unchanged and priority becomes
    /// 0.
    /// </summary>
    public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
    {
        // PREPARE STEP (Get valid teeth)
        List<Tooth> tryApplicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

        // If the pinned tooth is not in tryTeeth, the base result is returned as is and none of
        // the later steps run.
        if (_wasActiveWithThisTooth != null && _forceApplicableBecauseReattached)
        {
            if (tryTeeth.Contains(_wasActiveWithThisTooth))
            {
                tryApplicableTeeth.Clear();
                tryApplicableTeeth.Add(_wasActiveWithThisTooth);
            }
            GC.KeepAlive(this);
            return tryApplicableTeeth;
        }

        // Special case for implant planning: We disable for the non-planned jaw
        if (Config.ApplicationSettings.ImplantPlanningMode)
        {
            Jaw jaw;
            // Only the jaw of the first applicable tooth is checked, and the result applies to the
            // whole list.
            if (tryApplicableTeeth != null && tryApplicableTeeth.Count > 0 && tryApplicableTeeth[0] != null)
            {
                jaw = tryApplicableTeeth[0].Jaw;
            }
            else
            {
                jaw = null;
            }
            DicomRegistrationInformation data;
            if (jaw != null && jaw.ImplantPlanningData != null)
            {
                data = jaw.ImplantPlanningData.RegistrationInformation;
            }
            else
            {
                data = null;
            }
            // The list is empty when there is no jaw. It is also empty when registration data is
            // missing and the imported-information flag is false or null. Finally, it is empty
            // when the matrix is identity and the registration was not performed precisely. A
            // non-identity matrix always passes.
            if (jaw == null || (data == null ? jaw.HasImportedImplantPlanningInformationWithPreciseRegistration != true : !(data.MatrixOfPerformedRegistration.isIdentity && data.RegistrationWasPerformedAndWasPrecise) && data.MatrixOfPerformedRegistration.isIdentity))
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }
        }


        // USE STEP (Auto Select tooth to be virtually extracted)
        // In Wizard initial Setup: Auto-Select the tooth whose part has not been created by copy and paste yet
        Tooth t = null;
        // Takes the first tooth whose wizard mode is 3, 4 or 7 and whose modified part is missing
        // or lacks a positive CreatedByCopyAndPaste. A missing value is null, and null > 0 is
        // false, so that part counts as not yet copied.
        foreach (Tooth x in tryApplicableTeeth)
        {
            int extractionMode = (int)x.GetConstructionParam(ConstructionParam.VirtualExtractonInWizardMode);
            if (Enum.IsDefined(typeof(VirtualExtractionInWizardMode), extractionMode) && (extractionMode == 4 || extractionMode == 3 || extractionMode == 7))
            {
                ToothPart partByType = x.GetPartByType(GetModifiedParts());
                if (partByType == null || !(partByType.GetMeshData_Int("CreatedByCopyAndPaste") > 0))
                {
                    t = x;
                    break;
                }
            }
        }

        // Added code to auto-extract setup or provisional discolourations, which have been automatically generated (teeth may have discolourations below them)
        bool hasSetupOrProvisionalPonticDiscolouration = false;
        // Runs only when no wizard tooth was found. The loop has no break, so among several
        // matching provisional pontic teeth the last one in the list is chosen.
        if (Config.ApplicationSettings.ProvisionalPonticExtractInWizard)
        {
            if (t == null)
            {
                foreach (Tooth tooth in tryApplicableTeeth)
                {
                    if (tooth.ReconstructionType == ReconstructionType.ProvisionalPontic)
                    {
                        ToothPart discolouration = tooth[ToothPartType.DiscolourationAbove];
                        if (discolouration != null && !discolouration.GetProcessorsUsed(GetType()))
                        {
                            int tooth_construction_param = (int)tooth.GetConstructionParam(ConstructionParam.VirtualExtractonInWizardMode);
                            if (!Enum.IsDefined(typeof(VirtualExtractionInWizardMode), tooth_construction_param) || tooth_construction_param != 6)
                            {
                                t = tooth;
                                hasSetupOrProvisionalPonticDiscolouration = true;
                            }

                        }
                    }
                }
            }
        }

        if (t != null)
        {
            // Finally, add this tooth to the applicable teeth
            priority = HighPriority;

            // For bite splints and discolouration picks, the priority 200000 replaces
            // HighPriority.
            if (ReconstructionTypeCollection.BiteSplints.Contains(t.ReconstructionType)
                || hasSetupOrProvisionalPonticDiscolouration
            )
            {
                priority = 200000;
            }

            // Only during wizard calculation does the list shrink to the chosen tooth; otherwise
            // the full list is returned with the raised priority.
            if (CalculateApplicableTeethForWizard == true)
            {
                tryApplicableTeeth.Clear();
                tryApplicableTeeth.Add(t);
            }
        }
        else
        {
            priority = 0;
        }
        GC.KeepAlive(this);
        return tryApplicableTeeth;
    }
    /// <summary>
    /// A new collection is built on each call.
    /// </summary>
    public override ConstructionParamCollection GetModifiedConstructionParameters()
    {
        // Tell the application what we changed
        var parameters = new[]
        {
            ConstructionParam.DisableDVAAConsiderationForProcessorAutomation,
            ConstructionParam.FinalizationModeEnabled,
            ConstructionParam.VirtualExtractonInWizardMode,
            ConstructionParam.WizardMode,
            ConstructionParam.ProcessorFlags
        };
        return new ConstructionParamCollection(parameters);
    }
    /// <summary>
    /// Clears the static canvas for all instances. In implant planning mode, it also applies this
    /// processor's viewer visibility to the jaw's modified parts.
    /// </summary>
    public unsafe override void PrepareAction()
    {
        // Call base
        base.PrepareAction();
        // Reset the debug canvas
        if (debugCanvas != null)
        {
            debugCanvas = null;
        }
        // Implant planning visualization
        if (Config.ApplicationSettings.ImplantPlanningMode)
        {
            ToothPartTypeCollection modifiedParts = GetModifiedParts();
            ImplantPlanningProcessorBase.ApplyViewerObjectVisibilityForProcessor(GetJaw(), modifiedParts, ViewerObjectVisibilities.VisibleInVirtualToothExtractionProcessor);
        }
        GC.KeepAlive(this);
    }
    public override ToothPartTypeCollection GetInputParts()
    {
        // Normally, the input part is the part to be modified
        // In this case, the input will be the SourceInput part ("Was kopiert werden soll")
        return GetSourceInputParts();  
    }
    
    /// <summary>
    /// Does nothing unless an active segment exists and is segmented.
    /// </summary>
    public void Extract()
    {
        if (ActiveSegment != null && ActiveSegment.IsSegmented)
        {
            Extract(ActiveSegment.SourceScan, 64, 0, ActiveSegment);
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Returns false for a null scan. Returns true when a Scan part used by this processor has a
    /// tooth with this number in wizard mode 6. Otherwise the legacy count decides, and null means
    /// no count was stored.
    /// </summary>
    public static bool? WasToothNumberExtractedFromScanCheckMetaDataAndParam(ToothPart tpScan, int ToothNumber)
    {
        if (tpScan == null)
            return false;

        if (tpScan.PartType == ToothPartType.Scan && tpScan.GetProcessorsUsed(typeof(VirtualToothExtractionProcessor)))
        {
            foreach (var tooth in tpScan.Teeth)
            {
                if (tooth.ToothNumber == ToothNumber)
                {
                    var param = tooth.GetConstructionParam(ConstructionParam.VirtualExtractonInWizardMode);
                    if (!Double.IsNaN(param) && param == 6 /* Setup Routine Tooth */)
                    {
                        return true;
                    }
                }
            }
        }

        // Backwards compatible (old way, should be deprecated)
        // Store data in scan. Hopefully the tooth number is still the same as the one to be extraced
        int? meshData_Int = tpScan.GetMeshData_Int("ModifiedByVirtualToothExtractionProcessor");
        // A missing count becomes -1, which skips the loop and returns null; a stored count of 0
        // returns false.
        int numberOfExtractedTeeth = meshData_Int ?? -1;
        if (numberOfExtractedTeeth > -1)
        {
            for (int i = 0; i < numberOfExtractedTeeth; i++)
            {
                // The entries are numbered from 1, so each pass reads its own entry.
                string store_keyString = "ModifiedByVirtualToothExtractionProcessor_" + (i + 1);
                string store_subKeyToothNumber = "_ToothNumber";
                // For a count of 2, the keys read are
                // ModifiedByVirtualToothExtractionProcessor_1_ToothNumber and
                // ModifiedByVirtualToothExtractionProcessor_2_ToothNumber.
                int? meshData_Int2 = tpScan.GetMeshData_Int(store_keyString + store_subKeyToothNumber);
                int toothNumberToBeExtractedInScanCheckIfApplicableOptional = meshData_Int2 ?? 0;
                // A missing entry becomes 0 and never matches, because only positive numbers are
                // compared.
                if (toothNumberToBeExtractedInScanCheckIfApplicableOptional > 0 && toothNumberToBeExtractedInScanCheckIfApplicableOptional == ToothNumber)
                {
                    return true;
                }
            }
            return false;
        }
        return null;
    }
    
    /// <summary>
    /// Attached by the NoGUIMode setter; Delete calls Extract and all other keys are ignored.
    /// </summary>
    private void OnOnViewerKeyUp(object sender, KeyEventArgs args)
    {
        if (args.KeyCode == Keys.Delete)
        {
            Extract();
        }
    }
}
