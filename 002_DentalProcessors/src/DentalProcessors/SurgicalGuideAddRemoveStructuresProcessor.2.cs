/*
 * Drives the interactive step that adds and removes attachment structures
 * (SurgicalGuideAddSubtractStructure viewer objects) on a guide for one working jaw.
 * GetApplicableTeeth and GetForbiddenParts decide whether the processor is offered. PrepareAction
 * snapshots every structure's StructureSettings by StructureID, UndoAction writes that snapshot
 * back, and FinalizeAction records whether any structure of the current guide type remains. While
 * editing, UndoRedoControlInformation objects are cached per StructureID and disposed by CleanUp,
 * and RunCollisionDetectionAndReturnCollidingParts marks colliding parts of CurrentWorkingJaw. The
 * workflow properties decide which guide top, bottom and jaw parts the lookup methods return, and
 * private helpers derive contact points, end points and a radius for a cylindrical connector
 * between two mounts.
 */
using System.Diagnostics;
using System;
using System.Runtime.InteropServices;
using DentalHelperLib;
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using System.Collections.Generic;
using SurgicalGuideWorkflows = DentalData.SurgicalGuideData.SurgicalGuideWorkflows;

namespace DentalProcessors
{

    /// <summary>
    /// The virtual members (guide type, collision part set, fixation-guide flag, skip flag and the
    /// top lookups) are the points a subclass can override to reuse the same editing logic for
    /// another guide type.
    /// </summary>
    public class SurgicalGuideAddRemoveStructuresProcessor : ImplantPlanningProcessorBase
    {
        public const string MeshDataIsLongDistanceConnector = "IsLongDistanceConnector";

        /// <summary>
        /// Jaw whose structures and comparison parts RunCollisionDetectionAndReturnCollidingParts
        /// considers. While it is left at None, only parts whose JawType is None take part.
        /// </summary>
        public JawType CurrentWorkingJaw = DentalData.JawType.None;

        // Auxiliary information for connector removal:
        private bool _isReattached;

        // UndoRedoControlInformation-types for individual structures during editing & processor start:
        //   _undoRedoControlInformationOfCurrentStructure & _undoRedoControlInformations
        private UndoRedoControlInformation _undoRedoControlInformationOfCurrentStructure = null;
        /// <summary>
        /// Cache of undo information keyed by StructureID. It is created on the first
        /// AddStructureToUndoRedoInformation call, and CleanUp disposes it entry by entry and sets
        /// it back to null, so null means nothing is cached.
        /// </summary>
        private Dictionary<int, UndoRedoControlInformation> _undoRedoControlInformations = null;
        private ToothPart _modifiedSurgicalGuideTop = null;

        // Backup objects in order to allow updating/writing back modified StructureSettings:
        private Dictionary<int, StructureSettings> _settingsForExistingStructuresAtProcessorStartBackup = null;

        // Auxiliary information for mount connector generation:
        private ToothPart _connectorStructureMount01 = null;
        private ToothPart _connectorStructureMount02 = null;
        /// <summary>
        /// NaN marks a contact point that has not been computed yet; ResetMountConnectorInformation
        /// returns both points to NaN.
        /// </summary>
        private Vec3 _connectorStructureContactPoint01 = Vec3.NaN;
        private Vec3 _connectorStructureContactPoint02 = Vec3.NaN;

        // Option to skip an attachment modification processor which prevents further calls of this processor (flag is not transferred to current
        //  GuidingStructuresEditingData instance but to the global SurgicalGuideData instance):
        private bool _isProcessorSkipped = false;
        /// <summary>
        /// Makes PrepareAction take the settings snapshot only once per processor instance, even
        /// when PrepareAction runs again.
        /// </summary>
        private bool _backupCreatedAttachmentSettings = false;

        /// <summary>
        /// Signature of the parameterless notification raised after every collision pass.
        /// </summary>
        public delegate void OnCollisionTestEventHandler();

        /// <summary>
        /// If any setup step throws, fail stays true and the finally block disposes the base before
        /// the exception propagates, so a half-built processor does not keep base resources.
        /// </summary>
        public SurgicalGuideAddRemoveStructuresProcessor()
        {
            bool fail = true;

            try
            {
                this.ControlTypeName = "DentalProcessorControls.SurgicalGuide.SurgicalGuideAddRemoveStructuresProcessorControl";
                this.JawMovementAllowed = false;
                // GetForbiddenParts passes this ID to Module1.DongleActivatorCheckSyncT, whereas
                // GetApplicableTeeth passes the literal 34.
                m_DongleModuleID = 34;
                this.UndoActionStoreBackupForApplicableTeethOnly = true;

                _modifiedSurgicalGuideTop = null;
                _isReattached = false;
                _backupCreatedAttachmentSettings = false;

                fail = false;
            }
            finally
            {
                if (fail)
                    base.Dispose(true);
            }

        }

        #region Properties

        public override bool IsAvailableInImplantPlanning
        {
            get { return true; }
        }

        public override bool DicomObjectRequiredForProcessor
        {
            get { return false; }
        }

        public override bool IsAvailableInSurgicalGuideStandaloneMode
        {
            get { return true; }
        }

        /// <summary>
        /// The first branch is reached only when SurgicalGuideWorkflowForMovingJaw reports
        /// CsgWorkflow, which that property does only when a jaw, guide data and dual-jaw planning
        /// are present. Both special cases return the part type recorded as PartUsedForGuideDesign
        /// for the lower jaw. Every other case yields SurgicalGuideTop.
        /// </summary>
        public virtual ToothPartType ApplicablePartTypeForMovingJaw
        {
            get
            {
                if (this.SurgicalGuideWorkflowForMovingJaw == SurgicalGuideWorkflows.CsgWorkflow)
                {
                    var surgicalGuideTop = this.GetJaw().SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw[JawType.LowerJaw].PartUsedForGuideDesign.PartType;
                    var returnedType = surgicalGuideTop;

                    // GC.KeepAlive only keeps this instance reachable up to the call; it does not
                    // change the returned value.
                    GC.KeepAlive(this);

                    return returnedType;
                }
                else if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null && this.GetJaw().SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw == true)
                {
                    var surgicalGuideTop = this.GetJaw().SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw[JawType.LowerJaw].PartUsedForGuideDesign.PartType;
                    var returnedType = surgicalGuideTop;

                    GC.KeepAlive(this);

                    return returnedType;
                }

                GC.KeepAlive(this);

                return DentalData.ToothPartType.SurgicalGuideTop;
            }
        }

        public ToothPartType CSGPartType
        {
            get { return ToothPartType.ComplementSurgicalGuideEffectivelyUsedDuringDesign; }
        }

        public UndoRedoControlInformation UndoRedoInformationOfCurrentStructure
        {
            get { return _undoRedoControlInformationOfCurrentStructure; }
        }

        public bool IsReattached
        {
            get { return _isReattached; }
            set { _isReattached = value; }
        }

        public ToothPart MountConnectorStructureMount01
        {
            get { return _connectorStructureMount01; }
            set { _connectorStructureMount01 = value; }
        }

        public ToothPart MountConnectorStructureMount02
        {
            get { return _connectorStructureMount02; }
            set { _connectorStructureMount02 = value; }
        }

        public Vec3 ConnectorStructureContactPoint01
        {
            get { return _connectorStructureContactPoint01; }
            set { _connectorStructureContactPoint01 = value; }
        }

        public Vec3 ConnectorStructureContactPoint02
        {
            get { return _connectorStructureContactPoint02; }
            set { _connectorStructureContactPoint02 = value; }
        }


        /// <summary>
        /// Determine the surgical guide workflow for the static jaw, i.e., whether the original surgical guide top or the surgical guide bottom is used in a two-pieces design as the design basis.
        /// </summary>
        public SurgicalGuideWorkflows SurgicalGuideWorkflowForStaticJaw
        {
            // A missing jaw, missing guide data or an unset (null) workflow all fall back to
            // OriginalGuide.
            get
            {
                if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null)
                {
                    var returnedType = this.GetJaw().SurgicalGuideData.SurgicalGuideWorkflow ?? SurgicalGuideWorkflows.OriginalGuide;

                    GC.KeepAlive(this);

                    return returnedType;
                }

                GC.KeepAlive(this);

                return SurgicalGuideWorkflows.OriginalGuide;
            }
        }

        /// <summary>
        /// Determine the surgical guide workflow for the moving jaw, i.e., whether the original surgical guide top or the surgical guide bottom is used in a two-pieces design as the design basis.
        /// </summary>
        public SurgicalGuideWorkflows SurgicalGuideWorkflowForMovingJaw
        {
            // Invalid is returned whenever planning is not dual-jaw or data is missing. In
            // single-jaw planning, every comparison of this value with OriginalGuide or
            // CsgWorkflow in the lookup methods is therefore false, and only the static-jaw
            // workflow takes effect.
            get
            {
                if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null && this.GetJaw().ImplantPlanningData != null && this.GetJaw().ImplantPlanningData.IsDualJawPlanning == true)
                {
                    var returnedType = this.GetJaw().SurgicalGuideData.SurgicalGuideWorkflowForMovingJaw ?? SurgicalGuideWorkflows.OriginalGuide;

                    GC.KeepAlive(this);

                    return returnedType;
                }

                GC.KeepAlive(this);

                return SurgicalGuideWorkflows.Invalid;
            }
        }

        /// <summary>
        /// False here. When a subclass returns true, the bottom lookups accept base part types, and
        /// collision detection leaves out structures flagged IsOnlyUsedForSurgicalGuide.
        /// </summary>
        public virtual bool IsProcessorRunningForFixationGuide
        {
            get { return false; }
        }

        // Option to skip an attachment modification processor which prevents further calls of this processor (flag is not transferred to current
        //  GuidingStructuresEditingData instance but to the global SurgicalGuideData instance):
        public virtual bool IsProcessorSkipped
        {
            // The flag lives on the jaw's SurgicalGuideData rather than in this instance, so it
            // outlasts the processor. Without a jaw or guide data it reads false, and writes are
            // dropped.
            get
            {
                if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null)
                {
                    var returnedType = this.GetJaw().SurgicalGuideData.AddingOfAttachmentsForSurgicalGuideWasSkipped;

                    GC.KeepAlive(this);

                    return returnedType;
                }

                GC.KeepAlive(this);

                return false;
            }
            set
            {
                if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null)
                    this.GetJaw().SurgicalGuideData.AddingOfAttachmentsForSurgicalGuideWasSkipped = value;

                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Selects which structures GetAllExistingStructuresByGuideType returns for
        /// FinalizeAction's skip flag and for the priority set in GetApplicableTeeth.
        /// </summary>
        public virtual AttachmentGuideType CurrentAttachmentGuideType
        {
            get { return AttachmentGuideType.SurgicalGuide; }
        }

        public virtual ToothPartTypeCollection CurrentToothPartTypeCollectionForCollisionDetection
        {
            get
            {
                var toothPartTypes = ToothPartTypeCollection.SurgicalGuideAddRemoveStructuresProcessorToothPartsForCollisionDetection;

                GC.KeepAlive(this);

                return toothPartTypes;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns an empty list unless implant planning mode is on and the first tooth's jaw
        /// carries both guide and planning data. Only tryTeeth[0] is inspected, so all teeth are
        /// taken to share that jaw. After that, the Module1 check, the forced-disable setting, the
        /// registration test and the guide-part tests can each end the call with an empty list, in
        /// that order.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            if (ApplicationSettings.ImplantPlanningMode == true && tryTeeth.Count > 0 && tryTeeth[0].Jaw != null && tryTeeth[0].Jaw.SurgicalGuideData != null && tryTeeth[0].Jaw.ImplantPlanningData != null)
            {
                // Module1.wxj moves from 0 to 1 before DongleActivatorCheckSyncT is called, and to
                // 2 only after that call returns true. A false result calls Module1.anit and
                // leaves wxj at 1, so every later call takes the branch below and returns an empty
                // list without running the check again.
                if (Module1.wxj == 0)
                {
                    Module1.wxj = 1;

                    if (Module1.DongleActivatorCheckSyncT(34, 0) == false)
                    {
                        Module1.anit();

                        GC.KeepAlive(this);

                        return new List<Tooth>();
                    }


                    Module1.wxj = 2;
                }
                else if (Module1.wxj == 1)
                {
                    GC.KeepAlive(this);

                    return new List<Tooth>();
                }

                if (ApplicationSettings.SurgicalGuideSupportedForceAlwaysDisabled == true)
                {
                    GC.KeepAlive(this);

                    return new List<Tooth>();
                }

                var planningData = tryTeeth[0].Jaw.ImplantPlanningData;
                var surgicalGuideData = tryTeeth[0].Jaw.SurgicalGuideData;

                // The processor stays unavailable until the planning data reports a precise
                // registration.
                if (planningData.HasPreciseRegistration == false)
                {
                    GC.KeepAlive(this);

                    return new List<Tooth>();
                }

                // Continues only when the static-jaw workflow is not OriginalGuide (a null
                // workflow counts as OriginalGuide) or a SurgicalGuideTop part already exists. For
                // example, an original-guide workflow with no top yields an empty list. Even when
                // the test passes, any part of a forbidden type blocks the processor.
                if ((surgicalGuideData.SurgicalGuideWorkflow ?? SurgicalGuideWorkflows.OriginalGuide) != SurgicalGuideWorkflows.OriginalGuide || tryTeeth[0].Jaw.AllPartsOfType(ToothPartType.SurgicalGuideTop).Count > 0)
                {
                    // While GetForbiddenParts is in its blocked state it returns
                    // ToothPartTypeCollection.All, so any part at all makes the list empty.
                    if (tryTeeth[0].Jaw.AllPartsOfTypes(GetForbiddenParts()).Count > 0)
                    {
                        GC.KeepAlive(this);

                        return new List<Tooth>();
                    }
                }
                else
                {
                    GC.KeepAlive(this);

                    return new List<Tooth>();
                }

                // Create regular set of applicable teeth:
                List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

                var currentAttachmentGuideType = CurrentAttachmentGuideType;
                // AllParts[0] must exist here; its Scene is the scene that is searched for
                // structures.
                var scene = tryTeeth[0].Jaw.AllParts[0].Scene;
                // Priority becomes 0 as soon as any of these holds: a structure of the current
                // guide type exists, attachment adding was skipped, or a fixation guide is
                // requested for either jaw. Otherwise priority becomes HighPriority. The teeth
                // from the base class are returned unchanged in both cases.
                List<SurgicalGuideAddSubtractStructure> allAttachments = GetAllExistingStructuresByGuideType(scene, currentAttachmentGuideType);

                // Create priority for GuiHelperProcessorUsageMenu menu (processor for handling of surgical guide structures is almost always of highest priority):
                if (allAttachments.Count > 0 || surgicalGuideData.AddingOfAttachmentsForSurgicalGuideWasSkipped == true || surgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw == true || surgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw == true)
                    priority = 0;
                else
                    priority = HighPriority;

                // Return result:
                return applicableTeeth;
            }

            GC.KeepAlive(this);

            return new List<Tooth>();
        }

        /// <summary>
        /// Module1.wxk works as a three-state latch, like wxj in GetApplicableTeeth: at 0 the check
        /// runs once, at 1 every part type is forbidden, and at 2 the check has passed. An ID of 99
        /// or more counts as failed without calling the check, and an ID of 0 or less skips the
        /// check. After passing, only ImplantOutlineRestrictedConstructionSpaceMatrix parts forbid
        /// the processor.
        /// </summary>
        public override DentalData.ToothPartTypeCollection GetForbiddenParts()
        {
            if (Module1.wxk == 0)
            {
                Module1.wxk = 1;

                if (m_DongleModuleID > 0 && (m_DongleModuleID >= 99 || Module1.DongleActivatorCheckSyncT(m_DongleModuleID, 0) == false))
                {
                    Module1.anit();

                    var result = ToothPartTypeCollection.All;

                    GC.KeepAlive(this);

                    return result;
                }

                Module1.wxk = 2;
            }
            else if (Module1.wxk == 1)
            {
                var result = ToothPartTypeCollection.All;

                GC.KeepAlive(this);

                return result;
            }

            GC.KeepAlive(this);

            return new ToothPartTypeCollection(ToothPartType.ImplantOutlineRestrictedConstructionSpaceMatrix);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ComplementSurgicalGuideEffectivelyUsedDuringDesign);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.SurgicalGuideTop, ToothPartType.ComplementSurgicalGuideEffectivelyUsedDuringDesign, ToothPartType.SurgicalGuideBottom, ToothPartType.MovingJawMesh, ToothPartType.MovingJawMeshOriginalModel, ToothPartType.JawMesh);
        }

        /// <summary>
        /// Does nothing at all, not even the base call, when there is no jaw. The settings snapshot
        /// is taken before base.PrepareAction and only on the first call. Mounts and anchor pins
        /// are deselected on every call, so no mount starts out selected.
        /// </summary>
        public override void PrepareAction()
        {
            if (this.GetJaw() != null)
            {
                if (_backupCreatedAttachmentSettings == false)
                {
                    // Backup attachment settings as the processor is a dialog-based processor where the user might be frequently changing
                    //  existing setting values:
                    this.BackupExistingStructuresAtProcessorStart();
                    _backupCreatedAttachmentSettings = true;
                }

                // Deselect mounts:
                var mountParts = GetMountParts();
                var allParts = this.GetJaw().AllPartsOfTypes(mountParts);
                foreach (var mount in allParts)
                    mount.IsSelected = false;

                ImplantPlanningHelper.DeselectAllAnchorPins();

                base.PrepareAction();
            }
        }

        /// <summary>
        /// Order matters here. base.UndoAction runs first. Next, every current structure gets its
        /// settings back from the PrepareAction snapshot. Then the skip flag is cleared if
        /// IsReattached is set. Last, CleanUp disposes the cached undo information and clears the
        /// mount selection.
        /// </summary>
        public override void UndoAction()
        {
            base.UndoAction();

            this.RestoreExistingStructuresAtProcessorStart();

            // Update the IsProcessorSkipped property (necessary as a workaround in case of redo/undo action):
            if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null && this.IsReattached == true)
            {
                // Only the stored flag on the guide data changes; FinalizeAction recomputes it the
                // next time the processor finishes.
                this.IsProcessorSkipped = false;
            }

            this.CleanUp();
        }

        /// <summary>
        /// The skip flag is derived: no structure of CurrentAttachmentGuideType means true, and one
        /// or more means false. For example, removing the last surgical-guide attachment before
        /// finishing marks adding as skipped. CleanUp runs before base.FinalizeAction.
        /// </summary>
        public override void FinalizeAction()
        {
            // Update the IsProcessorSkipped property:

            SurgicalGuideAddSubtractStructure[] allStructuresOfCurrentGuideType = this.GetAllExistingStructuresByGuideType(this.GetScene(), this.CurrentAttachmentGuideType).ToArray();

            int numExistingStructures = allStructuresOfCurrentGuideType.Length;

            bool isSkipped = (numExistingStructures == 0);

            this.IsProcessorSkipped = isSkipped;

            this.CleanUp();

            base.FinalizeAction();
        }

        public event OnCollisionTestEventHandler OnCollisionTestEvent;

        /// <summary>
        /// The handler is copied to a local first, so an unsubscribe between the null check and the
        /// call cannot leave a null delegate to invoke.
        /// </summary>
        protected void raise_OnCollisionTestEvent()
        {
            var handler = this.OnCollisionTestEvent;

            if (handler != null)
                handler();
        }

        /// <summary>
        /// Public trigger; RunCollisionDetectionAndReturnCollidingParts calls it once every pair
        /// has been tested.
        /// </summary>
        public void OnCollisionTest()
        {
            raise_OnCollisionTestEvent();
        }

        /// <summary>
        /// Clears old CollisionError states, gathers the candidate parts of CurrentWorkingJaw and
        /// tests every ordered pair. Hits are marked on the parts themselves: structures get
        /// ErrorState CollisionError, and other parts get Tag Colliding. The list of colliding
        /// parts stays local, so callers read the outcome from those marks on the returned parts.
        /// </summary>
        public List<ToothPart> RunCollisionDetectionAndReturnCollidingParts()
        {
            // Simply return in case of invalid parameters:
            if (this.GetJaw() == null)
                return new List<ToothPart>();


            // Update all SurgicalGuideAddSubtractStructure error states:
            List<ToothPart> partsForCollisionDetection = new List<ToothPart>();
            foreach (SurgicalGuideAddSubtractStructure sgs in this.GetAllExistingStructures(this.GetScene()))
            {
                // A structure takes part if it is not a support structure, has more than one
                // handle click, or is visible. Only CollisionError is reset, so any other error
                // state stays as it was.
                if (sgs.Settings.IsSupportStructure == false || sgs.NumHandleClicks > 1 || sgs.Visible == true)
                {
                    // Make only sure that errors of some arbitrary processors do not become visible:
                    if (sgs.JawType == this.CurrentWorkingJaw)
                    {
                        if (sgs.Settings.ErrorState == StructureSettings.ErrorStates.CollisionError)
                            sgs.Settings.ErrorState = StructureSettings.ErrorStates.NoError;

                        if (this.IsProcessorRunningForFixationGuide == false || sgs.IsOnlyUsedForSurgicalGuide == false)
                            partsForCollisionDetection.Add(sgs);
                    }
                }
            }

            // Add all additional parts which are used for comparison during collision detection:
            ToothPartTypeCollection toothPartTypes = this.CurrentToothPartTypeCollectionForCollisionDetection;
            // Each comparison part starts with Tag None, so a Colliding tag from an earlier pass
            // does not linger.
            foreach (ToothPart tp in this.GetJaw().AllPartsOfTypes(toothPartTypes))
            {
                if (tp.JawType == this.CurrentWorkingJaw)
                {
                    partsForCollisionDetection.Add(tp);
                    tp.Tag = CollidingState.None;
                }
            }

            // Determine collisions:
            List<ToothPart> collidingParts = new List<ToothPart>();
            // Both loops run over the same list, so each pair is visited twice, once in each
            // order, and the skip rules below apply to both orders. A part is added to
            // collidingParts at most once.
            foreach (ToothPart part01 in partsForCollisionDetection)
            {
                foreach (ToothPart part02 in partsForCollisionDetection)
                {
                    SurgicalGuideAddSubtractStructure addSubtractPart01 = part01 as SurgicalGuideAddSubtractStructure;
                    SurgicalGuideAddSubtractStructure addSubtractPart02 = part02 as SurgicalGuideAddSubtractStructure;

                    if (part01.Equals(part02) == false)
                    {
                        // Protect user-defined windows during collision detection:
                        // Do not check for collisions when the structure is a window structure and the comparative part is a surgical guide, resp. footprint
                        if (addSubtractPart01 != null && addSubtractPart01.Settings.IsWindowStructure == true && this.CurrentToothPartTypeCollectionForCollisionDetection.Contains(part02.PartType))
                            continue;
                        // Do not check for collisions when the structure is a window structure and the comparative part is a surgical guide, resp. footprint
                        if (addSubtractPart02 != null && addSubtractPart02.Settings.IsWindowStructure == true && this.CurrentToothPartTypeCollectionForCollisionDetection.Contains(part01.PartType))
                            continue;

                        // Do not check for collisions between two parts which are no structures;
                        //  structures are only compared with structures of the same object type or with window structures:
                        if (addSubtractPart01 == null)
                        {
                            if (addSubtractPart02 == null)
                                continue;
                        }
                        else if (addSubtractPart01.Settings.StructureObjectType != StructureSettings.ObjectType.NoSupportStructure || addSubtractPart02 == null || (addSubtractPart02.Settings.StructureObjectType != StructureSettings.ObjectType.NoSupportStructure && addSubtractPart02.Settings.StructureCompoundType != StructureSettings.CompoundType.WindowStructure))
                        {
                            continue;
                        }

                        // Any pair that reaches this test has a structure as part02, because a
                        // null addSubtractPart02 is skipped in both branches above. That is why
                        // its Settings are written below without a null check. part01 may be a
                        // structure or a guide part.
                        if (ImplantPlanningUtilities.DoToothPartsCollide(part01, part02) == true)
                        {
                            if (collidingParts.Contains(part01) == false)
                            {
                                collidingParts.Add(part01);

                                if (addSubtractPart01 != null)
                                {
                                    addSubtractPart01.Settings.ErrorState = StructureSettings.ErrorStates.CollisionError;
                                }
                                else
                                {
                                    part01.Tag = CollidingState.Colliding;
                                }
                            }

                            if (collidingParts.Contains(part02) == false)
                            {
                                collidingParts.Add(part02);

                                addSubtractPart02.Settings.ErrorState = StructureSettings.ErrorStates.CollisionError;
                            }
                        }
                    }
                }
            }

            // Indicate that all collision tests are completed:
            this.OnCollisionTest();

            // Return all parts for which collision detection was just performed:
            return partsForCollisionDetection;
        }

        /// <summary>
        /// Returns an empty list for a null scene. IsToothPartStructureObject leaves out disposed
        /// objects and anything that is not a structure, so the casts below never yield null.
        /// </summary>
        public List<SurgicalGuideAddSubtractStructure> GetAllExistingStructures(Scene scene)
        {
            List<SurgicalGuideAddSubtractStructure> addStructureList = new List<SurgicalGuideAddSubtractStructure>();

            if (scene == null)
                return addStructureList;

            foreach (var viewerObject in scene.ViewerObjects)
            {
                if (this.IsToothPartStructureObject(viewerObject) == true)
                {
                    addStructureList.Add(viewerObject as SurgicalGuideAddSubtractStructure);
                }
            }

            GC.KeepAlive(this);

            return addStructureList;
        }

        /// <summary>
        /// A structure counts for the surgical guide when it is added to it or used only for it,
        /// and likewise for the fixation guide, so one structure can appear in both lists. Any
        /// other guide type gives an empty list.
        /// </summary>
        public List<SurgicalGuideAddSubtractStructure> GetAllExistingStructuresByGuideType(Scene scene, AttachmentGuideType guideType)
        {
            SurgicalGuideAddSubtractStructure sgs = null;
            List<SurgicalGuideAddSubtractStructure> addStructureList = new List<SurgicalGuideAddSubtractStructure>();

            if (scene == null)
                return addStructureList;

            foreach (var viewerObject in scene.ViewerObjects)
            {
                if (this.IsToothPartStructureObject(viewerObject) == true)
                {
                    sgs = viewerObject as SurgicalGuideAddSubtractStructure;
                    switch (guideType)
                    {
                        case AttachmentGuideType.SurgicalGuide:
                            {
                                if (sgs.Settings.IsAddedToSurgicalGuide == true || sgs.Settings.IsOnlyUsedForSurgicalGuide == true)
                                    addStructureList.Add(sgs);

                                break;
                            }
                        case AttachmentGuideType.FixationGuide:
                            {
                                if (sgs.Settings.IsAddedToFixationGuide == true || sgs.Settings.IsOnlyUsedForFixationGuide == true)
                                    addStructureList.Add(sgs);

                                break;
                            }
                        default:
                            {
                                break; // No other cases should exist at the moment (just ignore the current SurgicalGuideAddSubtractStructure in case this case should later occur).
                            }
                    }
                }
            }

            GC.KeepAlive(this);

            return addStructureList;
        }

        /// <summary>
        /// The first call for a StructureID caches a new UndoRedoControlInformation holding the
        /// structure; later calls with the same ID keep the existing entry. In both cases that
        /// entry becomes the one returned by UndoRedoInformationOfCurrentStructure.
        /// </summary>
        public void AddStructureToUndoRedoInformation(SurgicalGuideAddSubtractStructure sgs)
        {
            if (sgs == null)
                return;

            if (_undoRedoControlInformations == null)
                _undoRedoControlInformations = new Dictionary<int, UndoRedoControlInformation>();

            if (_undoRedoControlInformations.ContainsKey(sgs.Settings.StructureID) == false)
            {
                UndoRedoControlInformation cachedInformation = new UndoRedoControlInformation();
                cachedInformation.AddPart(sgs, false);
                _undoRedoControlInformations.Add(sgs.Settings.StructureID, cachedInformation);
            }

            this.UpdateUndoRedoControlInformationOfCurrentStructure(sgs);
        }

        /// <summary>
        /// Clears the cached backups, disposes the entry and drops it by StructureID. Unknown IDs
        /// and a null cache are ignored. _undoRedoControlInformationOfCurrentStructure is not
        /// changed here.
        /// </summary>
        public void RemoveStructureFromUndoRedoInformation(SurgicalGuideAddSubtractStructure sgs)
        {
            if (sgs == null)
                return;
            if (_undoRedoControlInformations == null)
                return;

            if (_undoRedoControlInformations.ContainsKey(sgs.Settings.StructureID) == true)
            {
                UndoRedoControlInformation cachedInformation = _undoRedoControlInformations[sgs.Settings.StructureID];
                cachedInformation.RemoveBackupsAfterUndoRedoControlInformationUsage();

                if (cachedInformation != null)
                    cachedInformation.Dispose();

                _undoRedoControlInformations.Remove(sgs.Settings.StructureID);
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Switches the current entry only when the StructureID is cached. With a debugger
        /// attached, a missing entry or a missing cache throws; without one, the call leaves the
        /// previous current entry in place.
        /// </summary>
        public void UpdateUndoRedoControlInformationOfCurrentStructure(SurgicalGuideAddSubtractStructure sgs)
        {
            if (sgs != null && _undoRedoControlInformations != null)
            {
                if (_undoRedoControlInformations.ContainsKey(sgs.Settings.StructureID) == true)
                    _undoRedoControlInformationOfCurrentStructure = _undoRedoControlInformations[sgs.Settings.StructureID];
                else if (Debugger.IsAttached)
                    throw new Exception("UndoRedoControlInformation of passed SurgicalGuideAddSubtractStructure not found!");

                GC.KeepAlive(this);

                return;
            }
            else if (Debugger.IsAttached)
                throw new Exception("UndoRedoControlInformation on not defined UndoRedoControlInformations or SurgicalGuideAddSubtractStructure is requested!");
            else
                GC.KeepAlive(this);
        }

        /// <summary>
        /// Candidates are the guide tops of both jaws plus the additive structures that are not
        /// text labels themselves, so a label cannot be placed on another label.
        /// </summary>
        public List<ToothPart> GetAllApplicableToothPartsForTextAttachments()
        {
            List<ToothPart> textAttachmentApplicableParts = new List<ToothPart>();

            // Gather some parts which can potentially be used as target for the text attachments:
            textAttachmentApplicableParts.AddRange(this.GetSurgicalGuideTopsForBothJaws());

            List<SurgicalGuideAddSubtractStructure> existingSupportStructures = this.GetAllExistingStructures(this.GetScene());
            foreach (SurgicalGuideAddSubtractStructure sgs in existingSupportStructures)
            {
                if (sgs.Settings.IsAdditive == true && sgs.Settings.IsTextLabel == false)
                {
                    textAttachmentApplicableParts.Add(sgs);
                }
            }

            GC.KeepAlive(this);

            return textAttachmentApplicableParts;
        }

        /// <summary>
        /// Finds an existing connector that joins the two selected mounts in either order,
        /// comparing mounts by reference. Returns null when either mount is unset or no connector
        /// matches. Structures flagged IsConnector are expected to carry
        /// MountConnectorStructureSettings.
        /// </summary>
        public SurgicalGuideAddSubtractStructure CheckIfMountConnectorBetweenSelectedMountsAlreadyExists()
        {
            if (MountConnectorStructureMount01 != null && MountConnectorStructureMount02 != null)
            {
                foreach (SurgicalGuideAddSubtractStructure sgs in this.GetAllExistingStructures(this.GetScene()))
                {
                    if (sgs.Settings.IsConnector == true)
                    {
                        var mount01 = (sgs.Settings as MountConnectorStructureSettings).Mount01;
                        var mount02 = (sgs.Settings as MountConnectorStructureSettings).Mount02;

                        if ((ReferenceEquals(mount01, MountConnectorStructureMount01) && ReferenceEquals(mount02, MountConnectorStructureMount02)) ||
                            (ReferenceEquals(mount01, MountConnectorStructureMount02) && ReferenceEquals(mount02, MountConnectorStructureMount01)))
                            return sgs;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Each condition can only turn isApplicable on, never off, so a part qualifies as soon as
        /// any rule matches. Under OriginalGuide, a SurgicalGuideBottom qualifies for the surgical
        /// guide and a base part type qualifies for the fixation guide. Under CsgWorkflow, a base
        /// part type qualifies either way. Without a jaw or planning data the method returns null
        /// rather than an empty list.
        /// </summary>
        public List<ToothPart> GetSurgicalGuideBottomsForBothJaws()
        {
            if (this.GetJaw() != null && this.GetJaw().ImplantPlanningData != null)
            {
                bool isApplicable = false;
                List<ToothPart> parts = new List<ToothPart>();

                foreach (ToothPart tp in this.GetAllPartsForInput(false))
                {
                    isApplicable = false;
                    if (this.SurgicalGuideWorkflowForStaticJaw == SurgicalGuideWorkflows.OriginalGuide && tp.PartType == ToothPartType.SurgicalGuideBottom)
                        isApplicable = (this.IsProcessorRunningForFixationGuide) ? isApplicable : true;
                    if (this.SurgicalGuideWorkflowForStaticJaw == SurgicalGuideWorkflows.OriginalGuide && ToothPartTypeCollection.SurgicalGuideBasePartTypes.Contains(tp.PartType))
                        isApplicable = (this.IsProcessorRunningForFixationGuide) ? true : isApplicable;
                    if (this.SurgicalGuideWorkflowForStaticJaw == SurgicalGuideWorkflows.CsgWorkflow && ToothPartTypeCollection.SurgicalGuideBasePartTypes.Contains(tp.PartType))
                        isApplicable = true;
                    if (this.SurgicalGuideWorkflowForMovingJaw == SurgicalGuideWorkflows.OriginalGuide && tp.PartType == ToothPartType.SurgicalGuideBottom)
                        isApplicable = (this.IsProcessorRunningForFixationGuide) ? isApplicable : true;
                    if (this.SurgicalGuideWorkflowForMovingJaw == SurgicalGuideWorkflows.OriginalGuide && ToothPartTypeCollection.SurgicalGuideBasePartTypes.Contains(tp.PartType))
                        isApplicable = (this.IsProcessorRunningForFixationGuide) ? true : isApplicable;
                    if (this.SurgicalGuideWorkflowForMovingJaw == SurgicalGuideWorkflows.CsgWorkflow && ToothPartTypeCollection.SurgicalGuideBasePartTypes.Contains(tp.PartType))
                        isApplicable = true;

                    if (isApplicable == false)
                        continue;

                    if (parts.Contains(tp) == false)
                        parts.Add(tp);
                }

                GC.KeepAlive(this);

                return parts;
            }

            GC.KeepAlive(this);

            return null;
        }

        /// <summary>
        /// Takes the first part of the given jaw from GetSurgicalGuideBottomsForBothJaws that fits
        /// that jaw's workflow. In dual-jaw planning the upper jaw follows the static workflow and
        /// the lower jaw the moving one; in single-jaw planning only the static workflow counts. A
        /// fixation-guide run also accepts any base part type.
        /// </summary>
        public ToothPart GetSurgicalGuideBottomForJaw(JawType currentWorkingJaw)
        {
            if (this.GetJaw() != null && this.GetJaw().ImplantPlanningData != null)
            {
                foreach (ToothPart tp in this.GetSurgicalGuideBottomsForBothJaws())
                {
                    if (tp.JawType == currentWorkingJaw)
                    {
                        bool isSurgicalGuide = false;

                        if (this.GetJaw().ImplantPlanningData.IsDualJawPlanning == true)
                        {
                            if ((tp.JawType == JawType.UpperJaw && this.SurgicalGuideWorkflowForStaticJaw == SurgicalGuideWorkflows.OriginalGuide ||
                                tp.JawType == JawType.LowerJaw && this.SurgicalGuideWorkflowForMovingJaw == SurgicalGuideWorkflows.OriginalGuide) &&
                                tp.PartType == ToothPartType.SurgicalGuideBottom)
                            {
                                isSurgicalGuide = true;
                            }
                            else if ((tp.JawType == JawType.UpperJaw && this.SurgicalGuideWorkflowForStaticJaw == SurgicalGuideWorkflows.CsgWorkflow ||
                                tp.JawType == JawType.LowerJaw && this.SurgicalGuideWorkflowForMovingJaw == SurgicalGuideWorkflows.CsgWorkflow) &&
                                ToothPartTypeCollection.SurgicalGuideBasePartTypes.Contains(tp.PartType))
                            {
                                isSurgicalGuide = true;
                            }
                        }
                        else
                        {
                            if (this.SurgicalGuideWorkflowForStaticJaw == SurgicalGuideWorkflows.OriginalGuide && tp.PartType == ToothPartType.SurgicalGuideBottom)
                                isSurgicalGuide = true;
                            else if (this.SurgicalGuideWorkflowForStaticJaw == SurgicalGuideWorkflows.CsgWorkflow && ToothPartTypeCollection.SurgicalGuideBasePartTypes.Contains(tp.PartType))
                                isSurgicalGuide = true;
                        }
                        if (ToothPartTypeCollection.SurgicalGuideBasePartTypes.Contains(tp.PartType) && this.IsProcessorRunningForFixationGuide)
                            isSurgicalGuide = true;

                        if (isSurgicalGuide == false)
                            continue;

                        GC.KeepAlive(this);

                        return tp;
                    }
                }

                return null;
            }

            GC.KeepAlive(this);

            return null;
        }

        /// <summary>
        /// Uses the same accumulate-only rule as the bottom lookup: SurgicalGuideTop under
        /// OriginalGuide and base part types under CsgWorkflow, for either workflow. The jaw is not
        /// checked here, so when the two jaws use different workflows both kinds of part can be
        /// returned; GetSurgicalGuideTopForJaw does the per-jaw filtering.
        /// </summary>
        public virtual List<ToothPart> GetSurgicalGuideTopsForBothJaws()
        {
            if (this.GetJaw() != null && this.GetJaw().ImplantPlanningData != null)
            {
                bool isApplicable = false;
                List<ToothPart> parts = new List<ToothPart>();

                foreach (ToothPart tp in this.GetAllPartsForInput(false))
                {
                    isApplicable = false;
                    if (this.SurgicalGuideWorkflowForStaticJaw == SurgicalGuideWorkflows.OriginalGuide)
                        isApplicable = (tp.PartType == ToothPartType.SurgicalGuideTop) ? true : isApplicable;
                    if (this.SurgicalGuideWorkflowForStaticJaw == SurgicalGuideWorkflows.CsgWorkflow)
                        isApplicable = (ToothPartTypeCollection.SurgicalGuideBasePartTypes.Contains(tp.PartType)) ? true : isApplicable;
                    if (this.SurgicalGuideWorkflowForMovingJaw == SurgicalGuideWorkflows.OriginalGuide)
                        isApplicable = (tp.PartType == ToothPartType.SurgicalGuideTop) ? true : isApplicable;
                    if (this.SurgicalGuideWorkflowForMovingJaw == SurgicalGuideWorkflows.CsgWorkflow)
                        isApplicable = (ToothPartTypeCollection.SurgicalGuideBasePartTypes.Contains(tp.PartType)) ? true : isApplicable;

                    if (isApplicable == false)
                        continue;

                    if (parts.Contains(tp) == false)
                        parts.Add(tp);
                }

                GC.KeepAlive(this);

                return parts;
            }

            GC.KeepAlive(this);

            return null;
        }

        /// <summary>
        /// Mirrors GetSurgicalGuideBottomForJaw, matching SurgicalGuideTop instead of
        /// SurgicalGuideBottom and without the fixation-guide case. Returns null when no part of
        /// the jaw qualifies.
        /// </summary>
        public virtual ToothPart GetSurgicalGuideTopForJaw(JawType currentWorkingJaw)
        {
            foreach (ToothPart tp in this.GetSurgicalGuideTopsForBothJaws())
            {
                if (tp.JawType == currentWorkingJaw)
                {
                    bool isSurgicalGuide = false;

                    if (this.GetJaw().ImplantPlanningData.IsDualJawPlanning == true)
                    {
                        if ((tp.JawType == JawType.UpperJaw && this.SurgicalGuideWorkflowForStaticJaw == SurgicalGuideWorkflows.OriginalGuide ||
                            tp.JawType == JawType.LowerJaw && this.SurgicalGuideWorkflowForMovingJaw == SurgicalGuideWorkflows.OriginalGuide) &&
                            tp.PartType == ToothPartType.SurgicalGuideTop)
                        {
                            isSurgicalGuide = true;
                        }
                        else if ((tp.JawType == JawType.UpperJaw && this.SurgicalGuideWorkflowForStaticJaw == SurgicalGuideWorkflows.CsgWorkflow ||
                            tp.JawType == JawType.LowerJaw && this.SurgicalGuideWorkflowForMovingJaw == SurgicalGuideWorkflows.CsgWorkflow) &&
                            ToothPartTypeCollection.SurgicalGuideBasePartTypes.Contains(tp.PartType))
                        {
                            isSurgicalGuide = true;
                        }
                    }
                    else
                    {
                        if (this.SurgicalGuideWorkflowForStaticJaw == SurgicalGuideWorkflows.OriginalGuide && tp.PartType == ToothPartType.SurgicalGuideTop)
                            isSurgicalGuide = true;
                        else if (this.SurgicalGuideWorkflowForStaticJaw == SurgicalGuideWorkflows.CsgWorkflow && ToothPartTypeCollection.SurgicalGuideBasePartTypes.Contains(tp.PartType))
                            isSurgicalGuide = true;
                    }

                    if (isSurgicalGuide == false)
                        continue;

                    GC.KeepAlive(this);

                    return tp;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first input part of the jaw, in GetAllPartsForInput order, whose type fits.
        /// Jaw meshes, moving jaw meshes and guide bottoms always fit. Original models fit under
        /// CsgWorkflow and guide tops under OriginalGuide, and the moving-jaw variants of these
        /// match only lower-jaw parts. This is first match, not best match, so a guide top listed
        /// before the jaw mesh is the one returned.
        /// </summary>
        public ToothPart GetJawPart(JawType jawType)
        {
            if (this.GetJaw() != null && this.GetJaw().ImplantPlanningData != null)
            {
                foreach (ToothPart tp in this.GetAllPartsForInput(false))
                {
                    if (tp.JawType == jawType)
                    {
                        bool isJawPart = false;

                        if (tp.PartType == ToothPartType.JawMesh)
                            isJawPart = true;
                        else if (this.SurgicalGuideWorkflowForStaticJaw == SurgicalGuideWorkflows.CsgWorkflow && tp.PartType == ToothPartType.MovingJawMeshOriginalModel && tp.JawType == jawType)
                            isJawPart = true;
                        else if (this.SurgicalGuideWorkflowForMovingJaw == SurgicalGuideWorkflows.CsgWorkflow && tp.PartType == ToothPartType.MovingJawMeshOriginalModel && tp.JawType == JawType.LowerJaw)
                            isJawPart = true;
                        else if (tp.PartType == ToothPartType.MovingJawMesh)
                            isJawPart = true;
                        else if (this.SurgicalGuideWorkflowForStaticJaw == SurgicalGuideWorkflows.OriginalGuide && tp.PartType == ToothPartType.SurgicalGuideTop && tp.JawType == jawType)
                            isJawPart = true;
                        else if (this.SurgicalGuideWorkflowForMovingJaw == SurgicalGuideWorkflows.OriginalGuide && tp.PartType == ToothPartType.SurgicalGuideTop && tp.JawType == JawType.LowerJaw)
                            isJawPart = true;
                        else if (tp.PartType == ToothPartType.SurgicalGuideBottom)
                            isJawPart = true;

                        if (isJawPart == true)
                        {
                            GC.KeepAlive(this);

                            return tp;
                        }
                    }
                }

                return null;
            }

            GC.KeepAlive(this);

            return null;
        }

        public ToothPartTypeCollection GetMountParts()
        {
            ToothPartTypeCollection mountParts = new ToothPartTypeCollection(ToothPartType.SurgicalGuideMount, ToothPartType.AnchorPinMount);

            GC.KeepAlive(this);

            return mountParts;
        }

        public ToothPartTypeCollection GetApplicablePartsForAttachments()
        {
            ToothPartTypeCollection parts = new ToothPartTypeCollection(ToothPartType.SurgicalGuideTop, ToothPartType.MovingJawMeshOriginalModel);
            parts.AddRange(this.GetMountParts());

            GC.KeepAlive(this);

            return parts;
        }

        /// <summary>
        /// Disposed viewer objects never count, so callers can cast a positive result without a
        /// null check.
        /// </summary>
        public bool IsToothPartStructureObject(ViewerObject vo)
        {
            if (vo != null && vo.IsDisposedViewerObject == false)
            {
                return (vo as SurgicalGuideAddSubtractStructure) != null;
            }
            GC.KeepAlive(this);

            return false;
        }

        /// <summary>
        /// Deselects both mounts before dropping them, so no mount stays highlighted after the
        /// reset, and marks both contact points as unset with NaN.
        /// </summary>
        public void ResetMountConnectorInformation()
        {
            if (MountConnectorStructureMount01 != null)
                MountConnectorStructureMount01.IsSelected = false;
            if (MountConnectorStructureMount02 != null)
                MountConnectorStructureMount02.IsSelected = false;

            MountConnectorStructureMount01 = null;
            MountConnectorStructureMount02 = null;

            ConnectorStructureContactPoint01 = Vec3.NaN;
            ConnectorStructureContactPoint02 = Vec3.NaN;
        }

        /// <summary>
        /// Returns +Z when there is no jaw, no planning data, JawType None, or no guide bottom for
        /// the jaw. Otherwise the lower jaw uses JawAxisTop and the upper jaw its negation; for
        /// example, JawAxisTop (0,0,1) gives (0,0,-1) for the upper jaw. A NaN or infinite axis
        /// throws under a debugger and falls back to +Z otherwise.
        /// </summary>
        public Vec3 GetOcclusalAxisForJaw(JawType jawType)
        {
            Vec3 occlusalAxis = Vec3.AxisZ;

            if (this.GetJaw() != null && this.GetJaw().ImplantPlanningData != null && jawType != DentalData.JawType.None)
            {
                var surgicalGuideBottom = this.GetSurgicalGuideBottomForJaw(jawType);

                if (surgicalGuideBottom == null)
                    return occlusalAxis;

                if (jawType == DentalData.JawType.LowerJaw)
                    occlusalAxis = this.GetJaw().ImplantPlanningData.JawAxisTop;
                else
                    occlusalAxis = -this.GetJaw().ImplantPlanningData.JawAxisTop;

                if (occlusalAxis.isNaN_Or_Infinity == true)
                {
                    if (Debugger.IsAttached)
                        throw new Exception("Dear developer: Why is the occlusal axis for current attachment computation invalid?");
                    else
                        occlusalAxis = Vec3.AxisZ;
                }

                GC.KeepAlive(this);

                return occlusalAxis;
            }

            GC.KeepAlive(this);

            return occlusalAxis;
        }

        /// <summary>
        /// Does nothing without a scene. Each cached entry has its backups removed before it is
        /// disposed, and the dictionary is then set to null so that
        /// AddStructureToUndoRedoInformation starts a fresh cache. The PrepareAction snapshot is
        /// not touched here.
        /// </summary>
        protected void CleanUp()
        {
            if (this.GetScene() != null)
            {
                // Remove all backup info:
                if (_undoRedoControlInformations != null)
                {
                    foreach (int key in _undoRedoControlInformations.Keys)
                    {
                        _undoRedoControlInformations[key].RemoveBackupsAfterUndoRedoControlInformationUsage();

                        UndoRedoControlInformation cachedInformation = _undoRedoControlInformations[key];

                        if (cachedInformation != null)
                            cachedInformation.Dispose();
                    }

                    _undoRedoControlInformations.Clear();
                    _undoRedoControlInformations = null;
                }

                this.ResetMountConnectorInformation();
            }
        }

        /// <summary>
        /// The getter creates an empty dictionary on demand and so never returns null; assigning
        /// null only drops the current dictionary until the next read.
        /// </summary>
        private Dictionary<int, StructureSettings> SettingsForExistingStructuresAtProcessorStartBackup
        {
            get
            {
                if (_settingsForExistingStructuresAtProcessorStartBackup == null)
                    _settingsForExistingStructuresAtProcessorStartBackup = new Dictionary<int, StructureSettings>();

                return _settingsForExistingStructuresAtProcessorStartBackup;
            }
            set { _settingsForExistingStructuresAtProcessorStartBackup = value; }
        }

        /// <summary>
        /// Clones the settings of every structure, keyed by StructureID. Two structures with the
        /// same ID would make Add throw. The _backupCreatedAttachmentSettings guard means this only
        /// runs before PrepareAction sets that flag.
        /// </summary>
        private void BackupExistingStructuresAtProcessorStart()
        {
            if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null && this.GetScene() != null && _backupCreatedAttachmentSettings == false)
            {
                foreach (ViewerObject viewerObject in this.GetScene().ViewerObjects)
                {
                    if (this.IsToothPartStructureObject(viewerObject) == true)
                    {
                        SurgicalGuideAddSubtractStructure sgs = viewerObject as SurgicalGuideAddSubtractStructure;

                        if (sgs != null)
                            this.SettingsForExistingStructuresAtProcessorStartBackup.Add(sgs.Settings.StructureID, sgs.Settings.Clone());
                    }
                }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// The StructureID of every current structure must be present in the snapshot; the
        /// dictionary indexer throws KeyNotFoundException for any ID that is not.
        /// </summary>
        private void RestoreExistingStructuresAtProcessorStart()
        {
            if (this.SettingsForExistingStructuresAtProcessorStartBackup != null && this.SettingsForExistingStructuresAtProcessorStartBackup.Count > 0)
            {
                foreach (SurgicalGuideAddSubtractStructure sgs in this.GetAllExistingStructures(this.GetScene()))
                {
                    sgs.Settings = this.SettingsForExistingStructuresAtProcessorStartBackup[sgs.Settings.StructureID];
                }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Both outputs are reset to NaN first and stay NaN if either nearest-point search fails.
        /// Each nearest point is searched within the center-to-center distance. It is then
        /// projected onto a plane through its mount center whose normal is the sleeve support axis
        /// of that mount's support, so each contact point lies level with its mount center along
        /// that axis.
        /// </summary>
        private void ComputeMountConnectorContactPoints(ToothPart mount01, ToothPart mount02, ref Vec3 contactPoint01, ref Vec3 contactPoint02)
        {
            if (mount01 != null && mount02 != null && this.IsValidMount(mount01) && this.IsValidMount(mount02))
            {
                contactPoint01 = Vec3.NaN;
                contactPoint02 = Vec3.NaN;

                Vec3 centerOfMount01 = mount01.GetCenter();
                ObjectPartInfo nearestPointOnMount01 = mount01.findNearestPoint(mount02, centerOfMount01.distanceTo(mount02.GetCenter()));
                Vec3 centerOfMount01ForMount02 = mount01.GetCenter();
                ObjectPartInfo nearestPointOnMount02 = mount02.findNearestPoint(mount01, centerOfMount01ForMount02.distanceTo(mount02.GetCenter()));

                if (nearestPointOnMount01 != null && nearestPointOnMount02 != null)
                {
                    ToothPart associatedSupportOfMount01 = this.GetAssociatedSupportOfMount(mount01);
                    ToothPart associatedSupportOfMount02 = this.GetAssociatedSupportOfMount(mount02);

                    Vec3 supportAxis01 = SurgicalGuidePillarsProcessor.DetermineSleeveSupportAxis(associatedSupportOfMount01).Value;
                    Vec3 supportAxis02 = SurgicalGuidePillarsProcessor.DetermineSleeveSupportAxis(associatedSupportOfMount02).Value;

                    CPlane plane01 = new CPlane(supportAxis01, mount01.GetCenter());
                    contactPoint01 = plane01.projectPoint(nearestPointOnMount01.LocationGlobal);

                    CPlane plane02 = new CPlane(supportAxis02, mount02.GetCenter());
                    contactPoint02 = plane02.projectPoint(nearestPointOnMount02.LocationGlobal);
                }

                GC.KeepAlive(this);
            }
            else
            {
                if (Debugger.IsAttached)
                    throw new Exception("No valid input data for generation of connector centers!");

                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Builds a cylinder centered between the contact points, with its axis pointing from
        /// contactPoint02 to contactPoint01 and its length equal to the distance between the end
        /// points. The radius r solves 2πr² + 2πd·r = contactSize, where d is the contact distance,
        /// and Math.Max keeps the non-negative root. Example: d = 1 and contactSize = 4π give a
        /// root of 6π, so r = (6π − 2π)/(4π) = 1. Any exception, including an invalid mesh, yields
        /// null.
        /// </summary>
        private ViewerObject GenerateLongDistanceConnectorBetweenMounts(ToothPart mount01, ToothPart mount02, Vec3 contactPoint01, Vec3 contactPoint02, Vec3 endPoint01, Vec3 endPoint02, double minimumThickness, double contactSize)
        {
            if (mount01 != null && mount02 != null && contactPoint01.isNaN_Or_Infinity == false && contactPoint02.isNaN_Or_Infinity == false)
            {
                ViewerObject cylinder = null;

                try
                {
                    Vec3 connectorCenter = (contactPoint01 + contactPoint02) * 0.5;
                    Vec3 connectorAxis = (contactPoint01 - contactPoint02).GetNormalized();
                    float contactDistance = (float)contactPoint01.distanceTo(contactPoint02);
                    float connectorLength = (float)endPoint01.distanceTo(endPoint02);
                    double circumference = contactDistance * 2.0 * Math.PI;
                    float discriminantRoot = (float)Math.Sqrt(Math.Pow(circumference, 2.0) + contactSize * (8.0 * Math.PI));
                    float radiusCandidate01 = (float)(discriminantRoot - circumference);
                    float radiusCandidate02 = (float)(contactDistance * -2.0 * Math.PI - discriminantRoot);
                    float radius = (float)(Math.Max(radiusCandidate01, radiusCandidate02) / (4.0 * Math.PI));

                    int closeEnds = ApplicationSettings.AddRemoveMeshCreateCylinderCloseEnds;
                    int stacks = ApplicationSettings.AddRemoveMeshCreateCylinderStacks;
                    int slices = ApplicationSettings.AddRemoveMeshCreateCylinderSlices;

                    cylinder = MeshFactoryDotNet.CreateCylinder((Viewer)this.GetScene(), connectorCenter, connectorAxis, radius, connectorLength, slices, stacks, closeEnds, default(FeatureLabel), default(FeatureLabel), default(FeatureLabel));

                    // An invalid mesh is removed from the viewer before the exception is thrown,
                    // so the catch below returns null without leaving the failed cylinder in the
                    // scene.
                    if (!this.IsViewerObjectMeshValid(cylinder))
                    {
                        ((Viewer)this.GetScene()).RemoveObject(cylinder, true);
                        cylinder = null;
                        throw new ConnectorPartException("Generation of long distance connector failed due to invalid mesh");
                    }
                }
                catch (Exception)
                {
                    return null;
                }

                GC.KeepAlive(this);

                return cylinder;
            }

            if (Debugger.IsAttached)
                throw new Exception("No valid input data for generation of long distance connector!");

            GC.KeepAlive(this);

            return null;
        }

        /// <summary>
        /// Starts at 95% of the smaller half-height of the two supports, each measured along its
        /// occlusal axis. It then limits this to 95% of the distance from each end point to where a
        /// ray along the occlusal axis, starting on the support surface, meets the plane at that
        /// end, and caps the result at 3. Example: heights 4 and 6 give min(2, 3)·0.95 = 1.9;
        /// distances 1.5 and none give 1.5·0.95 = 1.425, which stays below 3. Invalid input returns
        /// 0.5.
        /// </summary>
        private double ComputeInitialRadiusForLongDistanceConnector(ToothPart mount01, ToothPart mount02, Vec3 mountOcclusalAxis01, Vec3 mountOcclusalAxis02, Vec3 longDistanceConnectorEndPoint01, Vec3 longDistanceConnectorEndPoint02)
        {
            if (mount01 != null && mount02 != null && this.GetAssociatedSupportOfMount(mount01) != null && this.GetAssociatedSupportOfMount(mount02) != null && !mountOcclusalAxis01.isZeroVector && !mountOcclusalAxis01.isNaN_Or_Infinity && !mountOcclusalAxis02.isNaN_Or_Infinity && !mountOcclusalAxis02.isZeroVector && !longDistanceConnectorEndPoint01.isNaN_Or_Infinity && !longDistanceConnectorEndPoint02.isNaN_Or_Infinity)
            {
                ToothPart associatedSupportOfMount1 = this.GetAssociatedSupportOfMount(mount01);
                ToothPart associatedSupportOfMount2 = this.GetAssociatedSupportOfMount(mount02);

                double radius = Math.Min(associatedSupportOfMount1.EstimateHeight(mountOcclusalAxis01) * 0.5, associatedSupportOfMount2.EstimateHeight(mountOcclusalAxis02) * 0.5) * 0.95;

                // Compute maximum radius:
                Vec3 longDistanceConnectorAxis = (longDistanceConnectorEndPoint01 - longDistanceConnectorEndPoint02).GetNormalized();
                Vec3 mountLongitudinalAxis01 = (associatedSupportOfMount1.GetCenter() - longDistanceConnectorEndPoint01).GetNormalized();
                Ray ray = new Ray(longDistanceConnectorEndPoint01, mountLongitudinalAxis01);
                ObjectPartInfo intersectionPoint = (associatedSupportOfMount1 as ViewerObject).findRayIntersection(ray, 0.0, double.MaxValue);
                Vec3 intersect01 = default(Vec3);
                if (intersectionPoint != null)
                {
                    Vec3 direction01 = -mountOcclusalAxis01;
                    Vec3 origin01 = intersectionPoint.LocationGlobal;
                    Ray ray01 = new Ray(origin01, direction01);
                    CPlane cutPlane01 = new CPlane(longDistanceConnectorAxis, longDistanceConnectorEndPoint01);
                    ray01.Intersect(cutPlane01, ref intersect01);

                    // If the first direction gives no usable hit (NaN, infinite or zero vector),
                    // the ray is flipped along the occlusal axis and tried once more. The second
                    // end below does the same against the reversed plane normal.
                    if (intersect01.isNaN_Or_Infinity == true || intersect01.isZeroVector == true)
                    {
                        Vec3 invertedDirection01 = ray01.Direction * -1;
                        ray01.Direction = invertedDirection01;
                        cutPlane01 = new CPlane(longDistanceConnectorAxis, longDistanceConnectorEndPoint01);
                        ray01.Intersect(cutPlane01, ref intersect01);
                    }
                }

                Vec3 mountLongitudinalAxis02 = (associatedSupportOfMount2.GetCenter() - longDistanceConnectorEndPoint02).GetNormalized();
                ray = new Ray(longDistanceConnectorEndPoint02, mountLongitudinalAxis02);
                intersectionPoint = (associatedSupportOfMount2 as ViewerObject).findRayIntersection(ray, 0.0, double.MaxValue);
                Vec3 intersect02 = default(Vec3);
                if (intersectionPoint != null)
                {
                    Vec3 direction02 = -mountOcclusalAxis02;
                    Vec3 origin02 = intersectionPoint.LocationGlobal;
                    Ray ray02 = new Ray(origin02, direction02);
                    CPlane cutPlane02 = new CPlane(-longDistanceConnectorAxis, longDistanceConnectorEndPoint02);
                    ray02.Intersect(cutPlane02, ref intersect02);
                    if (intersect02.isNaN_Or_Infinity == true || intersect02.isZeroVector == true)
                    {
                        direction02 = mountOcclusalAxis02;
                        ray02.Direction = direction02;
                        cutPlane02 = new CPlane(-longDistanceConnectorAxis, longDistanceConnectorEndPoint02);
                        ray02.Intersect(cutPlane02, ref intersect02);
                    }
                }

                // With no hit at either end, only the cap of 3 applies.
                if (intersect01.isNaN_Or_Infinity == true && intersect02.isNaN_Or_Infinity == true)
                {
                    radius = Math.Min(radius, 3);

                    GC.KeepAlive(this);

                    return radius;
                }

                double dist01 = double.MaxValue;
                double dist02 = double.MaxValue;
                if (intersect01.isNaN_Or_Infinity == false && intersect01.isZeroVector == false)
                    dist01 = intersect01.distanceTo(longDistanceConnectorEndPoint01);

                if (intersect02.isNaN_Or_Infinity == false && intersect02.isZeroVector == false)
                    dist02 = intersect02.distanceTo(longDistanceConnectorEndPoint02);

                // A missing hit leaves its distance at double.MaxValue, so only an end that was
                // hit limits the radius.
                radius = Math.Min(radius, Math.Min(dist01, dist02) * 0.95);

                // To avoid possible collisions of the connector with existing structures, the radius is simply limited to a moderate value:
                radius = Math.Min(radius, 3);

                GC.KeepAlive(this);

                return radius;
            }

            if (Debugger.IsAttached)
                throw new Exception("No valid input data for computation of initial long distance connector radius!");

            GC.KeepAlive(this);

            return 0.5;
        }

        /// <summary>
        /// Projects the contact point onto the support's plane (normal: occlusal axis, through the
        /// support center) and casts a ray from there toward the support center. The surface hit is
        /// projected onto a parallel plane through the mount center, and the end point lies along
        /// the connector axis from the contact point, at half the contact-to-hit distance. Example:
        /// a distance of 4 gives an end point 2 units along the axis. No hit or invalid input gives
        /// NaN.
        /// </summary>
        private Vec3 ComputeEndPointOfLongDistanceConnector(ToothPart mount, Vec3 contactPoint, Vec3 connectorLongitudinalAxis, Vec3 occlusalAxisOfMount)
        {
            if (mount != null && this.GetAssociatedSupportOfMount(mount) != null && !contactPoint.isNaN_Or_Infinity && !connectorLongitudinalAxis.isZeroVector && !connectorLongitudinalAxis.isNaN_Or_Infinity && !occlusalAxisOfMount.isZeroVector && !occlusalAxisOfMount.isNaN_Or_Infinity)
            {
                ToothPart associatedSupportOfMount = this.GetAssociatedSupportOfMount(mount);

                Vec3 supportCenter = associatedSupportOfMount.GetCenter();
                CPlane supportPlane = new CPlane(occlusalAxisOfMount, supportCenter);
                Vec3 projectedPoint = supportPlane.projectPoint(contactPoint);
                Vec3 directionToSupport = (associatedSupportOfMount.GetCenter() - projectedPoint).GetNormalized();
                Ray ray = new Ray(projectedPoint, directionToSupport);
                ObjectPartInfo intersectionPoint = (associatedSupportOfMount as ViewerObject).findRayIntersection(ray, 0.0, double.MaxValue);
                if (intersectionPoint == null)
                {
                    if (Debugger.IsAttached)
                        throw new Exception("No valid intersection point could be found for computation of long distance connector endpoint. This should not happen!");

                    GC.KeepAlive(this);

                    return Vec3.NaN;
                }

                Vec3 mountCenter = mount.GetCenter();
                CPlane cutPlane = new CPlane(occlusalAxisOfMount, mountCenter);
                projectedPoint = cutPlane.projectPoint(intersectionPoint.LocationGlobal);
                Vec3 contactToProjectedPoint = projectedPoint - contactPoint;
                double halfDistance = contactToProjectedPoint.Length * 0.5;
                Vec3 endPoint = contactPoint + connectorLongitudinalAxis * halfDistance;

                GC.KeepAlive(this);

                return endPoint;
            }

            if (Debugger.IsAttached)
                throw new Exception("No valid input data for computation of long distance connector endpoint!");

            GC.KeepAlive(this);

            return Vec3.NaN;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private bool IsValidMount(ToothPart mount)
        {
            // && binds tighter than ||, so the test reads: null, or a type that is neither
            // SurgicalGuideMount nor AnchorPinMount.
            if (mount == null || mount.PartType != ToothPartType.SurgicalGuideMount && mount.PartType != ToothPartType.AnchorPinMount)
            {
                GC.KeepAlive(this);

                return false;
            }

            GC.KeepAlive(this);

            return true;
        }

        /// <summary>
        /// A surgical guide mount's support is the tooth's SurgicalGuide part. An anchor pin
        /// mount's support is its parent object, accepted only if that object is an
        /// AnchorPinSupport. Every other case returns null, throwing first under a debugger.
        /// </summary>
        private ToothPart GetAssociatedSupportOfMount(ToothPart mount)
        {
            if (!IsValidMount(mount))
                return null;

            ToothPart mountSupport = null;

            switch (mount.PartType)
            {
                case ToothPartType.SurgicalGuideMount:
                    {
                        mountSupport = mount.Tooth[ToothPartType.SurgicalGuide];
                        break;
                    }
                case ToothPartType.AnchorPinMount:
                    {
                        ToothPart anchorPinSupport = (mount as ViewerObject).ChildObjectParent as ToothPart;
                        if (anchorPinSupport != null && anchorPinSupport.PartType == ToothPartType.AnchorPinSupport)
                        {
                            mountSupport = anchorPinSupport;
                        }
                        else if (Debugger.IsAttached)
                            throw new Exception("Dear developer: Why has the anchor pin mount no valid parent object (i.e., the anchor pin support)?");

                        break;
                    }
                default:
                    {
                        if (Debugger.IsAttached)
                            throw new Exception("No valid mount part passed!");

                        break;
                    }
            }

            GC.KeepAlive(this);

            return mountSupport;
        }

        #endregion

        #region Disposing

        private void DisposeManagedResources()
        {
            ReleaseResources();
        }

        /// <summary>
        /// The snapshot is cleared and set to null before CleanUp disposes the cached undo
        /// information; both dispose paths below run this.
        /// </summary>
        private void ReleaseResources()
        {
            if (SettingsForExistingStructuresAtProcessorStartBackup != null)
            {
                SettingsForExistingStructuresAtProcessorStartBackup.Clear();
                SettingsForExistingStructuresAtProcessorStartBackup = null;
            }

            CleanUp();
        }

        /// <summary>
        /// Both branches release the same resources, and the finally blocks make sure the base
        /// disposal runs even if releasing throws.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManagedResources();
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
                    ReleaseResources();
                }
                finally
                {
                    base.Dispose(false);
                }
            }

        }

        #endregion
    }
}
