/*
 * Selection step for tooth number 0, active only while ReconstructionSelectionProcessorEnabled is
 * set. GetApplicableTeeth returns the first number-0 tooth that has merged parts, at HighPriority.
 * Once LastTooth0WhereThisWasApplicable is non-null, it returns every number-0 tooth at priority
 * 0, even without merged parts. FinalizeActionForTooth queues a mesh-modified event for each
 * tooth's part to modify.
 */
using System;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using System.Collections.Generic;
using static DentalData.Config;

namespace DentalProcessors
{
	public class ReconstructionSelectionProcessor : IProcessor
	{
		public Tooth LastTooth0WhereThisWasApplicable = null;
		public List<ToothPart> _tooth0Parts = null;
		public List<Tooth> _addedTooth0Teeth = null;
		public List<Tooth> _addedTeeth = null;
		public List<Tooth> _removedTeeth = null;
		public List<Tooth> _addedAntagonistTeeth = null;
		public List<Tooth> _addedSpecialyHealthyTeethAutomatically = null;
		public Tooth LastDefinedTooth = null;

		private Dictionary<Tooth, IntPtr> m_MeshBackup = null;

		public ReconstructionSelectionProcessor()
			: base()
		{
			bool releaseAll = false;
			try
			{
				ControlTypeName = "DentalProcessorControls.ReconstructionSelectionProcessorControl";

				ModifiesOnlyOnePart = false;
				MultithreadAction = false;
				// Tooth number 0 must be allowed, since GetApplicableTeeth only ever returns
				// number-0 teeth.
				AllowZeroToothNumber = true;

				// The setting is read once here, and GetApplicableTeeth reads it again on every
				// call.
				if (ApplicationSettings.ReconstructionSelectionProcessorEnabled)
				{
					m_DongleModuleID = 0;
				}
				else
				{
					m_DongleModuleID = 9966;
				}
				releaseAll = true;
			}
			finally
			{
				if (!releaseAll)
				{
					base.Dispose(true);
				}
			}
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			if (!ApplicationSettings.ReconstructionSelectionProcessorEnabled)
			{
				GC.KeepAlive(this);
				return new List<Tooth>();
			}
			// Priority is reset to 0 before the search; only a number-0 tooth with merged parts
			// raises it.
			priority = 0;

			foreach (Tooth t in tryTeeth)
			{
				if (t.ToothNumber == 0 && t[ToothPartType.MergedParts] != null)
				{
					List<Tooth> result1 = new List<Tooth>();
					result1.Add(t);
					priority = HighPriority;
					GC.KeepAlive(this);
					return result1;
				}
			}
			// Reached only when no number-0 tooth has merged parts. An empty list results if none
			// has number 0.
			if (LastTooth0WhereThisWasApplicable != null)
			{
				List<Tooth> result3 = new List<Tooth>();
				foreach (Tooth t in tryTeeth)
				{
					if (t.ToothNumber == 0)
					{
						result3.Add(t);
					}
				}
				GC.KeepAlive(this);
				return result3;
			}
			return new List<Tooth>();
		}

		public override void FinalizeActionForTooth(Tooth t)
		{
			ToothPart resultPart = GetPartToModify(t);
			EnqueueToothPartMeshModifiedEvent(resultPart, new OnToothPartChangedEventArgs());
		}
	}
}
