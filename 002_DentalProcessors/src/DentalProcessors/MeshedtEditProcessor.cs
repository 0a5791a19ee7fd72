using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using DentalData;
using static DentalData.Config;

using DentalHelperLib;
using DentalBaseDotNet;

namespace DentalProcessors
{
    /// <summary>
    /// Lets the user edit surface meshes of tooth parts
    /// </summary>
    public class MeshEditProcessor : IProcessor
    {
        public UndoRedoControlInformation m_UndoRedoControlInformation;
        public int TextureCoordIndex = 0;


        public MeshEditProcessor()
        {
            {
                bool calsuc = false;
                try
                {
                    ControlTypeName = null;
                    ControlTypeName = "DentalProcessorControls.MeshEditProcessorControl";


                    AllowZeroToothNumber = true;
                    TextureCoordIndex = 0;
                    calsuc = true;                    
                }
                finally
                {
                    if (!calsuc)
                    {
                        base.Dispose(true);
                    }
                }
            }
        }

        /// <summary>
        /// Performs logic
        /// </summary>
        /// <returns>ToothPartTypeCollection of parts the processor should use for output</returns>
        public override DentalData.ToothPartTypeCollection GetModifiedParts()
        {
            ObjectPartInfo sli = StartLocationInfo;
            if (null != sli)
            {
                ToothPart tpa = sli.ViewerObject as ToothPart;
                if (null != tpa)
                {
                    ToothPartType apt = tpa.PartType;
                    ToothPartTypeCollection spartsbrh = new ToothPartTypeCollection(new ToothPartType[] { ToothPartType.ModelScan, ToothPartType.StumpScan, ToothPartType.GingivaScan, ToothPartType.PreparationScan });
                    if (spartsbrh.Contains(apt))
                    {
                        return spartsbrh;
                    }
                    ToothPartTypeCollection modifyableParts = new ToothPartTypeCollection(apt);
                    ToothPartTypeCollection nonmodparts = GetNonModifiableParts();
                    ToothPartTypeCollection fmfCom = modifyableParts.Minus(nonmodparts);
                    return fmfCom;
                }
            }
            ToothPartTypeCollection meshes = ToothPartTypeCollection.AllSurfaceMeshes;
            ToothPartTypeCollection nonmodparts2 = GetNonModifiableParts();
            return meshes.Minus(nonmodparts2);
        }

        /// <summary>
        /// Performs logic
        /// </summary>
        /// <returns>ToothPartTypeCollection of parts the processor should use for input</returns>
        public override DentalData.ToothPartTypeCollection GetInputParts()
        {
            return GetModifiedParts();
        }

        /// <summary>
        /// Checks against StartLocationInfo to see if a tooth is applicable
        /// </summary>
        /// <param name="t">Tooth to check</param>
        /// <param name="tryTeeth">Teeth to try</param>
        /// <param name="toothPriority">ToothPriority the tooth is</param>
        /// <returns>false if the part at the start location cannot be modified, otherwise null</returns>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            ObjectPartInfo oi = StartLocationInfo;
            if (null == oi)
            {
                return null;
            }
            ToothPart tp = oi.ViewerObject as ToothPart;
            if (null == tp)
            {
                return null;
            }
            ToothPartType pt = tp.PartType;
            if (GetNonModifiableParts().Contains(pt))
            {
                return false;
            }
            return null;
        }

        /// <summary>
        /// Checks against StartLocationInfo and the tryTeeth to see if the tooth is applicable
        /// </summary>
        /// <param name="tryTeeth">teeth to try</param>
        /// <param name="priority"></param>
        /// <returns>applicable tooth or null if none are</returns>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (null != applicableTeeth)
            {
                if (applicableTeeth.Count > 0)
                {
                    foreach (Tooth t in applicableTeeth)
                    {
                        if (null != t)
                        {
                            List<ToothPart> processorModifiableParts = t.GetAllPartsByType(ToothPartTypeCollection.MergedPartsAndPartsThatAreSavedWithoutMerging);
                            if (null != processorModifiableParts)
                            {
                                if (processorModifiableParts.Count > 0)
                                {
                                    priority = 0;
                                }
                            }
                        }
                    }
                    return applicableTeeth;
                }
            }
            return applicableTeeth;
        }


        /// <summary>
        /// Gets non modifiable parts
        /// </summary>
        /// <returns>non modifiable parts</returns>
        public ToothPartTypeCollection GetNonModifiableParts()
        {
            ToothPartTypeCollection nonModParts;
            if (ApplicationSettings.MeshEditorCanEditAnything)
            {
                nonModParts = ToothPartTypeCollection.IgnoredByMeshEditorEvenWithSettingMeshEditorCanEditAnything;
                return nonModParts;
            }
            nonModParts = ToothPartTypeCollection.IgnoredByMeshEditor;
            return nonModParts;
        }

        /// <summary>
        /// Performs cleaning up
        /// </summary>
        /// <param name="disposing">True if disposing, false it is being finalized</param>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManaged();
                    return;
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            try
            {
                DisposeUnmanaged();
            }
            finally
            {
                base.Dispose(false);
            }
        }

        /// <summary>
        /// Releases resources when disposing.
        /// </summary>
        private void DisposeManaged()
        {
            DisposeUnmanaged();
        }

        /// <summary>
        /// Releases the undo/redo information.
        /// </summary>
        private void DisposeUnmanaged()
        {
            UndoRedoControlInformation up = m_UndoRedoControlInformation;
            if (null != up)
            {
                up.Dispose();
                m_UndoRedoControlInformation = null;
            }
        }
    }

    public class WaxupSituScanEditProcessor : MeshEditProcessor
    {
        /// <summary>
        /// Performs logic
        /// </summary>
        /// <returns>ToothPartTypeCollection of parts the processor should use for output</returns>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection((ToothPartTypeCollection)ToothPartType.WaxupScan, (ToothPartTypeCollection)ToothPartType.SituScan);
        }

        /// <summary>
        /// Checks that the tooth holds a part to modify before the base checks
        /// </summary>
        /// <param name="t">Tooth to check</param>
        /// <param name="tryTeeth">Teeth to try</param>
        /// <param name="toothPriority">ToothPriority the tooth is</param>
        /// <returns>false if the tooth has no part to modify, otherwise the base result</returns>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (null == t.GetPartByType(GetModifiedParts()))
            {
                return false;
            }
            return base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
        }

        /// <summary>
        /// Gets the applicable teeth and raises the priority when a wax-up scan has not been processed yet
        /// </summary>
        /// <param name="tryTeeth">teeth to try</param>
        /// <param name="priority"></param>
        /// <returns>applicable teeth, empty if none are</returns>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (null != applicableTeeth && applicableTeeth.Count != 0)
            {
                bool processorsUsed = true;
                foreach (Tooth t in applicableTeeth)
                {
                    ToothPart part = GetPartToModify(t);
                    if (null != part)
                    {
                        processorsUsed = part.GetProcessorsUsed(GetType()) & processorsUsed;
                    }
                }
                if (!processorsUsed && applicableTeeth[0].Jaw.AllPartsOfType(ToothPartType.WaxupScan).Count > 0)
                {
                    priority = HighPriority;
                }
                else
                {
                    priority = 0;
                }
                return applicableTeeth;
            }
            return new List<Tooth>();
        }
    }

    public class AntagonistEditProcessor : MeshEditProcessor
    {

        /// <summary>
        /// Checks against StartLocationInfo to see if a tooth is applicable
        /// </summary>
        /// <param name="t">Tooth to check</param>
        /// <param name="tryTeeth">Teeth to try</param>
        /// <param name="toothPriority">ToothPriority the tooth is</param>
        /// <returns>always null</returns>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            return null;
        }

        /// <summary>
        /// Performs logic
        /// </summary>
        /// <returns>ToothPartTypeCollection of parts the processor should use for output</returns>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Antagonist);
        }

        /// <summary>
        /// Gets parts required to be in teeth
        /// </summary>
        /// <returns>Required ToothPartTypeCollection of parts required to be in the tooth</returns>
        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Antagonist);
        }

        /// <summary>
        /// Checks against StartLocationInfo and the tryTeeth to see if the tooth is applicable
        /// </summary>
        /// <param name="tryTeeth">teeth to try</param>
        /// <param name="priority"></param>
        /// <returns>applicable teeth, empty if none are</returns>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            ObjectPartInfo so = StartLocationInfo;
            if (null != so)
            {
                ToothPart atp = so.ViewerObject as ToothPart;
                if (null != atp)
                {
                    ToothPartType ato = atp.PartType;
                    if (ato == ToothPartType.Antagonist)
                    {
                        return base.GetApplicableTeeth(tryTeeth, ref priority);
                    }
                }
            }
            return new List<Tooth>();
        }
    }
}
