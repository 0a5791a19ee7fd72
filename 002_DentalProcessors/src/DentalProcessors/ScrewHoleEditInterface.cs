/*
 * Provides an abutment edit interface for the screw hole that snaps to one of the tooth's surface
 * parts and follows the screw channel axis. The constructor and the PreferSnapToReducedParts
 * setter choose between reduced and anatomic snap targets and then refresh snapping through
 * UpdateSnapToSurface. CurrentSnapPart resolves the actual target part. GetAxisO and
 * DoesScrewHoleEditInterfaceNeedUpdateAfterScrewAngulationChange compare against the axis from
 * AbutmentBottomProcessor.GetOrCreateScrewChannelAxis. ReupdateAfterAngulationShape rebuilds the
 * interface after that axis changes while keeping its visible opacity.
 */
namespace DentalProcessors
{
    using DentalBaseDotNet;
    using DentalConfig;
    using DentalData;
    using DentalHelperLib;
    using Microsoft.VisualBasic;
    using System;
    using System.Runtime.InteropServices;

    [Serializable]
    public partial class ScrewHoleEditInterface : AbutmentEditInterfaceBase
    {
        // Fields
        private bool _PreferSnapToReducedParts;

        // Methods
        public ScrewHoleEditInterface(Scene sc, Tooth t) : base(sc, t, ToothPartType.OutLine, t[ToothPartType.OutLine], 1, 1)
        {
            // Reads the tooth's ScrewChannelSnapMode parameter. A value whose integer truncation
            // has magnitude 1 turns on the reduced-part preference; for example, -1.7 truncates to
            // -1 and 1.9 truncates to 1. NaN keeps the default of false.
            double snapMode;
            this.UseEmergenceEditInterface = false;
            this._PreferSnapToReducedParts = PreferSnapToReducedParts_Default;
            snapMode = t.GetConstructionParam(ConstructionParam.ScrewChannelSnapMode, false);
            if (!double.IsNaN(snapMode) && (Math.Abs((int)snapMode) == 1))
            {
                this._PreferSnapToReducedParts = true;
            }
            // Snapping is enabled for all surfaces before UpdateSnapToSurface runs, so the refresh
            // sees the preference chosen above.
            base.SetSnapToSurfaceAll(true);
            this.UpdateSnapToSurface();
        }

        /// <summary>
        /// Returns NaN when there is no tooth, or when the tooth has neither a ScrewChannel nor an
        /// Abutment part. Otherwise it prefers the screw channel axis when that axis is finite and
        /// non-zero, and falls back to the occlusal axis of the screw channel part, or of the
        /// abutment part if there is no screw channel.
        /// </summary>
        public override Vec3 GetAxisO()
        {
            Vec3 zero;
            ToothPart part;
            Tooth tooth = base.Tooth;
            if (tooth == null)
            {
                return Vec3.NaN;
            }
            part = tooth[ToothPartType.ScrewChannel];
            if (part == null)
            {
                part = tooth[ToothPartType.Abutment];
                if (part == null)
                {
                    return Vec3.NaN;
                }
            }
            zero = AbutmentBottomProcessor.GetOrCreateScrewChannelAxis(tooth);
            if (!zero.isNaN_Or_Infinity && !zero.isZeroVector)
            {
                return zero;
            }
            zero = part.AxisOcclusal;
            return zero;
        }

        // Properties
        public bool PreferSnapToReducedParts
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this._PreferSnapToReducedParts;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                // Snapping is refreshed only on a real change, so assigning the same value costs
                // nothing.
                if (this._PreferSnapToReducedParts != value)
                {
                    this._PreferSnapToReducedParts = value;
                    this.UpdateSnapToSurface();
                }
            }
        }

        public static bool PreferSnapToReducedParts_Default {
            [return: MarshalAs(UnmanagedType.U1)]
            get {
                return false;
            }
        }

        /// <summary>
        /// A non-empty HelperWaxCarrier always wins. A negative ScrewChannelSnapMode also switches
        /// on the preference. Reading this property can therefore set _PreferSnapToReducedParts to
        /// true without calling UpdateSnapToSurface.
        /// </summary>
        public ToothPart CurrentSnapPart {
            get
            {
                ToothPart reducedPart;
                var carrier = Tooth[ToothPartType.HelperWaxCarrier];
                if (carrier != null && carrier.TriangleCount > 0) {
                    this._PreferSnapToReducedParts = true;
                    return carrier;
                }

                if (!_PreferSnapToReducedParts && Tooth.GetConstructionParam(ConstructionParam.ScrewChannelSnapMode, false) < 0.0) {
                    _PreferSnapToReducedParts = true;
                }

                var outPart = Tooth.GetPartByType(new ToothPartTypeCollection(ToothPartType.ToothModelAnatomic, ToothPartType.CylinderOutside));
                if (outPart != null) {
                    ToothPart anat = Tooth[ToothPartType.Anatomic];
                    // This branch applies only when an anatomic tooth model or CylinderOutside
                    // part exists and the Anatomic part, or the Waxup part, was produced by
                    // MergePartsToWaxupProcessor.
                    if (anat != null && (anat.GetProcessorsUsed(typeof(MergePartsToWaxupProcessor)) || (Tooth[ToothPartType.Waxup]?.GetProcessorsUsed(typeof(MergePartsToWaxupProcessor))) == true)) {
                        var cut = Tooth.GetPartByType(new ToothPartTypeCollection(ToothPartType.CementGapHelperCutoff, ToothPartType.AbutmentReducedSelfCutoffByCylinder));
                        ToothPart reducedNoCutoff = Tooth[ToothPartType.Reduced];
                        if (cut != null) {
                            if (reducedNoCutoff != null) {
                                // With a cutoff part and a Reduced part present, the preference
                                // picks Reduced. Otherwise the application setting picks between
                                // the anatomic tooth model and Anatomic.
                                return (_PreferSnapToReducedParts) ? reducedNoCutoff : ((Config.ApplicationSettings.VirtualWaxupScrewChannelDesignOfWaxupGeneratedFromReducedToothModelsSnapsAnatomicToAnatomicToothModels) ? outPart : anat);
                            }
                            return (_PreferSnapToReducedParts) ? anat : ((Config.ApplicationSettings.VirtualWaxupScrewChannelDesignOfWaxupGeneratedFromReducedToothModelsSnapsAnatomicToAnatomicToothModels) ? outPart : anat);
                        }
                        if (reducedNoCutoff != null && _PreferSnapToReducedParts) {
                            return reducedNoCutoff;
                        }

                        return anat;
                    }
                }

                // Outside the merged-waxup case, the preferred collection is tried first, then
                // reduced parts, then anatomic parts. For example, with no preference and no
                // anatomic part, the reduced lookup is used.
                if (_PreferSnapToReducedParts) {
                    reducedPart = Tooth.GetPartByType(ToothPartTypeCollection.ReducedPartsWaxupsFirst);
                } else {
                    reducedPart = Tooth.GetPartByType(ToothPartTypeCollection.AnatomicPartsWaxupsFirst);
                }
                
                var currentSnapPart = reducedPart;
                if (currentSnapPart == null) {
                    currentSnapPart = Tooth.GetPartByType(ToothPartTypeCollection.ReducedPartsWaxupsFirst);
                    if (currentSnapPart == null) {
                        currentSnapPart = Tooth.GetPartByType(ToothPartTypeCollection.AnatomicPartsWaxupsFirst);
                    }
                }

                return currentSnapPart;
            }
        }

        public void UpdateSnapToSurface()
        {
            this.UpdateSnapToSurface(true);
        }

        public override void ReInitialize(ToothPart reloadFromThisPart)
        {
            RenderMaterial renderMaterial;
            if (Tooth != null)
            {
                base.ReInitialize(reloadFromThisPart);
                renderMaterial = Config.ColorParams.GetRenderMaterial("AbutmentScrewChannel");
                base.RenderMaterial = renderMaterial;
                base.Opacity = 0.0;
            }
        }

        private void DisposeManaged()
        {
            this.ReleaseUnmanaged();
        }

        private void ReleaseUnmanaged()
        {
        }

        /// <summary>
        /// True when the screw channel axis is valid and this interface's own occlusal axis is
        /// either invalid or more than about 0.0001 away from it. False when there is no tooth, the
        /// interface has no triangles, or the channel axis is NaN, infinite or zero.
        /// </summary>
        public bool DoesScrewHoleEditInterfaceNeedUpdateAfterScrewAngulationChange {
            [return: MarshalAs(UnmanagedType.U1)]
            get {
                Tooth tooth = Tooth;
                if ((tooth != null) && (TriangleCount != 0)) {
                    Vec3 orCreateScrewChannelAxis = AbutmentBottomProcessor.GetOrCreateScrewChannelAxis(tooth);
                    Vec3 axisOcclusal = AxisOcclusal;
                    if (!orCreateScrewChannelAxis.isNaN_Or_Infinity && !orCreateScrewChannelAxis.isZeroVector) {
                        if (!axisOcclusal.isNaN_Or_Infinity && !axisOcclusal.isZeroVector) {
                            if (axisOcclusal.distanceTo(orCreateScrewChannelAxis) > 9.9999997473787516E-05) {
                                return true;
                            }

                            return false;
                        }

                        return true;
                    }

                    return false;
                }

                return false;
            }
        }

        public void ReupdateAfterAngulationShape() {
            // ReInitialize sets Opacity to 0, so the signed opacity is saved here and restored at
            // the end to keep the previous visibility.
            double opacity = OpacitySignedWithVisibility;
            UseEmergenceEditInterface = false;
            ReInitialize(this);
            UpdateSnapToSurface();
            OpacitySignedWithVisibility = opacity;
        }

        /// <summary>
        /// The disposing path returns from inside try, so base.Dispose(true) runs from finally and
        /// the non-disposing branch is skipped. The finalizer path only releases and then calls
        /// base.Dispose(false).
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.DisposeManaged();
                    return;
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            try
            {
                this.ReleaseUnmanaged();
            }
            finally
            {
                base.Dispose(false);
            }
        }

    }
}
