/*
 * Builds one combined content part for each input part of a digital wax-up model. PrepareAction
 * gathers the anatomic parts of the teeth under each input part and skips and reports confidential
 * or forged-mesh-only ones. It then merges the rest into a copy of the input part and attaches
 * that copy to those teeth. The created parts are kept in results, and FinalizeAction saves them
 * through ModelBuilderHelper using UpperPath and LowerPath. GetForbiddenParts and FinalizeAction
 * both run the module 18 dongle check first, and disposal removes the created parts again unless
 * CloseProcessorRemovesPartsAgain is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalData;
using DentalHelperLib;
using System.Windows;
using DentalBaseDotNet;
using DentalConfig;

namespace DentalProcessors
{
    public class ModelDigitalWaxupProcessor : IProcessor
    {
        /// <summary>
        /// When this is null or true, disposal removes each created part from its teeth and
        /// disposes it; only an explicit false leaves them in place.
        /// </summary>
        public bool? CloseProcessorRemovesPartsAgain;
        /// <summary>
        /// Holds every combined part made by PrepareAction; ReleaseResults walks this list on
        /// disposal.
        /// </summary>
        List<ToothPart> results;

        public ModelDigitalWaxupProcessor()
        {
			// The flag becomes true only after every setting is made; if one throws, the finally
			// block disposes the partly built processor.
			bool flag = false;
			try
			{
				this.m_DongleModuleID = 18;
				base.InteractivityRequired = false;
				base.MultithreadAction = false;
				base.ControlTypeName = "DentalProcessorControls.ModelDigitalWaxupProcessorControl";
				this.results = new List<ToothPart>();
				flag = true;
			}
			finally
			{
				if (!flag)
				{
					this.Dispose(true);
				}
			}
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Content);
        }


        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // At 0, Module1.idu is set to 1 and the module 18 check runs once: success moves it to
            // 2, and failure leaves it at 1 and calls Module1.anit. While it stays 1, every later
            // call forbids all part types without checking again; at 2 an empty collection is
            // returned.
            if (Module1.idu == 0)
            {
                Module1.idu = 1;
                if (!Module1.DongleActivatorCheckSyncT(18, 0))
                {
                    Module1.anit();
                    ToothPartTypeCollection returnValue = ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return returnValue;
                }

                Module1.idu = 2;
            }
            else if (Module1.idu == 1)
            {
                ToothPartTypeCollection returnValue = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return returnValue;
            }

            GC.KeepAlive(this);
            return new ToothPartTypeCollection();
        }  

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            ReconstructionTypeCollection returnValue = ReconstructionTypeCollection.TeethWithoutReconstruction;
            GC.KeepAlive(this);
            return returnValue;
        }
        

        public override void PrepareAction()
        {
            base.PrepareAction();

            // ignoredFilesText is cleared for each part, so a notification lists only the names
            // skipped for that part.
            var teethPartsToPrepare = this.GetAllPartsForInput(false);

            string ignoredFilesText = "";

            // Each input part yields at most one combined part, and none when no usable tooth part
            // is found for it.
            foreach (var part in teethPartsToPrepare)
            {
                ignoredFilesText = "";
                var partsForAverage = new HashSet<ToothPart>();
                // first collect all data that can be used for averaging
                foreach (var t in part.Teeth)
                {
                    var toothParts = this.GetDigitalWaxupModelToothParts(t);
                    foreach (var toothPart in toothParts)
                    {
                        // A tooth part shared by several teeth is merged only once, because the
                        // set is checked before any filtering.
                        if (!partsForAverage.Contains(toothPart))
                        {
                            int? mas = toothPart.GetMeshData_Int("IsConfidentialActivatedFlags");
                            // A part is kept only if its IsConfidentialActivatedFlags value is
                            // missing or 0 and it is not forged-mesh-only; a confidential part is
                            // further kept only when it carries a non-blank ToothModelFileName.
                            // Every other part's name goes into the warning text.
                            if (mas.GetValueOrDefault(0) == 0 && !toothPart.OutputAsForgedMeshOnly)
                            {
                                if (!toothPart.IsConfidential || !String.IsNullOrWhiteSpace(toothPart.GetMeshData_String("ToothModelFileName")))
                                {
                                    partsForAverage.Add(toothPart);
                                }
                                else
                                {
                                    ignoredFilesText += toothPart.Name + Environment.NewLine;
                                }
                            }
                            else
                            {
                                ignoredFilesText += toothPart.Name + Environment.NewLine;
                            }
                        }
                    }
                }

                // The warning appears once for each input part that had skipped parts, and
                // processing of that part still continues.
                if (!String.IsNullOrWhiteSpace(ignoredFilesText))
                {
                    DentalGUIHelper.SolverenNotification.Show(ConfigBase.Translation["SaveSceneAsMeshSkippedConfidentialFileWarning"] + ":" + Environment.NewLine + ignoredFilesText, ConfigBase.Translation["DentalProcessors.ModelDigitalWaxupProcessor.Title"], MessageBoxImage.Warning, true);
                }

                if (partsForAverage.Count != 0)
                {
                    ToothPart averagedPart = new ToothPart(part.Scene);

                    // The type is the first entry of GetModifiedParts, ModifiedContent, and the
                    // mesh starts as a copy of the input part so that the collected meshes are
                    // added on top of it.
                    averagedPart.PartType = this.GetModifiedParts()[0];
                    averagedPart.CopyMeshFrom(part);


                    foreach (var other in partsForAverage)
                    {
                        // convert preps
                        ViewerObject otherPont = other;
                        // These four part types are merged as a pontic: a temporary ViewerObject
                        // copy is converted by ToothLibrary.ToothModelToPontic, so the source
                        // part's own mesh is not changed.
                        if (other.PartType == ToothPartType.FinishLine || other.PartType == ToothPartType.VGroove || other.PartType == ToothPartType.EmergenceProfile || other.PartType == ToothPartType.OrientationPointsForEmergenceProfiles)
                        {
                            otherPont = new ViewerObject(part.Viewer);
                            otherPont.CopyMeshFrom(other);
                            ToothLibrary.ToothModelToPontic(otherPont);
                        }

                        averagedPart.CopyIntoMesh(otherPont, false, FeatureLabel.NoFeature, FeatureLabel.NoFeature);

                        // Only the temporary copy is disposed; a part merged directly still
                        // belongs to its tooth.
                        if (!Object.ReferenceEquals(otherPont, other))
                        {
                            IDisposable tempPont = otherPont as IDisposable;
                            if (tempPont != null)
                            {
                                tempPont.Dispose();
                            }
                        }
                    }




                    // Copies the input part's matrix into the production data of the new part
                    // before the part is attached.
                    ModelBuilderDentalDataHelper.CopyMatrixToProductionData(part, averagedPart);

                    // The combined part goes onto every tooth of the input part and into results,
                    // so disposal can take it off those teeth again.
                    foreach (var t in part.Teeth)
                    {
                        t.AddPart(averagedPart);
                    }

                    this.results.Add(averagedPart);
                }           
            }

            GC.KeepAlive(this);
        }

        public override void FinalizeAction()
        {
            // On a failed module 18 check, Module1.anit is called and nothing is finalized or
            // saved, not even base.FinalizeAction.
            if (!Module1.DongleActivatorCheckSyncT(18, 0))
            {
                Module1.anit();
                GC.KeepAlive(this);
                return;
            }
            base.FinalizeAction();

            ToothPartTypeCollection modifiedPartsToSave = this.GetModifiedParts();

            string lower = this.LowerPath;
            string upper = this.UpperPath;

            // Saves the ModifiedContent parts of this jaw; the upper path goes before the lower
            // path in this call.
            ModelBuilderHelper.SaveModelDigitalWaxups(this.GetJaw(), null, upper, lower, modifiedPartsToSave);

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the anatomic part types by default; a subclass can change which tooth parts feed
        /// the combined part.
        /// </summary>
        public virtual ToothPartTypeCollection GetDigitalWaxupModelToothPartTypes(Tooth t)
        {
            ToothPartTypeCollection returnValue = ToothPartTypeCollection.AnatomicParts;
            GC.KeepAlive(this);
            return returnValue;
        }

        public virtual List<ToothPart> GetDigitalWaxupModelToothParts(Tooth t)
        {

            ToothPartTypeCollection partTypes = this.GetDigitalWaxupModelToothPartTypes(t);
            // A null or empty type collection gives an empty list, so that tooth contributes
            // nothing in PrepareAction.
            if (partTypes != null && partTypes.Count != 0)
            {
                List<ToothPart> returnValue = t.GetAllPartsByType(partTypes);
                GC.KeepAlive(this);
                return returnValue;
            }
            else
            {
                GC.KeepAlive(this);
                return new List<ToothPart>();
            }

        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ModifiedContent);
        }

        private string _upperPath;

        public string UpperPath
        {
            get { return _upperPath; }
            set { _upperPath = value; }
        }

        private string _lowerPath;

        public string LowerPath
        {
            get { return _lowerPath; }
            set { _lowerPath = value; }
        }

        /// <summary>
        /// Both branches release the created parts first and then call base Dispose with the same
        /// flag; the finally blocks make sure the base still runs if releasing throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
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
                    this.ReleaseResults();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        private void DisposeManagedResources()
        {
            this.ReleaseResults();
        }

        private void ReleaseResults()
        {
            // GetValueOrDefault(true) makes an unset flag remove the parts: each created part is
            // taken off every tooth it lists and then disposed.
            if (this.CloseProcessorRemovesPartsAgain.GetValueOrDefault(true))
            {
                using (var enumerator = this.results.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        ToothPart p = enumerator.Current;
                        using (var iT = p.Teeth.GetEnumerator())
                        {
                            while (iT.MoveNext())
                            {
                                iT.Current.RemovePart(p);
                            }
                        }

                        if (p != null)
                        {
                            ((IDisposable)p).Dispose();
                        }
                    }
                }
            }
            GC.KeepAlive(this);
        }
    }
}
