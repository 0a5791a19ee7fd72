// Stand-in for the CAD host's set of tooth part types (DentalData.ToothPartTypeCollection); not the host's code.
// Join and Minus change the collection itself and return it. The named sets are built anew on every
// read, from the part type names that carry the word the set is named after.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalData
{
    public class ToothPartTypeCollection : List<ToothPartType>
    {
        /// <summary>The types; the name AllOriginalToothParts stands for the set of that name.</summary>
        public ToothPartTypeCollection(params ToothPartType[] types)
            : base(types.SelectMany(t => t == ToothPartType.AllOriginalToothParts ? AllOriginalToothParts : Enumerable.Repeat(t, 1)))
        {
        }

        /// <summary>The parts of the original (not yet prepared) teeth: every part type named "Original".</summary>
        public static ToothPartTypeCollection AllOriginalToothParts => Named("Original").Minus(ToothPartType.AllOriginalToothParts);

        public ToothPartTypeCollection(IEnumerable<ToothPartType> types)
            : base(types)
        {
        }

        public ToothPartTypeCollection Join(ToothPartTypeCollection other)
        {
            AddRange(other);
            return this;
        }

        public ToothPartTypeCollection Join(ToothPartType type)
        {
            Add(type);
            return this;
        }

        public ToothPartTypeCollection Join(params ToothPartType[] types)
        {
            AddRange(types);
            return this;
        }

        public ToothPartTypeCollection Minus(ToothPartTypeCollection other)
        {
            RemoveAll(other.Contains);
            return this;
        }

        public ToothPartTypeCollection Minus(ToothPartType type)
        {
            RemoveAll(t => t == type);
            return this;
        }

        /// <summary>Keeps the first of each type (the name is the host's).</summary>
        public void RemoveDuplictates()
        {
            var distinct = this.Distinct().ToList();
            Clear();
            AddRange(distinct);
        }

        /// <summary>Every part type one of whose names (a type may have several) contains one of the words.</summary>
        private static ToothPartTypeCollection Named(params string[] words)
        {
            return new ToothPartTypeCollection(Enum.GetNames(typeof(ToothPartType)).Where(n => words.Any(w => n.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                .Select(n => (ToothPartType)Enum.Parse(typeof(ToothPartType), n)).Distinct());
        }

        public static ToothPartTypeCollection ReducedParts => Named("Reduced");

        public static ToothPartTypeCollection AnatomicParts => Named("Anatomic");

        public static ToothPartTypeCollection MergedParts => Named("Merged");

        /// <summary>Only the merged parts are saved here; no part type is saved without merging.</summary>
        public static ToothPartTypeCollection MergedPartsAndPartsThatAreSavedWithoutMerging => MergedParts;

        /// <summary>The merged parts an abutment bottom (with a freeformed emergence profile) may be merged into: the merged parts.</summary>
        public static ToothPartTypeCollection MergedPartsThatCouldContainAnAbutmentBottomThatWasFreeformed => MergedParts;

        /// <summary>The colour is chosen for the restoration's outer shapes: anatomic, pontic and merged parts.</summary>
        public static ToothPartTypeCollection PartsThatAreUsedForColorSelectionTool => Named("Anatomic", "Pontic", "Merged");

        /// <summary>The types that are in both collections.</summary>
        public ToothPartTypeCollection Intersection(ToothPartTypeCollection other)
        {
            return new ToothPartTypeCollection(this.Where(other.Contains));
        }

        public static ToothPartTypeCollection ImplantPlanningNerveToothParts => Named("Nerve");

        // The implant planning sets below are named after what the parts do, not after a word in
        // their type names, so they list their types.

        /// <summary>Parts that enter the bone: implants and anchor pins.</summary>
        public static ToothPartTypeCollection InvasiveImplantPlanningParts => new ToothPartTypeCollection(ToothPartType.Implant, ToothPartType.ImplantForImplantPlanning, ToothPartType.AnchorPin);

        /// <summary>Parts that stay outside the bone: the guide sleeves.</summary>
        public static ToothPartTypeCollection NonInvasiveImplantPlanningParts => new ToothPartTypeCollection(ToothPartType.ImplantPlanningSleeveNonInvasive, ToothPartType.ImplantPlanningSleeveNonInvasiveMetalFlange);

        /// <summary>The non-invasive parts that are tested against each other.</summary>
        public static ToothPartTypeCollection ImplantPlanningNonInvasivePartCollision => NonInvasiveImplantPlanningParts;

        /// <summary>The non-invasive parts whose collision may be one with a base mesh the user can accept: the sleeves.</summary>
        public static ToothPartTypeCollection ImplantPlanningNonInvasivePartCollisionPossibleBaseMeshCollision => NonInvasiveImplantPlanningParts;

        /// <summary>Everything the implant planning tests for collisions: invasive parts, nerves, sinus segmentations, generic collision objects.</summary>
        public static ToothPartTypeCollection TestForCollisionsInImplantPlanning => InvasiveImplantPlanningParts.Join(ImplantPlanningNerveToothParts)
            .Join(new ToothPartTypeCollection(ToothPartType.ImplantPlanningSinusSegmentationObject, ToothPartType.ImplantPlanningGenericCollisionObject));

        /// <summary>Parts whose collisions the user can accept or postpone: invasive parts, nerves and sinus segmentations.</summary>
        public static ToothPartTypeCollection CollisionsCanBeAcceptedOrPostponedBeforeImplantPlanningOutputGeneration => InvasiveImplantPlanningParts.Join(ImplantPlanningNerveToothParts)
            .Join(ToothPartType.ImplantPlanningSinusSegmentationObject);

        /// <summary>Parts whose accepted collisions still count as accepted for the output: invasive parts and sinus segmentations (nerve collisions are only postponed).</summary>
        public static ToothPartTypeCollection CollisionsCanBeAcceptedForImplantPlanningOutputGeneration => InvasiveImplantPlanningParts.Join(ToothPartType.ImplantPlanningSinusSegmentationObject);

        public static ToothPartTypeCollection Pontics => Named("Pontic");

        /// <summary>The minimal thickness markers of every kind.</summary>
        public static ToothPartTypeCollection MinThicknessMarkers => Named("MinThicknessMarker");

        /// <summary>The bottoms (preparations and the parts a restoration sits on) that a minimal thickness marker can be made on, the first found first.</summary>
        public static ToothPartTypeCollection MinThicknessMarkerPossibleBottomsToGenerateOn => new ToothPartTypeCollection(ToothPartType.WaxupBottom, ToothPartType.CrownBottom,
            ToothPartType.InlayBottom, ToothPartType.AbutmentBottom, ToothPartType.PreparationBottom, ToothPartType.MergedPreparationBottom, ToothPartType.MergedCrownSupport, ToothPartType.WaxupCrownSupport,
            ToothPartType.Preparation, ToothPartType.MergedPreparation, ToothPartType.AbutmentMount, ToothPartType.Abutment);

        public static implicit operator ToothPartTypeCollection(ToothPartType type)
        {
            return new ToothPartTypeCollection(type);
        }

        public ToothPartTypeCollection(ToothPartType type, ToothPartTypeCollection more)
            : base(new[] { type }.Concat(more))
        {
        }

        /// <summary>A copy that keeps the first of each type.</summary>
        public ToothPartTypeCollection CreateListWithDuplicatesRemoved()
        {
            return new ToothPartTypeCollection(this.Distinct());
        }

        /// <summary>Every part type.</summary>
        public static ToothPartTypeCollection All => new ToothPartTypeCollection(Enum.GetValues(typeof(ToothPartType)).Cast<ToothPartType>().Distinct());

        public static ToothPartTypeCollection ScanData => Named("Scan");

        public static ToothPartTypeCollection ScanDataAll => ScanData;

        /// <summary>The scan bodies and connector markers shown on implants.</summary>
        public static ToothPartTypeCollection ImplantDecorators => Named("ScanBody", "ImplantConnectorMarker");

        public static ToothPartTypeCollection AttachedToImplants => Named("Abutment");

        public static ToothPartTypeCollection ImportedMarginsOfAllTypes => Named("ImportedMargin");

        public static ToothPartTypeCollection BarParts => Named("Bar");

        /// <summary>The waxups, then the reduced parts.</summary>
        public static ToothPartTypeCollection ReducedPartsWaxupsFirst => Named("Waxup").Join(ReducedParts).CreateListWithDuplicatesRemoved();

        /// <summary>The waxups, the reduced ones first.</summary>
        public static ToothPartTypeCollection WaxupsReducedFirst => new ToothPartTypeCollection(Named("Waxup").OrderBy(t => t.ToString().IndexOf("Reduce", StringComparison.OrdinalIgnoreCase) < 0));

        /// <summary>The scans of a whole jaw.</summary>
        public static ToothPartTypeCollection ScanDataOfJaw => Named("JawScan", "Jaw_Scan", "LowerScan", "UpperScan", "ScanDataOfJaw");

        public static ToothPartTypeCollection None => new ToothPartTypeCollection();

        /// <summary>The point clouds measured on a model: measuring points and implant axis points.</summary>
        public static ToothPartTypeCollection MeasuringPoints => new ToothPartTypeCollection(ToothPartType.Magnetpunkte, ToothPartType.ImplantAxis);

        /// <summary>What the model builder made: its results, built models and base structures.</summary>
        public static ToothPartTypeCollection ModelBuilderResults => Named("ModelBuilderResult", "ModelBuilderModel", "ModelBuilderBase");

        public static ToothPartTypeCollection Unsegmented => Named("Unsegmented");

        public static ToothPartTypeCollection VirtualPreparationAdaptedToothModelParts => Named("VirtualPreparationAdapted");

        public static ToothPartTypeCollection MergedBridgesOrWaxups => Named("MergedBridge", "MergedWaxup", "WaxupMerged");

        public static ToothPartTypeCollection OrthoParts => Named("Ortho", "Aligner", "AcceptedBase", "AcceptedAlignment");

        /// <summary>The parts of a restoration: crowns, pontics, inlays, onlays, veneers, anatomic and reduced shapes; not the scans (the camera's too) nor the blanks.</summary>
        public static ToothPartTypeCollection Reconstructions => Named("Crown", "Pontic", "Inlay", "Onlay", "Veneer", "Anatomic", "Reduced").Minus(ScanData)
            .Minus(ToothPartType.OmniCamPreparationCrown).Minus(ProductionBlankRelatedTypes);

        /// <summary>The parts an implant library entry brings: abutment support and its static view, screw channel, implant and screw.</summary>
        public static ToothPartTypeCollection ImplantPartsToLoadFromLibrary => new ToothPartTypeCollection(ToothPartType.AbutmentSupport, ToothPartType.AbutmentStaticView, ToothPartType.ScrewChannel, ToothPartType.Implant, ToothPartType.ImplantScrew);

        public static ToothPartTypeCollection AbutmentParts => Named("Abutment");

        public static ToothPartTypeCollection Telescopes => Named("Telescope");

        /// <summary>The preparations and the abutment supports (what a restoration sits on).</summary>
        public static ToothPartTypeCollection PreparationsOrAbutmentSupports => Preparations.Join(new ToothPartTypeCollection(ToothPartType.AbutmentSupport));

        /// <summary>The types of both collections.</summary>
        public ToothPartTypeCollection(ToothPartTypeCollection first, ToothPartTypeCollection second)
            : base(first.Concat(second))
        {
        }

        /// <summary>The step that chooses how the DICOM volume is aligned shows the scans it is aligned to.</summary>
        public static ToothPartTypeCollection VisibleInSelectDICOMAlignmentWorkflowProcessor => Named("Scan");

        /// <summary>The meshes a planning without a CAD project may add to a tooth: the scans.</summary>
        public static ToothPartTypeCollection LoadableInAddRemoveMeshProcessorForImplantPlanning => Named("Scan");

        /// <summary>The step that changes implant types shows the planning's implants and the scans.</summary>
        public static ToothPartTypeCollection VisibleInChangeImplantTypeProcessor => new ToothPartTypeCollection(ToothPartType.ImplantForImplantPlanning).Join(Named("Scan"));

        /// <summary>The types of the first set whose name also contains one of the words.</summary>
        private static ToothPartTypeCollection NamedAlso(ToothPartTypeCollection set, params string[] words)
        {
            return new ToothPartTypeCollection(set.Where(Named(words).Contains));
        }

        public static ToothPartTypeCollection MergedPartsExcludingAbutments => MergedParts.Minus(NamedAlso(MergedParts, "Abutment"));

        /// <summary>No part type is saved without merging (see MergedPartsAndPartsThatAreSavedWithoutMerging).</summary>
        public static ToothPartTypeCollection PartsThatAreSavedWithoutMerging => new ToothPartTypeCollection();

        public static ToothPartTypeCollection Bottoms => Named("Bottom");

        /// <summary>The blanks that parts are milled from.</summary>
        public static ToothPartTypeCollection ProductionBlankTypes => Named("ProductionBlank");

        /// <summary>The blanks with their supports and decorations.</summary>
        public static ToothPartTypeCollection ProductionBlankRelatedTypes => Named("ProductionBlank", "ProductionSupport", "ProductionDecoration");

        /// <summary>Merged bridges or waxups that are no substructures and no other appliances.</summary>
        public static ToothPartTypeCollection MergedBridgesOrWaxupsExcludingSubstructuresAndOtherAppliances => MergedBridgesOrWaxups.Minus(NamedAlso(MergedBridgesOrWaxups, "Substructure", "Appliance"));

        /// <summary>The parts that align a prosthetic production blank.</summary>
        public static ToothPartTypeCollection ProstheticProductionBlankAlignmentParts => Named("ProductionBlankAlignment");

        /// <summary>The density reference step shows the scans and the planning's implants.</summary>
        public static ToothPartTypeCollection VisibleInBoneDensityReferenceDefinitionProcessor => new ToothPartTypeCollection(ToothPartType.ImplantForImplantPlanning).Join(Named("Scan"));

        /// <summary>In the density reference step the mouse picks nothing of the teeth (it measures in the volume).</summary>
        public static ToothPartTypeCollection MouseColliderInBoneDensityReferenceDefinitionProcessor => new ToothPartTypeCollection();

        /// <summary>Removes the types of the other collection (as Minus).</summary>
        public void RemoveCollection(ToothPartTypeCollection other)
        {
            RemoveAll(other.Contains);
        }

        public static ToothPartTypeCollection ProstheticGothicArchTracerParts => Named("GothicArchTracer");

        /// <summary>The meshes the implant planning lets the user edit: the scans and its own edited meshes.</summary>
        public static ToothPartTypeCollection EditableInEditMeshForImplantPlanningProcessor => Named("Scan", "EditMeshForImplantPlanningProcessor");

        /// <summary>The surgical guide parts that deleting the constructed parts deletes.</summary>
        public static ToothPartTypeCollection SurgicalGuideDesignDeleteableByDeleteConstructedPartsProcessor => Named("SurgicalGuide");

        /// <summary>The library parts of a surgical guide (sleeves).</summary>
        public static ToothPartTypeCollection SurgicalGuideRelatedLibraryParts => Named("Sleeve");

        /// <summary>The risk structures a bone reduction must not reach: the nerves, sinus segmentations and generic collision objects.</summary>
        public static ToothPartTypeCollection BlockingPartsForBoneReduction => new ToothPartTypeCollection(ToothPartType.ImplantPlanningReductionBlockingObject, ToothPartType.ImplantPlanningSinusSegmentationObject, ToothPartType.ImplantPlanningGenericCollisionObject).Join(ImplantPlanningNerveToothParts);

        public static ToothPartTypeCollection ToothModelToothPartTypes => Named("ToothModel");

        /// <summary>The restorations' tooth models copied into the ortho plan.</summary>
        public static ToothPartTypeCollection OrthoPlanRestorativeToothModels => Named("OrthoPlanRestorative");

        public static ToothPartTypeCollection Adapted => Named("Adapted");

        /// <summary>The waxups, then the anatomic parts.</summary>
        public static ToothPartTypeCollection AnatomicPartsWaxupsFirst => Named("Waxup").Join(AnatomicParts);

        public ToothPartTypeCollection Join(IEnumerable<ToothPartType> types)
        {
            AddRange(types);
            return this;
        }
    
        /// <summary>The types of the three collections.</summary>
        public ToothPartTypeCollection(ToothPartTypeCollection first, ToothPartTypeCollection second, ToothPartTypeCollection third)
            : base(first.Concat(second).Concat(third))
        {
        }

        /// <summary>The restorations' tooth models as designed (restorative and pontic model), before any adaptation.</summary>
        public static ToothPartTypeCollection RestorativeToothModelsBeforeAdaptation => new ToothPartTypeCollection(ToothPartType.RestorativeModel, ToothPartType.PonticModel);

        /// <summary>The library tooth models that the smile design report lists.</summary>
        public static ToothPartTypeCollection LibraryModelsForSmileCreatorReport => Named("Library");

        public static ToothPartTypeCollection VisibleInJawPlaneProcessor => Named("Scan");

        public static ToothPartTypeCollection MouseColliderInJawPlaneProcessor => new ToothPartTypeCollection();

        /// <summary>The bar parts together with the merged parts.</summary>
        public static ToothPartTypeCollection BarPartsWithMerged => BarParts.Join(MergedParts);

        /// <summary>The part types that connect bridge members.</summary>
        public static ToothPartTypeCollection ConnectingParts => Named("Connector");

        /// <summary>The fixation guide's results: its top and the designed fixation guide (its bottom).</summary>
        public static ToothPartTypeCollection FixationGuideTopBottom => new ToothPartTypeCollection(ToothPartType.FixationGuideTop, ToothPartType.DesignedFixationGuide);

        public static ToothPartTypeCollection SurgicalGuideMergedParts => Named("SurgicalGuideMerged", "FixationGuideMerged");

        public static ToothPartTypeCollection BaseMeshPartTypesForBoneSupportedSurgicalGuides => Named("BoneSupportedSurgicalGuide", "BaseMeshBone");

        /// <summary>Puts the new type where the old one stands (nothing when the old one is not in the collection).</summary>
        public void Replace(ToothPartType oldType, ToothPartType newType)
        {
            int index = IndexOf(oldType);
            if (index >= 0)
                this[index] = newType;
        }

        /// <summary>The reduced shapes of the ortho plan.</summary>
        public static ToothPartTypeCollection OrthoReducedParts => Named("ReducedOrtho", "OrthoReduced");

        /// <summary>The virtual preparations, of the initial situation and of the ortho plan.</summary>
        public static ToothPartTypeCollection VirtualPreparations => Named("VirtualPreparation");

        public static ToothPartTypeCollection VirtualPreparationsOnlyOrtho => new ToothPartTypeCollection(VirtualPreparations.Where(t => t.ToString().IndexOf("Ortho", StringComparison.OrdinalIgnoreCase) >= 0));

        public static ToothPartTypeCollection VirtualPreparationsWithoutOrtho => new ToothPartTypeCollection(VirtualPreparations.Where(t => t.ToString().IndexOf("Ortho", StringComparison.OrdinalIgnoreCase) < 0));

        /// <summary>The scans the model builder makes a model of.</summary>
        public static ToothPartTypeCollection ModelBuilderInputParts => ScanDataOfJaw;

        /// <summary>The helper parts of the model builder.</summary>
        public static ToothPartTypeCollection ModelBuilderHelperParts => Named("ModelBuilderHelper");

        /// <summary>The preparations (of the teeth and of the model builder).</summary>
        public static ToothPartTypeCollection Preparations => Named("Preparation").Minus(VirtualPreparations);

        public static ToothPartTypeCollection LoadableInAddRemoveMeshProcessorForImportedImplantPlanningDataInSurgicalGuideMode => Named("Scan");

        /// <summary>The objects the user moves on their own (a tilt leaves them): the part types named so; none here.</summary>
        public static ToothPartTypeCollection MoveableObjects => Named("Moveable", "Movable");

        /// <summary>The segmented teeth of a scan.</summary>
        public static ToothPartTypeCollection SegmentedToothPartTypes => Named("SegmentedTooth");

        /// <summary>The segmented teeth and the restorative models of an orthodontic plan.</summary>
        public static ToothPartTypeCollection SegmentedToothPartTypesIncludingOrthoPlannedTooth => Named("SegmentedTooth", "OrthoPlanRestorative");

        /// <summary>The parts of an orthodontic plan with restorations.</summary>
        public static ToothPartTypeCollection OrthoPartsForAnOrthoRestorativePlan => Named("OrthoPlan");

        /// <summary>The parts attached to an anchor pin: its collision hulls and safety zones.</summary>
        public static ToothPartTypeCollection FixationParts => new ToothPartTypeCollection(ToothPartType.AnchorPinMeshForCollisionDetection_InOneProcessor, ToothPartType.AnchorPinMeshForCollisionDetection_InOneProcessorPreviewAndProcessedData,

            ToothPartType.SafetyDistanceOfAnchorPins, ToothPartType.AnchorPinSafetyDistanceObjectBoundToAnchorPinPositioningProcessor);

        public static ToothPartTypeCollection VisibleInAnchorPinPositioningProcessor => Named("AnchorPin", "Implant", "Nerve", "Scan");

        /// <summary>The planned implants' output parts that follow the guide's radial (sleeve) offset: the output data and the guide supports.</summary>
        public static ToothPartTypeCollection SurgicalGuideManufacturingParametersProcessorRadialOffsetDependantParts => Named("PlanningImplantOutputData", "PlanningImplantSurgicalGuide");

        /// <summary>The planned implants' parts the manufacturing step shows.</summary>
        public static ToothPartTypeCollection SurgicalGuideManufacturingParametersFocusedToothParts => Named("PlanningImplant");

        /// <summary>The meshes a guide can be designed on.</summary>
        public static ToothPartTypeCollection SurgicalGuideBasePartTypes => Named("BaseMesh");

        public static ToothPartTypeCollection BaseMeshPartTypesForGingivaSupportedSurgicalGuides => new ToothPartTypeCollection(ToothPartType.BaseMeshUpperGingiva, ToothPartType.BaseMeshLowerGingiva);

        /// <summary>The surgical guide's results: its top and its bottom.</summary>
        public static ToothPartTypeCollection SurgicalGuideTopBottom => new ToothPartTypeCollection(ToothPartType.SurgicalGuideTop, ToothPartType.SurgicalGuideBottom);

        /// <summary>What depends on the surgical guide's base mesh: its top, bottom and the merged guide.</summary>
        public static ToothPartTypeCollection CriticalPartsInSurgicalGuideSelectBaseMeshProcessor => SurgicalGuideTopBottom.Join(ToothPartType.SurgicalGuide);

        /// <summary>What depends on the fixation guide's base mesh: its top, bottom and the merged fixation guide.</summary>
        public static ToothPartTypeCollection CriticalPartsInFixationGuideSelectBaseMeshProcessor => FixationGuideTopBottom.Join(ToothPartType.FixationGuideMerged);

        /// <summary>A fixation guide is designed on a finished surgical guide.</summary>
        public static ToothPartTypeCollection RequiredToothPartsForFixationGuideDesign => new ToothPartTypeCollection(ToothPartType.SurgicalGuide);

        /// <summary>The guide merge needs the guide's top and bottom; with the denture workflow, the prepared denture.</summary>
        public static ToothPartTypeCollection SurgicalGuideMergePartsProcessorRequiredToothParts => SurgicalGuideTopBottom;

        public static ToothPartTypeCollection SurgicalGuideMergePartsProcessorRequiredToothPartsWhenUsingDentureWorkflow => new ToothPartTypeCollection(ToothPartType.DentureWorkflowModifiedTeethAndTemplateBase);

        /// <summary>The guide freeform steps need what they shape: the merged guides, the fixation guide's base preview.</summary>
        public static ToothPartTypeCollection SurgicalGuideFreeformMergedProcessorRequiredToothParts => SurgicalGuideMergedParts;

        public static ToothPartTypeCollection SurgicalGuideFreeformMergedFixationGuideProcessorRequiredToothParts => new ToothPartTypeCollection(ToothPartType.ConstructionBasePreview);

        /// <summary>The jaw's meshes a DICOM volume is registered to: the scans.</summary>
        public static ToothPartTypeCollection RegisterOntoTheseInRegisterDicomProcessor => Named("Scan");

        /// <summary>The DICOM registration shows the meshes the volume is registered to and the volume's registration mesh.</summary>
        public static ToothPartTypeCollection VisibleInRegisterDicomProcessor => Named("Scan", "RegistrationMesh");

        /// <summary>The user picks the meshes the volume is registered to.</summary>
        public static ToothPartTypeCollection MouseColliderInRegisterDicomProcessor => RegisterOntoTheseInRegisterDicomProcessor;

        /// <summary>The parts defined in the DICOM volume's space (nerves, segmentations, bone, meshes taken from it), which follow its registration.</summary>
        public static ToothPartTypeCollection ApplyDicomRegistrationTransformationTo => Named("Nerve", "SinusSegmentation", "JawBone", "BoneModel", "DicomIsosurface", "ExtractedProsthesisMesh");

        /// <summary>The parts in the moving jaw's DICOM volume's space, which follow its registration.</summary>
        public static ToothPartTypeCollection ApplyDicomRegistrationTransformationForMovingJawTo => ApplyDicomRegistrationTransformationTo;

        /// <summary>The parts the planning takes over from the CAD scene as they are: none is taken over here.</summary>
        public static ToothPartTypeCollection ImplantPlanningImportFromSceneTypes => new ToothPartTypeCollection();

        /// <summary>The waxups, the anatomic ones first.</summary>
        public static ToothPartTypeCollection WaxupsAnatomicFirst => new ToothPartTypeCollection(Named("Waxup").OrderBy(t => t.ToString().IndexOf("Anatomic", StringComparison.OrdinalIgnoreCase) < 0));

        /// <summary>The helper parts that show a tooth's mass loss.</summary>
        public static ToothPartTypeCollection ToothMassLossVisualizationHelperParts => Named("ToothMassLoss");

        /// <summary>The parts attached to a bar (its attachments).</summary>
        public static ToothPartTypeCollection BarAttachedParts => Named("BarAttachment", "BarAttached");

        /// <summary>The parts that never get a minimal thickness marker: scans, gingiva and the markers themselves.</summary>
        public static ToothPartTypeCollection MinThicknessMarkerNeverApplicableParts => Named("Scan", "Gingiva", "ThicknessMarker");

        /// <summary>The jaw scans whose occlusal axis the segmentation takes (set when the jaw was segmented or analysed).</summary>
        public static ToothPartTypeCollection ScanTypesThatHaveJawScanOcclusalAxisForSegmentation => ScanDataOfJaw;

        /// <summary>The part types that hold no surface: margins, lines, markers, points, axes and curves.</summary>
        private static ToothPartTypeCollection NotSurfaceMeshes => Named("Margin", "Line", "Marker", "Point", "Axis", "Curve");

        /// <summary>Every part type that holds a surface mesh.</summary>
        public static ToothPartTypeCollection AllSurfaceMeshes => All.Minus(NotSurfaceMeshes);

        /// <summary>What the mesh editor leaves even when it may edit anything: what holds no surface.</summary>
        public static ToothPartTypeCollection IgnoredByMeshEditorEvenWithSettingMeshEditorCanEditAnything => NotSurfaceMeshes;

        /// <summary>What the mesh editor leaves: what holds no surface, and the designed parts (crowns, bridges, waxups, pontics).</summary>
        public static ToothPartTypeCollection IgnoredByMeshEditor => NotSurfaceMeshes.Join(Named("Crown", "Bridge", "Waxup", "Pontic"));

        /// <summary>The parts of the dual scan protocol (the prosthesis scanned alone, extracted from its DICOM scan).</summary>
        public static ToothPartTypeCollection DualScanProtocolParts => Named("DualScan");

        /// <summary>The mandibular canal step shows the scans and the nerve canals.</summary>
        public static ToothPartTypeCollection VisibleInMandibularCanalDefinitionProcessor => Named("Scan", "Nerve");

        /// <summary>The user clicks on the nerve canals in the mandibular canal step.</summary>
        public static ToothPartTypeCollection MouseColliderInMandibularCanalDefinitionProcessor => Named("Nerve");

        /// <summary>Merged bridges, waxups, pontics or tooth parts that are no substructures and no other appliances.</summary>
        public static ToothPartTypeCollection MergedBridgesOrWaxupsOrPonticsOrTeethExcludingSubstructuresAndOtherAppliances
        {
            get
            {
                ToothPartTypeCollection merged = Named("MergedBridge", "MergedWaxup", "MergedAnatomicWaxup", "MergedPontic", "MergedToothParts");
                return merged.Minus(NamedAlso(merged, "Substructure", "Appliance"));
            }
        }

        /// <summary>The abutment tops (the abutment itself, its top and the telescope crown's abutment), not the restorations screwed onto an implant.</summary>
        public static ToothPartTypeCollection AbutmentTopLikePartsThatAreNotScrewRetainedTeeth
        {
            get
            {
                ToothPartTypeCollection tops = Named("AbutmentTop").Join(new ToothPartTypeCollection(ToothPartType.Abutment, ToothPartType.TCAbutment));
                return tops.Minus(NamedAlso(tops, "Scan", "Substructure", "Estimated", "Bottom"));
            }
        }

        /// <summary>The restorations a session leaves aside when it focuses on the ortho plan alone: the reconstructions.</summary>
        public static ToothPartTypeCollection ReconstructionPartsToIgnoreWhenFullyFocussingOnOrthoPlan => Reconstructions;

        /// <summary>The virtual preparations (and their bases) of crowns.</summary>
        public static ToothPartTypeCollection VirtualPreparationOrBasePartsForCrowns => NamedAlso(VirtualPreparations, "Crown");

        /// <summary>The virtual preparations (and their bases) of veneers.</summary>
        public static ToothPartTypeCollection VirtualPreparationOrBasePartsForVeneers => NamedAlso(VirtualPreparations, "Veneer");

        /// <summary>Each virtual preparation type to the type of the tooth model adapted to it (the type named after it with "ToothmodelAdapted" or "Adapted"), where there is one.</summary>
        public static Dictionary<ToothPartType, ToothPartType> MapVirtualPreparationToAdaptedToothModel => MapByName(VirtualPreparations, "ToothmodelAdapted", "Adapted");

        /// <summary>Each virtual preparation type to the type of its minimum thickness part (named after it with "Minthickness"), where there is one.</summary>
        public static Dictionary<ToothPartType, ToothPartType> MapVirtualPreparationToMinThicknessPart => MapByName(VirtualPreparations, "Minthickness");

        /// <summary>Each type of the set to the first type named after it with one of the endings (case ignored).</summary>
        private static Dictionary<ToothPartType, ToothPartType> MapByName(ToothPartTypeCollection set, params string[] endings)
        {
            var map = new Dictionary<ToothPartType, ToothPartType>();
            foreach (ToothPartType t in set.Distinct())
                foreach (string ending in endings)
                    if (!map.ContainsKey(t) && Enum.TryParse(t + ending, true, out ToothPartType target) && target != t)
                        map.Add(t, target);
            return map;
        }

        /// <summary>What the ortho-reduced tooth cuts away.</summary>
        public static ToothPartTypeCollection OrthoReducedCutAwayParts => NamedAlso(OrthoReducedParts, "CutAway");

        /// <summary>The virtual preparations with the parts made on them (bases, tops, markers, adapted models): every part type named so.</summary>
        public static ToothPartTypeCollection VirtualPreparationsAndAllRelatedBaseAndTopParts => VirtualPreparations;

        /// <summary>Each type of the set for which a part type of its name followed by one of the suffixes (the first found) exists, mapped to that type.</summary>
        private static Dictionary<ToothPartType, ToothPartType> MapToNamedWithSuffix(ToothPartTypeCollection set, params string[] suffixes)
        {
            var map = new Dictionary<ToothPartType, ToothPartType>();
            foreach (string name in Enum.GetNames(typeof(ToothPartType)))
            {
                ToothPartType type = (ToothPartType)Enum.Parse(typeof(ToothPartType), name);
                if (!set.Contains(type))
                    continue;
                foreach (string suffix in suffixes)
                {
                    ToothPartType related;
                    if (Enum.TryParse(name + suffix, true, out related))
                    {
                        map[type] = related;
                        break;
                    }
                }
            }
            return map;
        }

        /// <summary>The parts the design constructs: the reconstructions, their bottoms and the merged parts.</summary>
        public static ToothPartTypeCollection ConstructedParts => Reconstructions.Join(Bottoms).Join(MergedParts);

        /// <summary>The parts the implant positioning moves together with a planned implant (its abutment, base, mounts, dummy, channel).</summary>
        public static ToothPartTypeCollection ImplantPositioningProcessorPartsMovedWithImplants => new ToothPartTypeCollection(ToothPartType.Abutment, ToothPartType.AbutmentInterface, ToothPartType.ImplantMount, ToothPartType.AbutmentMount, ToothPartType.DummyForImplantPlanning, ToothPartType.DrillingChannel, ToothPartType.PlanningImplantToothPartNavigationObject);

        /// <summary>The parts the implant positioning changes: the planned implants and what moves with them.</summary>
        public static ToothPartTypeCollection ImplantPositioningProcessorModifiedParts => new ToothPartTypeCollection(ToothPartType.ImplantForImplantPlanning).Join(ImplantPositioningProcessorPartsMovedWithImplants);

        /// <summary>The parts a click places an implant on: the scans.</summary>
        public static ToothPartTypeCollection MayReceiveClicksForPlacingImplants => Named("Scan");

        public static ToothPartTypeCollection VisibleInImplantPositioningProcessor => Named("Scan", "Nerve", "Sleeve", "AnchorPin").Join(ImplantPositioningProcessorModifiedParts);

        public static ToothPartTypeCollection MouseColliderInImplantPositioningProcessor => new ToothPartTypeCollection(ToothPartType.ImplantForImplantPlanning).Join(MayReceiveClicksForPlacingImplants);

        /// <summary>The parts that hang on a guide sleeve (its structures) and move with it.</summary>
        public static ToothPartTypeCollection SurgicalGuideSleeveChildObjects => Named("ImplantPlanningSleeve");

        public static ToothPartTypeCollection VisibleInJawRidgeDefinitionProcessor => Named("Scan");

        public static ToothPartTypeCollection MouseColliderInJawRidgeDefinitionProcessor => Named("Scan");

        /// <summary>The meshes computed from a DICOM volume (its isosurface, its teeth ...).</summary>
        public static ToothPartTypeCollection MeshesExtractedFromDicomData => Named("Dicom");

        /// <summary>What the guide bottom extraction makes: the extracted base mesh or the extracted gingiva surface.</summary>
        public static ToothPartTypeCollection ExtractSurgicalGuideBottomOutputTypes => new ToothPartTypeCollection(ToothPartType.ExtractedBaseMesh, ToothPartType.ExtractedGingivaSurface);

        /// <summary>What the guide's attachments must keep clear of: the implants, anchor pins and nerves, and the sleeves.</summary>
        public static ToothPartTypeCollection SurgicalGuideAddRemoveStructuresProcessorToothPartsForCollisionDetection => TestForCollisionsInImplantPlanning.Join(Named("Sleeve"));

        /// <summary>The same for the fixation guide's attachments.</summary>
        public static ToothPartTypeCollection SurgicalGuideAttachmentsForFixationGuideProcessorToothPartsForCollisionDetection => SurgicalGuideAddRemoveStructuresProcessorToothPartsForCollisionDetection;

        /// <summary>The parts a guide layer may be made of: the mounts, the scans and models a guide is designed on, the fixation guide.</summary>
        public static ToothPartTypeCollection SelectableToothPartTypesForSurgicalGuideLayerComposition => new ToothPartTypeCollection(ToothPartType.Part194_PillarSupport, ToothPartType.Part254_AnchorPinMount,
            ToothPartType.Surg193_Digital_Scan_StaticJaw, ToothPartType.Surg340_MasterModelScanData, ToothPartType.Surg360_MasterModelFromRemovableDenture, ToothPartType.MiscModel_PresurgicalModel,
            ToothPartType.SplintModel_DiagnosticModel, ToothPartType.Surg342_FixationGuide);

        /// <summary>The designed prosthesis a prosthetic guide is made of: the merged bridges and wax-ups.</summary>
        public static ToothPartTypeCollection DesignedPartsForProstheticGuides => MergedBridgesOrWaxups;

        /// <summary>The scans hidden while the denture is designed.</summary>
        public static ToothPartTypeCollection DentureScanPartsToBeHiddenDuringDentureDesign => ScanDataOfJaw;

        /// <summary>The parts shown while bite splint models are loaded: the scans, the models and the splints.</summary>
        public static ToothPartTypeCollection VisibleToothPartsInLoadBiteSplintModelsProcessor => ScanDataOfJaw.Join(Named("Model", "BiteSplint"));

        /// <summary>The parts shown while bridge models are placed for backward planning: the scans, the models and the DICOM data.</summary>
        public static ToothPartTypeCollection VisibleInLoadBridgeModelsForBackwardPlanningProcessor => ScanDataOfJaw.Join(Named("Model", "Dicom"));

        /// <summary>The parts backward planning needs: the jaw's scans.</summary>
        public static ToothPartTypeCollection RequiredToothPartsForBackwardPlanning => ScanDataOfJaw;

        public static ToothPartTypeCollection RequiredToothPartsForSingleToothPlacementForBackwardPlanning => ScanDataOfJaw;

        /// <summary>The ortho plan's restorative model type for a tooth model type ("OrthoPlan" with the type's name where such a type exists, else the ortho plan restorative model).</summary>
        public static ToothPartType GetOrthoPlanRestorativeToothModelTypeFromInitialModelType(ToothPartType initial)
        {
            ToothPartType mapped;
            return Enum.TryParse("OrthoPlan" + initial, out mapped) ? mapped : ToothPartType.OrthoPlanRestorativeModel;
        }

        public static ToothPartTypeCollection GingivasSegmentedOrOrthoPlanSegmentedOrGingivaDesign => Named("Gingiva");

        public static ToothPartTypeCollection OrthoPartsForAnOrthoRestorativePlanIncludingEstimatedToothMassLossOrthoParts => OrthoPartsForAnOrthoRestorativePlan.Join(Named("MassLoss"));

        /// <summary>The wax-ups (anatomic first), then the merged ones.</summary>
        public static ToothPartTypeCollection WaxupsAnatomicFirstIncludingMerged => WaxupsAnatomicFirst.Join(new ToothPartTypeCollection(MergedParts.Where(t => t.ToString().IndexOf("Waxup", StringComparison.OrdinalIgnoreCase) >= 0)));

        /// <summary>What the merge step takes in: the wax-ups and restorations with their connectors.</summary>
        public static ToothPartTypeCollection MergePartsProcessorInput => WaxupsAnatomicFirst.Join(AnatomicParts).Join(ReducedParts).Join(Named("Pontic", "Connector"));

        public static ToothPartTypeCollection ThimbleCrownRelatedParts => Named("Thimble");

        public static ToothPartTypeCollection MergedBars => Named("MergedBar");

        public static ToothPartTypeCollection OverPressed => Named("OverPress");

        /// <summary>The parts shown in the backward planning's single tooth placement: the jaw's scans, the models and the DICOM data (as in the bridge placement).</summary>
        public static ToothPartTypeCollection VisibleInLoadSingleToothModelPlacementForBackwardPlanningProcessor => VisibleInLoadBridgeModelsForBackwardPlanningProcessor;

        /// <summary>Each virtual preparation type to its reduced tooth part (the type named after it with "Reduced"), where there is one.</summary>
        public static Dictionary<ToothPartType, ToothPartType> MapVirtualPreparationToReducedToothPart => MapByName(VirtualPreparations, "Reduced");

        /// <summary>
        /// The parts a virtual preparation is made from (its bases and segmentations, the trying crowns and veneers, the full
        /// contour models) that are no virtual preparation with an adapted model themselves, each to the virtual preparation of
        /// its kind: the veneer one for parts named for veneers, else the crown one (the ortho ones for ortho parts).
        /// </summary>
        public static Dictionary<ToothPartType, ToothPartType> MapVirtualPreparationBaseSegmentationPartsToPreparation
        {
            get
            {
                var map = new Dictionary<ToothPartType, ToothPartType>();
                var adapted = MapVirtualPreparationToAdaptedToothModel;
                foreach (ToothPartType t in Named("VirtualPreparationBase", "Trying", "FullContourModel").Distinct())
                {
                    if (adapted.ContainsKey(t))
                        continue;
                    bool ortho = t.ToString().IndexOf("Ortho", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool veneer = t.ToString().IndexOf("Veneer", StringComparison.OrdinalIgnoreCase) >= 0;
                    map.Add(t, ortho ? (veneer ? ToothPartType.OrthoVirtualPreparationVeneer : ToothPartType.OrthoVirtualPreparationCrown)
                        : (veneer ? ToothPartType.VirtualPreparationVeneer : ToothPartType.VirtualPreparationCrown));
                }
                return map;
            }
        }

        /// <summary>The parts shown while the backward planning's placement is corrected: as in its bridge placement (scans, models, DICOM data).</summary>
        public static ToothPartTypeCollection VisibleInCorrectPlacementForBackwardPlanningProcessor => VisibleInLoadBridgeModelsForBackwardPlanningProcessor;

        /// <summary>The constructed parts with the implant parts (implants, abutments, screw channels).</summary>
        public static ToothPartTypeCollection ConstructedPartsAndImplantParts => ConstructedParts.Join(Named("Implant", "Abutment", "ScrewChannel"));

        /// <summary>The parts a virtual preparation is made from (the keys of MapVirtualPreparationBaseSegmentationPartsToPreparation).</summary>
        public static ToothPartTypeCollection VirtualPreparationBaseSegmentationParts => new ToothPartTypeCollection(MapVirtualPreparationBaseSegmentationPartsToPreparation.Keys);

        public static ToothPartTypeCollection VirtualPulpaProtectionZones => Named("PulpaProtectionZone");

        public static ToothPartTypeCollection ModelBuilderDigitalWaxupParts => Named("DigitalWaxup");

        /// <summary>
        /// The maps from each virtual preparation to a part made on it: its adapted tooth model, minimum thickness and reduced
        /// part; a preparation no such part is named for maps to itself.
        /// </summary>
        public static List<Dictionary<ToothPartType, ToothPartType>> MapVirtualPreparationDictionaries => new List<Dictionary<ToothPartType, ToothPartType>>
        {
            EveryVirtualPreparation(MapVirtualPreparationToAdaptedToothModel), EveryVirtualPreparation(MapVirtualPreparationToMinThicknessPart),
            EveryVirtualPreparation(MapVirtualPreparationToReducedToothPart),
        };

        private static Dictionary<ToothPartType, ToothPartType> EveryVirtualPreparation(Dictionary<ToothPartType, ToothPartType> map)
        {
            foreach (ToothPartType t in VirtualPreparations.Distinct())
            {
                if (!map.ContainsKey(t))
                    map.Add(t, t);
            }
            return map;
        }

        /// <summary>What the implant planning's delete step removes: the planning's parts (implants, sleeves, pins, guides, nerves, sinus).</summary>
        public static ToothPartTypeCollection ImplantPlanningDeleteableByDeleteConstructedPartsProcessor => InvasiveImplantPlanningParts.Join(NonInvasiveImplantPlanningParts)
            .Join(Named("ImplantPlanning", "SurgicalGuide", "AnchorPin", "MandibularCanal", "Sinus")).CreateListWithDuplicatesRemoved();

        /// <summary>After an imported implant planning with precise registration only its implant parts are looked at.</summary>
        public static ToothPartTypeCollection ImplantPlanningDeleteableByDeleteConstructedPartsProcessorAfterImport => InvasiveImplantPlanningParts.Join(NonInvasiveImplantPlanningParts);

        /// <summary>The bars themselves (not the parts attached to them).</summary>
        public static ToothPartTypeCollection Bars => BarParts.Minus(BarAttachedParts);

        /// <summary>The parts the abutment support loading for planned implants makes: the supports, stock abutments, bottoms, channels.</summary>
        public static ToothPartTypeCollection LoadAbutmentSupportForPlannedImplantsModifiedParts => new ToothPartTypeCollection(ToothPartType.AbutmentSupport,
            ToothPartType.TiBaseAbutmentSupport, ToothPartType.StockAbutment, ToothPartType.AbutmentBottom, ToothPartType.ScrewChannel, ToothPartType.AbutmentInterface);
    }
}
