/*
 * The bridge checks of the connector step that no file declared: the bridges whose teeth are inserted in
 * different directions (a bridge milled in one piece has one direction), the lengths of a bridge's spans along
 * the arc through its teeth (the pontics between two pillars, the pontics beyond the last pillar, the whole
 * bridge), and the thickness of a merged part sampled along those spans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public partial class ConnectorProcessor
    {
        /// <summary>The largest angle (degrees) between two teeth's insertion directions that one milled bridge still takes.</summary>
        const double BridgeInsertionDirectionToleranceDegrees = 1.0;

        /// <summary>The distance (mm) between two samples of the thickness along a bridge's arc.</summary>
        const double BridgeThicknessSampleStep = 0.5;

        /// <summary>The bridges among the lists whose teeth have insertion directions more than the tolerance apart (teeth without one are not asked).</summary>
        public static List<ToothList> CheckBridgeInsertionDirectionForMilling(List<ToothList> teeth)
        {
            var result = new List<ToothList>();
            foreach (ToothList bridge in teeth)
            {
                List<Vec3> directions = bridge.Where(t => t.AxisInsertionDefined).Select(t => t.AxisInsertion.GetNormalized()).ToList();
                if (directions.Exists(d => directions.Exists(o => Math.Acos(Math.Max(-1.0, Math.Min(1.0, d.Dot(o)))) * 180.0 / Math.PI > BridgeInsertionDirectionToleranceDegrees)))
                    result.Add(bridge);
            }
            return result;
        }

        /// <summary>Where a tooth stands on the bridge's arc: its centre, else that of the part a connector joins, else that of its first part with a mesh.</summary>
        static Vec3 BridgeToothCenter(Tooth t)
        {
            if (t.Center.HasValue)
                return t.Center.Value;
            ToothPart p = ConnectorPart.GetToothPartToBeConnected(t) ?? t.Parts.FirstOrDefault(part => part.VertexCount > 0);
            return p == null ? Vec3.NaN : p.GetCenter();
        }

        static double ArcLength(List<Vec3> arc)
        {
            double length = 0;
            for (int i = 1; i < arc.Count; i++)
                length += arc[i].distanceTo(arc[i - 1]);
            return length;
        }

        static BridgeWithLength BridgeSpan(List<Tooth> bridge, List<Vec3> arc, int from, int to, BridgeType type, List<Tooth> span, List<Tooth> pillars)
        {
            List<Vec3> spanArc = arc.GetRange(from, to - from + 1);
            return new BridgeWithLength { bridge = span, pillars = pillars, bridgetype = type, arc_approx = spanArc, length = ArcLength(spanArc), jawCurve_controlpoints = arc, transformation = Matrix4.Identity };
        }

        /// <summary>
        /// The spans of each bridge among the teeth, sorted along the jaw: the whole bridge (FullBridge), the pontics
        /// between two pillars (FreehangingBridge, measured from pillar to pillar) and the pontics beyond the first or
        /// last pillar (ExtensionBridge, measured from the pillar to the end). The pillars are the teeth that are no
        /// pontics. With setConstraintParameters the spans' lengths set the teeth's and connectors' size limits.
        /// </summary>
        public static List<BridgeWithLength> CalculateBridgeLengths(List<Tooth> teeth, bool setConstraintParameters, OutputForAutoTestSystemHelper.BridgeConstraintsData bridgeConstraintsData)
        {
            var result = new List<BridgeWithLength>();
            foreach (ToothList bridge in ToothSorter.FindBridges(teeth, false))
            {
                ToothSorter.SortTeethAlongJaw(bridge);
                List<Vec3> arc = bridge.Select(BridgeToothCenter).ToList();
                if (arc.Exists(c => c.isNaN_Or_Infinity))
                    continue;
                List<int> pillars = Enumerable.Range(0, bridge.Count).Where(i => !ReconstructionTypeCollection.Pontics.Contains(bridge[i].ReconstructionType)).ToList();
                result.Add(BridgeSpan(bridge, arc, 0, bridge.Count - 1, BridgeType.FullBridge, new List<Tooth>(bridge), pillars.ConvertAll(i => bridge[i])));
                if (pillars.Count == 0)
                    continue;
                for (int k = 1; k < pillars.Count; k++)
                    if (pillars[k] - pillars[k - 1] > 1)
                        result.Add(BridgeSpan(bridge, arc, pillars[k - 1], pillars[k], BridgeType.FreehangingBridge, bridge.GetRange(pillars[k - 1] + 1, pillars[k] - pillars[k - 1] - 1), new List<Tooth> { bridge[pillars[k - 1]], bridge[pillars[k]] }));
                int first = pillars[0], last = pillars[pillars.Count - 1];
                if (first > 0)
                    result.Add(BridgeSpan(bridge, arc, 0, first, BridgeType.ExtensionBridge, bridge.GetRange(0, first), new List<Tooth> { bridge[first] }));
                if (last < bridge.Count - 1)
                    result.Add(BridgeSpan(bridge, arc, last, bridge.Count - 1, BridgeType.ExtensionBridge, bridge.GetRange(last + 1, bridge.Count - 1 - last), new List<Tooth> { bridge[last] }));
            }
            if (setConstraintParameters)
            {
                foreach (BridgeWithLength bwl in result)
                {
                    bwl.tooth_params_from_bridgelength();
                    bwl.connector_params_from_bridgelength();
                }
            }
            return result;
        }

        /// <summary>
        /// Samples the merged part's cross-section along each bridge's arc (every BridgeThicknessSampleStep mm, between
        /// the first and last tooth centre) and reports each sample whose area, height or width (plus the measuring
        /// tolerance) is below the limit of the bridge's teeth (the minimum of Bridge_*Maximum). A bridge longer than
        /// its teeth's free-hanging length limit (Bridge_LengthMinimum, as CheckBridgeLengthConstraints reads it) is
        /// added to bridgesLongerThanMaxLength. The smallest area, width and height of each bridge go to the test data.
        /// </summary>
        public static List<BridgeSampleError> CalculateThicknessAlongArc(List<BridgeWithLength> bridges, ToothPart merged, List<BridgeWithLength> bridgesLongerThanMaxLength, OutputForAutoTestSystemHelper.BridgeConstraintsData bridgeConstraintsData)
        {
            var errors = new List<BridgeSampleError>();
            double tolerance = Config.ApplicationSettings.BridgeConstraintMeasurementTolerance;
            foreach (BridgeWithLength bwl in bridges)
            {
                List<Tooth> teeth = bwl.bridge.Union(bwl.pillars).ToList();
                if (teeth.Exists(t => bwl.length - tolerance > t.GetConstructionParam(ConstructionParam.Bridge_LengthMinimum, false)) && !bridgesLongerThanMaxLength.Contains(bwl))
                    bridgesLongerThanMaxLength.Add(bwl);
                List<Vec3> arc = bwl.arc_approx;
                if (merged == null || arc == null || arc.Count < 2)
                    continue;
                Vec3 up = Vec3.Zero;
                foreach (Tooth t in teeth)
                    if (!t.AxisOcclusal.isNaN_Or_Infinity)
                        up = up + t.AxisOcclusal;
                up = up.isZeroVector ? Vec3.AxisZ : up.GetNormalized();
                double reach = ArcLength(arc) / (arc.Count - 1);
                var minimum = new ConnectorPart.ConnectorSize { minArea = double.MaxValue, minWidth = double.MaxValue, minHeight = double.MaxValue };
                for (int i = 1; i < arc.Count; i++)
                {
                    Vec3 direction = (arc[i] - arc[i - 1]).GetNormalized();
                    double segment = arc[i].distanceTo(arc[i - 1]);
                    for (double s = i == 1 ? 0.0 : BridgeThicknessSampleStep; s <= segment; s += BridgeThicknessSampleStep)
                    {
                        Vec3 position = arc[i - 1] + direction * s;
                        Vec3 sliceUp = up.GetOrthogonalized(direction);
                        ConnectorPart.ConnectorSize size;
                        if (!ConnectorPart.MeasureCrossSection(merged, position, direction, sliceUp, reach, out size))
                            continue;
                        minimum.minArea = Math.Min(minimum.minArea, size.minArea);
                        minimum.minWidth = Math.Min(minimum.minWidth, size.minWidth);
                        minimum.minHeight = Math.Min(minimum.minHeight, size.minHeight);
                        foreach (var limit in new[] { new KeyValuePair<ConstructionParam, double>(ConstructionParam.Bridge_AreaMaximum, size.minArea), new KeyValuePair<ConstructionParam, double>(ConstructionParam.Bridge_HeightMaximum, size.minHeight), new KeyValuePair<ConstructionParam, double>(ConstructionParam.Bridge_WidthMaximum, size.minWidth) })
                        {
                            double wanted = teeth.Select(t => t.GetConstructionParamMinimum(limit.Key)).Where(v => !double.IsNaN(v)).DefaultIfEmpty(double.NaN).Max();
                            if (limit.Value + tolerance < wanted)
                                errors.Add(new BridgeSampleError { sliceposition = position, normal = direction, up = sliceUp, violatedParam = new KeyValuePair<ConstructionParam, KeyValuePair<double, double>>(limit.Key, new KeyValuePair<double, double>(limit.Value, wanted)), pillars = bwl.pillars, part = merged });
                        }
                    }
                }
                if (bridgeConstraintsData != null && minimum.minArea != double.MaxValue)
                {
                    bridgeConstraintsData.AreaValues.Add(minimum.minArea);
                    bridgeConstraintsData.WidthValues.Add(minimum.minWidth);
                    bridgeConstraintsData.HeightValues.Add(minimum.minHeight);
                }
            }
            return errors;
        }
    }
}
