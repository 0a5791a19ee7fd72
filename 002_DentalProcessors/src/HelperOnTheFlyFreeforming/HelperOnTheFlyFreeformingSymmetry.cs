using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace HelperOnTheFlyFreeforming
{
    /// <summary>
    /// The members of the helper that the other files call and none declares: the symmetry steps
    /// between contralateral teeth, the chain mode's per-tooth updates and the virtual imprints.
    /// </summary>
    public partial class HelperOnTheFlyFreeforming
    {
        /// <summary>The parts whose backups are kept in step with those of the reacting teeth.</summary>
        private List<ViewerObject> azoc;

        /// <summary>The handlers of OnSymmetryPlaneActionFinishedEvent.</summary>
        private SymmetryPlaneActionFinishedEventHandler azod;

        /// <summary>Orders parts along the arch, from the patient's right (upper jaw first), then by tooth number.</summary>
        private static int CompareToothParts(ToothPart a, ToothPart b)
        {
            if (ReferenceEquals(a, b))
                return 0;
            if (a?.Tooth == null)
                return b?.Tooth == null ? 0 : 1;
            if (b?.Tooth == null)
                return -1;
            int byJaw = (b.Tooth.IsUpper == true).CompareTo(a.Tooth.IsUpper == true);
            if (byJaw != 0)
                return byJaw;
            int byArch = a.Tooth.ToothIntervalIndex.CompareTo(b.Tooth.ToothIntervalIndex);
            return byArch != 0 ? byArch : a.Tooth.ToothNumber.CompareTo(b.Tooth.ToothNumber);
        }

        /// <summary>
        /// Whether the patient's left half (the second half of the arch-ordered list) is the model,
        /// so the right half follows it: true when the tooth being freeformed is on the left.
        /// </summary>
        private bool ShouldMirrorFromLeftToRight(List<ToothPart> symmetryTPs, List<ToothPart> reactingTPs)
        {
            ToothPart model = m_CurrentlyFreeformingTP;
            if (model == null || symmetryTPs == null || !symmetryTPs.Contains(model) || reactingTPs == null || !reactingTPs.Contains(model))
                return false;
            return model.Tooth?.IsLeft == true;
        }

        /// <summary>The reflection about the plane (a CPlane; identity for anything else or an invalid plane).</summary>
        private static Matrix4 ReflectionAbout(ValueType symmetryPlane)
        {
            if (!(symmetryPlane is CPlane plane) || !plane.isValid())
                return Matrix4.Identity;
            Vec3 n = plane.Normal;
            double d = plane.Point.Dot(n);
            return new Matrix4(
                1 - 2 * n.x * n.x, -2 * n.x * n.y, -2 * n.x * n.z, 2 * d * n.x,
                -2 * n.y * n.x, 1 - 2 * n.y * n.y, -2 * n.y * n.z, 2 * d * n.y,
                -2 * n.z * n.x, -2 * n.z * n.y, 1 - 2 * n.z * n.z, 2 * d * n.z,
                0, 0, 0, 1);
        }

        /// <summary>
        /// Moves the contralateral tooth as the mirror image of the reacting tooth's movement: the
        /// relative movement is reflected about the symmetry plane (R * m * R) and applied to it.
        /// </summary>
        private bool MirrorTransformationExactlyToOppositeTooth(TPInfoForOnTheFlyFreeforming reactingTPInfo, ref Matrix4 relativeMatrix, ValueType symmetryPlane)
        {
            ToothPart target = reactingTPInfo?.SymmetricalTPI?.ForToothPart;
            if (target == null)
                return false;
            Matrix4 reflection = ReflectionAbout(symmetryPlane);
            target.MatrixToWorld = target.MatrixToWorld * (reflection * relativeMatrix * reflection);
            return true;
        }

        /// <summary>
        /// Gives the contralateral tooth the reacting tooth's scale: the lengths of its placement's
        /// three axes become those of the reacting tooth's, its directions and position stay.
        /// </summary>
        private bool MirrorScaleExactlyToOppositeTooth(TPInfoForOnTheFlyFreeforming reactingTPInfo, ref Matrix4 relativeMatrix)
        {
            ToothPart source = reactingTPInfo?.ForToothPart, target = reactingTPInfo?.SymmetricalTPI?.ForToothPart;
            if (source == null || target == null)
                return false;
            Matrix4 s = source.MatrixToWorld * relativeMatrix, t = target.MatrixToWorld;
            var factor = new double[3];
            for (int c = 0; c < 3; c++)
            {
                double sourceLength = new Vec3(s[0, c], s[1, c], s[2, c]).GetLength();
                double targetLength = new Vec3(t[0, c], t[1, c], t[2, c]).GetLength();
                factor[c] = targetLength > 0 ? sourceLength / targetLength : 1;
            }
            target.MatrixToWorld = new Matrix4(
                t[0, 0] * factor[0], t[0, 1] * factor[1], t[0, 2] * factor[2], t[0, 3],
                t[1, 0] * factor[0], t[1, 1] * factor[1], t[1, 2] * factor[2], t[1, 3],
                t[2, 0] * factor[0], t[2, 1] * factor[1], t[2, 2] * factor[2], t[2, 3],
                0, 0, 0, 1);
            return true;
        }

        /// <summary>
        /// Makes two contralateral front teeth exact mirror images about the plane: each vertex pair
        /// (vertex i of one, its mirror on the other) goes to their mean, and the on-the-fly data of
        /// both are set up again from the new shapes. Teeth of other mesh structure are left alone.
        /// </summary>
        private unsafe void EnforceExactFrontSymmetryOnBothSides(TPInfoForOnTheFlyFreeforming tpi1, TPInfoForOnTheFlyFreeforming tpi2, ValueType symmetryPlane)
        {
            if (tpi1 == null || tpi2 == null || !tpi1.HasSimilarMirroredMeshStructureAs(tpi2))
                return;
            Matrix4 reflection = ReflectionAbout(symmetryPlane);
            ToothPart tp1 = tpi1.ForToothPart, tp2 = tpi2.ForToothPart;
            Vec3[] w1 = tp1.GetVerticesInWorld(), w2 = tp2.GetVerticesInWorld();
            Matrix4 toLocal1 = tp1.MatrixToWorld.Inverse(), toLocal2 = tp2.MatrixToWorld.Inverse();
            DentalBase.IMesh* m1 = tp1.GetMesh(), m2 = tp2.GetMesh();
            for (int i = 0; i < w1.Length; i++)
            {
                Vec3 mean = (w1[i] + reflection.Mult(w2[i])) / 2;
                m1->SetVertex(i, toLocal1.Mult(mean));
                m2->SetVertex(i, toLocal2.Mult(reflection.Mult(mean)));
            }
            tpi1.ReinitTPI_Modules();
            tpi2.ReinitTPI_Modules();
            tpi1.SymmetryDataInSynch = tpi2.SymmetryDataInSynch = true;
        }

        /// <summary>Mirrors the symmetry teeth of each jaw that has a symmetry plane to their contralateral teeth, without moving the plane.</summary>
        public void MirrorAccordingToSymmetryPlane()
        {
            Matrix4 identity = Matrix4.Identity;
            if (m_SymmetryPlaneWithControls_UJ != null)
                MirrorAccordingToSymmetryPlane(JawModeling.SymmetryForJaw.Upper, m_SymmetryPlaneWithControls_UJ.SymmetryPlane, ref identity);
            if (m_SymmetryPlaneWithControls_LJ != null)
                MirrorAccordingToSymmetryPlane(JawModeling.SymmetryForJaw.Lower, m_SymmetryPlaneWithControls_LJ.SymmetryPlane, ref identity);
        }

        /// <summary>A step of the symmetry plane (its transformation) is followed by the teeth of the plane's jaw.</summary>
        public void MirrorAccordingToTransformationMatrix(JawModeling.SymmetryForJaw forJaw, ref Matrix4 transform)
        {
            HelperOnTheFlySymmetry.SymmetryPlaneWithControls controls = forJaw == JawModeling.SymmetryForJaw.Lower ? m_SymmetryPlaneWithControls_LJ : m_SymmetryPlaneWithControls_UJ;
            if (controls != null)
                MirrorAccordingToSymmetryPlane(forJaw, controls.SymmetryPlane, ref transform);
        }

        /// <summary>After the chain mode moved or changed the tooth: its data are set up again where the mesh changed, and its antagonist reference follows where it now is.</summary>
        private bool ForChainMode_UpdateInternalData(TPInfoForOnTheFlyFreeforming tpInfo)
        {
            if (tpInfo == null)
                return false;
            if (tpInfo.AReinitIsRequired())
                return tpInfo.ReinitTPI_Modules();
            return tpInfo.InitTPI_GivenToothAsAntagonist();
        }

        private bool ForChainMode_UpdateInternalData_ForceOnTheFlyReinit(TPInfoForOnTheFlyFreeforming tpInfo)
        {
            return tpInfo != null && tpInfo.ReinitTPI_Modules();
        }

        /// <summary>The update of a tooth the chain mode changed; its change mark is taken off.</summary>
        private bool ForChainMode_UpdateInternalData_ForModifiedPartsOnly(ToothPart tp, TPInfoForOnTheFlyFreeforming tpInfo)
        {
            tp?.SetMeshData_Int("ChainModeAndOnTheFly_ChainModeModifiedToothPart", 0);
            return ForChainMode_UpdateInternalData(tpInfo);
        }

        /// <summary>The virtual imprint of the jaw (the dynamic antagonist kind gives the same here: there is no movement to sweep).</summary>
        private static ViewerObject GetVirtualImprint(OnTheFlyMode_DynamicAntagonistType dat, JawType jawType, Jaw jaw, Viewer viewer)
        {
            return GetVirtualImprint(jawType, jaw, viewer);
        }

        /// <summary>
        /// A copy (its own mesh, where it stands) of the jaw's part that provides the virtual imprint
        /// of that jaw (upper or lower), for the given viewer; null when the jaw has none.
        /// </summary>
        private static unsafe ViewerObject GetVirtualImprint(JawType jawType, Jaw jaw, Viewer viewer)
        {
            if (jaw == null)
                return null;
            List<ToothPart> parts = jaw.AllPartsOfType(ToothPartType.antagonistProvidingVirtualImprintPart, jawType == JawType.UPPER);
            if (parts == null || parts.Count == 0 || parts[0].GetMesh() == null)
                return null;
            var imprint = new ViewerObject { Viewer = viewer, MatrixToWorld = parts[0].MatrixToWorld };
            imprint.SetMesh(DentalBase.IMesh.Copy(parts[0].GetMesh()));
            return imprint;
        }
    }
}
