/*
 * Decides which teeth qualify for crown generation through the cloud backend, and marks tooth
 * parts with mesh metadata so that the local crown generation step skips them. GetApplicableTeeth
 * filters by application settings, by IsCrownGenAllowedAndPossible and by the crown generation
 * service before the base class check. PrepareAction clears the avoid-high-priority flags and
 * takes a snapshot of the applicable teeth. FinalizeAction sets _isFinalized, which
 * GetRequiredReconstructionType reads. FinalizeActionForTooth writes skip flags and records each
 * in an undo list of weak references, which UndoAction later clears. UnlockAICrownDueToAccept
 * removes lock and crypto-only markers from an accepted, locked crown.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using DentalProcessors.Models.Interface.Services;

namespace DentalProcessors
{
	public partial class CloudBackendCrownGenerationProcessor : IProcessor
	{
		internal IProcessorApplicableCheckerService _processorApplicableService;
		/// <summary>
		/// Queried by
		/// SetCloudCrownGenerationAvoidHighPriorityWhileCalculatingCrownGenerationProcessor to
		/// choose between storing 2 (tooth in a bridge whose bottoms are done already) or 1.
		/// </summary>
		internal ICrownAndBridgeInfoService _crownAndBridgeInfoService;

		/// <summary>
		/// When true, GetRequiredReconstructionType skips the cloud availability check and returns
		/// the service's supported types.
		/// </summary>
		public bool IgnoreCloudBackendAndInstanceChecks = false;

		#region Construction and Destruction

		public CloudBackendCrownGenerationProcessor(IProcessorApplicableCheckerService applicableCheckerService,
			ICrownAndBridgeInfoService crownAndBridgeInfoService)
			: base()
		{
			// Stays true until every assignment below has run; if any of them throws, the finally
			// block disposes the base object instead of leaving a half-built processor.
			bool disposeThis = true;
			try
			{
				_processorApplicableService = applicableCheckerService;
				_crownAndBridgeInfoService = crownAndBridgeInfoService;

				ControlTypeName = "DentalProcessorControls.CloudBackendCrownGenerationProcessorControl";
				JawMovementAllowed = false;
				m_DongleModuleID = 0;
				MultithreadAction = true;

				// set the success flag so we will not dispose this object
				disposeThis = false;
			}
			finally
			{
				// if the construction of this object failed, we need to cleanup everything we have
				if (disposeThis) base.Dispose(true);
			}
		}

		#region local RefCounter
		/// <summary>
		/// With disposing true, MyDispose runs before base.Dispose(true); otherwise Dispose_L runs
		/// before base.Dispose(false). Both paths end in Dispose_L, and the finally blocks dispose
		/// the base class even when releasing local state throws.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					MyDispose();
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
					Dispose_L();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}
		#endregion
		#region local RefCounter
		private void MyDispose()
		{
			Dispose_L();
		}
		#endregion
		#region local RefCounter
		/// <summary>
		/// Drops the undo list without clearing the metadata it refers to, and disposes the
		/// auto-articulator processor if it implements IDisposable; clearing the reference makes a
		/// second call do nothing more.
		/// </summary>
		private void Dispose_L()
		{
			UndoActionCloudCrownGenerationSkipCrownGenerationProcessor = null;
			if (UsedAutoArticulatorProcessor != null)
			{
				IDisposable ddisp = UsedAutoArticulatorProcessor as IDisposable;
				if (ddisp != null) ddisp.Dispose();
				UsedAutoArticulatorProcessor = null;
			}
		}
		#endregion

		#endregion

		#region Configuration Methodes

		// Hier wird eine Collection der verbotenen Regionen zurückgegeben. 
		public override ToothPartTypeCollection GetForbiddenParts()
		{
			ToothPartTypeCollection toothPartCollection = ToothPartTypeCollection.None;

			// GC.KeepAlive keeps this instance reachable until the result is ready, so it cannot
			// be finalized mid-call; the other getters use the same pattern.
			GC.KeepAlive(this);

			return toothPartCollection;
		}


		// Hier wird eine Collection der Eingabeparts zurückgegeben. 
		public override ToothPartTypeCollection GetInputParts()
		{
			ToothPartTypeCollection toothPartCollection = new ToothPartTypeCollection(ToothPartType.Original, ToothPartType.PreparationMargin);

			GC.KeepAlive(this);

			return toothPartCollection;
		}

		// An dieser Stelle kann man sagen, welche Region auch dann benötigt werden, wenn im Dialog nicht ausgewählt wurden
		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection();
		}

		// Hier wird eine Collection der modifizierten Parts zurückgegeben. 
		public override ToothPartTypeCollection GetModifiedParts()
		{
			// FinalizeActionForTooth looks up the tooth's part by this collection; when one
			// exists, the skip flag is written on it rather than on the input part.
			ToothPartTypeCollection toothPartCollection = new ToothPartTypeCollection(ToothPartType.To, ToothPartType.Preparation, ToothPartType.InternalParts);

			GC.KeepAlive(this);

			return toothPartCollection;
		}

		// Hier wird eine Collection der modifizierten Parts zurückgegeben. 
		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			ToothPartTypeCollection toothPartCollection = ToothPartTypeCollection.Adapted;

			GC.KeepAlive(this);

			return toothPartCollection;
		}

		public override ConstructionParamCollection GetModifiedConstructionParameters()
		{
			ConstructionParamCollection constructionParamCollection = ConstructionParamCollection.CloudCrownGenParameters;

			GC.KeepAlive(this);

			return constructionParamCollection;
		}

		// This will set hight priority on some tooth parts to force their execution before this processor, but only if the other processor is planned for actual execution
		// this metod is not allowed to influence the sellection dialog of the done action
		public override bool? UseHighPriorityIfNoModifiedPartIsNotPresent(Tooth t)
		{
			// Returns false for every tooth.
			return false;
		}

		#endregion



		#region Computation


		public override void FinalizeActionForTooth(Tooth t)
		{
			// Looked up before the applicability check because the part is marked as used by this
			// processor even when the tooth is not applicable.
			ToothPart tp = t.GetPartByType(GetModifiedParts());

			ToothPart tpin;
			
			int toothPriority = 0;
			// A null applicability answer counts as applicable, but a priority of 0 or less still
			// skips flagging. The modified part gets the plain key (not input); without it, the
			// input part gets the key suffixed with the tooth number.
			if (IsApplicableTooth(t, this.Teeth, ref toothPriority).GetValueOrDefault(true) && toothPriority > 0)
			{
				if (tp != null)
				{
					SetCloudCrownGenerationSkipCrownGenerationProcessor(tp, t, false);
				}
				else
				{
					tpin = GetPartForInput(t);
					if (tpin != null)
					{
						SetCloudCrownGenerationSkipCrownGenerationProcessor(tpin, t, true);
					}
				}
			}

			if (tp != null)
			{
				tp.SetProcessorsUsed(this.GetType());
			}
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			ReconstructionTypeCollection toothTypeCollection = new ReconstructionTypeCollection();

			// While cloud generation is unavailable, an empty collection is returned unless a
			// prepared tooth list exists and FinalizeAction has run. A finalized run therefore
			// keeps reporting the supported types.
			if (!IgnoreCloudBackendAndInstanceChecks && !IsCrownGenAllowedAndPossible(true))
			{
				if (_PrepareActionLastTeeth == null || !this._isFinalized || _PrepareActionLastTeeth.Count == 0)
				{
					GC.KeepAlive(this);
					return toothTypeCollection;
				}
			}

			toothTypeCollection = DentalServices.CrownGeneration.ReconstructionTypesSupported;

			GC.KeepAlive(this);

			return toothTypeCollection;
		}

		/// <summary>
		/// Returns no teeth for null or empty input, when the processor is forbidden, or when cloud
		/// generation is unavailable. Only the forbidden branch also sets priority to 0.
		/// </summary>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			if (tryTeeth == null || tryTeeth.Count == 0)
			{
				return new List<Tooth>();
			}
			// Forbidden everywhere, or forbidden in the wizard while computing for the wizard; a
			// null wizard flag counts as false.
			if (DentalData.Config.ApplicationSettings.CloudBackendCrownGenerationProcessorForbidden || (DentalData.Config.ApplicationSettings.CloudBackendCrownGenerationProcessorForbiddenInWizard && (base.CalculateApplicableTeethForWizard ?? false)))
			{
				priority = 0;
				return new List<Tooth>();
			}
			if (!IsCrownGenAllowedAndPossible(true))
			{
				return new List<Tooth>();
			}
			// Only the first tooth's jaw is passed. The service's list, not tryTeeth, then goes to
			// the base check.
			List<Tooth> suitableTeeth = DentalServices.CrownGeneration.CheckIfWholeCaseIsSuitableAndFindApplicableTeeth(tryTeeth[0].Jaw);
			if (suitableTeeth == null || suitableTeeth.Count == 0)
			{
				return new List<Tooth>();
			}
			return base.GetApplicableTeeth(suitableTeeth, ref priority);
		}

		// The ToothPriority will specify the execution order. Lower numbers get executed first.
		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			// The two extra output flags of the five-argument overload are discarded.
			bool dummy1 = false;
			bool dummy2 = false;
			return IsApplicableTooth(t, tryTeeth, ref toothPriority, ref dummy1, ref dummy2);
		}

		/// <summary>
		/// True only when the backend is enabled or the user may be asked to enable it, the backend
		/// is not forbidden, and, if the argument is true, cloud crown generation is currently
		/// allowed. The session flag then decides, with null meaning allowed. Example: backend
		/// enabled, not forbidden, argument false and session flag null gives true even if
		/// CloudBackendCrownGenerationAllowed is false.
		/// </summary>
		public static bool IsCrownGenAllowedAndPossible(bool checkCurrentStateOfCloudBackendCrownGenerationAllowed)
		{
			// check if Cloud Backend is enabled and if Cloud Crown Generation is enabled and this user session is allowed
			if (DentalData.Config.ApplicationSettings.CloudBackendEnabled || DentalData.Config.ApplicationSettings.CloudBackendCrownGenerationAskToEnableCloudBackend)
			{
				if (!DentalData.Config.ApplicationSettings.CloudBackendForbidden)
				{
					if (!checkCurrentStateOfCloudBackendCrownGenerationAllowed || DentalData.Config.ApplicationSettings.CloudBackendCrownGenerationAllowed)
					{
						return DentalData.Config.ApplicationSettings.CloudBackendCrownGenerationAllowedForThisUserSession ?? true;
					}
				}
			}

			return false;
		}

		#endregion

		/// <summary>
		/// Snapshot of ApplicableTeeth from PrepareAction; together with _isFinalized it lets
		/// GetRequiredReconstructionType keep returning types for a finished run.
		/// </summary>
		private List<Tooth> _PrepareActionLastTeeth;
		private bool _isFinalized = false;

		public override void PrepareAction()
		{
			// Clears the avoid-high-priority flag on each applicable tooth's input part before the
			// base preparation runs.
			foreach (Tooth t in this.ApplicableTeeth)
			{
				SetCloudCrownGenerationAvoidHighPriorityWhileCalculatingCrownGenerationProcessor(t, false);
			}

			_isFinalized = false;
			// Copied, so later changes to ApplicableTeeth do not alter the snapshot.
			_PrepareActionLastTeeth = new List<Tooth>(ApplicableTeeth);
			// call parent
			base.PrepareAction();
		}

		/// <summary>
		/// If the wizard-forbidden setting was false or never backed up and is now true, it is
		/// reset to false and a session event is logged. The auto articulator is undone before the
		/// base undo, and the skip flags are cleared last.
		/// </summary>
		public override void UndoAction()
		{
			// reset the settings again
			if (!_UndoActionCloudBackendCrownGenerationProcessorForbiddenInWizardBefore.GetValueOrDefault(false))
			{
				if (DentalData.Config.ApplicationSettings.CloudBackendCrownGenerationProcessorForbiddenInWizard)
				{
					DentalConfig.ErrorReporting.AddSessionEvent("CloudBackendCrownGenerationProcessor.UndoAction.CloudBackendCrownGenerationProcessorForbiddenInWizardSetBackToFalse");
					DentalData.Config.ApplicationSettings.CloudBackendCrownGenerationProcessorForbiddenInWizard = false;
				}
			}

			// Some processor may need to be informed about reset once done
			if (UsedAutoArticulatorProcessor != null)
			{
				UsedAutoArticulatorProcessor.UndoAction();
			}
			// call parent
			base.UndoAction();
			UndoActionCloudRestoreCrownGenerationSkipCrownGenerationProcessor();
		}

		public override void FinalizeAction()
		{
			base.FinalizeAction();
			// Set only after the base finalization returns; if that throws, the flag stays false.
			this._isFinalized = true;
		}

		#region additional helper MetaData for UndoAction

		/// <summary>
		/// Each entry holds the tooth number, whether the input-part key was used, and a weak
		/// reference to the part, so the list does not keep parts alive.
		/// </summary>
		private List<Tuple<int, bool, WeakReferenceT<ToothPart>>> UndoActionCloudCrownGenerationSkipCrownGenerationProcessor = null;

		/// <summary>
		/// Clears each still-live, undisposed part's skip flag under the key it was set with: the
		/// plain key for modified parts, or for input parts the key with the tooth number appended
		/// (tooth 14 gives the key ending _14). The list is dropped afterwards.
		/// </summary>
		public virtual void UndoActionCloudRestoreCrownGenerationSkipCrownGenerationProcessor()
		{
			List<Tuple<int, bool, WeakReferenceT<ToothPart>>> undoInfo = UndoActionCloudCrownGenerationSkipCrownGenerationProcessor;
			if (undoInfo != null)
			{
				foreach (Tuple<int, bool, WeakReferenceT<ToothPart>> ri in undoInfo)
				{
					WeakReferenceT<ToothPart> riT3 = ri.Item3;
					if (riT3 != null)
					{
						ToothPart rp = riT3.Target;
						if (rp != null && !rp.IsDisposedViewerObject)
						{
							bool isInputPart = ri.Item2;
							int rtn = ri.Item1;
							if (!isInputPart)
							{
								rp.ClearMeshData("CloudCrownGenerationSkipCrownGenerationProcessor");
							}
							else
							{
								rp.ClearMeshData("CloudCrownGenerationSkipCrownGenerationProcessor_" + rtn);
							}
						}
					}
				}
			}
			UndoActionCloudCrownGenerationSkipCrownGenerationProcessor = null;
		}

		/// <summary>
		/// Adds an entry unless a live entry already has the same part instance, input kind and
		/// tooth number, so repeated calls do not duplicate. Entries whose part was collected or
		/// disposed do not block a new one.
		/// </summary>
		public virtual void UndoActionCloudStoreCrownGenerationSkipCrownGenerationProcessor(ToothPart tp, Tooth t, bool isInputPart)
		{
			if (tp != null && t != null)
			{
				if (UndoActionCloudCrownGenerationSkipCrownGenerationProcessor == null) UndoActionCloudCrownGenerationSkipCrownGenerationProcessor = new List<Tuple<int, bool, WeakReferenceT<ToothPart>>>();
				// In each case add a new Tooth to restore the data
				foreach (Tuple<int, bool, WeakReferenceT<ToothPart>> ri in UndoActionCloudCrownGenerationSkipCrownGenerationProcessor)
				{
					WeakReferenceT<ToothPart> riT3 = ri.Item3;
					if (riT3 != null)
					{
						ToothPart rp = riT3.Target;
						if (rp != null && !rp.IsDisposedViewerObject)
						{
							bool isInputPart2 = ri.Item2;
							int rtn = ri.Item1;
							if (object.ReferenceEquals(rp, tp) && isInputPart == isInputPart2 && rtn == t.ToothNumber) return;
						}
					}
				}

				UndoActionCloudCrownGenerationSkipCrownGenerationProcessor.Add(new Tuple<int, bool, WeakReferenceT<ToothPart>>(t.ToothNumber, isInputPart, new WeakReferenceT<ToothPart>(tp)));
			}
		}

		/// <summary>
		/// Does nothing if the part already holds a positive value under the key, so the undo list
		/// only records flags this method wrote. A missing value is null, and null &gt; 0 is false,
		/// so a missing flag gets written.
		/// </summary>
		public virtual void SetCloudCrownGenerationSkipCrownGenerationProcessor(ToothPart tp, Tooth t, bool isInputPart)
		{
			if (tp != null && t != null)
			{
				string md = "CloudCrownGenerationSkipCrownGenerationProcessor";
				if (isInputPart) md += "_" + t.ToothNumber;
				int? val = CrownGenerationToothPartInformation.GetMetaData_IntForCrownGen(tp, md);
				if (val > 0) return;
				// The undo entry is stored before the flag is written.
				UndoActionCloudStoreCrownGenerationSkipCrownGenerationProcessor(tp, t, isInputPart);
				tp.SetMeshData_Int(md, 1);
			}
		}

		/// <summary>
		/// When enabling, stores 2 if the tooth is in a bridge whose bottoms are done already,
		/// otherwise 1; disabling removes the key. Nothing happens when the tooth has no input
		/// part.
		/// </summary>
		public virtual void SetCloudCrownGenerationAvoidHighPriorityWhileCalculatingCrownGenerationProcessor(Tooth t, bool enabled)
		{
			if (t != null)
			{
				ToothPart tp = GetPartForInput(t);
				if (tp == null) return;
				string md = "CloudCrownGenerationAvoidHighPriorityWhileCalculatingCrownGenerationProcessor_" + t.ToothNumber;
				bool isInBarTypeBridgeWithBottomsDoneAlread = _crownAndBridgeInfoService.IsToothInBridgeWithBottomsDoneAlready(t);

				if (enabled)
				{
					tp.SetMeshData_Int(md, isInBarTypeBridgeWithBottomsDoneAlread ? 2 : 1);
				}
				else
				{
					tp.ClearMeshData(md);
				}
			}

		}

		/// <summary>
		/// Returns 0 when the tooth is null, has no input part, or the key is unset.
		/// </summary>
		public virtual int GetCloudCrownGenerationAvoidHighPriorityWhileCalculatingCrownGenerationProcessor(Tooth t)
		{
			if (t == null) return 0;
			ToothPart tp = GetPartForInput(t);
			string md = "CloudCrownGenerationAvoidHighPriorityWhileCalculatingCrownGenerationProcessor_" + t.ToothNumber;
			return tp?.GetMeshData_Int(md) ?? 0;
		}
		#endregion

		#region Crown Accepted / Rejected Method for StateInformation
		/// <summary>
		/// Returns Error unless the part has triangles and a positive Result value. Accepted and
		/// locked: unlocks and returns OK. Accepted but not locked returns NothingToDo; rejected
		/// returns Error; otherwise OperationNotPerformed. Exceptions are reported and return
		/// Exception.
		/// </summary>
		public RetVal UnlockAICrownDueToAccept(ToothPart tp)
		{
			if (tp != null && tp.TriangleCount != 0)
			{
				int? val = CrownGenerationToothPartInformation.GetMetaData_IntForCrownGen(tp, "Result");
				if ((val ?? 0) <= 0) return RetVal.Error;
				try
				{
					if (CrownGenerationToothPartInformation.IsAcceptedCrown(tp) == true)
					{
						if (CrownGenerationToothPartInformation.IsLockedCrown(tp) == true)
						{
							int? tpisActi = tp.GetMeshData_Int("IsConfidentialActivatedFlags");
							int tpisActiFlags = tpisActi ?? 0;
							int isLockedConfB = DentalServices.CrownGeneration.IsLockedCrown_IsConfidentialActivatedFlags;
							// Clears only the lock bits: flags 6 with lock bits 2 gives 4.
							// IsConfidentialActivated is zeroed only when some lock bit was set.
							if ((isLockedConfB & tpisActiFlags) != 0)
							{
								//confidential processing can be removed
								int newActiFlags = (~(isLockedConfB) & tpisActiFlags);
								tp.SetMeshData_Int("IsConfidentialActivatedFlags", newActiFlags);
								tp.SetMeshData_Int("IsConfidentialActivated", 0);
							}
							tp.SetMeshData_Int("SubObject_SaveMeshToFileAllowCryptoOnly", null);
							tp.SetMeshData_Int("SubObject_SaveMeshToFileAllowCryptoOnly_0", null);
							tp.SetMeshData_Int("SaveMeshToFileAllowCryptoOnly", null);

							// Each suffix is stripped once if present, in this order. The
							// configured extension is added only when no extension is left.
							// Example: crown.stl.drmsdfa becomes crown.stl, while crown.drmsdfa
							// becomes crown with the configured extension.
							string fn = tp.FileName;
							if (!String.IsNullOrWhiteSpace(fn))
							{
								if (fn.ToLowerInvariant().EndsWith(".drmsdfa"))
								{
									fn = System.IO.Path.ChangeExtension(fn, null);
								}
								if (fn.ToLowerInvariant().EndsWith(".outputdisabled"))
								{
									fn = System.IO.Path.ChangeExtension(fn, null);
								}
								if (!String.IsNullOrWhiteSpace(fn) && String.IsNullOrWhiteSpace(System.IO.Path.GetExtension(fn)))
								{
									fn = System.IO.Path.ChangeExtension(fn, DentalData.Config.ApplicationSettings.SaveToothModelsOpenFileExtension);
								}
								tp.FileName = fn;
							}
							// The name kept in ToothModelFileName metadata gets the same
							// treatment.
							string fni = tp.GetMeshData_String("ToothModelFileName");
							if (!String.IsNullOrWhiteSpace(fni))
							{
								if (fni.ToLowerInvariant().EndsWith(".drmsdfa"))
								{
									fni = System.IO.Path.ChangeExtension(fni, null);
								}
								if (fni.ToLowerInvariant().EndsWith(".outputdisabled"))
								{
									fni = System.IO.Path.ChangeExtension(fni, null);
								}
								if (!String.IsNullOrWhiteSpace(fni) && String.IsNullOrWhiteSpace(System.IO.Path.GetExtension(fni)))
								{
									fni = System.IO.Path.ChangeExtension(fni, DentalData.Config.ApplicationSettings.SaveToothModelsOpenFileExtension);
								}
								tp.SetMeshData_String("ToothModelFileName", fni);
							}
							tp.ClearMeshData("CloudCrownGenerationLockCrownUntilAccept");
							tp.ClearMeshData("ToothModelCloudCrownGenerationLockCrownUntilAccept");
							tp.SetMeshData_Int("CloudCrownGenerationLockCrownUntilAccept", 0);
							tp.SetMeshData_Int("ToothModelCloudCrownGenerationLockCrownUntilAccept", 0);
							return RetVal.OK;
						}
						else
						{
							return RetVal.NothingToDo;
						}
					}
					else if (CrownGenerationToothPartInformation.IsRejectedCrown(tp) == true)
					{
						return RetVal.Error;
					}
					else
					{
						return RetVal.OperationNotPerformed;
					}
				}
				catch (Exception ex)
				{
					DentalConfig.ErrorReporting.HandleException(new Exception("CloudBackendCrownGenerationProcessor::UnlockAICrownDueToAcceptException", ex), false);
					return RetVal.Exception;
				}
			}
			return RetVal.Error;
		}
		#endregion

		/// <summary>
		/// Undone in UndoAction; Dispose_L disposes it if it implements IDisposable.
		/// </summary>
		public Models.Interface.IAutoArticulatorProcessor UsedAutoArticulatorProcessor { get; set; }

		public override void UndoActionStoreBackup(bool overWriteExistingBackup)
		{
			base.UndoActionStoreBackup(overWriteExistingBackup);
			// Captured only on the first backup or when overwriting is requested, so UndoAction
			// compares against the value from that backup.
			if (_UndoActionCloudBackendCrownGenerationProcessorForbiddenInWizardBefore == null || overWriteExistingBackup)
			{
				_UndoActionCloudBackendCrownGenerationProcessorForbiddenInWizardBefore = DentalData.Config.ApplicationSettings.CloudBackendCrownGenerationProcessorForbiddenInWizard;
			}
		}

		/// <summary>
		/// Null until the first backup; UndoAction treats null like false.
		/// </summary>
		private bool? _UndoActionCloudBackendCrownGenerationProcessorForbiddenInWizardBefore = null;

		/// <summary>
		/// Returns false unless the tooth is given and both margin-detection trigger settings are
		/// on. Multi-unit abutments return the stock abutment flag, which is null if a config is
		/// missing; abutment-only and crown-side types return false; any temporary bridge implant
		/// part gives false. Without an implant, pontics return false and preparation-margin types
		/// true; ortho types return true for those or pontics; abutment or implant types return
		/// true; other cases return null.
		/// </summary>
		protected virtual bool? AllowCloudBackendCrownGenerationAllowTriggerFromMarginDetectionReplacesWizardClick(Tooth t)
		{
			if (t != null)
			{
				if (DentalData.Config.ApplicationSettings.CloudBackendCrownGenerationAllowTriggerFromMarginDetection
					&& DentalData.Config.ApplicationSettings.CloudBackendCrownGenerationAllowTriggerFromMarginDetectionReplacesWizardClick)
				{
					if (t.ImplantType == DentalData.ImplantType.MultiUnitAbutment)
					{
						return t.ImplantConfigs?.StockAbutmentConfig?.IsMultiUnitAbutment;
					}
					if (t.ImplantType == DentalData.ImplantType.AbutmentOnly)
					{
						return false;
					}
					if (t.ImplantType == DentalData.ImplantType.CrownSide || t.ImplantType == DentalData.ImplantType.EGalvanoCrownSide)
					{
						return false;
					}
					if (t[ToothPartType.BridgeImplantTemp] == null && t[ToothPartType.BridgeTempImplantInformation] == null)
					{
						if (t.ImplantType == DentalData.ImplantType.None)
						{
							if (DentalData.ReconstructionTypeCollection.PonticsOrWaxupPontic.Contains(t.ReconstructionType)) return false;
							if (DentalData.ReconstructionTypeCollection.PreparationMarginReconstructionTypesWhenImplantTypeIsNone.Contains(t.ReconstructionType)) return true;
							return null;
						}
						if (t.ImplantType == DentalData.ImplantType.OrthoImplant || t.ImplantType == DentalData.ImplantType.OrthoUnit)
						{
							if (DentalData.ReconstructionTypeCollection.PreparationMarginReconstructionTypesWhenImplantTypeIsNone.Contains(t.ReconstructionType) || DentalData.ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType)) return true;
							return false;
						}
						if (DentalData.ImplantTypeCollection.ImplantAbutments.Contains(t.ImplantType) || DentalData.ImplantTypeCollection.ImplantWithoutAbutments.Contains(t.ImplantType))
						{
							return true;
						}
						return null;
					}
					return false;
				}
				return false;
			}
			return false;
		}

		/// <summary>
		/// A null setting counts as enabled for the outer check but as disabled inside. An implant
		/// type needing the library, with no reference, temp bridge or adjacent abutment parts and
		/// with markers allowed, returns true if the setting is true, the full margin is missing,
		/// or markers may not cut out scan data. Example: a null setting with a full margin and
		/// cut-out allowed gives false.
		/// </summary>
		protected virtual bool DoPostponedUntilAbutmentMarkerDefinitionDone(Tooth t)
		{
			if (t == null) return false;
			if (DentalData.Config.ApplicationSettings.CloudBackendCrownGenerationPostponedUntilAbutmentMarkerDefinitionDone ?? true)
			{
				// Ask AbutmentMarker
				if (DentalData.ImplantTypeCollection.ImplantTypesRequireImplantLibrary.Contains(t.ImplantType)
					&& t[ToothPartType.ImplantReference] == null && t[ToothPartType.BridgeTempImplantInformation] == null && t[ToothPartType.AdjacentAbutments] == null)
				{
					if (DentalProcessorDLL.AbutmentMarkerAllowed)
					{
						// if enabled and implant and not yet done and margin does not only contain wizard result or if this behaviour is disabled always detect.
						if ((DentalData.Config.ApplicationSettings.CloudBackendCrownGenerationPostponedUntilAbutmentMarkerDefinitionDone ?? false)
							|| t[ToothPartType.OriginalMarginFull] == null || !DentalData.Config.ApplicationSettings.AbutmentMatchingUpdateUsedMarkersMayCutoutScandata)
						{
							return true;
						}
					}
				}
			}
			return false;
		}
	}
}
#pragma warning restore 1591
