/*
 * Defines a jaw-modeling processor that corrects the placement of a tooth's library model part,
 * and a bridge-loading processor configured for smile design. Before the action,
 * PrepareActionForToothAndPart refreshes the part's mesial and occlusal axes from metadata and,
 * for implant teeth without a screw channel, creates and adds one. After the action,
 * FinalizeActionForChangedToothLibraryModelPart refreshes axes again, applies the jaw matrix to
 * the mesh, resyncs premanufactured teeth, records the processor on the part and clears stored
 * direction data. FinalizeAction then guesses approximal contacts over all parts to modify.
 * Undo/redo backup information lives in a field created by the constructor and released on
 * dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DentalServices;
using DentalData;
using DentalHelperLib;
using DentalBaseDotNet;
using DentalConfig;

namespace DentalProcessors
{
	public class CorrectPlacementProcessorNew : JawModelingProcessor
	{
		public CorrectPlacementProcessorNew()
		{
			this.ControlTypeName = "DentalProcessorControls.CorrectPlacementProcessorControlNew";
			this.ModifiesOnlyModel = false;
			this.ModifiesOnlyOnePart = true;
			this.MultithreadAction = false;
			// FinalizeActionForTooth passes this object on so unchanged parts can skip the mesh
			// work; ReleaseUndoRedoControlInformation disposes it.
			this.m_UndoRedoControlInformation = new UndoRedoControlInformation();
			this.JawMovementAllowed = true;
			this.UndoActionStoreBackupForApplicableTeethOnly = true;
			// GetValueOrDefault(true) treats an unset focus-mode setting as enabled, so the filter
			// flag stays off only when that setting is explicitly false and the other three modes
			// are all off.
			if (Config.ApplicationSettings.GroupSelectorSupportTreatmentOptionFocusMode.GetValueOrDefault(true) || Config.ApplicationSettings.OrthoModeAllowForRestorative || Config.ApplicationSettings.ExoOrthoMode || Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode)
				this.TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts = true;
			this.AsyncSettings.RenderCopiesForModifiedParts = false;
		}

		private void ReleaseResources()
		{
			ReleaseUndoRedoControlInformation();
		}

		/// <summary>
		/// The field is set to null before cleanup, so a repeated call finds null and does nothing.
		/// </summary>
		private void ReleaseUndoRedoControlInformation()
		{
			DentalHelperLib.UndoRedoControlInformation undoRedoControlInformation_temp = this.m_UndoRedoControlInformation;
			this.m_UndoRedoControlInformation = null;

			if (undoRedoControlInformation_temp != null)
			{
				undoRedoControlInformation_temp.RemoveBackupsAfterUndoRedoControlInformationUsage();
				undoRedoControlInformation_temp.Dispose();
			}
		}

		public override ToothCollection GetForbiddenTeeth()
		{
			return new ToothCollection(true, false, false, true, false);
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			// Every merged part type except Placement is forbidden, leaving Placement as the only
			// merged part this processor accepts.
			var ret = ToothPartTypeCollection.MergedParts.Minus(ToothPartType.Placement);
			return ret;
		}

		public override void PrepareActionForTooth(Tooth t)
		{
			ToothPart p = GetPartToModify(t);
			PrepareActionForToothAndPart(t, p);
		}

		#region ModelProcessorHelper1.CorrectPlacementProcessorExtentionHelper Methods

		/// <summary>
		/// Axes are refreshed first. A screw channel is created only when implant geometry and
		/// implant config exist and no channel is present yet, so repeated preparation does not add
		/// a second channel.
		/// </summary>
		public static void PrepareActionForToothAndPart(Tooth t, ToothPart p)
		{
			UpdateAxisForTooth(t, p);
			if (t[ToothPartType.ImplantGeometry] != null)
			{
				if (t[ToothPartType.ImplantScrewChannel] == null)
				{
					if (t.ImplantConfig != null)
					{
						var screwChannel = AbutmentBottomProcessor.CreateScrewChannelOnImplantGeometry(t, true);
						// A null or empty channel is not added; the failure goes to ErrorReporting
						// instead of being thrown, and the tooth stays without a channel.
						if (screwChannel != null && screwChannel.TriangleCount > 0)
						{
							screwChannel.Visible = true;
							screwChannel.IsAddedToViewer = true;
							t.AddPart(screwChannel);
						}
						else
							ErrorReporting.HandleException(new ToothProcessorException("CreateScrewChannelOnImplantGeometry failed in CorrectPlacementProcessorNew"), true);
					}
				}
			}
		}

		#endregion

		public override ToothPartTypeCollection GetInputParts()
		{
			ToothPartTypeCollection inputParts = new ToothPartTypeCollection(ToothPartType.BuccalModel, ToothPartType.ModelAntagonist, ToothPartType.LoadedModel);
			// With prosthetic teeth allowed, ProxSurfaceParams becomes both an input and a
			// modified part, and GetForbiddenReconstructionType stops forbidding implants.
			if (Config.ApplicationSettings.CorrectPlacementProcessorAllowForProstheticTooth)
				inputParts.Add(ToothPartType.ProxSurfaceParams);
			return inputParts;
		}

		public static ToothPartTypeCollection GetModifiedPartsStatic()
		{
			ToothPartTypeCollection modifiedParts = new ToothPartTypeCollection(ToothPartType.BuccalModel, ToothPartType.ModelAntagonist, ToothPartType.LoadedModel, ToothPartType.MaterialisticIndentation, ToothPartType.AssistantCurve, ToothPartType.AssistantCurveIntersection, ToothPartType.ImplantScrewChannel);
			if (Config.ApplicationSettings.CorrectPlacementProcessorAllowForProstheticTooth)
				modifiedParts.Add(ToothPartType.ProxSurfaceParams);
			return modifiedParts;
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return GetModifiedPartsStatic();
		}

		public override ConstructionParamCollection GetModifiedConstructionParameters()
		{
			// Both approximal contact guessing parameters are always reported; base parameters are
			// appended only when the base returns a non-empty collection.
			ConstructionParamCollection ret = new ConstructionParamCollection(ConstructionParam.AutomaticMesialAndOcclusalApproximalContactPointGuessing, ConstructionParam.AutomaticDistalApproximalContactPointGuessing);
			{
				ConstructionParamCollection cpc = base.GetModifiedConstructionParameters();
				if (cpc != null && cpc.Count > 0)
					ret.AddRange(cpc);
			}
			return ret;
		}

		public override ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
			// Implant reconstructions are forbidden unless prosthetic teeth are allowed; the empty
			// collection forbids no type.
			if (!Config.ApplicationSettings.CorrectPlacementProcessorAllowForProstheticTooth)
			{
				return new ReconstructionTypeCollection(ReconstructionType.Implant);
			}
			return new ReconstructionTypeCollection();
		}

		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			// ApproximalContact is always added to the base set; ProstheticTooth only when the
			// prosthetic-tooth setting is on.
			var modifiedParts = base.GetModifiedPartsIndirectly();
			if (Config.ApplicationSettings.CorrectPlacementProcessorAllowForProstheticTooth)
				modifiedParts.Add(ToothPartType.ProstheticTooth);
			modifiedParts.Add(ToothPartType.ApproximalContact);
			return modifiedParts;
		}

		public static void UpdateAxisForTooth(Tooth t, ToothPart tp)
		{
			// A null part is ignored, so results of GetPartToModify can be passed directly.
			if(tp != null)
				tp.UpdateMesialAndOcclusalAxisFromMetaData(t);
		}

		public void UpdateAxisForTooth(Tooth t)
		{
			UpdateAxisForTooth(t, GetPartToModify(t));
		}

		/// <summary>
		/// Parts attached to more than one tooth raise an assertion and are skipped, because the
		/// axis update uses the part's single Tooth.
		/// </summary>
		public static void UpdateAxisForParts(List<ToothPart> parts)
		{
			foreach (ToothPart tp in parts)
			{
				if (tp.Teeth.Count != 1)
				{
					Trace.Assert(false, "This can't work properly for parts that belong to multiple teeth");
					continue;
				}
				UpdateAxisForTooth(tp.Tooth, tp);
			}
		}

		public override void FinalizeActionForTooth(Tooth t)
		{
			ToothPart p = GetPartToModify(t);
			if (p != null)
			{
				Trace.Assert(p.Teeth.Count == 1, "This can't work properly for parts that belong to multiple teeth");
				// The assertion only reports multi-tooth parts; finalization still runs for one
				// when its primary tooth is this tooth.
				if ((p.Teeth.Count == 1) || object.ReferenceEquals(p.Tooth, t))
					FinalizeActionForChangedToothLibraryModelPart(p, this, this.m_UndoRedoControlInformation);
			}
		}
		#region ModelProcessorHelper1.CorrectPlacementProcessorExtentionHelper Methods

		/// <summary>
		/// Mesh work runs when no undo information is given or the part changed since its backup; a
		/// null answer from PartChangedSinceBackup counts as changed. Processor recording and
		/// clearing of direction data run even when the mesh work is skipped.
		/// </summary>
		public static void FinalizeActionForChangedToothLibraryModelPart(ToothPart tp, IProcessor processorUsedOrNullptr, UndoRedoControlInformation undoRedoControlInformationOrNull)
		{
			if (tp != null)
			{
				if (undoRedoControlInformationOrNull == null || (undoRedoControlInformationOrNull.PartChangedSinceBackup(tp) ?? true))
				{
					foreach (var tpitm in tp.Teeth)
						UpdateAxisForTooth(tp.Tooth, tp);
					// The axes are refreshed from metadata before the jaw matrix is applied to the
					// mesh.
					tp.ApplyTransformationToMeshUsingJawMatrix();
					foreach (Tooth t in tp.Teeth)
					{
						// Premanufactured teeth are resynced only when one of the three model
						// parts changed and a materialistic indentation exists. With snap-to-scale
						// enabled they are also written back to the library tooth.
						if (ReconstructionTypeCollection.PreManufactured.Contains(t.ReconstructionType))
						{
							if ((tp.PartType == ToothPartType.LingualModel) || (tp.PartType == ToothPartType.LoadedModel) || (tp.PartType == ToothPartType.BuccalModel))
							{
								if (t[ToothPartType.MaterialisticIndentation] != null)
								{
									if (!Config.ApplicationSettings.Premanufactured_AlwaysSnapModelsToScale)
									{
										DentalProcessors.LoadToothmodelProcessor.UpdatePreManufacturedToothFromLibraryTooth(t, true);
									}
									else
									{
										DentalProcessors.LoadToothmodelProcessor.UpdatePreManufacturedToothFromLibraryTooth(t, true);
										DentalProcessors.LoadToothmodelProcessor.UpdatePreManufacturedToothToLibraryTooth(t, true);
									}
								}
							}
						}
					}
					// With a processor, the mesh-modified event is queued; without one,
					// FinalizeActionForChangedToothLibraryModelParts raises it directly after
					// contact guessing.
					if (processorUsedOrNullptr != null)
					{
						processorUsedOrNullptr.EnqueueToothPartMeshModifiedEvent(tp, new OnToothPartChangedEventArgs());
					}
				}
				// The processor type recorded here is what GetApplicableTeeth later reads to lower
				// its priority.
				if (processorUsedOrNullptr != null)
				{
					if ((processorUsedOrNullptr.GetType() == typeof(CorrectPlacementProcessorNew)) || (processorUsedOrNullptr.GetType() == typeof(CorrectPlacementProcessorNew)))
					{
						tp.SetProcessorsUsed(typeof(CorrectPlacementProcessorNew));
						tp.SetProcessorsUsed(typeof(CorrectPlacementProcessorNew));
					}
					else
						tp.SetProcessorsUsed(processorUsedOrNullptr.GetType());
				}
				tp.ClearMeshData("MesialDirection");
				tp.ClearMeshData("OcclusalDirection");
			}
		}

		/// <summary>
		/// Multi-tooth parts are skipped for finalization, but contact guessing runs once over the
		/// whole list, including them.
		/// </summary>
		public static void FinalizeActionForChangedToothLibraryModelParts(List<ToothPart> parts, IProcessor processorUsedOrNullptr, UndoRedoControlInformation undoRedoControlInformationOrNull)
		{
			foreach (ToothPart tp in parts)
			{
				if (tp.Teeth.Count != 1)
				{
					Trace.Assert(false, "This can't work properly for parts that belong to multiple teeth");
					continue;
				}
				FinalizeActionForChangedToothLibraryModelPart(tp, processorUsedOrNullptr, undoRedoControlInformationOrNull);
			}
			GuessApproximalContactsIfRequiredForToothParts(parts);
			if (processorUsedOrNullptr == null)
			{
				foreach (ToothPart tp in parts)
					tp.RaiseOnToothPartMeshModified(new OnToothPartChangedEventArgs());
			}
		}

		public override void FinalizeAction()
		{
			base.FinalizeAction();
			// Contacts are guessed after base finalization, over every part to modify (argument
			// true).
			GuessApproximalContactsIfRequiredForToothParts(GetAllPartsToModify(true));
		}

		/// <summary>
		/// Priority drops to 0 when every returned tooth's input part was already handled by this
		/// processor. It also drops when every anatomic input part not yet handled was loaded by
		/// LoadSingleToothmodelProcessor, which holds when no such part exists. Example: three
		/// teeth all handled gives numProcUsed 3 == Count, so priority 0.
		/// </summary>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> ret = base.GetApplicableTeeth(tryTeeth, ref priority);
			if (ret != null && ret.Count != 0)
			{
				int numProcUsed = 0;
				bool alllLoadModelsToothUsedWithoutThisProcessor = true;
				foreach (Tooth t in ret)
				{
					ToothPart p = GetPartForInput(t);
					if (ToothPartTypeCollection.AnatomicParts.Contains(p.PartType) && !p.GetProcessorsUsed(this.GetType()))
					{
						alllLoadModelsToothUsedWithoutThisProcessor = alllLoadModelsToothUsedWithoutThisProcessor && (p.GetProcessorsUsed(typeof(LoadSingleToothmodelProcessor)));
					}
					if (p.GetProcessorsUsed(typeof(CorrectPlacementProcessorNew)))
						++numProcUsed;
				}
				if (numProcUsed == ret.Count)
					priority = 0;
				if (alllLoadModelsToothUsedWithoutThisProcessor)
					priority = 0;
				return ret;
			}
			return ret;
		}

		/// <summary>
		/// Both paths release the undo/redo information first; the finally blocks make base
		/// disposal run even if that release throws.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					ReleaseResources();
				}
				finally
				{
					base.Dispose(disposing);
				}
			}
			else
			{
				try
				{
					ReleaseUndoRedoControlInformation();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}
		#endregion

	}

	/// <summary>
	/// Bridge loader for smile design: it always allows overriding imported tooth models, and
	/// settings decide whether bridges of one jaw are combined, whether teeth of all bridges are
	/// applicable, and whether existing scan placement is ignored.
	/// </summary>
	[ProcessorTypeMightNotExistInOlderVersions]
	public class SmileDesignLoadBridgeModelsProcessor : LoadBridgeModelsProcessor
	{
		public SmileDesignLoadBridgeModelsProcessor()
		{
			AllowOverrideImportedToothModels = true;
			if (Config.ApplicationSettings.SmileDesignLoadBridgeAllowMultipleSegments)
			{
				CombineAllBridgesOfOneJawIntoOne = true;
			}
			if (Config.ApplicationSettings.SmileDesignLoadBridgeAllowLoadUpperAndLowerTogether
				|| (Config.ApplicationSettings.SmileDesignLoadBridgeAllowLoadUpperAndLowerTogetherInSmilePlanningModes && (Config.ApplicationSettings.ExoOrthoMode || Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode || Config.ApplicationSettings.SmileDesignOnlyMode)))
			{
				GetApplicableTeethSouldReturnTeethOfAllBridges = true;
			}
			if (Config.ApplicationSettings.SmileDesignLoadBridgeIgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem)
			{
				IgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem = true;
			}
			else
			{
				IgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem = false;
			}
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			return new ToothPartTypeCollection();
		}

		/// <summary>
		/// Every tooth counts as a pontic, whatever the flag.
		/// </summary>
		public override bool IsPontic(Tooth t, bool considerWaxupTeethAsPontics)
		{
			return true;
		}

		protected override bool SerializationDisabledAfterLoadAndInitToothModelsForAllTeeth { get => false; }

		/// <summary>
		/// Always returns false without registering anything.
		/// </summary>
		protected override bool RegisterBowWithPreparations(List<Tooth> teeth, bool mayEstimateAxis)
		{
			return false;
		}
	}
}
