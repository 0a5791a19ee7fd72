/*
 * Provides the endo-core variant of the abutment edit interface. It reports its own part types and
 * a construction flag of 1, and it uses only the tooth's insertion axis. It treats the
 * ExtendedBase part as the bottom part. It asks the injected minimum-thickness service for a
 * marker first and falls back to the bottom part when none comes back.
 */
using System;
using System.Collections.Concurrent;
using System.Windows.Forms;

using DentalBaseDotNet; using DentalData; using DentalHelperLib; using DentalConfig; using DentalServices; using DentalNesting;

namespace DentalProcessors
{
	[Serializable]
	public partial class EndoCoreEditInterface: AbutmentEditInterfaceBase, IEndoCoreEditInterface
	{
        private Service.IMinThicknessMarkerMakerService _minThicknessService;
		/// <summary>
		/// The chained constructor runs first. If storing the service fails, the finally block
		/// disposes the object.
		/// </summary>
		public EndoCoreEditInterface(Scene sc, Tooth t, Service.IMinThicknessMarkerMakerService minThicknessService):this(sc, t)
		{
            Boolean failed = true;
            try
            {
                _minThicknessService = minThicknessService;
                failed = false;
            }
            finally
            {
                if (failed == true)
                {
                    this.Dispose();
                }
            }
		}
		//for endocore
		public static ToothPartType GetEditInterfaceToothPartType()
		{
			return ToothPartType.EndoCoreEditInterface;
		}
        public static ToothPartType GetAbutmentToothPartType()
        {
            return ToothPartType.PartAbutment;
        }
		/// <summary>
		/// Margins and preparations are ignored here, unlike in the base rule. The result is NaN
		/// when there is no tooth.
		/// </summary>
		public override Vec3 GetAxisO()
		{
			Tooth t=this.Tooth;
			if(t==null)return Vec3.NaN;
			Vec3 v=t.AxisInsertion;
			GC.KeepAlive(this);
			return v;
		}
		public override int GetInterfaceTypeFlagsOnConstruction()
		{
			return 1;
		}
        /// <summary>
        /// Returns the tooth's ExtendedBase part, or null when the tooth has none.
        /// </summary>
        public override ToothPart GetBottomPart()
        {
            var t = this.Tooth;
            t.GetPartByType(ToothPartType.ExtendedBase);
            var ret = t.GetPartByType(ToothPartType.ExtendedBase);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// The marker is requested with no exception object and no watchdog. A null result falls
        /// back to the ExtendedBase part.
        /// </summary>
        public override ToothPart GetPreparationOrMinThicknessPart()
        {
            var r = _minThicknessService.GetMarker(this.Tooth, null, null);
            if (r != null)
            {
                GC.KeepAlive(this);
                return r;
            }
            return this.GetBottomPart();
        }
        public virtual ToothPart GetAsToothPart(){return this;}
	}
}
