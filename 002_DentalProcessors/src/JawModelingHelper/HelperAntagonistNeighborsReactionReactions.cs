using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalData;

namespace JawModelingHelper
{
    /// <summary>
    /// The single reactions between two parts. Along an axis, the gap between two parts is the reacting
    /// part's lowest vertex less the reference part's highest one (negative while their extents overlap);
    /// their separation is the largest gap over the direction between them and the world axes (the parts
    /// are apart when one axis separates them). A part avoids collision by moving until the separation is
    /// at least the allowed offset, and keeps contact by moving until it is the offset. Moves are applied
    /// to MatrixToWorld as the rest of this class applies them.
    /// </summary>
    public partial class HelperAntagonistNeighborsReaction
    {
        /// <summary>The largest rotation a rotation reaction tries (radians).</summary>
        private const double MaxReactionAngle = Math.PI / 4;

        /// <summary>The mouse was pressed on a part: that point becomes the acting pivot and its sphere is shown there.</summary>
        public void _OnViewerObjectMouseDown(object sender, OnMouseDownObjectArgs e)
        {
            ToothPart tp = sender as ToothPart;
            if (tp == null || e == null)
                return;
            m_ActingPivotPointTP = tp;
            m_ActingPivotPoint = e.CollisionPoint;
            m_ActingPivotPointMat_start = tp.MatrixToWorld;
            m_ActingPivotPoint_start = e.CollisionPoint;
            if (m_ActingPivotPoint_acting != null)
            {
                m_ActingPivotPoint_acting.Center = e.CollisionPoint;
                m_ActingPivotPoint_acting.Visible = true;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        bool AnyContactBetweenTPs(TPInfoForAntagonistNeighborsReaction tpInfo1, TPInfoForAntagonistNeighborsReaction tpInfo2, float allowedInterToothReactionOffset)
        {
            if (tpInfo1?.ForToothPart == null || tpInfo2?.ForToothPart == null)
                return false;
            ToothPart a = tpInfo1.ForToothPart, b = tpInfo2.ForToothPart;
            return Separation(a, b, DirectionBetween(a, b)) <= allowedInterToothReactionOffset;
        }

        /// <summary>
        /// The reacting part moves along the line from the reference part's center to its own: away
        /// until the gap is the offset, and with keepTeethInContact also back toward it.
        /// </summary>
        static void ReactBetweenTwoNeighboringTPs(TPInfoForAntagonistNeighborsReaction referenceTPInfo, TPInfoForAntagonistNeighborsReaction reactingTPInfo,
                                                  [MarshalAs(UnmanagedType.U1)] bool keepTeethInContact, float allowedInterToothReactionOffset)
        {
            if (referenceTPInfo?.ForToothPart == null || reactingTPInfo?.ForToothPart == null)
                return;
            ToothPart reference = referenceTPInfo.ForToothPart, reacting = reactingTPInfo.ForToothPart;
            Vec3 d = DirectionBetween(reference, reacting);
            double shift = ShiftToSeparation(reference, reacting, d, allowedInterToothReactionOffset);
            if (keepTeethInContact || shift > 0)
                Translate(reacting, d * shift);
        }

        /// <summary>
        /// The reacting part moves away from each antagonist it comes closer to than the offset; with
        /// keepInContactWithAntagonist it moves until its nearest antagonist is at the offset.
        /// </summary>
        static void ReactWithAntagonist(TPInfoForAntagonistNeighborsReaction reactingTPInfo, List<TPInfoForAntagonistNeighborsReaction> antagonistInfos,
                                        [MarshalAs(UnmanagedType.U1)] bool avoidCollisionWithAntagonist,
                                        [MarshalAs(UnmanagedType.U1)] bool keepInContactWithAntagonist, float allowedReactionOffset)
        {
            ToothPart reacting = reactingTPInfo?.ForToothPart;
            if (reacting == null || antagonistInfos == null)
                return;
            if (keepInContactWithAntagonist)
            {
                ToothPart nearest = null;
                double nearestGap = double.MaxValue;
                foreach (TPInfoForAntagonistNeighborsReaction antagonistInfo in antagonistInfos)
                {
                    ToothPart antagonist = antagonistInfo?.ForToothPart;
                    if (antagonist == null)
                        continue;
                    double gap = Separation(antagonist, reacting, DirectionBetween(antagonist, reacting));
                    if (gap < nearestGap)
                    {
                        nearestGap = gap;
                        nearest = antagonist;
                    }
                }
                if (nearest != null)
                {
                    Vec3 d = DirectionBetween(nearest, reacting);
                    Translate(reacting, d * ShiftToSeparation(nearest, reacting, d, allowedReactionOffset));
                }
                return;
            }
            if (!avoidCollisionWithAntagonist)
                return;
            foreach (TPInfoForAntagonistNeighborsReaction antagonistInfo in antagonistInfos)
            {
                Vec3 pivot = Vec3.Zero;
                BringOutOfContactWithAntagonist(reactingTPInfo, antagonistInfo, ref pivot, allowedReactionOffset);
            }
        }

        /// <summary>
        /// Moves the reacting part (and the acting pivot with it) straight away from the antagonist
        /// until the gap is at least the offset.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        static bool BringOutOfContactWithAntagonist(TPInfoForAntagonistNeighborsReaction reactingTPInfo, TPInfoForAntagonistNeighborsReaction reactingAntagonistInfo,
                                                    ref Vec3 actingPivotPoint, float allowedReactionOffset)
        {
            ToothPart reacting = reactingTPInfo?.ForToothPart, antagonist = reactingAntagonistInfo?.ForToothPart;
            if (reacting == null || antagonist == null)
                return false;
            Vec3 d = DirectionBetween(antagonist, reacting);
            double distance = ShiftToSeparation(antagonist, reacting, d, allowedReactionOffset);
            if (distance > 0)
            {
                Vec3 shift = d * distance;
                Translate(reacting, shift);
                actingPivotPoint = actingPivotPoint + shift;
            }
            return true;
        }

        /// <summary>
        /// Turns the reacting part about the fixed pivot away from the antagonist (about its mesial
        /// axis only when asked) by the smallest angle that leaves the offset; false when even the
        /// largest angle does not.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        static bool BringOutOfContactWithAntagonistG_FixedPivotPoint(TPInfoForAntagonistNeighborsReaction reactingTPInfo, TPInfoForAntagonistNeighborsReaction reactingAntagonistInfo,
                                                                    ref Vec3 actingPivotPoint, float allowedReactionOffset, [MarshalAs(UnmanagedType.U1)] bool onlyMesialRotation)
        {
            return RotateAboutPivot(reactingTPInfo, reactingAntagonistInfo, actingPivotPoint, allowedReactionOffset, onlyMesialRotation, false);
        }

        /// <summary>A front tooth tips about its mesial axis through the pivot.</summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool ReactWithAntagonistWithRotationReaction_Front_A2(TPInfoForAntagonistNeighborsReaction reactingTPInfo, TPInfoForAntagonistNeighborsReaction reactingAntagonistInfo,
                                                              ref Vec3 actingPivotPoint, float allowedReactionOffset, [MarshalAs(UnmanagedType.U1)] bool stickToAntagonist)
        {
            return RotateAboutPivot(reactingTPInfo, reactingAntagonistInfo, actingPivotPoint, allowedReactionOffset, true, stickToAntagonist);
        }

        /// <summary>A premolar or molar turns about the axis through the pivot across its lever toward the antagonist.</summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool ReactWithAntagonistWithRotationReaction_Pre_Molar_A2(TPInfoForAntagonistNeighborsReaction reactingTPInfo, TPInfoForAntagonistNeighborsReaction reactingAntagonistInfo,
                                                                  ref Vec3 actingPivotPoint, float allowedReactionOffset, [MarshalAs(UnmanagedType.U1)] bool stickToAntagonist)
        {
            return RotateAboutPivot(reactingTPInfo, reactingAntagonistInfo, actingPivotPoint, allowedReactionOffset, false, stickToAntagonist);
        }

        /// <summary>Each antagonist of the part and each given one makes the part react by rotation; false at the first that fails.</summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool ReactWithAntagonists_A2(TPInfoForAntagonistNeighborsReaction reactingTPInfo, Matrix4 relativeMatrix, ref Vec3 actingPivotPoint, float allowedReactionOffset,
                                     List<TPInfoForAntagonistNeighborsReaction> referenceAntagonistPartsInfo, [MarshalAs(UnmanagedType.U1)] bool stickToAntagonist)
        {
            if (reactingTPInfo == null || referenceAntagonistPartsInfo == null)
                return false;
            var antagonists = new List<TPInfoForAntagonistNeighborsReaction>();
            if (reactingTPInfo.AntagonistToothPartsInfo != null)
                antagonists.AddRange(reactingTPInfo.AntagonistToothPartsInfo);
            antagonists.AddRange(referenceAntagonistPartsInfo);
            foreach (TPInfoForAntagonistNeighborsReaction antagonist in antagonists)
            {
                if (antagonist == null || !ReactWithAntagonistWithRotationReaction_A2(reactingTPInfo, antagonist, ref actingPivotPoint, allowedReactionOffset, stickToAntagonist))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The acting force is the drag: where the relative matrix takes the acting pivot (the mouse's
        /// collision point) less the pivot, which stays the static pivot. The acting sphere follows the
        /// mouse point. False without a part or pivot.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetActingForceAndMouseCollisionPointFrom_A2(Scene scene, ToothPart referenceTP, Matrix4 relativeMatrix, Vec3 actingPivotPoint,
                                                         ref Vec3 actingForce, ref Vec3 mouseCollisionPoint, ref Vec3 staticPivotPoint)
        {
            if (scene == null || referenceTP == null || actingPivotPoint.isNaN)
                return false;
            mouseCollisionPoint = relativeMatrix.Mult(actingPivotPoint);
            actingForce = mouseCollisionPoint - actingPivotPoint;
            staticPivotPoint = actingPivotPoint;
            m_MousePosition = mouseCollisionPoint;
            if (m_ActingPivotPoint_acting != null)
                m_ActingPivotPoint_acting.Center = mouseCollisionPoint;
            return true;
        }

        /// <summary>
        /// Turns the reacting part about the pivot until the gap to the antagonist is at least the
        /// offset (exactly the offset when it sticks to it), by bisection on the angle up to the largest
        /// reaction angle. The part is left as it was when no angle in that range reaches the gap.
        /// </summary>
        static bool RotateAboutPivot(TPInfoForAntagonistNeighborsReaction reactingTPInfo, TPInfoForAntagonistNeighborsReaction reactingAntagonistInfo,
                                     Vec3 pivot, double offset, bool aboutMesialAxis, bool stick)
        {
            ToothPart reacting = reactingTPInfo?.ForToothPart, antagonist = reactingAntagonistInfo?.ForToothPart;
            if (reacting == null || antagonist == null || pivot.isNaN)
                return false;
            Vec3 d = DirectionBetween(antagonist, reacting);
            Vec3 lever = reacting.GetCenter() - pivot;
            Vec3 axis = aboutMesialAxis ? reacting.AxisMesial.GetNormalized() : lever.Cross(d).GetNormalized();
            if (axis.GetLength() == 0)
                return false;
            // Positive angles move the center away from the antagonist.
            if (axis.Cross(lever).Dot(d) < 0)
                axis = axis * -1;
            Matrix4 start = reacting.MatrixToWorld;
            Func<double, double> gapAt = angle =>
            {
                reacting.MatrixToWorld = start * RotationAboutPivot(axis, angle, pivot);
                return Separation(antagonist, reacting, d) - offset;
            };
            double g0 = gapAt(0);
            if (g0 >= 0 && !stick || g0 == 0)
                return true;
            // Away from the antagonist when too close, toward it when sticking to it from too far.
            double sign = g0 < 0 ? 1 : -1;
            double lo = 0, hi = sign * MaxReactionAngle;
            if (Math.Sign(gapAt(hi)) == Math.Sign(g0))
            {
                reacting.MatrixToWorld = start;
                return false;
            }
            for (int i = 0; i < 40; i++)
            {
                double mid = (lo + hi) / 2;
                if (Math.Sign(gapAt(mid)) == Math.Sign(g0))
                    lo = mid;
                else
                    hi = mid;
            }
            gapAt(hi);
            return true;
        }

        /// <summary>The rotation by angle about the axis through the pivot, made as SimulateGForce makes its rotations.</summary>
        static Matrix4 RotationAboutPivot(Vec3 axis, double angle, Vec3 pivot)
        {
            Vec3 from = axis.Cross(Math.Abs(axis.x) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0)).GetNormalized();
            Vec3 to = Matrix4.Rotation(axis, angle).MultDirMatrix(from);
            return Matrix4.Rotation(from, to, pivot);
        }

        /// <summary>The unit direction from the reference part's center to the reacting part's (its mesial axis when they share the center).</summary>
        static Vec3 DirectionBetween(ToothPart reference, ToothPart reacting)
        {
            Vec3 d = reacting.GetCenter() - reference.GetCenter();
            return d.GetLength() > 0 ? d.GetNormalized() : reacting.AxisMesial.GetNormalized();
        }

        /// <summary>How far the reacting part's mesh lies beyond the reference part's along the axis (negative while they overlap).</summary>
        static double Gap(ToothPart reference, ToothPart reacting, Vec3 axis)
        {
            return Extent(reacting, axis, false) - Extent(reference, axis, true);
        }

        /// <summary>The direction d and the world axes that point along d.</summary>
        static IEnumerable<Vec3> SeparatingAxes(Vec3 d)
        {
            yield return d;
            foreach (Vec3 a in new[] { new Vec3(1, 0, 0), new Vec3(0, 1, 0), new Vec3(0, 0, 1) })
            {
                if (a.Dot(d) > 1e-9)
                    yield return a;
                else if (a.Dot(d) < -1e-9)
                    yield return a * -1;
            }
        }

        /// <summary>The largest gap between the parts over the separating axes of d.</summary>
        static double Separation(ToothPart reference, ToothPart reacting, Vec3 d)
        {
            double separation = double.MinValue;
            foreach (Vec3 a in SeparatingAxes(d))
                separation = Math.Max(separation, Gap(reference, reacting, a));
            return separation;
        }

        /// <summary>How far the reacting part has to move along d (back when negative) for the separation to become the offset.</summary>
        static double ShiftToSeparation(ToothPart reference, ToothPart reacting, Vec3 d, double offset)
        {
            double shift = double.MaxValue;
            foreach (Vec3 a in SeparatingAxes(d))
                shift = Math.Min(shift, (offset - Gap(reference, reacting, a)) / a.Dot(d));
            return shift;
        }

        /// <summary>The highest (or lowest) position of the part's vertices in world coordinates along d.</summary>
        static unsafe double Extent(ToothPart tp, Vec3 d, bool highest)
        {
            DentalBase.IMesh* mesh = tp.GetMesh();
            if (mesh == null || mesh->VertexCount == 0)
                return tp.GetCenter().Dot(d);
            Matrix4 toWorld = tp.MatrixToWorld;
            double extent = highest ? double.MinValue : double.MaxValue;
            for (int i = 0; i < mesh->VertexCount; i++)
            {
                double p = toWorld.Mult(mesh->GetVertex(i)).Dot(d);
                extent = highest ? Math.Max(extent, p) : Math.Min(extent, p);
            }
            return extent;
        }

        static void Translate(ToothPart tp, Vec3 shift)
        {
            tp.MatrixToWorld = tp.MatrixToWorld * Matrix4.Translation(shift);
        }
    }
}
