/*
 * Selects teeth and input parts for a duplicate-denture variant of the base-bottom processor,
 * reusing the parent's per-jaw selection and then applying its own priority and scan rules. Each
 * jaw's teeth go through the parent's GetApplicableTeeth separately, which includes the parent's
 * dongle gating and analyzed-scan requirement. One jaw is then picked here, and the pick is kept
 * only if every chosen tooth has a jaw scan marked by DuplicateDentureMarginProcessor. Input parts
 * replace the parent's jaw scans with the empty antagonist mesh.
 */
using System;
using System.Collections.Generic;

using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;

namespace DentalProcessors
{
    public class DuplicateDentureProstheticBaseBottomProcessor : ProstheticBaseBottomProcessor
    {
        /// <summary>
        /// If the assignment throws, the finally block disposes the base before the exception
        /// leaves, so a half-built instance holds nothing.
        /// </summary>
        public DuplicateDentureProstheticBaseBottomProcessor (): base ()
        {
          bool _dcgCtorSuccess_ = false;
          try
          {
              ControlTypeName = "DentalProcessorControls.ProstheticBaseBottomProcessorControl";
              _dcgCtorSuccess_ = true;
          }
          finally
          {
            if (!_dcgCtorSuccess_)
            {
              base.Dispose ( true );
            }
          }
    }

        public override ToothPartTypeCollection GetInputParts ()
        {
            // The nullable field wins over the application setting when set. For example, field
            // null and setting true gives AntagonistEmptyMesh plus the implant template mesh;
            // field false gives only the antagonist mesh whatever the setting is.
            ToothPartTypeCollection retVal = new ToothPartTypeCollection ( ToothPartType.AntagonistEmptyMesh );

            if (TotalProsthesisBottomConsiderImplantLibrary ?? ApplicationSettings.TotalProsthesisBottomConsiderImplantLibrary)
                    retVal.Add (ToothPartType.LoadedSegmentedImplantTemplateMesh);

            GC.KeepAlive (this);

            return retVal;
        }

        /// <summary>
        /// Gets the applicable teeth of the input teeth.
        /// Means: removing all teeth that cannot be processed.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> inputUpper = new List<Tooth>();
            List<Tooth> inputLower = new List<Tooth>();
            // Teeth that are neither upper nor lower are dropped and never reach the parent.
            foreach (var tooth in tryTeeth)
            {
                if (tooth.IsUpper==true)
                {
                    inputUpper.Add(tooth);
                    continue;
                }
                if (tooth.IsLower==true)
                {
                    inputLower.Add(tooth);
                    continue;
                }
            }

            // Each jaw gets its own copy of the caller's priority, because the parent may change
            // it through ref, and only the chosen jaw's value is reported back.
            int prio = priority;
            int prioUpper = prio;
            int prioLower = prio;
            // This calls the parent's override with a one-jaw list, so that override's jaw choice,
            // forced-jaw setting and scan check apply to each list on its own.
            List<Tooth> upperTeethRequirements = base.GetApplicableTeeth(inputUpper, ref prioUpper);
            List<Tooth> lowerTeethRequirements = base.GetApplicableTeeth(inputLower, ref prioLower);

            bool hasAnyLowerRequirements = lowerTeethRequirements.Count > 0;
            bool hasAnyUpperRequirements = upperTeethRequirements.Count > 0;

            bool lowerHighPriority = (prioLower == HighPriority);
            bool upperHighPriority = (prioUpper == HighPriority);

            // decide to raise priorities based on the fact if base bottom already has been computed partially
            if (! ( lowerHighPriority || upperHighPriority ) )
            {
                if (hasAnyUpperRequirements)
                {
                    Tooth firstTooth = upperTeethRequirements[0];
                    if (firstTooth != null)
                    {
                        // Unlike the parent, which tests the base-bottom part, this variant raises
                        // priority while the first tooth still lacks the opposite-jaw antagonist
                        // mesh.
                        upperHighPriority = ( firstTooth[ToothPartType.ProstheticOppositeJawAsAntagonistMesh] == null );
                        if (upperHighPriority)
                        {
                            prioUpper = HighPriority;
                        }
                    }
                }
                if (hasAnyLowerRequirements)
                {
                    Tooth firstTooth = lowerTeethRequirements[0];
                    if (firstTooth != null)
                    {
                        lowerHighPriority = ( firstTooth[ToothPartType.ProstheticOppositeJawAsAntagonistMesh] == null );
                        if (lowerHighPriority)
                        {
                            prioLower = HighPriority;
                        }
                    }
                }
            }

            // select lower or upper
            bool castLower = hasAnyLowerRequirements && (!hasAnyUpperRequirements || (!upperHighPriority && lowerHighPriority));

            // Kommt der GUI-Wert?
            if (RunOnLowerJaw != null)
            {
                // A forced jaw wins even when that jaw's list is empty, and then an empty list is
                // returned.
                castLower = (bool)RunOnLowerJaw;
            }

            // Worked case: both jaws have teeth and neither starts high; the upper first tooth
            // already has its antagonist mesh and the lower one lacks it, so castLower is true and
            // prioLower (HighPriority) is reported. If both lack it, upper wins.
            priority = castLower ? prioLower : prioUpper;
            List<Tooth> retVal = castLower ? lowerTeethRequirements : upperTeethRequirements;

            foreach (var t in retVal)
            {
                // every tooth needs a jaw scan marked by DuplicateDentureMarginProcessor
                bool markedScanFound = false;
                foreach (var sm in t.GetPartsOfTypes(ToothPartTypeCollection.ScanDataOfJaw))
                {
                    if ( sm.GetProcessorsUsed ( typeof ( DuplicateDentureMarginProcessor ) ) )
                    {
                        markedScanFound = true;
                        break;
                    }
                }

                // The check is all or nothing: one tooth without a marked scan empties the whole
                // result.
                if (!markedScanFound)
                {
                    GC.KeepAlive (this);
                    return new List<Tooth>();
                }
            }

            return retVal;
        }

    }

}
