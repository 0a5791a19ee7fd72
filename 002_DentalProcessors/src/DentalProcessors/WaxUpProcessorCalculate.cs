using System.Collections.Generic;
using System.Linq;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    /// <summary>
    /// The wax-up itself (no file of the repo holds it): the scanned waxup is snapped to the teeth under it and
    /// split into each tooth's anatomic part.
    /// </summary>
    public partial class WaxUpProcessor
    {
        /// <summary>
        /// Each triangle of the waxup goes to the tooth (of those it is snapped to) whose centre is nearest; the
        /// triangles of a tooth become its anatomic part (in world coordinates), replacing one it had. Returns the
        /// new parts; null for a missing or empty waxup.
        /// </summary>
        public unsafe List<ToothPart> CalculateWaxup(ToothPart waxup)
        {
            if (waxup == null || waxup.TriangleCount == 0)
                return null;
            ResnapWaxup(waxup, (List<Tooth>)null, WatchDog, null);
            MarkVerticesInWaxupThatAreEstimatedAsBottomVertices(waxup, WatchDog);
            List<Tooth> teeth = waxup.Teeth.Where(t => ToothCenter(t).HasValue).ToList();
            if (teeth.Count == 0)
                teeth = waxup.Teeth.Take(1).ToList();
            var trianglesOfTooth = teeth.ToDictionary(t => t, t => new List<int>());
            Vec3[] world = waxup.GetVerticesInWorld();
            IMesh* mesh = waxup.GetMesh();
            for (int i = 0; i < mesh->TriangleCount; i++)
            {
                Vec3 centroid = (world[mesh->Triangles[3 * i]] + world[mesh->Triangles[3 * i + 1]] + world[mesh->Triangles[3 * i + 2]]) / 3;
                Tooth nearest = teeth.OrderBy(t => ToothCenter(t).HasValue ? ToothCenter(t).Value.distanceTo(centroid) : 0).First();
                trianglesOfTooth[nearest].Add(i);
            }
            var results = new List<ToothPart>();
            foreach (KeyValuePair<Tooth, List<int>> entry in trianglesOfTooth)
            {
                if (WatchDog != null && WatchDog.CancellationPending)
                    throw new UserBreakException();
                if (entry.Value.Count == 0)
                    continue;
                ToothPart anatomic = new ToothPart(ToothPartType.Anatomic, waxup.Scene);
                anatomic.SetMesh(GenerateCopyAndPasteModelService.CopyTriangles(waxup, entry.Value));
                entry.Key.RemovePartByType(ToothPartType.Anatomic);
                entry.Key.AddPart(anatomic);
                anatomic.SetProcessorsUsed(GetType());
                results.Add(anatomic);
            }
            return results;
        }

        /// <summary>The tooth's centre: its own, else its preparation's or margin's; null without any.</summary>
        static Vec3? ToothCenter(Tooth t)
        {
            if (t.Center.HasValue)
                return t.Center;
            ToothPart part = t[ToothPartType.Preparation] ?? t[ToothPartType.Margin];
            return part != null && part.VertexCount > 0 ? part.GetCenter() : (Vec3?)null;
        }

        /// <summary>
        /// Snaps the waxup to the teeth of its jaw (only to the given ones, when a list is given) whose centre lies
        /// under it: within its extent across the insertion axis. Those teeth get the waxup, the others it held
        /// lose it. Returns the teeth that changed. (The run's async helper is not needed: the snap runs here.)
        /// </summary>
        public static List<Tooth> ResnapWaxup(ToothPart waxup, List<Tooth> restrictSnapToThisTeeth, AsyncOperationWatchDog watchDog, AsyncAwaitHelper asyncAwaitHelper)
        {
            var changed = new List<Tooth>();
            Jaw jaw = waxup?.Tooth?.Jaw;
            if (jaw == null || waxup.VertexCount == 0)
                return changed;
            Vec3 axis = Tooth.AxisInsertionForBridge(waxup);
            if (axis.isNaN_Or_Infinity || axis.isZeroVector)
                axis = Vec3.AxisZ;
            axis = axis.GetNormalized();
            Vec3 u = axis.Cross(System.Math.Abs(axis.x) < 0.9 ? Vec3.AxisX : Vec3.AxisY).GetNormalized();
            Vec3 w = axis.Cross(u);
            Vec3[] world = waxup.GetVerticesInWorld();
            double minU = world.Min(p => p.Dot(u)), maxU = world.Max(p => p.Dot(u));
            double minW = world.Min(p => p.Dot(w)), maxW = world.Max(p => p.Dot(w));
            foreach (Tooth t in (restrictSnapToThisTeeth ?? jaw.Teeth).ToList())
            {
                if (watchDog != null && watchDog.CancellationPending)
                    throw new UserBreakException();
                Vec3? c = ToothCenter(t);
                bool under = c.HasValue && c.Value.Dot(u) >= minU && c.Value.Dot(u) <= maxU && c.Value.Dot(w) >= minW && c.Value.Dot(w) <= maxW;
                if (under && !waxup.IsInTooth(t))
                {
                    t.AddPart(waxup);
                    changed.Add(t);
                }
                else if (!under && waxup.IsInTooth(t) && waxup.Teeth.Count > 1)
                {
                    t.RemovePart(waxup);
                    changed.Add(t);
                }
            }
            return changed;
        }

        /// <summary>
        /// The number of the mesh's vertices that face away from the insertion axis (their normal points against
        /// it): the waxup's bottom. The stand-in's native mesh keeps no vertex labels, so the label is not stored.
        /// </summary>
        public static unsafe int MarkVerticesInWaxupThatAreEstimatedAsBottomVertices(List<Tooth> teeth, IMesh* mesh, Vec3 axis, FeatureLabel label, AsyncOperationWatchDog wd)
        {
            if (mesh == null || axis.isNaN_Or_Infinity || axis.isZeroVector)
                return 0;
            return MeshVertexNormals.Of(mesh).Count(n => n.Dot(axis) < 0);
        }
    }
}
