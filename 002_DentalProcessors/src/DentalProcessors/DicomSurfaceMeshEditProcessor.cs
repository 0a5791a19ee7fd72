/*
 * Mesh edit step for surfaces from CT data. When given a non-empty type filter, it edits only the
 * tooth parts of those types found in the scene; otherwise it behaves like the base mesh editor.
 * It is offered for any teeth at priority 0 and returns null from the per-tooth check.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalProcessors.Models.Interface;
using DentalServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace DentalProcessors
{
    public class DicomSurfaceMeshEditProcessor : MeshEditProcessor
    {
        public ToothPartTypeCollection WorkOnlyOnTheseToothPartTypes;

        /// <summary>
        /// With a non-empty filter, getOnlyFirstPartOfTooth is ignored. Every ToothPart among the
        /// scene's viewer objects whose type is in the filter is collected once, in scene order.
        /// </summary>
        public override List<ToothPart> GetAllPartsToModify(bool getOnlyFirstPartOfTooth)
        {
            var types = WorkOnlyOnTheseToothPartTypes;
            if (types is not null && types.Count != 0)
            {
                var parts = new List<ToothPart>();
                var scene = (Viewer)GetScene();
                foreach (ViewerObject? vo in scene.ViewerObjects)
                {
                    var part = vo as ToothPart;
                    if (part is not null)
                    {
                        if (WorkOnlyOnTheseToothPartTypes.Contains(part.PartType) && !parts.Contains(part))
                        {
                            parts.Add(part);
                        }
                    }
                }

                GC.KeepAlive(this);
                return parts;
            }
            else
            {
                return base.GetAllPartsToModify(getOnlyFirstPartOfTooth);
            }
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // Reports the implant-planning editable types regardless of
            // WorkOnlyOnTheseToothPartTypes.
            var parts = ToothPartTypeCollection.EditableInEditMeshForImplantPlanningProcessor;
            GC.KeepAlive(this);
            return parts;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            priority = 0;
            return tryTeeth;
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            return null;
        }
    }
}
