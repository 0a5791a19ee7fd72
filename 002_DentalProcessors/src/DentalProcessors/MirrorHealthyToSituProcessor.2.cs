/*
 * Processor reading healthy and situ gingiva parts and the margin line, and declaring situ gingiva
 * and margin line as modified. It keeps the base class's applicable teeth only when the
 * opposed-quadrant tooth exists, is no natural crown, root or dummy reconstruction, and lacks a
 * margin line. Undo removes every part in AddedParts.
 */
using System;
using System.Collections.Generic;
using DentalConfiguration;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	public class MirrorHealthyToSituProcessor : IProcessor
	{
		/// <summary>
		/// UndoAction calls RemovePart on every entry, so a part belongs here only if undo should
		/// delete it; the constructor replaces the null with an empty list.
		/// </summary>
		public List<ToothPart> AddedParts = null;
		
		public MirrorHealthyToSituProcessor()
		{
			AllowMultiDie = false;
			ControlTypeName = "DentalProcessorControls.CorrectSituProcessorControl";
			AddedParts = new List<ToothPart>();
			JawMovementAllowed = false;
			m_DongleModuleID = -1;
		}
		
		public override ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
			GC.KeepAlive(this);
			return new ReconstructionTypeCollection(ReconstructionType.Bridge_NotStartOrEnd);
		}
		
		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(new ToothPartType[] {
			       ToothPartType.PowerSim_GingivaHealthy,
			       ToothPartType.GingivaSitu,
			       ToothPartType.MarginLine,
			       ToothPartType.TissueSim_GingivaHealthy,
			       ToothPartType.TissueSimGingivaSitu });
		}
		
		public override ToothPartTypeCollection GetModifiedParts()
		{
			GC.KeepAlive(this);
			return (ToothPartType.GingivaSitu | ToothPartType.MarginLine);
		}
		
		public override void UndoAction()
		{
			foreach (ToothPart tp in AddedParts)
				tp.RemovePart();
			GC.KeepAlive(this);
		}
		
		/// <summary>
		/// Example: a tooth whose opposed-quadrant tooth is a Dummy, or already has a MarginLine,
		/// is dropped; priority is set only by the base call.
		/// </summary>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> possibleTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			
			List<Tooth> retVal = new List<Tooth>();
			
			foreach (Tooth t in possibleTeeth)
			{
				Tooth opposed = t.ToothInOpposedQuadrant;
				if (opposed == null)
					continue;
				if (opposed.ReconstructionType == ReconstructionType.NaturalToothCrown || 
				    opposed.ReconstructionType == ReconstructionType.NaturalToothRoot ||
				    opposed.ReconstructionType == ReconstructionType.Dummy_BridgeKnot ||
				    opposed.ReconstructionType == ReconstructionType.Dummy)
					continue;
				if (opposed[ToothPartType.MarginLine] != null)
				    continue;
				retVal.Add(t);
			}
			
			GC.KeepAlive(this);
			return retVal;
		}
	}
}
