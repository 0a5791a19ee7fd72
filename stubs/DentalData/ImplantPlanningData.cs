// Stand-in for the CAD host's DentalData.ImplantPlanningData (the implant planning data of a case); not the host's code.
using System.Collections.Generic;

namespace DentalData
{
    public class ImplantPlanningData
    {
        /// <summary>The safety zone around anchor pins, in mm.</summary>
        public double SafetyDistanceAnchorPins { get; set; } = 0.5;

        /// <summary>The safety zone around implants and other invasive parts, in mm.</summary>
        public double SafetyDistanceInvasiveParts { get; set; } = 1.0;

        /// <summary>Mesh checksums of sleeves whose collision with a possible base mesh the user accepted; null while none is.</summary>
        public List<string> SleeveHasCollisionWithPossibleBaseMeshButUserProceeds { get; set; }
    }
}
