/*
 * The tooth model loading's own placement: loading a library model from its file, setting it where the library's
 * tooth bow puts it, registering the bow onto existing teeth or earlier models, placing models between the contact
 * points of their neighbours, and the helpers these use (contact points, scale limits, the cervical mark, mirroring
 * a model to the other side, the premanufactured model following the library model, the pre-reduced part).
 *
 * Conventions: a library model's mesh is in its library coordinates (z occlusal, x mesial); the bow's matrix of a
 * tooth carries them into the jaw. Matrices apply left to right (A * B: A first).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class LoadToothmodelProcessor
    {
        /// <summary>The base of a loading step that places single teeth (the flag says so); it starts as the plain loading does.</summary>
        protected LoadToothmodelProcessor(bool placesSingleTeeth) : this()
        {
            PlacesSingleTeeth = placesSingleTeeth;
        }

        /// <summary>Whether the step places single teeth (set by the derived single tooth steps).</summary>
        protected bool PlacesSingleTeeth { get; }

        /// <summary>The secondary viewers (the D3D interops added) follow the viewer's view: they draw nothing here.</summary>
        protected void OnViewerDrawingViewChanged(Viewer viewer)
        {
        }

        /// <summary>
        /// Loads a library model: a part of the type with the file's mesh, its initial matrix the identity (a plain
        /// library load), its axes those of the library (z occlusal, x mesial). A certified library file needs its
        /// licence activation (mesh data IsConfidentialActivatedFlags 0x81): without it, or when the licence forbids the
        /// mesh, the library counts as locked (ToothLibraryLockedException). A missing file throws FileNotFoundException;
        /// an empty mesh gives null.
        /// </summary>
        public static ToothPart LoadLibraryModelFromFile(ToothPartType type, Scene scene, string fileName, int toothNumber)
        {
            if (string.IsNullOrWhiteSpace(fileName) || !System.IO.File.Exists(fileName))
                throw new System.IO.FileNotFoundException(fileName);
            var part = new ToothPart(type, scene, fileName);
            string ext = System.IO.Path.GetExtension(fileName).ToLowerInvariant();
            if (part.IsMeshForbiddenToBeUsedForLibraryPurposesBecauseOfLicenseIssues ||
                ((ext.EndsWith(".csdfa") || ext.EndsWith(".lcsdfa")) && part.GetMeshData_Int("IsConfidentialActivatedFlags") != 0x81))
            {
                part.Dispose();
                throw new ToothLibraryLockedException(fileName);
            }
            if (part.TriangleCount == 0)
            {
                part.Dispose();
                return null;
            }
            part.FileName = fileName;
            part.SetMeshData_Matrix4("ToothModelInitialMatrix", Matrix4.Identity);
            part.SetMeshData_Int("ToothModelLoadedForToothNumber", toothNumber);
            part.AxisOcclusal = part.MatrixToWorld.MultDirMatrix(Vec3.AxisZ).GetNormalized();
            part.AxisMesial = part.MatrixToWorld.MultDirMatrix(Vec3.AxisX).GetNormalized();
            part.HashFromFileOnLoad_StoreNow(fileName);
            return part;
        }

        /// <summary>
        /// Sets the library model where the bow puts the tooth (the bow's matrix of the tooth number; the model's
        /// library coordinates carried into the jaw) and gives the part, and a tooth without axes, the bow's axes. A
        /// part the user selected (from another tooth) keeps its placement; without a bow or a bow entry for the tooth
        /// nothing changes.
        /// </summary>
        public static void PlaceBowModel(ToothPart p, Tooth t, ToothBow bow, bool isSelectedPart)
        {
            if (p == null || t == null || bow == null || isSelectedPart)
                return;
            ModelTooth entry = bow.ModelTeeth.Find(m => m.Number == t.ToothNumber);
            if (entry == null)
                return;
            Matrix4 initial = p.GetMeshData_Matrix4("ToothModelInitialMatrix") ?? Matrix4.Identity;
            p.MatrixToWorld = initial * entry.Placement;
            p.AxisOcclusal = entry.Placement.MultDirMatrix(Vec3.AxisZ).GetNormalized();
            p.AxisMesial = entry.Placement.MultDirMatrix(Vec3.AxisX).GetNormalized();
            if (t.AxisOcclusal.isNaN_Or_Infinity)
                t.AxisOcclusal = p.AxisOcclusal;
            if (t.AxisMesial.isNaN_Or_Infinity)
                t.AxisMesial = p.AxisMesial;
        }

        /// <summary>Moves the part and turns its axes with it (the motion applied after its placement).</summary>
        protected static void ApplyMotion(ToothPart p, Matrix4 motion)
        {
            if (p == null)
                return;
            Vec3 occlusal = p.AxisOcclusal, mesial = p.AxisMesial;
            p.MatrixToWorld = p.MatrixToWorld * motion;
            p.AxisOcclusal = motion.MultDirMatrix(occlusal).GetNormalized();
            p.AxisMesial = motion.MultDirMatrix(mesial).GetNormalized();
        }

        /// <summary>The library models of the teeth (those that have one).</summary>
        private List<ToothPart> LibraryModelsOf(List<Tooth> teeth)
        {
            return teeth.Select(GetLibraryModel).Where(m => m != null).ToList();
        }

        /// <summary>
        /// Turns the teeth's library models upside down together (half a turn about their common mesial axis through
        /// their common centre), for scans whose occlusal direction points down; the teeth's axes turn with them.
        /// </summary>
        protected void FlipBow(List<Tooth> teeth)
        {
            List<ToothPart> models = LibraryModelsOf(teeth);
            if (models.Count == 0)
                return;
            Vec3 center = Vec3.Zero, mesial = Vec3.Zero;
            foreach (ToothPart m in models)
            {
                center += m.GetCenter();
                mesial += m.AxisMesial;
            }
            center /= models.Count;
            if (mesial.GetLength() < 1e-9)
                mesial = Vec3.AxisX;
            Matrix4 flip = Matrix4.Rotation(mesial, Math.PI, center);
            foreach (ToothPart m in models)
                ApplyMotion(m, flip);
            foreach (Tooth t in teeth)
            {
                if (!t.AxisOcclusal.isNaN_Or_Infinity)
                    t.AxisOcclusal = flip.MultDirMatrix(t.AxisOcclusal).GetNormalized();
                if (!t.AxisMesial.isNaN_Or_Infinity)
                    t.AxisMesial = flip.MultDirMatrix(t.AxisMesial).GetNormalized();
            }
            GC.KeepAlive(this);
        }

        /// <summary>Moves the models of the teeth by the motion, the teeth's axes with them, and keeps it as the bow's registration of their jaw.</summary>
        protected void MoveBow(List<Tooth> teeth, Matrix4 motion)
        {
            foreach (ToothPart m in LibraryModelsOf(teeth))
                ApplyMotion(m, motion);
            foreach (Tooth t in teeth)
            {
                if (!t.AxisOcclusal.isNaN_Or_Infinity)
                    t.AxisOcclusal = motion.MultDirMatrix(t.AxisOcclusal).GetNormalized();
                if (!t.AxisMesial.isNaN_Or_Infinity)
                    t.AxisMesial = motion.MultDirMatrix(t.AxisMesial).GetNormalized();
            }
            if (teeth.Count > 0 && teeth[0].Quadrant <= 2)
                ToothBowMatrixUpperAfterRegistration = (ToothBowMatrixUpperAfterRegistration ?? Matrix4.Identity) * motion;
            else if (teeth.Count > 0)
                ToothBowMatrixLowerAfterRegistration = (ToothBowMatrixLowerAfterRegistration ?? Matrix4.Identity) * motion;
        }

        /// <summary>The bow of the jaw of the tooth (as PlaceBowModel loaded it), or null.</summary>
        private ToothBow BowOf(Tooth t)
        {
            return t.Quadrant <= 2 ? m_UpperToothBow : m_LowerToothBow;
        }

        /// <summary>
        /// Registers the bow onto the teeth of the jaw that are there already (teeth with an anatomic part, not among
        /// the teeth loaded now): the bow's positions of those tooth numbers (the origin of their library coordinates)
        /// are carried onto the centres of the existing parts, rigidly, and the loaded models move with the bow. Pack
        /// to arch models (multidie) need the existing teeth of both sides of the row; otherwise one existing tooth is
        /// enough. False when there are none (or no bow).
        /// </summary>
        protected bool RegisterBowWithExistingTeeth(List<Tooth> teeth, bool allTeethArePackToArchModels)
        {
            if (teeth == null || teeth.Count == 0 || teeth[0].Jaw == null)
                return false;
            ToothBow bow = BowOf(teeth[0]);
            if (bow == null)
                return false;
            var from = new List<Vec3>();
            var to = new List<Vec3>();
            bool upper = teeth[0].Quadrant <= 2;
            foreach (Tooth e in teeth[0].Jaw.Teeth)
            {
                if (teeth.Contains(e) || !Tooth.ValidToothNumber(e.ToothNumber) || (e.Quadrant <= 2) != upper)
                    continue;
                ToothPart existing = e.GetPartByType(ToothPartTypeCollection.AnatomicParts);
                ModelTooth entry = bow.ModelTeeth.Find(m => m.Number == e.ToothNumber);
                if (existing == null || entry == null)
                    continue;
                from.Add(entry.Placement.Mult(Vec3.Zero));
                to.Add(existing.GetCenter());
            }
            if (from.Count == 0)
                return false;
            if (allTeethArePackToArchModels && from.Count < 2)
                return false;
            Matrix4? motion = RigidPointFit.Fit(from, to);
            if (motion == null)
                return false;
            MoveBow(teeth, motion.Value);
            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// Registers the loaded models onto the teeth's earlier models (those the loading kept, GetPreviousToothModel):
        /// the centres of the new models are carried rigidly onto those of the earlier ones. False when no tooth has one.
        /// </summary>
        protected bool RegisterBowWithPreviouslyLoadedTeeth(List<Tooth> teeth)
        {
            var from = new List<Vec3>();
            var to = new List<Vec3>();
            foreach (Tooth t in teeth ?? new List<Tooth>())
            {
                ToothPart model = GetLibraryModel(t);
                ToothPart previous = GetPreviousToothModel(t, false);
                if (model == null || previous == null || ReferenceEquals(model, previous))
                    continue;
                from.Add(model.GetCenter());
                to.Add(previous.GetCenter());
            }
            Matrix4? motion = RigidPointFit.Fit(from, to);
            if (motion == null)
                return false;
            MoveBow(teeth, motion.Value);
            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// The world direction of the side of the part: Mesial along its mesial axis, Distal against it; Right and Left
        /// are the patient's sides (the distal side is the patient's right in quadrants 1 and 4, the left in 2 and 3).
        /// </summary>
        protected static Vec3 DirectionOf(ToothDir dir, ToothPart p)
        {
            Vec3 mesial = p.AxisMesial;
            if (mesial.isNaN_Or_Infinity || mesial.GetLength() < 1e-9)
                mesial = p.Tooth?.AxisMesial ?? Vec3.AxisX;
            mesial = mesial.GetNormalized();
            int quadrant = p.Tooth?.Quadrant ?? 1;
            bool distalIsPatientsRight = quadrant == 1 || quadrant == 4;
            switch (dir)
            {
                case ToothDir.Mesial: return mesial;
                case ToothDir.Distal: return -mesial;
                case ToothDir.Right: return distalIsPatientsRight ? -mesial : mesial;
                default: return distalIsPatientsRight ? mesial : -mesial;
            }
        }

        /// <summary>The contact point of the part on the side: its vertex farthest out in that direction (world); NaN without a mesh.</summary>
        protected Vec3 GetContactPoint(ToothDir dir, ToothPart p)
        {
            GC.KeepAlive(this);
            return ExtremePoint(p, DirectionOf(dir, p));
        }

        /// <summary>The part's vertex farthest out along the direction (world coordinates); NaN without vertices.</summary>
        protected static Vec3 ExtremePoint(ToothPart p, Vec3 direction)
        {
            if (p == null || p.VertexCount == 0)
                return Vec3.NaN;
            Vec3 best = Vec3.NaN;
            double bestValue = double.NegativeInfinity;
            foreach (Vec3 v in p.GetVerticesInWorld())
            {
                double value = v.Dot(direction);
                if (value > bestValue)
                {
                    bestValue = value;
                    best = v;
                }
            }
            return best;
        }

        /// <summary>
        /// The factor the part may be scaled by: the wanted one within [1 / max, max] (max at least 1); limited tells
        /// whether it was cut. A non-finite wish gives 1.
        /// </summary>
        public static double GetValidScaleFactor(int placementStep, ToothPart p, double desiredScaleFactor, ref bool limited, double maxScaleFactor)
        {
            limited = false;
            if (double.IsNaN(desiredScaleFactor) || double.IsInfinity(desiredScaleFactor) || desiredScaleFactor <= 0)
            {
                limited = true;
                return 1;
            }
            double max = maxScaleFactor >= 1 ? maxScaleFactor : (maxScaleFactor > 0 ? 1 / maxScaleFactor : 1);
            if (desiredScaleFactor > max)
            {
                limited = true;
                return max;
            }
            if (desiredScaleFactor < 1 / max)
            {
                limited = true;
                return 1 / max;
            }
            return desiredScaleFactor;
        }

        /// <summary>
        /// Places the part between the two contact points: its own contact points (mesial and distal; the one nearer the
        /// left point goes there) are turned onto the line between them, its middle onto their middle, and, when scaling
        /// is allowed, it is scaled (within the limit) to the gap's width. Returns the motion applied; the identity when
        /// a point or the part's contact points are missing.
        /// </summary>
        public Matrix4 PlaceBetweenContactPoints(ToothPart p, Vec3 left, Vec3 right, double maxScale, bool allowScaling)
        {
            if (p == null || left.isNaN_Or_Infinity || right.isNaN_Or_Infinity)
                return Matrix4.Identity;
            Vec3 a = GetContactPoint(ToothDir.Mesial, p), b = GetContactPoint(ToothDir.Distal, p);
            if (a.isNaN_Or_Infinity || b.isNaN_Or_Infinity)
                return Matrix4.Identity;
            if (a.distanceTo(left) + b.distanceTo(right) > a.distanceTo(right) + b.distanceTo(left))
            {
                Vec3 swap = a;
                a = b;
                b = swap;
            }
            Vec3 from = b - a, to = right - left;
            if (from.GetLength() < 1e-9 || to.GetLength() < 1e-9)
                return Matrix4.Identity;
            Vec3 middle = (a + b) / 2, target = (left + right) / 2;
            double scale = 1;
            if (allowScaling)
            {
                bool limited = false;
                scale = GetValidScaleFactor(0, p, to.GetLength() / from.GetLength(), ref limited, maxScale);
            }
            Matrix4 motion = Matrix4.Scaling(scale, middle) * Matrix4.Rotation(from, to, middle) * Matrix4.Translation(target - middle);
            ApplyMotion(p, motion);
            GC.KeepAlive(this);
            return motion;
        }

        /// <summary>
        /// Places the models of a row of teeth into the gap between their neighbours: the contact points of the teeth
        /// next to the row (with anatomic parts) that face it bound the gap, which is shared among the models by their
        /// widths; each is placed in its share (scaled when asked). Nothing changes when the row lacks a neighbour on
        /// either side. The last flag asks to keep the models' heights (the gap's points are taken at the height of
        /// each model's own contact points).
        /// </summary>
        protected void InterpolateAndPlaceBetweenContactPoints(List<Tooth> teeth, bool allowScaling, bool keepHeights)
        {
            if (teeth == null || teeth.Count == 0 || teeth[0].Jaw == null)
                return;
            var row = teeth.Where(t => Tooth.ValidToothNumber(t.ToothNumber)).OrderBy(t => Tooth.ArchPosition(t.ToothNumber)).ToList();
            List<ToothPart> models = row.Select(GetLibraryModel).ToList();
            if (row.Count == 0 || models.Any(m => m == null))
                return;
            List<Tooth> jawRow = row[0].Jaw.TeethSortedAlongJaw.Where(t => (t.Quadrant <= 2) == (row[0].Quadrant <= 2)).ToList();
            int first = jawRow.IndexOf(row[0]), last = jawRow.IndexOf(row[row.Count - 1]);
            if (first <= 0 || last < 0 || last >= jawRow.Count - 1)
                return;
            ToothPart before = jawRow[first - 1].GetPartByType(ToothPartTypeCollection.AnatomicParts);
            ToothPart after = jawRow[last + 1].GetPartByType(ToothPartTypeCollection.AnatomicParts);
            if (before == null || after == null)
                return;
            Vec3 rowStart = models[0].GetCenter(), rowEnd = models[models.Count - 1].GetCenter();
            Vec3 left = NearerContactPoint(before, rowStart), right = NearerContactPoint(after, rowEnd);
            if (left.isNaN_Or_Infinity || right.isNaN_Or_Infinity)
                return;
            List<double> widths = models.Select(m => GetContactPoint(ToothDir.Mesial, m).distanceTo(GetContactPoint(ToothDir.Distal, m))).ToList();
            double total = widths.Sum();
            if (!(total > 0))
                return;
            double done = 0;
            double maxScale = DentalData.Config.ApplicationSettings.ToothMaxRelativeScaleFactor;
            for (int i = 0; i < models.Count; i++)
            {
                Vec3 l = left + (right - left) * (done / total);
                done += widths[i];
                Vec3 r = left + (right - left) * (done / total);
                if (keepHeights)
                {
                    Vec3 occlusal = models[i].AxisOcclusal.GetNormalized();
                    double height = (GetContactPoint(ToothDir.Mesial, models[i]) + GetContactPoint(ToothDir.Distal, models[i])).Dot(occlusal) / 2;
                    l += occlusal * (height - l.Dot(occlusal));
                    r += occlusal * (height - r.Dot(occlusal));
                }
                PlaceBetweenContactPoints(models[i], l, r, maxScale, allowScaling);
            }
            GC.KeepAlive(this);
        }

        /// <summary>The part's contact point (mesial or distal) nearer the point.</summary>
        private Vec3 NearerContactPoint(ToothPart part, Vec3 point)
        {
            Vec3 a = GetContactPoint(ToothDir.Mesial, part), b = GetContactPoint(ToothDir.Distal, part);
            if (a.isNaN_Or_Infinity)
                return b;
            if (b.isNaN_Or_Infinity)
                return a;
            return a.distanceTo(point) <= b.distanceTo(point) ? a : b;
        }

        /// <summary>
        /// Marks the part of the model below its cervical line with the label: the vertices lower (along the part's
        /// occlusal axis) than the cervical line, which is the mean height of the mesh's open border, else of the
        /// vertices labelled CervicalMargin. Vertices with the kept label are left alone (int.MinValue: none). The mark is
        /// noted in the mesh data (ToothMarkedBelowCervical) when asked. False when there is no cervical line.
        /// </summary>
        public static bool Mark_ToothBelowCervical(ToothPart tp, int label, int keepLabel, bool noteInMeshData)
        {
            if (tp == null || tp.VertexCount == 0)
                return false;
            Vec3 occlusal = tp.AxisOcclusal.GetNormalized();
            if (occlusal.isNaN_Or_Infinity)
                return false;
            Vec3[] vertices = tp.GetVerticesInWorld();
            double cervical;
            List<MeshWay> borders = MeshWay.GetAllBoundaries(tp, true);
            MeshWay longest = borders?.OrderByDescending(w => w.EuclideanLength).FirstOrDefault();
            if (longest != null && longest.Count > 0)
                cervical = longest.Average(p => p.Dot(occlusal));
            else
            {
                var margin = Enumerable.Range(0, vertices.Length).Where(i => tp.GetVertexFeatureLabel(i) == FeatureLabel.CervicalMargin).ToList();
                if (margin.Count == 0)
                    return false;
                cervical = margin.Average(i => vertices[i].Dot(occlusal));
            }
            for (int i = 0; i < vertices.Length; i++)
            {
                if (keepLabel != int.MinValue && (int)tp.GetVertexFeatureLabel(i) == keepLabel)
                    continue;
                if (vertices[i].Dot(occlusal) < cervical)
                    tp.SetVertexFeatureLabel(i, (FeatureLabel)label);
            }
            if (noteInMeshData)
                tp.SetMeshData_Int("ToothMarkedBelowCervical", 1);
            return true;
        }

        /// <summary>
        /// The factor by which the model, scaled about the location, contains the other part (their boxes in world
        /// coordinates): the largest ratio, per axis and side, of the other's extent from the location to the model's.
        /// 1 without another part or when it lies inside already (only enlarging is asked for). The offset stays as given.
        /// </summary>
        public static double GetScaleFactorToContainModel(ToothPart model, ToothPart other, Vec3 location, ref Vec3 offset)
        {
            if (model == null || other == null || model.VertexCount == 0 || other.VertexCount == 0)
                return 1;
            Vec3[] m = model.GetVerticesInWorld(), o = other.GetVerticesInWorld();
            double factor = 1;
            foreach (Vec3 axis in new[] { Vec3.AxisX, Vec3.AxisY, Vec3.AxisZ })
            {
                double c = location.Dot(axis);
                double mMax = m.Max(v => v.Dot(axis)) - c, mMin = c - m.Min(v => v.Dot(axis));
                double oMax = o.Max(v => v.Dot(axis)) - c, oMin = c - o.Min(v => v.Dot(axis));
                if (mMax > 1e-9 && oMax > mMax)
                    factor = Math.Max(factor, oMax / mMax);
                if (mMin > 1e-9 && oMin > mMin)
                    factor = Math.Max(factor, oMin / mMin);
            }
            return factor;
        }

        /// <summary>
        /// Sets the tooth's premanufactured library model where its tooth model is (the reverse of
        /// UpdatePreManufacturedToothToLibraryTooth: the tooth model's placement through both initial matrices). Null
        /// when the tooth has no premanufactured model, no tooth model or no initial matrix of it; true when moved.
        /// </summary>
        public static bool? UpdatePreManufacturedToothFromLibraryTooth(Tooth t, bool applyTransformationToMesh)
        {
            ToothPart premanufactured = t?.GetPartByType(ToothPartType.PreManufacturedLibraryModel);
            if (premanufactured == null)
                return null;
            ToothPart model = t.GetPartByType(ToothPartType.AnatomicToothModel) ?? t.GetPartByType(ToothPartType.ToothLibraryModelAsPontic)
                ?? t.GetPartByType(ToothPartType.ToothLibraryModelAsProvisional);
            Matrix4 modelInitial = model?.GetMeshData_Matrix4("ToothModelInitialMatrix") ?? Matrix4.Zero;
            if (model == null || modelInitial.isZero || modelInitial.isNaN_Or_Infinity)
                return null;
            Matrix4 premanufacturedInitial = premanufactured.GetMeshData_Matrix4("ToothModelInitialMatrix") ?? Matrix4.Identity;
            premanufactured.MatrixToWorld = premanufacturedInitial.Inverse() * (modelInitial * model.MatrixToWorld);
            if (applyTransformationToMesh)
                premanufactured.ApplyTransformationToMeshUsingJawMatrix();
            return true;
        }

        /// <summary>
        /// Gives the tooth the part selected from another tooth: when the two teeth are on different sides of the jaw
        /// (quadrants 1 and 4 against 2 and 3), the part is mirrored across the plane through its centre across its
        /// mesial axis (its mesial side becomes the distal one, as a tooth of the other side has it; the mesh is
        /// reflected and its triangles turned). The part's axes keep pointing occlusal and mesial.
        /// </summary>
        protected unsafe void MirrorToothPart(ToothPart part, Tooth t)
        {
            if (part == null || t == null)
                return;
            Tooth source = part.Tooth;
            bool sourceRight = source == null || source.Quadrant == 1 || source.Quadrant == 4;
            bool targetRight = t.Quadrant == 1 || t.Quadrant == 4;
            if (source != null && sourceRight != targetRight)
            {
                DentalBase.IMesh* mesh = part.GetMesh();
                if (mesh != null)
                {
                    Vec3 center = part.GetCenter(), normal = part.AxisMesial.GetNormalized();
                    Matrix4 toWorld = part.MatrixToWorld, toLocal = toWorld.Inverse();
                    for (int i = 0; i < mesh->VertexCount; i++)
                    {
                        Vec3 w = toWorld.Mult(mesh->GetVertex(i));
                        w -= normal * (2 * (w - center).Dot(normal));
                        mesh->SetVertex(i, toLocal.Mult(w));
                    }
                    for (int k = 0; k < mesh->TriangleCount; k++)
                    {
                        int swap = mesh->Triangles[3 * k + 1];
                        mesh->Triangles[3 * k + 1] = mesh->Triangles[3 * k + 2];
                        mesh->Triangles[3 * k + 2] = swap;
                    }
                }
            }
            if (!t.IsPart(part))
                t.AddPart(part);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The centre of the tooth's bottom, the reference a model sits on: the centre of its preparation (GetPreparation)
        /// or wax-up bottom (the first there is); NaN when it has none.
        /// </summary>
        protected Vec3 GetCenterOfBottom(Tooth t)
        {
            ToothPart bottom = GetPreparation(t) ?? t?.GetPartByType(ToothPartType.VirtualWaxupBottom);
            GC.KeepAlive(this);
            return bottom == null || bottom.VertexCount == 0 ? Vec3.NaN : bottom.GetCenter();
        }

        /// <summary>
        /// Loads the pre-reduced variant of the tooth's library model as its merged freeform part (which follows the
        /// library model, see UpdateLibraryModelRelativeParts): the file with the suffix asked for, else the one the
        /// tooth had, else the first possible one. The part replaces the tooth's merged freeform part. Null when there
        /// is no such file or it cannot be loaded.
        /// </summary>
        public static ToothPart LoadPreReducedToothLibraryPartForTooth(Tooth t, string suffix)
        {
            List<string> files = FindPreReducedToothLibraryNamesPossible(t);
            if (t == null || files == null || files.Count == 0)
                return null;
            string wanted = suffix ?? FindPreReducedToothLibraryNameCurrent(t);
            string file = wanted == null ? null : files.Find(f => SuffixOf(f) == wanted);
            file = file ?? files[0];
            ToothPart part;
            try
            {
                part = LoadLibraryModelFromFile(ToothPartType.ToothMergedTopAndBottomFreeForm, t.Jaw?.Scene, file, t.ToothNumber);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is ToothLibraryLockedException)
            {
                DentalConfig.ErrorReporting.AddSessionEvent("LoadPreReducedToothLibraryPartFailed(File=\"" + file + "\", Exception=" + ex.Message + ")");
                return null;
            }
            if (part == null)
                return null;
            part.SetMeshData_String("PreReducedToothFileName", file);
            t.RemovePartByType(ToothPartType.ToothMergedTopAndBottomFreeForm);
            t.AddPart(part);
            return part;
        }

        /// <summary>The pre-reduced suffix of a library file name: what follows "-reduced" (one hyphen dropped).</summary>
        private static string SuffixOf(string fileName)
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(fileName ?? "");
            int position = name.ToLowerInvariant().LastIndexOf("-reduced", StringComparison.Ordinal);
            if (position < 0)
                return null;
            string suffix = name.Substring(position + 8);
            return (suffix.StartsWith("-") ? suffix.Substring(1) : suffix).Trim();
        }
    }
}
