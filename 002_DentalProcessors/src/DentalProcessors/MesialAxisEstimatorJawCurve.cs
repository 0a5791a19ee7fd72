using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    /// <summary>
    /// The jaw curve of the estimator: the dental arch seen along the jaw's occlusal axis (z),
    /// with the direction to the front teeth (y) and across the arch (x = y x z).
    /// </summary>
    public partial class MesialAxisEstimator
    {
        private Vec3 m_MidlineCenter = Vec3.NaN;
        private Vec3 m_DirectionToFrontTeeth = Vec3.NaN;

        /// <summary>
        /// Builds the jaw curve from the positions of the teeth (their centre, else the centre of
        /// the parts that belong to them alone). Teeth of one position on both sides give the
        /// patient's left and the midline; the central incisors say where the front is (without
        /// them the front follows from the left and the occlusal axis). With fewer than two
        /// positions, or neither pairs nor incisors, the estimate might be wrong.
        /// convertMetaTeethToZeroPos is not needed here: teeth without a valid number are not used.
        /// </summary>
        public void init(Jaw jaw, List<Tooth> restrictToTeeth, bool? convertMetaTeethToZeroPos)
        {
            _jaw = jaw;
            tpsUsedForAlignment = new List<ToothPart>();
            var positions = new List<KeyValuePair<Tooth, Vec3>>();
            foreach (Tooth t in restrictToTeeth ?? new List<Tooth>())
            {
                if (!t.HasValidToothNumber)
                    continue;
                List<ToothPart> own = t.Parts.Where(p => p.VertexCount > 0 && p.Teeth.Count == 1).ToList();
                Vec3? position = t.Center ?? (own.Count > 0 ? own.Aggregate(Vec3.Zero, (sum, p) => sum + p.GetCenter()) / own.Count : (Vec3?)null);
                if (position == null || position.Value.isNaN_Or_Infinity)
                    continue;
                positions.Add(new KeyValuePair<Tooth, Vec3>(t, position.Value));
                tpsUsedForAlignment.AddRange(own);
            }
            _knownPositionsUsed = positions.Count;
            upperjawPresent = positions.Any(p => p.Key.IsUpper == true);
            lowerjawPresent = positions.Any(p => p.Key.IsUpper == false);
            Vec3 z = (jaw?.AxisOcclusal ?? Vec3.AxisZ).GetNormalized();
            axisOcclusalFromAlignment = z;
            axisOcclusalIsUpper = false;
            initialized = false;
            if (positions.Count == 0)
                return;
            // The two sides' teeth of the same position pair up: the pairs give the direction across
            // the arch and the midline (their middles), free of teeth that one side lacks.
            var pairs = positions.Where(p => p.Key.Quadrant == 1 || p.Key.Quadrant == 4)
                .SelectMany(r => positions.Where(l => (l.Key.Quadrant == 2 || l.Key.Quadrant == 3) && l.Key.PositionInQuadrant == r.Key.PositionInQuadrant && l.Key.IsUpper == r.Key.IsUpper)
                    .Select(l => new KeyValuePair<Vec3, Vec3>(r.Value, l.Value))).ToList();
            List<Vec3> incisors = positions.Where(p => p.Key.PositionInQuadrant == 1).Select(p => p.Value).ToList();
            Vec3 centre = pairs.Count > 0
                ? pairs.Aggregate(Vec3.Zero, (sum, p) => sum + (p.Key + p.Value) / 2) / pairs.Count
                : positions.Aggregate(Vec3.Zero, (sum, p) => sum + p.Value) / positions.Count;
            Vec3 x = pairs.Count > 0 ? Plane(pairs.Aggregate(Vec3.Zero, (sum, p) => sum + (p.Value - p.Key)), z) : Vec3.NaN;
            Vec3 y = x.isNaN_Or_Infinity ? Vec3.NaN : x.Cross(z);
            Vec3 incisorsMean = incisors.Count > 0 ? incisors.Aggregate(Vec3.Zero, (s2, p) => s2 + p) / incisors.Count : Vec3.NaN;
            // The incisors decide where the front is.
            if (!incisorsMean.isNaN && (y.isNaN_Or_Infinity || (incisorsMean - centre).Dot(y) < 0))
                y = y.isNaN_Or_Infinity ? Plane(incisorsMean - centre, z) : y * -1;
            estimateMightBeWrong = positions.Count < 2 || y.isNaN_Or_Infinity;
            if (y.isNaN_Or_Infinity)
                y = Plane(Math.Abs(z.y) < 0.9 ? Vec3.AxisY : Vec3.AxisX, z);
            x = y.Cross(z);
            m_DirectionToFrontTeeth = y;
            m_MidlineCenter = !incisorsMean.isNaN ? incisorsMean : centre + y * positions.Max(p => (p.Value - centre).Dot(y));
            jawScanCenter = centre;
            // The curve's origin lies on the midline level with the hindmost tooth, so that the
            // teeth run from 90 degrees on one side over 0 (the front) to 90 on the other.
            Vec3 origin = centre + y * positions.Min(p => (p.Value - centre).Dot(y));
            _MatrixFromJawToJawcurve = Matrix4.TransformationFromCoordinateSystem(x, y, z, origin);
            initialized = true;
        }

        /// <summary>
        /// The angle (radians) of the point around the arch's centre, from the front direction:
        /// 0 at the front, of opposite signs on the two sides, up to 90 degrees at the hindmost
        /// tooth; NaN before init.
        /// </summary>
        public double GetParameterAlongJawCurve(Vec3 p)
        {
            if (!initialized || p.isNaN_Or_Infinity)
                return double.NaN;
            Vec3 q = _MatrixFromJawToJawcurve.Mult(p);
            return Math.Atan2(q.x, q.y);
        }

        /// <summary>
        /// The mesial direction of the tooth at the location (else at its position): along the
        /// arch towards the front.
        /// NaN before init, without a position, or while the estimate might be wrong and that may
        /// not be ignored. UseAPOC is left false: no other source is used here.
        /// </summary>
        public Vec3 getMesialEstimateForTooth(Tooth t, Vec3? location, bool ignoreAxisCouldBeWrong, ref bool UseAPOC)
        {
            UseAPOC = false;
            if (!initialized || (estimateMightBeWrong && !ignoreAxisCouldBeWrong))
                return Vec3.NaN;
            Vec3? at = location != null && !location.Value.isNaN_Or_Infinity ? location : t.Center;
            if (at == null)
            {
                List<ToothPart> own = t.Parts.Where(p => p.VertexCount > 0).ToList();
                if (own.Count == 0)
                    return Vec3.NaN;
                at = own.Aggregate(Vec3.Zero, (sum, p) => sum + p.GetCenter()) / own.Count;
            }
            double angle = GetParameterAlongJawCurve(at.Value);
            // Towards the front (angle 0); a tooth right at the front goes by its quadrant's side.
            double side = Math.Abs(angle) > 1e-9 ? -Math.Sign(angle) : t.Quadrant == 1 || t.Quadrant == 4 ? 1 : -1;
            Vec3 mesial = new Vec3(Math.Cos(angle), -Math.Sin(angle), 0) * side;
            return _MatrixFromJawToJawcurve.Inverse().MultDirMatrix(mesial).GetNormalized();
        }

        /// <summary>The midline of the dental arch and the direction to the front teeth; false before init.</summary>
        public bool getDentalArchMidlineCenterAndDirectionToFrontTeeth(out Vec3 center, out Vec3 direction)
        {
            center = m_MidlineCenter;
            direction = m_DirectionToFrontTeeth;
            return initialized;
        }

        /// <summary>The part of the vector in the plane of the axis, normalized; NaN when nothing is left.</summary>
        private static Vec3 Plane(Vec3 v, Vec3 axis)
        {
            Vec3 flat = v - axis * v.Dot(axis);
            return flat.GetLength() < 1e-9 ? Vec3.NaN : flat.GetNormalized();
        }
    }
}
