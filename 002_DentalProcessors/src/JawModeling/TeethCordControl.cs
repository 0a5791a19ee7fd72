using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace JawModeling
{
    /// <summary>
    /// The cord's control: one control point per tooth (the tooth's centre control sphere) on the centre
    /// spline, with the occlusal and buccal splines beside it, and a control mesh that holds the control
    /// points as its vertices. Moving a tooth deforms the control mesh; the teeth then follow their control
    /// points (ComputeTransformationFromStartToCurrentState), keep the tilt they had at the start of the
    /// move (CorrectTilt) and are pushed together until neighbours touch (BringTeethInAGivenBlockInContact).
    /// </summary>
    public partial class TeethCord
    {
        // Where each tooth stood and which way its occlusal axis pointed when the current move began.
        private readonly List<Matrix4> m_StartMatrices = new List<Matrix4>();
        private readonly List<Vec3> m_StartOcclusalAxes = new List<Vec3>();

        private Vec3 ControlPointOf(int id)
        {
            return m_JawFTPsInCord[id].GetPositionFCS_Center();
        }

        private Vec3 OcclusalAxisInWorld(int id)
        {
            ToothPart tp = m_JawFTPsInCord[id].BaseToothPart;
            return tp.MatrixToWorld.MultDirMatrix(tp.AxisOcclusal).GetNormalized();
        }

        private static SplineCurveDrawingInterface NewSpline(Viewer viewer, List<Vec3> points)
        {
            var spline = new SplineCurveDrawingInterface(viewer, false, false, FeatureLabel.None);
            foreach (Vec3 p in points)
                spline.AddControlPoint(p, Vec3.AxisZ);
            return spline;
        }

        /// <summary>The centre, occlusal and buccal splines through the teeth's feature points (one control point per tooth).</summary>
        private void GenerateControlSplinesFromFTPs()
        {
            List<Vec3> centers = new List<Vec3>(), occlusal = new List<Vec3>(), buccal = new List<Vec3>();
            CollectFeaturePoints(centers, occlusal, buccal);
            m_ControlSplineCenter = NewSpline(m_ControlViewerTeethCord, centers);
            m_ControlSplineOcclusal = NewSpline(m_ControlViewerTeethCord, occlusal);
            m_ControlSplineBuccal = NewSpline(m_ControlViewerTeethCord, buccal);
        }

        private void CollectFeaturePoints(List<Vec3> centers, List<Vec3> occlusal, List<Vec3> buccal)
        {
            for (int i = 0; i < m_JawFTPsInCord.Count; i++)
            {
                Vec3 center = ControlPointOf(i);
                var points = new List<Vec3>();
                m_JawFTPsInCord[i].GetOcclusalPoints(points);
                Vec3 occ = points.Count > 0 ? points[0] : center + OcclusalAxisInWorld(i) * m_CordRadius;
                points.Clear();
                m_JawFTPsInCord[i].GetBuccalPoints(points);
                Vec3 bucc = points.Count > 0 ? points[0] : center;
                centers.Add(center);
                occlusal.Add(occ);
                buccal.Add(bucc);
            }
        }

        /// <summary>Moves the splines' control points onto the teeth's feature points as they are now.</summary>
        private void UpdateControlSplinesFromFTPs()
        {
            if (m_ControlSplineCenter == null)
                return;
            List<Vec3> centers = new List<Vec3>(), occlusal = new List<Vec3>(), buccal = new List<Vec3>();
            CollectFeaturePoints(centers, occlusal, buccal);
            SetSplinePoints(m_ControlSplineCenter, centers);
            SetSplinePoints(m_ControlSplineOcclusal, occlusal);
            SetSplinePoints(m_ControlSplineBuccal, buccal);
        }

        private static void SetSplinePoints(SplineCurveDrawingInterface spline, List<Vec3> points)
        {
            if (spline == null)
                return;
            spline.ClearControlPoints();
            foreach (Vec3 p in points)
                spline.AddControlPoint(p, Vec3.AxisZ);
        }

        /// <summary>The control mesh: the centre spline's control points as vertices (and its copy at the start of a move when asked).</summary>
        private unsafe void GenerateControlMeshFromControlSplines(bool alsoStartMesh)
        {
            if (m_ControlMesh != null)
                DentalBase.IMesh.Release(m_ControlMesh);
            m_ControlMesh = DentalBase.IMesh.Create(m_ControlSplineCenter.ControlPointCount, 0);
            UpdateControlMeshFromControlSplines();
            if (alsoStartMesh)
            {
                if (m_ControlMeshStart != null)
                    DentalBase.IMesh.Release(m_ControlMeshStart);
                m_ControlMeshStart = DentalBase.IMesh.Copy(m_ControlMesh);
            }
        }

        private unsafe void UpdateControlMeshFromControlSplines()
        {
            if (m_ControlMesh == null || m_ControlSplineCenter == null)
                return;
            for (int i = 0; i < Math.Min(m_ControlMesh->VertexCount, m_ControlSplineCenter.ControlPointCount); i++)
                m_ControlMesh->SetVertex(i, m_ControlSplineCenter.GetControlPoint(i));
        }

        private unsafe void UpdateControlSplinesFromControlMesh()
        {
            if (m_ControlMesh == null || m_ControlSplineCenter == null)
                return;
            for (int i = 0; i < Math.Min(m_ControlMesh->VertexCount, m_ControlSplineCenter.ControlPointCount); i++)
                m_ControlSplineCenter.Points[i] = m_ControlMesh->GetVertex(i);
        }

        /// <summary>Keeps the teeth's placements and occlusal axes and the control mesh as the start of the move.</summary>
        private unsafe void SaveStartConfiguration()
        {
            m_StartMatrices.Clear();
            m_StartOcclusalAxes.Clear();
            if (m_JawFTPsInCord == null)
                return;
            for (int i = 0; i < m_JawFTPsInCord.Count; i++)
            {
                m_StartMatrices.Add(m_JawFTPsInCord[i].BaseToothPart.MatrixToWorld);
                m_StartOcclusalAxes.Add(OcclusalAxisInWorld(i));
            }
            if (m_ControlMesh != null)
            {
                if (m_ControlMeshStart != null)
                    DentalBase.IMesh.Release(m_ControlMeshStart);
                m_ControlMeshStart = DentalBase.IMesh.Copy(m_ControlMesh);
            }
        }

        /// <summary>
        /// Deforms the control mesh for a move of the acting tooth: its control point goes where the matrix takes
        /// it; the other teeth of the block follow by a share that falls off towards the block's ends; the rest stay.
        /// </summary>
        private unsafe void DeformControlMesh(List<int> block, int actingID, Matrix4 actingMatrix)
        {
            if (m_ControlMesh == null || block == null || actingID < 0 || actingID >= m_ControlMesh->VertexCount)
                return;
            Vec3 acting = m_ControlMesh->GetVertex(actingID);
            Vec3 shift = actingMatrix.Mult(acting) - acting;
            int first = int.MaxValue, last = int.MinValue;
            foreach (int id in block)
            {
                first = Math.Min(first, id);
                last = Math.Max(last, id);
            }
            foreach (int id in block)
            {
                if (id < 0 || id >= m_ControlMesh->VertexCount)
                    continue;
                int reach = id < actingID ? actingID - first + 1 : last - actingID + 1;
                double weight = id == actingID ? 1.0 : Math.Max(0.0, 1.0 - (double)Math.Abs(id - actingID) / reach);
                m_ControlMesh->SetVertex(id, m_ControlMesh->GetVertex(id) + shift * weight);
            }
            UpdateControlSplinesFromControlMesh();
        }

        /// <summary>Moves the control points of the pinned teeth by their matrices (taken in the teeth's own coordinates).</summary>
        private unsafe void DeformControlMeshForPinnedTeeth(List<Matrix4> transformationMatrices, bool pinnedOnly, bool updateSplines)
        {
            if (m_ControlMesh == null || transformationMatrices == null)
                return;
            for (int i = 0; i < Math.Min(transformationMatrices.Count, m_ControlMesh->VertexCount); i++)
            {
                if (pinnedOnly && !m_JawFTPsInCord[i].IsFixed)
                    continue;
                Matrix4 toWorld = m_JawFTPsInCord[i].BaseToothPart.MatrixToWorld;
                Vec3 local = toWorld.Inverse().Mult(m_ControlMesh->GetVertex(i));
                m_ControlMesh->SetVertex(i, (transformationMatrices[i] * toWorld).Mult(local));
            }
            if (updateSplines)
                UpdateControlSplinesFromControlMesh();
        }

        /// <summary>
        /// For each tooth, the move that takes it from where it stands to its control point in the control mesh
        /// (a translation); the acting tooth, not moved yet, gets the acting matrix itself.
        /// </summary>
        private unsafe List<Matrix4> ComputeTransformationFromStartToCurrentState()
        {
            var result = new List<Matrix4>();
            if (m_JawFTPsInCord == null)
                return result;
            for (int i = 0; i < m_JawFTPsInCord.Count; i++)
            {
                Vec3 now = ControlPointOf(i);
                Vec3 target = m_ControlMesh != null && i < m_ControlMesh->VertexCount ? m_ControlMesh->GetVertex(i) : now;
                bool actingNotMovedYet = i == m_actingID && i < m_StartMatrices.Count && m_StartMatrices[i] == m_JawFTPsInCord[i].BaseToothPart.MatrixToWorld;
                result.Add(actingNotMovedYet ? m_actingMatrix : Matrix4.Translation(target - now));
            }
            return result;
        }

        /// <summary>
        /// Turns each tooth of the list back about its centre so that its occlusal axis points as at the start of
        /// the move (the acting tooth keeps a rotation of its own when allowed).
        /// </summary>
        internal void CorrectTilt(List<int> ids, bool onlyActing, bool keepActing, bool allowRotationOnActingTooth)
        {
            if (ids == null || m_JawFTPsInCord == null)
                return;
            foreach (int id in ids)
            {
                if (id < 0 || id >= m_JawFTPsInCord.Count || id >= m_StartOcclusalAxes.Count)
                    continue;
                if ((onlyActing && id != m_actingID) || (id == m_actingID && allowRotationOnActingTooth))
                    continue;
                Vec3 now = OcclusalAxisInWorld(id), start = m_StartOcclusalAxes[id];
                if (now.isNaN_Or_Infinity || start.isNaN_Or_Infinity || now.isAlmostEqual(start))
                    continue;
                m_JawFTPsInCord[id].TransformFeatureToothPart(Matrix4.Rotation(now, start, m_JawFTPsInCord[id].BaseToothPart.GetCenter()));
            }
        }

        private void CorrectTiltOnPinnedBow(List<int> block, bool onlyActing, bool keepActing, bool allowRotationOnActingTooth)
        {
            CorrectTilt(block, onlyActing, keepActing, allowRotationOnActingTooth);
        }

        /// <summary>The direction along the cord from the tooth to the next one (or from the previous one at the end).</summary>
        private Vec3 CordDirectionAt(int id)
        {
            int next = id + 1 < m_JawFTPsInCord.Count ? id + 1 : id, previous = next == id ? id - 1 : id;
            return previous < 0 ? m_JawFTPsInCord[id].AxisMesialInChain.GetNormalized() : (ControlPointOf(next) - ControlPointOf(previous)).GetNormalized();
        }

        /// <summary>The gap between two neighbouring teeth along the cord (their centres' distance less their half sizes); negative when they overlap.</summary>
        private double GapBetween(int a, int b)
        {
            Vec3 dir = (ControlPointOf(b) - ControlPointOf(a)).GetNormalized();
            ToothPart pa = m_JawFTPsInCord[a].BaseToothPart, pb = m_JawFTPsInCord[b].BaseToothPart;
            return ControlPointOf(a).distanceTo(ControlPointOf(b)) - (pa.GetSizeInDirection(dir) + pb.GetSizeInDirection(dir)) / 2;
        }

        /// <summary>
        /// Closes the gaps between the block's neighbouring teeth: from the acting tooth (else the block's first
        /// pinned tooth, else its first tooth) outward, each tooth is moved along the cord until it touches the one
        /// before it; pinned teeth stay.
        /// </summary>
        private bool BringTeethInAGivenBlockInContact(List<int> block, bool teethScalable)
        {
            if (block == null || block.Count < 2 || m_JawFTPsInCord == null)
                return true;
            var sorted = new List<int>(block);
            sorted.Sort();
            int anchorIndex = sorted.IndexOf(m_actingID);
            if (anchorIndex < 0)
                anchorIndex = Math.Max(0, sorted.FindIndex(id => m_JawFTPsInCord[id].IsFixed));
            for (int k = anchorIndex + 1; k < sorted.Count; k++)
                PushTowards(sorted[k - 1], sorted[k]);
            for (int k = anchorIndex - 1; k >= 0; k--)
                PushTowards(sorted[k + 1], sorted[k]);
            return true;
        }

        private void PushTowards(int fixedID, int movingID)
        {
            if (m_JawFTPsInCord[movingID].IsFixed)
                return;
            double gap = GapBetween(fixedID, movingID);
            if (Math.Abs(gap) < 1e-6)
                return;
            Vec3 dir = (ControlPointOf(movingID) - ControlPointOf(fixedID)).GetNormalized();
            m_JawFTPsInCord[movingID].TransformFeatureToothPart(Matrix4.Translation(dir * -gap));
        }

        private bool BringTeethInAGivenBlockInContactOnPinnedBow(List<int> block, bool teethScalable, bool usePinningInfo, uint mask)
        {
            BringTeethInAGivenBlockInContact(block, teethScalable);
            return true;
        }

        /// <summary>
        /// The factor by which the block's teeth would have to grow (or shrink) along the cord to fill the room
        /// between the block's end teeth exactly, kept within the chain's under- and over-scaling ratios; 1 when
        /// the block has fewer than three teeth.
        /// </summary>
        private double ComputeScalingFactorBeforeContact(List<int> block, bool ignoreFixed)
        {
            if (block == null || block.Count < 3)
                return 1.0;
            var sorted = new List<int>(block);
            sorted.Sort();
            double room = 0, size = 0;
            for (int k = 1; k < sorted.Count; k++)
            {
                Vec3 dir = (ControlPointOf(sorted[k]) - ControlPointOf(sorted[k - 1])).GetNormalized();
                room += ControlPointOf(sorted[k - 1]).distanceTo(ControlPointOf(sorted[k]));
                size += (m_JawFTPsInCord[sorted[k - 1]].BaseToothPart.GetSizeInDirection(dir) + m_JawFTPsInCord[sorted[k]].BaseToothPart.GetSizeInDirection(dir)) / 2;
            }
            if (size <= 0)
                return 1.0;
            double under = Config.ApplicationSettings.ChainModeUnderScalingRatio, over = Config.ApplicationSettings.ChainModeOverScalingRatio;
            return Math.Max(under, Math.Min(over, room / size));
        }

        private void ApplyScalingBeforeContactOnPinnedBow(List<int> block, bool inMainDirectionOnly, bool ignoreFixed)
        {
            ApplyScalingBeforeContact(block, inMainDirectionOnly, ignoreFixed);
        }

        /// <summary>The scaling about the tooth's occlusal point (its centre raised to the occlusal surface) in the tooth's chain frame, so its occlusal surface keeps its height.</summary>
        private Matrix4 GetOcclusallyCorrectedTransformation(FeatureToothPart ftp, Vec3 mesial, Vec3 buccal, Vec3 occlusal, Vec3 scaling)
        {
            ToothPart tp = ftp.BaseToothPart;
            Vec3 occlusalPoint = tp.GetCenter() + occlusal * (tp.GetSizeInDirection(occlusal) / 2);
            Matrix4 toGlobal = Matrix4.TransformationToCoordinateSystem(mesial, buccal, occlusal, occlusalPoint);
            return toGlobal.Inverse() * Matrix4.Scaling(scaling) * toGlobal;
        }

        private bool TranslateRedToothOnPinnedBow(bool teethScalable, bool keepChainTeethInContact)
        {
            return TranslateOrRotateRedTooth(teethScalable, false);
        }

        private bool TranslateGreenToothOnPinnedBow(bool teethScalable, bool keepChainTeethInContact)
        {
            return TranslateOrRotateGreenTooth(teethScalable, false);
        }

        private bool ScaleTeethInOneDirectionOnlyOnPinnedBow(Vec3 scale)
        {
            return ScaleTeethInOneDirectionOnly(scale);
        }

        private bool ScaleTeethInAllDirectionsOnPinnedBow(Vec3 scale)
        {
            return ScaleTeethInAllDirections(scale);
        }

        /// <summary>
        /// Keeps the reference tooth off the symmetry plane: a tooth that reaches across the plane is moved along
        /// the plane's normal until it only touches it; true when the tooth is in the cord.
        /// </summary>
        public bool ReactWithSymmetryPlane(ToothPart refTP, SymmetryControl symmetryControl)
        {
            int id = m_JawFTPsInCord == null ? -1 : m_JawFTPsInCord.FindIndex(f => f.BaseToothPart == refTP);
            if (id < 0 || symmetryControl == null)
                return false;
            Vec3 n = symmetryControl.SymmetryNormal.GetNormalized();
            double d = (ControlPointOf(id) - symmetryControl.SymmetryCenter).Dot(n), half = refTP.GetSizeInDirection(n) / 2;
            if (!n.isNaN_Or_Infinity && Math.Abs(d) < half)
                m_JawFTPsInCord[id].TransformFeatureToothPart(Matrix4.Translation(n * ((d < 0 ? -half : half) - d)));
            return true;
        }

        /// <summary>Whether the tooth may be scaled by its box (it is a free tooth of the cord), with its control point as the centre of the scaling.</summary>
        public bool IsBBScalingPossibleAndGetCenter(FeatureToothPart ftp, ref Vec3 newScalingCenter)
        {
            int id = m_JawFTPsInCord == null ? -1 : m_JawFTPsInCord.IndexOf(ftp);
            if (id < 0 || ftp.IsFixed)
                return false;
            newScalingCenter = ControlPointOf(id);
            return true;
        }

        public bool BringTeethInCordInContactOnPinnedBow(bool usePinningInfo, bool teethScalable)
        {
            return BringTeethInCordInContact(usePinningInfo, teethScalable);
        }

        /// <summary>The cord works on its own bow again (no pinned tooth bow).</summary>
        public void InitCordToWorkOnNormalBow()
        {
            ToothBowPinned = false;
            m_CordControlTootBowSpline = null;
        }

        /// <summary>The cord works on the pinned tooth bow (its spline; the occlusal plane it lies in).</summary>
        public void InitCordToWorkOnPinnedBow(SplineCurveDrawingInterface pinnedBowSpline, Vec3 occlusalNormal, Vec3 occlusalCenter)
        {
            ToothBowPinned = true;
            m_CordControlTootBowSpline = pinnedBowSpline;
        }

        /// <summary>Sets up the native constrainer of the centre points (as many points as the cord has teeth).</summary>
        private unsafe void InitConstrainer()
        {
            if (m_JawFTPsInCord == null || m_ControlSplineCenterConstrainer != null)
                return;
            var constrainer = (ToothChainConstrainer*)NativeModule.OperatorNew((ulong)sizeof(ToothChainConstrainer));
            m_ControlSplineCenterConstrainer = NativeModule.ConstructToothChainConstrainer(constrainer, m_JawFTPsInCord.Count);
        }

        /// <summary>Frees the cord's native objects (the control meshes, the test plane, the constrainer, the Laplacian state).</summary>
        private unsafe void ReleaseNativeResources()
        {
            if (m_ControlMesh != null)
                DentalBase.IMesh.Release(m_ControlMesh);
            if (m_ControlMeshStart != null)
                DentalBase.IMesh.Release(m_ControlMeshStart);
            if (m_testPlane != null)
                DentalBase.IMesh.Release(m_testPlane);
            m_ControlMesh = m_ControlMeshStart = m_testPlane = null;
            if (m_ControlSplineCenterConstrainer != null)
            {
                NativeModule.DestroyToothChainConstrainer(m_ControlSplineCenterConstrainer);
                NativeModule.OperatorDelete(m_ControlSplineCenterConstrainer, (ulong)sizeof(ToothChainConstrainer));
                m_ControlSplineCenterConstrainer = null;
            }
            if (m_LaplacianMeshProc != null)
            {
                NativeModule.OperatorDelete(m_LaplacianMeshProc, (ulong)sizeof(DentalBase.LaplacianMeshProcessor));
                m_LaplacianMeshProc = null;
            }
        }
    }
}
