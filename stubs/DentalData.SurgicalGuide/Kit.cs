// Stand-in for the CAD host's DentalData.SurgicalGuide.Kit (a surgical drill kit from the kit library); not the host's code.
namespace DentalData.SurgicalGuide
{
    public class Kit
    {
        /// <summary>The kit's keyword, by which the sleeve library lists the positions for it.</summary>
        public string KitKeyword { get; set; }

        /// <summary>Throws PartLoadingNotAllowedException when the kit's library is not in the current library folder; the stand-in's kits come from it.</summary>
        public void CheckLibraryIsInCurrentLibDir()
        {
        }
    }
}
