/*
 * Builds the edit interface for a tooth's abutment part and chooses the axis it works along. The
 * constructor hands the tooth's crown-bottom part to the base before removing that part from the
 * tooth. GetAxisO tries the tooth's abutment-top axis first, then its insertion axis, then the
 * crown-bottom part's occlusal axis, and finally the base result.
 */
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalData.Conversion;
using DentalData.Model;
using DentalHelperLib.Config;
using DentalNesting;
using System;

namespace DentalProcessors
{
	[Serializable]
	public class AbutmentEditInterface : AbutmentEditInterfaceBase
	{
		public AbutmentEditInterface(Scene sc, Tooth t)
			: base(sc, t, ToothPartType.ABUTMENT, t[ToothPartType.CROWNBOTTOM])
		{
			bool flag = false;
			try
			{
				ToothPart toothPart = t[ToothPartType.CROWNBOTTOM];
				if (toothPart == null)
				{
					this.AssureDistanceOnAbutmentControlPoints(true);
				}
				// The crown-bottom part is removed whether or not it existed; the base already got
				// it as the fourth constructor argument, which was read before this body ran.
				t.RemovePartByType(ToothPartType.CROWNBOTTOM);
				GC.KeepAlive(this);
				flag = true;
			}
			finally
			{
				// flag stays false only if a step above threw, so the partly built instance is
				// disposed before the exception leaves the constructor.
				if (!flag)
				{
					base.Dispose(true);
				}
			}
		}

		public override Vec3 GetAxisO()
		{
			if (base.Tooth != null)
			{
				if (base.Tooth.AxisAbutmentTopDefined)
				{
                    Vec3 axisAbutmentTop = base.Tooth.AxisAbutmentTop;
					// A defined abutment-top axis is still skipped when it is NaN or infinite, or
					// is the zero vector.
					if (!axisAbutmentTop.isNaN_Or_Infinity && !axisAbutmentTop.isZeroVector)
					{
						GC.KeepAlive(this);
						return axisAbutmentTop;
					}
				}
				if (base.Tooth.AxisInsertionDefined)
				{
                    // The insertion axis is returned as soon as it is defined, with no NaN or
                    // zero-vector check.
                    Vec3 axisInsertion = base.Tooth.AxisInsertion;
					GC.KeepAlive(this);
					return axisInsertion;
				}
				ToothPart toothPart = base.Tooth[ToothPartType.CROWNBOTTOM];
				if (toothPart != null)
				{
                    Vec3 axisOcclusal = toothPart.AxisOcclusal;
					if (!axisOcclusal.isNaN_Or_Infinity)
					{
                        Vec3 axisOcclusal2 = toothPart.AxisOcclusal;
						GC.KeepAlive(this);
						return axisOcclusal2;
					}
				}
			}
			GC.KeepAlive(this);
			return base.GetAxisO();
		}
	}
}
