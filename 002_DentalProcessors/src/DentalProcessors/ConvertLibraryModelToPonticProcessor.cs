/*
 * Turns library tooth models into pontics. FinalizeAction goes through the Inlay input parts: it
 * backs up each one, bakes its transform into the mesh and closes the bottom hole, then retypes
 * the part as Pontic, and records an InvalidToothModel error when that fails. Two static helpers
 * work part by part. They compare the pontic status the part's type calls for with a guess taken
 * from its file name and mesh boundaries, then close or open the hole to match. The second helper
 * first retypes parts from the tooth's reconstruction and then calls the first.
 * DoNonInteractivePrepareAndFinalizeAction runs Prepare, Update and Finalize in that order and can
 * be cancelled through the WatchDog.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalProcessors
{
    /// <summary>
    /// Some CAD-systems provides a feature to copy tooth fragments as &quot;Separate objects&quot;. Using this feature, 
    /// a crown library file can e.g. contain a model of a brigde containing a pontic.
    /// 
    /// Pontics needs to be treaded according to this processor unless only if they are loaded 
    /// like single missing tooth libraries for use in existing bridges. Missing tooth libraries 
    /// are closed at the coronal surface before layout and are 
    /// not simulated correctly by this processor.
    /// </summary>
    public partial class ConvertLibraryModelToPonticProcessor : IProcessor, IProcessorNonInteractive, IProcessorNonInteractiveAskToDoIt
    {
        /// <summary>
        /// Sets the processor to run non-interactively, single-threaded, over several parts and
        /// without jaw movement.
        /// </summary>
        public ConvertLibraryModelToPonticProcessor()
          : base()
        {
          ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";
                ModifiesOnlyOnePart = false;
                MultithreadAction = false;
                JawMovementAllowed = false;
        }

        /// <summary>
        /// Only delegates to the base class; nothing is prepared here.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();
        }

        /// <summary>
        /// Takes only Inlay parts as input; FinalizeAction also checks for the Inlay type before
        /// changing a part.
        /// </summary>
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Inlay);
        }

        /// <summary>
        /// Lists the cementation parameter as modified because FinalizeAction may set it to 1 on
        /// the owning tooth.
        /// </summary>
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection(ConstructionParam.PrecalculationNotRespectiveToAbutmentCementation);
        }

        /// <summary>
        /// Both types are listed because FinalizeAction turns Inlay parts into Pontic parts.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Inlay, ToothPartType.Pontic);
        }

        /// <summary>
        /// Returning null means no reconstruction type is required.
        /// </summary>
        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
          return null;
        }

        /// <summary>
        /// Teeth with an inlay reconstruction are excluded from this processor.
        /// </summary>
        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return ReconstructionTypeCollection.Inlays;
        }



        /// <summary>
        /// Handles ToothPart.IsPontic and close of holes in meshes.
        /// 
        /// Could be made &quot;private&quot; but it is important to debug and thus keeping it public
        /// </summary>
        public static List<KeyValuePair<ToothPart, bool?>> AutoOpenOrCloseHoleForPonticOrAnatomicCrownToMatchCurrentPartType(Tooth t, IProcessor processorOrNullptr)
        {
            // A null tooth yields null, not an empty list, so callers must check for both.
            if (t == null)
                return null;

            // One entry per matched part. The value is the close or open result, or null when
            // nothing was changed or the change failed.
            var res = new List<KeyValuePair<ToothPart, bool?>>();
            foreach (ToothPart tp in t.GetAllPartsByType(new ToothPartTypeCollection(ToothPartType.Inlay, ToothPartType.OpaqueLayer, ToothPartType.Pontic, ToothPartType.Coping, ToothPartType.CrownCore)))
            {
                /*
                * if the part does not have the correct "completeness" if used as it currently is tagged->
                * close or open the mesh accordingly.
                * */
                var jaw = t.Jaw;
                // A null override lets the part's current type decide between closing and opening.
                bool? bresult = AutoOpenOrCloseHoleForPonticOrAnatomicCrownToMatchCurrentPartType(t, tp, null, jaw, processorOrNullptr);
                KeyValuePair<ToothPart, bool?> partResult = new KeyValuePair<ToothPart,bool?>(tp, bresult);
                res.Add(partResult);
            }

            return res;
        }

        /// <summary>
        /// Returns null when the part is null or empty, when the mesh already matches its type, or
        /// when an exception is caught. Otherwise it returns the close or open result.
        /// </summary>
        public static bool? AutoOpenOrCloseHoleForPonticOrAnatomicCrownToMatchCurrentPartType(Tooth t, ToothPart tp, bool? overrideIsPonticPartTypeDetection, Jaw jawToTryToTranslatePathInLibDirOfOldSceneToCurrentInstallationUsingThisJaw, IProcessor processorOrNullptr)
        {
            if (tp == null)
                return null;

            try
            {
                if (tp.TriangleCount <= 0)
                    return null;

                /*
                * if the part does not have the correct "completeness" if used as it currently is tagged->
                * close or open the mesh accordingly.
                * */
                if (t == null)
                    t = tp.Tooth;
                // The jaw used for the file-name lookup comes from the argument first, then the
                // tooth, then the part itself.
                if (jawToTryToTranslatePathInLibDirOfOldSceneToCurrentInstallationUsingThisJaw == null && t != null)
                    jawToTryToTranslatePathInLibDirOfOldSceneToCurrentInstallationUsingThisJaw = t.Jaw;
                string tpFilename = tp.FileName;


                if (jawToTryToTranslatePathInLibDirOfOldSceneToCurrentInstallationUsingThisJaw == null)
                    jawToTryToTranslatePathInLibDirOfOldSceneToCurrentInstallationUsingThisJaw = tp.Jaw;

                ToothPartType tpType = tp.PartType;

                // Carefull: LoadToothmodelProcessor.IsPonticOrToothLibraryFileNameGuesswork will guess the type from the name. Within Dental CAD the pontic will get 
                // a filename before getting its type so the guesswork sometimes work incorrect at loading old orders, but luckily only
                // when the type is changed in a less constructive direction (Pontic->Inlay or Pontic->Copping.
                bool correctPontic = false;
                // An override takes priority over the part type; the retyping helper passes one
                // only when it has just changed the type.
                if (overrideIsPonticPartTypeDetection != null)
                    correctPontic = overrideIsPonticPartTypeDetection.Value;
                else
                    correctPontic = ToothPartTypeCollection.Pontics.Contains(tpType);

                // true means the file looks like a closed pontic, false like an open tooth model,
                // and null means it is unknown.
                bool? guess = LoadToothmodelProcessor.IsPonticOrToothLibraryFileNameGuesswork(tpFilename, jawToTryToTranslatePathInLibDirOfOldSceneToCurrentInstallationUsingThisJaw);


                // Files with insignificant boundaries is currently counted as pontics also.
                List<MeshWay> BoundariesWithMorethan5mm = MeshWay.GetAllBoundaries(tp, true);
                // The mesh boundaries override the file-name guess. No boundary means a closed
                // mesh, so the guess is true. Exactly one boundary longer than 5 means an open
                // mesh, so the guess is false; a single boundary of length 12 gives false. Several
                // boundaries, or one of length 5 or less, keep the name guess.
                if (BoundariesWithMorethan5mm != null)
                {
                  if (BoundariesWithMorethan5mm.Count == 0)
                    guess = true;
                  else if (BoundariesWithMorethan5mm.Count == 1 && BoundariesWithMorethan5mm[0].EuclideanLength > 5)
                    guess = false;
                }

                
                // A pontic-typed part whose mesh is not known to be closed (guess false or null)
                // gets its bottom closed.
                if (correctPontic && !guess.GetValueOrDefault(false))
                {
                    if (processorOrNullptr != null)
                    {
                        // The backup is stored before the mesh changes so undo can restore the
                        // part; this only happens when a processor is given.
                        processorOrNullptr.UndoActionStoreBackupForAdditionalPartInExistingToothBackup(t, tp, false);
                        tp.SetProcessorsUsed(processorOrNullptr.GetType());
                    }


                    bool? bres = CloseHoleForPonticBottom(tp);

                    // The colour is reset to match the type whether or not the close succeeded.
                    tp.SetColorAndOpacityByType();
                    if ((bool)bres)
                    {
                        DentalConfig.ErrorReporting.AddSessionEvent("AutoOpenOrCloseHoleForPonticOrAnatomicCrownToMatchCurrentPartTypeDoneClosing(" + tp.Name + ")");

                        // Records this processor as used so later steps treat the part as already
                        // closed, even when another processor triggered the close.
                        tp.SetProcessorsUsed(typeof(ConvertLibraryModelToPonticProcessor)); // the pontic processor will handle the closes even though we did it 
                    }
                    return bres;
                }
                else if (!correctPontic)
                {
                    // A non-pontic part whose guess is true or null is treated as closed and gets
                    // opened. Together with the branch above, a null guess always leads to a mesh
                    // change. A pontic with guess true, or a non-pontic with guess false, falls
                    // through and returns null.
                    if (guess.GetValueOrDefault(true))
                    {
                        if (processorOrNullptr != null)
                        {
                            processorOrNullptr.UndoActionStoreBackupForAdditionalPartInExistingToothBackup(t, tp, false);
                            tp.SetProcessorsUsed(processorOrNullptr.GetType());
                        }


                        bool? bres = OpenHoleForPonticToAnatomicCrown(tp);
                        if ((bool)bres)
                        {
                            DentalConfig.ErrorReporting.AddSessionEvent("AutoOpenOrCloseHoleForPonticOrAnatomicCrownToMatchCurrentPartTypeDoneOpening(" + tp.Name + ")");

                            // Removes this processor from the part's used list, since the mesh is
                            // open again.
                            tp.ClearProcessorsUsed(typeof(ConvertLibraryModelToPonticProcessor)); // the pontic processor will handle opening of pontics
                            // eventhough we did it 

                        }

                        tp.SetColorAndOpacityByType();
                        return bres;
                    }
                }
            }
            catch (Exception e)
            {
                // Logs the part name and reports the wrapped exception without rethrowing, so the
                // method returns null.
                DentalConfig.ErrorReporting.AddSessionEvent("AutoOpenOrCloseHoleForPonticOrAnatomicCrownToMatchCurrentPartType(" + tp.Name + ")");
                DentalConfig.ErrorReporting.HandleException(new Exception("AutoOpenOrCloseHoleForPonticOrAnatomicCrownToMatchCurrentPartTypeCrash", e), false);
            }
            return null;
        }

        /// <summary>
        /// Retypes parts to match whether the tooth is a pontic according to
        /// LoadToothmodelProcessor.IsPontic, then opens or closes each mesh. For pontic teeth,
        /// Inlay and OpaqueLayer become Pontic and Coping becomes CrownCore. For other teeth,
        /// Pontic becomes Inlay and CrownCore becomes Coping.
        /// </summary>
        public static List<KeyValuePair<ToothPart, bool?>> AutoChangePartTypeAndOpenOrCloseHoleForPonticOrAnatomicCrownToMatchLoadToothLibraryStandardBehavior(Tooth t, IProcessor processorOrNullptr)
        {
          if (t == null)
            return null;

          var res = new List<KeyValuePair<ToothPart, bool?>>();
          foreach (ToothPart tp in t.GetAllPartsByType(new ToothPartTypeCollection(ToothPartType.Inlay, ToothPartType.OpaqueLayer, ToothPartType.Pontic, ToothPartType.Coping, ToothPartType.CrownCore)))
          {
            // Stays null when the type is not changed, so the part's existing type decides in the
            // helper.
            bool? pontic = null;
            if (LoadToothmodelProcessor.IsPontic(t, true))
            {
              if (tp.PartType == ToothPartType.Inlay || tp.PartType == ToothPartType.OpaqueLayer)
              {
                // The event is logged before the type changes, along with the tooth number and
                // reconstruction type.
                DentalConfig.ErrorReporting.AddSessionEvent("ConvertLibraryModelToPonticForReconstructionType(Tooth=" + t.ToothNumber + ", RecoType=" + t.ReconstructionType + ")");
                tp.PartType = ToothPartType.Pontic;
                pontic = true;
              }
              else if (tp.PartType == ToothPartType.Coping)
              {
                DentalConfig.ErrorReporting.AddSessionEvent("ConvertLibraryModelToPonticForReconstructionTypeReduced(Tooth=" + t.ToothNumber + ", RecoType=" + t.ReconstructionType + ")");
                tp.PartType = ToothPartType.CrownCore;
                pontic = true;
              }

            }
            else
            {
              if (tp.PartType == ToothPartType.Pontic)
              {
                DentalConfig.ErrorReporting.AddSessionEvent("ConvertPonticToLibraryModelForReconstructionType(Tooth=" + t.ToothNumber + ", RecoType=" + t.ReconstructionType + ")");
                tp.PartType = ToothPartType.Inlay;
                pontic = false;
              }
              else if (tp.PartType == ToothPartType.CrownCore)
              {
                DentalConfig.ErrorReporting.AddSessionEvent("ConvertPonticToCopingForReconstructionTypeReduced(Tooth=" + t.ToothNumber + ", RecoType=" + t.ReconstructionType + ")");
                tp.PartType = ToothPartType.Coping;
                pontic = false;
              }
            }
            var jaw = t.Jaw;
            // Passes the retyping decision as the override so the helper does not need to
            // re-derive pontic status from the new type.
            var partResult = AutoOpenOrCloseHoleForPonticOrAnatomicCrownToMatchCurrentPartType(t, tp, pontic, jaw, processorOrNullptr);
            var partResultEntry = new KeyValuePair<ToothPart, bool?>(tp, partResult);
            res.Add(partResultEntry);
          }

          return res;
        }




        public override void FinalizeAction()
        {
            // Without a set watchdog a fresh one is used; it is never cancelled from outside.
            AsyncOperationWatchDog watchdog = _watchDog ?? new AsyncOperationWatchDog();

            // Clears earlier errors so only this run's invalid models are reported.
            ProcessorExceptionReset();
            var allparts = GetAllPartsForInput(false);
            foreach (ToothPart tp in allparts)
            {
                // Only Inlay parts are changed; parts already typed as Pontic are left as they
                // are.
                if (tp.PartType == ToothPartType.Inlay)
                {
                    // The backup is taken before the transform is baked into the mesh, so undo
                    // restores the untransformed part.
                    UndoActionStoreBackup(tp.Tooth, false);
                    tp.ApplyTransformationToMesh();
                    // Cancellation is checked after the current part is backed up and transformed.
                    // The throw sits outside the try, so it leaves FinalizeAction, and earlier
                    // parts keep their changes.
                    if (watchdog.CancellationPending)
                    {
                        throw new UserBreakException();
                    }
                    try
                    {
                        bool? t = CloseHoleForPonticBottom(tp);
                        // A false or null result means the model could not be closed and is
                        // reported as invalid.
                        if (t.GetValueOrDefault(false))
                        {
                            tp.SetProcessorsUsed(this.GetType());
                            tp.PartType = ToothPartType.Pontic; // We want inlay types for landmark preparation, but want pontic 
                                                                // in existing teeth (they can use landmark preparation also)
                            Tooth ownerTooth = tp.Tooth;
                            double cemCement = ownerTooth.GetConstructionParam(ConstructionParam.PrecalculationNotRespectiveToAbutmentCementation, false);
                            // NaN, 0 and -1 count as unset and are replaced by 1; a value such as
                            // 0.5 is kept.
                            if (double.IsNaN(cemCement) || cemCement == 0 || cemCement == -1)
                                ownerTooth.SetConstructionParam(ConstructionParam.PrecalculationNotRespectiveToAbutmentCementation, 1);
                        }
                        else
                        {
                            // The part keeps its Inlay type when closing fails.
                            ProcessorException.AddError("InvalidToothModel", tp.Tooth);
                        }
                    }
                    catch (Exception e)
                    {
                        // The exception is reported without rethrowing, so the loop goes on with
                        // the next part.
                        DentalConfig.ErrorReporting.HandleException(e, false);
                        ProcessorException.AddError("InvalidToothModel", tp.Tooth);
                    }
                }
            }
        }
        /// <summary>
        /// Runs the three stages in fixed order, each on the results of the one before.
        /// </summary>
        public virtual void DoNonInteractivePrepareAndFinalizeAction()
        {
            PrepareAction();
            UpdateAction();
            FinalizeAction();
        }

        /// <summary>
        /// The public field and the WatchDog property share the same storage. It is read in
        /// FinalizeAction, so it must be set before that call for cancellation to work.
        /// </summary>
        public AsyncOperationWatchDog _watchDog;
        public virtual AsyncOperationWatchDog WatchDog
        {
            get { return _watchDog; }
            set { _watchDog = value; }
        }
        /// <summary>
        /// Returns a constant key for the IProcessorNonInteractiveAskToDoIt interface.
        /// </summary>
        public virtual string IProcessorNonInteractiveAskToDoItKeyword
        {
            get
            {
                return "ConvertLibraryModelToPonticProcessorSureQuestion";
            }
        }
    }
}
