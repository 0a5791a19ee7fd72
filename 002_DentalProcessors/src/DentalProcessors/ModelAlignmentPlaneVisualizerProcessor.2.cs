using System;
using System.Collections.Generic;
using System.Drawing;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	public class ModelAlignmentPlaneVisualizerProcessor : IProcessor, IProcessorNonInteractive
	{
		public ModelAlignmentPlaneVisualizerProcessor()
		{
			bool flag = false;
			try
			{
				base.ControlTypeName = "DentalProcessorControls.ModelAlignmentPlaneVisualizerProcessorControl";
				this._objectsToDispose = new List<IDisposable>();
				flag = true;
			}
			finally
			{
				if (!flag)
				{
					base.Dispose(true);
				}
			}
		}

		public virtual AsyncOperationWatchDog WatchDog
		{
			get
			{
				return this._watchDog;
			}
			set
			{
				this._watchDog = value;
			}
		}

		public virtual void DoNonInteractivePrepareAndFinalizeAction()
		{
			Jaw jaw = this.GetJaw();
			if (jaw != null)
			{
				ModelBuilderSettings modelBuilderSettings = jaw.ModelBuilderSettings;
				if (modelBuilderSettings != null)
				{
					CPlane? currentAlignmentPlane = modelBuilderSettings.GetCurrentAlignmentPlane(false);
					CPlane? currentAlignmentPlane2 = modelBuilderSettings.GetCurrentAlignmentPlane(true);
					if (currentAlignmentPlane != null)
					{
						this.AddPlane(currentAlignmentPlane.Value, "Lower");
					}
					if (currentAlignmentPlane2 != null)
					{
						this.AddPlane(currentAlignmentPlane2.Value, "Upper");
					}
				}
				GC.KeepAlive(this);
			}
		}

		public override void UndoAction()
		{
			foreach (IDisposable disposable in this._objectsToDispose)
			{
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}
			this._objectsToDispose.Clear();
			GC.KeepAlive(this);
		}

		private void AddPlane(CPlane plane, string label)
		{
			Vec3 vec = plane.BasisVector1 * 20.0;
			Vec3 vec2 = plane.BasisVector0 * 20.0;
			Vec3 point = plane.Point;
			RectangleObject rectangleObject = new RectangleObject(GetScene(), point, vec2, vec);
			((ViewerObject)rectangleObject).ColorDiffuse = Color.DarkRed;
			rectangleObject.StippleTransparency = true;
			((ViewerObject)rectangleObject).DrawStyle3D = DrawStyle3D.WireFrameOverlay;
			((ViewerObject)rectangleObject).IsMouseCollider = MouseColliderState.DisabledForViewer;
			((ViewerObject)rectangleObject).SerializationDisabled = true;
			((ViewerObject)rectangleObject).IsAddedToViewer = true;
			this._objectsToDispose.Add(rectangleObject);
			Vec3 vec3 = plane.Normal * 10.0;
			Vec3 point2 = plane.Point + vec3;
			Vec3 point3 = plane.Point;
			LineSegment lineSegment = new LineSegment(point3, point2);
			ArrowObject arrowObject = new ArrowObject(GetScene(), lineSegment);
			((ViewerObject)arrowObject).ColorDiffuse = Color.DarkGreen;
			((ViewerObject)arrowObject).DrawStyle3D = DrawStyle3D.SolidOverlay;
			((ViewerObject)arrowObject).IsAddedToViewer = true;
			((ViewerObject)arrowObject).SerializationDisabled = true;
			this._objectsToDispose.Add(arrowObject);
			this._objectsToDispose.Add(((Viewer)GetScene()).AddTextMarker(plane.Point, label, 3.0, Color.DarkBlue));
			GC.KeepAlive(this);
		}

		private AsyncOperationWatchDog _watchDog;

		private List<IDisposable> _objectsToDispose;
	}
}
