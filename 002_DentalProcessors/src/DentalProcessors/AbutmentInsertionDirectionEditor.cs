/*
 * Starts abutment insertion editing. Every tooth with a visibility part gets its own angle-edit
 * part: the reference axis is that tooth's occlusal axis, and the edit axis is the average
 * abutment axis over all the teeth's visibility parts. Optional per-tooth danger angles bound the
 * edit range. When more than one tooth is edited, each part is given the others so that moving one
 * updates the rest.
 */
namespace DentalProcessors
{
    #region

    using System;
    using System.Collections.Generic;
    using DentalBaseDotNet;
    using DentalData;

    #endregion

    public class AbutmentInsertionDirectionEditor : InsertionDirectionEditor
    {
        public AbutmentInsertionDirectionEditor(
            IAngleEditToothPartCreator creator,
            ToothPartTypeCollection visibilityTypes)
            : base(creator, visibilityTypes)
        {
        }

        /// <summary>
        /// Does nothing for a null or empty list. dangerAngles is matched to teeth by index, so a
        /// shorter list sets no limits here for the remaining teeth.
        /// </summary>
        public void StartInsertionEditSession(
            List<Tooth> teeth,
            List<double> dangerAngles,
            bool isShowingAngleNumbers)
        {
            if (teeth != null && teeth.Count > 0)
            {
                var visibilityParts = ConvertToVisibilityParts(teeth);

                List<AngleEditToothPart> editsPerTooth = null;
                // A single tooth has no peers to link, so the list stays null and the linking step
                // below is skipped.
                if (teeth.Count > 1)
                {
                    editsPerTooth = new List<AngleEditToothPart>(teeth.Count);
                }

                for (int iTooth = 0; iTooth < teeth.Count; iTooth++)
                {
                    var currentTooth = teeth[iTooth];
                    ToothPart currentVisibilityPart = currentTooth.GetPartByType(VisibilityTypes);
                    if (currentVisibilityPart != null)
                    {
                        Vec3 individualCenter = DetermineAngleToothPartPosition(currentTooth);
                        var currentReferenceAxis = AxisInfo3D.CreateOcclusalAxisInfo3D(
                            currentTooth,
                            currentVisibilityPart,
                            individualCenter,
                            -InsertionDirectionAxisLength,
                            OcclusalAxisColor);
                        var currentEditAxis = AxisEditInfo3D.CreateAverageAbutmentAxisInfo3D(
                            visibilityParts,
                            individualCenter,
                            -InsertionDirectionAxisLength,
                            EditAxisColor);
                        currentEditAxis.ShowSecondaryArrows = ShowSecondaryArrows;
                        currentEditAxis.BallColor = EditAxisColor;
                        currentEditAxis.IsKeepingInitialColor = true;
                        // The range is symmetric: a danger angle of 0.3 rad allows edits from -0.3
                        // to +0.3 rad.
                        if (dangerAngles != null && iTooth < dangerAngles.Count)
                        {
                            var dngerAngle = dangerAngles[iTooth];
                            currentEditAxis.MaxAngleInRad = dngerAngle;
                            currentEditAxis.MinAngleInRad = -dngerAngle;
                        }

                        // create the angle edit tool
                        var currentEdit = StartInsertionEditSession(
                            currentTooth,
                            currentEditAxis,
                            currentReferenceAxis,
                            true,
                            isShowingAngleNumbers);
                        editsPerTooth?.Add(currentEdit);
                    }
                }

                // add references of other tooth parts
                if (editsPerTooth != null)
                {
                    // Each part receives every part except itself. Example: with parts A, B and C,
                    // A gets [B, C], B gets [A, C] and C gets [A, B].
                    List<AngleEditToothPart> otherParts = new List<AngleEditToothPart>(Math.Max(editsPerTooth.Count - 1, 0));
                    foreach (var currentPart in editsPerTooth)
                    {
                        otherParts.Clear();
                        foreach (var part in editsPerTooth)
                        {
                            if (!ReferenceEquals(part, currentPart))
                            {
                                otherParts.Add(part);
                            }
                        }

                        currentPart.SetOtherPartsToUpdate(otherParts);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the order of the teeth but drops teeth with no matching part, so indices need not
        /// line up with the teeth list.
        /// </summary>
        protected override List<ToothPart> ConvertToVisibilityParts(List<Tooth> teeth)
        {
            var visibilityParts = new List<ToothPart>(teeth.Count);
            foreach (var t in teeth)
            {
                var toothPart = t.GetPartByType(VisibilityTypes);
                if (toothPart != null)
                {
                    visibilityParts.Add(toothPart);
                }
            }

            return visibilityParts;
        }
    }
}
