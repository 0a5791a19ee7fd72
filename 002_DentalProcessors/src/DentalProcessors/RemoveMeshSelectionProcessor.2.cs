/*
 * Narrows a tooth-processing step to Mesh parts, which are its only modified part type.
 * GetApplicableTeeth keeps only the teeth from the base class result that have at least one Mesh
 * part, dropping duplicates. A null or empty base result is returned unchanged.
 */
using DentalBaseDotNet;
using DentalConfig.SelectionUtils;
using DentalConfig.Utils;
using DentalGUIHelper;
using DentalData;
using DentalHelperLib;
using System.Collections.Generic;
using System;
using System.Windows;

namespace DentalProcessors
{
    public class RemoveMeshSelectionProcessor : IProcessor
    {
        public RemoveMeshSelectionProcessor()
        : base()
        {
            // If setting the control type throws, the finally block disposes the base before the
            // exception escapes.
            bool releaseAll = false;
            try
            {
                ControlTypeName = "DentalProcessorControls.RemoveMeshSelectionProcessorControl";
                releaseAll = true;
            }
            finally
            {
                if (!releaseAll)
                {
                    base.Dispose(true);
                }
            }
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            ToothPartTypeCollection result = new ToothPartTypeCollection(ToothPartType.Mesh);
            return result;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> teeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            // Example: if the base returns [A, B, A], where A has a Mesh part and B has none, the
            // result is [A].
            if (teeth != null && teeth.Count != 0)
            {
                List<Tooth> result = new List<Tooth>();

                foreach (Tooth tooth in teeth)
                {
                    if (tooth.GetAllPartsByType(ToothPartType.Mesh).Count > 0)
                    {
                        if (!result.Contains(tooth))
                        {
                            result.Add(tooth);
                        }
                    }
                }

                GC.KeepAlive(this);
                return result;
            }

            GC.KeepAlive(this);
            // Null or empty lists from the base class pass through as they are.
            return teeth;
        }
    }
}
