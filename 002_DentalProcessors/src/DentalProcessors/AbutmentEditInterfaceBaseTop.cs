/*
 * The abutment top of the edit interfaces, which no file declared (the endo core and telescope steps call it):
 * the interface's type flags (set up from GetInterfaceTypeFlagsOnConstruction), the rounding of the bottom edge,
 * the tooth's construction parameters taken into the part, the top's axis, and the edit information kept in the
 * finished part, from which a later edit starts again.
 */
using System;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
	public partial class AbutmentEditInterfaceBase
	{
		private const string AbutmentTopParamKey = "AbutmentTopConstructionParam_";

		private int? m_TypeFlags;
		private float m_RoundEdgeSphereRadiusBottom;

		/// <summary>The kind of top (e.g. a telescope's shoulder and anatomic top); until set, the flags of the construction.</summary>
		public int TypeFlags
		{
			get { return m_TypeFlags ?? GetInterfaceTypeFlagsOnConstruction(); }
			set { m_TypeFlags = value; }
		}

		public float RoundEdgeSphereRadiusBottom
		{
			get { return m_RoundEdgeSphereRadiusBottom; }
			set { m_RoundEdgeSphereRadiusBottom = value; }
		}

		/// <summary>
		/// Takes the tooth's values of the parameters given (all the tooth has when null) into the part; a parameter the
		/// tooth does not define keeps the part's value. The shape is rebuilt unless dontUpdateVisualsNow.
		/// </summary>
		public virtual void WriteAbutmentTopConstructionParamsFromToothToAbutmentObject([MarshalAs(UnmanagedType.U1)] bool dontUpdateVisualsNow, ConstructionParamCollection onlyChangeTheseParams)
		{
			Tooth t = this.Tooth;
			if (t == null)
				return;
			foreach (ConstructionParam p in onlyChangeTheseParams ?? (System.Collections.IEnumerable)Enum.GetValues(typeof(ConstructionParam)))
			{
				double? value = t.GetConstructionParamOrNullIfNotDefined(p);
				if (value.HasValue)
					SetMeshData_Double(AbutmentTopParamKey + p, value.Value);
			}
			if (!dontUpdateVisualsNow)
				UpdateVisuals();
		}

		/// <summary>The value of the parameter last taken from the tooth, or null.</summary>
		public double? GetAbutmentTopConstructionParam(ConstructionParam p)
		{
			return GetMeshData_Double(AbutmentTopParamKey + p);
		}

		/// <summary>The top's axis becomes the interface's axis (GetAxisO) when that is defined; the shape is rebuilt.</summary>
		public virtual void UpdateAbutmentTopAxis()
		{
			Vec3 axis = GetAxisO();
			if (axis.isNaN_Or_Infinity || axis.isZeroVector)
				return;
			AxisOcclusal = axis.GetNormalized();
			UpdateVisuals();
		}

		/// <summary>
		/// Keeps the edit information in the part given (the finished abutment): the type flags, the bottom rounding, the
		/// design version and the parameters taken from the tooth. False without a part.
		/// </summary>
		public virtual bool StoreAbutmentEditInformationInToothPart(ToothPart tp)
		{
			if (tp == null || tp == this)
				return false;
			tp.SetMeshData_Int("AbutmentEditInformationTypeFlags", TypeFlags);
			tp.SetMeshData_Double("AbutmentEditInformationRoundEdgeSphereRadiusBottom", RoundEdgeSphereRadiusBottom);
			tp.SetMeshData_Int("AbutmentEditInformationDesignImplementationVersion", AbutmentDesignImplementationVersion);
			CopyAbutmentTopConstructionParams(this, tp);
			return true;
		}

		/// <summary>
		/// Starts the edit from a part that holds edit information (StoreAbutmentEditInformationInToothPart): its shape and
		/// axis, and what it kept. INVALID_PARAMS without a usable part.
		/// </summary>
		public virtual RetVal RestoreAbutmentEditInformationFromToothPart(ToothPart tp, [MarshalAs(UnmanagedType.U1)] bool dontUpdateVisualsNow)
		{
			if (tp == null || tp == this || tp.IsDisposedViewerObject)
				return RetVal.INVALID_PARAMS;
			CopyMeshFrom(tp);
			MatrixToWorld = tp.MatrixToWorld;
			AxisOcclusal = tp.AxisOcclusal;
			int? flags = tp.GetMeshData_Int("AbutmentEditInformationTypeFlags");
			if (flags.HasValue)
				TypeFlags = flags.Value;
			double? radius = tp.GetMeshData_Double("AbutmentEditInformationRoundEdgeSphereRadiusBottom");
			if (radius.HasValue)
				RoundEdgeSphereRadiusBottom = (float)radius.Value;
			CopyAbutmentTopConstructionParams(tp, this);
			if (!dontUpdateVisualsNow)
				UpdateVisuals();
			return RetVal.SUCCESS;
		}

		private static void CopyAbutmentTopConstructionParams(ToothPart from, ToothPart to)
		{
			foreach (ConstructionParam p in Enum.GetValues(typeof(ConstructionParam)))
			{
				double? value = from.GetMeshData_Double(AbutmentTopParamKey + p);
				if (value.HasValue)
					to.SetMeshData_Double(AbutmentTopParamKey + p, value.Value);
			}
		}
	}
}
