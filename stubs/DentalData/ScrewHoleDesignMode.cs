// Stand-in for the CAD host's DentalData.ScrewHoleDesignMode (how a screw hole is designed (the construction parameter ScrewHoleDesignMode as a number)); not the host's code.
// Members: every name the sources use; the order is the one their comparisons imply.
namespace DentalData
{
    public enum ScrewHoleDesignMode
    {
        Automatic,
        ScrewHoleOnly,
        ScrewHoleAndRecess,
        Channel,
        ChannelAndNoIfClose,
        Parallel_Cylindrical,
        Parallel_Conical,
        SeparatedModels_of_Copying_Cylinders,
    }
}
