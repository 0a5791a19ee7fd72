/*
 * The part the insertion direction editors hang on a tooth: an editable axis (the tooth's
 * insertion axis, or the common axis of a bridge) shown from a position against a reference axis
 * (the occlusal axis, the common axis or the axis of a reference tooth), with the angle between
 * them. An aggregate part (the common axis of a bridge) hangs on every tooth of the bridge; the
 * parts of the single teeth that depend on it are updated with it. The viewer draws it: the part
 * keeps what is shown (both axes as they were last updated, the angle, the axes it conflicts
 * with) and draws nothing. AngleEditActionFinishedEvent tells the listeners that the user finished
 * turning the axis.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    [Serializable]
    public class AngleEditToothPart : ToothPart
    {
        private readonly List<AxisInfo3D> m_ConflictingAxes = new List<AxisInfo3D>();

        private List<AngleEditToothPart> m_OtherPartsToUpdate = new List<AngleEditToothPart>();

        public AngleEditToothPart(IAngleEditToothPartCreator creator, Scene scene, AxisEditInfo3D editAxis, AxisInfo3D referenceAxis, bool unobstructedViewDuringCameraMovement, bool fadeAngleTextOnMouseOver = false)
            : base(ToothPartType.AngleEditToothPart, scene)
        {
            Creator = creator;
            EditAxis = editAxis;
            ReferenceAxis = referenceAxis;
            UnobstructedViewDuringCameraMovement = unobstructedViewDuringCameraMovement;
            FadeAngleTextOnMouseOver = fadeAngleTextOnMouseOver;
            UpdateReferenceAxis();
            UpdateEditAxis();
            FinalizeEditionAction();
        }

        /// <summary>The editor that made the part and is asked to destroy it.</summary>
        public IAngleEditToothPartCreator Creator { get; }

        public AxisEditInfo3D EditAxis { get; }

        public AxisInfo3D ReferenceAxis { get; set; }

        public bool UnobstructedViewDuringCameraMovement { get; }

        public bool FadeAngleTextOnMouseOver { get; }

        /// <summary>The part shows the common axis of several teeth.</summary>
        public bool IsAggregate => EditAxis.IsAverage;

        /// <summary>Where the axes are drawn from.</summary>
        public Vec3 Origin => EditAxis.Position;

        /// <summary>The edit axis as it was last updated (drawn).</summary>
        public Vec3 ShownEditAxis { get; private set; } = Vec3.NaN;

        /// <summary>The reference axis as it was last updated (drawn).</summary>
        public Vec3 ShownReferenceAxis { get; private set; } = Vec3.NaN;

        /// <summary>The angle (degrees) between the shown axes, as the last finished edit action shows it; NaN without both axes.</summary>
        public double ShownAngleInDegrees { get; private set; } = double.NaN;

        /// <summary>The axes the edit axis is too far from, drawn as conflicts.</summary>
        public IReadOnlyList<AxisInfo3D> ConflictingAxes => m_ConflictingAxes;

        /// <summary>The parts of the single teeth updated with this (aggregate) part.</summary>
        public IReadOnlyList<AngleEditToothPart> OtherPartsToUpdate => m_OtherPartsToUpdate;

        public event InsertionDirectionEditActionFinishedEventHandler AngleEditActionFinishedEvent;

        public void UpdateReferenceAxis()
        {
            ShownReferenceAxis = ReferenceAxis?.Axis ?? Vec3.NaN;
        }

        /// <summary>Shows the edit axis as its teeth have it now, and so do the parts updated with this one.</summary>
        public void UpdateEditAxis()
        {
            ShownEditAxis = EditAxis?.Axis ?? Vec3.NaN;
            foreach (AngleEditToothPart other in m_OtherPartsToUpdate)
                other.UpdateEditAxis();
        }

        public void SetConflictingAxis(AxisInfo3D axis)
        {
            if (axis != null && !m_ConflictingAxes.Contains(axis))
                m_ConflictingAxes.Add(axis);
        }

        public void ClearConflictingAxes()
        {
            m_ConflictingAxes.Clear();
        }

        /// <summary>The parts (of the single teeth) to update with this one; null for none.</summary>
        public void SetOtherPartsToUpdate(List<AngleEditToothPart> parts)
        {
            m_OtherPartsToUpdate = parts == null ? new List<AngleEditToothPart>() : new List<AngleEditToothPart>(parts);
        }

        /// <summary>Completes what is shown after the axes were updated: the angle between them.</summary>
        public void FinalizeEditionAction()
        {
            Vec3 edit = ShownEditAxis, reference = ShownReferenceAxis;
            if (edit.isNaN_Or_Infinity || edit.isZeroVector || reference.isNaN_Or_Infinity || reference.isZeroVector)
            {
                ShownAngleInDegrees = double.NaN;
                return;
            }
            double cos = Math.Max(-1.0, Math.Min(1.0, edit.GetNormalized().Dot(reference.GetNormalized())));
            ShownAngleInDegrees = Math.Acos(cos) * 180.0 / Math.PI;
        }
    }
}
