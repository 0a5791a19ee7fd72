/*
 * Decides which teeth the virtual ortho tooth setup step may work on, and prepares the tooth parts
 * that step reads and writes. The processor's constructor sets base flags and a module id, and it
 * declares the parts and construction parameters it reads and modifies. GetApplicableTeeth filters
 * the teeth by application settings, DLL flags and the jaw's treatment plan options, and lowers
 * the wizard priority once any ortho plan tooth has been moved. The static helpers copy
 * restorative, pontic or ortho plan models into OrthoPlanRestorative parts and copy them back, and
 * they copy existing gingiva into a VirtualGingivaDesignBase part, logging a session event for
 * what they create. FinalizeAction updates the planned tooth axes after the base step finishes,
 * and the Fipos subclass narrows the teeth further to ExoOrthoMode.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalHelperLib.Ortho;

namespace DentalProcessors
{
    public partial class OrthoVirtualSetupProcessor : IProcessor
    {
        /// <summary>
        /// If any assignment throws, the constructed flag stays false and the finally block
        /// disposes the base before the exception propagates. On success nothing is disposed.
        /// </summary>
        public OrthoVirtualSetupProcessor()
        {
            bool constructed = false;
            try
            {
                base.ControlTypeName = "DentalProcessorControls.Ortho.OrthoVirtualSetupProcessorControl";
                base.JawMovementAllowed = false;
                base.MultithreadAction = true;
                base.UndoActionStoreBackupForApplicableTeethOnly = false;
                // A subclass constructor runs after this one and may overwrite this value, as
                // OrthoVirtualSetupFiposServiceProcessor does.
                this.m_DongleModuleID = 36;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    base.Dispose(true);
                }
            }
        }

        #region Dispose

        /// <summary>
        /// On the disposing path, managed cleanup also runs the unmanaged cleanup. In both branches
        /// the finally block makes base.Dispose run even if this class's own cleanup throws.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            
            if (disposing)
            {
                try
                {
                    DisposeManagedResources();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    DisposeUnmanagedResources();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// Calls the unmanaged cleanup so that Dispose(true) covers both kinds of resource with a
        /// single call.
        /// </summary>
        private void DisposeManagedResources()
        {
            DisposeUnmanagedResources();
        }

        private void DisposeUnmanagedResources()
        {
            
        }

        #endregion

        public override void PrepareAction()
        {
            
            base.PrepareAction();
            
            
        }

        /// <summary>
        /// The base finalize runs first, and then the planned tooth axes of ApplicableTeeth are
        /// refreshed from their metadata through the instance overload.
        /// </summary>
        public override void FinalizeAction()
        {
            
            base.FinalizeAction();
            UpdateOrthoPlannedToothAxesFromMetaData();
        }

        /// <summary>
        /// The base filter runs first, and each later rule can only keep or empty its result. A
        /// rejection returns a new empty list, not null, while a null from the base is passed
        /// through unchanged.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> applicableTeethLocal = base.GetApplicableTeeth(tryTeeth, ref priority);

            if (applicableTeethLocal == null || applicableTeethLocal.Count == 0)
            {
                
                return applicableTeethLocal;
            }

            // Neither ortho mode nor its restorative variant is enabled, so no tooth qualifies.
            // GC.KeepAlive(this) keeps this instance reachable until the return.
            if ((!Config.ApplicationSettings.OrthoMode) && (!Config.ApplicationSettings.OrthoModeAllowForRestorative))
            {
                GC.KeepAlive(this);
                return new List<Tooth>(); //always but may be restricted later when ortho has been triggered                
            }
            
            if (applicableTeethLocal.Count == 0)
            {
                
                return applicableTeethLocal;
            }
            
            // A DLL-level switch must also allow virtual setup, otherwise no tooth qualifies.
            if (!DentalProcessorDLL.OrthoVirtualSetupAllowed)
            {
                GC.KeepAlive(this);
                return new List<Tooth>(); //always but may be restricted later when ortho has been triggered
            }


            //can only work with one jaw!!
            Jaw jaw = applicableTeethLocal[0].Jaw;
            
            // Outside wizard calculation, a jaw whose treatment plan options include the initial
            // situation but not the ortho plans is refused. This needs the setting not to be
            // false, and either the setting to be true or the jaw to already hold OrthoPlanModel
            // parts.
            if (!((this.CalculateApplicableTeethForWizard == true)) && ((Config.ApplicationSettings.OrthoVirtualToothSetupAllowInExpertModeWhenTreatmentPlanOptionsAreInitialOnly != false)) && (jaw.TreatmentPlanOptions != null) && ((jaw.TreatmentPlanOptions.InteractiveSessionIncludeOrthoPlans == false)) && ((jaw.TreatmentPlanOptions.InteractiveSessionIncludeInitialSituation == true)) && ((Config.ApplicationSettings.OrthoVirtualToothSetupAllowInExpertModeWhenTreatmentPlanOptionsAreInitialOnly == true) || (jaw.AllPartsOfTypes(ToothPartType.OrthoPlanModel).Count > 0)))
            {
                GC.KeepAlive(this);
                return new List<Tooth>(); //allowed during initial setup, dissalow now since it could have been blocked during setup
            }
            
            // This branch is only reached through OrthoModeAllowForRestorative, and there the
            // teeth stay applicable but with zero wizard priority.
            if (!Config.ApplicationSettings.OrthoMode)
            {
                
                priority = 0;
                
            }
            else if (priority > 0)
            {
                //if setup has been done for atleast one tooth, deactivate wizard (once triggered it will normaly stay triggered)
                bool p_atLeast1ToothHasBeenSetup = false;
                bool p_atLeast1ToothNotSetup_ButAtLeastOneToothWasSkipped = false;

                // A tooth without an OrthoPlanModel sets the second flag, and a tooth whose ortho
                // model reports moved sets the first flag.
                foreach (Tooth p in applicableTeethLocal)
                {
                    ToothPart orthoPart = p[ToothPartType.OrthoPlanModel];

                    if ((orthoPart == null))
                    {
                        p_atLeast1ToothNotSetup_ButAtLeastOneToothWasSkipped = true;
                    }
                    else if ((DataManager.HasOrthoToothBeenMoved(orthoPart) == true))
                    {
                        p_atLeast1ToothHasBeenSetup = true;
                    }
                }


                // Priority drops to 0 if any tooth has been moved. It is kept only when no tooth
                // moved and at least one lacks an OrthoPlanModel. Example: tooth A with no ortho
                // part and tooth B with an unmoved part keep the priority, while A and B both
                // having unmoved parts set it to 0.
                if (p_atLeast1ToothHasBeenSetup == true)
                {
                    priority = 0;
                    
                }
                else if (p_atLeast1ToothNotSetup_ButAtLeastOneToothWasSkipped == true)
                {
                    
                }
                else
                {
                    priority = 0;
                    
                }
            }
            
            GC.KeepAlive(this);
            return applicableTeethLocal;
        }

        /// <summary>
        /// Only the OrthoPlanModel is declared as directly modified. The parts this step can change
        /// as a consequence are listed separately in GetModifiedPartsIndiretly.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.OrthoPlanModel);
        }

        /// <summary>
        /// Virtual, so a subclass can widen or narrow the set of parts affected indirectly: tooth
        /// models, the gingiva designs and cutouts, and both OrthoPlanRestorative model types.
        /// </summary>
        public virtual ToothPartTypeCollection GetModifiedPartsIndiretly()
        {
            return new ToothPartTypeCollection(
                
                ToothPartType.DefaultToothModel,
                ToothPartType.DefaultToothModelBeforeSegmentation,
                
                ToothPartType.VirtualGingivaDesign,
                ToothPartType.VirtualGingivaDesignBase,

                ToothPartType.FilledGingivaModel,
                ToothPartType.ClipGingivaDesign,

                ToothPartType.TerminalGingivaDesign,
                ToothPartType.GingivaCuttoutLower,
                
                ToothPartType.GingivaCuttoutUpper,
                ToothPartType.OrthoPlanRestorativePonticModel,
               
                ToothPartType.OrthoPlanRestorativeModel            
                );            
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            // When ExoOrthoMode allows working without an ortho-segmented tooth, the unsegmented
            // default tooth model is also accepted as input.
            if ((Config.ApplicationSettings.ExoOrthoMode == true) && (Config.ApplicationSettings.ExoOrthoModeAllowWithoutOrthoSegmentedTooth == true))
            {
                var rez = new ToothPartTypeCollection(ToothPartType.OrthoPlanModel,
                    ToothPartType.DefaultToothModel,
                    ToothPartType.DefaultToothModelBeforeSegmentation);
                GC.KeepAlive(this);
                return rez;
            }
            else
            {
                var rez = new ToothPartTypeCollection(ToothPartType.OrthoPlanModel,
                   ToothPartType.DefaultToothModel);
                GC.KeepAlive(this);
                return rez; 
                
            }
        }

        /// <summary>
        /// Both jaws' smoothing-done flags and FinalProcessed are declared as changed by this step.
        /// </summary>
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection(ConstructionParam.VirtualToothSetup_SmoothingDone_Upper, ConstructionParam.VirtualToothSetup_SmoothingDone_Lower, ConstructionParam.FinalProcessed);
        }

        /// <summary>
        /// Delegates to the two-argument overload, with null as the second argument.
        /// </summary>
        public static ToothDisplacement GetToothDisplacement(Tooth t)
        {
            return GetToothDisplacement(t, null);
        }

        //Dictionary is Key=source, Value=created
        public static Dictionary<ToothPart, ToothPart> CreateOrthoPlanRestorativeToothModels(List<Tooth> teeth, bool? ForceForAllRestorativesDueToContinueWithOrtho, bool? copyFromOrthoPlanModelsInsteadOfFromRestos, bool? OrthoToInitialMode, [MarshalAs(UnmanagedType.U1)] bool overwriteAllExisting, AsyncOperationWatchDog wd)
        {
            // The result maps each source part to the part created from it, and it is empty, not
            // null, for null or empty input. Each tooth goes through two stages. The first builds
            // an OrthoPlanRestorative model from a restorative, pontic or ortho plan model, and
            // the second copies an ortho plan restorative model back to a RestorativeModel or
            // PonticModel.
            Dictionary<ToothPart, ToothPart> returnParts = new Dictionary<ToothPart, ToothPart>();

            if (teeth == null || teeth.Count == 0)
            {
                
                return returnParts;
            }
            
            // The jaw is taken from the first tooth only, so all teeth passed in are treated as
            // belonging to that jaw.
            Jaw jaw = teeth[0].Jaw;

            // When the caller leaves the force flag null and the setting is on, the flag follows
            // whether the user triggered the ortho workflow on this jaw. Otherwise it stays null
            // and is read as false below.
            if (ForceForAllRestorativesDueToContinueWithOrtho.HasValue == false)
            {
                if (Config.ApplicationSettings.OrthoRestorativeCreateOrthoModelsInWizardNext == true)
                {
                    ForceForAllRestorativesDueToContinueWithOrtho = jaw.OrthoWorkflowTriggeredByUser == true;
                }                
            }
                        
            // These name the boolean argument of AllPartsOfType: true selects the current plan and
            // false selects the initial plan.
            const bool CURRENTPLANONLY = true;
            const bool INITIALPLANONLY = false;

            List <ToothPart> allOrthoModels = jaw.AllPartsOfType(ToothPartType.OrthoPlanModel, CURRENTPLANONLY);
            List<ToothPart> allOrthoModels_Initial = jaw.AllPartsOfType(ToothPartType.OrthoPlanModel, INITIALPLANONLY);

            List<ToothPart> AllRestoModelPontics = jaw.AllPartsOfType(ToothPartTypeCollection.OrthoPlanRestorativeToothModels, CURRENTPLANONLY);
            List<ToothPart> AllRestoModelPontics_Initial = jaw.AllPartsOfType(ToothPartTypeCollection.OrthoPlanRestorativeToothModels, INITIALPLANONLY);

            // bUpper is true when OrthoPlanModel parts exist in the current plan, and bLower when
            // they exist in the initial plan.
            bool bUpper = allOrthoModels.Count > 0;
            bool bLower = allOrthoModels_Initial.Count > 0;

            // A null OrthoToInitialMode counts as true here, so existing ortho plan restorative
            // models in the matching plan also set the flags.
            if (OrthoToInitialMode.GetValueOrDefault(true) == true)
            {
                bUpper = bUpper || (AllRestoModelPontics.Count > 0);
                bLower = bLower || (AllRestoModelPontics_Initial.Count > 0);
            }

            // With no ortho plan parts found and no forcing, nothing is created and the empty map
            // is returned.
            if (bUpper == false && bLower == false && ((ForceForAllRestorativesDueToContinueWithOrtho.GetValueOrDefault(false)) == false))
            {
                //no need to generate ortho models
                return returnParts;
            }
            
            // Unless forced, this setting keeps each flag only if DataManager reports a moved
            // tooth in the matching model list.
            if (Config.ApplicationSettings.OrthoVirtualToothSetupGenerateOrthoPlanRestorativeToothModelsOnlyIfToothMoved == true && ((ForceForAllRestorativesDueToContinueWithOrtho.GetValueOrDefault(false)) == false))
            {
                //only materialise models for moved teeth
                if (bUpper == true)
                {
                    bUpper = (DentalHelperLib.Ortho.DataManager.HasOrthoToothBeenMoved(allOrthoModels) == true) && bUpper;
                }

                if (bLower == true)
                {
                    bLower = (DentalHelperLib.Ortho.DataManager.HasOrthoToothBeenMoved(allOrthoModels_Initial) == true) && bLower;
                }
            }


            // createdParts feeds the session log, and toothHandled records the teeth whose model
            // was generated from an OrthoPlanModel.
            List<ToothPart> createdParts = new List<ToothPart>();
            List<Tooth> toothHandled = new List<Tooth>();

            foreach (Tooth t in teeth)
            {
                // A tooth is processed only if it is upper with bUpper set, lower with bLower set,
                // or forcing is on.
                if (!((t.IsUpper == true) && (bUpper == true)) &&
                    !((t.IsLower == true) && (bLower == true)) &&
                    ((ForceForAllRestorativesDueToContinueWithOrtho.GetValueOrDefault(false)) == false))
                {
                    continue;
                }

                // Both flags are taken before any change, so the later stage decisions depend on
                // the tooth's state on entry.
                bool previousRestorativeMaterialisedOrthoPlan_Exists = (t.GetPartByType(ToothPartTypeCollection.OrthoPlanRestorativeToothModels) != null);
                bool previousRestorativeMaterialisedRestorativeHasChanged_Exists = (t.GetPartByType(ToothPartTypeCollection.RestorativeToothModelsBeforeAdaptation) != null);

                bool created = false;


                ToothPart normed = null;
                ToothPart restomodel = null;

                //create orthoplan retso model
                if (previousRestorativeMaterialisedOrthoPlan_Exists == false || (overwriteAllExisting == true))
                {
                    // Stage one runs only when OrthoToInitialMode is false or null.
                    if (!OrthoToInitialMode.GetValueOrDefault(false))
                    {
                        normed = null;

                        ToothPart orthoModel = t[ToothPartType.OrthoPlanModel];
                        if ((copyFromOrthoPlanModelsInsteadOfFromRestos.GetValueOrDefault(false) == true) && (orthoModel != null))
                        {
                            normed = orthoModel;
                        }

                        // The fallback order is RestorativeModel, then PonticModel, then the
                        // OrthoPlanModel. That last step is refused only when
                        // copyFromOrthoPlanModelsInsteadOfFromRestos is explicitly false. Example:
                        // with the flag null and a tooth holding only an OrthoPlanModel, the first
                        // check reads false and this one reads true, so the ortho model is used.
                        if (normed == null)
                        {
                            normed = t[ToothPartType.RestorativeModel];

                            if (normed == null)
                            {
                                normed = t[ToothPartType.PonticModel];

                                if (normed == null)
                                {
                                    if ((copyFromOrthoPlanModelsInsteadOfFromRestos.GetValueOrDefault(true) == true) && (orthoModel != null))
                                    {
                                        normed = orthoModel;
                                    }
                                }
                            }
                        }


                        if (normed != null)
                        {
                            // A pontic source produces the pontic variant and any other source
                            // produces the restorative variant.
                            ToothPartType tpt = (ToothPartTypeCollection.Pontics.Contains(normed.PartType) ? ToothPartType.OrthoPlanRestorativePonticModel : ToothPartType.OrthoPlanRestorativeModel);

                            ToothPart existing = t[tpt];

                            // The variant not chosen is removed, so the tooth keeps only the
                            // target type. The existing part of the target type was captured
                            // before this removal.
                            if (tpt != ToothPartType.OrthoPlanRestorativeModel)
                            {
                                t.RemovePartByType(ToothPartType.OrthoPlanRestorativeModel);
                            }

                            if (tpt != ToothPartType.OrthoPlanRestorativePonticModel)
                            {
                                t.RemovePartByType(ToothPartType.OrthoPlanRestorativePonticModel);
                            }



                            if (existing == null || (overwriteAllExisting == true))
                            {
                                ToothPart operatedRestomodel = null;

                                // An OrthoPlanModel source is first turned into a restorative
                                // model through segmentation. The result is detached if a part of
                                // the target type already belongs to a tooth, and attached
                                // otherwise unless it is already attached.
                                if (normed.PartType == ToothPartType.OrthoPlanModel)
                                {
                                    ToothPartType? toothpart = tpt;
                                    operatedRestomodel = MultiToothSegmentationProcessor.GenerateRestorativeToothModelFromSegmentedToothModel(t, normed, toothpart, true, false, null);

                                    if (operatedRestomodel != null)
                                    {
                                        if (existing != null && existing.Tooth != null)
                                        {
                                            t.RemovePart(operatedRestomodel);
                                        }
                                        else if (!t.IsPart(operatedRestomodel))
                                        {
                                            t.AddPart(operatedRestomodel);
                                        }

                                        toothHandled.Add(t);
                                    }

                                }

                                // The part that CreatePartCopyAsType leaves in operatedRestomodel
                                // is what gets recorded under the source part and logged.
                                CreatePartCopyAsType(tpt, normed, ref operatedRestomodel, ref existing, t);
                                created = true;

                                returnParts[normed] = operatedRestomodel;
                                createdParts.Add(operatedRestomodel);
                            }
                        }
                    }
                }


                // Stage two runs when no before-adaptation restorative exists, or when overwriting
                // and stage one created nothing for this tooth.
                if ((previousRestorativeMaterialisedRestorativeHasChanged_Exists == false || (overwriteAllExisting == true && created == false)))
                {
                    // This is the default for a null OrthoToInitialMode. It is true only if an
                    // ortho plan restorative model existed on entry and stage one did not create
                    // one. Example: overwrite is false and such a model exists, so stage one is
                    // skipped and this yields true.
                    bool orthoMode = (previousRestorativeMaterialisedOrthoPlan_Exists && !created);

                    if (OrthoToInitialMode.GetValueOrDefault(orthoMode))
                    {
                        ToothPart existing = null;

                        if (existing == null)
                        {
                            // The plain ortho plan restorative model is preferred over the pontic
                            // variant. A tooth with neither skips to the next tooth.
                            existing = t[ToothPartType.OrthoPlanRestorativeModel];

                            if (existing == null)
                            {
                                existing = t[ToothPartType.OrthoPlanRestorativePonticModel];

                                if (existing == null)
                                {

                                    continue;

                                }
                            }
                        }

                        // A pontic source maps back to PonticModel and any other source maps to
                        // RestorativeModel. The other type is then removed from the tooth, as in
                        // stage one.
                        ToothPartType tpt = (ToothPartTypeCollection.Pontics.Contains(existing.PartType) ? ToothPartType.PonticModel : ToothPartType.RestorativeModel);


                        ToothPart existing2 = t[tpt];

                        if (tpt != ToothPartType.RestorativeModel)
                        {
                            t.RemovePartByType(ToothPartType.RestorativeModel);
                        }

                        if (tpt != ToothPartType.PonticModel)
                        {
                            t.RemovePartByType(ToothPartType.PonticModel);
                        }

                        // The copy is made only if the target type is missing or overwriting is
                        // requested, and it is recorded under the ortho plan restorative source.
                        if (existing2 == null || (overwriteAllExisting == true))
                        {
                            ToothPart operatedRestomodel = null;

                            CreatePartCopyAsType(tpt, existing, ref operatedRestomodel, ref existing2, t);
                            returnParts[existing] = operatedRestomodel;

                            createdParts.Add(operatedRestomodel);
                        }

                    }
                }

            }

            // A session event is logged only when something was created. When any tooth's model
            // came from an OrthoPlanModel, the event names those teeth.
            if (createdParts.Count > 0)
            {
                if (toothHandled.Count > 0)
                {

                    string copiedFrom = ToothList.ToothNumbersForFileNames(toothHandled, true);

                    ErrorReporting.AddSessionEvent("CreateOrthoPlanRestorativeToothModelsGeneratedPartsFromOrthoPlan(" +ToothPart.GenerateSessionInfoConsolidatedStringForListOfToothParts(createdParts)+ ", CopiedFromOrthoPlanTeeth=" +copiedFrom+")");
                }
                else
                {
                    ErrorReporting.AddSessionEvent("CreateOrthoPlanRestorativeToothModelsGeneratedParts(" +ToothPart.GenerateSessionInfoConsolidatedStringForListOfToothParts(createdParts)+ ")");
                }
            }

            return returnParts;
        }

        /// <summary>
        /// Returns null, not an empty map, for null or empty input. The map's keys are source
        /// gingiva parts, so a gingiva shared by several teeth is copied only once.
        /// </summary>
        public static Dictionary<ToothPart, ToothPart> CreateVirtualGingivaDesignBaseForOrthoPlanAsCopyFromExistingGingiva(List<Tooth> teeth, [MarshalAs(UnmanagedType.U1)] bool forceRecreate)
        {            
            if (teeth == null || teeth.Count == 0)
            {
                return null;
            }

            Dictionary<ToothPart, ToothPart> returnValue = new Dictionary<ToothPart, ToothPart>();

            List<ToothPart> resultCreated = new List<ToothPart>();

            foreach (Tooth t in teeth)
            {
                // The source is chosen in this order: filled gingiva, then terminal gingiva, then
                // terminal gingiva before segmentation. A tooth with none of them is skipped.
                ToothPart gingivaPartOrg = t[ToothPartType.FilledGingivaModel];

                if ((gingivaPartOrg == null))
                {
                    gingivaPartOrg = t[ToothPartType.TerminalGingivaModel];
                    if ((gingivaPartOrg == null))
                    {
                        gingivaPartOrg = t[ToothPartType.TerminalGingivaModelBeforeSegmentation];

                        if ((gingivaPartOrg == null))
                        {
                            continue;
                        }
                    }
                }

                if ((gingivaPartOrg.TriangleCount == 0) || returnValue.ContainsKey(gingivaPartOrg))
                {
                    //does not have triangles or is shared and already created
                    continue;
                }


                // An existing base part with triangles is kept unless forceRecreate is set.
                // Otherwise it is removed and rebuilt.
                ToothPart actualPart = t[ToothPartType.VirtualGingivaDesignBase];

                if (actualPart != null)
                {
                    if ((actualPart.TriangleCount > 0) && (forceRecreate == false))
                    {
                        //nothing needs to be done
                        continue;
                    }
                    else
                    {
                        actualPart.RemovePart();
                    }
                }



                // PartType is assigned again after the full copy, so the final type does not
                // depend on what the copy transfers.
                ToothPart newPart = new ToothPart(ToothPartType.VirtualGingivaDesignBase, gingivaPartOrg.Scene);
                newPart.CopyMeshAndAllDataAndAllMetaDataAndRenderPropertiesFrom(gingivaPartOrg);
                newPart.PartType = ToothPartType.VirtualGingivaDesignBase;

                // The new part is attached to every tooth sharing the source gingiva, so those
                // teeth share one copy.
                foreach (Tooth t2 in gingivaPartOrg.Teeth)
                {
                    t2.AddPart(newPart);
                }




                newPart.IsAddedToViewer = true;
                newPart.SetColorAndOpacityByType();
                newPart.Visible = true;
                
                returnValue[gingivaPartOrg] = newPart;
                resultCreated.Add(newPart);
            }

            // This event is logged on every non-empty call, even when nothing was created.
            ErrorReporting.AddSessionEvent("CreateVirtualGingivaDesignBaseForOrthoPlanAsCopyFromExistingGingiva(" +ToothPart.GenerateSessionInfoConsolidatedStringForListOfToothParts(resultCreated)+ ")");


            return returnValue;
        }

        /// <summary>
        /// null means that the default is used depending on software modes
        /// </summary>        
        public virtual bool? GetAllowManualToothMovementByUser(List<Tooth> teeth)
        {
            // The base version ignores the teeth and returns the global setting unchanged,
            // including null.
            bool? forThisProcessor = Config.ApplicationSettings.OrthoAllowManualToothMovements;
            GC.KeepAlive(this);
            return forThisProcessor;
        }

        /// <summary>
        /// Static entry point that passes the given teeth straight to DataManager.
        /// </summary>
        public static void UpdateOrthoPlannedToothAxesFromMetaData(List<Tooth> fortTheseTeeth)
        {
            DentalHelperLib.Ortho.DataManager.UpdateOrthoPlannedToothAxesFromMetaData(fortTheseTeeth);
        }

        /// <summary>
        /// Applies the static update to this processor's ApplicableTeeth, and is called by
        /// FinalizeAction.
        /// </summary>
        public void UpdateOrthoPlannedToothAxesFromMetaData()
        {
            UpdateOrthoPlannedToothAxesFromMetaData(this.ApplicableTeeth);
            GC.KeepAlive(this);

        }

    }

    /// <summary>
    /// Variant of the setup processor that is usable only in ExoOrthoMode, with its own module id
    /// and its own rule for manual tooth movement.
    /// </summary>
    public class OrthoVirtualSetupFiposServiceProcessor : DentalProcessors.OrthoVirtualSetupProcessor
    {
        /// <summary>
        /// The base constructor has already run and set its flags, so this constructor only
        /// replaces the module id.
        /// </summary>
        public OrthoVirtualSetupFiposServiceProcessor()
        {
            bool constructed = false;
            try
            {
               this.m_DongleModuleID = 44;
               constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    base.Dispose(true);
                }
            }
        }

        #region Propeties

        /// <summary>
        /// The parent filter runs first, so every parent rule and any priority it set still apply.
        /// On top of that, this variant needs ExoOrthoMode and ExoOrthoSupported, and otherwise
        /// returns an empty list.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> applicableTeethLocal = base.GetApplicableTeeth(tryTeeth, ref priority);

            if (applicableTeethLocal == null || applicableTeethLocal.Count == 0)
            {
                return applicableTeethLocal;
            }


            if ((Config.ApplicationSettings.ExoOrthoMode == true && DentalProcessorDLL.ExoOrthoSupported))
            {
                //can only work with one jaw!!
                DentalData.Jaw jaw = applicableTeethLocal[0].Jaw;

                // This is the same initial-only treatment plan refusal as in the parent, applied
                // to the parent's result.
                if (!((this.CalculateApplicableTeethForWizard == true)) && ((Config.ApplicationSettings.OrthoVirtualToothSetupAllowInExpertModeWhenTreatmentPlanOptionsAreInitialOnly != false)) && (jaw.TreatmentPlanOptions != null) && ((jaw.TreatmentPlanOptions.InteractiveSessionIncludeOrthoPlans == false)) && ((jaw.TreatmentPlanOptions.InteractiveSessionIncludeInitialSituation == true)) && ((Config.ApplicationSettings.OrthoVirtualToothSetupAllowInExpertModeWhenTreatmentPlanOptionsAreInitialOnly == true) || (jaw.AllPartsOfTypes(ToothPartType.OrthoPlanModel).Count > 0)))
                {

                    GC.KeepAlive(this);
                    return new List<Tooth>(); //allowed during initial setup, dissalow now since it could have been blocked during setup

                }


                // If the user has not triggered the ortho workflow on this jaw and the setting
                // requires selecting the next step, the wizard priority is set to 0.
                if ((applicableTeethLocal[0].Jaw.OrthoWorkflowTriggeredByUser != true && Config.ApplicationSettings.ExoOrthoModeToothSetupInWizardRequireSelectNextStep))
                {

                    priority = 0;

                }
                else if (priority > 0)
                {
                    //if setup has been done for atleast one tooth, deactivate wizard (once triggered it will normaly stay triggered)
                    bool p_atLeast1ToothHasBeenSetup = false;
                    bool p_atLeast1ToothNotSetup_ButAtLeastOneToothWasSkipped = false;

                    // This is the parent's moved-tooth rule: any moved tooth sets priority to 0,
                    // and the priority is kept only if nothing moved and some tooth lacks an
                    // OrthoPlanModel.
                    foreach (Tooth p in applicableTeethLocal)
                    {
                        ToothPart orthoPart = p[ToothPartType.OrthoPlanModel];

                        if ((orthoPart == null))
                        {
                            p_atLeast1ToothNotSetup_ButAtLeastOneToothWasSkipped = true;
                        }
                        else if ((DataManager.HasOrthoToothBeenMoved(orthoPart) == true))
                        {
                            p_atLeast1ToothHasBeenSetup = true;
                        }
                    }


                    if (p_atLeast1ToothHasBeenSetup == true)
                    {
                        priority = 0;

                    }
                    else if (p_atLeast1ToothNotSetup_ButAtLeastOneToothWasSkipped == true)
                    {

                    }
                    else
                    {
                        priority = 0;

                    }
                }

                GC.KeepAlive(this);
                return applicableTeethLocal;
            }
            else
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }            
        }

        /// <summary>
        /// null means that the default is used depending on software modes
        /// </summary>        
        public override bool? GetAllowManualToothMovementByUser(List<Tooth> teeth)
        {


            bool? forThisProcessor;

            // This override never returns null. It returns true only when ExoOrthoMode, the Fipos
            // manual-movement setting and the DLL virtual setup flag all hold.
            if (Config.ApplicationSettings.ExoOrthoMode && Config.ApplicationSettings.ExoOrthoFiposProcessorAllowManualToothMovement && DentalProcessorDLL.OrthoVirtualSetupAllowed)
            {
                forThisProcessor = true;//default                    

            }
            else
            {
                forThisProcessor = false;
            }

            GC.KeepAlive(this);
            return forThisProcessor;

        }

        #endregion        
    }
}
