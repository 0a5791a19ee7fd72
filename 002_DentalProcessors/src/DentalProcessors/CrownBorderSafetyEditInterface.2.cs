/*
 * An abutment edit interface for the crown border safety part, built on the tooth's gum part.
 * Whenever the tooth has an original stump, that stump is the bottom part. The axis comes from the
 * stump's occlusal axis, or from the tooth's insertion axis when that value is not finite.
 */
namespace DentalProcessors
{
	using System;
	using System.Windows.Forms;
	using DentalBaseDotNet;
	using DentalData;

	[Serializable]
	public class CrownBorderSafetyEditInterface : AbutmentEditInterfaceBase
	{
		#region constructor
		/// <summary>
		/// If SetColorAndOpacityByType throws, flag stays false and the base object is disposed
		/// before the exception propagates.
		/// </summary>
		public CrownBorderSafetyEditInterface(Scene sc, Tooth t)
			: base(sc, t, ToothPartType.TP_CROWN_BORDER_SAFETY, t[ToothPartType.TP_GUM])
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

		/// <summary>
		/// gets the part for which the axis is drawn and for which the attachement chanels are used., overwritten to get the bottom part, this is the original stump
		/// </summary>
		public override ToothPart GetBottomPart()
		{
			ToothPart part = null;

			Tooth tooth = Tooth;
			if (tooth == null)
			{
				return part;
			}
			// The stump is preferred whatever the implant type; the base lookup is used only when
			// the tooth has none.
			part = tooth[ToothPartType.TP_ORIGINAL_STUMP];
			if (part != null)
			{
				GC.KeepAlive(this);
				return part;
			}
			else
			{
				return base.GetBottomPart();
			}
		}

		public override Vec3 GetAxisO()
		{
			Tooth overallTooth = Tooth;
			if (overallTooth == null)
			{
				return Vec3.NaN;
			}
			ToothPart bottom = GetBottomPart();
			// A NaN or infinite occlusal axis on the stump falls back to the tooth's insertion
			// axis. Bottom parts that are not stumps use the base axis.
			if (bottom != null && bottom.PartType == ToothPartType.TP_ORIGINAL_STUMP)
			{
				Vec3 v = bottom.AxisOcclusal;
				if (!v.isNaN_Or_Infinity)
				{
					Vec3 v2 = bottom.AxisOcclusal;
					GC.KeepAlive(this);
					return v2;
				}
				else
				{
					Vec3 v4 = overallTooth.AxisInsertion;
					GC.KeepAlive(this);
					return v4;
				}
			}
			else
			{
				GC.KeepAlive(this);
				return base.GetAxisO();
			}
		}


		private void DestructorWorkNoParameterWorks()
		{
		}
	}
}
