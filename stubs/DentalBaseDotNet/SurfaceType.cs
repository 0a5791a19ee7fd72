// Stand-in for the CAD host's DentalBaseDotNet.SurfaceType (what a mesh vertex belongs to); not the
// host's code. Members: every name the sources use; other values are kept as numbers.
namespace DentalBaseDotNet
{
    public enum SurfaceType
    {
        None,
        ABUTMENT,
        BackSurfaceOfTheRestorationMargin,
        ConicalPostContainerOuterSurface,
        ModelBase,
        ModelBaseSide,
        OutlineOfBite,
        OverlayPreparation,
        STAntagonist,
        STCuttingLine,
        STFalse4Lower,
        STFalse5Lower,
        STGegenbiss,
        STRestraumDistal,
        STStartGingivaPoints,
        STUMP,
        UpperRestorationBackDesignSurface,
        View,
    }
}
