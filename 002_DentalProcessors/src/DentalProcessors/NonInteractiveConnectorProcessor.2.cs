/*
 * Makes the connector processor apply only when a setting is on, the case is a full or single-arch
 * denture or not on the duplicate denture workflow, custom bridge bottom mode is on, and some
 * neighbouring teeth are tooth-to-tooth.
 */
using System.Collections.Generic;
using DentalData;
using static DentalData.Config;

namespace DentalProcessors
{
	public class NonInteractiveConnectorProcessor : ConnectorProcessor
	{
		public NonInteractiveConnectorProcessor()
		{
			try
			{
				ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";
			}
			catch
			{
				Dispose(true);
				throw;
			}
		}

		/// <summary>
		/// Hides the base method and checks only adjacent pairs, so three teeth test (0,1) and
		/// (1,2), and fewer than two return false.
		/// </summary>
		public new bool IsToothToToothOn(List<Tooth> tryTeeth)
		{
			for (int i = 0; i < tryTeeth.Count - 1; i++)
			{
				Tooth candidate = tryTeeth[i+1];
				if (ConnectorPart.IsToothToToothOn(tryTeeth[i], candidate))
				{
					return true;
				}
			}

			return false;
		}

	    public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
	    {
			// The count check runs first so that tryTeeth[0] is never read from an empty list.
			if (tryTeeth.Count != 0 && ApplicationSettings.TotalProsthesisBridgeConnectorMakeConnectorProcessorNonInteractiveIfToothToToothWithCustomBridgeBottoms && (tryTeeth[0].Jaw.IsFullDentureOrSingleArchDentureCase || ProstheticToothSet.UseDuplicateDentureToothWorkflow(tryTeeth) != true) && AdaptProstheticBaseProcessor.IsCustomBridgeBottomModeOn(tryTeeth) && IsToothToToothOn(tryTeeth))
			{
				return base.GetApplicableTeeth(tryTeeth, ref priority);
			}

		    // Returns an empty list and leaves priority unchanged when any condition fails.
		    return new List<Tooth>();
	    }
    }
}
