// Stand-in for the CAD host's DentalBaseDotNet.SurfaceType; not the host's code. Members: every name the sources use.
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
