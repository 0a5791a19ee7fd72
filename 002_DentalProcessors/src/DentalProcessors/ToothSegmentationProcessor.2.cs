/*
 * Base for processors that segment a tooth from jaw scan data and build a mesh from it, holding
 * per-tooth editing state such as the margin spline, undo and redo information, and backup
 * indices. CreateMeshFromSegmentation replaces the watchdog, clears the error, records the backup
 * index it applies, then runs the subclass's AsyncCreateMeshFromSegmentation on a new thread or,
 * under a debug setting, inline. CancelThreads requests cancellation, waits for that thread and
 * disposes the watchdog. Subclasses supply the generated part and the metadata key prefixes, which
 * get a tooth number appended.
 */
using System;
using DentalBaseDotNet;
using DentalBase;
using DentalData;
using System.Threading;
using DentalHelperLib;

namespace DentalProcessors
{
    public unsafe abstract partial class ToothSegmentationProcessor : IProcessor
    {
        private aqm* deformationBackup;

        /// <summary>
        /// Both indices start at -1, so AreUnappliedChangesToCorrectionExisting reports false until
        /// backupIndex moves.
        /// </summary>
        private int backupIndex;

        private int appliedAtBackupIndex;

        private UndoRedoControlInformation undoRedoInformation;

        private UndoRedoControlInformation undoRedoCorrectionInformation;

        private SplineCurveDrawingInterface segmentMargin;

        private bool changedSplinePath;

        private bool isCurrentPathSegmented;

        private bool reattached;

        private string createSegmentError;

        protected bool m_disposed;

        public static int TextureId = 2;

        protected Tooth m_CurrentTooth;

        protected ToothPart m_CurrentInputPart;

        /// <summary>
        /// NaN until an estimate is stored.
        /// </summary>
        protected Vec3 m_EstimatedMesialAxis;

        protected Scene m_Viewer;

        protected Thread m_Thread;

        protected AsyncOperationWatchDog m_WatchDog;

        /// <summary>
        /// Volatile because CreateMeshFromSegmentation sets it while a worker thread may also read
        /// it.
        /// </summary>
        protected volatile bool m_IsRunning;

        public ToothSegmentationProcessor()
        {
            this.deformationBackup = null;
            this.backupIndex = -1;
            this.appliedAtBackupIndex = -1;
            this.m_disposed = false;
            this.m_EstimatedMesialAxis = Vec3.NaN;
            this.m_IsRunning = false;
            // flag turns true only after setup completes; if setup throws, the finally block
            // disposes the base object.
            bool flag = false;
            try
            {
                base.ModifiesOnlyOnePart = true;
                base.JawMovementAllowed = false;
                this.Reattached = false;
                flag = true;
            }
            finally
            {
                if (!flag)
                {
                    base.Dispose(true);
                }
            }
        }

        public abstract ToothPart GetGeneratedToothPart(Tooth tooth);

        protected abstract void AsyncCreateMeshFromSegmentation(object obj);

        protected abstract string CorrectionMetaDataKey { get; }

        protected abstract string WasUsedMetaDataKey { get; }

        public virtual void CreateMeshFromSegmentation()
        {
            // Any earlier watchdog is disposed before being replaced.
            if (this.m_WatchDog != null)
            {
                this.m_WatchDog.Dispose();
            }
            this.m_WatchDog = new AsyncOperationWatchDog();
            this.m_WatchDog.MainStepCount = 11;
            this.m_IsRunning = true;
            this.CreateSegmentError = null;
            // Records which backup index this run applies; a later correction that moves
            // backupIndex makes the two differ again.
            this.appliedAtBackupIndex = this.backupIndex;
            // The debug setting runs the work synchronously on the caller's thread, and m_Thread
            // keeps its old value.
            if (Config.ApplicationSettings.ProvisionalCrownNoThreadsForDebugging)
            {
                this.AsyncCreateMeshFromSegmentation(this);
                return;
            }
            // The thread receives this processor as its start argument.
            this.m_Thread = new Thread(this.AsyncCreateMeshFromSegmentation);
            this.m_Thread.Name = "ToothSegmentationProcessor";
            this.m_Thread.Start(this);
        }

        public virtual void CancelThreads()
        {
            // Cancellation is requested before Join, which blocks the caller until the worker
            // returns.
            if (this.IsRunning && this.m_Thread != null)
            {
                if (this.m_WatchDog != null)
                {
                    this.m_WatchDog.CancelAsync();
                }
                this.m_Thread.Join();
            }
            // The fields are reset even when nothing ran, so a call with no active thread only
            // clears state.
            this.m_Thread = null;
            if (this.m_WatchDog != null)
            {
                this.m_WatchDog.Dispose();
            }
            this.m_WatchDog = null;
            this.m_IsRunning = false;
        }

        public virtual UndoRedoControlInformation UndoRedoInformation
        {
            get
            {
                return this.undoRedoInformation;
            }
            set
            {
                this.undoRedoInformation = value;
            }
        }

        public virtual UndoRedoControlInformation UndoRedoCorrectionInformation
        {
            get
            {
                return this.undoRedoCorrectionInformation;
            }
            set
            {
                this.undoRedoCorrectionInformation = value;
            }
        }

        public virtual SplineCurveDrawingInterface SegmentMargin
        {
            get
            {
                return this.segmentMargin;
            }
            set
            {
                this.segmentMargin = value;
            }
        }

        public virtual bool ChangedSplinePath
        {
            get
            {
                return this.changedSplinePath;
            }
            set
            {
                this.changedSplinePath = value;
            }
        }

        public virtual bool IsCurrentPathSegmented
        {
            get
            {
                return this.isCurrentPathSegmented;
            }
            set
            {
                this.isCurrentPathSegmented = value;
            }
        }

        public virtual ToothPart CurrentInputPart => this.m_CurrentInputPart;

        public virtual bool IsRunning => this.m_IsRunning;

        public virtual Tooth CurrentTooth => this.m_CurrentTooth;

        public virtual ToothPart GeneratedToothPart => this.GetGeneratedToothPart(this.CurrentTooth);

        public bool Reattached
        {
            get
            {
                return this.reattached;
            }
            set
            {
                this.reattached = value;
            }
        }

        public AsyncOperationWatchDog WatchDog => this.m_WatchDog;

        public virtual string CreateSegmentError
        {
            get
            {
                return this.createSegmentError;
            }
            set
            {
                this.createSegmentError = value;
            }
        }

        public static ToothPartTypeCollection InputPartTypes => ToothPartTypeCollection.ScanDataOfJaw;

        public virtual ToothPartTypeCollection InitialVisibileTypes => this.GetInputParts().Join(this.GetModifiedParts())
                    .Join(ToothPartType.SpecialVisualization);

        public virtual void SetInitialPartVisibility()
        {
            // Nothing changes without an input part; otherwise each jaw part is shown only if it
            // belongs to the current tooth and its type is in the initial set, and every other
            // part is hidden.
            if (this.CurrentInputPart != null)
            {
                ToothPartTypeCollection initialVisibileTypes = this.InitialVisibileTypes;
                foreach (ToothPart allPart in this.GetJaw().AllParts)
                {
                    allPart.Visible = allPart.Teeth.Contains(this.CurrentTooth) && initialVisibileTypes.Contains(allPart.PartType);
                }
            }
        }

        public virtual bool AdjustGeneratedMeshToMargin()
        {
            return false;
        }

        public virtual void UpdateDeformationWeights()
        {
            this.SetWeightFromFeatureLabel();
        }

        public bool AreUnappliedChangesToCorrectionExisting()
        {
            // Unequal indices mean corrections were made after the last CreateMeshFromSegmentation
            // call.
            return this.appliedAtBackupIndex != this.backupIndex;
        }

        protected virtual Tooth BestApplicableTooth()
        {
            // With one tooth it is returned directly; otherwise the first unused tooth wins, then
            // the first without a generated part, and failing both the first tooth.
            Tooth result = this.ApplicableTeeth[0];
            if (this.ApplicableTeeth.Count != 1)
            {
                foreach (Tooth applicableTeeth in this.ApplicableTeeth)
                {
                    if (!this.ProcessorWasUsed(applicableTeeth))
                    {
                        return applicableTeeth;
                    }
                }
                foreach (Tooth applicableTeeth2 in this.ApplicableTeeth)
                {
                    if (this.GetGeneratedToothPart(applicableTeeth2) == null)
                    {
                        return applicableTeeth2;
                    }
                }
            }
            return result;
        }

        protected string CorrectionMetaDataKeyForCurrentTooth()
        {
            // The prefix plus the current tooth number, e.g. prefix "X_" and tooth 21 give "X_21".
            return this.CorrectionMetaDataKey + this.CurrentTooth.ToothNumber;
        }

        protected string WasUsedMetaDataKeyForTooth(int toothNumber)
        {
            return this.WasUsedMetaDataKey + toothNumber;
        }

        protected override void Dispose(bool disposing)
        {
            // When disposing, asds runs first and base.Dispose(true) runs even if asds throws; the
            // finalizer path only calls base.Dispose(false).
            if (disposing)
            {
                try
                {
                    asds();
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
