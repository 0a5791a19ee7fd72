/*
 * Holds the inputs for one implant alignment: the alignment type parameter, the reference implant,
 * and a map from each implant to process to its alignment type. The axis and plane start as NaN
 * until set. alignToReferenceObject starts as false, and ImplantOffsets stays null unless it is
 * assigned.
 */
using DentalBaseDotNet;
using static DentalData.ImplantPlanning;
using System.Collections.Generic;

namespace DentalProcessors
{
    public class ImplantAlignmentParameterSet
    {
        public ImplantAlignmentTypeParameter AlignmentParameter;
        public Vec3 AlignmentAxis;
        public CPlane AlignmentPlane;
        public PlanningImplant ReferenceImplant;
        public bool alignToReferenceObject = false;
        public Dictionary<PlanningImplant, ImplantAlignmentType> ImplantsToProcess;
        public Dictionary<PlanningImplant, double> ImplantOffsets;

        public ImplantAlignmentParameterSet(ImplantAlignmentTypeParameter alignmentTypeParameter,
            PlanningImplant referenceImplant,
            Dictionary<PlanningImplant, ImplantAlignmentType> implantsToProcess)
        {
            this.AlignmentParameter = alignmentTypeParameter;
            this.AlignmentAxis = Vec3.NaN;
            this.AlignmentPlane = CPlane.NaN;
            this.ReferenceImplant = referenceImplant;
            this.ImplantsToProcess = implantsToProcess;
        }
    }
}
