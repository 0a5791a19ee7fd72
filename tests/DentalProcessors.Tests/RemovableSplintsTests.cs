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
    /// <summary>Bite splints and dentures (prosthetic base, gingiva shrink, duplicate dentures ...).</summary>
    public class RemovableSplintsTests
    {
        private static string Case(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", name, name + ".case");

        private static string DentureCase => Case("denture");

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
            return part;
        }

        /// <summary>A tooth of the jaw with the given shrink offset.</summary>
        private static Tooth Tooth(Jaw jaw, int number, double offset)
        {
            var t = new Tooth(number) { ReconstructionType = ReconstructionType.DentureTooth };
            t.SetConstructionParam(ConstructionParam.GingivaShrink_P_Offset, offset);
            jaw.AddTooth(t);
            return t;
        }

        [Fact]
        public void ShrinkGingivaShrinksTheSharedGingivaOnceAndKeepsItAroundTheTeeth()
        {
            var (exit, output) = Start.Run("ShrinkGingivaProcessor", DentureCase);
            Assert.Equal(0, exit);
            Assert.Contains("Applicable teeth (priority 0): 11 12", output);
            // Both teeth get the one shrunk gingiva: 0.5 mm down, but for the 15 corners under the teeth (radius S = 1 mm from their surfaces).
            Assert.Equal(2, output.Split('\n').Count(l => l.Contains("GingivaShrinkPart: 45 vertices, 64 triangles, centre (4, 0, -0.333)")));

            var undone = Start.Run("ShrinkGingivaProcessor", DentureCase, "--undo");
            Assert.DoesNotContain("GingivaShrinkPart", undone.Output);
        }

        [Fact]
        public void ShrinkGingivaKeepsTeethWithGingivaAndAValidOffset()
        {
            var scene = new Scene();
            Tooth a = Tooth(scene.Jaw, 11, 0), b = Tooth(scene.Jaw, 12, double.NaN), c = Tooth(scene.Jaw, 13, 0.3), bare = Tooth(scene.Jaw, 14, 0.3);
            ToothPart gingiva = Part(ToothPartType.Gingiva, scene, new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, 0, 1, 2);
            foreach (Tooth t in new[] { a, b, c })
                t.AddPart(gingiva);
            using (var shrink = new ShrinkGingivaProcessor())
            {
                int priority = 7;
                Assert.Equal(new[] { a, c }, shrink.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                Assert.Equal(7, priority);
                // Without any positive offset the step is offered with priority 0.
                c.SetConstructionParam(ConstructionParam.GingivaShrink_P_Offset, 0);
                Assert.Equal(new[] { a, c }, shrink.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                Assert.Equal(0, priority);
            }
        }

        [Fact]
        public void ReShrinkingShrinksTheShrunkGingivaAgainAndLeavesMarkedCornersWhereTheyAre()
        {
            var scene = new Scene();
            Tooth t = Tooth(scene.Jaw, 11, 1);
            // A triangle facing +z.
            ToothPart gingiva = Part(ToothPartType.Gingiva, scene, new double[] { 0, 0, 0, 10, 0, 0, 0, 10, 0 }, 0, 1, 2);
            t.AddPart(gingiva);
            using (var shrink = new ShrinkGingivaProcessor())
            {
                shrink.ApplicableTeeth = new List<Tooth> { t };
                shrink.FinalizeAction();
                ToothPart shrunk = t[ToothPartType.GingivaShrinkPart];
                Assert.Equal(new[] { -1.0, -1, -1 }, shrunk.GetVerticesInWorld().Select(v => v.z));

                // The user marks the first corner with the brush; the next shrink starts from the shrunk gingiva.
                shrink.SelectedPartsOnlyTextureChannel = 2;
                shrink.ApplyShrinkByMouse(new ViewerMouseEventArgs(new ObjectPartInfo(shrunk, true, new Vec3(0, 0, -1), new Vec3(0, 0, 1), 0, 0)), 1.0);
                Assert.Equal(0.0, shrunk.GetVertexAt(0).TextureCoord.x);
                Assert.Equal(1.0, shrunk.GetVertexAt(1).TextureCoord.x);
                shrink.ReShrinkAlreadyShrunkShape = true;
                shrink.FinalizeAction();
                Assert.Same(shrunk, t[ToothPartType.GingivaShrinkPart]);
                Assert.Equal(new[] { -1.0, -2, -2 }, shrunk.GetVerticesInWorld().Select(v => v.z));
                Assert.Equal(new[] { 0.0, 0, 0 }, gingiva.GetVerticesInWorld().Select(v => v.z));
            }
        }

        [Fact]
        public void NonShrinkLabelsAreSetAndClearedForTheWholePart()
        {
            var scene = new Scene();
            ToothPart part = Part(ToothPartType.Gingiva, scene, new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, 0, 1, 2);
            var brush = new ShrinkProcessor();
            var marker = (FeatureLabel)ShrinkProcessor.BrushSelectionFeatureLabelMarker;
            brush.ResetNonShrinkLabels(part, true);
            Assert.All(part.GetDeformationWeights(), w => Assert.True(w < ShrinkProcessor.DeformWeightBound));
            Assert.Equal(marker, part.GetVertexFeatureLabel(2));
            brush.ResetNonShrinkLabels(part, false);
            Assert.All(part.GetDeformationWeights(), w => Assert.Equal(1.0, w));
            Assert.Equal(FeatureLabel.None, part.GetVertexFeatureLabel(2));

            // Near the teeth: the corners 1 mm below the middle of a tooth's surface, far from its corners, are kept.
            Tooth t = Tooth(scene.Jaw, 11, 1);
            t.SetConstructionParam(ConstructionParam.GingivaShrink_P_RadiusP, 1.5);
            t.AddPart(part);
            t.AddPart(Part(ToothPartType.AnatomicPart, scene, new double[] { -10, -10, 1, 30, -10, 1, -10, 30, 1 }, 0, 1, 2));
            using (var shrink = new ShrinkGingivaProcessor { ApplicableTeeth = new List<Tooth> { t } })
                shrink.AutoApplyNonShrinkLabels(true);
            Assert.All(part.GetDeformationWeights(), w => Assert.Equal(0.0, w));
        }

        [Fact]
        public void BiteSplintStepsStopAtTheirLicenceCheck()
        {
            foreach (string step in new[] { "BiteSplintBottomProcessor", "BiteSplintTopProcessor", "BiteSplintConvertToWaxupProcessor", "BiteSplintMultiToothSegmentationProcessor" })
            {
                var (exit, output) = Start.Run(step, Case("splint"));
                Assert.Equal(3, exit);
                Assert.Contains("is not activated", output);
            }
        }

        [Fact]
        public void BiteSplintBottomAndTopAreBuiltOnTheJawScan()
        {
            // Behind the licence check: the steps as the host and their controls drive them.
            Scene scene = ProcessorHost.CaseFile.Load(Case("splint"));
            List<Tooth> teeth = scene.Jaw.Teeth;
            using (var bottomStep = new BiteSplintBottomProcessor())
            {
                bottomStep.ApplicableTeeth = teeth.ToList();
                bottomStep.PrepareAction();
                bottomStep.UpdateBiteSplint();
                bottomStep.FinalizeAction();
                Assert.True(bottomStep.IsSuccess);
            }
            ToothPart bottom = teeth[0][ToothPartType.BiteSplintBottom];
            Assert.Same(bottom, teeth[1][ToothPartType.BiteSplintBottom]);
            // Each corner of the scan lies 0.2 mm (the undercut thickness) further out, along its normal.
            Vec3[] scan = teeth[0][ToothPartType.UpperJawScan].GetVerticesInWorld(), inner = bottom.GetVerticesInWorld();
            Assert.All(Enumerable.Range(0, scan.Length), i => Assert.Equal(0.2, (inner[i] - scan[i]).GetLength(), 9));
            Assert.True(inner[6].z > scan[6].z && inner[0].z < scan[0].z);

            using (var topStep = new BiteSplintTopProcessor())
            {
                topStep.ApplicableTeeth = teeth.ToList();
                topStep.PrepareAction();
                topStep.UpdateBiteSplint(null);
                topStep.FinalizeAction();
                Assert.True(topStep.IsSuccess);
            }
            // The top covers the bottom by the minimal splint thickness.
            Vec3[] outer = teeth[1][ToothPartType.BiteSplintTop].GetVerticesInWorld();
            Assert.All(Enumerable.Range(0, outer.Length), i => Assert.Equal(1.5, (outer[i] - inner[i]).GetLength(), 9));
        }

        [Fact]
        public void BiteSplintInsertionAxisFollowsTheTeethAndChangingItDropsTheBottoms()
        {
            Scene scene = ProcessorHost.CaseFile.Load(Case("splint"));
            List<Tooth> teeth = scene.Jaw.Teeth;
            using (var step = new BiteSplintBottomProcessor { ApplicableTeeth = teeth.ToList() })
            {
                // The teeth's common axis as it is; different axes: their mean.
                teeth[0].AxisInsertion = new Vec3(0, 0, 2);
                teeth[1].AxisInsertion = new Vec3(0, 0, 2);
                Assert.Equal(new Vec3(0, 0, 2), step.InsertionAxis);
                teeth[0].AxisInsertion = new Vec3(0, 0, 1);
                teeth[1].AxisInsertion = new Vec3(0, 1, 0);
                Vec3 mean = step.InsertionAxis;
                Assert.Equal(Math.Sqrt(0.5), mean.y, 9);
                Assert.Equal(Math.Sqrt(0.5), mean.z, 9);

                step.UpdateBiteSplint();
                step.FinalizeAction();
                Assert.NotNull(teeth[0][ToothPartType.BiteSplintBottom]);
                step.InsertionAxis = mean;
                Assert.Null(teeth[0][ToothPartType.BiteSplintBottom]);
                Assert.False(step.IsSuccess);
            }
        }

        [Fact]
        public void DesignOnThePalateFollowsTheSettingAndTheTeethsParameter()
        {
            var a = new Tooth(11);
            var b = new Tooth(21);
            var teeth = new List<Tooth> { a, b };
            bool setting = Config.ApplicationSettings.BiteSplintAllowDesignOnPalate;
            try
            {
                Config.ApplicationSettings.BiteSplintAllowDesignOnPalate = false;
                a.SetConstructionParam(ConstructionParam.BiteSplintAllowDesignOnPalate, 2);
                Assert.Equal(BiteSplintAllowDesignOnPalateMode.None, BiteSplintTopProcessor.GetParameterForTeeth_BiteSplintAllowDesignOnPalate(teeth));
                Config.ApplicationSettings.BiteSplintAllowDesignOnPalate = true;
                Assert.Equal(BiteSplintAllowDesignOnPalateMode.On, BiteSplintTopProcessor.GetParameterForTeeth_BiteSplintAllowDesignOnPalate(teeth));
                a.SetConstructionParam(ConstructionParam.BiteSplintAllowDesignOnPalate, 1);
                // The teeth disagree: auto.
                Assert.Equal(BiteSplintAllowDesignOnPalateMode.Auto, BiteSplintTopProcessor.GetParameterForTeeth_BiteSplintAllowDesignOnPalate(teeth));
                b.SetConstructionParam(ConstructionParam.BiteSplintAllowDesignOnPalate, 1);
                a.SetConstructionParam(ConstructionParam.BiteSplintAllowDesignOnPalate, 0);
                b.SetConstructionParam(ConstructionParam.BiteSplintAllowDesignOnPalate, 0);
                Assert.Equal(BiteSplintAllowDesignOnPalateMode.Off, BiteSplintTopProcessor.GetParameterForTeeth_BiteSplintAllowDesignOnPalate(teeth));
                a.SetConstructionParam(ConstructionParam.BiteSplintAllowDesignOnPalate, 0.5);
                b.SetConstructionParam(ConstructionParam.BiteSplintAllowDesignOnPalate, 0.5);
                Assert.Throws<Exception>(() => BiteSplintTopProcessor.GetParameterForTeeth_BiteSplintAllowDesignOnPalate(teeth));
            }
            finally
            {
                Config.ApplicationSettings.BiteSplintAllowDesignOnPalate = setting;
            }
        }

        [Fact]
        public void AnAutoGeneratedBoundaryIsToldApartFromAnEditedOne()
        {
            Scene scene = ProcessorHost.CaseFile.Load(Case("splint"));
            var curve = new SplineCurveDrawingInterface();
            curve.Points.AddRange(new[] { new Vec3(0, 0, 0), new Vec3(1, 0, 0), new Vec3(1, 1, 0) });
            using (var top = new BiteSplintTopProcessor { ApplicableTeeth = scene.Jaw.Teeth.ToList() })
            {
                top.RegisterAsAutoGenerateSplineCurveShape(curve);
                Assert.True(top.IsRegisteredAsAutoGenerateSplineCurveShape(curve));
                curve.Points[2] = new Vec3(2, 1, 0);
                Assert.False(top.IsRegisteredAsAutoGenerateSplineCurveShape(curve));
            }
        }

        [Fact]
        public void ProstheticBaseTopAndMergedBaseAreMadeOnTheBottom()
        {
            var (exit, output) = Start.Run("ProstheticBaseProcessor", Case("prostheticbase"));
            Assert.Equal(0, exit);
            // The top is the bottom 3 mm (the base height) further out; the base holds both.
            Assert.Contains("ProstheticBaseGum: 15 vertices, 16 triangles, centre (0, 0, 3)", output);
            Assert.Contains("ProstheticBase: 30 vertices, 32 triangles, centre (0, 0, 1.5)", output);
        }

        [Fact]
        public void BasePlateStepsStopAtTheirLicenceCheckAndTheTopReadsThePlatesParameters()
        {
            foreach (string step in new[] { "ProstheticBasePlateTopProcessor", "ProstheticBasePlateBottomProcessor", "ProstheticOcclusalRimProcessor" })
            {
                var (exit, output) = Start.Run(step, Case("prostheticbase"));
                Assert.True(exit == 3 || output.Contains("Not applicable to this case."), output);
            }

            // Behind the check: the plate's top reads its own height where the base step reads the base's.
            Scene scene = ProcessorHost.CaseFile.Load(Case("prostheticbase"));
            foreach (Tooth t in scene.Jaw.Teeth)
            {
                t.AddPart(ToothPartFromPartType(t[ToothPartType.ProstheticBaseBottom], ToothPartType.ProstheticBasePlateBottomTmp));
                t.SetConstructionParam(ConstructionParam.ProstheticBasePlateTopBaseHeight, 1);
            }
            using (var plateTop = new ProstheticBasePlateTopProcessor { ApplicableTeeth = scene.Jaw.Teeth.ToList() })
            {
                plateTop.PrepareAction();
                plateTop.FinalizeAction();
            }
            Assert.Equal(1.0, scene.Jaw.Teeth[0][ToothPartType.ProstheticBasePlateTopTmp].GetVerticesInWorld().Max(v => v.z), 9);
            Assert.NotNull(scene.Jaw.Teeth[1][ToothPartType.ProstheticBasePlateTmp]);
            Assert.Null(scene.Jaw.Teeth[1][ToothPartType.ProstheticBaseGum]);
        }

        /// <summary>A copy of the part under another type.</summary>
        private static unsafe ToothPart ToothPartFromPartType(ToothPart part, ToothPartType type)
        {
            var copy = new ToothPart(type, part.Scene) { MatrixToWorld = part.MatrixToWorld };
            copy.SetMesh(IMesh.Copy(part.GetMesh()));
            return copy;
        }

        [Fact]
        public void BaseBottomStopsAtItsLicenceAndTakesTheInsertionAxisFromTheModelAnalysis()
        {
            var (exit, output) = Start.Run("ProstheticBaseBottomProcessor", Case("prostheticbase"));
            Assert.Equal(3, exit);
            Assert.Contains("licence module 9 is not activated", output);

            Scene scene = ProcessorHost.CaseFile.Load(Case("prostheticbase"));
            List<Tooth> teeth = scene.Jaw.Teeth;
            using (var bottomStep = new ProstheticBaseBottomProcessor { ApplicableTeeth = teeth.ToList() })
            {
                using (var analysis = new ProstheticModelAnalysisProcessor { ApplicableTeeth = teeth.ToList() })
                {
                    // The jaw scan faces down overall; tilted about y, it faces down and along -x.
                    ToothPart scan = teeth[0][ToothPartType.UpperJawScan];
                    scan.MatrixToWorld = Matrix4.Rotation(new Vec3(0, 1, 0), Math.PI / 4);
                    analysis.FinalizeAction();
                    analysis.MarkProcessorUsed();
                    Assert.True(scan.GetProcessorsUsed(typeof(ProstheticModelAnalysisProcessor)));
                }
                // A step that already has a bottom keeps the axis it has: the bottom's occlusal axis.
                bottomStep.PrepareAction();
                Assert.Equal(new Vec3(0, 0, 1), bottomStep.InsertionAxis);
                teeth[0].RemovePartByType(ToothPartType.ProstheticBaseBottom);
                teeth[1].RemovePartByType(ToothPartType.ProstheticBaseBottom);
                bottomStep.PrepareAction();
                Vec3 analysed = bottomStep.InsertionAxis;
                Assert.Equal(-Math.Sqrt(0.5), analysed.x, 9);
                Assert.Equal(0.0, analysed.y, 9);
                Assert.Equal(-Math.Sqrt(0.5), analysed.z, 9);
            }
        }

        [Fact]
        public void DuplicateDentureBaseIsMadeFromTheScannedDentureOnce()
        {
            var (exit, output) = Start.Run("DuplicateDentureGenerateProstheticBaseProcessor", Case("duplicatedenture"));
            Assert.Equal(0, exit);
            Assert.Contains("Applicable teeth (priority 0): 11 21", output);
            Assert.Equal(2, output.Split('\n').Count(l => l.Contains("ProstheticBase: 8 vertices, 12 triangles, centre (0, 0, 4)")));

            // Without a tooth of the duplicate denture workflow the step is not offered.
            Scene scene = ProcessorHost.CaseFile.Load(Case("duplicatedenture"));
            scene.Jaw.Teeth[2].ReconstructionType = ReconstructionType.Prosthetic;
            using (var step = new DuplicateDentureGenerateProstheticBaseProcessor())
            {
                int priority = IProcessorPriority;
                Assert.Empty(step.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                // A tooth still without base that holds a bridge keeps the step's priority.
                scene.Jaw.Teeth[2].ReconstructionType = ReconstructionType.DuplicateDenture;
                scene.Jaw.Teeth[0].AddPart(new ToothPart(ToothPartType.Bridge, scene));
                Assert.Equal(2, step.GetApplicableTeeth(scene.Jaw.Teeth, ref priority).Count);
                Assert.Equal(IProcessorPriority, priority);
            }
        }

        [Fact]
        public void ReportingStopsAtItsLicenceHelperAndReportsEachToothSetBehindIt()
        {
            var (exit, output) = Start.Run("ProstheticReportingProcessor", Case("prostheticbase"));
            Assert.Equal(0, exit);
            Assert.Contains("Not applicable to this case.", output);

            // Behind the check: the report of an upper anterior, a left and a right posterior prosthetic tooth.
            Scene scene = ProcessorHost.CaseFile.Load(Case("prostheticbase"));
            scene.Jaw.ProjectDir = Start.NewTempDir();
            var teeth = new List<Tooth>();
            foreach (int number in new[] { 11, 24, 46 })
            {
                Tooth t = scene.Jaw.GetOrCreateByNumber(number);
                ToothPart tooth = Part(ToothPartType.PostProcessedPart, scene, new double[] { number, 0, 0, number + 8, 0, 0, number, 0, 8 }, 0, 1, 2);
                tooth.SetMeshData_String("ProstheticToothSetUniqueIdentifier", "set-" + number);
                t.AddPart(tooth);
                teeth.Add(t);
            }
            using (var report = new ProstheticReportingProcessor { ApplicableTeeth = teeth })
            {
                report.PrepareAction();
                var calls = report.PrepareContentCalls(true);
                Assert.Equal(new[] { "GenerateContentForPosteriorSetLeft", "GenerateContentForPosteriorSetRight", "GenerateContentForAnteriorSetUpper" }, calls.Select(c => c.Method.Name));
                var content = calls.Select(c => c()).ToList();
                Assert.Contains("set-24", content[0].Item2);
                Assert.Equal(800, content[2].Item3.Width);
                report.CreateReport(scene.Jaw, content, true);
            }
            string written = File.ReadAllText(DentalHelperLib.ProstheticReportingHelper.GetReportFileName(scene.Jaw));
            Assert.Contains("set-11", written);
            Assert.Contains("set-46", written);
        }

        [Fact]
        public void ProstheticExtractionCopiesTheClickedNaturalToothFromTheScan()
        {
            var (exit, output) = Start.Run("ProstheticVirtualToothExtractionProcessor", Case("prostheticextraction"), "--click", "-3,0,2", "--key", "Delete");
            Assert.Equal(0, exit);
            Assert.Contains("Applicable teeth (priority 0): 21 11", output);
            Assert.Contains("TOOTH_PART_CEMENTED_ABUTMENT_TOP: 25 vertices, 32 triangles, centre (-3, 0, 0.494)", output);
        }

        [Fact]
        public void ProstheticExtractionPrefersTheCopiedToothAndKeepsItAfterFinalizing()
        {
            Scene scene = ProcessorHost.CaseFile.Load(Case("prostheticextraction"));
            Tooth t21 = scene.Jaw.Teeth[0], t11 = scene.Jaw.Teeth[1];
            Tooth denture = scene.Jaw.GetOrCreateByNumber(12);
            denture.ReconstructionType = ReconstructionType.DentureTooth;
            t11.SetConstructionParam(ConstructionParam.VirtualExtractionInWizardMode, (double)VirtualExtractionInWizardMode.CreatedByCopyAndPaste);
            var copied = new ToothPart(ToothPartType.TOOTH_PART_CEMENTED_ABUTMENT_TOP, scene);
            t11.AddPart(copied);
            using (var step = new ProstheticVirtualToothExtractionProcessor())
            {
                // Marked in the wizard but its model not made by copy and paste: only the natural teeth, priority 0.
                int priority = 7;
                Assert.Equal(new[] { t21, t11 }, step.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                Assert.Equal(0, priority);
                copied.SetMeshData_Int("CreatedByCopyAndPaste", 1);
                Assert.Equal(new[] { t21, t11 }, step.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                Assert.Equal(IProcessorPriority, priority);
                // The wizard narrows the list to the copied tooth.
                step.CalculateApplicableTeethForWizard = true;
                step.ApplicableTeeth = step.GetApplicableTeeth(scene.Jaw.Teeth, ref priority);
                Assert.Equal(new[] { t11 }, step.ApplicableTeeth);
                // Once finalized with that one tooth, it alone stays applicable, wizard or not.
                step.FinalizeAction();
                step.CalculateApplicableTeethForWizard = false;
                copied.SetMeshData_Int("CreatedByCopyAndPaste", 0);
                Assert.Equal(new[] { t11 }, step.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            }
        }

        [Fact]
        public void DuplicateDentureScanEditOffersTheUpperCopyFirst()
        {
            var (exit, output) = Start.Run("DuplicateDentureMeshEditProcessor", Case("duplicatedentureedit"));
            Assert.Equal(0, exit);
            Assert.Contains("Applicable teeth (priority 0): 11 21", output);
            Assert.Contains("Parts to edit: DuplicateDentureScanCopy.", output);
        }

        [Fact]
        public void DuplicateDentureScanEditOnOneJawDropsItsPriorityOnceEditedOrHidden()
        {
            Scene scene = ProcessorHost.CaseFile.Load(Case("duplicatedentureedit"));
            Tooth[] lower = { scene.Jaw.Teeth[2], scene.Jaw.Teeth[3] };
            using (var step = new DuplicateDentureMeshEditProcessor { m_RunOnUpperOrLowerOnly = false })
            {
                int priority = 7;
                step.ApplicableTeeth = step.GetApplicableTeeth(scene.Jaw.Teeth, ref priority);
                Assert.Equal(lower, step.ApplicableTeeth);
                Assert.Equal(7, priority);
                step.PrepareAction();
                step.FinalizeAction();
                Assert.True(lower[0][ToothPartType.DuplicateDentureScanCopy].GetProcessorsUsed(typeof(ScanDataEditProcessor)));
                Assert.Equal(lower, step.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                Assert.Equal(0, priority);
                // Hidden in the wizard, the unedited upper copy gets priority 0 too.
                step.m_RunOnUpperOrLowerOnly = true;
                Config.ApplicationSettings.DuplicateDentureHideMeshEditProcessorInWizard = true;
                try
                {
                    priority = 7;
                    Assert.Equal(2, step.GetApplicableTeeth(scene.Jaw.Teeth, ref priority).Count);
                    Assert.Equal(0, priority);
                }
                finally
                {
                    Config.ApplicationSettings.DuplicateDentureHideMeshEditProcessorInWizard = false;
                }
            }
            // Outside the duplicate denture workflow the step offers nothing.
            foreach (Tooth t in scene.Jaw.Teeth)
                t.ReconstructionType = ReconstructionType.Prosthetic;
            using (var step = new DuplicateDentureMeshEditProcessor())
            {
                int priority = 7;
                Assert.Empty(step.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            }
        }

        /// <summary>The splint case's teeth as areas of the given types, sharing the merged area (the jaw scan's mesh) as input.</summary>
        private static Scene SplintAreas(ReconstructionType first, ReconstructionType second)
        {
            Scene scene = ProcessorHost.CaseFile.Load(Case("splint"));
            var area = new ToothPart(ToothPartType.BiteSplintMergedArea, scene);
            area.CopyMeshFrom(scene.Jaw.Teeth[0][ToothPartType.UpperJawScan]);
            scene.Jaw.Teeth[0].ReconstructionType = first;
            scene.Jaw.Teeth[1].ReconstructionType = second;
            foreach (Tooth t in scene.Jaw.Teeth)
            {
                t.AxisOcclusal = new Vec3(0, 0, -1);
                t.AddPart(area);
            }
            return scene;
        }

        [Fact]
        public void BiteSplintSegmentationIsProposedForMarkedImplantAreasUntilAllAreSegmented()
        {
            // Behind licence module 15.
            Scene scene = SplintAreas(ReconstructionType.BiteSplintAreaMarkedImplant, ReconstructionType.BiteSplintMergedArea);
            using (var step = new BiteSplintMultiToothSegmentationProcessor())
            {
                int priority = 0;
                Assert.Equal(2, step.GetApplicableTeeth(scene.Jaw.Teeth, ref priority).Count);
                Assert.Equal(IProcessorPriority, priority);
                // Merged areas alone are offered, but not proposed unless the setting asks for it.
                scene.Jaw.Teeth[0].ReconstructionType = ReconstructionType.BiteSplintMergedArea;
                priority = 0;
                Assert.Equal(2, step.GetApplicableTeeth(scene.Jaw.Teeth, ref priority).Count);
                Assert.Equal(0, priority);
                Config.ApplicationSettings.BiteSplintToothSegmentationInWizardForNormalBiteSplint = true;
                try
                {
                    priority = 0;
                    step.GetApplicableTeeth(scene.Jaw.Teeth, ref priority);
                    Assert.Equal(IProcessorPriority, priority);
                    // Once every tooth has its segmented bite splint tooth, no longer.
                    foreach (Tooth t in scene.Jaw.Teeth)
                        t.AddPart(new ToothPart(ToothPartType.BiteSplint, scene));
                    priority = 0;
                    Assert.Equal(2, step.GetApplicableTeeth(scene.Jaw.Teeth, ref priority).Count);
                    Assert.Equal(0, priority);
                }
                finally
                {
                    Config.ApplicationSettings.BiteSplintToothSegmentationInWizardForNormalBiteSplint = false;
                }
                // Segmentation not allowed, or teeth that are no bite splint areas: nothing.
                Config.ApplicationSettings.BiteSplintToothSegmentationAllowed = false;
                try
                {
                    Assert.Empty(step.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                }
                finally
                {
                    Config.ApplicationSettings.BiteSplintToothSegmentationAllowed = true;
                }
                foreach (Tooth t in scene.Jaw.Teeth)
                    t.ReconstructionType = ReconstructionType.BiteSplint;
                Assert.Empty(step.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            }
        }

        [Fact]
        public void DuplicateDentureSegmentationStopsAtItsLicenceAndTakesOneJawAfterTheOther()
        {
            var (exit, output) = Start.Run("DuplicateDentureToothSegmentationProcessor", Case("duplicatedenture"));
            Assert.Contains("Refused: the processor's licence check refuses it.", output);
            Assert.DoesNotContain("Applicable teeth", output);

            // Behind the check: the denture copies of both jaws as the segmentation's input.
            Scene scene = ProcessorHost.CaseFile.Load(Case("duplicatedentureedit"));
            foreach (Tooth[] jaw in new[] { scene.Jaw.Teeth.Take(2).ToArray(), scene.Jaw.Teeth.Skip(2).ToArray() })
            {
                var input = new ToothPart(ToothPartType.PrimaryFirstImageForEditingAndVisualization, scene);
                input.CopyMeshFrom(jaw[0][ToothPartType.DuplicateDentureScanCopy]);
                foreach (Tooth t in jaw)
                {
                    t.AxisOcclusal = new Vec3(0, 0, 1);
                    t.AddPart(input);
                }
            }
            Tooth[] lower = { scene.Jaw.Teeth[2], scene.Jaw.Teeth[3] };
            using (var step = new DuplicateDentureToothSegmentationProcessor())
            {
                int priority = 0;
                Assert.Equal(new[] { 11, 21 }, step.GetApplicableTeeth(scene.Jaw.Teeth, ref priority).Select(t => t.ToothNumber));
                Assert.Equal(IProcessorPriority, priority);
                scene.Jaw.Teeth[0].AddPart(new ToothPart(ToothPartType.DuplicateDenture, scene));
                scene.Jaw.Teeth[1].AddPart(new ToothPart(ToothPartType.DuplicateDenture, scene));
                priority = 0;
                Assert.Equal(lower, step.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                Assert.Equal(IProcessorPriority, priority);
                foreach (Tooth t in lower)
                    t.AddPart(new ToothPart(ToothPartType.DuplicateDenture, scene));
                Assert.Empty(step.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                Assert.Equal(0, priority);
            }
            // The tooth's own generation mode wins over the setting.
            Assert.Equal(0, DuplicateDentureToothSegmentationProcessor.GetDuplicateDentureToothGenerationMode(lower[0]));
            lower[0].SetConstructionParam(ConstructionParam.DuplicateDentureToothGenerationMode, 2);
            Assert.Equal(2, DuplicateDentureToothSegmentationProcessor.GetDuplicateDentureToothGenerationMode(lower[0]));
        }

        [Fact]
        public void LingualBandIsOfferedOnTheDieButNotBesideAnAbutmentCrownOrPlateMarker()
        {
            var scene = new Scene();
            var t = new Tooth(33) { ReconstructionType = ReconstructionType.AnatomicCrown };
            scene.Jaw.AddTooth(t);
            using (var step = new LingualBandProcessor())
            {
                int priority = 7;
                Assert.False(step.IsApplicableTooth(t, scene.Jaw.Teeth, ref priority));
                var die = new ToothPart(ToothPartType.DieAbutment, scene);
                t.AddPart(die);
                Assert.Null(step.IsApplicableTooth(t, scene.Jaw.Teeth, ref priority));
                // Not proposed in the wizard unless the setting shows it, nor once it ran on the die.
                Assert.Equal(0, priority);
                foreach (ToothPartType beside in new[] { ToothPartType.AbutmentCrown, ToothPartType.AbutmentPlateMarker })
                {
                    var part = new ToothPart(beside, scene);
                    t.AddPart(part);
                    Assert.False(step.IsApplicableTooth(t, scene.Jaw.Teeth, ref priority));
                    t.RemovePart(part);
                }
            }
        }

        [Fact]
        public void OldDentureMarginIsMadeOnTheChosenArchWithTheWholeDentureBeside()
        {
            // Behind the control: the stand-in's workflow check finds no duplicate denture tooth among gum
            // teeth alone, so the step keeps to the arch of the tooth the user chose.
            Scene scene = ProcessorHost.CaseFile.Load(Case("duplicatedenturemargin"));
            Tooth t11 = scene.Jaw[11], t21 = scene.Jaw[21];
            Tooth t41 = scene.Jaw.GetOrCreateByNumber(41);
            t41.ReconstructionType = ReconstructionType.Gum;
            var lowerDenture = new ToothPart(ToothPartType.JawDenture, scene);
            lowerDenture.CopyMeshFrom(t11[ToothPartType.JawDenture]);
            t41.AddPart(lowerDenture);
            using (var step = new DuplicateDentureMarginOldProcessor())
            {
                int priority = 0;
                Assert.Empty(step.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                step.CurrentTooth = t41;
                Assert.Equal(new[] { t41 }, step.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                step.CurrentTooth = t11;
                step.ApplicableTeeth = step.GetApplicableTeeth(scene.Jaw.Teeth, ref priority);
                Assert.Equal(new[] { t11, t21 }, step.ApplicableTeeth);
                step.PrepareAction();
                foreach (Tooth t in step.ApplicableTeeth)
                    step.FinalizeActionForTooth(t);
                step.FinalizeAction();
            }
            // The margin is the denture's open border: the whole denture lies on its occlusal side.
            Assert.Equal(10, t11[ToothPartType.DuplicateDentureMargin].TriangleCount);
            ToothPart whole = t11[ToothPartType.EntireDenture];
            Assert.Same(whole, t21[ToothPartType.EntireDenture]);
            Assert.Equal(10, whole.TriangleCount);
            Assert.Null(t41[ToothPartType.EntireDenture]);
        }

        [Fact]
        public void RepairedMarginIsCutFromTheOriginalScanWhereTheMarkerLies()
        {
            Scene scene = ProcessorHost.CaseFile.Load(Case("duplicatedenturemargin"));
            Tooth t11 = scene.Jaw[11];
            ToothPart scan = t11[ToothPartType.JawDenture];
            scan.MatrixToWorld = Matrix4.Translation(new Vec3(0, 0, 10));
            // The marker: a square around the denture, at 14 mm in the world, i.e. 4 mm up the scan.
            ToothPart marker = Part(ToothPartType.MarginLine, scene, new double[] { -12, -7, 0, 12, -7, 0, 12, 7, 0, -12, 7, 0 });
            marker.MatrixToWorld = Matrix4.Translation(new Vec3(0, 0, 14));
            using (var step = new DuplicateDentureMarginOldProcessor { ApplicableTeeth = new List<Tooth> { t11 } })
            {
                ToothPart part = step.GenerateToothPartRepaired(t11, scan, marker, new Vec3(0, 0, 1), true);
                // Only the denture's top lies above the marker.
                Assert.Same(part, t11[ToothPartType.DuplicateDentureMargin]);
                Assert.Equal(2, part.TriangleCount);
                Assert.All(part.GetVerticesInWorld(), v => Assert.Equal(18, v.z, 9));
                Assert.NotNull(t11[ToothPartType.EntireDenture]);
                Assert.Null(step.GenerateToothPartRepaired(t11, scan, marker, Vec3.NaN, true));
            }
        }

        private const int IProcessorPriority = DentalHelperLib.IProcessor.HighPriority;
    }
}
