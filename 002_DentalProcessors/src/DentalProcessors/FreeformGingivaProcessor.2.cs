/*
 * Adds freeform sculpting of gingiva parts for bridges and total-teeth bite splints. A tooth's
 * eligibility depends on its reconstruction type and on which pontic, underlay, crown or adapted
 * parts it has. For other reconstruction types, the same arch must also contain a qualifying
 * bridge. Several teeth can share one gingiva part, so finalization and thickness visualization
 * track visited parts in a HashSet and handle each part once. Pontic parts can be fitted above the
 * gingiva bottom, and an undo/redo helper is created in the constructor and released on disposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalHelperLib;
using DentalData;
using DentalBaseDotNet;
using System.Linq.Expressions;
using System.Windows.Threading;

namespace DentalProcessors
{
    public partial class FreeformGingivaProcessor : FreeformProcessor
    {
        /// <summary>
        /// Texture channel passed to the thickness visualization; it starts at 0.
        /// </summary>
        public int TextureChannel;
        public UndoRedoControlInformation m_UndoRedoControlInformation;
        public ABox3 modelBox;

        public FreeformGingivaProcessor()
            : base()
        {
            ControlTypeName = @"DentalProcessorControls.FreeformGingivaProcessorControl";
            ModifiesOnlyOnePart = true;
            MultithreadAction = false;
            JawMovementAllowed = false;
            m_UndoRedoControlInformation = new UndoRedoControlInformation();
            TextureChannel = 0;
            m_DongleModuleID = 0;
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            GC.KeepAlive(this);
            return null;
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // The shared GingivaAccessState is changed from 0 to 2 on the first query. A value of
            // 1 forbids every part. Any other value falls through to forbidding merged bridge or
            // waxup parts together with attachments.
            if (NativeFunctions.GingivaAccessState == 0)
            {
                NativeFunctions.GingivaAccessState = 2;
            }
            else if (NativeFunctions.GingivaAccessState == 1)
            {
                var coll = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return coll;
            }

            ToothPartTypeCollection parts = new ToothPartTypeCollection();
            var bridgeParts = ToothPartTypeCollection.MergedBridgesOrWaxups;
            parts.AddRange(bridgeParts.Join(ToothPartType.Attachment));
            GC.KeepAlive(this);
            return parts;
        }

        protected override void Dispose(bool disposing)
        {
            // The release runs in try so base.Dispose still executes in finally if it throws.
            try
            {
                ReleaseUndoRedoControlInformation();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private void ReleaseUndoRedoControlInformation()
        {
            // Nulling the field first makes a repeated release do nothing.
            var controlInformation = m_UndoRedoControlInformation;
            m_UndoRedoControlInformation = null;
            if (controlInformation != null)
            {
                controlInformation.RemoveBackupsAfterUndoRedoControlInformationUsage();
                controlInformation.Dispose();
            }

            GC.KeepAlive(this);
        }

        public override void FinalizeAction()
        {
            HashSet<ToothPart> parts = new HashSet<ToothPart>();
            foreach (var t in ApplicableTeeth)
            {
                // Every tooth's GingivaTop is marked as used, but the HashSet ensures
                // FinalizeActionOnGingivaTop runs once per distinct part even when several teeth
                // share it.
                var pt = t[ToothPartType.GingivaTop];
                if (pt != null)
                {
                    pt.SetProcessorsUsed(GetType());
                    if (!parts.Contains(pt))
                    {
                        parts.Add(pt);
                        FinalizeActionOnGingivaTop(pt);
                    }
                }
            }

            GC.KeepAlive(this);
        }


        #region Coupling requirement related

        public override ToothPartTypeCollection GetInputParts()
        {
            var coll = new ToothPartTypeCollection(
                ToothPartType.WaxupInner, ToothPartType.DefaultWaxupOrAnatomyUpper, ToothPartType.WaxupFromPreparation);
            GC.KeepAlive(this);
            return coll;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            var coll = new ToothPartTypeCollection(ToothPartType.GingivaTop,
                ToothPartType.GingivaBottom,
                ToothPartType.WaxupPartPontic,
                ToothPartType.Underlay,
                ToothPartType.PonticMethylAcChairside,
                ToothPartType.CrownWaxupOrModel);
            return coll;
        }
        #endregion

        public override void FinalizeActionForTooth(Tooth t)
        {
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // A tooth without a valid number or without a jaw is never applicable.
            if (t.HasValidToothNumber && t.Jaw != null)
            {
                //대상인 시술인지?
                if (t.ReconstructionType == ReconstructionType.TotalTeethBiteSplint)
                {

                    // For a total-teeth bite splint the answer is always definite: true when a
                    // margin exists, false otherwise, never null.
                    byte hasPart = (byte)(t[ToothPartType.Margin] == null ? 0 : 1);
                    bool? ret = hasPart != 0;
                    GC.KeepAlive(this);
                    return ret;
                }

                if (t.ReconstructionType == ReconstructionType.Bridge || t.ReconstructionType == ReconstructionType.IndividualTeethBridge)
                {
                    // A bridge tooth without a pontic part needs an Underlay if it is an
                    // individual-teeth bridge, or a CrownWaxupOrModel or an Underlay if it is a
                    // plain bridge. A bridge tooth with a pontic needs a WaxupPartPontic, but only
                    // in the individual-teeth case.
                    if(t.GetPartByType(ToothPartTypeCollection.Pontics) == null)
                    {
                        if(t.ReconstructionType == ReconstructionType.IndividualTeethBridge)
                        {//underlay잇거나
                            if(t[ToothPartType.Underlay] == null)
                            {
                                return false;
                            }
                        }
                        else
                        {
                            if (t[ToothPartType.CrownWaxupOrModel] == null && t[ToothPartType.Underlay] == null)
                            {
                                return false;
                            }
                        }
                    }
                    else if (t.ReconstructionType == ReconstructionType.IndividualTeethBridge && t[ToothPartType.WaxupPartPontic] == null)
                    {
                        return false;
                    }
                }
                else if (t.ReconstructionType == ReconstructionType.Veneer ||
                         t.ReconstructionType == ReconstructionType.Onlay ||
                         t.ReconstructionType == ReconstructionType.Inlay)
                {
                    return false;
                }
                else
                {
                    // Any other reconstruction type needs adapted or pontic parts of its own. It
                    // also needs a bridge tooth in the same arch that has a pontic or adapted part
                    // and, if that tooth is an individual-teeth bridge, a WaxupPartPontic.
                    if (t.GetAllPartsByType(ToothPartTypeCollection.Adapted) == null && t.GetAllPartsByType(ToothPartTypeCollection.Pontics) == null)
                    {
                        return false;
                    }

                    bool bridgeFound = false;
                    // A tooth whose IsUpper is null is checked against the upper teeth. Example: a
                    // lower tooth with an adapted part is not excluded here only if some lower
                    // tooth is a Bridge with a pontic part.
                    foreach (var it in (t.IsUpper?? true ? t.Jaw.UpperTeeth : t.Jaw.LowerTeeth))
                    {
                        if ((it.ReconstructionType == ReconstructionType.Bridge || it.ReconstructionType == ReconstructionType.IndividualTeethBridge)
                            && (it.ReconstructionType != ReconstructionType.IndividualTeethBridge || it[ToothPartType.WaxupPartPontic] != null)
                            && (it.GetPartByType(ToothPartTypeCollection.Pontics) != null || it.GetPartByType(ToothPartTypeCollection.Adapted) != null))
                        {
                            bridgeFound = true;
                            break;
                        }
                    }

                    if (!bridgeFound)
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
            // Null means none of the rules above excluded the tooth.
            GC.KeepAlive(this);
            return null;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {

            List<Tooth> allTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            if (allTeeth != null && allTeeth.Count > 0)
            {
                // When this application setting is on, the base result is kept only if at least
                // one of its teeth already has a GingivaTop or GingivaBottom; otherwise an empty
                // list is returned. Null or empty base results are returned unchanged.
                if (DentalData.Config.ApplicationSettings.VirtualWaxupUsedForPrettauAndToronto)
                {
                    foreach (var t in allTeeth)
                    {
                        if (t[ToothPartType.GingivaTop] != null || t[ToothPartType.GingivaBottom] != null)
                        {
                            return allTeeth;
                        }
                    }
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
                else
                {
                    return allTeeth;
                }
            }
            GC.KeepAlive(this);
            return allTeeth;
        }


        public RetVal VisualizeGingivaThickness(double minThickness, double maxThickness)
        {
            // Each distinct GingivaTop is visualized once, against the GingivaBottom of the first
            // tooth that reaches it. If that tooth has no bottom, the top is still recorded as
            // visited and later teeth do not retry it.
            HashSet<ToothPart> parts = new HashSet<ToothPart>();
            RetVal ret = RetVal.SUCCESS;
            foreach (var t in ApplicableTeeth)
            {
                var top = t[ToothPartType.GingivaTop];
                if (top != null)
                {
                    if (!parts.Contains(top))
                    {
                        parts.Add(top);
                        var bot = t[ToothPartType.GingivaBottom];
                        if (bot != null)
                        {
                            ret = VisualizeGingivaThickness(top, bot, TextureChannel, minThickness, maxThickness);
                        }
                    }
                }
            }

            GC.KeepAlive(this);
            // Only the result of the last visualization call is returned; if no pair was
            // visualized, the result is SUCCESS.
            return ret;
        }

        public static void AdjustPonticBottomsAboveGingivaBottom(List<Tooth> teeth)
        {
            foreach (var t in teeth)
            {
                var bot = t[ToothPartType.GingivaBottom];
                if (bot != null)
                {
                    // WaxupPartPontic takes precedence over PonticMethylAcChairside. Only the
                    // first of them present on the tooth is fitted to its GingivaBottom, with a
                    // 0.1f argument.
                    ToothPartType[] priority = new ToothPartType[] {  ToothPartType.WaxupPartPontic, ToothPartType.PonticMethylAcChairside };
                    foreach (var item in priority)
                    {
                        var wp = t[item];
                        if (wp != null)
                        {
                            AdaptToGingiva.FitToGingiva(wp, bot, 0.1f, false);
                            break;
                        }
                    }
                }
            }
        }

        public void AdjustPonticBottomsAboveGingivaBottom()
        {
            // Runs the static version over this processor's current ApplicableTeeth.
            AdjustPonticBottomsAboveGingivaBottom(ApplicableTeeth);
            GC.KeepAlive(this);
        }
    }
}
