/*
 * Runs for implant-supported model builds on teeth that carry an implant or mesostructure part. It
 * produces vestibular and emergence parts and records lab-analog information in the jaw's
 * ModelBuilderSettings. Before running, it needs dongle modules 18 and 2. GetForbiddenParts caches
 * each check in shared state, and FinalizeAfterAsync checks both again. The expected order is
 * PrepareBeforeAsync, which resets earlier results and hides parts that would obstruct the view,
 * and then FinalizeAfterAsync. If implant loading failed for some teeth, FinalizeAfterAsync shows
 * a dialog. The dialog either asks for a library download, accepts the result, or resets the jaw.
 * The static Reset overloads, DoneOnTooth and RequiredGingivaShapePartsPresent let other code
 * clear or query this processor's results per tooth or per jaw.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using DentalProcessors;
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalConfig;
using System.Windows;
using System.Windows.Media;
using DentalHelperLib;
using DentalBase;
using DentalServices;

namespace DentalProcessors
{
    public class ModelImplantProcessor : IProcessor, IProcessorNonInteractiveWithNonAsyncCode, IProcessorDownloadLibraries
    {
        private bool _downloadNowRequested;
        private AsyncOperationWatchDog _watchDog;
        /// <summary>
        /// Set from the shared library instance in PrepareBeforeAsync, null before that.
        /// </summary>
        private ModelImplantLibrary m_modelImplantlib;
        /// <summary>
        /// a list of teeth where the implant loading failed
        /// </summary>
        private List<int> m_teethWithFailedImplantLoading;

        /// <summary>
        /// Keywords of implants that could not be found in the library
        /// </summary>
        private HashSet<string> m_missingImplantKeywords;

        public ModelImplantProcessor()
        {
            // If any assignment throws, the finally block disposes the base because okFlag0001 is
            // still false. Multithreading and jaw movement are disabled, and the dongle module id
            // is set to 18.
            bool okFlag0001 = false;
            try
            { this.m_DongleModuleID = 18;
                this.m_modelImplantlib = null;
                this.m_teethWithFailedImplantLoading = new List<int>();
                this.m_missingImplantKeywords = new HashSet<string>();
                this.MultithreadAction = false;
                this.ControlTypeName = "DentalProcessorControls.NonInteractiveWithModelAlignmentWarningProcessorControl";
                this.JawMovementAllowed = false;
                okFlag0001 = true;
            }
            finally
            {
                if (!okFlag0001)
                {
                    base.Dispose(true);
                }
            }
            return;

        }

        /// <summary>
        /// Forwards to ReleaseUnmanagedResources, which has nothing to release, so disposal here
        /// does only base-class work.
        /// </summary>
        private void DisposeManagedResources()
        {
            ReleaseUnmanagedResources();
        }

        private void ReleaseUnmanagedResources()
        {
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            ToothPartTypeCollection ac = new ToothPartTypeCollection(ToothPartType.Implant, ToothPartType.Mesostructure);
            GC.KeepAlive(this);
            return ac;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            ToothPartTypeCollection ac = new ToothPartTypeCollection(ToothPartType.Emergence, ToothPartType.Vestibular);
            GC.KeepAlive(this);
            return ac;
        }

        /// <summary>
        /// Each module uses a shared state: 0 means unchecked, 1 means a check started or failed,
        /// and 2 means passed. State is set to 1 before the synchronous check. A failed check
        /// therefore stays at 1, and every later call returns All without checking again. Module 18
        /// is checked before module 2. An empty collection, meaning nothing forbidden, is returned
        /// only when both reach 2.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            if (Module1.DongleModule18CheckState == 0)
            {
                Module1.DongleModule18CheckState = 1;
                if (!Module1.DongleActivatorCheckSyncT(18, 0))
                {
                    // On a failed check, the process is aborted and every part type is forbidden.
                    Module1.abortprocess();
                    ToothPartTypeCollection all = ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return all;
                }
                Module1.DongleModule18CheckState = 2;
            }
            else if (Module1.DongleModule18CheckState == 1)
            {
                ToothPartTypeCollection all = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return all;
            }
            if (Module1.DongleModule2CheckState == 0)
            {
                Module1.DongleModule2CheckState = 1;
                if (!Module1.DongleActivatorCheckSyncT(2, 0))
                {
                    Module1.abortprocess();
                    ToothPartTypeCollection all = ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return all;
                }
                Module1.DongleModule2CheckState = 2;
            }
            else if (Module1.DongleModule2CheckState == 1)
            {
                ToothPartTypeCollection all = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return all;
            }
            GC.KeepAlive(this);
            return new ToothPartTypeCollection();
        }

        #region IProcessorDownloadLibraries

        /// <summary>
        /// Set to true when the user picks the download choice in the FinalizeAfterAsync dialog.
        /// </summary>
        public virtual bool DownloadNowRequested
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return _downloadNowRequested;

            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                _downloadNowRequested = value;
            }
        }
        /// <summary>
        /// Taken from the abutment matching download setting, so it shares its source with that
        /// feature.
        /// </summary>
        public virtual string DownloadURL
        {
            get
            {
                string abutmentMatchingDownloadURL = ApplicationSettings.AbutmentMatchingDownloadURL;
                GC.KeepAlive(this);
                return abutmentMatchingDownloadURL;

            }
        }
        public virtual string DownloadDescriptionKeyword
        {
            get
            {
                return "ImplantLibraryForCAD";

            }
        }
        #endregion

        public virtual AsyncOperationWatchDog WatchDog
        {
            get
            {
                return _watchDog;

            }
            set
            {
                _watchDog = value;
            }
        }
        /// <summary>
        /// Always returns true. It first clears output from earlier runs on the applicable teeth,
        /// then runs base preparation and stores undo data. Hiding parts comes after the reset so
        /// that it applies to the cleared state.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool PrepareBeforeAsync()
        {
            m_modelImplantlib = ModelImplantLibrary.SingleInstance;
            Reset(ApplicableTeeth);
            base.PrepareAction();
            UndoActionStoreExtraProcessorsAppliedOfPartsInTeethThatAreNotModifiedParts();
            HideParts();
            MultithreadAction = false;
            return true;
        }

        /// <summary>
        /// Null or empty input is returned as is. Otherwise the jaw settings of the first tooth
        /// decide for all teeth. Without implant support, no teeth apply. With it, only teeth with
        /// a known implant type and a matching Implant or Mesostructure part (Mesostructure when
        /// the implant type is Mesostructure) are kept.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            if (tryTeeth != null && tryTeeth.Count != 0)
            {
                ModelBuilderSettings modelBuilderSettings = tryTeeth[0].Jaw.ModelBuilderSettings;
                if (modelBuilderSettings != null && modelBuilderSettings.ModelType.ImplantSupport)
                {
                    List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
                    List<Tooth> result = new List<Tooth>();
                    foreach (Tooth t in applicableTeeth)
                    {
                        if (t.ImplantType != ImplantType.None && t.ImplantType != ImplantType.Unspecified)
                        {
                            ToothPartType toothPartType = ((t.ImplantType != ImplantType.Mesostructure) ? ToothPartType.Implant : ToothPartType.Mesostructure);
                            if (t[toothPartType] != null)
                            {
                                result.Add(t);
                            }
                        }
                    }
                    // LabAnalogs is non-null once FinalizeAfterAsync has run and until UndoAction
                    // clears it. In that state the priority is forced to 0.
                    if (modelBuilderSettings.LabAnalogs != null)
                    {
                        priority = 0;
                    }
                    GC.KeepAlive(this);
                    return result;
                }
                GC.KeepAlive(this);
                return new List<Tooth>();
            }
            GC.KeepAlive(this);
            return tryTeeth;
        }

        /// <summary>
        /// Both dongle modules are checked again here. A failed check aborts the process and
        /// returns true without finalizing.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool FinalizeAfterAsync()
        {
            if (!Module1.DongleActivatorCheckSyncT(18, 0))
            {
                Module1.abortprocess();
                GC.KeepAlive(this);
                return true;
            }
            else if (!Module1.DongleActivatorCheckSyncT(2, 0))
            {
                Module1.abortprocess();
                GC.KeepAlive(this);
                return true;
            }
            else
            {
                ModelBuilderSettings modelBuilderSettings = GetJaw().ModelBuilderSettings;
                bool showPrototypeWarning = false;
                // The first finalization on a jaw creates the empty lab-analog list. Only then can
                // the prototype warning appear, unless a setting hides it.
                if (modelBuilderSettings.LabAnalogs == null)
                {
                    modelBuilderSettings.LabAnalogs = new List<ModelBuilderSettings.LabAnalogInfo>();
                    showPrototypeWarning = !ApplicationSettings.ModelCreatorHidePrototypeWarningImplants;
                }
                base.FinalizeAction();
                if (m_teethWithFailedImplantLoading.Count <= 0)
                {
                    // When no tooth failed, a prototype warning the user rejects ends the action
                    // by throwing ProcessorException.
                    if (showPrototypeWarning)
                    {
                        if (!ToothProcessorException.ShowPrototypeWarningMessage("ModelImplantProcessor.Description", true))
                        {
                            throw ProcessorException;
                        }
                    }
                    return true;
                }
                // Builds a comma-separated list of tooth numbers in display form. Example:
                // failures on 11 and 21 give "11, 21" (or the display equivalent), since a
                // separator is added only after the first entry.
                string failedToothNumbers = "";
                foreach (int toothNumber in m_teethWithFailedImplantLoading)
                {
                    if (!string.IsNullOrEmpty(failedToothNumbers))
                    {
                        failedToothNumbers += ", ";
                    }
                    failedToothNumbers += I18nProvider.GetToothNumberForDisplay(toothNumber);
                }
                string missingKeywordItems = "";
                // Adds one formatted item per distinct missing keyword, because the set holds no
                // duplicates.
                foreach (string missingKeyword in m_missingImplantKeywords)
                {
                    missingKeywordItems += ConfigBase.Translation.StringFormat("ModelImplantProcessor.WarningFailedLoad.Item", new object[1] { missingKeyword });
                }
                List<MultiMessageBoxItemData> choices = new List<MultiMessageBoxItemData>();
                MultiMessageBoxItemData downloadChoice = new MultiMessageBoxItemData(ConfigBase.Translation["LibraryFavoritesControl.DownloadMore"], ConfigBase.Translation["LibraryFavoritesControl.DownloadMore.RestartRequired"], (ImageSource)ConfigBase.Icon["DownloadIcon"]);
                choices.Add(downloadChoice);
                MultiMessageBoxItemData ignoreChoice = new MultiMessageBoxItemData(ConfigBase.Translation["NoCompatibleLabAnalog.Ignore"], ConfigBase.Translation["NoCompatibleLabAnalog.Ignore.Description"], (ImageSource)ConfigBase.Icon["ModelImplantProcessor.Warning.Icon"]);
                choices.Add(ignoreChoice);
                MultiMessageBoxItemData cancelChoice = new MultiMessageBoxItemData("Cancel", null, (ImageSource)ConfigBase.Icon["ModelImplantProcessor.Cancel.Icon"]);
                choices.Add(cancelChoice);
                string title = ConfigBase.Translation["ModelImplantProcessor.WarningFailedLoad.Title"];
                string message = ConfigBase.Translation.StringFormat("ModelImplantProcessor.WarningFailedLoad.Body", new object[2] { failedToothNumbers, missingKeywordItems });
                // The result is the index of the chosen entry. Download (0) sets
                // DownloadNowRequested and returns false. Ignore (1) returns true. Cancel (2)
                // resets the whole jaw and returns false. Any other result returns true.
                switch (MultiMessageBox.Show(title, message, (Window)null, choices))
                {
                    case 0:
                        DownloadNowRequested = true;
                        GC.KeepAlive(this);
                        return false;
                    case 1:
                        GC.KeepAlive(this);
                        return true;
                    case 2:
                        Reset();
                        GC.KeepAlive(this);
                        return false;
                    default:
                        return true;
                }

            }
        }

        /// <summary>
        /// After the base undo, LabAnalogs is cleared. The next finalization then recreates the
        /// list and may show the prototype warning again, and GetApplicableTeeth no longer forces
        /// priority 0.
        /// </summary>
        public override void UndoAction()
        {
            base.UndoAction();
            ModelBuilderSettings modelBuilderSettings = GetJaw().ModelBuilderSettings;
            if (modelBuilderSettings != null)
            {
                modelBuilderSettings.LabAnalogs = null;
            }
            GC.KeepAlive(this);
        }

        public virtual void DoNonInteractivePrepareAndFinalizeAction()
        {
        }

        /// <summary>
        /// Always false, so the result is not accepted automatically when the wizard closes.
        /// </summary>
        public override bool? GetAutoAcceptOnWizardClose()
        {
            return false;
        }

        public static ToothPartTypeCollection ToothPartTypesToHide()
        {
            return new ToothPartTypeCollection(ToothPartType.Implant, ToothPartType.Gingiva, ToothPartType.Abutment, ToothPartType.Bottom, ToothPartType.Die, ToothPartType.DieMargin, ToothPartType.Temporary);
        }

        /// <summary>
        /// Hides every part of these seven types across the whole jaw, not just on applicable
        /// teeth.
        /// </summary>
        public void HideParts()
        {
            Jaw jaw = GetJaw();
            ToothPartTypeCollection toothPartTypesToHide = ToothPartTypesToHide();
            foreach (ToothPart part in jaw.AllPartsOfTypes(toothPartTypesToHide))
            {
                ((ViewerObject)part).Visible = false;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// True when there is nothing to do, meaning the jaw is not implant-supported or the
        /// implant type is ignored. False when the implant or mesostructure part is missing.
        /// Otherwise it returns whether that part carries this processor's mark.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool DoneOnTooth(Tooth t)
        {
            ModelBuilderSettings modelBuilderSettings = t.Jaw.ModelBuilderSettings;
            if (modelBuilderSettings != null && modelBuilderSettings.ModelType.ImplantSupport)
            {
                if (ImplantTypeCollection.IgnoreInModelImplantProcessor.Contains(t.ImplantType))
                {
                    return true;
                }
                ToothPartType toothPartType = ((t.ImplantType != ImplantType.Mesostructure) ? ToothPartType.Implant : ToothPartType.Mesostructure);
                ToothPart partByType = t.GetPartByType(toothPartType);
                if (partByType == null)
                {
                    return false;
                }
                return partByType.GetProcessorsUsed(typeof(ModelImplantProcessor));
            }
            return true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool RequiredGingivaShapePartsPresent(Tooth t)
        {
            ModelBuilderSettings modelBuilderSettings = t.Jaw.ModelBuilderSettings;
            if (modelBuilderSettings != null && modelBuilderSettings.ModelType.ImplantSupport)
            {
                if (ImplantTypeCollection.IgnoreInModelImplantProcessor.Contains(t.ImplantType))
                {
                    return true;
                }
                // A Mesostructure tooth needs a mesostructure part. Other teeth need a
                // TransitionZone part when the gingiva is preconditioned, and a GingivaShape part
                // otherwise. At least one matching part must exist.
                ToothPartType toothPartType = ((t.ImplantType != ImplantType.Mesostructure) ? ((!t.PreconditionedGingiva) ? ToothPartType.GingivaShape : ToothPartType.TransitionZone) : ToothPartType.Mesostructure);
                return t.GetAllPartsByType(toothPartType).Count > 0;
            }
            return true;
        }

        /// <summary>
        /// Resets every tooth of the current jaw, not only the applicable teeth.
        /// </summary>
        private void Reset()
        {
            Reset(GetJaw());
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Removes Vestibular and Emergence parts and clears this processor's mark on Implant and
        /// Mesostructure parts, skipping null entries. The implant infos are removed through the settings of the
        /// first tooth's jaw.
        /// </summary>
        public static void Reset(List<Tooth> teeth)
        {
            // A null or empty list does nothing.
            if (teeth != null && teeth.Count != 0)
            {
                foreach (Tooth tooth in teeth)
                {
                    if (tooth == null)
                    {
                        continue;
                    }
                    tooth.RemoveParts(new ToothPartTypeCollection(ToothPartType.Vestibular, ToothPartType.Emergence));
                    foreach (ToothPart implant in tooth.GetAllPartsByType(ToothPartType.Implant))
                    {
                        implant.ClearProcessorsUsed(typeof(ModelImplantProcessor));
                    }
                    foreach (ToothPart mesostructure in tooth.GetAllPartsByType(ToothPartType.Mesostructure))
                    {
                        mesostructure.ClearProcessorsUsed(typeof(ModelImplantProcessor));
                    }
                }
                ModelBuilderSettings modelBuilderSettings = teeth[0].Jaw.ModelBuilderSettings;
                if (modelBuilderSettings != null)
                {
                    modelBuilderSettings.RemoveImplantInfos(teeth);
                }
            }
        }

        /// <summary>
        /// A null tooth does nothing. Otherwise this is the list reset with one tooth.
        /// </summary>
        public static void Reset(Tooth tooth)
        {
            if (tooth != null)
            {
                List<Tooth> teeth = new List<Tooth>();
                teeth.Add(tooth);
                Reset(teeth);
            }
        }

        /// <summary>
        /// Unlike the list overload, this clears all implant info of the jaw instead of removing it
        /// per tooth, and it does not skip null teeth.
        /// </summary>
        public static void Reset(Jaw jaw)
        {
            if (jaw != null)
            {
                foreach (Tooth tooth in jaw.Teeth)
                {
                    tooth.RemoveParts(new ToothPartTypeCollection(ToothPartType.Vestibular, ToothPartType.Emergence));
                }
                foreach (ToothPart part in jaw.AllPartsOfTypes(new ToothPartTypeCollection(ToothPartType.Implant, ToothPartType.Mesostructure)))
                {
                    part.ClearProcessorsUsed(typeof(ModelImplantProcessor));
                }
                ModelBuilderSettings modelBuilderSettings = jaw.ModelBuilderSettings;
                if (modelBuilderSettings != null)
                {
                    modelBuilderSettings.ResetImplantInfo();
                }
            }
        }

        /// <summary>
        /// Both paths end in base.Dispose: with true when disposing, and with false from the
        /// finalizer path.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManagedResources();
                    return;

                }
                finally
                {
                    base.Dispose(true);
                }
            }
            try
            {
                ReleaseUnmanagedResources();
            }
            finally
            {
                base.Dispose(false);
            }
        }
    }
}
