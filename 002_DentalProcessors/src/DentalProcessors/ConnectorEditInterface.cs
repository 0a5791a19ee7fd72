/*
 * Provides the interactive edit layer for a connector between two tooth parts, drawing preview
 * markers in a 3D viewer while the mouse moves with the left button held. RegisterGUIEvents wires
 * the viewer's mouse and key events to handlers. The mouse-move handler then uses ModeFlags,
 * ConFreeformType and the Ctrl key to choose between two previews: estimated connector centers
 * with a belt offset arrow, or docking-point spheres placed on the surfaces of Part1 and Part2.
 * The spheres and arrow live in shared fields, are cleared through
 * DisposeTemporaryDockingPointPositions, and each change is announced through
 * OnTemporaryDockingPointChanged. Handlers are re-registered after deserialization and dropped on
 * removal from a tooth, and disposal calls restoreAfterFreeformEditing before the base releases
 * its resources.
 */
using DentalBaseDotNet;
using DentalData;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Color = System.Drawing.Color;

namespace DentalProcessors
{
	[Serializable]
	public partial class ConnectorEditInterface : ToothPart
	{
		/// <summary>
		/// Event backing delegates are not serialized, so subscribers must attach again after a
		/// deserialized instance is used.
		/// </summary>
		[NonSerialized]
		private OnControlPointsChangedEvent m_OnControlPointsChanged;
		[NonSerialized]
		private OnActiveControlPointChangedEvent m_OnActiveControlPointChanged;
		[NonSerialized]
		private OnControlPointsChangedEvent m_OnTemporaryDockingPointChanged;
		private bool m_NeverUpdateConnector;
		private bool m_TextSizeDependsOnMouseOver;
		/// <summary>
		/// Preview sphere on Part1. It is null when nothing is shown and is rebuilt after clearing
		/// or after the viewer disposed it.
		/// </summary>
		protected SphereObject temporaryDockingPointPosition1;
		/// <summary>
		/// Location where the Part1 sphere was first created; later moves do not update it, and
		/// clearing resets it to NaN.
		/// </summary>
		protected Vec3 temporaryDockingPointPosition1Init;
		protected SphereObject temporaryDockingPointPosition2;
		/// <summary>
		/// Same as the Part1 init location, but for the Part2 sphere.
		/// </summary>
		protected Vec3 temporaryDockingPointPosition2Init;
		/// <summary>
		/// Arrow drawn from the belt-center-offset position to the connector's bounding box center.
		/// </summary>
		protected ArrowObject m_BeltOffsetMarker;
		[NonSerialized]
		protected ViewerMouseEventArgs mouseDownArgsLeft;
		private bool? m_VisualizeSizeByFont;
		private Vec3 _conBorderCenter1;
		private Vec3 _conBorderCenter2;
		private Vec3 _conEquatorCenter;
		private int ConFreeformType;
		[NonSerialized]
		private ConnectorPart m_ConnectorPart;
		/// <summary>
		/// Radius of the preview spheres; only the constructor taking a Scene sets it, to 0.3.
		/// </summary>
		private double _dockingPointRadius;
		[NonSerialized]
		private ViewerObject.Backup_TemporarilyDisabledLock m_connectorBackupDisabledLock;

		/// <summary>
		/// Tears down every preview marker and nulls its field, so the next mouse move creates
		/// fresh markers instead of moving disposed ones. The NaN init locations mark that no
		/// sphere has been placed. Listeners are notified even when nothing was shown.
		/// </summary>
		public void DisposeTemporaryDockingPointPositions()
		{
			if (temporaryDockingPointPosition1 != null)
			{
				temporaryDockingPointPosition1.Dispose();
				temporaryDockingPointPosition1 = null;
			}

			temporaryDockingPointPosition1Init = Vec3.NaN;
			SphereObject viewerObject = temporaryDockingPointPosition2;
			if (viewerObject != null)
			{
				viewerObject.Dispose();
				temporaryDockingPointPosition2 = null;
			}

			temporaryDockingPointPosition2Init = Vec3.NaN;
			ArrowObject viewerObject2 = m_BeltOffsetMarker;
			if (viewerObject2 != null)
			{
				viewerObject2.Dispose();
				m_BeltOffsetMarker = null;
			}

			raise_OnTemporaryDockingPointChanged(this);
		}

		public ConnectorPart MyConnectorPart => m_ConnectorPart;

		public bool? VisualizeSizeByFont => m_VisualizeSizeByFont;

		public Color DefaultTextColor
		{
			get
			{
				// Looks up the configured text color, with white as the fallback when the key is
				// missing.
				ColorProviderCAD @default = ColorProviderCAD.Current;
				Color white = Color.White;
				Color color = @default.GetColor("ConnectorEditInterface.Text", white);
				// GC.KeepAlive keeps this instance reachable until the lookup has returned; the
				// same call recurs throughout the class before returns.
				GC.KeepAlive(this);
				return color;
			}
		}

		public bool NeverUpdateConnector
		{
			get
			{
				return m_NeverUpdateConnector;
			}
			set
			{
				m_NeverUpdateConnector = value;
			}
		}

		public bool TextSizeDependsOnMouseOver
		{
			get
			{
				return m_TextSizeDependsOnMouseOver;
			}
			set
			{
				m_TextSizeDependsOnMouseOver = value;
			}
		}

		public event OnControlPointsChangedEvent OnControlPointsChanged
		{
			// Synchronized accessors lock on the instance, so concurrent add and remove calls
			// cannot lose a combined delegate.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				m_OnControlPointsChanged = (OnControlPointsChangedEvent)Delegate.Combine(m_OnControlPointsChanged, value);
				GC.KeepAlive(this);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				m_OnControlPointsChanged = (OnControlPointsChangedEvent)Delegate.Remove(m_OnControlPointsChanged, value);
				GC.KeepAlive(this);
			}
		}

		public event OnActiveControlPointChangedEvent OnActiveControlPointChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				m_OnActiveControlPointChanged = (OnActiveControlPointChangedEvent)Delegate.Combine(m_OnActiveControlPointChanged, value);
				GC.KeepAlive(this);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				m_OnActiveControlPointChanged = (OnActiveControlPointChangedEvent)Delegate.Remove(m_OnActiveControlPointChanged, value);
				GC.KeepAlive(this);
			}
		}

		public event OnControlPointsChangedEvent OnTemporaryDockingPointChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				m_OnTemporaryDockingPointChanged = (OnControlPointsChangedEvent)Delegate.Combine(m_OnTemporaryDockingPointChanged, value);
				GC.KeepAlive(this);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				m_OnTemporaryDockingPointChanged = (OnControlPointsChangedEvent)Delegate.Remove(m_OnTemporaryDockingPointChanged, value);
				GC.KeepAlive(this);
			}
		}

		protected void OnViewerMouseDoubleClick(object sender, MouseEventArgs args)
		{
		}

		/// <summary>
		/// Runs on every mouse move over an object. It returns early with no args, no hit object,
		/// the viewer's mouse view active, no connector, or no hit info. Nothing changes in
		/// DisabledWithContactPoints mode, markers are cleared in SplineEditing mode or when the
		/// left button is up, and otherwise the Ctrl key picks the branch.
		/// </summary>
		protected void _mouseMoveObjectEvent(ViewerMouseEventArgs argsMayBeNull)
		{
			if (argsMayBeNull != null)
			{
				if (argsMayBeNull.ViewerObject == null)
				{
					GC.KeepAlive(this);
					return;
				}
				
				if (argsMayBeNull.ViewerObject.Viewer.IsMouseViewIsActivated)
				{
					GC.KeepAlive(this);
					return;
				}
				
				if (m_ConnectorPart != null)
				{
					ObjectPartInfo objectPartInfo = argsMayBeNull.ObjectPartInfo;
					if (objectPartInfo == null)
					{
						GC.KeepAlive(this);
						return;
					}
					
					if (ModeFlags != Modes.DisabledWithContactPoints)
					{
						if (ModeFlags == Modes.SplineEditing)
						{
							DisposeTemporaryDockingPointPositions();
						}
						else if (argsMayBeNull.MouseEventArgs.Button == MouseButtons.Left)
						{
							ColorProviderCAD myConfig = ColorProviderCAD.Current;
							Color buttonnormaldefault = Color.Orange;
							Color color = myConfig.GetColor("ConnectorEditInterface.ContactPointPreview", buttonnormaldefault);
							// The freeform branch runs unless the modifier state is exactly Ctrl;
							// Ctrl combined with other keys also lands here.
							if (Control.ModifierKeys != Keys.Control)
							{
								ColorProviderCAD myConfig2 = ColorProviderCAD.Current;
								Color buttonnormaldefault2 = Color.YellowGreen;
								// This reuses the contact point preview key with a different
								// fallback, so the arrow keeps its default only when the key is
								// unconfigured.
								Color color2 = myConfig2.GetColor("ConnectorEditInterface.ContactPointPreview", buttonnormaldefault2);
								// For type 1, the old markers go first, then
								// FreeformEstimateNextCenters refines copies of the connector's
								// current centers in place.
								if (ConFreeformType == 1)
								{
									ConnectorPart myConnectorPart = m_ConnectorPart;
									Vec3 nextCenter1 = myConnectorPart.m_Center1;
									Vec3 nextCenter2 = myConnectorPart.m_Center2;
									SphereObject centerMarker1 = temporaryDockingPointPosition1;
									if (centerMarker1 != null)
									{
										centerMarker1.Dispose();
									}

									temporaryDockingPointPosition1 = null;
									SphereObject centerMarker2 = temporaryDockingPointPosition2;
									if (centerMarker2 != null)
									{
										centerMarker2.Dispose();
									}

									temporaryDockingPointPosition2 = null;
									ArrowObject beltOffsetMarker = m_BeltOffsetMarker;
									if (beltOffsetMarker != null)
									{
										beltOffsetMarker.Dispose();
									}

									m_BeltOffsetMarker = null;
									// On success, spheres are drawn at both estimated centers. The
									// arrow ends at the bounding box center and starts at that
									// center minus the belt offset turned into world space, so its
									// length shows the offset.
									if (FreeformEstimateNextCenters(ref nextCenter1, ref nextCenter2))
									{
										SphereObject sphereObject = (temporaryDockingPointPosition1 = objectPartInfo.ViewerObject.Viewer.AddSphereMarker(nextCenter1, _dockingPointRadius, color, false));
										sphereObject.Lighting = true;
										SphereObject sphereObject2 = (temporaryDockingPointPosition2 = objectPartInfo.ViewerObject.Viewer.AddSphereMarker(nextCenter2, _dockingPointRadius, color, false));
										sphereObject2.Lighting = true;
										Vec3 center = m_ConnectorPart.GetCenter(FeatureLabel.FeatureLabel_BoundingBox);
										Vec3 arrowTail = center - m_ConnectorPart.MatrixToWorld.MultDirMatrix(m_ConnectorPart.m_BeltCenterOffset);
										ArrowObject arrowObject = (m_BeltOffsetMarker = objectPartInfo.ViewerObject.Viewer.AddArrowMarker(arrowTail, center, color2));
										arrowObject.DrawStyle3D = DrawStyle3D.DrawStyle3D_Off;
										raise_OnTemporaryDockingPointChanged(this);
										// Returns here so the fallback below does not clear the
										// markers just created.
										return;
									}
								}
								// Reached when the estimate fails or the type is not 1; markers
								// are cleared before the type 2 arrow is drawn.
								DisposeTemporaryDockingPointPositions();
								if (ConFreeformType == 2)
								{
									Vec3 center2 = m_ConnectorPart.GetCenter(FeatureLabel.FeatureLabel_BoundingBox);
									ArrowObject beltOffsetMarker = m_BeltOffsetMarker;
									if (beltOffsetMarker != null)
									{
										beltOffsetMarker.Dispose();
									}

									Viewer viewer = objectPartInfo.ViewerObject.Viewer;
									Matrix4 matrixToWorld = m_ConnectorPart.MatrixToWorld;
									Vec3 beltCenterOffset = matrixToWorld.MultDirMatrix(m_ConnectorPart.m_BeltCenterOffset);
									// For type 2 the arrow starts at the equator center minus the
									// world-space belt offset, not at the bounding box center.
									Vec3 pos = _conEquatorCenter - beltCenterOffset;
									ArrowObject arrowObject2 = (m_BeltOffsetMarker = viewer.AddArrowMarker(pos, center2, color2));
									arrowObject2.DrawStyle3D = DrawStyle3D.DrawStyle3D_Off;
								}
							}
							else
							{
								// Ctrl branch: places docking spheres where the mouse ray meets
								// Part1 or Part2.
								Ray rayGlobal = objectPartInfo.RayGlobal;
								ConnectorPart myConnectorPart2 = m_ConnectorPart;
								object left = argsMayBeNull.ViewerObject;
								ConnectorPart right = m_ConnectorPart;
								// When the hit is the connector or this interface itself, the ray
								// is cast again into the two tooth parts to find the surface
								// behind it.
								if (object.ReferenceEquals(left, right) || object.ReferenceEquals(left, this))
								{
									objectPartInfo = myConnectorPart2.Part1.findRayIntersection(rayGlobal, 0.0, float.MaxValue);
									ToothPart part = myConnectorPart2.Part2;
									double maxDistance;
									if (objectPartInfo == null)
									{
										maxDistance = float.MaxValue;
									}
									else
									{
										maxDistance = objectPartInfo.DistanceToRayOriginIfApplicable;
									}

									// Part2 is searched only up to the Part1 hit distance, so it
									// wins only when nearer. For example, with Part1 at 5 and
									// Part2 at 3, Part2 is used; with Part2 at 7 there is no Part2
									// hit within 5, and Part1 stays.
									ObjectPartInfo part2Hit = part.findRayIntersection(rayGlobal, 0.0, maxDistance);
									if (part2Hit != null)
									{
										objectPartInfo = part2Hit;
									}
								}
								if (objectPartInfo == null || objectPartInfo.ViewerObject == null)
								{
									DisposeTemporaryDockingPointPositions();
								}
								else
								{
									// While a sphere already exists, the ray is retargeted to that
									// sphere's part, so dragging keeps it on the same tooth even
									// if another object is in front.
									if (temporaryDockingPointPosition1 != null)
									{
										ObjectPartInfo part1Hit = myConnectorPart2.Part1.findRayIntersection(rayGlobal, 0.0, float.MaxValue);
										if (part1Hit != null)
										{
											objectPartInfo = part1Hit;
										}
									}
									else if (temporaryDockingPointPosition2 != null)
									{
										ObjectPartInfo part2Hit = myConnectorPart2.Part2.findRayIntersection(rayGlobal, 0.0, float.MaxValue);
										if (part2Hit != null)
										{
											objectPartInfo = part2Hit;
										}
									}
									else
									{
										// With no sphere yet, the hit must be on a tooth part and
										// on the side facing this connector.
										Vec3 locationGlobal = objectPartInfo.LocationGlobal;
										ToothPart toothPart = objectPartInfo.obj as ToothPart;
										if (toothPart == null)
										{
											GC.KeepAlive(this);
											return;
										}
										Vec3 toothCenter = toothPart.GetCenter();
										Vec3 axisMesial = toothPart.Tooth.AxisMesial;
										// The plane through the tooth center with the mesial axis
										// as normal splits the tooth. Points at zero or positive
										// distance need this connector to be the tooth's mesial
										// connector; negative points need it to be the distal one.
										CPlane mesialPlane = new CPlane(axisMesial, toothCenter);
										if (mesialPlane.GetDistance(locationGlobal) >= 0.0)
										{
											if (m_ConnectorPart != toothPart.Tooth.MesialConnector)
											{
												GC.KeepAlive(this);
												return;
											}
										}
										else if (m_ConnectorPart != toothPart.Tooth.DistalConnector)
										{
											GC.KeepAlive(this);
											return;
										}
									}
									Vec3 locationGlobal2 = objectPartInfo.LocationGlobal;
									ToothPart part1 = m_ConnectorPart.Part1;
									// The sphere is chosen by reference equality with Part1 or
									// Part2. Hits on any other object place no sphere, but the
									// event below is still raised.
									if (object.ReferenceEquals(objectPartInfo.ViewerObject, part1))
									{
										SphereObject viewerObject5 = temporaryDockingPointPosition1;
										// A sphere disposed by the viewer is dropped so a new one
										// is created rather than a disposed one moved.
										if (viewerObject5 != null && viewerObject5.IsDisposedViewerObject)
										{
											temporaryDockingPointPosition1 = null;
										}

										SphereObject viewerObject6 = temporaryDockingPointPosition1;
										if (viewerObject6 == null)
										{
											temporaryDockingPointPosition1 = objectPartInfo.ViewerObject.Viewer.AddSphereMarker(locationGlobal2, _dockingPointRadius, color, false);
											temporaryDockingPointPosition1Init = objectPartInfo.LocationGlobal;
											temporaryDockingPointPosition1.Lighting = true;
										}
										else
										{
											viewerObject6.Location = locationGlobal2;
										}
									}
									else
									{
										ToothPart part2 = m_ConnectorPart.Part2;
										if (object.ReferenceEquals(objectPartInfo.ViewerObject, part2))
										{
											SphereObject viewerObject7 = temporaryDockingPointPosition2;
											if (viewerObject7 != null && viewerObject7.IsDisposedViewerObject)
											{
												temporaryDockingPointPosition2 = null;
											}

											SphereObject viewerObject8 = temporaryDockingPointPosition2;
											if (viewerObject8 == null)
											{
												temporaryDockingPointPosition2 = objectPartInfo.ViewerObject.Viewer.AddSphereMarker(locationGlobal2, _dockingPointRadius, color, false);
												temporaryDockingPointPosition2Init = objectPartInfo.LocationGlobal;
												temporaryDockingPointPosition2.Lighting = true;
											}
											else
											{
												viewerObject8.Location = locationGlobal2;
											}
										}
									}
									raise_OnTemporaryDockingPointChanged(this);
								}
							}
						}
						else
						{
							DisposeTemporaryDockingPointPositions();
						}
					}
				}
			}
		}

		/// <summary>
		/// Removing every handler first makes repeated calls safe, with no double subscription;
		/// passing true then attaches each handler once. Preview markers are cleared either way.
		/// </summary>
		protected void RegisterGUIEvents([MarshalAs(UnmanagedType.U1)] bool onOff)
		{
			Viewer viewer = base.Viewer;
			viewer.OnMouseDownObject -= _mouseDownObjectEvent;
			viewer.OnMouseUpObject -= _mouseUpObjectEvent;
			viewer.OnMouseMoveOverObject -= _mouseMoveObjectEvent;
			viewer.MouseMove -= OnViewerMouseMove;
			viewer.MouseDown -= OnViewerMouseDown;
			viewer.MouseUp -= OnViewerMouseUp;
			viewer.MouseDoubleClick -= OnViewerMouseDoubleClick;
			viewer.OnViewerKeyDown -= OnViewerKeyDown;
			if (onOff)
			{
				viewer.OnMouseDownObject += _mouseDownObjectEvent;
				viewer.OnMouseUpObject += _mouseUpObjectEvent;
				viewer.OnMouseMoveOverObject += _mouseMoveObjectEvent;
				viewer.OnViewerKeyDown += OnViewerKeyDown;
				viewer.MouseMove += OnViewerMouseMove;
				viewer.MouseDown += OnViewerMouseDown;
				viewer.MouseUp += OnViewerMouseUp;
				viewer.MouseDoubleClick += OnViewerMouseDoubleClick;
			}
			DisposeTemporaryDockingPointPositions();
		}

		public override void OnRemovedFromTooth(Tooth tooth)
		{
			// The mode is set first so that any mouse event arriving during teardown takes the
			// no-change path.
			ModeFlags = Modes.DisabledWithContactPoints;
			RegisterGUIEvents(false);
			base.OnRemovedFromTooth(tooth);
		}

		/// <summary>
		/// Viewer subscriptions are rebuilt after deserialization. Handlers are attached only when
		/// the part belongs to at least one tooth; otherwise they are detached.
		/// </summary>
		[OnDeserialized]
		protected void OnDeserialized(StreamingContext context)
		{
			if (!base.IsDisposedViewerObject)
			{
				if (base.Teeth.Count > 0 && !base.IsDisposedViewerObject)
				{
					RegisterGUIEvents(true);
				}
				else
				{
					RegisterGUIEvents(false);
				}
			}
		}

		public ConnectorEditInterface(ConnectorPart partToEdit, Scene scene) : base(ToothPartType.ToothPartType_ContactRegionInterface, scene)
		{
			// The radius is set before initialization so that markers created during it use 0.3.
			_dockingPointRadius = 0.3;
			try
			{
				InizializeConnectorEditInterface(partToEdit);
			}
			catch
			{
				base.Dispose(true);
				throw;
			}
		}

		public ConnectorEditInterface(ConnectorPart partToEdit) : base(ToothPartType.ToothPartType_ContactRegionInterface, partToEdit.Scene)
		{
			try
			{
				InizializeConnectorEditInterface(partToEdit);
			}
			catch
			{
				base.Dispose(true);
				throw;
			}
		}

		private void CleanUp()
		{
			restoreAfterFreeformEditing();
		}

		/// <summary>
		/// Both branches call restoreAfterFreeformEditing, and the finally blocks make sure the
		/// base disposal runs even if that restore throws.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					CleanUp();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				try
				{
					restoreAfterFreeformEditing();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}

		/// <summary>
		/// The raise helpers invoke their event only when it has subscribers, passing the given
		/// interface and, for the active point, its index.
		/// </summary>
		protected void raise_OnControlPointsChanged(ConnectorEditInterface value0)
		{
			m_OnControlPointsChanged?.Invoke(value0);
		}

		protected void raise_OnActiveControlPointChanged(ConnectorEditInterface value0, int value1)
		{
			m_OnActiveControlPointChanged?.Invoke(value0, value1);
		}

		protected void raise_OnTemporaryDockingPointChanged(ConnectorEditInterface value0)
		{
			m_OnTemporaryDockingPointChanged?.Invoke(value0);
		}

		/// <summary>
		/// Color settings for control points; each array holds three entries.
		/// </summary>
		public class ControlColorConfig
		{
			public Color ControlPointDefaultColor;
			public Color ControlPointActiveColor;
			public Color ControlPointArrow0Color;
			public Color ControlPointArrow1Color;
			public Color[] ControlPointColor = new Color[3];
			public Color[] CenterPointSphereColor = new Color[3];
		}

		/// <summary>
		/// Edit modes are compared against ModeFlags by equality, so the numeric values only need
		/// to stay distinct.
		/// </summary>
		public enum Modes
		{
			DisabledWithContactPoints = 0,
			FreeformEditing = 1,
			ToothToTooth = -1,
			VisualizeThicknessOnly = -2,
			SplineEditing = int.MaxValue,
		}
	}
}
