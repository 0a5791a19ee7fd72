/*
 * Narrows the preparation margin processor to a single tooth that has a non-empty cut, raw or
 * preparation-scan part, and forbids merged bridges and waxups.
 */
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
	public class CorrectPreparationMarginProcessor : PreparationMarginProcessor
	{
		public CorrectPreparationMarginProcessor()
		{
			this.JawMovementAllowed = false;
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			ToothPartTypeCollection currentlyForbidden = new ToothPartTypeCollection(ToothPartType.MergedBridge);
			currentlyForbidden.AddRange(ToothPartTypeCollection.MergedBridgesOrWaxups);
			return currentlyForbidden;
		}

		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			if ((tryTeeth != null) && (tryTeeth.Count == 1)) {
				// Cut is preferred over raw, and raw over preparation scan; the first one present
				// must have vertices.
				ToothPart modelBuilderViewerToothPart = t[ToothPartType.Cut]
					?? t[ToothPartType.Raw]
					?? t[ToothPartType.PreparationScan];
				if ((modelBuilderViewerToothPart == null)
					|| modelBuilderViewerToothPart.VertexCount == 0) {
					return new bool?(false);
				}
				bool? nullable3 = null;
				// Without OriginalPreparation, the base decides, but only when neither OriginalMpr
				// nor OriginalPrep exists. With OriginalPreparation, a manual-screw-channel
				// implant tooth with cement is refused, and any other tooth gets null.
				if (t[ToothPartType.OriginalPreparation] == null) {
					if ((t[ToothPartType.OriginalMpr] == null) && (t[ToothPartType.OriginalPrep] == null)) {
						nullable3 = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
					} else {
						return new bool?(false);
					}
				} else {
					if (t.ImplantTypeForManualScrewChannelDefinition && (t[ToothPartType.Cement] != null)) {
						return new bool?(false);
					}
				}
				// Priority is zeroed on every path that reaches here.
				toothPriority = 0;
				return nullable3;
			}
			return new bool?(false);
		}
	}
}
