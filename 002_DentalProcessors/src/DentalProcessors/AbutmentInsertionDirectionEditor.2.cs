#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    /// <summary>
    /// Shows one averaged abutment axis per tooth, built from all visibility parts. Each tooth can
    /// still be edited on its own.
    /// </summary>
    public class AbutmentInsertionDirectionEditor : InsertionDirectionEditor
    {
        public AbutmentInsertionDirectionEditor(IAngleEditToothPartCreator creator, ToothPartTypeCollection visibilityTypes)
            : base(creator, visibilityTypes) { }

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Determines whether the teeth are interactable, if true interaction
        /// is enabled
        /// </summary>
        /// <param name="teeth">teeth</param>
        /// <param name="dangerAngles">one dangerAngles for each tooth in the
        /// teeth-list used to set the max and min value of the radial slider.
        /// </param>
        /// <param name="isShowingAngleNumbers">flag to show the angle numbers</param>
        //////////////////////////////////////////////////////////////////////////
        public void StartInsertionEditSession(List<Tooth>? teeth, List<double>? dangerAngles, bool isShowingAngleNumbers)
        {
            // A null or empty list starts no session.
            if (teeth != null && teeth.Count > 0)
            {
                List<ToothPart> visibilityParts = ConvertToVisibilityParts(teeth);

                // If there are more than one tooth, each angle edit object
                // needs to know the other angle edit objects to update
                // their occlusal axes when the user changes insertion axes.
                var allAngleEditToothParts = teeth.Count == 1 ? null : new List<AngleEditToothPart>(teeth.Count);

                // Index i matches dangerAngles[i] to teeth[i]. Teeth without a visibility part are
                // skipped but still consume their index.
                for (var i = 0; i < teeth.Count; i++)
                {
                    Tooth tooth = teeth[i];
                    ToothPart? part = tooth.GetPartByType(VisibilityTypes);
                    if (part != null)
                    {
                        Vec3 toothPosition = DetermineAngleToothPartPosition(tooth);
                        var occlusalRefAxis3D = AxisInfo3D.CreateOcclusalAxisInfo3D(tooth, part, toothPosition, -InsertionDirectionAxisLength,
                            OcclusalAxisColor);
                        var avgEditAxis3D = AxisEditInfo3D.CreateAverageAbutmentAxisInfo3D(
                            visibilityParts, toothPosition, -InsertionDirectionAxisLength, EditAxisColor);
                        avgEditAxis3D.ShowSecondaryArrows = ShowSecondaryArrows;
                        avgEditAxis3D.BallColor = EditAxisColor;
                        avgEditAxis3D.IsKeepingInitialColor = true;

                        // If dangerAngles are given for the teeth, set the radial circle slider up.
                        if (dangerAngles != null && i < dangerAngles.Count)
                        {
                            double dangerAngle = dangerAngles[i];
                            avgEditAxis3D.MaxAngleInRad = dangerAngle;
                            avgEditAxis3D.MinAngleInRad = -dangerAngle;
                        }

                        AngleEditToothPart atp = StartInsertionEditSession(tooth, avgEditAxis3D, occlusalRefAxis3D, true, isShowingAngleNumbers);
                        allAngleEditToothParts?.Add(atp);
                    }
                }

                // Set the other angle edit objects for each axis
                if (allAngleEditToothParts != null)
                {
                    // One list is reused for every part. This only works if SetOtherPartsToUpdate
                    // copies the entries rather than keeping the list itself.
                    var others = new List<AngleEditToothPart>(allAngleEditToothParts.Count - 1);
                    foreach (AngleEditToothPart editPart in allAngleEditToothParts)
                    {
                        others.Clear();
                        foreach (AngleEditToothPart other in allAngleEditToothParts)
                        {
                            // Reference equality excludes only the part itself, even when another
                            // part compares equal.
                            if (!object.ReferenceEquals(other, editPart))
                            {
                                others.Add(other);
                            }
                        }
                        editPart.SetOtherPartsToUpdate(others);
                    }
                }
            }
        }

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Returns the visibility parts of the passed teeth
        /// </summary>
        /// <param name="teeth">the list of teeth</param>
        /// <returns>the visibility parts found for the teeth</returns>
        //////////////////////////////////////////////////////////////////////////
        protected override List<ToothPart> ConvertToVisibilityParts(List<Tooth> teeth)
        {
            // Teeth that have no part of VisibilityTypes are left out, so the result can be
            // shorter than teeth.
            List<ToothPart> trueVisibilityParts = new(teeth.Count);
            foreach (Tooth t in teeth)
            {
                ToothPart? part = t.GetPartByType(VisibilityTypes);
                if (part != null)
                {
                    trueVisibilityParts.Add(part);
                }
            }

            return trueVisibilityParts;
        }
    }
}
