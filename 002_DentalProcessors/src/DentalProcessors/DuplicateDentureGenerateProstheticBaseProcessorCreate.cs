using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public partial class DuplicateDentureGenerateProstheticBaseProcessor
    {
        /// <summary>
        /// Makes the prosthetic base of the scanned old denture: a copy of the denture's mesh where
        /// the denture lies, as the ProstheticBase of every tooth that holds the denture (an earlier
        /// base is replaced), marked as made by the processor. Nothing is made once the watchdog is
        /// cancelled.
        /// </summary>
        private static unsafe ToothPart CreateProstheticBase(ToothPart denture, IProcessor processor, AsyncOperationWatchDog watchDog)
        {
            if (watchDog?.CancellationPending == true)
                return null;
            var prostheticBase = new ToothPart(ToothPartType.ProstheticBase, denture.Scene) { MatrixToWorld = denture.MatrixToWorld };
            prostheticBase.SetMesh(DentalBase.IMesh.Copy(denture.GetMesh()));
            foreach (Tooth t in denture.Teeth)
            {
                t.RemovePartByType(ToothPartType.ProstheticBase);
                t.AddPart(prostheticBase);
            }
            denture.Scene?.AddObject(prostheticBase);
            prostheticBase.SetProcessorsUsed(processor.GetType());
            return prostheticBase;
        }
    }
}
