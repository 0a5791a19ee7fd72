/*
 * Sets up stock abutments and titanium bases on teeth that carry an implant construction planning
 * marking, and undoes that work. PrepareAction snapshots each applicable tooth's implant config
 * sets and the current tooth's implant type. UndoAction puts back those snapshots, plus the
 * reconstruction type that FinalizeAction stores only when it converts a manual-model tooth. So
 * undo relies on PrepareAction running first. The public Apply, Replace and Create helpers either
 * update an existing part in place or remove it and add it again, depending on the rotation lock
 * count. The static helpers build rotation matrices that turn a superstructure and its related
 * implant parts together.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalData.ImplantLibraryUtility;
using DentalGUIHelper;
using DentalHelperLib;

namespace DentalProcessors
{
    /// <summary>
    /// The processor creates stock abutments and titanium bases from library configurations
    /// for teeth with an implant planning marking and restores the previous implant setup on undo.
    /// </summary>
    [ProcessorTypeMightNotExistInOlderVersions]
    public class LoadAbutmentSupportForPlannedImplantsProcessor : IProcessor
    {
        /// <summary>
        /// Backing field for CurrentTooth, which keeps the first non-null tooth assigned and
        /// ignores every later assignment.
        /// </summary>
        private Tooth _currentTooth;

        /// <summary>
        /// A backup of all added implant configurations at the time of setting up the processor.
        /// </summary>
        private Dictionary<int, List<ImplantConfigSet>> _configBackups;

        /// <summary>
        /// A backup of the tooth.ImplantType at the time of setting up the processor.
        /// </summary>
        private ImplantType? _implantTypeBackup;

        /// <summary>
        /// A backup of the tooth.ReconstructionType before it was converted by the processor.
        /// </summary>
        private ReconstructionType? _reconstructionTypeBackup;

        public LoadAbutmentSupportForPlannedImplantsProcessor()
        {
            ControlTypeName = "DentalProcessorControls.LoadAbutmentSupportForPlannedImplantsProcessorControl";
            _currentTooth = null;
            _configBackups = new();
            m_DongleModuleID = 2;
        }

        public virtual Tooth CurrentTooth
        {
            set
            {
                // Only the first non-null value is stored. After that, assigning another tooth or
                // null changes nothing, so the processor stays bound to one tooth for its
                // lifetime.
                if (_currentTooth == null)
                {
                    _currentTooth = value;
                }
            }
            get
            {
                return _currentTooth;
            }
        }

        public override void PrepareAction()
        {
            base.PrepareAction();
            // The config snapshot is taken before the implant type. Because of the HasValue check,
            // a repeated PrepareAction keeps the implant type from the first call and does not
            // overwrite it with a state the processor already changed.
            BackupImplantConfigSetup();
            if (CurrentTooth != null && !_implantTypeBackup.HasValue)
            {
                _implantTypeBackup = CurrentTooth.ImplantType;
            }
            GC.KeepAlive(this);
        }

        public override void UndoAction()
        {
            base.UndoAction();

            // BackupImplantConfigSetup adds an entry, possibly an empty list, for every applicable
            // tooth. So this count is zero only when there were no applicable teeth at prepare
            // time.
            if (_configBackups.Count > 0)
            {
                RestoreImplantConfigSetup();
            }

            // The implant type is written back only when it actually changed. The session event
            // records the value being replaced (OldImplantType) and the restored one
            // (NewImplantType).
            if (CurrentTooth != null && _implantTypeBackup.HasValue && _implantTypeBackup.Value != CurrentTooth.ImplantType)
            {
                ImplantType oldImplantType = CurrentTooth.ImplantType;
                CurrentTooth.ImplantType = _implantTypeBackup.Value;
                ErrorReporting.AddSessionEvent("LoadAbutmentSupportForPlannedImplantUndoImplantType(Tooth=" + CurrentTooth.ToothNumber + ", OldImplantType=" + oldImplantType + ", NewImplantType=" + _implantTypeBackup.Value + ")");
            }

            // _reconstructionTypeBackup is set only in FinalizeAction's manual-model branch. For
            // any other tooth this block is skipped and the reconstruction type stays as it is.
            if (CurrentTooth != null && _reconstructionTypeBackup.HasValue && _reconstructionTypeBackup.Value != CurrentTooth.ReconstructionType)
            {
                CurrentTooth.ReconstructionType = _reconstructionTypeBackup.Value;
                ErrorReporting.AddSessionEvent("LoadAbutmentSupportForPlannedImplantPlanningToothUndoSetReconstructionType(Tooth=" + CurrentTooth.ToothNumber + ", RecoType=" + CurrentTooth.ReconstructionType + ")");
            }

            GC.KeepAlive(this);
        }

        public override void FinalizeAction()
        {
            base.FinalizeAction();

            if (CurrentTooth != null)
            {
                // Looks up the tooth's part among the AcceptTheseSupports types. If the tooth has
                // none of them, both the triangle subdivision and the usage tag are skipped.
                ToothPart tpBesetted = CurrentTooth.GetPartByType(AcceptTheseSupports);
                if (tpBesetted != null)
                {
                    tpBesetted.SubdivideTooLargeTriangles(0.2);

                    //record processor usage on viewer object as meta information in the scene
                    tpBesetted.SetProcessorsUsed(GetType());
                }

                // The old value is stored before ConvertToothModelForImplantSetup runs, so
                // UndoAction can restore it. The session event that follows therefore logs the
                // type after conversion, not the manual model.
                if ((ReconstructionType)CurrentTooth.ReconstructionType == ReconstructionType.ManualModel)
                {
                    _reconstructionTypeBackup = CurrentTooth.ReconstructionType;
                    SelectImplantTypeProcessor.ConvertToothModelForImplantSetup(CurrentTooth, CurrentTooth.ImplantType, OP_ConvertToAutomaticModel: false, this);
                    ErrorReporting.AddSessionEvent("LoadAbutmentSupportForPlannedImplantPlanningToothSetReconstructionType(Tooth=" + CurrentTooth.ToothNumber + ", RecoType=" + CurrentTooth.ReconstructionType + ")");

                    // The notification is controlled by an application setting. Its text is
                    // formatted with the tooth number and the translated name of the new
                    // reconstruction type.
                    if (ApplicationSettings.ImmediateLoadChangeImplantPlanningToothReconstructionTypeShowNotification)
                    {
                        SolverenNotification.ShowOrConsolidate
                            (ConfigBase.Translation.StringFormat("ImplantPlanningToothConvertedToCADReconstructionTypeNotification", new object[]{CurrentTooth.ToothNumber, ConfigBase.Translation[((ReconstructionType)CurrentTooth.ReconstructionType).ToString()]}),
                             "ImplantPlanningToothConvertedToCADReconstructionTypeNotification.Title",
                             MessageBoxImage.Information,
                             "ImplantPlanningToothConvertedToCADReconstructionTypeNotification");
                    }
                }
            }

            GC.KeepAlive(this);
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            ToothPartTypeCollection result = new ToothPartTypeCollection();
            // Requiring the planning marking matches the test in IsApplicableTooth, so only teeth
            // with a planned implant reach this processor.
            result.Add(ToothPartType.ToothImplantConstructionPlanningMarking);
            GC.KeepAlive(this);
            return result;
        }

        public virtual ToothPartTypeCollection AcceptTheseSupports
        {
            get {
                // A new collection is built on every get. The two types listed here decide which
                // part FinalizeAction subdivides and tags.
                var result = new ToothPartTypeCollection(ToothPartType.ImplantSIConnectorPlan0AbutmentImplant,
                                                         ToothPartType.ImplantSIConnectorPlan0TitaniumBaseImplant);
                GC.KeepAlive(this);
                return result;
            }
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // WasImmediateLoadUsed scans the same shared collection for this processor's usage
            // tag, so any change here also changes what counts as a past use.
            ToothPartTypeCollection result = ToothPartTypeCollection.LoadAbutmentSupportForPlannedImplantsModifiedParts;
            GC.KeepAlive(this);
            return result;
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            ToothPartTypeCollection result = ToothPartTypeCollection.None;
            GC.KeepAlive(this);
            return result;
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // Returns true only for a tooth with a valid number that also carries the planning
            // marking. Every other tooth gets false, never null, and toothPriority is never
            // changed.
            if (t.HasValidToothNumber && t[ToothPartType.ToothImplantConstructionPlanningMarking] != null)
            {
                bool? result = true;
                GC.KeepAlive(this);
                return result;

            }

            bool? result2 = false;
            GC.KeepAlive(this);
            return result2;
        }

        public virtual void ApplyAbutmentConfiguration(Tooth tooth, ImplantConfig newAbutmentConfig)
        {
            // Only replaces an existing stock abutment and never creates one. All four conditions
            // must hold: the tooth already has a stock abutment config, the new config has a
            // library entry, the two configs differ, and the new one names a stock abutment file.
            // Otherwise nothing happens.
            if ((tooth.ImplantConfigs.StockAbutmentConfig != null) &&
                (newAbutmentConfig.SelectedLibraryEntry != null) &&
                (!newAbutmentConfig.ConfigurationEquals(tooth.ImplantConfigs.StockAbutmentConfig)) &&
                (!string.IsNullOrWhiteSpace(newAbutmentConfig.SelectedStockAbutmentFileName)))
            {
                ReplaceAbutmentConfig(tooth, newAbutmentConfig);
            }
        }

        public virtual void ApplyTitanBaseConfiguration(Tooth tooth, ImplantConfig newTitanBaseConfig)
        {
            // The interface config takes precedence over the support config. With an interface
            // config, the replacement also needs an interface file name. With only a support
            // config, no file name is checked here, and ReplaceTiBaseConfig picks the path. With
            // neither config, nothing is done.
            if (tooth.ImplantConfigs.AbutmentInterfaceConfig != null)
            {
                if ((newTitanBaseConfig.SelectedLibraryEntry != null) && (!newTitanBaseConfig.ConfigurationEquals(tooth.ImplantConfigs.AbutmentInterfaceConfig)) &&
                    (!string.IsNullOrWhiteSpace(newTitanBaseConfig.SelectedInterfaceFilename)))
                {
                    ReplaceTiBaseConfig(tooth, newTitanBaseConfig);
                }
            }
            else if (tooth.ImplantConfigs.AbutmentSupportConfig != null)
            {
                if ((newTitanBaseConfig.SelectedLibraryEntry != null) && (!newTitanBaseConfig.ConfigurationEquals(tooth.ImplantConfigs.AbutmentSupportConfig)))
                {
                    ReplaceTiBaseConfig(tooth, newTitanBaseConfig);
                }
            }
        }

        public virtual void ReplaceTiBaseConfig(Tooth tooth, ImplantConfig newTiBaseConfig)
        {
            // An interface file name selects the retainer path. Otherwise a support file name
            // selects the abutment-implant path. A config with neither file name only reaches the
            // final tagging step.
            if (!string.IsNullOrEmpty(newTiBaseConfig.SelectedInterfaceFilename))
            {
                ToothPart tpTitanBaseInterface = tooth.GetPartByType(ToothPartType.ImplantSIConnectorPlan0AbutmentRetainer);

                // A nonzero lock count makes the existing retainer part get removed, and nulling
                // the reference sends control to the add branch below. A lock count of zero or a
                // missing one keeps the part and updates its config in place.
                if (tpTitanBaseInterface != null && newTiBaseConfig.SelectedRotationLockCount.GetValueOrDefault() != 0)
                {
                    ImplantLibraryManager.Instance.RemoveToothPartAndItsCorrespondingConfigFromToothAndScene(tpTitanBaseInterface, tooth, GetScene());
                    tpTitanBaseInterface = null;
                }

                if (tpTitanBaseInterface != null)
                {
                    ImplantLibraryManager.Instance.ReplaceConfigAndUpdateToothPart(newTiBaseConfig, tpTitanBaseInterface, tooth, GetScene());
                    tpTitanBaseInterface.Visible = true;
                }
                else
                {
                    ImplantLibraryManager.Instance.AddImplantConfigToToothAndSceneAndCheckSetup(newTiBaseConfig, ToothPartType.ImplantSIConnectorPlan0AbutmentRetainer, tooth, GetScene());
                }

                // At this point the reference is non-null only when the part was updated in place.
                // A freshly added retainer is not tagged by this line.
                if (tpTitanBaseInterface != null)
                {
                    tpTitanBaseInterface.SetProcessorsUsed(GetType());
                }
            }
            else if (!string.IsNullOrEmpty(newTiBaseConfig.SelectedSupportFilename))
            {
                ToothPart tpAbutmentSupport = tooth.GetPartByType(ToothPartType.ImplantSIConnectorPlan0AbutmentImplant);
                // Unlike the retainer path, nothing is added when the tooth has no
                // abutment-implant part yet, so this path only changes a part that already exists.
                if (tpAbutmentSupport != null)
                {
                    // Same rule as for the interface: a nonzero lock count means remove and
                    // re-add.
                    if (newTiBaseConfig.SelectedRotationLockCount.GetValueOrDefault() != 0)
                    {
                        ImplantLibraryManager.Instance.RemoveToothPartAndItsCorrespondingConfigFromToothAndScene(tpAbutmentSupport, tooth, GetScene());
                        tpAbutmentSupport = null;
                    }

                    if (tpAbutmentSupport != null)
                    {
                        ImplantLibraryManager.Instance.ReplaceConfigAndUpdateToothPart(newTiBaseConfig, tpAbutmentSupport, tooth, GetScene());
                        tpAbutmentSupport.Visible = true;
                        tpAbutmentSupport.SetProcessorsUsed(GetType());
                    }
                    else
                    {
                        ImplantLibraryManager.Instance.AddImplantConfigToToothAndSceneAndCheckSetup(newTiBaseConfig, ToothPartType.ImplantSIConnectorPlan0AbutmentImplant, tooth, GetScene());
                    }
                }
            }
            // Runs after either path, and also when neither file name is set, so the
            // abutment-implant part carries this processor's usage tag whenever it exists.
            ToothPart tpInterface = tooth[ToothPartType.ImplantSIConnectorPlan0AbutmentImplant];
            if (tpInterface != null)
            {
                tpInterface.SetProcessorsUsed(GetType());
            }
            GC.KeepAlive(this);
        }

        public virtual void ReplaceAbutmentConfig(Tooth tooth, ImplantConfig newAbutmentConfig)
        {
            // Same lock-count rule as ReplaceTiBaseConfig: with a nonzero count an existing stock
            // abutment is removed and added again, otherwise its config is replaced in place.
            // Unlike the support path there, a missing stock abutment part is added.
            ToothPart tpStockAbutment = tooth.GetPartByType(ToothPartType.ImplantSIConnectorPlan0AbutmentImplantStock);
            if (tpStockAbutment != null)
            {
                if (newAbutmentConfig.SelectedRotationLockCount.GetValueOrDefault() != 0)
                {
                    ImplantLibraryManager.Instance.RemoveToothPartAndItsCorrespondingConfigFromToothAndScene(tpStockAbutment, tooth, GetScene());
                    tpStockAbutment = null;
                }
            }

            if (tpStockAbutment != null)
            {
                ImplantLibraryManager.Instance.ReplaceConfigAndUpdateToothPart(newAbutmentConfig, tpStockAbutment, tooth, GetScene());
                tpStockAbutment.Visible = true;
                tpStockAbutment.SetProcessorsUsed(GetType());
            }
            else
            {
                ImplantLibraryManager.Instance.AddImplantConfigToToothAndSceneAndCheckSetup(newAbutmentConfig, ToothPartType.ImplantSIConnectorPlan0AbutmentImplantStock, tooth, GetScene());
            }
            // The abutment-implant part the stock abutment sits on is tagged as well, so
            // WasImmediateLoadUsed can find it.
            ToothPart tpAbutmentSupport = tooth[ToothPartType.ImplantSIConnectorPlan0AbutmentImplant];
            if (tpAbutmentSupport != null)
            {
                tpAbutmentSupport.SetProcessorsUsed(GetType());
            }
            GC.KeepAlive(this);
        }

        public virtual void CreateAbutment(ImplantConfig abutmentConfig, Tooth tooth)
        {
            // Always adds a new stock abutment part without checking for an existing one. Changing
            // an existing part goes through ReplaceAbutmentConfig instead.
            ToothPart tpStockAbutment = ImplantLibraryManager.Instance.AddImplantConfigToToothAndSceneAndCheckSetup(abutmentConfig, ToothPartType.ImplantSIConnectorPlan0AbutmentImplantStock, tooth, GetScene());
            if (tpStockAbutment != null)
            {
                tpStockAbutment.SetProcessorsUsed(GetType());
                // For tooth 14 the short name becomes
                // "AbutmentSupport14_LoadAbutmentSupportForPlannedImplantsProc". The opacity is
                // set to fully opaque.
                tpStockAbutment.NameShort = "AbutmentSupport" + tooth.ToothNumber + "_LoadAbutmentSupportForPlannedImplantsProc";
                tpStockAbutment.Opacity = 1.0d;

                ToothPart tpImplantSupport = tooth[ToothPartType.ImplantSIConnectorPlan0AbutmentImplant];
                if (tpImplantSupport != null)
                {
                    tpImplantSupport.SetProcessorsUsed(GetType());
                }
            }
            GC.KeepAlive(this);
        }

        public virtual void CreateTitanBase(ImplantConfig tiBaseConfig, Tooth tooth)
        {
            // The interface file name is preferred, matching ReplaceTiBaseConfig. If neither file
            // name is set, no part is added and only the tagging at the end runs.
            if (!string.IsNullOrEmpty(tiBaseConfig.SelectedInterfaceFilename))
            {
                ToothPart tpTitanBaseInterface = ImplantLibraryManager.Instance.AddImplantConfigToToothAndSceneAndCheckSetup(
                                                            tiBaseConfig,
                                                            ToothPartType.ImplantSIConnectorPlan0AbutmentRetainer,
                                                            tooth,
                                                            GetScene());

                if (tpTitanBaseInterface != null)
                {
                    tpTitanBaseInterface.SetProcessorsUsed(GetType());
                    // For tooth 14 the retainer part gets the short name
                    // "TitanBase14_LoadAbutmentSupportForPlannedImplantsProc".
                    tpTitanBaseInterface.NameShort = "TitanBase" + tooth.ToothNumber + "_LoadAbutmentSupportForPlannedImplantsProc";
                    tpTitanBaseInterface.Opacity = 1.0d;
                }
            }
            else if (!string.IsNullOrEmpty(tiBaseConfig.SelectedSupportFilename))
            {
                ToothPart tpAbutmentSupportImplant = ImplantLibraryManager.Instance.AddImplantConfigToToothAndSceneAndCheckSetup(
                                                                tiBaseConfig,
                                                                ToothPartType.ImplantSIConnectorPlan0AbutmentImplant,
                                                                tooth,
                                                                GetScene());
                if (tpAbutmentSupportImplant != null)
                {
                    tpAbutmentSupportImplant.SetProcessorsUsed(GetType());
                    tpAbutmentSupportImplant.NameShort = "AbutmentSupport" + tooth.ToothNumber + "_LoadAbutmentSupportForPlannedImplantsProc";
                    tpAbutmentSupportImplant.Opacity = 1.0d;
                }
            }

            // Also tags an abutment-implant part that already existed. When the support path just
            // added one, this tags it a second time.
            ToothPart tpAbutmentSupportPart = tooth[ToothPartType.ImplantSIConnectorPlan0AbutmentImplant];
            if (tpAbutmentSupportPart != null)
            {
                tpAbutmentSupportPart.SetProcessorsUsed(GetType());
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Superstructure can be StockAbutment or TiBase (interface or support)
        /// </summary>
        /// <param name="SuperstructurePart">TP of the superstructure, not the final Interface</param>
        public static Matrix4 RotateSuperstructure(ToothPart SuperstructurePart, ImplantConfig SuperstructureConfig, bool left)
        {
            Vec3 rotationCenter;
            Matrix4 matrix4Rotation = Matrix4.Identity;
            // A null part or config, or a part without an "ImplantMatrixOnFileLoad" matrix, leaves
            // the result as the identity matrix, and no part is moved.
            if ((SuperstructureConfig != null) && (SuperstructurePart != null))
            {
                ToothPart SuperstructurePlanningMarking = SuperstructurePart.Tooth[ToothPartType.ToothImplantConstructionPlanningMarking];
                if (SuperstructurePlanningMarking == null)
                {
                    // When the tooth has no construction planning marking, the position placement
                    // guide marking is used instead. Only that fallback case changes the rotation
                    // center below.
                    SuperstructurePlanningMarking = SuperstructurePart.Tooth[ToothPartType.PositionPlacementGuideMarking];
                }

                Matrix4? matrix4Superstructure = SuperstructurePart.GetMeshData_Matrix4("ImplantMatrixOnFileLoad");
                if (matrix4Superstructure != null)
                {
                    // By default the pivot comes from the part's own reference point. The config's
                    // SelectedReferencePoint is used as the pivot only when the marking is a
                    // placement guide, in which case the center is recomputed on the marking
                    // itself.
                    rotationCenter = SuperstructureConfig.SelectedReferencePoint;
                    Vec3 referencePointSuperstructure = SuperstructureConfig.CalculateReferencePointForImplant(SuperstructurePart);

                    if (SuperstructurePlanningMarking != null &&
                        SuperstructurePlanningMarking.PartType == ToothPartType.PositionPlacementGuideMarking)
                    {
                        rotationCenter = SuperstructureConfig.CalculateReferencePointForImplant(SuperstructurePlanningMarking);
                    }

                    // For parts other than the abutment-implant and titanium-base-implant types,
                    // the reference point is instead built from the part's file-load matrix, the
                    // marking's world matrix and rotationCenter. The matrix re-read here was
                    // already found non-null above.
                    if (SuperstructurePart.PartType != ToothPartType.ImplantSIConnectorPlan0AbutmentImplant &&
                        SuperstructurePart.PartType != ToothPartType.ImplantSIConnectorPlan0TitaniumBaseImplant &&
                        SuperstructurePlanningMarking != null)
                    {
                        Matrix4 superstructurePlanningMarkingWorldMat = SuperstructurePlanningMarking.MatrixToWorld;

                        Matrix4? matrix4SuperstructurePart = SuperstructurePart.GetMeshData_Matrix4("ImplantMatrixOnFileLoad");
                        referencePointSuperstructure = matrix4SuperstructurePart.Value * superstructurePlanningMarkingWorldMat * rotationCenter;
                    }

                    Vec3? matrix4RotationAxis = SuperstructurePart.AxisOcclusalFromLibrary(SuperstructureConfig, false);
                    // When the library gives no occlusal axis, a default-constructed Vec3 is used
                    // as the axis.
                    Vec3 vect3RotationAxis = matrix4RotationAxis ?? new Vec3();

                    int rotationCount = SuperstructureConfig.SelectedRotationLockCount.GetValueOrDefault();
                    // A lock count of 0 is read as "free rotation" and mapped to 30 steps, so each
                    // call turns by 12 degrees. A missing lock count is treated like 0.
                    if (rotationCount == 0)
                    {
                        rotationCount = 30;
                    }
                    // left turns by +360/count degrees per call and right by the negative amount.
                    // For example, with a lock count of 6, left gives +60 and right gives -60.
                    int RotateDirection = 1;
                    if (!left)
                    {
                        RotateDirection = -RotateDirection;
                    }

                    Vec3 PositionOfRotationCenter;
                    if (SuperstructurePlanningMarking != null &&
                        SuperstructurePlanningMarking.PartType == ToothPartType.PositionPlacementGuideMarking)
                    {
                        PositionOfRotationCenter = rotationCenter;
                    }
                    else
                    {
                        PositionOfRotationCenter = referencePointSuperstructure;
                    }

                    // The step angle is 360 divided by the lock count in floating-point division,
                    // then turned into radians by the pi/180 factor. For example, a count of 6
                    // gives 60 degrees per call, a count of 7 gives about 51.43 degrees, and the
                    // fallback count of 30 gives 12 degrees.
                    matrix4Rotation = Matrix4.Rotation(vect3RotationAxis, (float)(360.0 / rotationCount * RotateDirection) * 0.01745329238474369, PositionOfRotationCenter);
                    // The rotation is applied on top of the part's current world matrix, so
                    // repeated calls add up: with a count of 6, six left calls make a full turn.
                    Matrix4 matrix4RotationWorld = SuperstructurePart.MatrixToWorld * matrix4Rotation;

                    SuperstructurePart.MatrixToWorld = matrix4RotationWorld;

                    // The related implant parts on the same tooth are turned by the same matrix.
                    // The part whose type matches the superstructure is skipped because it was
                    // already rotated above. The retainer is included only when the tooth also has
                    // a stock abutment.
                    foreach (ToothPartType tpAbutTitaniumBaseInterfaceTIMINV in new ToothPartTypeCollection(ToothPartType.ImplantSIConnectorPlan0AbutmentImplant,
                                                                                                            ToothPartType.ImplantSIConnectorPlan0TitaniumBaseImplant,
                                                                                                            ToothPartType.ImplantSIConnectorPlan0AbutmentRetainer))
                    {
                        ToothPart tpConfig = SuperstructurePart.Tooth[tpAbutTitaniumBaseInterfaceTIMINV];
                        if (tpConfig != null)
                        {
                            if ((tpAbutTitaniumBaseInterfaceTIMINV == ToothPartType.ImplantSIConnectorPlan0AbutmentRetainer &&
                                 SuperstructurePart.Tooth[ToothPartType.ImplantSIConnectorPlan0AbutmentImplantStock] != null) ||
                                (tpAbutTitaniumBaseInterfaceTIMINV != ToothPartType.ImplantSIConnectorPlan0AbutmentRetainer))
                            {
                                if (SuperstructurePart.PartType != tpConfig.PartType)
                                {
                                    Matrix4 configMatrixWorld = tpConfig.MatrixToWorld * matrix4Rotation;
                                    tpConfig.MatrixToWorld = configMatrixWorld;
                                    // Outside implant planning mode, the transform is also pushed
                                    // into each related part's mesh by ApplyTransformationToMesh.
                                    if (!ApplicationSettings.ImplantPlanningMode)
                                    {
                                        tpConfig.ApplyTransformationToMesh();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The returned matrix lets callers apply the same step to other configurations of this
            // superstructure. It is the identity when nothing was rotated.
            return matrix4Rotation;
        }

        /// <summary>
        /// Superstructure can be StockAbutment or TiBase (interface or support)
        /// </summary>
        /// <param name="SuperstructurePart">TP of the superstructure, not the final Interface</param>
        /// <returns>rotation matrix for possible multiple-configuration for this superstructure</returns>
        public static Matrix4 CalculateSuperstructureRotation(ToothPart SuperstructurePart)
        {
            // Without a part or an implant config setup there is nothing to align, so the identity
            // matrix is returned.
            if ((SuperstructurePart == null) ||
                (SuperstructurePart.Tooth.ImplantConfigSetup == null))
            {
                return Matrix4.Identity;
            }

            ImplantConfig abutmentConfig = SuperstructurePart.Tooth.ImplantConfigSetup.GetConfig(ToothPartType.ToothImplantConstructionPlanningMarking);
            // Despite its name, tpStockAbutment holds the tooth's construction planning marking
            // part, and abutmentConfig holds the config registered for that marking.
            ToothPart tpStockAbutment = SuperstructurePart.Tooth[ToothPartType.ToothImplantConstructionPlanningMarking];
            Vec3 laybackVectorStockAbutmentRotationReferencePoint = Vec3.NaN;
            Vec3 worldRotationCenter = Vec3.NaN;
            Vec3 worldVectorSuperstructure = Vec3.NaN;
            if ((abutmentConfig != null) && (tpStockAbutment != null))
            {
                worldRotationCenter = abutmentConfig.CalculateReferencePointForImplant(tpStockAbutment);
                // The marking's orientation vector is moved into world space only when its
                // reference point is finite and the vector is finite and non-zero. Otherwise it
                // keeps the raw config value, or NaN if there is no marking or config.
                if (!worldRotationCenter.isNaN_Or_Infinity)
                {
                    laybackVectorStockAbutmentRotationReferencePoint = abutmentConfig.SelectedAxisImplantOrientation;
                    if (!laybackVectorStockAbutmentRotationReferencePoint.isNaN_Or_Infinity &&
                        !laybackVectorStockAbutmentRotationReferencePoint.isZeroVector)
                    {
                        Matrix4 tpStockAbutmentMatrix = tpStockAbutment.MatrixToWorld;
                        Matrix4? matrix4SuperstructurePart = tpStockAbutment.GetMeshData_Matrix4("ImplantMatrixOnFileLoad");
                        Matrix4 position = matrix4SuperstructurePart.Value * tpStockAbutmentMatrix;
                        laybackVectorStockAbutmentRotationReferencePoint = position.MultDirMatrix(laybackVectorStockAbutmentRotationReferencePoint);
                    }
                }
            }

            ImplantConfig superstructureConfig = SuperstructurePart.Tooth.ImplantConfigSetup.GetConfig(SuperstructurePart.PartType);

            if (superstructureConfig != null)
            {
                Matrix4? matrix4SuperstructurePart = SuperstructurePart.GetMeshData_Matrix4("ImplantMatrixOnFileLoad");
                // Both the superstructure's file-load matrix and the marking part are required.
                // Without them the method falls through and returns the identity.
                if (matrix4SuperstructurePart != null && tpStockAbutment != null)
                {
                    Matrix4 tpStockAbutmentMatrix = tpStockAbutment.MatrixToWorld;
                    Matrix4? matrix4SuperstructurePart2 = SuperstructurePart.GetMeshData_Matrix4("ImplantMatrixOnFileLoad");
                    Matrix4 position = matrix4SuperstructurePart2.GetValueOrDefault() * tpStockAbutmentMatrix;
                    Vec3 affectedRotationAxisSpecificPosition = superstructureConfig.SelectedReferencePoint;
                    // The world center is recomputed from the superstructure's own reference point
                    // and replaces the value from the marking. That earlier value only decided
                    // whether the marking vector was transformed.
                    worldRotationCenter = position * affectedRotationAxisSpecificPosition;
                    Vec3 laybackVectorSuperstructure = superstructureConfig.SelectedAxisImplantOrientation;
                    worldVectorSuperstructure = position.MultDirMatrix(laybackVectorSuperstructure);
                    Vec3? matrix4RotationAxis = SuperstructurePart.AxisOcclusalFromLibrary(superstructureConfig, false);
                    Vec3 rotationAxis = matrix4RotationAxis ?? new Vec3();
                    // The signed angle from the marking's world orientation vector to the
                    // superstructure's world orientation vector, measured around the occlusal
                    // axis, becomes a rotation about that axis through the world center.
                    double rotationAngle = laybackVectorStockAbutmentRotationReferencePoint.CalculateInnerAngleRightHandedSigned(worldVectorSuperstructure, rotationAxis);

                    return Matrix4.Rotation(rotationAxis, rotationAngle, worldRotationCenter);
                }
            }

            return Matrix4.Identity;
        }

        public static bool WasImmediateLoadUsed(List<Tooth> checkTheseTeeth)
        {
            // A null list, an empty list, or teeth without tagged parts all give false.
            if (checkTheseTeeth == null)
            {
                return false;
            }

            foreach (var checkTooth in checkTheseTeeth)
            {
                // Only parts of the types in LoadAbutmentSupportForPlannedImplantsModifiedParts
                // are checked, and the first one carrying this processor's usage tag returns true
                // right away.
                foreach (var tp in checkTooth.GetPartsOfTypes(ToothPartTypeCollection.LoadAbutmentSupportForPlannedImplantsModifiedParts))
                {
                    if (tp.GetProcessorsUsed(typeof(LoadAbutmentSupportForPlannedImplantsProcessor)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private void BackupImplantConfigSetup()
        {
            foreach (Tooth tooth in ApplicableTeeth)
            {
                // A tooth already in the dictionary is skipped, so the first snapshot taken for
                // each tooth number stays through later PrepareAction calls.
                if (!_configBackups.ContainsKey(tooth.ToothNumber) || _configBackups.Count == 0)
                {
                    if (tooth.ImplantConfigSetup != null && tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Count > 0)
                    {
                        List<ImplantConfigSet> backupConfigs = new();
                        foreach (var config in tooth.ImplantConfigSetup.CurrentImplantConfigSetup)
                        {
                            // Each stored set pairs a Clone of the config with the part reference
                            // loaded from it, so later edits to the live config are not seen in
                            // the backup.
                            ImplantConfigSet configBackup = new(config.ImplantConfig.Clone(), config.ToothPartLoadedFromThisConfig);
                            backupConfigs.Add(configBackup);
                        }
                        _configBackups.Add(tooth.ToothNumber, backupConfigs);
                    }
                    else
                    {
                        // Teeth without a setup, or with an empty one, get an empty list. When
                        // restored, this clears any configs the processor added.
                        _configBackups.Add(tooth.ToothNumber, new List<ImplantConfigSet>());
                    }
                }
            }
            GC.KeepAlive(this);
        }

        private void RestoreImplantConfigSetup()
        {
            foreach (Tooth tooth in ApplicableTeeth)
            {
                //overwrite existing configs with backed up
                if (tooth.ImplantConfigSetup != null)
                {
                    // The current setup is cleared first, so configs added after the backup do not
                    // survive the undo. A tooth missing from the backups is cleared and gets
                    // nothing back.
                    tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Clear();
                }
                if (_configBackups.ContainsKey(tooth.ToothNumber))
                {
                    foreach (var config in _configBackups[tooth.ToothNumber])
                    {
                        // Each backed-up set is added back with
                        // AddConfigToCorrectPositionAndReturnIncompatibleConfigs. The configs it
                        // returns are not used here.
                        tooth.ImplantConfigSetup.AddConfigToCorrectPositionAndReturnIncompatibleConfigs(config);
                    }
                }
            }
            GC.KeepAlive(this);
        }
    }
}
