/*
 * Finds teeth whose abutment, endo or merged parts carry the crown-bottom mark but still have no
 * crown, and clears that mark so the tooth can be restored again. It also clears the endo-crown
 * preparation mark when the tooth has no endo crown. PrepareActionForTooth runs per tooth and
 * records each cleared mark in m_AllowedForTheseParts. UndoAllowedForTheseParts later sets those
 * marks back, and FinalizeAction prompts the user to open the superstructure wizard. Static
 * helpers list teeth whose merged part is still waiting to be merged, and give a three-state
 * answer on whether the abutment superstructure workflow has begun.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using DentalBaseDotNet;
using DentalHelperLib;
using DentalConfig;
using DentalData;

namespace DentalProcessors
{
    public class AllowSuprastructureProcessor : IProcessor
    {
        /// <summary>
        /// Each entry pairs a part, held through WeakReferenceT, with the processor type whose mark
        /// was cleared on it. This class only adds entries and never removes them.
        /// </summary>
        public List<KeyValuePair<WeakReferenceT<ToothPart>, Type>> m_AllowedForTheseParts;

        public AllowSuprastructureProcessor()
        {
            m_AllowedForTheseParts = new List<KeyValuePair<WeakReferenceT<ToothPart>, Type>>();
        }

        #region functions

        /// <summary>
        /// Tipyca cases son 
        /// 3 = pillar local
        /// 7 = pillar angulado
        /// 9 = endo
        /// </summary>
        public override ImplantTypeCollection GetRequiredImplantTypes()
        {
            return new ImplantTypeCollection(ImplantType.Local, ImplantType.PillarAngle, ImplantType.Endo);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.MergeParts, ToothPartType.Abutment, ToothPartType.EndoCrown, ToothPartType.EndoCrownRev, ToothPartType.Bottom);
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return new ReconstructionTypeCollection();
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            // The input parts are the same five part types that this processor modifies.
            return GetModifiedParts();
        }

        public override void PrepareActionForTooth(Tooth t)
        {
            foreach (ToothPart p in t.Parts)
              if ((p != null) && GetModifiedParts().Contains(p.PartType))
              {
                // Each mark is cleared only when the matching restoration part is absent. It is
                // recorded before it is cleared, so UndoAllowedForTheseParts can set it back. One
                // part can get both entries.
                if (t[ToothPartType.Crown] == null)
                  if (p.GetProcessorsUsed(typeof(CrownBottomProcessor)))
                  {
                    m_AllowedForTheseParts.Add(new KeyValuePair<WeakReferenceT<ToothPart>, Type>(new WeakReferenceT<ToothPart>(p), typeof(CrownBottomProcessor)));
                    p.ClearProcessorsUsed(typeof(CrownBottomProcessor));
                  }

                if (t[ToothPartType.EndoCrown] == null)
                  if (p.GetProcessorsUsed(typeof(EndoCrownPreparationProcessor)))
                  {
                    m_AllowedForTheseParts.Add(new KeyValuePair<WeakReferenceT<ToothPart>, Type>(new WeakReferenceT<ToothPart>(p), typeof(EndoCrownPreparationProcessor)));
                    p.ClearProcessorsUsed(typeof(EndoCrownPreparationProcessor));
                  }
              }

            GC.KeepAlive(this);
        }

        public static void UndoAllowedForTheseParts(List<KeyValuePair<WeakReferenceT<ToothPart>, Type>> parts)
        {
            // A null or empty list does nothing.
            if ((parts == null) || (parts.Count == 0))
                return;

            for (int i = 0; i < parts.Count; i++)
              if (parts[i].Key != null)
              {
                ToothPart target = parts[i].Key.Target;
                // Parts that are gone or disposed since they were recorded are skipped without
                // notice. Every other part gets its recorded mark set again.
                if ((target != null) && (!target.IsDisposedViewerObject))
                  target.SetProcessorsUsed(parts[i].Value);
              }
        }

        public static List<Tooth> GetTeethWhereMergePartsIsStillPendingForAbutmentItself(List<Tooth> teeth)
        {
            // A null list gives null, not an empty list.
            if (teeth == null)
                return null;

            List<Tooth> result = new List<Tooth>();

            // A tooth qualifies when its merged part has no merge mark yet and has no crown or is
            // a device reconstruction. Its merged part must also still carry the crown-bottom
            // mark.
            for (int i = 0; i < teeth.Count; i++)
              if ((teeth[i][ToothPartType.MergeParts] != null) && (!teeth[i][ToothPartType.MergeParts].GetProcessorsUsed(typeof(MergePartsProcessor))))
                if ((teeth[i][ToothPartType.Crown] == null) || (teeth[i].ReconstructionType == ReconstructionType.Device))
                  if (teeth[i][ToothPartType.MergeParts].GetProcessorsUsed(typeof(CrownBottomProcessor)))
                    result.Add(teeth[i]);

            return result;
        }

        public static bool AreTeethWhereMergePartsIsStillPendingForAbutmentItself(List<Tooth> teeth)
        {
            // Returns true only for a non-empty result, so a null list gives false.
            List<Tooth> affectedTeeth = GetTeethWhereMergePartsIsStillPendingForAbutmentItself(teeth);
            if ((affectedTeeth != null) && (affectedTeeth.Count > 0))
                return true;

            return false;
        }

        public override void FinalizeAction()
        {
            ExoMessageBox.Show(ConfigBase.Translation["OpenWizardToConstructSuprastructure"]);

            GC.KeepAlive(this);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // The base filter runs first. This method then keeps only teeth that have a
            // modified-type part marked by the crown-bottom step and no crown.
            List<Tooth> result = base.GetApplicableTeeth(tryTeeth, ref priority);

            List<Tooth> finalResult = new List<Tooth>();

            foreach (Tooth t in result)
              foreach (ToothPart p in t.Parts)
                if ((p != null) && GetModifiedParts().Contains(p.PartType))
                {
                  // A device tooth counts only if some tooth in tryTeeth has a non-device
                  // reconstruction with a bottom part. That tooth must also either not be screw
                  // retained or have no merged part apart from abutments.
                  if (t.ReconstructionType == ReconstructionType.Device)
                  {
                    bool found = false;
                    foreach (Tooth t2 in tryTeeth)
                      if (ReconstructionTypeCollection.TeethWithReconstructions.Contains(t2.ReconstructionType) && 
                          (t2.ReconstructionType != ReconstructionType.Device) && 
                          (t2.GetPartByType(ToothPartTypeCollection.Bottoms) != null) &&
                          ((!t2.ImplantTypeIsScrewRetained) || (t2.GetPartByType(ToothPartTypeCollection.MergedPartsExcludingAbutments) == null)))
                      {
                        found = true;
                        break;
                      }

                    if (!found)
                      continue;
                  }

                  // The check runs once per matching part, but a tooth with several such parts is
                  // added only once.
                  if ((p.GetProcessorsUsed(typeof(CrownBottomProcessor))) && (t[ToothPartType.Crown] == null) && (!finalResult.Contains(t)))
                    finalResult.Add(t);
                  }

            GC.KeepAlive(this);
            return finalResult;
        }

        /// <summary>
        /// Null means the question does not apply: no tooth, an empty merged part, a core, a merged
        /// bridge or wax-up, or a device reconstruction. A crown returns true before the device
        /// check is reached.
        /// </summary>
        public static bool? IsAbutmentSuprastructureWorkflowStarted(Tooth t)
        {
            if (t == null)
                return null;

            ToothPart mp = t[ToothPartType.MergeParts];
            if ((mp == null) || (mp.TriangleCount == 0))
                return null;

            if (t[ToothPartType.Core] != null)
                return null;

            if (t.GetPartByType(ToothPartTypeCollection.MergedBridgesOrWaxups) != null)
                return null;

            if (t[ToothPartType.Crown] != null)
                return true;

            if (t.ReconstructionType == ReconstructionType.Device)
                return null;

            // Once the crown case has returned, true needs this processor's mark on the merged
            // part and no crown-bottom mark, on a tooth that is not screw retained. Anything else
            // gives false.
            if ((!mp.GetProcessorsUsed(typeof(CrownBottomProcessor))) &&
                  (mp.GetProcessorsUsed(typeof(AllowSuprastructureProcessor))) &&
                  (t.ReconstructionType != ReconstructionType.Device) &&
                  (!t.ImplantTypeIsScrewRetained))
              if ((t[ToothPartType.Crown] == null) || ((t[ToothPartType.Abutment] == null) && (t[ToothPartType.Coping] == null)))
                return true;

            return false;
        }

        public virtual bool AreAllApplicableEndos()
        {
            // An empty ApplicableTeeth returns true.
            foreach (Tooth t in ApplicableTeeth)
              if (t.ImplantType != ImplantType.Endo)
              {
                GC.KeepAlive(this);
                return false;
              }

            return true;
        }
        #endregion
    }
}
