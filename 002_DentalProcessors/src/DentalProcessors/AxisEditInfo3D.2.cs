/*
 * Wraps an axis from AxisInfo in an editable 3D form and adds settings for angle limits, snapping,
 * plane locking, arrow display and colours. Instances come only from the static create methods.
 * Each one builds the AxisInfo for a tooth, a tooth part or a list of parts, then passes it with
 * position, scale and colour to the private constructor. That constructor hands those values to
 * the AxisInfo3D base and then sets the editing defaults.
 */
using DentalBaseDotNet;
using DentalData;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace DentalProcessors
{
	public class AxisEditInfo3D : AxisInfo3D
	{
		/// <summary>
		/// Setters store values as given, with no check that the minimum stays at or below the
		/// maximum.
		/// </summary>
		public double MinAngleInRad { get => _minAngle; set => _minAngle = value; }

		public double MaxAngleInRad { get => _maxAngle; set => _maxAngle = value; }

		public uint AngleDisplayDigits { get => _angleDisplayDigits; set => _angleDisplayDigits = value; }

		public bool IsDrawingAngleNumber { get => _isDrawingAngleNumber; set => _isDrawingAngleNumber = value; }

		public bool AlwaysSnapsToInteger { get => _alwaysSnapToInteger; set => _alwaysSnapToInteger = value; }

		public bool IsInteractable { get => _isInteractable; set => _isInteractable = value; }

		public bool IsLockedToInitialPlane { get => _isLockedToInitialPlane; set => _isLockedToInitialPlane = value; }

		public bool ShowSecondaryArrows { get => _showSecondaryArrows; set => _showSecondaryArrows = value; }

		public Vec3 InitialPlaneNormal { get => _initialPlaneNormal; set => _initialPlaneNormal = value; }

		public Vec3 ConstraintPlaneNormal { get => _constraintPlaneNormal; set => _constraintPlaneNormal = value; }

		public List<Vec4> OtherAngleConstraints { get => _otherAngleConstraints; set => _otherAngleConstraints = value; }

		public Color BallColor { get => _ballColor; set => _ballColor = value; }

		// Public create functions to emulate inheritance of AxisInfo3D functions
		public static AxisEditInfo3D CreateInsertionAxisInfo3D(Tooth sourceTooth, ToothPart axisSource, Vec3 position, double scale)
		{
			// This overload is the only one without a colour argument, and it falls back to green.
			Color defaultColor = Color.Green;
			return new AxisEditInfo3D(AxisInfo.CreateInsertionAxis(sourceTooth, axisSource), position, scale, defaultColor);
		}
		public static AxisEditInfo3D CreateInsertionAxisInfo3D(Tooth sourceTooth, ToothPart axisSource, Vec3 position, double scale, Color initialColor)
		{
			return new AxisEditInfo3D(AxisInfo.CreateInsertionAxis(sourceTooth, axisSource), position, scale, initialColor);
		}
		public static AxisEditInfo3D CreateOcclusalAxisInfo3D(Tooth sourceTooth, ToothPart axisSource, Vec3 position, double scale, Color initialColor)
		{
			return new AxisEditInfo3D(AxisInfo.CreateOcclusalAxis(sourceTooth, axisSource), position, scale, initialColor);
		}
		public static AxisEditInfo3D CreateAverageInsertionAxisInfo3D(List<ToothPart> axisSource, Vec3 position, double scale, Color initialColor)
		{
			return new AxisEditInfo3D(AxisInfo.CreateAverageInsertionAxis(axisSource), position, scale, initialColor);
		}
		public static AxisEditInfo3D CreateAverageAbutmentAxisInfo3D(List<ToothPart> axisSource, Vec3 position, double scale, Color initialColor)
		{
			return new AxisEditInfo3D(AxisInfo.CreateAverageAbutmentAxis(axisSource), position, scale, initialColor);
		}

		/// <summary>
		/// Being private, this constructor can be reached only through the create methods above.
		/// </summary>
		private AxisEditInfo3D(AxisInfo info, Vec3 position, double scale, Color initialColor) : 
			base(info, position, scale, initialColor)
		{
			// The default limits of -2π to 2π radians allow one full turn in either direction.
			_minAngle = -2 * Math.PI;
			_maxAngle = 2 * Math.PI;
			_angleDisplayDigits = 2;
			_isDrawingAngleNumber = true;
			_alwaysSnapToInteger = false;
			_isInteractable = true;
			_isLockedToInitialPlane = false;
			_showSecondaryArrows = false;
			// Both plane normals start as zero vectors until a caller assigns a direction.
			_initialPlaneNormal = Vec3.Zero;
			_constraintPlaneNormal = Vec3.Zero;
		}

		private double _minAngle;
		private double _maxAngle;
		private uint _angleDisplayDigits;
		private bool _isDrawingAngleNumber;
		private bool _alwaysSnapToInteger;
		private bool _isInteractable;
		private bool _isLockedToInitialPlane;
		private bool _showSecondaryArrows;
		private Vec3 _initialPlaneNormal;
		private Vec3 _constraintPlaneNormal;
		/// <summary>
		/// The constructor never assigns these two fields, so the list stays null and the colour
		/// stays default(Color) until their setters are used.
		/// </summary>
		private List<Vec4> _otherAngleConstraints;
		private Color _ballColor;
	}
}
