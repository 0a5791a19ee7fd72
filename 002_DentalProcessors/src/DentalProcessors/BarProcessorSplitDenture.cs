/*
 * The split denture on a bar, which no file declared (the bar's freeform step calls it): the wax-up preparation the
 * denture is designed on is the bar's shape, one part held by the bar's teeth, made once and updated after.
 */
using System;
using DentalData;

namespace DentalProcessors
{
    public partial class BarProcessor
    {
        public static void GenerateOrUpdateWaxupPreparationFromSplitDentureBar(ToothPart bar)
        {
            if (bar == null || bar.Tooth == null || bar.TriangleCount == 0)
                return;
            ToothPart preparation = bar.Tooth[ToothPartType.WaxupPreparation];
            if (preparation == null)
                preparation = new ToothPart(ToothPartType.WaxupPreparation, bar.Jaw?.Scene);
            preparation.SetMeshFrom(bar, false);
            preparation.MatrixToWorld = bar.MatrixToWorld;
            preparation.SetProcessorsUsed(typeof(BarProcessor));
            foreach (Tooth t in bar.Teeth)
            {
                if (t[ToothPartType.WaxupPreparation] != preparation)
                    t.AddPart(preparation);
            }
        }
    }
}
