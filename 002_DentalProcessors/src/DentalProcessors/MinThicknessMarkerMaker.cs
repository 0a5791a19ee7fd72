using System;
using System.Collections.Generic;
using System.Linq;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using DentalOcclusion;
using DentalServices;

namespace DentalProcessors
{
    /// <summary>
    /// Makes the minimal thickness marker of a tooth and keeps restorations outside it. The marker
    /// is a hidden part on the tooth: the bottom the restoration sits on (preparation, crown bottom,
    /// waxup bottom ...), each corner moved outwards so far that each face stands the tooth's
    /// minimal thickness (ConstructionParam.MinThickness) off. A restoration is thick enough where it lies on
    /// or outside the marker.
    /// </summary>
    public static partial class MinThicknessMarkerMaker
    {
        private const string RemainingErrorKey = "MinThicknessLastAssureThicknessRemainingError";

        /// <summary>The marker type made on a bottom of the given type: waxup bottoms and virtual preparations have their own.</summary>
        public static ToothPartType GetMinThicknessMarkerTypeForBottomType(ToothPartType bottomType)
        {
            if (bottomType == ToothPartType.WaxupBottom)
                return ToothPartType.MinThicknessMarkerBottom;
            if (bottomType.ToString().IndexOf("VirtualPreparation", StringComparison.OrdinalIgnoreCase) >= 0)
                return ToothPartType.MinThicknessMarkerCrownVirtualPreparation;
            return ToothPartType.MinThicknessMarker;
        }

        /// <summary>
        /// The marker type a restoration part of the tooth is checked against: the one of the
        /// tooth's bottom (the plain marker when it has none); Undefined for pontics, which sit on
        /// no bottom.
        /// </summary>
        public static ToothPartType GetMinThicknessMarkerTypeForCrownType(Tooth t, ToothPartType crownType)
        {
            if (t == null || ToothPartTypeCollection.Pontics.Contains(crownType))
                return ToothPartType.Undefined;
            ToothPart bottom = GetBottom(t);
            return bottom == null ? ToothPartType.MinThicknessMarker : GetMinThicknessMarkerTypeForBottomType(bottom.PartType);
        }

        /// <summary>The tooth's marker; made when the tooth has none yet.</summary>
        public static ToothPart GetMarker(Tooth t, ToothProcessorException exception = null, AsyncOperationWatchDog watchDog = null)
        {
            if (t == null)
                return null;
            return t[GetMinThicknessMarkerTypeForCrownType(t, ToothPartType.None)] ?? MakeMarker(t, exception, null, null, watchDog);
        }

        /// <summary>The marker made on the given bottom part of the tooth; made when the tooth has none of its type yet.</summary>
        public static ToothPart GetMarker(Tooth t, ToothPart bottom, ToothProcessorException exception, AsyncOperationWatchDog watchDog)
        {
            if (t == null)
                return null;
            if (bottom == null)
                return GetMarker(t, exception, watchDog);
            return t[GetMinThicknessMarkerTypeForBottomType(bottom.PartType)] ?? MakeMarkerOn(t, bottom, exception, false, watchDog);
        }

        /// <summary>The marker made on the substructure offset of an abutment design, or null when the tooth has none.</summary>
        public static ToothPart GetMarkerForSubstructure(Tooth t, ToothProcessorException exception, AsyncOperationWatchDog watchDog)
        {
            ToothPart substructure = t?[ToothPartType.AbutmentDesignSubstructureOffset];
            return substructure == null ? null : GetMarker(t, substructure, exception, watchDog);
        }

        /// <summary>
        /// Makes the tooth's marker anew, replacing one of the same type. It is made on the part of
        /// type makeTemporaryAbutmentDesignMarkerForThisType when given and present, else on the
        /// tooth's bottom; with makeTemporaryAbsoluteMinimumMarker the thickness is the minimal
        /// thickness less the reduction allowed. Null when there is no bottom or on cancel.
        /// </summary>
        public static ToothPart MakeMarker(Tooth t, ToothProcessorException exception, ToothPartType? makeTemporaryAbutmentDesignMarkerForThisType = null, bool? makeTemporaryAbsoluteMinimumMarker = null, AsyncOperationWatchDog watchDog = null)
        {
            if (t == null)
                return null;
            ToothPart bottom = (makeTemporaryAbutmentDesignMarkerForThisType.HasValue ? t[makeTemporaryAbutmentDesignMarkerForThisType.Value] : null) ?? GetBottom(t);
            return MakeMarkerOn(t, bottom, exception, makeTemporaryAbsoluteMinimumMarker == true, watchDog);
        }

        private static unsafe ToothPart MakeMarkerOn(Tooth t, ToothPart bottom, ToothProcessorException exception, bool absoluteMinimum, AsyncOperationWatchDog watchDog)
        {
            if (bottom == null || watchDog?.CancellationPending == true)
                return null;
            IMesh* source = bottom.GetMesh();
            if (source == null || source->TriangleCount == 0)
            {
                exception?.AddError($"MinThicknessMarkerMaker: the {bottom.PartType} of tooth {t.ToothNumber} has no mesh to make the marker on");
                return null;
            }
            double thickness = GetThickness(t, absoluteMinimum);
            IMesh* mesh = IMesh.Copy(source);
            Vec3[] normals = GetVertexNormals(mesh);
            for (int i = 0; i < mesh->VertexCount; i++)
                mesh->SetVertex(i, mesh->GetVertex(i) + normals[i] * thickness);

            ToothPartType markerType = GetMinThicknessMarkerTypeForBottomType(bottom.PartType);
            t.RemovePartByType(markerType);
            var marker = new ToothPart(markerType, bottom.Scene) { Visible = false, MatrixToWorld = bottom.MatrixToWorld };
            marker.SetMesh(mesh);
            t.AddPart(marker);
            bottom.Scene?.AddObject(marker);
            return marker;
        }

        /// <summary>Makes the marker of each tooth that has none yet, one tooth after another (the parts of a bridge are shared by its teeth).</summary>
        public static void PrepareMarkerForTeethWithMultiThreading(List<Tooth> teeth, ToothProcessorException exception, AsyncOperationWatchDog watchDog = null)
        {
            foreach (Tooth t in teeth)
            {
                if (watchDog?.CancellationPending == true)
                    return;
                GetMarker(t, exception, watchDog);
            }
        }

        /// <summary>
        /// Moves every corner of the part that lies inside the marker (closer to the bottom than the
        /// minimal thickness) out onto the marker, and stores how deep a corner still lies inside
        /// as the part's remaining error (also under the marker's tooth number).
        /// </summary>
        public static unsafe void AssureThickness(ToothPart part, ToothPart marker, AsyncOperationWatchDog watchDog = null, ICrownDesignService crownDesignService = null)
        {
            if (part == null || marker == null || part.GetMesh() == null)
                return;
            List<Vec3[]> markerTriangles = CollisionDetectionService.GetWorldTriangles(marker);
            IMesh* mesh = part.GetMesh();
            Matrix4 toPart = part.MatrixToWorld.Inverse();
            foreach (CVertexExtended v in Occlusions.Measure(GetWorldCorners(part), markerTriangles).Vertices)
            {
                if (watchDog?.CancellationPending == true)
                    break;
                if (v.Distance < 0)
                    mesh->SetVertex(v.Index, toPart.Mult(v.OnAntagonist));
            }
            double remaining = 0;
            foreach (CVertexExtended v in Occlusions.Measure(GetWorldCorners(part), markerTriangles).Vertices)
                remaining = Math.Max(remaining, -v.Distance);
            part.SetMeshData_Double(RemainingErrorKey, remaining);
            if (marker.Tooth != null)
                part.SetMeshData_Double(RemainingErrorKey + "_" + marker.Tooth.ToothNumber, remaining);
        }

        /// <summary>
        /// Assures the thickness of each part against the marker of each of its teeth (made where
        /// missing); with storeRemainingErrorPerTooth the remaining error is kept under each tooth's number too.
        /// </summary>
        public static void AssureThicknessForThesePartsUsingGetMarkerForEachToothWithMultiThreading(List<ToothPart> parts, AsyncOperationWatchDog watchDog, bool storeRemainingErrorPerTooth)
        {
            foreach (ToothPart part in parts)
            {
                double remaining = 0;
                foreach (Tooth t in part.Teeth.ToList())
                {
                    if (watchDog?.CancellationPending == true)
                        return;
                    ToothPart marker = GetMarker(t, null, watchDog);
                    if (marker == null)
                        continue;
                    AssureThickness(part, marker, watchDog);
                    remaining = Math.Max(remaining, GetLastAssureThicknessRemainingError(part));
                    if (storeRemainingErrorPerTooth)
                        part.SetMeshData_Double(RemainingErrorKey + "_" + t.ToothNumber, GetLastAssureThicknessRemainingError(part));
                }
                part.SetMeshData_Double(RemainingErrorKey, remaining);
            }
        }

        /// <summary>How deep a corner of the part lay inside its marker after the last AssureThickness; NaN when it was never assured.</summary>
        public static double GetLastAssureThicknessRemainingError(ToothPart part)
        {
            return part?.GetMeshData_Double(RemainingErrorKey) ?? double.NaN;
        }

        /// <summary>On teeth with a waxup bottom, the plain marker becomes the marker of the waxup bottom.</summary>
        public static void SpecializeMinThicknessMarkerPartTypeForWaxupBottomCase(List<Tooth> teeth)
        {
            foreach (Tooth t in teeth)
            {
                if (t[ToothPartType.WaxupBottom] == null || t[ToothPartType.MinThicknessMarkerBottom] != null)
                    continue;
                foreach (ToothPart marker in t.GetAllPartsByType(ToothPartType.MinThicknessMarker))
                    marker.PartType = GetMinThicknessMarkerTypeForBottomType(ToothPartType.WaxupBottom);
            }
        }

        /// <summary>The first bottom of the tooth that a marker can be made on, or null.</summary>
        private static ToothPart GetBottom(Tooth t)
        {
            return ToothPartTypeCollection.MinThicknessMarkerPossibleBottomsToGenerateOn.Select(type => t[type]).FirstOrDefault(p => p != null);
        }

        private static double GetThickness(Tooth t, bool absoluteMinimum)
        {
            double thickness = t.GetConstructionParam(ConstructionParam.MinThickness);
            if (double.IsNaN(thickness))
                thickness = 0;
            if (absoluteMinimum)
            {
                double reduce = t.GetConstructionParam(ConstructionParam.SETMINTHICKNESS_REDUCEVALUE_MAX);
                thickness -= double.IsNaN(reduce) ? thickness : reduce;
            }
            return Math.Max(0, thickness);
        }

        /// <summary>
        /// The corners' moves (not their normals) for a unit thickness: each corner's shortest move that
        /// sets each of its faces (their distinct normals) one off, whatever angles they meet at, found
        /// by moving onto one face's offset plane after another until all hold; where more than three
        /// faces' offset planes meet in no one point (or only far off), the move ends near the one that
        /// fits them best, once a sweep changes it by less than a tenth of how far its faces still stand off.
        /// </summary>
        private static unsafe Vec3[] GetVertexNormals(IMesh* mesh)
        {
            var faces = new List<Vec3>[mesh->VertexCount];
            for (int i = 0; i < mesh->TriangleCount; i++)
            {
                int a = mesh->Triangles[3 * i], b = mesh->Triangles[3 * i + 1], c = mesh->Triangles[3 * i + 2];
                Vec3 n = (mesh->GetVertex(b) - mesh->GetVertex(a)).Cross(mesh->GetVertex(c) - mesh->GetVertex(a)).GetNormalized();
                foreach (int k in new[] { a, b, c })
                    if (!n.isNaN_Or_Infinity && !(faces[k] ??= new List<Vec3>()).Any(f => f.Dot(n) > 1 - 1e-9))
                        faces[k].Add(n);
            }
            var moves = new Vec3[mesh->VertexCount];
            for (int k = 0; k < moves.Length; k++)
                for (int sweep = 0; faces[k] != null && sweep < 1000 && faces[k].Any(n => Math.Abs(moves[k].Dot(n) - 1) > 1e-12); sweep++)
                {
                    Vec3 before = moves[k];
                    foreach (Vec3 n in faces[k])
                        moves[k] += n * (1 - moves[k].Dot(n));
                    if ((moves[k] - before).GetLength() < faces[k].Max(n => Math.Abs(moves[k].Dot(n) - 1)) / 10)
                        break;
                }
            return moves;
        }

        private static unsafe Vec3[] GetWorldCorners(ToothPart part)
        {
            IMesh* mesh = part.GetMesh();
            return Enumerable.Range(0, mesh->VertexCount).Select(i => part.MatrixToWorld.Mult(mesh->GetVertex(i))).ToArray();
        }
    }
}
