// Stand-in for the CAD host's tooth part filter (DentalData.SelectToothPartFunctor); not the host's code.
namespace DentalData
{
    /// <summary>Whether the part is selected.</summary>
    public delegate bool SelectToothPartFunctor(ToothPart part);
}
