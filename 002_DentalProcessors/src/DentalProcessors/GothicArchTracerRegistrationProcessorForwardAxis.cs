using DentalData;

namespace DentalProcessors
{
	public partial class GothicArchTracerRegistrationProcessor
	{
		/// <summary>
		/// Has the forward axis of every part this registration moves estimated and kept with the
		/// part's mesh data (by the static EstimatedForwardAxisMetaDataService).
		/// </summary>
		private void EstimateForwardAxis()
		{
			foreach (ToothPart tp in this.GetAllPartsToModifyIncludingGetModifiedPartsIndirectly())
			{
				EstimatedForwardAxisMetaDataService.EstimateAndStoreForwardAxis(tp);
			}
		}
	}
}
