using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using DentalData;
using DentalHelperLib;
using DentalBaseDotNet;
using DentalNesting;
using DentalConfig;
using static DentalProcessors.DentalProcessorDLL;
using static DentalBaseDotNet.Helpers;
using static DentalBaseDotNet.Module1;
using static DentalHelperLib.Profiler;
using static DentalData.Module1;

namespace DentalProcessors
{
	/// <summary>
	/// Processor for drawing the lower edge of a wax-up on a substructure scan or implant bridge,
	/// then rebuilding the wax-up bottom from that margin.
	/// </summary>
	public class WaxupBottomMarginProcessor : PreparationMarginProcessor
	{
		/// <summary>
		/// If set to true, we reconstruct the waxup_bottom immediately after margin drawing, otherwise just the virtual_wax_bottom
		/// </summary>
		public bool GenerateWaxupBottomDirectly  ;
		
		
		
		public WaxupBottomMarginProcessor()
		{
			ControlTypeName = "DentalProcessorControls.WaxupBottomMarginProcessorControl";
			m_ModifiedParts.Clear();
			m_ModifiedParts.Add(ToothPartType.SubstructureScanWaxupSideMargin);
			m_ModifiedParts.Add(ToothPartType.WaxupBottomSideMargin);
			// Module 10 is replaced by 9966 when substructure scanning is not allowed, so the
			// licence check targets a different module.
			m_DongleModuleID = 10;
			if (!DentalProcessorDLL.ImplantTypeSubstructureScanAllowed)
				m_DongleModuleID = 9966;
			
			// Actions run on one thread only, because FinalizeActionForTooth builds and runs a
			// nested WaxupBottomProcessor for each tooth.
			MultithreadAction = false;
			// This default decides which part DetermineGenerateToothPartType reports, so it must
			// be set before any margin is drawn.
			GenerateWaxupBottomDirectly = DentalData.Config.ApplicationSettings.VirtualWaxupOnSubstructureDrawMarginWithoutBottomByDefault;
		}

		public override string GetToothDescriptionForDisplay()
		{
			if (CurrentTooth != null) {

				// A bridge of two or more teeth is shown as a list of tooth numbers; a single
				// tooth falls through to the crown-and-core part.
				List<Tooth> related = GuessRelatedBridgeForFirstRelatedTooth(CurrentTooth);
				if (related != null && related.Count > 1)
					return ToothList.ToothNumbersForDisplay(related);

				ToothPart coreScan = CurrentTooth[ToothPartType.FinalizeCrownAndCore];
				if (coreScan != null && coreScan.Teeth.Count > 1)
					return new ToothList(coreScan.Teeth).ToothNumbersForDisplay();
				
			}
			return null;
		}

		public override MeshCurveObjectDotNet GuessInitialMargin(Tooth t, List<Vec3> clickedPositions)
		{
			// Returning null means no margin is suggested from clicks, so the user has to draw the
			// curve by hand.
			return null; // direct interaction only
		}




		public override ToothPartType DetermineGenerateToothPartType(Tooth t)
		{
		
			return GenerateWaxupBottomDirectly ? ToothPartType.SubstructureScanWaxupSideMargin : ToothPartType.WaxupBottomSideMargin;
		}


		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection();
			
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(ToothPartType.Preparation);
		}


		public ToothPart GetBlockoutBottomPart(Tooth t)
		{
			if (t == null)
				return null;
			if (GetBlockoutBottomPartType(t) == ToothPartType.Invalid)
				return null;
			// The part type is worked out a second time here because the check above only rules
			// out Invalid.
			return t[GetBlockoutBottomPartType(t)];
		}

		public override ToothPart SearchPart
		{
			get
			{
				return GetBlockoutBottomPart(CurrentTooth);
			}
		}

		public static WaxupSubstructureScanBottomBlockoutAlgorithm GetBlockoutBottomAlgorithm(Tooth t)
		{
			// If the tooth stores no algorithm, the application settings below choose one.
			WaxupSubstructureScanBottomBlockoutAlgorithm alg = t.GetConstructionParamAsEnum<WaxupSubstructureScanBottomBlockoutAlgorithm>(ConstructionParam.WaxupSubstructureScanBottomBlockoutAlgorithm, WaxupSubstructureScanBottomBlockoutAlgorithm.Invalid);
			// defaults
			if (alg == WaxupSubstructureScanBottomBlockoutAlgorithm.Invalid)
			{
				if (DentalData.Config.ApplicationSettings.WaxupBottomMarginDrawOnUnsegmentedJawBlockOut.GetValueOrDefault(true))
				{
						// When no unsegmented jaw scan exists, the setting decides between the
						// virtual wax-up bottom and the unsegmented jaw scan as the drawing
						// surface.
						if (t[ToothPartType.JawScanUnsegmented] == null && DentalData.Config.ApplicationSettings.WaxupBottomMarginDrawOnUnsegmentedJawBlockOut.GetValueOrDefault(false) == false) // just as fallback if unsegmented not found we use virtualwaxupbottom as good as possible
							alg = DentalData.Config.ApplicationSettings.VirtualWaxupOnSubstructureDrawMarginOnVirtualWaxupBottom ? (WaxupSubstructureScanBottomBlockoutAlgorithm.VirtualWaxUpBottomIfAvailableElseVirtualWaxUpBottom) : (WaxupSubstructureScanBottomBlockoutAlgorithm.JawScanUnsegmented);
						else
							alg = WaxupSubstructureScanBottomBlockoutAlgorithm.JawScanUnsegmented;
				} else
					alg = DentalData.Config.ApplicationSettings.VirtualWaxupOnSubstructureDrawMarginOnVirtualWaxupBottom ? (WaxupSubstructureScanBottomBlockoutAlgorithm.VirtualWaxUpBottomIfAvailableElseVirtualWaxUpBottom) : (WaxupSubstructureScanBottomBlockoutAlgorithm.JawScanUnsegmented);
				
			}
			return alg;
		}

		static public ToothPartType GetBlockoutBottomPartType(WaxupSubstructureScanBottomBlockoutAlgorithm alg)
		{
			switch (alg)
			{
				case WaxupSubstructureScanBottomBlockoutAlgorithm.None:
					return ToothPartType.Preparation;
				case WaxupSubstructureScanBottomBlockoutAlgorithm.JawScanUnsegmented:
					return ToothPartType.JawScanUnsegmented;
				case WaxupSubstructureScanBottomBlockoutAlgorithm.VirtualWaxUpBottom:
					// The VirtualWaxUpBottom algorithm still draws on the unsegmented jaw scan;
					// only the IfAvailable variant maps to the virtual wax-up bottom part.
					return ToothPartType.JawScanUnsegmented;
				case WaxupSubstructureScanBottomBlockoutAlgorithm.VirtualWaxUpBottomIfAvailableElseVirtualWaxUpBottom:
					return ToothPartType.VirtualWaxUpBottom;
				default:
					// Any new algorithm value has to be added to this switch, or this call will
					// throw.
					string tmp_enum_as_sting = alg.ToString() ;
					throw new DentalHelperLib.ToothProcessorException("VirtualWaxupBottomMargin.GetBlockoutBottomPart got unknown Algorithm: " + tmp_enum_as_sting);
			}
		}

		static public ToothPartType GetBlockoutBottomPartType(Tooth t)
		{
			if (t == null)
				return ToothPartType.Invalid;
			return GetBlockoutBottomPartType(GetBlockoutBottomAlgorithm(t));
		}



		public override ConstructionParamCollection GetModifiedConstructionParameters()
		{
			return new ConstructionParamCollection(ConstructionParam.WaxupSubstructureScanBottomBlockoutAlgorithm);
		}


		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.SubstructureScanWaxupSideMargin);
		}

		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			ToothPartTypeCollection ret = base.GetModifiedPartsIndirectly();
			// The finalize parts are listed because the nested wax-up bottom rebuild in
			// FinalizeActionForTooth changes them too.
			ret.AddRange(new ToothPartTypeCollection(ToothPartType.JawScanUnsegmented, ToothPartType.WaxupBottomSideMargin, ToothPartType.FinalizeWaxupScan, ToothPartType.FinalizeCrownAndCore, ToothPartType.FinalizeCrown));
			// need to update our listed dependent final parts
			return ret;
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			// we need to tell our user on which teeth we are working, user cannot just choose selected parts to specify because we may depend on two very different parts
			return ReconstructionTypeCollection.TeethWithReconstructions;
		}
		public override ImplantTypeCollection GetRequiredImplantTypes()
		{
			// substructure scanning still alowed here
			return new ImplantTypeCollection(ImplantType.Implant);
		}


		static public bool IsFreeDrawAcceptable(Tooth t, List<Vec3> points)
		{
			// A drawn curve needs at least four points, so three points or fewer, a null tooth or
			// null points are rejected.
			if (t != null && points != null)
				return points.Count > 3;
			else
				return false;
		}

		static public bool IsFreeDrawAcceptable(Tooth t, MeshCurveObjectDotNet pl)
		{
			if (t != null && pl != null)
			{
				List<Vec3> points = new List<Vec3>(pl.PointsGlobal);
				return IsFreeDrawAcceptable(t, points);
			}
			else
				return false;
		}

		static public bool IsFreeDrawAcceptable(Tooth t, DentalBaseDotNet.SplineCurveDrawingInterface tif)
		{
			if (t != null && tif != null)
			{
				List<Vec3> points = new List<Vec3>(tif.RenderPoints);
				return IsFreeDrawAcceptable(t, points);
			}
			else
				return false;
		}


		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			if (!DentalProcessorDLL.ImplantTypeSubstructureScanAllowed)
				return false; // dongle lost at runtime causes this function to fail too (the other reason for static bool isrunning in dongleWasLostRunTimeHandled())

			

			bool implantsFound = false;
			// implantsFound is true only for an implant tooth in one of the bridge reconstruction
			// types.
			if (t.ReconstructionType == ReconstructionType.Bridge || t.ReconstructionType == ReconstructionType.Bridge_PonticJaw || t.ReconstructionType == ReconstructionType.BridgeWithoutConnector  )
				if (t.ImplantType == ImplantType.Implant)
					implantsFound = true;

			ToothPart owner = t[ToothPartType.FinalizeCrownAndCore];

			bool isHighPriority = false;
			bool foundWaxupSide = false;
			bool foundWaxupTop = false;
			if (owner == null)
			{
				if (implantsFound == false)
					isHighPriority = true;
				owner = t[ToothPartType.FinalizeWaxupScan];
				if (owner != null)
				{
					foundWaxupTop = true;
					// bugfix V3.4_1008: implant abutment type teeth have WaxupScan but NOT merged waxup scan, because abutment has no waxup. 
					if (owner.GetProcessorsUsed(typeof(MergePartsToWaxupProcessor)) == false) // WaxupScanProcessor was not used, implant abutment ToothType!
						owner = null;
				}
			}
			if (owner == null)
			{
				owner = t[ToothPartType.WaxupBottomSideMargin];
			}
			List<Tooth> recon = null;


			// With no owner part, the related teeth are guessed from bridge geometry; outside the
			// implant and gingiva cases the tooth is rejected.
			if (owner == null)
			{
				#region anythingelse
				if (implantsFound) // user has selected a single Implant with virtual wax up , so we use it this way
				{
					recon = GuessRelatedBridgeForFirstRelatedTooth(t);
				}
				// now the specific cases where we dont want to draw the waxup bottom

				else if (foundWaxupTop == false && foundWaxupSide == false && t.ImplantType == ImplantType.Implant)
				{
					ToothPart baseOwner = t[ToothPartType.GingivaProcessed]; // maybe user selected the gingiva scan processed tooth part
					if (baseOwner != null)
					{
						isHighPriority = false;
						recon = GuessRelatedBridgeForFirstRelatedTooth(baseOwner.Tooth);
					}
					else if (DentalData.Config.ApplicationSettings.VirtualWaxupVirtualWaxupBottomAfterWaxupPreparation == false)
						return false;
					else
					{
						recon = GuessRelatedBridgeForFirstRelatedTooth(t);
						if (recon == null || recon.Count<=0)
							return false;
						isHighPriority = false;
					}

				} // end implant/gingiva scan stuff
				else
					return false; // no singe implant, no substructure scan
			}
			else
				recon = owner.Teeth;
			#endregion
			if (recon != null && recon.Count != 0)
			{
				bool implantFound = false;
				foreach (Tooth ti in recon)
				{
					// Only the first implant found in the group decides the result; an implant
					// other than t rejects t unless t is itself an implant bridge tooth.
					if (ti.ImplantType == ImplantType.Implant )
					{
						implantFound = true;
						if (object.ReferenceEquals(ti, t) == false && implantsFound == false)
							return false;
						else // one tooth from the connected teeth (i.e. usually normal crown, bridges may have pontic
						{
							// A margin already drawn on this tooth raises its priority, so that it
							// can be edited again.
							if (ti[ToothPartType.SubstructureScanWaxupSideMargin] != null || ti[ToothPartType.WaxupBottomSideMargin] != null)
								toothPriority = 0;
						}
						break;

					}
				}
				if (isHighPriority)
					toothPriority = 0;
				if (implantFound == false)
					return false;
				else
					return null;
				
				
			}
			else
				return false;
		}








		static public bool UseOwnWorkspace
		{
			get
			{
				return true;
			}
		}

		public override void PrepareAction()
		{
			LogPrepareActionCall();
			ProcessorExceptionReset();
			UndoActionStoreBackup(false);
		
		}



		public override void FinalizeAction()
		{
			base.FinalizeAction();
		}

		
		public override void FinalizeActionForTooth(Tooth t)
		{
			if (t != null)
			{
				ToothPart newPart = t[DetermineGenerateToothPartType(t)];
				ToothPart wsMargin = t[ToothPartType.SubstructureScanWaxupSideMargin];
				if (newPart != null && newPart.TriangleCount > 0)
				{
					// bugfix 3.2_957 always set source parts, even if they were already set, because finalizeactionfortooth will be called possible many times, not only one time as previously expected BUGFIX
					ToothPart bl = GetBlockoutBottomPart(t);
					if (bl != null && !newPart.MergedPartSourceToothParts.Contains(bl))
						newPart.MergedPartSourceToothPartAdd(bl);
				}
				else
				{
					// As we have to make the two variants possible: pre-reconstructed or not, i have to make them interchangeable ANYTIME
					if (wsMargin != null)
					{
						wsMargin.RemovePart();
						wsMargin = null;
					}
				}
				if (wsMargin != null)
				{
					// The rebuild runs only from the tooth that owns the margin part, so a
					// multi-tooth margin is not rebuilt once for each of its teeth.
					if (object.ReferenceEquals(wsMargin.Tooth, t) == false)
						return;
					// these are the important parts of the called finalizeactionforTooth() except the parenting, who'se problems (pass tooth blindly) we solved this way

					using (WaxupBottomProcessor proc = new WaxupBottomProcessor())
					{
						// This temporary processor stores no backups, so undo relies on the backup
						// this processor stored in PrepareAction.
						proc.IsTemporaryProcessorSoDontStoreBackupsAtAll = true;
						proc.Teeth = wsMargin.Teeth; // no need for Parent (since no tooth)
						proc.m_FinalizeActionCallsReadaptModels = true ;
						proc.m_FinalizeActionForceCreateMinThicknessMarkers = true;
						// Prepare, update and finalize must run in this order, as a normal
						// processor run would.
						proc.PrepareAction();
						proc.UpdateAction();
						proc.FinalizeAction();
					}
				}
				else // this was missing for draw margin without waxup, and it's fine for it to happen before the above since m_FinalizeActionCallsReadaptModels was missing anyway
					base.FinalizeActionForTooth(t);
			}
			
		}
		

		static public List<Tooth> GuessRelatedBridgeForFirstRelatedTooth(Tooth FirstRelatedTooth)
		{
			if (FirstRelatedTooth == null)
				throw new NullReferenceException("FirstRelatedTooth"); 
			List<Tooth> tryConnected = new List<Tooth>();
			tryConnected.Add(FirstRelatedTooth);

			// Connector flags and reconstruction types are ignored, so teeth whose bridge settings
			// are wrong are still grouped.
			List<List<Tooth>> possibleConnected = ToothSorter.FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(tryConnected, false, null, Module1.CanConnectTeeth); // find possible bridges without loosing anything (we just dont break if the bridge flags were wrong)
			if (possibleConnected != null && possibleConnected.Count > 0)
			{
				// best possible guess: this is where FirstRelatedTooth appears
				List<Tooth> best = null;
				foreach (List<Tooth> teeth in possibleConnected)
				{
					if (teeth.Contains(FirstRelatedTooth))
					{
						best = teeth;
						break;
					}

				}
				if (best == null)
					return null; // this "must" be a complete guess because FirstRelatedTooth may haveno bridgeplans at all!
				else
					return best;

			}
			else
				return null;
		}

	}

	public class VirtualWaxUpBottomProcessorForWaxupBottomMarginProcessor : VirtualWaxUpBottomProcessor // this need least dependencies for overriden function, since should not trigger a VirtualWaxupBottomParent (which i didnt investigate if it would too). Also parent must stay the same even after UNDO because just base parent was inherited
	{
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			// Every offered tooth is accepted, with no check of its own.
			return tryTeeth;
		}

		public override void FinalizeAction()
		{
			base.FinalizeAction();
			List<ToothPart> finished = FinishedCalculatingTheseParts;
			if (finished != null && finished.Count > 0)
				foreach (ToothPart tp in FinishedCalculatingTheseParts)
				{
					// All three processor types are recorded on the result parts, so checks that
					// look for any of them will find this run.
					tp.SetProcessorsUsed(typeof(VirtualWaxUpBottomProcessor));
					tp.SetProcessorsUsed(typeof(VirtualWaxUpBottomProcessorForWaxupBottomMarginProcessor));
					tp.SetProcessorsUsed(typeof(WaxupBottomMarginProcessor));
				}

		}
	}
}
