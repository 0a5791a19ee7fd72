using System.Collections.Generic;
using System.ComponentModel;
using DentalBaseDotNet;
using DentalConstruction;
using DentalData.SurgicalGuide;

namespace DentalProcessors
{
	public unsafe partial class SurgicalGuideSleeveEditInterface
	{
		/// <summary>Whether the user may change the sleeve's position (its height); the step's control decides.</summary>
		public bool IsPositionChangeAllowed { get; set; } = true;

		/// <summary>Whether the sleeve may be turned: a sleeve that turns, or one that turns together with its implant.</summary>
		public bool CanBeRotated
		{
			get { return this._sleeve != null && (this._sleeve.CanRotate == true || this.RotateSleeveAndImplant); }
		}

		/// <summary>
		/// Takes what the editor shows into the cache: the position chosen becomes the sleeve's, its offset from the
		/// implant's bone level the sleeve's height, and the editor's angle the sleeve's rotation.
		/// </summary>
		private void UpdatePositions()
		{
			SurgicalGuideSleeveEditObject* editObject = (SurgicalGuideSleeveEditObject*)base.GetObject3D();
			if (editObject == null || this._sleeve == null)
				return;
			IList<PositionProperty> possiblePositions = this._sleeve.GetPossiblePositions((this._kit != null) ? this._kit.KitKeyword : null, this._implantConfig);
			int index = SurgicalGuideSleeveEditObject.GetPositionIndex(editObject);
			if (possiblePositions != null && index >= 0 && index < possiblePositions.Count && possiblePositions[index] != null)
			{
				this.cachedLocation = index;
				this._sleeve.SetSleevePositionForBackupOrEditorOnly(possiblePositions[index]);
				this.cachedHeight = possiblePositions[index].OffsetSleeveReferenceToImplantBoneLevel.GetValueOrDefault(0f);
			}
			this.cachedRotation = (float)((AngleEditObject*)editObject)->Angle;
		}

		/// <summary>
		/// Moves the dragged object and the objects that go with it to where the cache puts it in the editor's frame (the
		/// sleeve at its height above the implant, the implant as far below the sleeve, turned by the angle), keeps that
		/// as its library matrix, and tells the viewer and the listeners.
		/// </summary>
		private void UpdateCacheAndViewerAndNotify()
		{
			if (this._draggObject != null)
			{
				double height = this._sleeveMovableElseImplant ? this.cachedHeight : -this.cachedHeight;
				Matrix4 placement = Matrix4.Rotation(Vec3.AxisZ, this.cachedRotation) * Matrix4.Translation(Vec3.AxisZ * height) * base.MatrixToWorld;
				Matrix4 before = this._draggObject.GetMeshData_Matrix4("ImplantMatrixLibrary").GetValueOrDefault(placement);
				Matrix4 move = before.Inverse() * placement;
				foreach (ViewerObject viewerObject in this.transformableObjects ?? new List<ViewerObject> { this._draggObject })
				{
					if (viewerObject != null && !viewerObject.IsDisposedViewerObject)
						viewerObject.MatrixToWorld = viewerObject.MatrixToWorld * move;
				}
				this._draggObject.SetMeshData_Matrix4("ImplantMatrixLibrary", placement);
			}
			base.Viewer?.EnforceDrawLater();
			this.raise_SleevePropertyChanged(this._sleeve, new PropertyChangedEventArgs("SleevePosition"));
		}

		/// <summary>
		/// The height of the sleeve's reference above the implant's bone level, along the editor's z axis (the editor
		/// stands at the implant when the sleeve moves, at the sleeve when the implant does). The sleeve positions carry
		/// no offsets to the implant's connection or to the drill stop, so those are not measured.
		/// </summary>
		private void SetMeasurementPoints()
		{
			SurgicalGuideSleeveEditObject* editObject = (SurgicalGuideSleeveEditObject*)base.GetObject3D();
			if (editObject == null)
				return;
			this._boneLevelMeasurementIndex = 0;
			this._connectionMeasurementIndex = -1;
			this._drillHeightMeasurementIndex = -1;
			if (this._sleeveMovableElseImplant)
				SurgicalGuideSleeveEditObject.SetMeasurement(editObject, 0, 0f, this.cachedHeight, this.ShowMeasurements);
			else
				SurgicalGuideSleeveEditObject.SetMeasurement(editObject, 0, -this.cachedHeight, 0f, this.ShowMeasurements);
		}

		/// <summary>While the user drags, the objects follow the editor.</summary>
		private void OnEditActionStepEvent(BasicEditInterface sender)
		{
			this.UpdatePositions();
			this.UpdateCacheAndViewerAndNotify();
		}
	}
}
