// Stand-in for the CAD host's order of tooth parts by their tooth (DentalData.ToothPartToothNumberComparer); not the host's code.
// Its callers walk the sorted parts by index as neighbours, so the order is the teeth's order along the
// arch (Tooth.ArchPosition: upper jaw from 18 to 28, lower jaw from 38 to 48), not the plain FDI number.
using System.Collections.Generic;

namespace DentalData
{
    public class ToothPartToothNumberComparer : IComparer<ToothPart>
    {
        public int Compare(ToothPart a, ToothPart b)
        {
            return Place(a).CompareTo(Place(b));
        }

        private static int Place(ToothPart part)
        {
            int number = part?.Tooth?.ToothNumber ?? 0;
            return Tooth.ValidToothNumber(number) ? Tooth.ArchPosition(number) : number;
        }
    }
}
