/*
 * Helpers of the prosthetic base adaptation that the connector, merge and tooth placement steps
 * share: whether a denture's bridges stand on custom bridge bottoms, whether such a bridge is not
 * merged yet, and the library model that keeps a prosthetic tooth's original shape while the tooth
 * is adapted or freeformed.
 */
using System.Collections.Generic;
using System.Linq;
using DentalData;

namespace DentalProcessors
{
    public static class AdaptProstheticBaseProcessor
    {
        /// <summary>The teeth's bridges stand on custom bridge bottoms: one of the teeth holds one.</summary>
        public static bool IsCustomBridgeBottomModeOn(List<Tooth> teeth)
        {
            return teeth != null && teeth.Any(t => t[ToothPartType.CustomBridgeBottomOnNoPartialFramework] != null);
        }

        /// <summary>A tooth holds a custom bridge bottom but no merged part yet.</summary>
        public static bool HasUnmergedBridgeSLM(List<Tooth> teeth)
        {
            ToothPartTypeCollection merged = ToothPartTypeCollection.MergedParts;
            return teeth != null && teeth.Any(t => t[ToothPartType.CustomBridgeBottomOnNoPartialFramework] != null && t.GetPartByType(merged) == null);
        }

        /// <summary>
        /// The tooth's prosthetic tooth library model: the one it has, else a hidden copy of its
        /// prosthetic tooth, made before the tooth is adapted or freeformed so its original shape
        /// stays at hand. Without alwaysRequired the copy is made only for a prosthetic tooth that
        /// came from the library (it has an original library model). Null when there is no
        /// prosthetic tooth.
        /// </summary>
        public static unsafe ToothPart CreateProstheticToothLibraryModelBeforeAdaptOrFreeform(Tooth t, bool alwaysRequired)
        {
            ToothPart libraryModel = t[ToothPartType.ProstheticToothLibraryModel];
            if (libraryModel != null)
                return libraryModel;
            ToothPart prostheticTooth = t[ToothPartType.ProstheticTooth];
            if (prostheticTooth == null || (!alwaysRequired && t[ToothPartType.OriginalProstheticToothLibraryModel] == null))
                return null;
            libraryModel = new ToothPart(ToothPartType.ProstheticToothLibraryModel, prostheticTooth.Scene);
            libraryModel.SetMesh(DentalBase.IMesh.Copy(prostheticTooth.GetMesh()));
            libraryModel.MatrixToWorld = prostheticTooth.MatrixToWorld;
            libraryModel.Visible = false;
            t.AddPart(libraryModel);
            return libraryModel;
        }
    }
}
