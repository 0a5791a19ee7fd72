using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace JawModelingToothReplacement
{
	public partial class ReplaceToothInfo
	{
		/// <summary>
		/// Fits the new library's bridge teeth to the existing bridge as one piece, so the new bridge keeps its arch shape: the fit of the
		/// bridge's pontic (else of its first tooth) onto its existing tooth moves every new tooth part. The lists pair by index.
		/// </summary>
		public static void FitBridgeToNewLibrary_Version1(List<ReplaceToothInfo> existingRTIs, List<ReplaceToothInfo> newLoadedRTIs, List<Tooth> teethInBridge)
		{
			int reference = 0;
			for (int i = 0; i < newLoadedRTIs.Count; i++)
			{
				if (newLoadedRTIs[i].GeneratedForTP != null && ToothPartTypeCollection.Pontics.Contains(newLoadedRTIs[i].GeneratedForTP.PartType))
				{
					reference = i;
					break;
				}
			}
			Matrix4 fit = existingRTIs[reference].FitTeethUsingReplaceToothInfo(existingRTIs[reference], newLoadedRTIs[reference]);
			foreach (ReplaceToothInfo newRTI in newLoadedRTIs)
			{
				if (newRTI.GeneratedForTP != null)
					newRTI.GeneratedForTP.MatrixToWorld = newRTI.GeneratedForTP.MatrixToWorld * fit;
			}
		}
	}
}
