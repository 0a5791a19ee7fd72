/*
 * Builds, removes and restores the pillars that join anchor pins to the guide, and declares which
 * tooth parts and construction parameters this step reads, changes or forbids. PrepareAction
 * records each anchor pin's outer-pillar rim height and the links from pillar to anchor pin basic
 * part. UpdateAnchorPinPillars removes every existing pillar, reads the shared construction
 * parameters (a recorded height overrides the rim height for its pin), creates fresh pillars,
 * stamps them with metadata and adds them to each tooth of the pin. UndoAction restores the
 * backed-up links and view membership, and FinalizeActionForTooth removes helper curves and
 * attaches the results to the base plate. Static helpers map implant rotation markers into world
 * space, and plain properties hold pillar-hole and preview state.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Linq;
using DentalData.BendingBasePlateLib;
using System.Windows;
using DentalData.ImplantPlanning;
using DentalGUIHelper;

namespace DentalProcessors
{
    public partial class SurgicalGuidePillarsProcessor : ImplantPlanningProcessorBase
    {
        /// <summary>
        /// Module id passed to the base in the constructor and to every DongleActivatorCheckSyncT
        /// call in GetForbiddenParts and GetApplicableTeeth.
        /// </summary>
        private const int SurgicalGuidePillarsDongleModuleID = 34;

        /// <summary>
        /// Metadata keys under which UpdateAnchorPinPillars stores, on each created pillar, the
        /// construction values used to build it; PrepareAction reads the minimum rim height key
        /// back from existing outer pillars.
        /// </summary>
        public static string MetaDataKeyForFixationSupportGeometryOffsetRadial = "SurgicalGuidePillarsProcessor_FixationSupportGeometryOffsetRadial";
        public static string MetaDataKeyForFixationPillarTopClearanceHeight = "SurgicalGuidePillarsProcessor_FixationPillarTopClearanceHeight";
        public static string MetaDataKeyForFixationPillarTopClearanceRadius = "SurgicalGuidePillarsProcessor_FixationPillarTopClearanceRadius";
        public static string MetaDataKeyForFixationPillarEnableAutoTopClearanceRadius = "SurgicalGuidePillarsProcessor_FixationPillarEnableAutoTopClearanceRadius";
        public static string MetaDataKeyForFixationPillarSmoothEdgesRadius = "SurgicalGuidePillarsProcessor_FixationPillarSmoothEdgesRadius";
        public static string MetaDataKeyForFixationMinimumRimHeight = "SurgicalGuidePillarsProcessor_FixationMinimumRimHeight";
        public static string MetaDataKeyForFixationPillarRimThickness = "SurgicalGuidePillarsProcessor_FixationPillarRimThickness";
        /// <summary>
        /// Raised by UpdateAnchorPinPillars before CreateAnchorPinPillar when a recorded height
        /// replaces the parameter, and lowered again after that call unless
        /// overrideAnchorPinPillarMinRimHeightBySlider is set.
        /// </summary>
        public bool overrideAnchorPinPillarMinRimHeight = false;
        public bool overrideAnchorPinPillarMinRimHeightBySlider = false;
        /// <summary>
        /// -1 means no slider value; PrepareAction resets it to -1 at the start of every action.
        /// </summary>
        public double pillarsHeightSliderValue = -1;
        /// <summary>
        /// Rim height per anchor pin, added in PrepareAction only for pins not yet present, so the
        /// first height recorded for a pin stays for the life of the processor and wins over
        /// FixationPillarsMinimumRimHeight in UpdateAnchorPinPillars.
        /// </summary>
        public Dictionary<ViewerObject, double> pillarHeightPrevious = new Dictionary<ViewerObject, double>();
        /// <summary>
        /// Pillar-hole size defaults used through the matching properties below;
        /// WriteSurgicalGuideData takes width, height and angle but has no length argument.
        /// </summary>
        public double _widthOfPillarHole = 3;
        public double _lengthOfPillarHole = 3;
        public double _heightOfPillarHole = 3;
        public double _angleOfPillarHoleCutOut = 0;
        public Vec3 _sleeveHoleFrontRight = new Vec3(0, 0, 0);
        public Vec3 _sleeveHoleFrontLeft = new Vec3(0, 0, 0);
        public Vec3 _centerOfSleeveHole = new Vec3(0, 0, 0);
        /// <summary>
        /// Preview objects held by this processor; DisposeToothPartDictionaries disposes every
        /// value and sets both dictionaries back to null.
        /// </summary>
        public Dictionary<Tooth, ViewerObject> _previewRemoveStructures = null;
        public Dictionary<Tooth, ToothPart> _previewModifiedPillars = null;
        public bool _pillarHoleExits = false;
        /// <summary>
        /// Maps each outer and inner pillar to its anchor pin basic part; filled by PrepareAction
        /// and emptied and set to null by UndoAction, so PrepareAction must run before each
        /// UndoAction.
        /// </summary>
        private Dictionary<ToothPart, ToothPart> FixationParentChildBackup;

        /// <summary>
        /// Constructor.
        /// </summary>
        public SurgicalGuidePillarsProcessor() : base()
        {
            // Names the control type by string and keeps the jaw from moving while this processor
            // runs.
            m_DongleModuleID = SurgicalGuidePillarsDongleModuleID;
            ControlTypeName = "DentalProcessorControls.SurgicalGuide.SurgicalGuidePillarsProcessorControl";
            JawMovementAllowed = false;
        }

        /// <summary>
        /// Set required parts.
        /// </summary>
        /// <returns>Part types.</returns>
        public override ToothPartTypeCollection GetRequiredParts()
        {
            // Only the splint base plate is required; GetInputParts extends this list with the
            // implant part.
            return new ToothPartTypeCollection(ToothPartType.SplintBasePlate);
        }

        /// <summary>
        /// Set input parts.
        /// </summary>
        /// <returns>Part types.</returns>
        public override ToothPartTypeCollection GetInputParts()
        {
            // Inputs are the required splint base plate plus the implant basic part, which the
            // rotation marker helpers and IsApplicableTooth read. GC.KeepAlive(this) here and in
            // later methods keeps the instance reachable up to that point.
            ToothPartTypeCollection input_parts = GetRequiredParts().Join(ToothPartType.ImplantBasicPart);
            GC.KeepAlive(this);
            return input_parts;
        }

        /// <summary>
        /// Gets the modified tooth parts from this processor.
        /// </summary>
        /// <returns>Part types.</returns>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            // Both pillar types are listed; FinalizeActionForTooth attaches every listed part
            // except the pillars to the base plate.
            return new ToothPartTypeCollection(
                ToothPartType.FixationPart,
                ToothPartType.AnchorPin,
                ToothPartType.FixationSupportGeometry,
                ToothPartType.FixationSupportGeometryVolumeBody,
                ToothPartType.FixationPillarOuter,
                ToothPartType.FixationPillarInner);
        }

        /// <summary>
        /// Get modified tooth parts indirectly.
        /// </summary>
        /// <returns>Part types.</returns>
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            // Parts changed as a side effect: the splint base plate loses helper curve children in
            // FinalizeActionForTooth, and anchor pin basic parts have pillars detached and
            // reattached.
            ToothPartTypeCollection output_parts = new ToothPartTypeCollection(ToothPartType.SplintBasePlate, ToothPartType.AnchorPinBasicPart);
            GC.KeepAlive(this);
            return output_parts;
        }

        /// <summary>
        /// Gets the forbidden tooth parts. This means that if this technique is applied, these parts
        /// are not allowed to exist any more.
        /// </summary>
        /// <returns>Collection of ToothPartType.</returns>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Module1.xed works as a three-state gate: 0 runs the check once, 1 means the check
            // was started and not passed, 2 means it passed. While it is 1, or when the check
            // returns false, every part type is returned as forbidden.
            if( Module1.xed == 0 ) 
            { 
                // Set to 1 before the check, so a failing check leaves the gate at 1 and later
                // calls take the else branch.
                Module1.xed = 1;
                if( Module1.DongleActivatorCheckSyncT( SurgicalGuidePillarsDongleModuleID, 0 ) == false )
                {
                    Module1.anit();
                    ToothPartTypeCollection forbidden_tooth_part_types = ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return forbidden_tooth_part_types;
                }
                Module1.xed = 2;
            }
            else if( Module1.xed == 1 )
            {
                ToothPartTypeCollection forbidden_tooth_part_types = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return forbidden_tooth_part_types;
            }
            // Once the gate is at 2, only splint parts and surgical guide sleeves are forbidden.
            ToothPartTypeCollection forbidden_tooth_part_types2 = new ToothPartTypeCollection(ToothPartType.SplintPart, ToothPartType.SurgicalGuideSleeve);
            GC.KeepAlive(this);
            return forbidden_tooth_part_types2;
        }

        /// <summary>
        /// Gets a pre-sorted list of teeth that can be treated by this processor.
        /// Overriden from <see cref="IProcessor.GetApplicableTeeth"/>.
        /// </summary>
        /// <param name="tryTeeth">List of teeth of which Item1 are to be found/returned.</param>
        /// <param name="priority">The method might set (not reset) this value if it finds a tooth part for which priority is HighPriority. This indicates that the user should want to use this technique as it is mandatory for fixing a bite collision problem, so that the technique is activated automatically.</param>
        /// <returns>List of teeth.</returns>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Applies only in implant planning mode, to a jaw with planning data and surgical
            // guide data whose base mesh is defined; the first tooth stands for the whole list,
            // and an empty list gives an empty result.
            if (Config.ApplicationSettings.ImplantPlanningMode && tryTeeth.Count > 0 && 
                tryTeeth[0].Jaw != null && tryTeeth[0].Jaw.ImplantPlanningData != null && 
                tryTeeth[0].Jaw.SurgicalGuideData != null && tryTeeth[0].Jaw.SurgicalGuideData.IsBaseMeshForSurgicalGuideDesignDefined) 
            {
                // Same three-state gate as in GetForbiddenParts but on its own flag Module1.xec;
                // while it is 1 no tooth is applicable.
                if( Module1.xec == 0 ) 
                { 
                    Module1.xec = 1;
                    if( Module1.DongleActivatorCheckSyncT( SurgicalGuidePillarsDongleModuleID, 0 ) == false )
                    {
                        Module1.anit();
                        GC.KeepAlive(this);
                        return new List<Tooth>();
                    }
                    Module1.xec = 2;
                }
                else if( Module1.xec == 1 )
                {
                    return new List<Tooth>();
                }
                // A forced-disable setting, or planning data without precise registration, also
                // gives an empty result.
                if (Config.ApplicationSettings.SurgicalGuideSupportedForceAlwaysDisabled)
                {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
                if (! tryTeeth[0].Jaw.ImplantPlanningData.HasPreciseRegistration )
                { 
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }

                // priority is only raised to HighPriority below and never lowered, so a value set
                // by the base stays.
                List<Tooth> teeth = base.GetApplicableTeeth(tryTeeth, ref priority);
                // Any tooth with a splint base plate but no fixation part yet raises priority.
                foreach (Tooth t in teeth)
                {
                    if( t[ToothPartType.SplintBasePlate] != null && t[ ToothPartType.FixationPart ] == null )
                    {
                        priority = HighPriority;
                        break;
                    }

                }

                // Priority is also raised when any anchor pin basic part has no outer pillar
                // child; break leaves only the inner loop, so later teeth are still scanned but
                // cannot lower the result.
                foreach (Tooth t in teeth)
                {
                    foreach (ToothPart part in t.GetPartsOfTypes(ToothPartType.AnchorPinBasicPart))
                    {
                        bool has_pillar = false;
                        foreach (ViewerObject ch in part.ChildObjects)
                        {
                            ToothPart childToothPart = ch as ToothPart;
                            if (childToothPart != null)
                            {
                                if (childToothPart.PartType == ToothPartType.FixationPillarOuter)
                                    has_pillar = true;
                            }
                        }
                        if (!has_pillar)
                        {
                            priority = HighPriority;
                            break;
                        }
                    }
                }
                return teeth;
            }
            GC.KeepAlive(this);
            return new List<Tooth>();
        }

        /// <summary>
        /// Backs up the pillar parents and pillar heights before the action.
        /// </summary>
        public override void PrepareAction()
        {
            // Base preparation runs first, and the parent backup is rebuilt from scratch for every
            // action.
            base.PrepareAction();
            FixationParentChildBackup = new Dictionary<ToothPart, ToothPart>();
            foreach (AnchorPin p in ImplantPlanningHelper.AnchorPins)
            {
                ToothPart fp = p.GetAssociatedPartOfType(ToothPartType.FixationPillarOuter);
                ToothPart stl = p.GetAssociatedPartOfType(ToothPartType.AnchorPinBasicPart);
                ToothPart fp2 = p.GetAssociatedPartOfType(ToothPartType.FixationPillarInner);
                // Only pins with both pillars and an anchor pin basic part are backed up; pins
                // missing any of these are skipped, and UndoAction will not reattach their parts.
                if( fp != null && fp2 != null && stl != null)
                {
                    // A missing rim height reads as 0 through GetValueOrDefault, and a height
                    // already recorded for the pin is kept as is.
                    if (pillarHeightPrevious.ContainsKey(p) == false)
                        pillarHeightPrevious.Add(p, (float)fp.GetMeshData_Double(MetaDataKeyForFixationMinimumRimHeight).GetValueOrDefault());
                    FixationParentChildBackup.Add(fp, stl);
                    FixationParentChildBackup.Add(fp2,stl);
                }
            }


            BackupSelectedPrinterPreset();
            // Reset so -1 again means no slider value for this action.
            pillarsHeightSliderValue = -1;
        }

        /// <summary>
        /// Finalize IProcessor.
        /// </summary>
        /// <param name="t">tooth</param>
        public override void FinalizeActionForTooth(Tooth t)
        {
            // Base finalization runs first; a tooth without a splint base plate has nothing to
            // clean up.
            base.FinalizeActionForTooth(t);
            ToothPart p = t[ToothPartType.SplintBasePlate];
            if (p == null)
            {
                GC.KeepAlive(this);
                return;
            }

            // Matching children are collected first and removed afterwards, because removing from
            // ChildObjects while enumerating it would break the loop.
            List<ViewerObject> childsToRemove = new List<ViewerObject>();
            foreach (ViewerObject ch in p.ChildObjects)
            {
                string strSleeveSupportTopCurve = "SleeveSupportTopCurve";
                string strSleeveSupportBottomCurve = "SleeveSupportBottomCurve";
                if (ch.NameShort != strSleeveSupportTopCurve && ch.NameShort != strSleeveSupportBottomCurve)
                    continue;
                childsToRemove.Add(ch);
            }
            foreach (ViewerObject vo in childsToRemove)
            {
                p.ChildObjectRemove(vo);
                if (vo != null) vo.Dispose();
            }
            // Rotation marker curves on the same part are removed and disposed in the same way.
            RemoveCustomImplantRotationMarkerCurve(p);
            // Modified parts other than pillars are attached to the tooth's base plate, if it has
            // one; pillars stay attached to their anchor pin parts.
            ToothPart bp = t.GetPartByType(ToothPartType.BasePlate);
            if (bp != null)
            {
                foreach (ToothPart part in t.GetPartsOfTypes(GetModifiedParts()))
                {
                    if (part.PartType != ToothPartType.FixationBasePart && 
                        part.PartType != ToothPartType.FixationPillarOuter &&
                        part.PartType != ToothPartType.FixationPillarInner)
                    bp.AttachViewerObject(part);
                }
            }
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Gets construction parameters that are modified by this technique. This includes copies made and masters for copies.
        /// </summary>
        /// <returns>Collection of modified ConstructionParam.</returns>
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            // Fixation and pillar parameters this technique changes, including the pillar rim,
            // smoothing and covered-part values read in UpdateAnchorPinPillars.
            return new ConstructionParamCollection(
                ConstructionParam.FixationMinimumRimHeight,
                ConstructionParam.FixationMinimumHorizontalConnectionDistance,
                ConstructionParam.FixationMinimumContactSurface,
                ConstructionParam.FixationRimRadius,
                ConstructionParam.FixationMinimumFrictionDistance,
                ConstructionParam.MinimalFrictionBandHeight,
                ConstructionParam.TrimPartToHalfSphere,
                ConstructionParam.FixationLegDepth,
                ConstructionParam.FixationLegPullOut,
                ConstructionParam.FixationLegHeight,
                ConstructionParam.FixationPillarsRimThickness,
                ConstructionParam.FixationPillarsMinimumRimHeight,
                ConstructionParam.FixationPillarSmoothRadialRadius,
                ConstructionParam.FixationPillarCoveredPartHeight,
                ConstructionParam.FixationPillarsEnableAutoTopClearanceRadius,
                ConstructionParam.FixationPillarCoveredPartRadialOffset,
                ConstructionParam.FixationPillarCoveredPartEnableAutoTopClearanceRadius
            );
        }

        /// <summary>
        /// Reverses an action: pillars are torn down, fixation parts leave the secondary views,
        /// base.UndoAction restores the earlier part state, then the parts each tooth now holds
        /// rejoin the views and the pillars are reattached to their backed-up anchor pin parts.
        /// </summary>
        public override void UndoAction()
        {
            RemoveAllAnchorPinPillars();

            foreach (Tooth t in ApplicableTeeth)
            {
                ImplantPlanningViewTypeCollection v2 = ImplantPlanningViewTypeCollection.AllExceptPanoramics;
                ImplantPlanningHelper.RemoveObjectFromViews(t[ToothPartType.FixationPart], v2);
                ToothPart fp2 = t[ToothPartType.FixationSupportGeometry];
                if (fp2 != null)
                {
                    ImplantPlanningViewTypeCollection v3 = ImplantPlanningViewTypeCollection.AllExceptPanoramics;
                    ImplantPlanningHelper.RemoveObjectFromViews(fp2, v3);
                }

                ToothPart fp = t[ToothPartType.FixationSupportGeometryVolumeBody];
                if (fp != null)
                {
                    ImplantPlanningViewTypeCollection v = ImplantPlanningViewTypeCollection.AllExceptPanoramics;
                    ImplantPlanningHelper.RemoveObjectFromViews(fp, v);
                }
            }

            // Runs between removal and re-adding, so the views are rebuilt from whatever parts the
            // restore leaves on each tooth.
            base.UndoAction();

            foreach (Tooth t in ApplicableTeeth)
            {
                ImplantPlanningViewTypeCollection v2 = ImplantPlanningViewTypeCollection.AllExceptPanoramics;
                ImplantPlanningHelper.AddObjectToSecondaryViews(t[ToothPartType.FixationPart], v2);
        
                ToothPart fp2 = t[ToothPartType.FixationSupportGeometry];
                if (fp2 != null)
                {
                    ImplantPlanningViewTypeCollection v3 = ImplantPlanningViewTypeCollection.AllExceptPanoramics;
                    ImplantPlanningHelper.AddObjectToSecondaryViews(fp2, v3);
                }

                ToothPart fp = t[ToothPartType.FixationSupportGeometryVolumeBody];
                if(fp != null)
                {
                    ImplantPlanningViewTypeCollection v = ImplantPlanningViewTypeCollection.AllExceptPanoramics;
                    ImplantPlanningHelper.AddObjectToSecondaryViews(fp, v);
                }
            }

            foreach (Tooth t in ApplicableTeeth)
            {
                // Only outer pillars rejoin the secondary views, matching
                // RemoveAllAnchorPinPillars, which takes only outer pillars out of them; both
                // kinds are reattached when they appear in the backup.
                foreach (ToothPart p in t.GetPartsOfTypes(new ToothPartTypeCollection(ToothPartType.FixationPillarOuter, ToothPartType.FixationPillarInner)))
                {
                    if (p.PartType == ToothPartType.FixationPillarOuter)
                    {
                        ImplantPlanningViewTypeCollection v = ImplantPlanningViewTypeCollection.AllExceptPanoramics;
                        ImplantPlanningHelper.AddObjectToSecondaryViews(p, v);
                    }
                    if (FixationParentChildBackup.ContainsKey(p))
                        FixationParentChildBackup[p].AttachViewerObject(p);
                }
            }
            // The backup is used once; a later UndoAction needs a new PrepareAction first.
            FixationParentChildBackup.Clear();
            FixationParentChildBackup = null;
        }

        /// <summary>
        /// Disposes every preview value and drops both dictionaries; a second call finds them null
        /// and does nothing.
        /// </summary>
        public void DisposeToothPartDictionaries()
        {
            if (_previewRemoveStructures != null)
            {
                foreach (ViewerObject vo in _previewRemoveStructures.Values)
                {
                    if (vo != null) vo.Dispose();
                }
                _previewRemoveStructures.Clear();
                _previewRemoveStructures = null;
            }

            if (_previewModifiedPillars != null)
            {
                foreach (ToothPart tp in _previewModifiedPillars.Values)
                {
                    if (tp != null) tp.Dispose();
                }
                _previewModifiedPillars.Clear();
                _previewModifiedPillars = null;
            }
        }

        /// <summary>
        /// Recomputed from ApplicableTeeth on every access; a foreach reads it once at loop start.
        /// </summary>
        public List<AnchorPin> SelectableAnchorPins
        {
            get
            {
                List<AnchorPin> list = ImplantPlanningHelper.GetSelectableAnchorPins(ApplicableTeeth);
                GC.KeepAlive(this);
                return list;
            }
        }

        /// <summary>
        /// Gets if this technique is available while measuring implant planning data.
        /// </summary>
        public override bool IsAvailableInImplantPlanning
        {
            // Usable in implant planning, in standalone surgical guide mode, and without a DICOM
            // object.
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets if this processor can be used when the user is only creating a Surgical guide without Implant Planning data.
        /// </summary>
        public override bool IsAvailableInSurgicalGuideStandaloneMode
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Is a dicom object required for this processor
        /// </summary>
        public override bool DicomObjectRequiredForProcessor
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false for a null tooth or one without a planning implant; returns null, not
        /// true, when the implant's output data was generated for it or the jaw has imported
        /// planning data with precise registration.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (t == null) return false;
            PlanningImplant p = t[ToothPartType.ImplantBasicPart] as PlanningImplant;
            if (t.Jaw != null && p != null)
            {
                if (p.IsOutputDataGeneratedForMe || t.Jaw.HasImportedImplantPlanningInformationWithPreciseRegistration == true)
                    return null;
            }
            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Pillar-hole properties pass straight through to the public fields without validation, so
        /// any value, including zero or a negative size, is stored.
        /// </summary>
        public double WidthOfPillarHole
        {
            get
            {
                return _widthOfPillarHole;
            }

            set
            {
                _widthOfPillarHole = value;
            }
        }

        public double LengthOfPillarHole
        {
            get
            {
                return _lengthOfPillarHole;
            }

            set
            {
                _lengthOfPillarHole = value;
            }
        }

        public double HeightOfPillarHole
        {
            get
            {
                return _heightOfPillarHole;
            }

            set
            {
                _heightOfPillarHole = value;
            }
        }

        public double AngleOfPillarHoleCutOut
        {
            get
            {
                return _angleOfPillarHoleCutOut;
            }

            set
            {
                _angleOfPillarHoleCutOut = value;
            }
        }


        /// <summary>
        /// Sleeve hole points default to the zero vector until a caller sets them.
        /// </summary>
        public Vec3 SleeveHoleFrontRight
        {
            get
            {
                return _sleeveHoleFrontRight;
            }

            set
            {
                _sleeveHoleFrontRight = value;
            }
        }

        public Vec3 SleeveHoleFrontLeft
        {
            get
            {
                return _sleeveHoleFrontLeft;
            }

            set
            {
                _sleeveHoleFrontLeft = value;
            }
        }

        public Vec3 CenterOfSleeveHole
        {
            get
            {
                return _centerOfSleeveHole;
            }

            set
            {
                _centerOfSleeveHole = value;
            }
        }

        /// <summary>
        /// The setter replaces the dictionary without disposing the previous one;
        /// DisposeToothPartDictionaries disposes only what is held when it runs.
        /// </summary>
        public Dictionary<Tooth, ViewerObject> PreviewRemoveStructures
        {
            get
            {
                return _previewRemoveStructures;
            }

            set
            {
                _previewRemoveStructures = value;
            }
        }

        public Dictionary<Tooth, ToothPart> PreviewModifiedPillars
        {
            get
            {
                return _previewModifiedPillars;
            }

            set
            {
                _previewModifiedPillars = value;
            }
        }

        public bool PillarHoleExits
        {
            get
            {
                return _pillarHoleExits;
            }

            set
            {
                _pillarHoleExits = value;
            }
        }

        /// <summary>
        /// Returns the implant's stored rotation marker direction in world space, or null. It
        /// applies only when SelectedRotationMarkerToReferenceOffset is a number, while
        /// DeterminePossibleCustomImplantRotationMarkerDirections needs it to be NaN, so for one
        /// tooth only one of the two paths yields directions.
        /// </summary>
        public static Vec3? DetermineImplantRotationMarkerDirection(Tooth tooth)
        {
            if (tooth != null && tooth.ImplantConfigs != null && tooth.ImplantConfigs.ImplantForImplantPlanningConfig != null &&
                double.IsNaN(tooth.ImplantConfigs.ImplantForImplantPlanningConfig.SelectedRotationMarkerToReferenceOffset) == false &&
                tooth[ToothPartType.ImplantBasicPart] != null)
            {
                ToothPart p = tooth[ToothPartType.ImplantBasicPart];
                Vec3 marker3DDir = tooth.ImplantConfigs.ImplantForImplantPlanningConfig.SelectedRotationMarkerDirectionInSTLCoordinateSystem;
                Matrix4 rotationBase = p.MatrixToWorld;
                // The load-time matrix is combined with the part's world matrix; without that
                // metadata Matrix4.Zero is used, the product is zero, and the isZero test below
                // returns null.
                Matrix4 m = (p.GetMeshData_Matrix4("ImplantMatrixOnFileLoad") ?? Matrix4.Zero) * rotationBase;
                if(m.isZero == false && m.isNaN_Or_Infinity == false && marker3DDir.isZeroVector == false && marker3DDir.isNaN_Or_Infinity == false)
                {
                    // MultDirMatrix transforms a direction, so translation is ignored, and the
                    // result is scaled to unit length.
                    Vec3 res = m.MultDirMatrix(marker3DDir);
                    return res.GetNormalized();
                }
            }
            return null;

        }

        /// <summary>
        /// Picks the candidate with the smallest inner angle to the tooth's buccal axis; the strict
        /// comparison keeps the earlier candidate on ties. Example: candidates 10 and 80 degrees
        /// from the buccal axis give the 10 degree one. No candidates, which includes a null tooth,
        /// gives null.
        /// </summary>
        public static Vec3? DetermineCustomImplantRotationMarkerDirection( Tooth tooth, DentalData.SurgicalGuideCustomImplantRotationMarkerType markerType )
        {
            List<Vec3> directions = DeterminePossibleCustomImplantRotationMarkerDirections(tooth, markerType);
            if (directions.Count > 0)
            {
                Vec3? selectedDirection = null;
                Vec3 currentDirection = tooth.AxisBuccal;
                for (int i = 0; i < directions.Count; i++)
                {
                    if (selectedDirection == null || selectedDirection.Value.CalculateInnerAngle(currentDirection) > directions[i].CalculateInnerAngle(currentDirection))
                    {
                        selectedDirection = directions[i];
                    }
                }
                return selectedDirection;
            }
            return null;
        }

        /// <summary>
        /// Builds one direction per rotation lock: the implant orientation is mapped into world
        /// space and rotated around the occlusal library axis in equal steps of 2π divided by the
        /// lock count.
        /// </summary>
        public static List<Vec3> DeterminePossibleCustomImplantRotationMarkerDirections(Tooth tooth, DentalData.SurgicalGuideCustomImplantRotationMarkerType markerType)
        {
            List<Vec3> result = new List<Vec3>();
            if (markerType != SurgicalGuideCustomImplantRotationMarkerType.InvalidValue_OrNotYetSet &&
                tooth != null && tooth.ImplantConfigs != null && tooth.ImplantConfigs.ImplantForImplantPlanningConfig != null &&
                double.IsNaN(tooth.ImplantConfigs.ImplantForImplantPlanningConfig.SelectedRotationMarkerToReferenceOffset) &&
                tooth[ToothPartType.ImplantBasicPart] != null)
            {
                // A missing lock count counts as 0 and gives an empty list.
                int rotationLockCount = tooth.ImplantConfigs.ImplantForImplantPlanningConfig.SelectedRotationLockCount ?? 0;
                if (rotationLockCount > 0)
                {
                    ToothPart p = tooth[ToothPartType.ImplantBasicPart];
                    ImplantConfig cfg = tooth.ImplantConfigs.ImplantForImplantPlanningConfig;
                    int numAxes = (int)cfg.SelectedRotationLockCount.Value;
                    Vec3? direction = p.AxisOcclusalFromLibrary(cfg, false);
                    // A missing library axis becomes the zero vector, which the check below
                    // rejects, so no directions are produced.
                    Vec3 axis = direction ?? Vec3.Zero;
                    Matrix4 rotationBase = p.MatrixToWorld;
                    Matrix4 m = (p.GetMeshData_Matrix4("ImplantMatrixOnFileLoad") ?? Matrix4.Zero) * rotationBase;
                    if (m.isZero == false && m.isNaN_Or_Infinity == false && axis.isZeroVector == false)
                    {
                        Vec3 currentImplantOrientation = cfg.SelectedAxisImplantOrientation;
                        Vec3 res = m.MultDirMatrix(currentImplantOrientation);
                        Vec3 resNormalized = res.GetNormalized();
                        // Example: 4 locks give steps of π/2; AxisWings uses angles 0, π/2, π and
                        // 3π/2, any other type adds half a step, giving π/4, 3π/4, 5π/4 and 7π/4,
                        // halfway between the AxisWings angles.
                        double axesAngle = 2.0 * Math.PI / numAxes;
                        for (int rotationAxisIndex = 0; rotationAxisIndex < numAxes; rotationAxisIndex++)
                        {
                            double rotationalAngle;
                            if (markerType == SurgicalGuideCustomImplantRotationMarkerType.AxisWings)
                            {
                                rotationalAngle = rotationAxisIndex * axesAngle;
                            }
                            else
                            {
                                rotationalAngle = (rotationAxisIndex + 0.5) * axesAngle;
                            }

                            Matrix4 xRot = Matrix4.Rotation(axis, rotationalAngle);
                            Vec3 singleAxisResNormalized = xRot.MultDirMatrix(resNormalized);
                            result.Add(singleAxisResNormalized);
                        }
                    }
                }
            }
            return result;
        }
        public void UpdateAnchorPinPillars()
        {
            // All existing pillars are removed first, so each call rebuilds every pillar from
            // scratch.
            RemoveAllAnchorPinPillars();
           
            foreach(AnchorPin p in  SelectableAnchorPins)
            {
                ToothPart fp = p.GetAssociatedPartOfType(ToothPartType.FixationPillarOuter);
                ToothPart stl = p.GetAssociatedPartOfType(ToothPartType.AnchorPinBasicPart);
                // Each value is the parameter shared by the applicable teeth, falling back to the
                // configured default when that is null.
                double maximumRimRadialMovement = GetCommonParameterForApplicableTeeth(ConstructionParam.FixationPillarsEnableAutoTopClearanceRadius) ?? Config.DefaultParameters[ConstructionParam.FixationPillarsEnableAutoTopClearanceRadius];
                double FixationPillarCoveredPartEnableAutoTopClearanceRadius = GetCommonParameterForApplicableTeeth(ConstructionParam.FixationPillarCoveredPartEnableAutoTopClearanceRadius) ?? Config.DefaultParameters[ConstructionParam.FixationPillarCoveredPartEnableAutoTopClearanceRadius];
                // When the covered-part auto flag is exactly 1.0, -1 replaces the maximum radial
                // movement, and that -1 is also what gets written under the top clearance radius
                // key.
                if (FixationPillarCoveredPartEnableAutoTopClearanceRadius == 1.0)
                {
                    maximumRimRadialMovement = -1.0;
                }
                double FixationPillarCoveredPartHeight = GetCommonParameterForApplicableTeeth(ConstructionParam.FixationPillarCoveredPartHeight) ?? Config.DefaultParameters[ConstructionParam.FixationPillarCoveredPartHeight];
                double FixationPillarCoveredPartRadialOffset = GetCommonParameterForApplicableTeeth(ConstructionParam.FixationPillarCoveredPartRadialOffset) ?? Config.DefaultParameters[ConstructionParam.FixationPillarCoveredPartRadialOffset];
                double FixationPillarSmoothRadialRadius = GetCommonParameterForApplicableTeeth(ConstructionParam.FixationPillarSmoothRadialRadius) ?? Config.DefaultParameters[ConstructionParam.FixationPillarSmoothRadialRadius];
                double FixationPillarsMinimumRimHeight = GetCommonParameterForApplicableTeeth(ConstructionParam.FixationPillarsMinimumRimHeight) ?? Config.DefaultParameters[ConstructionParam.FixationPillarsMinimumRimHeight];
                double FixationPillarsRimThickness = GetCommonParameterForApplicableTeeth(ConstructionParam.FixationPillarsRimThickness) ?? Config.DefaultParameters[ConstructionParam.FixationPillarsRimThickness];

                // A height recorded in PrepareAction replaces the minimum rim height parameter for
                // this pin and raises the override flag for the pillar build.
                if (pillarHeightPrevious.ContainsKey(p) == true)
                {
                    FixationPillarsMinimumRimHeight = pillarHeightPrevious[p];
                    overrideAnchorPinPillarMinRimHeight = true;
                }
                Jaw jaw = GetJaw();
                Scene scene = GetScene();
                // Values are narrowed to float for the pillar builder, while the metadata written
                // below keeps the double values.
                ToothPart pillar = CreateAnchorPinPillar(scene, jaw, stl, (float)FixationPillarsRimThickness, (float)FixationPillarsMinimumRimHeight, (float)FixationPillarSmoothRadialRadius, (float)maximumRimRadialMovement, (float)FixationPillarCoveredPartHeight, (float)FixationPillarCoveredPartRadialOffset);
                if(overrideAnchorPinPillarMinRimHeightBySlider == false)
                    overrideAnchorPinPillarMinRimHeight = false;

                ((ViewerObject)pillar).SetMeshData_Double(SurgicalGuidePillarsProcessor.MetaDataKeyForFixationSupportGeometryOffsetRadial, FixationPillarCoveredPartRadialOffset);
                ((ViewerObject)pillar).SetMeshData_Double(SurgicalGuidePillarsProcessor.MetaDataKeyForFixationPillarTopClearanceHeight, FixationPillarCoveredPartHeight);
                ((ViewerObject)pillar).SetMeshData_Double(SurgicalGuidePillarsProcessor.MetaDataKeyForFixationPillarTopClearanceRadius, maximumRimRadialMovement);
                ((ViewerObject)pillar).SetMeshData_Double(SurgicalGuidePillarsProcessor.MetaDataKeyForFixationPillarEnableAutoTopClearanceRadius, FixationPillarCoveredPartEnableAutoTopClearanceRadius);
                ((ViewerObject)pillar).SetMeshData_Double(SurgicalGuidePillarsProcessor.MetaDataKeyForFixationPillarSmoothEdgesRadius, FixationPillarSmoothRadialRadius);
                ((ViewerObject)pillar).SetMeshData_Double(SurgicalGuidePillarsProcessor.MetaDataKeyForFixationPillarRimThickness, FixationPillarsRimThickness);

                // The new outer pillar and the inner part are added to each tooth the pin belongs
                // to, skipping teeth that already hold them; then the previous outer pillar and
                // the inner part are removed from the pin's artificial tooth.
                Tooth defaultTooth = p.ArtificialTooth;
                ToothPart ear = p.GetAssociatedPartOfType(ToothPartType.FixationPillarInner);
                foreach (Tooth t in p.Teeth)
                {
                    if (pillar != null && t.Parts.Contains(pillar) == false)
                        t.AddPart(pillar);
                    if (ear != null && t.Parts.Contains(ear) == false)
                        t.AddPart(ear);
                }
                defaultTooth.RemovePart(fp);
                defaultTooth.RemovePart(ear);
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets the slider to the range all applicable teeth allow: the highest minimum, the lowest
        /// maximum and the smallest step. Example: ranges 0.5 to 3 and 1 to 2.5 give 1 to 2.5.
        /// </summary>
        public void ConfigureValueSliderFromFixationParam(ConstructionParam c, IValueSlider vs, double? val)
        {
            double min = IProcessor.GetHighestParameterMinimumForTeeth(ApplicableTeeth, c);
            double max = IProcessor.GetLowestParameterMaximumForTeeth(ApplicableTeeth, c);
            double? size = IProcessor.GetLowestParameterStepSizeForTeeth(ApplicableTeeth, c);

            vs.ConfigureSlider(min, max, val, false, size, null);
            if (val != null && Double.IsNaN(val.Value))
            {
                vs.IsEnabled = false;
            }

            // Disabled when no tooth applies, when the range is empty or a single point (min >=
            // max), or when the value is NaN; otherwise enabled.
            if (ApplicableTeeth.Count == 0 || min >= max || (val != null && Double.IsNaN(val.Value)))
            {
                vs.IsEnabled = false;
            }
            else
            {
                vs.IsEnabled = true;
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Stores pillar-hole window data for a tooth in the jaw's surgical guide data, adding an
        /// entry or replacing the existing one; a fresh SleeveWindowData is built each time, so
        /// fields not set here keep their defaults.
        /// </summary>
        public static void WriteSurgicalGuideData(Jaw jaw, Tooth tooth, float widthOfPillarHole, float heightOfPillarHole, float angleOfPillarHoleCutOut)
        {
            SurgicalGuideData.SleeveWindowData sVData = new SurgicalGuideData.SleeveWindowData();
            sVData.widthOfPillarHole = widthOfPillarHole;
            sVData.heightOfPillarHole = heightOfPillarHole;
            sVData.angleOfPillarHoleCutOut = angleOfPillarHoleCutOut;
            if (jaw.SurgicalGuideData.SleeveWindowDataForTooths.ContainsKey(tooth) == false)
                jaw.SurgicalGuideData.SleeveWindowDataForTooths.Add(tooth, sVData);
            else
                jaw.SurgicalGuideData.SleeveWindowDataForTooths[tooth] = sVData;
        }

        /// <summary>
        /// Detaches both pillars of every selectable anchor pin from the jaw, from their anchor pin
        /// basic part and from the viewer; only the outer pillar is also taken out of the secondary
        /// views. Each pillar that is null is skipped on its own.
        /// </summary>
        private void RemoveAllAnchorPinPillars()
        {
            foreach (AnchorPin p in SelectableAnchorPins)
            {
                ToothPart fp = p.GetAssociatedPartOfType(ToothPartType.FixationPillarOuter);
                ToothPart stl = p.GetAssociatedPartOfType(ToothPartType.AnchorPinBasicPart);
                ToothPart fp2 = p.GetAssociatedPartOfType(ToothPartType.FixationPillarInner);
                if (fp != null)
                {
                    if (fp.Jaw != null)
                        fp.Jaw.RemovePart(fp);
                    stl.DeattachViewerObject(fp);
                    ImplantPlanningViewTypeCollection v = ImplantPlanningViewTypeCollection.AllExceptPanoramics;
                    ImplantPlanningHelper.RemoveObjectFromViews(fp, v);
                    fp.Viewer.RemoveObject(fp, false);
                }
                if (fp2 != null)
                {
                    if (fp2.Jaw != null)
                        fp2.Jaw.RemovePart(fp2);
                    stl.DeattachViewerObject(fp2);
                    fp2.Viewer.RemoveObject(fp2, false);
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Loops over a copied list so children can be removed during the loop; each child with the
        /// marker curve name is removed and disposed.
        /// </summary>
        protected void RemoveCustomImplantRotationMarkerCurve(ToothPart sleeveSupportPart)
        {
            foreach (ViewerObject o in sleeveSupportPart.ChildObjects.Cast<ViewerObject>().ToList())
            {
                string strSurgicalGuideSleevePillarCustomImplantRotationMarkerCurve = "SurgicalGuideSleevePillarCustomImplantRotationMarkerCurve";
                if (o.NameShort != strSurgicalGuideSleevePillarCustomImplantRotationMarkerCurve)
                    continue;
                sleeveSupportPart.ChildObjectRemove(o);
                if (o != null) o.Dispose();
            }
            GC.KeepAlive(this);
        }
    }
}
