using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    /// <summary>
    /// The abutment bottom step: builds the bottom of a custom abutment, the piece that sits on the
    /// implant's abutment support, with the screw channel cut out of it. Its static helpers give the
    /// screw channel (axis, angulation, default direction, channel part, cut-outs, wall thickness)
    /// and the abutment's block-out to the other abutment and restoration steps.
    /// The implant axis is the abutment support's occlusal axis through its location; the screw
    /// channel is a ScrewChannel part, a cylinder along the channel axis.
    /// </summary>
    public class AbutmentBottomProcessor : IProcessor
    {
        /// <summary>
        /// Set while the message that the screw channel direction leaves the angulation plane is not
        /// to be shown again; the steps reset it before and after their work.
        /// </summary>
        public static bool IsScrewChannelDirectionOutOfAngulationPlaneErrorMessageSuppressed;

        /// <summary>Axes closer than this (cosine) count as one direction: about 0.8 degrees.</summary>
        private const double SameDirectionCosine = 0.9999;

        public AbutmentBottomProcessor()
        {
            m_DongleModuleID = 2;
            JawMovementAllowed = false;
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(ToothPartType.AbutmentSupport);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.AbutmentBottom, ToothPartType.ScrewChannel);
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            return ToothPartTypeCollection.MergedParts;
        }

        public override ImplantTypeCollection GetRequiredImplantTypes()
        {
            return new ImplantTypeCollection(ImplantType.CustomAbutment, ImplantType.CustomAbutmentWithCrown);
        }

        /// <summary>A tooth without an implant has no abutment; otherwise the base rules decide.</summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (t.ImplantConfig == null)
                return false;
            return base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
        }

        public override void PrepareAction()
        {
            base.PrepareAction();
        }

        /// <summary>Builds the tooth's abutment bottom (anew when it exists).</summary>
        public override void FinalizeActionForTooth(Tooth t)
        {
            base.FinalizeActionForTooth(t);
            CreateAbutmentBottom(t, null);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        public static void ResetIsScrewChannelDirectionOutOfAngulationPlaneErrorMessageSuppressed()
        {
            IsScrewChannelDirectionOutOfAngulationPlaneErrorMessageSuppressed = false;
        }

        /// <summary>
        /// The bottom is a copy of the support's mesh in world coordinates with the screw channel cut
        /// out and its margin line labelled; it replaces the mesh of an existing bottom and clears
        /// its design update mark.
        /// </summary>
        private static unsafe ToothPart CreateAbutmentBottom(Tooth t, AsyncOperationWatchDog wd)
        {
            ToothPart support = t[ToothPartType.AbutmentSupport];
            if (support == null || support.TriangleCount == 0)
                return null;
            ToothPart bottom = t[ToothPartType.AbutmentBottom];
            if (bottom == null)
            {
                bottom = new ToothPart(ToothPartType.AbutmentBottom, support.Scene);
                t.AddPart(bottom);
                support.Scene?.AddObject(bottom);
            }
            IMesh* mesh = IMesh.Copy(support.GetMesh());
            IMesh.Transform(mesh, support.MatrixToWorld);
            bottom.SetMesh(mesh);
            bottom.MatrixToWorld = Matrix4.Identity;
            bottom.AxisOcclusal = support.AxisOcclusal;
            ToothPart channel = t[ToothPartType.ScrewChannel];
            ToothPart temporaryChannel = channel == null ? CreateScrewChannelOnImplantGeometry(t, false) : null;
            if (channel != null || temporaryChannel != null)
                CutOutScrewChannel(t, channel ?? temporaryChannel, bottom, FeatureLabel.None, null, false, 0.0, wd);
            temporaryChannel?.Dispose();
            LabelAbutmentBottomMargin(bottom);
            bottom.SetMeshData_Int("AbutmentBottomNeedsDesignUpdate", 0);
            bottom.SetProcessorsUsed(typeof(AbutmentBottomProcessor));
            return bottom;
        }

        /// <summary>
        /// Labels the bottom's margin line (AbutmentBottomMargin), where the abutment's post starts:
        /// the highest vertices along the bottom's axis that a triangle rising to them ends in (the
        /// rim of its walls, not the inside of a flat top). The other vertices lose the label.
        /// </summary>
        private static unsafe void LabelAbutmentBottomMargin(ToothPart bottom)
        {
            IMesh* mesh = bottom.GetMesh();
            Vec3 axis = bottom.AxisOcclusal.GetNormalized();
            double[] height = bottom.GetVerticesInWorld().Select(v => v.Dot(axis)).ToArray();
            double top = height.Length == 0 ? 0 : height.Max() - 1e-6;
            var margin = new HashSet<int>();
            for (int i = 0; i < 3 * mesh->TriangleCount; i += 3)
            {
                int[] corners = { mesh->Triangles[i], mesh->Triangles[i + 1], mesh->Triangles[i + 2] };
                if (corners.Any(c => height[c] < top))
                    margin.UnionWith(corners.Where(c => height[c] >= top));
            }
            for (int v = 0; v < height.Length; v++)
                bottom.SetVertexFeatureLabel(v, margin.Contains(v) ? FeatureLabel.AbutmentBottomMargin : FeatureLabel.None);
        }

        /// <summary>
        /// After the abutment support changed, rebuilds the tooth's existing abutment bottom from the
        /// new support; with onlyIfMarkedForDesignUpdate only a bottom marked with
        /// AbutmentBottomNeedsDesignUpdate. A tooth without a bottom gets none. True when rebuilt.
        /// </summary>
        public static bool UpdateExistingAbutmentBottomAfterAbutmentSupportChanged(Tooth t, bool onlyIfMarkedForDesignUpdate, AsyncOperationWatchDog wd)
        {
            ToothPart bottom = t[ToothPartType.AbutmentBottom];
            if (bottom == null)
                return false;
            if (onlyIfMarkedForDesignUpdate && bottom.GetMeshData_Int("AbutmentBottomNeedsDesignUpdate").GetValueOrDefault() == 0)
                return false;
            return CreateAbutmentBottom(t, wd) != null;
        }

        /// <summary>The implant axis (the support's occlusal axis, unit length), or NaN without a support.</summary>
        private static Vec3 GetImplantAxis(Tooth t)
        {
            ToothPart support = t[ToothPartType.AbutmentSupport];
            return support == null ? Vec3.NaN : support.AxisOcclusal.GetNormalized();
        }

        /// <summary>
        /// The screw channel axis (unit length): that of the tooth's screw channel part, else the
        /// direction stored on the support (ScrewChannelDirectionSetFromCode), else the implant axis.
        /// NaN without a support.
        /// </summary>
        public static Vec3 GetOrCreateScrewChannelAxis(Tooth t)
        {
            ToothPart support = t[ToothPartType.AbutmentSupport];
            if (support == null)
                return Vec3.NaN;
            ToothPart channel = t[ToothPartType.ScrewChannel];
            if (channel != null)
                return channel.AxisOcclusal.GetNormalized();
            Vec3? stored = support.GetMeshData_Direction("ScrewChannelDirectionSetFromCode", true);
            if (stored.HasValue && !stored.Value.isNaN_Or_Infinity && !stored.Value.isZeroVector)
                return stored.Value.GetNormalized();
            return GetImplantAxis(t);
        }

        /// <summary>
        /// The screw channel axis, its origin (the support's location) and the abutment top's axis
        /// (the tooth's abutment top axis, else its insertion axis; NaN when neither is set). True
        /// when the channel axis is valid.
        /// </summary>
        public static bool GetOrCreateScrewChannelAxis(Tooth t, out Vec3 screwChannelAxis, out Vec3 screwChannelOrigin, out Vec3 abutmentTopAxis)
        {
            screwChannelAxis = GetOrCreateScrewChannelAxis(t);
            ToothPart support = t[ToothPartType.AbutmentSupport];
            screwChannelOrigin = support == null ? Vec3.NaN : support.Location;
            abutmentTopAxis = GetAbutmentTopAxis(t);
            return !screwChannelAxis.isNaN_Or_Infinity && !screwChannelAxis.isZeroVector;
        }

        private static Vec3 GetAbutmentTopAxis(Tooth t)
        {
            Vec3 axis = t.AxisAbutmentTop;
            if (axis.isNaN_Or_Infinity || axis.isZeroVector)
                axis = t.AxisInsertion;
            return axis.isNaN_Or_Infinity || axis.isZeroVector ? Vec3.NaN : axis.GetNormalized();
        }

        /// <summary>The angle between the screw channel and the implant axis in degrees; NaN without a support.</summary>
        public static double GetCurrentScrewChannelAngulationInDegrees(Tooth t)
        {
            Vec3 implantAxis = GetImplantAxis(t);
            Vec3 channelAxis = GetOrCreateScrewChannelAxis(t);
            if (implantAxis.isNaN_Or_Infinity || channelAxis.isNaN_Or_Infinity)
                return double.NaN;
            return channelAxis.CalculateInnerAngle(implantAxis) * 180.0 / Math.PI;
        }

        /// <summary>Whether the screw channel leaves the implant axis (by more than about 0.8 degrees).</summary>
        public static bool HasAngulatedScrewChannel(Tooth t)
        {
            Vec3 implantAxis = GetImplantAxis(t);
            Vec3 channelAxis = GetOrCreateScrewChannelAxis(t);
            if (implantAxis.isNaN_Or_Infinity || channelAxis.isNaN_Or_Infinity)
                return false;
            return channelAxis.Dot(implantAxis) < SameDirectionCosine;
        }

        /// <summary>
        /// The angle in degrees between the abutment top's axis and the abutment bottom's (implant)
        /// axis; abutmentAxis is the top's axis. Parts that the filter rejects do not count: without an
        /// accepted support the result is NaN. For screw-retained teeth the angle is only measured when
        /// enforceForScrewRetainedTeeth is set (else NaN, the axis is still given).
        /// </summary>
        public static double GetCurrentAbutmentTopToAbutmentBottomAngulationInDegrees(Tooth t, SelectToothPartFunctor restrictToTheseToothPartFilterOrNull, out Vec3 abutmentAxis, bool enforceForScrewRetainedTeeth)
        {
            abutmentAxis = GetAbutmentTopAxis(t);
            ToothPart support = t[ToothPartType.AbutmentSupport];
            if (support == null || (restrictToTheseToothPartFilterOrNull != null && !restrictToTheseToothPartFilterOrNull(support)))
                return double.NaN;
            if (!enforceForScrewRetainedTeeth && t.ImplantTypeIsScrewRetained)
                return double.NaN;
            Vec3 implantAxis = GetImplantAxis(t);
            if (abutmentAxis.isNaN_Or_Infinity || implantAxis.isNaN_Or_Infinity)
                return double.NaN;
            return abutmentAxis.CalculateInnerAngle(implantAxis) * 180.0 / Math.PI;
        }

        /// <summary>
        /// Sets the screw channel to its default direction: the abutment top's axis, tilted towards
        /// the implant axis into the angle range the implant allows (at least the minimum, at most
        /// the maximum user angle); the implant axis when the top has no axis. The tooth's screw
        /// channel part is made anew along it. False without a support or when no channel results.
        /// </summary>
        public static bool SetScrewChannelDirectionToDefault(Tooth t)
        {
            Vec3 implantAxis = GetImplantAxis(t);
            if (implantAxis.isNaN_Or_Infinity || implantAxis.isZeroVector)
                return false;
            Vec3 direction = implantAxis;
            Vec3 topAxis = GetAbutmentTopAxis(t);
            if (!topAxis.isNaN_Or_Infinity)
            {
                double angle = topAxis.CalculateInnerAngle(implantAxis) * 180.0 / Math.PI;
                double min = t.ImplantConfig?.SelectedAxisScrewChannelMinUserAngle ?? 0.0;
                double max = t.ImplantConfig?.SelectedAxisScrewChannelMaxUserAngle ?? angle;
                double wanted = Math.Max(min, Math.Min(max, angle));
                Vec3 rotationAxis = implantAxis.Cross(topAxis);
                if (!rotationAxis.isZeroVector && wanted > 0)
                    direction = Matrix4.Rotation(rotationAxis, wanted * Math.PI / 180.0).MultDirMatrix(implantAxis).GetNormalized();
            }
            t.RemovePartByType(ToothPartType.ScrewChannel);
            t[ToothPartType.AbutmentSupport].SetMeshData_Direction("ScrewChannelDirectionSetFromCode", direction, true, true);
            ToothPart channel = CreateScrewChannelOnImplantGeometry(t, true);
            if (channel == null)
                return false;
            t.AddPart(channel);
            return true;
        }

        /// <summary>
        /// A screw channel part (not yet added to the tooth): a closed cylinder along the screw
        /// channel axis from the support's bottom border (else its location) through the highest
        /// point of the tooth's parts, with the tooth's screw channel diameter (ScrewChannelDiameter,
        /// else ScrewChannelMinDiameter). Null without a support or a diameter. With
        /// addToSceneVisible the part is added to the scene and shown.
        /// </summary>
        public static unsafe ToothPart CreateScrewChannelOnImplantGeometry(Tooth t, bool addToSceneVisible)
        {
            ToothPart support = t[ToothPartType.AbutmentSupport];
            Vec3 axis = GetOrCreateScrewChannelAxis(t);
            double diameter = t.GetConstructionParam(ConstructionParam.ScrewChannelDiameter);
            if (diameter <= 0)
                diameter = t.GetConstructionParam(ConstructionParam.ScrewChannelMinDiameter);
            if (support == null || axis.isNaN_Or_Infinity || axis.isZeroVector || diameter <= 0)
                return null;
            Vec3 start = support.GetMeshData_Point("AbutmentSupportBorderBottom", true) ?? support.Location;
            double length = 0;
            foreach (ToothPart part in t.Parts.Where(p => p.PartType != ToothPartType.ScrewChannel))
                foreach (Vec3 v in part.GetVerticesInWorld())
                    length = Math.Max(length, (v - start).Dot(axis));
            if (length <= 0)
                return null;
            var channel = new ToothPart(ToothPartType.ScrewChannel, support.Scene);
            channel.SetMesh(CreateCylinderMesh(start, axis, diameter / 2, length, 24));
            channel.AxisOcclusal = axis;
            channel.Visible = addToSceneVisible;
            if (addToSceneVisible)
                support.Scene?.AddObject(channel);
            return channel;
        }

        /// <summary>A closed cylinder of the radius from start along the (unit) axis, with the given number of sides.</summary>
        private static unsafe IMesh* CreateCylinderMesh(Vec3 start, Vec3 axis, double radius, double length, int sides)
        {
            Vec3 u = axis.Cross(Math.Abs(axis.x) < 0.9 ? Vec3.AxisX : Vec3.AxisY).GetNormalized();
            Vec3 w = axis.Cross(u);
            IMesh* mesh = IMesh.Create(2 * sides + 2, 4 * sides);
            for (int i = 0; i < sides; i++)
            {
                double a = 2 * Math.PI * i / sides;
                Vec3 ring = start + (u * Math.Cos(a) + w * Math.Sin(a)) * radius;
                mesh->SetVertex(i, ring);
                mesh->SetVertex(sides + i, ring + axis * length);
            }
            mesh->SetVertex(2 * sides, start);
            mesh->SetVertex(2 * sides + 1, start + axis * length);
            int k = 0;
            for (int i = 0; i < sides; i++)
            {
                int j = (i + 1) % sides;
                int[] corners = { i, j, sides + j, i, sides + j, sides + i, 2 * sides, j, i, 2 * sides + 1, sides + i, sides + j };
                foreach (int c in corners)
                    mesh->Triangles[k++] = c;
            }
            return mesh;
        }

        /// <summary>
        /// Stores the support's borders along the implant axis as the points
        /// AbutmentSupportBorderBottom and AbutmentSupportBorderTop (world coordinates, on the axis
        /// through the support's location): where the channel starts and the abutment sits on.
        /// </summary>
        public static void AbutmentSupportSegmentBorders(ToothPart support)
        {
            Vec3 axis = support.AxisOcclusal.GetNormalized();
            Vec3[] vertices = support.GetVerticesInWorld();
            if (vertices.Length == 0 || axis.isNaN_Or_Infinity || axis.isZeroVector)
                return;
            Vec3 origin = support.Location;
            double low = vertices.Min(v => (v - origin).Dot(axis));
            double high = vertices.Max(v => (v - origin).Dot(axis));
            support.SetMeshData_Point("AbutmentSupportBorderBottom", origin + axis * low, true);
            support.SetMeshData_Point("AbutmentSupportBorderTop", origin + axis * high, true);
        }

        /// <summary>The channel's axis point (centre of its vertices), axis and radius (largest distance of a vertex from the axis).</summary>
        private static bool GetChannelCylinder(ToothPart channel, Vec3? axisOrNull, out Vec3 origin, out Vec3 axis, out double radius)
        {
            Vec3[] vertices = channel.GetVerticesInWorld();
            axis = (axisOrNull ?? channel.AxisOcclusal).GetNormalized();
            origin = Vec3.Zero;
            radius = 0;
            if (vertices.Length == 0 || axis.isNaN_Or_Infinity || axis.isZeroVector)
                return false;
            foreach (Vec3 v in vertices)
                origin = origin + v;
            origin = origin / vertices.Length;
            foreach (Vec3 v in vertices)
                radius = Math.Max(radius, DistanceFromAxis(v, origin, axis));
            return true;
        }

        private static double DistanceFromAxis(Vec3 p, Vec3 origin, Vec3 axis)
        {
            Vec3 d = p - origin;
            return (d - axis * d.Dot(axis)).GetLength();
        }

        /// <summary>
        /// Keeps the part's triangles whose three corners (in world coordinates) all lie inside, or
        /// with keepInside false the others. Unused vertices stay. False when the watchdog asks to
        /// cancel (the part is unchanged).
        /// </summary>
        private static unsafe bool FilterTriangles(ToothPart part, Func<Vec3, bool> isInside, bool keepInside, AsyncOperationWatchDog wd)
        {
            IMesh* mesh = part.GetMesh();
            if (mesh == null)
                return true;
            var kept = new List<int>();
            for (int i = 0; i < mesh->TriangleCount; i++)
            {
                if (wd != null && wd.CancellationPending)
                    return false;
                bool inside = true;
                for (int c = 0; c < 3; c++)
                    inside &= isInside(part.MatrixToWorld.Mult(mesh->GetVertex(mesh->Triangles[3 * i + c])));
                if (inside == keepInside)
                    kept.AddRange(new[] { mesh->Triangles[3 * i], mesh->Triangles[3 * i + 1], mesh->Triangles[3 * i + 2] });
            }
            if (kept.Count == mesh->TriangleCount * 3)
                return true;
            IMesh* result = IMesh.Create(mesh->VertexCount, kept.Count / 3);
            Buffer.MemoryCopy(mesh->Vertices, result->Vertices, mesh->VertexCount * 3 * sizeof(double), mesh->VertexCount * 3 * sizeof(double));
            for (int i = 0; i < kept.Count; i++)
                result->Triangles[i] = kept[i];
            part.SetMesh(result);
            return true;
        }

        /// <summary>Takes out the part's triangles within the distance of the axis (with keepInside, all others).</summary>
        private static bool RemoveTrianglesNearAxis(ToothPart part, Vec3 origin, Vec3 axis, double distance, bool keepInside, AsyncOperationWatchDog wd)
        {
            return FilterTriangles(part, p => DistanceFromAxis(p, origin, axis) < distance, keepInside, wd);
        }

        /// <summary>
        /// Cuts the screw channel given by the screw hole part (its vertices' centre and axis, or
        /// axisOrNull; its radius plus the offset) out of the target part: the target's triangles
        /// inside the channel are taken out (with keepInside, all others). The tooth is the one the
        /// screw hole belongs to.
        /// </summary>
        public static RetVal CutOutScrewChannel(Tooth t, ToothPart screwHole, ToothPart target, FeatureLabel labelOfCutSurface, Vec3? axisOrNull, bool keepInside, double offset, AsyncOperationWatchDog wd)
        {
            Vec3 origin, axis;
            double radius;
            if (screwHole == null || target == null || !GetChannelCylinder(screwHole, axisOrNull, out origin, out axis, out radius))
                return RetVal.INPUT_PART_NOT_EXISTING;
            return RemoveTrianglesNearAxis(target, origin, axis, radius + offset, keepInside, wd) ? RetVal.OK : RetVal.Aborted;
        }

        /// <summary>
        /// Cuts the tooth's screw channel (its radius plus the offset, at least half the minimum
        /// diameter) through a part above the abutment, e.g. the merged restoration.
        /// </summary>
        public static RetVal CutOutScrewChannelForPartAboveAbutment(Tooth tooth, ToothPart part, double channelRadiusOffset, double channelMinDiameter, AsyncOperationWatchDog wd)
        {
            ToothPart channel = tooth[ToothPartType.ScrewChannel];
            ToothPart temporaryChannel = channel == null ? CreateScrewChannelOnImplantGeometry(tooth, false) : null;
            try
            {
                Vec3 origin, axis;
                double radius;
                if (!GetChannelCylinder(channel ?? temporaryChannel ?? new ToothPart(ToothPartType.ScrewChannel, null), null, out origin, out axis, out radius))
                    return RetVal.DependantObjectMissing;
                radius = Math.Max(radius + channelRadiusOffset, channelMinDiameter / 2);
                return RemoveTrianglesNearAxis(part, origin, axis, radius, false, wd) ? RetVal.OK : RetVal.Aborted;
            }
            finally
            {
                temporaryChannel?.Dispose();
            }
        }

        /// <summary>
        /// Keeps the part's wall around the tooth's screw channel at least the tooth's MinThickness
        /// thick: vertices nearer to the channel axis than its radius plus that thickness are pushed
        /// out to that distance. The feature labels name vertices the freeforming keeps; the part
        /// holds no labels here, so every vertex may move.
        /// </summary>
        public static unsafe void AssureMinThicknessToScrewChannels(ToothPart part, FeatureLabel staticFeatureLabels, AsyncOperationWatchDog wd)
        {
            Tooth t = part.Tooth;
            ToothPart channel = t?[ToothPartType.ScrewChannel];
            Vec3 origin, axis;
            double radius;
            if (channel == null || part.GetMesh() == null || !GetChannelCylinder(channel, null, out origin, out axis, out radius))
                return;
            double wall = radius + t.GetConstructionParam(ConstructionParam.MinThickness);
            IMesh* mesh = part.GetMesh();
            Matrix4 toWorld = part.MatrixToWorld;
            Matrix4 toLocal = toWorld.Inverse();
            for (int i = 0; i < mesh->VertexCount; i++)
            {
                if (wd != null && wd.CancellationPending)
                    return;
                Vec3 p = toWorld.Mult(mesh->GetVertex(i));
                Vec3 d = p - origin;
                Vec3 radial = d - axis * d.Dot(axis);
                double distance = radial.GetLength();
                if (distance < wall && distance > 0)
                    mesh->SetVertex(i, toLocal.Mult(origin + axis * d.Dot(axis) + radial * (wall / distance)));
            }
        }

        /// <summary>
        /// The tooth's screw channel wall thickness marker: a MinThicknessMarker part holding the
        /// triangles of the part that are nearer to the channel axis than its radius plus the tooth's
        /// MinThickness. Made anew when forced or when the part has none; removed when nothing is too
        /// thin. A cancelled token stops the work.
        /// </summary>
        public static unsafe void UpdateScrewChannelMinThicknessMarker(ToothPart part, bool force, CancellationTokenSource intimateCheckCancellationSource)
        {
            Tooth t = part.Tooth;
            ToothPart channel = t?[ToothPartType.ScrewChannel];
            Vec3 origin, axis;
            double radius;
            if (channel == null || part.GetMesh() == null || !GetChannelCylinder(channel, null, out origin, out axis, out radius))
                return;
            ToothPart marker = t.Parts.FirstOrDefault(p => p.PartType == ToothPartType.MinThicknessMarker && p.GetProcessorsUsed(typeof(AbutmentBottomProcessor)));
            if (marker != null && !force)
                return;
            if (intimateCheckCancellationSource != null && intimateCheckCancellationSource.IsCancellationRequested)
                return;
            var thin = new ToothPart(ToothPartType.MinThicknessMarker, part.Scene) { MatrixToWorld = part.MatrixToWorld };
            thin.SetMesh(IMesh.Copy(part.GetMesh()));
            RemoveTrianglesNearAxis(thin, origin, axis, radius + t.GetConstructionParam(ConstructionParam.MinThickness), true, null);
            if (marker != null)
                t.RemovePart(marker);
            if (thin.TriangleCount == 0)
            {
                thin.Dispose();
                return;
            }
            thin.SetProcessorsUsed(typeof(AbutmentBottomProcessor));
            t.AddPart(thin);
        }

        /// <summary>
        /// Blocks out the undercuts of an abutment top for the insertion axis. A vertex is in an
        /// undercut when the part lies above it (a ray from it along the axis meets a triangle); it is
        /// moved out from the axis through the part's centre to the farthest of the vertices above it
        /// in its 10 degree sector (centred on multiples of 10 degrees), so the part widens downwards
        /// and a restoration slides on. For a socket (the inside of a crown, opening against the axis)
        /// it is the other way round: walked from the opening inwards, each vertex is moved in to the
        /// nearest of the vertices before it, so the socket narrows inwards.
        /// With keepMargin the lowest vertices (within 0.1 mm) stay.
        /// </summary>
        public static unsafe RetVal BlockOutAbutmentTop(ToothPart part, Vec3 insertionAxis, bool partIsSocket, bool keepMargin, AsyncOperationWatchDog wd)
        {
            IMesh* mesh = part?.GetMesh();
            if (mesh == null || mesh->VertexCount == 0 || insertionAxis.isNaN_Or_Infinity || insertionAxis.isZeroVector)
                return RetVal.INVALID_PARAMS;
            Vec3 axis = insertionAxis.GetNormalized();
            Vec3 up = partIsSocket ? -axis : axis;
            Vec3[] world = part.GetVerticesInWorld();
            Vec3 centre = Vec3.Zero;
            foreach (Vec3 v in world)
                centre = centre + v;
            centre = centre / world.Length;
            Vec3 u = axis.Cross(Math.Abs(axis.x) < 0.9 ? Vec3.AxisX : Vec3.AxisY).GetNormalized();
            Vec3 w = axis.Cross(u);
            const int sectors = 36;
            var extreme = new double?[sectors];
            double marginHeight = world.Min(v => (v - centre).Dot(axis)) + 0.1;
            // On an abutment a vertex lies in an undercut when the part is above it; in a socket every
            // vertex beyond a narrower place (seen from the opening) does.
            bool[] covered = world.Select(v => partIsSocket || RayHitsMesh(world, mesh, v, up)).ToArray();
            Matrix4 toLocal = part.MatrixToWorld.Inverse();
            // Walked from the top (for a socket: from the opening) on, a height at a time: only what lies strictly before counts.
            foreach (IGrouping<double, int> level in Enumerable.Range(0, world.Length).GroupBy(i => Math.Round((world[i] - centre).Dot(up), 9)).OrderByDescending(g => g.Key))
            {
                if (wd != null && wd.CancellationPending)
                    return RetVal.Aborted;
                var reached = new List<KeyValuePair<int, double>>();
                foreach (int i in level)
                {
                    Vec3 d = world[i] - centre;
                    double height = d.Dot(axis);
                    Vec3 radial = d - axis * height;
                    double r = radial.GetLength();
                    // Rounded to 1e-6 first: vertices of one direction on the border of two sectors all go to the same one.
                    int s = ((int)Math.Round(Math.Round(Math.Atan2(radial.Dot(w), radial.Dot(u)) / (2 * Math.PI) * sectors, 6)) + sectors) % sectors;
                    double limit = extreme[s] ?? r;
                    double blocked = !covered[i] || (keepMargin && height < marginHeight) ? r : partIsSocket ? Math.Min(r, limit) : Math.Max(r, limit);
                    if (blocked != r && r > 0)
                        mesh->SetVertex(i, toLocal.Mult(centre + axis * height + radial * (blocked / r)));
                    if (r > 1e-9)
                        reached.Add(new KeyValuePair<int, double>(s, blocked));
                }
                foreach (var sectorRadius in reached)
                    extreme[sectorRadius.Key] = extreme[sectorRadius.Key].HasValue && (partIsSocket ? extreme[sectorRadius.Key] < sectorRadius.Value : extreme[sectorRadius.Key] > sectorRadius.Value)
                        ? extreme[sectorRadius.Key] : sectorRadius.Value;
            }
            return RetVal.OK;
        }

        /// <summary>Whether the ray from the point along the direction meets one of the mesh's triangles (not at the point itself).</summary>
        private static unsafe bool RayHitsMesh(Vec3[] vertices, IMesh* mesh, Vec3 origin, Vec3 direction)
        {
            const double eps = 1e-9;
            for (int i = 0; i < mesh->TriangleCount; i++)
            {
                Vec3 a = vertices[mesh->Triangles[3 * i]], b = vertices[mesh->Triangles[3 * i + 1]], c = vertices[mesh->Triangles[3 * i + 2]];
                Vec3 e1 = b - a, e2 = c - a;
                Vec3 p = direction.Cross(e2);
                double det = e1.Dot(p);
                if (Math.Abs(det) < eps)
                    continue;
                Vec3 s = origin - a;
                double bu = s.Dot(p) / det;
                Vec3 q = s.Cross(e1);
                double bv = direction.Dot(q) / det;
                double t = e2.Dot(q) / det;
                if (bu >= -eps && bv >= -eps && bu + bv <= 1 + eps && t > 1e-6)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// For a premilled abutment (the implant's configuration contains a premill), takes out of
        /// the tooth's abutment the triangles outside the premill's largest shape (its bounding box),
        /// which cannot be milled from the blank.
        /// </summary>
        public static unsafe void AdjustPremillCollisionShapeToRemoveInvalidPartsFromCADIfNecessary(Tooth t)
        {
            ToothPart maxShape = t[ToothPartType.PremillMaxShape];
            ToothPart abutment = t[ToothPartType.Abutment];
            if (t.ImplantConfig == null || !t.ImplantConfig.SelectedContainsPremill || maxShape == null || abutment?.GetMesh() == null)
                return;
            Vec3[] box = maxShape.GetVerticesInWorld();
            if (box.Length == 0)
                return;
            Vec3 min = new Vec3(box.Min(v => v.x), box.Min(v => v.y), box.Min(v => v.z));
            Vec3 max = new Vec3(box.Max(v => v.x), box.Max(v => v.y), box.Max(v => v.z));
            FilterTriangles(abutment, p => p.x >= min.x && p.y >= min.y && p.z >= min.z && p.x <= max.x && p.y <= max.y && p.z <= max.z, true, null);
        }
    }
}
