/*
 * Holds the editing settings for a 3D axis handle on top of what AxisInfo3D already carries: an
 * angle range, angle display, snapping, interaction and plane locks, extra angle constraints and a
 * ball colour. Instances are built through static factories. Each factory asks DentalData.AxisInfo
 * for one kind of axis from a tooth part or a list of parts, then passes it with a position, scale
 * and colour to the private constructor. The settings start at the field defaults below and are
 * changed afterwards through the properties.
 */
using System;
using System.Collections.Generic;

using DentalBaseDotNet;

namespace DentalProcessors
{
    public class AxisEditInfo3D : AxisInfo3D
    {
        /// <summary>
        /// Lower bound in radians. It starts at -2π, so together with MaxAngleInRad at 2π the
        /// default range spans a full turn either way (-360° to 360°).
        /// </summary>
        public double MinAngleInRad { get => _minAngle; set => _minAngle = value; }

        public double MaxAngleInRad { get => _maxAngle; set => _maxAngle = value; }

        /// <summary>
        /// Defaults to 2 digits.
        /// </summary>
        public uint AngleDisplayDigits { get => _angleDisplayDigits; set => _angleDisplayDigits = value; }

        public bool IsDrawingAngleNumber { get => _isDrawingAngleNumber; set => _isDrawingAngleNumber = value; }
        public bool AlwaysSnapsToInteger { get => _alwaysSnapToInteger; set => _alwaysSnapToInteger = value; }

        public bool IsInteractable { get => _isInteractable; set => _isInteractable = value; }

        public bool IsLockedToInitialPlane { get => _isLockedToInitialPlane; set => _isLockedToInitialPlane = value; }

        public bool ShowSecondaryArrows { get => _showSecondaryArrows; set => _showSecondaryArrows = value; }

        /// <summary>
        /// Both this normal and ConstraintPlaneNormal start as Vec3.Zero until a caller sets them.
        /// </summary>
        public Vec3 InitialPlaneNormal { get => _initialPlaneNormal; set => _initialPlaneNormal = value; }

        public Vec3 ConstraintPlaneNormal
        {
            get => _constraintPlaneNormal;
            set => _constraintPlaneNormal = value; 
        }

        /// <summary>
        /// The backing field has no initializer, so this returns null until a list is assigned.
        /// </summary>
        public List<Vec4> OtherAngleConstraints
        {
            get => _otherAngleConstraints;
            set => _otherAngleConstraints = value;
        }

        /// <summary>
        /// The backing field is never assigned in this class; the colour given to the constructor
        /// goes to the base class instead. So this reads as default(Color), which is Color.Empty,
        /// until set.
        /// </summary>
        public System.Drawing.Color BallColor 
        { 
            get => _ballColor;
            set => _ballColor = value;
        }

        private double _minAngle = -2.0 * Math.PI;
        private double _maxAngle = 2.0 * Math.PI;
        private uint _angleDisplayDigits = 2u;
        private bool _isDrawingAngleNumber = true;
        private bool _alwaysSnapToInteger = false;
        private bool _isInteractable = true;
        private bool _isLockedToInitialPlane = false;
        private bool _showSecondaryArrows = false;
        private Vec3 _initialPlaneNormal = Vec3.Zero;
        private Vec3 _constraintPlaneNormal = Vec3.Zero;
        private List<Vec4> _otherAngleConstraints;
        System.Drawing.Color _ballColor;

        /// <summary>
        /// This overload has no colour argument. It fixes the initial colour to Green and otherwise
        /// matches the overload below.
        /// </summary>
        public static AxisEditInfo3D CreateInsertionAxisInfo3D(DentalData.Tooth sourceTooth, DentalData.ToothPart axisSource, Vec3 position, double scale)
        {
            System.Drawing.Color defaultColor = System.Drawing.Color.Green;
            var axisInfoResult = DentalData.AxisInfo.CreateInsertionAxis(sourceTooth, axisSource);
            var axisInfo3D =  new AxisEditInfo3D(axisInfoResult, position, scale, defaultColor);
            return axisInfo3D;
        }

        public static AxisEditInfo3D CreateInsertionAxisInfo3D(DentalData.Tooth sourceTooth, DentalData.ToothPart axisSource, Vec3 position, double scale, 
            System.Drawing.Color initialColor)
        {
            var axisInfoResult = DentalData.AxisInfo.CreateInsertionAxis(sourceTooth, axisSource);
            var axisInfo3D = new AxisEditInfo3D(axisInfoResult, position, scale, initialColor);
            return axisInfo3D;
        }

        public static AxisEditInfo3D CreateOcclusalAxisInfo3D(DentalData.Tooth sourceTooth, DentalData.ToothPart axisSource, Vec3 position, double scale,
            System.Drawing.Color initialColor)
        {
            var axisInfoResult = DentalData.AxisInfo.CreateOcclusalAxis(sourceTooth, axisSource);
            var axisInfo3D = new AxisEditInfo3D(axisInfoResult, position, scale, initialColor);
            return axisInfo3D;
        }

        /// <summary>
        /// Builds one axis from a list of parts rather than a single tooth. The list is handed
        /// unchanged to DentalData.AxisInfo.CreateAverageInsertionAxis.
        /// </summary>
        public static AxisEditInfo3D CreateAverageInsertionAxisInfo3D(List<DentalData.ToothPart> axisSource, Vec3 position, double scale, System.Drawing.Color initialColor)
        {
            var axisInfoResult = DentalData.AxisInfo.CreateAverageInsertionAxis(axisSource);
            var axisInfo3D = new AxisEditInfo3D(axisInfoResult, position, scale, initialColor);
            return axisInfo3D;
        }

        public static AxisEditInfo3D CreateAverageAbutmentAxisInfo3D(List<DentalData.ToothPart> axisSource, Vec3 position, double scale, System.Drawing.Color initialColor)
        {
            var axisInfoResult = DentalData.AxisInfo.CreateAverageAbutmentAxis(axisSource);
            var axisInfo3D = new AxisEditInfo3D(axisInfoResult, position, scale, initialColor);
            return axisInfo3D;
        }

        /// <summary>
        /// Private, so outside this class an instance can be obtained only from the factories.
        /// Everything it receives is forwarded to the base constructor.
        /// </summary>
        private AxisEditInfo3D(DentalData.AxisInfo info, Vec3 position, double scale, System.Drawing.Color initialColor): base(info, position, scale, initialColor)
        {
        }
    }
}
