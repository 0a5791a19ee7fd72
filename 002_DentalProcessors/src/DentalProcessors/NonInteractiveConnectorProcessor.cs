using System.Collections.Generic;

namespace DentalProcessors
{
    /// <summary>
    /// Automatically finishes the prosthetic connection based on the rules defined for the type 
    /// of prosthesis are merging and this processor does so without any interaction from the user.
    /// </summary>
    public class NonInteractiveConnectorProcessor : ConnectorProcessor
    {
        public NonInteractiveConnectorProcessor()
        {
            ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";
        }

        /// <summary>
        /// Only neighbours in list order are compared, so the caller's ordering decides which pairs
        /// count. With fewer than two teeth the loop never runs and the result is false.
        /// </summary>
        public bool IsToothToToothOn(List<DentalData.Tooth> tryTeeth)
        {
            for (int i = 0; i < tryTeeth.Count - 1; i++)
            {
                DentalData.Tooth tryOtherTooth = tryTeeth[i + 1];
                if (ConnectorPart.IsToothToToothOn(tryTeeth[i], tryOtherTooth)) { return true;}
            }
            return false;
        }

        /// <summary>
        /// Returns true if this processor can be applied to this type of dental setup based on the rules defined in the ConnectorPart.
        /// </summary>
        public override List<DentalData.Tooth> GetApplicableTeeth(List<DentalData.Tooth> tryTeeth, ref int priority)
        {
            // This return must stay first, because the denture check below reads tryTeeth[0].
            if (tryTeeth.Count == 0) { return new List<DentalData.Tooth>(); } 
            if (DentalData.Config.ApplicationSettings.TotalProsthesisBridgeConnectorMakeConnectorProcessorNonInteractiveIfToothToToothWithCustomBridgeBottoms == false) //no need to check anything else as we're not making any tooth-to-tooth connector non-interactive if Tooth to Tooth with Custom Bridge Bottoms
            {
                return new List<DentalData.Tooth>();
            }

            if (!tryTeeth[0].Jaw.IsFullDentureOrSingleArchDentureCase)//not needed for a denture case as multiple toot# can be selected each associated with a full denture instance in that case
            {
                // The result is a nullable bool, and only an explicit true excludes the teeth.
                // Null and false both continue to the remaining checks.
                bool? possiblyRBD = DentalData.ProstheticToothSet.UseDuplicateDentureToothWorkflow(tryTeeth);
                if (possiblyRBD == true)
                {
                    return new List<DentalData.Tooth>(); // return nothing because the teeth selected are too many for a removable fixed implant tooth-to-tooth case 
                }
            }

            if (AdaptProstheticBaseProcessor.IsCustomBridgeBottomModeOn(tryTeeth))
            {
                if (IsToothToToothOn(tryTeeth))
                {
                    // The priority is only passed on to the base here, so every rejected case
                    // leaves it untouched.
                    return base.GetApplicableTeeth(tryTeeth, ref priority);
                        
                }
            }
            return new List<DentalData.Tooth>();
        }
    }
}
