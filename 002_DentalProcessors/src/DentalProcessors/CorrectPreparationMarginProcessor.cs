/*
 * Decides whether a single tooth can have its preparation margin corrected and, for natural teeth,
 * leaves the final decision to the base margin processor. The tooth needs a non-empty prep,
 * implant prep or model fixation part, looked up in that order. A natural tooth must also have no
 * model or block part. An implant tooth is rejected when a screw channel exists and its implant
 * type uses manual screw channel definition. Margin up/down moves follow an application setting
 * for geodesic updating, and jaw movement is turned off.
 */
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	/// <summary>
	/// This class corrects the preparation margin in dental models.
	/// </summary>
	public class CorrectPreparationMarginProcessor : PreparationMarginProcessor
	{
		/// <summary>
		/// Initializes a new instance of the CorrectPreparationMarginProcessor class.
		/// </summary>
		public CorrectPreparationMarginProcessor()
		{
			JawMovementAllowed = false;
		}

		/// <summary>
		/// Retrieves the forbidden parts for the implant.
		/// </summary>
		public override ToothPartTypeCollection GetForbiddenParts()
		{
			ToothPartTypeCollection forbiddenParts = new ToothPartTypeCollection(ToothPartType.ImplantPrepMargin);

			forbiddenParts.AddRange(ToothPartTypeCollection.MergedBridgesOrWaxups);
			return forbiddenParts;
		}

		/// <summary>
		/// Indicates whether the margin should be updated geodesically.
		/// </summary>
		/// <returns><c>true</c> if the margin should be updated geodesically; otherwise, <c>false</c>.</returns>
		public override bool UpdateMarginGeodesically
		{
			get
			{
				bool updateMarginGeodesically = DentalData.Config.ApplicationSettings.PreparationMarginUpDownButtonGeodesically;
				return updateMarginGeodesically;
			}
		}

		/// <summary>
		/// Determines whether the tooth is applicable for preparation margin correction.
		/// </summary>
		/// <param name="t">The tooth to check.</param>
		/// <param name="tryTeeth">The list of teeth to try.</param>
		/// <param name="toothPriority">The tooth priority.</param>
		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			// Only selections of exactly one tooth are considered; any other selection returns
			// false.
			if (tryTeeth != null && tryTeeth.Count == 1)
			{
				ToothPart tp = t[ToothPartType.Prep];

				if (tp == null)
				{
					tp = t[ToothPartType.ImplantPrep];
					if (tp == null)
					{
						tp = t[ToothPartType.ModelFixation];
					}
				}

				// A part with no vertices counts as missing, so the tooth returns false.
				if (tp != null && tp.VertexCount != 0)
				{
					// The result starts as undecided, so an implant tooth that passes the
					// screw-channel check returns null rather than true.
					bool? returnValue = null;
					if (null == t[ToothPartType.ImplantPosition])
					{
						// Only a tooth with no model and no block part reaches the base check.
						if ((t[ToothPartType.Model] == null) && (t[ToothPartType.Block] == null))
						{
							returnValue = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
						}
						else
						{
							return false;
						}
					}
					else if (t.ImplantTypeForManualScrewChannelDefinition && (t[ToothPartType.ImplantScrewChannel] != null))
					{
						return false;
					}

					// Priority is set to zero for every result other than false, overriding
					// anything the base check set.
					toothPriority = 0;
					return returnValue;
				}
			}
			bool? returnValue1 = false;
			return returnValue1;
		}
	}
}
