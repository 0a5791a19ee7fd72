/*
 * Loads a single tooth model as a non-multithreaded step whose control is named by type, forbidden
 * where reconstructions exist and with jaw movement disabled. It extends the inherited undo so
 * that each part's mesial and distal click points survive undo. The points are stored before the
 * base backup and written back after the base undo. Auto-accept on wizard close is refused while
 * any applicable tooth lacks its target part or has a hidden front tooth model. Finalization
 * records which teeth were applicable.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DentalBaseDotNet;
using JawModeling;
using DentalConfig;
using DentalData;

namespace DentalProcessors
{
    public class LoadSingleToothmodelProcessor : LoadToothmodelProcessor
    {                
        /// <summary>
        /// Maps each part to its (mesial, distal) click points. A NaN component means that point
        /// was absent when the backup was taken.
        /// </summary>
        Dictionary<ToothPart, KeyValuePair<Vec3, Vec3>> _contactPointBackup = new Dictionary<ToothPart, KeyValuePair<Vec3, Vec3>>();        
        public LoadSingleToothmodelProcessor()
            : base()
        {
            MultithreadAction = false;
            ControlTypeName = "DentalProcessorControls.LoadSingleToothmodelProcessorControl";
            m_ForbiddenWithReconstructions = true;
            JawMovementAllowed = false;
            m_ShowWarningOnLoadExisting = false;
        }

        /// <summary>
        /// Filled with the applicable teeth at finalization, replacing the previous contents.
        /// </summary>
        private List<Tooth> LastTeeth = new List<Tooth>();
        public override void UndoActionStoreBackup(bool overwriteExisting)
        {            
            foreach (Tooth tooth in this.ApplicableTeeth)
            {
                foreach (ToothPart tp in tooth.Parts)
                {
                    // A missing mesh-data point is read as NaN, so absence and presence can be
                    // stored in the same pair.
                    Vec3 mesial = tp.GetMeshData_Point("SingleToothModelClickPointMesial").GetValueOrDefault(Vec3.NaN);                    
                    Vec3 distal = tp.GetMeshData_Point("SingleToothModelClickPointDistal").GetValueOrDefault(Vec3.NaN);
                    // If a part has neither point, an older backup is dropped only when
                    // overwriting. Otherwise the earlier entry stays in place.
                    if (mesial.isNaN && distal.isNaN)
                    {
                        //clear backup
                        if (overwriteExisting)
                        {
                            _contactPointBackup.Remove(tp);
                        }
                    }
                    else
                    {
                        //set backup
                        if ((!_contactPointBackup.ContainsKey(tp)) || overwriteExisting)
                        {
                            _contactPointBackup[tp] = new KeyValuePair<Vec3, Vec3>(mesial, distal);
                        }
                    }
                }
            }
            // Click points are captured before the base backup is stored.
            base.UndoActionStoreBackup(overwriteExisting);
        }
        public override void UndoAction()
        {
            // The base undo runs first, and the stored click points are then written on top of its
            // result.
            base.UndoAction();

            foreach (ToothPart tp in _contactPointBackup.Keys)
            {
                Vec3 mesial;
                Vec3 distal;
                KeyValuePair<Vec3, Vec3> kVp;
                if (_contactPointBackup.TryGetValue(tp, out kVp))
                {
                    mesial = kVp.Key;
                    distal = kVp.Value;
                    // Each side is restored on its own. A NaN entry clears that key, so a point
                    // that did not exist at backup time is removed again.
                    if (mesial.isNaN)
                    {
                        tp.ClearMeshData("SingleToothModelClickPointMesial");
                    }
                    else
                    {
                        tp.SetMeshData_Point("SingleToothModelClickPointMesial", mesial);
                    }
                    if (distal.isNaN)
                    {
                        tp.ClearMeshData("SingleToothModelClickPointDistal");
                    }
                    else
                    {
                        tp.SetMeshData_Point("SingleToothModelClickPointDistal", distal);
                    }
                }
            }
            GC.KeepAlive(this);
        }

        public override bool? GetAutoAcceptOnWizardClose()
        {
            // One applicable tooth with no part to modify, or with an invisible
            // FrontToothmodelTooth part, is enough to return false. Only when no tooth fails this
            // test is the decision left to the base.
            foreach (Tooth tooth in ApplicableTeeth)
            {
                ToothPart tp = GetPartToModify(tooth);
                if (tp == null || (tp.PartType == ToothPartType.FrontToothmodelTooth && !tp.Visible))
                {                                                
                    GC.KeepAlive(this);
                    return false;
                }
            }                                
            return base.GetAutoAcceptOnWizardClose();
        }
       
        public override void FinalizeAction()
        {            
            LastTeeth.Clear();
            LastTeeth.AddRange(this.ApplicableTeeth);
            
            base.FinalizeAction();
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // The backup is cleared inside try, so the base Dispose still runs if clearing
                // throws.
                _contactPointBackup.Clear();
                GC.KeepAlive(this);
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
