// Stand-in for the CAD host's DentalData.Config.VirtualGingivaDesignMode (how a tooth's virtual gingiva or wax-up
// bottom is designed); not the host's code.
namespace DentalData
{
    public static partial class Config
    {
        public enum VirtualGingivaDesignMode
        {
            Undefined,
            None,
            _NOT_APPLICABLE,
            Enable,
            Prohibited,
            Restricted,
            Gingiva,
            WithoutGingiva,
            OnlyTooth,
            Bottom,
            ProtectedBottom,
            UnscannedBottom,
            AutomaticBlockOutMode,
            AutomaticSurfaceMode,
            ThimbleCrown,
            SelectWhereAppropriateOrThimbleCrown,
            VirtualGingivaWaxUpOrThimbleCrown,
            VirtualGingivaInAnterior,
            ProhibitVirtualWaxup,
        }
    }
}
