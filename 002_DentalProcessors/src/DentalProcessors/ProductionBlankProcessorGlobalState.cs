namespace DentalProcessors
{
	public partial class ProductionBlankProcessor
	{
		/// <summary>
		/// The process-wide choice, independent of any processor instance, to give high priority only
		/// to merged parts; off until the application sets it.
		/// </summary>
		public static bool UseHighPriorityOnlyForMergedPartsStaticGlobalStateIndependent { get; set; }
	}
}
