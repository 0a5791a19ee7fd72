using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>The start, reconstruction choice, save and export.</summary>
    public class CoreTests
    {
        [Fact]
        public void StartRunsAProcessorByClassName()
        {
            var (exit, output) = Start.Run("SelectNextStepProcessor", Start.CrownCase);
            Assert.Equal(0, exit);
            // A merged part on tooth 0 raises the priority for every tooth.
            Assert.Contains("Applicable teeth (priority 100): 0 11 12", output);
            Assert.Contains("AnatomicPart: 8 vertices, 12 triangles", output);
        }

        [Fact]
        public void StartRefusesUnlicensedProcessorAndReportsBadCalls()
        {
            var refused = Start.Run("ReconstructionSelectionProcessor", Start.CrownCase);
            Assert.Equal(3, refused.Exit);
            Assert.Contains("licence module 1 is not activated", refused.Output);

            var missing = Start.Run("SaveSceneProcessor", "no/such.case");
            Assert.Equal(2, missing.Exit);
            Assert.Contains("Case file not found", missing.Output);

            Assert.Equal(2, Start.Run("NoSuchProcessor", Start.CrownCase).Exit);
            // A class whose constructor fails without the arguments another step gives it.
            Assert.Contains("cannot be created", Start.Run("CTSegmentationToolBoxProcessor", Start.CrownCase).Output);
            // A face naming a vertex the mesh file does not have.
            string dir = Start.NewTempDir();
            File.WriteAllLines(Path.Combine(dir, "bad.obj"), new[] { "v 0 0 0", "v 1 0 0", "v 0 1 0", "f 1 2 9" });
            File.WriteAllLines(Path.Combine(dir, "bad.case"), new[] { "tooth 11 Crown", "part AnatomicPart bad.obj" });
            Assert.Equal(2, Start.Run("ExportToothPartProcessor", Path.Combine(dir, "bad.case")).Exit);
        }

        [Fact]
        public void ServiceFactoryHandsOutOnlyInProcessServices()
        {
            var (exit, output) = Start.Run("InProcessServiceFactory", Start.CrownCase);
            Assert.Equal(0, exit);
            Assert.Contains("CreateBiteSplintService: InProcessBiteSplintService", output);
            Assert.Contains("CreateToothClassifierService: InProcessToothClassifierService", output);
            Assert.Contains("CreateSmileVidService: NotSupportedException", output);
        }

        [Fact]
        public unsafe void NativeHandlesReleaseTheirObjectOnce()
        {
            IMesh* mesh = IMesh.Create(3, 1);
            IMesh.AddRef(mesh);
            var holder = new MeshPointerHolder(mesh);
            holder.Dispose();
            holder.Dispose();
            // The holder gave back one reference only; the caller's reference is still alive.
            Assert.Equal(1, mesh->ReferenceCount);
            IMesh.Release(mesh);
        }

        [Fact]
        public unsafe void WideStringContextNodeMarshalsTheString()
        {
            char* text;
            using (var node = new msclr.interop.wide_string_context_node(&text, "Zahn 11"))
                Assert.Equal("Zahn 11", new string(text));
            using (var node = new msclr.interop.wide_string_context_node(&text, null))
                Assert.True(text == null);
        }

        [Fact]
        public void RandomTransformStaysWithinTheTranslationBound()
        {
            for (int draw = 0; draw < 20; draw++)
            {
                Matrix4 m = UnitTestHelper.GenerateRandomMatrixTransformed(10);
                // The rotation comes first, then the translation: each of its components lies in [-10, 10].
                Vec3 t = m.Mult(Vec3.Zero);
                Assert.All(new[] { t.x, t.y, t.z }, c => Assert.InRange(c, -10, 10));
                for (int row = 0; row < 3; row++)
                {
                    var axis = new Vec3(m[row, 0], m[row, 1], m[row, 2]);
                    Assert.Equal(1.0, axis.GetLength(), 6);
                }
            }
        }

        [Fact]
        public void ReconstructionSelectionTakesTheScannedToothZeroFirst()
        {
            var scene = ProcessorHost.CaseFile.Load(Start.CrownCase);
            var processor = new ReconstructionSelectionProcessor();
            int priority = -1;
            List<Tooth> teeth = processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority);
            Assert.Equal(new[] { 0 }, teeth.Select(t => t.ToothNumber));
            Assert.Equal(IProcessor.HighPriority, priority);

            // Without the scan, tooth 0 is only offered once it was applicable before.
            scene.Jaw.Teeth[0].RemovePart(scene.Jaw.Teeth[0][ToothPartType.TOOTH_PART_ORIGINAL_MESH]);
            Assert.Empty(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            processor.LastTooth0WhereThisWasApplicable = scene.Jaw.Teeth[0];
            Assert.Equal(new[] { 0 }, processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority).Select(t => t.ToothNumber));
        }

        [Fact]
        public void ToothColorSelectionNeedsAPartOfExactlyOneTooth()
        {
            var scene = ProcessorHost.CaseFile.Load(Start.CrownCase);
            var processor = new ToothColorSelectionProcessor();
            Tooth crown = scene.Jaw.Teeth.Single(t => t.ToothNumber == 11);
            Tooth pontic = scene.Jaw.Teeth.Single(t => t.ToothNumber == 12);
            int priority = 0;
            Assert.True(processor.IsApplicableTooth(crown, new List<Tooth>(), ref priority));
            // A bridge part held by two teeth is no single tooth's colour.
            pontic.AddPart(crown[ToothPartType.AnatomicPart]);
            Assert.False(processor.IsApplicableTooth(crown, new List<Tooth>(), ref priority));
        }

        [Fact]
        public void SelectNextStepUndoRestoresTheWorkflowFlags()
        {
            var scene = ProcessorHost.CaseFile.Load(Start.CrownCase);
            var processor = new SelectNextStepProcessor { ApplicableTeeth = scene.Jaw.Teeth.ToList() };
            scene.Jaw.ModelBuildingRequired = true;
            scene.Jaw.OrthoWorkflowTriggeredByUser = false;
            processor.UndoActionStoreBackup(false);
            scene.Jaw.OrthoWorkflowTriggeredByUser = true;
            scene.Jaw.ModelBuildingRequired = false;
            processor.UndoAction();
            Assert.False(scene.Jaw.OrthoWorkflowTriggeredByUser);
            Assert.True(scene.Jaw.ModelBuildingRequired);
        }

        [Fact]
        public void SaveSceneWritesACaseThatLoadsAgain()
        {
            string dir = Start.NewTempDir();
            var (exit, output) = Start.Run("SaveSceneProcessor", Start.CrownCase, "--out", dir);
            Assert.Equal(0, exit);
            var saved = ProcessorHost.CaseFile.Load(Path.Combine(dir, "crown.saved.case"));
            var original = ProcessorHost.CaseFile.Load(Start.CrownCase);
            Assert.Equal(ProcessorHost.Program.Describe(original.Jaw), ProcessorHost.Program.Describe(saved.Jaw));
            // A scan shared with a later tooth and moved by the user; a tooth's parameters and axis; a part's axis.
            foreach (string name in new[] { "addremovemesh", "bottoms", "abutment" })
            {
                string file = Path.Combine(Path.GetDirectoryName(Start.CrownCase), "..", name, name + ".case");
                Assert.Equal(0, Start.Run("SaveSceneProcessor", file, "--out", dir).Exit);
                Jaw again = ProcessorHost.CaseFile.Load(Path.Combine(dir, name + ".saved.case")).Jaw;
                Assert.Equal(ProcessorHost.Program.Describe(ProcessorHost.CaseFile.Load(file).Jaw), ProcessorHost.Program.Describe(again));
                Assert.True(name != "bottoms" || again.Teeth[0].GetConstructionParam(ConstructionParam.CementGapInsertionAxis) == 0.05 && again.Teeth[0].AxisInsertion.z == 1);
                Assert.True(name != "abutment" || again.Teeth[0][ToothPartType.AbutmentSupport].AxisOcclusal.z == 1);
            }
            // A jaw flag, a tooth's occlusal axis (its segmentation axis unset, so it follows), a material, an implant value, a part
            // turned about its centre, its mesial axis, a matrix kept with its mesh and an unregistered scan's mark are saved as read.
            File.Copy(Path.Combine(Path.GetDirectoryName(Start.CrownCase), "crown.obj"), Path.Combine(dir, "crown_unregistered.obj"));
            string[] lines = { "jaw ModelBuildingRequired True", "tooth 36 Crown Implant", "axis AxisOcclusal 0 0.28 0.96", "flag Material Zirconia", "implant SelectedReferenceRotationOffset 0.25",
                "part Anatomic crown_unregistered.obj", "move 0 -1 0 8 1 0 0 0 0 0 1 0 0 0 0 1", "partaxis AxisMesial 0.96 0 -0.28", "matrix Initial 1 0 0 2 0 1 0 0 0 0 1 0 0 0 0 1" };
            File.WriteAllLines(Path.Combine(dir, "turned.case"), lines);
            Assert.Equal(0, Start.Run("SaveSceneProcessor", Path.Combine(dir, "turned.case"), "--out", dir).Exit);
            string[] savedLines = File.ReadAllLines(Path.Combine(dir, "turned.saved.case"));
            Assert.Equal(lines.Where(l => !l.StartsWith("part ")), savedLines.Where(l => !l.StartsWith("part ")));
            Assert.EndsWith(ToothPart.UnregisteredFileNameMark + ".obj", savedLines.Single(l => l.StartsWith("part ")));
        }

        [Fact]
        public void ExportWritesEachPartAsStl()
        {
            string dir = Start.NewTempDir();
            var (exit, output) = Start.Run("ExportToothPartProcessor", Start.CrownCase, "--out", dir);
            Assert.Equal(0, exit);
            string[] stl = File.ReadAllLines(Path.Combine(dir, "crown.11.AnatomicPart.stl"));
            Assert.Equal(12, stl.Count(l => l.StartsWith("facet normal")));
            // The cube's bottom face (z = 0) points down.
            Assert.Contains("facet normal 0 0 -1", stl);
            // A part the user moved 5 mm up is exported where it stands.
            Start.Run("ExportToothPartProcessor", Path.Combine(Path.GetDirectoryName(Start.CrownCase), "..", "addremovemesh", "addremovemesh.case"), "--out", dir);
            Assert.Contains("vertex -10 -5 5", File.ReadAllLines(Path.Combine(dir, "addremovemesh.26.scan_gyp.stl")));
        }
    }
}
