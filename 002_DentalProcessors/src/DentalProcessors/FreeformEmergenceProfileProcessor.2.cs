/*
 * Restricts a freeform processor to teeth whose implant part is not marked as non-freeformable,
 * and gathers what a cut around an abutment needs. When the FreeformEmergenceProfile setting is
 * off, no tooth applies at all. Otherwise base selection runs and IsApplicableTooth filters on the
 * implant's mesh data. The static CollectRequiredPartsAndParametersForCut builds a CutParameters
 * from the tooth's gingiva, its construction parameters and the abutment's mesh data, and returns
 * null whenever an input is missing or the axis cannot be used. Disposal releases this class's
 * resources before the base class disposes.
 */
using System;
using System.Collections.Generic;
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalServices;

namespace DentalProcessors
{
    public partial class FreeformEmergenceProfileProcessor : FreeformProcessor
    {
        private readonly Dictionary<ToothPart, FeatureLabel> staticFeatureBackup = new Dictionary<ToothPart, FeatureLabel>();

        private FeatureLabel _notEmergenceProfileFeatureLabel = (FeatureLabel)1073741824;
        unsafe private RestrictFreeformEmergence* _restrictFreeformEmergence = null;

        private bool _isPrepared = false;

        unsafe public FreeformEmergenceProfileProcessor() : base() { }

        private void DisposeManaged()
        {
            ReleaseNative();
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // With the setting off, a new empty list is returned and priority is left unchanged.
            if (!Config.ApplicationSettings.FreeformEmergenceProfile)
            {
                { GC.KeepAlive(this); }
                return new List<Tooth>();
            }

            return base.GetApplicableTeeth(tryTeeth, ref priority);
        }

        /// <summary>
        /// A tooth with no implant part gives false. A missing mesh value defaults to 1, so only a
        /// stored value of 0 or less rejects the tooth: absent gives 1 and passes, 0 gives false. A
        /// tooth passing both checks gets null rather than true.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            ToothPart part = t.GetPartByType(ToothPartType.TPT_IMPLANT);
            if (part == null)
            {
                { GC.KeepAlive(this); }
                return false;
            }

            int? meshData0 = (part as ViewerObject).GetMeshData_Int("FreeformableEmergenceProfile");
            if (meshData0.GetValueOrDefault(1) <= 0)
            {
                { GC.KeepAlive(this); }
                return false;
            }

            return null;
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(ToothPartType.TPT_IMPLANT);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // Implant, abutment and prep margin marker parts are the types this processor changes.
            ToothPartTypeCollection list = new ToothPartTypeCollection(ToothPartType.TPT_IMPLANT, ToothPartType.TPT_IMPLANT_ABUTMENT, ToothPartType.TPT_PREP_MARGIN_MARKER);

            { GC.KeepAlive(this); }
            return list;
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // The forbidden set is the merged part collection joined with the preparation type.
            ToothPartTypeCollection list = ToothPartTypeCollection.MergedParts.Join(ToothPartType.TPT_PREPARATION);

            { GC.KeepAlive(this); }
            return list;
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return new ReconstructionTypeCollection();
        }

        /// <summary>
        /// Returns null when the abutment or its tooth is null, when the chosen gingiva part is
        /// missing or disposed, or when the implant axis is NaN, infinite or zero.
        /// </summary>
        public static CutParameters CollectRequiredPartsAndParametersForCut(ToothPart abutment)
        {
            if (abutment != null && abutment.Tooth != null)
            {
                CutParameters cutParameters = new CutParameters();
                var tooth = abutment.Tooth;


                //find gingiva
                cutParameters.gingiva = tooth.GetPartByType(ToothPartType.TPT_GINGIVA);
                ViewerObject gingiva1 = cutParameters.gingiva as ViewerObject;
                bool foundGingiva = false;
                if (gingiva1 != null && gingiva1.TriangleCount != 0)
                {
                    // The gingiva counts only if its oriented box, grown by 10 along each axis,
                    // intersects the abutment's box. A part with no triangles never counts.
                    OBox3 meshBoundingBox = gingiva1.BoundingBoxO.GetExtendedAxisLengthOffset(10, 10, 10);
                    OBox3 abutmentBoundingBox = abutment.BoundingBoxO;

                    foundGingiva = meshBoundingBox.Intersect(abutmentBoundingBox);
                }
                // Without this setting, a gingiva part that failed the box test stays in
                // cutParameters.gingiva and is still used below if it is not disposed.
                if (!foundGingiva && Config.ApplicationSettings.EmergenceProfileCutScanDataSmoothingUseUnsegmentedJawIfNoGingivaIsThere)
                {
                    //use unsegmented
                    cutParameters.gingiva = tooth.GetPartByType(ToothPartTypeCollection.Unsegmented);
                }

                ViewerObject gingiva = cutParameters.gingiva as ViewerObject;
                if (gingiva != null && !gingiva.IsDisposedViewerObject)
                {
                    int defaultProfileHeight = 0;

                    #region ProfileHeight
                    // A construction parameter above a tiny positive threshold raises the default
                    // height from 0 to 1. A height stored in the abutment's mesh data always
                    // overrides this default.
                    if ((float)tooth.GetConstructionParam(ConstructionParam.CP_EMERGENCE_COS_TOGGLE_GEOMETRIC_TYPE, false) > 1.1920929e-07f)
                    {
                        defaultProfileHeight = 1;
                    }

                    cutParameters.profileHeight = (abutment as ViewerObject).GetMeshData_Int("EmegenceProfileBorderHeightOnGingivaLevels") ?? defaultProfileHeight;
                    #endregion

                    #region SupportRadiusLevels
                    int defaultSupportRadiusLevels = 0;

                    // Same rule as the height: the parameter sets a default of 0 or 1, and a
                    // stored mesh value overrides it.
                    if ((float)tooth.GetConstructionParam(ConstructionParam.CP_EMERGENCE_COS_IC_DOTS_LEVELS_ON_GINGIVA, false) > 1.1920929e-07f)
                    {
                        defaultSupportRadiusLevels = 1;
                    }

                    cutParameters.supportRadiusLevels = (abutment as ViewerObject).GetMeshData_Int("EmegenceProfileSupportRadiusLevels") ?? defaultSupportRadiusLevels;
                    #endregion

                    #region ImplantAxis
                    Vec3 iaDefault = abutment.AxisOcclusal;
                    // The axis stored in the abutment's mesh data is preferred, and the abutment's
                    // occlusal axis is the fallback.
                    Vec3 ia = (abutment as ViewerObject).GetMeshData_Direction("EPO_m_ImplantAxis", true) ?? iaDefault;

                    cutParameters.implantAxis = ia;
                    #endregion

                    #region Validate + Return
                    if (cutParameters.implantAxis.isNaN_Or_Infinity || cutParameters.implantAxis.isZeroVector)
                    {
                        return null;
                    }
                    return cutParameters;
                    #endregion
                }
            }
            return null;
        }

        public override void FinalizeAction()
        {
            base.FinalizeAction();
        }

        /// <summary>
        /// Returns true at the first applicable tooth whose implant has a positive freeformable
        /// count. The stored mesh value is used when present; otherwise CountFreeformableVertices
        /// computes the count. Teeth without an implant part are skipped.
        /// </summary>
        public bool IsAnyApplicableToothFreeformable()
        {
            foreach (var item in ApplicableTeeth)
            {
                ToothPart implant = item[ToothPartType.TPT_IMPLANT] as ToothPart;
                if (implant != null)
                {
                    int? freeformableFaces = (implant as ViewerObject).GetMeshData_Int("FreeformableEmergenceProfile");
                    if (freeformableFaces == null)
                    {
                        freeformableFaces = CountFreeformableVertices(implant);
                    }
                    if (freeformableFaces > 0)
                    {
                        { GC.KeepAlive(this); }
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The finally blocks make sure the base class is disposed even if releasing this class's
        /// resources throws. With disposing false, only ReleaseNative runs, not DisposeManaged.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManaged();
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
                    ReleaseNative();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// Filled only by CollectRequiredPartsAndParametersForCut. Its gingiva field may hold the
        /// unsegmented part instead of a gingiva part.
        /// </summary>
        public class CutParameters
        {
            public ToothPart gingiva;
            public int profileHeight;
            public int supportRadiusLevels;
            public Vec3 implantAxis;
        }
    } //eo FreeformEmergenceProfileProcessor Class

} //eo namespace DentalProcessors
