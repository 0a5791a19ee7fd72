/*
 * Prepares and drives chain-mode tooth movement for a prosthesis case on an upper and a lower jaw
 * model, and defers to the base JawModelingProcessor whenever the teeth or the configured chain
 * mode do not call for the shared chain handling. PrepareJaw filters the applicable teeth to one
 * jaw, sorts them, inserts virtual neighbor parts at gaps and initializes the ModelingJaw with the
 * resulting part list. ReactToViewerFreeformMovement and ReactSynchronWithPosteriors first take
 * the viewer's relative move back off the dragged part, save the start configuration of the jaws,
 * let each active jaw react, and roll both jaws back when a reaction fails. ReactBetweenChains
 * settles flagged parts between the two jaws and passes failures to
 * DealWithFailedReactBetweenChains, while the remaining public methods forward chain maintenance
 * to each active jaw. All of them share m_LowerJaw, m_UpperJaw, ChainModeType and the application
 * setting that allows different interaction modes.
 */
using DentalData;
using JawModeling;
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalGUIHelper;


namespace DentalProcessors
{


/// <summary>
/// Overrides preparation, freeform reaction and between-chain reaction of JawModelingProcessor, and
/// calls the base versions as the fallback for modes or teeth it does not handle itself.
/// </summary>
public class JawModelingProsthesisProcessor : JawModelingProcessor
{
public JawModelingProsthesisProcessor()
{
}
	
	public override void PrepareJaw(ref ModelingJaw mJaw)
	{
            // With no applicable teeth nothing is prepared, and mJaw is left as it was passed in.
            if (ApplicableTeeth != null && ApplicableTeeth.Count != 0)
            {
                // Chain handling applies only when at least one applicable tooth has a gingiva
                // part and the current jaw, if there is one, is not a single-arch denture case.
                // The loop breaks at the first tooth with a gingiva part because the jaw check
                // does not depend on which tooth was found.
                Boolean chainModeIsCorrect = false;
                foreach (Tooth t in ApplicableTeeth)
                {
                    if (t[ToothPartType.Gingiva] != null)
                    {
                        chainModeIsCorrect = true;
                        if (GetJaw() != null)
                        {
                            chainModeIsCorrect = chainModeIsCorrect && !GetJaw().IsSingleArchDentureCase;
                        }
                        break;
                    }
                }            
    
    
                // The setting is nullable: only an explicit true lets ChainModeType override the
                // decision above, while null or false leave it unchanged.
                Nullable<Boolean> standardAppSettingsUsed = Config.ApplicationSettings.ChainModeAndDentureAllowDifferentInteractionModes;
                if (standardAppSettingsUsed == true)
                {
                    // Single-arch, separate and synchronized separate posterior modes always use
                    // base preparation, whatever the gingiva check gave. The block mode forces
                    // chain preparation even for a single-arch denture case or for teeth without
                    // gingiva.
                    if (ChainModeType == JawModelingHelper.TeethChainModeType.FullDentureSingleArchChain)
                    {
                        base.PrepareJaw(ref mJaw);
                        return;
                    }
                    else if (ChainModeType == JawModelingHelper.TeethChainModeType.FullDenturePosteriorsInABlock)
                    {
                        chainModeIsCorrect = true;
                    }
                    else if (ChainModeType == JawModelingHelper.TeethChainModeType.FullDenturePosteriorsInSeparateChains)
                    {
                        base.PrepareJaw(ref mJaw);
                        return;
                    }
                    else if (ChainModeType == JawModelingHelper.TeethChainModeType.FullDenturePosteriorsSynchronInSeparateChains)
                    {
                        base.PrepareJaw(ref mJaw);
                        return;
                    }
                }
    
                if (chainModeIsCorrect)
                {
                    // Keeps only the teeth of this jaw: numbers above 30 for the mandible and
                    // below 30 for the maxilla. A tooth numbered exactly 30 goes to neither jaw,
                    // and any other JawType keeps no teeth.
                    List<Tooth> l_tlist = new List<Tooth>();
                    foreach (Tooth t in ApplicableTeeth)
                    {
                        if (mJaw.JawType == JawType.Mandible && t.ToothNumber > 30)
                        {
                            l_tlist.Add(t);
                        }
                        else if (mJaw.JawType == JawType.Maxilla && t.ToothNumber < 30)
                        {
                            l_tlist.Add(t);
                        }
                    }
                    // With no teeth on this jaw it is switched off and not initialized. For
                    // example, preparing the mandible when all applicable teeth are numbered below
                    // 30 ends here.
                    if (l_tlist.Count == 0)
                    {
                        mJaw.IsJawActive = false;
                        GC.KeepAlive(this);
                        return;
                    }
    
                    //Sorting the teeth
                    Comparison<Tooth> cmpEtoSorting = new Comparison<Tooth>(Module1.CompareTeeth);
                    // Sorted with Module1.CompareTeeth before the loop, so the part list handed to
                    // Init follows that order.
                    l_tlist.Sort(cmpEtoSorting);
    
                    // Created only on first use; an existing list is kept across preparations and
                    // is not cleared here.
                    if (m_addedToothParts == null)
                    {
                        m_addedToothParts = new List<ToothPart>();
                    }
    
                    // Collects the parts for Init in chain order: for each tooth an optional
                    // virtual left part, then the tooth's own part, then an optional virtual right
                    // part.
                    List<DentalData.ToothPart> l_teethParts = new List<DentalData.ToothPart>();
                    ToothPart l_parttoModify;
                    ToothPart l_preToothPart;
                    ToothPart l_prePreToothPart;
                    Tooth l_tooth;
                    Tooth l_prePreTooth;
    
                    //we go thru all teeth, and we decide about each tooth what to do, whether we add nothing, the virtual other toothpart or both virtual other toothparts of the neighbors
                    for (Int32 I = 0; I < l_tlist.Count; I++)
                    {
                        // l_prePreTooth is reused for the left neighbor and then for the right
                        // neighbor of the current tooth.
                        l_tooth = l_tlist[I];
    
                        //Checking for the left
                        l_prePreTooth = l_tooth.LeftNeighbor;
                        // Virtual parts are considered only for teeth that are not molars or
                        // premolars, and only toward a neighbor that exists but is not in the
                        // list, that is, at the edge of a gap. Example: if tooth A's left neighbor
                        // B is not applicable, the list gets the virtual left part and then A's
                        // own part. CheckAndAddAVirtualToothPartOnSide may return null, and
                        // nothing is added then.
                        if (l_tooth.ToothNumberIsMolarOrPremolar == false && l_prePreTooth != null && !l_tlist.Contains(l_prePreTooth))
                        {
                            l_prePreToothPart = CheckAndAddAVirtualToothPartOnSide(l_tlist[I], JawModeling.FeatureToothPartBoundSide.Left);
                            if (l_prePreToothPart != null)
                            {
                                l_teethParts.Add(l_prePreToothPart);
                            }
                        }
    
                        //adding the toothpart per se
                        l_parttoModify = GetPartToModify(l_tlist[I]);
                        // The tooth's own part is always added, whether or not a virtual part was
                        // produced, and it is added without a null check.
                        l_teethParts.Add(l_parttoModify);
    
                        //Checking for the right
                        l_prePreTooth = l_tooth.RightNeighbor;
                        // The right side mirrors the left, but its virtual part is added after the
                        // tooth's own part so the list keeps its left-to-right order.
                        if (l_tooth.ToothNumberIsMolarOrPremolar == false && l_prePreTooth != null && !l_tlist.Contains(l_prePreTooth))
                        {
                            l_preToothPart = CheckAndAddAVirtualToothPartOnSide(l_tlist[I], JawModeling.FeatureToothPartBoundSide.Right);
                            if (l_preToothPart != null)
                            {
                                l_teethParts.Add(l_preToothPart);
                            }
                        }
                    }
                    
                    // The jaw is attached with SceneJaw before Init receives the scene, the
                    // collected parts and the undo/redo information.
                    mJaw.SceneJaw(GetJaw());
                    mJaw.Init(m_Scene, l_teethParts, m_UndoRedoControlInformation);
                }
                else
                {                
                    // Falls back to base preparation when chain handling was not selected.
                    base.PrepareJaw(ref mJaw);
                }            
            }
            else
            {
                // GC.KeepAlive only keeps this processor reachable up to this point; it does not
                // change any state.
                GC.KeepAlive(this);
            }
	}

	/// <summary>
	/// Handles a viewer drag of an object. For tooth parts it either delegates to other handling or
	/// moves the chains of both jaws together, rolling them back as a pair on failure.
	/// </summary>
	public override void ReactToViewerFreeformMovement(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
	{
		int l_Quadrant;
		Boolean l_noInverse;
		float l_relativeMatrix_Det4;
		JawModeling.FeatureToothPart l_lastTPInUJBeforeMolars;
		JawModeling.FeatureToothPart l_lastTPInLJBeforeMolars;
		JawModeling.FeatureToothPart l_firstTPInUJBeforeMolars;
		JawModeling.FeatureToothPart l_firstTPInLJBeforeMolars;
		Nullable<Boolean> l_IsLower;
		DentalData.ToothPart l_LJTP;
		DentalData.ToothPart l_UJTP;
		Boolean l_lowerJawReactedSuccessfull;
		Boolean l_upperJawReactedSuccessfull;
		Boolean l_validActingTPs;
		DentalData.Tooth l_tooth;
		Matrix4 l_inverse;
		Matrix4 l_newMatrixToWorld;
		// Only tooth parts are handled; any other viewer object reaches the final return without
		// anything being moved.
		DentalData.ToothPart l_toothPart = vobj as DentalData.ToothPart;
        if (l_toothPart != null)
        {
            l_tooth = l_toothPart.Tooth;
            // A part without a tooth is ignored.
            if (l_tooth is null)
            {
                GC.KeepAlive(this);
                return;
            }
            else if (!CorrectProstheticToothPlacementProcessor.MovePosteriorsInGroupsForChainMode(GetJaw()))
            {
                // When the jaw is not set up to move posteriors in groups for chain mode, the
                // whole movement goes to base handling.
                base.ReactToViewerFreeformMovement(vobj, relativeMatrix, vobjThatWasOriginallyMovedByMouseIfDifferent);
                return;
            }



            // With the setting explicitly true, separate posterior chains use base handling and
            // synchronized separate chains use ReactSynchronWithPosteriors. Every other mode
            // continues below.
            Nullable<Boolean> standardAppSettingsUsed = Config.ApplicationSettings.ChainModeAndDentureAllowDifferentInteractionModes;
            if (standardAppSettingsUsed == true)
            {

                if (ChainModeType == JawModelingHelper.TeethChainModeType.FullDenturePosteriorsInSeparateChains)
                {
                    base.ReactToViewerFreeformMovement(vobj, relativeMatrix, vobjThatWasOriginallyMovedByMouseIfDifferent);
                    return;
                }
                else if (ChainModeType == JawModelingHelper.TeethChainModeType.FullDenturePosteriorsSynchronInSeparateChains)
                {
                    ReactSynchronWithPosteriors(l_toothPart, relativeMatrix);
                    return;
                }
            }




            // A determinant within ±0.0001 is treated as non-invertible. For example, 0.00005 logs
            // and returns before any part or jaw changes, while -0.5 goes on.
            l_relativeMatrix_Det4 = (float)relativeMatrix.Det4;
            if (l_relativeMatrix_Det4 >= -0.0001f && l_relativeMatrix_Det4 <= 0.0001f)
            {
                l_noInverse = true;
            }
            else
            {
                l_noInverse = false;
            }
            if (l_noInverse)
            {
                Console.WriteLine("At JawModelingProsthesisProcessor::ReactToViewerFreeformMovement no inverse possible");
                GC.KeepAlive(this);
                return;
            }

            //Resetting the ToothParts in the chain mode
            l_inverse = relativeMatrix.Inverse();
            // Applies the inverse of the relative move to the dragged part, so the move is taken
            // back before the jaws react with relativeMatrix below.
            l_newMatrixToWorld = l_toothPart.MatrixToWorld * l_inverse;
            l_toothPart.MatrixToWorld = l_newMatrixToWorld;

            //Saving position of leftovertoothparts and upper/middle tooth
            if (m_LowerJaw.IsJawActive)
            {
                // Each active jaw saves its start configuration before any reaction, so every
                // failure path below returns them to the state saved for this same move.
                m_LowerJaw.SaveStartFreeformConfiguration();
            }

            if (m_UpperJaw.IsJawActive)
            {
                m_UpperJaw.SaveStartFreeformConfiguration();
            }

            l_validActingTPs = true;
            // Molars and premolars do not drive the chain themselves. An end part of each jaw's
            // chain is chosen to act on instead, and each jaw's flag passed to
            // ApplyTransformationsToPreAndMolars is true exactly when that jaw's first chain part
            // was chosen.
            if (l_tooth.ToothNumberIsMolarOrPremolar)
            {
                l_UJTP = null;
                l_LJTP = null;
                l_upperJawReactedSuccessfull = false;
                l_lowerJawReactedSuccessfull = false;

                // IsUpper is read with .Value only when the upper jaw is active, so it must hold a
                // value then, or an InvalidOperationException is thrown. Quadrant 2 pairs the
                // upper chain's last part with the lower chain's first part, and any other
                // quadrant pairs the upper first part with the lower last part.
                if (m_UpperJaw.IsJawActive && l_tooth.IsUpper.Value)
                {
                    l_Quadrant = l_tooth.Quadrant;
                    if (l_Quadrant == 2)
                    {
                        l_lastTPInUJBeforeMolars = m_UpperJaw.GetTheLastTPInChainToActOn();
                        l_UJTP = null;
                        if (l_lastTPInUJBeforeMolars != null)
                        {
                            l_UJTP = l_lastTPInUJBeforeMolars.BaseToothPart;
                        }
                        l_upperJawReactedSuccessfull = false;

                        if (m_LowerJaw.IsJawActive)
                        {
                            l_firstTPInLJBeforeMolars = m_LowerJaw.GetTheFirstTPInChainToActOn();
                            l_LJTP = null;

                            if (l_firstTPInLJBeforeMolars != null)
                            {
                                l_LJTP = l_firstTPInLJBeforeMolars.BaseToothPart;
                            }

                            l_lowerJawReactedSuccessfull = true;
                        }
                    }
                    else
                    {
                        l_firstTPInUJBeforeMolars = m_UpperJaw.GetTheFirstTPInChainToActOn();
                        l_UJTP = null;
                        if (l_firstTPInUJBeforeMolars != null)
                        {
                            l_UJTP = l_firstTPInUJBeforeMolars.BaseToothPart;
                        }

                        l_upperJawReactedSuccessfull = true;
                        if (m_LowerJaw.IsJawActive)
                        {
                            l_lastTPInLJBeforeMolars = m_LowerJaw.GetTheLastTPInChainToActOn();
                            l_LJTP = null;

                            if (l_lastTPInLJBeforeMolars != null)
                            {
                                l_LJTP = l_lastTPInLJBeforeMolars.BaseToothPart;
                            }
                            l_lowerJawReactedSuccessfull = false;
                        }
                    }
                }

                l_IsLower = l_tooth.IsLower;
                // The lower tooth case mirrors this: quadrant 3 uses the lower chain's first part
                // and the upper chain's last part, and any other quadrant uses the lower last part
                // and the upper first part. An inactive jaw keeps a null part and a false flag.
                if (m_LowerJaw.IsJawActive && l_IsLower.Value)
                {
                    l_Quadrant = l_tooth.Quadrant;

                    if (l_Quadrant == 3)
                    {
                        l_firstTPInLJBeforeMolars = m_LowerJaw.GetTheFirstTPInChainToActOn();
                            l_LJTP = null;
                        if (l_firstTPInLJBeforeMolars != null)
                        {
                            l_LJTP = l_firstTPInLJBeforeMolars.BaseToothPart;
                        }
                        l_lowerJawReactedSuccessfull = true;

                        if (m_UpperJaw.IsJawActive)
                        {
                            l_lastTPInUJBeforeMolars = m_UpperJaw.GetTheLastTPInChainToActOn();
                            l_UJTP = null;
                            if (l_lastTPInUJBeforeMolars != null)
                            {
                                l_UJTP = l_lastTPInUJBeforeMolars.BaseToothPart;
                            }                                
                            l_upperJawReactedSuccessfull = false;
                        }
                    }
                    else
                    {
                        l_lastTPInLJBeforeMolars = m_LowerJaw.GetTheLastTPInChainToActOn();
                        l_LJTP = null;
                        if (l_lastTPInLJBeforeMolars != null)
                        {
                            l_LJTP = l_lastTPInLJBeforeMolars.BaseToothPart;
                        }
                        l_lowerJawReactedSuccessfull = false;

                        if (m_UpperJaw.IsJawActive)
                        {
                            l_firstTPInUJBeforeMolars = m_UpperJaw.GetTheFirstTPInChainToActOn();
                            l_UJTP = null;
                            if (l_firstTPInUJBeforeMolars != null)
                            {
                                l_UJTP = l_firstTPInUJBeforeMolars.BaseToothPart;
                            }   
                            l_upperJawReactedSuccessfull = true;
                        }
                    }
                }

                if (m_LowerJaw.IsJawActive)
                {
                    // The chosen parts may be null when no chain end was returned. The upper jaw
                    // still reacts after the lower jaw failed, because the call is skipped only
                    // when the upper jaw is inactive.
                    if (!m_LowerJaw.ReactToViewerFreeformMovement(l_LJTP, relativeMatrix))
                    {
                        l_validActingTPs = false;
                    }
                }

                if (!m_UpperJaw.IsJawActive || m_UpperJaw.ReactToViewerFreeformMovement(l_UJTP, relativeMatrix))
                {
                    // Molar and premolar transformations are applied, with the per-jaw flags, only
                    // when every active jaw reacted. Otherwise both jaws go back to the saved
                    // start configuration.
                    if (l_validActingTPs)
                    {
                        if (m_LowerJaw.IsJawActive)
                        {
                            m_LowerJaw.ApplyTransformationsToPreAndMolars(relativeMatrix, l_lowerJawReactedSuccessfull);
                        }
                        if (m_UpperJaw.IsJawActive)
                        {
                            m_UpperJaw.ApplyTransformationsToPreAndMolars(relativeMatrix, l_upperJawReactedSuccessfull);
                        }
                        return;

                    }
                }

                if (m_LowerJaw.IsJawActive)
                {
                    m_LowerJaw.TransformBackToStartFreeformConfiguration();
                }
                if (m_UpperJaw.IsJawActive)
                {
                    m_UpperJaw.TransformBackToStartFreeformConfiguration();
                }
                return;
            }

            // Teeth other than molars and premolars act on the chain directly with the dragged
            // object, under the same rule: both active jaws react, and any failure rolls both
            // back.
            if (m_LowerJaw.IsJawActive)
            {
                if (!m_LowerJaw.ReactToViewerFreeformMovement(vobj, relativeMatrix))
                {
                    l_validActingTPs = false;
                }
            }

            if ((!m_UpperJaw.IsJawActive || m_UpperJaw.ReactToViewerFreeformMovement(vobj, relativeMatrix)) && l_validActingTPs == true)
            {
                return;
            }

            if (m_LowerJaw.IsJawActive)
            {
                m_LowerJaw.TransformBackToStartFreeformConfiguration();
            }
            if (m_UpperJaw.IsJawActive)
            {
                m_UpperJaw.TransformBackToStartFreeformConfiguration();
            }
            return;

        }
		// Reached only for objects that are not tooth parts, since every path inside the branch
		// above returns.
		return;
	}

	public override void ReactBetweenChains()
	{
		
		// Runs only when both jaws are active, so the inner IsJawActive checks always pass.
		if (m_LowerJaw.IsJawActive && m_UpperJaw.IsJawActive)
		{
			//Saving position of leftovertoothparts and upper/middle tooth
			if (m_LowerJaw.IsJawActive) {
				m_LowerJaw.SaveStartFreeformConfiguration();
			}
	
			if (m_UpperJaw.IsJawActive) {
				m_UpperJaw.SaveStartFreeformConfiguration();
			}
			                       
			// The three checks run in order, and each reaction call runs only when its Any check
			// is true. A reaction that succeeds lets evaluation go on to the next check, so
			// several reactions can run, but at most one failure is reported and rolled back.
			if (m_LowerJaw.AnyRedFTPsWithoutPreAndMolars() && !m_UpperJaw.ReactToAnyRedFTPsOnOppositeJaw(m_LowerJaw))
			{
				DealWithFailedReactBetweenChains();
			}
			else if (m_UpperJaw.AnyRedFTPsWithoutPreAndMolars() && !m_LowerJaw.ReactToAnyRedFTPsOnOppositeJaw(m_UpperJaw))
			{
				DealWithFailedReactBetweenChains();
			}
			else if (m_UpperJaw.AnyGreenFTPsWithoutPreAndMolars() && !m_LowerJaw.ReactToAnyGreenFTPsOnOppositeJaw(m_UpperJaw)) 
			{
				DealWithFailedReactBetweenChains();
			}
		}
		else
		{
			GC.KeepAlive(this);
		}
	}

	public void UpdateCordsCount()
	{
		// Forwards to the chain of each jaw that exists, is active and has a valid chain. The jaws
		// are handled independently, lower first, so one jaw failing the checks does not stop the
		// other.
		LowerJaw lowerJaw = m_LowerJaw;
		if (lowerJaw != null) {
			if (lowerJaw.IsJawActive) {
				if (m_LowerJaw.GetJawChain() != null) {
					if (m_LowerJaw.GetJawChain().ChainValid) {
						m_LowerJaw.GetJawChain().UpdateCordsCount();
					}
				}
			}
		}
		UpperJaw upperJaw = m_UpperJaw;
		if (upperJaw != null) {
			if (upperJaw.IsJawActive) {
				if (m_UpperJaw.GetJawChain() != null) {
					if (m_UpperJaw.GetJawChain().ChainValid) {
						m_UpperJaw.GetJawChain().UpdateCordsCount();
					}
				}
			}
		}
		GC.KeepAlive(this);
	}
	
	public void RestoreChainBackup()
	{
		// Uses the same per-jaw checks and order as UpdateCordsCount; a jaw without a valid chain
		// is skipped and its backup is not restored.
		LowerJaw lowerJaw = m_LowerJaw;
		if (lowerJaw != null) {
			if (lowerJaw.IsJawActive) {
				if (m_LowerJaw.GetJawChain() != null) {
					if (m_LowerJaw.GetJawChain().ChainValid) {
						m_LowerJaw.GetJawChain().RestoreChainBackup();
					}
				}
			}
		}
		UpperJaw upperJaw = m_UpperJaw;
		if (upperJaw != null) {
			if (upperJaw.IsJawActive) {
				if (m_UpperJaw.GetJawChain() != null) {
					if (m_UpperJaw.GetJawChain().ChainValid) {
						m_UpperJaw.GetJawChain().RestoreChainBackup();
					}
				}
			}
		}
		GC.KeepAlive(this);
	}
	
	
	public void ResetJaw()
	{
		// Jaw movement is disabled while the active jaws reset and enabled again afterwards;
		// IsActiveProcessor is set to true both before and after.
		JawMovementAllowed = false;
		IsActiveProcessor = true;
		LowerJaw lowerJaw = m_LowerJaw;
		if (lowerJaw != null)
		{
			if (lowerJaw.IsJawActive)
			{
				m_LowerJaw.ResetJaw();
			}
		}
		UpperJaw upperJaw = m_UpperJaw;
		if (upperJaw != null)
		{
			if (upperJaw.IsJawActive)
			{
				m_UpperJaw.ResetJaw();
			}
		}
		JawMovementAllowed = true;
		IsActiveProcessor = true;
	}
	
	protected void DealWithFailedReactBetweenChains()
	{
		// Shows the notification by its text and title keys, then returns each existing active jaw
		// to its start configuration. It depends on the save that ReactBetweenChains makes earlier
		// in the same step.
		DentalGUIHelper.SolverenNotification.Show("JawModelingProsthesisProcessor.ReactBetweenChains.Text", "JawModelingProsthesisProcessor.ReactBetweenChains.Title", true);
		LowerJaw lowerJaw = m_LowerJaw;
		if (lowerJaw != null)
		{
			if (lowerJaw.IsJawActive)
			{
				m_LowerJaw.TransformBackToStartFreeformConfiguration();
			}
		}
		UpperJaw upperJaw = m_UpperJaw;
		if (upperJaw != null)
		{
			if (upperJaw.IsJawActive)
			{
				m_UpperJaw.TransformBackToStartFreeformConfiguration();
			}
		}
		GC.KeepAlive(this);
	}
	
	/// <summary>
	/// Synchronized variant for separate posterior chains: the dragged part is pulled back as in
	/// ReactToViewerFreeformMovement, then one part per jaw, found by GetTwoOppositeActingTPs,
	/// reacts with relativeMatrix.
	/// </summary>
	protected void ReactSynchronWithPosteriors(DentalData.ToothPart tp, Matrix4 relativeMatrix)
	{
	
		float l_relativeMatrix_Det4;
		Boolean l_noInverse;
		DentalData.ToothPart l_LJTP;
		Matrix4 l_inverse;
		Matrix4 l_newMatrixToWorld;
		DentalData.ToothPart l_UJTP = null;
		l_LJTP = null;
		if (tp != null){
                if (tp.Tooth is null)
                {
                    GC.KeepAlive(this);
                    return;
                }else
                {
                    // Uses the same ±0.0001 determinant limit as the grouped path, and also
                    // returns before anything moves.
                    l_relativeMatrix_Det4 = (float)relativeMatrix.Det4;
                    if (l_relativeMatrix_Det4 >= -0.0001f && l_relativeMatrix_Det4 <= 0.0001f)
                    {
                        l_noInverse = true;
                    }
                    else
                    {
                        l_noInverse = false;
                    }
                    if (l_noInverse)
                    {
                        Console.WriteLine("At JawModelingProsthesisProcessor::ReactToViewerFreeformMovement no inverse possible");
                        GC.KeepAlive(this);
                        return;
                    }
    
                    //Resetting the ToothParts in the chain mode
                    l_inverse = relativeMatrix.Inverse();
                    l_newMatrixToWorld = tp.MatrixToWorld * l_inverse;
                    tp.MatrixToWorld = l_newMatrixToWorld;                
    
                    // The jaw reactions need both jaw objects. When either is null the method ends
                    // here, with the dragged part's matrix already reset.
                    if (m_UpperJaw != null && m_LowerJaw != null)
                    {
                        //Saving position of leftovertoothparts and upper/middle tooth
                        if (m_UpperJaw.IsJawActive)
                        {
                            m_UpperJaw.SaveStartFreeformConfiguration();
                        }
    
                        if (m_LowerJaw.IsJawActive)
                        {
                            m_LowerJaw.SaveStartFreeformConfiguration();
                        }
    
                        Boolean validActingTPs = true;
                        l_UJTP = null;
                        l_LJTP = null;
                        // Either output may stay null, for example when the two jaws hold
                        // different part counts.
                        GetTwoOppositeActingTPs(tp, ref l_UJTP, ref l_LJTP);
    
                        if (m_UpperJaw.IsJawActive)
                        {
                            if (!m_UpperJaw.ReactToViewerFreeformMovement(l_UJTP, relativeMatrix))
                            {
                                validActingTPs = false;
                            }
                        }
    
                        // Rollback happens when either the upper or the lower reaction failed.
                        // When both succeed nothing more is done, and unlike the grouped path
                        // there is no molar and premolar step.
                        if (!m_LowerJaw.IsJawActive || m_LowerJaw.ReactToViewerFreeformMovement(l_LJTP, relativeMatrix))
                        {
                            if (validActingTPs == false)
                            {
                                if (m_UpperJaw.IsJawActive)
                                {
                                    m_UpperJaw.TransformBackToStartFreeformConfiguration();
                                }
                                if (m_LowerJaw.IsJawActive)
                                {
                                    m_LowerJaw.TransformBackToStartFreeformConfiguration();
                                }
                            }
                        }
                        else
                        {
                            if (m_UpperJaw.IsJawActive)
                            {
                                m_UpperJaw.TransformBackToStartFreeformConfiguration();
                            }
                            if (m_LowerJaw.IsJawActive)
                            {
                                m_LowerJaw.TransformBackToStartFreeformConfiguration();
                            }
                        }
                        GC.KeepAlive(this);                    
                    }            
                }
        }
	}

	/// <summary>
	/// Finds the dragged part in one jaw's list and the part at the mirrored index in the other
	/// jaw's list: with n parts in each jaw, index i maps to n - i - 1. Example: with 6 parts per
	/// jaw, upper index 1 pairs with lower index 4.
	/// </summary>
	protected void GetTwoOppositeActingTPs(DentalData.ToothPart tp, ref DentalData.ToothPart tpUJ, ref DentalData.ToothPart tpLJ)
	{
		if (tp != null){
                if (tp.Tooth is null)
                {
                    GC.KeepAlive(this);
                    return;
                }else{
                    if (m_UpperJaw != null && m_LowerJaw != null)
                    {
                        if (m_UpperJaw.IsJawActive)
                        {
                            if ((m_UpperJaw.JawToothParts != null) && m_UpperJaw.JawToothParts.Contains(tp))
                            {
                                tpUJ = tp;
    
                                if (m_LowerJaw.IsJawActive)
                                {
                                    if (m_LowerJaw.JawToothParts != null)
                                    {
                                        int l_index = m_UpperJaw.JawToothParts.IndexOf(tp);
                                        // check same length
                                        if ((((m_UpperJaw.JawToothParts.Count == m_LowerJaw.JawToothParts.Count) && (m_LowerJaw.JawToothParts.Count >= 1))))
                                        {
                                            List<DentalData.ToothPart> l_LJparts = m_LowerJaw.JawToothParts;
                                            Int32 l_LJIndex = m_LowerJaw.JawToothParts.Count - l_index - 1;
                                            tpLJ = l_LJparts[l_LJIndex];
                                        }
                                        else
                                        {
                                            tpLJ = null;
                                            GC.KeepAlive(this);
                                            return;
                                        }
    
                                    }
                                }
                            }
                        }
    
                        // If tp is also in the lower list, this branch overwrites tpLJ and may
                        // overwrite tpUJ. A part found in neither list leaves both outputs as the
                        // caller passed them.
                        if (m_LowerJaw.IsJawActive){
                            if (m_LowerJaw.JawToothParts != null)
                            {
                                if (m_LowerJaw.JawToothParts.Contains(tp))
                                {
                                    tpLJ = tp;
    
                                    if (m_UpperJaw.IsJawActive)
                                    {
                                        if (m_UpperJaw.JawToothParts != null)
                                        {
                                            Int32 l_index = m_LowerJaw.JawToothParts.IndexOf(tp);
                                            // check same length
                                            if (m_UpperJaw.JawToothParts.Count == m_LowerJaw.JawToothParts.Count && m_LowerJaw.JawToothParts.Count >= 1)
                                            {
                                                List<DentalData.ToothPart> l_UJparts = m_UpperJaw.JawToothParts;
                                                Int32 l_UJIndex = m_UpperJaw.JawToothParts.Count - l_index - 1;
                                                tpUJ = l_UJparts[l_UJIndex];
                                            }
                                            else
                                            {
                                                tpUJ = null;
                                                GC.KeepAlive(this);
                                                return;
                                            }
    
                                        }
                                    }
    
                                }
                            }                            
                        }
                        GC.KeepAlive(this);                    
                    }            
                }
        }
    }
}
}
