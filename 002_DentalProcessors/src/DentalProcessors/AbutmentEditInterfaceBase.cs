/*
 * Holds the shared state for abutment-design editing: temporary helper parts, the
 * emergence-profile choice, design version numbers, and viewer and mouse event subscriptions.
 * RegisterGUIEvents first detaches every handler and then attaches them again only when asked. It
 * runs on disposal, on removal from a tooth and after deserialization. Lookup methods choose
 * neighbouring tooth parts in a fixed order of preference: bottom part, screw channel, and
 * preparation or minimum-thickness marker, plus the occlusal axis. Storing a backup first rebuilds
 * a mesh that was made quickly for interactivity, unless an external user controls that flag.
 */
using System;
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;

using DentalBaseDotNet; using DentalData; using DentalHelperLib; using DentalConfig; using DentalServices; using DentalNesting;

namespace DentalProcessors
{
	// Typically this base class is not used directly, use the versioned sub classes
	[Serializable]
	public partial class AbutmentEditInterfaceBase: ToothPart
	{
		private void disposing()
		{
            finalizing();
		}

		/// <summary>
		/// Disposes and nulls both temporary parts, so a second call skips them. It also detaches
		/// all GUI handlers, so the viewer no longer calls into this object.
		/// </summary>
		private void finalizing()
		{
			//because this interface might be kept alive/referenced by a trashing exception
			_VisualizeDistanceOnThisObject = null;
			if(this.m_TemporaryMaxAbutmentShapePartForNonPremillCases != null)
			{
				this.m_TemporaryMaxAbutmentShapePartForNonPremillCases.Dispose();
				this.m_TemporaryMaxAbutmentShapePartForNonPremillCases = null;
			}
			if(this.m_MinThicknessTempObject != null)
			{
				this.m_MinThicknessTempObject.Dispose();
				this.m_MinThicknessTempObject = null;
			}
            RegisterGUIEvents(false);
		}

		protected override void Dispose(bool disposeManaged)
		{
			if(disposeManaged)
			{
				try
				{
					disposing();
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
					finalizing();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}

		/// <summary>
		/// When this is true and a fast-built mesh has no backup ID yet, Backup_StoreData returns
		/// NOTHING_TO_DO instead of rebuilding the visuals.
		/// </summary>
		[NonSerialized]
        public bool?	CurrentMeshWasCreatedFastForInteractivityControlledExternally=null;//if this flag is set, it has to be reset by the external user

		protected bool m_DontAskUserOnLevelChange = false;
		protected int	m_AbutmentDesignImplementationVersion;
		protected int	m_AbutmentDesignImplementationVersionMaxSupported;
        public int AbutmentDesignImplementationVersionMaxSupported => m_AbutmentDesignImplementationVersionMaxSupported;

        /// <summary>
        /// Design version 1 or lower always reports the fixed library entry. Otherwise the name
        /// comes from mesh data, or from the tooth's AbutmentDesign when the stored value is blank,
        /// and it can still be null or blank. The setter writes only to mesh data.
        /// </summary>
        public string AbutmentDesignCurrentName {
            get
            {
                if(AbutmentDesignImplementationVersion <= 1)
					return AbutmentDesignLibrary.AbutmentDesignVersion1LibraryEntry;
                var ret = GetMeshData_String("AbutmentDesignCurrentName");;
                if(string.IsNullOrWhiteSpace(ret))
                {
                    var t = this.Tooth;
                    if(t != null && t.AbutmentDesign != null)
                    {
                        ret = t.AbutmentDesign.Name;
                    }
                }
                GC.KeepAlive(this);
                return ret;
            }
            set{
                SetMeshData_String("AbutmentDesignCurrentName", value);
            }
        }

		protected ToothPart m_MinThicknessTempObject = null;
		protected bool m_MaxAbutmentHeightIsUsed = false;
		protected ToothPart m_TemporaryMaxAbutmentShapePartForNonPremillCases = null;
		/// <summary>
		/// This field is not serialized, so after deserialization
		/// HasOrHadEmergenceProfileEditInterfaceOnLastReinitialization depends only on
		/// UseEmergenceEditInterface.
		/// </summary>
		[NonSerialized]
		protected EmergenceProfileEditInterface m_CurrentEmergenceProfileEditInterfaceOnLastReinitialization = null;
		protected bool? m_UseEmergenceEditInterface=null;
		protected ToothPart _VisualizeDistanceOnThisObject = null;
		protected bool m_IsInitializedWithMaxShapeCollider = false;

		// Initialization and Destruction
		public virtual void ReInitialize(ToothPart reloadConstructionParametersFromThisAbutmentTop)
		{
            ReInitialize(reloadConstructionParametersFromThisAbutmentTop, CancellationToken.None);
		}
		/// <summary>
		/// Without a viewer nothing is touched. With one, every handler is removed first whatever
		/// onOff is, and removing a delegate that was never added does nothing. Calling this twice
		/// with true therefore leaves exactly one subscription per event.
		/// </summary>
		public virtual void RegisterGUIEvents(bool onOff)
		{
			Viewer viewer=this.Viewer;
			if(viewer!=null)
			{
                //remove
                ClearActiveControlPointID();
                viewer.OnMouseDownObject -= new OnMouseDownObjectEvent(this._mouseDownObjectEvent);
                viewer.OnMouseUpObject -= new OnMouseUpObjectEvent(this._mouseUpObjectEvent);
                viewer.OnMouseMoveOverObject -= new OnMouseMoveOverObjectEvent(this._mouseMoveObjectEvent);
                viewer.OnFinishedFrame -= new OnFinishedFrameEvent(OnFinishedFrameEvent);
                this.OnMouseDownObject-= new OnMouseDownObjectEvent(this._mouseDownObjectEvent);
                this.OnMouseUpObject-= new OnMouseUpObjectEvent(this._mouseUpObjectEvent);
                this.OnMouseMoveOverObject-= new OnMouseMoveOverObjectEvent(this._mouseMoveObjectEvent);
                viewer.OnViewerKeyDown-= OnViewerKeyDown;
                viewer.MouseMove-= OnViewerMouseMove;
                viewer.MouseDown-= OnViewerMouseDown;
                viewer.MouseUp-= OnViewerMouseUp;
                viewer.MouseDoubleClick-= OnViewerMouseDoubleClick;
                this.OnRenderEffectChanged -= OnRenderEffectChangedEvent;
				//add
				if(onOff)
				{
                    this.OnRenderEffectChanged += OnRenderEffectChangedEvent;
					//used to hide/show internal stuff
					this.OnMouseDownObject+= new OnMouseDownObjectEvent(this._mouseDownObjectEvent);
			
					//In our OnViewerMouseDown, we want the currently selected object, hence we have to register for after viewer event
					viewer.OnMouseDownObject+= new OnMouseDownObjectEvent(this._mouseDownObjectEvent);
					this.OnMouseUpObject+= new OnMouseUpObjectEvent(this._mouseUpObjectEvent);
					this.OnMouseMoveOverObject+= new OnMouseMoveOverObjectEvent(this._mouseMoveObjectEvent);
					viewer.OnFinishedFrame += new OnFinishedFrameEvent(OnFinishedFrameEvent);
					viewer.OnViewerKeyDown+= OnViewerKeyDown;
					viewer.MouseMove+= OnViewerMouseMove;
					viewer.MouseDown+= OnViewerMouseDown;
					viewer.MouseUp+= OnViewerMouseUp;
					viewer.MouseDoubleClick +=OnViewerMouseDoubleClick;
				}
			}
            GC.KeepAlive(this);
		}
		/// <summary>
		/// The base interface reports 0. EndoCoreEditInterface overrides this to report 1.
		/// </summary>
		public virtual int GetInterfaceTypeFlagsOnConstruction()
		{
			return 0;
		}
		/// <summary>
		/// These empty handlers are still attached and detached by RegisterGUIEvents.
		/// </summary>
		public void _mouseUpObjectEvent(ViewerMouseEventArgs argsMayBeNull)
		{
		}
		public void _mouseMoveObjectEvent(ViewerMouseEventArgs argsMayBeNull)
		{
		}
		public ToothPart VisualizeDistanceOnThisObject=>_VisualizeDistanceOnThisObject;

//all virtual methods are about Abutment design. See also is in endocore for the  EndoCoreEditInterface
		virtual public ToothPart GetScrewChannel()
		{
			ToothPart screwChannel=null;
			Tooth t=this.Tooth;
			if(t==null)return screwChannel;

			var bottomPartOrPreparation=this.GetBottomPart();
			if(bottomPartOrPreparation != null && bottomPartOrPreparation.PartType == ToothPartType.Preparation)//cannot have screw dent due to prep
			{
				GC.KeepAlive(this);
				return null;
			}

			if(Config.ApplicationSettings.ImplantLibraryAllowScrewChannelAngles)
				screwChannel=t[ToothPartType.ScrewChannelAllowAngles];
			if(screwChannel==null){
				screwChannel=t[ToothPartType.ScrewChannel];
				if(screwChannel == null)
					screwChannel=t[ToothPartType.ScrewChannelAllowAngles];
			}
			GC.KeepAlive(this);
			return screwChannel;
		}

        /// <summary>
        /// Candidates are tried in order: EmergenceProfilePart (only when UseEmergenceEditInterface
        /// is true or unset), Margin, ScrewChannel, CrownFinish. The result is null if none exist.
        /// </summary>
        public virtual ToothPart GetBottomPart()
        {
            ToothPart bottomPartOrPreparation = null;
            Tooth t = this.Tooth;
            if (t == null)
                return bottomPartOrPreparation;
            if (bottomPartOrPreparation == null)
            {
                if (this.UseEmergenceEditInterface ?? true)
                    bottomPartOrPreparation = t[ToothPartType.EmergenceProfilePart];
                if (bottomPartOrPreparation == null)
                {
                    bottomPartOrPreparation = t[ToothPartType.Margin];
                    if (bottomPartOrPreparation == null)
                    {
                        bottomPartOrPreparation = t[ToothPartType.ScrewChannel];
                        if (bottomPartOrPreparation == null)
                        {
                            bottomPartOrPreparation = t[ToothPartType.CrownFinish];
                        }
                    }
                }
            }
            GC.KeepAlive(this);
            return bottomPartOrPreparation;
        }
        /// <summary>
        /// For a Preparation bottom part, the substructure marker is preferred when an
        /// AbutmentDesignSubstructureOffset part exists, and otherwise the general marker is used.
        /// Without a marker, any ScrewChannel part wins, and Preparation is used only when the
        /// bottom part is null or is itself a preparation.
        /// </summary>
        public virtual ToothPart GetPreparationOrMinThicknessPart()
        {
            Tooth t = this.Tooth;
            if (t == null)
            {
                return null;
            }
            ToothPart prepOfMinThickness = null;
            var bottomPartOrPreparation = this.GetBottomPart();
            if (bottomPartOrPreparation != null && bottomPartOrPreparation.PartType == ToothPartType.Preparation)
            {
                if (t[ToothPartType.AbutmentDesignSubstructureOffset] != null)//we need to show this on screen and only that. Material inside would only be confusing
                {
                    prepOfMinThickness = MinThicknessMarkerMaker.GetMarkerForSubstructure(t, null, null);
                    if (prepOfMinThickness != null)
                    {
                        GC.KeepAlive(this);
                        return prepOfMinThickness;
                    }
                }
                prepOfMinThickness = MinThicknessMarkerMaker.GetMarker(t);////Warning: get creates it and this can take really long on interactive usage. But we dont want to create methods in flow or data for  the preparation markers without informing caller about this behavior
            }
            if (prepOfMinThickness == null)
            {
                ToothPart screwChannelPart = t[ToothPartType.ScrewChannel];
                if (screwChannelPart != null)
                {
                    GC.KeepAlive(this);
                    return screwChannelPart;
                }
                else
                {
                    // For example, a Margin bottom part with no screw channel gives a result of
                    // null.
                    if(bottomPartOrPreparation == null || bottomPartOrPreparation.PartType == ToothPartType.Preparation)
                        prepOfMinThickness = t[ToothPartType.Preparation];
                }
            }
            GC.KeepAlive(this);
            return prepOfMinThickness;
        }
        /// <summary>
        /// Starts from AxisInsertion, returns NaN when there is no tooth, and replaces the axis
        /// with the finite occlusal axis of the Margin part (or the ScrewChannel part) only when
        /// the tooth has a Preparation part.
        /// </summary>
        public virtual Vec3 GetAxisO()
		{
			Tooth t=this.Tooth;
            if (t == null)
                return Vec3.NaN;
            Vec3 axisO = t.AxisInsertion;
            
            if (t[ToothPartType.Preparation] != null)
            {
                ToothPart marginOrScrewChannel = t[ToothPartType.Margin];
                if (marginOrScrewChannel == null) { marginOrScrewChannel = t[ToothPartType.ScrewChannel]; }

                if (marginOrScrewChannel != null)
                {
                    Vec3 axis = marginOrScrewChannel.AxisOcclusal;
                    if (!axis.isNaN_Or_Infinity)
                        axisO = marginOrScrewChannel.AxisOcclusal;
                }
            }

            GC.KeepAlive(this);
			return axisO;
		}
		#region access initial version data (from constructor)
        public bool? UseEmergenceEditInterface { get => m_UseEmergenceEditInterface; protected set => m_UseEmergenceEditInterface = value; }
        /// <summary>
        /// An unset UseEmergenceEditInterface counts as false here, while GetBottomPart treats
        /// unset as true.
        /// </summary>
        public bool HasOrHadEmergenceProfileEditInterfaceOnLastReinitialization => (this.m_CurrentEmergenceProfileEditInterfaceOnLastReinitialization != null ||  (this.UseEmergenceEditInterface ?? false));
		#endregion

        /// <summary>
        /// Without an edit object, only a session warning is logged. Otherwise handlers are
        /// re-attached only when editing is enabled, the part belongs to at least one tooth and its
        /// viewer object is not disposed. In every other case the call just detaches them.
        /// </summary>
        [OnDeserialized]
        public void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            if (this.GetAbutmentEditObject() == null)
            {
                DentalConfig.ErrorReporting.AddSessionEvent("WarningAbutmentEditInterfaceBaseDeserializedWithoutObject3D" + "(ToothNumber=" + this.ToothNumberString + ", PartType=" + ((ToothPartType)((int)(this.PartType))).ToString() + ")");
            }
            else
            {
                RegisterGUIEvents(IsEditEnabled && Teeth.Count > 0 && IsDisposedViewerObject == false);
            }
        }
		#region methods
        public void UpdateVisuals()
        {
            this.UpdateVisuals(0);
        }
		#endregion

		#region ToothPart overrides
		/// <summary>
		/// A mesh that was built quickly and has no backup ID (below 0) is rebuilt through
		/// UpdateVisuals(0) before storing, so the stored backup comes from a full build.
		/// </summary>
		public override RetVal Backup_StoreData(bool removeRedoStepsAfterCurrentBackupID)
		{
			if(this.CurrentMeshWasCreatedFastForInteractivity && this.Backup_FindBackupID()<0)
			{
                if (this.CurrentMeshWasCreatedFastForInteractivityControlledExternally==true)
                {
                    GC.KeepAlive(this);
					return RetVal.NOTHING_TO_DO;
                }
				this.UpdateVisuals();
			}
			return base.Backup_StoreData(removeRedoStepsAfterCurrentBackupID);
		}
		public override RetVal Backup_RestoreData(int backupID)
		{
			return base.Backup_RestoreData(backupID);
		}
		/// <summary>
		/// Editing is disabled and the handlers are detached before the base removal, so viewer
		/// events no longer reach a part that is leaving the tooth.
		/// </summary>
		public override void OnRemovedFromTooth(Tooth tooth)
		{
            this.IsEditEnabled = false;
            this.RegisterGUIEvents(false);
			base.OnRemovedFromTooth (tooth);
		}
		#endregion

        /// <summary>
        /// A null mesh gives 0. Otherwise the version is looked up under an identifier built from
        /// the reconstruction type and the part type.
        /// </summary>
        protected static int  RetrieveAbutmentDesignImplementationVersionFromExistingMeshBase(ToothPart meshWithBackupInformationOrEditInterface,int ToothNumber,ReconstructionType rt, ToothPartType tpType)
		{
           if(meshWithBackupInformationOrEditInterface == null)
               return 0;
           return EditInterfaceVersioning.RetrieveImplementationVersionFromMesh(meshWithBackupInformationOrEditInterface, ToothNumber, EditInterfaceVersioning.GetEditInterfaceIdentifier(rt, tpType));
		}
    }
}
