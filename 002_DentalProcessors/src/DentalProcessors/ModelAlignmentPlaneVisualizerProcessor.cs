/*
 * Reads the jaw's current alignment planes from its builder settings and hands each one present to
 * AddPlane, which builds a rectangle, a normal arrow and a text marker. Every object created goes
 * into one shared list, and UndoAction disposes and empties that list, so undo removes what all
 * earlier runs added.
 */
using System;
using System.Collections.Generic;
using DentalData;
using DentalBaseDotNet;
using DentalHelperLib;

namespace DentalProcessors
{
  public class ModelAlignmentPlaneVisualizerProcessor : IProcessor, IProcessorNonInteractive
  {
    public ModelAlignmentPlaneVisualizerProcessor()
    {
      ControlTypeName = "DentalProcessorControls.ModelAlignmentPlaneVisualizerProcessorControl";
      // This list holds every scene object the processor adds. It starts empty, and only
      // UndoAction empties it.
      _objectsToDispose = new List<IDisposable>();
    }

    private AsyncOperationWatchDog _watchDog;
    public  virtual AsyncOperationWatchDog WatchDog
    {
      get { return _watchDog; }
      set { _watchDog = value; }
    }

    public virtual void DoNonInteractivePrepareAndFinalizeAction()
    {

      var jaw = GetJaw();
      if (jaw == null)
      {
        return;
      }

      ModelBuilderSettings xOrigin = jaw.ModelBuilderSettings;
      if (xOrigin == null)
      {
        return;
      }

      // The flag picks the plane: false gives the one labelled Lower, true the one labelled Upper.
      // A null result skips that plane.
      var plane_1 = xOrigin.GetCurrentAlignmentPlane(false);
      var plane_2 = xOrigin.GetCurrentAlignmentPlane(true);

      if (plane_1 != null)
      { 
        AddPlane(plane_1.Value,"Lower");
      }

      if (plane_2 != null)
      {
        AddPlane(plane_2.Value, "Upper");
      }
      GC.KeepAlive(this);

    }

    public override void UndoAction()
    {
      // Null entries are skipped. Clearing afterwards means a second undo finds nothing to dispose
      // again.
      foreach (var item in _objectsToDispose)
        item?.Dispose();

      _objectsToDispose.Clear();
      GC.KeepAlive(this);

    }

    private List<IDisposable> _objectsToDispose;

    private void AddPlane(CPlane plane, string label)
    {

      // Visualizer
      Vec3 dxyz1 = plane.BasisVector0;
      // Both basis vectors are scaled by 20, so unit basis vectors give the rectangle edges 20
      // units long from plane.Point.
      dxyz1 *= 20;
      Vec3 dxyz2 = plane.BasisVector1;
      dxyz2 *= 20;
      RectangleObject ro = new RectangleObject(this.GetScene(), plane.Point, dxyz1, dxyz2);
      ro.ColorDiffuse = System.Drawing.Color.DarkRed;
      ro.StippleTransparency = true;
      ro.DrawStyle3D = DrawStyle3D.EdgeAndNormal;
      ro.IsMouseCollider = MouseColliderState.Disabled;
      // no serialization
      ro.SerializationDisabled = true;
      ro.IsAddedToViewer = true;
      _objectsToDispose.Add(ro);

      // The arrow runs from plane.Point to plane.Point plus ten times the normal; for example, a
      // unit normal (0,0,1) at the origin ends at (0,0,10).
      Vec3 normalizedPointPlusNormal = plane.Normal * 10;
      Vec3 planePointPlusNormal = plane.Point + normalizedPointPlusNormal;
      Vec3 planePoint = plane.Point;
      LineSegment ls = new LineSegment(planePoint, planePointPlusNormal);
      ArrowObject ao = new ArrowObject(this.GetScene(), ls);
      ao.ColorDiffuse = System.Drawing.Color.DarkGreen;
      ao.DrawStyle3D = DrawStyle3D.Edge;
      ao.IsAddedToViewer = true;
      // no serialization
      ao.SerializationDisabled = true;
      _objectsToDispose.Add(ao);

      // The returned marker is kept too, so undo removes the label along with the rectangle and
      // the arrow.
      _objectsToDispose.Add(GetScene().AddTextMarker(plane.Point, label, 3, System.Drawing.Color.DarkBlue));
      GC.KeepAlive(this);

    }
  }
}
