using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using Xunit;
using static DentalData.SurgicalGuideData;

namespace DentalProcessors.Tests
{
    /// <summary>
    /// The guide's layers and attachments (SurgicalGuideAddRemoveStructuresProcessor and its fixation guide
    /// variant). Their PrepareAction reaches a WPF notification and is followed through the code; the tests drive the
    /// rest as the step's control does.
    /// </summary>
    public partial class GuidesTests
    {
        /// <summary>A lower guide designed alone on a gingiva base mesh, a fixation guide asked for, mounts on both jaws.</summary>
        private static (Scene Scene, SurgicalGuideAddRemoveStructuresProcessor Step, ToothPart LowerMount, ToothPart Scan, ToothPart Fixation) GuideWithMounts()
        {
            Scene scene = LoadGuides();
            Jaw jaw = scene.Jaw;
            Tooth t36 = Tooth(scene, 36), t46 = Tooth(scene, 46);
            var t16 = new Tooth(16);
            jaw.AddTooth(t16);
            ToothPart lowerMount = Plate(scene, t46, ToothPartType.Part194_PillarSupport);
            Plate(scene, t16, ToothPartType.Part194_PillarSupport);
            ToothPart scan = Plate(scene, t36, ToothPartType.Surg193_Digital_Scan_StaticJaw);
            ToothPart fixation = Plate(scene, t36, ToothPartType.Surg342_FixationGuide);
            jaw.SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw[JawType.Lower] = new SurgicalGuideDesignInformation
            {
                PartUsedForGuideDesign = Plate(scene, t36, ToothPartType.BaseMeshLowerGingiva),
                SurgicalGuideWorkflowMode = SurgicalGuideWorkflows.SGStandaloneWorkflow,
                EnableFixationGuideDesign = true,
            };
            jaw.SurgicalGuideData.FixationGuideDesignInformationForEachJaw[JawType.Lower] = new SurgicalGuideDesignInformation
            {
                PartUsedForGuideDesign = Plate(scene, t36, ToothPartType.SplintModel_DiagnosticModel),
                SurgicalGuideWorkflowMode = SurgicalGuideWorkflows.SGStandaloneWorkflow,
            };
            var step = new SurgicalGuideAddRemoveStructuresProcessor { ApplicableTeeth = new[] { t36, t46 }.ToList(), CurrentWorkingJaw = JawType.Lower };
            return (scene, step, lowerMount, scan, fixation);
        }

        /// <summary>A library entry of one tube component, a connector when forced onto the connector layer.</summary>
        private static ModelAttachmentLibraryEntry Tube(string keyword, bool connector, ModelAttachmentLibraryEntry.JawType jaw)
        {
            var component = new ModelAttachmentLibraryEntry.Component { UniqueId = keyword + ".tube", ForceJaw = jaw, MultiInstance = connector, ForceLayer = connector ? Layer.SurgicalGuideConnectorOrDepth : 0, Mesh = new ModelAttachmentLibraryEntry.Tube { Radius = 1, Height = 4 } };
            return new ModelAttachmentLibraryEntry { Keyword = keyword, DisplayInformation = keyword, Components = new[] { component }, Parameters = new Dictionary<string, double> { { "Depth", 2 } } };
        }

        [Fact]
        public void GuideStructuresStepsStopAtTheirLicenceCheck()
        {
            foreach (string step in new[] { "SurgicalGuideAddRemoveStructuresProcessor", "SurgicalGuideAttachmentsForFixationGuideProcessor" })
            {
                var (exit, output) = Start.Run(step, GuidesCase);
                Assert.Equal(3, exit);
                Assert.Contains("licence module 34 is not activated", output);
            }
            var guide = GuideWithMounts();
            int priority = 0;
            using (guide.Step)
                Assert.Empty(guide.Step.GetApplicableTeeth(guide.Scene.Jaw.Teeth, ref priority));
        }

        [Fact]
        public void DefaultGuideLayersAreMadeOfTheWorkingJawsParts()
        {
            var guide = GuideWithMounts();
            Jaw jaw = guide.Scene.Jaw;
            using (guide.Step)
            {
                guide.Step.CreateDefaultLayerForEachPossibleJawIfRequired();
                List<SurgicalGuideLayerInformation> layers = jaw.SurgicalGuideData.GetAllSurgicalGuideLayersByJawType(JawType.Lower);
                Assert.Equal(new[] { "SurgicalGuideAddRemoveStructuresProcessor.DefaultSurgicalGuideLayerName", "SurgicalGuideAddRemoveStructuresProcessor.DefaultFixationGuideLayerName" }, layers.Select(l => l.Name));
                // The surgical guide's layer: the lower jaw's mount and, for a gingiva supported guide designed alone, the scan.
                Assert.Equal(new[] { guide.LowerMount, guide.Scan }, layers[0].GetContainedParts());
                // The fixation guide designed alone on the diagnostic model takes the fixation guide part.
                Assert.Equal(new[] { guide.Fixation }, layers[1].GetContainedParts());
                Assert.Empty(jaw.SurgicalGuideData.GetAllSurgicalGuideLayersByJawType(JawType.Upper));

                // A jaw that has layers keeps them.
                guide.Step.CreateDefaultLayerForEachPossibleJawIfRequired();
                Assert.Equal(2, jaw.SurgicalGuideData.AllSurgicalGuideLayers.Count);
                Assert.Same(layers[0], guide.Step.AllSurgicalGuideLayersForCurrentWorkingJaw[0]);

                // The scans a guide is designed alone on may go into a layer; the fixation guide of a guide designed alone as well.
                Assert.Equal(new[] { guide.LowerMount, guide.Scan, guide.Fixation }, guide.Step.GetSelectableToothPartsForGuideLayer(JawType.Lower).OrderBy(p => p.PartType == ToothPartType.Surg342_FixationGuide).ThenBy(p => p.PartType != ToothPartType.Part194_PillarSupport));
            }
        }

        [Fact]
        public void StackedGuideLayerGivesBackItsPartsWhenUnstacked()
        {
            var guide = GuideWithMounts();
            using (guide.Step)
            {
                guide.Step.CreateDefaultLayerForEachPossibleJawIfRequired();
                SurgicalGuideLayerInformation layer = guide.Step.AllSurgicalGuideLayersForCurrentWorkingJaw[0];
                guide.Step.RemovePartsFromStackedLayerAndUpdateModelBase(layer, new List<ToothPartType> { ToothPartType.Surg193_Digital_Scan_StaticJaw });
                Assert.Equal(new[] { guide.LowerMount }, layer.GetContainedParts());
                // The layer's base model is the rest of its parts, hidden, on their teeth; its model base is on the layer's jaw.
                ToothPart baseModel = guide.Step.SurgicalGuideLayersToBaseModels[layer];
                Assert.Equal(guide.LowerMount.VertexCount, baseModel.VertexCount);
                Assert.False(baseModel.Visible);
                Assert.Equal(JawType.Lower, baseModel.JawType);
                Assert.True(guide.Step.SurgicalGuideLayersToModelBases[layer].LowerJaw);

                guide.Step.RestorePartsOfUnstackedLayerAndUpdateModelBase(layer);
                Assert.Equal(new[] { guide.LowerMount, guide.Scan }, layer.GetContainedParts());
                Assert.Same(baseModel, guide.Step.SurgicalGuideLayersToBaseModels[layer]);
                Assert.Equal(guide.LowerMount.VertexCount + guide.Scan.VertexCount, baseModel.VertexCount);
            }
        }

        [Fact]
        public void GuideAttachmentsAndTextsAreSavedWithTheirLayers()
        {
            var guide = GuideWithMounts();
            Jaw jaw = guide.Scene.Jaw;
            jaw.ImplantPlanningData.JawAxisTop = new Vec3(0, 0, 1);
            using (guide.Step)
            {
                guide.Step.CreateDefaultLayerForEachPossibleJawIfRequired();
                SurgicalGuideLayerInformation layer = guide.Step.AllSurgicalGuideLayersForCurrentWorkingJaw[0];
                guide.Step.RestorePartsOfUnstackedLayerAndUpdateModelBase(layer);
                guide.Step.RemovePartsFromStackedLayerAndUpdateModelBase(layer, new List<ToothPartType>());
                guide.Step.RemovePartsFromStackedLayerAndUpdateModelBase(layer, new List<ToothPartType> { ToothPartType.SurgicalGuideTop });

                // A window placed at (1, 2, 0) on the lower jaw's base, its depth changed from the library's.
                var settings = new AttachmentSettings { library_keyword = "Window", location = Matrix4.Translation(new Vec3(1, 2, 0)), parameters = new Dictionary<string, double> { { "Depth", 3 } } };
                ModelAttachment window = SurgicalGuideAddRemoveStructuresProcessor.CreateAttachment(guide.Step, Tube("Window", false, ModelAttachmentLibraryEntry.JawType.Lower), settings, null, new HashSet<string>());
                guide.Step.AddModelAttachmentToLayer(layer, window);
                ViewerObject tube = window.Components[0].Object;
                Assert.Equal(new Vec3(1, 2, 0).ToString(), tube.GetCenter().ToString());
                Assert.Same(window, guide.Step.FindModelAttachmentByViewerObject(tube));

                // A text is only anchored on a part of the layer.
                var onScan = new ObjectPartInfo(guide.Scan, true, new Vec3(1, 1, 0), new Vec3(0, 1, 0), 0, -1);
                Assert.Null(guide.Step.AttachText(layer, new ObjectPartInfo(guide.Fixation, true, Vec3.Zero, new Vec3(0, 1, 0), 0, -1), "36", "Arial", 2, 0.5, true, false, false, false, TextAttachment.SnapMode.None, 0));
                ViewerObject text = guide.Step.AttachText(layer, onScan, "36", "Arial", 2, 0.5, true, true, false, false, TextAttachment.SnapMode.None, 0);
                Assert.NotNull(text);
                Assert.Equal(8, text.VertexCount);
                Assert.True(guide.Step.IsViewerObjectPartOfLayer(layer, text));

                guide.Step.FinalizeAction();
                Assert.True(jaw.SurgicalGuideData.AddingOfAttachmentsForSurgicalGuideWasSkipped);
                AttachmentSettings saved = Assert.Single(layer.SurgicalGuideModelAttachments);
                Assert.Equal("Window", saved.library_keyword);
                Assert.Equal(3, saved.parameters["Depth"]);
                Assert.Equal(new Vec3(1, 2, 0).ToString(), saved.location.Mult(Vec3.Zero).ToString());
                var savedText = Assert.Single(layer.SurgicalGuideTextAttachments);
                Assert.Equal("36", savedText.Text);
                Assert.Equal(new Vec3(1, 1, 0).ToString(), savedText.AnchorPoint.ToString());
                Assert.Equal(new Vec3(0, 0, 1).ToString(), savedText.textUp.ToString());
                // Nothing of the step stays in the scene.
                Assert.DoesNotContain(tube, guide.Scene.Viewer.Objects);
                Assert.DoesNotContain(text, guide.Scene.ViewerObjects);
                Assert.Empty(guide.Step.ModelBases);
            }
        }

        [Fact]
        public void LayersWithAttachmentsOnTheOtherJawAreListedAsInvalid()
        {
            var guide = GuideWithMounts();
            using (guide.Step)
            {
                guide.Step.CreateDefaultLayerForEachPossibleJawIfRequired();
                SurgicalGuideLayerInformation layer = guide.Step.AllSurgicalGuideLayersForCurrentWorkingJaw[0];
                guide.Step.RemovePartsFromStackedLayerAndUpdateModelBase(layer, new List<ToothPartType> { ToothPartType.SurgicalGuideTop });
                var settings = new AttachmentSettings { library_keyword = "Connector", location = Matrix4.Identity };
                ModelAttachment upperConnector = SurgicalGuideAddRemoveStructuresProcessor.CreateAttachment(guide.Step, Tube("Connector", true, ModelAttachmentLibraryEntry.JawType.Upper), settings, null, new HashSet<string>());
                guide.Step.AddModelAttachmentToLayer(layer, upperConnector);
                ViewerObject tube = upperConnector.Components[0].Object;
                Assert.True(guide.Step.IsAnyConnectorAttachmentPlaced());
                Assert.Equal("• SurgicalGuideAddRemoveStructuresProcessor.DefaultSurgicalGuideLayerName SurgicalGuideAddRemoveStructuresProcessor.InvalidAttachments.LowerJaw" + Environment.NewLine, guide.Step.GetAllLayersWithInvalidAttachmentsAsString());

                // Connectors go with the jaw of their model base: the lower jaw's, whichever jaw their components were put on.
                guide.Step.RemoveAllConnectorAttachments(JawType.Upper);
                Assert.Single(guide.Step.AllModelAttachments);
                guide.Step.RemoveAllConnectorAttachments(JawType.Lower);
                Assert.Empty(guide.Step.AllModelAttachments);
                Assert.DoesNotContain(tube, guide.Scene.Viewer.Objects);
                Assert.Equal("", guide.Step.GetAllLayersWithInvalidAttachmentsAsString());
            }
        }

        [Fact]
        public void AttachmentPlacementKeepsTheLibrarysConstraints()
        {
            var guide = GuideWithMounts();
            using (guide.Step)
            {
                guide.Step.CreateDefaultLayerForEachPossibleJawIfRequired();
                guide.Step.RemovePartsFromStackedLayerAndUpdateModelBase(guide.Step.AllSurgicalGuideLayersForCurrentWorkingJaw[0], new List<ToothPartType> { ToothPartType.SurgicalGuideTop });
                ModelAttachmentLibraryEntry entry = Tube("Marker", false, ModelAttachmentLibraryEntry.JawType.Lower);
                entry.Placement = new ModelAttachmentLibraryEntry.PlacementType
                {
                    Constraints = new[] { ModelAttachmentLibraryEntry.PlacementType.Constraint.TypeEnum.TranslationZ, ModelAttachmentLibraryEntry.PlacementType.Constraint.TypeEnum.Rotation3 }
                        .Select(type => new ModelAttachmentLibraryEntry.PlacementType.Constraint { Type = type }).ToArray(),
                };
                ModelAttachment marker = SurgicalGuideAddRemoveStructuresProcessor.CreateAttachment(guide.Step, entry, new AttachmentSettings { library_keyword = "Marker", location = Matrix4.Identity }, null, new HashSet<string>());

                // Moved up and tilted: it stays on the model's plane and turns about z only, by the tilt's turn about z.
                Matrix4 move = Matrix4.Rotation(new Vec3(1, 0, 0), 0.3) * Matrix4.Rotation(new Vec3(0, 0, 1), 0.5) * Matrix4.Translation(new Vec3(2, 3, 4));
                marker.Transform(ref move);
                Matrix4 placed = marker.MatrixInModelSpace;
                Assert.Equal(new Vec3(2, 3, 0).ToString(), placed.Mult(Vec3.Zero).ToString());
                Assert.True((placed.MultDirMatrix(new Vec3(0, 0, 1)) - new Vec3(0, 0, 1)).GetLength() < 1e-9);
                Vec3 x = placed.MultDirMatrix(new Vec3(1, 0, 0));
                Assert.Equal(1, x.GetLength(), 9);
                Assert.Equal(0, x.z, 9);
                // The component follows the placement.
                Assert.Equal(new Vec3(2, 3, 0).ToString(), marker.Components[0].Object.GetCenter().ToString());
            }
        }

        [Fact]
        public void TranslationOnlyAttachmentKeepsItsShapeWhenMoved()
        {
            var guide = GuideWithMounts();
            using (guide.Step)
            {
                guide.Step.CreateDefaultLayerForEachPossibleJawIfRequired();
                guide.Step.RemovePartsFromStackedLayerAndUpdateModelBase(guide.Step.AllSurgicalGuideLayersForCurrentWorkingJaw[0], new List<ToothPartType> { ToothPartType.SurgicalGuideTop });
                ModelAttachmentLibraryEntry entry = Tube("Pin", false, ModelAttachmentLibraryEntry.JawType.Lower);
                entry.Placement = new ModelAttachmentLibraryEntry.PlacementType { Constraints = new[] { new ModelAttachmentLibraryEntry.PlacementType.Constraint { Type = ModelAttachmentLibraryEntry.PlacementType.Constraint.TypeEnum.Translation3D } } };
                ModelAttachment pin = SurgicalGuideAddRemoveStructuresProcessor.CreateAttachment(guide.Step, entry, new AttachmentSettings { library_keyword = "Pin", location = Matrix4.Identity }, null, new HashSet<string>());

                // Moved and turned: it only moves, without turning or shrinking.
                Matrix4 move = Matrix4.Rotation(new Vec3(0, 0, 1), 0.5) * Matrix4.Translation(new Vec3(2, 3, 4));
                pin.Transform(ref move);
                Matrix4 placed = pin.MatrixInModelSpace;
                Assert.Equal(new Vec3(2, 3, 4).ToString(), placed.Mult(Vec3.Zero).ToString());
                Assert.Equal(new Vec3(1, 0, 0).ToString(), placed.MultDirMatrix(new Vec3(1, 0, 0)).ToString());
                Assert.Equal(new Vec3(0, 0, 1).ToString(), placed.MultDirMatrix(new Vec3(0, 0, 1)).ToString());
            }
        }

        [Fact]
        public void FixationGuideAttachmentsKeepTheirOwnSkipAndTakeTheGuidesBase()
        {
            var guide = GuideWithMounts();
            Jaw jaw = guide.Scene.Jaw;
            using (var step = new SurgicalGuideAttachmentsForFixationGuideProcessor { ApplicableTeeth = guide.Step.ApplicableTeeth })
            {
                step.IsProcessorSkipped = true;
                Assert.True(jaw.SurgicalGuideData.AddingOfAttachmentsForFixationGuideWasSkipped);
                Assert.False(jaw.SurgicalGuideData.AddingOfAttachmentsForSurgicalGuideWasSkipped);
                // The fixation guide is designed on the surgical guide's base mesh of the static jaw.
                Assert.Equal(ToothPartType.BaseMeshLowerGingiva, step.ApplicablePartTypeForStaticJaw);
                Assert.Equal(default(ToothPartType), step.ApplicablePartTypeForMovingJaw);
            }
            guide.Step.Dispose();
        }
    }
}
