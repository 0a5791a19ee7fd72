// Stand-in for the CAD host's processor base class (DentalHelperLib.IProcessor); not the host's code.
// The host creates a processor by its class name, asks its licence (DongleModuleCheckDirect, else
// m_DongleModuleID against the activated modules), finds the applicable teeth, calls PrepareAction
// and FinalizeAction, and UndoAction to take a step back. The host never calls FinalizeActionForTooth
// itself: the base's FinalizeAction calls it for each applicable tooth (once per modified part, for
// its first applicable tooth, when the step sets FinalizeActionForToothCallOnlyOncePerFirstApplicableToothOfModifiedPart),
// so a step that overrides FinalizeAction calls base.FinalizeAction() (e.g. after its question) or finalizes its teeth itself
// (FinalizeActionForJaw, RunOnTeeth with LaunchFinalizeActionForTooth). This base gives the plain default of each step: a tooth is applicable when it has the
// required parts (by default the input parts) and reconstruction type; PrepareAction stores a backup of the applicable teeth's
// parts, meshes and placements, reconstruction types (and removed ones), axes and the construction
// parameters the step declares as modified, and UndoAction puts them back.
using System;
using System.Collections.Generic;
using System.Linq;
using DentalData;

namespace DentalHelperLib
{
    public class IProcessor : IDisposable
    {
        /// <summary>Priority of a processor that the wizard should offer first.</summary>
        public const int HighPriority = 100;

        /// <summary>Full name of the processor's control, or null when it has none.</summary>
        public string ControlTypeName;

        /// <summary>The licence module this processor needs; 0 when it needs none.</summary>
        public uint m_DongleModuleID;

        public bool AllowZeroToothNumber;

        public bool MultithreadAction = true;

        public bool ModifiesOnlyOnePart = true;

        public bool JawMovementAllowed = true;

        public bool? ForceContinueWithOtherJawInWizardIfNotDoneYetAndApplicable = true;

        public List<Tooth> ApplicableTeeth = new List<Tooth>();

        /// <summary>The errors of the current run (a fresh, empty one after ProcessorExceptionReset).</summary>
        public ToothProcessorException ProcessorException = new ToothProcessorException();

        private List<ToothBackup> m_UndoActionBackup;

        private readonly List<KeyValuePair<ToothPart, OnToothPartChangedEventArgs>> m_QueuedToothPartMeshModifiedEvents = new List<KeyValuePair<ToothPart, OnToothPartChangedEventArgs>>();

        /// <summary>The mesh-modified events that the processor queued, in order; the host raises them after the step.</summary>
        public IReadOnlyList<KeyValuePair<ToothPart, OnToothPartChangedEventArgs>> QueuedToothPartMeshModifiedEvents => m_QueuedToothPartMeshModifiedEvents;

        /// <summary>The processor's own licence answer: null leaves it to m_DongleModuleID.</summary>
        public virtual bool? DongleModuleCheckDirect(HashSet<int> activatedModules)
        {
            return null;
        }

        public virtual ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection();
        }

        public virtual ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection();
        }

        /// <summary>The parts a tooth must hold one of: the step's input parts unless the step names its own (or none).</summary>
        public virtual ToothPartTypeCollection GetRequiredParts()
        {
            return GetInputParts();
        }

        public virtual ToothPartTypeCollection GetForbiddenParts()
        {
            return new ToothPartTypeCollection();
        }

        public virtual ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return new ReconstructionTypeCollection();
        }

        public virtual ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return new ReconstructionTypeCollection();
        }

        public virtual ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection();
        }

        /// <summary>
        /// A tooth is applicable when its number is valid (or 0 is allowed), its reconstruction type
        /// is required (if any is) and not forbidden, so is its implant type, it holds a required part (if any is; by
        /// default the input parts) and no forbidden part.
        /// </summary>
        public virtual bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            return IsApplicableToothWhenTheProcessorDoesNotKnow(t);
        }

        public virtual List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            var result = new List<Tooth>();
            foreach (Tooth t in tryTeeth)
            {
                bool? applicable = IsApplicableTooth(t, tryTeeth, ref priority);
                if (applicable == true || applicable == null && IsApplicableToothWhenTheProcessorDoesNotKnow(t))
                    result.Add(t);
            }
            return result;
        }

        public Jaw GetJaw()
        {
            return ApplicableTeeth.Count > 0 ? ApplicableTeeth[0].Jaw : null;
        }

        public Scene GetScene()
        {
            return GetJaw()?.Scene;
        }

        /// <summary>The first part of the tooth of a type this processor modifies, or null.</summary>
        public virtual ToothPart GetPartToModify(Tooth t)
        {
            ToothPartTypeCollection modified = GetModifiedParts();
            return t.Parts.FirstOrDefault(p => modified.Contains(p.PartType) && IgnoreExistingPartToModifyInstance(p) != true);
        }

        public virtual void PrepareAction()
        {
            UndoActionStoreBackup(false);
            foreach (Tooth t in ApplicableTeeth.ToList())
                PrepareActionForTooth(t);
        }

        public virtual void FinalizeActionForTooth(Tooth t)
        {
        }

        public virtual void FinalizeAction()
        {
            var finalizedParts = new HashSet<ToothPart>();
            foreach (Tooth t in ApplicableTeeth.ToList())
            {
                ToothPart part = FinalizeActionForToothCallOnlyOncePerFirstApplicableToothOfModifiedPart ? GetPartToModify(t) : null;
                if (part == null || finalizedParts.Add(part))
                    FinalizeActionForTooth(t);
            }
        }

        /// <summary>Stores the parts (with copies of their meshes) of the applicable teeth, unless a backup exists and is kept.</summary>
        public virtual unsafe void UndoActionStoreBackup(bool overWriteExisting)
        {
            if (IsTemporaryProcessorSoDontStoreBackupsAtAll || (m_UndoActionBackup != null && !overWriteExisting))
                return;
            DisposeUndoActionBackup();
            m_UndoActionBackup = ApplicableTeeth.Select(t => new ToothBackup(t, GetModifiedConstructionParameters())).ToList();
        }

        /// <summary>Puts the applicable teeth's parts, types, file names, meshes and placements, the teeth's reconstruction types, removed reconstruction types, axes and the step's declared construction parameters back as the backup holds them.</summary>
        public virtual void UndoAction()
        {
            if (m_UndoActionBackup == null)
                return;
            foreach (ToothBackup backup in m_UndoActionBackup)
                backup.Restore();
        }

        /// <summary>Puts the parts of the given types back as the backup holds them: parts of these types the step made are taken off, backed-up ones come back with their file names and meshes.</summary>
        public void UndoAction(ToothPartTypeCollection types)
        {
            if (m_UndoActionBackup == null)
                return;
            foreach (ToothBackup backup in m_UndoActionBackup)
                backup.Restore(types);
        }

        /// <summary>Puts the part's mesh and placement back as the backup holds them (nothing when no backup holds the part).</summary>
        public void UndoAction(ToothPart part)
        {
            if (m_UndoActionBackup == null)
                return;
            foreach (ToothBackup backup in m_UndoActionBackup)
                if (backup.Holds(part))
                {
                    backup.RestoreMesh(part);
                    return;
                }
        }

        public void ProcessorExceptionReset()
        {
            ProcessorException = new ToothProcessorException();
        }

        public void EnqueueToothPartMeshModifiedEvent(ToothPart part, OnToothPartChangedEventArgs args)
        {
            m_QueuedToothPartMeshModifiedEvents.Add(new KeyValuePair<ToothPart, OnToothPartChangedEventArgs>(part, args));
        }

        public virtual bool? GetAutoAcceptOnWizardClose()
        {
            return null;
        }

        public virtual bool SetJawNeedSaveSceneFlagAfterAccept { get; set; } = true;

        public virtual bool IsAvailableInImplantPlanning => false;

        public virtual bool IsAvailableInSurgicalGuideStandaloneMode => false;

        private void DisposeUndoActionBackup()
        {
            if (m_UndoActionBackup == null)
                return;
            foreach (ToothBackup backup in m_UndoActionBackup)
                backup.Dispose();
            m_UndoActionBackup = null;
        }

        protected virtual void Dispose(bool disposing)
        {
            foreach (ToothPart part in m_PartsToDisposeWithProcessor)
            {
                if (part.Teeth.Count == 0 && !UndoActionBackupHolds(part) && !part.IsDisposedViewerObject)
                    part.Dispose();
            }
            m_PartsToDisposeWithProcessor.Clear();
            DisposeUndoActionBackup();
        }

        public void Dispose()
        {
            WasDisposed = true;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>A tooth's parts as they were, with their types and file names, copies of their meshes and their placements; the tooth's reconstruction type, removed reconstruction type, axes and the given construction parameters.</summary>
        private sealed unsafe class ToothBackup : IDisposable
        {
            private readonly Tooth m_Tooth;
            private readonly List<ToothPart> m_Parts;
            private readonly List<ToothPartType> m_Types;
            private readonly List<string> m_FileNames;
            private readonly List<IntPtr> m_Meshes;
            private readonly List<DentalBaseDotNet.Matrix4> m_Matrices;
            private readonly ReconstructionType m_ReconstructionType;
            private readonly ReconstructionType? m_RemovedReconstructionType;
            private readonly DentalBaseDotNet.Vec3[] m_Axes;
            private readonly Dictionary<ConstructionParam, double?> m_Params;

            public ToothBackup(Tooth tooth, ConstructionParamCollection parameters)
            {
                m_Tooth = tooth;
                m_Parts = tooth.Parts.ToList();
                m_Types = m_Parts.Select(p => p.PartType).ToList();
                m_FileNames = m_Parts.Select(p => p.FileName).ToList();
                m_Meshes = m_Parts.Select(p => (IntPtr)DentalBase.IMesh.Copy(p.GetMesh())).ToList();
                m_Matrices = m_Parts.Select(p => p.MatrixToWorld).ToList();
                m_ReconstructionType = tooth.ReconstructionType;
                m_RemovedReconstructionType = tooth.RemovedReconstructionType;
                m_Axes = new[] { tooth.AxisInsertion, tooth.AxisAbutmentTop, tooth.AxisOcclusal, tooth.AxisEndoCrownPost, tooth.AxisHybridCrownBottom, tooth.AxisMesial, tooth.AxisBuccal, tooth.AxisTelescope };
                m_Params = (parameters ?? new ConstructionParamCollection()).Distinct().ToDictionary(p => p, tooth.GetConstructionParamOrNullIfNotDefined);
            }

            public void Restore()
            {
                foreach (ToothPart part in m_Tooth.Parts.ToArray())
                {
                    if (!m_Parts.Contains(part))
                        m_Tooth.RemovePart(part);
                }
                for (int i = 0; i < m_Parts.Count; i++)
                {
                    m_Tooth.AddPart(m_Parts[i]);
                    m_Parts[i].PartType = m_Types[i];
                    m_Parts[i].FileName = m_FileNames[i];
                    RestoreMesh(m_Parts[i]);
                }
                m_Tooth.ReconstructionType = m_ReconstructionType;
                m_Tooth.RemovedReconstructionType = m_RemovedReconstructionType;
                m_Tooth.AxisInsertion = m_Axes[0];
                m_Tooth.AxisAbutmentTop = m_Axes[1];
                m_Tooth.AxisOcclusal = m_Axes[2];
                m_Tooth.AxisEndoCrownPost = m_Axes[3];
                m_Tooth.AxisHybridCrownBottom = m_Axes[4];
                m_Tooth.AxisMesial = m_Axes[5];
                m_Tooth.AxisBuccal = m_Axes[6];
                m_Tooth.AxisTelescope = m_Axes[7];
                foreach (KeyValuePair<ConstructionParam, double?> param in m_Params)
                    m_Tooth.SetConstructionParam(param.Key, param.Value);
            }

            public void Restore(ToothPartTypeCollection types)
            {
                foreach (ToothPart part in m_Tooth.Parts.ToArray())
                {
                    if (types.Contains(part.PartType) && !m_Parts.Contains(part))
                        m_Tooth.RemovePart(part);
                }
                for (int i = 0; i < m_Parts.Count; i++)
                {
                    if (!types.Contains(m_Types[i]))
                        continue;
                    m_Tooth.AddPart(m_Parts[i]);
                    m_Parts[i].PartType = m_Types[i];
                    m_Parts[i].FileName = m_FileNames[i];
                    RestoreMesh(m_Parts[i]);
                }
            }

            public List<ToothPart> Parts => m_Parts;

            public void RestoreMesh(ToothPart part)
            {
                part.SetMesh(DentalBase.IMesh.Copy((DentalBase.IMesh*)m_Meshes[m_Parts.IndexOf(part)]));
                part.MatrixToWorld = m_Matrices[m_Parts.IndexOf(part)];
            }

            public void Dispose()
            {
                foreach (IntPtr mesh in m_Meshes)
                    DentalBase.IMesh.Release((DentalBase.IMesh*)mesh);
                m_Meshes.Clear();
            }

            public Tooth Tooth => m_Tooth;

            /// <summary>Whether the backup holds the part (the very object).</summary>
            public bool Holds(ToothPart part) => m_Parts.Contains(part);

            /// <summary>The parts the backup holds that were of the type when it was stored.</summary>
            public IEnumerable<ToothPart> PartsOfType(ToothPartType type) => m_Parts.Where((p, i) => m_Types[i] == type);
        }

        /// <summary>
        /// The host's default answer (IsApplicableTooth's, and for a tooth the processor answers null for, "don't know"):
        /// the rule on number, types and parts; none for a step that names no input part types (null).
        /// </summary>
        private bool IsApplicableToothWhenTheProcessorDoesNotKnow(Tooth t)
        {
            return IsApplicableToothByDefault(t) && GetInputParts() != null;
        }

        /// <summary>The default rule of IsApplicableTooth on the tooth's number, types and required and forbidden parts.</summary>
        private bool IsApplicableToothByDefault(Tooth t)
        {
            if (t.ToothNumber == 0 && !AllowZeroToothNumber)
                return false;
            ReconstructionTypeCollection required = GetRequiredReconstructionType();
            if (required?.Count > 0 && !required.Contains(t.ReconstructionType))
                return false;
            if (GetForbiddenReconstructionType()?.Contains(t.ReconstructionType) == true)
                return false;
            ImplantTypeCollection requiredImplants = GetRequiredImplantTypes();
            if ((requiredImplants?.Count > 0 && !requiredImplants.Contains(t.ImplantType)) || GetForbiddenImplantTypes()?.Contains(t.ImplantType) == true)
                return false;
            ToothPartTypeCollection requiredParts = GetRequiredParts();
            if (requiredParts?.Count > 0 && t.GetPartByType(requiredParts) == null)
                return false;
            if (t.GetPartByType(GetForbiddenParts()) != null)
                return false;
            return true;
        }

        /// <summary>Where the user started the step (the part clicked), or null.</summary>
        public DentalBaseDotNet.ObjectPartInfo StartLocationInfo;

        /// <summary>Set while the wizard asks for the applicable teeth; null when nobody said.</summary>
        public bool? CalculateApplicableTeethForWizard;

        /// <summary>What the processor's undo needs besides the parts' meshes: the processors-used marks.</summary>
        public ProcessorUndoBackup UndoActionBackup => m_ProcessorUndoBackup ?? (m_ProcessorUndoBackup = new ProcessorUndoBackup(this));

        /// <summary>Logs that the step is being prepared (to the trace).</summary>
        public void LogPrepareActionCall()
        {
            System.Diagnostics.Trace.WriteLine(GetType().Name + ".PrepareAction");
        }

        /// <summary>Whether attaching this processor again would first undo it; null leaves it to the host.</summary>
        public virtual bool? WouldReattachExistingProcessorCallUndoAction()
        {
            return null;
        }

        public virtual ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            return new ToothPartTypeCollection();
        }

        /// <summary>The parts of the input types on the applicable teeth, each once.</summary>
        public List<ToothPart> GetAllPartsForInput(bool showErrorMessageWhenFails = false)
        {
            return ApplicableTeeth.SelectMany(GetAllPartsForInput).Distinct().ToList();
        }

        /// <summary>The tooth's parts of the input types.</summary>
        public List<ToothPart> GetAllPartsForInput(Tooth t)
        {
            return t.GetAllPartsByType(GetInputParts());
        }

        /// <summary>The parts of the modified types on the applicable teeth, each once.</summary>
        public virtual List<ToothPart> GetAllPartsToModify(bool showErrorMessageWhenFails)
        {
            ToothPartTypeCollection types = GetModifiedParts();
            return ApplicableTeeth.SelectMany(t => t.GetAllPartsByType(types)).Distinct().ToList();
        }

        /// <summary>When set, GetAllPartsForInput also finds parts that are held only in this processor's backup.</summary>
        public bool _GetPartForInputShouldIncludePartsFromCurrentProcessorBackup;

        /// <summary>When set, GetAllPartsToModify also finds parts that are held only in this processor's backup.</summary>
        public bool _GetPartToModifyShouldIncludePartsFromCurrentProcessorBackup;

        /// <summary>The step needs the user (it cannot run unattended).</summary>
        public bool InteractivityRequired;

        public ProcessorAsyncSettings AsyncSettings { get; } = new ProcessorAsyncSettings();

        /// <summary>The parts to modify together with the parts of the indirectly modified types on the applicable teeth, each once.</summary>
        public List<ToothPart> GetAllPartsToModifyIncludingGetModifiedPartsIndirectly()
        {
            ToothPartTypeCollection indirect = GetModifiedPartsIndirectly();
            return GetAllPartsToModify(false).Concat(ApplicableTeeth.SelectMany(t => t.GetAllPartsByType(indirect))).Distinct().ToList();
        }

        /// <summary>Brings the colours and textures of the parts to modify into the form merging keeps; the stand-in's meshes carry none.</summary>
        public void PrepareColorsAndTexturesForMerging()
        {
        }

        /// <summary>Clears what the user marked with the brush on the step's parts; the stand-in draws no marks.</summary>
        public void MarkNone()
        {
        }

        /// <summary>The implant types a tooth must have (none: any).</summary>
        public virtual ImplantTypeCollection GetRequiredImplantTypes()
        {
            return new ImplantTypeCollection();
        }

        /// <summary>The implant types a tooth must not have.</summary>
        public virtual ImplantTypeCollection GetForbiddenImplantTypes()
        {
            return new ImplantTypeCollection();
        }

        /// <summary>Whether the step may work on several dies of one tooth at once.</summary>
        public bool AllowMultiDie = true;

        /// <summary>The licence question for a module: handed on to DongleChecks, which refuses.</summary>
        public static bool DongleActivatorCheckSyncT(uint moduleId, uint flags)
        {
            return DongleChecks.DongleActivatorCheckSyncT((int)moduleId, (int)flags);
        }

        /// <summary>A processor that another one runs for a moment stores no undo backup.</summary>
        public bool IsTemporaryProcessorSoDontStoreBackupsAtAll;

        /// <summary>The teeth the processor works on (its applicable teeth).</summary>
        public List<Tooth> Teeth
        {
            get { return ApplicableTeeth; }
            set { ApplicableTeeth = value; }
        }

        /// <summary>The first part of the tooth of a type this processor reads, or null.</summary>
        public virtual ToothPart GetPartForInput(Tooth t)
        {
            ToothPartTypeCollection input = GetInputParts();
            return input == null ? null : t.GetPartByType(input);
        }

        /// <summary>Called by PrepareAction for each applicable tooth.</summary>
        public virtual void PrepareActionForTooth(Tooth t)
        {
        }

        /// <summary>Called while the processor's control changes a setting between prepare and finalize.</summary>
        public virtual void UpdateAction()
        {
        }

        /// <summary>Maps a base parameter to the derived processor's own one that stands for it; null when there is none.</summary>
        public virtual IReadOnlyDictionary<ConstructionParam, ConstructionParam> DerivedProcessorConstructionParamDictionary => null;

        /// <summary>Adds the tooth to the undo backup unless it holds it already.</summary>
        public void UndoActionStoreBackupForAdditionalPartInExistingToothBackup(Tooth t, ToothPart part)
        {
            UndoActionStoreBackupForAdditionalPartInExistingToothBackup(t, part, false);
        }

        /// <summary>
        /// Makes sure the undo backup holds the tooth (with every part, its type and a copy of its
        /// mesh), so a part changed outside the modified parts is put back too.
        /// </summary>
        public void UndoActionStoreBackupForAdditionalPartInExistingToothBackup(Tooth t, ToothPart part, bool overWriteExisting)
        {
            if (IsTemporaryProcessorSoDontStoreBackupsAtAll || part == null)
                return;
            if (m_UndoActionBackup == null)
                m_UndoActionBackup = new List<ToothBackup>();
            ToothBackup existing = m_UndoActionBackup.FirstOrDefault(b => b.Tooth == t);
            if (existing != null && !overWriteExisting)
                return;
            if (existing != null)
            {
                existing.Dispose();
                m_UndoActionBackup.Remove(existing);
            }
            m_UndoActionBackup.Add(new ToothBackup(t, GetModifiedConstructionParameters()));
        }

        /// <summary>
        /// Runs the function on the calling thread: no window whose hang detection could fire is
        /// open here, so the caller does the work itself (false).
        /// </summary>
        public bool TryRunFunctionWithArgumentsAvoidWindowsHangDetection<T>(Action<T> function, T argument)
        {
            return false;
        }

        /// <summary>Sets the construction parameter on each of the teeth.</summary>
        public void SetCommonParameterForTeeth(List<Tooth> teeth, ConstructionParam param, double value)
        {
            foreach (Tooth t in teeth)
                t.SetConstructionParam(param, value);
        }

        /// <summary>What the host does when the step is accepted: the parts to modify are marked as worked on by this processor.</summary>
        public virtual void MarkProcessorUsed()
        {
            foreach (ToothPart part in GetAllPartsToModify(false))
                part.SetProcessorsUsed(GetType());
        }

        /// <summary>Whether other components (in the background) may add parts while this step runs.</summary>
        public bool AddingPartsByOtherBackgroundComponentsIsAllowed = true;

        /// <summary>The wizard offers the step only at high priority or when exactly one tooth is applicable.</summary>
        public bool ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable;

        /// <summary>The tooth's parts of the input types (the flag asks the host to report when there are none).</summary>
        public List<ToothPart> GetAllPartsForInput(Tooth t, bool showErrorMessageWhenFails)
        {
            return t.GetAllPartsByType(GetInputParts());
        }

        /// <summary>Whether the step applies to where the user started it; null leaves it to the applicable teeth.</summary>
        public virtual bool? IsAdvancedApplicableForCurrentStartLocationInfo(List<Tooth> tryTeeth)
        {
            return null;
        }

        public void SetCommonParameterForApplicableTeeth(ConstructionParam param, double value)
        {
            foreach (Tooth t in ApplicableTeeth)
                t.SetConstructionParam(param, value);
        }

        /// <summary>Runs the action for each tooth on parallel threads (as many as the machine has).</summary>
        public static void RunOnTeeth(List<Tooth> teeth, System.Threading.ParameterizedThreadStart action)
        {
            RunOnTeeth(teeth, action, 0);
        }

        /// <summary>The answer of a step that applies to no tooth: an empty list.</summary>
        protected List<Tooth> GetNoApplicableTeethList()
        {
            return new List<Tooth>();
        }

        /// <summary>Runs the action for each tooth: one after another with numThreads 1, else on parallel threads (as many as numThreads, or as the machine has when it is not positive).</summary>
        public static void RunOnTeeth(List<Tooth> teeth, System.Threading.ParameterizedThreadStart action, int numThreads)
        {
            if (numThreads == 1)
            {
                foreach (Tooth t in teeth)
                    action(t);
                return;
            }
            var options = new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = numThreads > 0 ? numThreads : Environment.ProcessorCount };
            System.Threading.Tasks.Parallel.ForEach(teeth, options, t => action(t));
        }

        /// <summary>Brings one applicable tooth up to date with the control's current settings (the control calls it between prepare and finalize).</summary>
        public virtual void UpdateActionForTooth(Tooth t)
        {
        }

        /// <summary>Whether the DICOM data is an input of the step; null when the step does not say.</summary>
        public virtual bool? DicomDataIsInputPart => null;

        /// <summary>Whether the processor's licence module (m_DongleModuleID) is missing: always here; the missing
        /// licence is reported when asked to show it.</summary>
        public bool DongleSelfCheck(bool showMessage)
        {
            bool missing = !DongleChecks.DongleActivatorCheckSyncT((int)m_DongleModuleID, 0);
            if (missing && showMessage)
                DongleChecks.ReportMissingLicense((int)m_DongleModuleID);
            return missing;
        }

        /// <summary>Prepares each applicable tooth (PrepareActionForTooth).</summary>
        public void PrepareActionForTeeth()
        {
            foreach (Tooth t in ApplicableTeeth)
                PrepareActionForTooth(t);
        }

        /// <summary>When set, the applicable teeth are not kept between questions; nothing keeps them here.</summary>
        public bool DisableApplicableTeethCaching;

        /// <summary>Forgets the applicable teeth kept from an earlier question; nothing keeps them here.</summary>
        public void ApplicableTeethFlushCache()
        {
        }

        /// <summary>Undo backups are kept for the applicable teeth only (the stand-in's backups always are).</summary>
        public bool UndoActionStoreBackupForApplicableTeethOnly;

        /// <summary>The applicable teeth of the lower jaw.</summary>
        public List<Tooth> ApplicableTeethLower => ApplicableTeeth.Where(t => t.IsLower == true).ToList();

        /// <summary>The applicable teeth of the upper jaw.</summary>
        public List<Tooth> ApplicableTeethUpper => ApplicableTeeth.Where(t => t.IsUpper == true).ToList();

        /// <summary>A tooth the step may work on as well: it joins the applicable teeth (once).</summary>
        public void AddPossiblyApplicableTooth(Tooth t)
        {
            if (t != null && !ApplicableTeeth.Contains(t))
                ApplicableTeeth.Add(t);
        }

        /// <summary>Set once the processor was disposed.</summary>
        public bool WasDisposed { get; private set; }

        /// <summary>Changes of the jaw's tilt are left out when the undo backup compares the parts' placements.</summary>
        public bool ProcessorBackupIgnoreTiltProjectMatrixChangesForToothPartTransformation;

        /// <summary>Sets the parameter on the teeth when a value is given.</summary>
        public void SetCommonParameterForTeeth(List<Tooth> teeth, ConstructionParam param, double? value)
        {
            if (value.HasValue)
                SetCommonParameterForTeeth(teeth, param, value.Value);
        }

        public void SetCommonParameterMinimumForTeeth(List<Tooth> teeth, ConstructionParam param, double minimum)
        {
            foreach (Tooth t in teeth)
                t.SetConstructionParamMinimum(param, minimum);
        }

        public void SetCommonParameterMaximumForTeeth(List<Tooth> teeth, ConstructionParam param, double maximum)
        {
            foreach (Tooth t in teeth)
                t.SetConstructionParamMaximum(param, (double?)maximum);
        }

        /// <summary>The wizard offers the step even where the user did not choose it.</summary>
        public bool NeedsToBeSecretlyAddedToWizard;

        /// <summary>The wizard may go back over this step even when it has no applicable teeth.</summary>
        public bool WizardBackAllowedEvenWithoutApplicableTeeth;

        /// <summary>Runs the function on each object (one after the other here) and returns the results in order.</summary>
        public static List<TResult> RunFunctionOnObjects<T, TResult>(List<T> objects, Func<T, TResult> function)
        {
            return objects.ConvertAll(o => function(o));
        }

        /// <summary>Runs the function on each pair (one after the other here) and returns the results in order.</summary>
        public static List<TResult> RunFunctionOnObjects2<T1, T2, TResult>(List<Tuple<T1, T2>> pairs, Func<T1, T2, TResult> function)
        {
            return pairs.ConvertAll(p => function(p.Item1, p.Item2));
        }

        /// <summary>The licence question for this processor's module with the flags: handed on to DongleChecks, which refuses.</summary>
        public bool CheckDongle(int flags)
        {
            return DongleActivatorCheckSyncT(m_DongleModuleID, (uint)flags);
        }

        /// <summary>Whether the tooth gets a high priority while a part the step modifies is missing; null leaves it to the host.</summary>
        public virtual bool? UseHighPriorityIfNoModifiedPartIsNotPresent(Tooth t)
        {
            return null;
        }

        /// <summary>Set by the host while the processor is the step the user works in.</summary>
        public bool IsActiveProcessor { get; set; }

        /// <summary>The teeth's value of the parameter when all teeth have the same; null otherwise (or without teeth).</summary>
        public static double? GetCommonParameterForTeeth(List<Tooth> teeth, ConstructionParam param)
        {
            List<double> values = teeth.Select(t => t.GetConstructionParam(param)).Distinct().ToList();
            return values.Count == 1 ? values[0] : (double?)null;
        }

        /// <summary>The applicable teeth's common value of the parameter, or null.</summary>
        public double? GetCommonParameterForApplicableTeeth(ConstructionParam param)
        {
            return GetCommonParameterForTeeth(ApplicableTeeth, param);
        }

        /// <summary>Sets the parameter on every applicable tooth; a null value changes nothing.</summary>
        public void SetCommonParameterForApplicableTeeth(ConstructionParam param, double? value)
        {
            if (value.HasValue)
                SetCommonParameterForApplicableTeeth(param, value.Value);
        }

        /// <summary>The highest of the teeth's lowest allowed values of the parameter; NaN when no tooth has one.</summary>
        public static double GetHighestParameterMinimumForTeeth(List<Tooth> teeth, ConstructionParam param)
        {
            List<double> minimums = teeth.Select(t => t.GetConstructionParamMinimumOrNaN(param)).Where(v => !double.IsNaN(v)).ToList();
            return minimums.Count == 0 ? double.NaN : minimums.Max();
        }

        /// <summary>The lowest of the teeth's highest allowed values of the parameter; NaN when no tooth has one.</summary>
        public static double GetLowestParameterMaximumForTeeth(List<Tooth> teeth, ConstructionParam param)
        {
            List<double> maximums = teeth.Select(t => t.GetConstructionParamMaximumOrNaN(param)).Where(v => !double.IsNaN(v)).ToList();
            return maximums.Count == 0 ? double.NaN : maximums.Min();
        }

        /// <summary>The smallest step of the parameter's slider for the teeth: the stand-in's teeth keep no step size, so null.</summary>
        public static double? GetLowestParameterStepSizeForTeeth(List<Tooth> teeth, ConstructionParam param)
        {
            return null;
        }

        /// <summary>The printer preset chosen when the step began (for its undo); the stand-in has no printer presets, so there is nothing to keep.</summary>
        public void BackupSelectedPrinterPreset()
        {
        }

        /// <summary>
        /// Runs FinalizeAction on another thread while a window's hang detection could fire; no such
        /// window is open here, so the caller finalizes itself (false).
        /// </summary>
        public bool TryRunFinalizeActionAvoidWindowsHangDetection()
        {
            return false;
        }

        /// <summary>The reconstruction types the step needs on this tooth: those it needs on any tooth.</summary>
        public virtual ReconstructionTypeCollection GetRequiredReconstructionType(Tooth t)
        {
            return GetRequiredReconstructionType();
        }

        /// <summary>The step works on the parts of one treatment plan option: its modified and input parts are filtered to them.</summary>
        public bool TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts { get; set; }

        /// <summary>The base's FinalizeAction calls FinalizeActionForTooth once per modified part (for its first applicable tooth) instead of once per tooth.</summary>
        public bool FinalizeActionForToothCallOnlyOncePerFirstApplicableToothOfModifiedPart { get; set; }

        /// <summary>Whether the tooth was applicable when the host last asked (the teeth it gave the step).</summary>
        public bool IsToothInApplicableToothCache(Tooth t)
        {
            return ApplicableTeeth.Contains(t);
        }

        /// <summary>One value of the parameter for all the teeth: their common value, else the largest; null without teeth.</summary>
        public static double? GetCombinedParameterForTeeth(List<Tooth> teeth, ConstructionParam param)
        {
            return teeth.Count == 0 ? (double?)null : teeth.Max(t => t.GetConstructionParam(param));
        }

        /// <summary>GetCombinedParameterForTeeth, or the parameter's default (0, as for a tooth that never set it) without teeth.</summary>
        public static double GetCombinedParameterForTeethOrDefaultValue(List<Tooth> teeth, ConstructionParam param)
        {
            return GetCombinedParameterForTeeth(teeth, param) ?? 0.0;
        }

        /// <summary>Whether the applicable teeth are of the lower jaw (true) or of the upper jaw (false); null for none or both.</summary>
        public bool? ApplicapleTeethAreLowerOrUpper
        {
            get
            {
                List<bool?> lower = ApplicableTeeth.Select(t => t.IsLower).Distinct().ToList();
                return lower.Count == 1 ? lower[0] : null;
            }
        }

        /// <summary>
        /// Keeps, for the undo, which processors worked on the parts of the applicable teeth that the
        /// step does not modify: the stand-in's undo backup holds every part of the teeth already.
        /// </summary>
        public void UndoActionStoreExtraProcessorsAppliedOfPartsInTeethThatAreNotModifiedParts()
        {
            UndoActionStoreBackup(false);
        }

        /// <summary>The priority of a step that is not to be offered.</summary>
        public const int NotApplicablePriority = -1;

        /// <summary>The parts of the tooth of the types this processor modifies.</summary>
        public virtual List<ToothPart> GetAllPartsToModify(Tooth t, bool showErrorMessageWhenFails)
        {
            return t.GetAllPartsByType(GetModifiedParts());
        }

        /// <summary>Set when the wizard created the processor (null: not known).</summary>
        protected bool? _WizardManagerCreatedThisProcessor;

        /// <summary>The applicable teeth among the teeth, at whatever priority.</summary>
        public List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth)
        {
            int priority = 0;
            return GetApplicableTeeth(tryTeeth, ref priority);
        }

        /// <summary>Adds the tooth's parts (with copies of their meshes) to the backup, unless it holds the tooth and is kept.</summary>
        public void UndoActionStoreBackup(Tooth t, bool overWriteExisting)
        {
            if (IsTemporaryProcessorSoDontStoreBackupsAtAll || t == null)
                return;
            if (m_UndoActionBackup == null)
                m_UndoActionBackup = new List<ToothBackup>();
            ToothBackup existing = m_UndoActionBackup.Find(b => b.Tooth == t);
            if (existing != null && !overWriteExisting)
                return;
            if (existing != null)
            {
                existing.Dispose();
                m_UndoActionBackup.Remove(existing);
            }
            m_UndoActionBackup.Add(new ToothBackup(t, GetModifiedConstructionParameters()));
        }

        /// <summary>The most threads the host runs a step's teeth on: one here (the teeth one after another).</summary>
        public static int NumberOfMaximumThreadsIgnoringCPUCount { get; set; } = 1;

        /// <summary>Prepares the tooth as the host's worker does: an error of the tooth is collected in ProcessorException.</summary>
        public void LaunchPrepareActionForTooth(object tooth)
        {
            try
            {
                PrepareActionForTooth((Tooth)tooth);
            }
            catch (Exception e)
            {
                ProcessorException.AddError(e.Message, (Tooth)tooth);
            }
        }

        /// <summary>Updates the tooth as the host's worker does: an error of the tooth is collected in ProcessorException.</summary>
        public void LaunchUpdateActionForTooth(object tooth)
        {
            try
            {
                UpdateActionForTooth((Tooth)tooth);
            }
            catch (Exception e)
            {
                ProcessorException.AddError(e.Message, (Tooth)tooth);
            }
        }

        /// <summary>Finalizes the tooth as the host's worker does: an error of the tooth is collected in ProcessorException.</summary>
        public void LaunchFinalizeActionForTooth(object tooth)
        {
            try
            {
                FinalizeActionForTooth((Tooth)tooth);
            }
            catch (Exception e)
            {
                ProcessorException.AddError(e.Message, (Tooth)tooth);
            }
        }

        /// <summary>Runs the function on each object with the two further arguments (one after the other here) and returns the results in order.</summary>
        public static List<TResult> RunFunctionOnObjects2<T, TArg1, TArg2, TResult>(List<T> objects, Func<T, TArg1, TArg2, TResult> function, TArg1 arg1, TArg2 arg2)
        {
            return objects.ConvertAll(o => function(o, arg1, arg2));
        }

        /// <summary>Runs the function on each object with the further argument (one after the other here) and returns the results in order.</summary>
        public static List<TResult> RunFunctionOnObjects1<T, TArg, TResult>(List<T> objects, Func<T, TArg, TResult> function, TArg arg)
        {
            return objects.ConvertAll(o => function(o, arg));
        }

        /// <summary>Runs the function on the item of each one-item tuple; the results in their order.</summary>
        public static List<TResult> RunFunctionOnObjects1<T, TResult>(List<Tuple<T>> objects, Func<T, TResult> function)
        {
            return objects.ConvertAll(o => function(o.Item1));
        }

        /// <summary>The jaw the step works on: that of its first applicable tooth (None without one).</summary>
        public virtual JawType CurrentWorkingJaw => ApplicableTeeth.Count == 0 ? JawType.None : ApplicableTeeth[0].IsUpper == true ? JawType.Upper : JawType.Lower;

        /// <summary>The viewer shows the feature labels of the meshes again (nothing is drawn here).</summary>
        public void ActivateFeatureLabels()
        {
        }

        /// <summary>Set by the wizard when it added this step to its history by itself (NeedsToBeSecretlyAddedToWizard).</summary>
        public bool WasSecretlyAddedToWizardHistory;

        /// <summary>The helper that runs this step's work for the host (null when the step is run directly); a step hands it on to the steps it runs.</summary>
        public AsyncAwaitHelper AsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun { get; set; }

        /// <summary>The watchdog of that helper's run (null when there is none).</summary>
        public DentalBaseDotNet.AsyncOperationWatchDog WatchDogOfAsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun => AsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun?.WatchDog;

        /// <summary>The teeth that hold an input part of the step (the first part of each tooth only, when asked), each once;
        /// null when the step has no applicable teeth.</summary>
        public virtual List<Tooth> AddPossiblyApplicableToothForInputParts(bool onlyFirstPartForEachTooth)
        {
            if (ApplicableTeeth.Count == 0)
                return null;
            return GetAllPartsForInput(onlyFirstPartForEachTooth).SelectMany(p => p.Teeth).Distinct().ToList();
        }

        private ProcessorUndoBackup m_ProcessorUndoBackup;

        /// <summary>Whether the backup of the applicable teeth holds the part.</summary>
        internal bool UndoActionBackupHolds(ToothPart part)
        {
            return m_UndoActionBackup != null && m_UndoActionBackup.Any(b => b.Holds(part));
        }

        /// <summary>The parts the tooth's backup holds (none without a backup).</summary>
        internal List<ToothPart> UndoActionBackupPartsOf(Tooth t)
        {
            ToothBackup backup = m_UndoActionBackup?.FirstOrDefault(b => b.Tooth == t);
            return backup != null ? backup.Parts : new List<ToothPart>();
        }

        /// <summary>The parts of the type in the backup of the tooth (none without one).</summary>
        internal List<ToothPart> UndoActionBackupPartsOfType(Tooth t, ToothPartType type)
        {
            return m_UndoActionBackup == null ? new List<ToothPart>() : m_UndoActionBackup.Where(b => b.Tooth == t).SelectMany(b => b.PartsOfType(type)).ToList();
        }

        /// <summary>Set by a step whose backup disposal is to free the parts it leaves lingering.</summary>
        public bool ProcessorBackupDisposeShallDisposeAllLingeringToothParts { get; set; }

        private readonly List<ToothPart> m_PartsToDisposeWithProcessor = new List<ToothPart>();

        /// <summary>The part is freed when the processor is disposed if it is then on no tooth and in no backup of the processor.</summary>
        public void DisposeOfProcessorShallDisposeThisPartWhenItsNotAddedToViewerOrToothAndNotInAnyBackup(ToothPart part)
        {
            if (part != null && !m_PartsToDisposeWithProcessor.Contains(part))
                m_PartsToDisposeWithProcessor.Add(part);
        }

        /// <summary>Drops the tooth's backup (releasing its mesh copies when asked).</summary>
        internal void UndoActionBackupRemoveTooth(Tooth t, bool release)
        {
            if (m_UndoActionBackup == null)
                return;
            foreach (ToothBackup backup in m_UndoActionBackup.Where(b => b.Tooth == t).ToList())
            {
                if (release)
                    backup.Dispose();
                m_UndoActionBackup.Remove(backup);
            }
        }

        /// <summary>The parts the viewer hides after this step by default (none unless the step names them).</summary>
        public virtual ToothPartTypeCollection DefaultInvisibleToothParts => new ToothPartTypeCollection();

        /// <summary>The step the wizard should offer next, and the one it should not, after the steps run last; null: no preference.</summary>
        public virtual void GetFavoredDisfavoredNextProcessors(out Type favoredProcessor, out Type disfavoredProcessor, List<DentalProcessors.Models.Interface.IIProcessor> lastProcessors)
        {
            favoredProcessor = null;
            disfavoredProcessor = null;
        }

        /// <summary>Whether an existing part of a modified type is passed over as the part to modify (true), or not; null: the processor does not say.</summary>
        protected virtual bool? IgnoreExistingPartToModifyInstance(ToothPart tp)
        {
            return null;
        }

        /// <summary>The teeth the processor must not work on; null: none.</summary>
        public virtual ToothCollection GetForbiddenTeeth()
        {
            return null;
        }

        /// <summary>Shows the distances of the applicable teeth to their antagonists when the settings ask for it: drawing only, nothing is drawn here.</summary>
        public void AutoShowDistanceToAntagonistsIfRequired()
        {
        }

        /// <summary>The tooth of the number among the teeth the step's undo backup holds, or null.</summary>
        internal Tooth UndoActionBackupToothForNumber(int toothNumber)
        {
            return m_UndoActionBackup?.FirstOrDefault(b => b.Tooth.ToothNumber == toothNumber)?.Tooth;
        }

        /// <summary>One value of the parameter for the applicable teeth (as GetCombinedParameterForTeeth); null without applicable teeth.</summary>
        public double? GetCombinedParameterForApplicableTeeth(ConstructionParam param)
        {
            return GetCombinedParameterForTeeth(ApplicableTeeth, param);
        }

        /// <summary>The lowest value of the parameter among the teeth that define it (NaN counts as not defined); null when none does.</summary>
        public static double? GetLowestDefinedConstructionParameterForTeeth(List<Tooth> teeth, ConstructionParam param)
        {
            double? lowest = null;
            foreach (Tooth t in teeth)
            {
                double? value = t.GetConstructionParamOrNullIfNotDefined(param);
                if (value.HasValue && !double.IsNaN(value.Value) && (lowest == null || value.Value < lowest.Value))
                    lowest = value;
            }
            return lowest;
        }

        /// <summary>Runs the action for each object: one after another with numThreads 1, else on parallel threads (as many as numThreads, or as the machine has when it is not positive).</summary>
        public static void RunOnObjects<T>(List<T> objects, System.Threading.ParameterizedThreadStart action, int numThreads = 0)
        {
            if (numThreads == 1)
            {
                foreach (T o in objects)
                    action(o);
                return;
            }
            var options = new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = numThreads > 0 ? numThreads : Environment.ProcessorCount };
            System.Threading.Tasks.Parallel.ForEach(objects, options, o => action(o));
        }

        /// <summary>The part type of the object the step was started on (StartLocationInfo); null when it was not started on a tooth part.</summary>
        public ToothPartType? StartInfoLocationPartType => (StartLocationInfo?.ViewerObject as ToothPart)?.PartType;

        /// <summary>The name the host knows the step by (its class name).</summary>
        public string ProcessorName => GetType().Name;

        /// <summary>Makes the step answer for the wizard (CalculateApplicableTeethForWizard true) whoever asks it.</summary>
        public void SetCalculateApplicableTeethForWizardForceEnabled()
        {
            CalculateApplicableTeethForWizard = true;
        }

        /// <summary>The wizard shows the step only when it is offered with high priority; null when the step did not say.</summary>
        public bool? ShowOnlyIfHighPriority;

        /// <summary>Whether the licence has the module (a thin name of DongleChecks: no module is activated here).</summary>
        public static bool DongleActivatorRestrictionT(int moduleId)
        {
            return DongleChecks.DongleActivatorCheckSyncT(moduleId, 0);
        }
    }
}
