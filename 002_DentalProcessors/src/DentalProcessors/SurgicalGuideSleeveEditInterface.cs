/*
 * Lets the user place a surgical guide sleeve against an implant in the 3D viewer, acting on an
 * edit object that it reaches as a raw pointer through GetObject3D. InitMatrixToWorld builds the
 * world matrix from either the cached rotation and height or the sleeve's rotation marker,
 * followed by the implant matrix. SetSleevePosition turns a position property into an index among
 * the sleeve's possible positions. The height properties read measurement values through stored
 * indices. Handlers on the dragged object, on the base edit events, and on the sleeve and its
 * tooth keep visibility, focus, opacity and the transformable list in step; _FinalizerCore
 * detaches them all on dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DentalBaseDotNet;
using DentalConfig;
using DentalConstruction;
using DentalData;
using DentalData.SurgicalGuide;
using DentalServices;

namespace DentalProcessors
{
	public unsafe partial class SurgicalGuideSleeveEditInterface : BasicEditInterface
	{
    // Fields
    private ViewerObject _draggObject;
    /// <summary>
    /// Parts that move with the sleeve. OnOnChanged adds drill-handle parts to it.
    /// FocusedTagChangedHandler hides entries from index 1 onward and skips index 0.
    /// </summary>
    private List<ViewerObject> transformableObjects;
    private List<ViewerObject> _otherObjects;
    /// <summary>
    /// Disappear locks taken while the sleeve is dragged or focused. They are disposed and the list
    /// is cleared once it is neither.
    /// </summary>
    private List<ViewerObject.DisappearLock> tmpDissapearLocks = new List<ViewerObject.DisappearLock>();
    /// <summary>
    /// Opacity the dragged object had before dragging set it to 0.5. It is restored only while
    /// _OpacityChanged is true.
    /// </summary>
    private double _opacityBackup;
    private bool _OpacityChanged;
    private int cachedLocation;
    private float cachedHeight;
    private float cachedRotation;
    /// <summary>
    /// True means the sleeve follows _draggObject: the implant matrix comes from it, and the cached
    /// rotation and height offsets apply. False means the implant matrix comes from the passed
    /// object, and only the marker rotation can apply.
    /// </summary>
    private bool _sleeveMovableElseImplant;
    private bool _disableRotationWhenImplantAndSleeveHaveMarker;
    private bool _alwaysShowImplantConnectionMeasurementIfApplicable;
    private bool _showDistanceBetweenImplantConnectionAndDrillStopElseBoneLevel;
    /// <summary>
    /// The three measurement indices below use a negative value to mean "no such measurement"; the
    /// height getters then return NaN.
    /// </summary>
    private int _connectionMeasurementIndex;
    private int _boneLevelMeasurementIndex;
    private int _drillHeightMeasurementIndex;
    private Sleeve _sleeve;
    private Kit _kit;
    private ImplantConfig _implantConfig;
    public bool ShowMeasurements;

    // Events
    // - SleevePropertyChanged
    public event PropertyChangedEventHandler SleevePropertyChanged;

    protected void raise_SleevePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Copies the delegate to a local, so the null check and the call see the same handler list
        // even if a handler is removed in between.
        PropertyChangedEventHandler hFn =
            this.SleevePropertyChanged;
        if (hFn != null)
        {
            hFn(sender, e);
        }
    }

    // - OnUnsignedDoNotUse
    public event EventHandler OnUnsignedDoNotUse;

    protected void raise_OnUnsignedDoNotUse(object sender, EventArgs e)
    {
        EventHandler hFn =
            this.OnUnsignedDoNotUse;
        if (hFn != null)
        {
            hFn(sender, e);
        }
    }


			/// <summary>
			/// Starts from identity and multiplies on the right, in order: the offsets, then the
			/// implant matrix. UpdatePositions runs before the matrix is built when the sleeve is
			/// movable, and after it otherwise.
			/// </summary>
			public void InitMatrixToWorld(ViewerObject otherObject)
		{
			SurgicalGuideSleeveEditObject* editObject = (SurgicalGuideSleeveEditObject*)base.GetObject3D();
			if (editObject != null)
			{
				if (this._sleeveMovableElseImplant)
				{
					this.UpdatePositions();
				}
				Matrix4 matrix = Matrix4.Identity;
				base.MatrixToWorld = matrix;
				Matrix4? implantMatrix;
				if (this._sleeveMovableElseImplant)
				{
					implantMatrix = this._draggObject.GetMeshData_Matrix4("ImplantMatrixLibrary");
				}
				else
				{
					implantMatrix = otherObject.GetMeshData_Matrix4("ImplantMatrixLibrary");
				}
				if (this._sleeveMovableElseImplant)
				{
					// Undoes the cached rotation about Z and the cached height along Z, so the
					// cached pose is expressed relative to the implant.
					Matrix4 rotation = Matrix4.Rotation(Vec3.AxisZ, -(double)this.cachedRotation);
					matrix = base.MatrixToWorld * rotation;
					base.MatrixToWorld = matrix;
					Matrix4 heightOffset = Matrix4.Translation(Vec3.AxisZ * (-(double)this.cachedHeight));
					matrix = base.MatrixToWorld * heightOffset;
					base.MatrixToWorld = matrix;
				}
				else if (this._sleeve.RotationMarkerAngleSpecified && !double.IsNaN(this._implantConfig.SelectedRotationMarkerToReferenceOffset))
				{
					// Marker angle in degrees, for example 30 + 10 − 15 = 25°, which is about
					// 0.436 rad; its inverse rotation is applied. This is skipped when the implant
					// config's marker offset is NaN.
					double markerAngleDegrees = this._implantConfig.SelectedRotationMarkerToReferenceOffset + this._implantConfig.SelectedReferenceRotationOffset - (double)this._sleeve.RotationMarkerAngle.Value;
					Matrix4 markerRotation = Matrix4.Rotation(Vec3.AxisZ, markerAngleDegrees / 180.0 * Math.PI).Inverse();
					matrix = base.MatrixToWorld * markerRotation;
					base.MatrixToWorld = matrix;
				}
				// A missing implant matrix falls back to identity, which leaves the matrix
				// unchanged.
				matrix = base.MatrixToWorld * implantMatrix.GetValueOrDefault(Matrix4.Identity);
				base.MatrixToWorld = matrix;
				if (!this._sleeveMovableElseImplant)
				{
					this.UpdatePositions();
				}
				this.UpdateCacheAndViewerAndNotify();
				if (otherObject != null)
				{
					// The reference size is the larger XY extent of the object's box, oriented
					// along the sleeve's Z axis; for extents 6 and 8 it is 8. It is set only when
					// an object is passed.
					OBox3 boundingBox = otherObject.GetBoundingBoxO_XY(base.MatrixToWorld.MultDirMatrix(Vec3.AxisZ));
					double extentY = boundingBox.AxisLengths[1];
					double extentX = boundingBox.AxisLengths[0];
					SurgicalGuideSleeveEditObject.SetReferenceSize(editObject, (float)((extentX > extentY) ? extentX : extentY));
				}
				this.SetMeasurementPoints();
			}
		}

				private void Destroy()
    {
        this._FinalizerCore();
    }


				/// <summary>
				/// Builds new delegates for the same target and method to unsubscribe; C# delegate
				/// equality makes these remove the handlers added earlier.
				/// </summary>
				private void _FinalizerCore()
		{
			ViewerObject draggObject = this._draggObject;
			if (draggObject != null)
			{
				OnMouseMoveOverObjectEvent mouseMoveHandler = new OnMouseMoveOverObjectEvent(this.OnOnMouseMoveOverObject);
				draggObject.OnMouseMoveOverObject -= mouseMoveHandler;
				OnMouseLeaveObjectEvent mouseLeaveHandler = new OnMouseLeaveObjectEvent(this.OnOnMouseLeaveObject);
				this._draggObject.OnMouseLeaveObject -= mouseLeaveHandler;
				OnVisibilityChangedEvent visibilityChangedHandler = new OnVisibilityChangedEvent(this.OnVisibilityChangedHandler);
				this._draggObject.OnVisibilityChanged -= visibilityChangedHandler;
			}
			base.EditActionStepEvent -= new EditActionEventHandler(this.OnEditActionStepEvent);
			base.EditActionFinishedEvent -= new EditActionEventHandler(this.OnEditActionFinished);
			base.FocusedTagChanged -= new EditActionEventHandler(this.FocusedTagChangedHandler);
			Sleeve sleeve = this._sleeve;
			if (sleeve != null)
			{
				PropertyChangedEventHandler sleeveChangedHandler = new PropertyChangedEventHandler(this.OnSleeveChanged);
				sleeve.PropertyChanged -= sleeveChangedHandler;
				if (this._sleeve.Tooth != null)
				{
					Tooth tooth = this._sleeve.Tooth;
					ToothPartChangedEventHandler toothChangedHandler = new ToothPartChangedEventHandler(this.OnOnChanged);
					tooth.OnChanged -= toothChangedHandler;
				}
			}
			base.IsAddedToViewer = false;
		}

		/// <summary>
		/// Takes the first possible position with the same drill length and handle keywords, sets
		/// its index and raises EditActionFinished. Failing that, when the position has a
		/// bone-level offset, it retries with the position whose offset is similar. A null position
		/// or no match changes nothing.
		/// </summary>
		public void SetSleevePosition(PositionProperty pos)
		{
			if (pos != null)
			{
				SurgicalGuideSleeveEditObject* editObject = (SurgicalGuideSleeveEditObject*)base.GetObject3D();
				if (editObject != null)
				{
					IList<PositionProperty> possiblePositions = this._sleeve.GetPossiblePositions((this._kit != null) ? this._kit.KitKeyword : null, this._implantConfig);
					for (int i = 0; i < possiblePositions.Count; i++)
					{
						PositionProperty positionProperty = possiblePositions[i];
						if (positionProperty != null && positionProperty.DrillLengthKeyword == pos.DrillLengthKeyword && positionProperty.DrillHandleKeyword == pos.DrillHandleKeyword)
						{
							SurgicalGuideSleeveEditObject.SetPositionIndex(editObject, i);
							base.raise_EditActionFinishedEvent(this);
							GC.KeepAlive(this);
							return;
						}
					}
					if (pos.OffsetSleeveReferenceToImplantBoneLevelSpecified)
					{
						float? offsetSleeveReferenceToImplantBoneLevel = pos.OffsetSleeveReferenceToImplantBoneLevel;
						PositionProperty similarPosition = Sleeve.PositionWithSimilarOffset(possiblePositions, offsetSleeveReferenceToImplantBoneLevel.Value);
						if (similarPosition != null)
						{
							this.SetSleevePosition(similarPosition);
						}
					}
				}
			}
		}

		public Kit GetKit()
		{
			return this._kit;
		}

		public Sleeve GetSleeve()
		{
			return this._sleeve;
		}

		public ImplantConfig GetImplantConfig()
		{
			return this._implantConfig;
		}

		public List<ViewerObject> GetTransformableObjects()
		{
			return this.transformableObjects;
		}

		public bool AreMeasurementsVisible()
		{
			SurgicalGuideSleeveEditObject* editObject = (SurgicalGuideSleeveEditObject*)base.GetObject3D();
			bool result;
			if (editObject == null)
			{
				result = false;
			}
			else
			{
				result = SurgicalGuideSleeveEditObject.AreMeasurementsVisible(editObject, true);
			}
			return result;
		}

		public bool RotateSleeveAndImplant
		{
			get
			{
				// True only when rotation is not disabled, the sleeve has a marker angle, the
				// implant config's marker offset is a number, and the tooth has a jaw without
				// imported precisely registered planning.
				return !this._disableRotationWhenImplantAndSleeveHaveMarker && this._sleeve != null && this._sleeve.RotationMarkerAngleSpecified && !double.IsNaN(this._implantConfig.SelectedRotationMarkerToReferenceOffset) && this._sleeve.Tooth != null && this._sleeve.Tooth.Jaw != null && !this._sleeve.Tooth.Jaw.HasImportedImplantPlanningInformationWithPreciseRegistration.GetValueOrDefault(false);
			}
		}

		public bool HeightChangePossible
		{
			get
			{
				if (!this.IsPositionChangeAllowed)
				{
					return false;
				}
				IList<PositionProperty> possiblePositions = this._sleeve.GetPossiblePositions((this._kit != null) ? this._kit.KitKeyword : null, this._implantConfig);
				// With a list of possible positions, height can change only when there are at
				// least two to choose from. A null or empty list imposes no limit, so this returns
				// true.
				if (possiblePositions != null && possiblePositions.Count > 0)
				{
					return possiblePositions.Count > 1;
				}
				return true;
			}
		}

				public float HeightFromBoneLevel
		{
			get
			{
				SurgicalGuideSleeveEditObject* editObject = (SurgicalGuideSleeveEditObject*)base.GetObject3D();
				float result;
				if (editObject == null)
				{
					result = float.NaN;
				}
				else
				{
					int boneLevelMeasurementIndex = this._boneLevelMeasurementIndex;
					if (boneLevelMeasurementIndex < 0)
					{
						result = float.NaN;
					}
					else
					{
						result = SurgicalGuideSleeveEditObject.GetMeasurementValue(editObject, boneLevelMeasurementIndex, false);
					}
				}
				return result;
			}
		}

		public float HeightFromApicalPeak
		{
			get
			{
				SurgicalGuideSleeveEditObject* editObject = (SurgicalGuideSleeveEditObject*)base.GetObject3D();
				float result;
				if (editObject == null)
				{
					result = float.NaN;
				}
				else
				{
					int drillHeightMeasurementIndex = this._drillHeightMeasurementIndex;
					if (drillHeightMeasurementIndex < 0)
					{
						result = float.NaN;
					}
					else
					{
						result = SurgicalGuideSleeveEditObject.GetMeasurementValue(editObject, drillHeightMeasurementIndex, false);
					}
				}
				return result;
			}
		}

		public bool HeightFromApicalPeakAvailable
		{
			get
			{
				bool result;
				// HeightFromApicalPeak is read twice; a NaN or infinite value counts as
				// unavailable.
				if (!double.IsNaN((double)this.HeightFromApicalPeak) && !double.IsInfinity((double)this.HeightFromApicalPeak))
				{
					result = true;
				}
				else
				{
					result = false;
				}
				return result;
			}
		}

		public float HeightFromConnection
		{
			get
			{
				SurgicalGuideSleeveEditObject* editObject = (SurgicalGuideSleeveEditObject*)base.GetObject3D();
				if (editObject == null)
				{
					return float.NaN;
				}
				// Falls back to the bone-level measurement when there is no connection
				// measurement, and returns NaN when neither exists.
				int measurementIndex = this._connectionMeasurementIndex;
				if (measurementIndex < 0)
				{
					measurementIndex = this._boneLevelMeasurementIndex;
					if (measurementIndex < 0)
					{
						return float.NaN;
					}
				}
				float result;
				if (measurementIndex == this._boneLevelMeasurementIndex)
				{
					result = SurgicalGuideSleeveEditObject.GetMeasurementValue(editObject, measurementIndex, true);
				}
				else
				{
					// The connection measurement is relative, so the bone-level height is added;
					// for example, 4.0 + 1.5 gives 5.5. The bone-level read here passes false,
					// while the fallback branch above passes true.
					double connectionHeight = (double)SurgicalGuideSleeveEditObject.GetMeasurementValue(editObject, measurementIndex, true);
					result = (float)((double)this.HeightFromBoneLevel + connectionHeight);
				}
				return result;
			}
		}

		public float Angle
		{
			set
			{
				SurgicalGuideSleeveEditObject* editObject = (SurgicalGuideSleeveEditObject*)base.GetObject3D();
				if (editObject != null && this.CanBeRotated)
				{
					// Degrees become radians, so 90 becomes about 1.571. The setter is ignored
					// when there is no edit object or rotation is not allowed.
					AngleEditObject.SetAngle((AngleEditObject*)editObject, (float)(value / 180.0 * (float)Math.PI));
					base.raise_EditActionFinishedEvent(this);
				}
			}
		}

        /// <summary>
        /// Mirrors the dragged object's visibility onto the edit interface, unless that object is
        /// already disposed.
        /// </summary>
        private void OnVisibilityChangedHandler(ViewerObject sender)
		{
			if (sender != null && !sender.IsDisposedViewerObject)
			{
				base.Visible = sender.Visible;
			}
			GC.KeepAlive(this);
		}

		private void OnEditActionFinished(BasicEditInterface sender)
		{
			this.UpdatePositions();
			this.UpdateCacheAndViewerAndNotify();
		}

				private void FocusedTagChangedHandler(BasicEditInterface sender)
		{
			// Runs on every focus change. Outside drag and focus it releases the locks and
			// restores opacity. Otherwise it takes locks only when none are held, which prevents
			// duplicates.
			SurgicalGuideSleeveEditObject* editObject = (SurgicalGuideSleeveEditObject*)base.GetObject3D();
			if (editObject != null)
			{
				bool draggingOrFocused = SurgicalGuideSleeveEditObject.IsDragging(editObject);
				if (!draggingOrFocused)
				{
					draggingOrFocused = SurgicalGuideSleeveEditObject.IsFocused(editObject);
				}
				if (!draggingOrFocused)
				{
					using (List<ViewerObject.DisappearLock>.Enumerator enumerator = this.tmpDissapearLocks.GetEnumerator())
					{
						while (enumerator.MoveNext())
						{
							IDisposable disposable = enumerator.Current;
							if (disposable != null)
							{
								disposable.Dispose();
							}
						}
					}
					this.tmpDissapearLocks.Clear();
					if (this._OpacityChanged)
					{
						this._draggObject.Opacity = this._opacityBackup;
					}
					this._OpacityChanged = false;
				}
				else if (this.tmpDissapearLocks.Count == 0)
				{
					int lastIndex = this.transformableObjects.Count - 1;
					for (int i = 1; i <= lastIndex; i++)
					{
						ViewerObject viewerObject = this.transformableObjects[i];
						// Only live objects with triangles get a disappear lock.
						if (viewerObject != null && !viewerObject.IsDisposedViewerObject && viewerObject.TriangleCount > 0)
						{
							this.tmpDissapearLocks.Add(viewerObject.AcquireDisappearLock());
						}
					}
				}
				// The opacity is backed up once per drag; a second call while still dragging would
				// otherwise store 0.5 as the backup.
				if (SurgicalGuideSleeveEditObject.IsDragging(editObject) && !this._OpacityChanged)
				{
					this._opacityBackup = this._draggObject.Opacity;
					this._draggObject.Opacity = 0.5;
					this._OpacityChanged = true;
				}
			}
		}

				private void OnOnMouseMoveOverObject(ViewerMouseEventArgs argsMayBeNull)
		{
			if (base.Visible)
			{
				SurgicalGuideSleeveEditObject* editObject = (SurgicalGuideSleeveEditObject*)base.GetObject3D();
				if (editObject != null)
				{
					// Hover gives focus only when the sleeve is not dragging and no left or right
					// button is held; null event args count as no button.
					if (!SurgicalGuideSleeveEditObject.IsDragging(editObject) && (argsMayBeNull == null || (argsMayBeNull.Button != System.Windows.Forms.MouseButtons.Left && argsMayBeNull.Button != System.Windows.Forms.MouseButtons.Right)))
					{
						SurgicalGuideSleeveEditObject.SetFocused(editObject);
						base.raise_FocusedTagChanged(this);
						return;
					}
				}
                GC.KeepAlive(this);
			}
		}

		private void OnOnMouseLeaveObject(ViewerMouseEventArgs argsMayBeNull)
		{
			SurgicalGuideSleeveEditObject* editObject = (SurgicalGuideSleeveEditObject*)base.GetObject3D();
			if (editObject != null)
			{
				// Leaving the object always clears focus, and raising FocusedTagChanged lets the
				// handler release the locks and opacity.
				SurgicalGuideSleeveEditObject.ClearFocus(editObject);
				base.raise_FocusedTagChanged(this);
			}
		}

		private void OnSleeveChanged(object sender, PropertyChangedEventArgs args)
		{
			this.raise_SleevePropertyChanged(sender, args);
		}

		private void OnOnChanged(object sender, ChangedEventArgs e)
		{
			// Only parts whose DrillHandlePart mesh value is above zero are tracked. Adding skips
			// duplicates, and removing ignores parts that are absent.
			if (e.Part != null && e.WasAdded != null)
			{
				int? drillHandlePart = e.Part.GetMeshData_Int("DrillHandlePart");
				if (drillHandlePart.GetValueOrDefault(0) > 0)
				{
					if (e.WasAdded.Value)
					{
						if (!this.transformableObjects.Contains(e.Part))
						{
							this.transformableObjects.Add(e.Part);
						}
					}
					else if (this.transformableObjects.Contains(e.Part))
					{
						this.transformableObjects.Remove(e.Part);
					}
				}
			}
		}

				/// <summary>
				/// Both paths run _FinalizerCore; explicit disposal reaches it through Destroy. The
				/// finally blocks make sure base disposal runs even if unsubscribing throws.
				/// </summary>
				protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					this.Destroy();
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
					this._FinalizerCore();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}
	}
}
