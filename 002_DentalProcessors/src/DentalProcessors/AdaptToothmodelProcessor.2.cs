/*
 * Adapts a tooth model to the preparation, with the configuration and part lists it declares to
 * its host. The constructor sets the host-facing options once. FinalizeActionForTooth picks a
 * model through a fallback chain. When KeepOriginalLibraryModelOrPontic is true and
 * GetPreparationPart returns a part, it first copies that model into a preserved part on the
 * tooth. It then passes the model, and possibly the abutment bottom, to the two-argument
 * FinalizeActionForTooth, checking the watchdog for cancellation between the steps. The static
 * DoesInputPartRequireWaxupStrategy decides separately whether a model must go through waxup-style
 * adaptation.
 */
using System;
using System.IO;
using System.Windows;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalGUIHelper;
using DentalHelperLib;

namespace DentalProcessors
{
	/// <summary>
	/// Adapt tooth-model to boundary curve
	/// </summary>
	public partial class AdaptToothmodelProcessor : IProcessor, IProcessorWithWatchDog
	{
		#region Constructors and destructors

		public AdaptToothmodelProcessor()
		{
			m_WatchDog = null;

			// The flag becomes true only after every setting below has been applied, so if any
			// step throws, the finally block calls Dispose(true) before the exception leaves the
			// constructor.
			bool __dispose = false;
			try
			{
				// A null ControlTypeName leaves the processor without a control type; otherwise
				// the named non-interactive control is used.
				if (Config.ApplicationSettings.AdaptToothModelShowControl)
				{
					this.ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";
				}
				else
				{
					this.ControlTypeName = null;
				}
				
				this.ModifiesOnlyOnePart = true;

				// With this false, GetInputParts leaves out the abutment-bottom part unless a
				// caller sets the public field afterwards.
				UseAbutmentBottom = false;
				this.JawMovementAllowed = Config.ApplicationSettings.AdaptToothModelProcessorJawMovementAllowed;
				this.AsyncSettings.RenderCopiesForModifiedParts = false;
				this.AsyncSettings.EnableDistanceToAntagonist = false;
				GC.KeepAlive(this);
				__dispose = true;
			}
			finally
			{
				if (!__dispose)
				{
					this.Dispose(true);
				}
			}
		}
		#endregion Constructors and destructors

		#region Public methods

		#region Get Parts that are modified / required
		/// <summary>
		/// Parts that are modified
		/// </summary>
		public override ToothPartTypeCollection GetModifiedParts()
		{
			// Four part types may be changed, although adaptation reads only
			// BrepInitialPreparation as mandatory input.
			return new ToothPartTypeCollection(new ToothPartType[]
			{
			 ToothPartType.BrepInitialPreparation_Restoration,
			 ToothPartType.BrepInitialPreparation,
			 ToothPartType.BrepInitialPreparation2_ModelBase,
			 ToothPartType.SpacerModification});
		}

		/// <summary>
		/// Parts that are required as input
		/// </summary>
		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection(new ToothPartType[]
			{
			 ToothPartType.BrepInitialPreparation
			});
		}

		/// <summary>
		/// Parts that have an influence
		/// </summary>
		public override ToothPartTypeCollection GetInputParts()
		{
			// Input parts are the union of the preparation, jaw and individualized-modifier
			// collections.
			ToothPartTypeCollection parts = new ToothPartTypeCollection(
				ToothPartTypeCollection.PreparationParts,
				ToothPartTypeCollection.JawParts,
				ToothPartTypeCollection.IndividualizedModifierParts);

			if (UseAbutmentBottom)
			{
				parts.Add(ToothPartType.NonAdaptedToothModel_AbutmentBottom);
			}

			GC.KeepAlive(this);

			return parts;
		}
		#endregion Get Parts that are modified/required

		/// <summary>
		/// Gets the preparation for a tooth
		/// </summary>
		/// <param name="t">parent tooth</param>
		/// <returns>preparation</returns>
		public virtual ToothPart GetPreparationPart(Tooth t)
		{
			return null;
		}

		/// <summary>
		/// Part thats stays after adatation in the scene
		/// </summary>
		/// <param name="t">parent tooth</param>
		/// <returns>remaining part</returns>
		public virtual ToothPart GetRemainingSegmentedToothPart(Tooth t)
		{
			return null;
		}

		/// <summary>
		/// Gets the ToothModel-Part before it gets adapted
		/// </summary>
		public virtual ToothPart GetToothLibraryModelPartBeforeAdaptationIfPossible(Tooth tooth)
		{
			// A null tooth yields null, which FinalizeActionForTooth reports as a missing model.
			if (tooth == null)
			{
				return null;
			}

			// Fallback order is NonAdaptedToothModel, then BrepInitialPreparation, then
			// ModelFromWaxupMachine; the first present part wins, else null.
			ToothPart tpModelByAntagonist = tooth[ToothPartType.NonAdaptedToothModel];

			if (tpModelByAntagonist == null)
			{
				tpModelByAntagonist = tooth[ToothPartType.BrepInitialPreparation];

				if (tpModelByAntagonist == null)
				{
					tpModelByAntagonist = tooth[ToothPartType.ModelFromWaxupMachine];
				}
			}

			GC.KeepAlive(this);

			return tpModelByAntagonist;

		}

		/// <summary>
		/// Returns true when the model must be adapted with the waxup strategy; any exception is
		/// reported and yields false.
		/// </summary>
		public static bool DoesInputPartRequireWaxupStrategy(Tooth t, ToothPart tpToModify)
		{
			try
			{
				if (tpToModify == null)
				{
					return false;
				}

				bool bRet = false;

				ToothPart tp = tpToModify;

				// For a part that is not itself a library or non-adapted model, the decision rests
				// on the tooth's library model, or failing that its non-adapted model. A null
				// tooth has neither.
				if (tpToModify.PartType != ToothPartType.ToothLibraryModel && tpToModify.PartType != ToothPartType.NonAdaptedToothModel)
				{
					tp = null;
					if (t != null)
						tp = t[ToothPartType.ToothLibraryModel];

					if (tp == null && t != null)
					{
						tp = t[ToothPartType.NonAdaptedToothModel];
					}
				}

				// Inlays other than Inlay_NoPreparationWaxup never take the waxup strategy,
				// whatever the part's history.
				if (t!=null && ReconstructionTypeCollection.Inlays.Contains(t.ReconstructionType)
					&& t.ReconstructionType!=ReconstructionType.Inlay_NoPreparationWaxup)
				{
					return false;
				}

				if (tp != null)
				{
					// With this setting on, any tooth carrying an abutment top takes the waxup
					// strategy before the part's own data is checked.
					if (Config.ApplicationSettings.AbutmentBottomDeformModelWithAdaptWaxupStrategy 
						&& t!=null
						&& t[ToothPartType.AbutmentTop]!=null)
					{
						return true;
					}

					// A missing mesh value counts as 0, so only a stored positive flag forces the
					// strategy.
					int? flagMissingInformation = tp.GetMeshData_Int("ToothModelRequiresWaxupAdaptationDueToMissingInformation");
					if (flagMissingInformation.GetValueOrDefault(0) > 0)
					{
						return true;
					}

					// A model that came through copy-and-paste, virtual extraction or library
					// waxup always takes the waxup strategy (the final else). Other models are
					// judged by how they were loaded.
					if (!tp.GetProcessorsUsed(typeof(CopyAndPasteToothProcessor))
						&& !tp.GetProcessorsUsed(typeof(VirtualToothExtractionProcessor))
						&& !tp.GetProcessorsUsed(typeof(LibraryModelWaxUpProcessor)))
					{
						// check extension for eOffice and SDFA
						if (tp.GetProcessorsUsed(typeof(LoadCustomToothmodelProcessor)))
						{
							// The file name is read from tpToModify, not from the resolved model.
							// The literal "uninitialized_string" counts as no value, so FileName
							// is tried next.
							string fileToCheck = tpToModify.GetMeshData_String("ToothModelFileName");

							if (fileToCheck == null || fileToCheck == "uninitialized_string")
							{
								fileToCheck = tpToModify.FileName;
							}

							if (!string.IsNullOrEmpty(fileToCheck) && fileToCheck != "uninitialized_string")
							{
								// Example: "crown.STL" gives ".stl", which contains neither "sdfa"
								// nor "eoff", so the result is true; "case.sdfa" leaves it false.
								string extension = Path.GetExtension(fileToCheck).ToLowerInvariant();

								// special handling for eOffice and Sdfa
								if ((!extension.Contains("sdfa")) && (!extension.Contains("eoff")))
								{
									bRet = true;
								}
							}
						}
						else if (tpToModify.CountFeatureLabelVertices(FeatureLabel.Color0_DefineFrontAndBackSurface, false) == 0)
						{
							// A model with no vertices labelled as defining front and back surface
							// cannot be adapted normally, so it takes the waxup strategy.
							bRet = true;
						}
					}
					else
					{
						bRet = true;
					}
				}

				return bRet;
			}
			catch (Exception exc)
			{
				DentalConfig.ErrorReporting.HandleException(exc, true);
				return false;
			}
		}

		/// <summary>
		///  Perform Adaptation alrogithm
		/// </summary>
		public override void FinalizeActionForTooth(Tooth tooth)
		{
			// This is the model to adapt; the preservation block below may swap it for the
			// preserved copy.
			ToothPart tpModelByAntagonist = GetToothLibraryModelPartBeforeAdaptationIfPossible(tooth);

			// Null counts as false here, so preservation runs only when the field is explicitly
			// true.
			if (KeepOriginalLibraryModelOrPontic == true)
			{
				// preserve original model
				ToothPart tpInitialPrepVirtual = GetPreparationPart(tooth);

				// Pontic and virtual-library preparations are excluded. For inlays, only the four
				// listed inlay-specific virtual preparation types qualify.
				if (tpInitialPrepVirtual!=null 
					&& tpInitialPrepVirtual.PartType!=ToothPartType.BrepPontic_Virtual 
					&& tpInitialPrepVirtual.PartType!=ToothPartType.ModelFromWaxupMachineVirtualLibrary
					&& (!ReconstructionTypeCollection.Inlays.Contains(tooth.ReconstructionType)
						||
						tpInitialPrepVirtual.PartType==ToothPartType.ModelFromWaxupMachineVirtualStamp
						|| tpInitialPrepVirtual.PartType==ToothPartType.BrepInitialPreparationVirtual_GeneratedForInlays
						|| tpInitialPrepVirtual.PartType== ToothPartType.ModelFromWaxupMachineVirtualNewWaxupGeneratedForInlays
						|| tpInitialPrepVirtual.PartType== ToothPartType.BrepInitialPreparationVirtualModification_GaiaA))
				{
					// The target type defaults by reconstruction type; for a virtual preparation
					// it is taken from the mapping instead, and a template cutout becomes the
					// source if no model was found.
					ToothPartType tpBibTypeToSet = (ReconstructionTypeCollection.Inlays.Contains(tooth.ReconstructionType)?ToothPartType.NonAdaptedToothModel : ToothPartType.BrepInitialPreparation);

					if (ToothPartTypeCollection.VirtualPreparations.Contains(tpInitialPrepVirtual.PartType))
					{
						tpBibTypeToSet = ToothPartTypeCollection.MapVirtualPreparationToAdaptedToothModel[tpInitialPrepVirtual.PartType];

						if (tpModelByAntagonist==null)
						{
							tpModelByAntagonist = tooth[ToothPartType.ToothModelGenerated_TemplateCutout];
						}
					}

					// Only these four source types are copied; for any other source the original
					// model is adapted unchanged.
					if (tpModelByAntagonist!=null && (tpModelByAntagonist.PartType == ToothPartType.ToothModelGenerated_TemplateCutout
						|| tpModelByAntagonist.PartType==ToothPartType.ToothLibraryModel
						|| tpModelByAntagonist.PartType==ToothPartType.DelcamToMillingMaterialGaiaInsert
						|| tpModelByAntagonist.PartType==ToothPartType.DelcamToMillingMaterialInsertGaiaInsert))
					{

						ToothPart tbLibModel = tooth[tpBibTypeToSet];

						if (tbLibModel != null)
						{
							// If the setting is on and the existing target was freeform-edited,
							// its mesh is kept and a warning is shown, consolidated so that the
							// oldest notification stays. The kept part is still what gets adapted.
							if (Config.ApplicationSettings.AdaptToothModelProcessorKeepAfterFreeform
								&& (tbLibModel.GetProcessorsUsed(typeof(FreeformProcessor))
								|| tbLibModel.GetProcessorsUsed(typeof(FreeformAdaptToothmodelToVirtualPreparationProcessor))))
							{
								var key = "AdaptToothmodelPreservedDueToFreeformWarning.Title";

								var title = key;
								var message = ConfigBase.Translation[key];

								SolverenNotification.ShowOrConsolidate(
									ConfigBase.Translation.StringFormat("AdaptToothmodelPreservedDueToFreeformWarning.Title", tooth.ToothNumberForDisplay),
									message,
									MessageBoxImage.Warning,
									title,
									SolverenNotification.ConsolidationMode.KeepOldest);
							}
							else
							{

								// Mesh, stored original mesh, placement and file name are
								// overwritten. The freeform markers are cleared so the check above
								// no longer holds for this part.
								tbLibModel.CopyMeshFrom(tpModelByAntagonist);
								// Als "Orginal-MEsh" in der ToothLibraryModel Datei hinterlegen, 
								// damit das Große Endergebnis von Hand bearbeiet werden kann
								tbLibModel.SetMeshData_FromMesh(tpModelByAntagonist, true);
								tbLibModel.MatrixToWorld = tpModelByAntagonist.MatrixToWorld;

								tbLibModel.FileName = tpModelByAntagonist.FileName;

								tbLibModel.ClearProcessorsUsed(typeof(FreeformProcessor));
								tbLibModel.ClearProcessorsUsed(typeof(FreeformAdaptToothmodelToVirtualPreparationProcessor));
							}
							// In both branches the preserved part, not the source, is what the
							// adaptation step modifies.
							tpModelByAntagonist = tbLibModel;
						}
						else
						{
							// No target exists yet, so a new one is built from the source, added
							// to the tooth and coloured by its type.
							tbLibModel = new ToothPart(tpBibTypeToSet, tpModelByAntagonist.Scene);

							// Als "Orginal-MEsh" in der ToothLibraryModel Datei hinterlegen, 
							// damit das Große Endergebnis von Hand bearbeiet werden kann
							tbLibModel.CopyMeshFrom(tpModelByAntagonist);
							tbLibModel.SetMeshData_FromMesh(tpModelByAntagonist, true);
							tbLibModel.MatrixToWorld = tpModelByAntagonist.MatrixToWorld;

							tooth.AddPart(tbLibModel);

							tbLibModel.SetColorAndOpacityByType();
							tbLibModel.FileName = tpModelByAntagonist.FileName;

							tpModelByAntagonist = tbLibModel;
						}

						// The preserved model is moved under the virtual preparation's parent if
						// it has no parent or a different one.
						if (ToothPartTypeCollection.VirtualPreparations.Contains(tpInitialPrepVirtual.PartType) && tpInitialPrepVirtual.ChildObjectParent != null)
						{
							if (tpModelByAntagonist.ChildObjectParent == null || (tpInitialPrepVirtual.ChildObjectParent != tpModelByAntagonist.ChildObjectParent))
							{
								tpInitialPrepVirtual.ChildObjectParent.ChildObjectAdd(tpModelByAntagonist, false);
							}
						}
					}
				}
			}

			// Without a model the tooth is recorded with a "NoBibModelFound" error and nothing is
			// adapted.
			if (tpModelByAntagonist == null)
			{
				ProcessorException.AddError("NoBibModelFound", tooth);
				GC.KeepAlive(this);
			}
			else
			{
				// Each cancellation check throws UserBreakException, so a cancelled run stops
				// between the adaptation steps.
				if (m_WatchDog != null && m_WatchDog.CancellationPending) throw new UserBreakException();

				this.FinalizeActionForTooth(tooth, tpModelByAntagonist);

				if (m_WatchDog != null && m_WatchDog.CancellationPending) throw new UserBreakException();

				ToothPart tpAbutmentBottom = tooth[ToothPartType.NonAdaptedToothModel_AbutmentBottom];

				if (tpAbutmentBottom != null)
				{
					// The abutment bottom is adapted only when an abutment top exists but no
					// library abutment top does.
					if (tooth[ToothPartType.AbutmentTop] != null && tooth[ToothPartType.AbutmentTopLibrary] == null)
					{
						this.FinalizeActionForTooth(tooth, tpAbutmentBottom);
					}
				}

				if (m_WatchDog != null && m_WatchDog.CancellationPending) throw new UserBreakException();

				GC.KeepAlive(this);
			}
		}

		/// <summary>
		/// Returns the reconstruction type forbidden for restoration
		/// </summary>
		public override ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
			// Null means no reconstruction type is forbidden.
			return null;
		}
		#endregion Public methods
		
		#region Public properties
		/// <summary>
		/// Gets or sets the WatchDog that handles volantar break of the single processor execution.
		/// </summary>
		public virtual AsyncOperationWatchDog WatchDog
		{
			// With a null watchdog the cancellation checks in FinalizeActionForTooth are all
			// skipped.
			get
			{
				return m_WatchDog;
			}
			set
			{
				m_WatchDog = value;
			}
		}
		#endregion Public properties

		#region Public fields

		/// <summary>
		/// When true, GetInputParts also lists the non-adapted abutment-bottom part.
		/// </summary>
		public bool UseAbutmentBottom = false;

		public bool? IgnoreMinimumThicknessAtAll = null;

		/// <summary>
		/// Only true enables preserving the source model in FinalizeActionForTooth; null and false
		/// both skip it.
		/// </summary>
		public bool? KeepOriginalLibraryModelOrPontic = null;
		#endregion Public fields

		#region Private fields
		private static DentalServices.IDentalServiceFactory m_ServiceFactory = null;
		private AsyncOperationWatchDog m_WatchDog = null;

		#endregion private fields
	}
}
