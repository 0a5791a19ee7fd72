/*
 * Narrows the base selection to teeth that carry at least one part marked for removal from the
 * scene. GetModifiedParts names that removal part type. GetApplicableTeeth keeps only the
 * base-accepted teeth that hold such a part, in base order and without duplicates.
 */
using DentalData;
using DentalBaseDotNet;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;


namespace DentalProcessors
{
    /// <summary>
    /// Provides the reconstruction selection when in post operative prosthetic mode
    /// </summary>
    public class RemoveMeshSelectionProcessor : IProcessor
    {

        public RemoveMeshSelectionProcessor()
            : base()
        {
            ControlTypeName = "DentalProcessorControls.RemoveMeshSelectionProcessorControl";
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.TOOTH_PART_REMOVE_FROM_SCENE);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority); // move forward applicable method
            // A null or empty base result is returned unchanged, together with the base priority.
            // For example, a base list A, B, A, where only A holds a removal part, yields [A].
            if (applicableTeeth != null && applicableTeeth.Count > 0)
            {
                var result = new List<Tooth>();
                foreach (var tooth in applicableTeeth) 
                {
                    if ((tooth.GetAllPartsByType(ToothPartType.TOOTH_PART_REMOVE_FROM_SCENE).Count > 0) && !result.Contains(tooth))
                    {
                        result.Add(tooth);
                    }
                 }
                return result;
            }
            return applicableTeeth;
        }
    }
}
