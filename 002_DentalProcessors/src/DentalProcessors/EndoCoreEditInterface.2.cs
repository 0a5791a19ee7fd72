/*
 * Edit interface for a tooth's internal endo post or core, built on the shared abutment editing
 * base. It reports ENDOPOST_OR_CORE_INTERNAL as its part type and uses the tooth's insertion axis
 * as its axis. Its bottom part is the ENDOPOST_OR_CORE part. For the preparation or thickness
 * reference, it asks the injected min-thickness service for the tooth's marker and falls back to
 * that bottom part when no marker comes back.
 */
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalData.Conversion;
using DentalData.Model;
using DentalHelperLib.Config;
using DentalProcessors.Service;
using System;

namespace DentalProcessors
{
	[Serializable]
	public partial class EndoCoreEditInterface : AbutmentEditInterfaceBase, IEndoCoreEditInterface
	{
		private IMinThicknessMarkerMakerService _minThicknessService;

		public EndoCoreEditInterface(Scene sc, Tooth t, IMinThicknessMarkerMakerService minThicknessService)
			: this(sc, t)
		{
			bool flag = false;
			try
			{
				// The service stored here is the one GetPreparationOrMinThicknessPart queries; the
				// chained two-argument constructor is not given it.
				this._minThicknessService = minThicknessService;
				flag = true;
			}
			finally
			{
				if (!flag)
				{
					((IDisposable)this).Dispose();
				}
			}
		}

		/// <summary>
		/// Because new hides the base's static method, the part type returned depends on which type
		/// the call site names.
		/// </summary>
		public new static ToothPartType GetEditInterfaceToothPartType()
		{
			return ToothPartType.ENDOPOST_OR_CORE_INTERNAL;
		}

        public new static ToothPartType GetAbutmentToothPartType()
        {
            return ToothPartType.PartAbutment;
        }

		public override Vec3 GetAxisO()
		{
			Tooth tooth = base.Tooth;
			if (tooth == null)
			{
				// Without a tooth the axis is NaN, not the base's fallback axis.
				return Vec3.NaN;
			}
            Vec3 axisInsertion = tooth.AxisInsertion;
			GC.KeepAlive(this);
			return axisInsertion;
		}

		public override int GetInterfaceTypeFlagsOnConstruction()
		{
			return 1;
		}

		public override ToothPart GetBottomPart()
		{
			base.Tooth.GetPartByType(ToothPartType.ENDOPOST_OR_CORE);
			ToothPart partByType = base.Tooth.GetPartByType(ToothPartType.ENDOPOST_OR_CORE);
			GC.KeepAlive(this);
			return partByType;
		}

		public override ToothPart GetPreparationOrMinThicknessPart()
		{
			// The exception and watch-dog arguments are passed as null, so the lookup runs without
			// either.
			ToothPart marker = this._minThicknessService.GetMarker(base.Tooth, null, null);
			if (marker != null)
			{
				GC.KeepAlive(this);
				return marker;
			}
			return this.GetBottomPart();
		}

		public virtual ToothPart GetAsToothPart()
		{
			return this;
		}
	}
}
