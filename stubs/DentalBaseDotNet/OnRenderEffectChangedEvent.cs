// Stand-in for the CAD host's handler called when a viewer object's render effect changed (DentalBaseDotNet.OnRenderEffectChangedEvent); not the host's code.
namespace DentalBaseDotNet
{
    public delegate void OnRenderEffectChangedEvent(ViewerObject obj);
}
