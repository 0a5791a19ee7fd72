/*
 * Places implant and abutment parts on implant-supported model teeth through a prepare,
 * asynchronous work and finalize sequence. PrepareBeforeAsync takes the shared implant library and
 * clears earlier implant output from the applicable teeth. It then prepares the action and hides
 * restorations and related parts. GetApplicableTeeth keeps only teeth with an implant type and the
 * matching Restoration or PreconditionedAbutment part. FinalizeAfterAsync and GetForbiddenParts
 * run dongle checks for modules 18 and 2 first. After failed implant loading, a dialog offers
 * ignore, download or cancel, and the static Reset overloads take Implant and Abutment parts and
 * the processor marks off again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalData;
using DentalHelperLib;
using DentalBaseDotNet;
using DentalConfig;
using System.Windows;
using System.Security.Cryptography;
using DentalNesting;

namespace DentalProcessors
{
    public class ModelImplantProcessor : IProcessor, IProcessorNonInteractiveWithNonAsyncCode, IProcessorDownloadLibraries
    {
        /// <summary>
        /// Set when the user picks the download option in the failed-loading dialog; it is exposed
        /// through the IProcessorDownloadLibraries members.
        /// </summary>
        bool m_downloadNowRequested;
        AsyncOperationWatchDog m_watchDog;

        /// <summary>
        /// Stays null until PrepareBeforeAsync assigns the shared ModelImplantLibrary instance.
        /// </summary>
        ModelImplantLibrary m_modelImplantlib;
        /// <summary>
        /// Tooth numbers and library keywords for implants that failed to load; FinalizeAfterAsync
        /// builds its warning dialog from them and shows it only when the tooth list is not empty.
        /// </summary>
        List<int> m_teethWithFailedImplantLoading;
        HashSet<string> m_missingImplantKeywords;
        


        public ModelImplantProcessor()
        {
            // If a setting throws before the flag becomes true, the finally block disposes the
            // partly built processor; jaw movement is switched off and the action runs
            // single-threaded.
            bool deallocationAndReleaseFailed = false;
            try
            {
                this.m_DongleModuleID = 18;
                this.m_modelImplantlib = null;

                m_teethWithFailedImplantLoading = new List<int>();
                m_missingImplantKeywords = new HashSet<string>();

              
                this.MultithreadAction = false;
                this.ControlTypeName = "DentalProcessorControls.NonInteractiveWithModelAlignmentWarningProcessorControl";
                this.JawMovementAllowed = false;
                deallocationAndReleaseFailed = true;
            }
            finally
            {
                if (!deallocationAndReleaseFailed)
                {
                    this.Dispose(true);
                }
            }
        

        }

        public override DentalData.ToothPartTypeCollection GetInputParts()
        {
            // Restorations are the input for ordinary implant teeth, and preconditioned abutments
            // are the input for abutment-on-stump teeth, matching GetApplicableTeeth.
            ToothPartTypeCollection returnValue = new ToothPartTypeCollection(ToothPartType.Restoration, ToothPartType.PreconditionedAbutment);
            GC.KeepAlive(this);
            return returnValue;
        }

        public override DentalData.ToothPartTypeCollection GetModifiedParts()
        {
            // These are the two part types that every Reset overload removes again.
            ToothPartTypeCollection returnValue = new ToothPartTypeCollection(ToothPartType.Implant, ToothPartType.Abutment);
            GC.KeepAlive(this);
            return returnValue;
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Two checks run in turn: module 18 is tracked by Module1.rto and module 2 by
            // Module1.rtn. At 0 a field is set to 1 and its check runs once; success moves it to
            // 2, and failure leaves it at 1, calls Module1.anit and forbids all part types. A
            // field left at 1 forbids everything on later calls without checking again, and only
            // when both fields reach 2 is an empty collection returned.
            if (Module1.rto == 0)
            {
                Module1.rto = 1;
                if (!Module1.DongleActivatorCheckSyncT(18, 0))
                {
                    Module1.anit();
                    ToothPartTypeCollection returnValue = ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return returnValue;
                }

                Module1.rto = 2;
            }
            else if (Module1.rto == 1)
            {
                ToothPartTypeCollection returnValue = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return returnValue;
            }


            if (Module1.rtn == 0)
            {
                Module1.rtn = 1;
                if (!Module1.DongleActivatorCheckSyncT(2, 0))
                {
                    Module1.anit();
                    ToothPartTypeCollection returnValue = ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return returnValue;
                }

                Module1.rtn = 2;
            }
            else if (Module1.rtn == 1)
            {
                ToothPartTypeCollection returnValue = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return returnValue;
            }

            GC.KeepAlive(this);
            return new ToothPartTypeCollection();
        }

        protected override void Dispose(bool disposing)
        {
            // Both branches call ReleaseResources and then base Dispose with the same flag, with a
            // finally block so the base still runs if the first call throws.
            if (disposing)
            {
                try
                {
                    this.DisposeManagedResources();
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
                    this.ReleaseResources();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        private void DisposeManagedResources()
        {
            this.ReleaseResources();
        }

        private void ReleaseResources()
        {
        }

        #region IProcessorDownloadLibraries
        public virtual bool DownloadNowRequested
        {
            get { return m_downloadNowRequested; }
            set { m_downloadNowRequested = value; }
        }

        public virtual string DownloadURL
        {
            get
            {
                // Read from the application settings each time the property is used.
                string returnValue = Config.ApplicationSettings.AbutmentMatchingDownloadURL;
                GC.KeepAlive(this);
                return returnValue;
            }
        }

        public virtual string DownloadDescriptionKeyword
        {
            get { return "ImplantLibraryForCAD"; }
        }

        public virtual AsyncOperationWatchDog WatchDog
        {
            get { return m_watchDog; }
            set { m_watchDog = value; }
        }
        #endregion

        /// <summary>
        /// The library is taken, and earlier Implant and Abutment parts and ModelImplantProcessor
        /// marks are removed, before PrepareAction, so preparing starts without old implant output.
        /// Hiding the parts and turning off multithreading come last, and the method always returns
        /// true.
        /// </summary>
        public virtual bool PrepareBeforeAsync()
        {
            
            m_modelImplantlib = ModelImplantLibrary.SingleInstance;

            Reset(this.ApplicableTeeth);
          

            this.PrepareAction();

            
            this.UndoActionStoreExtraProcessorsAppliedOfPartsInTeethThatAreNotModifiedParts();
            this.HideParts();

            this.MultithreadAction = false;

            return true;
        }


        /// <summary>
        /// Null or empty input comes back unchanged, and a jaw without settings or without implant
        /// support gives an empty list; only the first tooth's jaw settings are checked.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            if (tryTeeth != null && tryTeeth.Count != 0)
            {
                ModelBuilderSettings modelBuilderSettings;
                modelBuilderSettings = tryTeeth[0].Jaw.ModelBuilderSettings;
                if (modelBuilderSettings != null && modelBuilderSettings.ModelType.ImplantSupport)
                {
                    IEnumerator<Tooth> enumerator;
                    List<Tooth> teeth;
                    teeth = base.GetApplicableTeeth(tryTeeth, ref priority);
                    List<Tooth> returnValue = new List<Tooth>();
                    enumerator = teeth.GetEnumerator();
                    if (enumerator.MoveNext())
                    {
                        do
                        {
                            Tooth tooth;
                            ToothPartType toothPartType;
                            tooth = enumerator.Current;
                            // Teeth with no implant or with Straumann16Dip are skipped. An
                            // AbutmentOnStumpTooth is kept only if it has a PreconditionedAbutment
                            // part, and any other implant type only if it has a Restoration part.
                            if (tooth.ImplantType != ImplantType.None && tooth.ImplantType != ImplantType.Straumann16Dip)
                            {
                                if (tooth.ImplantType == ImplantType.AbutmentOnStumpTooth)
                                {
                                    toothPartType = ToothPartType.PreconditionedAbutment;
                                }
                                else
                                {
                                    toothPartType = ToothPartType.Restoration;
                                }
                                if (tooth[toothPartType] != null)
                                {
                                    returnValue.Add(tooth);
                                }
                            }
                        }
                        while (enumerator.MoveNext());
                    }
                    // Once lab analog data exists on the settings, the caller's priority is
                    // overwritten with 0.
                    if (modelBuilderSettings.LabAnalogs != null)
                    {
                        priority = 0;
                    }
                    GC.KeepAlive(this);
                    return returnValue;
                }
                GC.KeepAlive(this);
                return new List<Tooth>();
            }
            GC.KeepAlive(this);
            return tryTeeth;
        }

        public virtual bool FinalizeAfterAsync()
        {
            // A failed check for module 18 or module 2 calls Module1.anit and returns true without
            // finalizing anything.
            if (!Module1.DongleActivatorCheckSyncT(18, 0))
            {
                Module1.anit();
                GC.KeepAlive(this);
                return true;
            }

            if (!Module1.DongleActivatorCheckSyncT(2, 0))
            {
                Module1.anit();
                GC.KeepAlive(this);
                return true;
            }

            ModelBuilderSettings mbs = this.GetJaw().ModelBuilderSettings;

            // When the settings have no lab analog list yet, an empty one is created before
            // FinalizeAction. The flag records whether the prototype warning may follow, and it is
            // false when ModelCreatorHidePrototypeWarningImplants is set.
            bool establisedClientSideLabAnalogLists = false;
            if (mbs.LabAnalogs == null)
            {
                mbs.LabAnalogs = new List<ModelBuilderSettings.LabAnalogInfo>();
                establisedClientSideLabAnalogLists = !Config.ApplicationSettings.ModelCreatorHidePrototypeWarningImplants;
            }


            this.FinalizeAction();

            // The failed-loading dialog takes precedence, so the prototype warning is considered
            // only when no tooth is listed here.
            if (m_teethWithFailedImplantLoading.Count > 0)
            {
                string tooths = "";
                // Builds a comma-separated list, so two failed teeth give "A, B" with each number
                // converted by I18nProvider.GetToothNumberForDisplay; each missing keyword then
                // adds one formatted item line.
                foreach (int nr in m_teethWithFailedImplantLoading)
                {
                    if (!String.IsNullOrEmpty(tooths))
                    {
                        tooths += ", ";
                    }
                    tooths += I18nProvider.GetToothNumberForDisplay(nr);
                }

                string missingImplants = "";
                foreach (string keyword in m_missingImplantKeywords)
                {
                    missingImplants += ConfigBase.Translation.StringFormat("ModelImplantProcessor.WarningFailedLoad.Item", keyword);
                }

                var data = new List<MultiMessageBoxItemData>
                {
                    new MultiMessageBoxItemData(ConfigBase.Translation["NoCompatibleLabAnalog.Ignore"], ConfigBase.Translation["NoCompatibleLabAnalog.Ignore.Description"], ConfigBase.Icon["ModelImplantProcessor.Warning.Icon"]),
                    new MultiMessageBoxItemData(ConfigBase.Translation["LibraryFavoritesControl.DownloadMore"], ConfigBase.Translation["LibraryFavoritesControl.DownloadMore.RestartRequired"], ConfigBase.Icon["DownloadIcon"]),
                    new MultiMessageBoxItemData("Cancel", null, ConfigBase.Icon["ModelImplantProcessor.Cancel.Icon"])
                };

                string warningMessage = ConfigBase.Translation.StringFormat("ModelImplantProcessor.WarningFailedLoad.Body", tooths, missingImplants);

                // The returned index follows the order of the three items in data: 0 ignore, 1
                // download, 2 cancel.
                int res = MultiMessageBox.Show(ConfigBase.Translation["ModelImplantProcessor.WarningFailedLoad.Title"], warningMessage, null, data);

                // Ignore, or any other index, falls through to return true. Download sets
                // DownloadNowRequested and cancel resets the whole jaw, and both return false.
                switch (res)
                {
                    case 0: // ignore this
                        break;
                    case 1: // download libraries
                        this.DownloadNowRequested = true;
                        GC.KeepAlive(this);
                        return false;
                    case 2: // cancel
                        this.Reset();
                        GC.KeepAlive(this);
                        return false;
                }
            }
            // throw only an exception if there is something and the warning is to be shown
            else if (establisedClientSideLabAnalogLists && !ToothProcessorException.ShowPrototypeWarningMessage("ModelImplantProcessor.Description", true))
            {
                // Reached only when this call created the lab analog list, the warning is allowed,
                // and ShowPrototypeWarningMessage returns false.
                throw ProcessorException;
            }
            return true;
        }


        public override void UndoAction()
        {
            // After the base undo, the lab analog list is set back to null. The next
            // FinalizeAfterAsync then creates it again and may show the prototype warning, and
            // until then GetApplicableTeeth leaves the caller's priority unchanged.
            base.UndoAction();
            ModelBuilderSettings mbs = this.GetJaw().ModelBuilderSettings;
            if (mbs != null)
            {
                mbs.LabAnalogs = null;
            }
            GC.KeepAlive(this);
        }

        public virtual void DoNonInteractivePrepareAndFinalizeAction()
        {
        }


        public override bool? GetAutoAcceptOnWizardClose()
        {
            // The nullable result is always false here, never null.
            return false;
        }


        public static ToothPartTypeCollection ToothPartTypesToHide()
        {
            // Seven part types, which HideParts makes invisible; a new collection is built on
            // every call.
            return new ToothPartTypeCollection(ToothPartType.Restoration, ToothPartType.Implant, ToothPartType.Abutment, ToothPartType.Antagonist, ToothPartType.OpposingJawPart, ToothPartType.PositiveModelTeethForVisuals, ToothPartType.AbutmentScanbody);
        }

       

        public void HideParts()
        {
            Jaw jaw = this.GetJaw();
            ToothPartTypeCollection ttList = ModelImplantProcessor.ToothPartTypesToHide();

            // Every part of the jaw whose type is in that collection gets Visible set to false;
            // nothing in this class makes them visible again.
            using (var enumerator = jaw.AllPartsOfTypes(ttList).GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    enumerator.Current.Visible = false;
                }
            }
            GC.KeepAlive(this);
        }

        public static bool DoneOnTooth(Tooth t)
        {
            // Teeth on jaws without settings or without implant support, and implant types in
            // IgnoreInModelImplantProcessor, count as true. Otherwise the PreconditionedAbutment
            // part (for an abutment on stump) or the Restoration part must report
            // ModelImplantProcessor through GetProcessorsUsed, and a missing part gives false.
            bool returnValue;
            if (t.Jaw.ModelBuilderSettings != null && t.Jaw.ModelBuilderSettings.ModelType.ImplantSupport)
            {
                ImplantTypeCollection implantTypesToIgnore = ImplantTypeCollection.IgnoreInModelImplantProcessor;
                ToothPartType toothtype;
                ImplantType impType = t.ImplantType;
                if (implantTypesToIgnore.Contains(impType))
                {
                    returnValue = true;
                }
                else
                {
                    if (t.ImplantType == ImplantType.AbutmentOnStumpTooth)
                    {
                        toothtype = ToothPartType.PreconditionedAbutment;
                    }
                    else
                    {
                        toothtype = ToothPartType.Restoration;
                    }
                    ToothPart restoration = t.GetPartByType(toothtype);
                    if (restoration != null)
                    {
                        returnValue = restoration.GetProcessorsUsed(typeof(ModelImplantProcessor));
                    }
                    else
                    {
                        returnValue = false;
                    }
                }
            }
            else
            {
                returnValue = true;
            }
            GC.KeepAlive(typeof(ModelImplantProcessor));
            return returnValue;
        }

        public static bool RequiredGingivaShapePartsPresent(Tooth t)
        {
            // Uses the same gating as DoneOnTooth but looks for gingiva-shape parts:
            // PreconditionedAbutment for an abutment on stump, otherwise
            // PreconditionedGingivaSingle when t.PreconditionedGingiva is set and
            // PreparedSingleGingiva when it is not. One part of that type is enough for true.
            bool returnValue;
            if (t.Jaw.ModelBuilderSettings != null && t.Jaw.ModelBuilderSettings.ModelType.ImplantSupport)
            {
                ImplantTypeCollection implantTypesToIgnore = ImplantTypeCollection.IgnoreInModelImplantProcessor;
                ToothPartType gingivaTooths;
                ImplantType impType = t.ImplantType;
                if (implantTypesToIgnore.Contains(impType))
                {
                    returnValue = true;
                }
                else
                {
                    if (t.ImplantType == ImplantType.AbutmentOnStumpTooth)
                    {
                        gingivaTooths = ToothPartType.PreconditionedAbutment;
                    }
                    else
                    {
                        ToothPartType prepSingleGingiva;
                        if (t.PreconditionedGingiva)
                        {
                            prepSingleGingiva = ToothPartType.PreconditionedGingivaSingle;
                        }
                        else
                        {
                            prepSingleGingiva = ToothPartType.PreparedSingleGingiva;
                        }
                        gingivaTooths = prepSingleGingiva;
                    }
                    if (t.GetAllPartsByType(gingivaTooths).Count > 0)
                    {
                        returnValue = true;
                    }
                    else
                    {
                        returnValue = false;
                    }
                }
            }
            else
            {
                returnValue = true;
            }
            GC.KeepAlive(typeof(ModelImplantProcessor));
            return returnValue;
        }

        void Reset()
        {
            // Goes through the Jaw overload, so all teeth of the jaw are reset and the whole
            // implant info of the settings is cleared.
            Reset(GetJaw());
            GC.KeepAlive(this);
        }

        public static void Reset(List<Tooth> teeth)
        {
            // A null or empty list does nothing and null entries are skipped. Implant info is
            // removed only for the given teeth, through the settings of the first tooth's jaw.
            if (teeth != null && teeth.Count != 0)
            {

                foreach (Tooth t in teeth)
                {
                    if (t != null)
                    {
                        t.RemoveParts(new ToothPartTypeCollection(ToothPartType.Abutment, ToothPartType.Implant));
                        foreach (var part in t.GetAllPartsByType(ToothPartType.Restoration))
                        {
                            part.ClearProcessorsUsed(typeof(ModelImplantProcessor));
                        }
                    }
                }

                ModelBuilderSettings mbs = (teeth[0].Jaw.ModelBuilderSettings);
                if (mbs != null)
                {
                    mbs.RemoveImplantInfos(teeth);

                }
            }
        }

        public static void Reset(Tooth tooth)
        {
            // Wraps one non-null tooth in a list so that the list overload does the work.
            if (tooth != null)
            {
                var teeth = new List<Tooth>();
                teeth.Add(tooth);
                Reset(teeth);
            }
        }

        public static void Reset(Jaw jaw)
        {
            // Unlike the list overload, this clears the marks on every Restoration part in the jaw
            // and calls ResetImplantInfo instead of removing the info tooth by tooth.
            if (jaw != null)
            {
                foreach (var t in jaw.Teeth)
                {
                    t.RemoveParts(new ToothPartTypeCollection(ToothPartType.Abutment, ToothPartType.Implant));
                }

                foreach (var part in jaw.AllPartsOfTypes(ToothPartType.Restoration))
                {
                    part.ClearProcessorsUsed(typeof(ModelImplantProcessor));
                }

                ModelBuilderSettings mbs = (jaw.ModelBuilderSettings);
                if (mbs != null)
                {
                    mbs.ResetImplantInfo();
                }
            }
        }
    }
}
