/*
 * Duplicate-denture version of the preparation margin processor. It replaces the modified part
 * types and only works inside the duplicate-denture workflow. GetApplicableTeeth narrows the
 * result to one jaw and sets the priority from that choice. Each GenerateToothPart overload calls
 * the base method and then rebuilds the unsegmented jaw.
 */
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
	public partial class DuplicateDentureMarginOldProcessor : PreparationMarginProcessor
	{
		public DuplicateDentureMarginOldProcessor()
		{
			base.ControlTypeName = "DentalProcessorControls.DuplicateDenture.DuplicateDentureMarginOldProcessorControl";
			// The inherited modified-part list is replaced, not extended.
			m_ModifiedParts.Clear();
			m_ModifiedParts.Add((ToothPartType)277);
			m_ModifiedParts.Add((ToothPartType)280);
		}

		public override void FinalizeAction()
		{
			// Hides the margin, detector and repair helpers from the viewer; the detector's point
			// markers are switched off as well.
			if (m_DrawInterfaceFreeClosed != null)
			{
				m_DrawInterfaceFreeClosed.IsAddedToViewer = false;
			}
			if (m_PreparationMargin != null)
			{
				m_PreparationMargin.IsAddedToViewer = false;
			}
			if (m_Detector != null)
			{
				m_Detector.VisiblePointMarkers = false;
				m_Detector.IsAddedToViewer = false;
			}
			if (m_RepairEditObject != null)
			{
				m_RepairEditObject.IsAddedToViewer = false;
			}
			// A null setting counts as "export".
			if (ExportScanInfoIfDesiredOnFinalizeAction ?? true)
			{
				ScanInfoWriter.ExportScanInfoIfDesired(GetJaw());
			}
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection((ToothPartType)282);
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			return new ReconstructionTypeCollection((ReconstructionType)48);
		}

		public override ToothPartType DetermineGenerateToothPartType(Tooth t)
		{
			return (ToothPartType)277;
		}

		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			return new ToothPartTypeCollection((ToothPartTypeCollection)(ToothPartType)9, (ToothPartTypeCollection)(ToothPartType)280);
		}

		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			// Outside the workflow the tooth is rejected; otherwise the method returns null and
			// leaves toothPriority untouched.
			if (ProstheticToothSet.UseDuplicateDentureToothWorkflow(tryTeeth) != true)
			{
				return false;
			}
			return null;
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			if (ProstheticToothSet.UseDuplicateDentureToothWorkflow(tryTeeth) != true)
			{
				return new List<Tooth>();
			}
			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			if (applicableTeeth == null || applicableTeeth.Count == 0)
			{
				return new List<Tooth>();
			}
			List<Tooth> upperTeeth = new List<Tooth>();
			List<Tooth> lowerTeeth = new List<Tooth>();
			// Splits the base result into upper and lower teeth so that only one jaw is returned.
			foreach (Tooth tooth in applicableTeeth)
			{
				if (tooth.IsUpper.Value)
				{
					upperTeeth.Add(tooth);
				}
				else
				{
					lowerTeeth.Add(tooth);
				}
			}
			// A current tooth decides the jaw outright, and null IsUpper/IsLower counts as a
			// match. The base priority is kept in this case, and upper is tried before lower.
			if (CurrentTooth != null)
			{
				if (upperTeeth.Count > 0 && (CurrentTooth.IsUpper ?? true))
				{
					return upperTeeth;
				}
				if (lowerTeeth.Count > 0 && (CurrentTooth.IsLower ?? true))
				{
					return lowerTeeth;
				}
			}
			// Each jaw is checked against the workflow again on its own and emptied if it fails.
			if (upperTeeth.Count > 0 && ProstheticToothSet.UseDuplicateDentureToothWorkflow(upperTeeth) != true)
			{
				upperTeeth.Clear();
			}
			if (lowerTeeth.Count > 0 && ProstheticToothSet.UseDuplicateDentureToothWorkflow(lowerTeeth) != true)
			{
				lowerTeeth.Clear();
			}
			// A jaw in which any tooth's IsResected is not false (true or null) wins with
			// HighPriority, and lower is checked first. Example: lower all false and one upper
			// tooth true gives the upper teeth at HighPriority.
			if (lowerTeeth.Count > 0 && !lowerTeeth.All((Tooth tooth) => tooth.IsResected == false))
			{
				priority = HighPriority;
				return lowerTeeth;
			}
			if (upperTeeth.Count > 0 && !upperTeeth.All((Tooth tooth) => tooth.IsResected == false))
			{
				priority = HighPriority;
				return upperTeeth;
			}
			// With no resected teeth, a single remaining jaw is returned at priority 0; when both
			// jaws remain, nothing is returned.
			if (upperTeeth.Count > 0 && lowerTeeth.Count == 0)
			{
				priority = 0;
				return upperTeeth;
			}
			if (lowerTeeth.Count > 0 && upperTeeth.Count == 0)
			{
				priority = 0;
				return lowerTeeth;
			}
			return new List<Tooth>();
		}

		public override ToothPart GenerateToothPart(Tooth t, SplineCurveDrawingInterface prepline, bool writePreprataionFeatureToScanData)
		{
			ToothPart toothPart = base.GenerateToothPart(t, prepline, writePreprataionFeatureToScanData);
			// The unsegmented jaw is rebuilt after every generated part; the other two overloads
			// do the same.
			CreateUnsegmentedJaw();
			return toothPart;
		}

		public override ToothPart GenerateToothPart(Tooth t, MeshCurveObjectDotNet prepline, bool writePreprataionFeatureToScanData)
		{
			ToothPart toothPart = base.GenerateToothPart(t, prepline, writePreprataionFeatureToScanData);
			CreateUnsegmentedJaw();
			return toothPart;
		}

		public override ToothPart GenerateToothPartRepaired(Tooth t, ToothPart OriginalScanData, ToothPart MarkerPart, Vec3 OcclusalAxis, bool writePreprataionFeatureToScanData)
		{
			ToothPart toothPart = base.GenerateToothPartRepaired(t, OriginalScanData, MarkerPart, OcclusalAxis, writePreprataionFeatureToScanData);
			CreateUnsegmentedJaw();
			return toothPart;
		}
	}
}
