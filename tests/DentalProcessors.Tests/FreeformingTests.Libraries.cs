using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>The gingiva freeform step, the library wax-up and the library switch's bows.</summary>
    public class FreeformingLibrariesTests
    {
        private static string Case(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", name, name + ".case");

        [Fact]
        public void GingivaFreeformFinishesTheGingivaTopOfThePontic()
        {
            var (exit, output) = Start.Run("FreeformGingivaProcessor", Case("gingiva"));
            Assert.Equal(0, exit);
            Assert.Contains("Applicable teeth (priority 0): 21", output);
            // The top (not the bottom or the pontic) is finished and reported as modified.
            Assert.Contains("Mesh-modified event queued for GingivaTop.", output);
            Assert.DoesNotContain("for GingivaBottom", output);
        }

        [Fact]
        public void LibraryModelWaxUpIsRefusedWithoutItsLicenceAndTakesEveryTooth()
        {
            var (exit, output) = Start.Run("LibraryModelWaxUpProcessor", Case("library"));
            Assert.Equal(3, exit);
            Assert.Contains("licence module 10 is not activated", output);

            Scene scene = ProcessorHost.CaseFile.Load(Case("library"));
            int priority = 5;
            Assert.Equal(scene.Jaw.Teeth, new LibraryModelWaxUpProcessor().GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            Assert.Equal(5, priority);
        }

        [Fact]
        public void LibraryBowInfoTakesTheBowOfTheLibraryAndMovesAToothBetweenBows()
        {
            string dir = Start.NewTempDir();
            string libDir = DentalData.Config.ApplicationSettings.LibDir;
            try
            {
                DentalData.Config.ApplicationSettings.LibDir = Path.Combine(dir, "lib");
                // Library "a" puts tooth 11 at (1, 2, 3), library "b" at (11, 2, 3) turned a quarter about the occlusal axis.
                WriteBow("a", "1 0 0 1  0 1 0 2  0 0 1 3  0 0 0 1");
                WriteBow("b", "0 -1 0 11  1 0 0 2  0 0 1 3  0 0 0 1");
                using (var a = new HelperToothLibrarySwitch.ToothLibraryBowInfo(new Scene(), "a", false, null))
                using (var b = new HelperToothLibrarySwitch.ToothLibraryBowInfo(new Scene(), "b", false, null))
                using (var none = new HelperToothLibrarySwitch.ToothLibraryBowInfo(new Scene(), "none", true, null))
                {
                    Assert.True(a.Init(false));
                    Assert.True(b.Init(false));
                    Assert.True(a.CenterAt(7).isAlmostEqual(new Vec3(1, 2, 3)));
                    Assert.True(b.MesialAxisAt(7).isAlmostEqual(new Vec3(0, 1, 0)));
                    Assert.True(a.OcclusalAxisAverageProJaw.isAlmostEqual(new Vec3(0, 0, 1)));
                    // Only tooth 11 is in the bows.
                    Assert.True(a.CenterAt(8).isNaN);
                    // Tooth 11's place in library a goes to its place in library b.
                    Matrix4 aToB = HelperToothLibrarySwitch.ToothLibraryBowInfo.ComputeTransformationForFromTo(7, a, b);
                    Assert.True(aToB.Mult(new Vec3(1, 2, 3)).isAlmostEqual(new Vec3(11, 2, 3)));
                    // A library without a bow (and no default library's bow) keeps no data.
                    Assert.False(none.Init(false));
                    Assert.True(none.CenterAt(7).isNaN);
                }
            }
            finally
            {
                DentalData.Config.ApplicationSettings.LibDir = libDir;
            }
        }

        [Fact]
        public void LibrarySwitchKeepsEveryModelWhenTheNewLibraryMissesOne()
        {
            string dir = Start.NewTempDir();
            string libDir = DentalData.Config.ApplicationSettings.LibDir;
            try
            {
                DentalData.Config.ApplicationSettings.LibDir = Path.Combine(dir, "lib");
                WriteBow("b", "1 0 0 1  0 1 0 2  0 0 1 3  0 0 0 1");
                Scene scene = ProcessorHost.CaseFile.Load(Case("library"));
                var teeth = scene.Jaw.Teeth.GetRange(0, 2);
                var models = teeth.ConvertAll(t => t.Parts[0]);
                // Library b has its bow but no model files: no tooth gets a new model, none loses its own.
                using (var helper = new HelperToothLibrarySwitch.HelperToothLibrarySwitch(scene))
                    helper.SwitchToothLibrary(teeth, models, "b");
                Assert.Equal(models, teeth.ConvertAll(t => t.Parts[0]));
                Assert.All(teeth, t => Assert.Single(t.Parts));
            }
            finally
            {
                DentalData.Config.ApplicationSettings.LibDir = libDir;
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BridgeModeFitsTheNewLibrarysModelOntoTheOneItReplaces(bool withoutAxes)
        {
            string dir = Start.NewTempDir();
            string libDir = DentalData.Config.ApplicationSettings.LibDir;
            try
            {
                DentalData.Config.ApplicationSettings.LibDir = Path.Combine(dir, "lib");
                Tooth tooth = ToothWithLibraryAModel(out List<ToothPart> existing);
                if (withoutAxes)
                {
                    // Neither the tooth nor its model has axes, and b's bow has no place for 11 to give it some: the
                    // model's own x and z axes are taken.
                    tooth.AxisOcclusal = tooth.AxisMesial = existing[0].AxisOcclusal = existing[0].AxisMesial = Vec3.NaN;
                    File.WriteAllText(DentalData.Config.ApplicationSettings.LibDir + "\\metadata\\b\\upperjaw.xml", "<ToothBow />");
                }
                using (var helper = new HelperToothLibrarySwitch.HelperToothLibrarySwitch(tooth.Jaw.Scene) { ToothLibrarySwitchMode = HelperToothLibrarySwitch.HelperToothLibrarySwitch_Mode.EachIndividualBridgeSeparately })
                    helper.SwitchToothLibrary(new List<Tooth> { tooth }, existing, "b");
                // The new model replaces the old one, fitted onto its contacts, height and frame.
                Vec3[] after = Assert.Single(tooth.Parts).GetVerticesInWorld();
                Assert.NotSame(existing[0], tooth.Parts[0]);
                Assert.True(new Vec3(after.Min(v => v.x), after.Min(v => v.y), after.Min(v => v.z)).isAlmostEqual(new Vec3(-2, -1, 3)));
                Assert.True(new Vec3(after.Max(v => v.x), after.Max(v => v.y), after.Max(v => v.z)).isAlmostEqual(new Vec3(4, 5, 11)));
            }
            finally
            {
                DentalData.Config.ApplicationSettings.LibDir = libDir;
            }
        }

        [Fact]
        public void BowModeCarriesTheUsersMoveOfTheModelIntoTheNewBow()
        {
            string dir = Start.NewTempDir();
            string libDir = DentalData.Config.ApplicationSettings.LibDir;
            try
            {
                DentalData.Config.ApplicationSettings.LibDir = Path.Combine(dir, "lib");
                Tooth tooth = ToothWithLibraryAModel(out List<ToothPart> existing);
                tooth.Jaw.ToothLibrary = "a";
                // The user moved the model 1 mesially and 2 occlusally from library a's bow place.
                existing[0].MatrixToWorld = existing[0].MatrixToWorld * Matrix4.Translation(new Vec3(1, 0, 2));
                using (var helper = new HelperToothLibrarySwitch.HelperToothLibrarySwitch(tooth.Jaw.Scene) { ToothLibrarySwitchMode = HelperToothLibrarySwitch.HelperToothLibrarySwitch_Mode.FitEachIndividualToothSeparately })
                    helper.SwitchToothLibrary(new List<Tooth> { tooth }, existing, "b");
                // The new model sits at library b's bow place, moved 1 along b's mesial axis (0, 1, 0) and 2 occlusally.
                Assert.NotSame(existing[0], Assert.Single(tooth.Parts));
                Assert.True(tooth.Parts[0].MatrixToWorld.isAlmostEqual_SinglePrecision(new Matrix4(0, -1, 0, 4, 1, 0, 0, 3, 0, 0, 1, 5, 0, 0, 0, 1)), tooth.Parts[0].MatrixToWorld.ToString());
            }
            finally
            {
                DentalData.Config.ApplicationSettings.LibDir = libDir;
            }
        }

        /// <summary>
        /// Libraries a and b: a puts its 6 x 6 x 8 incisor at (1, 2, 3), b has one half as large again, turned a quarter,
        /// at (4, 2, 3). Returns tooth 11 of a new scene holding library a's model, placed in a's bow.
        /// </summary>
        private static Tooth ToothWithLibraryAModel(out List<ToothPart> existing)
        {
            WriteBow("a", "1 0 0 1  0 1 0 2  0 0 1 3  0 0 0 1");
            WriteBow("b", "0 -1 0 4  1 0 0 2  0 0 1 3  0 0 0 1");
            WriteBoxModels();
            var scene = new Scene();
            var tooth = new Tooth(11) { ReconstructionType = ReconstructionType.AnatomicCrown };
            scene.Jaw.AddTooth(tooth);
            existing = HelperToothLibrarySwitch.HelperToothLibrarySwitch.LoadAndPlace_CorrespondingToothParts(new List<Tooth> { tooth }, HelperToothLibrarySwitch.HelperToothLibrarySwitch.GetToothBow("a", tooth), "a", scene, null);
            tooth.AddPart(existing[0]);
            return tooth;
        }

        /// <summary>Tooth 11's model in libraries a and b: a 6 x 6 x 8 box in a, one half as large again in b.</summary>
        private static void WriteBoxModels()
        {
            foreach (var (library, half, height) in new[] { ("a", 3, 8), ("b", 4.5, 12) })
            {
                string folder = DentalData.Config.ApplicationSettings.LibDir + "\\teeth\\" + library + "\\upperjaw";
                Directory.CreateDirectory(folder);
                File.WriteAllText(folder + "\\1.eoff", FormattableString.Invariant($"OFF\n8 6 0\n-{half} -{half} 0\n{half} -{half} 0\n{half} {half} 0\n-{half} {half} 0\n-{half} -{half} {height}\n{half} -{half} {height}\n{half} {half} {height}\n-{half} {half} {height}\n4 0 3 2 1\n4 4 5 6 7\n4 0 1 5 4\n4 1 2 6 5\n4 2 3 7 6\n4 3 0 4 7\n"));
            }
        }

        /// <summary>The library's upper jaw bow with tooth 11 placed by the matrix, where LoadToothmodelProcessor.GetBowDirectory looks for it.</summary>
        private static void WriteBow(string library, string matrix)
        {
            string folder = DentalData.Config.ApplicationSettings.LibDir + "\\metadata\\" + library;
            Directory.CreateDirectory(folder);
            File.WriteAllText(folder + "\\upperjaw.xml", "<ToothBow><ModelTooth Number=\"11\" Matrix=\"" + matrix + "\" /></ToothBow>");
        }
    }
}
