/*
 * The processors' native helpers that the tooth model loading asks (DentalNative): the licence question, the
 * extended pontic rules, the main tooth of a compound tooth and the chewing surface border of a mesh.
 */
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public static unsafe class DentalNative
    {
        /// <summary>A licence question: a thin name that hands on to the licence, which refuses.</summary>
        public static bool DongleActivatorCheckSyncT(int moduleId, int flags)
        {
            return DongleChecks.DongleActivatorCheckSyncT(moduleId, flags);
        }

        /// <summary>Whether the extended pontic rules apply (a licensed feature: the licence answers, and refuses).</summary>
        public static bool ExtendedPonticDetection => DongleChecks.IsFeatureLicensed(nameof(ExtendedPonticDetection));

        /// <summary>
        /// Whether the tooth is the main tooth of its compound tooth: a tooth whose anatomic part is shared with other teeth
        /// is the main one when it is the part's first tooth; a tooth without a shared anatomic part is its own main tooth.
        /// </summary>
        public static bool IsMainToothOfCompoundTooth(Tooth t)
        {
            if (t == null)
                return false;
            ToothPart part = t.GetPartByType(ToothPartTypeCollection.AnatomicParts);
            if (part == null || part.Teeth.Count <= 1)
                return true;
            return ReferenceEquals(part.Teeth[0], t);
        }

        /// <summary>
        /// Defines the border of the chewing surface on the mesh (as vertex labels); returns the number of vertices marked.
        /// The stand-in's native meshes carry no labels (the labels are kept on the viewer object), so none is marked here.
        /// </summary>
        public static int DefineChewingSurfaceBorder(DentalBase.IMesh* mesh, bool forceDoItAgain)
        {
            return 0;
        }
    }
}
