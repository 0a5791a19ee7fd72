/*
 * The session of one bridge (or one single tooth) of the crown bottom insertion direction editor,
 * which its public StartInsertionEditSession starts for each bridge and single tooth: the axes the
 * teeth are measured against (the occlusal axis of the first tooth and, for a bridge, the common
 * axis of its teeth), the common axis of a bridge as a part of its own hung on every tooth of the
 * bridge (not while a reference tooth is chosen), and the part of each tooth.
 */
using System.Collections.Generic;
using System.Drawing;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class CrownBottomInsertionDirectionEditor
    {
        /// <summary>
        /// The teeth are measured against the common axis of the bridge, or against the occlusal
        /// axis when relativeToOcclusal is set or there is no common axis (a single tooth); a
        /// reference tooth, when chosen, replaces both (DetermineToothRefAxis). Teeth without a
        /// bottom or a visibility part get no part.
        /// </summary>
        private unsafe void StartInsertionEditSession(List<Tooth> teeth, Tooth referenceTooth, bool showErrors3D, Color averageColor, bool isAverageInteractable, bool relativeToOcclusal, bool areTeethInteractable, bool isShowingAngleNumbers)
        {
            List<ToothPart> visibilityParts = ConvertToVisibilityParts(teeth);
            if (visibilityParts.Count == 0)
                return;
            Vec3 position = CalculateAverageAxisPosition(teeth);
            AxisInfo3D occlusalAxis = AxisInfo3D.CreateOcclusalAxisInfo3D(visibilityParts[0].Tooth, visibilityParts[0], position, -InsertionDirectionAxisLength, OcclusalAxisColor);
            AxisInfo3D averageAxis = null;
            if (teeth.Count > 1)
                averageAxis = AxisEditInfo3D.CreateAverageInsertionAxisInfo3D(visibilityParts, position, -InsertionDirectionAxisLength, averageColor);
            AxisInfo3D referenceAxis = relativeToOcclusal || averageAxis == null ? occlusalAxis : averageAxis;

            AxisEditInfo3D averageEditAxis = null;
            AngleEditToothPart averagePart = null;
            if (referenceTooth == null)
            {
                averageEditAxis = CreateAndSetupAverageInsertionAxis(teeth, visibilityParts, &position, averageColor, referenceAxis, isAverageInteractable, isShowingAngleNumbers);
                if (averageEditAxis != null)
                    averagePart = CreateAverageAngleEditToothPart(visibilityParts[0], referenceAxis, averageEditAxis);
            }
            StartInsertionEditSessionPerTooth(teeth, referenceAxis, averagePart, averageColor, areTeethInteractable, showErrors3D, isShowingAngleNumbers, averageAxis, occlusalAxis, averageEditAxis, referenceTooth);
            averagePart?.UpdateShortName();
        }
    }
}
