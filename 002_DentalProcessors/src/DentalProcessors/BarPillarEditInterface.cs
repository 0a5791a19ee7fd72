/*
 * Provides the edit interface for a tooth's bar pillar. It is built on the tooth's Bar part and
 * works out which axis to show. GetAxisO tries a chain of sources and stops at the first one that
 * is neither NaN, infinite nor zero: its own occlusal axis first. Next comes the bar dummy part's
 * insertion or occlusal axis, or the Bar part's if the dummy is absent. Then the tooth's insertion
 * axis, used only when the bottom part is a simple tooth bottom part, and finally the base class
 * result. The constructor uses this chain to seed AxisOcclusal when no usable axis is set yet.
 */
using System;
using System.Windows.Forms;
using DentalData;
using DentalBaseDotNet;
using DentalConfig;
using DentalProcessors.Models.Interface;
using DentalProcessors;

namespace DentalProcessors
{
	/// <summary>
	/// Summary description for BarPillarEditInterface
	/// </summary>
	[Serializable()]
	public class BarPillarEditInterface : AbutmentEditInterfaceBase
	{
        /// <summary>
        /// Any exception during setup disposes the partly built object before rethrowing, so no
        /// half-initialised interface is left alive.
        /// </summary>
        public BarPillarEditInterface(Scene sc, Tooth t) : base(sc,t,ToothPartType.BarPillardummyInsDirEdit,t[ToothPartType.Bar],1,1)
		{
			try
			{
				SetColorAndOpacityByType();
                // Only an unusable axis is replaced. GetAxisO returns a valid AxisOcclusal
                // unchanged, so here it always falls through to the fallback sources.
                Vec3 v = AxisOcclusal;
                if (v.isNaN_Or_Infinity || v.isZeroVector)
                { // für DE dann auch i.o. weil wir dann keine InsRichtung !!
                    AxisOcclusal = GetAxisO();
                }
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		public override Vec3 GetAxisO()
		{
            Tooth t;
            t = Tooth;
			if (t == null) 
				return Vec3.NaN;

            Vec3 ao = AxisOcclusal;
            if (!ao.isNaN_Or_Infinity && !ao.isZeroVector)
            {
                return ao;
            }

            ToothPart tpaxisdummy;
            tpaxisdummy = t[ToothPartType.BardummyInsDirEdit];
            if (tpaxisdummy == null) // falls der dummy nicht existiert,
            {                        // dann mit t[ToothPartType.Bar] weitermachen:
                tpaxisdummy = t[ToothPartType.Bar];
            }
            Vec3 ai, aoc;

            // Only a BarEditInterface carries an insertion axis to borrow; any other part type
            // skips straight to its occlusal axis.
            BarEditInterface? bei = tpaxisdummy as BarEditInterface;
            if (bei != null)
            {
                ai = bei.AxisInsertion;
                if (!ai.isNaN_Or_Infinity && !ai.isZeroVector)
                {
                    return ai;
                }
            }

            if (tpaxisdummy != null)
            {
                aoc = tpaxisdummy.AxisOcclusal;
                if (!aoc.isNaN_Or_Infinity && !aoc.isZeroVector)
                {
                    return aoc;
                }
            }
            
            ToothPart? tp;
            tp = GetBottomPart();
			// The tooth's own insertion axis is taken only when the bottom part resolved to a
			// simple tooth bottom part, not a base-class result.
			if(tp != null && tp.PartType == ToothPartType.SimpleToothBottomPart) 
			{ 
                return t.AxisInsertion;
			}
            GC.KeepAlive(this);
            return base.GetAxisO();
		}


		public override ToothPart? GetBottomPart()
		{
			ToothPart? rv = null;
            Tooth t;
            t = Tooth;
			if(t == null) 
				return rv;

            // Machined implants take the base class's bottom part; other teeth prefer their own
            // simple tooth bottom part and fall back to the base only when it is missing.
            if (t.ImplantType == ImplantType.MachinedImplant)
            {
                rv = base.GetBottomPart();
            }
            else
            {
                if (rv == null)
                {
                    rv = t[ToothPartType.SimpleToothBottomPart];
                    if (rv == null)
                    {
                        GC.KeepAlive(this);
                        return base.GetBottomPart();
                    }
                }
            }
            return rv;
		}

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
	}
}
