/*
 * Configures a margin-based processor whose only output part is BruxismShield, built from a margin
 * line on the tooth. The coupling methods make a margin required and take waxup and margin parts
 * as inputs. They forbid waxup, pontic and adapted parts and the total-teeth bite splint
 * reconstruction. A border comes either from an interactive spline or from a mesh curve; both are
 * turned into a point list and passed to a point-list overload. Tooth selection rejects
 * implant-style teeth and narrows the result to the current tooth when one is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using DentalHelperLib;
using DentalData;
using DentalBaseDotNet;

namespace DentalProcessors
{
    public partial class EmergenceProfileProcessor : PreparationMarginProcessor
    {
        public EmergenceProfileProcessor() : base()
        {
            ControlTypeName = @"DentalProcessorControls.EmergenceProfileProcessorControl";

            // The inherited modified-part list is cleared first so BruxismShield is its only
            // entry, whatever the base constructor added.
            m_ModifiedParts.Clear();
            m_ModifiedParts.Add(ToothPartType.BruxismShield);
            m_DongleModuleID = 2;
        }

        /// <summary>
        /// No automatic margin guess is offered; this override always returns null.
        /// </summary>
        public override MeshCurveObjectDotNet GuessInitialMargin(Tooth t, List<Vec3> clickedPositions)
        {
            return null;
        }

        public override ToothPartType DetermineGenerateToothPartType(Tooth t)
        {
            return ToothPartType.BruxismShield;
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Margin);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(new ToothPartType[4] { ToothPartType.WaxupInner, ToothPartType.WaxupFromPreparation, ToothPartType.DefaultWaxupOrAnatomyUpper, ToothPartType.Margin });
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.BruxismShield);
        }
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            var coll = new ToothPartTypeCollection(ToothPartType.WaxupPart,
                ToothPartType.PonticWaxup, ToothPartType.Adapted);
            GC.KeepAlive(this);
            return coll;
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return null;
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.TotalTeethBiteSplint);
        }

        public ToothPart GenerateEmergenceProfileBorder(Tooth t, SplineCurveDrawingInterface prepline)
        {
            // A null spline or one with fewer than three control points yields null without
            // sampling; otherwise the curve is sampled with a step argument of 0.05 and the
            // samples drive the border.
            if (prepline != null && prepline.PointCount >= 3)
            {
                var pts = prepline.SampleCurve(0.05);
                GC.KeepAlive(this);
                return GenerateEmergenceProfileBorder(t, pts);
            }
            GC.KeepAlive(this);
            return null;
        }

        public ToothPart GenerateEmergenceProfileBorder(Tooth t, MeshCurveObjectDotNet prepline)
        {
            if (prepline != null && prepline.PointCount >= 3)
            {
                // A mesh curve already holds points, so its local-space points are used directly
                // instead of resampling; the same three-point minimum applies.
                var pts = prepline.PointsLocal;
                GC.KeepAlive(this);
                return GenerateEmergenceProfileBorder(t, pts);
            }
            GC.KeepAlive(this);
            return null;
        }

        public static bool IsFreeDrawAcceptable(Tooth t, MeshCurveObjectDotNet pl)
        {
            if (t != null && pl != null)
            {
                // Global-space points are copied into a new list for the list-based check; a null
                // tooth or curve gives false.
                var ptsGlobal = new List<Vec3>(pl.PointsGlobal);
                return IsFreeDrawAcceptable(t, ptsGlobal);
            }
            return false;
        }

        public static bool IsFreeDrawAcceptable(Tooth t, SplineCurveDrawingInterface tif)
        {
            if (t != null && tif != null)
            {
                List<Vec3> ptsGlobal = new List<Vec3>(tif.RenderPoints);
                return IsFreeDrawAcceptable(t, ptsGlobal);
            }
            return false;
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // Implant and undefined implant types are excluded, and so is a stock abutment whose
            // configuration says it is not multi-unit; a stock abutment with no configuration
            // object falls through to the later checks.
            if (t.ImplantType == ImplantType.Implant ||
                t.ImplantType == ImplantType.Undefined ||
                (t.ImplantType == ImplantType.StockAbutment &&
                 t.ImplantConfigs != null &&
                 t.ImplantConfigs.StockAbutmentConfig != null &&
                 !t.ImplantConfigs.StockAbutmentConfig.IsMultiUnitAbutment))
            {
                GC.KeepAlive(this);
                return false;
            }

            var bp = t[ToothPartType.BruxismShield];
            // An existing BruxismShield that is not marked as produced by this processor excludes
            // the tooth.
            if (bp != null && !bp.GetProcessorsUsed(typeof(EmergenceProfileProcessor)))
            {
                bool? retVal = false;
                GC.KeepAlive(this);
                return retVal;
            }
            GC.KeepAlive(this);

            // Null means no rule here excluded the tooth; this method never returns true.
            return null;

        }
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            var ats = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (ats != null && ats.Count > 0)
            {
                if (CurrentTooth != null)
                {
                    // With a current tooth set, the whole result becomes an empty list unless that
                    // tooth has a margin and is in the base result. For example, base teeth {11,
                    // 12} with current tooth 13 give an empty list.
                    if (CurrentTooth[ToothPartType.Margin] == null || !ats.Contains(CurrentTooth))
                    {
                        GC.KeepAlive(this);
                        return new List<Tooth>();
                    }
                }
                return ats;
            }
            GC.KeepAlive(this);
            return ats;
        }
    }
}
