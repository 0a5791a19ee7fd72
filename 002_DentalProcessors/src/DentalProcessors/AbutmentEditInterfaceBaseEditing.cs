/*
 * The editing of the abutment edit interfaces, which no file declared: the part is made for a tooth
 * from the part of its type it replaces (its shape is copied) and the construction parameters of the
 * part given, and its edit object keeps what the user does with
 * it. The corners of the shape are its control points: a press on the part makes the corner nearest
 * to it the active one, a drag with the left button moves it to where the mouse ray meets the snap
 * surface (the parts it snaps to, or all the tooth's parts), fast; the release or the next frame
 * rebuilds the shape in full. Escape or a right click drops the active point.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
	public unsafe partial class AbutmentEditInterfaceBase
	{
		/// <summary>Flag of UpdateVisuals: the shape is built fast, for the interaction (replaced in full later).</summary>
		protected const int UpdateVisualsFastForInteractivity = 1;

		/// <summary>What the user does with the part: not kept when the part is written to a file.</summary>
		protected sealed class AbutmentEditObject
		{
			public bool EditEnabled;
			public int ActiveControlPointID = -1;
			public bool Dragging;
			public bool MeshWasCreatedFast;
			public bool SnapToSurfaceAll;
			public readonly List<ToothPart> SnapToSurfaceParts = new List<ToothPart>();
		}

		[NonSerialized]
		private AbutmentEditObject m_AbutmentEditObject = new AbutmentEditObject();

		protected AbutmentEditInterfaceBase(Scene sc, Tooth t, ToothPartType type, ToothPart reloadConstructionParametersFromThisAbutmentTop, int abutmentDesignImplementationVersion, int abutmentDesignImplementationVersionMaxSupported)
			: this(sc, t, type, reloadConstructionParametersFromThisAbutmentTop, abutmentDesignImplementationVersion, abutmentDesignImplementationVersionMaxSupported, CancellationToken.None)
		{
		}

		/// <summary>
		/// The part of the type, held by the tooth, made from the part given (which the caller may take off the tooth
		/// then). When the making fails (or is cancelled) the tooth no longer holds the part.
		/// </summary>
		protected AbutmentEditInterfaceBase(Scene sc, Tooth t, ToothPartType type, ToothPart reloadConstructionParametersFromThisAbutmentTop, int abutmentDesignImplementationVersion, int abutmentDesignImplementationVersionMaxSupported, CancellationToken cancelToken)
			: base(type, sc)
		{
			m_AbutmentDesignImplementationVersion = abutmentDesignImplementationVersion;
			m_AbutmentDesignImplementationVersionMaxSupported = abutmentDesignImplementationVersionMaxSupported;
			t.AddPart(this);
			try
			{
				ReInitialize(reloadConstructionParametersFromThisAbutmentTop, cancelToken);
			}
			catch
			{
				t.RemovePart(this);
				throw;
			}
		}

		protected AbutmentEditObject GetAbutmentEditObject()
		{
			return IsDisposedViewerObject ? null : m_AbutmentEditObject;
		}

		public int AbutmentDesignImplementationVersion => m_AbutmentDesignImplementationVersion;

		/// <summary>
		/// Takes the shape (mesh and occlusal axis) of the tooth's former part of this type, which it replaces, and the
		/// construction parameters of the part given (with its shape too when that part keeps an edit's information), takes
		/// the tooth's emergence profile edit interface as the current one unless it is not to be used, drops the active
		/// point and snaps the corners to the snap surface.
		/// </summary>
		public virtual void ReInitialize(ToothPart reloadConstructionParametersFromThisAbutmentTop, CancellationToken cancelToken)
		{
			cancelToken.ThrowIfCancellationRequested();
			Tooth t = this.Tooth;
			if (t == null)
				return;
			ToothPart source = reloadConstructionParametersFromThisAbutmentTop;
			ToothPart replaced = t.GetAllPartsByType(PartType).Find(p => p != this && !p.IsDisposedViewerObject);
			if (replaced != null)
			{
				CopyMeshFrom(replaced);
				MatrixToWorld = replaced.MatrixToWorld;
				AxisOcclusal = replaced.AxisOcclusal;
				t.RemovePart(replaced);
			}
			if (source != null && source != this && !source.IsDisposedViewerObject)
			{
				if (source.GetMeshData_Int("AbutmentEditInformationDesignImplementationVersion").HasValue)
					RestoreAbutmentEditInformationFromToothPart(source, true);
				else
					CopyAbutmentTopConstructionParams(source, this);
			}
			m_CurrentEmergenceProfileEditInterfaceOnLastReinitialization = (UseEmergenceEditInterface ?? true) ? t[ToothPartType.EmergenceProfilePart] as EmergenceProfileEditInterface : null;
			ClearActiveControlPointID();
			cancelToken.ThrowIfCancellationRequested();
			SnapControlPointsToSurface();
			UpdateVisuals(0);
		}

		public void ClearActiveControlPointID()
		{
			AbutmentEditObject edit = GetAbutmentEditObject();
			if (edit == null)
				return;
			edit.ActiveControlPointID = -1;
			edit.Dragging = false;
		}

		/// <summary>Whether the user can move the control points; setting it hooks or unhooks the viewer's events.</summary>
		public bool IsEditEnabled
		{
			get { return GetAbutmentEditObject()?.EditEnabled ?? false; }
			set
			{
				AbutmentEditObject edit = GetAbutmentEditObject();
				if (edit != null)
					edit.EditEnabled = value;
				RegisterGUIEvents(value && edit != null);
			}
		}

		/// <summary>Whether the shape shown was built fast (while the user drags); an external user's setting of it wins.</summary>
		public bool CurrentMeshWasCreatedFastForInteractivity => CurrentMeshWasCreatedFastForInteractivityControlledExternally ?? (GetAbutmentEditObject()?.MeshWasCreatedFast ?? false);

		/// <summary>Rebuilds the shape from its control points: fast with UpdateVisualsFastForInteractivity, else in full.</summary>
		public void UpdateVisuals(int flags)
		{
			AbutmentEditObject edit = GetAbutmentEditObject();
			if (edit == null)
				return;
			edit.MeshWasCreatedFast = (flags & UpdateVisualsFastForInteractivity) != 0;
			Refresh(true, false, true, false);
		}

		/// <summary>The corners snap to every part of the tooth (unless parts to snap to are given).</summary>
		public void SetSnapToSurfaceAll(bool snapToAll)
		{
			AbutmentEditObject edit = GetAbutmentEditObject();
			if (edit != null)
				edit.SnapToSurfaceAll = snapToAll;
		}

		/// <summary>The corners snap to these parts only (none given: to all the tooth's parts, when that is on).</summary>
		protected void SetSnapToSurfaceParts(IEnumerable<ToothPart> parts)
		{
			AbutmentEditObject edit = GetAbutmentEditObject();
			if (edit == null)
				return;
			edit.SnapToSurfaceParts.Clear();
			edit.SnapToSurfaceParts.AddRange(parts);
		}

		/// <summary>The parts whose surface the corners snap to.</summary>
		private List<ToothPart> GetSnapSurface()
		{
			AbutmentEditObject edit = GetAbutmentEditObject();
			Tooth t = this.Tooth;
			var surface = new List<ToothPart>();
			if (edit == null || t == null)
				return surface;
			if (edit.SnapToSurfaceParts.Count > 0)
				surface.AddRange(edit.SnapToSurfaceParts);
			else if (edit.SnapToSurfaceAll)
				surface.AddRange(t.Parts);
			surface.RemoveAll(p => p == this || p == null || p.IsDisposedViewerObject || p.TriangleCount == 0);
			return surface;
		}

		/// <summary>Moves each corner onto the nearest point of the snap surface (nothing without one).</summary>
		protected void SnapControlPointsToSurface()
		{
			List<ToothPart> surface = GetSnapSurface();
			if (surface.Count == 0)
				return;
			Vec3[] corners = GetVerticesInWorld();
			for (int i = 0; i < corners.Length; i++)
			{
				ObjectPartInfo nearest = null;
				foreach (ToothPart p in surface)
				{
					ObjectPartInfo candidate = p.findNearestPoint(corners[i]);
					if (candidate != null && (nearest == null || candidate.LocationGlobal.distanceTo(corners[i]) < nearest.LocationGlobal.distanceTo(corners[i])))
						nearest = candidate;
				}
				if (nearest != null)
					SetControlPoint(i, nearest.LocationGlobal);
			}
		}

		/// <summary>Puts the corner at the place (world coordinates).</summary>
		private void SetControlPoint(int id, Vec3 location)
		{
			DentalBase.IMesh* mesh = GetMesh();
			if (mesh != null && id >= 0 && id < mesh->VertexCount)
				mesh->SetVertex(id, MatrixFromWorld.Mult(location));
		}

		/// <summary>
		/// Keeps every corner at least the tooth's minimal thickness away from the preparation (or its minimal thickness
		/// marker): a nearer corner is moved straight away from the nearest point there. Nothing without that part or
		/// thickness.
		/// </summary>
		public void AssureDistanceOnAbutmentControlPoints(bool updateVisuals)
		{
			Tooth t = this.Tooth;
			ToothPart inner = GetPreparationOrMinThicknessPart();
			if (t == null || inner == null || inner == this)
				return;
			double minThickness = t.GetConstructionParam(ConstructionParam.MinThickness, true);
			if (double.IsNaN(minThickness) || minThickness <= 0)
				return;
			Vec3[] corners = GetVerticesInWorld();
			for (int i = 0; i < corners.Length; i++)
			{
				ObjectPartInfo nearest = inner.findNearestPoint(corners[i]);
				if (nearest == null)
					continue;
				Vec3 away = corners[i] - nearest.LocationGlobal;
				double distance = away.GetLength();
				if (distance >= minThickness)
					continue;
				Vec3 direction = distance > 1e-12 ? away / distance : GetAxisO();
				if (!direction.isNaN_Or_Infinity && !direction.isZeroVector)
					SetControlPoint(i, nearest.LocationGlobal + direction.GetNormalized() * minThickness);
			}
			if (updateVisuals)
				UpdateVisuals(0);
		}

		/// <summary>A press on the part makes its corner nearest to the press the active one; a press elsewhere drops it.</summary>
		public void _mouseDownObjectEvent(object sender, OnMouseDownObjectArgs e)
		{
			AbutmentEditObject edit = GetAbutmentEditObject();
			if (edit == null || e == null || !IsEditEnabled || Viewer == null || Viewer.IsMouseViewIsActivated)
				return;
			if (!ReferenceEquals(sender, this))
			{
				ClearActiveControlPointID();
				return;
			}
			ObjectPartInfo corner = findNearestPoint(e.CollisionPoint);
			edit.ActiveControlPointID = corner == null ? -1 : corner.VertexID;
		}

		/// <summary>The left button starts dragging the active point (the shape as it was is stored for undo); the right one drops it.</summary>
		protected void OnViewerMouseDown(object sender, MouseEventArgs args)
		{
			AbutmentEditObject edit = GetAbutmentEditObject();
			if (edit == null || args == null || !IsEditEnabled || edit.ActiveControlPointID < 0)
				return;
			if (args.Button == MouseButtons.Right)
			{
				ClearActiveControlPointID();
				return;
			}
			if (args.Button == MouseButtons.Left && !edit.Dragging)
			{
				Backup_StoreData(true);
				edit.Dragging = true;
			}
		}

		/// <summary>While dragging, the active point goes to where the mouse ray meets the snap surface; the shape is built fast.</summary>
		protected void OnViewerMouseMove(object sender, MouseEventArgs args)
		{
			AbutmentEditObject edit = GetAbutmentEditObject();
			if (edit == null || !edit.Dragging || Viewer == null || !Viewer.MouseRay.isValid)
				return;
			ObjectPartInfo hit = null;
			foreach (ToothPart p in GetSnapSurface())
			{
				ObjectPartInfo candidate = p.findRayIntersection(Viewer.MouseRay);
				if (candidate != null && (hit == null || candidate.DistanceToRayOriginIfApplicable < hit.DistanceToRayOriginIfApplicable))
					hit = candidate;
			}
			if (hit == null || hit.LocationGlobal.isNaN_Or_Infinity)
				return;
			SetControlPoint(edit.ActiveControlPointID, hit.LocationGlobal);
			UpdateVisuals(UpdateVisualsFastForInteractivity);
		}

		/// <summary>Ends a drag: the shape is built in full.</summary>
		protected void OnViewerMouseUp(object sender, MouseEventArgs args)
		{
			AbutmentEditObject edit = GetAbutmentEditObject();
			if (edit == null || !edit.Dragging)
				return;
			edit.Dragging = false;
			UpdateVisuals(0);
		}

		/// <summary>A double click changes nothing of the shape.</summary>
		protected void OnViewerMouseDoubleClick(object sender, MouseEventArgs args)
		{
		}

		/// <summary>Escape drops the active point (a drag ends where it is).</summary>
		protected void OnViewerKeyDown(object sender, KeyEventArgs e)
		{
			if (e == null || e.Handled || e.KeyCode != Keys.Escape || !IsEditEnabled)
				return;
			bool wasDragging = GetAbutmentEditObject()?.Dragging ?? false;
			ClearActiveControlPointID();
			if (wasDragging)
				UpdateVisuals(0);
		}

		/// <summary>After a frame of this part's viewer, a shape built fast is built in full once no drag goes on (unless an external user controls that).</summary>
		protected void OnFinishedFrameEvent(Viewer viewer)
		{
			AbutmentEditObject edit = GetAbutmentEditObject();
			if (edit == null || !ReferenceEquals(viewer, Viewer) || edit.Dragging || CurrentMeshWasCreatedFastForInteractivityControlledExternally != null)
				return;
			if (edit.MeshWasCreatedFast)
				UpdateVisuals(0);
		}

		/// <summary>The part draws nothing of its own besides its shape, so a changed render effect leaves nothing to hide or show.</summary>
		protected void OnRenderEffectChangedEvent(ViewerObject obj)
		{
		}
	}
}
