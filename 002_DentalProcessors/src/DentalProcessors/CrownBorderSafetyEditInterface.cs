/*
 * Provides the crown-border protection edit interface, built on the tooth's Bar part. Its axis is
 * driven by the tooth's simple bottom part when one exists. GetBottomPart prefers that part and
 * otherwise defers to the base class. GetAxisO then returns that part's occlusal axis, or the
 * tooth's insertion axis when the occlusal axis is NaN or infinite.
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
	/// Summary description for CrownBorderSafetyEditInterface
	/// </summary>
	[Serializable()]
	public class CrownBorderSafetyEditInterface : AbutmentEditInterfaceBase
	{
        /// <summary>
        /// If colouring fails, the object disposes itself and rethrows the exception.
        /// </summary>
        public CrownBorderSafetyEditInterface(Scene sc, Tooth t) : base(sc,t,ToothPartType.Abrasionsschutzinsertionsachse,t[ToothPartType.Bar],1,1)
		{
			try
			{
				SetColorAndOpacityByType();
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		public override ToothPart? GetBottomPart()
		{
			ToothPart? rv;
            Tooth t;
			rv = null;
            t = Tooth;
			if(t == null) 
                return rv;

           rv = t[ToothPartType.SimpleToothBottomPart];
           if (rv != null) 
           {
                GC.KeepAlive(this);
                return rv;
           }
           return (base.GetBottomPart());
		}

		public override Vec3 GetAxisO()
		{
            Tooth t;
            t = Tooth;
			if(t == null) 
				return Vec3.NaN;

            ToothPart? stl;
            stl = GetBottomPart();
			// Unlike the bar pillar variant, a zero occlusal vector is accepted here; only NaN or
			// infinite values switch to the tooth's insertion axis.
			if(stl != null && stl.PartType == ToothPartType.SimpleToothBottomPart) 
			{
                Vec3 v;
                v = stl.AxisOcclusal;
                if (!v.isNaN_Or_Infinity)
                {
                    Vec3 v2;
                    v2 = stl.AxisOcclusal;
                    GC.KeepAlive(this);
                    return v2;
                }
                else 
                {
                    Vec3 v2;
                    v2 = t.AxisInsertion;
                    GC.KeepAlive(this);
                    return v2;
                }
			}
            // Without a simple bottom part the base class decides the axis.
            GC.KeepAlive(this);
            return base.GetAxisO();
		}

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
