/*
 * Builds the list of follow-up processors offered while scan data is reviewed. PrepareAction reads
 * the configured processor names, keeps those that pass IsProcessorApplicable, and publishes the
 * result through ProcessorsToDisplay, whose setter raises PropertyChanged. IsProcessorApplicable
 * and CreateProcessorAndControl both get their start teeth from StartParamsForProcessor and then
 * call ProcessorFactory. The first builds a temporary processor and disposes it after the test,
 * while the second builds the processor together with its control. GetApplicableTeeth lowers the
 * priority to zero when a tooth already carries a constructed part.
 */
#nullable disable
using System;
using System.Collections.Generic;

namespace DentalProcessors;

[DentalData.ProcessorTypeMightNotExistInOlderVersions]
public class ReviewScanDataProcessor : DentalHelperLib.IProcessor, System.ComponentModel.INotifyPropertyChanged
{
	/// <summary>
	/// Stays null until PrepareAction assigns a list.
	/// </summary>
	private DentalHelperLib.DentalProcessorInfoList _ProcessorsToDisplay;

	public DentalHelperLib.DentalProcessorInfoList ProcessorsToDisplay
	{
		get
		{
			return _ProcessorsToDisplay;
		}
		private set
		{
			_ProcessorsToDisplay = value;
			// The string must match the property name exactly, or bound views will not refresh.
			raise_PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("ProcessorsToDisplay"));
		}
	}

	public virtual event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

	[System.Runtime.CompilerServices.SpecialName]
	protected virtual void raise_PropertyChanged(object value0, System.ComponentModel.PropertyChangedEventArgs value1)
	{
		// Copying the handler to a local first means an unsubscribe between the null check and the
		// call cannot leave a null delegate to invoke.
		System.ComponentModel.PropertyChangedEventHandler val = PropertyChanged;
		if (val != null)
		{
			val(value0, value1);
		}
	}

	public virtual event EventHandler ActiveProcessorChanged;

	[System.Runtime.CompilerServices.SpecialName]
	protected virtual void raise_ActiveProcessorChanged(object value0, EventArgs value1)
	{
		EventHandler val = ActiveProcessorChanged;
		if (val != null)
		{
			val(value0, value1);
		}
	}

	public ReviewScanDataProcessor()
	{
		_ProcessorsToDisplay = null;
		// If any assignment in the try throws, the finally block disposes the base object before
		// the exception leaves the constructor.
		bool constructed = false;
		try
		{
			ControlTypeName = "DentalProcessorControls.ReviewScanDataProcessorControl";
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				base.Dispose(true);
			}
		}
	}

	/// <summary>
	/// Starts from a copy of ApplicableTeeth. For CorrectAntagonistProcessor it drops teeth that
	/// have no Antagonist part, and objectPartInfo comes from the last kept tooth. For example,
	/// with A and C holding an antagonist and B not, the result is [A, C] and objectPartInfo wraps
	/// C's part. For any other processor type, objectPartInfo stays null.
	/// </summary>
	public List<DentalData.Tooth> StartParamsForProcessor(DentalHelperLib.DentalProcessorInfo pi, out DentalBaseDotNet.ObjectPartInfo objectPartInfo)
	{
		// Removing items from this separate copy leaves ApplicableTeeth unchanged, so the foreach
		// over ApplicableTeeth remains valid.
		List<DentalData.Tooth> result = new List<DentalData.Tooth>(ApplicableTeeth);
		objectPartInfo = null;
		if (pi.Type == typeof(CorrectAntagonistProcessor))
		{
			foreach (DentalData.Tooth tooth in ApplicableTeeth)
			{
				DentalData.ToothPart part = tooth.GetPartByType(DentalData.ToothPartType.Antagonist);
				if (part == null)
				{
					result.Remove(tooth);
				}
				else
				{
					objectPartInfo = new DentalBaseDotNet.ObjectPartInfo(part);
				}
			}
		}
		GC.KeepAlive(this);
		return result;
	}

	public DentalHelperLib.IProcessorViewModel CreateProcessorAndControl(DentalHelperLib.DentalProcessorInfo pi)
	{
		DentalBaseDotNet.ObjectPartInfo objectPartInfo = null;
		List<DentalData.Tooth> modelList = StartParamsForProcessor(pi, out objectPartInfo);
		DentalHelperLib.IProcessor processor = null;
		// processor starts as null and is passed by ref, so the factory can hand back the
		// processor it created.
		DentalHelperLib.IProcessorViewModel result = ProcessorFactory.CreateControlAndProcessor(ref processor, pi.Type, modelList, objectPartInfo, false);
		GC.KeepAlive(this);
		return result;
	}

	[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
	public bool IsProcessorApplicable(DentalHelperLib.DentalProcessorInfo pi)
	{
		DentalBaseDotNet.ObjectPartInfo objectPartInfo = null;
		List<DentalData.Tooth> modelList = StartParamsForProcessor(pi, out objectPartInfo);
		DentalHelperLib.IProcessor processor = ProcessorFactory.CreateProcessor(pi.Type, modelList, objectPartInfo);
		// A null processor and a null tooth list both become an empty list, so either case makes
		// the processor not applicable.
		List<DentalData.Tooth> applicableTeeth = ((processor != null) ? processor.ApplicableTeeth : null) ?? new List<DentalData.Tooth>();
		((IDisposable)processor)?.Dispose();
		bool result = applicableTeeth.Count > 0;
		GC.KeepAlive(this);
		return result;
	}

	public override DentalData.ToothPartTypeCollection GetModifiedParts()
	{
		DentalData.ToothPartTypeCollection result = DentalData.ToothPartTypeCollection.ScanDataAll;
		GC.KeepAlive(this);
		return result;
	}

	public override List<DentalData.Tooth> GetApplicableTeeth(List<DentalData.Tooth> tryTeeth, ref int priority)
	{
		// The base result is returned unchanged, and only priority may be altered. Null entries
		// are skipped, and the loop stops at the first tooth that has any ConstructedParts part.
		List<DentalData.Tooth> result = base.GetApplicableTeeth(tryTeeth, ref priority);
		foreach (DentalData.Tooth tooth in result)
		{
			if (tooth != null && tooth.GetPartByType(DentalData.ToothPartTypeCollection.ConstructedParts) != null)
			{
				priority = 0;
				break;
			}
		}
		GC.KeepAlive(this);
		return result;
	}

	public override void PrepareAction()
	{
		base.PrepareAction();
		// The list is filled completely before it is assigned, so PropertyChanged fires once with
		// the final contents.
		DentalHelperLib.DentalProcessorInfoList processors = new DentalHelperLib.DentalProcessorInfoList();
		// Entries keep the order of the configured names.
		foreach (DentalHelperLib.DentalProcessorInfo pi in DentalHelperLib.DentalProcessorInfoList.FromProcessorNames(DentalData.Config.ApplicationSettings.ReviewScanDataProcessorProcessors))
		{
			if (IsProcessorApplicable(pi))
			{
				processors.Add(pi);
			}
		}
		ProcessorsToDisplay = processors;
	}
}
