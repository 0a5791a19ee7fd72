/*
 * Helpers for editing one insertion direction shared by several teeth, alongside each tooth's own
 * direction. The protected helpers compute the average axis position, build an interactable
 * average axis, and create an aggregate angle-edit part around it.
 * StartInsertionEditSessionPerTooth creates each tooth's part against the same reference axis,
 * attaches the aggregate to every tooth, and links the aggregate to the per-tooth parts so that
 * editing it updates them. When the occlusal-plane limit setting is on, each axis gets an occlusal
 * axis as its constraint-plane normal.
 */
namespace DentalProcessors
{
    #region

    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using DentalBaseDotNet;
    using DentalData;

    #endregion

    public class AverageInsertionDirectionEditor : InsertionDirectionEditor
    {
        public AverageInsertionDirectionEditor(
            IAngleEditToothPartCreator creator,
            ToothPartTypeCollection visibilityTypes)
            : base(creator, visibilityTypes)
        {
        }

        /// <summary>
        /// Unlike the abutment version, a tooth must also have a bottom part before its visibility
        /// part is counted.
        /// </summary>
        protected override List<ToothPart> ConvertToVisibilityParts(List<Tooth> teeth)
        {
            var visibilityParts = new List<ToothPart>(teeth.Count);
            foreach (var t in teeth)
            {
                ToothPart basedPart = InsertionDirectionProcessor.GetBottomFrom(t);
                if (basedPart != null)
                {
                    var toothPart = t.GetPartByType(VisibilityTypes);
                    if (toothPart != null)
                    {
                        visibilityParts.Add(toothPart);
                    }
                }
            }

            return visibilityParts;
        }

        /// <summary>
        /// First reuses the origin of an existing aggregate part on the first tooth, so a restarted
        /// session keeps its position. Otherwise it merges the XY bounding boxes of the teeth's
        /// bottom parts, each oriented by its own tooth's occlusal axis, and projects the box
        /// centre onto the box plane taken along the first tooth's occlusal axis. Returns zero for
        /// a null or empty list.
        /// </summary>
        protected Vec3 CalculateAverageAxisPosition(List<Tooth> teeth)
        {
            Vec3 avgPosition = Vec3.Zero;

            if (teeth != null && teeth.Count > 0)
            {
                var t1 = teeth[0];
                Vec3 avgP = Vec3.NaN;

                // search for an editing aggregate in the first teeth
                foreach (var tpart in t1.GetAllPartsByType(ToothPartType.AngleEditToothPart))
                {
                    var editToothPart = (AngleEditToothPart)tpart;
                    if (editToothPart != null && editToothPart.IsAggregate)
                    {
                        avgP = editToothPart.Origin;
                        break;
                    }
                }

                var avgMaxBB = new OBox3();

                if (avgP == Vec3.NaN)
                {
                    foreach (var t in teeth)
                    {
                        if (avgP == Vec3.NaN)
                        {
                            var bp = InsertionDirectionProcessor.GetBottomFrom(t);
                            if (bp != null)
                            {
                                var refAxis = t.AxisOcclusalForSegmentation;
                                var bb = bp.GetBoundingBoxO_XY(refAxis);
                                avgMaxBB.ExtendBy(bb, false);
                            }
                        }
                    }
                }

                if (avgP == Vec3.NaN)
                {
                    var refAxis = t1.AxisOcclusalForSegmentation;
                    var avgOccPlane = avgMaxBB.GetPlane(refAxis);
                    var avgCenter = avgMaxBB.Center;
                    avgP = avgOccPlane.projectPoint(avgCenter);
                }

                avgPosition = avgP;
            }

            return avgPosition;
        }

        /// <summary>
        /// Returns null unless there are at least two teeth, so a single tooth gets no average
        /// axis. avgPosition is read once and must point to a valid Vec3, and avgRefAxis3D must be
        /// non-null when two or more teeth are given.
        /// </summary>
        protected unsafe AxisEditInfo3D CreateAndSetupAverageInsertionAxis(
            List<Tooth> teeth,
            List<ToothPart> visibilityParts,
            Vec3* avgPosition,
            Color averageColor,
            AxisInfo3D avgRefAxis3D,
            bool isAverageInteractable,
            bool isShowingAngleNumbers)
        {
            AxisEditInfo3D avgEditAxis3D = null;

            if (teeth.Count > 1)
            {
                avgEditAxis3D = AxisEditInfo3D.CreateAverageInsertionAxisInfo3D(
                        visibilityParts,
                        *avgPosition,
                        -1,
                        averageColor);
                    avgEditAxis3D.ShowSecondaryArrows = ShowSecondaryArrows;
                    // Unlike the base class, this step uses the unscaled axes to build the initial
                    // plane normal.
                    var normal = (avgEditAxis3D.Axis.Cross(-avgRefAxis3D.Axis)).GetNormalized();
                    avgEditAxis3D.InitialPlaneNormal = normal;
                    avgEditAxis3D.IsInteractable = isAverageInteractable;
                    avgEditAxis3D.BallColor = averageColor;
                    avgEditAxis3D.IsDrawingAngleNumber = isShowingAngleNumbers;

                    // With the limit on, the average axis uses the first tooth's occlusal axis as
                    // its constraint normal.
                    if (DentalData.Config.ApplicationSettings.InsertionDirectionLimitToOcclusalPlane)
                    {
                        var originAxis = teeth[0].AxisOcclusalForSegmentation;
                        avgEditAxis3D.ConstraintPlaneNormal = originAxis;
                    }
                
            }

            return avgEditAxis3D;
        }

        /// <summary>
        /// Builds the aggregate part but neither adds it to any tooth nor shows it;
        /// StartInsertionEditSessionPerTooth attaches it to each tooth. The scene comes from the
        /// given visibility part, and the display flags are read at call time.
        /// </summary>
        protected AngleEditToothPart CreateAverageAngleEditToothPart(
            ToothPart referenceVisibilityPart,
            AxisInfo3D avgRefAxis3D,
            AxisEditInfo3D avgEditAxis3D)
        {
            var averageAngleEditToothPart = new AngleEditToothPart(
                Creator,
                referenceVisibilityPart.Scene,
                avgEditAxis3D,
                avgRefAxis3D,
                UnobstructedViewDuringCameraMovement,
                FadeAngleTextOnMouseOver);
            averageAngleEditToothPart.AngleEditActionFinishedEvent +=
                InsertionDirectionProcessor.OnDirectionEditActionFinished;
            return averageAngleEditToothPart;
        }

        /// <summary>
        /// Teeth with no bottom part or no visibility part are dropped, so the result can be
        /// shorter than the input list.
        /// </summary>
        protected List<AxisEditInfo3D> ConvertToInsertionAxisInfos(List<Tooth> teeth, Color ballColor)
        {
            List<AxisEditInfo3D> insertionAxisInfos = new List<AxisEditInfo3D>(teeth.Count);
            foreach (var tooth in teeth)
            {
                var insertionAxisInfo3D = ConvertToInsertionAxisInfo(tooth, ballColor);
                if (insertionAxisInfo3D != null)
                {
                    insertionAxisInfos.Add(insertionAxisInfo3D);
                }
            }

            return insertionAxisInfos;
        }

        /// <summary>
        /// Each per-tooth part is measured against the shared reference axis avgRefAxis3D, not
        /// against the tooth's own axis. If an aggregate part is given, it is added to each tooth
        /// that yields an axis and then linked to all the per-tooth parts. With a single tooth the
        /// link list passed is null.
        /// </summary>
        private void StartInsertionEditSessionPerTooth(List<Tooth> teeth, AxisInfo3D avgRefAxis3D, AngleEditToothPart averageAngleEditToothPart, Color averageColor, bool areTeethInteractable, bool isShowingAngleNumbers)
        {
            var limitToOcclp = DentalData.Config.ApplicationSettings.InsertionDirectionLimitToOcclusalPlane;
            var insertionAxisInfos = ConvertToInsertionAxisInfos(teeth, averageColor);
            List<AngleEditToothPart> editsPerTooth = null;
            if (teeth.Count > 1)
            {
                editsPerTooth = new List<AngleEditToothPart>(teeth.Count);
            }

            foreach (var axisInfo in insertionAxisInfos)
            {
                if (axisInfo != null)
                {
                    var tooth = axisInfo.SourceTooth;
                    if (limitToOcclp)
                    {
                        Vec3 cplaneNormal = tooth.AxisOcclusalForSegmentation;
                        axisInfo.ConstraintPlaneNormal = cplaneNormal;
                    }

                    var editAngleToothPart = StartInsertionEditSession(tooth, axisInfo, avgRefAxis3D, areTeethInteractable, isShowingAngleNumbers);
                    editsPerTooth?.Add(editAngleToothPart);
                    if (averageAngleEditToothPart != null)
                    {
                        tooth.AddPart(averageAngleEditToothPart);
                    }
                }
            }

            // add aggregate to the part
            if (averageAngleEditToothPart != null)
            {
                averageAngleEditToothPart.SetOtherPartsToUpdate(editsPerTooth);
                averageAngleEditToothPart.UpdateShortName();
            }
        }

        /// <summary>
        /// Returns null for a null tooth, a tooth with no bottom part, or a tooth with no
        /// visibility part.
        /// </summary>
        private AxisEditInfo3D ConvertToInsertionAxisInfo(Tooth tooth, Color ballColor)
        {
            AxisEditInfo3D insertionAxisInfo3D = null;
            if (tooth != null)
            {
                var basedPart = InsertionDirectionProcessor.GetBottomFrom(tooth);
                if (basedPart != null)
                {
                    ToothPart visibilityPart = tooth.GetPartByType(VisibilityTypes);

                    if (visibilityPart != null)
                    {
                        Vec3 individualCenter = DetermineAngleToothPartPosition(tooth);
                        insertionAxisInfo3D = AxisEditInfo3D.CreateInsertionAxisInfo3D(
                            tooth,
                            visibilityPart,
                            individualCenter,
                            -1);
                        insertionAxisInfo3D.ShowSecondaryArrows = ShowSecondaryArrows;
                        insertionAxisInfo3D.BallColor = ballColor;
                    }
                }
            }

            return insertionAxisInfo3D;
        }
    }
}
