using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.ImplantPlanning;
using DentalGUIHelper;
using DentalHelperLib;
using DentalProcessors.Models.Interface;
using ModelAttachmentsDotNet;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using static DentalData.SurgicalGuideData;

namespace DentalProcessors
{
    public unsafe partial class SurgicalGuideAddRemoveStructuresProcessor : ImplantPlanningProcessorBase, IModelAttachmentProcessor
    {
        //
        public SurgicalGuideAddRemoveStructuresProcessor()
       : base()
        {
            // The constructor only sets defaults. The control is named by its full type string,
            // jaw movement is switched off, both post-alignment transforms start as identity so
            // stored and scene coordinates coincide, and no modified guide top or model builder
            // settings are held yet.
            this.ControlTypeName = "DentalProcessorControls.SurgicalGuide.SurgicalGuideAddRemoveStructuresProcessorControl";

            this.JawMovementAllowed = false;

            // GetForbiddenParts casts this value to short. Values from 1 to 98 go to the dongle
            // check, 99 or more count as a failed check, and zero or less skip the check.
            base.m_DongleModuleID = 34;
            base.UndoActionStoreBackupForApplicableTeethOnly = true;

            this._modifiedSurgicalGuideTop = null;
            this._isReattached = false;
            this._postAlignmentTransformInverse = Matrix4.Identity;
            this._postAlignmentTransform = this._postAlignmentTransformInverse;
            this._modelBuilderSettings = null;

            // One UndoRedoControlInformation instance is stored in the field exposed as
            // UndoRedoInformationForAttachments and is also handed to the MeshControllerManager,
            // together with this processor as attachment manager. DisposeUnmanaged later releases
            // the backups of this same instance and disposes it.
            UndoRedoControlInformation _undoRedoInformationForAttachments = new UndoRedoControlInformation();
            this._undoRedoInformationForAttachments = _undoRedoInformationForAttachments;
            this._attachmentControllerManager = new MeshControllerManager(_undoRedoInformationForAttachments, this as IModelAttachmentManager);
        }

        #region Definitions
        /// <summary>
        /// NaN marks a contact point that has not been computed. The connector geometry helpers
        /// reject NaN input, and ComputeMountConnectorContactPoints resets its outputs to NaN
        /// before searching.
        /// </summary>
        private Vec3 _connectorStructureContactPoint01 = Vec3.NaN;
        private Vec3 _connectorStructureContactPoint02 = Vec3.NaN;

        //
        public const string MeshDataIsLongDistanceConnector = "IsLongDistanceConnector";
        /// <summary>
        /// Selects the jaw whose layers the current-working-jaw members look at: layer and
        /// attachment lookups compare layer.JawType with it. Attach also uses it to force connector
        /// components to the upper jaw for Upper, and to the lower jaw for any other value, None
        /// included.
        /// </summary>
        public DentalData.JawType CurrentWorkingJaw = DentalData.JawType.None;


        #endregion

        //
        private bool _isProcessorSkipped = false;
        /// <summary>
        /// Points at the record in _undoRedoControlInformations for the structure last made current
        /// by AddStructureToUndoRedoInformation or
        /// UpdateUndoRedoControlInformationOfCurrentStructure.
        /// UndoRedoInformationOfCurrentStructure exposes it.
        /// </summary>
        private UndoRedoControlInformation _undoRedoControlInformationOfCurrentStructure = null;
        /// <summary>
        /// Holds one undo record per add/subtract structure, keyed by its Settings.StructureID. The
        /// dictionary is created on the first add and disposed and set back to null by CleanUp.
        /// </summary>
        private Dictionary<int, UndoRedoControlInformation> _undoRedoControlInformations = null;

        //
        protected override void Dispose(bool disposing)
        {
            //
            if (disposing)
            {
                // On explicit disposal the managed path runs first. base.Dispose(true) sits in the
                // finally block, so the base class is still disposed if the cleanup throws.
                try
                {
                    this.DisposeManaged();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                // On the finalizer path only the unmanaged release runs. base.Dispose(false) again
                // follows in a finally block, even when that release throws.
                try
                {
                    this.DisposeUnmanaged();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// Everything this class releases is handled in DisposeUnmanaged, so the managed path
        /// simply delegates to it.
        /// </summary>
        private void DisposeManaged()
        {
            this.DisposeUnmanaged();
        } //private void DisposeManaged()

        /// <summary>
        /// Drops the layer backup taken at processor start, releases and disposes the shared
        /// attachment undo record, and ends with CleanUp, the same teardown that UndoAction and
        /// FinalizeAction use.
        /// </summary>
        private void DisposeUnmanaged()
        {
            //
            if (this._allSurgicalGuideLayersBackup != null)
            {
                // With the field back to null, the next
                // BackupExistingLayerInformationAtProcessorStart takes a fresh deep copy instead
                // of keeping this one.
                this._allSurgicalGuideLayersBackup.Clear();
                this._allSurgicalGuideLayersBackup = null;
            }

            //
            if (this._undoRedoInformationForAttachments != null)
            {
                // Backups are removed before Dispose is called. Every UndoRedoControlInformation
                // in this class is released with this same two-step order.
                this._undoRedoInformationForAttachments.RemoveBackupsAfterUndoRedoControlInformationUsage();
                this._undoRedoInformationForAttachments?.Dispose();
            }

            //
            this.CleanUp();
        } //private void DisposeUnmanaged()



        #region Event for SurgicalGuidePillarsProcessor

        /// <summary>
        /// 
        /// </summary>
        /// <param name="trueAddFalseRemove"></param>
        public delegate void OnAddRemoveAttachmentEventHandler(bool trueAddFalseRemove);

        /// <summary>
        ///
        /// </summary>
        public event OnAddRemoveAttachmentEventHandler OnAddRemoveAttachmentEvent;

        /// <summary>
        /// 
        /// </summary>
        /// <param name="value0"></param>
        protected void raise_OnAddRemoveAttachmentEvent(bool value0)
        {
            // The handler is copied to a local first, so an unsubscribe between the null test and
            // the call cannot leave a null delegate to invoke.
            OnAddRemoveAttachmentEventHandler eh = this.OnAddRemoveAttachmentEvent;
            if (eh != null)
            {
                eh(value0);
            }
        } //protected void raise_OnAddRemoveAttachmentEvent(bool value0)





        /// <summary>
        /// Single relay for the add/remove notification. Attach and AttachText pass true;
        /// RemoveTextAttachment and RemoveModelAttachmentFromLayer pass false.
        /// </summary>
        public void OnAddRemoveAttachmentChanged(bool trueAddFalseRemove)
        {
            this.raise_OnAddRemoveAttachmentEvent(trueAddFalseRemove);
        } //public void OnAddRemoveAttachmentChanged(bool trueAddFalseRemove)




        #endregion //Event for SurgicalGuidePillarsProcessor





        //
        #region Definition of ApplicablePartTypeForStaticJaw
        public virtual DentalData.ToothPartType ApplicablePartTypeForStaticJaw
        {
            //
            get
            {
                //
                if (this.SurgicalGuideWorkflowForStaticJaw != DentalData.SurgicalGuideData.SurgicalGuideWorkflows.CombinationalWorkflow)
                {
                    // Outside the combinational workflow, the static-jaw scan part type is
                    // returned unless the jaw has surgical-guide data, implant-planning data and a
                    // fixation-guide request for the static jaw. In every other case the
                    // static-jaw design information decides, and the scan type is the fallback
                    // when that information is null.
                    if ((this.GetJaw() == null) || (this.GetJaw().SurgicalGuideData == null) || (this.GetJaw().ImplantPlanningData == null)
                        || this.GetJaw().SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw != true)
                    {
                        // GC.KeepAlive(this) keeps the processor reachable up to this point of the
                        // call; the same call comes before most returns in this class.
                        GC.KeepAlive(this);
                        return DentalData.ToothPartType.Surg193_Digital_Scan_StaticJaw;
                    }
                }

                //
                SurgicalGuideDesignInformation SGDIOfJawType = this.GetJaw().SurgicalGuideData.SurgicalGuideDesignInformation.GetForStaticJaw();
                // The part the design information uses for the guide supplies the type. Example:
                // combinational workflow with a diagnostic model chosen as design part returns
                // that model's part type.
                if (SGDIOfJawType != null)
                {
                    DentalData.ToothPartType outType = SGDIOfJawType.PartUsedForGuideDesign.PartType;
                    GC.KeepAlive(this);
                    return outType;
                }

                //
                GC.KeepAlive(this);
                return DentalData.ToothPartType.Surg193_Digital_Scan_StaticJaw;
            }
        } //public override DentalData.ToothPartType ApplicablePartTypeForStaticJaw
        #endregion //Definition of ApplicablePartTypeForStaticJaw

        //
        #region Definition of ApplicablePartTypeForMovingJaw
        public virtual DentalData.ToothPartType ApplicablePartTypeForMovingJaw
        {
            //
            get
            {
                //
                if (this.SurgicalGuideWorkflowForMovingJaw != DentalData.SurgicalGuideData.SurgicalGuideWorkflows.CombinationalWorkflow)
                {
                    // Same decision as for the static jaw, but driven by the moving jaw's workflow
                    // and fixation request. ImplantPlanningData is not tested here, and every
                    // fallback still returns the static-jaw scan part type.
                    if ((this.GetJaw() == null) || (this.GetJaw().SurgicalGuideData == null)
                        || this.GetJaw().SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw != true)
                    {
                        GC.KeepAlive(this);
                        return DentalData.ToothPartType.Surg193_Digital_Scan_StaticJaw;
                    }
                }

                //
                SurgicalGuideDesignInformation SGDIOfJawType = this.GetJaw().SurgicalGuideData.SurgicalGuideDesignInformation.GetForMovingJaw();
                if (SGDIOfJawType != null)
                {
                    DentalData.ToothPartType outType = SGDIOfJawType.PartUsedForGuideDesign.PartType;
                    GC.KeepAlive(this);
                    return outType;
                }

                //
                GC.KeepAlive(this);
                return DentalData.ToothPartType.Surg193_Digital_Scan_StaticJaw;
            }
        } //public override DentalData.ToothPartType ApplicablePartTypeForMovingJaw

        #endregion //Definition of ApplicablePartTypeForMovingJaw

        //
        #region Definition of CSGPartType
        public DentalData.ToothPartType CSGPartType
        {
            get
            {
                // Constant part type, independent of jaw and workflow.
                return ToothPartType.SurgicalGuide_SurgicalGuide;
            }
        } //public DentalData.ToothPartType CSGPartType

        #endregion //Definition of CSGPartType



        #region Definition of UndoRedoInformationOfCurrentStructure
        public DentalHelperLib.UndoRedoControlInformation UndoRedoInformationOfCurrentStructure
        {

            get { return _undoRedoControlInformationOfCurrentStructure; }
        } //public DentalHelperLib.UndoRedoControlInformation UndoRedoInformationOfCurrentStructure
        #endregion //Definition of UndoRedoInformationOfCurrentStructure



        #region Definition of IsAvailableInImplantPlanning
        /// <summary>
        ///  Property defining whether this processor is available not only for legacy
        ///  mode but also for implant planning workflow, i.e., if true, this processor is
        ///  also available in the restorations planning tab item. If false, processor can be
        ///  used only in legacy mode.
        /// </summary>
        public override bool IsAvailableInImplantPlanning
        {
            get
            {
                return true;
            }
        }

        #endregion //Definition of IsAvailableInImplantPlanning

        #region csg
        public override bool DicomObjectRequiredForProcessor
        {
            get
            {
                return false;
            }
        }
        #endregion //csg




        #region csg
        public override bool IsAvailableInSurgicalGuideStandaloneMode
        {
            get
            {
                return true;
            }
        }
        #endregion //csg

        //
        #region Definition of IsReattached
        private bool _isReattached;
        /// <summary>
        /// UndoAction reads this flag: when it is true, undoing also clears the skipped flag stored
        /// in the jaw's surgical guide data.
        /// </summary>
        public bool IsReattached
        {

            get
            {
                return this._isReattached;
            }
            set
            {
                this._isReattached = value;
            }
        }

        #endregion //Definition of IsReattached



        /// <summary>
        /// One of the two mounts a connector structure is planned between. The connector geometry
        /// helpers accept a mount only if it is a pillar support or an anchor pin mount; this
        /// setter itself does no check.
        /// </summary>
        public DentalData.ToothPart MountConnectorStructureMount01
        {
            get
            {
                return this._connectorStructureMount01;
            }
            set
            {
                this._connectorStructureMount01 = value;
            }
        }

        public DentalData.ToothPart MountConnectorStructureMount02
        {
            get
            {
                return this._connectorStructureMount02;
            }
            set
            {
                this._connectorStructureMount02 = value;
            }
        }

        /// <summary>
        /// Contact point on the first mount. It starts as NaN, which the connector geometry helpers
        /// treat as missing input.
        /// </summary>
        public Vec3 ConnectorStructureContactPoint01
        {
            get
            {
                return this._connectorStructureContactPoint01;
            }
            set
            {
                this._connectorStructureContactPoint01 = value;
            }
        }

        public Vec3 ConnectorStructureContactPoint02
        {
            get
            {
                return this._connectorStructureContactPoint02;
            }
            set
            {
                this._connectorStructureContactPoint02 = value;
            }
        }



        #region Definition of SurgicalGuideWorkflowForStaticJaw
        public SurgicalGuideData.SurgicalGuideWorkflows SurgicalGuideWorkflowForStaticJaw
        {
            get
            {
                // Reads the static jaw's design mode from the jaw's design information. Without a
                // jaw or surgical guide data it reports the standalone workflow, whereas the
                // moving-jaw property reports None in the same case.
                if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null)
                {
                    SurgicalGuideData.SurgicalGuideWorkflows mode = this.GetJaw().SurgicalGuideData.SurgicalGuideDesignInformation.GetGuideDesignModeForStaticJaw();
                    GC.KeepAlive(this);
                    return mode;
                }
                GC.KeepAlive(this);
                return SurgicalGuideData.SurgicalGuideWorkflows.SGStandaloneWorkflow;
            }
        } //public SurgicalGuideData.SurgicalGuideWorkflows SurgicalGuideWorkflowForStaticJaw
        #endregion //Definition of SurgicalGuideWorkflowForStaticJaw

        #region Definition of SurgicalGuideWorkflowForMovingJaw
        public SurgicalGuideData.SurgicalGuideWorkflows SurgicalGuideWorkflowForMovingJaw
        {
            get
            {
                // Moving-jaw counterpart. Its fallback is None, so comparisons against the
                // standalone or combinational workflow fail when the jaw data is missing.
                if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null)
                {
                    SurgicalGuideData.SurgicalGuideWorkflows mode = this.GetJaw().SurgicalGuideData.SurgicalGuideDesignInformation.GetGuideDesignModeForMovingJaw();
                    GC.KeepAlive(this);
                    return mode;
                }
                GC.KeepAlive(this);
                return SurgicalGuideData.SurgicalGuideWorkflows.None;
            }
        } //public SurgicalGuideData.SurgicalGuideWorkflows SurgicalGuideWorkflowForMovingJaw
        #endregion //Definition of SurgicalGuideWorkflowForMovingJaw


        #region Definition of IsProcessorSkipped
        public virtual bool IsProcessorSkipped
        {
            get
            {
                // Backed by AddingOfAttachmentsForSurgicalGuideWasSkipped in the jaw data.
                // FinalizeAction sets it to true and UndoAction may clear it. Without jaw data,
                // reads give false and writes are dropped.
                if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null)
                {
                    bool value = this.GetJaw().SurgicalGuideData.AddingOfAttachmentsForSurgicalGuideWasSkipped;
                    GC.KeepAlive(this);
                    return value;
                }
                GC.KeepAlive(this);
                return false;
            }

            set
            {
                if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null)
                {
                    this.GetJaw().SurgicalGuideData.AddingOfAttachmentsForSurgicalGuideWasSkipped = value;
                }
                GC.KeepAlive(this);
            }
        } //public virtual bool IsProcessorSkipped
        #endregion //Definition of IsProcessorSkipped






        #region Definition of CurrentToothPartTypeCollectionForCollisionDetection
        public virtual DentalData.ToothPartTypeCollection CurrentToothPartTypeCollectionForCollisionDetection
        {
            //
            get
            {
                //
                DentalData.ToothPartTypeCollection tptC = DentalData.ToothPartTypeCollection.SurgicalGuideAddRemoveStructuresProcessorToothPartsForCollisionDetection;
                // The part types checked for collisions come from a fixed collection on
                // ToothPartTypeCollection and do not depend on jaw or workflow.
                GC.KeepAlive(this);
                return tptC;
            }
        } //public virtual DentalData.ToothPartTypeCollection CurrentToothPartTypeCollectionForCollisionDetection
        #endregion //Definition of CurrentToothPartTypeCollectionForCollisionDetection



        #region Attachments
        #region Definition of GuideLayersToTheirModelAttachments
        public Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, List<ModelAttachment>> GuideLayersToTheirModelAttachments
        {
            get
            {
                // Created on first access, so this getter never returns null. It maps each layer
                // to the model attachments filed under it, and a connector attachment can be
                // listed under several layers of the same jaw.
                if (_activeGuideLayersToTheirModelAttachments == null)
                {
                    _activeGuideLayersToTheirModelAttachments = new Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, List<ModelAttachment>>();
                }
                return _activeGuideLayersToTheirModelAttachments;
            }
        } //public Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, List<ModelAttachment>> GuideLayersToTheirModelAttachments
        #endregion //Definition of GuideLayersToTheirModelAttachments

        //
        public SurgicalGuideData.SurgicalGuideLayerInformation ActiveBaseGuideLayer
        {
            get
            {
                // Returns the first layer of the current working jaw flagged IsBaseLayer, or null
                // when that jaw has no base layer.
                foreach (SurgicalGuideData.SurgicalGuideLayerInformation tempLayer in this.AllSurgicalGuideLayersForCurrentWorkingJaw)
                {
                    if (tempLayer.IsBaseLayer)
                    {
                        GC.KeepAlive(this);
                        return tempLayer;
                    }
                }
                return null;
            }
        }


        //
        SurgicalGuideData.SurgicalGuideLayerInformation _activeGuideLayer = null;
        public SurgicalGuideData.SurgicalGuideLayerInformation ActiveGuideLayer
        {
            get
            {
                return _activeGuideLayer;
            }

            set
            {
                // Every assignment, even of the layer already active, runs
                // UpdateAttachmentValidity().
                this._activeGuideLayer = value;
                this.UpdateAttachmentValidity();
            }
        } //public SurgicalGuideData.SurgicalGuideLayerInformation ActiveGuideLayer

        //
        public List<SurgicalGuideData.SurgicalGuideLayerInformation> AllSurgicalGuideLayers
        {
            get
            {
                if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null)
                {
                    // Asks the jaw data for the layers of both jaws. Without jaw data a new empty
                    // list is returned on each read, so adding to it changes nothing.
                    List<SurgicalGuideData.SurgicalGuideLayerInformation> rl = this.GetJaw().SurgicalGuideData.GetAllSurgicalGuideLayersByJawType(DentalData.JawType.Both);
                    GC.KeepAlive(this);
                    return rl;
                }
                GC.KeepAlive(this);
                return new List<SurgicalGuideData.SurgicalGuideLayerInformation>();
            }
        } //public List<SurgicalGuideData.SurgicalGuideLayerInformation> AllSurgicalGuideLayers

        //
        private bool _isAttachmentPlacementActive = false;
        public bool IsAttachmentPlacementActive
        {
            get { return this._isAttachmentPlacementActive; }
            set
            {
                // Keeps the freeform settings changer's Enabled flag equal to this value.
                // OnViewerFreeformMovement and OnFreeformEnd act only while the flag is true.
                this._isAttachmentPlacementActive = value;
                if (this._freeFormSettingsChanger != null) this._freeFormSettingsChanger.Enabled = value;

                GC.KeepAlive(this);
            }
        } //public bool IsAttachmentPlacementActive






        public Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, List<SurgicalGuideTextAttachment>> GuideLayersToTheirTextAttachments
        {
            get
            {
                // Lazily created like the model attachment map, so it is never null.
                // RemoveAllTextAttachments removes a layer's key once it has emptied that layer's
                // list.
                if (this._activeGuideLayersToTheirTextAttachments == null)
                {
                    this._activeGuideLayersToTheirTextAttachments = new Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, List<SurgicalGuideTextAttachment>>();
                }
                return this._activeGuideLayersToTheirTextAttachments;
            }
        } //public Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, List<SurgicalGuideTextAttachment>> GuideLayersToTheirTextAttachments

        #region Definition of HasTextAttachmentsForGuideLayers
        /// <summary>
        /// 
        /// </summary>
        public bool HasTextAttachmentsForGuideLayersForCurrentWorkingJaw
        {
            get
            {
                // True as soon as one current-jaw layer has a non-empty text list. The key test
                // comes first because indexing a missing key throws.
                foreach (SurgicalGuideData.SurgicalGuideLayerInformation temKeyLayer in this.AllSurgicalGuideLayersForCurrentWorkingJaw)
                {
                    if (this.GuideLayersToTheirTextAttachments.ContainsKey(temKeyLayer) == true && this.GuideLayersToTheirTextAttachments[temKeyLayer].Count > 0)
                    {
                        GC.KeepAlive(this);
                        return true;

                    }
                }
                return false;
            }
        } //public bool HasTextAttachmentsForGuideLayers
        #endregion //Definition of HasTextAttachmentsForGuideLayers


        #region Definition of SurgicalGuideLayersToModelBases
        public Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, ModelBase> SurgicalGuideLayersToModelBases
        {
            get
            {
                // Lazy map from layer to the ModelBase built for it.
                // RemoveModelAttachmentFromLayer does nothing for a layer that has no entry here,
                // and RemoveModelBases clears the whole map.
                if (_surgicalGuideLayersToModelBases == null)
                {
                    _surgicalGuideLayersToModelBases = new Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, ModelBase>();
                }
                return _surgicalGuideLayersToModelBases;
            }
        } //public Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, ModelBase> SurgicalGuideLayersToModelBases
        #endregion //Definition of SurgicalGuideLayersToModelBases

        #region Definition of SurgicalGuideLayersToBaseModels
        public Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, ToothPart> SurgicalGuideLayersToBaseModels
        {
            get
            {
                // Lazy map from layer to the ToothPart used as its base model. Every shown removal
                // drops an entry here together with the matching entry of
                // SurgicalGuideLayersToModelBases.
                if (_surgicalGuideLayersToBaseModels == null)
                {
                    _surgicalGuideLayersToBaseModels = new Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, ToothPart>();
                }
                return _surgicalGuideLayersToBaseModels;
            }
        } //public Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, ToothPart> SurgicalGuideLayersToBaseModels
        #endregion //Definition of SurgicalGuideLayersToBaseModels

        #region Definition of SurgicalGuideLayersToMergedGuidePreviews
        public Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, ToothPart> SurgicalGuideLayersToMergedGuidePreviews
        {
            get
            {
                // Lazy map from layer to a merged preview part. DeleteAllMergedGuidesForPreview
                // removes every preview from the views and the jaw, then empties the map.
                if (_surgicalGuideLayersToMergedGuidePreviews == null)
                {
                    _surgicalGuideLayersToMergedGuidePreviews = new Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, ToothPart>();
                }
                return _surgicalGuideLayersToMergedGuidePreviews;
            }
        } //public Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, ToothPart> SurgicalGuideLayersToMergedGuidePreviews
        #endregion //Definition of SurgicalGuideLayersToMergedGuidePreviews
        #endregion





        /// <summary>
        /// 
        /// </summary>
        public string DefaultLayerName
        {
            get
            {
                // The name is looked up in the translation table under this key on every read;
                // nothing is cached.
                string tempString = "SurgicalGuideAddRemoveStructuresProcessor.DefaultLayerName";
                string stringAdd = ConfigBase.Translation[tempString];
                GC.KeepAlive(this);
                return stringAdd;
            }
        } //public string DefaultLayerName



        #region Attachments
        #region Definition of AttachmentControllerManager
        /// <summary>
        /// Created in the constructor around the shared attachment undo record.
        /// HasMeshControllerWithInputPriority asks it for the focused controller.
        /// </summary>
        public MeshControllerManager AttachmentControllerManager
        {
            //
            get { return this._attachmentControllerManager; }
        } //public MeshControllerManager AttachmentControllerManager
        #endregion //Definition of AttachmentControllerManager

        #region Definition of UndoRedoInformationForAttachments
        public UndoRedoControlInformation UndoRedoInformationForAttachments
        {
            get { return _undoRedoInformationForAttachments; }
        } //public UndoRedoControlInformation UndoRedoInformationForAttachments

        #endregion //Definition of UndoRedoInformationForAttachments

        #region Definition of ModelAttachmentLibDirRelative
        public static string ModelAttachmentLibDirRelative
        {
            get
            {
                // Folder name relative to the library directory. ModelAttachmentLib builds its
                // library from this relative name once the full path exists.
                return "surgicalguideattachments";
            }
        } //public static string ModelAttachmentLibDirRelative
        #endregion //Definition of ModelAttachmentLibDirRelative

        #region Definition of ModelAttachmentLibDirFull
        public static string ModelAttachmentLibDirFull
        {
            get
            {
                string tempStr = SurgicalGuideAddRemoveStructuresProcessor.ModelAttachmentLibDirRelative;
                // LibDir stays in front even when the second part is rooted, unlike a plain
                // Path.Combine (net48 has no Path.Join: its leading separators are dropped).
                return Path.Combine(Config.ApplicationSettings.LibDir, tempStr.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            }
        } //public static string ModelAttachmentLibDirFull
        #endregion //Definition of ModelAttachmentLibDirFull

        #region Definition of AllModelAttachments
        public List<ModelAttachment> AllModelAttachments
        {
            get
            {
                // Lazy flat list holding each placed model attachment once, even a connector filed
                // under several layers. AddModelAttachmentToLayer adds to it, and
                // RemoveModelAttachmentFromLayer drops an attachment only when none of its
                // components are left.
                if (this._allModelAttachments == null)
                {
                    this._allModelAttachments = new List<ModelAttachment>();
                }
                return this._allModelAttachments;
            }
        } //public List<ModelAttachment> AllModelAttachments
        #endregion //Definition of AllModelAttachments
        #endregion Attachments

        #region Definition of GetApplicableTeeth
        /// <summary>
        /// 
        /// </summary>
        /// <param name="tryTeeth"></param>
        /// <param name="priority"></param>
        /// <returns></returns>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {

            //
            if (Config.ApplicationSettings.ImplantPlanningMode==true && tryTeeth != null && tryTeeth.Count > 0
                && tryTeeth[0].Jaw != null
                && tryTeeth[0].Jaw.SurgicalGuideData != null
                && tryTeeth[0].Jaw.ImplantPlanningData != null
                && tryTeeth[0].Jaw.SurgicalGuideData.SurgicalGuideDesignInformation.IsBaseMeshDefined == true)
            {
                //
                if (Module1.ApplicableTeethLicenseCheckState == 0)
                {
                    // The license check runs only from state 0. The state moves to 1 before the
                    // dongle check and to 2 only on success, so after a failed check it stays 1
                    // and calls keep returning no teeth.
                    Module1.ApplicableTeethLicenseCheckState = 1;
                    if (!Module1.DongleActivatorCheckSyncT(34, 0))
                    {
                        Module1.OnMissingLicense();
                        GC.KeepAlive(this);
                        return new List<Tooth>();
                    }
                    Module1.ApplicableTeethLicenseCheckState = 2;
                }
                else if (Module1.ApplicableTeethLicenseCheckState == 1)
                {
                    // State 1 means the check has not passed, so no teeth are offered and no
                    // further check is made.
                    return new List<Tooth>();
                }

                //return if the feature is not supported
                if (Config.ApplicationSettings.SurgicalGuideSupportedForceAlwaysDisabled == true)
                {
                    // A configuration switch can turn the feature off completely, after the
                    // license check and before any jaw data is looked at.
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }

                //
                ImplantPlanningData ipd = tryTeeth[0].Jaw.ImplantPlanningData;
                SurgicalGuideData sgd = tryTeeth[0].Jaw.SurgicalGuideData;

                // The workflow needs enough registration information in the implant planning data;
                // without it no tooth is applicable.
                if (ipd.HasEnoughRegistrationInformationToStartSurgicalGuideWorkflow == false)
                {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }

                
                // In the static jaw's standalone workflow, a scan part of type
                // Surg193_Digital_Scan_StaticJaw must already exist on the jaw.
                if (sgd.SurgicalGuideDesignInformation.GetGuideDesignModeForStaticJaw() == SurgicalGuideData.SurgicalGuideWorkflows.SGStandaloneWorkflow && tryTeeth[0].Jaw.AllPartsOfType(ToothPartType.Surg193_Digital_Scan_StaticJaw).Count == 0)
                {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }

                //
                if ((tryTeeth[0].Jaw.AllPartsOfTypes(this.GetForbiddenParts()).Count > 0))
                {
                    // Any part of a forbidden type blocks the processor. After a failed license
                    // check GetForbiddenParts returns ToothPartTypeCollection.All, which is meant
                    // to block the processor on any jaw that has parts.
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }

                
                //
                List<Tooth> useTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

                
                //
                foreach (Tooth t in useTeeth)
                {
                    // Every implant among the applicable teeth needs a sleeve pillar; a single
                    // implant without one empties the whole result.
                    if (ImplantPlanningHelper.HasImplant(t) == true && ImplantPlanningHelper.HasSleevePillar(t) == false)
                    {
                        GC.KeepAlive(this);
                        return new List<Tooth>();
                    }
                }


                //
                foreach (AnchorPin ap in ImplantPlanningHelper.AnchorPins)
                {
                    //
                    if (ap.GetAssociatedPartOfType(ToothPartType.Part254_AnchorPinMount) == null)
                    {
                        // Each anchor pin must already have its mount part, otherwise the
                        // processor is not offered at all.
                        GC.KeepAlive(this);
                        return new List<Tooth>();
                    }
                }


                //
                if (sgd.AddingOfAttachmentsForSurgicalGuideWasSkipped == false &&
                    sgd.FixationGuideCreationIsRequestedForStaticJaw != true && sgd.FixationGuideCreationIsRequestedForMovingJaw != true)
                {
                    // High priority is given when attachments were not skipped and no fixation
                    // guide was requested for either jaw. Example: skipped false and both requests
                    // false gives HighPriority; skipped true gives 0 unless the checks below find
                    // no layers.
                    priority = HighPriority;
                }
                else
                {
                    priority = 0;

                    //
                    if (sgd.GetAllSurgicalGuideLayersByJawType(DentalData.JawType.Both).Count == 0)
                    {
                        // A jaw pair without any guide layer raises the priority back to
                        // HighPriority, even after a skip or a fixation request.
                        priority = HighPriority;
                    }
                }

                GC.KeepAlive(this);

                //
                return useTeeth;
            }
            else
            {
                GC.KeepAlive(this);
                // Outside implant planning mode, or without a first tooth whose jaw has both data
                // objects and a defined base mesh, nothing is applicable.
                return new List<Tooth>();
            }
        } //public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        #endregion //Definition of GetApplicableTeeth

        #region Definition of IsApplicableTooth
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            //
            bool? tempToothAachableState = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);

            //
            if (tempToothAachableState == true || tempToothAachableState == null)
            {
                //
                if (t.Jaw != null && t.Jaw.ImplantPlanningData != null && t.Jaw.SurgicalGuideData != null)
                {
                    // A tooth counts only when the base result is true or null and the design
                    // information accepts it. The answer is then null; this method never returns
                    // true, and every other case gives false.
                    if (t.Jaw.SurgicalGuideData.SurgicalGuideDesignInformation.IsApplicableTooth(t) == true)
                    {
                        GC.KeepAlive(this);
                        return null;
                    }
                }
            }
            GC.KeepAlive(this);
            return false;
        } //public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        #endregion //Definition of IsApplicableTooth




        /// <summary>
        /// Construction parameters modified by this processor.
        /// </summary>
        /// <returns></returns>
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            //
            return new ConstructionParamCollection(ConstructionParam.UseSurgicalGuide);

        } //public override ConstructionParamCollection GetModifiedConstructionParameters()



        /// <summary>
        /// Get the parts which cannot be modified by this processor.
        /// </summary>
        /// <returns></returns>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            //
            if (Module1.ForbiddenPartsLicenseCheckState == 0)
            {
                // Same once-only license state machine as in GetApplicableTeeth, but with its own
                // state field on Module1: 0 means not checked, 1 means not passed, 2 means passed.
                Module1.ForbiddenPartsLicenseCheckState = 1;
                short m_DongleModuleID = (short)this.m_DongleModuleID;
                if (m_DongleModuleID > 0)
                {
                    // A failed check forbids every part type, which makes GetApplicableTeeth
                    // return no teeth on a jaw that has parts.
                    if (m_DongleModuleID >= 99 || !Module1.DongleActivatorCheckSyncT(m_DongleModuleID, 0))
                    {
                        Module1.OnMissingLicense();
                        ToothPartTypeCollection all = ToothPartTypeCollection.All;
                        GC.KeepAlive(this);
                        return all;
                    }
                    else
                    {
                        Module1.ForbiddenPartsLicenseCheckState = 2;
                    }
                }
                else
                {
                    // A module ID of zero or less needs no dongle check and counts as passed.
                    Module1.ForbiddenPartsLicenseCheckState = 2;
                }
            }
            else if (Module1.ForbiddenPartsLicenseCheckState == 1)
            {
                // State 1, left by an earlier failed check, keeps forbidding everything without
                // checking again.
                ToothPartTypeCollection all2 = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return all2;
            }
            GC.KeepAlive(this);
            // Once the license has passed, pillar sleeves are the only forbidden part type.
            return new ToothPartTypeCollection(DentalData.ToothPartType.Part195_PillarSleeve);
        } //public override ToothPartTypeCollection GetForbiddenParts()



        /// <summary>
        /// Get the bone part that this processor will alter. Return null if no part of
        /// the bones will significantly change.
        /// </summary>
        /// <returns></returns>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            //
            return new ToothPartTypeCollection(DentalData.ToothPartType.SurgicalGuide_SurgicalGuide);

        } //public override ToothPartTypeCollection GetModifiedParts()



        /// <summary>
        /// Get the parts this processor uses as input.
        /// </summary>
        /// <returns></returns>
        public override ToothPartTypeCollection GetInputParts()
        {
            //
            return new ToothPartTypeCollection(
            new DentalData.ToothPartType[7] { ToothPartType.Surg193_Digital_Scan_StaticJaw,ToothPartType.SurgicalGuide_SurgicalGuide,
            ToothPartType.OpposingGingivaModel_Print,ToothPartType.ImplantationOrdering_JawAxis,ToothPartType.MiscModel_PresurgicalModel,
            ToothPartType.SplintModel_DiagnosticModel,ToothPartType.Ana139_AnalyticGingivaModel }
            );
        } //public override ToothPartTypeCollection GetInputParts()




        /// <summary>
        /// Called when the processor is started.
        /// </summary>
        /// <returns></returns>
        public override void PrepareAction()
        {
            //
            if (this.GetScene() != null && this.GetJaw() != null && this.GetJaw().ImplantPlanningData != null)
            {
                //
                this.BackupExistingLayerInformationAtProcessorStart();

                //
                this.CreateDefaultLayerForEachPossibleJawIfRequired();
                // The layer backup is taken before the default layers are created, so UndoAction
                // restores the layers as they were before this run. Anchor pin selection is then
                // cleared before attachment placement is set up.
                ImplantPlanningHelper.DeselectAllAnchorPins();
                this.SetupAttachmentPlacement();
                // UpdateAllModelBases does nothing while _attachment_manager is null, and it must
                // run before restoring, since the model bases are built per layer here.
                this.UpdateAllModelBases(this.AllSurgicalGuideLayers);
                // RestoreAttachmentSettings skips any layer that has no entry in
                // SurgicalGuideLayersToModelBases, so it has to follow the model base update.
                this.RestoreAttachmentSettings(this.AllSurgicalGuideLayers);
                // All restored model and text attachments start hidden.
                this.ShowHideAllAttachments(false);
                // The validity pass is run with true once layers, model bases and attachments are
                // in place.
                this.UpdateAttachmentValidity(true);

                //
                base.PrepareAction();
            }
            else
            {
                GC.KeepAlive(this);
            }
        } //public override void PrepareAction()

        #region Definition of UndoAction
        /// <summary>
        /// 
        /// </summary>
        public override void UndoAction()
        {

            //
            base.UndoAction();

            //
            this.RestoreExistingLayerInformationAtProcessorStart();
            // After the base undo, the layer list is replaced by the copy taken at start. A
            // reattached processor also clears the skipped flag, and CleanUp then drops the live
            // attachments and model bases.
            if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null)
            {
                if (this.IsReattached == true)
                {
                    this.IsProcessorSkipped = false;
                }
            }
            this.CleanUp();
        } //public override void UndoAction()
        #endregion //Definition of UndoAction


        #region Definition of FinalizeAction
        /// <summary>
        /// Executed before this processor is finished; stores the attachment settings and cleans up.
        /// </summary>
        public override void FinalizeAction()
        {

            // Sets AddingOfAttachmentsForSurgicalGuideWasSkipped to true in the jaw data.
            // GetApplicableTeeth then gives priority 0 unless no layers exist.
            this.IsProcessorSkipped = true;
            //
            this.StoreAttachmentSettings();
            // CleanUp removes every attachment and model base, so the attachment settings have to
            // be stored before it runs.
            this.CleanUp();


            //
            base.FinalizeAction();
        } //public override void FinalizeAction()
        #endregion //Definition of FinalizeAction


        #region Store and Restore Of Undo Structures
        #region Definition of AddStructureToUndoRedoInformation
        /// <summary>
        /// 
        /// </summary>
        /// <param name="sgs"></param>
        public void AddStructureToUndoRedoInformation(SurgicalGuideAddSubtractStructure sgs)
        {
            //
            if (sgs != null)
            {
                //
                if (this._undoRedoControlInformations == null)
                {
                    // Created on demand. CleanUp disposes every record and sets the field back to
                    // null, after which the next add creates a new dictionary.
                    this._undoRedoControlInformations = new Dictionary<int, UndoRedoControlInformation>();
                }

                //
                if (!this._undoRedoControlInformations.ContainsKey(sgs.Settings.StructureID))
                {
                    // Only the first call for a StructureID creates a record holding the
                    // structure. Later calls with the same ID keep the existing record and only
                    // make it current.
                    UndoRedoControlInformation tempUrci = new UndoRedoControlInformation();
                    tempUrci.AddPart(sgs, false);
                    this._undoRedoControlInformations.Add(sgs.Settings.StructureID, tempUrci);
                }

                //
                this.UpdateUndoRedoControlInformationOfCurrentStructure(sgs);
            }
        } //public void AddStructureToUndoRedoInformation(SurgicalGuideAddSubtractStructure sgs)
        #endregion //Definition of AddStructureToUndoRedoInformation


        #region Definition of RemoveStructureFromUndoRedoInformation
        public void RemoveStructureFromUndoRedoInformation(SurgicalGuideAddSubtractStructure sgs)
        {
            //
            if (sgs != null)
            {
                //
                if (this._undoRedoControlInformations != null)
                {
                    //
                    if (this._undoRedoControlInformations.ContainsKey(sgs.Settings.StructureID) == true)
                    {
                        // The record is released in the usual order, backups first and then
                        // Dispose, before its key is removed. An unknown StructureID is ignored.
                        // The current-structure pointer is left unchanged.
                        UndoRedoControlInformation tempUrci = this._undoRedoControlInformations[sgs.Settings.StructureID];
                        tempUrci.RemoveBackupsAfterUndoRedoControlInformationUsage();
                        tempUrci?.Dispose();
                        this._undoRedoControlInformations.Remove(sgs.Settings.StructureID);
                    }
                    GC.KeepAlive(this);
                }
            }
        } //public void RemoveStructureFromUndoRedoInformation(SurgicalGuideAddSubtractStructure sgs)
        #endregion //Definition of RemoveStructureFromUndoRedoInformation

        #region Definition of UpdateUndoRedoControlInformationOfCurrentStructure
        public void UpdateUndoRedoControlInformationOfCurrentStructure(SurgicalGuideAddSubtractStructure sgs)
        {
            //
            if (sgs != null && this._undoRedoControlInformations != null)
            {
                //
                if (this._undoRedoControlInformations.ContainsKey(sgs.Settings.StructureID) == true)
                {
                    this._undoRedoControlInformationOfCurrentStructure = this._undoRedoControlInformations[sgs.Settings.StructureID];
                }
                else
                {
                    // With a debugger attached, a missing record throws. Otherwise the current
                    // record silently stays what it was.
                    if (Debugger.IsAttached)
                    {
                        throw new Exception("UndoRedoControlInformation of passed SurgicalGuideAddSubtractStructure not found!");
                    }
                }
                GC.KeepAlive(this);
            }
            else
            {
                if (Debugger.IsAttached)
                {
                    throw new Exception("UndoRedoControlInformation on not defined UndoRedoControlInformations or SurgicalGuideAddSubtractStructure is requested!");
                }
                GC.KeepAlive(this);
            }
        }//public void UpdateUndoRedoControlInformationOfCurrentStructure(SurgicalGuideAddSubtractStructure sgs)
        #endregion //Definition of UpdateUndoRedoControlInformationOfCurrentStructure
        #endregion //Store and Restore Of Undo Structures






        //
        #region Definition of GetAllApplicableToothPartsForTextAttachments
        public List<ToothPart> GetAllApplicableToothPartsForTextAttachments()
        {
            //
            List<ToothPart> tpList = new List<ToothPart>();

            //
            tpList.AddRange(this.GetSurgicalGuideTopsForBothJaws());
            // Text attachments may go on the guide tops of both jaws, as collected by
            // GetSurgicalGuideTopsForBothJaws.
            GC.KeepAlive(this);
            return tpList;
        } //public List<ToothPart> GetAllApplicableToothPartsForTextAttachments()
        #endregion //Definition of GetAllApplicableToothPartsForTextAttachments


        #region Definition of GetSurgicalGuideBottomsForBothJaws
        /// <summary>
        /// Collects, once each, the input parts that count as guide bottoms for the workflows of
        /// the static and the moving jaw.
        /// </summary>
        public List<ToothPart> GetSurgicalGuideBottomsForBothJaws()
        {
            //
            if (this.GetJaw() != null && this.GetJaw().ImplantPlanningData != null)
            {
                //
                List<ToothPart> tpList = new List<ToothPart>();

                //
                foreach (ToothPart tpart in this.GetAllPartsForInput(false))
                {
                    //
                    bool isTestPart = false;

                    //
                    if (this.SurgicalGuideWorkflowForStaticJaw == SurgicalGuideData.SurgicalGuideWorkflows.SGStandaloneWorkflow)
                    {
                        //
                        if (tpart.PartType == ToothPartType.OpposingGingivaModel_Print) isTestPart = true;
                    }
                    // A part is kept when any check for either jaw's workflow accepts it.
                    // Standalone accepts the opposing gingiva print and the guide base part types;
                    // combinational accepts the base part types.
                    if (this.SurgicalGuideWorkflowForStaticJaw == SurgicalGuideData.SurgicalGuideWorkflows.SGStandaloneWorkflow)
                    {
                        if (ToothPartTypeCollection.SurgicalGuideBasePartTypes.Contains(tpart.PartType)) isTestPart = true;
                    }
                    if (this.SurgicalGuideWorkflowForStaticJaw == SurgicalGuideData.SurgicalGuideWorkflows.CombinationalWorkflow)
                    {
                        if (ToothPartTypeCollection.SurgicalGuideBasePartTypes.Contains(tpart.PartType)) isTestPart = true;
                    }


                    //
                    if (this.SurgicalGuideWorkflowForMovingJaw == SurgicalGuideData.SurgicalGuideWorkflows.SGStandaloneWorkflow)
                    {
                        //
                        if (tpart.PartType == ToothPartType.OpposingGingivaModel_Print) isTestPart = true;
                    }
                    if (this.SurgicalGuideWorkflowForMovingJaw == SurgicalGuideData.SurgicalGuideWorkflows.SGStandaloneWorkflow)
                    {
                        if (ToothPartTypeCollection.SurgicalGuideBasePartTypes.Contains(tpart.PartType)) isTestPart = true;
                    }
                    if (this.SurgicalGuideWorkflowForMovingJaw == SurgicalGuideData.SurgicalGuideWorkflows.CombinationalWorkflow)
                    {
                        if (ToothPartTypeCollection.SurgicalGuideBasePartTypes.Contains(tpart.PartType)) isTestPart = true;
                    }


                    //
                    if (isTestPart == true)
                    {
                        // The Contains test keeps each part once, even when the checks for both
                        // jaws accept it.
                        if (tpList.Contains(tpart) == false)
                        {
                            tpList.Add(tpart);
                        }
                    }
                }


                GC.KeepAlive(this);
                return tpList;
            }

            //
            GC.KeepAlive(this);
            // Without a jaw or implant planning data the result is null, not an empty list.
            return null;
        } //public List<ToothPart> GetSurgicalGuideBottomsForBothJaws()
        #endregion //Definition of GetSurgicalGuideBottomsForBothJaws



        #region Definition of GetSurgicalGuideTopsForBothJaws
        /// <summary>
        /// Like the bottoms, but for the tops. Standalone accepts only the static-jaw scan part and
        /// combinational accepts the base part types, tested for both jaws' workflows.
        /// </summary>
        public virtual List<ToothPart> GetSurgicalGuideTopsForBothJaws()
        {
            //
            if (this.GetJaw() != null && this.GetJaw().ImplantPlanningData != null)
            {
                //
                List<ToothPart> tpList = new List<ToothPart>();

                //
                foreach (ToothPart tpart in this.GetAllPartsForInput(false))
                {
                    //
                    bool isTestPart = false;

                    //
                    if (this.SurgicalGuideWorkflowForStaticJaw == SurgicalGuideData.SurgicalGuideWorkflows.SGStandaloneWorkflow)
                    {
                        //
                        if (tpart.PartType == ToothPartType.Surg193_Digital_Scan_StaticJaw) isTestPart = true;
                    }
                    if (this.SurgicalGuideWorkflowForStaticJaw == SurgicalGuideData.SurgicalGuideWorkflows.CombinationalWorkflow)
                    {
                        if (ToothPartTypeCollection.SurgicalGuideBasePartTypes.Contains(tpart.PartType)) isTestPart = true;
                    }


                    //
                    if (this.SurgicalGuideWorkflowForMovingJaw == SurgicalGuideData.SurgicalGuideWorkflows.SGStandaloneWorkflow)
                    {
                        //
                        if (tpart.PartType == ToothPartType.Surg193_Digital_Scan_StaticJaw) isTestPart = true;
                    }
                    if (this.SurgicalGuideWorkflowForMovingJaw == SurgicalGuideData.SurgicalGuideWorkflows.CombinationalWorkflow)
                    {
                        if (ToothPartTypeCollection.SurgicalGuideBasePartTypes.Contains(tpart.PartType)) isTestPart = true;
                    }


                    //
                    if (isTestPart == true)
                    {
                        if (tpList.Contains(tpart) == false)
                        {
                            tpList.Add(tpart);
                        }
                    }
                }

                GC.KeepAlive(this);
                return tpList;
            }

            //
            GC.KeepAlive(this);
            // Null again when jaw or implant planning data is missing.
            return null;
        } //public List<ToothPart> GetSurgicalGuideTopsForBothJaws()
        #endregion //Definition of GetSurgicalGuideTopsForBothJaws

        /// <summary>
        /// Returns the first guide top of the given jaw whose type fits that jaw's workflow:
        /// SurgicalGuideTop under OriginalGuide, or a base part type under CsgWorkflow. Tops that
        /// fit neither are skipped, and null means none matched.
        /// </summary>
        public virtual ToothPart GetSurgicalGuideTopForJaw(JawType currentWorkingJaw)
        {
            foreach (ToothPart tp in this.GetSurgicalGuideTopsForBothJaws())
            {
                if (tp.JawType == currentWorkingJaw)
                {
                    bool isSurgicalGuide = false;

                    // In dual-jaw planning the upper jaw follows the static-jaw workflow and the
                    // lower jaw follows the moving-jaw workflow. Otherwise only the static-jaw
                    // workflow is consulted.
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
                        // Single-jaw example: static workflow CsgWorkflow and a top of a base part
                        // type returns that top; under OriginalGuide only a SurgicalGuideTop part
                        // would be returned.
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
        /// Get a toothpartTypeCollection representing the mounts, i.e., the toothparts in which we connect pillars.
        /// </summary>
        /// <returns></returns>
        public ToothPartTypeCollection GetMountParts()
        {
            //
            ToothPartTypeCollection tptCol = new ToothPartTypeCollection(ToothPartType.Part194_PillarSupport, ToothPartType.Part254_AnchorPinMount);

            // Pillar supports and anchor pin mounts are the two mount types, the same two that
            // IsValidMount accepts.
            GC.KeepAlive(this);
            return tptCol;
        } //public ToothPartTypeCollection GetMountParts()


        /// <summary>
        /// Get a toothpartTypeCollection representing the parts on which attachments can be placed, including the mounts.
        /// </summary>
        /// <returns></returns>
        public ToothPartTypeCollection GetApplicablePartsForAttachments()
        {
            //
            ToothPartTypeCollection tptCol = new ToothPartTypeCollection(ToothPartType.Surg193_Digital_Scan_StaticJaw, ToothPartType.MiscModel_PresurgicalModel);

            //
            tptCol.AddRange(this.GetMountParts());

            // Attachments may sit on the scan part, the presurgical model and both mount types.
            GC.KeepAlive(this);
            return tptCol;
        } //public ToothPartTypeCollection GetApplicablePartsForAttachments()

        //
        #region Definition of GetAllSurgicalGuideLayerInformation
        public List<SurgicalGuideData.SurgicalGuideLayerInformation> GetAllSurgicalGuideLayerInformation(DentalData.JawType selectedJawType)
        {
            //
            if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null)
            {
                // The jaw data filters its layers by the given jaw type. Without data a new empty
                // list is returned.
                List<SurgicalGuideData.SurgicalGuideLayerInformation> tempAllSGLayers = this.GetJaw().SurgicalGuideData.GetAllSurgicalGuideLayersByJawType(selectedJawType);

                GC.KeepAlive(this);
                return tempAllSGLayers;
            }
            GC.KeepAlive(this);
            return new List<SurgicalGuideData.SurgicalGuideLayerInformation>();
        } //public List<SurgicalGuideData.SurgicalGuideLayerInformation> GetAllSurgicalGuideLayerInformation(DentalData.JawType selectedJawType)
        #endregion //Definition of GetAllSurgicalGuideLayerInformation

        //
        #region Definition of AddSurgicalGuideLayers
        public void AddSurgicalGuideLayer(SurgicalGuideData.SurgicalGuideLayerInformation layer)
        {
            //
            if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null)
            {
                // Without jaw data the layer is not added, and nothing reports this to the caller.
                this.GetJaw().SurgicalGuideData.AddSurgicalGuideLayer(layer);
                GC.KeepAlive(this);
            }
            else
            {
                GC.KeepAlive(this);
            }
        } //public void AddSurgicalGuideLayers(SurgicalGuideData.SurgicalGuideLayerInformation layer)
        #endregion //Definition of AddSurgicalGuideLayers

        #region Definition of RemoveSurgicalGuideLayers
        public void RemoveSurgicalGuideLayer(SurgicalGuideData.SurgicalGuideLayerInformation layer)
        {
            //
            if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null)
            {
                // Removes the layer from the jaw data and drops its two lookup entries.
                // RemoveLayerAndItsAttachments is the variant that also removes the layer's
                // attachments and disposes its model base.
                this.GetJaw().SurgicalGuideData.RemoveSurgicalGuideLayer(layer);
                this.SurgicalGuideLayersToBaseModels.Remove(layer);
                this.SurgicalGuideLayersToModelBases.Remove(layer);

                GC.KeepAlive(this);
            }
            else
            {
                GC.KeepAlive(this);
            }
        } //public void RemoveSurgicalGuideLayer(SurgicalGuideData.SurgicalGuideLayerInformation layer)
        #endregion //Definition of RemoveSurgicalGuideLayers


        #region Definition of IsToothPartInAnyVisibleGuideLayerOfCurrentWorkingJaw
        public bool IsToothPartInAnyVisibleGuideLayerOfCurrentWorkingJaw(DentalData.ToothPart tp)
        {
            //
            if (tp == null)
            {
                // A null part is never contained in a layer.
                return false;
            }


            //
            foreach (DentalData.SurgicalGuideData.SurgicalGuideLayerInformation tempSGLayer in this.AllSurgicalGuideLayersForCurrentWorkingJaw)
            {
                //
                if (tempSGLayer.ContainsThisPart(tp) == true && tempSGLayer.IsVisible == true)
                {
                    GC.KeepAlive(this);
                    return true;
                }

            }
            // A part that lies only in hidden layers, or only in layers of the other jaw, yields
            // false.
            return false;
        } //public bool IsToothPartInAnyVisibleGuideLayer(DentalData.ToothPart tp)
        #endregion //Definition of IsToothPartInAnyVisibleGuideLayerOfCurrentWorkingJaw


        //
        #region Definition of GetOcclusalAxisForJaw
        public Vec3 GetOcclusalAxisForJaw(DentalData.JawType jawType)
        {
            //
            Vec3 occlusalAxis = Vec3.AxisZ;
            // The occlusal axis is JawAxisTop for the upper jaw and its negation for every other
            // jaw type except None. None, or missing jaw data, returns +Z unchanged.
            if (this.GetJaw() != null && this.GetJaw().ImplantPlanningData != null && jawType != DentalData.JawType.None)
            {
                //

                if (jawType == DentalData.JawType.Upper)
                    occlusalAxis = this.GetJaw().ImplantPlanningData.JawAxisTop;
                else
                    occlusalAxis = -this.GetJaw().ImplantPlanningData.JawAxisTop;



                // An invalid axis falls back to +Z for the upper jaw and to -Z otherwise; with a
                // debugger attached it throws first.
                if (occlusalAxis.isNaN_Or_Infinity == true)
                {
                    //
                    if (Debugger.IsAttached) throw new Exception("Dear developer: Why is the occlusal axis for current attachment computation invalid?");
                    if (jawType == DentalData.JawType.Upper)
                        occlusalAxis = Vec3.AxisZ;
                    else
                        occlusalAxis = -Vec3.AxisZ;
                }
                GC.KeepAlive(this);
                return occlusalAxis;
            }
            else
            {
                GC.KeepAlive(this);
                return occlusalAxis;
            }
        } //public Vec3 GetOcclusalAxisForJaw(DentalData.JawType jawType)
        #endregion //Definition of GetOcclusalAxisForJaw

        //
        #region Definition of CleanUp
        public void CleanUp()
        {
            //
            if (this._undoRedoControlInformations != null)
            {
                // Every per-structure undo record is released and disposed before the dictionary
                // is cleared and nulled. AddStructureToUndoRedoInformation creates a new
                // dictionary on demand.
                foreach (var tempKey in this._undoRedoControlInformations.Keys)
                {
                    this._undoRedoControlInformations[tempKey].RemoveBackupsAfterUndoRedoControlInformationUsage();
                    this._undoRedoControlInformations[tempKey]?.Dispose();
                }
                this._undoRedoControlInformations.Clear();
                this._undoRedoControlInformations = null;
            }



            //
            this.RemoveAllAttachments();

            //
            this.RemoveModelBases();

            //
            if (this._attachment_manager != null)
            {
                // The native attachment manager is torn down after the attachments and model bases
                // above. Module1 destructs and deletes it, and the field is nulled so a second
                // CleanUp skips this step.
                Module1.DestructModelAttachments(this._attachment_manager);
                Module1.delete(this._attachment_manager, 368UL);
            }
            this._attachment_manager = null;

            //
            if (this._freeFormSettingsChanger != null)
            {
                // Handlers are detached before the changer is disposed and the field is nulled.
                this._freeFormSettingsChanger.OnFreeformingEnd -= new FreeFormSettingsChanger.OnFreeformingEndHandler(this.OnFreeformEnd);
                this._freeFormSettingsChanger.BeforeSettingsChange -= new FreeFormSettingsChanger.BeforeSettingsChangeHandler(this.BeforeSettingsChange);
                this._freeFormSettingsChanger?.Dispose();
                this._freeFormSettingsChanger = null;
            }
            // Model builder settings and the dispatcher are dropped together with the placement
            // setup.
            this._modelBuilderSettings = null;
            this._dispatcher = null;

            // Scene handlers are detached, and the freeform settings and buttons kept in the
            // backup fields are written back to the scene.
            if (this.GetScene() != null)
            {
                this.GetScene().OnViewerFreeformMovement -= new OnViewerFreeformMovementEventHandler(this.OnViewerFreeformMovement);
                this.GetScene().OnRemoveObject -= new OnRemoveObjectEvent(this.Scene_OnAddRemoveObject);

                this.GetScene().FreeformSettings = this._freeformSettingsBackup;
                this.GetScene().FreeformButtons = this._freeformButtonsBackup;
            }

            //
            if (this._partsWithCollidingAttachments != null) this._partsWithCollidingAttachments.Clear();

            GC.KeepAlive(this);
        } //public void CleanUp()
        #endregion //Definition of CleanUp


        #region Definition of RemoveAllAttachments
        /// <summary>
        /// Removes model and text attachments layer by layer through RemoveAllAttachmentsFromLayer,
        /// which also runs the validity update once per layer.
        /// </summary>
        public void RemoveAllAttachments(List<SurgicalGuideData.SurgicalGuideLayerInformation> forTheseLayers)
        {
            //
            foreach (DentalData.SurgicalGuideData.SurgicalGuideLayerInformation tempLayer in forTheseLayers)
            {
                this.RemoveAllAttachmentsFromLayer(tempLayer);
            }
        } //public void RemoveAllAttachments(List<SurgicalGuideData.SurgicalGuideLayerInformation> forTheseLayers)

        /// <summary>
        /// Covers the layers of both jaws.
        /// </summary>
        public void RemoveAllAttachments()
        {
            //
            this.RemoveAllAttachments(this.AllSurgicalGuideLayers);
        } //public void RemoveAllAttachments()
        #endregion Definition of RemoveAllAttachments


        #region Definition of RemoveAllConnectorAttachments
        /// <summary>
        /// JawType.None removes nothing. Both removes every connector attachment; Upper or Lower
        /// removes only those whose associated model base belongs to that jaw.
        /// </summary>
        public void RemoveAllConnectorAttachments(JawType onlyForThisJawType)
        {
            //
            if (onlyForThisJawType != JawType.None)
            {
                //
                List<ModelAttachment> forRemovalAttachmentList = new List<ModelAttachment>();
                // The targets are collected first, so AllModelAttachments is not being enumerated
                // while RemoveModelAttachment runs.
                foreach (ModelAttachment tempModelAttachment in this.AllModelAttachments)
                {
                    //
                    if (IsConnectorAttachmentLibrary(tempModelAttachment.LibraryEntry) == true)
                    {
                        if (onlyForThisJawType == JawType.Both ||
                            (tempModelAttachment.AssociatedBase.LowerJaw == true && onlyForThisJawType == JawType.Lower) ||
                            (tempModelAttachment.AssociatedBase.UpperJaw == true && onlyForThisJawType == JawType.Upper))
                        {
                            forRemovalAttachmentList.Add(tempModelAttachment);
                        }
                    }
                }


                //
                foreach (ModelAttachment tempModelAttachment in forRemovalAttachmentList)
                {
                    this.RemoveModelAttachment(tempModelAttachment);
                }
                forRemovalAttachmentList.Clear();

                GC.KeepAlive(this);
            }
        } //public void RemoveAllConnectorAttachments(JawType onlyForThisJawType)
        #endregion //Definition of RemoveAllConnectorAttachments


        #region Definition of RemoveAllAttachmentsFromLayer
        /// <summary>
        /// Removes the layer's model attachments one by one from the head of its list, then its
        /// text attachments, and updates validity once at the end.
        /// </summary>
        public void RemoveAllAttachmentsFromLayer(SurgicalGuideData.SurgicalGuideLayerInformation forThisLayer)
        {
            //
            if (forThisLayer != null)
            {
                if (this.GuideLayersToTheirModelAttachments.ContainsKey(forThisLayer) == true)
                {
                    // Each pass removes the first entry. RemoveModelAttachmentFromLayer shrinks
                    // the list, and when the list becomes empty it also drops the layer's key.
                    while (this.GuideLayersToTheirModelAttachments[forThisLayer].Count > 0)
                    {
                        List<ModelAttachment> tempList = this.GuideLayersToTheirModelAttachments[forThisLayer];
                        this.RemoveModelAttachmentFromLayer(forThisLayer, tempList[0]);


                        //
                        if (!this.GuideLayersToTheirModelAttachments.ContainsKey(forThisLayer))
                        {
                            // After the last removal the key is gone, and indexing it again in the
                            // loop condition would throw KeyNotFoundException, so the loop stops
                            // here.
                            break;
                        }
                    }
                }

                //
                this.RemoveAllTextAttachments(forThisLayer);

                //
                this.UpdateAttachmentValidity();
            }
        } //public void RemoveAllAttachmentsFromLayer(SurgicalGuideData.SurgicalGuideLayerInformation forThisLayer)
        #endregion //Definition of RemoveAllAttachmentsFromLayer


        #region Definition of ShowHideAllAttachments
        /// <summary>
        /// Visibility changes only when the controller manager exists. The two attachment lists are
        /// created lazily and are never null.
        /// </summary>
        public void ShowHideAllAttachments(bool show)
        {
            //
            if (this.AllModelAttachments != null)
            {
                if (this.AllModelTextAttachments != null)
                {
                    if (this._attachmentControllerManager != null)
                    {
                        //
                        foreach (ModelAttachment tempAttachment in this.AllModelAttachments)
                        {
                            tempAttachment.Visible = show;
                        }

                        //
                        foreach (SurgicalGuideTextAttachment tempTextAttachment in this.AllModelTextAttachments)
                        {
                            tempTextAttachment.SetVisible(show);
                        }

                        GC.KeepAlive(this);
                    }
                }
            }
        } //public void ShowHideAllAttachments(bool show)
        #endregion //Definition of ShowHideAllAttachments


        #region Definition of RemoveAllTextAttachments
        //
        public void RemoveAllTextAttachments(DentalData.SurgicalGuideData.SurgicalGuideLayerInformation forThisLayer)
        {
            if (this.GuideLayersToTheirTextAttachments != null && this.GuideLayersToTheirTextAttachments.Keys.Count > 0)
            {
                // if the layer has no text attachments we skip the following steps since we get an exception if we request an opion that does not exist
                if (!this.GuideLayersToTheirTextAttachments.ContainsKey(forThisLayer))
                {
                    GC.KeepAlive(this);
                    return;
                }

                //
                if (this.GuideLayersToTheirTextAttachments[forThisLayer].Count > 0)
                {
                    // Each pass removes the head element through RemoveTextAttachment. That call
                    // takes the text out of the scene, the layer list and the flat list but keeps
                    // the key, so the loop condition can keep indexing it; the key is removed
                    // afterwards.
                    do
                    {
                        SurgicalGuideTextAttachment tempModelAttachment = this.GuideLayersToTheirTextAttachments[forThisLayer][0];
                        this.RemoveTextAttachment(tempModelAttachment);
                    } while (this.GuideLayersToTheirTextAttachments[forThisLayer].Count > 0);

                }
                this.GuideLayersToTheirTextAttachments.Remove(forThisLayer);

                GC.KeepAlive(this);
            }
            else
            {
                //
                GC.KeepAlive(this);
            }
        } //public void RemoveAllTextAttachments(DentalData.SurgicalGuideData.SurgicalGuideLayerInformation forThisLayer)

        /// <summary>
        /// List variant: it returns early for a null or empty list, empties each listed layer that
        /// has text, then drops the keys of all listed layers.
        /// </summary>
        public void RemoveAllTextAttachments(List<DentalData.SurgicalGuideData.SurgicalGuideLayerInformation> forTheseLayers)
        {
            if (this.GuideLayersToTheirTextAttachments != null && this.GuideLayersToTheirTextAttachments.Keys.Count > 0)
            {
                // if any of the forTheseLayers has no text attachments we skip the following steps 
                // since we get an exception if we request an key that does not exist
                if (forTheseLayers == null || forTheseLayers.Count == 0)
                {
                    GC.KeepAlive(this);
                    return;
                }

                //
                foreach (DentalData.SurgicalGuideData.SurgicalGuideLayerInformation forThisLayer in forTheseLayers)
                {
                    if (this.GuideLayersToTheirTextAttachments.ContainsKey(forThisLayer) == true && GuideLayersToTheirTextAttachments[forThisLayer].Count > 0)
                    {
                        do
                        {
                            SurgicalGuideTextAttachment tempModelAttachment = this.GuideLayersToTheirTextAttachments[forThisLayer][0];
                            this.RemoveTextAttachment(tempModelAttachment);
                        } while (this.GuideLayersToTheirTextAttachments[forThisLayer].Count > 0);
                    }
                }

                //
                List<DentalData.SurgicalGuideData.SurgicalGuideLayerInformation> layersToClear = new List<SurgicalGuideData.SurgicalGuideLayerInformation>(forTheseLayers);
                // Keys are removed while iterating a copy of the passed list.
                foreach (DentalData.SurgicalGuideData.SurgicalGuideLayerInformation forThisLayer in layersToClear)
                {
                    this.GuideLayersToTheirTextAttachments.Remove(forThisLayer);
                }


                GC.KeepAlive(this);
            }
            else
            {
                //
                GC.KeepAlive(this);
            }
        } //public void RemoveAllTextAttachments(List<DentalData.SurgicalGuideData.SurgicalGuideLayerInformation> forTheseLayers)
        #endregion //Definition of RemoveAllTextAttachments

        //
        #region Definition of RemoveTextAttachment
        public bool RemoveTextAttachment(SurgicalGuideTextAttachment textAttachment)
        {
            //
            if (this.GuideLayersToTheirTextAttachments != null && this.GuideLayersToTheirTextAttachments.Keys.Count > 0 && textAttachment != null)
            {
                //
                foreach (DentalData.SurgicalGuideData.SurgicalGuideLayerInformation forThisLayer in this.GuideLayersToTheirTextAttachments.Keys)
                {
                    //
                    foreach (SurgicalGuideTextAttachment tempTextAttachment in this.GuideLayersToTheirTextAttachments[forThisLayer])
                    {
                        //
                        if (object.Equals(tempTextAttachment, textAttachment) == true)
                        {
                            // The text is removed from the scene first, then from its layer list
                            // and the flat list. The method returns right after changing the list,
                            // before the foreach moves on; a foreach over a changed List would
                            // throw.
                            tempTextAttachment.Remove();
                            this.GuideLayersToTheirTextAttachments[forThisLayer].Remove(tempTextAttachment);
                            this.AllModelTextAttachments.Remove(tempTextAttachment);

                            //
                            this.OnAddRemoveAttachmentChanged(false);

                            //
                            GC.KeepAlive(this);
                            return true;
                        }
                    }
                }

                //
                return false;
            }

            GC.KeepAlive(this);
            return false;
        } //public bool RemoveTextAttachment(SurgicalGuideTextAttachment textAttachment)


        /// <summary>
        /// Finds the text attachment that owns the picked viewer object and removes it through the
        /// overload above; false when no text owns the object.
        /// </summary>
        public bool RemoveTextAttachment(ViewerObject textAttachmentObject)
        {
            //
            if (this.GuideLayersToTheirTextAttachments != null && this.GuideLayersToTheirTextAttachments.Keys.Count > 0 && textAttachmentObject != null)
            {
                //
                foreach (DentalData.SurgicalGuideData.SurgicalGuideLayerInformation forThisLayer in this.GuideLayersToTheirTextAttachments.Keys)
                {
                    //
                    foreach (SurgicalGuideTextAttachment tempTextAttachment in this.GuideLayersToTheirTextAttachments[forThisLayer])
                    {
                        //
                        if (tempTextAttachment.Owns(textAttachmentObject) == true)
                        {
                            GC.KeepAlive(this);
                            return this.RemoveTextAttachment(tempTextAttachment);
                        }
                    }
                }

                //
                return false;
            }

            GC.KeepAlive(this);
            return false;
        } //public bool RemoveTextAttachment(ViewerObject textAttachmentObject)
        #endregion //Definition of RemoveTextAttachment


        #region Definition of RemoveLayerAndItsAttachments
        /// <summary>
        /// Order matters here. Attachments go first, while the layer still has its model base
        /// entry, because RemoveModelAttachmentFromLayer skips layers without one. Then the base
        /// model and model base leave every list and map, the model base is disposed, and finally
        /// the layer leaves the jaw data.
        /// </summary>
        public void RemoveLayerAndItsAttachments(SurgicalGuideData.SurgicalGuideLayerInformation layer)
        {
            //
            if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null && layer != null)
            {
                this.RemoveAllAttachmentsFromLayer(layer);

                if (this.SurgicalGuideLayersToBaseModels.ContainsKey(layer) && this.SurgicalGuideLayersToModelBases.ContainsKey(layer))
                {
                    DentalData.ToothPart tempBM = this.SurgicalGuideLayersToBaseModels[layer];
                    ModelBase tempMB = this.SurgicalGuideLayersToModelBases[layer];
                    this.BaseModels.Remove(tempBM);
                    this.ModelBases.Remove(tempMB);
                    this.SurgicalGuideLayersToModelBases.Remove(layer);
                    this.SurgicalGuideLayersToBaseModels.Remove(layer);

                    // The model base is disposed only if it implements IDisposable.
                    var disposableTempMB = tempMB as IDisposable;
                    disposableTempMB?.Dispose();
                }
                else
                {
                    //
                    if (Debugger.IsAttached)
                    {
                        // A layer with only one of the two map entries, or with neither, breaks
                        // into an attached debugger, and that remaining entry is left in its map.
                        Debugger.Break();
                    }
                }


                //
                this.GetJaw().SurgicalGuideData.AllSurgicalGuideLayers.Remove(layer);


                GC.KeepAlive(this);
            }
            else
            {
                GC.KeepAlive(this);
            }
        } //public void RemoveLayerAndItsAttachments(SurgicalGuideData.SurgicalGuideLayerInformation layer)
        #endregion //Definition of RemoveLayerAndItsAttachments

        //
        #region Definition of IsApplicableAttachmentEntry
        public bool IsApplicableAttachmentEntry(ModelAttachmentLibraryEntry entry, SurgicalGuideData.SurgicalGuideLayerInformation activeLayer, bool isAnyBaseLayerDefined)
        {
            //
            if (entry != null && activeLayer != null)
            {
                //
                if (!isAnyBaseLayerDefined || activeLayer.IsStandaloneGuide)
                {
                    // Connector entries are refused for a standalone active layer, or when no base
                    // layer exists; every other non-null entry is accepted. Example:
                    // isAnyBaseLayerDefined false with a connector entry gives false, while the
                    // same call with a non-connector entry gives true.
                    if (IsConnectorAttachmentLibrary(entry))
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                }
                return true;
            }
            return false;
        } //public bool IsApplicableAttachmentEntry(ModelAttachmentLibraryEntry entry)
        #endregion //Definition of IsApplicableAttachmentEntry





        //
        #region Definition of UpdateAllModelBases
        public void UpdateAllModelBases(List<SurgicalGuideData.SurgicalGuideLayerInformation> forTheseLayers)
        {
            //
            if (this.GetJaw() != null && this.GetScene() != null && this._attachment_manager != null && forTheseLayers != null && forTheseLayers.Count > 0)
            {
                // Each layer's model base is refreshed through UpdateModelBase, and validity is
                // updated once after all layers. Nothing happens without jaw, scene, native
                // attachment manager or at least one layer.
                foreach (SurgicalGuideData.SurgicalGuideLayerInformation tempLayer in forTheseLayers)
                {
                    //
                    bool tempChanged = false;
                    this.UpdateModelBase(tempLayer, ref tempChanged);
                }

                //
                this.UpdateAttachmentValidity();
            }
            else
            {
                GC.KeepAlive(this);
            }
        } //public void UpdateAllModelBases(List<SurgicalGuideData.SurgicalGuideLayerInformation> forTheseLayers)
        #endregion //Definition of UpdateAllModelBases


        #region Definition of Attach
        /// <summary>
        /// Creates a model attachment from a library entry at a world-space location on the given
        /// model base and files it under layers. Null is returned for null input, for an attachment
        /// with no components, and after any exception, which is reported in a message.
        /// </summary>
        public ModelAttachment Attach(ModelAttachmentLibraryEntry male, ModelType.Attachment mt, Vec3 locationGobal, Vec3 normal, ModelBase associatedModelBase, SurgicalGuideData.SurgicalGuideLayerInformation associatedLayer)
        {
            //
            if (male != null && associatedModelBase != null)
            {
                //
                ToothPart jaw = associatedModelBase.Object as ToothPart;
                // Starts from a pure translation to the picked location; the first connector of
                // the working jaw also gets a rotation below.
                Matrix4 shiftToAttachLocation = Matrix4.Translation(locationGobal);

                //
                if (IsConnectorAttachmentLibrary(male) == true && this.HasAnyConnectorAttachmentForCurrentWorkingJaw() == false)
                {
                    //
                    bool lower = (jaw.JawType == JawType.Lower);
                    // The first connector of the working jaw is turned from the library frame (Z
                    // as top, Y as second axis) into the jaw frame (JawAxisTop, JawAxisLeft) at
                    // the same point; for a lower-jaw base the top axis is negated. Later
                    // connectors instead copy the rotation of an existing one in
                    // UnifyOrientationToAllOtherConnectorAttachmentsInCurrentWorkingJaw.
                    ImplantLibraryReferenceCoordinateSystem fromSys = new ImplantLibraryReferenceCoordinateSystem(Vec3.AxisZ, Vec3.AxisY, locationGobal, false);
                    Vec3 localAxisLeft = this.GetJaw().ImplantPlanningData.JawAxisLeft;
                    Vec3 localAxisTop;
                    if (lower) localAxisTop = -this.GetJaw().ImplantPlanningData.JawAxisTop;
                    else localAxisTop = this.GetJaw().ImplantPlanningData.JawAxisTop;
                    ImplantLibraryReferenceCoordinateSystem toSys = new ImplantLibraryReferenceCoordinateSystem(localAxisTop, localAxisLeft, locationGobal, false);


                    //
                    Matrix4 sysAlt = fromSys.GetTransformationTo(toSys);
                    // The rotation is combined with the translation before the attachment is
                    // built, so the placement matrix carries both.
                    shiftToAttachLocation = shiftToAttachLocation * sysAlt;
                }

                //
                ModelAttachment newAttachment = null;
                try
                {
                    //
                    if (IsConnectorAttachmentLibrary(male))
                    {
                        foreach (var comp in male.Components)
                        {
                            // Connector components are forced to the working jaw before
                            // construction: Upper maps to the entry's Upper, and every other
                            // working-jaw value maps to Lower. Because the foreach assigns to
                            // members, the components are reference objects, so the library
                            // entry's own components are changed.
                            comp.ForceJaw = (this.CurrentWorkingJaw == JawType.Upper) ? DentalData.ModelAttachmentLibraryEntry.JawType.Upper : DentalData.ModelAttachmentLibraryEntry.JawType.Lower;
                        }

                    }

                    //
                    newAttachment = new ModelAttachment(this, male, mt, associatedModelBase, ref shiftToAttachLocation);


                    //
                    if (newAttachment.Components.Count == 0)
                    {
                        //
                        var disposableNewAttachment = newAttachment as IDisposable;
                        // An attachment that came out with no components is disposed and not filed
                        // under any layer.
                        disposableNewAttachment?.Dispose();

                        GC.KeepAlive(this);
                        return null;
                    }
                    else
                    {
                        // Non-empty attachments go through orientation unification. That call
                        // returns at once for non-connectors; for connectors it copies the
                        // rotation of another connector of the working jaw, if there is one.
                        this.UnifyOrientationToAllOtherConnectorAttachmentsInCurrentWorkingJaw(newAttachment);
                    }


                    //
                    newAttachment.Update(null);
                } //try
                catch (AttachmentLibraryLockedException exception)
                {
                    //
                    ErrorReporting.AddSessionEvent("ModelAttachmentProcessor.FailedLibraryEntryLocked(Keyword=\"" + male.Keyword + "\", LibName=\"" + exception.LibName + "\", FileName=\"" + exception.FileName + "\")");

                    //
                    string tempErrorString = "ModelAttachmentProcessor.FailedLibraryEntryLocked.Title";
                    // A locked library entry gets its own session event and a message that names
                    // the file and the library.
                    string textTitle = ConfigBase.Translation[tempErrorString];
                    string text = ConfigBase.Translation.StringFormat("ModelAttachmentProcessor.FailedLibraryEntryLocked", male.DisplayInformation, male.Keyword, exception.FileName, exception.LibName);

                    //
                    SolverenNotification.Show(text, textTitle, System.Windows.MessageBoxImage.Error, true);

                    //
                    GC.KeepAlive(this);
                    return null;
                }
                catch (Exception)
                {
                    //
                    ErrorReporting.AddSessionEvent("SurgicalGuideAddRemoveStructuresProcessor.FailedAttachmentLibraryPlacement(Keyword=\"" + male.Keyword + "\", LibName=\"" + male.DisplayInformation + "\", FolderName=\"" + male.FullDirectoryName + "\")");

                    //
                    string tempErrorString = "SurgicalGuideAddRemoveStructuresProcessor.FailedAttachmentLibraryPlacement.Title";
                    // Any other failure is logged with keyword, display information and folder,
                    // then shown with the generic placement-failed message.
                    string textTitle = ConfigBase.Translation[tempErrorString];
                    string text = ConfigBase.Translation.StringFormat("SurgicalGuideAddRemoveStructuresProcessor.FailedAttachmentLibraryPlacement", male.DisplayInformation, male.Keyword, male.FullDirectoryName);

                    //
                    SolverenNotification.Show(text, textTitle, System.Windows.MessageBoxImage.Error, true);


                    //
                    GC.KeepAlive(this);
                    return null;
                }


                // Connectors are shared: the same attachment is filed under every base and
                // stackable layer of the working jaw. Other attachments go only to
                // associatedLayer.
                if (IsConnectorAttachmentLibrary(newAttachment.LibraryEntry))
                {
                    foreach (SurgicalGuideData.SurgicalGuideLayerInformation layer in this.AllSurgicalGuideLayersForCurrentWorkingJaw)
                    {
                        if (layer.IsBaseLayer || layer.IsUsedAsStackableLayer)
                        {
                            this.AddModelAttachmentToLayer(layer, newAttachment);
                        }
                    }

                }
                else
                {
                    this.AddModelAttachmentToLayer(associatedLayer, newAttachment);
                }

                //
                this.OnAddRemoveAttachmentChanged(true);

                return newAttachment;
            } //if (male != null && associatedModelBase != null)
            return null;

        } //public ModelAttachment Attach(ModelAttachmentLibraryEntry male, ModelType.Attachment mt, Vec3 locationGobal, Vec3 normal, ModelBase associatedModelBase, SurgicalGuideData.SurgicalGuideLayerInformation associatedLayer)


        /// <summary>
        /// Overload for a pick in the scene. The active layer must have a model base; the picked
        /// point and normal are converted from global to world coordinates, and the main overload
        /// runs with no model type.
        /// </summary>
        public ModelAttachment Attach(ModelAttachmentLibraryEntry male, ObjectPartInfo attachTo)
        {
            //
            if (male != null && attachTo != null && this.ActiveGuideLayer != null)
            {
                //
                if (this.SurgicalGuideLayersToModelBases.ContainsKey(this.ActiveGuideLayer) == true)
                {
                    ModelBase tempModelBase = this.SurgicalGuideLayersToModelBases[this.ActiveGuideLayer];
                    SurgicalGuideData.SurgicalGuideLayerInformation tempSGLayerInfo = this.ActiveGuideLayer;


                    //
                    if (tempModelBase == null) return null;
                    // A layer mapped to a null model base returns null without placing anything.
                    // The inverse post-alignment transform carries global picks back into the
                    // world frame that attachments are built in.
                    Matrix4 tempInverseAlignmentTransform = this.PostAlignmentTransformInverse;
                    Vec3 tempNormalGlobal = attachTo.NormalGlobal;
                    // MultDirMatrix converts the normal as a direction, so the translation in the
                    // inverse transform does not move it; the location uses the full transform.
                    Vec3 tempNormalWorld = tempInverseAlignmentTransform.MultDirMatrix(tempNormalGlobal);
                    Vec3 tempLocationGlobal = attachTo.LocationGlobal;
                    Vec3 tempLocationWorld = this.PostAlignmentTransformInverse * tempLocationGlobal;


                    //
                    ModelAttachment tempAttach = this.Attach(male, null, tempLocationWorld, tempNormalWorld, tempModelBase, tempSGLayerInfo);
                    GC.KeepAlive(this);
                    return tempAttach;
                }
            }
            GC.KeepAlive(this);
            return null;
        } //public ModelAttachment Attach(ModelAttachmentLibraryEntry male, ObjectPartInfo attachTo)
        #endregion //Definition of Attach




        #region Definition of FindModelAttachmentByViewerObject
        /// <summary>
        /// Linear search over all layers. A connector listed under several layers is met more than
        /// once, and the first match is returned.
        /// </summary>
        public ModelAttachment FindModelAttachmentByViewerObject(ViewerObject vobj)
        {
            //
            if (vobj == null) return null;

            //
            foreach (DentalData.SurgicalGuideData.SurgicalGuideLayerInformation tempKeyLayer in this.GuideLayersToTheirModelAttachments.Keys)
            {

                //
                foreach (ModelAttachment tempAttachment in this.GuideLayersToTheirModelAttachments[tempKeyLayer])
                {

                    if (tempAttachment.FindComponent(vobj) != null)
                    {

                        GC.KeepAlive(this);
                        return tempAttachment;

                    }
                }
            }

            GC.KeepAlive(this);
            return null;
        } //public ModelAttachment FindModelAttachmentByViewerObject(ViewerObject vobj)
        #endregion //Definition of FindModelAttachmentByViewerObject



        #region Definition of FindComponentByViewerObject
        /// <summary>
        /// Same search as FindModelAttachmentByViewerObject, but it returns the matching component
        /// instead of its attachment.
        /// </summary>
        public ModelAttachment.Component FindComponentByViewerObject(ViewerObject vobj)
        {
            //
            if (vobj == null) return null;

            //
            foreach (DentalData.SurgicalGuideData.SurgicalGuideLayerInformation tempLayer in this.GuideLayersToTheirModelAttachments.Keys)
            {

                //
                foreach (ModelAttachment tempAttachment in this.GuideLayersToTheirModelAttachments[tempLayer])
                {
                    //
                    ModelAttachment.Component comp = tempAttachment.FindComponent(vobj);
                    if (comp != null)
                    {
                        //
                        GC.KeepAlive(this);
                        return comp;
                    }
                }
            }

            GC.KeepAlive(this);
            return null;
        } //public ModelAttachment.Component FindComponentByViewerObject(ViewerObject vobj)
        #endregion //Definition of FindComponentByViewerObject




        #region Definition of FindTextAttachmentByViewerObject
        /// <summary>
        /// Returns the first text attachment, across all layers, that owns the viewer object, or
        /// null.
        /// </summary>
        public SurgicalGuideTextAttachment FindTextAttachmentByViewerObject(ViewerObject vobj)
        {
            //
            foreach (DentalData.SurgicalGuideData.SurgicalGuideLayerInformation tempLayer in this.GuideLayersToTheirTextAttachments.Keys)
            {
                //
                foreach (SurgicalGuideTextAttachment tempTextAttachment in this.GuideLayersToTheirTextAttachments[tempLayer])
                {
                    //
                    if (tempTextAttachment.Owns(vobj) == true)
                    {
                        //
                        GC.KeepAlive(this);
                        return tempTextAttachment;
                    }
                }
            }

            GC.KeepAlive(this);
            return null;
        } //public SurgicalGuideTextAttachment FindTextAttachmentByViewerObject(ViewerObject vobj)
        #endregion //Definition of FindTextAttachmentByViewerObject


        #region Definition of AttachText
        /// <summary>
        /// Places text only when the picked object belongs to associatedLayer: one of its parts, a
        /// component of its attachments, or one of its texts. It returns the text's adapted mesh,
        /// or null for empty text, missing input or a pick outside the layer.
        /// </summary>
        public ViewerObject AttachText(SurgicalGuideData.SurgicalGuideLayerInformation associatedLayer, ObjectPartInfo attachTo, string str, string font, double size, double thickness, bool isSubtractive, bool isBold, bool isItalic, bool enableBackplate, TextAttachment.SnapMode snapMode, double backplateOutwardExtension)
        {
            //
            if (string.IsNullOrEmpty(str) == false && attachTo != null && associatedLayer != null && attachTo.ViewerObject != null)
            {
                if (!this.IsViewerObjectPartOfLayer(associatedLayer, attachTo.obj))
                {
                    GC.KeepAlive(this);
                    return null;
                }




                SurgicalGuideTextAttachment tempTextAttachment;
                    
                // The text is built with PostAlignmentTransform and anchored with JawAxisTop as
                // its up direction; size and thickness are narrowed to float.
                Matrix4 tempForUseMat = this.PostAlignmentTransform;
                tempTextAttachment = new SurgicalGuideTextAttachment(this.GetScene(), tempForUseMat, str, (float)size, (float)thickness, font);
                Vec3 up = this.GetJaw().ImplantPlanningData.JawAxisTop;
                tempTextAttachment.SetAnchorPoint(attachTo, up);
                tempTextAttachment.IsSubtractive = isSubtractive;
                tempTextAttachment.IsBold = isBold;
                tempTextAttachment.IsItalic = isItalic;

                tempTextAttachment.BackplateOutwardExtension = backplateOutwardExtension;
                tempTextAttachment.BackplateEnabled = enableBackplate;
                tempTextAttachment.BackplateSnapMode = snapMode;

                // Filing the text also fixes its backplate anchor candidates, taken from the
                // layer's parts and attachment components as they are now.
                this.AddModelTextAttachmentToLayer(associatedLayer, tempTextAttachment);

                //
                this.OnAddRemoveAttachmentChanged(true);
                GC.KeepAlive(this);
                return tempTextAttachment.AdaptedMesh;
            }
            else
            {
                GC.KeepAlive(this);
                return null;
            }
        } //public ViewerObject AttachText(SurgicalGuideData.SurgicalGuideLayerInformation associatedLayer, ObjectPartInfo attachTo, string str, string font, double size, double thickness, bool isSubtractive, bool isBold, bool isItalic, bool enableBackplate, TextAttachment.SnapMode snapMode, double backplateOutwardExtension)





        /// <summary>
        /// Moves a text only when target lies on the given layer; the jaw's ModelBuilderSettings
        /// are passed along.
        /// </summary>
        public void UpdateTextPosition(SurgicalGuideData.SurgicalGuideLayerInformation forThisLayer, ObjectPartInfo target, SurgicalGuideTextAttachment attachment)
        {
            //
            if (forThisLayer != null && target != null && attachment != null && this.GetJaw() != null && this.IsViewerObjectPartOfLayer(forThisLayer, target.obj))
            {
                //
                attachment.UpdateTextPosition(target, this.GetJaw().ModelBuilderSettings);
                GC.KeepAlive(this);
            }
            else
            {
                GC.KeepAlive(this);
            }
        } //public void UpdateTextPosition(SurgicalGuideData.SurgicalGuideLayerInformation forThisLayer, ObjectPartInfo target, SurgicalGuideTextAttachment attachment)
        #endregion //Definition of UpdateTextPosition


        #region Definition of CreateDefaultLayerForEachPossibleJawIfRequired
        /// <summary>
        /// For each jaw type listed by the design information that has no layer yet, a default
        /// surgical guide layer is created. Fixation, master, bone-reduction and prosthetic layers
        /// are added when the design settings call for them.
        /// </summary>
        public void CreateDefaultLayerForEachPossibleJawIfRequired()
        {
            //
            if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null)
            {
                //
                foreach (DentalData.JawType tempJawType in this.GetJaw().SurgicalGuideData.SurgicalGuideDesignInformation.GetJawTypes())
                {
                    //
                    SurgicalGuideDesignInformation tempSGDI = this.GetJaw().SurgicalGuideData.SurgicalGuideDesignInformation.GetForJaw(tempJawType);
                    // A jaw that already has even one layer keeps exactly what it has; no default
                    // is added to it.
                    if (this.GetAllSurgicalGuideLayerInformation(tempJawType).Count == 0)
                    {


                        //
                        List<ToothPart> tempToothParts = this.GetToothPartsForDefaultSurgicalGuideLayer(tempJawType, tempSGDI);
                        string tempStr = "SurgicalGuideAddRemoveStructuresProcessor.DefaultSurgicalGuideLayerName";
                        // CreateDefaultLayer refuses empty part lists, so a default layer whose
                        // part query finds nothing is not created; with a debugger attached, it
                        // breaks first.
                        this.CreateDefaultLayer(ConfigBase.Translation[tempStr], tempJawType, tempToothParts);

                        //
                        if (tempSGDI.EnableFixationGuideDesign == true)
                        {
                            // A fixation guide layer is added only when the design enables a
                            // fixation guide.
                            List<ToothPart> tempToothPartsFI = this.GetToothPartsForDefaultFixationGuideLayer(tempJawType);
                            string tempStrFI = "SurgicalGuideAddRemoveStructuresProcessor.DefaultFixationGuideLayerName";
                            this.CreateDefaultLayer(ConfigBase.Translation[tempStrFI], tempJawType, tempToothPartsFI);
                        }

                        // A master guide layer is added for a master-model guide with stackable
                        // design. Example: Mastermodel with stackable and fixation both enabled
                        // gives surgical, fixation and master layers.
                        if (tempSGDI.SelectedGuideType == GuideTypes.Mastermodel && tempSGDI.EnableStackableGuideDesign == true)
                        {
                            List<ToothPart> tempToothPartsFI = this.GetToothPartsForDefaultMasterGuideLayer(tempJawType, tempSGDI);
                            string tempStrFI = "SurgicalGuideAddRemoveStructuresProcessor.DefaultMasterGuideLayerName";
                            this.CreateDefaultLayer(ConfigBase.Translation[tempStrFI], tempJawType, tempToothPartsFI);
                        }

                        //
                        if (tempSGDI.SelectedGuideType == GuideTypes.BoneReductionGuide)
                        {
                            // Bone-reduction guides get their own layer when the design part is
                            // the bone-reduction splint, and a master layer when stackable design
                            // uses the removable-denture workpiece master model.
                            if (tempSGDI.PartUsedForGuideDesign.PartType == ToothPartType.SplintModel_BoneReductionGuide)
                            {
                                List<ToothPart> tempToothPartsFI = this.GetToothPartsForDefaultBoneReductionGuideLayer(tempJawType);
                                string tempStrFI = "SurgicalGuideAddRemoveStructuresProcessor.DefaultBoneReductionGuideLayerName";
                                this.CreateDefaultLayer(ConfigBase.Translation[tempStrFI], tempJawType, tempToothPartsFI);
                            }

                            if (tempSGDI.EnableStackableGuideDesign == true && tempSGDI.PartUsedForGuideDesign.PartType == ToothPartType.RemovableDentureModel_WorkpieceMasterModel)
                            {
                                List<ToothPart> tempToothPartsFI = this.GetToothPartsForDefaultMasterGuideLayer(tempJawType, tempSGDI);
                                string tempStrFI = "SurgicalGuideAddRemoveStructuresProcessor.DefaultMasterGuideLayerName";
                                this.CreateDefaultLayer(ConfigBase.Translation[tempStrFI], tempJawType, tempToothPartsFI);
                            }
                        }

                        //
                        List<ToothPart> tempToothPartsPD = this.GetToothPartsForDefaultProstheticGuideLayer(tempJawType);
                        // The prosthetic layer is created only when designed prosthetic parts
                        // exist, so CreateDefaultLayer never sees an empty list here.
                        if (tempToothPartsPD.Count > 0)
                        {
                            string tempStrPD = "SurgicalGuideAddRemoveStructuresProcessor.DefaultProstheticGuideLayerName";
                            string layerNamePD = ConfigBase.Translation[tempStrPD];
                            this.CreateDefaultLayer(layerNamePD, tempJawType, tempToothPartsPD);
                        }
                    }
                }

                //
                GC.KeepAlive(this);
            }
            else
            {
                GC.KeepAlive(this);
            }
        } //public void CreateDefaultLayerForEachPossibleJawIfRequired()
        #endregion //Definition of CreateDefaultLayerForEachPossibleJawIfRequired


        #region Definition of CreateDefaultLayer
        /// <summary>
        /// A layer needs a name, a jaw type other than None or Both, and at least one part; the new
        /// layer is added through AddSurgicalGuideLayer.
        /// </summary>
        public void CreateDefaultLayer(string layerName, DentalData.JawType forThisJawType, List<ToothPart> toothPartsInThisLayer)
        {
            //
            if (!String.IsNullOrEmpty(layerName) && forThisJawType != DentalData.JawType.None && forThisJawType != DentalData.JawType.Both && toothPartsInThisLayer != null && toothPartsInThisLayer.Count > 0)
            {
                SurgicalGuideData.SurgicalGuideLayerInformation tempLayer = new SurgicalGuideData.SurgicalGuideLayerInformation();
                tempLayer.Name = layerName;
                tempLayer.JawType = forThisJawType;
                tempLayer.SetContainedParts(toothPartsInThisLayer);
                this.AddSurgicalGuideLayer(tempLayer);
            }
            else
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
                GC.KeepAlive(this);
            }
        } //public void CreateDefaultLayer(string layer, DentalData.JawType forThisJawType, List<ToothPart> toothPartsInThisLayer)
        #endregion //Definition of CreateDefaultLayer



        #region Definition of GetSelectableToothPartsForGuideLayer
        //
        public List<ToothPart> GetSelectableToothPartsForGuideLayer(DentalData.JawType currentWorkingJawType)
        {
            //
            if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null)
            {
                //
                ToothPartTypeCollection tptListCollectorUL = ToothPartTypeCollection.SelectableToothPartTypesForSurgicalGuideLayerComposition;
                // Starts from the selectable part types and adjusts them using the design
                // information of the guide and of the fixation guide for this jaw. Without guide
                // design information the result is empty.
                SurgicalGuideDesignInformation tempSGDI = this.GetJaw().SurgicalGuideData.SurgicalGuideDesignInformation.GetForJaw(currentWorkingJawType);
                SurgicalGuideDesignInformation tempSGDIFG = this.GetJaw().SurgicalGuideData.FixationGuideDesignInformation.GetForJaw(currentWorkingJawType);




                //
                if (tempSGDI == null)
                {
                    GC.KeepAlive(this);
                    return new List<ToothPart>();
                }


                //
                if (tempSGDI.SurgicalGuideWorkflowMode == SurgicalGuideWorkflows.SGStandaloneWorkflow ||
                    tempSGDI.PartUsedForGuideDesign.PartType == ToothPartType.RemovableDentureModel_WorkpieceMasterModel ||
                    tempSGDI.PartUsedForGuideDesign.PartType == ToothPartType.SplintModel_BoneReductionGuide ||
                    tempSGDI.PartUsedForGuideDesign.PartType == ToothPartType.SplintModel_DiagnosticModel ||
                    tempSGDI.PartUsedForGuideDesign.PartType == ToothPartType.Ana139_AnalyticGingivaModel ||
                    tempSGDI.EnableStackableGuideDesign == true)
                {
                    //
                    if (tempSGDI.SelectedGuideType != GuideTypes.Mastermodel && (tempSGDIFG == null || tempSGDIFG.SelectedGuideType != GuideTypes.Mastermodel))
                    {
                        // The presurgical model stays selectable only when the guide or the
                        // fixation guide is a master-model guide.
                        tptListCollectorUL.Remove(ToothPartType.MiscModel_PresurgicalModel);
                    }

                    //
                    if (tempSGDI.PartUsedForGuideDesign.PartType == ToothPartType.SplintModel_DiagnosticModel ||
                        tempSGDI.PartUsedForGuideDesign.PartType == ToothPartType.Ana139_AnalyticGingivaModel)
                    {
                        //
                        if (tempSGDI.SurgicalGuideWorkflowMode == SurgicalGuideWorkflows.CombinationalWorkflow ||
                            (tempSGDIFG != null && tempSGDIFG.SurgicalGuideWorkflowMode == SurgicalGuideWorkflows.CombinationalWorkflow))
                        {
                            // A diagnostic or analytic gingiva model used as design part becomes
                            // selectable when either guide runs the combinational workflow.
                            tptListCollectorUL.Add(tempSGDI.PartUsedForGuideDesign.PartType);
                        }
                    }


                    //
                    if (tempSGDIFG != null)
                    {
                        if (tempSGDIFG.PartUsedForGuideDesign.PartType == ToothPartType.SplintModel_DiagnosticModel ||
                            tempSGDIFG.PartUsedForGuideDesign.PartType == ToothPartType.MiscModel_PresurgicalModel)
                        {
                            //
                            if (tempSGDIFG.SurgicalGuideWorkflowMode == SurgicalGuideWorkflows.CombinationalWorkflow)
                            {
                                // A diagnostic or presurgical model used as design part by a
                                // combinational fixation guide becomes selectable as well.
                                tptListCollectorUL.Add(tempSGDIFG.PartUsedForGuideDesign.PartType);
                            }
                        }
                    }
                }

                //
                if (tempSGDI.SurgicalGuideWorkflowMode == SurgicalGuideWorkflows.CombinationalWorkflow && tempSGDI.EnableStackableGuideDesign == false)
                {
                    // A combinational guide without stackable design cannot select the scan or the
                    // master model scan.
                    tptListCollectorUL.Remove(DentalData.ToothPartType.Surg193_Digital_Scan_StaticJaw);
                    tptListCollectorUL.Remove(ToothPartType.Surg340_MasterModelScanData);
                }

                //
                if (tempSGDIFG == null || tempSGDIFG.SurgicalGuideWorkflowMode == SurgicalGuideWorkflows.CombinationalWorkflow)
                {
                    // The fixation guide part is removed when there is no fixation guide
                    // information, or when that information uses the combinational workflow.
                    tptListCollectorUL.Remove(DentalData.ToothPartType.Surg342_FixationGuide);
                }

                //
                if (tempSGDI.SurgicalGuideWorkflowMode != SurgicalGuideWorkflows.CombinationalWorkflow)
                {
                    if (tempSGDIFG == null || tempSGDIFG.SurgicalGuideWorkflowMode != SurgicalGuideWorkflows.CombinationalWorkflow)
                    {
                        // Diagnostic models stay selectable only if at least one of the two guides
                        // is combinational.
                        tptListCollectorUL.Remove(DentalData.ToothPartType.SplintModel_DiagnosticModel);
                    }
                }

                tptListCollectorUL.RemoveDuplictates();
                // Parts of the remaining types are fetched for the jaw, with the flag true only
                // for Upper. Denture parts that are not chosen as base mesh are then removed from
                // the result.
                List<ToothPart> tempToothPartsForCurrentLayer = this.GetJaw().AllPartsOfTypes(tptListCollectorUL, currentWorkingJawType == JawType.Upper);
                return this.RemoveDenturePartsThatAreNotSelectedAsBaseMesh(tempToothPartsForCurrentLayer, currentWorkingJawType);
            }
            GC.KeepAlive(this);
            return new List<ToothPart>();
        } //public List<ToothPart> GetSelectableToothPartsForGuideLayer(DentalData.JawType currentWorkingJawType)





        //
        public List<ToothPart> GetToothPartsForDefaultSurgicalGuideLayer(DentalData.JawType currentWorkingJawType, SurgicalGuideDesignInformation sgdi)
        {
            //
            if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null && sgdi != null)
            {
                //
                ToothPartTypeCollection tempToothPartCollection = new ToothPartTypeCollection();
                // Every default guide layer starts with pillar supports and anchor pin mounts.
                tempToothPartCollection.Add(ToothPartType.Part194_PillarSupport);
                tempToothPartCollection.Add(ToothPartType.Part254_AnchorPinMount);

                //
                if (sgdi.SurgicalGuideWorkflowMode == SurgicalGuideWorkflows.SGStandaloneWorkflow)
                {
                    //
                    if (ToothPartTypeCollection.BaseMeshPartTypesForGingivaSupportedSurgicalGuides.Contains(sgdi.PartUsedForGuideDesign.PartType) || sgdi.DefineGingivaContactSurface == true
                        || ToothPartTypeCollection.BaseMeshPartTypesForBoneSupportedSurgicalGuides.Contains(sgdi.PartUsedForGuideDesign.PartType))
                    {
                        // The standalone workflow adds the scan part for gingiva- or
                        // bone-supported base meshes, or when a gingiva contact surface is
                        // defined.
                        tempToothPartCollection.Add(ToothPartType.Surg193_Digital_Scan_StaticJaw);
                    }
                }
                //
                if (sgdi.SurgicalGuideWorkflowMode == SurgicalGuideWorkflows.CombinationalWorkflow)
                {
                    // Combinational master-model guides use the presurgical model instead of the
                    // scan, or the diagnostic or analytic gingiva model when that is the design
                    // part.
                    if (sgdi.SelectedGuideType == GuideTypes.Mastermodel)
                    {
                        //
                        DentalData.ToothPartType tptUL = DentalData.ToothPartType.MiscModel_PresurgicalModel;
                        if (sgdi.PartUsedForGuideDesign.PartType == DentalData.ToothPartType.SplintModel_DiagnosticModel || sgdi.PartUsedForGuideDesign.PartType == DentalData.ToothPartType.Ana139_AnalyticGingivaModel)
                        {
                            tptUL = sgdi.PartUsedForGuideDesign.PartType;
                        }

                        tempToothPartCollection.Add(tptUL);
                        tempToothPartCollection.Remove(ToothPartType.Surg193_Digital_Scan_StaticJaw);
                    }
                }

                //
                if (sgdi.EnableStackableGuideDesign == true)
                {
                    //
                    tempToothPartCollection.Remove(ToothPartType.Part254_AnchorPinMount);
                    // Stackable design drops anchor pin mounts and, for gingiva- or bone-supported
                    // base meshes, the scan. Example: standalone, gingiva-supported and stackable
                    // ends with pillar supports only.
                    if (ToothPartTypeCollection.BaseMeshPartTypesForGingivaSupportedSurgicalGuides.Contains(sgdi.PartUsedForGuideDesign.PartType) ||
                        ToothPartTypeCollection.BaseMeshPartTypesForBoneSupportedSurgicalGuides.Contains(sgdi.PartUsedForGuideDesign.PartType))
                    {
                        tempToothPartCollection.Remove(ToothPartType.Surg193_Digital_Scan_StaticJaw);
                    }
                }

                //
                List<ToothPart> tempToothPartsForCurrentLayer = this.GetJaw().AllPartsOfTypes(tempToothPartCollection, currentWorkingJawType == JawType.Upper);
                GC.KeepAlive(this);
                return tempToothPartsForCurrentLayer;
            }
            GC.KeepAlive(this);
            return new List<ToothPart>();
        } //public List<ToothPart> GetToothPartsForDefaultSurgicalGuideLayer(DentalData.JawType currentWorkingJawType, SurgicalGuideDesignInformation sgdi)


        //
        public List<ToothPart> GetToothPartsForDefaultFixationGuideLayer(DentalData.JawType currentWorkingJawType)
        {
            //
            if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null && this.GetJaw().SurgicalGuideData.SurgicalGuideDesignInformation.GetForJaw(currentWorkingJawType) != null)
            {
                //
                ToothPartTypeCollection tempToothPartCollection = new ToothPartTypeCollection();
                // The fixation layer always starts with anchor pin mounts, even when there is no
                // fixation guide information.
                tempToothPartCollection.Add(ToothPartType.Part254_AnchorPinMount);



                //
                SurgicalGuideDesignInformation tempFIGE = this.GetJaw().SurgicalGuideData.FixationGuideDesignInformation.GetForJaw(currentWorkingJawType);
                if (tempFIGE != null)
                {
                    //
                    if (tempFIGE.SurgicalGuideWorkflowMode == SurgicalGuideWorkflows.SGStandaloneWorkflow)
                    {
                        // The condition reads as (no gingiva contact surface and a diagnostic,
                        // analytic or bone-supported design part) or (gingiva contact surface and
                        // a presurgical or diagnostic design part); either case adds the fixation
                        // guide part.
                        if (tempFIGE.DefineGingivaContactSurface == false &&
                            (tempFIGE.PartUsedForGuideDesign.PartType == DentalData.ToothPartType.SplintModel_DiagnosticModel||
                            tempFIGE.PartUsedForGuideDesign.PartType == ToothPartType.Ana139_AnalyticGingivaModel || 
                            ToothPartTypeCollection.BaseMeshPartTypesForBoneSupportedSurgicalGuides.Contains(
                                tempFIGE.PartUsedForGuideDesign.PartType) == true) ||
                                (tempFIGE.DefineGingivaContactSurface == true && (tempFIGE.PartUsedForGuideDesign.PartType == ToothPartType.MiscModel_PresurgicalModel ||
                                tempFIGE.PartUsedForGuideDesign.PartType == ToothPartType.SplintModel_DiagnosticModel)))
                        {
                            tempToothPartCollection.Add(DentalData.ToothPartType.Surg342_FixationGuide);
                        }
                    }
                    //
                    if (tempFIGE.SurgicalGuideWorkflowMode == SurgicalGuideWorkflows.CombinationalWorkflow)
                    {
                        // A combinational master-model fixation guide uses the presurgical model,
                        // or its diagnostic or analytic design part, in place of the fixation
                        // guide part.
                        if (tempFIGE.SelectedGuideType == GuideTypes.Mastermodel)
                        {
                            //
                            DentalData.ToothPartType tptUL = ToothPartType.MiscModel_PresurgicalModel;
                            if (tempFIGE.PartUsedForGuideDesign.PartType == ToothPartType.SplintModel_DiagnosticModel || tempFIGE.PartUsedForGuideDesign.PartType == ToothPartType.Ana139_AnalyticGingivaModel)
                            {
                                tptUL = tempFIGE.PartUsedForGuideDesign.PartType;
                            }
                            tempToothPartCollection.Add(tptUL);
                            tempToothPartCollection.Remove(DentalData.ToothPartType.Surg342_FixationGuide);
                        }
                    }
                }

                //
                List<ToothPart> tempToothPartsForCurrentLayer = this.GetJaw().AllPartsOfTypes(tempToothPartCollection, currentWorkingJawType == JawType.Upper);
                GC.KeepAlive(this);
                return tempToothPartsForCurrentLayer;
            }
            GC.KeepAlive(this);
            return new List<ToothPart>();
        } //public List<ToothPart> GetToothPartsForDefaultFixationGuideLayer(DentalData.JawType currentWorkingJawType)


        //
        public List<ToothPart> GetToothPartsForDefaultBoneReductionGuideLayer(DentalData.JawType currentWorkingJawType)
        {
            if (this.GetJaw() == null)
            {
                return new List<ToothPart>();
            }

            // Bone-reduction layer: the jaw's anchor pin mounts and master model scan data, with
            // no design information consulted.
            ToothPartTypeCollection tempToothPartCollection = new ToothPartTypeCollection();
            tempToothPartCollection.Add(ToothPartType.Part254_AnchorPinMount);
            tempToothPartCollection.Add(ToothPartType.Surg340_MasterModelScanData);

            List<ToothPart> tempToothPartsForCurrentLayer = this.GetJaw().AllPartsOfTypes(tempToothPartCollection, currentWorkingJawType == JawType.Upper);
            GC.KeepAlive(this);
            return tempToothPartsForCurrentLayer;
        } //public List<ToothPart> GetToothPartsForDefaultBoneReductionGuideLayer(DentalData.JawType currentWorkingJawType)


        //
        public List<ToothPart> GetToothPartsForDefaultMasterGuideLayer(DentalData.JawType currentWorkingJawType, SurgicalGuideDesignInformation sgdi)
        {
            //
            if (this.GetJaw() != null && sgdi != null)
            {
                //
                ToothPartTypeCollection tempToothPartCollection = new ToothPartTypeCollection();
                // Master guide layers always include anchor pin mounts.
                tempToothPartCollection.Add(ToothPartType.Part254_AnchorPinMount);
                if (sgdi.EnableStackableGuideDesign == true)
                {
                    // With stackable design, the master model made from a removable denture is
                    // used when the jaw has one, and the scan part otherwise. Without stackable
                    // design the scan part is used.
                    if (this.GetJaw().AllPartsOfType(ToothPartType.Surg360_MasterModelFromRemovableDenture, currentWorkingJawType == JawType.Upper).Count > 0)
                    {
                        tempToothPartCollection.Add(ToothPartType.Surg360_MasterModelFromRemovableDenture);
                    }
                    else
                    {
                        tempToothPartCollection.Add(ToothPartType.Surg193_Digital_Scan_StaticJaw);
                    }
                }
                else
                {
                    tempToothPartCollection.Add(ToothPartType.Surg193_Digital_Scan_StaticJaw);
                }


                //
                List<ToothPart> tempToothPartsForCurrentLayer = this.GetJaw().AllPartsOfTypes(tempToothPartCollection, currentWorkingJawType == JawType.Upper);
                GC.KeepAlive(this);
                return tempToothPartsForCurrentLayer;
            }
            return new List<ToothPart>();
        } //public List<ToothPart> GetToothPartsForDefaultMasterGuideLayer(DentalData.JawType currentWorkingJawType)


        //
        public List<ToothPart> GetToothPartsForDefaultProstheticGuideLayer(DentalData.JawType currentWorkingJawType)
        {
            if (this.GetJaw() == null)
            {
                return new List<ToothPart>();
            }

            // Prosthetic layer: every part type designed for prosthetic guides on this jaw.
            ToothPartTypeCollection tempToothPartCollectionPD = DentalData.ToothPartTypeCollection.DesignedPartsForProstheticGuides;
            List<ToothPart> tempToothPartsForCurrentLayer = this.GetJaw().AllPartsOfTypes(tempToothPartCollectionPD, currentWorkingJawType == JawType.Upper);
            GC.KeepAlive(this);
            return tempToothPartsForCurrentLayer;
        } //public List<ToothPart> GetToothPartsForDefaultProstheticGuideLayer(DentalData.JawType currentWorkingJawType)

        //
        public List<ToothPart> RemoveDenturePartsThatAreNotSelectedAsBaseMesh(List<ToothPart> list, JawType currentWorkingJawType)
        {
            //
            if (list != null && list.Count > 0 && this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null)
            {
                // Without guide design information the list is returned unchanged.
                SurgicalGuideDesignInformation sgdi = this.GetJaw().SurgicalGuideData.SurgicalGuideDesignInformation.GetForJaw(currentWorkingJawType);
                if (sgdi == null)
                {
                    GC.KeepAlive(this);
                    return list;
                }

                // The fixation guide information may be null; each use below tests it first.
                SurgicalGuideDesignInformation sgdifg = this.GetJaw().SurgicalGuideData.FixationGuideDesignInformation.GetForJaw(currentWorkingJawType);
                List<ToothPart> forRemoval = new List<ToothPart>();
                //
                if (sgdi.SurgicalGuideWorkflowMode == SurgicalGuideWorkflows.CombinationalWorkflow
                    || (sgdifg != null && sgdifg.SurgicalGuideWorkflowMode == SurgicalGuideWorkflows.CombinationalWorkflow))
                {
                    //
                    foreach (ToothPart tempToothPart in list)
                    {
                        //
                        if (tempToothPart.PartType == ToothPartType.SplintModel_DiagnosticModel
                            || tempToothPart.PartType == ToothPartType.MiscModel_PresurgicalModel)
                        {
                            //
                            if (object.ReferenceEquals(sgdi.PartUsedForGuideDesign, tempToothPart) == false)
                            {

                                // This only applies when the guide or the fixation guide is
                                // combinational. A diagnostic or presurgical part is dropped
                                // unless it is, by reference, the design part of the guide or of
                                // the fixation guide. Example: two presurgical models with one
                                // chosen as design part leave only the chosen one.
                                if (sgdifg == null || object.ReferenceEquals(sgdifg.PartUsedForGuideDesign, tempToothPart) == false)
                                {
                                    forRemoval.Add(tempToothPart);
                                }
                            }
                        }
                    }
                }

                //
                foreach (ToothPart tempToothPart in forRemoval)
                {
                    // The passed list itself is changed and returned. The parts to drop were
                    // gathered in a separate list, so the foreach over list is never disturbed.
                    list.Remove(tempToothPart);
                }
                GC.KeepAlive(this);
                return list;
            }
            GC.KeepAlive(this);
            return list;
        } //public List<ToothPart> RemoveDenturePartsThatAreNotSelectedAsBaseMesh(List<ToothPart> list, JawType currentWorkingJawType)
        #endregion //Definition of GetSelectableToothPartsForGuideLayer






        #region Definition of CreateAttachment
        /// <summary>
        /// Builds an attachment from stored AttachmentSettings, or from model builder settings when
        /// no AttachmentSettings are given. An attachment left with no components after Update is
        /// disposed, and null is returned.
        /// </summary>
        public static ModelAttachment CreateAttachment(
            IModelAttachmentProcessor proc,
            ModelAttachmentLibraryEntry libentry, DentalData.AttachmentSettings att_settings,
            DentalData.ModelBuilderSettings.Attachment mb_settings, HashSet<string> failedToLoad)
        {
            //
            ModelAttachment result = null;
            // With neither settings object there is nothing to build from.
            if (att_settings == null && mb_settings == null)
            {
                return result;
            }

            //
            try
            {
                //
                if (att_settings != null)
                {
                    // Stored AttachmentSettings take precedence when both settings objects are
                    // given.
                    result = ModelAttachment.Deserialize(proc, libentry, att_settings);
                }
                else if (mb_settings != null)
                {
                    result = new ModelAttachment(proc, libentry, mb_settings);
                }

                //
                result.Update(null);
                // Update runs before the component check, so the count reflects the updated
                // attachment.
                if (result.Components.Count == 0)
                {
                    //
                    var disposableResult = result as IDisposable;
                    disposableResult?.Dispose();

                    result = null;
                }

            } //try
            catch (AttachmentLibraryLockedException ex)
            {
                // Both exception kinds propagate. RestoreAttachmentSettings catches them per
                // attachment and adds the failure to its list.
                throw ex;
            }
            catch (Exception ex)
            {
                // note: we have not to create an solverenNotification, since this is done in the sender.
                // It is the decision of the user if continuing the model creation is possible.
                throw ex;
            }

            return result;
        } //public static ModelAttachment CreateAttachment(IModelAttachmentProcessor proc, ModelAttachmentLibraryEntry libentry, DentalData.AttachmentSettings att_settings, ModelBuilderSettings.Attachment mb_settings)
        #endregion //Definition of CreateAttachment


        #region Definition of HasLayerAnyConnectorAttachments
        /// <summary>
        /// False for a null layer, or for a layer with no entry in the map.
        /// </summary>
        public bool HasLayerAnyConnectorAttachments(SurgicalGuideData.SurgicalGuideLayerInformation layer)
        {
            //
            if (layer != null && this.GuideLayersToTheirModelAttachments != null && this.GuideLayersToTheirModelAttachments.ContainsKey(layer))
            {
                //
                foreach (ModelAttachment tempAttachment in this.GuideLayersToTheirModelAttachments[layer])
                {
                    //
                    if (IsConnectorAttachmentLibrary(tempAttachment.LibraryEntry) == true)
                    {
                        //
                        GC.KeepAlive(this);
                        return true;
                    }
                }
                return false;
            }
            GC.KeepAlive(this);
            return false;
        } //public bool HasLayerAnyConnectorAttachments()
        #endregion //Definition of HasLayerAnyConnectorAttachments


        #region Definition of IsConnectorAttachmentLibrary
        /// <summary>
        /// A library entry counts as a connector when any of its components is multi-instance and
        /// forced onto the SurgicalGuideConnectorOrDepth layer. Null or component-less entries are
        /// not connectors.
        /// </summary>
        public static bool IsConnectorAttachmentLibrary(ModelAttachmentLibraryEntry attachmentLibrary)
        {
            //
            if (attachmentLibrary == null) return false;

            //
            foreach (ModelAttachmentLibraryEntry.Component tempComponent in attachmentLibrary.Components)
            {
                if (tempComponent.MultiInstance == true && tempComponent.ForceLayer == Layer.SurgicalGuideConnectorOrDepth)
                {
                    return true;
                }
            }

            return false;
        } //public static bool IsConnectorAttachmentLibrary(ModelAttachmentLibraryEntry attachmentLibrary)
        #endregion //Definition of IsConnectorAttachmentLibrary


        #region Definition of IsPrismAttachmentLibrary
        /// <summary>
        /// Only evaluates whether the library entry contains a prism component AND whether it is no connector.
        /// </summary>
        /// <param name="attachmentLibrary"></param>
        /// <returns></returns>
        public static bool IsPrismAttachmentLibrary(ModelAttachmentLibraryEntry attachmentLibrary)
        {
            //
            if (attachmentLibrary != null && !IsConnectorAttachmentLibrary(attachmentLibrary))
            {
                foreach (ModelAttachmentLibraryEntry.Component tempComponent in attachmentLibrary.Components)
                {
                    // GetType() equality matches Prism exactly; a subclass of Prism would not
                    // count.
                    if (tempComponent.Mesh != null && tempComponent.Mesh.GetType() == typeof(ModelAttachmentLibraryEntry.Prism))
                    {
                        return true;
                    }
                }

            }

            return false;
        } //public static bool IsPrismAttachmentLibrary(ModelAttachmentLibraryEntry attachmentLibrary))
        #endregion //Definition of IsPrismAttachmentLibrary


        #region Definition of IsTubeAttachmentLibrary
        public static bool IsTubeAttachmentLibrary(ModelAttachmentLibraryEntry attachmentLibrary)
        {
            //
            if (attachmentLibrary == null) return false;

            //
            foreach (ModelAttachmentLibraryEntry.Component tempComponent in attachmentLibrary.Components)
            {
                // Exact type match for Tube, as for Prism. Unlike the prism test, connectors are
                // not excluded here.
                if (tempComponent.Mesh != null && tempComponent.Mesh.GetType() == typeof(ModelAttachmentLibraryEntry.Tube))
                {
                    return true;
                }
            }

            return false;
        } //public bool IsTubeAttachmentLibrary(ModelAttachmentLibraryEntry attachmentLibrary)
        #endregion //Definition of IsTubeAttachmentLibrary


        #region Definition of IsConnectorAttachmentWithActiveTubeAttachment
        /// <summary>
        /// True for a selected connector that has at least one component without control points and
        /// at least one active tube component. Both flags are accumulated with |= over all
        /// components, so the two can come from different components.
        /// </summary>
        public bool IsConnectorAttachmentWithActiveTubeAttachment(ModelAttachment attachment)
        {
            //
            if (attachment != null && IsConnectorAttachmentLibrary(attachment.LibraryEntry) == true && attachment.Selected == true)
            {
                //
                bool hasComponentWithoutControlPoints = false;
                bool hasTubeComponent = false;
                foreach (ModelAttachment.Component tempComponent in attachment.Components)
                {
                    //
                    hasComponentWithoutControlPoints |= !tempComponent.HasControlPoints();
                    // IsActiveTubeComponent also needs a focused controller with input priority;
                    // without such a controller this flag stays false.
                    hasTubeComponent |= this.IsActiveTubeComponent(tempComponent);
                }

                if (hasComponentWithoutControlPoints == true && hasTubeComponent == true)
                {
                    GC.KeepAlive(this);
                    return true;
                }
                return false;
            }

            GC.KeepAlive(this);
            return false;
        } //public bool IsConnectorAttachmentWithActiveTubeAttachment(ModelAttachment attachment)


        public bool IsConnectorAttachmentWithActiveTubeAttachment(ViewerObject viewerObject)
        {
            //
            if (viewerObject == null) return false;

            // A viewer object that belongs to no attachment yields a null attachment, and so
            // false.
            ModelAttachment tempMA = this.FindModelAttachmentByViewerObject(viewerObject);
            return IsConnectorAttachmentWithActiveTubeAttachment(tempMA);
        } //public bool IsConnectorAttachmentWithActiveTubeAttachment(ViewerObject viewerObject)
        #endregion //Definition of IsConnectorAttachmentWithActiveTubeAttachment

        #region Definition of IsActiveTubeAttachment
        /// <summary>
        /// Requires a selected non-connector attachment and a focused mesh controller with input
        /// priority; any component whose library mesh is exactly a Tube then makes it active.
        /// </summary>
        public bool IsActiveTubeAttachment(ModelAttachment attachment)
        {
            //
            if (attachment != null && IsConnectorAttachmentLibrary(attachment.LibraryEntry) == false && attachment.Selected == true && this.HasMeshControllerWithInputPriority() == true)
            {
                //
                foreach (ModelAttachment.Component tempComponent in attachment.Components)
                {
                    //
                    if (tempComponent.LibEntry != null && tempComponent.LibEntry.Mesh != null && tempComponent.LibEntry.Mesh.GetType() == typeof(ModelAttachmentLibraryEntry.Tube))
                    {
                        //
                        GC.KeepAlive(this);
                        return true;
                    }
                }
            }

            //
            return false;
        } //public bool IsActiveTubeAttachment(ModelAttachment attachment)
        #endregion //Definition of IsActiveTubeAttachment


        #region Definition of IsActiveTubeComponent
        /// <summary>
        /// A single component is an active tube when it is selected, its library mesh is exactly a
        /// Tube, and a focused controller has input priority.
        /// </summary>
        public bool IsActiveTubeComponent(ModelAttachment.Component comp)
        {
            //
            if (comp != null && comp.Selected == true && this.HasMeshControllerWithInputPriority() == true)
            {
                //
                if (comp.LibEntry != null && comp.LibEntry.Mesh != null && comp.LibEntry.Mesh.GetType() == typeof(ModelAttachmentLibraryEntry.Tube))
                {
                    //
                    GC.KeepAlive(this);
                    return true;
                }
            }

            //
            return false;
        } //public bool IsActiveTubeComponent(ModelAttachment.Component comp)
        #endregion //Definition of IsActiveTubeComponent

        #region Definition of IsActivePrismAttachment
        /// <summary>
        /// Unlike IsPrismAttachmentLibrary, this does not exclude connectors: any selected
        /// attachment with an exact Prism component counts, while a controller has input priority.
        /// </summary>
        public bool IsActivePrismAttachment(ModelAttachment attachment)
        {
            //
            if (attachment != null && attachment.Selected == true && this.HasMeshControllerWithInputPriority() == true)
            {
                //
                foreach (ModelAttachment.Component tempComponent in attachment.Components)
                {
                    //
                    if (tempComponent.LibEntry != null && tempComponent.LibEntry.Mesh != null && tempComponent.LibEntry.Mesh.GetType() == typeof(ModelAttachmentLibraryEntry.Prism))
                    {
                        //
                        GC.KeepAlive(this);
                        return true;
                    }
                }
            }

            //
            return false;
        } //public bool IsActivePrismAttachment(ModelAttachment attachment)
        #endregion //Definition of IsActivePrismAttachment




        #region Definition of DeleteAllMergedGuidesForPreview
        /// <summary>
        /// Each preview is removed from all implant planning views and from the jaw, and its entry
        /// is set to null before the map is emptied.
        /// </summary>
        public void DeleteAllMergedGuidesForPreview()
        {
            //
            foreach (SurgicalGuideData.SurgicalGuideLayerInformation tempKeyLayer in this.SurgicalGuideLayersToMergedGuidePreviews.Keys)
            {
                //
                DentalData.ToothPart tempMergedGuidePart = this.SurgicalGuideLayersToMergedGuidePreviews[tempKeyLayer];
                ImplantPlanningHelper.RemoveObjectFromViews(tempMergedGuidePart, ImplantPlanningViewTypeCollection.All);
                tempMergedGuidePart.RemovePart();
                this.SurgicalGuideLayersToMergedGuidePreviews[tempKeyLayer] = null;
            }

            //
            this.SurgicalGuideLayersToMergedGuidePreviews.Clear();

            //
            GC.KeepAlive(this);
        } //public void DeleteAllMergedGuidesForPreview()
        #endregion //Definition of DeleteAllMergedGuidesForPreview



        #region Definition of UpdateStackedLayerWithExistingConnectorAttachments
        /// <summary>
        /// Adds or removes every connector attachment whose model base belongs to the layer's jaw,
        /// then updates validity once. A layer of type Both or None matches no connector.
        /// </summary>
        public void UpdateStackedLayerWithExistingConnectorAttachments(SurgicalGuideData.SurgicalGuideLayerInformation layer, bool addAttachments)
        {
            //
            if (layer != null)
            {
                foreach (ModelAttachment tempAttachment in this.AllModelAttachments)
                {
                    //
                    if (IsConnectorAttachmentLibrary(tempAttachment.LibraryEntry) == true)
                    {
                        if ((tempAttachment.AssociatedBase.LowerJaw == true && layer.JawType == JawType.Lower) ||
                            (tempAttachment.AssociatedBase.UpperJaw == true && layer.JawType == JawType.Upper))
                        {
                            if (addAttachments)
                            {
                                AddModelAttachmentToLayer(layer, tempAttachment);
                            }
                            else
                            {
                                RemoveModelAttachmentFromLayer(layer, tempAttachment);
                            }
                        }
                    }
                }

                //
                this.UpdateAttachmentValidity();
            }
        } //public void UpdateStackedLayerWithExistingConnectorAttachments(SurgicalGuideData.SurgicalGuideLayerInformation layer, bool addAttachments)
        #endregion //Definition of UpdateStackedLayerWithExistingConnectorAttachments


        #region Definition of RemovePartsFromStackedLayerAndUpdateModelBase
        /// <summary>
        /// Remembers the layer's current parts before removing those of the given types, so
        /// RestorePartsOfUnstackedLayerAndUpdateModelBase can put them back; the model base is
        /// rebuilt afterwards.
        /// </summary>
        public void RemovePartsFromStackedLayerAndUpdateModelBase(SurgicalGuideData.SurgicalGuideLayerInformation layer, List<ToothPartType> removeThesePartsByTypes)
        {
            //
            if (layer != null && removeThesePartsByTypes != null && removeThesePartsByTypes.Count > 0)
            {
                //
                if (this._surgicalGuideLayersToRemovedPartsWhenLayerGotStacked == null)
                {
                    this._surgicalGuideLayersToRemovedPartsWhenLayerGotStacked = new Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, List<ToothPart>>();
                }

                //
                if (!this._surgicalGuideLayersToRemovedPartsWhenLayerGotStacked.ContainsKey(layer))
                {
                    this._surgicalGuideLayersToRemovedPartsWhenLayerGotStacked.Add(layer, new List<ToothPart>());
                }

                //
                foreach (ToothPart containedPart in layer.GetContainedParts())
                {
                    // Each call appends all parts the layer holds at that moment to its remembered
                    // list.
                    this._surgicalGuideLayersToRemovedPartsWhenLayerGotStacked[layer].Add(containedPart);
                }

                //
                foreach (ToothPart rememberedPart in this._surgicalGuideLayersToRemovedPartsWhenLayerGotStacked[layer])
                {
                    //
                    if (removeThesePartsByTypes.Contains(rememberedPart.PartType))
                    {
                        // The loop runs over the remembered list, not over the layer's own parts,
                        // so removing from the layer does not disturb it. Example: parts {scan,
                        // mount} with types {scan} leave {mount} in the layer and both parts
                        // remembered.
                        layer.RemovePart(rememberedPart);
                    }
                }

                //
                bool test = false;
                this.UpdateModelBase(layer, ref test);
            }
            else
            {
                GC.KeepAlive(this);
            }
        } //public void RemovePartsFromStackedLayerAndUpdateModelBase(SurgicalGuideData.SurgicalGuideLayerInformation layer, List<ToothPartType> removeThesePartsByTypes)
        #endregion Definition of RemovePartsFromStackedLayerAndUpdateModelBase

        #region Definition of RestorePartsOfUnstackedLayerAndUpdateModelBase
        /// <summary>
        /// Adds every remembered part back, forgets the record and rebuilds the model base. With no
        /// record for any layer nothing happens; a record held only for other layers still rebuilds
        /// this layer's model base.
        /// </summary>
        public void RestorePartsOfUnstackedLayerAndUpdateModelBase(SurgicalGuideData.SurgicalGuideLayerInformation layer)
        {
            //
            if (layer != null)
            {
                //
                if (this._surgicalGuideLayersToRemovedPartsWhenLayerGotStacked != null && this._surgicalGuideLayersToRemovedPartsWhenLayerGotStacked.Count > 0)
                {
                    //
                    if (this._surgicalGuideLayersToRemovedPartsWhenLayerGotStacked.ContainsKey(layer))
                    {
                        foreach (ToothPart rememberedPart in this._surgicalGuideLayersToRemovedPartsWhenLayerGotStacked[layer])
                        {
                            layer.AddPart(rememberedPart);
                        }
                        this._surgicalGuideLayersToRemovedPartsWhenLayerGotStacked.Remove(layer);
                    }

                    bool test = false;
                    this.UpdateModelBase(layer, ref test);
                    return;
                }
            }
            GC.KeepAlive(this);
        } //public void RestorePartsOfUnstackedLayerAndUpdateModelBase(SurgicalGuideData.SurgicalGuideLayerInformation layer)
        #endregion Definition of RestorePartsOfUnstackedLayerAndUpdateModelBase


        #region Definition of GetAllLayersWithInvalidAttachmentsAsString
        /// <summary>
        /// Forces a validity update, then lists each layer that has an invalid model or text
        /// attachment, at most once. Null means the jaw has no layers; an empty string means no
        /// layer is invalid.
        /// </summary>
        public string GetAllLayersWithInvalidAttachmentsAsString()
        {
            //
            string listWithLayers = null;

            //
            if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null && this.GetJaw().SurgicalGuideData.AllSurgicalGuideLayers.Count > 0)
            {
                listWithLayers = "";

                //
                this.UpdateAttachmentValidity(true);

                //
                foreach (SurgicalGuideData.SurgicalGuideLayerInformation temLayer in this.GetJaw().SurgicalGuideData.AllSurgicalGuideLayers)
                {
                    bool modelAttachmentIsNotvalid = false;
                    if (this.GuideLayersToTheirModelAttachments.ContainsKey(temLayer))
                    {
                        foreach (ModelAttachment model in this.GuideLayersToTheirModelAttachments[temLayer])
                        {
                            // One invalid model attachment is enough: the layer is added and its
                            // text attachments are not checked.
                            if (!this.IsModelAttachmentValidForGuideLayer(temLayer, this.SurgicalGuideLayersToModelBases[temLayer], model))
                            {
                                modelAttachmentIsNotvalid = true;
                                break;
                            }
                        }
                        if (modelAttachmentIsNotvalid)
                        {
                            UpdateFormatedStringWithLayerThatContainInvalidAttachments(temLayer, ref listWithLayers);
                            continue;
                        }
                    }



                    //
                    if (this.GuideLayersToTheirTextAttachments.ContainsKey(temLayer))
                    {
                        foreach (SurgicalGuideTextAttachment textAttachment in this.GuideLayersToTheirTextAttachments[temLayer])
                        {
                            // Text attachments report their state through Valid; the first invalid
                            // one adds the layer.
                            if (!textAttachment.Valid)
                            {
                                UpdateFormatedStringWithLayerThatContainInvalidAttachments(temLayer, ref listWithLayers);
                                break;
                            }
                        }
                    }
                }
                GC.KeepAlive(this);
                return listWithLayers;
            }
            else
            {
                GC.KeepAlive(this);
                return null;
            }
        } //public string GetAllLayersWithInvalidAttachmentsAsString()
        #endregion Definition of GetAllLayersWithInvalidAttachmentsAsString
        



        #region Definition of UpdateFormatedStringWithLayerThatContainInvalidAttachments
        /// <summary>
        /// Appends one bullet line per layer: the name, a space, the translated upper-jaw text for
        /// Upper or the lower-jaw text for any other jaw type, then a newline. Example: layer
        /// "Guide A" on Upper adds "• Guide A " plus the upper text and a newline.
        /// </summary>
        public static void UpdateFormatedStringWithLayerThatContainInvalidAttachments(SurgicalGuideData.SurgicalGuideLayerInformation layer, ref string listWithLayers)
        {
            //
            if (layer != null)
            {
                // A null list starts out empty.
                if (listWithLayers == null)
                {
                    listWithLayers = "";
                }
                string jawString;
                if (layer.JawType == JawType.Upper)
                {
                    string upperJawString = "SurgicalGuideAddRemoveStructuresProcessor.InvalidAttachments.UpperJaw";
                    jawString = ConfigBase.Translation[upperJawString];
                }
                else
                {
                    string lowerJawString = "SurgicalGuideAddRemoveStructuresProcessor.InvalidAttachments.LowerJaw";
                    jawString = ConfigBase.Translation[lowerJawString];
                }

                //
                var tempSpace = " ";
                // The line is skipped when its text already appears anywhere in the list; the test
                // is a substring match on the whole string.
                string invalidLayerString = layer.Name + tempSpace + jawString;
                //
                if (!listWithLayers.Contains(invalidLayerString))
                {
                    string tempNewLine = System.Environment.NewLine;
                    string nextPart = "•" + " " + invalidLayerString + tempNewLine;
                    string oldList = listWithLayers;
                    listWithLayers = oldList + nextPart;
                }
            }
        } //public static void UpdateFormatedStringWithLayerThatContainInvalidAttachments(SurgicalGuideData.SurgicalGuideLayerInformation layer, ref string listWithLayers)
        #endregion Definition of UpdateFormatedStringWithLayerThatContainInvalidAttachments


        #region Definition of HideAllCollidingParts
        /// <summary>
        /// Hides every part recorded as having colliding attachments.
        /// </summary>
        public void HideAllCollidingParts()
        {
            //
            if (this._partsWithCollidingAttachments != null && this._partsWithCollidingAttachments.Count > 0)
            {
                foreach (ToothPart key in this._partsWithCollidingAttachments.Keys)
                {
                    key.Visible = false;
                }
                GC.KeepAlive(this);
            }
            else
            {
                GC.KeepAlive(this);
            }
        } //public void HideAllCollidingParts()
        #endregion Definition of HideAllCollidingParts



        #region Definition of IsAnyConnectorAttachmentPlaced
        /// <summary>
        /// Looks at placed attachments of both jaws, unlike
        /// HasAnyConnectorAttachmentForCurrentWorkingJaw.
        /// </summary>
        public bool IsAnyConnectorAttachmentPlaced()
        {
            //
            foreach (ModelAttachment tempAttachment in this.AllModelAttachments)
            {
                //
                if (IsConnectorAttachmentLibrary(tempAttachment.LibraryEntry) == true)
                {
                    GC.KeepAlive(this);
                    return true;
                }
            }

            return false;
        } //public bool IsAnyConnectorAttachmentPlaced()
        #endregion //Definition of IsAnyConnectorAttachmentPlaced


        #region Definition of IsViewerObjectPartOfLayer
        //
        public bool IsViewerObjectPartOfLayer(SurgicalGuideData.SurgicalGuideLayerInformation checkForThisLayer, ViewerObject viewerObject)
        {
            //
            if (checkForThisLayer != null && viewerObject != null)
            {
                //
                if (viewerObject is ToothPart tempToothPart)
                {
                    // A tooth part belongs to the layer when the layer lists it.
                    if (checkForThisLayer.GetContainedParts().Contains(tempToothPart))
                    {
                        //
                        GC.KeepAlive(this);
                        return true;
                    }
                }

                //
                SurgicalGuideData.SurgicalGuideLayerInformation tempLayer = this.GetLayerForComponent(viewerObject);
                // An attachment component belongs to the layer whose model base is its associated
                // base, searched among current-jaw layers only.
                if (tempLayer != null && object.ReferenceEquals(tempLayer, checkForThisLayer))
                {
                    //
                    GC.KeepAlive(this);
                    return true;
                }


                //
                SurgicalGuideTextAttachment tempTextAttachment = this.FindTextAttachmentByViewerObject(viewerObject);
                // A text belongs to the layer when it is in the layer's text list.
                if (tempTextAttachment != null && this.GuideLayersToTheirTextAttachments.ContainsKey(checkForThisLayer) && this.GuideLayersToTheirTextAttachments[checkForThisLayer].Contains(tempTextAttachment))
                {
                    //
                    GC.KeepAlive(this);
                    return true;
                }
            }
            return false;
        } //public bool IsViewerObjectPartOfLayer(SurgicalGuideData.SurgicalGuideLayerInformation checkForThisLayer, ViewerObject viewerObject)
        #endregion //Definition of IsViewerObjectPartOfLayer

        #region Definition of GetLayerForComponent
        /// <summary>
        /// Maps a picked component to its layer by comparing, by reference, the component's
        /// associated base with each current-jaw layer's model base.
        /// </summary>
        public SurgicalGuideData.SurgicalGuideLayerInformation GetLayerForComponent(ViewerObject viewerObjectFromComponent)
        {
            //
            if (viewerObjectFromComponent == null) return null;

            //
            ModelAttachment.Component compo = this.FindComponentByViewerObject(viewerObjectFromComponent);
            if (compo != null && compo.AssociatedBase != null)
            {
                //
                foreach (SurgicalGuideData.SurgicalGuideLayerInformation tempLayer in this.AllSurgicalGuideLayersForCurrentWorkingJaw)
                {
                    //
                    if (object.ReferenceEquals(compo.AssociatedBase, this.SurgicalGuideLayersToModelBases[tempLayer]))
                    {
                        //
                        GC.KeepAlive(this);
                        return tempLayer;
                    }
                }
                return null;
            }

            GC.KeepAlive(this);
            return null;
        } //public SurgicalGuideData.SurgicalGuideLayerInformation GetLayerForComponent(ViewerObject viewerObjectFromComponent)
        #endregion //Definition of GetLayerForComponent




        #region Definition of OnAttachmentValiditiyUpdate
        /// <summary>
        ///
        /// </summary>
        public delegate void OnAttachmentValidityUpdateHandler(bool hasInvalidPlacement);

        /// <summary>
        /// 
        /// </summary>
        public event OnAttachmentValidityUpdateHandler OnAttachmentValidityUpdateEvent;

        /// <summary>
        /// 
        /// </summary>
        /// <param name="value0"></param>
        protected void raise_OnAttachmentValidityUpdateEvent(bool value0)
        {
            // Copied to a local before invoking, as for the add/remove event.
            OnAttachmentValidityUpdateHandler eh = this.OnAttachmentValidityUpdateEvent;
            if (eh != null)
            {
                eh(value0);
            }
        } //protected void raise_OnAttachmentValidityUpdateEvent(bool value0)



        /// <summary>
        /// 
        /// </summary>
        /// <param name="hasInvalidPlacement"></param>
        public void OnAttachmentValidityUpdate(bool hasInvalidPlacement)
        {
            // Public relay that raises the validity event with the result passed in.
            this.raise_OnAttachmentValidityUpdateEvent(hasInvalidPlacement);
        } //public void OnAttachmentValidityUpdate(bool hasInvalidPlacement)

        #endregion //Definition of OnAttachmentValiditiyUpdate






        #region Definition of PropertyChanged
        public virtual event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Triggers an event, when an object changes. Required for synchronizing route table with
        /// activation state changes when the object is discovered.
        /// </summary>
        /// <param name="value0"></param>
        /// <param name="value1"></param>
        protected virtual void raise_PropertyChanged(object value0, PropertyChangedEventArgs value1)
        {
            //
            PropertyChangedEventHandler eh = this.PropertyChanged;

            if (eh != null)
            {
                eh(value0, value1);
            }
        } //protected virtual void raise_PropertyChanged(object value0, PropertyChangedEventArgs value1)

        #endregion //Definition of PropertyChanged



        /// <summary>
        /// 
        /// </summary>
        /// <param name="inquirer"></param>
        /// <param name="point"></param>
        /// <param name="projected"></param>
        /// <param name="associated_base"></param>
        /// <returns></returns>
        public virtual ModelPart ProjectPoint(Attachment inquirer, Vec3 point, ref Vec3 projected, ModelBase associated_base)
        {
            //
            ModelPart found = null;
            // Starts at Single.MaxValue, so any hit is closer.
            double distancetoBest = Single.MaxValue;

            //
            Vec3 lrProjected = new Vec3();

            //
            foreach (ModelBase mb in this._model_bases)
            {
                //
                if (associated_base == null || associated_base == mb)
                {
                    //
                    Vec3 directedProjection = new Vec3();
                    // Each model base (or only associated_base, when given) projects the point;
                    // the nearest projection wins, and because of <= a later base wins a tie. With
                    // no hit, null is returned and projected gets the default Vec3.
                    if (mb.ProjectPoint(point, ref directedProjection))
                    {
                        //
                        double cur = point.distanceTo(directedProjection);
                        if (cur <= distancetoBest)
                        {
                            found = mb;
                            distancetoBest = cur;
                            lrProjected = directedProjection;
                        }
                    }
                }
            }
            projected = lrProjected;

            GC.KeepAlive(this);
            return found;
        } //public virtual ModelPart ProjectPoint(Attachment inquirer, Vec3 point, ref Vec3 projected, ModelBase associated_base)


        /// <summary>
        /// Directional projection onto every model base and onto the components of the active
        /// layer's attachments; the nearest hit along dir wins, whether model base or component.
        /// </summary>
        public virtual ModelPart ProjectPointDir(Attachment inquirer, Vec3 point, Vec3 dir, ref Vec3 projected)
        {
            //
            ModelPart found = null;
            double distancetoBest = Single.MaxValue;

            Vec3 lrProjected = new Vec3();



            //
            foreach (ModelBase mb in this._model_bases)
            {
                //
                Vec3 hitPoint = new Vec3();
                // Each hit's distance is measured from point itself, whatever the length of dir.
                if (mb.ProjectPoint(point, dir, ref hitPoint))
                {
                    double cur = point.distanceTo(hitPoint);
                    if (cur <= distancetoBest)
                    {
                        found = mb;
                        distancetoBest = cur;
                        lrProjected = hitPoint;
                    }
                }
            }

            //
            if (this.ActiveGuideLayer != null && this.GuideLayersToTheirModelAttachments.ContainsKey(this.ActiveGuideLayer))
            {
                //
                foreach (ModelAttachment attachItem in this.GuideLayersToTheirModelAttachments[this.ActiveGuideLayer])
                {
                    // Attachments for which DependsOn(inquirer) is true are skipped, so they
                    // cannot be hit by the inquirer's own projection.
                    if (attachItem.DependsOn(inquirer) == false)
                    {
                        //
                        foreach (ModelAttachment.Component compFromItem in attachItem.Components)
                        {
                            Vec3 hitPoint = new Vec3();
                            if (compFromItem.ProjectPoint(point, dir, ref hitPoint))
                            {
                                double cur = point.distanceTo(hitPoint);
                                if (cur <= distancetoBest)
                                {
                                    found = compFromItem;
                                    distancetoBest = cur;
                                    lrProjected = hitPoint;
                                }
                            }
                        }
                    }
                }
            }

            //
            projected = lrProjected;

            GC.KeepAlive(this);
            return found;
        } //public virtual ModelPart ProjectPointDir(Attachment inquirer, Vec3 point, Vec3 dir, ref Vec3 projected)


        //
        public virtual CPlane GetBottomPlane(bool upper)
        {
            //
            if (this.GetJaw() != null && this.GetJaw().ImplantPlanningData != null)
            {
                // Returns the jaw plane when it is valid, otherwise CPlane.Zero; the same plane
                // comes back for either value of upper.
                if (this.GetJaw().ImplantPlanningData.JawPlane.IsValid)
                {
                    GC.KeepAlive(this);
                    return this.GetJaw().ImplantPlanningData.JawPlane;
                }
            }

            GC.KeepAlive(this);
            return CPlane.Zero;
        } //public virtual CPlane GetBottomPlane(bool upper)

        //
        public virtual ModelBase GetModelBase(string Id)
        {
            //
            foreach (ModelBase mb in this._model_bases)
            {
                // First model base whose Id equals the given string, or null.
                if (mb.Id.Equals(Id))
                {
                    GC.KeepAlive(this);
                    return mb;
                }
            }
            return null;
        } //public virtual ModelBase GetModelBase(string Id)

        //
        public virtual ModelBase GetModelBase(bool upper)
        {
            //
            foreach (ModelBase mb in this._model_bases)
            {
                // First model base whose UpperJaw flag matches, or null.
                if (mb.UpperJaw == upper)
                {
                    GC.KeepAlive(this);
                    return mb;
                }
            }
            return null;
        } //public virtual ModelBase GetModelBase(bool upper)



        //
        public virtual Dictionary<string, double> GetBuiltinParameters()
        {
            //
            return new Dictionary<string, double>();
        } //public virtual Dictionary<string,double> GetBuiltinParameters()


        //
        public virtual double? GetExternParameterValue(string parameter)
        {
            //
            return null;
        } //public virtual double? GetExternParameterValue(string parameter)


        //
        public virtual bool UniqueComponentExists(string uniqueID)
        {
            // Answers true for every ID.
            return true;
        } //public virtual bool UniqueComponentExists(string uniqueID)



        #region Definition of HasMeshControllerWithInputPriority
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool HasMeshControllerWithInputPriority()
        {
            //
            bool isControllerWithInputPriority = (this._attachmentControllerManager.GetFocusedController() != null && this._attachmentControllerManager.GetFocusedController().HasInputPriority()) ? true : false;

            // True only when a controller is focused and that controller has input priority.
            GC.KeepAlive(this);
            return isControllerWithInputPriority;
        } //public bool HasMeshControllerWithInputPriority()
        #endregion //Definition of HasMeshControllerWithInputPriority




        #region Definition of UpdateAttachmentValidity
        /// <summary>
        /// Shorthand for the non-forced validity update.
        /// </summary>
        public virtual bool UpdateAttachmentValidity()
        {
            //
            return UpdateAttachmentValidity(false);
        } //public virtual bool UpdateAttachmentValidity()
        #endregion //Definition of UpdateAttachmentValidity




        //
        #region Definition of AddModelAttachmentToLayer
        public void AddModelAttachmentToLayer(SurgicalGuideData.SurgicalGuideLayerInformation addToThisLayer, ModelAttachment attachmentToAdd)
        {
            // Creates the layer's list on first use. The flat list receives the attachment at most
            // once, so a connector filed under several layers appears there once.
            if (addToThisLayer != null && attachmentToAdd != null)
            {
                if (this.GuideLayersToTheirModelAttachments.ContainsKey(addToThisLayer))
                {
                    this.GuideLayersToTheirModelAttachments[addToThisLayer].Add(attachmentToAdd);
                }
                else
                {
                    List<ModelAttachment> tempList = new List<ModelAttachment>();
                    tempList.Add(attachmentToAdd);
                    this.GuideLayersToTheirModelAttachments.Add(addToThisLayer, tempList);
                }

                //
                if (!this.AllModelAttachments.Contains(attachmentToAdd))
                {
                    this.AllModelAttachments.Add(attachmentToAdd);
                }

                GC.KeepAlive(this);
            }
        } //public void AddModelAttachmentToLayer(ModelAttachment attachmentToAdd)
        #endregion //Definition of AddModelAttachmentToLayer


        #region Definition of RemoveModelAttachmentFromLayer
        /// <summary>
        /// Needs the layer to have both an attachment list and a model base entry; otherwise
        /// nothing happens and no event is raised.
        /// </summary>
        public void RemoveModelAttachmentFromLayer(SurgicalGuideData.SurgicalGuideLayerInformation removeFromThisLayer, ModelAttachment attachmentToRemove)
        {
            //
            if (removeFromThisLayer != null && attachmentToRemove != null
                && this.GuideLayersToTheirModelAttachments != null
                && this.GuideLayersToTheirModelAttachments.ContainsKey(removeFromThisLayer)
                && this.SurgicalGuideLayersToModelBases.ContainsKey(removeFromThisLayer))
            {
                //
                this.RemoveComponentsOfModelAttachmentFromLayer(removeFromThisLayer, attachmentToRemove);
                // The attachment's components on this layer are removed before the attachment
                // leaves the layer's list.
                this.GuideLayersToTheirModelAttachments[removeFromThisLayer].Remove(attachmentToRemove);

                //
                if (removeFromThisLayer.IsBaseLayer && IsConnectorAttachmentLibrary(attachmentToRemove.LibraryEntry))
                {
                    //
                    foreach (DentalData.SurgicalGuideData.SurgicalGuideLayerInformation tempLayer in this.GuideLayersToTheirModelAttachments.Keys)
                    {
                        // Removing a connector from a base layer also removes it from every
                        // stackable layer of the same jaw.
                        if (tempLayer.IsUsedAsStackableLayer && tempLayer.JawType == removeFromThisLayer.JawType)
                        {
                            this.RemoveComponentsOfModelAttachmentFromLayer(tempLayer, attachmentToRemove);
                            this.GuideLayersToTheirModelAttachments[tempLayer].Remove(attachmentToRemove);
                        }
                    }
                }

                //
                if (attachmentToRemove.Components.Count == 0)
                {
                    // The attachment leaves the flat list and is disposed only once its component
                    // count has dropped to zero.
                    this.AllModelAttachments.Remove(attachmentToRemove);
                    //
                    attachmentToRemove?.Dispose();
                }

                //
                List<DentalData.SurgicalGuideData.SurgicalGuideLayerInformation> tempInfo = new List<SurgicalGuideData.SurgicalGuideLayerInformation>();
                // Layers whose lists became empty are collected first and removed after the loop,
                // since removing keys while enumerating Keys would throw.
                foreach (DentalData.SurgicalGuideData.SurgicalGuideLayerInformation tempLayer in this.GuideLayersToTheirModelAttachments.Keys)
                {
                    if (this.GuideLayersToTheirModelAttachments[tempLayer].Count == 0)
                    {
                        tempInfo.Add(tempLayer);
                    }
                }

                //
                foreach (DentalData.SurgicalGuideData.SurgicalGuideLayerInformation tempInfoLayer in tempInfo)
                {
                    this.GuideLayersToTheirModelAttachments.Remove(tempInfoLayer);
                }

                //
                this.OnAddRemoveAttachmentChanged(false);
            }
            else
            {
                GC.KeepAlive(this);
            }

        } //public void RemoveModelAttachmentFromLayer(SurgicalGuideData.SurgicalGuideLayerInformation removeFromThisLayer, ModelAttachment attachmentToRemove)
        #endregion //Definition of RemoveModelAttachmentFromLayer



        /// <summary>
        /// Loaded lazily. If the library folder does not exist the field stays null, and the check
        /// repeats on the next access.
        /// </summary>
        public DentalData.ModelAttachmentLibrary ModelAttachmentLib
        {
            get
            {
                if (this._modelAttachmentLibrary == null)
                {
                    if (Directory.Exists(SurgicalGuideAddRemoveStructuresProcessor.ModelAttachmentLibDirFull))
                    {
                        this._modelAttachmentLibrary = new DentalData.ModelAttachmentLibrary(SurgicalGuideAddRemoveStructuresProcessor.ModelAttachmentLibDirRelative);
                    }
                }
                GC.KeepAlive(this);
                return this._modelAttachmentLibrary;
            }
        } //public DentalData.ModelAttachmentLibrary ModelAttachmentLib


        #region Definition of FFSettingsChanger
        public virtual FreeFormSettingsChanger FFSettingsChanger
        {
            get { return this._freeFormSettingsChanger; }
        } //public virtual FreeFormSettingsChanger FFSettingsChanger
        #endregion //Definition of FFSettingsChanger


        #region Definition of Viewer
        public virtual Viewer Viewer
        {
            get { return this.GetScene(); }
        } //public virtual Viewer Viewer
        #endregion //Definition of Viewer

        #region Definition of PostAlignmentTransform
        /// <summary>
        /// Maps stored world coordinates to the scene's global coordinates; it starts as identity
        /// in the constructor.
        /// </summary>
        public virtual Matrix4 PostAlignmentTransform
        {
            get { return this._postAlignmentTransform; }
        } //public virtual Matrix4 PostAlignmentTransform
        #endregion //Definition of PostAlignmentTransform

        #region Definition of PostAlignmentTransformInverse
        /// <summary>
        /// Maps global picks back to world coordinates, for placement and for storage.
        /// </summary>
        public virtual Matrix4 PostAlignmentTransformInverse
        {
            get { return this._postAlignmentTransformInverse; }
        } //public virtual Matrix4 PostAlignmentTransformInverse
        #endregion //Definition of PostAlignmentTransformInverse

        #region Definition of ModelBases
        /// <summary>
        /// Created on first access. ProjectPoint, ProjectPointDir and GetModelBase read the same
        /// backing list.
        /// </summary>
        public virtual List<ModelBase> ModelBases
        {
            get
            {
                if (this._model_bases == null)
                {
                    this._model_bases = new List<ModelBase>();
                }
                return this._model_bases;
            }
        } //public virtual List<ModelBase> ModelBases
        #endregion //Definition of ModelBases

        #region Definition of BaseModels
        /// <summary>
        /// Created on first access. RemoveModelBases removes each part from the jaw before clearing
        /// the list.
        /// </summary>
        public virtual List<ToothPart> BaseModels
        {
            get
            {
                if (this._base_models == null)
                {
                    this._base_models = new List<ToothPart>();
                }
                return this._base_models;
            }
        } //public virtual List<ToothPart> BaseModels
        #endregion //Definition of BaseModels





        #region Definition of IsAnyAttachmentsForCurrentWorkingJaw
        /// <summary>
        /// True when any model or text attachment list of a current-jaw layer is non-empty.
        /// </summary>
        public bool IsAnyAttachmentsForCurrentWorkingJaw
        {
            get
            {
                //
                foreach (DentalData.SurgicalGuideData.SurgicalGuideLayerInformation tempKeyLayer in this.GuideLayersToTheirModelAttachments.Keys)
                {
                    //
                    if (tempKeyLayer.JawType == this.CurrentWorkingJaw && this.GuideLayersToTheirModelAttachments[tempKeyLayer].Count > 0)
                    {
                        GC.KeepAlive(this);
                        return true;
                    }
                }
                //
                foreach (DentalData.SurgicalGuideData.SurgicalGuideLayerInformation tempKeyLayer in this.GuideLayersToTheirTextAttachments.Keys)
                {
                    //
                    if (tempKeyLayer.JawType == this.CurrentWorkingJaw && this.GuideLayersToTheirTextAttachments[tempKeyLayer].Count > 0)
                    {
                        GC.KeepAlive(this);
                        return true;
                    }
                }
                return false;
            }
        } //public bool IsAnyAttachments
        #endregion //Definition of IsAnyAttachmentsForCurrentWorkingJaw


        #region Definition of PreviewModeIsRunning
        /// <summary>
        /// While a preview runs, SkipAttachmentValidityCheck reads true.
        /// </summary>
        private bool _previewModeIsRunning = false;
        public bool PreviewModeIsRunning
        {
            get { return this._previewModeIsRunning; }
            set { this._previewModeIsRunning = value; }
        } //public bool PreviewModeIsRunning

        #endregion //Definition of PreviewModeIsRunning

        #region Definition of SkipAttachmentValidityCheck
        //
        private bool _skipAttachmentValidityCheck = false;
        public bool SkipAttachmentValidityCheck
        {
            get
            {
                // Evaluates as (flag or preview) ? true : false, so either one alone skips the
                // check.
                return this._skipAttachmentValidityCheck || this._previewModeIsRunning ? true : false;
            }

            set
            {
                this._skipAttachmentValidityCheck = value;
            }
        } //public bool SkipAttachmentValidityCheck

        #endregion //Definition of SkipAttachmentValidityCheck


        //
        private DentalData.ModelBuilderSettings ModelBuilderSettings
        {
            get { return this._modelBuilderSettings; }
        } //private ModelBuilderSettings ModelBuilderSettings

        /// <summary>
        /// Lazy flat list of all text attachments. AddModelTextAttachmentToLayer appends without a
        /// duplicate check, and RemoveTextAttachment removes.
        /// </summary>
        private List<SurgicalGuideTextAttachment> AllModelTextAttachments
        {
            get
            {
                if (this._allModelTextAttachments == null)
                {
                    this._allModelTextAttachments = new List<SurgicalGuideTextAttachment>();
                }
                return this._allModelTextAttachments;
            }
        } //private List<SurgicalGuideTextAttachment> AllModelTextAttachments


        //
        // private file fields and properties
        private DentalData.ToothPart _modifiedSurgicalGuideTop = null;
        /// <summary>
        /// Deep copies of the jaw's layers, taken on the first PrepareAction and kept until
        /// disposal, so later starts reuse the first copy.
        /// </summary>
        private List<DentalData.SurgicalGuideData.SurgicalGuideLayerInformation> _allSurgicalGuideLayersBackup = null;

        //
        private ToothPart _connectorStructureMount01;
        private ToothPart _connectorStructureMount02;

        SurgicalGuideData.SurgicalGuideLayerInformation _activeConnectingGuideLayer = null;

        /// <summary>
        /// Scene freeform settings and buttons that CleanUp writes back to the scene.
        /// </summary>
        private FreeformSettings _freeformSettingsBackup;
        private ViewerMouseButtons _freeformButtonsBackup;


        System.Windows.Threading.Dispatcher _dispatcher = null;
        /// <summary>
        /// Maps a part to the viewer objects colliding with it. Scene_OnAddRemoveObject prunes
        /// removed objects and hides parts whose list becomes empty; CleanUp clears the map.
        /// </summary>
        Dictionary<ToothPart, List<ViewerObject>> _partsWithCollidingAttachments = new Dictionary<ToothPart, List<ViewerObject>>();

        DentalData.ModelBuilderSettings _modelBuilderSettings = null;
        /// <summary>
        /// Its Enabled flag follows IsAttachmentPlacementActive; CleanUp detaches its handlers and
        /// disposes it.
        /// </summary>
        FreeFormSettingsChanger _freeFormSettingsChanger = null;


        //
        #region Private members from old SurgicalGuidBuilder class
        private DentalConstruction.ModelAttachments* _attachment_manager = null;
        /// <summary>
        /// Created once in the constructor; CleanUp leaves it in place.
        /// </summary>
        ModelAttachmentsDotNet.MeshControllerManager _attachmentControllerManager = null;
        UndoRedoControlInformation _undoRedoInformationForAttachments = null;
        /// <summary>
        /// Loaded lazily by ModelAttachmentLib.
        /// </summary>
        private DentalData.ModelAttachmentLibrary _modelAttachmentLibrary = null;

        private List<ToothPart> _base_models = null;
        /// <summary>
        /// Backing lists for BaseModels and ModelBases; the layer maps below point at entries of
        /// these lists.
        /// </summary>
        private List<ModelBase> _model_bases = null;

        //
        private List<ModelAttachment> _allModelAttachments = null;
        private List<SurgicalGuideTextAttachment> _allModelTextAttachments = null;


        //
        Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, List<ModelAttachment>> _activeGuideLayersToTheirModelAttachments = null;
        Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, List<SurgicalGuideTextAttachment>> _activeGuideLayersToTheirTextAttachments = null;

        Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, ModelBase> _surgicalGuideLayersToModelBases = null;
        Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, ToothPart> _surgicalGuideLayersToBaseModels = null;
        Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, ToothPart> _surgicalGuideLayersToMergedGuidePreviews = null;

        //
        Matrix4 _postAlignmentTransform;
        Matrix4 _postAlignmentTransformInverse;

        //
        Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, List<ToothPart>> _surgicalGuideLayersToRemovedPartsWhenLayerGotStacked = null;

        #endregion Private members from old SurgicalGuidBuilder class


        #region Private helper methods
        //
        private void BackupExistingLayerInformationAtProcessorStart()
        {
            //
            if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null)
            {
                // A backup is taken only when none exists, so repeated starts keep the first copy.
                // Each layer is deep-copied, so later edits to the live layers do not reach the
                // backup.
                if (this._allSurgicalGuideLayersBackup == null)
                {
                    this._allSurgicalGuideLayersBackup = new List<SurgicalGuideData.SurgicalGuideLayerInformation>();
                    //
                    foreach (SurgicalGuideData.SurgicalGuideLayerInformation tempLayer in this.GetJaw().SurgicalGuideData.AllSurgicalGuideLayers)
                    {
                        SurgicalGuideData.SurgicalGuideLayerInformation temporaryLayer = tempLayer.DeepCopy();
                        this._allSurgicalGuideLayersBackup.Add(temporaryLayer);
                    }
                }
            }
            GC.KeepAlive(this);
        } //private void BackupExistingLayerInformationAtProcessorStart()

        private void RestoreExistingLayerInformationAtProcessorStart()
        {
            //
            if (this._allSurgicalGuideLayersBackup != null && this._allSurgicalGuideLayersBackup.Count > 0)
            {
                // The jaw gets a new list over the backed-up layer objects; an empty or missing
                // backup sets the jaw's layers to null.
                this.GetJaw().SurgicalGuideData.AllSurgicalGuideLayers = new List<SurgicalGuideData.SurgicalGuideLayerInformation>(this._allSurgicalGuideLayersBackup);
            }
            else
            {
                this.GetJaw().SurgicalGuideData.AllSurgicalGuideLayers = null;
            }
            GC.KeepAlive(this);
        } //private void RestoreExistingLayerInformationAtProcessorStart()



        //
        #region Private helper methods from old SurgicalGuidBuilder class

        #region Definition of ComputeMountConnectorContactPoints
        /// <summary>
        ///
        /// </summary>
        /// <param name="mount01"></param>
        /// <param name="mount02"></param>
        private void ComputeMountConnectorContactPoints(ToothPart mount01, ToothPart mount02, ref Vec3 contactPoint01, ref Vec3 contactPoint02)
        {
            //
            if (mount01 != null && mount02 != null && this.IsValidMount(mount01) && this.IsValidMount(mount02))
            {
                //
                contactPoint01 = Vec3.NaN;
                // Both outputs are reset to NaN first. For each mount, the point nearest the other
                // mount is searched within the distance between their centers, so a failed search
                // leaves both at NaN.
                contactPoint02 = Vec3.NaN;

                //
                ObjectPartInfo infoToPart02 = mount01.findNearestPoint(mount02, mount01.GetCenter().distanceTo(mount02.GetCenter()));

                //
                ObjectPartInfo infoToPart01 = mount02.findNearestPoint(mount01, mount01.GetCenter().distanceTo(mount02.GetCenter()));

                // Supports and their longitudinal axes are looked up only when both nearest-point
                // searches found a point.
                if (infoToPart02 != null && infoToPart01 != null)
                {
                    //
                    ToothPart support01 = this.GetAssociatedSupportOfMount(mount01);
                    ToothPart support02 = this.GetAssociatedSupportOfMount(mount02);

                    Vec3 support01LongitudinalAxis = SurgicalGuidePillarsProcessor.DetermineSleeveSupportAxis(support01);
                    Vec3 support02LongitudinalAxis = SurgicalGuidePillarsProcessor.DetermineSleeveSupportAxis(support02);

                    {
                        Vec3 cpModified = mount01.GetCenter();
                        // The plane passes through the mount center with the support axis as its
                        // normal, so the contact point is the nearest point moved along that axis
                        // to the height of the mount center.
                        CPlane planeFor01 = new CPlane(support01LongitudinalAxis, cpModified);
                        Vec3 cpGlobal01 = infoToPart02.LocationGlobal;
                        Vec3 cpMod01 = planeFor01.projectPoint(cpGlobal01);
                        contactPoint01 = cpMod01;
                    }

                    //
                    {
                        Vec3 cpModified = mount02.GetCenter();
                        CPlane planeFor02 = new CPlane(support02LongitudinalAxis, cpModified);
                        Vec3 cpGlobal02 = infoToPart01.LocationGlobal;
                        Vec3 cpMod02 = planeFor02.projectPoint(cpGlobal02);
                        contactPoint02 = cpMod02;
                    }
                }

            }
            else
            {
                if (Debugger.IsAttached)
                {
                    throw new Exception("No valid input data for generation of connector centers!");
                }
            }
            GC.KeepAlive(this);
        } //private void ComputeMountConnectorContactPoints(ToothPart mount01, ToothPart mount02, ref Vec3 contactPoint01, ref Vec3 contactPoint02)
        #endregion //Definition of ComputeMountConnectorContactPoints

        #region Definition of ComputeLongDistanceConnectorBetweenMounts
        /// <summary>
        /// 
        /// </summary>
        /// <param name="mount01"></param>
        /// <param name="mount02"></param>
        /// <returns></returns>
        private ViewerObject GenerateLongDistanceConnectorBetweenMounts(ToothPart mount01, ToothPart mount02, Vec3 contactPoint01, Vec3 contactPoint02, Vec3 endPoint01, Vec3 endPoint02, double minimumThickness, double contactSize)
        {
            //
            if (mount01 != null && mount02 != null && !contactPoint01.isNaN_Or_Infinity && !contactPoint02.isNaN_Or_Infinity)
            {
                //
                ViewerObject outComingConnector = null;

                //
                double totalLengthForCorrectVolume;
                float radiusBasedOnThickness;
                float staticRadius;
                //
                try
                {
                    //
                    Vec3 cilinderCenterpoint = (contactPoint01 + contactPoint02) * 0.5;

                    //
                    Vec3 cilinderAxis;
                    {
                        // The cylinder is centered halfway between the contact points and oriented
                        // along their normalized difference, which points from the second contact
                        // point to the first.
                        Vec3 dir = contactPoint01 - contactPoint02;
                        cilinderAxis = dir.GetNormalized();
                    }

                    Vec3 cilinderOrientation = cilinderAxis;


                    //
                    staticRadius = (float)contactPoint01.distanceTo(contactPoint02);
                    float endpointsDistance = (float)endPoint01.distanceTo(endPoint02);

                    // With b = totalLengthForCorrectVolume = 2π·d and c = contactSize,
                    // radiusBasedOnThickness is sqrt(b² + 8πc).
                    totalLengthForCorrectVolume = staticRadius * 2.0 * Math.PI;
                    radiusBasedOnThickness = (float)Math.Sqrt(Math.Pow(totalLengthForCorrectVolume, 2) + contactSize * Math.PI * 8);

                    // check1 and check2 are −b ± sqrt(b² + 8πc). Dividing the larger by 4π gives
                    // the non-negative root of 2πr² + b·r − c = 0 for c ≥ 0, which becomes
                    // LengthForCorrectVolumeAbshangMaxWert. Example: d = 2 and c = 1 give b ≈
                    // 12.566, sqrt ≈ 13.529, check1 ≈ 0.963, result ≈ 0.077.
                    float check1 = (float)(radiusBasedOnThickness - totalLengthForCorrectVolume);
                    float check2 = (float)(staticRadius * -2.0 * Math.PI - radiusBasedOnThickness);

                    //
                    float LengthForCorrectVolumeAbshangMaxWert = (float)(Math.Max(check1, check2) / (4.0 * Math.PI));


                    //
                    int closeEnds = Config.ApplicationSettings.AddRemoveMeshCreateCylinderCloseEnds;
                    // Cylinder slices, stacks and end capping come from the application settings.
                    int cylinderStacks = Config.ApplicationSettings.AddRemoveMeshCreateCylinderStacks;
                    int cylinderSlices = Config.ApplicationSettings.AddRemoveMeshCreateCylinderSlices;


                    //
                    outComingConnector = MeshFactoryDotNet.CreateCylinder(this.GetScene(), cilinderCenterpoint, cilinderOrientation, LengthForCorrectVolumeAbshangMaxWert, endpointsDistance, cylinderSlices, cylinderStacks, closeEnds, FeatureLabel.plain, FeatureLabel.plain, FeatureLabel.plain);

                    //
                    if (IsViewerObjectMeshValid(outComingConnector) == false)
                    {
                        // A mesh that fails IsViewerObjectMeshValid is removed from the scene. The
                        // ConnectorPartException thrown next is caught just below, so the caller
                        // only sees null.
                        this.GetScene().RemoveObject(outComingConnector, true);
                        outComingConnector = null;
                        throw new ConnectorPartException("Generation of long distance connector failed due to invalid mesh");
                    }
                }
                catch (Exception)
                {
                    return null;
                }

                //
                GC.KeepAlive(this);
                return outComingConnector;
            }
            else
            {
                if (Debugger.IsAttached)
                {
                    throw new Exception("No valid input data for generation of long distance connector!");
                }
            }

            GC.KeepAlive(this);
            return null;
        } //private ViewerObject GenerateLongDistanceConnectorBetweenMounts(ToothPart mount01, ToothPart mount02, Vec3 contactPoint01, Vec3 contactPoint02, Vec3 endPoint01, Vec3 endPoint02, double minimumThickness, double contactSize)
        #endregion //Definition of ComputeLongDistanceConnectorBetweenMounts

        #region Definition of ComputeInitialRadiusForLongDistanceConnector
        /// <summary>
        /// 
        /// </summary>
        /// <param name="mount01"></param>
        /// <param name="mount02"></param>
        /// <param name="mountOcclusalAxis01"></param>
        /// <param name="mountOcclusalAxis02"></param>
        /// <param name="longDistanceConnectorEndPoint01"></param>
        /// <param name="longDistanceConnectorEndPoint02"></param>
        /// <returns></returns>
        private double ComputeInitialRadiusForLongDistanceConnector(ToothPart mount01, ToothPart mount02, Vec3 mountOcclusalAxis01, Vec3 mountOcclusalAxis02, Vec3 longDistanceConnectorEndPoint01, Vec3 longDistanceConnectorEndPoint02)
        {
            //
            if (mount01 != null && mount02 != null && this.GetAssociatedSupportOfMount(mount01) != null && this.GetAssociatedSupportOfMount(mount02) != null && !mountOcclusalAxis01.isZeroVector && !mountOcclusalAxis01.isNaN_Or_Infinity && !mountOcclusalAxis02.isNaN_Or_Infinity && !mountOcclusalAxis02.isZeroVector && !longDistanceConnectorEndPoint01.isNaN_Or_Infinity && !longDistanceConnectorEndPoint02.isNaN_Or_Infinity)
            {
                //
                ToothPart support01 = this.GetAssociatedSupportOfMount(mount01);
                ToothPart support02 = this.GetAssociatedSupportOfMount(mount02);


                //
                double fallbackValue1 = support01.EstimateHeight(mountOcclusalAxis01) * 0.5;
                // fallbackValue is 95% of the smaller half height of the two supports measured
                // along their occlusal axes. Example: heights 8 and 6 give halves 4 and 3, so
                // 2.85.
                double fallbackValue2 = support02.EstimateHeight(mountOcclusalAxis02) * 0.5;

                //
                double fallbackValue = Math.Min(fallbackValue1, fallbackValue2) * 0.95;

                //
                Vec3 longDistanceConnectorLongAxis = longDistanceConnectorEndPoint01 - longDistanceConnectorEndPoint02;
                // directionHalfPlane, the unit axis from end point 2 to end point 1, is the normal
                // of the plane through each end point.
                Vec3 directionHalfPlane = longDistanceConnectorLongAxis.GetNormalized();



                //
                Vec3 outComingRay01;
                {
                    //
                    Vec3 rayFromTo = support01.GetCenter() - longDistanceConnectorEndPoint01;
                    // From each end point, a ray toward its support's center hits the support
                    // mesh. From that hit, a ray along the negated occlusal axis is intersected
                    // with the plane through the end point.
                    Vec3 rayFromToDir = rayFromTo.GetNormalized();

                    //
                    Ray rayIntersect = new Ray(longDistanceConnectorEndPoint01, rayFromToDir);

                    //
                    ObjectPartInfo hapFrom = support01.findRayIntersection(rayIntersect, 0.0, double.MaxValue);

                    //
                    Vec3 hapLocation = new Vec3();
                    if (hapFrom != null)
                    {
                        Vec3 dir = -mountOcclusalAxis01;
                        Vec3 loc = hapFrom.LocationGlobal;
                        Ray ray01 = new Ray(loc, dir);

                        //
                        CPlane möglichePlane = new CPlane(directionHalfPlane, longDistanceConnectorEndPoint01);
                        ray01.Intersect(möglichePlane, ref hapLocation);
                        // If the intersection is NaN, infinite or zero, the ray direction is
                        // reversed and the intersection tried again.
                        if (hapLocation.isNaN_Or_Infinity || hapLocation.isZeroVector)
                        {
                            Vec3 dirtemp = ray01.Direction * -1;
                            ray01.Direction = dirtemp;
                            möglichePlane = new CPlane(directionHalfPlane, longDistanceConnectorEndPoint01);
                            ray01.Intersect(möglichePlane, ref hapLocation);
                        }
                    }

                    // Without a mesh hit the point keeps the default Vec3 it was created with.
                    outComingRay01 = hapLocation;
                }

                //
                Vec3 outComingRay02;
                {
                    //
                    Vec3 longDistancePoint = longDistanceConnectorEndPoint02;
                    Vec3 rayFromTo = support02.GetCenter() - longDistancePoint;
                    Vec3 rayFromToDir = rayFromTo.GetNormalized();


                    //
                    Ray rayIntersect02 = new Ray(longDistanceConnectorEndPoint02, rayFromToDir);

                    //
                    ObjectPartInfo hapTo = support02.findRayIntersection(rayIntersect02, 0.0, double.MaxValue);

                    //
                    Vec3 hapLocation = new Vec3();
                    if (hapTo != null)
                    {
                        Vec3 dir = -mountOcclusalAxis02;
                        Vec3 loc = hapTo.LocationGlobal;
                        Ray ray = new Ray(loc, dir);

                        //
                        CPlane möglichePlane = new CPlane(-directionHalfPlane, longDistanceConnectorEndPoint02);

                        ray.Intersect(möglichePlane, ref hapLocation);
                        // Same retry for the second support, here by setting the direction to the
                        // positive occlusal axis.
                        if (hapLocation.isNaN_Or_Infinity || hapLocation.isZeroVector)
                        {
                            ray.Direction = mountOcclusalAxis02;
                            möglichePlane = new CPlane(-directionHalfPlane, longDistanceConnectorEndPoint02);
                            ray.Intersect(möglichePlane, ref hapLocation);
                        }
                    }

                    outComingRay02 = hapLocation;
                }

                //
                if (outComingRay01.isNaN_Or_Infinity && outComingRay02.isNaN_Or_Infinity)
                {
                    // When both points are NaN or infinite, only the supports' heights count,
                    // capped at 3.0.
                    double volumenBedingterWert = Math.Min(fallbackValue, 3.0);
                    GC.KeepAlive(this);
                    return volumenBedingterWert;
                }
                else
                {
                    // Each usable point gives its distance to its end point; an unusable one stays
                    // Double.MaxValue, so the minimum takes the other. Example: 2.0 and unusable
                    // give 1.9 after the 0.95 factor, and with a fallback of 2.85 the radius is
                    // min(1.9, 3.0) = 1.9. If both stay MaxValue, the fallback is unchanged.
                    double distance1 = Double.MaxValue;
                    double distance2 = Double.MaxValue;
                    //
                    if (!outComingRay01.isNaN_Or_Infinity && !outComingRay01.isZeroVector)
                    {
                        distance1 = outComingRay01.distanceTo(longDistanceConnectorEndPoint01);
                    }
                    //
                    if (!outComingRay02.isNaN_Or_Infinity && !outComingRay02.isZeroVector)
                    {
                        distance2 = outComingRay02.distanceTo(longDistanceConnectorEndPoint02);
                    }

                    //
                    double distance = Math.Min(distance1, distance2) * 0.95;
                    
                    //
                    fallbackValue = Math.Min(fallbackValue, distance);

                    double volumenBedingterWert = Math.Min(fallbackValue, 3.0);
                    GC.KeepAlive(this);
                    return volumenBedingterWert;
                }
            }
            else
            {
                if (Debugger.IsAttached)
                {
                    throw new Exception("No valid input data for computation of initial long distance connector radius!");
                }
            }
            GC.KeepAlive(this);
            // Invalid input gives a fixed radius of 0.5, after a throw when a debugger is
            // attached.
            return 0.5;
        } //private double ComputeInitialRadiusForLongDistanceConnector(ToothPart mount01, ToothPart mount02, Vec3 mountOcclusalAxis01, Vec3 mountOcclusalAxis02, Vec3 longDistanceConnectorEndPoint01, Vec3 longDistanceConnectorEndPoint02)
        #endregion //Definition of ComputeInitialRadiusForLongDistanceConnector


        #region Definition of ComputeEndPointOfLongDistanceConnector
        /// <summary>
        /// Computes the end point of the long distance connector at the given mount.
        /// </summary>
        /// <param name="mount"></param>
        /// <param name="contactPoint"></param>
        /// <param name="connectorLongitudinalAxis"></param>
        /// <param name="occlusalAxisOfMount"></param>
        /// <returns></returns>
        private Vec3 ComputeEndPointOfLongDistanceConnector(ToothPart mount, Vec3 contactPoint, Vec3 connectorLongitudinalAxis, Vec3 occlusalAxisOfMount)
        {
            // Requires a mount that has a support, a finite contact point and non-zero finite
            // axes; otherwise NaN is returned.
            if (mount != null && GetAssociatedSupportOfMount(mount) != null && !contactPoint.isNaN_Or_Infinity && !connectorLongitudinalAxis.isZeroVector && !connectorLongitudinalAxis.isNaN_Or_Infinity && !occlusalAxisOfMount.isZeroVector && !occlusalAxisOfMount.isNaN_Or_Infinity)
            {
                //
                ToothPart support = this.GetAssociatedSupportOfMount(mount);

                //
                Vec3 toolcoords_orig = new Vec3();
                ObjectPartInfo itoolcoords_orig;

                //
                {
                    //
                    CPlane cpl = new CPlane(occlusalAxisOfMount, support.GetCenter());
                    // The contact point is first projected onto the plane through the support
                    // center normal to the occlusal axis. A ray from there toward the support
                    // center then finds the support's surface.
                    toolcoords_orig = cpl.projectPoint(contactPoint);

                    //
                    Vec3 rayOccMountCenterFromOrigToMountCenter = support.GetCenter() - toolcoords_orig;
                    Vec3 rayDirOccMountCenterFromOrigToMountCenter = rayOccMountCenterFromOrigToMountCenter.GetNormalized();

                    //
                    Ray rayToSearchIntersectionWithMeshOcc = new Ray(toolcoords_orig, rayDirOccMountCenterFromOrigToMountCenter);

                    //
                    itoolcoords_orig = support.findRayIntersection(rayToSearchIntersectionWithMeshOcc, 0.0, Double.MaxValue);

                    //
                    if (itoolcoords_orig == null)
                    {
                        // No surface hit gives NaN, after a throw when a debugger is attached.
                        if (Debugger.IsAttached)
                        {
                            throw new Exception("No valid intersection point could be found for computation of long distance connector endpoint. This should not happen!");
                        }

                        GC.KeepAlive(this);
                        return Vec3.NaN;
                    }
                    else
                    {
                        Vec3 center = mount.GetCenter();
                        CPlane plane = new CPlane(occlusalAxisOfMount, center);
                        Vec3 loc = itoolcoords_orig.LocationGlobal;
                        // The hit is projected onto the plane through the mount center normal to
                        // the occlusal axis.
                        toolcoords_orig = plane.projectPoint(loc);
                    }
                }

                //
                Vec3 rayPointDiff = toolcoords_orig - contactPoint;

                //
                double rayLength = rayPointDiff.Length * 0.5;
                // The end point lies on the connector axis from the contact point, at half the
                // distance to the projected hit, scaled by the axis length. Example: distance 4
                // with a unit axis gives contact point + 2·axis.
                Vec3 rayDirNorm = connectorLongitudinalAxis * rayLength;
                Vec3 toolcoordsTarget = contactPoint + rayDirNorm;

                //
                GC.KeepAlive(this);
                return toolcoordsTarget;
            }
            else
            {
                if (Debugger.IsAttached)
                {
                    throw new Exception("No valid input data for computation of long distance connector endpoint!");
                }
            }
            GC.KeepAlive(this);
            return Vec3.NaN;
        } //private Vec3 ComputeEndPointOfLongDistanceConnector(ToothPart mount, Vec3 contactPoint, Vec3 connectorLongitudinalAxis, Vec3 occlusalAxisOfMount)
        #endregion //Definition of ComputeEndPointOfLongDistanceConnector

        #region Definition of IsValidMount
        /// <summary>
        /// 
        /// </summary>
        /// <param name="mount"></param>
        /// <returns></returns>
        private bool IsValidMount(ToothPart mount)
        {
            //
            bool isValidMount = (mount != null && (mount.PartType == ToothPartType.Part194_PillarSupport || mount.PartType == ToothPartType.Part254_AnchorPinMount)) ? true : false;

            //
            GC.KeepAlive(this);
            return isValidMount;
        } //private bool IsValidMount(ToothPart mount)
        #endregion //Definition of IsValidMount

        #region Definition of GetAssociatedSupportOfMount
        /// <summary>
        /// 
        /// </summary>
        /// <param name="mount"></param>
        /// <returns></returns>
        private ToothPart GetAssociatedSupportOfMount(ToothPart mount)
        {
            //
            if (!this.IsValidMount(mount))
            {
                // Only valid mounts have a support.
                return null;
            }

            //
            ToothPart mountParent = null;
            ToothPart support = null;

            //
            DentalData.ToothPartType useMount = mount.PartType;
            if (useMount == ToothPartType.Part194_PillarSupport)
            {
                // A pillar support's support is its tooth's Part168_Pillar part.
                support = mount.Tooth[ToothPartType.Part168_Pillar];
            }
            else if (useMount == ToothPartType.Part254_AnchorPinMount)
            {
                // An anchor pin mount's support is its parent object, accepted only when that
                // parent is a Part177_Cone part; otherwise null is returned, after a throw when a
                // debugger is attached.
                mountParent = mount.ChildObjectParent as ToothPart;
                if (mountParent != null && mountParent.PartType == ToothPartType.Part177_Cone)
                {
                    support = mountParent;
                }
                else
                {
                    if (Debugger.IsAttached)
                    {
                        throw new Exception("Dear developer: Why has the anchor pin mount no valid parent object (i.e., the anchor pin support)?");
                    }
                }
            }
            else
            {
                if (Debugger.IsAttached)
                {
                    throw new Exception("No valid mount part passed!");
                }
            }

            //
            GC.KeepAlive(this);
            return support;
        } //private ToothPart GetAssociatedSupportOfMount(ToothPart mount)
        #endregion //Definition of GetAssociatedSupportOfMount



        #region Definition of RemoveModelBases
        /// <summary>
        /// CleanUp calls this after RemoveAllAttachments. Once SurgicalGuideLayersToModelBases is
        /// cleared here, RemoveModelAttachmentFromLayer would skip every layer.
        /// </summary>
        private void RemoveModelBases()
        {
            //
            // remove base models
            if (this.BaseModels != null)
            {
                // Base model parts are removed from the jaw before the list is cleared, and each
                // model base that implements IDisposable is disposed.
                foreach (ToothPart bm in this.BaseModels) bm.RemovePart();
                this.BaseModels.Clear();
            }

            if (this.ModelBases != null)
            {
                foreach (ModelBase mb in this.ModelBases)
                {
                    //
                    var disposableMB = mb as IDisposable;
                    disposableMB?.Dispose();
                }
                this.ModelBases.Clear();
            }


            //
            if (this.SurgicalGuideLayersToModelBases != null)
            {
                this.SurgicalGuideLayersToModelBases.Clear();
            }

            //
            if (this.SurgicalGuideLayersToBaseModels != null)
            {
                this.SurgicalGuideLayersToBaseModels.Clear();
            }
            GC.KeepAlive(this);
        } //private void RemoveModelBases()
        #endregion //Definition of RemoveModelBases

        #region Definition of GetPersistentSurgicalGuideModelAttachment
        /// <summary>
        /// 
        /// </summary>
        /// <param name="attachment"></param>
        /// <returns></returns>
        private DentalData.SurgicalGuideData.SurgicalGuideModelAttachment GetPersistentSurgicalGuideModelAttachment(ModelAttachment attachment)
        {
            //
            if (attachment == null)
            {
                return null;
            }

            //
            DentalData.SurgicalGuideData.SurgicalGuideModelAttachment storage = new DentalData.SurgicalGuideData.SurgicalGuideModelAttachment();

            //
            storage.LibraryKeyword = attachment.LibraryEntry.Keyword;
            // The snapshot copies the keyword, placement matrix, model type and a new copy of the
            // parameter dictionary. Peer is left null and IsConnector is recomputed from the
            // library entry.
            storage.Peer = null;
            storage.Location = attachment.Matrix;
            storage.ModelTypeAttachment = attachment.ModelTypeAttachmentDefinition;
            storage.Parameters = new Dictionary<string, double>(attachment.Params);
            storage.IsConnector = IsConnectorAttachmentLibrary(attachment.LibraryEntry);

            GC.KeepAlive(this);
            return storage;
        } //private DentalData.SurgicalGuideData.SurgicalGuideModelAttachment GetPersistentSurgicalGuideModelAttachment(ModelAttachment attachment)
        #endregion //Definition of GetPersistentSurgicalGuideModelAttachment

        //
        private DentalData.ModelBuilderSettings.TextAttachment GetPersistentSurgicalGuideTextAttachment(SurgicalGuideTextAttachment textAttachment)
        {
            //
            if (textAttachment == null)
            {
                return null;
            }

            //
            DentalData.ModelBuilderSettings.TextAttachment storage = new DentalData.ModelBuilderSettings.TextAttachment();

            //
            storage.Text = textAttachment.Text;
            storage.IsSubtractive = textAttachment.IsSubtractive;
            storage.BackplateTextIsSubtractive = textAttachment.BackplateTextIsSubtractive;
            storage.BackplateEnabled = textAttachment.BackplateEnabled;
            storage.BackplateAnchorLocal = textAttachment.BackplateAnchorLocal;
            storage.BackplateOutwardExtension = textAttachment.BackplateOutwardExtension;
            // The snap mode enum is stored as its int value.
            storage.BackplateSnapMode = (int)textAttachment.BackplateSnapMode;
            storage.BackplateFreeformPlacementTransform = textAttachment.BackplateFreeformPlacementTransform;
            storage.Size = textAttachment.Size;
            storage.Thickness = textAttachment.Thickness;
            storage.Font = textAttachment.FontName;
            // The anchor point and both text directions are stored in world coordinates through
            // the inverse post-alignment transform; directions go through MultDirMatrix so
            // translation does not move them. RestoreAttachmentSettings maps the anchor back with
            // PostAlignmentTransform.
            storage.AnchorPoint = this.PostAlignmentTransformInverse * textAttachment.AnchorPoint.LocationGlobal;
            storage.textDir = this.PostAlignmentTransformInverse.MultDirMatrix(textAttachment.TextDirForSaving);
            storage.textUp = this.PostAlignmentTransformInverse.MultDirMatrix(textAttachment.TextUpForSaving);
            storage.Alignment = textAttachment.Alignment;
            storage.AlignmentCharacter = textAttachment.AlignmentCharacter;

            GC.KeepAlive(this);
            return storage;
        } //private DentalData.ModelBuilderSettings.TextAttachment GetPersistentSurgicalGuideTextAttachment(SurgicalGuideTextAttachment textAttachment)



        #region Definition of AddModelTextAttachmentToLayer
        private void AddModelTextAttachmentToLayer(SurgicalGuideData.SurgicalGuideLayerInformation addToThisLayer, SurgicalGuideTextAttachment attachmentToAdd)
        {
            if (addToThisLayer != null && attachmentToAdd != null)
            {
                // The layer's list is created on first use; the flat text list is appended to
                // without a duplicate check.
                if (this.GuideLayersToTheirTextAttachments.ContainsKey(addToThisLayer))
                {
                    this.GuideLayersToTheirTextAttachments[addToThisLayer].Add(attachmentToAdd);
                }
                else
                {
                    List<SurgicalGuideTextAttachment> tempList = new List<SurgicalGuideTextAttachment>();
                    tempList.Add(attachmentToAdd);
                    this.GuideLayersToTheirTextAttachments.Add(addToThisLayer, tempList);
                }

                //
                this.AllModelTextAttachments.Add(attachmentToAdd);


                //
                attachmentToAdd.BackplatePossibleAnchorObjects.Clear();
                // Backplate anchor candidates are reset to the layer's parts plus every component
                // object of the layer's model attachments at this moment. Attachments added later
                // do not join this text's candidates.
                List<ViewerObject> backplatePossibleAnchorObjects = addToThisLayer.GetContainedParts().Cast<ViewerObject>().ToList();

                //
                if (this.GuideLayersToTheirModelAttachments.ContainsKey(addToThisLayer))
                {
                    foreach (var tempAttachment in this.GuideLayersToTheirModelAttachments[addToThisLayer])
                    {
                        foreach (var compo in tempAttachment.Components)
                        {
                            backplatePossibleAnchorObjects.Add(compo.Object);
                        }
                    }
                }

                //
                attachmentToAdd.BackplatePossibleAnchorObjects.AddRange(backplatePossibleAnchorObjects);

                GC.KeepAlive(this);
            }
        } //private void AddModelTextAttachmentToLayer(SurgicalGuideData.SurgicalGuideLayerInformation addToThisLayer, SurgicalGuideTextAttachment attachmentToAdd)
        #endregion //Definition of AddModelTextAttachmentToLayer



        #region Definition of UnifyOrientationToAllOtherConnectorAttachmentsInCurrentWorkingJaw
        private void UnifyOrientationToAllOtherConnectorAttachmentsInCurrentWorkingJaw(ModelAttachment newConnector)
        {
            //
            if (newConnector != null && IsConnectorAttachmentLibrary(newConnector.LibraryEntry))
            {
                //
                OBox3 centerOnlyNonMagnetComponents = OBox3.EmptyBox;
                // The new connector's center comes from the bounding box of its components without
                // control points.
                foreach (ModelAttachment.Component component in newConnector.Components)
                {
                    //
                    if (!component.HasControlPoints())
                    {
                        OBox3 currentComponentBB = component.Object.BoundingBoxO;
                        centerOnlyNonMagnetComponents.ExtendBy(currentComponentBB, false);
                    }
                }

                //
                foreach (SurgicalGuideData.SurgicalGuideLayerInformation tempLayer in this.GuideLayersToTheirModelAttachments.Keys)
                {
                    // Only working-jaw layers are searched. Attach calls this before filing the
                    // new attachment, so the search cannot find the new connector itself.
                    if (tempLayer.JawType == this.CurrentWorkingJaw)
                    {
                        foreach (ModelAttachment connectorAttachment in this.GuideLayersToTheirModelAttachments[tempLayer])
                        {
                            if (IsConnectorAttachmentLibrary(connectorAttachment.LibraryEntry))
                            {
                                //
                                Vec3 interestingTranslationOfOtherConnector = new Vec3();
                                Matrix4 interestingRotationOfOtherConnector = new Matrix4();
                                Vec3 scaleShearOfOtherConnector = new Vec3();
                                Matrix4 projectionOfOtherConnector = new Matrix4();
                                Matrix4 testIfPlacementMatrixFromOtherConnectorIsValid = connectorAttachment.GetPlacementMatrix();
                                // The placement matrix of the first connector found is decomposed,
                                // and only its rotation part is used.
                                testIfPlacementMatrixFromOtherConnectorIsValid.GetTransform(ref interestingTranslationOfOtherConnector, ref interestingRotationOfOtherConnector, ref scaleShearOfOtherConnector, ref projectionOfOtherConnector);

                                //
                                Matrix4 translationMatrix = Matrix4.Translation(centerOnlyNonMagnetComponents.Center);
                                Matrix4 interestingRotationMatrixOfOtherConnector = interestingRotationOfOtherConnector;
                                // That rotation is applied to the new connector about its own
                                // center: shift to the origin, rotate, shift back. The method
                                // returns after this; with no other connector in the jaw nothing
                                // changes.
                                Matrix4 useTestMatrixRotatedTranslatedAndScaledAfterwards = Matrix4.Translation(centerOnlyNonMagnetComponents.Center * -1) * interestingRotationMatrixOfOtherConnector * translationMatrix;
                                newConnector.Transform(ref useTestMatrixRotatedTranslatedAndScaledAfterwards);
                                GC.KeepAlive(this);
                                return;
                            }
                        }
                    }
                }
                GC.KeepAlive(this);
            }
            else
            {
                GC.KeepAlive(this);
            }
        } //private void UnifyOrientationToAllOtherConnectorAttachmentsInCurrentWorkingJaw(ModelAttachment newConnector)
        #endregion //Definition of UnifyOrientationToAllOtherConnectorAttachmentsInCurrentWorkingJaw




        #region Definition of HasAnyConnectorAttachment
        //
        private bool HasAnyConnectorAttachmentForCurrentWorkingJaw()
        {
            //
            foreach (SurgicalGuideData.SurgicalGuideLayerInformation tempLayer in this.GuideLayersToTheirModelAttachments.Keys)
            {
                // True once any working-jaw layer holds a connector.
                if (tempLayer.JawType == this.CurrentWorkingJaw)
                {
                    foreach (ModelAttachment tempAttachment in this.GuideLayersToTheirModelAttachments[tempLayer])
                    {
                        if (IsConnectorAttachmentLibrary(tempAttachment.LibraryEntry))
                        {
                            GC.KeepAlive(this);
                            return true;
                        }
                    }
                }
            }
            return false;
        } //private bool HasAnyConnectorAttachmentForCurrentWorkingJaw()
        #endregion //Definition of HasAnyConnectorAttachment




        //
        private void Scene_OnAddRemoveObject(ViewerObject vo)
        {
            //
            if (this._partsWithCollidingAttachments != null)
            {
                // Runs when an object is removed from the scene. The object is dropped from every
                // part's collision list, and any part whose list is empty is hidden, whether or
                // not its list held the removed object.
                foreach (ToothPart key in this._partsWithCollidingAttachments.Keys)
                {
                    if (this._partsWithCollidingAttachments[key].Contains(vo))
                    {
                        this._partsWithCollidingAttachments[key].Remove(vo);
                    }

                    if (this._partsWithCollidingAttachments[key].Count == 0)
                    {
                        key.Visible = false;
                    }
                }
            }
            GC.KeepAlive(this);
        } //private void Scene_OnAddRemoveObject(ViewerObject vo)


        #region Definition of OnViewerFreeformMovement
        /// <summary>
        /// 
        /// </summary>
        /// <param name="vobj"></param>
        /// <param name="relativeMatrix"></param>
        /// <param name="vobjThatWasOriginallyMovedByMouseIfDifferent"></param>
        private void OnViewerFreeformMovement(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        {
            //
            if (this.IsAttachmentPlacementActive == true)
            {
                //
                Vec3 translationPart = new Vec3();
                Matrix4 rotationPart = new Matrix4();
                Vec3 scalePart = new Vec3();
                Matrix4 projectionPart = new Matrix4();
                // The relative drag matrix is decomposed; hasRotation is true when its rotation
                // part is not almost identity.
                relativeMatrix.GetTransform(ref translationPart, ref rotationPart, ref scalePart, ref projectionPart);
                bool hasRotation = !rotationPart.isAlmostEqual(Matrix4.Identity);

                //
                ModelAttachment attach = null;
                SurgicalGuideData.SurgicalGuideLayerInformation attachLayer = null;
                // The attachment that owns the dragged object is searched in working-jaw layers;
                // the first match fixes both the attachment and its layer.
                foreach (SurgicalGuideData.SurgicalGuideLayerInformation tempMyretKeyValue in this.AllSurgicalGuideLayersForCurrentWorkingJaw)
                {
                    if (this.GuideLayersToTheirModelAttachments.ContainsKey(tempMyretKeyValue))
                    {
                        foreach (ModelAttachment tempAttach in this.GuideLayersToTheirModelAttachments[tempMyretKeyValue])
                        {
                            if (tempAttach.FindComponent(vobj) != null)
                            {
                                attach = tempAttach;
                                break;
                            }
                        }
                    }

                    //
                    if (attach != null)
                    {
                        attachLayer = tempMyretKeyValue;
                        break;
                    }
                }

                //
                if (attach != null)
                {
                    //
                    attach.Transform(ref relativeMatrix);

                    // After the dragged attachment is moved, a rotating drag of a connector whose
                    // library placement has GroupAll turns every other connector of the same layer
                    // by the same rotation about its own center.
                    if (hasRotation && attach.LibraryEntry.Placement != null && attach.LibraryEntry.Placement.GroupAll && IsConnectorAttachmentLibrary(attach.LibraryEntry))
                    {
                        //
                        foreach (ModelAttachment tempConnector in this.GuideLayersToTheirModelAttachments[attachLayer])
                        {
                            //
                            if (IsConnectorAttachmentLibrary(tempConnector.LibraryEntry) && tempConnector != attach)
                            {
                                // Only components that have an object and no control points define
                                // that center.
                                OBox3 centerOnlyNonMagnetComponents = OBox3.EmptyBox;
                                foreach (ModelAttachment.Component component in tempConnector.Components)
                                {
                                    if (component.Object != null && !component.HasControlPoints())
                                    {
                                        OBox3 currentComponentBB = component.Object.BoundingBoxO;
                                        centerOnlyNonMagnetComponents.ExtendBy(currentComponentBB, false);
                                    }
                                }

                                //
                                Matrix4 translationMatrix = Matrix4.Translation(centerOnlyNonMagnetComponents.Center);
                                Matrix4 interestingRotationMatrixOfOtherConnector = rotationPart;
                                Matrix4 useTestMatrixRotatedTranslatedAndScaledAfterwards =
                                    Matrix4.Translation(centerOnlyNonMagnetComponents.Center * -1) * //auf die Achse schieben
                                    interestingRotationMatrixOfOtherConnector * //drehen
                                    translationMatrix; //auf die alte Position zurückschieben
                                tempConnector.Transform(ref useTestMatrixRotatedTranslatedAndScaledAfterwards);
                            }
                        }
                    }
                }
                GC.KeepAlive(this);
            }
        } //private void OnViewerFreeformMovement(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        #endregion //Definition of OnViewerFreeformMovement

        #region Definition of OnFreeformEnd
        /// <summary>
        /// 
        /// </summary>
        private void OnFreeformEnd()
        {
            //
            if (this.IsAttachmentPlacementActive == true)
            {
                //
                this.UpdateAttachmentValidity();
            }
        } //private void OnFreeformEnd()
        #endregion //Definition of OnFreeformEnd

        //
        private void BeforeSettingsChange(ViewerObject vobj, FreeFormSettingsChanger.PerObjectFreeFormSettings settings, FreeFormSettingsChanger.SelectedSettings changeTo)
        {

        } //private void BeforeSettingsChange(ViewerObject vobj, FreeFormSettingsChanger.PerObjectFreeFormSettings settings, FreeFormSettingsChanger.SelectedSettings changeTo)

        #region Definition of StoreAttachmentSettings
        /// <summary>
        /// Stores the settings of every layer of both jaws.
        /// </summary>
        private void StoreAttachmentSettings()
        {
            //
            this.StoreAttachmentSettings(this.AllSurgicalGuideLayers);
        } //private void StoreAttachmentSettings()


        //
        private void StoreAttachmentSettings(List<SurgicalGuideData.SurgicalGuideLayerInformation> forTheseLayers)
        {
            //
            if (this.GetJaw() != null && this.GetJaw().HasSurgicalGuideData)
            {
                //
                if (this.GuideLayersToTheirModelAttachments != null && this.GuideLayersToTheirTextAttachments != null && forTheseLayers != null && forTheseLayers.Count > 0)
                {
                    //
                    foreach (var tempLayer in forTheseLayers)
                    {
                        // Each layer records the post-alignment transform in force and starts from
                        // empty lists, so storing replaces the earlier contents instead of
                        // appending to them.
                        tempLayer.PostAlignmentTransformForModelAttachments = this.PostAlignmentTransform;
                        tempLayer.SurgicalGuideModelAttachments.Clear();
                        tempLayer.SurgicalGuideModelAttachmentsValidState.Clear();
                        tempLayer.SurgicalGuideTextAttachments.Clear();
                        tempLayer.SurgicalGuideTextAttachmentsValidState.Clear();
                        //
                        if (this.GuideLayersToTheirModelAttachments.ContainsKey(tempLayer))
                        {
                            //
                            List<ModelAttachmentsDotNet.Attachment> listOfAllDependingModelAttachments = new List<Attachment>();

                            //
                            foreach (var attachment in this.GuideLayersToTheirModelAttachments[tempLayer])
                            {
                                // AddDependenciesToList fills one list for the whole layer, and
                                // every entry in that list is stored.
                                attachment.AddDependenciesToList(listOfAllDependingModelAttachments);
                            }

                            //
                            foreach (ModelAttachment currentAttachment in listOfAllDependingModelAttachments)
                            {
                                //
                                DentalData.AttachmentSettings savedObject = currentAttachment.get_storage_object();

                                tempLayer.SurgicalGuideModelAttachments.Add(savedObject);
                                // Each stored object is paired with its validity against this
                                // layer's model base. A connector filed under several layers is
                                // stored with each of them.
                                tempLayer.SurgicalGuideModelAttachmentsValidState.Add(new KeyValuePair<DentalData.AttachmentSettings, bool>(savedObject, this.IsModelAttachmentValidForGuideLayer(tempLayer, this.SurgicalGuideLayersToModelBases[tempLayer], currentAttachment)));
                            }
                        }

                        //
                        if (this.GuideLayersToTheirTextAttachments.ContainsKey(tempLayer))
                        {
                            //
                            foreach (var attachment in this.GuideLayersToTheirTextAttachments[tempLayer])
                            {
                                //
                                DentalData.ModelBuilderSettings.TextAttachment savedObject = this.GetPersistentSurgicalGuideTextAttachment(attachment);

                                // Text attachments are stored as world-space snapshots together
                                // with their Valid flag.
                                tempLayer.SurgicalGuideTextAttachments.Add(savedObject);
                                tempLayer.SurgicalGuideTextAttachmentsValidState.Add(new KeyValuePair<DentalData.ModelBuilderSettings.TextAttachment, bool>(savedObject, attachment.Valid));
                            }
                        }
                    }
                }
                GC.KeepAlive(this);
            }
            else
            {
                GC.KeepAlive(this);
                return;
            }
        } //private void StoreAttachmentSettings(List<SurgicalGuideData.SurgicalGuideLayerInformation> forTheseLayers)
        #endregion //Definition of StoreAttachmentSettings

        #region Definition of RestoreAttachmentSettings
        /// <summary>
        /// Restores the attachments of every layer of both jaws.
        /// </summary>
        private bool RestoreAttachmentSettings()
        {
            return RestoreAttachmentSettings(this.AllSurgicalGuideLayers);
        }

        private bool RestoreAttachmentSettings(List<SurgicalGuideData.SurgicalGuideLayerInformation> forTheseLayers)
        {
            //
            DentalData.ModelAttachmentLibraryEntry useEntry = null;


            //
            if (this.GetJaw() != null && this.GetJaw().HasSurgicalGuideData && forTheseLayers != null && forTheseLayers.Count > 0)
            {
                //
                bool attachmentSuccessfully = false;
                // Without a library only a session event is logged; model attachments are then
                // skipped, while text attachments are still restored.
                if (this.ModelAttachmentLib == null)
                {
                    //
                    ErrorReporting.AddSessionEvent("SurgicalGuideAddRemoveStructuresProcessor::RestoreAttachmentSettings: ModelAttachmentLib is null!");
                }

                //
                HashSet<string> failedMeshSet = new HashSet<string>();

                try
                {
                    // The passed list is reordered in place so that SurgicalGuideMagnet layers
                    // come first; each group keeps its order.
                    List<DentalData.SurgicalGuideData.SurgicalGuideLayerInformation> layersMax1 = new List<SurgicalGuideData.SurgicalGuideLayerInformation>();
                    List<DentalData.SurgicalGuideData.SurgicalGuideLayerInformation> layersMax2 = new List<SurgicalGuideData.SurgicalGuideLayerInformation>();

                    //
                    foreach (DentalData.SurgicalGuideData.SurgicalGuideLayerInformation tempLayer in forTheseLayers)
                    {
                        if (tempLayer.LayerType == Layer.SurgicalGuideMagnet)
                        {
                            layersMax1.Add(tempLayer);
                        }
                        else
                        {
                            layersMax2.Add(tempLayer);
                        }
                    }

                    //
                    forTheseLayers.Clear();
                    forTheseLayers.AddRange(layersMax1);
                    forTheseLayers.AddRange(layersMax2);


                    //
                    foreach (DentalData.SurgicalGuideData.SurgicalGuideLayerInformation tempLayer in forTheseLayers)
                    {
                        //
                        if (tempLayer.SurgicalGuideModelAttachments.Count > 0 && this.SurgicalGuideLayersToModelBases.ContainsKey(tempLayer) && this.ModelAttachmentLib != null)
                        {
                            //
                            foreach (DentalData.AttachmentSettings attachmentObject in tempLayer.SurgicalGuideModelAttachments)
                            {
                                //
                                useEntry = null;
                                // Keywords missing from the library are collected for the final
                                // message, and their entries are skipped.
                                if (!this.ModelAttachmentLib.TryGetValue(attachmentObject.library_keyword, out useEntry))
                                {
                                    failedMeshSet.Add(attachmentObject.library_keyword);
                                    continue;
                                }

                                //
                                // connector libraries are not restored on connector layers
                                if (IsConnectorAttachmentLibrary(useEntry) && tempLayer.LayerType == Layer.SurgicalGuideConnectorOrDepth)
                                {
                                    continue;
                                }


                                //
                                try
                                {
                                    //
                                    ModelAttachment newAttachment = CreateAttachment(this, useEntry, attachmentObject, null, failedMeshSet);

                                    //
                                    if (newAttachment == null)
                                    {
                                        // CreateAttachment returns null for an attachment without
                                        // components; such entries are skipped without a message.
                                        continue;
                                    }


                                    // A restored connector is filed under every base and stackable
                                    // layer of the same jaw, as Attach does; any other attachment
                                    // goes back to its own layer.
                                    if (IsConnectorAttachmentLibrary(newAttachment.LibraryEntry))
                                    {
                                        foreach (SurgicalGuideData.SurgicalGuideLayerInformation layer in forTheseLayers)
                                        {
                                            if (tempLayer.JawType == layer.JawType)
                                            {
                                                if (layer.IsBaseLayer || layer.IsUsedAsStackableLayer)
                                                {
                                                    this.AddModelAttachmentToLayer(layer, newAttachment);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        this.AddModelAttachmentToLayer(tempLayer, newAttachment);
                                    }


                                    // Each restored attachment is deactivated, and one success is
                                    // enough for a true return.
                                    this.ActivateDeactiveModelAttachment(newAttachment, false);
                                    //
                                    attachmentSuccessfully = true;
                                }
                                catch (AttachmentLibraryLockedException exception)
                                {
                                    //
                                    ErrorReporting.AddSessionEvent("SurgicalGuideAddRemoveStructuresProcessor::RestoreAttachmentSettings (Keyword=\"" + useEntry.Keyword + "\", LibName=\"" + exception.LibName + "\", FileName=\"" + exception.FileName + "\")");

                                    //
                                    object[] outputArgs = new object[4];
                                    outputArgs[0] = useEntry.DisplayInformation;
                                    outputArgs[1] = useEntry.Keyword;
                                    outputArgs[2] = exception.FileName;
                                    outputArgs[3] = exception.LibName;
                                    // A locked entry adds a formatted message instead of its
                                    // keyword to the failure set, so it shows up as a full
                                    // sentence in the final notice.
                                    failedMeshSet.Add(ConfigBase.Translation.StringFormat("ModelAttachmentProcessor.FailedLibraryEntryLocked", outputArgs));
                                }
                                catch (Exception exception)
                                {
                                    //
                                    ErrorReporting.AddSessionEvent("SurgicalGuideAddRemoveStructuresProcessor::RestoreAttachmentSettings() failed attachment loading (DisplayInformation=\"" + useEntry.DisplayInformation + "\")" + " " + exception.Message);
                                    // Any other failure is logged with the exception message and
                                    // adds the entry keyword.
                                    failedMeshSet.Add(useEntry.Keyword);
                                }
                            }
                        }


                        //
                        if (tempLayer.SurgicalGuideTextAttachments.Count > 0 && this.SurgicalGuideLayersToModelBases.ContainsKey(tempLayer))
                        {
                            //
                            foreach (DentalData.ModelBuilderSettings.TextAttachment tempTextSettings in tempLayer.SurgicalGuideTextAttachments)
                            {
                                //
                                ObjectPartInfo pi = null;
                                double bestDistance = double.MaxValue;
                                double currentDistanceGlobal = double.MaxValue;
                                // Candidate anchor objects are the layer's parts plus all its
                                // attachment components, so texts are restored after the layer's
                                // model attachments.
                                List<ViewerObject> allObjects = tempLayer.GetContainedParts().Cast<ViewerObject>().ToList();
                                if (this.GuideLayersToTheirModelAttachments.ContainsKey(tempLayer))
                                {
                                    foreach (var tempAttachment in this.GuideLayersToTheirModelAttachments[tempLayer])
                                    {
                                        foreach (var compo in tempAttachment.Components)
                                        {
                                            allObjects.Add(compo.Object);
                                        }
                                    }
                                }


                                //
                                foreach (ViewerObject tempObject in allObjects)
                                {
                                    //
                                    Matrix4 useMatForSearch = this.PostAlignmentTransform;
                                    // The stored anchor is mapped back to global coordinates with
                                    // PostAlignmentTransform, and the object whose nearest point
                                    // is closest to it wins.
                                    Vec3 anchorPointForSearch = useMatForSearch * tempTextSettings.AnchorPoint;
                                    ObjectPartInfo currentPart = tempObject.findNearestPoint(anchorPointForSearch);

                                    //
                                    if (currentPart != null)
                                    {
                                        //
                                        Vec3 nearestLocation = currentPart.LocationGlobal;
                                        Matrix4 localMat = this.PostAlignmentTransform;
                                        Vec3 anchorPointGlobal = localMat * tempTextSettings.AnchorPoint;
                                        currentDistanceGlobal = nearestLocation.distanceTo(anchorPointGlobal);

                                        //
                                        if (currentDistanceGlobal < bestDistance)
                                        {
                                            bestDistance = currentDistanceGlobal;
                                            pi = currentPart;
                                        }
                                    }
                                }

                                //
                                if (pi == null)
                                {
                                    // When no candidate yields a point, the text itself is added
                                    // to the failure set.
                                    failedMeshSet.Add(tempTextSettings.Text);
                                    continue;
                                }

                                //
                                Matrix4 tempForUseMat = this.PostAlignmentTransform;
                                double tempThickness = tempTextSettings.Thickness;
                                double tempSize = tempTextSettings.Size;
                                string tempFont = tempTextSettings.Font;
                                string tempString = tempTextSettings.Text;
                                SurgicalGuideTextAttachment tempTextAttachment = new SurgicalGuideTextAttachment(this.GetScene(), tempForUseMat, tempString, (float)tempSize, (float)tempThickness, tempFont);


                                Matrix4? texalign = this.PostAlignmentTransform;
                                // The text is restored from its settings at the found point, moved
                                // with UpdateTextPosition and then filed under the layer.
                                tempTextAttachment.Restore(pi, tempTextSettings, texalign);
                                this.UpdateTextPosition(tempLayer, pi, tempTextAttachment);
                                this.AddModelTextAttachmentToLayer(tempLayer, tempTextAttachment);
                            }
                        }
                    }

                    //
                    this.RequestControllerFocusForMesh(null);
                } //try
                catch (Exception ex)
                {
                    //
                    ErrorReporting.AddSessionEvent("SurgicalGuideAddRemoveStructuresProcessor: attachment could not generated. Message: " + ex.Message);
                }


                //
                if (failedMeshSet.Count > 0)
                {
                    string errorTitle = "SurgicalGuideAddRemoveStructuresProcessor.FailedLibraryRestoration.Title";
                    string textTitle = ConfigBase.Translation[errorTitle];
                    // Failures are listed one per bullet after the translated message. Example: a
                    // set {A, B} gives the message followed by "\n• A\n• B".
                    string joinString = String.Join("\n• ", failedMeshSet);

                    string errorMessage = "SurgicalGuideAddRemoveStructuresProcessor.FailedLibraryRestoration.Message";
                    var secondLine = "\n• ";
                    var text = ConfigBase.Translation[errorMessage] + secondLine + joinString;

                    //
                    SolverenNotification.Show(text, textTitle, System.Windows.MessageBoxImage.Error, true);
                }

                GC.KeepAlive(this);
                // True only if at least one model attachment was restored; restored texts alone
                // leave it false.
                return attachmentSuccessfully;
            }
            else
            {
                GC.KeepAlive(this);
                return false;
            }
        } //private bool RestoreAttachmentSettings(List<SurgicalGuideData.SurgicalGuideLayerInformation> forTheseLayers)
        #endregion //Definition of RestoreAttachmentSettings

        #endregion Private helper methods from old SurgicalGuidBuilder class
        #endregion //Private helper methods
    } //public class SurgicalGuideAddRemoveStructuresProcessor : ImplantPlanningProcessorBase
} //namespace DentalProcessors
