/*
 * Provides static implant planning helpers that hold no state. One finds pairs of colliding tooth
 * parts in a jaw. The other stores a new safety distance in the jaw's planning data and applies it
 * to the safety distance volumes of implants and anchor pins and all their viewer copies. The
 * collision check compares every part of one type set with every part of another on the same jaw
 * type. The safety distance update changes the iso level of each copy, can make the volume visible
 * and then requests a redraw. Dispose follows the standard pattern and has nothing to release.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DentalBaseDotNet;
using DentalData;
using static DentalData.ImplantPlanning;
using DentalHelperLib;


#pragma warning disable IDE0130 // Namensbereich entspricht nicht der Ordnerstruktur
namespace DentalProcessors
{
    public partial class ImplantPlanningUtilities : IDisposable
    {
        public ImplantPlanningUtilities() { }

        private void Cleanup()
        {
        }

        /// <summary>
        /// The numbers are set explicitly, so Subtraction is 1 and Union is 2 regardless of the
        /// order listed; any cast between this enum and int depends on them.
        /// </summary>
        public enum BooleanOperationMethod
        {
            Intersection = 0,
            Union = 2,
            Subtraction = 1
        }


        public static double MinDistanceBetweenTwoMeshesToConsiderAsIntersection
        {
            get { return -0.05; }
        }

        public static double MaxDistanceBetweenTwoMeshesToConsiderAsIntersection
        {
            get { return 1.0; }
        }


        /// <summary>
        /// Returns a flat list in which each colliding pair adds two entries in a row, the part
        /// from the first set followed by the part from the second. A null jaw gives an empty list.
        /// A part can appear in several pairs, and if A and B are each in both sets the result is
        /// A, B, B, A. Collisions are tested with a distance of 0.
        /// </summary>
        public static List<ToothPart> CheckToothPartsForCollisionsWithOtherToothParts(ToothPartTypeCollection toothPartTypes1, ToothPartTypeCollection toothPartTypes2, Jaw jaw)
        {
            var result = new List<ToothPart>();

            if (jaw == null)
            {
                return result;
            }

            List<ToothPart> allParts1 = new List<ToothPart>(jaw.AllPartsOfTypes(toothPartTypes1));
            List<ToothPart> allParts2 = new List<ToothPart>(jaw.AllPartsOfTypes(toothPartTypes2));

            foreach (ToothPart toothPart1 in allParts1)
            {
                foreach (ToothPart toothPart2 in allParts2)
                {
                    // Parts on different jaw types are never compared, and a part is never tested
                    // against itself.
                    if (toothPart1.JawType == toothPart2.JawType && !toothPart1.Equals(toothPart2))
                    {
                        if (CollisionDetectionService.DoToothPartsCollide(toothPart1, toothPart2, 0))
                        {
                            result.Add(toothPart1);
                            result.Add(toothPart2);
                        }
                    }
                }
            }

            if (result.Count % 2 == 1)
            {
                throw new Exception("Unexpected number of colliding elements when checking ToothParts for collisions.");
            }
            return result;
        }

        /// <summary>
        /// Works only with a non-null jaw, a positive distance and a non-empty type set; otherwise
        /// nothing changes and an exception is thrown only under a debugger. The implant distance
        /// is stored when implant types are included, and the anchor pin distance when any of the
        /// three anchor pin types is.
        /// </summary>
        public static void SetSafetyDistanceForAllSafetyDistanceObjects(double newSafetyDistance, Jaw? jaw, DicomScan dicomScan, ToothPartTypeCollection partTypes)
        {
            if (jaw != null && newSafetyDistance > 0.0 && partTypes != null && partTypes.Count > 0)
            {
                if (partTypes.Contains(ToothPartType.ImplantForImplantPlanning))
                {
                    jaw.ImplantPlanningData.SafetyDistanceInvasiveParts = newSafetyDistance;
                }
                if (partTypes.Contains(ToothPartType.AnchorPinLib) || partTypes.Contains(ToothPartType.AnchorPin) || partTypes.Contains(ToothPartType.LoadedAnchorPin))
                {
                    jaw.ImplantPlanningData.SafetyDistanceAnchorPins = newSafetyDistance;
                }

                if (dicomScan != null)
                {
                    ImplantPlanningHelper.ActivateDicomPreviewMode(dicomScan);
                }

                // Only objects whose exact runtime type is PlanningImplant or AnchorPin are
                // updated; subclasses fail the GetType comparison and are skipped.
                foreach (DentalData.ToothPart toothPart in jaw.AllPartsOfType(partTypes))
                {
                    if (!toothPart.GetType().Equals(typeof(PlanningImplant)) && !toothPart.GetType().Equals(typeof(AnchorPin)))
                    {
                        if (Debugger.IsAttached)
                        {
                            throw new Exception("Update of safety distances: Tried to set safety distance for an object which is no PlanningImplant or anchor pin.");
                        }
                    }
                    else
                    {
                        var implant = toothPart as PlanningImplant; var anchorPin = toothPart as AnchorPin;
                        ViewerObject volumeObject;

                        if (implant != null)
                        {
                            volumeObject = implant.SafetyDistanceObject;
                        }
                        else if (anchorPin != null)
                        {
                            volumeObject = anchorPin.SafetyDistanceObject;
                        }
                        else
                        {
                            if (Debugger.IsAttached)
                            {
                                throw new Exception("Update of safety distance object: No safety distance object found.");
                            }
                            continue;
                        }

                        // Every corresponding viewer object that is a tooth part gets the new
                        // distance as its iso level, converted to float, so 2.0 becomes 2.0f.
                        foreach (ViewerObject viewerObject in ImplantPlanningHelper.GetCorrespondingViewerObjects(volumeObject))
                        {
                            ToothPart toothPartCopy = viewerObject as ToothPart;
                            if (toothPartCopy != null)
                            {
                                SetIsoLevelOfVolumeMesh(toothPartCopy, (float)newSafetyDistance);
                            }
                        }
                        // The volume is only ever shown here, never hidden. Implants always
                        // qualify, while an anchor pin qualifies only if it is focused, visible
                        // and not freeforming.
                        if (ApplicationSettingsProviderImplantPlanning.Instance.ShowSafetyDistancesWhenChangingDistanceValue && !volumeObject.Visible)
                        {
                            if (anchorPin == null || (anchorPin.IsFocused && !anchorPin.FreeformingAllowed && anchorPin.Visible))
                            {
                                volumeObject.Visible = true;
                            }
                        }
                    }
                }
                // The redraw is requested once, after all parts have been updated.
                ImplantPlanningHelper.EnforceDrawSoonAll();
            }
            else
            {
                if (Debugger.IsAttached)
                {
                    throw new Exception("Update of safety distances: Jaw is null or desired safety distance is invalid or no part types for update specified.");
                }
            }
        }

        #region IDisposable Members

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Cleanup();
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
