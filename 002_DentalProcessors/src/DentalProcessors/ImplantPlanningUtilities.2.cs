/*
 * Implant-planning helpers that work on a Jaw: they find colliding tooth parts between two sets of
 * part types, push a new safety distance into the jaw's planning data and into each implant's or
 * anchor pin's safety-distance mesh, and decide on which jaw a fixation guide can be built. The
 * public helpers shown are static and keep no state between calls; the instance members are only
 * an empty dispose pattern. The safety-distance update changes the stored values first, then the
 * meshes and visibility, and requests one redraw at the end. The fixation-guide check first groups
 * required parts per jaw, then removes a jaw as a candidate when a required part type is missing
 * or a drilling guide was not made by the merged freeform processor.
 */
using DentalConfig;
using DentalData;
using DentalData.ImplantPlanning;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DentalBaseDotNet;
using static DentalData.ToothPartTypeCollection;
using SubtractStructure = DentalData.SurgicalGuideAddSubtractStructure;

namespace DentalProcessors
{
    public partial class ImplantPlanningUtilities : IDisposable
    {
        public ImplantPlanningUtilities()
        {
        }

        #region Dispose
        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed because Dispose(bool) is the single place where
            // subclasses release resources, and it has already run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Empty here, so disposing releases nothing unless a subclass overrides it.
        /// </summary>
        protected virtual void Dispose(bool disposing) 
        {
        }
        #endregion

        /// <summary>
        /// Returns colliding parts as consecutive pairs (index 2k and 2k+1), two per collision. A
        /// part can show up in several pairs. A part whose type is in both sets can produce both
        /// (A,B) and (B,A). A null jaw gives an empty list.
        /// </summary>
        public static List<ToothPart> CheckToothPartsForCollisionsWithOtherToothParts(
            ToothPartTypeCollection toothPartTypes1, ToothPartTypeCollection toothPartTypes2, Jaw jaw)
        {
            var result = new List<ToothPart>();

            if (jaw == null) return result;

            var massiveParts1 = jaw.AllPartsOfTypes(toothPartTypes1).ToList();
            var massiveParts2 = jaw.AllPartsOfTypes(toothPartTypes2).ToList();

            foreach (var toothPart1 in massiveParts1)
            {
                // Window structures are skipped only when they come from the first type set. In
                // the second set they are still tested.
                if (toothPart1 is SubtractStructure)
                {
                    if (((SubtractStructure)toothPart1).Settings.IsWindowStructure)
                    {
                        continue;
                    }
                }

                foreach (var toothPart2 in massiveParts2)
                {
                    // Only parts on the same jaw are compared, and a part is never tested against
                    // itself.
                    if (toothPart1.JawType == toothPart2.JawType && !toothPart1.Equals(toothPart2))
                    {
                        if (DoToothPartsCollide(toothPart1, toothPart2))
                        {
                            result.Add(toothPart1);
                            result.Add(toothPart2);
                        }
                    }
                }
            }

            // Every hit adds exactly two entries, so an odd count means the pairing rule above no
            // longer holds.
            if (result.Count % 2 == 1)
            {
                throw new Exception("Unexpected number of colliding elements when checking ToothParts for collisions.");
            }

            return result;
        }

        public static void SetSafetyDistanceForAllSafetyDistanceObjects(double newSafetyDistance,  Jaw jaw, 
            DicomScan dicomScan, ToothPartTypeCollection partTypes)
        {
            
            // On invalid input it throws only when a debugger is attached. Otherwise it returns
            // without changing anything.
            if (jaw == null || newSafetyDistance <= 0 || partTypes == null || partTypes.Count == 0)
            {
                if (Debugger.IsAttached)
                {
                    throw new Exception("Update of safety distances: Jaw is null or desired safety distance is invalid or " +
                                        "no part types for update specified.");
                }
                return;
            }

            // The stored distances are set per category: Screw sets the invasive-parts distance
            // and Pin sets the anchor-pin distance. If both types are listed, both are set to the
            // same value.
            if (partTypes.Contains(ToothPartType.Screw))
            {
                jaw.ImplantPlanningData.SafetyDistanceInvasiveParts = newSafetyDistance;
            }
            if (partTypes.Contains(ToothPartType.Pin)) 
            {
                jaw.ImplantPlanningData.SafetyDistanceAnchorPins = newSafetyDistance;
            }
            

            if (dicomScan != null)
            {
                // Preview mode is turned on before any mesh is changed, so the scan view matches
                // the updated distances.
                ImplantPlanningHelper.ActivateDicomPreviewMode(dicomScan);
            }

            var allToothParts = jaw.AllPartsOfType(partTypes);
            foreach (var toothPart in allToothParts)
            {
                // The exact runtime type is compared, so subclasses of PlanningImplant or
                // AnchorPin fall into the else branch below.
                if (toothPart.GetType().Equals(typeof(PlanningImplant)) || toothPart.GetType().Equals(typeof(AnchorPin)))
                {
                    PlanningImplant planningImplant = toothPart as PlanningImplant;
                    AnchorPin anchorPin = toothPart as AnchorPin;

                    ViewerObject safetyDistanceObject;
                    if (planningImplant != null)
                    {
                        safetyDistanceObject = planningImplant.SafetyDistanceObject;
                    }
                    else if (anchorPin != null)
                    {
                        safetyDistanceObject = anchorPin.SafetyDistanceObject;
                    }
                    else
                    {
                        if (Debugger.IsAttached)
                        {
                            throw new Exception("Update of safety distance object: No safety distance object found.");
                        }
                        continue;
                    }

                    // enforce redraw for all viewer objects that are safety distance objects
                    var viewerObjectsForSafetyDistance =
                        ImplantPlanningHelper.GetCorrespondingViewerObjects(safetyDistanceObject);
                    // Each viewer object tied to the safety-distance object gets the distance as
                    // its volume-mesh iso level. For example, 1.5 becomes 1.5f.
                    foreach (var listViewerObject in viewerObjectsForSafetyDistance)
                    {
                        var multiMeshViewerObject = (ToothPart) listViewerObject;
                        if (multiMeshViewerObject != null)
                            SetIsoLevelOfVolumeMesh(multiMeshViewerObject, (float)newSafetyDistance);
                    }

                    // show safety distance object if desired
                    if (ApplicationSettingsProviderImplantPlanning.Instance.
                        ShowSafetyDistancesWhenChangingDistanceValue && !safetyDistanceObject.Visible &&
                        (anchorPin == null ||
                         (anchorPin.IsFocused && !anchorPin.FreeformingAllowed && anchorPin.Visible)))
                    {
                        // Implants need only the setting to be on and the object to be hidden.
                        // Anchor pins must also be focused, visible and not in freeforming.
                        safetyDistanceObject.Visible = true;
                    }
                }
                else
                {
                    if (Debugger.IsAttached)
                    { 
                        throw new Exception("Update of safety distances: Tried to set safety distance for an object which is no PlanningImplant or anchor pin.");
                    }
                }
            }

            // One redraw for all objects after the loop, not one per part.
            ImplantPlanningHelper.EnforceDrawSoonAll();
        }


        // returns a jaw type if a jaw exists on which a fixation can be generated. returns jaw type none (=0) if
        // no fixation guide can be created
        public static JawType GetJawWhereFixationGuideCanCreated(Jaw jaw)
        {
            // Returns None when the jaw or its planning data is null, or when drill guides are not
            // supported.
            if (jaw != null && jaw.ImplantPlanningData != null && DentalProcessorDLL.DrillGuideSupported)
            {
                var requiredParts = SurgicalGuideMergeFixationGuideProcessorRequiredToothParts;
                requiredParts.Add(ToothPartType.SurgicalGuide);
                bool guideShouldCalculatedTopJaw = false;
                bool guideShouldCalculatedBottomJaw = false;
                List<ToothPart> requiredToothPartsTopJaw = new List<ToothPart>(), requiredToothPartsBottomJaw = new List<ToothPart>();
                // fetch surgical guide and required tooth parts
                foreach (var part in jaw.AllPartsOfTypes(requiredParts))
                {
                    // Parts are grouped by Upper or Lower. Parts with any other JawType are
                    // ignored. Contains keeps a part that is returned twice from being counted
                    // twice.
                    if (part.JawType == JawType.Upper && !requiredToothPartsTopJaw.Contains(part))
                    {
                        requiredToothPartsTopJaw.Add(part);
                    }

                    if (part.JawType == JawType.Lower && !requiredToothPartsBottomJaw.Contains(part))
                    {
                        requiredToothPartsBottomJaw.Add(part);
                    }
                }

                // A jaw is a candidate only if at least one of the fetched parts lies on it.
                guideShouldCalculatedTopJaw = requiredToothPartsTopJaw.Count > 0;
                guideShouldCalculatedBottomJaw = requiredToothPartsBottomJaw.Count > 0;

                // a drilling guide that was not created by the merged freeform processor or a missing required part
                // prevents the fixation guide for the jaw.
                foreach (var toothPart in SurgicalGuideMergeFixationGuideProcessorRequiredToothParts)
                {
                    bool foundPart = false;
                    foreach (var toothPartGuide in requiredToothPartsTopJaw)
                    {
                        // A drilling guide without the merged freeform processor rules the jaw out
                        // at once, whichever type is being checked.
                        if (toothPartGuide.PartType == ToothPartType.DrillingGuide && 
                            !toothPartGuide.GetProcessorsUsed(typeof(SurgicalGuideFreeformMergedProcessor)))
                        {
                            guideShouldCalculatedTopJaw = false;
                            break;
                        }

                        if (toothPartGuide.PartType == toothPart)
                        {
                            foundPart = true;
                        }
                    }

                    if (guideShouldCalculatedTopJaw && !foundPart)
                    {
                        guideShouldCalculatedTopJaw = false;
                    }

                    foundPart = false;
                    foreach (var toothPartGuide in requiredToothPartsBottomJaw)
                    {
                        if (toothPartGuide.PartType == ToothPartType.DrillingGuide && 
                            !toothPartGuide.GetProcessorsUsed(typeof(SurgicalGuideFreeformMergedProcessor)))
                        {
                            guideShouldCalculatedBottomJaw = false;
                            break;
                        }

                        if (toothPartGuide.PartType == toothPart)
                        {
                            foundPart = true;
                        }
                    }

                    if (guideShouldCalculatedBottomJaw && !foundPart)
                    {
                        guideShouldCalculatedBottomJaw = false;
                    }
                }

                
                
                // determine whether the fixation should be calculated for the top jaw, the bottom jaw or for no
                // jaw at all.
                if (guideShouldCalculatedTopJaw)
                {
                    // Example: top jaw has every required type, bottom jaw has only a surgical
                    // guide. Bottom fails the found-part check, so the result is Upper.
                    return guideShouldCalculatedBottomJaw ? JawType.Both : JawType.Upper;
                }

                return guideShouldCalculatedBottomJaw ? JawType.Lower : JawType.None;
            }

            return JawType.None;
        }


        /// <summary>
        /// Overload that sorts the jaw's teeth by arch and delegates to the three-argument
        /// overload. A null jaw is reported through ErrorReporting with false passed as the second
        /// argument, and nothing is set up.
        /// </summary>
        public static void SetupFixationGuideCreationFlagsIfNotAlreadyDone(Jaw jaw)
        {
            if (jaw == null)
            {
                ErrorReporting.HandleException(new Exception("Invalid jaw that prevents the setup of the fixation guide " +
                                                            "creation flags!"), false);
                return;
            }

            List<Tooth> upperTeeth = new List<Tooth>();
            List<Tooth> lowerTeeth = new List<Tooth>();
            foreach (var tooth in jaw.Teeth)
            {
                // A tooth is added to each list whose flag is true. A tooth with neither flag goes
                // into neither list, and one with both flags goes into both.
                if (tooth.IsUpper == true)
                {
                    upperTeeth.Add(tooth);
                }

                if (tooth.IsLower == true)
                {
                    lowerTeeth.Add(tooth);
                }
            }

            SetupFixationGuideCreationFlagsIfNotAlreadyDone(jaw, upperTeeth, lowerTeeth);
        }
    }
}
