/*
 * Provides the endo crown core design step as a processor: it decides which teeth qualify,
 * prepares an editable core shape on each tooth, and at finalization turns that shape into the
 * tooth's abutment. Prepare creates or reuses an edit interface through the factory and moves any
 * previous abutment geometry into it. Update writes the modified construction parameters into that
 * interface. FinalizeActionForTooth merges the edited core with the post (the abutment basis part)
 * into a new abutment part and writes CAM sub-object metadata onto it. FinalizeAction then
 * refreshes suprastructures for all applicable teeth, and UndoAction strips the edit interface
 * parts again.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalProcessors.Service;
using System;
using System.Collections.Generic;
using DentalHelperLib;

namespace DentalProcessors
{
    public class EndoCoreProcessor : IProcessor
    {
        /// <summary>
        /// The five service fields are replaced by the injecting constructor; the parameterless
        /// constructor keeps the concrete default instances.
        /// </summary>
        private IEndoCrownService _endoCrownService;
        private IMinThicknessMarkerMakerService _minThicknessService;
        private IUpdateSupraStructuresService _suprastructureUpdateService;
        private IEndoCoreEditInterfaceFactory _editInterfaceFactory;
        private DentalConfig.Services.UI.IUIMessagingService _uiMessageService;

        /// <summary>
        /// Default instances are created first, then each field is overwritten with the matching
        /// argument, so every field ends up as whatever was passed in, null included.
        /// </summary>
        public EndoCoreProcessor(IEndoCrownService endoCrownService,
            IMinThicknessMarkerMakerService minThicknessService,
            IUpdateSupraStructuresService suprastructureService,
            IEndoCoreEditInterfaceFactory editInterfaceFactory,
            DentalConfig.Services.UI.IUIMessagingService messagingService)
        {
            _endoCrownService = new EndoCrownService();
            _minThicknessService = new MinThicknessMarkerMakerService();
            _suprastructureUpdateService = new UpdateSupraStructuresService();
            _editInterfaceFactory = new EndoCoreEditInterfaceFactory();
            _uiMessageService = new DentalConfig.Services.UI.UIWindowsMessagingService();

            // If any step in the try block throws, the finally block sees constructed still false
            // and calls Dispose(true) before the exception leaves the constructor.
            bool constructed = false;
            try
            {
                this._endoCrownService = endoCrownService;
                this._minThicknessService = minThicknessService;
                this._suprastructureUpdateService = suprastructureService;
                this._editInterfaceFactory = editInterfaceFactory;
                this._uiMessageService = messagingService;
                // The control type is identified by its full type name string, so renaming that
                // control class requires changing this literal in both constructors.
                base.ControlTypeName = "DentalProcessorControls.EndoCrownCoreProcessorControl";
                base.JawMovementAllowed = false;
                constructed = true;
            }
            finally
            {
                if (!constructed) { this.Dispose(true); };
            }
        }

        public EndoCoreProcessor()
        {
            _endoCrownService = new EndoCrownService();
            _minThicknessService = new MinThicknessMarkerMakerService();
            _suprastructureUpdateService = new UpdateSupraStructuresService();
            _editInterfaceFactory = new EndoCoreEditInterfaceFactory();
            _uiMessageService = new DentalConfig.Services.UI.UIWindowsMessagingService();


            bool constructed = false;
            try
            {
                base.ControlTypeName = "DentalProcessorControls.EndoCrownCoreProcessorControl";
                base.JawMovementAllowed = false;
                // Only the parameterless constructor assigns m_DongleModuleID; the injecting
                // constructor does not set it.
                this.m_DongleModuleID = 32;
                constructed = true;
            }
            finally {
                if (!constructed) { this.Dispose(true); };
            }

        }

        /// <summary>
        /// Reports the edit interface part type (taken from the factory) together with PartAbutment
        /// as the parts this processor changes directly. The GC.KeepAlive(this) calls throughout
        /// keep the instance reachable until that point in each method.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(GetEditInterfaceType(), ToothPartType.PartAbutment);
            GC.KeepAlive(this);
            return toothPartTypeCollection;
        }
        /// <summary>
        /// Lists five part types that may change as a side effect of replacing the abutment, such
        /// as the stump and outer crown.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            return new ToothPartTypeCollection(new ToothPartType[5]
            {
                 ToothPartType.PartAbutmentBasis,
                 ToothPartType.PartDentalImplantCore,
                 ToothPartType.PartStump,
                 ToothPartType.PartCrownOuter,
                 ToothPartType.PartEndoabutmentBasis,
            });
        }
        /// <summary>
        /// The post is expected as PartAbutmentBasis; FinalizeActionForTooth merges the core with
        /// this part.
        /// </summary>
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.PartAbutmentBasis);
        }
        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            // Restricts the processor to teeth whose reconstruction type is Implant or SingleType.
            ReconstructionTypeCollection result = new ReconstructionTypeCollection(new ReconstructionType[2] { ReconstructionType.Implant, ReconstructionType.SingleType });
            return result;
        }

        /// <summary>
        /// When the PermitEndoCrownDesign setting is off, every part type is reported as forbidden,
        /// which blocks the processor; otherwise no part type is forbidden.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            if (!ApplicationSettings.PermitEndoCrownDesign)
            {
                ToothPartTypeCollection all1 = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return all1;
            }
            ToothPartTypeCollection none = ToothPartTypeCollection.None;
            GC.KeepAlive(this);
            return none;
        }

        public override ImplantTypeCollection GetRequiredImplantTypes()
        {
            return new ImplantTypeCollection(new DentalData.ImplantType[1] { DentalData.ImplantType.Post });
        }

        /// <summary>
        /// The result of the base call is ignored. A tooth whose insertion axis is NaN, infinite or
        /// zero returns false, and any other tooth returns null, leaving the decision open.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
            bool? result;
            if (!t.AxisInsertion.isNaN_Or_Infinity && !t.AxisInsertion.isZeroVector)
            {
                // Priority is set to 0 when an abutment exists and to HighPriority when an edit
                // interface exists. The second check runs last, so a tooth with both parts ends
                // with HighPriority.
                if (t.GetPartByType(ToothPartType.PartAbutment) != null)
                {
                    toothPriority = 0;
                }
                if (t.GetPartByType(GetEditInterfaceType()) != null)
                {
                    toothPriority = HighPriority;
                }
                result = new bool?();
            }
            else
            {
                GC.KeepAlive(this);
                result = false;
            }
            return result;
        }

        public override void PrepareActionForTooth(Tooth tooth)
        {
            base.PrepareActionForTooth(tooth);
            // SetInsertionAxisDefault resets the axis of every applicable tooth, not only this
            // one, and then calls base.UpdateAction.
            if (tooth.AxisInsertion.isNaN_Or_Infinity)
            {
                SetInsertionAxisDefault();
            }

            // A minimum thickness marker is required; if MakeMarker returns null an error is
            // recorded and no edit interface is created.
            if (_minThicknessService.MakeMarker(tooth, null, null, null, base.WatchDogOfAsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun) == null)
            {
                ProcessorException.AddError("CreatingMinimumThicknessFailed", tooth);
                GC.KeepAlive(this);
                return;
            }

            IEndoCoreEditInterface editInterfaceOrNull = _editInterfaceFactory.Get(tooth);
            ToothPart editInterfaceAsToothPart;
            if (editInterfaceOrNull != null)
            {
                editInterfaceAsToothPart = editInterfaceOrNull.GetAsToothPart();
            }
            else
            {
                editInterfaceAsToothPart = null;
            }
            ToothPart preparation = editInterfaceAsToothPart;

            // An existing edit interface whose part is null, disposed or has no triangles is
            // removed and disposed. It is then treated as absent, so the code below creates a
            // fresh one.
            if (editInterfaceOrNull != null && (preparation == null || preparation.IsDisposedViewerObject || preparation.TriangleCount == 0))
            {
                _uiMessageService.TraceAssert("why is there a disposed/empty endo crown edit interface in the scene/jaw?");
                tooth.RemovePart(preparation);
                preparation?.Dispose();
                editInterfaceOrNull = null;
            }
            if (editInterfaceOrNull == null)
            {
                // Both a null interface and an interface without a tooth part count as a creation
                // failure, and each ends preparation for this tooth.
                editInterfaceOrNull = _editInterfaceFactory.Create(base.GetScene(), tooth);
                if (editInterfaceOrNull == null)
                {
                    ProcessorException.AddError("EndoCoreProcessor.CreatingEditInterfaceFailed", tooth);
                    GC.KeepAlive(this);
                    return;
                }
                preparation = editInterfaceOrNull.GetAsToothPart();
                if (preparation == null)
                {
                    ProcessorException.AddError("EndoCoreProcessor.CreatingEditInterfaceFailed", tooth);
                    GC.KeepAlive(this);
                    return;
                }
            }
            else
            {
                // A reused interface is reinitialized and its current data backed up, instead of
                // being created again.
                editInterfaceOrNull.ReInitialize(null);
                editInterfaceOrNull.Backup_StoreData(false);
            }
            editInterfaceOrNull.RoundEdgeSphereRadiusBottom = 0.1f;
            editInterfaceOrNull.IsEditEnabled = true;
            preparation.SetColorAndOpacityByType();

            //save the previous abutment geometry in the edit interface as a base for the further design to smoothly fit into the previous design. The previous design gerometry is transferred into the edit interface an removed from the tooth
            ToothPart partByType = tooth.GetPartByType(GetAbutmentType());
            // If restoring the edit information fails, the failure is only traced, and the old
            // abutment part is still removed from the tooth.
            if (partByType != null)
            {
                if (editInterfaceOrNull.RestoreAbutmentEditInformationFromToothPart(partByType, false) != RetVal.SUCCESS)
                {
                    _uiMessageService.TraceAssert("RestoreAbutmentEditInformationFromToothPart Failed");
                }
                tooth.RemovePart(partByType);
            }
            GC.KeepAlive(this);
        }

        public override void UpdateActionForTooth(Tooth tooth)
        {
            // Teeth without an edit interface are skipped silently. Otherwise the six parameters
            // from GetModifiedConstructionParameters are written into the abutment object before
            // its top axis is recomputed.
            IEndoCoreEditInterface editInterface = _editInterfaceFactory.Get(tooth);
            if (editInterface == null)
            {
                GC.KeepAlive(this);
                return;
            }
            editInterface.WriteAbutmentTopConstructionParamsFromToothToAbutmentObject(false, GetModifiedConstructionParameters());
            editInterface.UpdateAbutmentTopAxis();
            ToothPart editInterfaceAsToothPart = editInterface.GetAsToothPart();
            if (editInterfaceAsToothPart == null)
            {
                GC.KeepAlive(this);
                return;
            }
            // Standard type colors are reapplied only when the part is not showing per-vertex
            // colors, so a vertex-colored display is not overwritten.
            if (!editInterfaceAsToothPart.UseVertexColoring)
            {
                editInterfaceAsToothPart.SetColorAndOpacityByType();
            }
            GC.KeepAlive(this);
        }

        public override void FinalizeAction()
        {
            base.FinalizeAction();
            // Suprastructures are updated once for all applicable teeth, after base.FinalizeAction
            // has run.
            _suprastructureUpdateService.Update(this.ApplicableTeeth);
            GC.KeepAlive(this);
            return;
        }

        public override unsafe void FinalizeActionForTooth(Tooth tooth)
        {
            base.FinalizeActionForTooth(tooth);
            ToothPart abutmentBasis;
            IEndoCoreEditInterface editInterface = _editInterfaceFactory.Get(tooth);
            // A missing interface, a missing tooth part and an empty mesh all record the same
            // EditInterfaceHasNoGeometry error. Only the empty case also removes and disposes the
            // part.
            if (editInterface == null)
            {
                ProcessorException.AddError("DentalProcessors.EndoCoreProcessor.EditInterfaceHasNoGeometry", tooth);
                GC.KeepAlive(this);
                return;
            }
            ToothPart toothPart = editInterface.GetAsToothPart();
            if (toothPart == null)
            {
                ProcessorException.AddError("DentalProcessors.EndoCoreProcessor.EditInterfaceHasNoGeometry", tooth);
                GC.KeepAlive(this);
                return;
            }
            if (toothPart.TriangleCount == 0)
            {
                tooth.RemovePart(toothPart);
                toothPart.Dispose();
                ProcessorException.AddError("DentalProcessors.EndoCoreProcessor.EditInterfaceHasNoGeometry", tooth);
                GC.KeepAlive(this);
                return;
            }
            // The previous abutment of the factory's abutment type is taken off the tooth before
            // the merge, so an early return after this point leaves the tooth without it.
            abutmentBasis = tooth.GetPartByType(GetAbutmentType());
            if (abutmentBasis != null)
            {
                tooth.RemovePart(abutmentBasis);
            }
            //now combine the post and the edit interface geometry to a new abutment geometry
            ViewerObject newAbutmentGeo = _endoCrownService.mergePostAndCore(toothPart, tooth.GetPartByType(ToothPartType.PartAbutmentBasis), editInterface.GetAxisO());
            // The merge combines the edited core mesh, the post part and the interface's axis; a
            // null result records an error and stops before any new part is built.
            if (newAbutmentGeo == null)
            {
                ProcessorException.AddError("DentalProcessors.EndoCoreProcessor.MergePostAndCoreFailed", tooth);
                GC.KeepAlive(this);
                return;
            }
            // The new part is always of type PartAbutment, whatever type GetAbutmentType returns.
            abutmentBasis = new ToothPart(ToothPartType.PartAbutment, base.GetScene());
            abutmentBasis.SetMeshFrom(newAbutmentGeo, false);

            // The crown preparation is extracted only when the tooth has a PartEndoabutmentBasis
            // part. On failure the new part is disposed and never added to the tooth.
            if (tooth.GetPartByType(ToothPartType.PartEndoabutmentBasis) != null)
                if ((RetVal)_endoCrownService.extractCrownPreparation(abutmentBasis, tooth.GetPartByType(ToothPartType.PartEndoabutmentBasis)) != RetVal.SUCCESS) {
                    ProcessorException.AddError("DentalProcessors.EndoCoreProcessor.UpdatingOuterMarginFailed", tooth);
                    abutmentBasis.Dispose();
                    GC.KeepAlive(this);
                    return;
                }
            abutmentBasis.UseVertexColoring=false;
            abutmentBasis.SetProcessorsUsed(GetType());
            abutmentBasis.SetColorAndOpacityByType();
            Module1.anlb((DentalBase.IMesh*)abutmentBasis.GetMesh());
            // The occlusal axis and the edit information are copied onto the new part before the
            // edit interface part is removed and disposed.
            abutmentBasis.AxisOcclusal = toothPart.AxisOcclusal;
            editInterface.StoreAbutmentEditInformationInToothPart(abutmentBasis);
            tooth.RemovePart(toothPart);
            (editInterface as IDisposable)?.Dispose();
            tooth.AddPart(abutmentBasis);
            // This call runs after AddPart. Its RetVal is not checked, and it returns
            // INPUT_INCOMPLETE unless the part has triangles and a Tooth.
            WriteCAMMergeDataIntoMergedPostAndCorePart(abutmentBasis);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The same six parameters are pushed into the edit interface by UpdateActionForTooth.
        /// </summary>
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection(new ConstructionParam[6]
            {
               ConstructionParam.AbutmentEdgeSphereRadiusBottom,
               ConstructionParam.AbutmentEdgeSphereRadiusTop,
               ConstructionParam.AbutmentTopFullTaperWidth,
               ConstructionParam.AbutmentSmoothingPartDefinesPrepOrAbutBasis,
               ConstructionParam.AbutmentHorizontalCopingThickness,
               ConstructionParam.ConstructionParamType_ToothNumber,
            });
        }

        public override void UndoAction()
        {
            base.UndoAction();
            foreach (Tooth applicableTooth in base.ApplicableTeeth)
            {
                // After the base undo, each applicable tooth loses its edit interface part, looked
                // up by the factory's edit interface type.
                applicableTooth.RemovePartByType(GetEditInterfaceType());
            }
            GC.KeepAlive(this);
        }

        public virtual ToothPartType GetEditInterfaceType()
        {
            ToothPartType editInterfaceToothPartType1 = _editInterfaceFactory.GetEditInterfaceToothPartType();
            GC.KeepAlive(this);
            return editInterfaceToothPartType1;
        }

        public virtual ToothPartType GetAbutmentType()
        {
            ToothPartType abutmentToothPartType = _editInterfaceFactory.GetAbutmentToothPartType();
            GC.KeepAlive(this);
            return abutmentToothPartType;
        }

        /// <summary>
        /// Each applicable tooth's insertion axis is set to zero and then checked. When it is not
        /// defined, it falls back first to the occlusal axis and then to AxisZ.
        /// </summary>
        public virtual void SetInsertionAxisDefault()
        {
            foreach (Tooth applicableTooth in ApplicableTeeth)
            {
                applicableTooth.AxisInsertion = Vec3.Zero;
                applicableTooth.AxisInsertion = applicableTooth.AxisInsertion;
                if (!(applicableTooth.AxisInsertionDefined))
                {
                    _uiMessageService.TraceAssert("Why did setting AxisInsertion fail. defaulting to AxisOcclusal/AxisZ");
                    applicableTooth.AxisInsertion = applicableTooth.AxisOcclusal;
                    if (!applicableTooth.AxisInsertionDefined)
                    {
                        applicableTooth.AxisInsertion = Vec3.AxisZ;
                    }
                }
            }
            base.UpdateAction();
        }

        /// <summary>
        /// Every tooth is checked before any is changed, so the axes are set for all teeth or for
        /// none. Empty ApplicableTeeth returns true and still runs UpdateAction.
        /// </summary>
        public virtual bool SetInsertionAxisFromViewDirection(Vec3 viewDirection)
        {
            foreach (Tooth toothApplicable in ApplicableTeeth)
            {
                Vec3 nA = toothApplicable.AxisInsertion.GetNormalized();
                Vec3 nB = -viewDirection.GetNormalized();
                // The dot product of two unit vectors is the cosine of their angle, so 0.5 rejects
                // angles of 60 degrees or more. For example, a view direction of (0,0,-1) gives nB
                // = (0,0,1); an axis of (0,0,1) gives 1 and is accepted, while an axis tilted 70
                // degrees gives about 0.34 and is rejected.
                if (nA.Dot(nB) <= 0.5)
                {
                    GC.KeepAlive(this);
                    return false;
                }
            }
            foreach (Tooth applicableTooth in ApplicableTeeth)
            {
                Vec3 negative = -viewDirection;
                // The new axis is the un-normalized negated view direction, while the check above
                // used normalized copies.
                applicableTooth.AxisInsertion = negative;
            }
            UpdateAction();
            return true;
        }
        public static RetVal WriteCAMMergeDataIntoMergedPostAndCorePart(ToothPart tp)
        {
            // Returns INPUT_INCOMPLETE without writing anything when the part is null, has no
            // triangles or has no Tooth.
            if (tp != null && tp.TriangleCount != 0 && tp.Tooth != null)
            {
                int subObjectCount = 0;
                Tooth tooth = tp.Tooth;
                ToothPart abutmentBasisPart = tooth[ToothPartType.PartAbutmentBasis];
                // When the tooth has no abutment basis part, the merged part itself supplies the
                // bottom center.
                if (abutmentBasisPart == null) abutmentBasisPart = tp;
                // Before any metadata is written, the mesh surfaces are labeled STUMP and ABUTMENT
                // using the feature label values shown.
                tp.SetSurfaceLabelToMesh(SurfaceType.STUMP, (FeatureLabel)0, (FeatureLabel)16384);
                tp.SetSurfaceLabelToMesh(SurfaceType.ABUTMENT, (FeatureLabel)16384, (FeatureLabel)0);
                // Exactly two sub-objects are written under the suffixes 0 and 1: index 0 pairs
                // STUMP with PartAbutmentBasis, and index 1 pairs ABUTMENT with PartAbutment. Each
                // key is the prefix plus the index, for example "SubObject_AxisM_1".
                for (int surfaceIndex = 0; surfaceIndex <= 1; surfaceIndex++)
                {
                    SurfaceType surface;
                    ToothPartType partType;
                    if (surfaceIndex is 0)
                    {
                        surface = SurfaceType.STUMP;
                        partType = ToothPartType.PartAbutmentBasis;
                    }
                    else
                    {
                        surface = SurfaceType.ABUTMENT;
                        partType = ToothPartType.PartAbutment;
                    }
                    ReconstructionType reconstructionType = tooth.ReconstructionType;
                    Vec3 center = abutmentBasisPart.GetCenter();
                    Vec3 center2 = tp.GetCenter();
                    Vec3 axisMesial = tooth.AxisMesial;
                    Vec3 axisBuccal = tooth.AxisBuccal;
                    Vec3 axisOcclusal = tp.AxisOcclusal;
                    Vec3 axisEndoCrownPost = tooth.AxisEndoCrownPost;
                    // A post axis that is NaN, infinite or zero is replaced by the tooth's
                    // insertion axis. The chosen axis is used for both the insertion key and the
                    // bridge insertion key.
                    if (axisEndoCrownPost.isNaN_Or_Infinity || axisEndoCrownPost.isZeroVector)
                    {
                        axisEndoCrownPost = tooth.AxisInsertion;
                    }
                    tp.SetMeshData_Int("SubObject_SurfaceType_" + subObjectCount, (int)surface);
                    tp.SetMeshData_String("SubObject_TypeString_" + subObjectCount, partType.ToString());
                    tp.SetMeshData_String("SubObject_ReconstructionTypeString_" + subObjectCount, reconstructionType.ToString());
                    tp.SetMeshData_Int("SubObject_ReconstructionType_" + subObjectCount, (int)reconstructionType);
                    tp.SetMeshData_Point("SubObject_CenterOfBottom_" + subObjectCount, center, false);
                    tp.SetMeshData_Point("SubObject_CenterOfGravity_" + subObjectCount, center2, false);
                    tp.SetMeshData_Direction("SubObject_AxisM_" + subObjectCount, axisMesial, true, false);
                    tp.SetMeshData_Direction("SubObject_AxisB_" + subObjectCount, axisBuccal, true, false);
                    tp.SetMeshData_Direction("SubObject_AxisO_" + subObjectCount, axisOcclusal, true, false);
                    // The occlusal axis is stored twice, once as AxisO and once as AxisSecondary,
                    // differing only in the last flag passed.
                    tp.SetMeshData_Direction("SubObject_AxisSecondary_" + subObjectCount, axisOcclusal, true, true);
                    tp.SetMeshData_Direction("SubObject_AxisInsertion_" + subObjectCount, axisEndoCrownPost, true, false);
                    tp.SetMeshData_Direction("SubObject_AxisInsertionForBridge_" + subObjectCount, axisEndoCrownPost, true, false);
                    tp.SetMeshData_Int("SubObject_ToothNumber_" + subObjectCount, tooth.ToothNumber);
                    tp.SetMeshData_Int("SubObject_ElementIndexInBridge_" + subObjectCount, 1);
                    tp.SetMeshData_String("SubObject_Name_" + subObjectCount, tp.Name);
                    subObjectCount++;
                }
                // After the loop, subObjectCount is 2, so SubObject_Count is always written as 2.
                tp.SetMeshData_Int("SubObject_Count", subObjectCount);
                return RetVal.SUCCESS;
            }
            return RetVal.INPUT_INCOMPLETE;
        }
    }
}
