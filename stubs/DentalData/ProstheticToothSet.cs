// Stand-in for the CAD host's prosthetic tooth sets (DentalData.ProstheticToothSet); not the host's code.
using System.Collections.Generic;

namespace DentalData
{
    public class ProstheticToothSet
    {
        /// <summary>
        /// Whether the teeth are made in the duplicate denture workflow: a tooth is reconstructed as
        /// a duplicate denture (tooth); null for no teeth.
        /// </summary>
        public static bool? UseDuplicateDentureToothWorkflow(List<Tooth> teeth)
        {
            if (teeth == null || teeth.Count == 0)
                return null;
            return teeth.Exists(t => t.ReconstructionType == ReconstructionType.DuplicateDenture || t.ReconstructionType == ReconstructionType.DuplicateDentureTooth);
        }
    }
}
