using DentalBase;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
	public partial class FreeformBiteSplintProcessor
	{
		/// <summary>
		/// Shows where the freeformed splint comes near its antagonist splint (false colours of the distance up to the splint's minimal
		/// thickness). The deformed corners name what moved; the whole part is looked at again. The native helper is made at the first call.
		/// </summary>
		private unsafe void DoCollisionDetection(ToothPart splint, CVertex** deformedVertices, int deformedVertexCount)
		{
			if (m_biteSplintCollisionHelper == null)
				m_biteSplintCollisionHelper = (OnViewerFreeformDeformationHandlerNative*)Module1.@new((ulong)sizeof(OnViewerFreeformDeformationHandlerNative));
			Tooth t = splint.Tooth;
			ToothPart antagonist = t?[ToothPartType.AntagonistSplint];
			if (antagonist != null)
				ViewerObject.VisualizeDistancesWithFalseColorsInTexture(splint, antagonist, 0, t.GetConstructionParam(ConstructionParam.BiteSplintMinThickness));
		}

		private unsafe void DestroyCollisionHelper()
		{
			if (m_biteSplintCollisionHelper != null)
			{
				Module1.delete(m_biteSplintCollisionHelper, (ulong)sizeof(OnViewerFreeformDeformationHandlerNative));
				m_biteSplintCollisionHelper = null;
			}
		}
	}
}
