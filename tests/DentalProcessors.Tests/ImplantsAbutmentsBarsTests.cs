using System;
using System.IO;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>Abutments, scan-abutment markers and implants, screw channels and emergence profiles, bars.</summary>
    public class ImplantsAbutmentsBarsTests
    {
        private static string AbutmentCase => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", "abutment", "abutment.case");

        private static Tooth LoadTooth(string caseFile, int number)
        {
            return ProcessorHost.CaseFile.Load(caseFile).Jaw.Teeth.Single(t => t.ToothNumber == number);
        }

        [Fact]
        public void AbutmentEditStopsAtItsLicenceAndBehindItBuildsTheBottomWithTheScrewChannel()
        {
            var (exit, output) = Start.Run("AbutmentEditProcessor", AbutmentCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 2 is not activated", output);

            Tooth t = LoadTooth(AbutmentCase, 36);
            using (var processor = new AbutmentEditProcessor { ApplicableTeeth = { t } })
            {
                processor.PrepareAction();
                processor.FinalizeAction();
                // The support's 48 triangles less the two centre fans inside the 2 mm channel.
                Assert.Equal(36, t[ToothPartType.AbutmentBottom].TriangleCount);
                Assert.Equal(0, t[ToothPartType.AbutmentBottom].GetMeshData_Int("AbutmentBottomNeedsDesignUpdate"));
                // The design limits measure from the bottom's margin, the rim its walls rise to (4 mm wide, at z 3):
                // a post up to z 7 is 4 mm high.
                var top = new ToothPart(ToothPartType.AbutmentTop, t[ToothPartType.AbutmentSupport].Scene);
                top.CopyMeshFrom(t[ToothPartType.ImplantScanbody]);
                t.AddPart(top);
                t.AxisAbutmentTop = Vec3.AxisZ;
                t.SetConstructionParam(ConstructionParam.AbutmentPostMaxHeight, 3.7);
                t.SetConstructionParam(ConstructionParam.EmergenceProfileMaxDiameter, 3.9);
                t.SetConstructionParam(ConstructionParam.EmergenceProfileMinDiameter, 3.8);
                string messages = "";
                AbutmentDesignLimitValidator.ValidateAbutmentDesignLimits(new System.Collections.Generic.List<Tooth> { t }, null, ref messages, new System.Collections.Generic.List<ToothPart>(), false);
                Assert.Contains("AbutmentMaxPostHeightLimitViolation", messages);
                Assert.Contains("EmergenceProfileMaxDiameterLimitViolation", messages);
                Assert.DoesNotContain("EmergenceProfileMinDiameterLimitViolation", messages);
                processor.UndoAction();
                Assert.Null(t[ToothPartType.AbutmentBottom]);
            }
        }

        [Fact]
        public void AbutmentEditIsRefusedForEveryToothWhileTheLicenceIsMissing()
        {
            Tooth t = LoadTooth(AbutmentCase, 36);
            int priority = 0;
            Assert.NotEqual(true, new AbutmentEditProcessor().IsApplicableTooth(t, new System.Collections.Generic.List<Tooth>(), ref priority));
            // The bottom step itself (no licence gate of its own here) takes the custom abutment only.
            Assert.Equal(true, new AbutmentBottomProcessor().IsApplicableTooth(t, new System.Collections.Generic.List<Tooth>(), ref priority));
            t.ImplantType = ImplantType.ScrewedImplant;
            Assert.Equal(false, new AbutmentBottomProcessor().IsApplicableTooth(t, new System.Collections.Generic.List<Tooth>(), ref priority));
        }

        [Fact]
        public void DefaultScrewChannelFollowsTheAbutmentTopWithinTheImplantsAngleRange()
        {
            Tooth t = LoadTooth(AbutmentCase, 36);
            Assert.True(AbutmentBottomProcessor.SetScrewChannelDirectionToDefault(t));
            Assert.False(AbutmentBottomProcessor.HasAngulatedScrewChannel(t));
            Assert.Equal(0.0, AbutmentBottomProcessor.GetCurrentScrewChannelAngulationInDegrees(t), 6);

            // The abutment top leans 30 degrees; the implant allows 20 at most.
            t.AxisAbutmentTop = Matrix4.Rotation(Vec3.AxisX, 30 * Math.PI / 180).MultDirMatrix(Vec3.AxisZ);
            t.ImplantConfig.SelectedAxisScrewChannelMaxUserAngle = 20;
            Assert.True(AbutmentBottomProcessor.SetScrewChannelDirectionToDefault(t));
            Assert.True(AbutmentBottomProcessor.HasAngulatedScrewChannel(t));
            Assert.Equal(20.0, AbutmentBottomProcessor.GetCurrentScrewChannelAngulationInDegrees(t), 6);
            Assert.Single(t.GetAllPartsByType(ToothPartType.ScrewChannel));
            Vec3 axis;
            Assert.Equal(30.0, AbutmentBottomProcessor.GetCurrentAbutmentTopToAbutmentBottomAngulationInDegrees(t, null, out axis, true), 6);
            // Custom abutments with crown are screw-retained: measured only when enforced.
            t.ImplantType = ImplantType.CustomAbutmentWithCrown;
            Assert.True(double.IsNaN(AbutmentBottomProcessor.GetCurrentAbutmentTopToAbutmentBottomAngulationInDegrees(t, null, out axis, false)));

            // Without a diameter no channel is made.
            Tooth natural = LoadTooth(AbutmentCase, 46);
            Assert.False(AbutmentBottomProcessor.SetScrewChannelDirectionToDefault(natural));
        }

        [Fact]
        public void ScrewChannelWallIsKeptAtTheMinimalThicknessAndUpdatesOnlyMarkedBottoms()
        {
            Tooth t = LoadTooth(AbutmentCase, 36);
            Assert.False(AbutmentBottomProcessor.UpdateExistingAbutmentBottomAfterAbutmentSupportChanged(t, false, null));
            AbutmentBottomProcessor.SetScrewChannelDirectionToDefault(t);
            ToothPart support = t[ToothPartType.AbutmentSupport];
            AbutmentBottomProcessor.UpdateScrewChannelMinThicknessMarker(support, true, null);
            // The inner rings (0.5 mm from the axis) are inside the 1 mm channel plus 0.4 mm wall.
            Assert.NotNull(t[ToothPartType.MinThicknessMarker]);
            AbutmentBottomProcessor.AssureMinThicknessToScrewChannels(support, FeatureLabel.None, null);
            double nearest = support.GetVerticesInWorld().Min(v => Math.Sqrt(v.x * v.x + v.y * v.y));
            Assert.Equal(1.4, nearest, 2);
            AbutmentBottomProcessor.UpdateScrewChannelMinThicknessMarker(support, true, null);
            Assert.Null(t[ToothPartType.MinThicknessMarker]);

            var processor = new AbutmentBottomProcessor { ApplicableTeeth = { t } };
            processor.FinalizeActionForTooth(t);
            ToothPart bottom = t[ToothPartType.AbutmentBottom];
            int built = bottom.TriangleCount;
            bottom.ClearMesh();
            Assert.False(AbutmentBottomProcessor.UpdateExistingAbutmentBottomAfterAbutmentSupportChanged(t, true, null));
            bottom.SetMeshData_Int("AbutmentBottomNeedsDesignUpdate", 1);
            Assert.True(AbutmentBottomProcessor.UpdateExistingAbutmentBottomAfterAbutmentSupportChanged(t, true, null));
            Assert.Equal(built, bottom.TriangleCount);
        }

        /// <summary>An open abutment top: rings of radius 1.5 (z 0, the margin), 1 (z 1.5, a waist) and 2 (z 3), closed on top.</summary>
        private static unsafe ToothPart WaistedAbutmentTop(int n = 6)
        {
            double[] radii = { 1.5, 1, 2 };
            DentalBase.IMesh* mesh = DentalBase.IMesh.Create(3 * n + 1, 4 * n + n);
            for (int ring = 0; ring < 3; ring++)
                for (int i = 0; i < n; i++)
                    mesh->SetVertex(ring * n + i, new Vec3(radii[ring] * Math.Cos(2 * Math.PI * i / n), radii[ring] * Math.Sin(2 * Math.PI * i / n), 1.5 * ring));
            mesh->SetVertex(3 * n, new Vec3(0, 0, 3));
            int k = 0;
            for (int ring = 0; ring < 2; ring++)
                for (int i = 0; i < n; i++)
                    foreach (int c in new[] { ring * n + i, ring * n + (i + 1) % n, (ring + 1) * n + (i + 1) % n, ring * n + i, (ring + 1) * n + (i + 1) % n, (ring + 1) * n + i })
                        mesh->Triangles[k++] = c;
            for (int i = 0; i < n; i++)
                foreach (int c in new[] { 2 * n + i, 2 * n + (i + 1) % n, 3 * n })
                    mesh->Triangles[k++] = c;
            var part = new ToothPart(ToothPartType.AbutmentTop, null);
            part.SetMesh(mesh);
            return part;
        }

        private static double RadiusAt(ToothPart part, double z)
        {
            return part.GetVerticesInWorld().Where(v => Math.Abs(v.z - z) < 1e-9).Max(v => Math.Sqrt(v.x * v.x + v.y * v.y));
        }

        [Fact]
        public void BlockOutFillsTheUndercutOfAnAbutmentTopOrASocket()
        {
            ToothPart top = WaistedAbutmentTop();
            // Inserted from above: the waist lies under the wider top and is filled out; the margin stays.
            Assert.Equal(RetVal.OK, AbutmentBottomProcessor.BlockOutAbutmentTop(top, Vec3.AxisZ, false, true, null));
            Assert.Equal(2.0, RadiusAt(top, 1.5), 6);
            Assert.Equal(1.5, RadiusAt(top, 0), 6);
            Assert.Equal(RetVal.OK, AbutmentBottomProcessor.BlockOutAbutmentTop(top, Vec3.AxisZ, false, false, null));
            Assert.Equal(2.0, RadiusAt(top, 0), 6);

            // As a socket opening downwards, the chamber above the waist is filled in to the waist.
            ToothPart socket = WaistedAbutmentTop();
            Assert.Equal(RetVal.OK, AbutmentBottomProcessor.BlockOutAbutmentTop(socket, Vec3.AxisZ, true, false, null));
            Assert.Equal(1.0, RadiusAt(socket, 3), 6);
            Assert.Equal(1.0, RadiusAt(socket, 1.5), 6);
            Assert.Equal(1.5, RadiusAt(socket, 0), 6);
            // An 8-sided socket standing elsewhere: its vertices at 45 degrees lie on the border of two 10 degree
            // sectors, and each is compared with the others in its direction.
            socket = WaistedAbutmentTop(8);
            socket.MatrixToWorld = Matrix4.Translation(new Vec3(4, -2.5, 0));
            Assert.Equal(RetVal.OK, AbutmentBottomProcessor.BlockOutAbutmentTop(socket, Vec3.AxisZ, true, false, null));
            socket.MatrixToWorld = Matrix4.Identity;
            Assert.Equal(1.0, RadiusAt(socket, 3), 6);
            Assert.Equal(RetVal.INVALID_PARAMS, AbutmentBottomProcessor.BlockOutAbutmentTop(socket, Vec3.NaN, true, false, null));
        }

        [Fact]
        public void ImplantReferenceKeepsTheAxesOfTheMovedReferenceAndMarksItPlaced()
        {
            Assert.Equal(3, Start.Run("ImplantReferenceProcessor", AbutmentCase).Exit);

            var scene = ProcessorHost.CaseFile.Load(AbutmentCase);
            using (var processor = new ImplantReferenceProcessor())
            {
                // Behind the licence (which forbids every part here), the host hands over the tooth.
                int priority = 0;
                Assert.Empty(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                processor.ApplicableTeeth.Add(scene.Jaw.Teeth.Single(t => t.ToothNumber == 35));
                ToothPart reference = processor.ApplicableTeeth[0][ToothPartType.MESHCONNECTION];
                processor.PrepareAction();
                // The user turns the reference a quarter turn about x.
                reference.MatrixToWorld = Matrix4.Rotation(Vec3.AxisX, Math.PI / 2);
                processor.FinalizeAction();
                Assert.Equal(0.0, reference.AxisOcclusal.distanceTo(new Vec3(0, -1, 0)), 9);
                Assert.Equal(0.0, reference.MatrixToWorld.Mult(new Vec3(1, 2, 3)).distanceTo(new Vec3(1, 2, 3)), 9);
                Assert.Null(reference.GetMeshData_Direction("OcclusalDirection", true));

                Assert.True(reference.GetProcessorsUsed(typeof(ImplantReferenceProcessor)));
            }
        }

        [Fact]
        public void ScrewChannelServiceShowsTheDefaultChannelOfAnImplantThatWantsAnAngle()
        {
            var (exit, output) = Start.Run("AbutmentScrewChannelVisualisationService", AbutmentCase);
            Assert.Equal(0, exit);
            Assert.Contains("ScrewChannel: 50 vertices, 96 triangles", output);

            // Without a wanted angle and with a straight channel nothing is shown.
            Tooth t = LoadTooth(AbutmentCase, 36);
            t.ImplantConfig.SelectedAxisScrewChannelMinUserAngle = null;
            new Service.AbutmentScrewChannelVisualisationService().DisplayDefaultScrewChannelIfAngulated(t);
            Assert.Null(t[ToothPartType.ScrewChannel]);
        }

        [Fact]
        public unsafe void PillarWindowRotationStaysWithinItsSymmetricRange()
        {
            var editObject = new DentalConstruction.RotationPillarWindowEditObject();
            using (var edit = new RotationPillarWindowEditInterface { _rotationPillarWindowEditObject = &editObject })
            {
                edit.setAngleFromRotationPillarWindowEditObject(45);
                Assert.Equal(45, editObject.AngleEdit.Angle);
                edit.setMaxAngle(30);
                Assert.Equal(30, editObject.AngleEdit.Angle);
                edit.setAngleFromRotationPillarWindowEditObject(-50);
                Assert.Equal(-30, editObject.AngleEdit.Angle);
            }
        }

        [Fact]
        public void MinThicknessServiceMakesTheMarkerOnTheAbutment()
        {
            var (exit, output) = Start.Run("MinThicknessMarkerMakerService", AbutmentCase);
            Assert.Equal(0, exit);
            Assert.Contains("MinThicknessMarker: 26 vertices, 48 triangles, centre (0, 0, 1.5), hidden", output);
        }

        [Fact]
        public void HandDefinedScrewChannelIsSetAndMarksTheSupportAndAbutment()
        {
            Assert.Equal(3, Start.Run("SetScrewChannelProcessor", AbutmentCase).Exit);

            Tooth t = LoadTooth(AbutmentCase, 36);
            var processor = new SetScrewChannelProcessor();
            int priority = 0;
            // Only teeth whose screw channel is defined by hand.
            Assert.Equal(false, processor.IsApplicableTooth(t, new System.Collections.Generic.List<Tooth>(), ref priority));
            t.ImplantTypeForManualScrewChannelDefinition = true;
            Assert.NotEqual(false, processor.IsApplicableTooth(t, new System.Collections.Generic.List<Tooth>(), ref priority));
            processor.ApplicableTeeth.Add(t);
            processor.FinalizeActionForTooth(t);
            Assert.NotNull(t[ToothPartType.ScrewChannel]);
            Assert.True(t[ToothPartType.AbutmentSupport].GetProcessorsUsed(typeof(SetScrewChannelProcessor)));
        }

        [Fact]
        public unsafe void ScanAbutmentMatchingRegistersTheLibraryGeometryAndExtractsTheReference()
        {
            var (exit, output) = Start.Run("AbutmentMarkerProcessor", AbutmentCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 2 is not activated", output);

            Tooth t = LoadTooth(AbutmentCase, 36);
            ToothPart libraryGeometry = t[ToothPartType.ImplantScanbody];
            // The scan of the scan abutment lies 0.3 mm off in x, -0.2 in y and 0.1 up.
            var scan = new ToothPart(ToothPartType.Pref, libraryGeometry.Scene);
            scan.SetMesh(DentalBase.IMesh.Copy(libraryGeometry.GetMesh()));
            scan.MatrixToWorld = Matrix4.Translation(new Vec3(0.3, -0.2, 0.1));
            scan.IsUnregistered = false;
            t.AddPart(scan);

            Matrix4 placement = Matrix4.Identity;
            double rms = AbutmentMarkerProcessor.Register(t, scan, libraryGeometry, 0.0, scan.Location + new Vec3(0, 0, 7), ref placement, false, 0f, false);
            Assert.Equal(0.0, rms, 9);
            Assert.Equal(0.0, placement.Mult(Vec3.Zero).distanceTo(new Vec3(0.3, -0.2, 0.1)), 9);
            Assert.True(double.IsNaN(AbutmentMarkerProcessor.Register(t, null, libraryGeometry, 0.0, Vec3.Zero, ref placement, false, 0f, false)));
            // The same scan with its top vertices first, 0.05 mm lower, clicked on its top: it converges onto it.
            DentalBase.IMesh* scanMesh = scan.GetMesh(), geometryMesh = libraryGeometry.GetMesh();
            for (int i = 0; i < 8; i++)
                scanMesh->SetVertex(i, geometryMesh->GetVertex(7 - i));
            for (int i = 0; i < 36; i++)
                scanMesh->Triangles[i] = 7 - geometryMesh->Triangles[i];
            scan.MatrixToWorld = Matrix4.Translation(new Vec3(-0.1, 0.2, -0.05));
            Matrix4 lower = Matrix4.Identity;
            Assert.Equal(0.0, AbutmentMarkerProcessor.Register(t, scan, libraryGeometry, 0.0, new Vec3(-0.1, 0.2, 6.95), ref lower, false, 0f, false), 9);
            Assert.Equal(0.0, lower.Mult(Vec3.Zero).distanceTo(new Vec3(-0.1, 0.2, -0.05)), 9);
            // Turned 40 degrees about y, the geometry lands on the scan shifted in the world's axes.
            libraryGeometry.MatrixToWorld = Matrix4.Rotation(Vec3.AxisY, 0.7);
            scan.MatrixToWorld = libraryGeometry.MatrixToWorld * Matrix4.Translation(new Vec3(0.2, 0.4, -0.1));
            Assert.Equal(0.0, AbutmentMarkerProcessor.Register(t, scan, libraryGeometry, 0.0, Vec3.NaN, ref lower, false, 0f, true), 6);
            Assert.Equal(0.0, lower.Mult(Vec3.Zero).distanceTo(new Vec3(0.2, 0.4, -0.1)), 6);

            // Accepted: the geometry becomes the matched abutment top; the step extracts the implant reference object.
            libraryGeometry.MatrixToWorld = placement;
            libraryGeometry.PartType = ToothPartType.AbutmentTop;
            using (var processor = new AbutmentMarkerProcessor { CurrentTooth = t })
            {
                processor.ApplicableTeeth.Add(t);
                processor.PrepareAction();
                processor.FinalizeAction();
                ToothPart reference = t[ToothPartType.DevSimple];
                Assert.Equal(libraryGeometry.TriangleCount, reference.TriangleCount);
                Assert.Equal(0.0, reference.GetVerticesInWorld().Min(v => v.z) - 3.1, 9);
                Assert.NotNull(t[ToothPartType.AbutmentSupport].GetMeshData_Point("AbutmentSupportBorderBottom", true));

                // A new run takes the tooth off the extracted reference first.
                processor.PrepareAction();
                Assert.Null(t[ToothPartType.DevSimple]);
                Assert.Equal(0, reference.TriangleCount);
            }
        }

        [Fact]
        public void PostMarkerOffersOneToothOnlyWhenEndoCrownsArePermitted()
        {
            var scene = ProcessorHost.CaseFile.Load(AbutmentCase);
            foreach (Tooth t in scene.Jaw.Teeth.Where(t => t.ToothNumber != 46))
            {
                t.ImplantType = ImplantType.EndoCrownPost;
                t.AddPart(new ToothPart(ToothPartType.PostScanMarker, scene));
                t.AddPart(new ToothPart(ToothPartType.Pref, scene));
            }
            var processor = new PostMarkerProcessor();
            int priority = 0;
            Assert.Empty(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            Config.ApplicationSettings.PermitEndoCrownScanMarker = true;
            Config.ApplicationSettings.PermitEndoCrownDesign = true;
            try
            {
                // 35 has no abutment support yet: it comes first.
                Assert.Equal(new[] { 35 }, processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority).Select(t => t.ToothNumber));
                Assert.Equal(DentalHelperLib.IProcessor.HighPriority, priority);
                // The current tooth stays chosen while it is applicable.
                processor.CurrentTooth = scene.Jaw.Teeth.Single(t => t.ToothNumber == 36);
                Assert.Equal(new[] { 36 }, processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority).Select(t => t.ToothNumber));
            }
            finally
            {
                Config.ApplicationSettings.PermitEndoCrownScanMarker = false;
                Config.ApplicationSettings.PermitEndoCrownDesign = false;
            }
        }

        [Fact]
        public void AbutmentInsertionDirectionSetsTheTopAxisAndBlocksOutTheSocket()
        {
            var (exit, output) = Start.Run("AbutmentInsertionDirectionProcessor", AbutmentCase);
            Assert.Equal(0, exit);
            Assert.Contains("Applicable teeth (priority 100): 45", output);
            Assert.Contains("Insertion axis of tooth 45: (0, 0, 1)", output);

            var scene = ProcessorHost.CaseFile.Load(AbutmentCase);
            Tooth t = scene.Jaw.Teeth.Single(x => x.ToothNumber == 45);
            using (var processor = new AbutmentInsertionDirectionProcessor { ApplicableTeeth = { t } })
            {
                processor.PrepareAction();
                processor.FinalizeAction();
                Assert.True(t.AxisAbutmentTopDefined);
                // The socket's chamber above its narrowest place (1 mm) is filled in; the opening stays.
                Assert.Equal(1.0, RadiusAt(t[ToothPartType.TCAbutmentSocket], 3), 6);
                Assert.Equal(1.5, RadiusAt(t[ToothPartType.TCAbutmentSocket], 0), 6);
                Assert.NotNull(t[ToothPartType.ImplantBase]);
                // Once every top axis is defined the step is no longer pressing.
                int priority = 0;
                processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority);
                Assert.Equal(0, priority);
            }
        }

        [Fact]
        public void SuprastructureUpdateMakesTheCrownBottomsAgain()
        {
            var (exit, output) = Start.Run("UpdateSupraStructuresService", AbutmentCase);
            Assert.Equal(0, exit);
            // The occlusal spacing of 46 lifts its crown bottom's top.
            Assert.Contains("CrownBottom: 8 vertices, 12 triangles, centre (0, 0, 5.003)", output);
        }

        private static string EmergenceCase => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", "emergence", "emergence.case");

        [Fact]
        public void EmergenceProfileStopsAtItsLicenceAndBehindItIsMadeFromTheDrawnBorder()
        {
            var (exit, output) = Start.Run("EmergenceProfileProcessor", EmergenceCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 2 is not activated", output);

            var scene = ProcessorHost.CaseFile.Load(EmergenceCase);
            using (var processor = new EmergenceProfileProcessor())
            {
                int priority = 0;
                Assert.Equal(new[] { 21 }, processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority).Select(t => t.ToothNumber));
                Tooth t = scene.Jaw.Teeth.Single(x => x.ToothNumber == 21);
                processor.ApplicableTeeth.Add(t);
                processor.PrepareAction();
                // The user draws the border around the crown 1.5 mm above its foot.
                processor.m_DrawInterfaceFreeClosed = new SplineCurveDrawingInterface { ClosedSpline = true };
                for (int i = 0; i < 8; i++)
                    processor.m_DrawInterfaceFreeClosed.Points.Add(new Vec3(5 * Math.Cos(i * Math.PI / 4), 5 * Math.Sin(i * Math.PI / 4), 1.5));
                processor.FinalizeAction();
                ToothPart profile = t[ToothPartType.EmergenceProfile];
                // The crown's triangles above the border: the wall from the shoulder up and the top.
                Assert.Equal(24, profile.TriangleCount);
                Assert.True(profile.GetVerticesInWorld().All(v => v.z >= 1.5));
                Assert.True(profile.GetProcessorsUsed(typeof(EmergenceProfileProcessor)));
                processor.UndoAction();
                Assert.Null(t[ToothPartType.EmergenceProfile]);
            }
        }

        [Fact]
        public void EmergenceProfileIsRefusedOnImplantsSingleStockAbutmentsAndOthersProfiles()
        {
            var scene = ProcessorHost.CaseFile.Load(EmergenceCase);
            Tooth t = scene.Jaw.Teeth.Single(x => x.ToothNumber == 21);
            var processor = new EmergenceProfileProcessor();
            int priority = 0;
            var none = new System.Collections.Generic.List<Tooth>();
            Assert.Null(processor.IsApplicableTooth(t, none, ref priority));
            t.ImplantType = ImplantType.Abutment;
            t.ImplantConfigs.StockAbutmentConfig = new ImplantConfig();
            Assert.Equal(false, processor.IsApplicableTooth(t, none, ref priority));
            t.ImplantConfigs.StockAbutmentConfig.IsMultiUnitAbutment = true;
            Assert.Null(processor.IsApplicableTooth(t, none, ref priority));
            // A profile that another step made is not taken over.
            t.AddPart(new ToothPart(ToothPartType.EmergenceProfile, scene));
            Assert.Equal(false, processor.IsApplicableTooth(t, none, ref priority));

            // While a tooth is in work, only that tooth is offered, and only with its merged margins.
            processor.CurrentTooth = scene.Jaw.Teeth.Single(x => x.ToothNumber == 23);
            Assert.Empty(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));

            // A border needs three points.
            Tooth other = scene.Jaw.Teeth.Single(x => x.ToothNumber == 23);
            Assert.Null(processor.GenerateEmergenceProfileBorder(other, new MeshCurveObjectDotNet(new[] { Vec3.Zero, Vec3.AxisX })));
            Assert.False(EmergenceProfileProcessor.IsFreeDrawAcceptable(other, (MeshCurveObjectDotNet)null));
        }

        [Fact]
        public void AbutmentInsertionEditorShowsTheCommonAbutmentAxisOnEachAbutmentWithItsDangerAngle()
        {
            var teeth = ProcessorHost.CaseFile.Load(AbutmentCase).Jaw.Teeth.Where(t => t.ToothNumber == 36 || t.ToothNumber == 46 || t.ToothNumber == 35).OrderBy(t => -t.ToothNumber % 10).ToList();
            Assert.Equal(new[] { 36, 46, 35 }, teeth.Select(t => t.ToothNumber));
            foreach (Tooth t in teeth)
            {
                t.AxisOcclusal = Vec3.AxisZ;
                t.AxisAbutmentTop = Vec3.AxisZ;
            }
            // 35's abutment top leans 60 degrees: the common abutment axis lies 30 degrees off both teeth's occlusal axes.
            teeth[2].AxisAbutmentTop = Matrix4.Rotation(Vec3.AxisX, Math.PI / 3).MultDirMatrix(Vec3.AxisZ);
            // The abutment bottoms the axes are edited on.
            foreach (Tooth t in new[] { teeth[0], teeth[2] })
                t.AddPart(new ToothPart(ToothPartType.AbutmentBottom, t[ToothPartType.Abutment]?.Scene ?? t[ToothPartType.AbutmentSupport].Scene));
            var editor = new AbutmentInsertionDirectionEditor(null, new ToothPartTypeCollection(ToothPartType.AbutmentSupport, ToothPartType.Abutment));
            editor.StartInsertionEditSession(teeth, new System.Collections.Generic.List<double> { 0.3, 0.2, 0.1 }, true);

            // 46 has no abutment and gets no edit part; the danger angles go by the teeth's places in the list.
            Assert.Empty(teeth[1].GetAllPartsByType(ToothPartType.AngleEditToothPart));
            var edit36 = (AngleEditToothPart)teeth[0].GetAllPartsByType(ToothPartType.AngleEditToothPart).Single();
            var edit35 = (AngleEditToothPart)teeth[2].GetAllPartsByType(ToothPartType.AngleEditToothPart).Single();
            Assert.Equal(0.3, edit36.EditAxis.MaxAngleInRad);
            Assert.Equal(-0.1, edit35.EditAxis.MinAngleInRad);
            Assert.Equal(30, edit36.ShownAngleInDegrees, 6);
            Assert.Equal(30, edit35.ShownAngleInDegrees, 6);
            // Moving one updates the other.
            Assert.Same(edit35, edit36.OtherPartsToUpdate.Single());
            Assert.Same(edit36, edit35.OtherPartsToUpdate.Single());
        }

        private static string RescanCase => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", "rescan", "rescan.case");

        [Fact]
        public void RescannedAbutmentsSubstructureIsMadeAgainOnItsScannedDesignInsideTheMargin()
        {
            try
            {
                var (exit, output) = Start.Run("AbutmentSubstructureScanMarginProcessor", RescanCase);
                Assert.Equal(0, exit);
                // The design's skirt below the margin is left out: 72 triangles less its 16.
                Assert.Contains("ptAbutmentTopCrownSubstructure: 33 vertices, 56 triangles, centre (0, 0, 2.255)", output);

                // Without the rescan workflow no tooth is offered.
                var scene = ProcessorHost.CaseFile.Load(RescanCase);
                Config.ApplicationSettings.AbutmentRescanWorkflowSupported = false;
                int priority = 0;
                Assert.Empty(new AbutmentSubstructureScanMarginProcessor().GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            }
            finally
            {
                Config.ApplicationSettings.AbutmentRescanWorkflowSupported = false;
            }
        }

        [Fact]
        public void MarginFromTheCervicalBorderIsTakenWithoutAskingOnlyWhenItLayCloseToTheDesign()
        {
            bool force = Config.ApplicationSettings.AbutmentRescanWorkflowForceAutoImportReprojectionOnSubsurfaceStopsIt;
            double threshold = Config.ApplicationSettings.AbutmentRescanWorkflowForceAutoImportReprojectionOnSubsurfaceStopsItProjectionDistanceThreshold;
            try
            {
                // Only the die of the abutment was scanned: its foot is the cervical border.
                Tooth t = LoadTooth(RescanCase, 36);
                t[ToothPartType.ptAbutmentTopScanStlData].PartType = ToothPartType.ptDieScanStlData;
                t.RemovePartByType(ToothPartType.ptAbutmentTopCrownSubstructure);
                using (var processor = new AbutmentSubstructureScanMarginProcessor { ApplicableTeeth = { t } })
                {
                    processor.CurrentTooth = t;
                    // The border (radius 3 at z 0) laid onto the design's surface, which runs 0.2 mm outside it.
                    ToothPart surface = processor.SearchPart;
                    Assert.Equal(ToothPartType.ptAbutmentTopCrownEstimatedSubstructureSurface, surface.PartType);
                    Assert.Equal(8, processor.m_PreparationMargin.PointCount);
                    Assert.All(processor.m_PreparationMargin.PointsGlobal, p => Assert.Equal(3.2, Math.Sqrt(p.x * p.x + p.y * p.y), 3));
                    Assert.Equal(0.2, surface.GetMeshData_Double("AbutmentTopRestoreMarginLineFromCervicalBorder_MaxProjectionDistance_36").Value, 3);

                    Assert.Equal(false, processor.AllowAutoAcceptImportedMargin(t));
                    Config.ApplicationSettings.AbutmentRescanWorkflowForceAutoImportReprojectionOnSubsurfaceStopsIt = true;
                    Config.ApplicationSettings.AbutmentRescanWorkflowForceAutoImportReprojectionOnSubsurfaceStopsItProjectionDistanceThreshold = 0.1;
                    Assert.Equal(false, processor.AllowAutoAcceptImportedMargin(t));
                    Config.ApplicationSettings.AbutmentRescanWorkflowForceAutoImportReprojectionOnSubsurfaceStopsItProjectionDistanceThreshold = 0.5;
                    Assert.Equal(true, processor.AllowAutoAcceptImportedMargin(t));
                    Config.ApplicationSettings.AbutmentRescanWorkflowForceAutoImportReprojectionOnSubsurfaceStopsItProjectionDistanceThreshold = double.NaN;
                    Assert.Equal(false, processor.AllowAutoAcceptImportedMargin(t));
                }
            }
            finally
            {
                Config.ApplicationSettings.AbutmentRescanWorkflowForceAutoImportReprojectionOnSubsurfaceStopsIt = force;
                Config.ApplicationSettings.AbutmentRescanWorkflowForceAutoImportReprojectionOnSubsurfaceStopsItProjectionDistanceThreshold = threshold;
                Config.ApplicationSettings.AbutmentRescanWorkflowSupported = false;
            }
        }

        [Fact]
        public void RescannedTopWithoutSubstructureGetsItsMarginFromItsCervicalBorder()
        {
            try
            {
                Tooth t = LoadTooth(RescanCase, 36);
                t.RemovePartByType(ToothPartType.ptAbutmentTopCrownSubstructure);
                using (var processor = new AbutmentSubstructureScanMarginProcessor { ApplicableTeeth = { t } })
                {
                    processor.CurrentTooth = t;
                    // The top's foot (radius 3 at z 0) laid onto the design's surface, 0.2 mm outside it.
                    Assert.Equal(8, processor.m_PreparationMargin.PointCount);
                    Assert.All(processor.m_PreparationMargin.PointsGlobal, p => Assert.Equal(3.2, Math.Sqrt(p.x * p.x + p.y * p.y), 3));
                }
            }
            finally
            {
                Config.ApplicationSettings.AbutmentRescanWorkflowSupported = false;
            }
        }

        [Fact]
        public void ScannedDesignsFootIsClosedOnlyWhenItsBorderIsNoLongerThanTheSetLength()
        {
            double closeHoleLength = Config.ApplicationSettings.AbutmentRescanWorkflowConsiderScanOfSubstructureDesignCloseHoleLength;
            try
            {
                // The design's foot is an octagon of radius 3.7: its border is 22.65 mm long.
                foreach (var (length, triangles) in new[] { (double.NaN, 72), (20.0, 72), (23.0, 80) })
                {
                    Config.ApplicationSettings.AbutmentRescanWorkflowConsiderScanOfSubstructureDesignCloseHoleLength = length;
                    Tooth t = LoadTooth(RescanCase, 36);
                    ToothPart surface = AbutmentSubstructureScanMarginProcessor.GetOrGenerateAbutmentTopCrownEstimatedSubstructureSurface(t, t[ToothPartType.ptAbutmentTopScanStlData], null);
                    Assert.Equal(triangles, surface.TriangleCount);
                    Assert.Same(surface, t[ToothPartType.ptAbutmentTopCrownEstimatedSubstructureSurface]);
                }
            }
            finally
            {
                Config.ApplicationSettings.AbutmentRescanWorkflowConsiderScanOfSubstructureDesignCloseHoleLength = closeHoleLength;
                Config.ApplicationSettings.AbutmentRescanWorkflowSupported = false;
            }
        }
    }
}
