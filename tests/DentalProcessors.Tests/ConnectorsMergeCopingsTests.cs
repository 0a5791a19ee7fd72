using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>Connectors, merging, copings and wax-ups, insertion directions and margins, inlays, posts, thimble crowns.</summary>
    public class ConnectorsMergeCopingsTests
    {
        private static string BottomsCase => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", "bottoms", "bottoms.case");

        private static Tooth LoadTooth(int number)
        {
            return ProcessorHost.CaseFile.Load(BottomsCase).Jaw.Teeth.Single(t => t.ToothNumber == number);
        }

        /// <summary>Runs a processor on the teeth as the host does behind its licence check.</summary>
        private static void RunBehindLicence(DentalHelperLib.IProcessor processor, params Tooth[] teeth)
        {
            processor.ApplicableTeeth = teeth.ToList();
            processor.PrepareAction();
            processor.FinalizeAction();
        }

        private static unsafe List<Vec3> Corners(ToothPart part)
        {
            IMesh* mesh = part.GetMesh();
            return Enumerable.Range(0, mesh->VertexCount).Select(i => mesh->GetVertex(i)).ToList();
        }

        [Fact]
        public void InsertionDirectionGivesTheBridgeItsAxisAndMakesTheBottomsAgain()
        {
            var (exit, output) = Start.Run("ThimbleCrownInsertionDirectionProcessor", BottomsCase);
            Assert.Equal(0, exit);
            Assert.Contains("Applicable teeth (priority 100): 13 15", output);
            // 15 had no axis: it takes the one of its bridge.
            Assert.Contains("Insertion axis of tooth 15: (0, 0.6, 0.8)", output);
            // The bottoms were made again, now with their cement gap.
            Assert.Contains("CrownBottom: 8 vertices, 12 triangles, centre (3, 3, 2.502)", output);

            // Behind the licence: the bottoms follow the axis the step keeps; the crowns' insertion axes stay unset.
            List<Tooth> bridge = ProcessorHost.CaseFile.Load(BottomsCase).Jaw.Teeth.Where(t => t.ToothNumber == 13 || t.ToothNumber == 15).ToList();
            bridge[0].AxisHybridCrownBottom = new Vec3(0.6, 0, 0.8);
            RunBehindLicence(new ThimbleCrownInsertionDirectionProcessor(), bridge.ToArray());
            Assert.All(bridge, t => Assert.Equal("(0.6, 0, 0.8)", t[ToothPartType.CrownBottom].AxisOcclusal.ToString()));
            Assert.All(bridge, t => Assert.True(t.AxisInsertion.isNaN_Or_Infinity));
            // A tooth not joined to the others keeps its own axis: 21 its occlusal one, not 16's.
            Tooth t16 = LoadTooth(16), t21 = t16.Jaw.Teeth.Single(t => t.ToothNumber == 21);
            t21.AxisOcclusal = new Vec3(0, -0.8, 0.6);
            var insertion = new InsertionDirectionProcessor();
            RunBehindLicence(insertion, t16, t21);
            Assert.Equal("(0, -0.8, 0.6)", t21.AxisInsertion.ToString());
            // Undo takes the new axis back.
            insertion.UndoAction();
            Assert.True(t21.AxisInsertion.isNaN_Or_Infinity);
        }

        [Fact]
        public void InlayBottomStopsAtItsLicenceAndBehindItOffsetsTheMarginByGapAndSpacing()
        {
            var (exit, output) = Start.Run("InlayBottomProcessor", BottomsCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 10 is not activated", output);

            Tooth t = LoadTooth(16);
            ToothPart margin = t[ToothPartType.MarginMerged];
            using (var inlay = new InlayBottomProcessor())
            {
                RunBehindLicence(inlay, t);
                ToothPart bottom = t[ToothPartType.Construction];
                Assert.NotNull(bottom);
                Assert.True(bottom.GetProcessorsUsed(typeof(InlayBottomProcessor)));
                // The inlay's spacing is uniform: every corner moved 0.05 (gap) + 0.1 (spacing) outward.
                List<Vec3> before = Corners(margin), after = Corners(bottom);
                for (int i = 0; i < before.Count; i++)
                    Assert.Equal(0.15, (after[i] - before[i]).GetLength(), 9);

                inlay.UndoAction();
                Assert.Null(t[ToothPartType.Construction]);
            }
        }

        [Fact]
        public void InlayBottomUnattendedSetsUnsetBordersToZeroAndKeepsSetOnes()
        {
            Tooth t = LoadTooth(16);
            using (var inlay = new InlayBottomProcessor())
            {
                t.SetConstructionParam(inlay.CrownBorderHorizontalSizeParam(), 0.3);
                inlay.ApplicableTeeth = new List<Tooth> { t };
                inlay.DoNonInteractivePrepareAndFinalizeAction();
                Assert.Equal(0.3, t.GetConstructionParam(inlay.CrownBorderHorizontalSizeParam()));
                Assert.Equal(0.0, t.GetConstructionParamOrNullIfNotDefined(inlay.CrownBorderVerticalSizeParam()));
                Assert.Equal(0.0, t.GetConstructionParamMinimumOrNaN(inlay.CrownBorderVerticalSizeParam()));
                Assert.NotNull(t[ToothPartType.Construction]);
            }
        }

        [Fact]
        public void PostBottomStopsAtItsLicenceAndBehindItFollowsThePostAxis()
        {
            var (exit, output) = Start.Run("PostBottomProcessor", BottomsCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 32 is not activated", output);

            Tooth t = LoadTooth(21);
            using (var post = new PostBottomProcessor())
            {
                int priority = 0;
                Assert.Equal(new[] { t }, post.GetApplicableTeeth(new List<Tooth> { t }, ref priority));
                t.AxisEndoCrownPost = Vec3.NaN;
                Assert.Empty(post.GetApplicableTeeth(new List<Tooth> { t }, ref priority));

                // The bottom follows the post axis; the crown's insertion axis stays.
                t.AxisEndoCrownPost = new Vec3(0.3, 0, 1);
                t.AxisInsertion = new Vec3(0, 0.1, 1);
                RunBehindLicence(post, t);
                Assert.Equal("(0.3, 0, 1)", t[ToothPartType.PostBottom].AxisOcclusal.ToString());
                Assert.Equal("(0, 0.1, 1)", t.AxisInsertion.ToString());
                Assert.Equal("(0.3, 0, 1)", t.AxisEndoCrownPost.ToString());
            }
        }

        [Fact]
        public void ThimbleBottomFollowsTheThimbleModelsAxisAndTheToothsInsertionAxisStays()
        {
            Tooth t = LoadTooth(16);
            var model = new ToothPart(ToothPartType.Model_ThimbleModel, t[ToothPartType.MarginMerged].Scene) { AxisOcclusal = new Vec3(0, 0.2, 1) };
            model.CopyMeshFrom(t[ToothPartType.MarginMerged]);
            t.AddPart(model);
            using (var thimble = new ThimbleCrownBottomProcessor())
                RunBehindLicence(thimble, t);
            Assert.Equal("(0, 0.2, 1)", t[ToothPartType.Model_Thimble].AxisOcclusal.ToString());
            Assert.Equal("(0, 0, 1)", t.AxisInsertion.ToString());
        }

        [Fact]
        public void CrownBottomGivesTheOcclusalSpacingToSurfacesFacingAlongTheAxisOnly()
        {
            Tooth t = LoadTooth(13);
            t.RemovePartByType(ToothPartType.CrownBottom);
            // The user moved and tilted the preparation; its axis tilts with it.
            ToothPart preparation = t[ToothPartType.Preparation];
            preparation.MatrixToWorld = Matrix4.Translation(new Vec3(-7, 2, 4)) * Matrix4.Rotation(Vec3.AxisX, Math.PI / 6);
            t.AxisInsertion = preparation.MatrixToWorld.MultDirMatrix(Vec3.AxisZ);
            t.SetConstructionParam(ConstructionParam.CementGapInsertionAxis, 0);
            t.SetConstructionParam(ConstructionParam.AdditionalSpacingOcclusal, 0.2);
            using (var crownBottom = new CrownBottomProcessor())
            {
                RunBehindLicence(crownBottom, t);
                Vec3[] before = preparation.GetVerticesInWorld(), after = t[ToothPartType.CrownBottom].GetVerticesInWorld();
                // The bottom lies on the preparation where it stands. The corners at the margin face down
                // and sideways: they stay; the top corners move up along the axis.
                for (int i = 0; i < 4; i++)
                    Assert.Equal(0.0, (after[i] - before[i]).GetLength(), 9);
                for (int i = 4; i < 8; i++)
                    Assert.True((after[i] - before[i]).Dot(t.AxisInsertion) > 0.01);
                Assert.False(crownBottom.CrownBottomProcessorNeedsToBeRunAgain(t));
                t.AxisInsertion = new Vec3(0, 1, 0);
                Assert.True(crownBottom.CrownBottomProcessorNeedsToBeRunAgain(t));
            }
        }

        [Fact]
        public void UpdatingBottomsMakesCrownBottomsAgainAndReportsTeethWithoutOne()
        {
            Tooth withBottom = LoadTooth(13), withoutBottom = LoadTooth(16);
            var marker = new ToothPart(ToothPartType.MinThickness, withBottom[ToothPartType.CrownBottom].Scene);
            withBottom.AddPart(marker);
            var absent = new List<Tooth>();
            InsertionDirectionProcessor.UpdateBottomsOfTeeth(null, new List<Tooth> { withBottom, withoutBottom }, absent);
            Assert.Equal(new[] { withoutBottom }, absent);
            Assert.True(withBottom[ToothPartType.CrownBottom].GetProcessorsUsed(typeof(CrownBottomProcessor)));
            // The marker was made for the old bottom: it is taken off.
            Assert.Null(withBottom[ToothPartType.MinThickness]);
        }

        [Fact]
        public void BridgeAxisAndProblematicInsertion()
        {
            var insertion = new InsertionDirectionProcessor();
            Tooth a = LoadTooth(13), b = LoadTooth(15);
            a.AxisInsertion = new Vec3(0, 0, 2);
            b.AxisInsertion = new Vec3(0, 2, 0);
            Vec3 common = insertion.AxisInsertionForBridge(new List<Tooth> { a, b });
            Assert.Equal(0, common.x, 9);
            Assert.Equal(Math.Sqrt(0.5), common.y, 9);
            Assert.Equal(Math.Sqrt(0.5), common.z, 9);
            // Without insertion axes the occlusal axes give the direction; without either there is none.
            a.AxisInsertion = b.AxisInsertion = Vec3.NaN;
            Assert.True(insertion.AxisInsertionForBridge(new List<Tooth> { a, b }).isNaN_Or_Infinity);
            a.AxisOcclusal = new Vec3(0, 0, 1);
            Assert.Equal(new Vec3(0, 0, 1).ToString(), insertion.AxisInsertionForBridge(new List<Tooth> { a, b }).ToString());

            // A bottom without an insertion axis, or one inserted from below, is problematic.
            Assert.True(InsertionDirectionProcessor.HasProblematicInsertion(a));
            a.AxisInsertion = new Vec3(0, 0, -1);
            Assert.True(InsertionDirectionProcessor.HasProblematicInsertion(a));
            a.AxisInsertion = new Vec3(0, 0.2, 1);
            Assert.False(InsertionDirectionProcessor.HasProblematicInsertion(a));
            Assert.Equal(Color.Red, InsertionDirectionProcessor.GetInsertionColor(true));

            // The step is urgent while a tooth has no axis (on teeth that are not merged).
            foreach (Tooth t in new[] { a, b })
            {
                t.RemovePartByType(ToothPartType.MergingHelpers_MergedMainCrownTop);
                t.RemovePartByType(ToothPartType.MergingHelpers_AlternativeMergedMainCrownTop);
            }
            int priority = 0;
            insertion.GetApplicableTeeth(new List<Tooth> { a, b }, ref priority);
            Assert.Equal(DentalHelperLib.IProcessor.HighPriority, priority);
        }

        [Fact]
        public void AxesOfDifferentTeethConflictBeyondTheInsertionLimit()
        {
            Tooth a = LoadTooth(13), b = LoadTooth(15);
            a.AxisInsertion = new Vec3(0, 0, 1);
            b.AxisInsertion = new Vec3(0, Math.Sin(Math.PI / 36), Math.Cos(Math.PI / 36)); // 5 degrees off
            var axisA = AxisInfo3D.CreateInsertionAxisInfo3D(a, null, Vec3.Zero, 10, Color.Green);
            var axisB = AxisInfo3D.CreateInsertionAxisInfo3D(b, null, Vec3.Zero, 10, Color.Green);
            Assert.False(axisA.IsConflictingWithTooth(axisB));
            b.AxisInsertion = new Vec3(0, 1, 1); // 45 degrees off
            axisB = AxisInfo3D.CreateInsertionAxisInfo3D(b, null, Vec3.Zero, 10, Color.Green);
            Assert.True(axisA.IsConflictingWithTooth(axisB));
            Assert.True(axisA.IsConflictingWithAverage(axisB));
            // The same tooth's axes never conflict with each other as teeth; without an average there is no conflict.
            Assert.False(axisA.IsConflictingWithTooth(AxisInfo3D.CreateOcclusalAxisInfo3D(a, null, Vec3.Zero, 10, Color.Blue)));
            Assert.False(axisA.IsConflictingWithAverage(null));
            Assert.Equal(new Vec3(0, 0, 10).ToString(), axisA.AxisScaled.ToString());

            axisA.AxisColor = Color.White;
            axisA.IsKeepingInitialColor = true;
            axisA.AxisColor = Color.Red;
            Assert.Equal(Color.White, axisA.AxisColor);
        }

        [Fact]
        public unsafe void ProstheticToothLibraryModelIsAHiddenCopyMadeOnce()
        {
            Tooth t = LoadTooth(21);
            Assert.Null(AdaptProstheticBaseProcessor.CreateProstheticToothLibraryModelBeforeAdaptOrFreeform(t, true));
            var tooth = new ToothPart(ToothPartType.ProstheticTooth, t.Parts[0].Scene);
            tooth.SetMesh(IMesh.Copy(t[ToothPartType.PostPreparation].GetMesh()));
            t.AddPart(tooth);
            // Not from the library and not required: none is made.
            Assert.Null(AdaptProstheticBaseProcessor.CreateProstheticToothLibraryModelBeforeAdaptOrFreeform(t, false));
            ToothPart model = AdaptProstheticBaseProcessor.CreateProstheticToothLibraryModelBeforeAdaptOrFreeform(t, true);
            Assert.False(model.Visible);
            Assert.Equal(8, model.VertexCount);
            Assert.Same(model, AdaptProstheticBaseProcessor.CreateProstheticToothLibraryModelBeforeAdaptOrFreeform(t, true));

            Assert.False(AdaptProstheticBaseProcessor.IsCustomBridgeBottomModeOn(new List<Tooth> { t }));
            t.AddPart(new ToothPart(ToothPartType.CustomBridgeBottomOnNoPartialFramework, tooth.Scene));
            Assert.True(AdaptProstheticBaseProcessor.IsCustomBridgeBottomModeOn(new List<Tooth> { t }));
            Assert.True(AdaptProstheticBaseProcessor.HasUnmergedBridgeSLM(new List<Tooth> { t }));
        }

        private static string MarginCase => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", "margin", "margin.case");

        private static Tooth LoadDie()
        {
            return ProcessorHost.CaseFile.Load(MarginCase).Jaw.Teeth.Single();
        }

        /// <summary>The closed margin the user draws round the die's shoulder (z 2, radius 4.5).</summary>
        private static SplineCurveDrawingInterface ShoulderMargin()
        {
            var spline = new SplineCurveDrawingInterface();
            for (int k = 0; k < 8; k++)
                spline.Points.Add(new Vec3(4.5 * Math.Cos(k * Math.PI / 4), 4.5 * Math.Sin(k * Math.PI / 4), 2));
            return spline;
        }

        [Fact]
        public void MarginStepMakesThePreparationInsideTheMarginOfTheScan()
        {
            var (exit, output) = Start.Run("CorrectPreparationMarginProcessor", MarginCase);
            Assert.Equal(0, exit);
            Assert.Contains("Applicable teeth (priority 0): 36", output);
            // The detected margin is where the die scan ends: all of it is inside.
            Assert.Contains("Preparation: 33 vertices, 56 triangles", output);

            Tooth t = LoadDie();
            using (var margin = new PreparationMarginProcessor())
            {
                margin.m_DrawInterfaceFreeClosed = ShoulderMargin();
                RunBehindLicence(margin, t);
                ToothPart preparation = t[ToothPartType.Preparation];
                // The wall below the shoulder is cut off: the shoulder and top rings and the tip are left.
                Assert.Equal(17, preparation.VertexCount);
                Assert.Equal(24, preparation.TriangleCount);
                Assert.All(Corners(preparation), p => Assert.True(p.z >= 2));
                Assert.True(preparation.GetProcessorsUsed(typeof(PreparationMarginProcessor)));
                // Shown again for the tooth, the margin is the preparation's border, at the shoulder.
                margin.CurrentTooth = t;
                Assert.Equal(8, margin.m_PreparationMargin.PointCount);
                Assert.All(margin.m_PreparationMargin.PointsGlobal, p => Assert.Equal(2, p.z, 9));

                margin.UndoAction();
                Assert.Null(t[ToothPartType.Preparation]);

                // The scan moved: the margin drawn on it where it stands cuts it the same way.
                Vec3 moved = new Vec3(-4, 2, 1.5);
                t[ToothPartType.Prep].MatrixToWorld = Matrix4.Translation(moved);
                for (int k = 0; k < 8; k++)
                    margin.m_DrawInterfaceFreeClosed.Points[k] += moved;
                RunBehindLicence(margin, t);
                Assert.Equal(24, t[ToothPartType.Preparation].TriangleCount);
                Assert.All(t[ToothPartType.Preparation].GetVerticesInWorld(), p => Assert.True(p.z >= 3.5 - 1e-9));
            }
        }

        [Fact]
        public void NewPreparationMakesTheCrownBottomAgainUnlessTheStepSaysNot()
        {
            foreach (bool allow in new[] { true, false })
            {
                Tooth t = LoadDie();
                var oldBottom = new ToothPart(ToothPartType.CrownBottom, t[ToothPartType.Prep].Scene);
                oldBottom.SetMeshFrom(t[ToothPartType.Prep], false);
                t.AddPart(oldBottom);
                using (var margin = new PreparationMarginProcessor { FinalizeActionAllowUpdateCrownBottomsAndInlayBottoms = allow })
                {
                    margin.m_DrawInterfaceFreeClosed = ShoulderMargin();
                    RunBehindLicence(margin, t);
                    Assert.Equal(allow ? 17 : 33, t[ToothPartType.CrownBottom].VertexCount);
                    Assert.Equal(allow, t[ToothPartType.CrownBottom].GetProcessorsUsed(typeof(CrownBottomProcessor)));
                }
            }
        }

        [Fact]
        public void MarginStepMakesNothingWithoutAMarginOrAnAxis()
        {
            Tooth t = LoadDie();
            using (var margin = new PreparationMarginProcessor())
            {
                margin.ApplicableTeeth = new List<Tooth> { t };
                margin.CurrentTooth = t;
                // A margin of two points encloses nothing.
                using (var line = new MeshCurveObjectDotNet(new[] { new Vec3(5, 0, 1), new Vec3(-5, 0, 1) }))
                    Assert.Null(margin.GenerateToothPart(t, line, true));
                // A margin above the whole scan leaves no triangle inside.
                using (var high = new MeshCurveObjectDotNet(new[] { new Vec3(5, 0, 7), new Vec3(0, 5, 7), new Vec3(-5, 0, 7) }))
                    Assert.Null(margin.GenerateToothPart(t, high, true));
                // Without an axis (none of the tooth, none of the scan) there is no occlusal side.
                t.AxisInsertion = Vec3.NaN;
                using (MeshCurveObjectDotNet guessed = margin.GuessInitialMargin(t, new List<Vec3>()))
                    Assert.Null(margin.GenerateToothPart(t, guessed, true));
                Assert.Null(t[ToothPartType.Preparation]);
            }
        }

        [Fact]
        public void CorrectMarginIsOfferedForOneScannedNaturalToothOnly()
        {
            Tooth t = LoadDie();
            using (var correct = new CorrectPreparationMarginProcessor())
            {
                int priority = 0;
                Assert.Equal(new[] { t }, correct.GetApplicableTeeth(new List<Tooth> { t }, ref priority));
                Assert.Equal(0, priority);
                // Several teeth tried at once: none.
                Tooth other = LoadDie();
                Assert.Empty(correct.GetApplicableTeeth(new List<Tooth> { t, other }, ref priority));
                // A natural tooth with a model part is not corrected here.
                t.AddPart(new ToothPart(ToothPartType.Model, t[ToothPartType.Prep].Scene));
                Assert.Empty(correct.GetApplicableTeeth(new List<Tooth> { t }, ref priority));
                // An empty scan counts as none.
                other[ToothPartType.Prep].ClearMesh();
                Assert.Empty(correct.GetApplicableTeeth(new List<Tooth> { other }, ref priority));
            }
        }

        [Fact]
        public void PostPreparationStopsAtItsLicenceAndBehindItMarksThePostModelForTheBottoms()
        {
            bool permitted = DentalData.Config.ApplicationSettings.PermitEndoCrownDesign;
            try
            {
                DentalData.Config.ApplicationSettings.PermitEndoCrownDesign = true;
                Tooth t = LoadDie();
                t.ReconstructionType = ReconstructionType.CROWN_MULTILAYERED;
                t.ImplantType = ImplantType.SCREWABLE;
                t[ToothPartType.Prep].PartType = ToothPartType.PreparationModelClean;
                t[ToothPartType.PreparationModelClean].AxisOcclusal = new Vec3(0, 0, 1);
                using (var post = new PostPreparationProcessor())
                {
                    Assert.Equal(32u, post.m_DongleModuleID);
                    int priority = 0;
                    Assert.Equal(new[] { t }, post.GetApplicableTeeth(new List<Tooth> { t }, ref priority));
                    Assert.Equal(DentalHelperLib.IProcessor.HighPriority, priority);
                    RunBehindLicence(post, t);
                    ToothPart model = t[ToothPartType.PostPreparationModel];
                    Assert.Equal(33, model.VertexCount);
                    Assert.True(model.GetProcessorsUsed(typeof(CrownBottomProcessor)));
                    Assert.True(model.GetProcessorsUsed(typeof(EndoCrownPreparationProcessor)));
                    // Without endo crown design every part is forbidden: no tooth.
                    DentalData.Config.ApplicationSettings.PermitEndoCrownDesign = false;
                    Assert.Empty(post.GetApplicableTeeth(new List<Tooth> { t }, ref priority));
                }
            }
            finally
            {
                DentalData.Config.ApplicationSettings.PermitEndoCrownDesign = permitted;
            }
        }

        [Fact]
        public void EndoCrownPreparationWorksOnTheRegionAroundThePostCavityAndRemovesItAfterwards()
        {
            bool permitted = DentalData.Config.ApplicationSettings.PermitEndoCrownDesign;
            try
            {
                DentalData.Config.ApplicationSettings.PermitEndoCrownDesign = true;
                Tooth t = LoadDie();
                t.ReconstructionType = ReconstructionType.CROWN_MULTILAYERED;
                t.ImplantType = ImplantType.SCREWABLE;
                ToothPart scan = t[ToothPartType.Prep];
                scan.AxisOcclusal = new Vec3(0, 0, 1);
                var crown = new ToothPart(ToothPartType.PrepProviCrown, scan.Scene);
                crown.SetMeshFrom(scan, false);
                t.AddPart(crown);
                var segment = new ToothPart(ToothPartType.PrepProviSplindleSegment, scan.Scene);
                segment.SetMeshFrom(scan, false);
                t.AddPart(segment);
                using (var endo = new EndoCrownPreparationProcessor(new EndoCrownService(), new DentalConfig.Services.UI.UIWindowsMessagingService()))
                {
                    int priority = 0;
                    Assert.Equal(new[] { t }, endo.GetApplicableTeeth(new List<Tooth> { t }, ref priority));
                    RunBehindLicence(endo, t);
                    // The adapted segment is made inside the margin of the region; the region is gone.
                    Assert.Equal(33, t[ToothPartType.PrepProviSplindleSegmentAdapted].VertexCount);
                    Assert.Null(t[ToothPartType.SearchPart]);
                    Assert.Null(endo.SearchPart);

                    // Once the segment exists, extracting the crown preparation that fails is reported.
                    crown.ClearMesh();
                    endo.FinalizeActionForTooth(t);
                    Assert.Contains("EndoCrownPreparationProcessor.GeneratingPreparationFailed", endo.ProcessorException.Reasons);
                }
            }
            finally
            {
                DentalData.Config.ApplicationSettings.PermitEndoCrownDesign = permitted;
            }
        }

        /// <summary>Teeth 13 and 15 of the bottoms case (crown bottoms on stumps) made one bridge: a part held by both.</summary>
        private static List<Tooth> BridgeOf13And15()
        {
            Jaw jaw = ProcessorHost.CaseFile.Load(BottomsCase).Jaw;
            List<Tooth> teeth = jaw.Teeth.Where(t => t.ToothNumber == 13 || t.ToothNumber == 15).ToList();
            var shared = new ToothPart(ToothPartType.Connector, teeth[0][ToothPartType.CrownBottom].Scene);
            teeth.ForEach(t => t.AddPart(shared));
            return teeth;
        }

        private static List<AngleEditToothPart> AngleParts(Tooth t)
        {
            return t.GetAllPartsByType(ToothPartType.AngleEditToothPart).Cast<AngleEditToothPart>().ToList();
        }

        [Fact]
        public void InsertionEditorShowsEachToothAgainstTheBridgeAxisAndReportsConflicts()
        {
            List<Tooth> bridge = BridgeOf13And15();
            bridge[0].AxisInsertion = new Vec3(0, 0, 1);
            bridge[1].AxisInsertion = new Vec3(0, Math.Sqrt(0.5), Math.Sqrt(0.5)); // 45 degrees apart
            var editor = new CrownBottomInsertionDirectionEditor(null, new ToothPartTypeCollection(ToothPartType.CrownBottom));
            editor.StartInsertionEditSession(bridge, null, true, false, true);

            // Each tooth shows its own axis, and the common axis of the bridge hangs on both.
            AngleEditToothPart common = AngleParts(bridge[0]).Single(p => p.IsAggregate);
            Assert.Same(common, AngleParts(bridge[1]).Single(p => p.IsAggregate));
            foreach (Tooth t in bridge)
            {
                AngleEditToothPart own = AngleParts(t).Single(p => !p.IsAggregate);
                Assert.Same(t, own.EditAxis.SourceTooth);
                Assert.True(own.ReferenceAxis.IsAverage);
                Assert.Equal(22.5, own.ShownAngleInDegrees, 6);
            }
            // The teeth are too far apart from each other and from their common axis, the first tooth too.
            Assert.Equal(InsertionLimitStatus.BothViolated, editor.CurrentInsertionLimitStatus);
            Assert.All(bridge, t => Assert.True(AngleParts(t).Single(p => !p.IsAggregate).ConflictingAxes.Single().IsAverage));

            bridge[1].AxisInsertion = new Vec3(0, 0, 1);
            editor.UpdateInsertionEditSession(bridge, true);
            Assert.Equal(InsertionLimitStatus.NoViolation, editor.CurrentInsertionLimitStatus);
            Assert.All(bridge, t => Assert.Empty(AngleParts(t).Single(p => !p.IsAggregate).ConflictingAxes));
            Assert.Equal(0, AngleParts(bridge[1]).Single(p => !p.IsAggregate).ShownAngleInDegrees, 6);

            editor.FinishInsertionEditSession(bridge, true);
            Assert.All(bridge, t => Assert.Empty(AngleParts(t)));
        }

        [Fact]
        public void ReferenceToothReplacesTheBridgeAxisUntilItIsCleared()
        {
            List<Tooth> bridge = BridgeOf13And15();
            bridge[0].AxisInsertion = new Vec3(0, 0, 1);
            bridge[1].AxisInsertion = new Vec3(0, Math.Sin(Math.PI / 36), Math.Cos(Math.PI / 36)); // 5 degrees off
            var editor = new CrownBottomInsertionDirectionEditor(null, new ToothPartTypeCollection(ToothPartType.CrownBottom));
            editor.StartInsertionEditSession(bridge, null, true, false, false);
            Assert.Equal(InsertionLimitStatus.NoViolation, editor.CurrentInsertionLimitStatus);

            editor.UpdateInsertionEditSessionReference(bridge, bridge[0], true, false);
            // No common axis while the teeth are measured against tooth 13, which cannot be turned itself.
            Assert.All(bridge, t => Assert.DoesNotContain(AngleParts(t), p => p.IsAggregate));
            AngleEditToothPart own13 = AngleParts(bridge[0]).Single(), own15 = AngleParts(bridge[1]).Single();
            Assert.False(own13.EditAxis.IsInteractable);
            Assert.True(own15.EditAxis.IsInteractable);
            Assert.Same(bridge[0], own15.ReferenceAxis.SourceTooth);
            Assert.Equal(5, own15.ShownAngleInDegrees, 6);

            editor.UpdateInsertionEditSessionReference(bridge, null, true, false);
            Assert.All(bridge, t => Assert.Single(AngleParts(t), p => p.IsAggregate));
        }

        [Fact]
        public void InsertionEditorLeavesTeethWithoutBottomAlone()
        {
            List<Tooth> bridge = BridgeOf13And15();
            bridge[1].RemovePartByType(ToothPartType.CrownBottom);
            var editor = new CrownBottomInsertionDirectionEditor(null, new ToothPartTypeCollection(ToothPartType.CrownBottom));
            editor.StartInsertionEditSession(bridge, null, true, false, false);
            // 13 shows its own axis and the common one (made from its bottom only); 15 shows none.
            Assert.Equal(2, AngleParts(bridge[0]).Count);
            Assert.Empty(AngleParts(bridge[1]));
        }

        private static string OffsetCase => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", "offset", "offset.case");

        [Fact]
        public void OffsetCopingRunsOnTheOffsetToothAndChangesNoPart()
        {
            var (exit, output) = Start.Run("OffsetCopingProcessor", OffsetCase);
            Assert.Equal(0, exit);
            Assert.Contains("Applicable teeth (priority 0): 36", output);
            Assert.Contains("Nothing changed.", output);
        }

        [Fact]
        public void OffsetStepsOfferNothingWhenCopingsAreSwitchedOffOrTheInlayIsNotLicensed()
        {
            List<Tooth> teeth = ProcessorHost.CaseFile.Load(OffsetCase).Jaw.Teeth;
            bool noCopings = DentalData.Config.ApplicationSettings.NoCopings;
            try
            {
                using (var coping = new OffsetCopingProcessor())
                {
                    int priority = 0;
                    Assert.Equal(new[] { teeth[0] }, coping.GetApplicableTeeth(teeth, ref priority));
                    DentalData.Config.ApplicationSettings.NoCopings = true;
                    Assert.Empty(coping.GetApplicableTeeth(teeth, ref priority));
                }
            }
            finally
            {
                DentalData.Config.ApplicationSettings.NoCopings = noCopings;
            }
            var (exit, output) = Start.Run("OffsetInlayProcessor", OffsetCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 10 is not activated", output);
            // Behind the check too: without module 10 every reconstruction type is forbidden.
            using (var inlay = new OffsetInlayProcessor())
            {
                int priority = 0;
                Assert.Empty(inlay.GetApplicableTeeth(teeth, ref priority));
            }
        }

        [Fact]
        public void InsertionDirectionEditObjectShowsOneArrowForAllTeethOrOnePerTooth()
        {
            List<Tooth> bridge = BridgeOf13And15();
            Vec3 up = new Vec3(0, 0, 1), tilted = new Vec3(0, 0.6, 0.8);
            bridge[0].AxisInsertion = up;
            var edit = new InsertionDirectionEditInterface(bridge[0][ToothPartType.CrownBottom].Scene, bridge, tilted, null);
            Assert.All(bridge, t => Assert.Same(edit, t[ToothPartType.InsertionDirectionEditInterface]));
            // The arrows start at the direction given; the small arrow shows the one the tooth had.
            Assert.Equal(tilted, edit.GetCurrentInsertionDirectionForTooth(bridge[1]));
            Assert.Equal(up, edit.GetOldInsertionDirectionForTooth(bridge[0]));

            // One arrow for all teeth turns them all; one per tooth turns that tooth's only.
            edit.SetCurrentInsertionDirectionForTooth(bridge[0], up);
            Assert.Equal(up, edit.GetCurrentInsertionDirectionForTooth(bridge[1]));
            edit.UniqueInsertionDirectionWithOneArrowOnly = false;
            edit.SetCurrentInsertionDirectionForTooth(bridge[0], tilted);
            Assert.Equal(up, edit.GetCurrentInsertionDirectionForTooth(bridge[1]));
            // Nothing was dragged: releasing the mouse writes nothing to the teeth.
            edit.OnViewerMouseUp(null, null);
            Assert.Equal(up, bridge[0].AxisInsertion);

            // When the viewer reports a change of the teeth, the arrows show the teeth's directions again.
            edit.OnViewerCallbackMessage(null, "axes changed");
            Assert.Equal(up, edit.GetCurrentInsertionDirectionForTooth(bridge[0]));
            Assert.True(edit.GetCurrentInsertionDirectionForTooth(bridge[1]).isNaN_Or_Infinity);
        }
    }
}
