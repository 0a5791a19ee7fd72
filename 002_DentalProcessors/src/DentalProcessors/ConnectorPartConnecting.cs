/*
 * The making and measuring of a connector, which no file declared: the connector joins the parts of two teeth
 * (GetToothPartToBeConnected) and is held by both teeth. Its shape is a tube from the centre on the first part
 * to the centre on the second (each guessed on the part's side that faces the other tooth), with an elliptic
 * cross-section of the connector's width and height (or of its area); a tooth-to-tooth connection has no shape
 * of its own (the parts touch). Its size is measured on cross-sections between the two centres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBase;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public unsafe partial class ConnectorPart
    {
        /// <summary>The corners of the connector's cross-section.</summary>
        const int ConnectorProfileCorners = 16;

        /// <summary>
        /// The connector between the two teeth, held by both; with createMeshByCallingUpdateNow its shape is made at
        /// once. insideConnectorProcessorControl: the connector step's control drives it (its backups are kept there).
        /// </summary>
        public ConnectorPart(Scene scene, Tooth t1, Tooth t2, bool createMeshByCallingUpdateNow, AsyncOperationWatchDog watchDog, bool insideConnectorProcessorControl)
            : base(ToothPartType.Connector, scene)
        {
            m_tooth1 = t1;
            m_tooth2 = t2;
            m_part1 = GetToothPartToBeConnected(t1);
            m_part2 = GetToothPartToBeConnected(t2);
            m_Center1 = m_Center2 = Vec3.NaN;
            m_BeltCenterOffset = Vec3.Zero;
            _insideConnectorProcessorControl = insideConnectorProcessorControl;
            isToothToTooth = IsToothToToothOn(t1, t2);
            Name = "Connector " + t1.ToothNumber + "-" + t2.ToothNumber;
            InitToothToToothSettings();
            OnApplyTransformationToMesh += con_OnApplyTransformationToMesh;
            t1.AddPart(this);
            t2.AddPart(this);
            RegisterMeshModifiedEvents();
            if (createMeshByCallingUpdateNow)
                UpdateConnector(true, true, true, watchDog);
        }

        /// <summary>
        /// Makes the connector's shape again from its parts: with resetCenterPoints (or a centre not known) both
        /// centres are guessed anew, else they go along with their parts; a connector the user changed is only made again with evenIfModifiedByUser. The
        /// update events are raised before and after with raiseUpdateEvents. A connector that cannot be made (a part
        /// missing, no shape) is marked bad.
        /// </summary>
        public void UpdateConnector(bool resetCenterPoints, bool raiseUpdateEvents, bool evenIfModifiedByUser, AsyncOperationWatchDog watchDog)
        {
            if (IsDisposedViewerObject || ConnectorMarkedForDelete || (ModifiedByUser && !evenIfModifiedByUser && TriangleCount > 0))
                return;
            if (watchDog != null && watchDog.CancellationPending)
                throw new UserBreakException();
            if (raiseUpdateEvents)
                RaiseOnConnectorPartUpdateEvent(true);
            UpdateToothPartToBeConnectedIfMissing(false);
            if (m_part1 == null || m_part2 == null || m_part1.VertexCount == 0 || m_part2.VertexCount == 0)
            {
                ClearMesh();
                IsBadConnector = true;
            }
            else if (isToothToTooth)
                IsBadConnector = !createToothToToothConnectorDummy(watchDog);
            else
            {
                Matrix4? moved1 = MovedSinceLastUpdate(m_part1, 1), moved2 = MovedSinceLastUpdate(m_part2, 2);
                if (resetCenterPoints || m_Center1.isNaN_Or_Infinity || m_Center2.isNaN_Or_Infinity)
                    ResetCenterPoints(true);
                else if (moved1.HasValue && moved2.HasValue)
                {
                    // The centres kept go along with their parts, as these moved since the last update.
                    m_Center1 = moved1.Value.Mult(m_Center1);
                    m_Center2 = moved2.Value.Mult(m_Center2);
                }
                Vec3 up = DetermineAxisTopFromTeeth();
                double width = ConnectorWidth, height = ConnectorHeight;
                if (ConnectorSizeType == ConnectorSizeType.AreaOnly || !(width > 0) || !(height > 0))
                {
                    double area = ConnectorArea;
                    // Without a size the connector is half as high as the lower of its parts.
                    width = height = area > 0 ? 2 * Math.Sqrt(area / Math.PI) : 0.5 * Math.Min(m_part1.GetSizeInDirection(up), m_part2.GetSizeInDirection(up));
                }
                Vec3 c1 = m_Center1 + m_BeltCenterOffset, c2 = m_Center2 + m_BeltCenterOffset;
                if (c1.isNaN_Or_Infinity || c2.isNaN_Or_Infinity || c1.distanceTo(c2) == 0 || !(width > 0))
                {
                    ClearMesh();
                    IsBadConnector = true;
                }
                else
                {
                    SetMesh(CreateTubeMesh(c1, c2, up, width, height));
                    MatrixToWorld = Matrix4.Identity;
                    SetMeshData_Point("ConnectorPart_Center1OfLastUpdate", c1, false);
                    SetMeshData_Point("ConnectorPart_Center2OfLastUpdate", c2, false);
                    SetMeshData_Direction("ConnectorPart_ConnectorDirectionOfLastUpdate", (c2 - c1).GetNormalized(), false, true);
                    IsBadConnector = false;
                }
            }
            if (raiseUpdateEvents)
                RaiseOnConnectorPartUpdateEvent(false);
        }

        static readonly Vec3[] WorldFrame = { Vec3.Zero, new Vec3(1, 0, 0), new Vec3(0, 1, 0), new Vec3(0, 0, 1) };

        /// <summary>
        /// How the part (the connector's end 1 or 2) moved since the last update, null before the first: the world's
        /// origin and axes, kept anew with the part's mesh at each update, go along with the part's moves and stay where
        /// they are when a move is baked into its mesh.
        /// </summary>
        Matrix4? MovedSinceLastUpdate(ToothPart part, int end)
        {
            string key = Name + " ConnectorPart_Part" + end + "WorldFrameOfLastUpdate";
            Vec3?[] p = WorldFrame.Select((_, i) => part.GetMeshData_Point(key + i, true)).ToArray();
            for (int i = 0; i < WorldFrame.Length; i++)
                part.SetMeshData_Point(key + i, WorldFrame[i], true);
            return p.Any(v => !v.HasValue) ? (Matrix4?)null : Matrix4.TransformationToCoordinateSystem(p[1].Value - p[0].Value, p[2].Value - p[0].Value, p[3].Value - p[0].Value, p[0].Value);
        }

        /// <summary>
        /// A tube from c1 to c2 with an elliptic cross-section (height along up, width across), closed at both ends.
        /// </summary>
        static IMesh* CreateTubeMesh(Vec3 c1, Vec3 c2, Vec3 up, double width, double height)
        {
            Vec3 direction = (c2 - c1).GetNormalized();
            Vec3 top = up.GetOrthogonalized(direction);
            top = top.isZeroVector || top.isNaN_Or_Infinity ? direction.GetOrthogonalVector().GetNormalized() : top.GetNormalized();
            Vec3 side = direction.Cross(top);
            int n = ConnectorProfileCorners;
            IMesh* mesh = IMesh.Create(2 * n + 2, 4 * n);
            for (int ring = 0; ring < 2; ring++)
                for (int i = 0; i < n; i++)
                {
                    double a = 2 * Math.PI * i / n;
                    mesh->SetVertex(ring * n + i, (ring == 0 ? c1 : c2) + side * (0.5 * width * Math.Cos(a)) + top * (0.5 * height * Math.Sin(a)));
                }
            mesh->SetVertex(2 * n, c1);
            mesh->SetVertex(2 * n + 1, c2);
            int k = 0;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                foreach (int corner in new[] { i, j, n + j, i, n + j, n + i, 2 * n, j, i, 2 * n + 1, n + i, n + j })
                    mesh->Triangles[k++] = corner;
            }
            return mesh;
        }

        /// <summary>
        /// Where the connector meets the part: the middle of the part's vertices within a tenth of its extent of the
        /// farthest one towards the other tooth. dir tells where the
        /// tooth lies seen from the other (Distal: the other is its mesial neighbour, so the contact is on its mesial
        /// side), along the tooth's mesial axis; without that axis towards the other part's centre. NaN without a part.
        /// </summary>
        public Vec3 GuessCenter(ToothPart part, Tooth tooth, ToothDir dir)
        {
            if (part == null || part.VertexCount == 0)
                return Vec3.NaN;
            Vec3 towards = dir == ToothDir.Distal ? tooth.AxisMesial : -tooth.AxisMesial;
            if (towards.isNaN_Or_Infinity || towards.isZeroVector)
            {
                ToothPart other = ReferenceEquals(part, m_part1) ? m_part2 : m_part1;
                if (other == null || other.VertexCount == 0)
                    return Vec3.NaN;
                towards = other.GetCenter() - part.GetCenter();
            }
            Vec3 d = towards.GetNormalized();
            Vec3[] vertices = part.GetVerticesInWorld();
            double max = vertices.Max(v => v.Dot(d)), extent = max - vertices.Min(v => v.Dot(d));
            Vec3[] front = vertices.Where(v => v.Dot(d) >= max - 0.1 * extent).ToArray();
            return front.Aggregate(Vec3.Zero, (a, b) => a + b) / front.Length;
        }

        /// <summary>
        /// The size of the object's cross-section in the plane through the point with the normal: the points where its
        /// triangles' edges cross the plane within reach of the point give the width (across up) and height (along
        /// up); the area is that of the ellipse of that width and height. False when the plane misses the object there.
        /// </summary>
        internal static bool MeasureCrossSection(ViewerObject obj, Vec3 point, Vec3 normal, Vec3 up, double reach, out ConnectorSize size)
        {
            size = new ConnectorSize { minArea = double.NaN, minWidth = double.NaN, minHeight = double.NaN, attachmentDistance = double.NaN };
            IMesh* mesh = obj.GetMesh();
            if (mesh == null)
                return false;
            Vec3 side = normal.Cross(up).GetNormalized();
            Matrix4 toWorld = obj.MatrixToWorld;
            double minUp = double.MaxValue, maxUp = double.MinValue, minSide = double.MaxValue, maxSide = double.MinValue;
            for (int t = 0; t < mesh->TriangleCount; t++)
                for (int e = 0; e < 3; e++)
                {
                    Vec3 a = toWorld * mesh->GetVertex(mesh->Triangles[3 * t + e]), b = toWorld * mesh->GetVertex(mesh->Triangles[3 * t + (e + 1) % 3]);
                    double da = (a - point).Dot(normal), db = (b - point).Dot(normal);
                    if ((da > 0) == (db > 0) || da == db)
                        continue;
                    Vec3 cut = a + (b - a) * (da / (da - db));
                    if (cut.distanceTo(point) > reach)
                        continue;
                    double u = (cut - point).Dot(up), s = (cut - point).Dot(side);
                    minUp = Math.Min(minUp, u); maxUp = Math.Max(maxUp, u);
                    minSide = Math.Min(minSide, s); maxSide = Math.Max(maxSide, s);
                }
            if (minUp > maxUp)
                return false;
            size.minHeight = maxUp - minUp;
            size.minWidth = maxSide - minSide;
            size.minArea = Math.PI / 4 * size.minWidth * size.minHeight;
            return true;
        }

        /// <summary>
        /// The smallest cross-section of the object between the two centres (the flags are not used here): sampled
        /// in the middles of eleven equal pieces of the way (never at a centre, where the connector ends), leaving out
        /// the ends within maxOverrunThreshold of a centre (where the connector runs into the teeth) when the
        /// connector is longer than twice that. attachmentDistance is the centres' distance. All NaN when nothing
        /// could be measured.
        /// </summary>
        static ConnectorSize MeasureSmallestCrossSection(ViewerObject obj, Vec3 c1, Vec3 c2, Vec3 up, double maxOverrunThreshold)
        {
            var smallest = new ConnectorSize { minArea = double.NaN, minWidth = double.NaN, minHeight = double.NaN, attachmentDistance = c1.distanceTo(c2) };
            if (c1.isNaN_Or_Infinity || c2.isNaN_Or_Infinity || !(smallest.attachmentDistance > 0))
                return smallest;
            Vec3 direction = (c2 - c1).GetNormalized();
            double skip = smallest.attachmentDistance > 2 * maxOverrunThreshold ? maxOverrunThreshold : 0.0;
            double reach = Math.Max(obj.GetSizeInDirection(up), obj.GetSizeInDirection(direction.Cross(up)));
            for (int i = 0; i <= 10; i++)
            {
                double along = skip + (smallest.attachmentDistance - 2 * skip) * (i + 0.5) / 11.0;
                ConnectorSize size;
                if (!MeasureCrossSection(obj, c1 + direction * along, direction, up.GetOrthogonalized(direction).GetNormalized(), reach, out size))
                    continue;
                if (!(size.minArea >= smallest.minArea))
                    smallest.minArea = size.minArea;
                if (!(size.minWidth >= smallest.minWidth))
                    smallest.minWidth = size.minWidth;
                if (!(size.minHeight >= smallest.minHeight))
                    smallest.minHeight = size.minHeight;
            }
            return smallest;
        }

        void StoreConnectorSizeReached(ConnectorSize size)
        {
            SetMeshData_Double("ConnectorPart_ConnectorSizeReachedDist", size.attachmentDistance);
            SetMeshData_Double("ConnectorPart_ConnectorSizeReachedArea", size.minArea);
            SetMeshData_Double("ConnectorPart_ConnectorSizeReachedHeight", size.minHeight);
            SetMeshData_Double("ConnectorPart_ConnectorSizeReachedWidth", size.minWidth);
        }

        /// <summary>
        /// The connector's smallest cross-section between the centres of its last update (kept as the size reached);
        /// with visualizeAsTexture the thickness texture ("BridgeConnectorThickness", from too thin to thick enough)
        /// is set in the thickness slot.
        /// </summary>
        ConnectorSize _CalculateThickness(bool visualizeAsTexture, double maxOverrunThreshold, long flags)
        {
            ConnectorSize size = MeasureSmallestCrossSection(this, Center1OfLastUpdate, Center2OfLastUpdate, DetermineAxisTopFromTeeth(), maxOverrunThreshold);
            StoreConnectorSizeReached(size);
            if (visualizeAsTexture)
            {
                ITexture texture = ITexture.CreateFalseColorTexture1D(Viewer, true, System.Drawing.Color.Red, System.Drawing.Color.Green, 8, true);
                texture.Name = "BridgeConnectorThickness";
                SetTexture((int)VisualizationTextureSlot.Thickness, true, texture);
            }
            return size;
        }

        /// <summary>
        /// Measures each connector of the merged part's teeth on the merged part (between the centres of the
        /// connector's last update); GetConnectorSizeOnMerged gives the result.
        /// </summary>
        public static void CalculateConnectorThicknessOfMergedpart(ToothPart merged)
        {
            if (merged == null || merged.VertexCount == 0)
                return;
            foreach (ConnectorPart connector in merged.Teeth.SelectMany(t => t.GetAllPartsByType(ToothPartType.Connector)).OfType<ConnectorPart>().Distinct().ToList())
                connector.m_SizeOnMerged = MeasureSmallestCrossSection(merged, connector.Center1OfLastUpdate, connector.Center2OfLastUpdate, connector.DetermineAxisTopFromTeeth(), connector.CalculateThicknessDefaultOverrunThreshold);
        }

        /// <summary>
        /// A tooth-to-tooth connection: the connector keeps no shape of its own; it holds when the two parts come within
        /// the largest distance between teeth the setting allows. The size reached is that of the joint: the smaller of
        /// the two parts' cross-sections across the line between their centres, in the middle of their overlap along it
        /// where they overlap, else at each part's front (cut facing into the part, so that a face there counts).
        /// </summary>
        public bool createToothToToothConnectorDummy(AsyncOperationWatchDog watchDog)
        {
            if (watchDog != null && watchDog.CancellationPending)
                throw new UserBreakException();
            ClearMesh();
            if (m_part1 == null || m_part2 == null || m_part1.VertexCount == 0 || m_part2.VertexCount == 0)
                return false;
            ObjectPartInfo contact = m_part1.findNearestPoint(m_part2, Config.ApplicationSettings.BridgeConnectorToothToToothMaxDistanceBetweenTeeth);
            if (contact == null)
                return false;
            Vec3 center1 = m_part1.GetCenter(), direction = (m_part2.GetCenter() - center1).GetNormalized();
            Vec3 up = DetermineAxisTopFromTeeth().GetOrthogonalized(direction).GetNormalized();
            double reach = new[] { up, direction.Cross(up) }.Max(d => Math.Max(m_part1.GetSizeInDirection(d), m_part2.GetSizeInDirection(d)));
            ConnectorSize size1, size2;
            double front1 = m_part1.GetVerticesInWorld().Max(v => (v - center1).Dot(direction)), front2 = m_part2.GetVerticesInWorld().Min(v => (v - center1).Dot(direction));
            bool measured1 = MeasureCrossSection(m_part1, center1 + direction * Math.Min(front1, (front1 + front2) / 2), -direction, up, reach, out size1);
            bool measured2 = MeasureCrossSection(m_part2, center1 + direction * Math.Max(front2, (front1 + front2) / 2), direction, up, reach, out size2);
            ConnectorSize size = !measured2 || (measured1 && size1.minArea <= size2.minArea) ? size1 : size2;
            size.attachmentDistance = 0;
            StoreConnectorSizeReached(size);
            return true;
        }

        /// <summary>The diameter of the cutter that mills the bottom of the bridge: the smaller of the two teeth's (NaN when neither has one).</summary>
        public static double GetMillingCompensationOnBottomMillingDiameterParameter(Tooth t1, Tooth t2)
        {
            double d1 = t1 == null ? double.NaN : t1.GetConstructionParam(ConstructionParam.MillingCutterDiameter, false);
            double d2 = t2 == null ? double.NaN : t2.GetConstructionParam(ConstructionParam.MillingCutterDiameter, false);
            return double.IsNaN(d1) ? d2 : double.IsNaN(d2) ? d1 : Math.Min(d1, d2);
        }

        /// <summary>
        /// The mesh of both parts' bottoms that the bottom milling compensation keeps free (with the current connector
        /// when one is given to include). The compensation of the cutter's reach is the kernel's; here it is the parts'
        /// meshes joined as they are (world coordinates). Null when the parts have no mesh.
        /// </summary>
        public ViewerObject CreateBottomMillingCompensationMeshDirectWithoutUsingCache(Tooth t1, ToothPart p1, Tooth t2, ToothPart p2, ConnectorPart optionalConnectorPartToInclude, double skipStandardSmoothingOfInvalidNormalsBeforeUndercut, Vec3 centerTop, double millingDiameter, double thickness, double maxUndercut, bool bottom1, bool bottom2, string objectNameForDebugging, bool showDebugInfo, bool keepDebugObjects, AsyncOperationWatchDog watchDog)
        {
            List<ViewerObject> sources = new List<ViewerObject> { p1, p2, optionalConnectorPartToInclude }.FindAll(o => o != null && o.VertexCount > 0);
            if (sources.Count == 0)
                return null;
            IMesh* mesh = IMesh.Create(sources.Sum(o => o.VertexCount), sources.Sum(o => o.TriangleCount));
            int vertices = 0, triangles = 0;
            foreach (ViewerObject source in sources)
            {
                IMesh* from = source.GetMesh();
                for (int i = 0; i < from->VertexCount; i++)
                    mesh->SetVertex(vertices + i, source.MatrixToWorld * from->GetVertex(i));
                for (int i = 0; i < 3 * from->TriangleCount; i++)
                    mesh->Triangles[3 * triangles + i] = vertices + from->Triangles[i];
                vertices += from->VertexCount;
                triangles += from->TriangleCount;
            }
            var compensation = new ViewerObject();
            compensation.SetMesh(mesh);
            compensation.Name = objectNameForDebugging + " bottom milling compensation";
            return compensation;
        }
    }
}
