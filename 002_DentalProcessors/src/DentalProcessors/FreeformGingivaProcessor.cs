/*
 * Runs the freeform editing step for artificial gingiva. It picks the teeth the step applies to:
 * pontic or underpainted-waxup teeth, and restored teeth in an arch that holds such a tooth. It
 * finishes each distinct GingivaTop part once and colours the thickness between the top and bottom
 * gingiva into a texture channel. It also fits the waxup or adapted part of each tooth onto that
 * tooth's GingivaBottom. An undo/redo information object is created in the constructor and
 * released exactly once when the processor is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalData;
using DentalBaseDotNet;
using DentalHelperLib;
using DentalNesting;

namespace DentalProcessors
{
	public partial class FreeformGingivaProcessor : FreeformProcessor
	{
		/// <summary>
		/// Texture channel that VisualizeGingivaThickness writes into; the constructor sets it to
		/// 0.
		/// </summary>
		public int TextureChannel = 0;

		/// <summary>
		/// Owned by this processor; ReleaseUndoRedoInformation and Dispose set it to null after
		/// releasing it.
		/// </summary>
		public DentalHelperLib.UndoRedoControlInformation m_UndoRedoControlInformation;

		public ABox3 modelBox;

		public FreeformGingivaProcessor()
		{
			ControlTypeName = "DentalProcessorControls.FreeformGingivaProcessorControl";
			ModifiesOnlyOnePart = true;
			MultithreadAction = false;
			JawMovementAllowed = false;
			m_UndoRedoControlInformation = new UndoRedoControlInformation();
			TextureChannel = 0;
			m_DongleModuleID = 0;
		}

		public override ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
			return null;
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			// Module1.wjs is shared state: 0 is moved to 2 and gives the normal result, 1 forbids
			// every part, and any other value gives merged bridges or waxups plus the supra
			// structure.
			if (Module1.wjs == 0)
			{
				Module1.wjs = 2;
			}
			else if (Module1.wjs == 1)
			{
				return ToothPartTypeCollection.All;
			}
			return new ToothPartTypeCollection(ToothPartTypeCollection.MergedBridgesOrWaxups.Join(ToothPartType.SupraStructure));
		}

		private void ReleaseUndoRedoInformation()
		{
			// The field is cleared before the object is released, so a second call finds null and
			// does not release the backups or dispose twice.
			UndoRedoControlInformation undoRedoControlInformation = m_UndoRedoControlInformation;
			m_UndoRedoControlInformation = null;
			if (undoRedoControlInformation != null)
			{
				undoRedoControlInformation.RemoveBackupsAfterUndoRedoControlInformationUsage();
				undoRedoControlInformation.Dispose();
			}
		}

		public override void FinalizeAction()
		{
			List<ToothPart> finalizedGingivaTops = new List<ToothPart>();
			// Several teeth can point to the same GingivaTop part, so the list makes
			// FinalizeActionOnGingivaTop run once per part, while SetProcessorsUsed runs for every
			// tooth that holds it.
			foreach (Tooth tooth in ApplicableTeeth)
			{
				ToothPart gingivaTop = tooth[ToothPartType.GingivaTop];
				if (gingivaTop != null)
				{
					gingivaTop.SetProcessorsUsed(GetType());
					if (!finalizedGingivaTops.Contains(gingivaTop))
					{
						finalizedGingivaTops.Add(gingivaTop);
						FinalizeActionOnGingivaTop(gingivaTop);
					}
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			// Both branches release the undo/redo information first, and the base Dispose sits in
			// a finally block so it still runs if the release throws.
			if (disposing)
			{
				try
				{
					ReleaseUndoRedoInformation();
				}
				finally
				{
					base.Dispose(true);
				}
				return;
			}
			try
			{
				UndoRedoControlInformation undoRedoControlInformation = m_UndoRedoControlInformation;
				m_UndoRedoControlInformation = null;
				if (undoRedoControlInformation != null)
				{
					undoRedoControlInformation.RemoveBackupsAfterUndoRedoControlInformationUsage();
					undoRedoControlInformation.Dispose();
				}
			}
			finally
			{
				base.Dispose(false);
			}
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(ToothPartType.Stump, ToothPartType.Gum, ToothPartType.ToothNoAdapt);
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.GingivaTop, ToothPartType.GingivaBottom, ToothPartType.Waxup, ToothPartType.WaxupUnderpainted, ToothPartType.Adapted, ToothPartType.Merged);
		}

		public override void FinalizeActionForTooth(Tooth t)
		{
		}

		/// <summary>
		/// Never returns true: a rejected tooth gives false, and every accepted tooth gives null.
		/// </summary>
		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			if (!t.HasValidToothNumber || t.Jaw == null)
			{
				return false;
			}
			// A TemporaryGerman tooth is accepted only when it has its own Pontic part.
			if (t.ReconstructionType == ReconstructionType.TemporaryGerman)
			{
				return t[ToothPartType.Pontic] != null;
			}
			if (t.ReconstructionType != ReconstructionType.OnlyPontic && t.ReconstructionType != ReconstructionType.OnlyWaxupUnderpainted)
			{
				// Restored teeth must carry an adapted or pontic part and share an arch with a
				// qualifying pontic tooth. The lower teeth are searched when IsUpper is false, and
				// the upper teeth otherwise.
				if (ReconstructionTypeCollection.TeethMissingOrWithoutReconstruction.Contains(t.ReconstructionType))
				{
					return false;
				}
				if (t.GetAllPartsByType(ToothPartTypeCollection.Adapted).Count == 0 && t.GetAllPartsByType(ToothPartTypeCollection.Pontics).Count == 0)
				{
					return false;
				}
				foreach (Tooth item in ((t.IsUpper == false) ? t.Jaw.LowerTeeth : t.Jaw.UpperTeeth))
				{
					// Example: a crowned tooth is accepted if a neighbour in its arch is
					// OnlyPontic with a pontic part. An OnlyWaxupUnderpainted neighbour counts
					// only when it also has a Waxup part.
					if ((item.ReconstructionType == ReconstructionType.OnlyPontic || item.ReconstructionType == ReconstructionType.OnlyWaxupUnderpainted) && (item.ReconstructionType != ReconstructionType.OnlyWaxupUnderpainted || item[ToothPartType.Waxup] != null) && (item.GetPartByType(ToothPartTypeCollection.Pontics) != null || item.GetPartByType(ToothPartTypeCollection.Adapted) != null))
					{
						return null;
					}
				}
				return false;
			}
			// OnlyPontic or OnlyWaxupUnderpainted tooth without a pontic: underpainted teeth need
			// a WaxupUnderpainted part, and OnlyPontic teeth need a Merged or WaxupUnderpainted
			// part.
			if (t.GetPartByType(ToothPartTypeCollection.Pontics) == null)
			{
				if (t.ReconstructionType == ReconstructionType.OnlyWaxupUnderpainted)
				{
					if (t[ToothPartType.WaxupUnderpainted] == null)
					{
						return false;
					}
					return null;
				}
				if (t.ReconstructionType == ReconstructionType.OnlyPontic)
				{
					if (t[ToothPartType.Merged] != null || t[ToothPartType.WaxupUnderpainted] != null)
					{
						return null;
					}
					return false;
				}
				return false;
			}
			// With a pontic present, an OnlyWaxupUnderpainted tooth still needs a Waxup part.
			if (t.ReconstructionType == ReconstructionType.OnlyWaxupUnderpainted && t[ToothPartType.Waxup] == null)
			{
				return false;
			}
			return null;
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			if (applicableTeeth != null && applicableTeeth.Count != 0)
			{
				// With this setting on, the whole selection is dropped unless at least one
				// applicable tooth already has a top or bottom gingiva part.
				if (Config.ApplicationSettings.VirtualWaxupUsedForPrettauAndToronto)
				{
					bool anyToothHasGingiva = false;
					foreach (Tooth current in applicableTeeth)
					{
						if (current[ToothPartType.GingivaTop] != null || current[ToothPartType.GingivaBottom] != null)
						{
							anyToothHasGingiva = true;
							break;
						}
					}
					if (!anyToothHasGingiva)
					{
						return new List<Tooth>();
					}
				}
				return applicableTeeth;
			}
			return applicableTeeth;
		}

		public RetVal VisualizeGingivaThickness(double minThickness, double maxThickness)
		{
			RetVal retVal = RetVal.OK;
			List<ToothPart> visitedGingivaTops = new List<ToothPart>();
			// Each distinct GingivaTop is paired with the GingivaBottom of the first tooth that
			// holds it. Only the result of the last call is returned, so an earlier failure can be
			// overwritten; with no pairs the result stays OK.
			foreach (Tooth item in ApplicableTeeth)
			{
				ToothPart gingivaTop = item[ToothPartType.GingivaTop];
				if (gingivaTop != null && !visitedGingivaTops.Contains(gingivaTop))
				{
					visitedGingivaTops.Add(gingivaTop);
					ToothPart gingivaBottom = item[ToothPartType.GingivaBottom];
					if (gingivaBottom != null)
					{
						retVal = VisualizeGingivaThickness(gingivaTop, gingivaBottom, TextureChannel, minThickness, maxThickness);
					}
				}
			}
			return retVal;
		}

		public static void AdjustPonticBottomsAboveGingivaBottom(List<Tooth> teeth)
		{
			foreach (Tooth tooth in teeth)
			{
				ToothPart toothPart = tooth[ToothPartType.GingivaBottom];
				if (toothPart == null)
				{
					continue;
				}
				ToothPart toothPart2 = tooth[ToothPartType.Waxup];
				// The Waxup part is preferred and Adapted is the fallback; a tooth with neither
				// part, or without a GingivaBottom, is skipped.
				if (toothPart2 == null && (toothPart2 = tooth[ToothPartType.Adapted]) == null)
				{
					continue;
				}
				AdaptToGingiva.FitToGingiva(toothPart2, toothPart, 0.10000000149011612, false);
			}
		}

		/// <summary>
		/// Applies the static overload to the teeth currently chosen for this step.
		/// </summary>
		public void AdjustPonticBottomsAboveGingivaBottom()
		{
			AdjustPonticBottomsAboveGingivaBottom(ApplicableTeeth);
		}
	}
}
