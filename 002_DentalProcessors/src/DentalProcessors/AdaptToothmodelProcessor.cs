/*
 * Adapts a library tooth model for each tooth and declares which part types it reads, requires and
 * may overwrite. The adapted part type for a tooth is derived from its preparation part, and the
 * source model is taken from the library model parts. FinalizeActionForTooth resolves that source
 * and, only when KeepOriginalLibraryModelOrPontic is true, first copies it into the adapted target
 * part. It then hands the chosen part, and possibly the DefaultMirroredLibraryModel, to the
 * two-argument overload, checking the watchdog for cancellation between calls.
 * DoesInputPartRequireWaxupStrategy is a separate static rule chain that decides whether a part
 * should be adapted with the waxup strategy.
 */
namespace DentalProcessors
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using DentalBaseDotNet;
    using DentalConfig;
    using DentalHelperLib;
    using DentalData;
    using DentalServices;

    public partial class AdaptToothmodelProcessor : IProcessor, IProcessorWithWatchDog
    {
        /// <summary>
        /// When true, GetInputParts also lists AbutmentBottom as an input; the constructor sets it
        /// to false.
        /// </summary>
        public bool UseAbutmentBottom;
        public bool? IgnoreMinimumThicknessAtAll = null;
        /// <summary>
        /// Null is treated as false by FinalizeActionForTooth, so only an explicit true enables
        /// copying the source model into the adapted target part.
        /// </summary>
        public bool? KeepOriginalLibraryModelOrPontic = null;

        static IDentalServiceFactory m_ServiceFactory = null;

        /// <summary>
        /// If any setup step throws, constructed stays false and the finally block disposes the
        /// partly built instance before the exception propagates.
        /// </summary>
        public AdaptToothmodelProcessor()
            : base()
        {
            this.m_WatchDog = null;
            bool constructed = false;
            try
            {
                // A null control type name means no control is shown; the application setting
                // decides whether the non-interactive control is used.
                if (DentalData.Config.ApplicationSettings.AdaptToothModelShowControl)
                    this.ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";
                else
                    this.ControlTypeName = null;
                this.ModifiesOnlyOnePart = true;
                this.UseAbutmentBottom = false;
                this.JawMovementAllowed = DentalData.Config.ApplicationSettings.AdaptToothModelProcessorJawMovementAllowed;
                this.AsyncSettings.RenderCopiesForModifiedParts = false;
                this.AsyncSettings.EnableDistanceToAntagonist = false;
                // GC.KeepAlive keeps this instance reachable at least until this point.
                GC.KeepAlive(this);
                constructed = true;
            }
            finally
            {
                if (!constructed)
                    Dispose(true);
            }
        }

        public override DentalData.ToothPartTypeCollection GetModifiedParts()
        {
            // Any of these four part types may be overwritten by this processor.
            return new ToothPartTypeCollection(new[] { ToothPartType.ScaledLibraryModel, ToothPartType.LibraryModel, ToothPartType.RemainingSegmentedTooth, ToothPartType.DefaultMirroredLibraryModel });
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            // A tooth only qualifies when it has a LibraryModel part.
            return new ToothPartTypeCollection(ToothPartType.LibraryModel);
        }

        public override DentalData.ToothPartTypeCollection GetInputParts()
        {
            // Reference tooth, virtual preparation and virtual abutment are always inputs;
            // AbutmentBottom is added only when UseAbutmentBottom is set.
            DentalData.ToothPartTypeCollection res = new DentalData.ToothPartTypeCollection((DentalData.ToothPartTypeCollection)DentalData.ToothPartType.ReferenceTooth,
                (DentalData.ToothPartTypeCollection)DentalData.ToothPartType.VirtualPreparation,
                (DentalData.ToothPartTypeCollection)DentalData.ToothPartType.VirtualAbutment);
            if (UseAbutmentBottom)
                res.Add(DentalData.ToothPartType.AbutmentBottom);
            GC.KeepAlive(this);
            return res;
        }

        /// <summary>
        /// The base version returns null, which makes GetToothLibraryModelPartAfterAdaptation
        /// return Undefined and the keep-original branch of FinalizeActionForTooth return early.
        /// </summary>
        virtual public DentalData.ToothPart GetPreparationPart(DentalData.Tooth t)
        {
            return null;
        }

        virtual public DentalData.ToothPart GetRemainingSegmentedToothPart(DentalData.Tooth t)
        {
            return null;
        }

        /// <summary>
        /// Falls back in order LibraryModel, ScaledLibraryModel, ToothModel, and returns null for a
        /// null tooth or when none of the three exists.
        /// </summary>
        virtual public DentalData.ToothPart GetToothLibraryModelPartBeforeAdaptationIfPossible(DentalData.Tooth tooth)
        {
            if (tooth == null)
                return null;
            DentalData.ToothPart libtp = tooth[DentalData.ToothPartType.LibraryModel];
            if (libtp == null)
            {
                libtp = tooth[DentalData.ToothPartType.ScaledLibraryModel];
                if (libtp == null)
                {
                    libtp = tooth[DentalData.ToothPartType.ToothModel];
                }
            }
            GC.KeepAlive(this);
            return libtp;
        }

        /// <summary>
        /// Returns the target part type paired with the tooth's existing part of that type, which
        /// may be null; without a preparation part it returns (Undefined, null).
        /// </summary>
        virtual public KeyValuePair<DentalData.ToothPartType, DentalData.ToothPart> GetToothLibraryModelPartAfterAdaptation(DentalData.Tooth tooth)
        {
            DentalData.ToothPart prepart = GetPreparationPart(tooth);
            if (prepart == null)
            {
                KeyValuePair<DentalData.ToothPartType, DentalData.ToothPart> qxk = new KeyValuePair<DentalData.ToothPartType, DentalData.ToothPart>(DentalData.ToothPartType.Undefined, null);
                System.GC.KeepAlive(this);
                return qxk;
            }

            DentalData.ToothPartType restype;
            DentalData.ToothPart tpRes;
            // Welnodor maps, and inlays on preparations other than the four listed types, target
            // ToothModel. Everything else targets ScaledLibraryModel.
            if (prepart.PartType == DentalData.ToothPartType.WelnodorPreparationToAdaptedMap ||
                prepart.PartType == DentalData.ToothPartType.WelnodorPreparationToTemporaryMap ||
                (DentalData.ReconstructionTypeCollection.Inlays.Contains(tooth.ReconstructionType) &&
                prepart.PartType != DentalData.ToothPartType.MinimallyInvasivePreparation && prepart.PartType != DentalData.ToothPartType.Adjust && prepart.PartType !=
                DentalData.ToothPartType.Stump && prepart.PartType != DentalData.ToothPartType.RepairTemporary))
            {
                restype = ToothPartType.ToothModel;
            }
            else
            {
                restype = ToothPartType.ScaledLibraryModel;
            }
            // For a virtual preparation, the mapped type replaces whatever the inlay check above
            // chose, so the inlay rule only matters for other preparation types.
            restype = (DentalData.ToothPartTypeCollection.VirtualPreparations.Contains(prepart.PartType) ? DentalData.ToothPartTypeCollection.MapVirtualPreparationToAdaptedToothModel[prepart.PartType] : restype);
            if (DentalData.ToothPartTypeCollection.VirtualPreparations.Contains(prepart.PartType))
            {
                // If the mapped part is missing, the value falls back to AdaptedToothModel while
                // the key stays the mapped type, so key and value can have different types.
                tpRes = tooth[DentalData.ToothPartTypeCollection.MapVirtualPreparationToAdaptedToothModel[prepart.PartType]];
                if (tpRes == null)
                    tpRes = tooth[DentalData.ToothPartType.AdaptedToothModel];
            }
            else
                tpRes = tooth[restype];

            KeyValuePair<DentalData.ToothPartType, DentalData.ToothPart> ret = new KeyValuePair<DentalData.ToothPartType, DentalData.ToothPart>(restype, tpRes);
            System.GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Rules are checked in order and the first match returns; any exception is reported and
        /// yields false.
        /// </summary>
        public static bool DoesInputPartRequireWaxupStrategy(Tooth t, ToothPart tpToModify)
        {
            try
            {
                if (tpToModify == null)
                    return false;
                bool ret = false;


                ToothPart tpLibrary = tpToModify;

                // When the part to modify is not itself a library model, the tooth's LibraryModel
                // is used, else its ScaledLibraryModel, else null.
                if (tpToModify.PartType != ToothPartType.LibraryModel && tpToModify.PartType != ToothPartType.ScaledLibraryModel)
                {
                    tpLibrary = null;
                    if (t != null)
                        tpLibrary = t[ToothPartType.LibraryModel];
                    if (tpLibrary == null && t != null)
                        tpLibrary = t[ToothPartType.ScaledLibraryModel];
                }

                if (t != null)
                {
                    DentalData.ReconstructionTypeCollection inlayTypes = DentalData.ReconstructionTypeCollection.Inlays;
                    DentalData.ReconstructionType reconstructionType = t.ReconstructionType;
                    // Inlay reconstructions other than the LibraryModel reconstruction type never
                    // use waxup, before any library checks run.
                    if (inlayTypes.Contains(reconstructionType) && (t.ReconstructionType != DentalData.ReconstructionType.LibraryModel))
                        return false;
                }

                if (tpLibrary != null)
                {
                    // With this setting on, an existing AbutmentBottomExport part alone forces
                    // waxup.
                    if (DentalData.Config.ApplicationSettings.AbutmentBottomDeformModelWithAdaptWaxupStrategy && t != null)
                    {
                        DentalData.ToothPart tpAb = t[ToothPartType.AbutmentBottomExport];
                        if (tpAb != null)
                            return true;
                    }
                    // If segmentation-generated labels are enabled and present, the answer is
                    // decided here and no later rule runs: waxup only when the part to modify has
                    // no regular labels.
                    if ((DentalData.Config.ApplicationSettings.MultiToothSegmentationAllowGenerateIncisalEdgeLabelsUseInAdaptation &&
                        tpLibrary.GetMeshData_Int("MultiToothSegmentationGenerateIncisalEdgeLabels") > 0)
                        || (DentalData.Config.ApplicationSettings.MultiToothSegmentationAllowGenerateMolarAndPremolarLabelsUseInAdaptation &&
                        tpLibrary.GetMeshData_Int("MultiToothSegmentationGenerateMolarOrPremolarLabels") > 0))
                    {
                        if (tpToModify.CountFeatureLabelVertices(FeatureLabel.NoLabelsNoOpposingToothLabeled, false) == 0)//Only override it if there are no regular labels in partToModify, otherwise use regular adaptation and keep the labels!
                        {
                            return true;
                        }
                        return false;
                    }

                    int? nit;

                    // A positive value of this mesh data flag forces waxup; a null value is
                    // ignored.
                    nit = tpLibrary.GetMeshData_Int("ToothModelRequiresWaxupAdaptationDueToMissingInformation");
                    if (nit != null && nit > 0)
                        return true;

                    // Models that went through copy-and-paste, virtual extraction or library waxup
                    // always use waxup.
                    if (tpLibrary.GetProcessorsUsed(typeof(CopyAndPasteToothProcessor)) || tpLibrary.GetProcessorsUsed(typeof(VirtualToothExtractionProcessor)) || tpLibrary.GetProcessorsUsed(typeof(LibraryModelWaxUpProcessor)))
                    {
                        return true;
                    }
                    else if (tpLibrary.GetProcessorsUsed(typeof(LoadCustomToothmodelProcessor)))
                    {
                        // For custom-loaded models, the path comes from mesh data and falls back
                        // to FileName when it is empty or equals "uninitialized_string".
                        String m_szFilePath = tpToModify.GetMeshData_String("ToothModelFileName");
                        if (String.IsNullOrEmpty(m_szFilePath) || m_szFilePath == "uninitialized_string")
                        {
                            m_szFilePath = tpToModify.FileName;
                        }
                        if (!String.IsNullOrEmpty(m_szFilePath) && m_szFilePath != "uninitialized_string")
                        {
                            String strExtension = Path.GetExtension(m_szFilePath).ToLowerInvariant();
                            // A file like "model.stl" gives ".stl" and returns true; ".sdfa" or
                            // ".eoff" falls through to false, as does a missing path.
                            if (!strExtension.Contains("sdfa") && !strExtension.Contains("eoff"))
                            {
                                return true;
                            }
                        }
                    }
                    else if (tpToModify.CountFeatureLabelVertices(FeatureLabel.NoLabelsNoOpposingToothLabeled, false) == 0)
                    {
                        //has no labels: Tooth library model from the library -> use waxup
                        return true;
                    }
                }

                // Reached when no rule matched, so the result is false.
                return ret;
            }
            catch (Exception ex)
            {
                DentalConfig.ErrorReporting.HandleException(ex, true);
                return false;
            }
        }


        /// <summary>
        /// Finalize the calculation for this tooth.
        /// </summary>
        /// <param name="tooth"></param>
        public override void FinalizeActionForTooth(DentalData.Tooth tooth)
        {
            // The source is resolved before the keep-original branch, which may replace it with
            // the target part.
            DentalData.ToothPart tpAdapt = GetToothLibraryModelPartBeforeAdaptationIfPossible(tooth);
            if (KeepOriginalLibraryModelOrPontic.GetValueOrDefault(false))
            {
                DentalData.ToothPart tpPrepart = this.GetPreparationPart(tooth);
                // Without a preparation part nothing is finalized and no error is added.
                if (tpPrepart == null)
                    return;

                KeyValuePair<DentalData.ToothPartType, DentalData.ToothPart> kvp = GetToothLibraryModelPartAfterAdaptation(tooth);
                if (kvp.Key == DentalData.ToothPartType.Undefined)
                {
                    GC.KeepAlive(this);
                    return;
                }

                // With no library source on the tooth, the existing target part itself becomes the
                // source.
                if (tpAdapt == null)
                    tpAdapt = kvp.Value;
                if (tpAdapt == null)
                {
                    ProcessorException.AddError("NoBibModelFound", tooth);
                    GC.KeepAlive(this);
                    return;
                }
                // Copying happens only for these four source types; otherwise the source part is
                // passed on unchanged.
                if (tpAdapt.PartType == DentalData.ToothPartType.AdaptedToothModel || tpAdapt.PartType == DentalData.ToothPartType.LibraryModel || tpAdapt.PartType == DentalData.ToothPartType.RobotLibraryModelFresh || tpAdapt.PartType == DentalData.ToothPartType.RobotLibraryModel)
                {
                    DentalData.ToothPart tpRes = tooth[kvp.Key];
                    if (tpRes != null)
                    {
                        // With this setting on, a target already reshaped by a freeform processor
                        // is kept and only a warning is shown, consolidated under its translation
                        // key; the target still becomes tpAdapt below.
                        if (DentalData.Config.ApplicationSettings.AdaptToothModelProcessorKeepAfterFreeform &&
                            (tpRes.GetProcessorsUsed(typeof(FreeformProcessor)) || tpRes.GetProcessorsUsed(typeof(FreeformAdaptToothmodelToVirtualPreparationProcessor))))
                        {
                            string transKeyWarning = "AdaptToothmodelPreservedDueToFreeformWarning.Title";
                            string translation = DentalConfig.ConfigBase.Translation["AdaptToothmodelPreservedDueToFreeformWarning.Title"];

                            DentalGUIHelper.ExoNotification.ShowOrConsolidate(DentalConfig.ConfigBase.Translation.StringFormat(transKeyWarning, new object[] {tooth.ToothNumberForDisplay}), translation, MessageBoxImage.Warning, transKeyWarning,
                                DentalGUIHelper.ExoNotification.ConsolidationMode.Consolidate, null);
                        }
                        else
                        {
                            // Mesh, mesh data, world matrix and file name are copied, and the
                            // freeform records are cleared so the preservation check above no
                            // longer treats this part as freeformed.
                            tpRes.CopyMeshFrom(tpAdapt);
                            tpRes.SetMeshData_FromMesh(tpAdapt, true);
                            DentalBaseDotNet.Matrix4 m = tpAdapt.MatrixToWorld;
                            tpRes.MatrixToWorld = m;
                            tpRes.FileName = tpAdapt.FileName;
                            tpRes.ClearProcessorsUsed(typeof(FreeformProcessor));
                            tpRes.ClearProcessorsUsed(typeof(FreeformAdaptToothmodelToVirtualPreparationProcessor));
                        }
                        tpAdapt = tpRes;
                    }
                    else
                    {
                        // No target part exists yet, so one is created in the source's scene,
                        // filled from the source, added to the tooth and colored by its type.
                        tpRes = new DentalData.ToothPart(kvp.Key, tpAdapt.Scene);
                        tpRes.CopyMeshFrom(tpAdapt);
                        tpRes.SetMeshData_FromMesh(tpAdapt, true);
                        DentalBaseDotNet.Matrix4 m = tpAdapt.MatrixToWorld;
                        tpRes.MatrixToWorld = m;
                        tooth.AddPart(tpRes);
                        tpRes.SetColorAndOpacityByType();
                        tpRes.FileName = tpAdapt.FileName;
                        tpAdapt = tpRes;
                    }


                }

                // For virtual preparations with a parent object, the adapted part is attached to
                // that parent unless it already shares it.
                if (DentalData.ToothPartTypeCollection.VirtualPreparations.Contains(tpPrepart.PartType) && tpPrepart.ChildObjectParent != null)
                {
                    if (tpAdapt.ChildObjectParent == null || tpPrepart.ChildObjectParent != tpAdapt.ChildObjectParent)
                        tpPrepart.ChildObjectParent.ChildObjectAdd(tpAdapt, false);
                }
            }
            // Also covers the default path where none of the three library part types exists.
            if (tpAdapt == null)
            {
                ProcessorException.AddError("NoBibModelFound", tooth);
                GC.KeepAlive(this);
                return;
            }
            else
            {
                // Cancellation is checked before and after each overload call and is raised as
                // UserBreakException, leaving later steps undone.
                if (this.WatchDog != null && this.WatchDog.CancellationPending)
                    throw new UserBreakException();
                this.FinalizeActionForTooth(tooth, tpAdapt);
                if (this.WatchDog != null && this.WatchDog.CancellationPending)
                    throw new UserBreakException();
                // The mirrored default model is finalized too, but only when the tooth has no
                // reference tooth or has a LibraryModelOpposingScaledOriginal part.
                DentalData.ToothPart tpDefault = tooth[DentalData.ToothPartType.DefaultMirroredLibraryModel];
                if (tpDefault != null)
                {
                    if (tooth[DentalData.ToothPartType.ReferenceTooth] == null || tooth[DentalData.ToothPartType.LibraryModelOpposingScaledOriginal] != null)
                        this.FinalizeActionForTooth(tooth, tpDefault);
                }
                if (this.WatchDog != null && this.WatchDog.CancellationPending)
                    throw new UserBreakException();
                GC.KeepAlive(this);
            }
        }

        public override DentalData.ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            // Null means no reconstruction type is excluded.
            return null;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> ret = base.GetApplicableTeeth(tryTeeth, ref priority);
            // Only the first tooth's jaw is checked; in smile-design-only mode the priority
            // reported back through the ref parameter becomes 0.
            if (ret != null && ret.Count > 0 && ret[0].Jaw.SmileDesignOnlyModeRequested) //should be all teeth of the same patient
            {
                priority = 0;
            }
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Set to null by the constructor; while it stays null, FinalizeActionForTooth never checks
        /// for cancellation.
        /// </summary>
        AsyncOperationWatchDog m_WatchDog;
        virtual public DentalBaseDotNet.AsyncOperationWatchDog WatchDog { get { return m_WatchDog; } set { m_WatchDog = value; } }
    }
}
