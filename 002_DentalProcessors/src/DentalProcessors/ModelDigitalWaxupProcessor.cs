/*
 * Builds a full-anatomic waxup part for each model part and saves the results. For each input
 * model, PrepareAction collects the anatomic parts of its teeth and leaves out confidential or
 * forged-only ones, warning the user about them. It merges the remaining parts into a copy of the
 * model mesh and attaches the new part to every tooth of that model. The new part is recorded in
 * results. FinalizeAction checks the dongle and then saves the modified part types to UpperPath
 * and LowerPath. Disposing removes and disposes the results unless CloseProcessorRemovesPartsAgain
 * is false.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	public class ModelDigitalWaxupProcessor: IProcessor
	{
		/// <summary>
		/// Null counts as true: when it is true or unset, disposing detaches and disposes the
		/// merged parts; set it to false to keep them in the scene after the processor closes.
		/// </summary>
		public bool? CloseProcessorRemovesPartsAgain;
		/// <summary>
		/// Parts created by PrepareAction; DeleteResults detaches and disposes them.
		/// </summary>
		private List<ToothPart> results;
		private string _upperPath;
		private string _lowerPath;
		public ModelDigitalWaxupProcessor()
		{
			// The same module number 18 is passed to DongleActivatorCheckSyncT in
			// GetForbiddenParts and FinalizeAction.
			this.m_DongleModuleID = 18;
			base.InteractivityRequired = Config.ApplicationSettings.ModelDigitalWaxupRequiresInteractivity;
			this.MultithreadAction = false;
			this.ControlTypeName = "DentalProcessorControls.ModelDigitalWaxupProcessorControl";
			this.results = new List<ToothPart>();
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			ToothPartTypeCollection base_result = new ToothPartTypeCollection(ToothPartType.AllModel);
			return base_result;
		}
		public override ToothPartTypeCollection GetForbiddenParts()
		{
			// Module1.jtq caches the dongle check across calls. At 0 the check runs. At 1 (set
			// before checking, and left there if the check fails) every part type is forbidden. At
			// 2, or any other value, nothing is forbidden.
			if (Module1.jtq == 0)
			{
				Module1.jtq = 1;
				if (!Module1.DongleActivatorCheckSyncT(18, 0))
				{
					Module1.auog();
					return ToothPartTypeCollection.All;
				}
				Module1.jtq = 2;
			}
			else if (Module1.jtq == 1)
			{
				return ToothPartTypeCollection.All;
			}
			return new ToothPartTypeCollection();
		}
		public override ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
			return ReconstructionTypeCollection.TeethWithoutReconstruction;
		}
		

		public override void PrepareAction()
		{
			base.PrepareAction();

			// ignoredFilesText is cleared for each part, so a notification lists only the names
			// skipped for that part.
			var teethPartsToPrepare = this.GetAllPartsForInput(false);

			string ignoredFilesText = "";

			foreach (var part in teethPartsToPrepare)
			{
				ignoredFilesText = "";
				// A set, so a part shared by several teeth of the same model is merged only once.
				var partsForAverage = new HashSet<ToothPart>();
				// first collect all data that can be used for averaging
				foreach (var t in part.Teeth)
				{
					var toothParts = this.GetDigitalWaxupModelToothParts(t);
					foreach (var toothPart in toothParts)
					{
						if (!partsForAverage.Contains(toothPart))
						{
							int? mas = toothPart.GetMeshData_Int("IsConfidentialActivatedFlags");
							// A part is skipped if any confidential-activated flag is set or it is
							// output as a forged mesh only. A confidential part is still used when
							// it carries a tooth model file name.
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

				if (!String.IsNullOrWhiteSpace(ignoredFilesText))
				{
					// One warning per model part, listing only the names skipped for that model.
					DentalGUIHelper.SolverenNotification.Show(ConfigBase.Translation["SaveSceneAsMeshSkippedConfidentialFileWarning"] + ":" + Environment.NewLine + ignoredFilesText, ConfigBase.Translation["DentalProcessors.ModelDigitalWaxupProcessor.Title"], MessageBoxImage.Warning, true);
				}

				if (partsForAverage.Count != 0)
				{
					// The merged part starts as a copy of the model mesh, typed as FullAnatomic,
					// the single entry of GetModifiedParts.
					ToothPart averagedPart = new ToothPart(part.Scene);

					averagedPart.PartType = this.GetModifiedParts()[0];
					averagedPart.CopyMeshFrom(part);


					foreach (var other in partsForAverage)
					{
						// convert preps
						ViewerObject otherPont = other;
						// Preparation-related part types are converted to pontic on a temporary
						// copy, so the tooth's own part stays unchanged; the copy is disposed
						// after it is merged.
						if (other.PartType == ToothPartType.FinishLine || other.PartType == ToothPartType.VGroove || other.PartType == ToothPartType.EmergenceProfile || other.PartType == ToothPartType.OrientationPointsForEmergenceProfiles)
						{
							otherPont = new ViewerObject(part.Viewer);
							otherPont.CopyMeshFrom(other);
							ToothLibrary.ToothModelToPontic(otherPont);
						}

						averagedPart.CopyIntoMesh(otherPont, false, FeatureLabel.NoFeature, FeatureLabel.NoFeature);
						if (otherPont != other)
						{
							otherPont.Dispose();
						}
					}




					ModelBuilderDentalDataHelper.CopyMatrixToProductionData(part, averagedPart);

					// Attaching to each tooth of the model lets DeleteResults detach the part
					// again through its Teeth list.
					foreach (var t in part.Teeth)
					{
						t.AddPart(averagedPart);
					}

					this.results.Add(averagedPart);
				}           
			}

			// Keeps this processor reachable until the loop has finished, so its cleanup cannot
			// run while parts are being attached.
			GC.KeepAlive(this);
		}

		public override void FinalizeAction()
		{
            // The dongle is checked again here; if the check fails, nothing is saved and
            // base.FinalizeAction is skipped.
            if (!Module1.DongleActivatorCheckSyncT(18, 0))
            {
                Module1.auog();
                return;
            }
            base.FinalizeAction();
			string lowerPath;
			string upperPath;
			ToothPartTypeCollection saveParts;
			
			saveParts = this.GetModifiedParts();
			lowerPath = this.LowerPath;
			upperPath = this.UpperPath;
			
			ModelBuilderHelper.SaveModelDigitalWaxups( this.GetJaw(),null, upperPath,lowerPath,saveParts);
		}
		/// <summary>
		/// This functions returns all model parts of the a tooth that are necessary for the digital waxup
		/// </summary>
		public virtual ToothPartTypeCollection GetDigitalWaxupModelToothPartTypes(Tooth t)
		{
			ToothPartTypeCollection base_result = ToothPartTypeCollection.AnatomicParts;
			return base_result;
		}

		public virtual List<ToothPart> GetDigitalWaxupModelToothParts(Tooth t) 
		{
			ToothPartTypeCollection types;
			types = GetDigitalWaxupModelToothPartTypes(t);
			// A null or empty type list yields an empty list, so PrepareAction merges nothing for
			// that tooth.
			if (types != null && types.Count > 0)
			{
				List<ToothPart> base_result = t.GetAllPartsByTypeOrderedByTypeList(types);
				return base_result;
			}
			else
			{
				List<ToothPart> base_result = new List<ToothPart>();
				return base_result;
			}
		}

		//Kommunikationsmethoden
		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.FullAnatomic);
		}
		/// <summary>
		/// The list is cleared afterwards, so a second call does nothing.
		/// </summary>
		public void DeleteResults()
		{
			if (this.results != null && this.results.Count>0)
			{
				foreach (ToothPart part in this.results)
				{
					foreach (Tooth tooth in part.Teeth)
					{
						tooth.RemovePart(part);
					}
					part.Dispose();
				}
				this.results.Clear();
			}
		}
		/// <summary>
		/// Live view of the results list, emptied by DeleteResults.
		/// </summary>
		public IReadOnlyList<ToothPart> Results
		{
			get
			{
				return this.results;
			}
		}
		public string UpperPath
		{
			get
			{
				 return this._upperPath;
			}
			set
			{
				this._upperPath = value;
			}
		}
		public string LowerPath
		{
			get
			{
				return this._lowerPath;
			}
			set
			{
				this._lowerPath = value;
			}
		}

		/// <summary>
		/// Both branches run _Finalize. The return inside the try still runs the finally, so
		/// base.Dispose(true) is called and the non-disposing branch is skipped.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					this._Dispose();
					return;
				}
				finally
				{
					base.Dispose(true);
				}
			}
			try
			{
				this._Finalize();
			}
			finally
			{
				base.Dispose(false);
			}
		}

		private void _Dispose()
		{
			_Finalize();
		}
		private void _Finalize()
		{
			if (this.CloseProcessorRemovesPartsAgain.GetValueOrDefault(true))
			{
				this.DeleteResults();
			}
		}
	}
}
