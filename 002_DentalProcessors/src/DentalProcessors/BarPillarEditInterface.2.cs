/*
 * An abutment edit interface for bar pillar parts, built on the tooth's gum part. The bottom part
 * follows the tooth's implant type, and the axis switches to the tooth's insertion axis when an
 * original stump is the bottom part.
 */
namespace DentalProcessors
{
	using System;
	using System.Windows.Forms;
	using DentalData;
	using DentalBaseDotNet;

	[Serializable]
	public class BarPillarEditInterface : AbutmentEditInterfaceBase
	{
		#region constructor
		/// <summary>
		/// If SetColorAndOpacityByType throws, flag stays false and the base object is disposed
		/// before the exception propagates.
		/// </summary>
		public BarPillarEditInterface(Scene sc, Tooth t)
			: base(sc, t, ToothPartType.TP_BAR_PILLLAR, t[ToothPartType.TP_GUM])
		{
			bool flag = false;
			try
			{
				SetColorAndOpacityByType();
				flag = true;
			}
			finally
			{
				if (!flag)
				{
					base.Dispose(true);
				}
			}
		}
		#endregion constructor

		/// <summary>
		/// Both paths run the empty local cleanup and then always reach the base Dispose through
		/// finally.
		/// </summary>
		protected override void Dispose(bool A_0)
		{
			if (A_0)
			{
				try
				{
					DestructorWork();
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
					DestructorWorkNoParameterWorks();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}

		private void DestructorWork()
		{
			DestructorWorkNoParameterWorks();
		}

		private void DestructorWorkNoParameterWorks()
		{
		}

		public override Vec3 GetAxisO()
		{
			Tooth overallTooth = Tooth;
			if (overallTooth == null)
			{
				return Vec3.NaN;
			}
			ToothPart bottom = GetBottomPart();
			// With an original stump underneath, the tooth's insertion axis is used instead of the
			// base axis.
			if (bottom != null && bottom.PartType == ToothPartType.TP_ORIGINAL_STUMP)
			{
				Vec3 v = overallTooth.AxisInsertion;
				GC.KeepAlive(this);
				return v;
			}
			GC.KeepAlive(this);
			return base.GetAxisO();
		}

		public override ToothPart GetBottomPart()
		{
			ToothPart part = null;

			Tooth tooth = Tooth;
			if (tooth == null)
			{
				return part;
			}
			// Bar pillar implants use the base bottom part. Other teeth use their original stump
			// and fall back to the base when the tooth has none.
			if (tooth.ImplantType == ImplantType.IT_BAR_PILLAR)
			{
				part = base.GetBottomPart();
			}
			else
			{
				if (part == null)
				{
					part = tooth[ToothPartType.TP_ORIGINAL_STUMP];
					if (part == null)
					{
						GC.KeepAlive(this);
						return base.GetBottomPart();
					}
				}
			}
			return part;
		}
	}
}
