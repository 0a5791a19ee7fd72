/*
 * Turns library or anatomic tooth models into pontics, and back, by closing or opening the hole in
 * the bottom of their mesh. FinalizeAction is the processor path. It takes the Library input
 * parts, stores an undo backup, closes each hole, retypes the part as Pontic and makes sure a
 * minimum pontic thickness is set. The static helpers decide for each part whether its hole should
 * be open or closed. They compare the target type with the mesh's current state, and one of them
 * first retypes the parts according to whether the tooth counts as a pontic.
 */
using System;
using System.Collections.Generic;

using DentalBaseDotNet;

using DentalConfig;

using DentalData;

using DentalHelperLib;

namespace DentalProcessors
{
	public partial class ConvertLibraryModelToPonticProcessor : IProcessor, IProcessorNonInteractive, IProcessorNonInteractiveAskToDoIt
	{
		/// <summary>
		/// Backs the WatchDog property and may be null; FinalizeAction then uses a fresh local
		/// watchdog instead.
		/// </summary>
		public AsyncOperationWatchDog _watchDog;

		// Methods
		public  ConvertLibraryModelToPonticProcessor()
		{
			// flag1 only becomes true after every setting succeeds, so if one of them throws, the
			// finally block disposes the base before the exception propagates.
			bool flag1 = false;
			try
			{
				this.ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";
				this.ModifiesOnlyOnePart = false;
				this.MultithreadAction = false;
				this.JawMovementAllowed = false;
				flag1 = true;
			}
			finally
			{
				if (!flag1)
				{
					base.Dispose(true);
				}
			}
		}

		public override void PrepareAction()
		{
			base.PrepareAction();
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			// Only Library parts are inputs; FinalizeAction ignores every other type.
			return new ToothPartTypeCollection(ToothPartType.Library);
		}

		public override ConstructionParamCollection GetModifiedConstructionParameters()
		{
			return new ConstructionParamCollection(ConstructionParam.PonticMinThickness);
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			// Both types are listed because FinalizeAction retypes Library parts to Pontic.
			ToothPartTypeCollection modifiedParts = new ToothPartTypeCollection((ToothPartTypeCollection)ToothPartType.Library, (ToothPartTypeCollection)ToothPartType.Pontic);
			GC.KeepAlive(this);
			return modifiedParts;
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			// Null means no reconstruction type is required.
			return null;
		}

		public override ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
			// Teeth reconstructed as inlays are excluded from this processor.
			ReconstructionTypeCollection forbiddenReconstructionType = ReconstructionTypeCollection.Inlays;
			GC.KeepAlive(this);
			return forbiddenReconstructionType;
		}


		/// <summary>
		/// Runs the per-part overload on every library, anatomic, pontic, coping and pontic-cast
		/// part with no type override, so each part's own type decides the target. It returns
		/// part/result pairs, or null for a null tooth.
		/// </summary>
		public static List<KeyValuePair<ToothPart, bool?>> AutoOpenOrCloseHoleForPonticOrAnatomicCrownToMatchCurrentPartType(Tooth t, IProcessor processorOrNullptr)
		{
			if (t is null)
				return null;
			List<KeyValuePair<ToothPart, bool?>> toReturn = new List<KeyValuePair<ToothPart, bool?>>();

			foreach (ToothPart tp in t.GetAllPartsByType(
				new ToothPartTypeCollection(ToothPartType.Library, ToothPartType.Anatomic, 
				   ToothPartType.Pontic, ToothPartType.Coping, ToothPartType.PonticCast
				)))
			{
				Jaw jawToTryToTranslatePathInLibDirOfOldSceneToCurrentInstallationUsingThisJaw = t.Jaw;
				bool? ok = AutoOpenOrCloseHoleForPonticOrAnatomicCrownToMatchCurrentPartType(t, tp, null, jawToTryToTranslatePathInLibDirOfOldSceneToCurrentInstallationUsingThisJaw, processorOrNullptr);
				KeyValuePair<ToothPart, bool?> ptp = new KeyValuePair<ToothPart, bool?>(tp, ok);
				toReturn.Add(ptp);
			}

			return toReturn;
		}

		/// <returns>true on success, false on failure and nullptr if non of these was done</returns>
		public static bool? AutoOpenOrCloseHoleForPonticOrAnatomicCrownToMatchCurrentPartType(Tooth t, ToothPart tp, bool? overrideIsPonticPartTypeDetection, Jaw jawToTryToTranslatePathInLibDirOfOldSceneToCurrentInstallationUsingThisJaw, IProcessor processorOrNullptr)
		{
			if (tp is null)
				return null;

			try
			{
				// Parts without triangles are skipped and yield null.
				if (tp.TriangleCount > 0)
				{

					if (t is null)
						t = tp.Tooth;

					// Jaw fallback order is the argument, then the tooth's jaw, then the part's
					// own jaw.
					if (jawToTryToTranslatePathInLibDirOfOldSceneToCurrentInstallationUsingThisJaw is null && !(t is null))
						jawToTryToTranslatePathInLibDirOfOldSceneToCurrentInstallationUsingThisJaw = t.Jaw;

					string FileNameForTestIfPonticIsAnLibraryFile = tp.FileName;
					if (jawToTryToTranslatePathInLibDirOfOldSceneToCurrentInstallationUsingThisJaw is null)
						jawToTryToTranslatePathInLibDirOfOldSceneToCurrentInstallationUsingThisJaw = tp.Jaw;


					// An explicit override wins; otherwise the target is pontic when the part type
					// is in the Pontics collection.
					bool isPonticPartTypeDetection = false;
					if (overrideIsPonticPartTypeDetection.HasValue)
						isPonticPartTypeDetection = overrideIsPonticPartTypeDetection.Value;
					else
						isPonticPartTypeDetection = ToothPartTypeCollection.Pontics.Contains(tp.PartType);

					bool? isAnatomicOrToothLibraryFileNameGuessWork = LoadToothmodelProcessor.IsPonticOrToothLibraryFileNameGuesswork(FileNameForTestIfPonticIsAnLibraryFile, jawToTryToTranslatePathInLibDirOfOldSceneToCurrentInstallationUsingThisJaw);

					// The mesh can overrule the file-name guess. With no boundary loop the mesh
					// counts as closed (true). With exactly one loop longer than 5, for example 8,
					// it counts as open (false). Any other case keeps the guess, which may be
					// null.
					List<MeshWay> MWs = MeshWay.GetAllBoundaries(tp, true);
					if (MWs != null)
						if (MWs.Count == 0)
							isAnatomicOrToothLibraryFileNameGuessWork = true;
						else if (MWs.Count == 1 && MWs[0].EuclideanLength > 5)
							isAnatomicOrToothLibraryFileNameGuessWork = false;

					if (isPonticPartTypeDetection)
					{
						// A pontic target whose mesh already counts as closed is left alone and
						// falls through to return null.
						if (isAnatomicOrToothLibraryFileNameGuessWork == true)
						{
						}
						else
						{
							// The backup is stored before the mesh changes so the close can be
							// undone.
							if (processorOrNullptr != null)
							{
								processorOrNullptr.UndoActionStoreBackupForAdditionalPartInExistingToothBackup(t, tp, false);
								tp.SetProcessorsUsed(processorOrNullptr.GetType());
							}

							bool? isClosedByUserNow = CloseHoleForPonticBottom(tp);

							tp.SetColorAndOpacityByType();

							// On a successful close the part is logged and marked as processed by
							// this class.
							if (isClosedByUserNow.Value)
							{
								string endOfString = ")";
								string toothPartName = tp.Name;
								ErrorReporting.AddSessionEvent("AutoOpenOrCloseHoleForPonticOrAnatomicCrownToMatchCurrentPartTypeDoneClosing(" + toothPartName + endOfString);
								tp.SetProcessorsUsed(typeof(ConvertLibraryModelToPonticProcessor));
							}

							return isClosedByUserNow;
						}
					}
					else
					{
						// For a non-pontic target the hole is opened unless the mesh counts as
						// open; a null guess also leads to opening.
						if (isAnatomicOrToothLibraryFileNameGuessWork != false)
						{
							if (processorOrNullptr != null)
							{
								processorOrNullptr.UndoActionStoreBackupForAdditionalPartInExistingToothBackup(t, tp, false);
								tp.SetProcessorsUsed(processorOrNullptr.GetType());
							}

							bool? isOpenedByUserNow = OpenHoleForPonticToAnatomicCrown(tp);

							if (isOpenedByUserNow.Value)
							{
								string endOfString = ")";
								string toothPartName = tp.Name;
								ErrorReporting.AddSessionEvent("AutoOpenOrCloseHoleForPonticOrAnatomicCrownToMatchCurrentPartTypeDoneOpening(" + toothPartName + endOfString);
								// Removes this processor's mark, since the part is no longer a
								// closed pontic.
								tp.ClearProcessorsUsed(typeof(ConvertLibraryModelToPonticProcessor));
							}

							tp.SetColorAndOpacityByType();
							return isOpenedByUserNow;
						}
					}
				}
			}
			catch (Exception exc)
			{
				// Failures are logged and reported without rethrowing, so the caller gets null.
				string endOfString = ")";
				string toothPartName = tp.Name;
				ErrorReporting.AddSessionEvent("AutoOpenOrCloseHoleForPonticOrAnatomicCrownToMatchCurrentPartType(" + toothPartName + endOfString);
				ErrorReporting.HandleException(new Exception("AutoOpenOrCloseHoleForPonticOrAnatomicCrownToMatchCurrentPartTypeCrash", exc), false);
			}
			return null;
		}

		/// <summary>
		/// Retypes parts to match the tooth. If IsPontic holds, Library and Anatomic parts become
		/// Pontic and Coping becomes PonticCast; otherwise Pontic becomes Library and PonticCast
		/// becomes Coping. Each conversion is passed on as the override, and unconverted parts pass
		/// null, so their current type decides.
		/// </summary>
		public static List<KeyValuePair<ToothPart, bool?>> AutoChangePartTypeAndOpenOrCloseHoleForPonticOrAnatomicCrownToMatchLoadToothLibraryStandardBehavior(Tooth t, IProcessor processorOrNullptr)
		{
			if (t is null)
				return null;
			List<KeyValuePair<ToothPart, bool?>> toReturn = new List<KeyValuePair<ToothPart, bool?>>();

			foreach (ToothPart tp in t.GetAllPartsByType(
				new ToothPartTypeCollection(ToothPartType.Library, ToothPartType.Anatomic, 
				   ToothPartType.Pontic, ToothPartType.Coping, ToothPartType.PonticCast
				)))
			{
				bool? MeansPonticType = null;

				if (LoadToothmodelProcessor.IsPontic(t, true))
				{
					if (tp.PartType == ToothPartType.Library || tp.PartType == ToothPartType.Anatomic)
					{
						ErrorReporting.AddSessionEvent("ConvertLibraryModelToPonticForReconstructionType(" +
							"Tooth=" + t.ToothNumber + ", RecoType=" + t.ReconstructionType.ToString() + ")");
						tp.PartType = ToothPartType.Pontic;
						MeansPonticType = true;
					}
					else if (tp.PartType == ToothPartType.Coping)
					{
						ErrorReporting.AddSessionEvent("ConvertLibraryModelToPonticForReconstructionTypeReduced(" +
							"Tooth=" + t.ToothNumber + ", RecoType=" + t.ReconstructionType.ToString() + ")");
						tp.PartType = ToothPartType.PonticCast;
						MeansPonticType = true;
					}
				}
				else
				{

					if (tp.PartType == ToothPartType.Pontic)
					{
						ErrorReporting.AddSessionEvent("ConvertPonticToLibraryModelForReconstructionType(" +
							"Tooth=" + t.ToothNumber + ", RecoType=" + t.ReconstructionType.ToString() + ")");
						tp.PartType = ToothPartType.Library;
						MeansPonticType = false;
					}
					else if (tp.PartType == ToothPartType.PonticCast)
					{
						ErrorReporting.AddSessionEvent("ConvertPonticToCopingForReconstructionTypeReduced(" +
							"Tooth=" + t.ToothNumber + ", RecoType=" + t.ReconstructionType.ToString() + ")");
						tp.PartType = ToothPartType.Coping;
						MeansPonticType = false;
					}
				}

				bool? ok = AutoOpenOrCloseHoleForPonticOrAnatomicCrownToMatchCurrentPartType(t, tp, MeansPonticType, t.Jaw, processorOrNullptr);
				KeyValuePair<ToothPart, bool?> ptp = new KeyValuePair<ToothPart, bool?>(tp, ok);
				toReturn.Add(ptp);
			}

			return toReturn;
		}

		public override void FinalizeAction()
		{
			// A missing watchdog is replaced so the cancellation check below needs no null test.
			AsyncOperationWatchDog myWatchDog = this._watchDog;
			if (myWatchDog is null)
				myWatchDog = new AsyncOperationWatchDog();

			// Clears earlier errors so that only this run's InvalidToothModel entries are
			// collected.
			ProcessorExceptionReset();

			List<ToothPart> AllParts = this.GetAllPartsForInput(false);

			foreach (ToothPart tp in AllParts)
			{
				if (tp.PartType == ToothPartType.Library)
				{
					// The tooth is backed up before the transformation is baked into the mesh.
					// Cancellation is checked afterwards and throws outside the inner try, so it
					// ends the whole loop.
					this.UndoActionStoreBackup(tp.Tooth, false);
					tp.ApplyTransformationToMesh();
					if (myWatchDog.CancellationPending)
					{
						throw new UserBreakException();
					}

					try
					{
						bool? isClosedByUser = CloseHoleForPonticBottom(tp);

						if (isClosedByUser == true)
						{
							tp.SetProcessorsUsed(this.GetType());
							tp.PartType = ToothPartType.Pontic;

							Tooth currentTooth = tp.Tooth;

							double minPonticWalllThickness = currentTooth.GetConstructionParam(ConstructionParam.PonticMinThickness, false);

							// NaN, 0 and -1 are treated as unset, and the thickness then defaults
							// to 1.
							if (Double.IsNaN(minPonticWalllThickness) || minPonticWalllThickness == 0 || minPonticWalllThickness == -1)
							{
								double? minPonticWallThicknessNullable = 1;
								currentTooth.SetConstructionParam(ConstructionParam.PonticMinThickness, minPonticWallThicknessNullable);
							}

							continue;
						}
						else
						{
							// A false or null close result, like an exception below, records the
							// tooth as an invalid model instead of aborting the other parts.
							ProcessorException.AddError("InvalidToothModel", tp.Tooth);
						}
					}
					catch (Exception exc)
					{
						ErrorReporting.HandleException(exc, false);
						ProcessorException.AddError("InvalidToothModel", tp.Tooth);
					}
				}

			}

			GC.KeepAlive(this);
		}

		public virtual void DoNonInteractivePrepareAndFinalizeAction()
		{
			// Prepare, update and finalize run in this order, as in an interactive session.
			this.PrepareAction();
			this.UpdateAction();
			this.FinalizeAction();
		}

		// Properties
		public virtual AsyncOperationWatchDog WatchDog
		{
			get
			{
				return this._watchDog;
			}
			set
			{
				this._watchDog = value;
			}
		}

		public virtual string IProcessorNonInteractiveAskToDoItKeyword
		{
			get
			{
				return "ConvertLibraryModelToPonticProcessorSureQuestion";
			}
		}
	}
}
