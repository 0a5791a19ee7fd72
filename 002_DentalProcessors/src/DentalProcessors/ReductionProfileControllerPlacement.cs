using System;
using System.Collections.Generic;
using DentalBase;
using DentalBaseDotNet;
using DentalConstruction;
using DentalData;

namespace DentalProcessors
{
    /// <summary>
    /// Placing the masks: from the polygon the user drew, and from the masks a case keeps; and the
    /// planes the masks give.
    /// </summary>
    public partial class ReductionProfileController
    {
        /// <summary>
        /// The user has drawn the mask's outline, looking at the bone: the mask's direction points
        /// back at the viewer, out of the bone. It reaches from the bottom offset below the crest of
        /// the part to work on (its highest point along the direction) to the top offset above it,
        /// so a reduction lowers the bone inside it by the bottom offset. The mask is selected and
        /// shown in the views. An outline of fewer than three corners places nothing.
        /// </summary>
        private unsafe void scene_OnPolygonSelectionModeDone(List<Vec3> polygon)
        {
            ToothPart partToWorkOn = m_toothPartToWorkOn;
            Vec3 direction = (m_processor.GetScene().ViewDirection * -1).GetNormalized();
            cancel();
            if (polygon == null || polygon.Count < 3)
                return;
            double crest = 0;
            if (partToWorkOn != null && partToWorkOn.GetMesh() != null)
            {
                crest = double.MinValue;
                foreach (Vec3 p in partToWorkOn.GetVerticesInWorld())
                    crest = Math.Max(crest, (p - polygon[0]).Dot(direction));
            }
            GingivaMaskEditObject* maskEditObject = NativeMethods.CreateGingivaMaskEditObject(polygon, direction, crest - m_BottomOffset, crest + m_TopOffset);
            ReductionMaskCube mask = CreateBoneReductionMaskCube(maskEditObject, partToWorkOn?.JawType == JawType.Upper);
            ReductionMasks.Add(mask);
            ReductionDirections[mask] = mask.shape.MatrixToWorld.MultDirMatrix(Vec3.AxisZ);
            AddProfileToViews(mask);
            SetActiveBoneReductionMask(mask);
            raise_MaskCubePlacementFinished(mask);
            OnAnythingChangedThatRequiresRecalculation();
        }

        /// <summary>The masks the case keeps, as masks in the scene that cannot be edited.</summary>
        public static unsafe List<ReductionMaskCube> createProfilesWithoutInteraction(Scene scene, IEnumerable<BoneReductionMask> masks, bool isUpperJaw)
        {
            var result = new List<ReductionMaskCube>();
            foreach (BoneReductionMask mask in masks)
            {
                GingivaMaskEditObject* maskEditObject = NativeMethods.CreateGingivaMaskEditObject(mask.Outline, mask.Direction, mask.Bottom, mask.Top);
                result.Add(CreateBoneReductionMaskCubeWithoutInteraction(maskEditObject, scene, isUpperJaw));
            }
            return result;
        }

        /// <summary>Each mask's plane: its direction (the normal) and a point of its bottom (useBottomOrTop) or top.</summary>
        public static unsafe List<Tuple<Vec3, Vec3>> CreatePlaneInfosFromReductionMasks(IEnumerable<ReductionMaskCube> masks, bool useBottomOrTop)
        {
            var result = new List<Tuple<Vec3, Vec3>>();
            foreach (ReductionMaskCube mask in masks)
            {
                if (mask.shapeobj == null || mask.shapeobj->Arc.PointCount == 0)
                    continue;
                Vec3 direction = mask.shapeobj->Arc.Direction;
                Vec3 point = mask.shapeobj->Arc.GetPoint(0) + direction * (useBottomOrTop ? mask.shapeobj->Bottom : mask.shapeobj->Top);
                result.Add(Tuple.Create(direction, point));
            }
            return result;
        }
    }
}
