#nullable enable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;

namespace DentalProcessors
{
    public class AverageInsertionDirectionEditor : InsertionDirectionEditor
    {
        public AverageInsertionDirectionEditor(IAngleEditToothPartCreator creator, ToothPartTypeCollection visibilityTypes)
            : base(creator, visibilityTypes) { }

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Returns the visibility parts of the teeth that have a bottom.
        /// <see cref="InsertionDirectionProcessor.GetBottomFrom"/> for details.
        /// </summary>
        /// <param name="teeth">the teeth</param>
        /// <returns>the filtered list of visibilityParts</returns>
        //////////////////////////////////////////////////////////////////////////
        protected override List<ToothPart> ConvertToVisibilityParts(List<Tooth> teeth)
        {
            // A tooth needs both a crown or abutment bottom and a visibility part to be included.
            List<ToothPart> result = new List<ToothPart>(teeth.Count);
            foreach (Tooth tooth in teeth)
            {
                if (InsertionDirectionProcessor.GetBottomFrom(tooth) != null)
                {
                    ToothPart? part = tooth.GetPartByType(VisibilityTypes);
                    if (part != null)
                    {
                        result.Add(part);
                    }
                }
            }

            return result;
        }

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Calculates an average position of the origins of the composed tooth objects.
        /// </summary>
        /// <param name="teeth">the teeth</param>
        /// <returns>the average position</returns>
        //////////////////////////////////////////////////////////////////////////
        protected Vec3 CalculateAverageAxisPosition(List<Tooth> teeth)
        {
            Vec3 retVal = Vec3.Zero;
            if (teeth != null && teeth.Count > 0)
            {
                Tooth tooth0 = teeth[0];
                Vec3 result = Vec3.NaN;

                // If the first composed tooth object is an aggregate, use its position.
                foreach (ToothPart? part in tooth0.GetAllPartsByType(ToothPartType.AggregateJawObject))
                {
                    // Only the first non-null aggregate-type part is examined. The loop stops
                    // there even if that part is not an aggregate.
                    if (part != null)
                    {
                        if (part.IsAggregate)
                        {
                            result = part.Origin;
                        }
                        break;
                    }
                }

                // Starts from the default box, which each tooth's bottom box extends.
                OBox3 box = default;
                foreach (Tooth tooth in teeth)
                {
                    // If there is no root, calculate a position from the bounding boxes of the
                    // bottom parts:
                    if (result == Vec3.NaN)
                    {
                        // Get the crown or abutment
                        ToothPart? bottom = InsertionDirectionProcessor.GetBottomFrom(tooth);
                        if (bottom != null)
                        {
                            Vec3 occlusalAxis = tooth.AxisOcclusalForSegmentation;
                            OBox3 complexBox = bottom.GetBoundingBoxO_XY(occlusalAxis);
                            // Teeth without a bottom do not change the box.
                            box.ExtendBy(complexBox, false);
                        }
                    }
                }

                if (result == Vec3.NaN)
                {
                    Vec3 occlusalAxis = tooth0.AxisOcclusalForSegmentation;
                    CPlane plane = box.GetPlane(occlusalAxis);
                    Vec3 center = box.Center;
                    result = plane.projectPoint(center);
                }

                retVal = result;
            }

            return retVal;
        }

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Returns an edit object with given color for given teeth
        /// </summary>
        /// <param name="teeth">the list of teeth</param>
        /// <param name="visibilityParts">the corresponding visibility parts</param>
        /// <param name="avgPosition">the average position of the given teeth</param>
        /// <param name="averageColor">the color of the average and the teeth handles</param>
        /// <param name="avgRefAxis3D">the occlusal axis</param>
        /// <param name="isAverageInteractable">if true, the average axis is interactable.
        /// The average axis will always be not interactable if there is only one tooth.
        /// AverageInsertionAxis needs at least two axes.</param>
        /// <param name="isShowingAngleNumbers">flag to show the angle numbers</param>
        /// <returns>the new AxisEditInfo3D object</returns>
        //////////////////////////////////////////////////////////////////////////
        protected unsafe AxisEditInfo3D? CreateAndSetupAverageInsertionAxis(List<Tooth> teeth, List<ToothPart> visibilityParts, Vec3* avgPosition, Color averageColor,
            AxisInfo3D avgRefAxis3D, bool isAverageInteractable, bool isShowingAngleNumbers)
        {
            AxisEditInfo3D? editInfo = null;

            if (teeth.Count > 1)
            {
                editInfo = AxisEditInfo3D.CreateAverageInsertionAxisInfo3D(visibilityParts, *avgPosition, -1, averageColor);
                editInfo.ShowSecondaryArrows = ShowSecondaryArrows;
                Vec3 cross0 = editInfo.Axis;
                Vec3 cross1 = -avgRefAxis3D.Axis;
                // The plane normal is perpendicular to both the average axis and the reversed
                // reference axis. If the two axes are parallel, the cross product is zero and the
                // normal has no direction.
                var cross = cross0.Cross(cross1);
                Vec3 planeVec = cross.GetNormalized();
                editInfo.InitialPlaneNormal = planeVec;
                editInfo.IsInteractable = isAverageInteractable;
                editInfo.BallColor = averageColor;
                editInfo.IsDrawingAngleNumber = isShowingAngleNumbers;

                // When the setting is on, the average axis is limited to the first tooth's
                // occlusal plane.
                if (DentalData.Config.ApplicationSettings.InsertionDirectionLimitToOcclusalPlane)
                {
                    Vec3 axis = teeth[0].AxisOcclusalForSegmentation;
                    editInfo.ConstraintPlaneNormal = axis;
                }
            }

            return editInfo;
        }

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Editting the average axis depends on the existence of an AngleEditToothPart.
        /// This method creates it given the edit info and the reference info.
        /// </summary>
        /// <param name="referenceVisibilityPart">the reference visibilityPart</param>
        /// <param name="avgRefAxis3D">the reference axis3D part</param>
        /// <param name="avgEditAxis3D">the edit axis3D part</param>
        /// <returns>a new AngleEditToothPart</returns>
        //////////////////////////////////////////////////////////////////////////
        protected AngleEditToothPart? CreateAverageAngleEditToothPart(ToothPart referenceVisibilityPart, AxisInfo3D avgRefAxis3D,
            AxisEditInfo3D avgEditAxis3D)
        {
            // Subscribing here ensures that finishing an edit of the average axis is reported
            // through the same handler used for the individual axes.
            AngleEditToothPart result = new AngleEditToothPart(Creator, referenceVisibilityPart.Scene,
                avgEditAxis3D, avgRefAxis3D, UnobstructedViewDuringCameraMovement);
            result.AngleEditActionFinishedEvent += InsertionDirectionProcessor.OnDirectionEditActionFinished;
            return result;
        }

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Converts teeth to <see cref="AxisEditInfo3D"/>.
        /// </summary>
        /// <param name="teeth">the teeth</param>
        /// <param name="ballColor">the color of the ball</param>
        /// <returns>the converted teeth</returns>
        //////////////////////////////////////////////////////////////////////////
        protected List<AxisEditInfo3D> ConvertToInsertionAxisInfos(List<Tooth> teeth, Color ballColor)
        {
            // Teeth with no bottom or no visibility part produce no entry, so the result can be
            // shorter than teeth.
            List<AxisEditInfo3D> result = new List<AxisEditInfo3D>(teeth.Count);
            foreach (Tooth tooth in teeth)
            {
                AxisEditInfo3D? editInfo = ConvertToInsertionAxisInfo(tooth, ballColor);
                if (editInfo != null)
                {
                    result.Add(editInfo);
                }
            }

            return result;
        }

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Performs the individual editing of the axis consisting of
        /// the gizmo, the circular slider with its part and the
        /// angle edit object itself if an average axis exists (more than one tooth).
        /// </summary>
        /// <param name="teeth">the teeth</param>
        /// <param name="avgRefAxis3D">the occlusal axis for each tooth, since
        /// angles are only measured against the occlusal plane.</param>
        /// <param name="averageAngleEditToothPart">the new edit object representing
        /// the average axis, may be null, if only one tooth is given.</param>
        /// <param name="averageColor">the color of the average and the teeth handles</param>
        /// <param name="areTeethInteractable">if true they are interactable, this flag will be true, if
        /// there are more than one teeth, it defines whether the tooth handles shall be interactable or not.</param>
        /// <param name="isShowingAngleNumbers">flag to show the angle numbers</param>
        //////////////////////////////////////////////////////////////////////////
        private void StartInsertionEditSessionPerTooth(List<Tooth> teeth, AxisInfo3D avgRefAxis3D, AngleEditToothPart? averageAngleEditToothPart,
            Color averageColor, bool areTeethInteractable, bool isShowingAngleNumbers)
        {
            var determineAxisConstraint = DentalData.Config.ApplicationSettings.InsertionDirectionLimitToOcclusalPlane;
            List<AxisEditInfo3D> editInfos = ConvertToInsertionAxisInfos(teeth, averageColor);
            // As with the average axis, a single tooth needs no list of partners.
            List<AngleEditToothPart>? allAngleEditToothParts = teeth.Count == 1 ? null : new List<AngleEditToothPart>(teeth.Count);
            foreach (AxisEditInfo3D? editInfo in editInfos)
            {
                if (editInfo != null)
                {
                    Tooth tooth = editInfo.SourceTooth;
                    if (determineAxisConstraint)
                    {
                        Vec3 axis = tooth.AxisOcclusalForSegmentation;
                        editInfo.ConstraintPlaneNormal = axis;
                    }

                    AngleEditToothPart atp = StartInsertionEditSession(tooth, editInfo, avgRefAxis3D, areTeethInteractable, isShowingAngleNumbers);
                    allAngleEditToothParts?.Add(atp);
                    if (averageAngleEditToothPart != null)
                    {
                        // The shared average edit part is added to every tooth that has an axis,
                        // so each of those teeth carries it.
                        tooth.AddPart(averageAngleEditToothPart);
                    }
                }
            }

            if (averageAngleEditToothPart != null)
            {
                // Must run after the loop so that the average part knows every tooth's edit part.
                // With one tooth the list is null.
                averageAngleEditToothPart.SetOtherPartsToUpdate(allAngleEditToothParts);
                averageAngleEditToothPart.UpdateShortName();
            }
        }

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Converts the teeth list to insertion axis
        /// </summary>
        /// <param name="tooth">the teeth</param>
        /// <param name="ballColor">the color of the ball</param>
        /// <returns>the axes</returns>
        //////////////////////////////////////////////////////////////////////////
        private AxisEditInfo3D? ConvertToInsertionAxisInfo(Tooth tooth, Color ballColor)
        {
            AxisEditInfo3D? result = null;

            if (tooth != null && InsertionDirectionProcessor.GetBottomFrom(tooth) != null)
            {
                ToothPart? part = tooth.GetPartByType(VisibilityTypes);
                if (part != null)
                {
                    Vec3 toothPosition = DetermineAngleToothPartPosition(tooth);
                    result = AxisEditInfo3D.CreateInsertionAxisInfo3D(tooth, part, toothPosition, -1);
                    result.ShowSecondaryArrows = ShowSecondaryArrows;
                    result.BallColor = ballColor;
                }
            }

            return result;
        }
    }
}
