/*
 * Provides a mesh-edit processor for implant planning that can limit editing to the scene's tooth
 * parts of chosen types. It accepts every tooth it is offered, at priority 0.
 */
using DentalConfig;
using DentalData;
using DentalData.ImplantPlanning;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace DentalProcessors
{
    public class DicomSurfaceMeshEditProcessor : MeshEditProcessor
    {
        /// <summary>
        /// Null by default. When it is set and not empty, GetAllPartsToModify switches from the
        /// base selection to a scan of the scene.
        /// </summary>
        public ToothPartTypeCollection WorkOnlyOnTheseToothPartTypes;

        public override List<ToothPart> GetAllPartsToModify([MarshalAs(UnmanagedType.U1)] bool getOnlyFirstPartOfTooth)
        {
            // In the filtered branch, getOnlyFirstPartOfTooth is ignored, and every tooth part in
            // the scene of a listed type is returned once, in scene order.
            if (WorkOnlyOnTheseToothPartTypes != null && WorkOnlyOnTheseToothPartTypes.Count > 0)
            {
                List<ToothPart> toothParts = new List<ToothPart>();
                foreach (DentalBaseDotNet.ViewerObject viewerObject in this.GetScene().ViewerObjects)
                {
                    if (viewerObject is ToothPart toothPart)
                    {
                        if (WorkOnlyOnTheseToothPartTypes.Contains(toothPart.PartType))
                        {
                            //add only if not added yet!
                            if (!toothParts.Contains(toothPart))
                            {
                                toothParts.Add(toothPart);
                            }
                        }
                    }
                }
                return toothParts;
            }
            else
            {
                return base.GetAllPartsToModify(getOnlyFirstPartOfTooth);
            }
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return ToothPartTypeCollection.EditableInEditMeshForImplantPlanningProcessor;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Accepts all tried teeth unchanged and forces priority to 0.
            priority = 0;
            return tryTeeth;
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // Returns null for any tooth.
            return null;
        }

        public DicomSurfaceMeshEditProcessor()
        {
            WorkOnlyOnTheseToothPartTypes = null;
        }
    }
}
