using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>Freeforming, tooth library switch and library model editing.</summary>
    public class FreeformingTests
    {
        /// <summary>A part with the given corners (x, y, z each) and triangles (three corner indices each).</summary>
        private static unsafe ToothPart Part(ToothPartType type, Scene scene, double[] corners, params int[] triangles)
        {
            IMesh* mesh = IMesh.Create(corners.Length / 3, triangles.Length / 3);
            for (int i = 0; i < corners.Length; i++)
                mesh->Vertices[i] = corners[i];
            for (int i = 0; i < triangles.Length; i++)
                mesh->Triangles[i] = triangles[i];
            var part = new ToothPart(type, scene);
            part.SetMesh(mesh);
            part.RenderMaterial = new RenderMaterial("test");
            return part;
        }

        [Fact]
        public void FreeformingOncePerPartFinalizesAGingivaSharedByTeethOnce()
        {
            // Asked to, as the freeform steps ask the base, the gingiva of 31-33 is finalized (and reported changed) once.
            var scene = new Scene();
            var gingiva = new ToothPart(ToothPartType.Gingiva, scene);
            var teeth = new[] { 31, 32, 33 }.Select(n => new Tooth(n)).ToList();
            teeth.ForEach(t => { scene.Jaw.AddTooth(t); t.AddPart(gingiva); });
            using (var step = new FreeformEmergenceProfileProcessor { ApplicableTeeth = teeth, FinalizeActionForToothCallOnlyOncePerFirstApplicableToothOfModifiedPart = true })
            {
                step.PrepareAction();
                step.FinalizeAction();
                Assert.Single(step.QueuedToothPartMeshModifiedEvents);
            }
        }

        [Fact]
        public void DistanceTextureScalesSignedDistancesIntoTheRange()
        {
            var scene = new Scene();
            // The floor triangle faces up (+z); the points lie 1 above it, on it and 0.5 below it.
            ToothPart floor = Part(ToothPartType.AnatomicPart, scene, new double[] { -10, -10, 0, 10, -10, 0, 0, 10, 0 }, 0, 1, 2);
            ToothPart points = Part(ToothPartType.AnatomicPart, scene, new double[] { 0, 0, 1, 0, 0, 0, 0, 0, -0.5 });
            var pairs = new List<Tuple<ViewerObject, ViewerObject>> { Tuple.Create<ViewerObject, ViewerObject>(points, floor) };

            using (var signed = new FreeformDistanceVisualizationTexture(new Viewer(), pairs, -1, 1, 2, true))
            {
                Assert.Equal(new[] { 1.0, 0.5, 0.25 }, Enumerable.Range(0, 3).Select(i => points.GetVertexAt(i).TextureCoord.x));
                Assert.StartsWith("FreeformDistanceVisualizationTexture", points.GetTexture(2).Name);
            }
            // Disposing takes the tool's texture off again.
            Assert.Null(points.GetTexture(2));

            using (var unsigned = new FreeformDistanceVisualizationTexture(new Viewer(), pairs, 0, 2, 2, false))
                Assert.Equal(new[] { 0.5, 0.0, 0.25 }, Enumerable.Range(0, 3).Select(i => points.GetVertexAt(i).TextureCoord.x));
        }
            private static string LibraryCase => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", "library", "library.case");

        [Fact]
        public void SaveToothLibraryModelWritesTheEditedModelBackToItsFile()
        {
            // A copy of the case, as the step writes into the library folder.
            string dir = Start.NewTempDir();
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(LibraryCase)))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            var (exit, output) = Start.Run("SaveToothLibraryModelProcessor", Path.Combine(dir, "library.case"));
            Assert.Equal(0, exit);
            // Only the model that keeps its initial placement is a library model being edited.
            Assert.Contains("Applicable teeth (priority 0): 11", output);
            string[] written = File.ReadAllLines(Path.Combine(dir, "model.obj"));
            Assert.Equal("v 0 0 0", written[0]);
            Assert.Equal(4, written.Count(l => l.StartsWith("f ")));
        }

        [Fact]
        public void OnlyModelsWithAValidInitialPlacementAreSaved()
        {
            var scene = ProcessorHost.CaseFile.Load(LibraryCase);
            Tooth t11 = scene.Jaw.Teeth[0];
            ToothPart model = t11.Parts[0];
            var processor = new SaveToothLibraryModelProcessor();
            int priority = 0;
            Assert.Single(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            model.SetMeshData_Matrix4("ToothModelInitialMatrix", Matrix4.Zero);
            Assert.Empty(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            model.SetMeshData_Matrix4("ToothModelInitialMatrix", Matrix4.Translation(new Vec3(double.NaN, 0, 0)));
            Assert.Empty(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            Assert.Empty(processor.GetApplicableTeeth(null, ref priority));
        }

        [Fact]
        public void LibraryBowInfoNumbersTheArchAndMovesNothingWithoutALibrary()
        {
            Assert.Equal(7, HelperToothLibrarySwitch.ToothLibraryBowInfo.GetIDForTooth(new Tooth(11)));
            Assert.Equal(8, HelperToothLibrarySwitch.ToothLibraryBowInfo.GetIDForTooth(new Tooth(21)));
            Assert.Equal(0, HelperToothLibrarySwitch.ToothLibraryBowInfo.GetIDForTooth(new Tooth(48)));
            Assert.Equal(-1, HelperToothLibrarySwitch.ToothLibraryBowInfo.GetIDForTooth(null));

            var scene = new Scene();
            using (var empty = new HelperToothLibrarySwitch.ToothLibraryBowInfo(scene, "generic", false, null))
            {
                Assert.True(empty.CenterAt(7).isNaN);
                Assert.True(Matrix4.Identity.isAlmostEqual(HelperToothLibrarySwitch.ToothLibraryBowInfo.ComputeTransformationForFromTo(7, null, empty)));
                Assert.True(Matrix4.Identity.isAlmostEqual(HelperToothLibrarySwitch.ToothLibraryBowInfo.ComputeTransformationForFromTo(16, empty, empty)));
                // A library without data gives no usable move (NaN), not a silent identity.
                Assert.True(HelperToothLibrarySwitch.ToothLibraryBowInfo.ComputeTransformationForFromTo(7, empty, empty).isNaN_Or_Infinity);
            }
        }

        [Fact]
        public void GingivaFollowsTheToothModelsByDistance()
        {
            var scene = new Scene();
            var t11 = new Tooth(11);
            var t21 = new Tooth(21);
            scene.Jaw.AddTooth(t11);
            scene.Jaw.AddTooth(t21);
            // Gingiva points at tooth 11's model, halfway, and at tooth 21's model.
            ToothPart gingiva = Part(ToothPartType.MappedStoneGingiva, scene, new double[] { 0, 0, 0, 5, 0, 0, 10, 0, 0 });
            t11.AddPart(gingiva);
            t21.AddPart(gingiva);
            ToothPart model11 = Part(ToothPartType.Input, scene, new double[] { 0, 0, 0 });
            ToothPart model21 = Part(ToothPartType.Input, scene, new double[] { 10, 0, 0 });
            t11.AddPart(model11);
            t21.AddPart(model21);

            using (var deformer = new VirtualGingivaWithToothDeformer(gingiva))
            {
                model11.MatrixToWorld = Matrix4.Translation(new Vec3(0, 0, 2));
                Assert.Equal(RetVal.OK, deformer.Update(false));
                Vec3[] moved = gingiva.GetVerticesInWorld();
                Assert.Equal(2, moved[0].z, 9);
                Assert.Equal(1, moved[1].z, 9);
                Assert.Equal(0, moved[2].z, 9);
            }
        }

        [Fact]
        public void DiscreteRotationSnapsToTheSymmetrySteps()
        {
            var scene = new Scene();
            ToothPart part = Part(ToothPartType.AnatomicPart, scene, new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 }, 0, 1, 2);
            var viewer = new Viewer();
            viewer.AddObject(part);
            viewer.FreeformSettings = new FreeformSettings { type = FreeformType.RotationFixedCenterPointZ, Direction = Vec3.AxisZ, CenterPoint = Vec3.Zero };
            using (var handler = new DentalProcessors.FreeFormSettingsChanger.DiscreteRotationHandler(part, 4))
            {
                handler.FFStarted();
                // 80 degrees by the mouse snap to the quarter turn, 30 degrees back to none.
                handler.FFMoving(part, Matrix4.Rotation(Vec3.AxisZ, 80 * Math.PI / 180), null);
                Assert.True(Matrix4.Rotation(Vec3.AxisZ, Math.PI / 2).isAlmostEqual(part.MatrixToWorld));
                handler.FFMoving(part, Matrix4.Rotation(Vec3.AxisZ, -50 * Math.PI / 180), null);
                Assert.True(Matrix4.Identity.isAlmostEqual(part.MatrixToWorld));
            }
            // The ghost goes with its handler.
            Assert.Equal(new ViewerObject[] { part }, viewer.Objects);

            // Turned upside down at the start, the part still snaps by the turn made since then.
            Matrix4 start = Matrix4.Rotation(Vec3.AxisX, Math.PI);
            part.MatrixToWorld = start;
            using (var handler = new DentalProcessors.FreeFormSettingsChanger.DiscreteRotationHandler(part, 4))
            {
                handler.FFStarted();
                handler.FFMoving(part, Matrix4.Rotation(Vec3.AxisZ, 80 * Math.PI / 180), null);
                Assert.True((start * Matrix4.Rotation(Vec3.AxisZ, Math.PI / 2)).isAlmostEqual(part.MatrixToWorld));
            }
        }
        [Fact]
        public unsafe void OnTheFlyDataFindsAndRepairsCrossingTriangles()
        {
            var scene = new Scene();
            // Two triangles far apart, and a third one that the second's edge pierces.
            ToothPart part = Part(ToothPartType.RestorativeModel, scene, new double[] { 0, 0, 0, 4, 0, 0, 0, 4, 0, 1, 1, -1, 1, 1, 1, 3, 1, 1 }, 0, 1, 2, 3, 4, 5);
            var data = HelperOnTheFlyFreeformingNative.HelperOnTheFlyNative.HelperOnTheFlyTPData_Create(part);
            try
            {
                Assert.True(HelperOnTheFlyFreeformingNative.HelperOnTheFlyNative.HelperOnTheFlyTPData_ReferenceHasTheSameMesh(data, part.GetMesh()));
                Assert.True(HelperOnTheFlyFreeformingNative.HelperOnTheFlyNative.HelperOnTheFlyTPData_DeformationResultHasSelfIntersections(data));
                Assert.Equal(HelperOnTheFlyFreeformingNative.HelperOnTheFlySelfIntersectionsStatus.HelperOnTheFlySelfIntersectionsStatus_NoIntersectionsLeft,
                    HelperOnTheFlyFreeformingNative.HelperOnTheFlyNative.HelperOnTheFlyTPData_RemoveSelfIntersections(data, 0, 10));
                // The repaired shape reaches the part only when it is shown.
                Assert.Equal(-1.0, part.GetMesh()->GetVertex(3).z);
                HelperOnTheFlyFreeformingNative.HelperOnTheFlyNative.HelperOnTheFlyTPData_UpdateTPInViewer(data, true);
                Assert.False(HelperOnTheFlyFreeformingNative.HelperOnTheFlyNative.HelperOnTheFlyTPData_DeformationResultHasSelfIntersections(data));
                Assert.NotEqual(-1.0, part.GetMesh()->GetVertex(3).z);
            }
            finally
            {
                HelperOnTheFlyFreeformingNative.HelperOnTheFlyNative.HelperOnTheFlyTPData_RemoveMeshInfoFormViewerAndReset(data);
                NativeMemoryRelease(data);
            }
        }

        [Fact]
        public void AbrasionCutsAlongTheToothsAxisWhenThePartHasNone()
        {
            var scene = new Scene();
            var tooth = new Tooth(42) { AxisOcclusal = Vec3.AxisZ };
            scene.Jaw.AddTooth(tooth);
            ToothPart part = Part(ToothPartType.LibraryModel, scene, new double[] { 0, 0, 0, 4, 0, 0, 0, 4, 0, 0, 0, 10 }, 0, 2, 1, 0, 1, 3, 1, 2, 3, 2, 0, 3);
            tooth.AddPart(part);
            using (var helper = new HelperOnTheFlyFreeforming.HelperOnTheFlyFreeforming(scene))
            {
                Assert.True(helper.InitHelper(new List<ToothPart> { part }));
                helper.UpdateAbrasion_AllTeeth(0.3, true, true);
            }
            // The tip is taken down by 0.3 of the height along the tooth's occlusal axis.
            Assert.Equal(7, part.GetVerticesInWorld().Max(v => v.z), 5);
        }

        private static unsafe void NativeMemoryRelease(void* data)
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal((IntPtr)data);
        }
}
}
