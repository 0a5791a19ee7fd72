/*
 * Sets the insertion direction for teeth with implant-based abutments, storing it as the
 * abutment-top axis, and then rebuilds their blocked-out sockets and bottom parts. Applicability
 * comes from the base InsertionDirectionProcessor, with priority dropped to 0 when no
 * ImplantBaseAbutment tooth still lacks a top axis. UpdateBottoms first lets listeners of the
 * changed event claim teeth, then may hand the work to the base helper. Otherwise it blocks out
 * each socket along its top axis, with the implant base taken off during the block-out.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using DentalData;
using System.Xml.XPath;
using DentalHelperLib;
using DentalConfig;
using DentalNesting;
using DentalBaseDotNet;
using System.Linq;

namespace DentalProcessors
{
    public class AbutmentInsertionDirectionProcessor : InsertionDirectionProcessor
    {

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.BottomParts, ToothPartType.AxisParams, ToothPartType.TCAbutmentSocket);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.BottomParts, ToothPartType.AxisParams);
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            return ToothPartTypeCollection.MergedParts;
        }

        public override ImplantTypeCollection GetRequiredImplantTypes()
        {
            return new ImplantTypeCollection(ImplantType.ImplantBaseAbutment);
        }

        public override ToothPartTypeCollection GetPartsForUpdateBottomsBeforeProcessorClose()
        {
            return new ToothPartTypeCollection(ToothPartType.TCAbutmentSocket, ToothPartType.BottomParts);
        }

        /// <summary>
        /// Definition is required only while some ImplantBaseAbutment tooth has no top axis; a null
        /// or empty list gives false.
        /// </summary>
        public override bool InsertionDirectionDefinitionRequired(List<Tooth> superApplicableTeeth)
        {
            if (superApplicableTeeth != null && superApplicableTeeth.Count > 0)
            {
                foreach (Tooth t in superApplicableTeeth)
                {
                    if (t.ImplantType == ImplantType.ImplantBaseAbutment && !t.AxisAbutmentTopDefined)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public override bool InsertionDirectionDefinitionPossible(Tooth t)
        {
            if (t == null)
            {
                return false;
            }
            if (ImplantTypeCollection.ImplantAbutments.Contains(t.ImplantType))
            {
                return true;
            }
            return false;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> superApplicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            // When the base would run but no top axis is missing, priority becomes 0 and the list
            // is still returned.
            if (priority > 0 && !InsertionDirectionDefinitionRequired(superApplicableTeeth))
            {
                priority = 0;
                return superApplicableTeeth;
            }
            return superApplicableTeeth;
        }

        /// <summary>
        /// Both axes receive the same vector before the tooth is marked through SetProcessorUsed.
        /// </summary>
        public override void SetAxisInsertion(Tooth t, Vec3 axis)
        {
            t.AxisAbutmentTop = axis;
            t.AxisInsertion = axis;
            SetProcessorUsed(t, axis);
        }

        public override Vec3 GetAxisInsertion(Tooth t)
        {
            // Falls back to AxisInsertion while no top axis is defined.
            return t.AxisAbutmentTopDefined ? t.AxisAbutmentTop : t.AxisInsertion;
        }

        /// <summary>
        /// Sums each tooth's usable axis (the top axis, else GetAxisInsertion), skipping NaN,
        /// infinite and zero vectors, then normalizes the sum. For example, (0,0,1) and (0,1,0)
        /// give about (0,0.707,0.707).
        /// </summary>
        public override Vec3 AxisInsertionForBridge(List<Tooth> bridge)
        {
            Vec3 v = new Vec3(0, 0, 0);
            foreach (Tooth t in bridge)
            {
                var w = t.AxisAbutmentTop;
                if (w.isNaN_Or_Infinity || w.isZeroVector)
                {
                    w = GetAxisInsertion(t);
                }
                if (!w.isNaN_Or_Infinity && !w.isZeroVector)
                {
                    v += w;
                }
            }
            v.Normalize();
            // An empty bridge or one with only unusable axes leaves the zero sum, which this check
            // sends to the base calculation.
            if (v.isNaN_Or_Infinity || v.isZeroVector)
            {
                return base.AxisInsertionForBridge(bridge);
            }
            return v;
        }

        public override bool IsAxisInsertionDefined(Tooth t)
        {
            // Only the top axis counts; AxisInsertion alone does not make the direction defined.
            return t.AxisAbutmentTopDefined;
        }

        public override void UpdateBottoms(List<Tooth> teeth)
        {
            List<Tooth> restart = new List<Tooth>();
            // Listeners may add teeth to restart, and those teeth are dropped from this call; if
            // every tooth is dropped, nothing is rebuilt.
            InsertionDirectionProcessor.InvokeInsertionDirectionProcessorChangedEvent(this, teeth, restart);
            if (restart.Count > 0)
            {
                List<Tooth> restart1 = new List<Tooth>();
                foreach (Tooth t in teeth)
                {
                    if (!restart.Contains(t))
                    {
                        restart1.Add(t);
                    }
                }
                teeth = restart1;
                if (restart1.Count == 0)
                {
                    return;
                }
            }
            // When the helper takes the call with these teeth and reports true, this call returns
            // without doing the work itself.
            if (TryRunFunctionWithArgumentsAvoidWindowsHangDetection<List<Tooth>>(new Action<List<Tooth>>(UpdateBottoms), teeth))
            {
                return;
            }

            try
            {
                List<Tooth> list = new List<Tooth>();
                foreach (Tooth t in teeth)
                {
                    ToothPart partOld;
                    // Only teeth with a socket are rebuilt. An existing implant base is removed
                    // together with any ImplantModification part, the socket is blocked out along
                    // AxisAbutmentTop, and the same base part is added back afterwards.
                    if (t[ToothPartType.TCAbutmentSocket] != null)
                    {
                        partOld = t[ToothPartType.ImplantBase];
                        if (partOld != null)
                        {
                            list.Add(t);
                            if (!m_TeethWhereUpdateBottomsWasCalled.Contains(t))
                            {
                                m_TeethWhereUpdateBottomsWasCalled.Add(t);
                            }
                            t.RemovePart(partOld);
                            t.RemovePartByType(ToothPartType.ImplantModification);
                        }
                        // Every socket tooth is recorded once, whether or not it had an implant
                        // base.
                        if (!m_TeethWhereUpdateBottomsWasCalled.Contains(t))
                        {
                            m_TeethWhereUpdateBottomsWasCalled.Add(t);
                        }
                        try
                        {
                            var watchDog = WatchDog;
                            Vec3 axisTop = t.AxisAbutmentTop;
                            AbutmentBottomProcessor.BlockOutAbutmentTop(t[ToothPartType.TCAbutmentSocket], axisTop, true, true, watchDog);
                        }
                        finally
                        {
                            if (partOld != null)
                            {
                                t.AddPart(partOld);
                            }
                        }
                    }
                }
                // Only teeth that had an implant base go on to the base UpdateBottoms.
                if (list.Count > 0)
                {
                    base.UpdateBottoms(list);
                }
            }
            catch (Exception exc)
            {
                // Any exception is reported and not rethrown.
                DentalConfig.ErrorReporting.HandleException(exc, false);
            }
        }


        public bool IsV2()
        {
            // True when the configured abutment design implementation version is 2 or higher.
            return Config.ApplicationSettings.AbutmentDesignImplementationVersion >= 2;
        }



    }

}
