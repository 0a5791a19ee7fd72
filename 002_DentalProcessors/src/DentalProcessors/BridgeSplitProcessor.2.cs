/*
 * A processor that works on a bridge, a part shared by several teeth, and on the splitter part
 * placed on it. PrepareAction stores an undo backup, finds the bridge part on the first applicable
 * tooth and, for bridges of more than two teeth, moves the current tooth to the middle one. The
 * part-type methods declare which types this processor reads and changes, and the optional undo
 * uses the stored backup to remove parts it created. The remaining helpers work out a splitter
 * position and mesial axis, choose the bridge tooth nearest the splitter and classify pontic
 * teeth, reading the bridge and tooth fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using DentalServices;
namespace DentalProcessors
{
	/// <summary>
	/// Declares which other processors may be used alongside this one.
	/// </summary>
	[ProcessorIsCompatibleWithTheseOtherProcessors(new[] { typeof(MergePartsProcessor), typeof(SelectNextStepProcessor) })]
	public class BridgeSplitProcessor : IProcessor
	{
		public virtual Tooth CurrentTooth
		{
			get
			{
				return currentTooth;
			}
		}

		public virtual ToothPart CurrentBridge
		{
			get
			{
				return currentBridge;
			}
		}

		public virtual ToothPart BridgeSplitter
		{
			get
			{
				return bridgeSplitter;
			}

			set
			{
				bridgeSplitter = value;
			}
		}

		// Resolved in order: NaN without a bridge, then a finite non-zero override, then a
		// direction stored in the bridge's mesh data under "BridgeSplitterLastAxis", and finally
		// an axis computed from the bridge's teeth.
		public virtual Vec3 BridgeAxisInsertion
		{
			get
			{
				if (ReferenceEquals(CurrentBridge, null))
				{
					return Vec3.NaN;
				}

				if (!(m_AxisInsertionOverride.isNaN_Or_Infinity || m_AxisInsertionOverride.isZeroVector))
				{
					GC.KeepAlive(this);
					return m_AxisInsertionOverride;
				}
 
				Vec3? axisInsertionFromMeshData = CurrentBridge.GetMeshData_Direction("BridgeSplitterLastAxis", true);
				if (axisInsertionFromMeshData.HasValue)
				{
					var lastAxisInsertion = axisInsertionFromMeshData.Value;
					GC.KeepAlive(this);
					return lastAxisInsertion;
				}
 
				var axisInsertionFromTeeth = Tooth.AxisInsertionForBridge(CurrentBridge.Teeth);
				GC.KeepAlive(this);
				return axisInsertionFromTeeth;
			}
		}

		public virtual ToothPart BridgePart1
		{
			get
			{
				return bridgePart1;
			}
		}

		public virtual ToothPart BridgePart2
		{
			get
			{
				return bridgePart2;
			}
		}

		public virtual Tooth SplitTooth
		{
			get
			{
				return assignedTooth;
			}

			set
			{
				assignedTooth = value;
			}
		}

		// If setting up the control or async settings throws, success stays false and the finally
		// block disposes the base before the exception propagates.
		public BridgeSplitProcessor() : base()
		{
			bridgePart1 = null;
			bridgePart2 = null;
			assignedTooth = null;
			// NaN makes BridgeAxisInsertion skip the override until a usable vector is assigned.
			m_AxisInsertionOverride = Vec3.NaN;
			AcceptsNonSLMPart = false;
			bool success = false;
			try
			{
				ControlTypeName = "DentalProcessorControls.BridgeSplitProcessorControl";
				AsyncSettings.ShowBusyControlWhileRunning = false;
				GC.KeepAlive(this);
				success = true;
			}
			finally
			{
				if (!success)
				{
					base.Dispose(true);
				}
			}
		}

		// A splitter that has no tooth is disposed through the empty using block, while one still
		// attached to a tooth is only hidden.
		private void ReleaseSplitter()
		{
			if (!ReferenceEquals(bridgeSplitter, null))
			{
				if (ReferenceEquals(bridgeSplitter.Tooth, null))
				{
					using (bridgeSplitter)
					{
					}
				}
				else
				{
					bridgeSplitter.Visible = false;
				}
			}
			GC.KeepAlive(this);
		}

		// A new collection is built on each call, so callers may change it; the milling-bar type
		// is added only when the application setting allows bars to be split.
		public override ToothPartTypeCollection GetModifiedParts()
		{
			var modifiedParts = new ToothPartTypeCollection(ToothPartType.CrownSiO2, ToothPartType.Rete);
			if (Config.ApplicationSettings.BridgeSplitCanSplitBars)
			{
				modifiedParts.Add(ToothPartType.CrownPMMAMillingBar);
			}

			GC.KeepAlive(this);
			return modifiedParts;
		}

		// Input types are a superset of the modified types, for example with both flags on:
		// CrownSiO2, Rete, CrownPMMA, CrownZirconia, CrownPMMAMillingBar, CrownMillingBar.
		// CrownMillingBar needs both the bar setting and AcceptsNonSLMPart.
		public override ToothPartTypeCollection GetInputParts()
		{
			var inputParts = new ToothPartTypeCollection(ToothPartType.CrownSiO2, ToothPartType.Rete);
			if (bool.Equals(AcceptsNonSLMPart, true))
			{
				inputParts.Add(ToothPartType.CrownPMMA);
				inputParts.Add(ToothPartType.CrownZirconia);
			}

			if (Config.ApplicationSettings.BridgeSplitCanSplitBars)
			{
				inputParts.Add(ToothPartType.CrownPMMAMillingBar);
				if (bool.Equals(AcceptsNonSLMPart, true))
				{
					inputParts.Add(ToothPartType.CrownMillingBar);
				}
			}

			GC.KeepAlive(this);
			return inputParts;
		}

		// UndoAction excludes parts of this type when it removes parts that are missing from the
		// backup.
		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			return new ToothPartTypeCollection(ToothPartType.OpposingAntagonist);
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			var resultToothList = base.GetApplicableTeeth(tryTeeth, ref priority);
			// A null result from the base is turned into an empty list, so callers never receive
			// null.
			if (ReferenceEquals(resultToothList, null))
			{
				return new List<Tooth>();
			}

			// Iterate over a copy because teeth are removed from resultToothList inside the loop.
			// A tooth whose BridgeSplitDisabledForThisTooth parameter equals 1 is dropped, together
			// with every tooth spanned by its modified-type parts. Other teeth are skipped here, so
			// their own parts do not remove teeth.
			foreach (var theTooth in new List<Tooth>(resultToothList))
			{
				if (!ReferenceEquals(theTooth, null))
				{
					if (theTooth.GetConstructionParam(ConstructionParam.BridgeSplitDisabledForThisTooth, false) != 1d)
					{
						continue;
					}
 
					foreach (var pPart in theTooth.GetAllPartsByTypeOrderedByTypeList(GetModifiedParts()))
					{
						if (!ReferenceEquals(pPart, null))
						{
							foreach (var pteeth in pPart.Teeth)
							{
								// Removing a tooth that is no longer in the list does nothing, so
								// parts that share teeth cause no error.
								resultToothList.Remove(pteeth);
							}
						}
					}
				}
			}

			GC.KeepAlive(this);
			return resultToothList;
		}

		// Dentures are excluded only when the application setting asks for it; otherwise nothing
		// is forbidden.
		public override ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
			if (Config.ApplicationSettings.BridgeSplitDisableProcessorForDentures)
			{
				GC.KeepAlive(this);
				return new ReconstructionTypeCollection(ReconstructionType.Denture);
			}

			var forbiddenTypes = ReconstructionTypeCollection.None;
			GC.KeepAlive(this);
			return forbiddenTypes;
		}

		public override void PrepareAction()
		{
			LogPrepareActionCall();
			ProcessorExceptionReset();
			// The backup is stored before any state changes because UndoAction(true) reads it per
			// applicable tooth.
			UndoActionStoreBackup(false);
			// Needs at least one applicable tooth, and the next steps assume
			// determineCurrentBridge finds a part.
			currentTooth = ApplicableTeeth[0];
			currentBridge = determineCurrentBridge();
			if (currentBridge.Teeth.Count > 2)
			{
				var bridgeTeeth = CurrentBridge.Teeth;
				// Picks the middle tooth by integer division: five teeth give index 2, and four
				// teeth also give index 2, the upper of the two middle teeth.
				var i = currentBridge.Teeth.Count / 2;
				currentTooth = bridgeTeeth[i];
			}

			InteractivityRequired = true;
			ModifiesOnlyOnePart = true;
		}

		// The two resulting parts are always removed first. With keepSplitter the base undo is
		// limited to the modified types, and any remaining part of those types that is not in the
		// tooth's backup is removed and disposed; otherwise the full base undo runs.
		public void UndoAction(bool keepSplitter)
		{
			if (!ReferenceEquals(bridgePart1, null))
			{
				bridgePart1.RemovePart();
			}

			if (!ReferenceEquals(bridgePart2, null))
			{
				bridgePart2.RemovePart();
			}

			bridgePart1 = null;
			bridgePart2 = null;
			if (keepSplitter)
			{
				base.UndoAction(GetModifiedParts());
				foreach (var theTooth in ApplicableTeeth)
				{
					var backup = UndoActionBackup.GetBackup(theTooth);
					// Parts are collected first so the tooth's Parts collection is not enumerated
					// while parts are being removed.
					var partsToRemove = new List<ToothPart>();
					foreach (var iPart in theTooth.Parts)
					{
						if (GetModifiedParts().Contains(iPart.PartType) && !GetModifiedPartsIndirectly().Contains(iPart.PartType) && !backup.PartsInThisBackup.Contains(iPart))
						{
							partsToRemove.Add(iPart);
						}
					}

					foreach (var part in partsToRemove)
					{
						if (!ReferenceEquals(part, null))
						{
							part.RemovePart();
							if (!part.IsDisposedViewerObject)
							{
								using (part)
								{
								}
							}
						}
					}
				}

				return;
			}

			base.UndoAction();
		}

		// The plain undo never keeps the splitter.
		public override void UndoAction()
		{
			UndoAction(false);
		}

		// Only when both resulting parts exist is assignedTooth reset and set to the bridge tooth
		// whose approximate center is nearest the splitter location; teeth without any center are
		// listed after it. If either part is null, the list holds at most the previously assigned
		// tooth.
		public List<Tooth> PossibleSplitTeeth()
		{
			var result = new List<Tooth>();
			if (!ReferenceEquals(bridgePart1, null) && !ReferenceEquals(bridgePart2, null))
			{
				float distance;
				float mindist;
				double u;
				double v;
				double w;
				float diffX;
				float diffY;
				float diffZ;
				float locX;
				float locY;
				float locZ;
				float spy;
				float spx;
				float spz;
				var splitterLocation = BridgeSplitter.Location;
				spx = (float)splitterLocation.x;
				spy = (float)splitterLocation.y;
				spz = (float)splitterLocation.z;
				mindist = float.MaxValue;
				assignedTooth = null;
				foreach (var pToothInternal in CurrentBridge.Teeth)
				{
					var approximateCenter = ApproximateCenterForTooth(pToothInternal);
					if (approximateCenter.HasValue)
					{
						var toothCenter = approximateCenter.Value;
						locX = (float)toothCenter.x;
						locY = (float)toothCenter.y;
						locZ = (float)toothCenter.z;
						diffX = locX - spx;
						diffY = locY - spy;
						diffZ = locZ - spz;
						u = diffX;
						v = diffY;
						w = diffZ;
						// Strict less-than keeps the earlier tooth on ties, e.g. teeth at
						// distances 3, 3 and 5 select the first one.
						distance = (float)Math.Sqrt((float)(u * u + v * v + w * w));
						if (distance < mindist)
						{
							assignedTooth = pToothInternal;
							mindist = distance;
						}
					}
					else
					{
						result.Add(pToothInternal);
					}
				}
			}

			// A tooth chosen by distance always had a center, so it is put at the front without
			// creating a duplicate.
			if (!ReferenceEquals(assignedTooth, null) && !result.Contains(assignedTooth))
			{
				result.Insert(0, assignedTooth);
			}
			GC.KeepAlive(this);
			return result;
		}

		// Fallback chain: the bridge location and mesial axis, then for two-tooth bridges the
		// midpoint of both centers, e.g. (0,0,0) and (10,0,0) give (5,0,0), then the current
		// tooth's center, then the first tooth that has a center. Either ref argument stays
		// unchanged if no usable value is found.
		private void determineSplitterLocation(ref Vec3 splitterLocation, ref Vec3 mesialAxis)
		{
			splitterLocation = CurrentBridge.Location;
			if (!CurrentBridge.AxisMesial.isNaN_Or_Infinity)
			{
				if (!CurrentBridge.AxisMesial.isZeroVector)
				{
					mesialAxis = CurrentBridge.AxisMesial;
				}
			}

			if (CurrentBridge.Teeth.Count == 2)
			{
				if (CurrentBridge.Teeth[0].Center.HasValue)
				{
					if (CurrentBridge.Teeth[1].Center.HasValue)
					{
						splitterLocation = CurrentBridge.Teeth[0].Center.Value;
                        splitterLocation += CurrentBridge.Teeth[1].Center.Value;
						splitterLocation *= 0.5f;
						if (!CurrentBridge.Teeth[0].AxisMesial.isNaN_Or_Infinity)
						{
							if (!CurrentBridge.Teeth[0].AxisMesial.isZeroVector)
							{
								if (!CurrentBridge.Teeth[1].AxisMesial.isNaN_Or_Infinity)
								{
									if (!CurrentBridge.Teeth[1].AxisMesial.isZeroVector)
									{
										mesialAxis = CurrentBridge.Teeth[0].AxisMesial;
										mesialAxis += CurrentBridge.Teeth[1].AxisMesial;
										mesialAxis *= 0.5f;
										// The sign is flipped for quadrants 1 and 4, judged only
										// by the first tooth's quadrant.
										if (CurrentBridge.Teeth[0].Quadrant == 1 || CurrentBridge.Teeth[0].Quadrant == 4)
										{
											mesialAxis *= -1;
										}
									}
								}
							}
						}

						// Returns here even if either tooth axis is unusable, keeping the bridge's
						// own mesial axis.
						GC.KeepAlive(this);
						return;
					}
				}
			}

			if (!ReferenceEquals(CurrentTooth, null))
			{
				if (CurrentTooth.Center.HasValue)
				{
					splitterLocation = CurrentTooth.Center.Value;
					if (!CurrentTooth.AxisMesial.isNaN_Or_Infinity)
					{
						if (!CurrentTooth.AxisMesial.isZeroVector)
						{
							mesialAxis = CurrentTooth.AxisMesial;
							if (CurrentTooth.Quadrant == 1 || CurrentTooth.Quadrant == 4)
							{
								mesialAxis *= -1;
							}
						}
					}

					GC.KeepAlive(this);
					return;
				}
			}

			foreach (var pToothInternal in CurrentBridge.Teeth)
			{
				if (!pToothInternal.Center.HasValue)
				{
					continue;
				}

				splitterLocation = pToothInternal.Center.Value;
				if (!pToothInternal.AxisMesial.isNaN_Or_Infinity)
				{
					if (!pToothInternal.AxisMesial.isZeroVector)
					{
						mesialAxis = pToothInternal.AxisMesial;
						if (pToothInternal.Quadrant == 1 || pToothInternal.Quadrant == 4)
						{
							mesialAxis *= -1;
						}
					}
				}

				GC.KeepAlive(this);
				break;
			}
		}

		// Returns the first input-type part on the current tooth that contains every applicable
		// tooth, or its first such part when none are applicable. If none matches, it falls back
		// to any input-type part of that tooth.
		private ToothPart determineCurrentBridge()
		{
			var pCur = CurrentTooth;
			foreach (var partOfTeeth in pCur.GetPartsOfTypes(GetInputParts()))
			{
				var isRightOne = true;
				var i = 0;
				if (0 >= ApplicableTeeth.Count)
				{
					GC.KeepAlive(this);
					return partOfTeeth;
				}

				do
				{
					bool retValue;
					if (partOfTeeth.Teeth.Contains(ApplicableTeeth[i]))
					{
						retValue = isRightOne;
					}
					else
					{
						retValue = false;
					}

					isRightOne = retValue;
					i = i + 1;
				}
				while (i < ApplicableTeeth.Count);
				if (!isRightOne)
				{
					continue;
				}

				GC.KeepAlive(this);
				return partOfTeeth;
			}

			var anyInputPart = pCur.GetPartByType(GetInputParts());
			GC.KeepAlive(this);
			return anyInputPart;
		}

		// Uses the tooth's own center, otherwise the midpoint of the mesial and distal neighbours'
		// centers when both exist, e.g. (2,0,0) and (6,0,0) give (4,0,0); otherwise it returns
		// null.
		private Vec3? ApproximateCenterForTooth(Tooth t)
		{
			var center = t.Center;
			if (!center.HasValue)
			{
				if (t.MesialNeighbor.Center.HasValue)
				{
					if (t.DistalNeighbor.Center.HasValue)
					{
						var distalCenter = t.DistalNeighbor.Center.Value;
						center = (t.MesialNeighbor.Center.Value + distalCenter) * 0.5;
					}
				}
			}

			GC.KeepAlive(this);
			return center;
		}

		// Each later rule overwrites the earlier answer. A pontic type counts only with a cemented
		// or complete implant; TransitionalPontic forces true; waxups count only without a
		// preparation part and with either implant type; PostCore, Post and RootStump count only
		// with either implant type.
		private bool ConsiderAsPontic(Tooth t)
		{
			bool answer;
			answer = ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType);
			if (answer && t.ImplantType != ImplantType.CementedImplant)
			{
				bool consImplantAnswer;
				if (t.ImplantType == ImplantType.CompleteImplant)
				{
					consImplantAnswer = answer;
				}
				else
				{
					consImplantAnswer = false;
				}

				answer = consImplantAnswer;
			}

			bool tpredic;
			if (t.ReconstructionType != ReconstructionType.TransitionalPontic)
			{
				tpredic = answer;
			}
			else
			{
				tpredic = true;
			}

			answer = tpredic;
			if (ReconstructionTypeCollection.Waxups.Contains(t.ReconstructionType))
			{
				var preparationPart = t.GetPartByType(ToothPartTypeCollection.Preparations);
				bool tmpfpredic;
				if (ReferenceEquals(preparationPart, null))
				{
					if (t.ImplantType == ImplantType.CementedImplant || t.ImplantType == ImplantType.CompleteImplant)
					{
						tmpfpredic = true;
					}
					else
					{
						tmpfpredic = false;
					}
				}
				else
				{
					tmpfpredic = false;
				}

				answer = tmpfpredic;
			}

			if (t.ReconstructionType == ReconstructionType.PostCore || t.ReconstructionType == ReconstructionType.Post || t.ReconstructionType == ReconstructionType.RootStump)
			{
				bool inPredic;
				if (t.ImplantType != ImplantType.CementedImplant && t.ImplantType != ImplantType.CompleteImplant)
				{
					inPredic = false;
				}
				else
				{
					inPredic = true;
				}

				answer = inPredic;
			}

			GC.KeepAlive(this);
			return answer;
		}

		// A null filter allows every bridge tooth, and teeth without an approximate center are
		// skipped. The result is null when no tooth qualifies.
		private Tooth nearestToothInBridge(Vec3 v, List<Tooth> onlyAllowTheseTeeth)
		{
			Tooth result = null;
			// Starts at float.MaxValue, so any finite distance replaces it.
			double minDistance = float.MaxValue;
			foreach (var iPartTooth in CurrentBridge.Teeth)
			{
				if (!ReferenceEquals(onlyAllowTheseTeeth, null) && !onlyAllowTheseTeeth.Contains(iPartTooth))
				{
					continue;
				}

				if (ApproximateCenterForTooth(iPartTooth).HasValue)
				{
					var dist = ApproximateCenterForTooth(iPartTooth).Value.distanceTo(v);
					if (dist < minDistance)
					{
						minDistance = dist;
						result = iPartTooth;
					}
				}
			}

			GC.KeepAlive(this);
			return result;
		}

		private Tooth nearestToothInBridge(Vec3 v)
		{
			return nearestToothInBridge(v, null);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					// The splitter is released inside try so the base disposal still runs if
					// releasing it throws.
					ReleaseSplitter();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				base.Dispose(false);
			}
		}

		// The splitter part, hidden or disposed by ReleaseSplitter when the processor is disposed.
		protected ToothPart bridgeSplitter;
		protected ToothPart currentBridge;
		protected Tooth currentTooth;
		// The two parts removed first by UndoAction; PossibleSplitTeeth works only when both are
		// set.
		protected ToothPart bridgePart1;
		protected ToothPart bridgePart2;
		protected Tooth assignedTooth;
		// Used by BridgeAxisInsertion only when finite and non-zero.
		protected Vec3 m_AxisInsertionOverride;
		// Widens GetInputParts to the PMMA, zirconia and, with bar splitting enabled, milling-bar
		// crown types.
		public bool AcceptsNonSLMPart;
	}
}
