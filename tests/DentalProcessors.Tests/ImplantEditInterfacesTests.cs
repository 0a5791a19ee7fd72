using System;
using System.IO;
using System.Linq;
using System.Threading;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>The screw hole design with its edit interface, the emergence profile and abutment edit interfaces.</summary>
    public class ImplantEditInterfacesTests
    {
        private static string ScrewHoleCase => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", "screwhole", "screwhole.case");

        private static Tooth LoadTooth(string caseFile, int number)
        {
            return ProcessorHost.CaseFile.Load(caseFile).Jaw.Teeth.Single(t => t.ToothNumber == number);
        }

        /// <summary>A part of the tooth whose mesh has the corners (x, y, z each) and triangles.</summary>
        private static unsafe ToothPart AddPart(Tooth tooth, ToothPartType type, double[] corners, params int[] triangles)
        {
            IMesh* mesh = IMesh.Create(corners.Length / 3, triangles.Length / 3);
            for (int i = 0; i < corners.Length; i++)
                mesh->Vertices[i] = corners[i];
            for (int i = 0; i < triangles.Length; i++)
                mesh->Triangles[i] = triangles[i];
            var part = new ToothPart(type, tooth.Jaw?.Scene);
            part.SetMesh(mesh);
            tooth.AddPart(part);
            return part;
        }

        /// <summary>A square of the half width at the height, facing up.</summary>
        private static double[] Square(double halfWidth, double z) => new[] { -halfWidth, -halfWidth, z, halfWidth, -halfWidth, z, halfWidth, halfWidth, z, -halfWidth, halfWidth, z };

        [Fact]
        public void ScrewHoleDesignStopsAtItsLicenceAndBehindItMarksThePartsItDesignsOn()
        {
            var (exit, output) = Start.Run("ScrewHoleDesignProcessor", ScrewHoleCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 2 is not activated", output);

            Tooth t = LoadTooth(ScrewHoleCase, 36);
            ToothPart crown = t[ToothPartType.AnatomicCrown];
            using (var processor = new ScrewHoleDesignProcessor { ApplicableTeeth = { t } })
            {
                processor.PrepareAction();
                // FinalizeAction finalizes the tooth, once (the host calls no FinalizeActionForTooth of its own).
                processor.FinalizeAction();
                Assert.Equal(1, crown.GetProcessorsUsedCount(typeof(ScrewHoleDesignProcessor)));
                Assert.Null(t[ToothPartType.ImplantModification]);
                // The marker is the abutment top lifted by the minimal thickness.
                Assert.Equal(2.4, t[ToothPartType.MinThicknessMarker].GetCenter().z, 6);

                // A second run keeps the count from before the first: undo clears the mark.
                processor.FinalizeActionForTooth(t);
                Assert.Equal(2, crown.GetProcessorsUsedCount(typeof(ScrewHoleDesignProcessor)));
                processor.UndoAction();
                Assert.False(crown.GetProcessorsUsed(typeof(ScrewHoleDesignProcessor)));
            }
        }

        [Fact]
        public void ScrewHoleDesignLeavesAGlidedCrownOnAnAbutmentBaseWithItsEditInterfaceOpen()
        {
            Tooth t = LoadTooth(ScrewHoleCase, 36);
            t.ReconstructionType = ReconstructionType.Combination_GlidedWithBase;
            new ScrewHoleEditInterface(t.Jaw.Scene, t);
            using (var processor = new ScrewHoleDesignProcessor())
            {
                int toothPriority = 5;
                // The other glided types are left undecided at priority 0 while an edit interface exists.
                Assert.Null(processor.IsApplicableTooth(t, new System.Collections.Generic.List<Tooth> { t }, ref toothPriority));
                Assert.Equal(0, toothPriority);
                // Without an implant only the back-only glided reconstruction passes.
                t.ImplantType = ImplantType.None;
                Assert.Equal(false, processor.IsApplicableTooth(t, new System.Collections.Generic.List<Tooth> { t }, ref toothPriority));
            }
        }

        [Fact]
        public void ScrewHoleOutlineSnapsToItsPartAndFollowsItWhenThatPartChanges()
        {
            var scene = new Scene();
            var t = new Tooth(36);
            scene.Jaw.AddTooth(t);
            ToothPart crown = AddPart(t, ToothPartType.AnatomicCrown, Square(2, 5), 0, 1, 2, 0, 2, 3);
            ToothPart reduced = AddPart(t, ToothPartType.ReducedCrown, Square(2, 4), 0, 1, 2, 0, 2, 3);

            var hole = new ScrewHoleEditInterface(scene, t);
            // The design step finds the interface under the name it looks for.
            Assert.Same(hole, t[ToothPartType.ScrewHoleChannelEditInterface]);
            Assert.Same(crown, hole.CurrentSnapPart);

            // The outline the user drew above the crown: the step's resnap puts it on the crown.
            unsafe
            {
                IMesh* outline = IMesh.Create(2, 0);
                outline->SetVertex(0, new Vec3(1.9, 1.9, 7));
                outline->SetVertex(1, new Vec3(-1.9, 1.9, 7));
                hole.SetMesh(outline);
            }
            ScrewHoleDesignProcessor.ApplyScrewHoleDesignIfNeeded(t, crown);
            Assert.All(hole.GetVerticesInWorld(), v => Assert.Equal(5.0, v.z, 6));

            // The crown is moved up: a change of a part of another type leaves the outline, the crown's own change moves it.
            crown.MatrixToWorld = Matrix4.Translation(new Vec3(0, 0, 1));
            ScrewHoleDesignProcessor.ApplyScrewHoleDesignIfNeeded(t, reduced);
            Assert.All(hole.GetVerticesInWorld(), v => Assert.Equal(5.0, v.z, 6));
            ScrewHoleDesignProcessor.ApplyScrewHoleDesignIfNeeded(t, crown);
            Assert.All(hole.GetVerticesInWorld(), v => Assert.Equal(6.0, v.z, 6));

            // Preferring reduced parts snaps to the reduced crown.
            hole.PreferSnapToReducedParts = true;
            Assert.Same(reduced, hole.CurrentSnapPart);
            Assert.All(hole.GetVerticesInWorld(), v => Assert.Equal(4.0, v.z, 6));
        }

        [Fact]
        public void ScrewHoleSnapModeIsTruncatedAndANegativeOneAlwaysPrefersReducedParts()
        {
            var scene = new Scene();
            var t = new Tooth(36);
            scene.Jaw.AddTooth(t);
            AddPart(t, ToothPartType.AnatomicCrown, Square(2, 5), 0, 1, 2, 0, 2, 3);
            t.SetConstructionParam(ConstructionParam.ScrewChannelSnapMode, 0.9);
            Assert.False(new ScrewHoleEditInterface(scene, t).PreferSnapToReducedParts);
            t.RemovePartByType(ToothPartType.ScrewHoleChannelEditInterface);
            t.SetConstructionParam(ConstructionParam.ScrewChannelSnapMode, -1.4);
            var hole = new ScrewHoleEditInterface(scene, t);
            Assert.True(hole.PreferSnapToReducedParts);

            // Switched off, a negative mode turns it on again: the switch asks for the snap part.
            hole.PreferSnapToReducedParts = false;
            Assert.NotNull(hole.CurrentSnapPart);
            Assert.True(hole.PreferSnapToReducedParts);
        }

        [Fact]
        public void EmergenceProfileBelowTheImplantBorderIsForbiddenBySettingImplantLimitOrMarket()
        {
            bool allowed = Config.ApplicationSettings.EmergenceProfileAllowBelowImplantBorder;
            try
            {
                var t = new Tooth(36) { ImplantConfig = new ImplantConfig() };
                var profile = new EmergenceProfileEditInterface { PartType = ToothPartType.EmergenceProfilePart };
                t.AddPart(profile);

                Config.ApplicationSettings.EmergenceProfileAllowBelowImplantBorder = false;
                profile.AllowBelowImplantBorder = true;
                Assert.False(profile.AllowBelowImplantBorder);

                Config.ApplicationSettings.EmergenceProfileAllowBelowImplantBorder = true;
                Assert.False(EmergenceProfileEditInterface.AllowBelowImplantBorderIsForbiddenDueToSettingsImplantLibraryOrRegulatoryMarker(null));
                t.ImplantConfig.SelectedGingivalMarginHeightLimit = new MinMaxDoubleNullable(-0.5, 2);
                profile.AllowBelowImplantBorder = true;
                Assert.True(profile.AllowBelowImplantBorder);
                t.ImplantConfig.SelectedGingivalMarginHeightLimit = new MinMaxDoubleNullable(0, 2);
                Assert.True(EmergenceProfileEditInterface.AllowBelowImplantBorderIsForbiddenDueToSettingsImplantLibraryOrRegulatoryMarker(t));
            }
            finally
            {
                Config.ApplicationSettings.EmergenceProfileAllowBelowImplantBorder = allowed;
            }
        }

        [Fact]
        public void EmergenceProfileBuiltFastIsBuiltInFullBeforeEditingChangesAndOnlyWithANativeProfile()
        {
            var t = new Tooth(36);
            var profile = new EmergenceProfileEditInterface { PartType = ToothPartType.EmergenceProfilePart };
            t.AddPart(profile);
            profile.IsEditEnabled = true;
            Assert.True(profile.IsEditEnabled);

            // Null: the offset is shown at once, built fast; true: built in full.
            profile.SetAbutmentSupportOffset(0.3, null);
            Assert.True(profile.CurrentMeshWasCreatedFastForInteractivity);
            profile.IsEditEnabled = false;
            Assert.False(profile.CurrentMeshWasCreatedFastForInteractivity);
            Assert.False(profile.IsEditEnabled);

            // A part of another type has no native profile: nothing is kept.
            var other = new EmergenceProfileEditInterface { PartType = ToothPartType.Abutment };
            other.IsEditEnabled = true;
            Assert.False(other.IsEditEnabled);
            Assert.Equal(-1, other.ActivePointID);
        }

        [Fact]
        public void EmergenceProfileAdaptsTheModelRetypesACutBridgeModelAndRefusesOnAScanBody()
        {
            var t = new Tooth(36);
            var profile = new EmergenceProfileEditInterface { PartType = ToothPartType.EmergenceProfilePart };
            Assert.Equal(DentalBaseDotNet.RetVal.MissingInput, profile.AdaptLibraryModelToBorder(true, false, null, null));
            t.AddPart(profile);
            Assert.Equal(DentalBaseDotNet.RetVal.LibraryPartNotFound, profile.AdaptLibraryModelToBorder(true, false, null, null));

            ToothPart model = AddPart(t, ToothPartType.BridgeInBridgeModel, Square(2, 5), 0, 1, 2, 0, 2, 3);
            model.SetProcessorsUsed(typeof(ConvertLibraryModelToPonticProcessor));
            Assert.Equal(DentalBaseDotNet.RetVal.Success, profile.AdaptLibraryModelToBorder(true, false, null, null));
            // Cut below: the model is a template now and no longer a pontic; its first adaptation is recorded.
            Assert.Equal(ToothPartType.BridgeAsTemplateModel, model.PartType);
            Assert.False(model.GetProcessorsUsed(typeof(ConvertLibraryModelToPonticProcessor)));
            Assert.Equal("EmergenceProfileAdaptation", model.GetMeshData_String("AdaptToothModelAdaptationType"));

            AddPart(t, ToothPartType.ScanBody, Square(1, 2), 0, 1, 2, 0, 2, 3);
            Assert.Equal(DentalBaseDotNet.RetVal.BridgeFoundWorkAroundInWrongDirectness, profile.AdaptLibraryModelToBorder(true, false, null, null));
        }

        [Fact]
        public void AbutmentDesignVersionComesFromTheDesignElseTheCappedParameterElseTheSetting()
        {
            int? version = Config.ApplicationSettings.AbutmentDesignImplementationVersion;
            try
            {
                Assert.Throws<ArgumentNullException>(() => AbutmentEditInterface.GetAbutmentDesignVersionThatIsCurrentlyUsedOrPlannedToBeUsed(null));
                var t = new Tooth(36);
                t.SetConstructionParam(ConstructionParam.AbutmentDesignImplementationVersion, 5);
                Assert.Equal(2, AbutmentEditInterface.GetAbutmentDesignVersionThatIsCurrentlyUsedOrPlannedToBeUsed(t));
                t.AbutmentDesign = new AbutmentDesign { VersionNumber = 3 };
                Assert.Equal(3, AbutmentEditInterface.GetAbutmentDesignVersionThatIsCurrentlyUsedOrPlannedToBeUsed(t));

                var unset = new Tooth(46);
                Config.ApplicationSettings.AbutmentDesignImplementationVersion = null;
                Assert.Equal(2, AbutmentEditInterface.GetAbutmentDesignVersionThatIsCurrentlyUsedOrPlannedToBeUsed(unset));
                Config.ApplicationSettings.AbutmentDesignImplementationVersion = 1;
                Assert.Equal(1, AbutmentEditInterface.GetAbutmentDesignVersionThatIsCurrentlyUsedOrPlannedToBeUsed(unset));
            }
            finally
            {
                Config.ApplicationSettings.AbutmentDesignImplementationVersion = version;
            }
        }

        [Fact]
        public void AbutmentEditInterfaceTakesTheAbutmentsPlaceAndKeepsItsCornersOffThePreparation()
        {
            var scene = new Scene();
            var t = new Tooth(36);
            scene.Jaw.AddTooth(t);
            t.SetConstructionParam(ConstructionParam.MinThickness, 0.4);
            AddPart(t, ToothPartType.Preparation, Square(1, 2), 0, 1, 2, 0, 2, 3);
            // The finished abutment keeps the information of the edit it was made with: the edit starts again from it.
            AddPart(t, ToothPartType.Abutment, Square(1, 2.1), 0, 1, 2, 0, 2, 3).SetMeshData_Int("AbutmentEditInformationDesignImplementationVersion", 2);

            var edit = new AbutmentEditInterface(scene, t, 2, 2, CancellationToken.None);
            Assert.Null(t[ToothPartType.Abutment]);
            Assert.Same(edit, t[ToothPartType.AbutmentEditInterface]);
            Assert.Equal(2, edit.AbutmentDesignImplementationVersion);

            // The abutment's corners lie 0.1 above the preparation's: they are moved up to 0.4.
            edit.AssureDistanceOnAbutmentControlPoints(true);
            Assert.All(edit.GetVerticesInWorld(), v => Assert.Equal(2.4, v.z, 6));
            Assert.False(edit.CurrentMeshWasCreatedFastForInteractivity);

            // A cancelled making leaves the tooth without the interface (and with its abutment).
            var other = new Tooth(46);
            scene.Jaw.AddTooth(other);
            AddPart(other, ToothPartType.Abutment, Square(1, 2), 0, 1, 2, 0, 2, 3);
            Assert.Throws<OperationCanceledException>(() => new AbutmentEditInterface(scene, other, 2, 2, new CancellationToken(true)));
            Assert.Null(other[ToothPartType.AbutmentEditInterface]);
            Assert.NotNull(other[ToothPartType.Abutment]);

            // A bar pillar made again takes the bar's parameters, not its shape, and replaces the pillar it had.
            ToothPart bar = AddPart(other, ToothPartType.Bar, new double[] { -9, -1, 3, 9, -1, 3, 9, 1, 3 }, 0, 1, 2);
            bar.SetMeshData_Double("AbutmentTopConstructionParam_" + ConstructionParam.MinThickness, 0.6);
            ToothPart oldPillar = AddPart(other, ToothPartType.BarPillardummyInsDirEdit, Square(0.5, 1), 0, 1, 2, 0, 2, 3);
            var pillar = new BarPillarEditInterface(scene, other);
            Assert.Equal(new[] { pillar }, other.GetAllPartsByType(ToothPartType.BarPillardummyInsDirEdit));
            Assert.Equal(oldPillar.GetVerticesInWorld(), pillar.GetVerticesInWorld());
            Assert.Equal(0.6, pillar.GetAbutmentTopConstructionParam(ConstructionParam.MinThickness));
        }
    }
}
