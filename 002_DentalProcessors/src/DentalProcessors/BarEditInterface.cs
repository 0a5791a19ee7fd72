/*
 * The bar's edit interface as the bar pillars read it, which no file declared: the bar part with the
 * direction the bar is inserted in.
 */
using System;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    [Serializable]
    public class BarEditInterface : ToothPart
    {
        /// <summary>The direction the bar is inserted in; NaN until set.</summary>
        public Vec3 AxisInsertion { get; set; } = Vec3.NaN;

        /// <summary>Whether the user edits the bar (its pillars are shown while so).</summary>
        public bool IsEditEnabled { get; set; }

        /// <summary>The bar the user worked on last in the step's control; the step takes it as the current one.</summary>
        public bool IsLastUIBarInterface { get; set; }

        /// <summary>Takes the pillar edit parts off the bar's teeth (and frees them): they are shown no longer.</summary>
        public void RemovePillarParts()
        {
            foreach (Tooth t in Teeth)
            {
                ToothPart pillar = t[ToothPartType.BarPillardummyInsDirEdit];
                if (pillar == null)
                    continue;
                t.RemovePart(pillar);
                pillar.Dispose();
            }
        }
    }
}
