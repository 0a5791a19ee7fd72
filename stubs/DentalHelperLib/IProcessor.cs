// Stand-in for the CAD host's processor base class (DentalHelperLib.IProcessor); not the host's code.
// The host creates a processor by its class name, asks its licence (DongleModuleCheckDirect, else
// m_DongleModuleID against the activated modules), finds the applicable teeth, calls PrepareAction,
// FinalizeActionForTooth for each applicable tooth and FinalizeAction, and UndoAction to take a
// step back. This base gives the plain default of each step: a tooth is applicable when it has the
// required parts and reconstruction type; PrepareAction stores a backup of the applicable teeth's
// parts and meshes, and UndoAction puts them back.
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

        public bool ForceContinueWithOtherJawInWizardIfNotDoneYetAndApplicable = true;

        public List<Tooth> ApplicableTeeth = new List<Tooth>();

        public Exception ProcessorException;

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

        public virtual ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection();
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
        /// is required (if any is) and not forbidden, it holds a required part (if any is) and no
        /// forbidden part.
        /// </summary>
        public virtual bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (t.ToothNumber == 0 && !AllowZeroToothNumber)
                return false;
            ReconstructionTypeCollection required = GetRequiredReconstructionType();
            if (required.Count > 0 && !required.Contains(t.ReconstructionType))
                return false;
            if (GetForbiddenReconstructionType().Contains(t.ReconstructionType))
                return false;
            ToothPartTypeCollection requiredParts = GetRequiredParts();
            if (requiredParts.Count > 0 && t.GetPartByType(requiredParts) == null)
                return false;
            if (t.GetPartByType(GetForbiddenParts()) != null)
                return false;
            return true;
        }

        public virtual List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            var result = new List<Tooth>();
            foreach (Tooth t in tryTeeth)
            {
                if (IsApplicableTooth(t, result, ref priority) == true)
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
            return t.GetPartByType(GetModifiedParts());
        }

        public virtual void PrepareAction()
        {
            UndoActionStoreBackup(false);
        }

        public virtual void FinalizeActionForTooth(Tooth t)
        {
        }

        public virtual void FinalizeAction()
        {
        }

        /// <summary>Stores the parts (with copies of their meshes) of the applicable teeth, unless a backup exists and is kept.</summary>
        public virtual unsafe void UndoActionStoreBackup(bool overWriteExisting)
        {
            if (m_UndoActionBackup != null && !overWriteExisting)
                return;
            DisposeUndoActionBackup();
            m_UndoActionBackup = ApplicableTeeth.Select(t => new ToothBackup(t)).ToList();
        }

        /// <summary>Puts the applicable teeth's parts, types and meshes back as the backup holds them.</summary>
        public virtual void UndoAction()
        {
            if (m_UndoActionBackup == null)
                return;
            foreach (ToothBackup backup in m_UndoActionBackup)
                backup.Restore();
        }

        public void ProcessorExceptionReset()
        {
            ProcessorException = null;
        }

        public void EnqueueToothPartMeshModifiedEvent(ToothPart part, OnToothPartChangedEventArgs args)
        {
            m_QueuedToothPartMeshModifiedEvents.Add(new KeyValuePair<ToothPart, OnToothPartChangedEventArgs>(part, args));
        }

        public virtual bool? GetAutoAcceptOnWizardClose()
        {
            return null;
        }

        public virtual bool SetJawNeedSaveSceneFlagAfterAccept => true;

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
            DisposeUndoActionBackup();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>A tooth's parts as they were, with copies of their meshes.</summary>
        private sealed unsafe class ToothBackup : IDisposable
        {
            private readonly Tooth m_Tooth;
            private readonly List<ToothPart> m_Parts;
            private readonly List<ToothPartType> m_Types;
            private readonly List<IntPtr> m_Meshes;

            public ToothBackup(Tooth tooth)
            {
                m_Tooth = tooth;
                m_Parts = tooth.Parts.ToList();
                m_Types = m_Parts.Select(p => p.PartType).ToList();
                m_Meshes = m_Parts.Select(p => (IntPtr)DentalBase.IMesh.Copy(p.GetMesh())).ToList();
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
                    m_Parts[i].SetMesh(DentalBase.IMesh.Copy((DentalBase.IMesh*)m_Meshes[i]));
                }
            }

            public void Dispose()
            {
                foreach (IntPtr mesh in m_Meshes)
                    DentalBase.IMesh.Release((DentalBase.IMesh*)mesh);
                m_Meshes.Clear();
            }
        }
    

        /// <summary>Where the user started the step (the part clicked), or null.</summary>
        public DentalBaseDotNet.ObjectPartInfo StartLocationInfo;

        /// <summary>Set while the wizard asks for the applicable teeth; null when nobody said.</summary>
        public bool? CalculateApplicableTeethForWizard;

        /// <summary>Whether the step applies to where the user started it; null leaves it to the applicable teeth.</summary>
        public virtual bool? IsAdvancedApplicableForCurrentStartLocationInfo(List<Tooth> tryTeeth)
        {
            return null;
        }

        /// <summary>The teeth the step works on: another name of ApplicableTeeth.</summary>
        public List<Tooth> Teeth
        {
            get { return ApplicableTeeth; }
            set { ApplicableTeeth = value; }
        }
    }
}
