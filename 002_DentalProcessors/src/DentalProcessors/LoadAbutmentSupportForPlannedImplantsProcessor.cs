/*
 * Loads stock abutments and titanium-base supports onto teeth that carry a planned implant, and
 * keeps every change undoable. PrepareAction snapshots each applicable tooth's implant config
 * setup and the current tooth's implant type. UndoAction puts those back, together with the
 * reconstruction type that FinalizeAction saves before it converts a planning tooth. The public
 * Apply, Replace and Create methods add or swap library parts and mark them with this processor's
 * type, and WasImmediateLoadUsed later reads that mark. FinalizeAction refines the chosen support
 * mesh, converts planning teeth with a notification, resets angled screw channels to their default
 * and flags the abutment bottom for a design update.
 */
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalGUIHelper;

namespace DentalProcessors
{
    [ProcessorTypeMightNotExistInOlderVersions]
    public class LoadAbutmentSupportForPlannedImplantsProcessor : IProcessor
    {
        /// <summary>
        /// Tooth that prepare, finalize and undo all work on; the CurrentTooth setter lets it be
        /// set only while it is still null.
        /// </summary>
        private Tooth _currentTooth;

        /// <summary>
        /// Copies of each applicable tooth's implant config sets, keyed by tooth number. Each tooth
        /// is filled once in PrepareAction, and UndoAction replays the copies. A tooth without
        /// configs gets an empty list, so undo still clears whatever setup it gained since.
        /// </summary>
        private Dictionary<int, List<ImplantLibraryUtility.ImplantConfigSet>> _configBackups;

        /// <summary>
        /// Implant type of the current tooth as first seen in PrepareAction. Null means nothing was
        /// captured, and UndoAction then leaves the type alone.
        /// </summary>
        private ImplantType? _implantTypeBackup;

        /// <summary>
        /// Filled only in FinalizeAction when the current tooth was an implant planning tooth, so
        /// it holds ImplantPlanning and lets UndoAction turn the converted tooth back.
        /// </summary>
        private ReconstructionType? _reconstructionTypeBackup;

        public LoadAbutmentSupportForPlannedImplantsProcessor()
        {
            ControlTypeName = "DentalProcessorControls.LoadAbutmentSupportForPlannedImplantsProcessorControl";
            _currentTooth = null;
            _configBackups = new Dictionary<int, List<ImplantLibraryUtility.ImplantConfigSet>>();
            m_DongleModuleID = 2;
        }

        public virtual Tooth CurrentTooth
        {
            get
            {
                return _currentTooth;
            }
            // Only the first non-null value sticks and later assignments are dropped, so the
            // processor cannot switch teeth between prepare, finalize and undo.
            set
            {
                if ((_currentTooth == null))
                {
                    _currentTooth = value;
                }
            }
        }

        public override void PrepareAction()
        {
            base.PrepareAction();
            // Apply the transformation of the planned implants in advance, so that their coordinates are retrieved correctly.
            foreach (Tooth tooth in ApplicableTeeth)
            {
                if ((tooth[ToothPartType.PlannedImplant] != null))
                {
                    tooth[ToothPartType.PlannedImplant].ApplyTransformationToMesh();
                }
            }
            // The backup runs after the transformations are applied. Because tooth numbers that
            // already have an entry are skipped, a second PrepareAction keeps the first snapshot.
            this.BackupImplantConfigSetup();
            // The HasValue check keeps the earliest implant type when PrepareAction runs more than
            // once.
            if (((CurrentTooth != null) 
            && (!_implantTypeBackup.HasValue)))
            {
                _implantTypeBackup = CurrentTooth.ImplantType;
            }
        }

        public override void UndoAction()
        {
            base.UndoAction();

            // With no backups there is nothing to replay, so the restore is skipped; when it does
            // run, it clears each tooth's setup before adding the saved sets back.
            if (_configBackups.Count > 0)
            {
                this.RestoreImplantConfigSetup();
            }

            // Writes back only when the type really changed, so an undo that changes nothing logs
            // no session event.
            if (((CurrentTooth != null) 
                        && (_implantTypeBackup.HasValue 
                        && (_implantTypeBackup.Value != CurrentTooth.ImplantType))))
            {
                ImplantType oldImplantType = CurrentTooth.ImplantType;
                CurrentTooth.ImplantType = _implantTypeBackup.Value;
                DentalConfig.ErrorReporting.AddSessionEvent("LoadAbutmentSupportForPlannedImplantUndoImplantType(Tooth=" + CurrentTooth.ToothNumber.ToString()
                    + ", OldImplantType=" + oldImplantType.ToString()
                    + ", NewImplantType=" + _implantTypeBackup.Value.ToString() + ")");
            }

            // This backup is only set by FinalizeAction's planning-tooth branch, so this step
            // reverts that conversion; the event logs the type after it has been restored.
            if (((CurrentTooth != null) 
                        && (_reconstructionTypeBackup.HasValue 
                        && (_reconstructionTypeBackup.Value != CurrentTooth.ReconstructionType))))
            {
                CurrentTooth.ReconstructionType = _reconstructionTypeBackup.Value;
                DentalConfig.ErrorReporting.AddSessionEvent("LoadAbutmentSupportForPlannedImplantPlanningToothUndoSetReconstructionType(Tooth=" + CurrentTooth.ToothNumber.ToString()
                    + ", RecoType=" + CurrentTooth.ReconstructionType.ToString() + ")");
            }
        }

        public override void FinalizeAction()
        {
            base.FinalizeAction();

            if ((CurrentTooth != null))
            {
                // Takes whichever of AbutmentSupport or TiBaseAbutmentSupport the tooth has, as
                // listed by AcceptTheseSupports.
                ToothPart abutment = CurrentTooth.GetPartByType(AcceptTheseSupports);

                if ((abutment != null))
                {
                    // Too-large triangles are subdivided, and then the part is marked with this
                    // processor's type, which is the mark WasImmediateLoadUsed looks for.
                    abutment.SubdivideTooLargeTriangles(0.2, FeatureLabel.None, FeatureLabel.None, true, 10, false);
                    abutment.SetProcessorsUsed(GetType());
                }

                if ((CurrentTooth.ReconstructionType == ReconstructionType.ImplantPlanning))
                {
                    // Saved before the conversion changes the type, so UndoAction can restore
                    // ImplantPlanning.
                    _reconstructionTypeBackup = CurrentTooth.ReconstructionType;
                    SelectImplantTypeProcessor.ConvertToothModelForImplantSetup(CurrentTooth, CurrentTooth.ImplantType, false, this);
                    DentalConfig.ErrorReporting.AddSessionEvent("LoadAbutmentSupportForPlannedImplantPlanningToothSetReconstructionType(Tooth=" + CurrentTooth.ToothNumber.ToString()
                        + ", RecoType=" + CurrentTooth.ReconstructionType.ToString() + ")");

                    // The message gets the tooth number and the translated name of the new
                    // reconstruction type, and it is shown under a fixed key with ReplaceExisting
                    // consolidation.
                    if ((DentalData.Config.ApplicationSettings.ImmediateLoadChangeImplantPlanningToothReconstructionTypeShowNotification))
                    {
                        object[] formatArguments = new object[2];
                        formatArguments[0] = CurrentTooth.ToothNumber;
                        formatArguments[1] = DentalConfig.ConfigBase.Translation[CurrentTooth.ReconstructionType.ToString()];
                        string message = DentalConfig.ConfigBase.Translation.StringFormat("ImplantPlanningToothConvertedToCADReconstructionTypeNotification", formatArguments);
                        ExoNotification.ShowOrConsolidate(message,
                            "ImplantPlanningToothConvertedToCADReconstructionTypeNotification.Title",
                            System.Windows.MessageBoxImage.Information,
                            "ImplantPlanningToothConvertedToCADReconstructionTypeNotification",
                            ExoNotification.ConsolidationMode.ReplaceExisting,
                            null);
                    }
                }

                // The suppression flag is reset both before the screw channel step and, through
                // finally, after it, so it is cleared on both sides even if that step throws.
                AbutmentBottomProcessor.ResetIsScrewChannelDirectionOutOfAngulationPlaneErrorMessageSuppressed();
                try
                {
                    DisplayDefaultScrewChannelIfAngulated();
                }
                finally
                {
                    AbutmentBottomProcessor.ResetIsScrewChannelDirectionOutOfAngulationPlaneErrorMessageSuppressed();
                }

                ToothPart abutmentSupport = CurrentTooth[ToothPartType.AbutmentSupport];
                if (abutmentSupport != null)
                {
                    AbutmentBottomProcessor.AbutmentSupportSegmentBorders(abutmentSupport);
                }

                ImplantLibrary.ResetUnsignedWarningMessages();

                // Sets the flag value 1 on the abutment bottom's mesh data after the supports have
                // changed.
                if (CurrentTooth[ToothPartType.AbutmentBottom] != null)
                {
                    CurrentTooth[ToothPartType.AbutmentBottom].SetMeshData_Int("AbutmentBottomNeedsDesignUpdate", 1);
                }
            }
        }

        /// <summary>
        /// Only a planned implant is required; IsApplicableTooth also demands a valid tooth number.
        /// </summary>
        public override ToothPartTypeCollection GetRequiredParts()
        {
            ToothPartTypeCollection requiredParts = new ToothPartTypeCollection();
            requiredParts.Add(ToothPartType.PlannedImplant);
            return requiredParts;
        }

        /// <summary>
        /// Support types that FinalizeAction looks for; a new collection is built on each read.
        /// </summary>
        public virtual ToothPartTypeCollection AcceptTheseSupports
        {
            get
            {
                return new ToothPartTypeCollection(ToothPartType.AbutmentSupport, ToothPartType.TiBaseAbutmentSupport);
            }
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return ToothPartTypeCollection.LoadAbutmentSupportForPlannedImplantsModifiedParts;
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            return ToothPartTypeCollection.None;
        }

        /// <summary>
        /// Never returns null, and tryTeeth and toothPriority are not used.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (t.HasValidToothNumber && t[ToothPartType.PlannedImplant] != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Swaps the stock abutment only if all of these hold: the tooth already has a stock
        /// abutment config, the new config names a library entry and a stock abutment file, and the
        /// new config differs from the current one. In any other case nothing happens.
        /// </summary>
        public virtual void ApplyAbutmentConfiguration(Tooth tooth, ImplantConfig newAbutmentConfig)
        {
            if (tooth.ImplantConfigs.StockAbutmentConfig != null
                && newAbutmentConfig.SelectedLibraryEntry != null
                && !newAbutmentConfig.ConfigurationEquals(tooth.ImplantConfigs.StockAbutmentConfig)
                && !string.IsNullOrWhiteSpace(newAbutmentConfig.SelectedStockAbutmentFileName))
            {
                ReplaceAbutmentConfig(tooth, newAbutmentConfig);
            }
        }

        /// <summary>
        /// When the tooth has an interface config, the new titanium base is compared with it and
        /// must name an interface file. Without an interface config, it is compared with the
        /// abutment support config and needs no file name.
        /// </summary>
        public virtual void ApplyTitanBaseConfiguration(Tooth tooth, ImplantConfig newTitanBaseConfig)
        {
            if (tooth.ImplantConfigs.AbutmentInterfaceConfig != null)
            {
                if (newTitanBaseConfig.SelectedLibraryEntry != null
                    && !newTitanBaseConfig.ConfigurationEquals(tooth.ImplantConfigs.AbutmentInterfaceConfig)
                    && !string.IsNullOrWhiteSpace(newTitanBaseConfig.SelectedInterfaceFilename))
                {
                    ReplaceTiBaseConfig(tooth, newTitanBaseConfig);
                }
            }
            else if (tooth.ImplantConfigs.AbutmentSupportConfig != null
                && newTitanBaseConfig.SelectedLibraryEntry != null
                && !newTitanBaseConfig.ConfigurationEquals(tooth.ImplantConfigs.AbutmentSupportConfig))
            {
                ReplaceTiBaseConfig(tooth, newTitanBaseConfig);
            }
        }

        /// <summary>
        /// An interface file wins over a support mesh file. A non-zero rotation lock count, for
        /// example 6, removes the existing part and its config and adds a fresh one. A count of 0
        /// or null updates the part in place and shows it.
        /// </summary>
        public virtual void ReplaceTiBaseConfig(Tooth tooth, ImplantConfig newTiBaseConfig)
        {
            if (!string.IsNullOrEmpty(newTiBaseConfig.SelectedInterfaceFilename))
            {
                ToothPart interfacePart = tooth.GetPartByType(ToothPartType.AbutmentInterface);
                if (interfacePart != null && newTiBaseConfig.SelectedRotationLockCount.GetValueOrDefault(0) != 0)
                {
                    ImplantLibraryManager.Instance.RemoveToothPartAndItsCorrespondingConfigFromToothAndScene(interfacePart, tooth, GetScene());
                    interfacePart = null;
                }

                if (interfacePart != null)
                {
                    ImplantLibraryManager.Instance.ReplaceConfigAndUpdateToothPart(newTiBaseConfig, interfacePart, tooth, GetScene());
                    interfacePart.Visible = true;
                    interfacePart.SetProcessorsUsed(GetType());
                }
                else
                {
                    ImplantLibraryManager.Instance.AddImplantConfigToToothAndSceneAndCheckSetup(newTiBaseConfig, ToothPartType.AbutmentInterface, tooth, GetScene());
                }
            }
            else if (!string.IsNullOrEmpty(newTiBaseConfig.GetFilenameOfTheMeshUsedFor(ToothPartType.AbutmentSupport)))
            {
                ToothPart supportPart = tooth.GetPartByType(ToothPartType.AbutmentSupport);
                // On the support path a missing support part stays missing: nothing is added,
                // unlike on the interface path.
                if (supportPart != null)
                {
                    if (newTiBaseConfig.SelectedRotationLockCount.GetValueOrDefault(0) != 0)
                    {
                        ImplantLibraryManager.Instance.RemoveToothPartAndItsCorrespondingConfigFromToothAndScene(supportPart, tooth, GetScene());
                        supportPart = null;
                    }

                    if (supportPart != null)
                    {
                        ImplantLibraryManager.Instance.ReplaceConfigAndUpdateToothPart(newTiBaseConfig, supportPart, tooth, GetScene());
                        supportPart.Visible = true;
                        supportPart.SetProcessorsUsed(GetType());
                    }
                    else
                    {
                        ImplantLibraryManager.Instance.AddImplantConfigToToothAndSceneAndCheckSetup(newTiBaseConfig, ToothPartType.AbutmentSupport, tooth, GetScene());
                    }
                }
            }

            // The support is marked even when only the interface changed, so WasImmediateLoadUsed
            // still finds the mark on it.
            ToothPart abutmentSupport = tooth[ToothPartType.AbutmentSupport];
            if (abutmentSupport != null)
            {
                abutmentSupport.SetProcessorsUsed(GetType());
            }
        }

        /// <summary>
        /// Follows the same rule as ReplaceTiBaseConfig. With a non-zero rotation lock count the
        /// stock abutment is removed and added again instead of being updated in place, and a tooth
        /// without one gets it added.
        /// </summary>
        public virtual void ReplaceAbutmentConfig(Tooth tooth, ImplantConfig newAbutmentConfig)
        {
            ToothPart stockAbutment = tooth.GetPartByType(ToothPartType.StockAbutment);
            if (stockAbutment != null && newAbutmentConfig.SelectedRotationLockCount.GetValueOrDefault(0) != 0)
            {
                ImplantLibraryManager.Instance.RemoveToothPartAndItsCorrespondingConfigFromToothAndScene(stockAbutment, tooth, GetScene());
                stockAbutment = null;
            }

            if (stockAbutment != null)
            {
                ImplantLibraryManager.Instance.ReplaceConfigAndUpdateToothPart(newAbutmentConfig, stockAbutment, tooth, GetScene());
                stockAbutment.Visible = true;
                stockAbutment.SetProcessorsUsed(GetType());
            }
            else
            {
                ImplantLibraryManager.Instance.AddImplantConfigToToothAndSceneAndCheckSetup(newAbutmentConfig, ToothPartType.StockAbutment, tooth, GetScene());
            }

            ToothPart abutmentSupport = tooth[ToothPartType.AbutmentSupport];
            if (abutmentSupport != null)
            {
                abutmentSupport.SetProcessorsUsed(GetType());
            }
        }

        public virtual void CreateAbutment(ImplantConfig abutmentConfig, Tooth tooth)
        {
            // Opacity is forced to 1 on the new part; a null result leaves the tooth's parts
            // unmarked here.
            ToothPart abutment = ImplantLibraryManager.Instance.AddImplantConfigToToothAndSceneAndCheckSetup(abutmentConfig, ToothPartType.StockAbutment, tooth, GetScene());
            if (abutment != null)
            {
                abutment.SetProcessorsUsed(GetType());
                abutment.Opacity = 1d;
                ToothPart abutmentSupport = tooth[ToothPartType.AbutmentSupport];
                if (abutmentSupport != null)
                {
                    abutmentSupport.SetProcessorsUsed(GetType());
                }
            }
        }

        public virtual void CreateTitanBase(ImplantConfig tiBaseConfig, Tooth tooth)
        {
            // An interface file takes priority. Only when it is empty is the config loaded as an
            // abutment support, and with neither file nothing is added.
            if (!string.IsNullOrEmpty(tiBaseConfig.SelectedInterfaceFilename))
            {
                ToothPart interfacePart = ImplantLibraryManager.Instance.AddImplantConfigToToothAndSceneAndCheckSetup(tiBaseConfig, ToothPartType.AbutmentInterface, tooth, GetScene());
                if (interfacePart != null)
                {
                    interfacePart.SetProcessorsUsed(GetType());
                    interfacePart.Opacity = 1d;
                }
            }
            else if (!string.IsNullOrEmpty(tiBaseConfig.GetFilenameOfTheMeshUsedFor(ToothPartType.AbutmentSupport)))
            {
                ToothPart supportPart = ImplantLibraryManager.Instance.AddImplantConfigToToothAndSceneAndCheckSetup(tiBaseConfig, ToothPartType.AbutmentSupport, tooth, GetScene());
                if (supportPart != null)
                {
                    supportPart.SetProcessorsUsed(GetType());
                    supportPart.Opacity = 1d;
                }
            }

            ToothPart abutmentSupport = tooth[ToothPartType.AbutmentSupport];
            if (abutmentSupport != null)
            {
                abutmentSupport.SetProcessorsUsed(GetType());
            }
        }

        /// <summary>
        /// Turns a superstructure part by one rotation-lock step about its occlusal axis, positive
        /// for left, and applies the same rotation to the other support and interface parts.
        /// Returns the applied matrix, or identity when the part, the config or the stored
        /// load-time matrix is missing.
        /// </summary>
        public static Matrix4 RotateSuperstructure(ToothPart SuperstructurePart, ImplantConfig SuperstructureConfig, bool left)
        {
            Matrix4 rotation = Matrix4.Identity;
            if (SuperstructureConfig == null || SuperstructurePart == null)
            {
                return rotation;
            }

            if (!SuperstructurePart.GetMeshData_Matrix4("ImplantMatrixOnFileLoad").HasValue)
            {
                return rotation;
            }

            // Falls back to the placed implant when there is no planned one.
            ToothPart implant = SuperstructurePart.Tooth[ToothPartType.PlannedImplant];
            if (implant == null)
            {
                implant = SuperstructurePart.Tooth[ToothPartType.Implant];
            }

            Vec3 implantReferencePoint = SuperstructureConfig.SelectedReferencePoint;
            Vec3 superstructureReferencePoint = SuperstructureConfig.CalculateReferencePointForImplant(SuperstructurePart);
            // Only a placed implant supplies its own reference point; for a planned implant the
            // config's selected point is kept.
            if (implant != null && implant.PartType == ToothPartType.Implant)
            {
                implantReferencePoint = SuperstructureConfig.CalculateReferencePointForImplant(implant);
            }

            // For parts other than supports, the reference point is the implant's point carried
            // through the stored load-time matrix and the implant's world matrix.
            if (SuperstructurePart.PartType != ToothPartType.AbutmentSupport && SuperstructurePart.PartType != ToothPartType.TiBaseAbutmentSupport && implant != null)
            {
                Matrix4 implantMatrix = implant.MatrixToWorld;
                superstructureReferencePoint = SuperstructurePart.GetMeshData_Matrix4("ImplantMatrixOnFileLoad").Value * implantMatrix * implantReferencePoint;
            }

            Vec3 axis = SuperstructurePart.AxisOcclusalFromLibrary(SuperstructureConfig, false).GetValueOrDefault();
            // A lock count of 0 is treated as 30 positions. With 6 positions the step is 360 / 6 =
            // 60 degrees, with 30 it is 12, and with 7 about 51.43. The quotient is multiplied by
            // the direction and then by pi/180 to get radians.
            int rotationLockCount = SuperstructureConfig.SelectedRotationLockCount.GetValueOrDefault(0);
            if (rotationLockCount == 0)
            {
                rotationLockCount = 30;
            }

            int direction = 1;
            if (!left)
            {
                direction = -direction;
            }

            Vec3 center;
            // The rotation centre is the placed implant's reference point, otherwise the
            // superstructure's own.
            if (implant != null && implant.PartType == ToothPartType.Implant)
            {
                center = implantReferencePoint;
            }
            else
            {
                center = superstructureReferencePoint;
            }

            rotation = Matrix4.Rotation(axis, (float)(360.0 / rotationLockCount * direction) * 0.01745329238474369, center);
            // Post-multiplying rotates the part from its current world placement.
            SuperstructurePart.MatrixToWorld = SuperstructurePart.MatrixToWorld * rotation;

            // The part already rotated is skipped by the type check below, and the interface only
            // follows when a stock abutment sits on the tooth.
            foreach (ToothPartType partType in new ToothPartTypeCollection(ToothPartType.AbutmentSupport, ToothPartType.TiBaseAbutmentSupport, ToothPartType.AbutmentInterface))
            {
                ToothPart part = SuperstructurePart.Tooth[partType];
                if (part == null)
                {
                    continue;
                }

                if (partType == ToothPartType.AbutmentInterface && SuperstructurePart.Tooth[ToothPartType.StockAbutment] == null)
                {
                    continue;
                }

                if (SuperstructurePart.PartType != part.PartType)
                {
                    part.MatrixToWorld = part.MatrixToWorld * rotation;
                    // Outside implant planning mode the new matrix is baked into the mesh; in
                    // planning mode it is kept only as the part's world matrix.
                    if (!DentalData.Config.ApplicationSettings.ImplantPlanningMode)
                    {
                        part.ApplyTransformationToMesh();
                    }
                }
            }

            return rotation;
        }

        /// <summary>
        /// Reports whether any part this step may modify on the given teeth carries this
        /// processor's mark; a null list gives false.
        /// </summary>
        public static bool WasImmediateLoadUsed(List<Tooth> checkTheseTeeth)
        {
            if (checkTheseTeeth == null)
            {
                return false;
            }

            foreach (Tooth tooth in checkTheseTeeth)
            {
                foreach (ToothPart part in tooth.GetPartsOfTypes(ToothPartTypeCollection.LoadAbutmentSupportForPlannedImplantsModifiedParts))
                {
                    if (part.GetProcessorsUsed(typeof(LoadAbutmentSupportForPlannedImplantsProcessor)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Each tooth number is snapshotted once. Configs are cloned, while each set keeps pointing
        /// at the same ToothPartLoadedFromThisConfig part.
        /// </summary>
        private void BackupImplantConfigSetup()
        {
            foreach (Tooth tooth in ApplicableTeeth)
            {
                if (!_configBackups.ContainsKey(tooth.ToothNumber) || _configBackups.Count == 0)
                {
                    if (tooth.ImplantConfigSetup != null && tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Count > 0)
                    {
                        List<ImplantLibraryUtility.ImplantConfigSet> backup = new List<ImplantLibraryUtility.ImplantConfigSet>();
                        foreach (ImplantLibraryUtility.ImplantConfigSet configSet in tooth.ImplantConfigSetup.CurrentImplantConfigSetup)
                        {
                            backup.Add(new ImplantLibraryUtility.ImplantConfigSet(configSet.ImplantConfig.Clone(), configSet.ToothPartLoadedFromThisConfig));
                        }
                        _configBackups.Add(tooth.ToothNumber, backup);
                    }
                    else
                    {
                        // An empty list still records the tooth, so a later undo clears any setup
                        // it gained.
                        _configBackups.Add(tooth.ToothNumber, new List<ImplantLibraryUtility.ImplantConfigSet>());
                    }
                }
            }
        }

        /// <summary>
        /// Each applicable tooth's setup is emptied, and then its saved sets are added back one by
        /// one; the incompatible configs returned by the add are ignored.
        /// </summary>
        private void RestoreImplantConfigSetup()
        {
            foreach (Tooth tooth in ApplicableTeeth)
            {
                if (tooth.ImplantConfigSetup != null)
                {
                    tooth.ImplantConfigSetup.CurrentImplantConfigSetup.Clear();
                }

                if (_configBackups.ContainsKey(tooth.ToothNumber))
                {
                    foreach (ImplantLibraryUtility.ImplantConfigSet configSet in _configBackups[tooth.ToothNumber])
                    {
                        tooth.ImplantConfigSetup.AddConfigToCorrectPositionAndReturnIncompatibleConfigs(configSet);
                    }
                }
            }
        }

        /// <summary>
        /// Runs only when screw channel angles are allowed and a support exists. The old screw
        /// channel is always removed first. The default direction is then set if the tooth has an
        /// angulated channel or a non-zero minimum user angle; with neither, the tooth is left
        /// without a screw channel part.
        /// </summary>
        private void DisplayDefaultScrewChannelIfAngulated()
        {
            if (!DentalData.Config.ApplicationSettings.ImplantLibraryAllowScrewChannelAngles || CurrentTooth[ToothPartType.AbutmentSupport] == null)
            {
                return;
            }

            CurrentTooth.RemovePartByType(ToothPartType.ScrewChannel);
            double? minUserAngle = CurrentTooth.ImplantConfig.SelectedAxisScrewChannelMinUserAngle;
            if (!AbutmentBottomProcessor.HasAngulatedScrewChannel(CurrentTooth))
            {
                if (!minUserAngle.HasValue || minUserAngle.Value == 0d)
                {
                    return;
                }
            }

            // When the default direction is set, the new channel's occlusal axis is stored on the
            // support under ScrewChannelDirectionSetFromCode.
            if (AbutmentBottomProcessor.SetScrewChannelDirectionToDefault(CurrentTooth))
            {
                Vec3 screwChannelDirection = CurrentTooth[ToothPartType.ScrewChannel].AxisOcclusal;
                CurrentTooth[ToothPartType.AbutmentSupport].SetMeshData_Direction("ScrewChannelDirectionSetFromCode", screwChannelDirection, true, true);
            }
        }
    }
}
