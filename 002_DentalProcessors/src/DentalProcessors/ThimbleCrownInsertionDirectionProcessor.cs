/*
 * Handles insertion direction for thimble crowns. It stores each tooth's direction in
 * AxisHybridCrownBottom and only accepts teeth that have an alternative merged main crown top.
 * GetApplicableTeeth filters the base selection and drops the priority to 0 when every remaining
 * tooth already has a usable axis. The axis overrides at the end send all axis reads, writes and
 * checks to AxisHybridCrownBottom, and AxisInsertionForBridge averages those per-tooth axes.
 */
using System;
using System.Collections.Generic;
using DentalHelperLib;
using DentalData;
using static DentalProcessors.DentalProcessorDLL;
using DentalConfig;
using DentalBaseDotNet;
using drw = System.Drawing;

namespace DentalProcessors
{
    public class ThimbleCrownInsertionDirectionProcessor : InsertionDirectionProcessor
    {
        public override ToothPartTypeCollection GetModifiedParts()
        {
            ToothPartTypeCollection ModifiedPart = new ToothPartTypeCollection(ToothPartType.MergingHelpers_MergedMainCrownTop);
            return ModifiedPart;
        }
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            ToothPartTypeCollection ModifiedParts = new ToothPartTypeCollection(ToothPartType.BridgeCollisionPunch, ToothPartType.MinThickness, ToothPartType.BridgeMinDistanceStructure_InternalMarker, ToothPartType.BridgeMinDistanceStructure_ExternalMarker);
            return ModifiedParts;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            ToothPartTypeCollection InputParts = new ToothPartTypeCollection(ToothPartType.MergingHelpers_MergedMainCrownTop, ToothPartType.MergingHelpers_AlternativeMergedMainCrownTop);
            return InputParts;
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Implant, ToothPartType.Model).Join(ToothPartTypeCollection.MergedBridgesOrWaxups);
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return null;
        }

        public override ToothPartTypeCollection GetPartsForUpdateBottomsBeforeProcessorClose()
        {
            return new ToothPartTypeCollection(ToothPartType.MergingHelpers_MergedMainCrownTop);
        }

        /// <summary>
        /// Returns true as soon as one tooth has a NaN, infinite or zero axis. A null or empty list
        /// returns false.
        /// </summary>
        public override bool InsertionDirectionDefinitionRequired(List<Tooth> superApplicableTeeth)
        {
            if ((superApplicableTeeth == null) || (superApplicableTeeth.Count == 0))
            {
                GC.KeepAlive(this);
                return false;
            }
            foreach (Tooth t in superApplicableTeeth)
            {
                if ((t.AxisHybridCrownBottom.isNaN_Or_Infinity) || (t.AxisHybridCrownBottom.isZeroVector))
                {
                    GC.KeepAlive(this);
                    return true;
                }
            }
            return false;
        }

        public override bool InsertionDirectionDefinitionPossible(Tooth t)
        {
            if (t != null)
            {
                if (t[ToothPartType.MergingHelpers_AlternativeMergedMainCrownTop] != null)
                    return true;
            }
            GC.KeepAlive(this);
            return false;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> retTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (retTeeth == null)
                return null;

            // The loop runs backwards so RemoveAt does not shift teeth that have not been visited
            // yet.
            for(int i = retTeeth.Count-1; i>=0; i--)
            {
                if (retTeeth[i][ToothPartType.MergingHelpers_AlternativeMergedMainCrownTop] == null)
                {
                    retTeeth.RemoveAt(i);
                    continue;
                }
            }

            // Priority survives only when some remaining tooth still lacks an axis. Two teeth that
            // both have valid axes, or an empty list after filtering, give priority 0.
            if ((priority > 0) && (!this.InsertionDirectionDefinitionRequired(retTeeth)))
                priority = 0;
            return retTeeth;
        }

        public override void UpdateBottoms(List<Tooth> teeth)
        {
            base.UpdateBottoms(teeth);
        }

        /// <summary>
        /// Adds the valid axes and normalises the sum. For example, (0,0,1) plus (1,0,0) gives
        /// (0.707,0,0.707). If no axis is valid, or the axes cancel out, as with (0,0,1) plus
        /// (0,0,-1), the sum is zero and the result is NaN.
        /// </summary>
        public override Vec3 AxisInsertionForBridge(List<Tooth> bridge)
        {
            if ((bridge == null) || (bridge.Count == 0))
            {
               GC.KeepAlive(this);
               return Vec3.NaN;
            }

            Vec3 retDirection = Vec3.Zero;
            foreach (Tooth CurrentTooth in bridge)
            {
                Vec3 currentTeethAxis = GetAxisInsertion(CurrentTooth);
                if (!currentTeethAxis.isNaN_Or_Infinity)
                    retDirection += currentTeethAxis;
            }

            if (retDirection.isZeroVector)
            {
                GC.KeepAlive(this);
                return Vec3.NaN;
            }

            Vec3 RetVal = retDirection.GetNormalized();
            GC.KeepAlive(this);
            return RetVal;
        }
        /// <summary>
        /// Stores the axis on the tooth first and then lets the base class record it as used for
        /// this tooth.
        /// </summary>
        public override void SetAxisInsertion(Tooth t, Vec3 axis)
        {
            t.AxisHybridCrownBottom = axis;
            base.SetProcessorUsed(t, axis);
        }
        public override Vec3 GetAxisInsertion(Tooth t)
        {
            Vec3 retVal = t.AxisHybridCrownBottom;
            GC.KeepAlive(this);
            return retVal;
        }
        public override bool IsAxisInsertionDefined(Tooth t)
        {
            // A zero axis counts as undefined, the same test that
            // InsertionDirectionDefinitionRequired uses.
            bool retVal = !t.AxisHybridCrownBottom.isNaN_Or_Infinity && !t.AxisHybridCrownBottom.isZeroVector;
            GC.KeepAlive(this);
            return retVal;
        }
    }
}
