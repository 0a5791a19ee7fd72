/*
 * Edit object for a tooth's inner telescope, built on AbutmentEditInterfaceBase with part type
 * InnerTelescope and the tooth's current Telescope part handed to the base constructor. It passes
 * the tooth's telescope construction parameters to the shared abutment-top writer. It picks the
 * occlusal axis, the bottom part and the preparation or minimum thickness part from the tooth,
 * each with an ordered fallback. Two shape options are stored as the low bits of TypeFlags.
 * PrimaryTelescopeProcessor creates or reuses one of these per tooth.
 */
using System;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    [Serializable]
    public class TelescopeEditInterface : AbutmentEditInterfaceBase
    {
        public TelescopeEditInterface(Scene sc, Tooth t)
            : base(sc, t, ToothPartType.InnerTelescope, t[ToothPartType.Telescope], 1, 1)
        {
            try
            {
                ToothPart originalTeleObj = t[ToothPartType.Telescope];
                // Teleskop-Part sicherheitshalber entfernen - nicht, dass hier noch versehentlich alte Daten als Vorlage
                // genommen werden. Statt dessen immer Neukonstruktion.
                t.RemovePartByType(ToothPartType.Telescope);

                this.m_UseEmergenceEditInterface = false;

                this.SetColorAndOpacityByType();
            }
            catch
            {
                // If setup throws, the base is disposed before the exception is rethrown.
                base.Dispose(true);
                throw;
            }
        }

        public virtual void WriteTelescopeParamsFromTooth([MarshalAs(UnmanagedType.U1)] bool dontUpdateVisualsNow, ConstructionParamCollection onlyChangeTheseParams)
        {
            // Null selects the default set: the generic, upper-jaw and lower-jaw outer telescope
            // parameters plus cement gap, minimum thickness, holder boring diameter, angle offset,
            // tilt limit and angle. A non-null collection is passed on unchanged.
            if (onlyChangeTheseParams == null)
            {
                onlyChangeTheseParams = new ConstructionParamCollection();

                onlyChangeTheseParams.Add(ConstructionParam.TelescopeOuterLength);
                onlyChangeTheseParams.Add(ConstructionParam.TelescopeOuterBottomOffset);
                onlyChangeTheseParams.Add(ConstructionParam.TelescopeOuterOcclusalThickness);
                onlyChangeTheseParams.Add(ConstructionParam.TelescopeOuterThickness);
                onlyChangeTheseParams.Add(ConstructionParam.TelescopeOuterBottomOffset_UpperJaw);
                onlyChangeTheseParams.Add(ConstructionParam.TelescopeOuterOcclusalThickness_UpperJaw);
                onlyChangeTheseParams.Add(ConstructionParam.TelescopeOuterLength_UpperJaw);
                onlyChangeTheseParams.Add(ConstructionParam.TelescopeOuterThickness_UpperJaw);
                onlyChangeTheseParams.Add(ConstructionParam.TelescopeOuterBottomOffset_LowerJaw);
                onlyChangeTheseParams.Add(ConstructionParam.TelescopeOuterOcclusalThickness_LowerJaw);
                onlyChangeTheseParams.Add(ConstructionParam.TelescopeOuterLength_LowerJaw);
                onlyChangeTheseParams.Add(ConstructionParam.TelescopeOuterThickness_LowerJaw);

                onlyChangeTheseParams.Add(ConstructionParam.TelescopeCementGap);
                onlyChangeTheseParams.Add(ConstructionParam.TelescopeMinimumThickness);
                onlyChangeTheseParams.Add(ConstructionParam.TelescopeHolderBoringDiameter);
                onlyChangeTheseParams.Add(ConstructionParam.TelescopeToothAngleOffset);
                onlyChangeTheseParams.Add(ConstructionParam.TelescopeMaxTiltTowardsInsertionAxisO);
                onlyChangeTheseParams.Add(ConstructionParam.TelescopeAngle);
            }
            WriteAbutmentTopConstructionParamsFromToothToAbutmentObject(dontUpdateVisualsNow, onlyChangeTheseParams);
        }

        public override Vec3 GetAxisO()
        {
            // Candidates are tried in order: this object's AxisOcclusal, then the tooth's
            // AxisTelescope, then its AxisInsertion, and last the base axis. Any candidate that is
            // NaN, infinite or zero is skipped. Without a tooth the result is NaN.
            Tooth t = this.Tooth;
            if (t == null) return Vec3.NaN;
            Vec3 result = this.AxisOcclusal;
            if (result.isNaN_Or_Infinity || result.isZeroVector)
            {
                result = t.AxisTelescope;
            }
            if (result.isNaN_Or_Infinity || result.isZeroVector)
            {
                result = t.AxisInsertion;
            }
            if (!result.isNaN_Or_Infinity && !result.isZeroVector)
            {
                GC.KeepAlive(this);
                return result;
            }
            else
            {
                return base.GetAxisO();
            }
        }

        public override int GetInterfaceTypeFlagsOnConstruction()
        {
            // Starting type flags come from application settings, so HasAnatomicTop and
            // HasTopSholder begin with the configured bits.
            int result = Config.ApplicationSettings.TelescopeStandardTypeFlags;
            GC.KeepAlive(this);
            return result;
        }

        public bool HasAnatomicTop
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // Reads bit 1 (value 2): flags 3 give true, flags 1 give false.
                return (byte)((base.TypeFlags >> 1) & 0x01) != 0;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                // Only bit 1 is set or cleared; all other bits keep their values.
                if (value) this.TypeFlags = base.TypeFlags | 0x0_02;
                else this.TypeFlags = base.TypeFlags & ~0x02;
            }
        }

        public bool HasTopSholder
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // Reads bit 0 (value 1): flags 2 give false, flags 3 give true.
                return (byte)(base.TypeFlags & 0x01) != 0;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                // Only bit 0 is set or cleared; all other bits keep their values.
                if (value) this.TypeFlags = base.TypeFlags | 0x0_01;
                else this.TypeFlags = base.TypeFlags & ~0x01;
            }
        }

        public override ToothPart GetBottomPart()
        {
            // Order: if emergence editing is on, with null counted as on, and the implant is
            // screw-retained, the EmergenceProfile part is used. If that part is missing, a
            // screw-retained tooth falls back to the base bottom part. Any other tooth gets its
            // Preparation part, which may be null.
            ToothPart result = null;
            Tooth t = this.Tooth;
            if (t == null) return result;
            if (result == null)
            {
                bool b = this.UseEmergenceEditInterface ?? true;
                if (b && t.ImplantTypeIsScrewRetained)
                {
                    result = t[ToothPartType.EmergenceProfile];
                }
                if (result != null)
                {
                    GC.KeepAlive(this);
                    return result;
                }
            }
            if (t.ImplantTypeIsScrewRetained)
            {
                ToothPart q = base.GetBottomPart();
                GC.KeepAlive(this);
                return q;
            }
            else
            {
                ToothPart q = t[ToothPartType.Preparation];
                GC.KeepAlive(this);
                return q;
            }
        }

        public override ToothPart GetPreparationOrMinThicknessPart()
        {
            // Order: an existing MinimumThicknessMarker is used first. Otherwise, if the tooth has
            // a Preparation, a marker from MinThicknessMarkerMaker is used, or the Preparation
            // itself when none is made. The base decides only when the tooth has neither.
            Tooth t = this.Tooth;
            if (t == null) return null;
            ToothPart result = t[ToothPartType.MinimumThicknessMarker];
            if (result != null)
            {
                GC.KeepAlive(this);
                return result;
            }
            result = t[ToothPartType.Preparation];
            if (result != null)
            {
                ToothPart minTPart = MinThicknessMarkerMaker.GetMarker(t, null, null);
                if (minTPart != null)
                {
                    GC.KeepAlive(this);
                    return minTPart;
                }
                else
                {
                    return result;
                }
            }

            return base.GetPreparationOrMinThicknessPart();
        }

        protected override void Dispose(bool disposing)
        {
            // Both paths run the resource release, then base.Dispose with the matching flag in
            // finally.
            if (disposing)
            {
                try
                {
                    DisposeManagedResources();
                }
                finally { base.Dispose(true); }
                return;
            }
            try
            {
                ReleaseResources();
            }
            finally { base.Dispose(false); }
        }
        private void DisposeManagedResources()
        {
            ReleaseResources();
        }
        private void ReleaseResources()
        {
        }
    }
}
