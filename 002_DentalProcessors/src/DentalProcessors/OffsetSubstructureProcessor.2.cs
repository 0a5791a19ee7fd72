/*
 * Picks a bridge of teeth that share one type 133 part, runs AsyncUpdateProstheticBase for it on a
 * background thread, and in FinalizeAction adapts each front part that is not yet marked as
 * adapted to the margin. CalculateNextSuggestedBridge drives both GetApplicableTeeth and the lazy
 * CurrentBridge getter. CurrentBridge in turn feeds the part lists, the watchdog step count and
 * MarkProcessorUsed. UpdatePostheticBase starts the worker thread with a fresh watchdog; Cancel
 * and FinalizeAction join that thread while IsRunning is set, so margin adaptation comes after it.
 * The undo/redo information and the detector are disposed and cleared through ReleaseResources.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Threading;




namespace DentalProcessors;

public partial class OffsetSubstructureProcessor : IProcessor
{
	public bool?

		AskedUserToIgnoreConnectorFlags

		;

	private UndoRedoControlInformation

		m_UndoRedoControlInformation

		;

	private PreparationMarginDetector

		m_Detector

		;

	private ToothList

		_CurrentBridge

		;

	private string

		m_BaseBoundaryMetaDataKey

		;

	private SplineCurveDrawingInterface

		m_Sci

		;

	private Thread

		m_Thread

		;

	private AsyncOperationWatchDog

		m_WatchDog

		;

	/// <summary>
	/// Volatile so that a read on one thread sees the latest write made on another, without
	/// locking.
	/// </summary>
	private volatile bool

		m_IsRunning

		;

	private volatile bool

		m_IsSuccess

		;

	public UndoRedoControlInformation UndoRedoControlInformation

	{
		get

		{

			return m_UndoRedoControlInformation

				;
		}
		set

		{

			m_UndoRedoControlInformation

				= value;
		}
	}

	public PreparationMarginDetector Detector

	{
		get

		{

			return m_Detector

				;
		}
		set

		{

			m_Detector

				= value;
		}
	}

	public ToothList CurrentBridge
	{
		get

		{

			// Lazily fills the bridge from base.Teeth when it is unset or empty; the computed
			// priority is discarded and no applicable-teeth list is collected. If the calculation
			// yields an empty list, it is recomputed on every get.
			ToothList asdUserType = _CurrentBridge

				;
			if (asdUserType == null || asdUserType.Count == 0)
			{
				int unsegmentedPartProcessOrder = 0

					;
				_CurrentBridge

					= CalculateNextSuggestedBridge(base.Teeth, ref unsegmentedPartProcessOrder

					, null);
			}
			checked

			{
				return _CurrentBridge

					;
			}
		}
		set

		{

			_CurrentBridge

				= value;
		}
	}

	public string BaseBoundaryMetaDataKey
	{
		get

		{

			return m_BaseBoundaryMetaDataKey

				;
		}
		set

		{

			m_BaseBoundaryMetaDataKey

				= value;
		}
	}

	public AsyncOperationWatchDog WatchDog
	{
		get

		{

			return m_WatchDog

				;
		}
		set

		{

			m_WatchDog

				= value;
		}
	}

	public bool IsRunning => m_IsRunning

		;

	public bool IsSuccess => m_IsSuccess

		;

	/// <summary>
	/// Gathers the parts of types 14, 12 and 11 from every tooth of the given bridge in first-seen
	/// order, keeping each part once even when several teeth share it; a null or empty bridge gives
	/// an empty list.
	/// </summary>
	public List<ToothPart> CurrentToothModelPartsForSpecialBridge(List<Tooth> CurrentBridge)
	{
		List<ToothPart> list = new List<ToothPart>();
		if (CurrentBridge != null && CurrentBridge.Count > 0)
		{
			checked
			{
				foreach (Tooth item in CurrentBridge)
				{
					List<ToothPart> allPartsByType = item.GetAllPartsByType(new ToothPartTypeCollection((ToothPartType)14, (ToothPartType)12, (ToothPartType)11));
					foreach (ToothPart item2 in allPartsByType)
					{
						if (!list.Contains(item2))
						{
							list.Add(item2);
						}
					}
				}
				return list;
			}
		}
		return list;
	}

	public List<ToothPart> CurrentToothModelParts => CurrentToothModelPartsForSpecialBridge(CurrentBridge);

	public ToothPart CurrentBridgeBottom
	{
		get
		{
			checked
			{
				// Walks the bridge teeth in order and returns the first type 156 part found, or
				// null when no tooth has one.
				foreach (Tooth item in CurrentBridge)
				{
					ToothPart toothPart = item[(ToothPartType)156];
					if (toothPart != null)
					{
						return toothPart;
					}
				}
				return null;
			}
		}
	}

	public List<ToothPart> CurrentBridgeBases
	{
		get
		{
			List<ToothPart> list = new List<ToothPart>();
			checked
			{
				// Same de-duplication as CurrentToothModelPartsForSpecialBridge, but for type 243
				// and also skipping null entries.
				foreach (Tooth item in CurrentBridge)
				{
					List<ToothPart> allPartsByType = item.GetAllPartsByType((ToothPartType)243);
					foreach (ToothPart item2 in allPartsByType)
					{
						if (item2 != null && !list.Contains(item2))
						{
							list.Add(item2);
						}
					}
				}
				return list;
			}
		}
	}

	public OffsetSubstructureProcessor()
	{
		bool flag = false;
		try
		{
			ControlTypeName = "DentalProcessorControls.OffsetSubstructureProcessorControl";
			MultithreadAction = false;
			JawMovementAllowed = false;
			WatchDog = null;
			m_IsRunning

				= false;
			Detector = null;
			m_DongleModuleID = 0;
			// flag is set only after every assignment succeeds; if one throws, the finally block
			// disposes the half-built object before the exception propagates.
			flag = true;
		}
		finally
		{
			if (!flag)
			{
				base.Dispose(true);
			}
		}
	}

	private void DisposeManagedResources()
	{
		ReleaseResources();
	}

	private void ReleaseResources()
	{
		// Each resource is disposed and then set to null, so a second call, which both Dispose
		// paths can make, does nothing.
		if (UndoRedoControlInformation != null)
		{
			IDisposable undoRedoControlInformation = UndoRedoControlInformation;
			undoRedoControlInformation.Dispose();
			UndoRedoControlInformation = null;
		}
		if (Detector != null)
		{
			IDisposable detector = Detector;
			detector.Dispose();
			Detector = null;
		}
	}

	public override ToothPartTypeCollection GetForbiddenParts()
	{
		// Module1.sas is both read and changed here: 0 is replaced by 2 and an empty collection is
		// returned, 1 forbids every part, and any other value forbids none.
		if (Module1.sas

			== 0)
		{
			Module1.sas

				= 2;
		}
		else if (Module1.sas

			== 1)
		{
			ToothPartTypeCollection allParts = ToothPartTypeCollection.All;
			GC.KeepAlive(this);
			return allParts;
		}
		return new ToothPartTypeCollection();
	}

	public override ToothPartTypeCollection GetInputParts()
	{
		return new ToothPartTypeCollection((ToothPartType)133);
	}

	public override ToothPartTypeCollection GetModifiedParts()
	{
		return new ToothPartTypeCollection((ToothPartType)243);
	}

	public override ToothPartTypeCollection GetModifiedPartsIndirectly()
	{
		ToothPartTypeCollection result = new ToothPartTypeCollection((ToothPartType)244, (ToothPartType)18, (ToothPartType)242);
		GC.KeepAlive(this);
		return result;
	}

	public override ToothPartTypeCollection GetRequiredParts()
	{
		ToothPartTypeCollection result = new ToothPartTypeCollection((ToothPartType)156, (ToothPartType)133);
		GC.KeepAlive(this);
		return result;
	}

	public override ConstructionParamCollection GetModifiedConstructionParameters()
	{
		return new ConstructionParamCollection((ConstructionParam)364, (ConstructionParam)365, (ConstructionParam)366, (ConstructionParam)14, (ConstructionParam)10);
	}

	public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
	{
		if (tryTeeth != null && tryTeeth.Count > 0)
		{
			checked
			{
				bool flag = false;
				using (List<Tooth>.Enumerator enumerator = tryTeeth.GetEnumerator())
					while (enumerator.MoveNext())
					{
						Tooth current = enumerator.Current;
						// A tooth qualifies when it has a type 133 part and also has either a type
						// 156 part or, if OffsetSubstructureAllowSkipGingivaDrawing is on, a type
						// 9 part for which GetProcessorsUsed reports VirtualWaxUpBottomProcessor.
						// One qualifying tooth is enough to continue.
						if (current[(ToothPartType)133] == null || (current[(ToothPartType)156] == null && (!Config.ApplicationSettings.OffsetSubstructureAllowSkipGingivaDrawing || current[(ToothPartType)9] == null || !current[(ToothPartType)9].GetProcessorsUsed(typeof(VirtualWaxUpBottomProcessor)))))
						{
							continue;
						}
						flag = true;
						break;
					}
				List<Tooth> list = new List<Tooth>();
				if (!flag)
				{
					GC.KeepAlive(this);
					return list;
				}
				// This call fills list with every tooth of every distinct type 133 part in
				// tryTeeth, and that whole list is returned, not just the suggested bridge;
				// priority is set as a side effect.
				ToothList toothList = CalculateNextSuggestedBridge(tryTeeth, ref priority, list);
				if (toothList != null && toothList.Count > 0)
				{
					return list;
				}
			}
			GC.KeepAlive(this);
			return new List<Tooth>();
		}
		GC.KeepAlive(this);
		// A null or empty tryTeeth is returned as it came in, so null stays null.
		return tryTeeth;
	}

	public ToothList CalculateNextSuggestedBridge(List<Tooth> tryTeeth, ref int priority, List<Tooth> allAppicableTeethFound)
	{
		// A null tryTeeth gives an empty list and leaves priority untouched, as does a set with no
		// type 133 parts.
		if (tryTeeth == null)
		{
			return new ToothList();
		}
		List<ToothPart> list = new List<ToothPart>();
		checked
		{
			// Collects the distinct type 133 parts in first-seen order; teeth that share a part
			// add it only once, and every tooth of that part goes into allAppicableTeethFound when
			// a list is given.
			foreach (Tooth tryTooth in tryTeeth)
			{
				ToothPart toothPart = tryTooth[(ToothPartType)133];
				if (toothPart != null && !list.Contains(toothPart))
				{
					list.Add(toothPart);
					foreach (Tooth tooth in toothPart.Teeth)
					{
						if (allAppicableTeethFound != null && !allAppicableTeethFound.Contains(tooth))
						{
							allAppicableTeethFound.Add(tooth);
						}
					}
				}
			}
			if (list.Count == 0)
			{
				GC.KeepAlive(this);
				return new ToothList();
			}
			foreach (ToothPart item in list)
			{
				// First choice is a part having a tooth without type 243 whose reconstruction type
				// is 59, and it sets priority to HighPriority. Example: if every tooth of P1 has
				// 243 and P2 has a type 59 tooth without it, P2's teeth are returned at high
				// priority.
				foreach (Tooth team in item.Teeth)
				{
					if (team[(ToothPartType)243] == null && team.ReconstructionType == (ReconstructionType)59)
					{
						priority = base.HighPriority;
						ToothList result = new ToothList(item.Teeth);
						GC.KeepAlive(this);
						return result;
					}
				}
			}
			// Otherwise priority becomes 0 and the first part with any tooth lacking type 243
			// wins; if every tooth has one, the first part's teeth are returned.
			priority = 0;
			foreach (ToothPart item2 in list)
			{
				foreach (Tooth team2 in item2.Teeth)
				{
					if (team2[(ToothPartType)243] == null)
					{
						ToothList result2 = new ToothList(item2.Teeth);
						GC.KeepAlive(this);
						return result2;
					}
				}
			}
		}
		ToothList result3 = new ToothList(list[0].Teeth);
		GC.KeepAlive(this);
		return result3;
	}

	public void UpdatePostheticBase(SplineCurveDrawingInterface sci)
	{
		AsyncOperationWatchDog watchDog = WatchDog;
		if (watchDog != null)
		{
			watchDog.Dispose();
		}
		// The previous watchdog is disposed and replaced before the thread starts. The step count
		// is two per current part plus seven, so 3 parts give 13.
		WatchDog = new AsyncOperationWatchDog();
		checked
		{
			WatchDog.MainStepCount = CurrentToothModelParts.Count * 2 + 7;
			m_Sci = sci;
			// Running is set and success cleared before Start, so a caller checking IsRunning
			// right after this call sees true.
			m_IsRunning

				= true;
			m_IsSuccess

				= false;
			m_Thread

				= new Thread(AsyncUpdateProstheticBase);
			m_Thread

				.Name = "OffsetSubstructureProcessor";
			// Start passes this as the thread argument; m_Sci keeps the drawing interface given to
			// this call.
			m_Thread

				.Start(this);
		}
	}

	public void Cancel()
	{
		// Acts only while running: it requests cancellation, waits for the thread, then disposes
		// the watchdog and clears both flags.
		if (IsRunning)
		{
			if (m_Thread != null)
			{
				WatchDog.CancelAsync();
				m_Thread.Join();
			}
			if (WatchDog != null)
			{
				WatchDog.Dispose();
				WatchDog = null;
			}
			m_IsRunning

				= false;
			m_IsSuccess

				= false;
		}
	}

	public override void PrepareAction()
	{
		base.PrepareAction();
		ToothProcessorException processorException = ProcessorException;
		MinThicknessMarkerMaker.PrepareMarkerForTeethWithMultiThreading(ApplicableTeeth, processorException);
		GC.KeepAlive(this);
	}

	public override void FinalizeAction()
	{
		if (IsRunning)
		{
			// Waits for a still-running worker, so the adaptation below starts only after the
			// thread has ended.
			m_Thread.Join();
		}
		foreach (ToothPart allPartsToModify in GetAllPartsToModify(FrontOnly: true))
		{
			int? meshData_Int = allPartsToModify.GetMeshData_Int("OffsetSubstructureAdaptedToMargin");
			// Missing mesh data reads as 0, so a part that was never marked is adapted, while a
			// positive value skips it.
			if (meshData_Int.GetValueOrDefault() <= 0)
			{
				try
				{
					RetVal retVal = AdaptPartToMargin(allPartsToModify, false);
					// A code of 16 becomes UserBreakException, which the empty catch swallows, so
					// the loop moves to the next part without recording an error; any other
					// nonzero code is recorded with its value.
					if ((int)retVal == 16)
					{
						throw new UserBreakException();
					}
					if ((int)retVal != 0)
					{
						ProcessorException.AddError("OffsetSubstructureAdaptationToMarginFailed, rv=" + retVal.ToString(), allPartsToModify.Teeth);
					}
				}
				catch (UserBreakException)
				{
				}
				catch (Exception ex2)
				{
					// Other exceptions are wrapped, reported, and recorded as errors on the part's
					// teeth, and the loop still continues.
					Exception original = new Exception("OffsetSubstructureAdaptationToMarginFailed", ex2);
					ErrorReporting.HandleException(original, false);
					ToothProcessorException processorException = ProcessorException;
					List<Tooth> teeth = allPartsToModify.Teeth;
					string detailString = "OffsetSubstructureAdaptationToMarginFailed";
					processorException.AddError(detailString, teeth);
				}
			}
		}
		if (Detector != null)
		{
			Detector.VisiblePointMarkers = false;
			Detector.IsAddedToViewer = false;
		}
		base.FinalizeAction();
	}

	public override void MarkProcessorUsed()
	{
		foreach (Tooth currentBridge in CurrentBridge)
		{
			foreach (ToothPart partsOfType in currentBridge.GetPartsOfTypes(new ToothPartTypeCollection((ToothPartType)133, (ToothPartType)243)))
			{
				// GetType returns the runtime type, so a subclass records itself rather than this
				// class.
				partsOfType.SetProcessorsUsed(GetType());
			}
		}
		GC.KeepAlive(this);
	}

	protected override void Dispose(bool A_0)
	{
		// Both paths end in ReleaseResources, and base.Dispose sits in finally so it runs even if
		// releasing throws.
		if (A_0)
		{
			try
			{
				DisposeManagedResources();
			}
			finally
			{
				base.Dispose(true);
			}
			return;
		}
		try
		{
			ReleaseResources();
		}
		finally
		{
			base.Dispose(false);
		}
	}
}
