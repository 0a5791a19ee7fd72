/*
 * Provides the abutment edit part that takes over from a tooth's Abutment part. The constructor
 * hands the current Abutment to the base class and then removes it from the tooth. Static helpers
 * work out which abutment design version applies, trying sources in this order: a version stored
 * on an existing mesh, the tooth's AbutmentDesign, the construction parameter capped at the
 * configured maximum, and finally the configured default. GetAxisO picks the occlusal axis from
 * the tooth's axes in a fixed order of preference and falls back to the base rule.
 */
using System;
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.Linq;
using System.Threading;

using DentalBaseDotNet; using DentalData; using DentalHelperLib; using DentalConfig; using DentalServices; using DentalNesting;

namespace DentalProcessors
{
    [Serializable]
	public class AbutmentEditInterface: AbutmentEditInterfaceBase
	{
		/// <summary>
		/// Both disposal paths end up in the empty finalizing method, so this class adds no cleanup
		/// of its own before base disposal.
		/// </summary>
		private void disposing()
		{
            finalizing();
		}

		private void finalizing()
		{
		}

		/// <summary>
		/// The finally blocks make sure base.Dispose runs even if local cleanup throws, and the
		/// managed flag is passed through unchanged.
		/// </summary>
		protected override void Dispose(bool disposeManaged)
		{
			if(disposeManaged)
			{
				try
				{
					disposing();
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
					finalizing();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}

		public AbutmentEditInterface(Scene sc, Tooth t
                                            , int AbutmentDesignImplementationVersion, int AbutmentDesignImplementationVersionMaxSupported, CancellationToken cancelToken)
			: base(sc, t, ToothPartType.AbutmentEditInterface, t[ToothPartType.Abutment]
                   , AbutmentDesignImplementationVersion, AbutmentDesignImplementationVersionMaxSupported, cancelToken)
		{
			// The flag stays true until every step succeeds, so an exception disposes the
			// half-built object through the finally block.
			bool failed = true;
			try
			{
                // The method runs only for an older design version on a tooth with no Abutment
                // part. For example, version 1 with no abutment calls it, while version 2 never
                // does.
                if (t[ToothPartType.Abutment] == null && AbutmentDesignImplementationVersion < 2)//do not call always to keep order stuff not too senseless
                {//hence we do not need to call ReinitializeSnapping in this case
                    AssureDistanceOnAbutmentControlPoints(true);
                }
				// The base constructor has already taken t[ToothPartType.Abutment], so the part
				// must be removed only now, because the indexer no longer finds it afterwards.
				t.RemovePartByType(ToothPartType.Abutment);
                GC.KeepAlive(this);
				failed = false;
			}
			finally
			{
				if (failed == true)
					base.Dispose(true);
			}
		}

		public static int RetrieveAbutmentDesignImplementationVersionFromExistingMesh(ToothPart meshWithBackupInformationOrEditInterface, Tooth t)
        {
            var rt = t.ReconstructionType;
            var ToothNumber = t.ToothNumber;
            return AbutmentEditInterfaceBase.RetrieveAbutmentDesignImplementationVersionFromExistingMeshBase(meshWithBackupInformationOrEditInterface, ToothNumber, rt, ToothPartType.AbutmentEditInterface);
        }
        /// <summary>
        /// Worked example: the mesh gives 0, there is no AbutmentDesign, the parameter is 5 and the
        /// maximum setting is 3, so the result is 3. A parameter of 0 with an unset default setting
        /// gives 2.
        /// </summary>
        public static int GetAbutmentDesignVersionThatIsCurrentlyUsedOrPlannedToBeUsed(Tooth t)
        {
            if (t == null) throw new ArgumentNullException("tooth=null");
            ToothPart aei = t.GetPartByType(ToothPartType.AbutmentEditInterface);
            // A missing or disposed edit interface falls back to the Abutment part, which may also
            // be null. The helper returns 0 for null.
            if (aei == null || aei.IsDisposedViewerObject)
                aei = t.GetPartByType(ToothPartType.Abutment);
            int v = RetrieveAbutmentDesignImplementationVersionFromExistingMesh(aei, t);
            // Only a positive value counts as a stored version. Zero means nothing was found.
            if (v > 0)
                return v;
            if (t.AbutmentDesign != null)
                return t.AbutmentDesign.VersionNumber;
            v = t.GetConstructionParamAsInteger(ConstructionParam.AbutmentDesignImplementationVersion, 0);
            if (v <= 0)
            {
                v = Config.ApplicationSettings.AbutmentDesignImplementationVersion ?? 2;
            }
            else
            {
                v = Math.Min(v, Config.ApplicationSettings.AbutmentDesignImplementationVersionMaxSupported ?? 2);
            }
            return v;
        }
        /// <summary>
        /// The axes are tried in order: AxisAbutmentTop if it is defined, finite and non-zero; then
        /// AxisInsertion if it is defined, returned without a finiteness check; then the Abutment
        /// part's finite AxisOcclusal; then the base rule.
        /// </summary>
        public override Vec3 GetAxisO()
        {
            if (this.Tooth != null)
            {
                if (this.Tooth.AxisAbutmentTopDefined)
                {
                    Vec3 ret = this.Tooth.AxisAbutmentTop;
                    if (!ret.isNaN_Or_Infinity && !ret.isZeroVector)
                        return ret;
                }
                if (this.Tooth.AxisInsertionDefined)
                {
                    Vec3 ret = this.Tooth.AxisInsertion;
                    return ret;
                }
                var abut = this.Tooth.GetPartByType(ToothPartType.Abutment);
                if (abut != null)
                {
                    var v = abut.AxisOcclusal;
                    if (!v.isNaN_Or_Infinity)
                    {
                        Vec3 ret = abut.AxisOcclusal;
                        return ret;
                    }
                }
            }
            return base.GetAxisO();
        }
    }
}
