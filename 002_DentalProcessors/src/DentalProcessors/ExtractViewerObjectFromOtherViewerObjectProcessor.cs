/*
 * Holds the editing state for deriving an output tooth part from an input mesh, either by a brush
 * texture on the mesh or by closed spline margins drawn on the scene, with subclasses supplying
 * the input and output part types and the supported modes. PrepareAction records a checksum of the
 * input mesh, and IsMeshEdited later compares the current mesh against it. Brush edits are kept as
 * deformation-weight snapshots stored per undo index through the registration helper, and
 * SaveStep, UndoStep and RedoStep move that index. Spline margins live in a list created lazily by
 * CreateNewMargin. DeleteSplineCurves disposes that list, and FinalizeAction and Dispose both call
 * it.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.ComponentModel;
using DentalBaseDotNet;
using DentalData;
using static DentalData.SurgicalGuideData;
using static DentalData.ImplantLibraryUtility;
using DentalHelperLib;

using VBMsgBox = Microsoft.VisualBasic.Interaction;
using MsgBoxResult = Microsoft.VisualBasic.MsgBoxResult;
using MsgBoxStyle = Microsoft.VisualBasic.MsgBoxStyle;

namespace DentalProcessors
{
    public abstract partial class ExtractViewerObjectFromOtherViewerObjectProcessor : IProcessor, INotifyPropertyChanged
    {
        public const string OutputMeshLabels = "OutputMeshLabels";
        public const string MetaDataKeyPrefixForSpline = "OutputMeshSpline";
        public static FeatureLabel MarkFeatureLabel = FeatureLabel.WALL;
        /// <summary>
        /// Each real mode is a single bit, so SetExtractionMode can reject combined values with a
        /// power-of-two test; NONE is 0 and passes that test.
        /// </summary>
        public enum ExtractionModes
        {
            NONE = 0,
            BRUSH = 1<<0,
            SPLINE = 1<<1,
            SurgicalGuideDesign = 1<<2,
        }
        private UndoRedoControlInformation m_UndoRedoControlInformation;
        private PropertyChangedEventHandler mPropertyChanged;
        private Registration3DVertexPerfomanceFunctions registration3DVertexPerfomanceFunctions;
        /// <summary>
        /// Slot of the weight snapshot currently shown; SaveStep stores the first snapshot at slot
        /// 1.
        /// </summary>
        private int m_UndoRedoIndex;
        /// <summary>
        /// Highest slot RedoStep may reach; SaveStep lowers it to the new index, which drops any
        /// redo range beyond it.
        /// </summary>
        private int m_UndoRedoIndexMax;
        private int m_textureId;
        private AsyncOperationWatchDog m_WatchDog;
        /// <summary>
        /// Null until CreateNewMargin runs, and set back to null by DeleteSplineCurves.
        /// </summary>
        private List<SplineCurveDrawingInterface> m_SplineCDIs;
        private ExtractionModes m_ExtractionMode;
        /// <summary>
        /// Empty until PrepareAction stores the input mesh checksum.
        /// </summary>
        private string m_InitialChecksum;
        private ToothPart m_overwriteInputMesh;

        public abstract ToothPartType GetInputToothPartType();
        public abstract ToothPartType GetOutputToothPartType();
        public abstract ExtractionModes GetSupportedExtractionModes();

        public ExtractionModes ExtrationMode
        {
            get
            {
                return m_ExtractionMode;
            }
        }
        public bool UseBrushApproach
        {
            get
            {
                // Exact equality, so NONE makes both UseBrushApproach and UseSplineApproach false.
                return this.m_ExtractionMode == ExtractionModes.BRUSH;
            }
        }
        public bool UseSplineApproach
        {
            get
            {
                return this.m_ExtractionMode == ExtractionModes.SPLINE;
            }
        }
        public override bool IsAvailableInImplantPlanning
        {
            get
            {
                return true;
            }
        }
        public int BrushTextureId
        {
            get
            {
                return m_textureId;
            }
            set
            {
                m_textureId = value;
            }
        }
        public bool IsMeshEdited
        {
            get
            {
                // Hashes the current input mesh on every read and compares it with the checksum
                // taken in PrepareAction.
                bool retval = !m_InitialChecksum.Equals (ImplantPlanningHelper.GetChecksumOfMesh(this.GetInputMesh()));
                // Keeps this instance reachable until the calls above have finished, so it cannot
                // be collected while they use its data; the same pattern recurs throughout the
                // class.
                GC.KeepAlive(this);
                return retval;
            }
        }
        public ToothPart OverwriteInputMesh
        {
            set {
                m_overwriteInputMesh = value;
            }
        }
        public SurgicalGuideDesignInformationManipulator GuideDesignInformation
        {
            get {
                // Expects GetJaw to return a jaw, because GetGuideDesignInformation dereferences
                // it without a null check.
                return GetGuideDesignInformation(this.GetJaw());
            }
        }
        public virtual SurgicalGuideDesignInformationManipulator GetGuideDesignInformation(Jaw jaw)
        {
            SurgicalGuideDesignInformationManipulator retval = jaw.SurgicalGuideData.SurgicalGuideDesignInformation;
            GC.KeepAlive(this);
            return retval;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool IsFixationGuideProcessor()
        {
            return false;
        }
        public ExtractViewerObjectFromOtherViewerObjectProcessor()
        {
            registration3DVertexPerfomanceFunctions = new Registration3DVertexPerfomanceFunctions ();
            // Texture slot 2 is the default for brush marking; RemoveMarkingTexture removes
            // whatever slot is set here.
            m_textureId = 2;
            m_WatchDog = null;
            m_InitialChecksum = String.Empty;
            m_overwriteInputMesh = null;

            // If any step in the try block throws, the finally block runs base Dispose(true)
            // before the exception leaves the constructor, so the half-built object releases its
            // base resources.
            bool success = false;
            try
            {
                this.MultithreadAction = false;
                this.m_UndoRedoIndexMax = 0;
                this.m_UndoRedoIndex = 0;
                this.UndoRedoControlInformation = new UndoRedoControlInformation ();
                this.AsyncSettings.EnableCancel = true;
                this.AsyncSettings.EnableViewerObjectInteraction = false;
                this.AsyncSettings.EnableContextMenu = false;
                this.AsyncSettings.ShowBusyControlWhileRunning = false;
                GC.KeepAlive(this);
                success = true;
            }
            finally
            {
                if (!success)
                {
                    base.Dispose (true);
                }
            }
        }

        private void cleanupBindings()
        {
            this.releaseBindings(); 
        }

        private void releaseBindings()
        {
            if (this.UndoRedoControlInformation != null) {
                // The using block still disposes the captured instance at its end, even though the
                // property is set to null inside it.
                using (this.UndoRedoControlInformation)
                {
                    this.UndoRedoControlInformation = null;
                }
            }
            // Disposing the splines here also resets both undo counters.
            this.DeleteSplineCurves ();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool GetProcessorIsOptional()
        {
            return true;
        }

        /// <summary>
        /// Lists the jaw's parts of the output type and returns the first whose
        /// "CurrentChecksumOfProsthesisMesh" string equals the input mesh's. It returns null when
        /// the jaw or input is missing, when the input has no such string, or when nothing matches.
        /// </summary>
        public ToothPart GetOutputMesh()
        {
            if (this.GetJaw() != null && this.GetInputMesh() != null)
            {
                ToothPart inputMesh = this.GetInputMesh();
                Jaw jaw = this.GetJaw();
                // True only on the opposing jaw, which limits the search to the current instance;
                // the value is never null despite the nullable type.
                bool? onlyCurrentInstance = (this.CurrentWorkingJaw == JawType.OPPOSING_JAW); 

                List <ToothPart >prosthesisMeshes = jaw.AllPartsOfType((ToothPartTypeCollection)this.GetOutputToothPartType(), onlyCurrentInstance);

                var checksumToLookFOr = inputMesh.GetMeshData_String("CurrentChecksumOfProsthesisMesh");
                foreach (ToothPart o in prosthesisMeshes)
                {
                    var checksum = o.GetMeshData_String("CurrentChecksumOfProsthesisMesh");
                    if (!String.IsNullOrEmpty(checksumToLookFOr) && checksumToLookFOr.Equals(checksum))
                    {
                        GC.KeepAlive(this);
                        return o;
                    }
                }
                
            }
            return null;
        }

        public UndoRedoControlInformation UndoRedoControlInformation
        {
            get
            {
                return m_UndoRedoControlInformation;
            }
            set
            {
                m_UndoRedoControlInformation = value;
            }
        }

        public override void PrepareAction()
        {
            base.PrepareAction();

            // The mode is reset to NONE on every preparation, so callers must choose a mode again
            // with SetExtractionMode after each PrepareAction.
            this.m_UndoRedoIndex = 0;
            this.m_UndoRedoIndexMax = 0;
            this.m_ExtractionMode = ExtractionModes.NONE;
            m_InitialChecksum = ImplantPlanningHelper.GetChecksumOfMesh(this.GetInputMesh ());
            GC.KeepAlive(this);
        }

        public override void FinalizeAction()
        {
            // The texture is removed and the splines are disposed before the base class finalizes
            // the action.
            this.RemoveMarkingTexture ();
            this.DeleteSplineCurves ();
            base.FinalizeAction();

        }

        public override void MarkProcessorUsed()
        {
            foreach (Tooth t in this.ApplicableTeeth)
            {
                ToothPart part = this.GetPartToModify(t);
                if (part != null)
                {
                    // Every other part type is always flagged; an opposing-tooth prosthesis is
                    // flagged only when it carries no checksum string.
                    if ((part.PartType != ToothPartType.OPPOSING_TOOTH_PROSTHESIS) ||
                        (part.GetMeshData_String("CurrentChecksumOfProsthesisMesh") == null))
                    {
                        part.SetProcessorsUsed(this.GetType());
                    }
                }
            }
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool SetExtractionMode(ExtractionModes mode_)
        {
            bool retval = false;
            // x & (x-1) clears the lowest set bit, so a nonzero result means more than one bit is
            // set. For example BRUSH|SPLINE = 3 gives 3 & 2 = 2 and is rejected, SPLINE = 2 gives
            // 2 & 1 = 0 and is accepted, and NONE gives 0 and is accepted.
            if ((((int)mode_) & (((int)mode_) - 1)) != 0)
            {
                return false; // only a single mode is accepted at a time
            }

            if (mode_ != this.m_ExtractionMode)
            {
                this.m_ExtractionMode = mode_;
                retval = true;
            }
            // Both notifications are raised even when the mode did not change; the return value
            // alone tells whether it changed.
            this.raise_PropertyChanged(this, new PropertyChangedEventArgs ("UseBrushApproach"));
            this.raise_PropertyChanged(this, new PropertyChangedEventArgs("UseSplineApproach"));
            return retval;
        }

        /// <summary>
        /// Keeps the first spline, emptying its control points and reopening it, and disposes every
        /// other spline. Unlike DeleteSplineCurves, it leaves the list and the undo counters in
        /// place.
        /// </summary>
        public void ClearSplineCurves()
        {
            if (this.m_SplineCDIs != null)
            {
                if (this.m_SplineCDIs.Count > 0)
                {

                    SplineCurveDrawingInterface spline = this.m_SplineCDIs[0];
                    spline.ClearControlPoints();
                    spline.ClosedSpline = false;
                    
                    // Walks backwards so RemoveAt does not shift indices still to be visited, and
                    // stops before index 0 so the first spline is kept.
                    for (int i = this.m_SplineCDIs.Count - 1; i > 0; i--)
                    {
                        SplineCurveDrawingInterface splineA = m_SplineCDIs[i];
                        if (splineA != null)
                        {
                            splineA.Dispose();
                        }
                        this.m_SplineCDIs.RemoveAt(i);
                    }
                }
                GC.KeepAlive(this);

            }
        }

        public void DeleteSplineCurves()
        {
            if (this.m_SplineCDIs != null)
            {
                foreach (SplineCurveDrawingInterface spline in this.m_SplineCDIs)
                {
                    if (spline != null)
                    {
                        spline.Dispose();
                    }
                }

                // Clearing and then nulling the list makes the next CreateNewMargin build a fresh
                // one.
                this.m_SplineCDIs.Clear();
                this.m_SplineCDIs = null;
            }
            this.m_UndoRedoIndex = 0;
            this.m_UndoRedoIndexMax = 0;
        }

        /// <summary>
        /// Expects m_SplineCDIs to be non-null, which CreateNewMargin and OnMouseDoubleClick ensure
        /// before calling. Splines with fewer than 3 control points stay open.
        /// </summary>
        public void TryToCloseOpenMargins()
        {
            foreach (SplineCurveDrawingInterface sp in this.m_SplineCDIs)
            {
                if (!sp.ClosedSpline && sp.ControlPointCount >= 3)
                {
                    sp.ClosedSpline = true;
                }
            }
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsAnyMarginOpen()
        {
            if (this.m_SplineCDIs != null)
            {
                foreach (SplineCurveDrawingInterface spline in this.m_SplineCDIs)
                {
                    if (!spline.ClosedSpline)
                    {
                        GC.KeepAlive(this);
                        return true;
                    }
                }
            }
            return false;
        }

        public SplineCurveDrawingInterface CreateNewMargin()
        {
            if (this.m_SplineCDIs == null)
            {
                this.m_SplineCDIs = new List<SplineCurveDrawingInterface>();
            }

            // Existing margins that have enough points are closed before a new one is started.
            this.TryToCloseOpenMargins();

            // Each new margin gets the NOT_CLASSIFIED label and is rendered against the input
            // mesh, using the shared undo/redo information.
            SplineCurveDrawingInterface spline = new SplineCurveDrawingInterface((Viewer)this.GetScene(), true, false, FeatureLabel.NOT_CLASSIFIED);
            setupSplineCurveRenderingProperties(spline, this.GetInputMesh(), this.UndoRedoControlInformation);
            this.m_SplineCDIs.Add(spline);
            GC.KeepAlive(this);
            return spline;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsValidSplineCurveClickPoint(Vec3 a, Vec3 b)
        {
            // Accepts only when the dot product is below -0.1, meaning the vectors point roughly
            // opposite ways. For example (0,0,1) and (0,0,-1) give -1 and are accepted, while
            // perpendicular vectors give 0 and are rejected; for unit vectors the angle must
            // exceed about 96 degrees.
            float dotProduct = (float)(a.y * b.y + a.x * b.x + a.z * b.z);
            if (dotProduct < -0.1f)
            {
                GC.KeepAlive(this);
                return true;
            }
            else
                return false;
        }

        private List<double> m_hiddenBrushWeights;

        public void ClearStoredBrushSelection()
        {
            if (null != this.m_hiddenBrushWeights)
            {
                this.m_hiddenBrushWeights.Clear();
            }
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Removes every part of the output type from each applicable tooth.
        /// </summary>
        public void CleanupMesh()
        {
            foreach (Tooth t in this.ApplicableTeeth)
            {
                foreach (ToothPart o in t.GetAllPartsByType(this.GetOutputToothPartType()))
                {
                    t.RemovePart(o);
                }
            }
            GC.KeepAlive(this);
        }
        public void RemoveMarkingTexture()
        {
            if (this.GetInputMesh() != null)
            {
                // Only removes the texture when the slot in m_textureId actually exists on the
                // input mesh.
                if (this.GetInputMesh().GetTexture(this.m_textureId) != null)
                {
                    this.GetInputMesh().RemoveTexture(this.m_textureId);
                }
            }
            GC.KeepAlive(this);
        }

        public void StoreDeformationWeights(int index_)
        {
            // Snapshots the input mesh's current deformation weights into slot index_ for later
            // restoring.
            this.registration3DVertexPerfomanceFunctions.StoreMeshDeformationWeights(this.GetInputMesh(), index_);
            GC.KeepAlive(this); 
        }

        public void OnMouseDoubleClick()
        {
            // Does nothing until at least one margin has been created.
            if (!this.WasDisposed && this.m_SplineCDIs != null && this.m_SplineCDIs.Count > 0)
            {
                // Closing first means the double-click creates a new margin only when every
                // existing margin could be closed; a margin with fewer than 3 points blocks this.
                this.TryToCloseOpenMargins();
                if (!this.IsAnyMarginOpen())
                {  // since there was no margin open create a new margin for convenience
                    this.CreateNewMargin();
                }
            }
        }

        /// <summary>
        /// Sums one or more occlusal axes per applicable tooth and returns their normalized sum, or
        /// null when the sum has zero length. This happens with no teeth, or with axes that cancel,
        /// such as (1,0,0) + (-1,0,0).
        /// </summary>
        public Vec3? GuessInitialInsertionDirectionBasedOnToothParts(ToothPartTypeCollection tpc)
        {
            Vec3 retval = Vec3.Zero;
            foreach (Tooth t in this.ApplicableTeeth)
            {
                ImplantConfigSet configSet = null;
                ImplantConfig config = null;
                ToothPart nearestImplant = null;

                if (null != t.ImplantConfigSetup)
                {
                    configSet = t.ImplantConfigSetup.TopMost;
                    if (null != configSet && null != configSet.ToothPartLoadedFromThisConfig
                        && tpc.Contains(configSet.ToothPartLoadedFromThisConfig.PartType))
                    {
                        nearestImplant = configSet.ToothPartLoadedFromThisConfig;
                        config = configSet.ImplantConfig;
                    }
                }

                // The implant library axis is used only when the topmost config's loaded part is
                // in tpc and its secondary-connection matrix exists and is not the identity;
                // otherwise the axes of the tooth's parts of those types are summed.
                if (null != nearestImplant && null != config 
                    && null != config.SelectedMatrixToSecondaryConnection
                    && true != config.SelectedMatrixToSecondaryConnection.Value.isIdentity)
                {
                    
                    Vec3? vectorFromImplantLibrary = nearestImplant.AxisOcclusalFromLibrary(config, true);
                    // A null library axis adds the zero vector.
                    retval += vectorFromImplantLibrary.GetValueOrDefault(); 
                }
                else
                {
                    foreach (ToothPart part in t.GetAllPartsByType(tpc))
                    {

                        Vec3 partAxis = part.AxisOcclusal;
                        // NaN, infinite and zero axes are skipped so they cannot corrupt the sum.
                        if (!partAxis.isNaN_Or_Infinity && !partAxis.isZeroVector)
                        {
                            retval += partAxis;
                        }
                    }
                }
            }

            if (retval.SquareLength > 0)
            {
                retval.Normalize(); 
                GC.KeepAlive(this);
                return retval;
            }
            return null;
        }

        public void UndoStep()
        {
            // Clamped at 0, so repeated undo keeps restoring slot 0.
            this.m_UndoRedoIndex--;
            if (this.m_UndoRedoIndex < 0)
            {
                this.m_UndoRedoIndex = 0;
            }
            RestoreDeformationWeights(this.m_UndoRedoIndex);
        }

        public void RedoStep()
        {
            // Clamped at the maximum. For example, after three SaveSteps the maximum is 3; two
            // undos reach 1, a redo reaches 2, and a SaveStep there stores at 2 and lowers the
            // maximum to 2.
            this.m_UndoRedoIndex++;
            if (this.m_UndoRedoIndex > this.m_UndoRedoIndexMax)
            {
                this.m_UndoRedoIndex = this.m_UndoRedoIndexMax;
            }
            RestoreDeformationWeights(this.m_UndoRedoIndex);
        }

        public void SaveStep()
        {
            this.m_UndoRedoIndex++;
            StoreDeformationWeights(this.m_UndoRedoIndex);
            this.m_UndoRedoIndexMax = this.m_UndoRedoIndex;
        }

        public void RestoreDeformationWeights(int index_)
        {
            this.registration3DVertexPerfomanceFunctions.RestoreMeshDeformationWeights(this.GetInputMesh(), index_);
            // Feature labels are reapplied after the weights are restored.
            this.ActivateFeatureLabels();
        }

        public virtual DentalData.SurgicalGuideData.SurgicalGuideWorkflows? GetSurgicalGuideWorkflowMode()
        {
            // Returns null when there is no jaw or the jaw has no surgical guide data.
            if ( GetJaw() != null && GetJaw().SurgicalGuideData != null )
            {
                var mode = GetJaw().SurgicalGuideData.SurgicalGuideWorkflow;

                GC.KeepAlive( this );
                return mode;
            }

            GC.KeepAlive( this );
            return null;
        }

        public virtual void SetSurgicalGuideWorkflowMode( DentalData.SurgicalGuideData.SurgicalGuideWorkflows workflow )
        {
            // Does nothing when there is no jaw or the jaw has no surgical guide data.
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
            // Does nothing when there is no jaw or the jaw has no surgical guide data.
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

        public virtual AsyncOperationWatchDog WatchDog
        {
            get { return this.m_WatchDog; }
            set { this.m_WatchDog = value; }
        }

        public virtual event PropertyChangedEventHandler PropertyChanged
        {
            // Synchronized accessors lock on the instance, so concurrent subscribe and unsubscribe
            // calls cannot lose a handler while Combine and Remove build a new delegate.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.mPropertyChanged = (PropertyChangedEventHandler) Delegate.Combine(this.mPropertyChanged, value) ;
                GC.KeepAlive(this);

            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.mPropertyChanged = (PropertyChangedEventHandler) Delegate.Remove(this.mPropertyChanged, value) ;
                GC.KeepAlive(this);
            }
        }

        [SpecialName()] 
        protected virtual void raise_PropertyChanged(object value0 , PropertyChangedEventArgs value1 )
        {
            // Copying to a local means a concurrent remove between the null check and the call
            // cannot leave a null delegate to invoke.
            PropertyChangedEventHandler handler  = this.mPropertyChanged;


            if (handler != null)
            {
                handler(value0,value1);

            }
        }

        /// <summary>
        /// Both branches release bindings and then run the base Dispose with the same flag in a
        /// finally block, so the base class is disposed even if the release throws.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.cleanupBindings();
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
                    this.releaseBindings();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
