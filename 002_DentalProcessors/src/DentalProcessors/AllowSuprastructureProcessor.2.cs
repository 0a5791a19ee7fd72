/*
 * Lets a suprastructure be built on abutment teeth that have no Bottom part. PrepareActionForTooth
 * removes the CrownBottomProcessor or EndoCrownPreparationProcessor marks from the tooth's
 * abutment-related parts. It records each removal in m_AllowedForTheseParts so that
 * UndoAllowedForTheseParts can put the marks back later. FinalizeAction then shows a translated
 * prompt. The static helpers read the same marks and part slots to find teeth whose abutment merge
 * is still pending. They also report, as true, false or unknown, whether the suprastructure
 * workflow has started on a tooth.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using System.Linq;
using System.Windows.Input;
using Alphaleonis.Win32.Filesystem;
using System.Media;
using System.Runtime.CompilerServices;
using DentalHelperLib;
using DentalData;
using DentalServices;
using Debug = System.Diagnostics.Debug;
using DentalConfig;


namespace DentalProcessors
{
    public class AllowSuprastructureProcessor : DentalHelperLib.IProcessor
    {
        #region constructor
        public AllowSuprastructureProcessor()
        {
            bool ok = false;
            try
            {
                // If creating the list throws, ok stays false and the finally block disposes the
                // half-built instance.
                m_AllowedForTheseParts = new List<KeyValuePair<DentalBaseDotNet.WeakReferenceT<DentalData.ToothPart>, Type>>();

                ok = true;
            }
            finally
            {
                if (ok == false)
                    base.Dispose(true);
            }
        }
        #endregion

        #region fields

        /// <summary>
        /// Each entry pairs a part with the processor type whose mark was removed from it. The weak
        /// reference keeps the record from holding the part alive. Entries are only added here,
        /// never removed.
        /// </summary>
        public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<DentalBaseDotNet.WeakReferenceT<DentalData.ToothPart>, System.Type>> m_AllowedForTheseParts;
        #endregion

        #region public methods


        public override DentalData.ImplantTypeCollection GetRequiredImplantTypes()
        {
            return new DentalData.ImplantTypeCollection(new DentalData.ImplantType[]{
         DentalData.ImplantType.Abutment,
         DentalData.ImplantType.ABUTMENTACCESORY,
         DentalData.ImplantType.EndocrownDummy});
        }
        /// <summary>
        /// Serves as the input set as well, and filters parts in both PrepareActionForTooth and
        /// GetApplicableTeeth.
        /// </summary>
        public override DentalData.ToothPartTypeCollection GetModifiedParts()
        {
            return new DentalData.ToothPartTypeCollection(new DentalData.ToothPartType[]{
         DentalData.ToothPartType.MergeWithAbutment,
         DentalData.ToothPartType.Suprastructure,
         DentalData.ToothPartType.MergePartsGroup1,
         DentalData.ToothPartType.MergePartsGroup2,
         DentalData.ToothPartType.Full});
        }

        public override DentalData.ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            // An empty collection, so no reconstruction type is excluded.
            DentalData.ReconstructionTypeCollection RetVal = new DentalData.ReconstructionTypeCollection();
            return RetVal;
        }

        public override DentalData.ToothPartTypeCollection GetInputParts()
        {
            return this.GetModifiedParts();
        }

        public override void PrepareActionForTooth(DentalData.Tooth t)
        {
            {
                // The two checks below are independent. One part can lose both marks and be
                // recorded twice, once under each processor type.
                foreach (DentalData.ToothPart p in t.Parts)
                {

                    if (p != null && this.GetModifiedParts().Contains(p.PartType) == true)
                    {
                        // The CrownBottomProcessor mark is cleared only while the tooth has no
                        // Bottom part, so a built crown bottom keeps its mark.
                        if (t[DentalData.ToothPartType.Bottom] == null)
                        {
                            if (p.GetProcessorsUsed(typeof(CrownBottomProcessor)) == true)
                            {
                                {
                                    //physically remove info about processor used to be sure
                                    this.m_AllowedForTheseParts.Add(new KeyValuePair<DentalBaseDotNet.WeakReferenceT<DentalData.ToothPart>, Type>(new DentalBaseDotNet.WeakReferenceT<DentalData.ToothPart>(p), typeof(CrownBottomProcessor)));
                                    p.ClearProcessorsUsed(typeof(CrownBottomProcessor));
                                }
                            }
                        }
                        // The EndoCrownPreparationProcessor mark is cleared only while
                        // MergePartsGroup1 is absent.
                        if (t[DentalData.ToothPartType.MergePartsGroup1] == null)
                        {
                            if (p.GetProcessorsUsed(typeof(EndoCrownPreparationProcessor)) == true)
                            {
                                //physically remove info about processor used to be sure
                                this.m_AllowedForTheseParts.Add(new KeyValuePair<DentalBaseDotNet.WeakReferenceT<DentalData.ToothPart>, Type>(new DentalBaseDotNet.WeakReferenceT<DentalData.ToothPart>(p), typeof(EndoCrownPreparationProcessor)));
                                p.ClearProcessorsUsed(typeof(EndoCrownPreparationProcessor));
                            }
                        }
                    }
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Restores the marks that PrepareActionForTooth removed. A null or empty list does
        /// nothing. Parts that have been collected or disposed are skipped. The list itself is left
        /// unchanged.
        /// </summary>
        public static void UndoAllowedForTheseParts(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<DentalBaseDotNet.WeakReferenceT<DentalData.ToothPart>, System.Type>> parts)
        {
            if (parts != null && parts.Count > 0)
            {
                for (int i = 0; i < parts.Count; i++)
                {
                    if (parts[i].Key != null)
                    {
                        var x = parts[i].Key.Target;
                        if (x != null && x.IsDisposedViewerObject == false)
                            x.SetProcessorsUsed(parts[i].Value);
                    }
                }
            }
        }
        /// <summary>
        /// Returns null for null input, otherwise a possibly empty list. A tooth qualifies when it
        /// has a MergeWithAbutment part that MergePartsProcessor has not marked but
        /// CrownBottomProcessor has. The tooth must also have no Bottom part or be of type Chewer1.
        /// </summary>
        public static List<Tooth> GetTeethWhereMergePartsIsStillPendingForAbutmentItself(List<Tooth> teeth)
        {
            if (teeth == null)
                return null;
            List<Tooth> ret = new List<Tooth>();
            foreach (var t in teeth)
            {
                if (t[DentalData.ToothPartType.MergeWithAbutment] != null)
                {
                    if (t[DentalData.ToothPartType.MergeWithAbutment].GetProcessorsUsed(typeof(MergePartsProcessor)) == false) //the 'again' mode
                    {
                        //determine if this abutment is suprastructure-designable
                        //rule exists: not crown type
                        if (t[DentalData.ToothPartType.Bottom] == null
                            || t.ReconstructionType == DentalData.ReconstructionType.Chewer1)
                        {
                            //but not yet designed

                            //lol - as soon as we modify some of commonfeatures or later, and then undo, this is what is left!
                            if (t[DentalData.ToothPartType.MergeWithAbutment].GetProcessorsUsed(typeof(CrownBottomProcessor)) == true)
                            {
                                ret.Add(t);
                            }
                        }
                    }
                }
            }
            return ret;
        }
        public static bool AreTeethWhereMergePartsIsStillPendingForAbutmentItself(List<Tooth> teeth)
        {
            // True only when the helper returns a non-empty list, so null input gives false.
            List<Tooth> dadeDen = GetTeethWhereMergePartsIsStillPendingForAbutmentItself(teeth);
            if (dadeDen != null && dadeDen.Count > 0)
                return true;
            return false;
        }

        public override void FinalizeAction()
        {
            SolverenMessageBox.Show(ConfigBase.Translation["OpenWizardToConstructSuprastructure"]);
            GC.KeepAlive(this);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // The base filter runs first. For each remaining tooth, its parts are scanned for one
            // of the modified types.
            List<Tooth> all = base.GetApplicableTeeth(tryTeeth, ref priority);
            List<Tooth> ok = new List<Tooth>();
            foreach (var t in all)
            {
                foreach (var p in t.Parts)
                {
                    if (p != null && this.GetModifiedParts().Contains(p.PartType) == true)
                    {
                        // A Chewer1 tooth qualifies only if another tooth in tryTeeth is a
                        // prepared reconstruction. That tooth must be a non-Chewer1 type with a
                        // Bottoms part, and must either not be screw-retained or have no merged
                        // parts other than abutments.
                        if (t.ReconstructionType == ReconstructionType.Chewer1)
                        {
                            //only if there is a prepared tooth
                            bool found = false;
                            foreach (var o in tryTeeth)
                            {
                                if (DentalData.ReconstructionTypeCollection.TeethWithReconstructions.Contains(o.ReconstructionType) == true
                                    && o.ReconstructionType != DentalData.ReconstructionType.Chewer1
                                    && o.GetPartByType(DentalData.ToothPartTypeCollection.Bottoms) != null
                                    &&
                                       (o.ImplantTypeIsScrewRetained == false
                                        || (o.GetAllPartsByType(DentalData.ToothPartTypeCollection.MergedPartsExcludingAbutments) == null) //the screwhole
                                       )
                                    )
                                {
                                    found = true;
                                    break;
                                }
                            }
                            // continue moves on to the tooth's next part. That part repeats the
                            // same failing search, so the Chewer1 tooth is never added.
                            if (found == false)
                                continue; //skip this variant
                        }
                        if (p.GetProcessorsUsed(typeof(CrownBottomProcessor)) == true && t[DentalData.ToothPartType.Bottom] == null)
                        {
                            ok.Add(t);
                            // The break stops at the first matching part, so a tooth is added at
                            // most once.
                            break;
                        }
                    }
                }
            }
            GC.KeepAlive(this);
            return ok;
        }

        /// <summary>
        /// Tri-state result: null when unknown or when the tooth is null, true when started, false
        /// when not. Example: an abutment with triangles, no Crown, no merged bridge or waxup, and
        /// a Bottom part gives true. The same tooth without a Bottom but of type Chewer1 gives
        /// null.
        /// </summary>
        public static Nullable<bool> IsAbutmentSuprastructureWorkflowStarted(Tooth t)
        {
            if (t == null)
                return new Nullable<bool>();

            DentalData.ToothPart abt = t[DentalData.ToothPartType.MergeWithAbutment];
            if (abt != null && abt.TriangleCount > 0) //has abutment
                //can't be too quick right? so if we have obviously started on suprastructure - skip this.
                if (t[DentalData.ToothPartType.Crown] == null
                    && t.GetPartByType(DentalData.ToothPartTypeCollection.MergedBridgesOrWaxups) == null)
                {
                    if (t[DentalData.ToothPartType.Bottom] != null)
                    {
                        //definitely started
                        return true;
                    }
                    else
                    {
                        //1.suprastructure designer is not done/suprastructure designer is started
                        if (t.ReconstructionType == ReconstructionType.Chewer1)
                            return new Nullable<bool>();
                        // Without a Bottom, the workflow counts as started only when this
                        // processor, not CrownBottomProcessor, has marked the abutment and the
                        // implant is not screw-retained.
                        if (abt.GetProcessorsUsed(typeof(CrownBottomProcessor)) == false
                            && abt.GetProcessorsUsed(typeof(AllowSuprastructureProcessor)) == true
                            && t.ReconstructionType != ReconstructionType.Chewer1
                            && t.ImplantTypeIsScrewRetained == false
                            )
                        {
                            //2.suprastructure result is not yet done/or active
                            if (t[DentalData.ToothPartType.Bottom] == null || (t[DentalData.ToothPartType.Suprastructure] == null && t[DentalData.ToothPartType.ConstructionLineFront] == null))
                            {
                                return true;
                            }
                        }
                    }

                    return false;
                }
            // Reached when there is no abutment with triangles, or when a crown, bridge or waxup
            // already exists.
            return new Nullable<bool>(); //unknown
        }



        /// <summary>
        /// Returns false at the first applicable tooth whose implant type is not EndocrownDummy.
        /// With no applicable teeth it returns true.
        /// </summary>
        public virtual bool AreAllApplicableEndos()
        {
            //only endo
            foreach (var t in this.ApplicableTeeth)
                if (t.ImplantType != ImplantType.EndocrownDummy)
                    return false;
            GC.KeepAlive(this);
            return true;
        }
        #endregion

    }
}
