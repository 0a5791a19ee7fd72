/*
 * Drives an interactive step that marks a region on an input mesh, either by brush or by spline,
 * and keeps the result as a separate output tooth part. PrepareAction resets the undo counters,
 * sets the mode to NONE and records a checksum of the input mesh, which IsMeshEdited later
 * compares against. SetExtractionMode allows one mode at a time and asks the user before leaving a
 * mode in which a region is marked. Brush edits are saved and restored as numbered snapshots of
 * the input mesh's deformation weights. The spline curve is created lazily and is torn down by
 * DeleteSplineCurve, FinalizeAction and disposal.
 */
namespace DentalProcessors
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Media;
    using DentalBaseDotNet;
    using DentalConfig;
    using DentalData;
    using DentalData.ImplantLibraryUtility;
    using DentalHelperLib;

    public abstract class ExtractViewerObjectFromOtherViewerObjectProcessor : IProcessor, INotifyPropertyChanged
    {

        /// <summary>
        /// The values look like flags, but SetExtractionMode accepts only NONE or a single bit, so
        /// a combined value never becomes the active mode.
        /// </summary>
        public enum
            ExtractionModes
        { NONE = 0, BRUSH = 1 << 0, SPLINE = 1 << 1, }

        public const string OutputMeshLabels = "OutputMeshLabels";
        /// <summary>
        /// Prefix of the output mesh metadata keys from which RestoreAndSetupSplineCurve rebuilds a
        /// stored spline.
        /// </summary>
        public const string MetaDataKeyPrefixForSpline = "OutputMeshSpline";

        public UndoRedoControlInformation UndoRedoControlInformation { get; set; }

        private Registration3DVertexPerfomanceFunctions registration3DVertexPerfomanceFunctions;

        /// <summary>
        /// Current snapshot index for the deformation-weight history; SaveStep, UndoStep and
        /// RedoStep keep it between 0 and m_UndoRedoIndexMax.
        /// </summary>
        private int m_UndoRedoIndex;
        /// <summary>
        /// Highest index RedoStep may reach; SaveStep sets it to the newly saved index, which drops
        /// any redo steps beyond it.
        /// </summary>
        private int m_UndoRedoIndexMax;

        /// <summary>
        /// Walks ApplicableTeeth in order and returns the first output-type part found, or null
        /// when no applicable tooth has one.
        /// </summary>
        public DentalData.ToothPart GetOutputMesh()
        {
            foreach ( Tooth current in this.ApplicableTeeth )
            {
                var toothPart = current[GetOutputToothPartType()];
                if ( toothPart != null )
                {
                    GC.KeepAlive( this );
                    return toothPart;
                }
            }

            return null;
        }

        public abstract DentalData.ToothPartType GetInputToothPartType();
        public abstract DentalData.ToothPartType GetOutputToothPartType();

        public static FeatureLabel MarkFeatureLabel = FeatureLabel.SELECTED;

        /// <summary>
        /// Texture slot of the marking texture on the input mesh; starts at 2 and is changed only
        /// through BrushTextureId.
        /// </summary>
        int m_textureId;

        AsyncOperationWatchDog m_WatchDog;
        DentalBaseDotNet.SplineCurveDrawingInterface m_SplineCDI;

        ExtractionModes m_ExtractionMode;

        /// <summary>
        /// Checksum of the input mesh taken in PrepareAction; IsMeshEdited compares the current
        /// checksum against it.
        /// </summary>
        string m_InitialChecksum;

        public ExtractionModes ExtrationMode { get { return m_ExtractionMode; } }
        public bool UseBrushApproach { get { return m_ExtractionMode == ExtractionModes.BRUSH; } }
        public bool UseSplineApproach { get { return m_ExtractionMode == ExtractionModes.SPLINE; } }

        public abstract ExtractionModes GetSupportedExtractionModes();

        public int BrushTextureId { set { if ( m_textureId != value ) { m_textureId = value; } } }

        public override bool IsAvailableInImplantPlanning { get { return true; } }

        /// <summary>
        /// Computes a fresh checksum of the input mesh on every read and reports true when it no
        /// longer equals the value stored by PrepareAction.
        /// </summary>
        public bool IsMeshEdited
        {
            get
            {
                string s1 = m_InitialChecksum;
                string s2 = ImplantPlanningHelper.GetChecksumOfMesh( GetInputMesh() );
                bool changed = !( s1.Equals( s2 ) );

                GC.KeepAlive( this );
                return changed;
            }
        }

        public ExtractViewerObjectFromOtherViewerObjectProcessor()
            : base()
        {
            this.registration3DVertexPerfomanceFunctions = new Registration3DVertexPerfomanceFunctions();

            m_textureId = 2;

            m_WatchDog = null;
            m_SplineCDI = null;
            m_InitialChecksum = String.Empty;
            bool _initSuccess = false;
            // If any step below throws, _initSuccess stays false and the finally block disposes
            // the base before the exception leaves the constructor.
            try
            {
                // Lets this processor adopt the procedures of the previous processor (especially Matching2DProcessor) 
                //  in the spline mode, since the spline related procedures expect the start of a click to work on a 
                //  ClickArea, which it won't get in case multithreading is used.
                //  Even though this settings should better be set in the SplineMode but originating already here as it 
                //  has fewer legacy implications. The changes to the ExtractViewerObjectsFromOtherViewerObjectProcessor 
                //  have shown no relevant effects on other processors, hence there is no need for different configurations 
                //  of this property.
                MultithreadAction = false;

                m_UndoRedoIndexMax = 0;
                m_UndoRedoIndex = 0;

                UndoRedoControlInformation = new UndoRedoControlInformation();

                // Async runs can be cancelled, but they block viewer-object interaction and the
                // context menu, and they show no busy control.
                this.AsyncSettings.EnableCancel = true;
                this.AsyncSettings.EnableViewerObjectInteraction = false;
                this.AsyncSettings.EnableContextMenu = false;
                this.AsyncSettings.ShowBusyControlWhileRunning = false;

                GC.KeepAlive( this );
                _initSuccess = true;
            }
            finally
            {
                if ( !_initSuccess )
                {
                    base.Dispose(true);
                }
            }
        }

        void DisposeManaged()
        {
            DisposeReferences();
        }

        /// <summary>
        /// Shared by both dispose paths: releases the undo/redo information and the spline curve,
        /// and the spline teardown also resets the undo indices.
        /// </summary>
        void DisposeReferences()
        {
            if ( UndoRedoControlInformation != null )
            {
                UndoRedoControlInformation?.Dispose();
                UndoRedoControlInformation = null;
            }

            DeleteSplineCurve();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool GetProcessorIsOptional()
        {
            return true;
        }

        public override void PrepareAction()
        {
            base.PrepareAction();

            // Each new action starts with an empty snapshot history and no mode, so brush or
            // spline must be chosen again.
            m_UndoRedoIndex = 0;
            m_UndoRedoIndexMax = 0;

            m_ExtractionMode = ExtractionModes.NONE;

            m_InitialChecksum = ImplantPlanningHelper.GetChecksumOfMesh( GetInputMesh() );

            GC.KeepAlive( this );
        }

        /// <summary>
        /// Removes the marking texture and the spline before the base finalization runs.
        /// </summary>
        public override void FinalizeAction()
        {
            RemoveMarkingTexture();
            DeleteSplineCurve();

            base.FinalizeAction();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool SetExtractionMode( ExtractionModes mode_ )
        {
            bool success = false;

            // suppress illegal flags
            if ( ( ((Int32)mode_ - 1) & ((Int32)mode_) ) != 0 )
                return false;

            var oldmode = m_ExtractionMode;
            // Choosing the current mode again returns false. Leaving NONE needs no confirmation,
            // but every other switch asks the user first.
            if ( mode_ != oldmode )
            {
                // Check for an ongoing mode, whether modifications are done upcoming a mode switch
                if ( oldmode == ExtractionModes.NONE || CheckModificationsBeforeModeSwitch() )
                {
                    m_ExtractionMode = mode_;
                    success = true;
                }
            }

            // in case mode was not changed
            raise_PropertyChanged( this, new PropertyChangedEventArgs( "UseBrushApproach" ) );
            raise_PropertyChanged( this, new PropertyChangedEventArgs( "UseSplineApproach" ) );

            // True only when m_ExtractionMode actually changed during this call.
            return success;
        }

        /// <summary>
        /// Returns true with no prompt when nothing is marked. Otherwise it shows an Ok/Cancel
        /// dialog and returns true only when the result is 0, the position of the Ok entry added
        /// first to dataList.
        /// </summary>
        [ return: MarshalAs( UnmanagedType.U1 ) ]
        public bool CheckModificationsBeforeModeSwitch()
        {
            // Check if any regions has been marked
            if ( IsRegionMarked() )
            {
                List<MultiMessageBoxItemData> dataList = new List<MultiMessageBoxItemData>();
                dataList.Add( new MultiMessageBoxItemData(
                  ConfigBase.Translation[ "Ok" ],
                  ConfigBase.Translation[ "DentalProcessors.ExtractViewerObjectFromOtherViewerObjectProcessor.SwitchExtractionMode.Ok" ],
                  (ImageSource)ConfigBase.Icon[ "Ok.Icon" ] ) );
                dataList.Add( new MultiMessageBoxItemData(
                  ConfigBase.Translation[ "Cancel" ],
                  ConfigBase.Translation[ "DentalProcessors.ExtractViewerObjectFromOtherViewerObjectProcessor.SwitchExtractionMode.Cancel" ],
                  (ImageSource)ConfigBase.Icon[ "Cancel.Icon" ] ) );

                string text = ConfigBase.Translation[ "DentalProcessors.ExtractViewerObjectFromOtherViewerObjectProcessor.SwitchExtractionMode.Text" ];

                int result = MultiMessageBoxMoveable.Show( ConfigBase.Translation[ "DentalProcessors.ExtractViewerObjectFromOtherViewerObjectProcessor.SwitchExtractionMode.Title" ], text, dataList );

                GC.KeepAlive( this );
                return result == 0;
            }
            return true;
        }

        /// <summary>
        /// Creates the spline only once: from metadata stored on the output part when one exists,
        /// otherwise as a new curve in the scene. The click target and display settings are applied
        /// on every call, and the curve is added to UndoRedoControlInformation each time, so that
        /// object must still be non-null.
        /// </summary>
        public void RestoreAndSetupSplineCurve()
        {
            if ( m_SplineCDI == null )
            {
                // Restore
                ToothPart insertToothPart = GetOutputMesh();
                if ( insertToothPart != null )
                {
                    m_SplineCDI = DentalBaseDotNet.SplineCurveDrawingInterface.RestoreSplineCurveFromMeshMetaData( insertToothPart, MetaDataKeyPrefixForSpline, true );
                }
                else
                {
                    m_SplineCDI = new DentalBaseDotNet.SplineCurveDrawingInterface( GetScene(), true, false, 4 );
                }
            }

            m_SplineCDI.CurrentClickTargetObjectSingle = GetInputMesh();
            m_SplineCDI.ControlPointRadius = 0.5;
            m_SplineCDI.ControlPointRadiusNearMouse = 0.75;
            m_SplineCDI.ColorOfHighlightedEndPoints = System.Drawing.Color.Blue;
            m_SplineCDI.HighlightedEndPoints = 1;
            m_SplineCDI.LineThickness = 5;
            m_SplineCDI.IsMouseCollider = MouseColliderState.MOUSE_COLLIDER_SELF;
            m_SplineCDI.IgnoreNonClickTargetObjectsWhileMovingControlPoints = true;

            m_SplineCDI.RecomputeRenderPoints();

            UndoRedoControlInformation.AddPart( m_SplineCDI, false );

            GC.KeepAlive( this );
        }

        public void ClearSplineCurve()
        {
            // Requires a spline already created by RestoreAndSetupSplineCurve; this removes all
            // control points and reopens the curve.
            m_SplineCDI.ClearControlPoints();
            m_SplineCDI.ClosedSpline = false; // Just to be on the safe side ...

            GC.KeepAlive( this );
        }

        /// <summary>
        /// Works when no spline exists because of the null-conditional call. It also zeroes the
        /// undo indices, so the snapshot history starts over.
        /// </summary>
        public void DeleteSplineCurve()
        {
            m_SplineCDI?.Dispose();
            m_SplineCDI = null;

            m_UndoRedoIndex = 0;
            m_UndoRedoIndexMax = 0;
        }

        /// <summary>
        /// Closes an open spline only when it has at least three control points; when there is no
        /// spline it does nothing.
        /// </summary>
        public void TryToCloseOpenMargins()
        {
            if ( m_SplineCDI != null )
            {
                if ( !m_SplineCDI.ClosedSpline && m_SplineCDI.ControlPointCount >= 3 )
                {
                    m_SplineCDI.ClosedSpline = true;
                }

                GC.KeepAlive( this );
            }
        }

        /// <summary>
        /// Accepts a click point only when the dot product of its position and normal is below
        /// -0.1. For example, center (0,0,1) with normal (0,0,-1) gives -1 and is accepted, while
        /// normal (0,0,1) gives 1 and is rejected.
        /// </summary>
        [return: MarshalAs( UnmanagedType.U1 )]
        public bool IsValidSplineCurveClickPoint( Vec3 center, Vec3 normal )
        {
            if ( (float)( (float)center.x * (float)normal.x + (float)center.y * (float)normal.y + (float)center.z * (float)normal.z ) < -0.1f )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes every output-type part from each applicable tooth, so GetOutputMesh returns null
        /// until a new part is added.
        /// </summary>
        public void CleanupMesh()
        {
            foreach ( Tooth current in ApplicableTeeth )
            {
                foreach ( ToothPart current2 in current.GetAllPartsByType( GetOutputToothPartType() ) )
                {
                    current.RemovePart( current2 );
                }
            }
        }

        /// <summary>
        /// Removes the marking texture from the input mesh only when both the mesh and a texture at
        /// m_textureId exist.
        /// </summary>
        public void RemoveMarkingTexture()
        {
            if ( GetInputMesh() != null )
            {
                if ( GetInputMesh().GetTexture( m_textureId ) != null )
                {
                    GetInputMesh().RemoveTexture( m_textureId );
                }
            }
        }

        /// <summary>
        /// Stores the input mesh's current deformation weights under index_; SaveStep supplies the
        /// index.
        /// </summary>
        public void StoreDeformationWeights( int index_ )
        {
            this.registration3DVertexPerfomanceFunctions.StoreMeshDeformationWeights( GetInputMesh(), index_ );

            GC.KeepAlive( this );
        }

        public void OnMouseDoubleClick()
        {
            if ( ( WasDisposed == false ) && ( m_SplineCDI != null ) )
            {
                TryToCloseOpenMargins();
            }
        }

        /// <summary>
        /// Sums occlusal axes over the applicable teeth and returns the normalized sum, or null
        /// when the sum has zero length; for example, axes (0,0,1) and (0,0,-1) cancel out. A tooth
        /// qualifies for the library axis when its topmost implant config set loaded a part whose
        /// type is in tpc and that config has a non-identity matrix to the secondary connection;
        /// such a tooth adds only its library occlusal axis.
        /// </summary>
        public Vec3? GuessInitialInsertionDirectionBasedOnToothParts( DentalData.ToothPartTypeCollection tpc )
        {
            Vec3 direction = Vec3.Zero;
            foreach ( DentalData.Tooth t in ApplicableTeeth )
            {
                DentalData.ImplantLibraryUtility.ImplantConfigSet ics;

                ToothPart partLoadedToSecondaryImplantConnector = null;
                ImplantConfig secondaryImplantConfigOfTooth = null;
                if ( t.ImplantConfigSetup != null )
                {
                    ics = t.ImplantConfigSetup.TopMost;
                    if ( ics != null )
                    {
                        if ( ics.ToothPartLoadedFromThisConfig != null && tpc.Contains( ics.ToothPartLoadedFromThisConfig.PartType ) )
                        {
                            partLoadedToSecondaryImplantConnector = ics.ToothPartLoadedFromThisConfig;
                            secondaryImplantConfigOfTooth = ics.ImplantConfig;
                        }
                    }
                }

                if ( partLoadedToSecondaryImplantConnector != null && secondaryImplantConfigOfTooth != null )
                {
                    if ( secondaryImplantConfigOfTooth.SelectedMatrixToSecondaryConnection != null && secondaryImplantConfigOfTooth.SelectedMatrixToSecondaryConnection.Value.isIdentity == false )
                    {
                        var stdOcc = partLoadedToSecondaryImplantConnector.AxisOcclusalFromLibrary( secondaryImplantConfigOfTooth, true ) ?? Vec3.Zero;
                        direction += stdOcc;
                        // Skips the per-part loop, so a tooth that used the library axis is not
                        // counted a second time through its own parts.
                        continue;
                    }
                }

                // Every other tooth adds the axis of each matching part as it is, skipping NaN,
                // infinite and zero axes. The vectors are not normalized here; normalization
                // happens once at the end.
                foreach ( ToothPart tp in t.GetAllPartsByType( tpc ) )
                {
                    Vec3 ocd = tp.AxisOcclusal;
                    if ( ocd.isNaN_Or_Infinity == false && ocd.isZeroVector == false )
                    {
                        direction += ocd;
                    }
                }
            }

            if ( direction.SquareLength > 0 )
            {
                direction.Normalize();

                GC.KeepAlive( this );
                return direction;
            }

            return null;
        }

        /// <summary>
        /// Moves one snapshot back, never below 0, and restores that snapshot; from index 2 it
        /// restores snapshot 1.
        /// </summary>
        public void UndoStep()
        {
            m_UndoRedoIndex--;
            if ( m_UndoRedoIndex < 0 )
                m_UndoRedoIndex = 0;

            this.RestoreDeformationWeights( m_UndoRedoIndex );
        }

        /// <summary>
        /// Moves one snapshot forward, capped at m_UndoRedoIndexMax, and restores it. After two
        /// saves and one undo, a redo returns to 2, and a further redo stays at 2.
        /// </summary>
        public void RedoStep()
        {
            m_UndoRedoIndex = m_UndoRedoIndex + 1;
            if ( m_UndoRedoIndex > ( m_UndoRedoIndexMax ) )
                m_UndoRedoIndex = m_UndoRedoIndexMax;

            this.RestoreDeformationWeights( m_UndoRedoIndex );
        }

        /// <summary>
        /// Stores the weights as the next snapshot and makes it the newest one. After undoing from
        /// 3 to 1, a save writes snapshot 2 and sets the maximum to 2, so snapshot 3 can no longer
        /// be redone.
        /// </summary>
        public void SaveStep()
        {
            m_UndoRedoIndex++;
            this.StoreDeformationWeights( m_UndoRedoIndex );
            m_UndoRedoIndexMax = m_UndoRedoIndex;
        }

        /// <summary>
        /// Writes the stored snapshot back into the input mesh, then calls ActivateFeatureLabels.
        /// </summary>
        public void RestoreDeformationWeights( int index_ )
        {
            this.registration3DVertexPerfomanceFunctions.RestoreMeshDeformationWeights( GetInputMesh(), index_ );

            ActivateFeatureLabels();
        }

        /// <summary>
        /// Returns null when there is no jaw or when the jaw has no surgical guide data.
        /// </summary>
        public virtual DentalData.SurgicalGuideData.SurgicalGuideWorkflows? GetSurgicalGuideWorkflowMode()
        {
            if ( GetJaw() != null && GetJaw().SurgicalGuideData != null )
            {
                var mode = GetJaw().SurgicalGuideData.SurgicalGuideWorkflow;

                GC.KeepAlive( this );
                return mode;
            }

            GC.KeepAlive( this );
            return null;
        }

        /// <summary>
        /// Leaves everything unchanged when the jaw or its surgical guide data is missing.
        /// </summary>
        public virtual void SetSurgicalGuideWorkflowMode( DentalData.SurgicalGuideData.SurgicalGuideWorkflows workflow )
        {
            if ( GetJaw() != null && GetJaw().SurgicalGuideData != null )
            {
                GetJaw().SurgicalGuideData.SurgicalGuideWorkflow = workflow;

                GC.KeepAlive( this );
            }
            else
            {
                GC.KeepAlive( this );
            }
        }

        public virtual void ResetSurgicalGuideWorkflowMode()
        {
            if ( GetJaw() != null && GetJaw().SurgicalGuideData != null )
            {
                GetJaw().SurgicalGuideData.ResetSurgicalGuideWorkflowModeForStaticJaw();

                GC.KeepAlive( this );
            }
            else
            {
                GC.KeepAlive( this );
            }
        }

        #region Watchdog handling

        public virtual AsyncOperationWatchDog WatchDog { get { return m_WatchDog; } set { m_WatchDog = value; } }

        #endregion
        #region INotifyPropertyChanged implementation

        public virtual event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the handler into a local first, so an unsubscribe between the null check and the
        /// call cannot leave it null.
        /// </summary>
        protected virtual void raise_PropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler.Invoke(sender, e);
            }
        }

        #endregion

        #region Protected Overridables
        /// <summary>
        /// With A_0 true, managed references are released first, and the finally block disposes the
        /// base even if that release throws. The A_0 false path still releases the undo information
        /// and the spline.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            if (A_0)
            {
                try
                {
                    DisposeManaged();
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
                    DisposeReferences();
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
