/*
 * Base for processors that turn a segmented region of jaw scan data into a tooth mesh. It tracks
 * the current tooth and input part, the margin spline, undo/redo information and a correction
 * backup index. CreateMeshFromSegmentation runs the derived AsyncCreateMeshFromSegmentation on a
 * worker thread, or inline for debugging, under an AsyncOperationWatchDog, and CancelThreads stops
 * that run and clears its state. Metadata key helpers join the derived prefixes with tooth
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.CompilerServices;

using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalConfig;
using DentalHelperLib;
using DentalNesting;

namespace DentalProcessors
{
    public abstract partial class ToothSegmentationProcessor : IProcessor
    {
        private unsafe DeformationData* deformationBackup = null;
        /// <summary>
        /// Both indices start at -1 and so compare equal, meaning no unapplied correction changes
        /// until backupIndex moves.
        /// </summary>
        private int backupIndex = -1;
        private int appliedAtBackupIndex = -1;
        private UndoRedoControlInformation undoRedoInformation;
        private UndoRedoControlInformation m_UndoRedoCorrectionInformation;
        private SplineCurveDrawingInterface m_SegmentMargin;
        private bool m_ChangedSplinePath;
        private bool m_IsCurrentPathSegmented;
        private bool reattached = false;
        private string m_CreateSegmentError;

        protected bool m_disposed = false;
        protected Tooth m_CurrentTooth;
        protected ToothPart m_CurrentInputPart;
        protected Vec3 m_EstimatedMesialAxis = Vec3.NaN;
        protected Scene m_Viewer;
        protected Thread m_Thread;
        protected AsyncOperationWatchDog m_WatchDog;
        /// <summary>
        /// The flag is volatile because the running state is written and read from different
        /// threads.
        /// </summary>
        protected volatile bool m_IsRunning = false;

        public static int TextureId = 2;

        /// <summary>
        /// If setting the flags throws, base disposal runs before the exception is rethrown.
        /// </summary>
        public ToothSegmentationProcessor()
        {
          try
          {
            ModifiesOnlyOnePart = true;
            JawMovementAllowed = false;
            Reattached = false;
          }
          catch 
          {
            base.Dispose(true);
            throw;
          }
        }

        public abstract ToothPart GetGeneratedToothPart(Tooth tooth);
        protected abstract void AsyncCreateMeshFromSegmentation(object obj);

        /// <summary>
        /// Any previous watchdog is disposed and replaced with one of 11 main steps. The error is
        /// cleared, and the current backupIndex is recorded as applied, so
        /// AreUnappliedChangesToCorrectionExisting reports false until the correction changes
        /// again. m_IsRunning is set here but only cleared in CancelThreads.
        /// </summary>
        public virtual void CreateMeshFromSegmentation()
        {
            if (WatchDog != null)
                WatchDog.Dispose();

            m_WatchDog = new AsyncOperationWatchDog();

            m_WatchDog.MainStepCount = 11;

            m_IsRunning = true;
            CreateSegmentError = null;
            appliedAtBackupIndex = backupIndex;

            // The debug setting runs the work synchronously on the calling thread and leaves
            // m_Thread untouched; otherwise a named thread receives this instance as its argument.
            if (Config.ApplicationSettings.ProvisionalCrownNoThreadsForDebugging) 
            {
                AsyncCreateMeshFromSegmentation(this);                
            }
            else 
            {
                m_Thread = new Thread(AsyncCreateMeshFromSegmentation);
                m_Thread.Name = "ToothSegmentationProcessor";
                m_Thread.Start(this);
            }

        }

        /// <summary>
        /// Cancellation is requested and the worker joined only when a run is flagged and a thread
        /// exists; Join blocks the caller until the worker returns. The thread and watchdog are
        /// then always cleared, so a repeated call finds nulls and just resets the flag.
        /// </summary>
        public virtual void CancelThreads()
        {
            if (IsRunning && m_Thread != null)
            {
                if (m_WatchDog != null)
                    m_WatchDog.CancelAsync();

                m_Thread.Join();
            }

            m_Thread = null;

            if (m_WatchDog != null)
                m_WatchDog.Dispose();

            m_WatchDog = null;

            m_IsRunning = false;
        }
        public virtual UndoRedoControlInformation UndoRedoInformation
        {
            get { return undoRedoInformation; }
            set { undoRedoInformation = value; }
        }

        public virtual UndoRedoControlInformation UndoRedoCorrectionInformation
        {
            get { return m_UndoRedoCorrectionInformation; }
            set { m_UndoRedoCorrectionInformation = value; }
        }
        public virtual SplineCurveDrawingInterface SegmentMargin
        {
            get { return m_SegmentMargin; }
            set { m_SegmentMargin = value; }
        }
        public virtual bool ChangedSplinePath
        {
            get { return m_ChangedSplinePath; }
            set { m_ChangedSplinePath = value; }
        }
        public virtual bool IsCurrentPathSegmented
        {
            get { return m_IsCurrentPathSegmented; }
            set { m_IsCurrentPathSegmented = value; }
        }

        public virtual ToothPart CurrentInputPart
        {
            get { return m_CurrentInputPart; }
        }

        public virtual bool IsRunning
        {
            get { return m_IsRunning; }
        }

        public virtual Tooth CurrentTooth
        {
            get { return m_CurrentTooth; }
        }

        public virtual ToothPart GeneratedToothPart
        {
            // CurrentTooth is passed as is, so before a tooth is chosen the derived class receives
            // null.
            get { return GetGeneratedToothPart(CurrentTooth); }
        }

        public bool Reattached
        {
            get { return reattached; }
            set { reattached = value; }
        }

        public AsyncOperationWatchDog WatchDog
        {
            get { return m_WatchDog; }
        }

        public virtual string CreateSegmentError
        {
            get { return m_CreateSegmentError; }
            set { m_CreateSegmentError = value; }
        }
        public static ToothPartTypeCollection InputPartTypes
        {
            get { return ToothPartTypeCollection.ScanDataOfJaw; }
        }
        public virtual ToothPartTypeCollection InitialVisibileTypes
        {
            get
            {
                // The set holds the input parts, the modified parts and the prepared tooth with
                // gingiva; for the model processor that is jaw scan data, the output type and
                // PreparedToothWithGingival.
                var vis = GetInputParts().Join((IEnumerable<ToothPartType>)GetModifiedParts()).Join(ToothPartType.PreparedToothWithGingival);
                GC.KeepAlive(this);
                return vis;
            }
        }
        /// <summary>
        /// Nothing changes without an input part. Otherwise every jaw part is shown only if it
        /// belongs to the current tooth and its type is in the visible set, and all others are
        /// hidden.
        /// </summary>
        public virtual void SetInitialPartVisibility()
        {
            if (CurrentInputPart != null)
            {
                var vis = InitialVisibileTypes;
                foreach (var p in GetJaw().AllParts)
                {
                    ((ViewerObject)p).Visible = p.Teeth.Contains(CurrentTooth) && ((List<ToothPartType>)vis).Contains(p.PartType);
                }
            }
        }
        public virtual bool AdjustGeneratedMeshToMargin()
        {
            return false;
        }
        public virtual void UpdateDeformationWeights()
        {
            SetWeightFromFeatureLabel();
        }
        public bool AreUnappliedChangesToCorrectionExisting()
        {
            // True when backupIndex has moved since the last CreateMeshFromSegmentation call; for
            // example, backupIndex 3 against an applied index of 2 means unapplied changes.
            return backupIndex != appliedAtBackupIndex;
        }
        /// <summary>
        /// Order of choice: the only tooth, then the first tooth the processor has not used, then
        /// the first without a generated part, else the first. At least one applicable tooth is
        /// required.
        /// </summary>
        protected virtual Tooth BestApplicableTooth()
        {
            Tooth firstTooth = ApplicableTeeth[0];

            if (ApplicableTeeth.Count == 1) return firstTooth;

            foreach (var tooth in ApplicableTeeth)
                if (!ProcessorWasUsed(tooth)) return tooth;

            foreach (var tooth in ApplicableTeeth)
                if (GetGeneratedToothPart(tooth) == null) return tooth;

            return firstTooth;
        }
        protected string CorrectionMetaDataKeyForCurrentTooth()
        {
            // Prefix plus the current tooth number; CurrentTooth must be set.
            string result = CorrectionMetaDataKey + CurrentTooth.ToothNumber;
            GC.KeepAlive(this);
            return result;
        }
        protected string WasUsedMetaDataKeyForTooth(int toothNumber)
        {
            string result = WasUsedMetaDataKey + toothNumber;
            GC.KeepAlive(this);
            return result;
        }
        protected abstract string CorrectionMetaDataKey { get; }
        protected abstract string WasUsedMetaDataKey { get; }
        /// <summary>
        /// With disposing true, base disposal runs in finally even if ReleaseResources throws; the
        /// finalizer path only calls base disposal with false.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    ReleaseResources();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
