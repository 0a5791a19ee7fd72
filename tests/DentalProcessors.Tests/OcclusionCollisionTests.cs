using System.Collections.Generic;
using System.Linq;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using static DentalData.ImplantPlanning;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>Occlusion adjustment, situation and antagonist correction, collision detection and minimal thickness.</summary>
    public class OcclusionCollisionTests
    {
        private static string Case(string name) => System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cases", name, name + ".case");

        private static string SituCase => System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cases", "situ", "situ.case");

        /// <summary>A part with the given corners (x, y, z each) and triangles (three corner indices each) on the tooth.</summary>
        private static unsafe T Part<T>(T part, Tooth tooth, double[] corners, params int[] triangles) where T : ToothPart
        {
            IMesh* mesh = IMesh.Create(corners.Length / 3, triangles.Length / 3);
            for (int i = 0; i < corners.Length; i++)
                mesh->Vertices[i] = corners[i];
            for (int i = 0; i < triangles.Length; i++)
                mesh->Triangles[i] = triangles[i];
            part.SetMesh(mesh);
            tooth?.AddPart(part);
            return part;
        }

        /// <summary>A flat triangle at height z, lying over the square 0..4 in x and y.</summary>
        private static ToothPart Flat(Tooth tooth, ToothPartType type, double z, Scene scene)
        {
            return Part(new ToothPart(type, scene), tooth, new double[] { 0, 0, z, 4, 0, z, 0, 4, z }, 0, 1, 2);
        }

        [Fact]
        public void PartsCollideWhenTheyCrossOrComeCloserThanTheSafetyDistance()
        {
            var scene = new Scene();
            ToothPart floor = Flat(null, ToothPartType.Implant, 0, scene);
            ToothPart above = Flat(null, ToothPartType.AnchorPin, 0.5, scene);
            // An upright triangle that pierces the floor.
            ToothPart crossing = Part(new ToothPart(ToothPartType.AnchorPin, scene), null, new double[] { 1, 1, -1, 2, 1, -1, 1, 1, 1 }, 0, 1, 2);

            Assert.True(CollisionDetectionService.DoToothPartsCollide(floor, crossing, 0));
            Assert.False(CollisionDetectionService.DoToothPartsCollide(floor, above, 0));
            Assert.False(CollisionDetectionService.DoToothPartsCollide(floor, above, 0.4));
            Assert.True(CollisionDetectionService.DoToothPartsCollide(floor, above, 0.5));
            // Two edges that pass 0.5 mm apart, no corner near the other part.
            ToothPart alongX = Part(new ToothPart(ToothPartType.Implant, scene), null, new double[] { 10, 0, 0, 20, 0, 0, 15, -5, 0 }, 0, 1, 2);
            ToothPart alongY = Part(new ToothPart(ToothPartType.AnchorPin, scene), null, new double[] { 15, 0, 0.5, 15, 10, 0.5, 15, 5, 5 }, 0, 1, 2);
            Assert.False(CollisionDetectionService.DoToothPartsCollide(alongX, alongY, 0.4));
            Assert.True(CollisionDetectionService.DoToothPartsCollide(alongX, alongY, 0.5));
            // The world position counts: moved away, the crossing part is clear.
            crossing.MatrixToWorld = Matrix4.Translation(new Vec3(10, 0, 0));
            Assert.False(CollisionDetectionService.DoToothPartsCollide(floor, crossing, 1));
            Assert.False(CollisionDetectionService.DoToothPartsCollide(floor, floor, 1));
            // A closed part wholly inside another collides with it, either way round.
            ToothPart outer = Part(new ToothPart(ToothPartType.Implant, scene), null, new double[] { 0, 0, 0, 10, 0, 0, 0, 10, 0, 0, 0, 10 }, 0, 2, 1, 0, 1, 3, 0, 3, 2, 1, 2, 3);
            ToothPart inner = Part(new ToothPart(ToothPartType.AnchorPin, scene), null, new double[] { 1, 1, 1, 2, 1, 1, 1, 2, 1, 1, 1, 2 }, 0, 2, 1, 0, 1, 3, 0, 3, 2, 1, 2, 3);
            Assert.True(CollisionDetectionService.DoToothPartsCollide(outer, inner, 0));
            Assert.True(CollisionDetectionService.DoToothPartsCollide(inner, outer, 0));
        }

        [Fact]
        public void ImplantAndAnchorPinOfOneJawAreAnUnacceptableCollision()
        {
            var scene = new Scene();
            Jaw jaw = scene.Jaw;
            var t36 = new Tooth(36);
            var t46 = new Tooth(46);
            jaw.AddTooth(t36);
            jaw.AddTooth(t46);
            var implant = Part(new PlanningImplant(scene), t36, new double[] { 0, 0, 0, 4, 0, 0, 0, 4, 0 }, 0, 1, 2);
            var pin = Part(new AnchorPin(scene), t46, new double[] { 0, 0, 1.2, 4, 0, 1.2, 0, 4, 1.2 }, 0, 1, 2);

            // Without implant planning data nothing is tested.
            Assert.Empty(CollisionDetectionService.GetUnacceptableCollisions(jaw, scene, false, false));

            // Pin and implant keep both safety zones apart: 0.5 + 1.0 = 1.5 > 1.2.
            jaw.ImplantPlanningData = new ImplantPlanningData();
            List<ToothPart> colliding = CollisionDetectionService.GetUnacceptableCollisions(jaw, scene, false, false);
            Assert.Equal(new ToothPart[] { implant, pin }.OrderBy(p => p.ViewerObjectID), colliding.OrderBy(p => p.ViewerObjectID));
            Assert.Equal(CollisionDetectionService.ImplantPlanningCollisionDetectionResult.CollisionsDetectedIncludingCollisionsWithAnchorPinsAndImplants,
                CollisionDetectionService.GetCollisionDetectionResult(jaw, scene, ToothPartTypeCollection.TestForCollisionsInImplantPlanning));
            Assert.True(implant.IsColliding && pin.IsColliding);

            // Smaller zones clear the pair.
            jaw.ImplantPlanningData.SafetyDistanceInvasiveParts = 0.5;
            Assert.False(CollisionDetectionService.AreThereAnyUnacceptableCollisions(jaw, scene, false));
        }

        [Fact]
        public void RestoringTheAcceptedCollisionsGivesEachPartItsAcceptedStateAndColourFlagBack()
        {
            var scene = new Scene();
            Jaw jaw = scene.Jaw;
            var t36 = new Tooth(36);
            var t46 = new Tooth(46);
            jaw.AddTooth(t36);
            jaw.AddTooth(t46);
            var implant = Part(new PlanningImplant(scene), t36, new double[] { 0, 0, 0, 4, 0, 0, 0, 4, 0 }, 0, 1, 2);
            var pin = Part(new AnchorPin(scene), t46, new double[] { 0, 0, 1.2, 4, 0, 1.2, 0, 4, 1.2 }, 0, 1, 2);
            pin.HasAcceptedIntersectionsWithInvasiveParts = true;
            var service = new CollisionDetectionService(jaw, scene, false, false, false, false);
            service.StoreAcceptedCollisionsBackup(jaw);
            implant.HasAcceptedIntersectionsWithInvasiveParts = true;
            implant.KeepsOriginalColorEvenOnCollision = true;
            pin.HasAcceptedIntersectionsWithInvasiveParts = false;
            pin.KeepsOriginalColorEvenOnCollision = true;

            service.RestoreAcceptedCollisionsBackup();
            Assert.False(implant.HasAcceptedIntersectionsWithInvasiveParts);
            Assert.False(implant.KeepsOriginalColorEvenOnCollision);
            Assert.True(pin.HasAcceptedIntersectionsWithInvasiveParts);
            Assert.False(pin.KeepsOriginalColorEvenOnCollision);
        }

        [Fact]
        public void NerveTouchingABoneReductionProfileIsReported()
        {
            var scene = new Scene();
            Jaw jaw = scene.Jaw;
            var t36 = new Tooth(36);
            jaw.AddTooth(t36);
            jaw.ImplantPlanningData = new ImplantPlanningData();
            ToothPart nerve = Flat(t36, ToothPartType.ImplantPlanningInferiorNerveObject, 0, scene);
            ToothPart profile = Part(new ToothPart(ToothPartType.ImplantPlanningBonePillarObject, scene), t36, new double[] { 1, 1, -1, 2, 1, -1, 1, 1, 1 }, 0, 1, 2);

            Assert.Equal(new[] { nerve }, CollisionDetectionService.GetNervePartsCollidingWithBoneReductionProfiles(jaw, scene));
            profile.MatrixToWorld = Matrix4.Translation(new Vec3(0, 0, 5));
            Assert.Empty(CollisionDetectionService.GetNervePartsCollidingWithBoneReductionProfiles(jaw, scene));
        }

        [Fact]
        public unsafe void MarkerLiesTheMinimalThicknessAboveTheBottomAndPushesTheCrownOut()
        {
            var scene = new Scene();
            var tooth = new Tooth(16);
            scene.Jaw.AddTooth(tooth);
            tooth.SetConstructionParam(ConstructionParam.MinThickness, 0.6);
            ToothPart bottom = Flat(tooth, ToothPartType.CrownBottom, 0, scene);
            // A crown surface with one corner only 0.2 above the bottom.
            ToothPart crown = Part(new ToothPart(ToothPartType.AnatomicPart, scene), tooth, new double[] { 1, 1, 0.2, 3, 0, 2, 0, 3, 2 }, 0, 1, 2);

            ToothPart marker = MinThicknessMarkerMaker.GetMarker(tooth);
            Assert.Equal(ToothPartType.MinThicknessMarker, marker.PartType);
            Assert.Same(marker, tooth[ToothPartType.MinThicknessMarker]);
            Assert.False(marker.Visible);
            Assert.Equal(0.6, marker.GetMesh()->GetVertex(0).z, 9);
            // A second ask finds the marker made before.
            Assert.Same(marker, MinThicknessMarkerMaker.GetMarker(tooth, null, null));
            Assert.True(double.IsNaN(MinThicknessMarkerMaker.GetLastAssureThicknessRemainingError(crown)));

            MinThicknessMarkerMaker.AssureThickness(crown, marker);
            Assert.Equal(0.6, crown.GetMesh()->GetVertex(0).z, 9);
            Assert.Equal(2, crown.GetMesh()->GetVertex(1).z, 9);
            Assert.Equal(0, MinThicknessMarkerMaker.GetLastAssureThicknessRemainingError(crown), 9);

            // On a box, each face of the marker stands at the full thickness, at the box's corners too.
            var t17 = new Tooth(17);
            scene.Jaw.AddTooth(t17);
            t17.SetConstructionParam(ConstructionParam.MinThickness, 0.8);
            ToothPart box = Part(new ToothPart(ToothPartType.CrownBottom, scene), t17, new double[] { 0, 0, 0, 4, 0, 0, 4, 4, 0, 0, 4, 0, 0, 0, 4, 4, 0, 4, 4, 4, 4, 0, 4, 4 },
                0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7);
            IMesh* boxMarker = MinThicknessMarkerMaker.GetMarker(t17).GetMesh();
            for (int i = 0; i < 8; i++)
                Assert.Equal(0, (boxMarker->GetVertex(i) - (new Vec3(2, 2, 2) + (box.GetMesh()->GetVertex(i) - new Vec3(2, 2, 2)) * 1.4)).GetLength(), 9);

            // A pontic sits on no bottom, so it has no marker type.
            Assert.Equal(ToothPartType.Undefined, MinThicknessMarkerMaker.GetMinThicknessMarkerTypeForCrownType(tooth, ToothPartType.PonticPart));
        }

        [Fact]
        public void CorrectSituBakesTheUsersPlacementIntoTheSituation()
        {
            var (exit, output) = Start.Run("CorrectSituProcessor", SituCase);
            Assert.Equal(0, exit);
            // Only the tooth with a situation scan; the scan moved down by 1 mm stays where the user put it.
            Assert.Contains("Applicable teeth (priority 0): 46" + System.Environment.NewLine, output);
            Assert.Contains("Situ: 5 vertices, 4 triangles, centre (0, 0, 8.8)" + System.Environment.NewLine, output);
            // The waxup is another step's part and keeps its placement.
            Assert.Contains("Waxup: 5 vertices, 6 triangles, centre (0, 0, 1.2), moved", output);
        }

        [Fact]
        public void SituPriorityDropsForProvisionalCrownSitusUnlessShown()
        {
            var scene = ProcessorHost.CaseFile.Load(SituCase);
            Tooth t46 = scene.Jaw.Teeth[0];
            var processor = new CorrectSituProcessor();
            int priority = 100;
            Assert.Null(processor.IsApplicableTooth(t46, new List<Tooth>(), ref priority));
            Assert.Equal(100, priority);
            t46[ToothPartType.Situ].SetMeshData_Int("CreatedByProvisionalCrown", 1);
            processor.IsApplicableTooth(t46, new List<Tooth>(), ref priority);
            Assert.Equal(0, priority);
            // A second situation scan on the tooth leaves the priority alone.
            priority = 100;
            t46.AddPart(new ToothPart(ToothPartType.Situ, scene));
            processor.IsApplicableTooth(t46, new List<Tooth>(), ref priority);
            Assert.Equal(100, priority);
        }

        [Fact]
        public void IndicatorReportsIntersectingNeighboursButNotTeethThatOnlyComeClose()
        {
            var scene = new Scene();
            foreach (int n in new[] { 11, 21, 41, 12 })
                scene.Jaw.AddTooth(new Tooth(n));
            Tooth t11 = scene.Jaw[11], t21 = scene.Jaw[21], t41 = scene.Jaw[41], t12 = scene.Jaw[12];
            // 11 and 21 (its neighbour on the patient's left) overlap (a corner of 21 0.29 mm inside 11); 41 stands 1 mm below 11; 12 has no model.
            Part(new ToothPart(ToothPartType.ModelBuilder, scene), t11, new double[] { 0, 0, 0, 4, 0, 0, 0, 4, 0, 0, 0, 4 }, 0, 2, 1, 0, 1, 3, 0, 3, 2, 1, 2, 3);
            Part(new ToothPart(ToothPartType.ModelBuilder, scene), t21, new double[] { 2.5, 0.5, 0.5, 8, 0.5, 0.5, 2.5, 3, 0.5, 2.5, 0.5, 3 }, 0, 2, 1, 0, 1, 3, 0, 3, 2, 1, 2, 3);
            Part(new ToothPart(ToothPartType.ModelBuilder, scene), t41, new double[] { 0, 0, -1, 4, 0, -1, 0, 4, -1 }, 0, 1, 2);

            using (var indicator = new HeuristicNeighborAndAntagonistToothIntersectionAndDistanceIndicator(new Viewer(), new List<Tooth> { t11, t12 }, ToothPartType.ModelBuilder))
            {
                var intersecting = indicator.GetTeethIntersecting();
                Assert.Single(intersecting);
                Assert.Equal(new[] { 11, 21 }, new[] { intersecting[0].Item1.ToothNumber, intersecting[0].Item2.ToothNumber });
                // Only intersections are kept by default: the antagonist 1 mm away is in no range.
                Assert.Empty(indicator.GetTeethWithinThisRange(0, 10));
            }
            // Models that cross with no corner of either inside the other intersect too: 21's long edge runs through 11.
            Part(t21[ToothPartType.ModelBuilder], null, new double[] { 1, 1, -3, 1.5, 1, -3, 1, 1.5, -3, 1, 1, 6 }, 0, 2, 1, 0, 1, 3, 0, 3, 2, 1, 2, 3);
            using (var indicator = new HeuristicNeighborAndAntagonistToothIntersectionAndDistanceIndicator(new Viewer(), new List<Tooth> { t11 }, ToothPartType.ModelBuilder))
                Assert.Single(indicator.GetTeethIntersecting());
        }

        [Fact]
        public void StartChecksTheImplantPlanningForCollisions()
        {
            var (exit, output) = Start.Run("CollisionDetectionService", Case("collision"));
            Assert.Equal(0, exit);
            // The pin 1 mm from the implant is within both zones (1.5 mm); the nerve 0.5 mm below 46's implant within its 1 mm.
            Assert.Contains("Colliding: AnchorPin of 37, Implant of 36, ImplantPlanningInferiorNerveObject of 46, Implant of 46", output);
            // A nerve collision may be resolved later; pin and implant of one jaw may not.
            Assert.Contains("Unacceptable: AnchorPin of 37, Implant of 36" + System.Environment.NewLine, output);
            Assert.Contains("Result: CollisionsDetectedIncludingCollisionsWithNerves", output);
        }

        [Fact]
        public void StartMakesTheMinimalThicknessMarkerOfTeethWithABottom()
        {
            var (exit, output) = Start.Run("MinThicknessMarkerMakerService", Case("minthickness"));
            Assert.Equal(0, exit);
            Assert.Contains("MakeMarker: done", output);
            // Each face of the stump stands 0.6 off, its slanted walls too: the top corners at z 4.6, the foot's at 0.447.
            Assert.Contains("MinThicknessMarker: 8 vertices, 10 triangles, centre (0, 0, 2.524), hidden", output);
            // 17 has no preparation: no marker.
            Assert.Equal(1, output.Split('\n').Count(l => l.Contains("  MinThicknessMarker:")));
        }

        [Fact]
        public unsafe void CorrectAntagonistBakesTheUsersMoveIntoTheAntagonist()
        {
            var (exit, output) = Start.Run("CorrectAntagonistProcessor", Case("correctantagonist"));
            // Started on the antagonist scan: every tooth of the bridge.
            Assert.Contains("Applicable teeth (priority 0): 46 45" + System.Environment.NewLine, output);

            // The host's lifecycle, as the start runs it.
            var scene = ProcessorHost.CaseFile.Load(Case("correctantagonist"));
            ToothPart antagonist = scene.Jaw[46][ToothPartType.Antagonist];
            var processor = new CorrectAntagonistProcessor { StartLocationInfo = new ObjectPartInfo(antagonist) };
            int priority = 0;
            processor.ApplicableTeeth = processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority);
            processor.PrepareAction();
            // The warning about parts that were not moved is a WPF notification: not run here.
            System.Exception e = Record.Exception(() => processor.FinalizeAction());
            Assert.True(e == null || e is System.IO.FileNotFoundException && e.Message.Contains("PresentationFramework"), e?.ToString());
            Assert.Equal(Matrix4.Identity.ToString(), antagonist.MatrixToWorld.ToString());
            // The roof over 46 stood at z 10 (apex 11): moved 0.5 mm down into its mesh.
            Assert.Equal(9.5, antagonist.GetMesh()->GetVertex(0).z, 9);
        }

        [Fact]
        public void CorrectAntagonistNeedsValidTeethAndAStartOnTheAntagonist()
        {
            var scene = ProcessorHost.CaseFile.Load(Case("correctantagonist"));
            var processor = new CorrectAntagonistProcessor();
            int priority = 0;
            // Not started on a part: not offered, unless the wizard added the step by itself.
            Assert.Empty(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            processor.WasSecretlyAddedToWizardHistory = true;
            Assert.Equal(2, processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority).Count);
            // Started on another part than the antagonist.
            processor.WasSecretlyAddedToWizardHistory = false;
            var situ = new ToothPart(ToothPartType.Situ, scene);
            scene.Jaw[46].AddPart(situ);
            processor.StartLocationInfo = new ObjectPartInfo(situ);
            Assert.Empty(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            // One tooth without a valid number rejects the whole selection.
            processor.StartLocationInfo = new ObjectPartInfo(scene.Jaw[46][ToothPartType.Antagonist]);
            Assert.Equal(2, processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority).Count);
            Assert.Empty(processor.GetApplicableTeeth(new List<Tooth> { scene.Jaw[46], new Tooth(19) }, ref priority));
        }

        /// <summary>The brush-size slider of the step's control.</summary>
        private class Slider : DentalGUIHelper.IValueSlider
        {
            public void ConfigureSlider(double max, double min, double? value, bool logarithmic, double? stepSize, string unit)
            {
            }

            public bool IsEnabled { get; set; }

            public double? Value { get; set; }
        }

        /// <summary>The brush as the control uses it, with the mouse handler the viewer calls.</summary>
        private class Brush : OcclusionsSelectionWithBrush
        {
            public void MouseOver(ToothPart part, Vec3 point, System.Windows.Forms.MouseButtons button)
            {
                OnMouseMoveOverObject(new ViewerMouseEventArgs(new ObjectPartInfo(part, true, point, Vec3.NaN, -1, -1)) { Button = button });
            }
        }

        [Fact]
        public void BrushMarksOcclusionsAndGivesThePartsBackAsTheyWere()
        {
            var scene = new Scene();
            var tooth = new Tooth(36);
            scene.Jaw.AddTooth(tooth);
            // Two corners 1 mm apart and one 4 mm away.
            ToothPart crown = Part(new ToothPart(ToothPartType.AnatomicPart, scene), tooth, new double[] { 0, 0, 0, 1, 0, 0, 4, 0, 0 }, 0, 1, 2);
            ToothPart other = Flat(tooth, ToothPartType.Antagonist, 5, scene);
            other.FreeformingAllowed = false;
            var parts = new List<ToothPart> { crown, other };
            var slider = new Slider { Value = 1.5 };

            using (var brush = new Brush())
            {
                brush.InitializeBrush(parts, scene, slider);
                Assert.Equal(1.5, brush.BrushRadius);
                Assert.Equal(1.501, scene.FreeformSettings.wfnc.Width, 9);
                Assert.True(scene.ShowBrushOnMeshes && other.FreeformingAllowed);
                Assert.Same(slider, scene.MouseWheelShiftSlider);
                Assert.True(brush.AreHereActiveTextures(parts));
                Assert.False(OcclusionsSelectionWithBrush.IsSomethingMarked(parts));

                // Only the left button paints, the corners within the radius of the point.
                brush.MouseOver(crown, new Vec3(0, 0, 0), System.Windows.Forms.MouseButtons.None);
                Assert.False(OcclusionsSelectionWithBrush.IsSomethingMarked(crown));
                brush.MouseOver(crown, new Vec3(0, 0, 0), System.Windows.Forms.MouseButtons.Left);
                Assert.Equal(new[] { 0.0, 0.0, 1.0 }, crown.GetDeformationWeights());
                Assert.False(OcclusionsSelectionWithBrush.IsCompletelyMarkedTooth(crown));
                brush.SelectAll(parts);
                Assert.True(OcclusionsSelectionWithBrush.IsCompletelyMarkedTooth(other));
                brush.Deselect(other);
                Assert.False(OcclusionsSelectionWithBrush.IsSomethingMarked(other));

                brush.DestroyBrush(parts, scene);
                Assert.False(scene.ShowBrushOnMeshes || other.FreeformingAllowed);
                Assert.Null(scene.MouseWheelShiftSlider);
                Assert.False(brush.AreHereActiveTextures(parts));
                // The marks stay for the step to use.
                Assert.True(OcclusionsSelectionWithBrush.IsSomethingMarked(parts));
            }
        }

        [Fact]
        public void BrushStartedTwiceStillGivesThePartsBackAsTheyWere()
        {
            var scene = new Scene();
            var tooth = new Tooth(36);
            scene.Jaw.AddTooth(tooth);
            ToothPart other = Flat(tooth, ToothPartType.Antagonist, 5, scene);
            other.FreeformingAllowed = false;
            var parts = new List<ToothPart> { other };

            using (var brush = new Brush())
            {
                brush.InitializeBrush(parts, scene, new Slider { Value = 1.5 });
                brush.InitializeBrush(parts, scene, new Slider { Value = 1.5 });
                brush.DestroyBrush(parts, scene);
                Assert.False(other.FreeformingAllowed);
            }
        }
    }
}
