/*
 * The editing of the tooth model axis edit interface: the object stands as the frame of its tooth's
 * axes (mesial, buccal, occlusal) at the tooth model's centre, or at the model's zero point when
 * UseToothModelInitialMatrixZeroCenter (where it stands without a model); the viewer moves it while the user drags it, and when the
 * mouse button goes up the axes it shows are written to its teeth and the listeners are told of each
 * axis changed (axisId 0 mesial, 1 buccal, 2 occlusal).
 */
using System;
using System.Windows.Forms;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
	public partial class ToothModelAxisEditInterface
	{
		[NonSerialized]
		private bool m_Dragging;

		/// <summary>The object stands as the frame of its tooth's axes.</summary>
		protected void UpdateAxisFromTeeth()
		{
			Tooth tooth = Tooth;
			if (tooth == null || tooth.AxisMesial.isNaN_Or_Infinity || tooth.AxisBuccal.isNaN_Or_Infinity || tooth.AxisOcclusal.isNaN_Or_Infinity)
				return;
			ToothPart model = tooth.GetPartByType(ToothPartTypeCollection.ToothModelToothPartTypes);
			Vec3 center = model == null ? MatrixToWorld.Mult(Vec3.Zero) : UseToothModelInitialMatrixZeroCenter ? model.MatrixToWorld.Mult(Vec3.Zero) : model.GetCenter();
			MatrixToWorld = Matrix4.TransformationToCoordinateSystem(tooth.AxisMesial.GetNormalized(), tooth.AxisBuccal.GetNormalized(), tooth.AxisOcclusal.GetNormalized(), center);
		}

		protected void UpdateTeethMeshes()
		{
			UpdateAxisFromTeeth();
			Refresh(true, false, false, false);
		}

		/// <summary>A press on the object starts a drag, unless user interaction is disabled.</summary>
		private void _mouseDownObjectEvent(object sender, OnMouseDownObjectArgs e)
		{
			if (ReferenceEquals(sender, this) && !UserInteractionDisabled)
				m_Dragging = true;
		}

		/// <summary>The viewer moves the object while the mouse moves; nothing more to do here.</summary>
		private void OnViewerMouseMove(object sender, MouseEventArgs args)
		{
		}

		/// <summary>Ends a drag: the axes the object shows are written to its teeth, each change told.</summary>
		private void OnViewerMouseUp(object sender, MouseEventArgs args)
		{
			if (!m_Dragging)
				return;
			m_Dragging = false;
			Vec3[] shown = { MatrixToWorld.MultDirMatrix(Vec3.AxisX).GetNormalized(), MatrixToWorld.MultDirMatrix(Vec3.AxisY).GetNormalized(), MatrixToWorld.MultDirMatrix(Vec3.AxisZ).GetNormalized() };
			foreach (Tooth tooth in Teeth)
			{
				Vec3[] axes = { tooth.AxisMesial, tooth.AxisBuccal, tooth.AxisOcclusal };
				for (int axisId = 0; axisId < 3; axisId++)
				{
					if (axes[axisId] == shown[axisId])
						continue;
					if (axisId == 0)
						tooth.AxisMesial = shown[0];
					else if (axisId == 1)
						tooth.AxisBuccal = shown[1];
					else
						tooth.AxisOcclusal = shown[2];
					raise_OnToothModelAxisEditInterfaceModificationDone(this, tooth, axisId);
				}
			}
		}

		/// <summary>Lets go of the teeth, the mouse and the scene.</summary>
		private void ReleaseResources()
		{
			RegisterEvents(false);
		}
	}
}
