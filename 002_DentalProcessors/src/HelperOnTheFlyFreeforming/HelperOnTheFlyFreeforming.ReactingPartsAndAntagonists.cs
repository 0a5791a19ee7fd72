/*
 * Maintains the set of tooth parts that react to on-the-fly freeforming. For each part it keeps a
 * matching info object that holds the part's modules, antagonists and deformation flags. Adding a
 * part creates and initialises its info, recomputes the averaged distance-to-antagonist fields
 * from the app setting or from the reacting teeth's construction params, and attaches antagonist
 * and abrasion-facet references when antagonist deformation is on. Removing a part disposes its
 * info. m_ReactingTPs and m_ReactingTPsInfo are kept index-aligned, and lookup and deformation
 * only proceed when their counts match. The remaining members rebuild the per-jaw symmetry-plane
 * controls, apply a relative matrix to flagged parts, and build the static antagonist references
 * used for abrasion facets.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using HelperOnTheFlySymmetry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace HelperOnTheFlyFreeforming
{
    public partial class HelperOnTheFlyFreeforming : IDisposable
    {
        /// <summary>
        /// Returns true after a removal, or after an addition whose module init succeeded. Returns
        /// false when a required field or tp.Tooth is null, when the request would not change
        /// membership, or when module init fails. In that last case the part and its info stay in
        /// both lists.
        /// </summary>
        public Boolean UpdateListOfToothPartsForOnTheFlyFreeForming(ToothPart tp, Boolean trueForAddFalseForRemove)
        {
            if ((m_ReactingTPs != null) && (m_ReactingTPsInfo != null) && (m_Scene != null) && (tp != null) && (tp.Tooth != null))
            {
                // The first operand is adding a part that is already present, and the second is
                // removing a part that is absent; in both cases the lists stay as they are.
                if ((m_ReactingTPs.Contains(tp) && trueForAddFalseForRemove) || ((!m_ReactingTPs.Contains(tp)) && (!trueForAddFalseForRemove)))
                { return false; } // nothing to do
                else
                {
                    TPInfoForOnTheFlyFreeforming tpi = null;
                    // The info is found through the part's index in m_ReactingTPs, so it must be
                    // looked up before the part is removed. If the counts of the two lists differ,
                    // the lookup fails and only the part is removed.
                    if (m_ReactingTPs.Contains(tp) && (!trueForAddFalseForRemove))
                    {
                        if (FindReactingTPInfo(tp, ref tpi))
                        {
                            m_ReactingTPsInfo.Remove(tpi);
                            tpi?.Dispose();
                        }
                        m_ReactingTPs.Remove(tp);
                        return true;
                    }
                    else if ((!m_ReactingTPs.Contains(tp)) && trueForAddFalseForRemove)
                    {
                        // The part and its info are both appended at the end, which keeps them at
                        // the same index in both lists, as FindReactingTPInfo requires.
                        m_ReactingTPs.Add(tp);

                        // The info is built with the current OrthoPlanningMode. Its init states
                        // are set before InitTPI_Defaults runs, and it is only added to
                        // m_ReactingTPsInfo after both steps.
                        tpi = new TPInfoForOnTheFlyFreeforming(tp, OrthoPlanningMode);
                        SetInitStatesForTPI(tpi);
                        tpi.InitTPI_Defaults();

                        m_ReactingTPsInfo.Add(tpi);

                        #region calculate offset from construction params of selected tooth parts

                        // re-calculate 
                        Double.TryParse("0", out Double offsetOf_ForIATM_OnTheFlyFreeforming_ToAntagonist_Static_AverageValue);
                        // The sums start at zero. The counts record how many teeth supplied a
                        // value, so the averages below skip teeth that have no param.
                        Int32 numberOfOffsetOccurencesFor_ForIATM_OnTheFlyFreeforming_ToAntagonist_Static = 0;

                        Double.TryParse("0", out Double offsetOf_ForIATM_OnTheFlyFreeforming_ToAntagonist_Dynamic_AverageValue);
                        Int32 numberOfOffsetOccurencesFor_ForIATM_OnTheFlyFreeforming_ToAntagonist_Dynamic = 0;

                        // take into account if the user entered an offset using the app settings menu
                        if (Double.IsNaN(DentalData.Config.ApplicationSettings.IATM_UseThisOffsetAsDistanceToAntagonist))
                        {
                            // The new part was appended above, so it is part of this average.
                            // Example: three reacting teeth returning 0.1, NaN and 0.3 give a sum
                            // of 0.4 and a count of 2, so the average is 0.2.
                            foreach (ToothPart rtp in m_ReactingTPs)
                            {
                                // NaN from GetConstructionParam marks a tooth without a value;
                                // such a tooth neither adds to the sum nor raises the count.
                                if (!Double.IsNaN(rtp.Tooth.GetConstructionParam(ConstructionParam.INTERGRATIONFREEPAGEMAXOFFSETBETWEENUPPERANDOPPOSITETEETH, false)))
                                {
                                    offsetOf_ForIATM_OnTheFlyFreeforming_ToAntagonist_Static_AverageValue += rtp.Tooth.GetConstructionParam(ConstructionParam.INTERGRATIONFREEPAGEMAXOFFSETBETWEENUPPERANDOPPOSITETEETH, false);
                                    numberOfOffsetOccurencesFor_ForIATM_OnTheFlyFreeforming_ToAntagonist_Static++;
                                }
                                // The dynamic sum reads the same construction param with the same
                                // NaN test as the static sum, so in this branch the two averages
                                // come out equal.
                                if (!Double.IsNaN(rtp.Tooth.GetConstructionParam(ConstructionParam.INTERGRATIONFREEPAGEMAXOFFSETBETWEENUPPERANDOPPOSITETEETH, false)))
                                {
                                    offsetOf_ForIATM_OnTheFlyFreeforming_ToAntagonist_Dynamic_AverageValue += rtp.Tooth.GetConstructionParam(ConstructionParam.INTERGRATIONFREEPAGEMAXOFFSETBETWEENUPPERANDOPPOSITETEETH, false);
                                    numberOfOffsetOccurencesFor_ForIATM_OnTheFlyFreeforming_ToAntagonist_Dynamic++;
                                }
                            }
                        }
                        else
                        {   // use the app settings offset:
                            // A non-NaN app setting replaces all per-tooth params. Both sums take
                            // the setting with a count of 1, so the division below yields exactly
                            // the setting.
                            offsetOf_ForIATM_OnTheFlyFreeforming_ToAntagonist_Static_AverageValue = DentalData.Config.ApplicationSettings.IATM_UseThisOffsetAsDistanceToAntagonist;
                            offsetOf_ForIATM_OnTheFlyFreeforming_ToAntagonist_Dynamic_AverageValue = DentalData.Config.ApplicationSettings.IATM_UseThisOffsetAsDistanceToAntagonist;
                            numberOfOffsetOccurencesFor_ForIATM_OnTheFlyFreeforming_ToAntagonist_Static = 1;
                            numberOfOffsetOccurencesFor_ForIATM_OnTheFlyFreeforming_ToAntagonist_Dynamic = 1;
                        }

                        // When no tooth had a value, the count stays 0 and the field keeps its
                        // previous value, which avoids a division by zero.
                        if (numberOfOffsetOccurencesFor_ForIATM_OnTheFlyFreeforming_ToAntagonist_Static != 0)
                            m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Static = offsetOf_ForIATM_OnTheFlyFreeforming_ToAntagonist_Static_AverageValue / numberOfOffsetOccurencesFor_ForIATM_OnTheFlyFreeforming_ToAntagonist_Static;

                        if (numberOfOffsetOccurencesFor_ForIATM_OnTheFlyFreeforming_ToAntagonist_Dynamic != 0)
                            m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Dynamic = offsetOf_ForIATM_OnTheFlyFreeforming_ToAntagonist_Dynamic_AverageValue / numberOfOffsetOccurencesFor_ForIATM_OnTheFlyFreeforming_ToAntagonist_Dynamic;
                        #endregion

                        // Only the module init below decides this result; the antagonist lookups
                        // do not change it.
                        Boolean initSuccesfull = true;

                        // tpi was constructed above, so this block runs on every add.
                        if (tpi != null)
                        {
                            if (tpi.InitTPI_Modules())
                            {
                            }
                            else
                            {
                                initSuccesfull = false;
                            }

                            // Antagonists are attached only while antagonist deformation is
                            // active. The current static and dynamic antagonist fields of both
                            // jaws are passed as they stand.
                            if (m_OnTheFlyModuleActive_DeformWithAntagonist)
                            {
                                #region init antagonists also
                                var localTP = tpi.ForToothPart;

                                // The lookup receives the full reacting info list, which now
                                // includes the new tpi.
                                var localAntagonists_Dynamic = GetAntagonistToothPartsInfoFor(localTP, false, m_ReactingTPsInfo,
                                    m_OnTheFlyAntagonist_Static_UJ, m_OnTheFlyAntagonist_Static_LJ,
                                    m_OnTheFlyAntagonist_Dynamic_UJ, m_OnTheFlyAntagonist_Dynamic_LJ);
                                tpi.AllPossibleAntagonistsInfo = localAntagonists_Dynamic;

                                // Each abrasion-facet list holds at most one entry, the stored
                                // reference of the jaw opposite to localTP.
                                var localAntagonists_Static_AbrasionFacets = AbrasionFacets_GetAntagonistsInfo_Static(localTP, m_ReactingTPsInfo);
                                tpi.AbrasionFacetsReferenceAntagonistsInfo_Static = localAntagonists_Static_AbrasionFacets;

                                var localAntagonists_Dynamic_AbrasionFacets = AbrasionFacets_GetAntagonistsInfo_Dynamic(localTP, m_ReactingTPsInfo);
                                tpi.AbrasionFacetsReferenceAntagonistsInfo_Dynamic = localAntagonists_Dynamic_AbrasionFacets;
                                #endregion
                            }
                        }

                        return initSuccesfull;
                    }
                    else
                    {
                        // The part name is written into the session events, and the call reports
                        // false.
                        String str_1 = tp.Name;
                        String str_2 = "could not be handled properly in UpdateListOfToothPartsForOnTheFlyFreeForming!";
                        ErrorReporting.AddSessionEvent("Tooth part" + str_1 + str_2);
                        return false;
                    }
                }
            }
            // Reached when any of m_ReactingTPs, m_ReactingTPsInfo, m_Scene, tp or tp.Tooth is
            // null.
            return false;
        }

        // returns true if a reacting tps info for the reference tp already exists
        private Boolean FindReactingTPInfo(ToothPart referenceTP, ref TPInfoForOnTheFlyFreeforming reactingTPInfo)
        {
            // Pairs a part with its info purely by list index. If the counts differ, it reports
            // not found rather than return an info that may belong to another part. On false,
            // reactingTPInfo is left unchanged.
            if ((referenceTP != null) && (m_ReactingTPs != null) && (m_ReactingTPsInfo != null))
            {
                if (m_ReactingTPs.Count == m_ReactingTPsInfo.Count)
                {
                    if (m_ReactingTPs.Contains(referenceTP))
                    {
                        // IndexOf returns the first occurrence; the add path refuses duplicates,
                        // so each part appears only once.
                        var index = m_ReactingTPs.IndexOf(referenceTP);
                        reactingTPInfo = m_ReactingTPsInfo[index];
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true as soon as IsSharedMeshOf matches secondaryTP against any reacting part.
        /// Returns false for a null argument or an empty or null list.
        /// </summary>
        private Boolean AnyReactingTPThatHasTheSameSharedMesh(ToothPart secondaryTP)
        {
            if (secondaryTP == null)
                return false;
            if ((m_ReactingTPs == null) || (m_ReactingTPs.Count == 0))
                return false;
            foreach (var tp in m_ReactingTPs)
            {
                if (secondaryTP.IsSharedMeshOf(tp))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Static wrappers that turn a null info into false instead of a call on null.
        /// </summary>
        private static Boolean InitTPI_Modules(TPInfoForOnTheFlyFreeforming tpInfo)
        {
            if (tpInfo == null)
                return false;
            return tpInfo.InitTPI_Modules();
        }
        private static Boolean ReinitTPI_Modules(TPInfoForOnTheFlyFreeforming tpInfo)
        {
            if (tpInfo == null)
                return false;
            return tpInfo.ReinitTPI_Modules();
        }

        /// <summary>
        /// Reports true for any non-null info; the outcome of the abrasion update itself is not
        /// checked.
        /// </summary>
        private static Boolean UpdateToothAbrasion(TPInfoForOnTheFlyFreeforming reactingTPsInfo)
        {
            if (reactingTPsInfo == null)
                return false;
            reactingTPsInfo.UpdateToothAbrasion();
            return true;
        }
        /// <summary>
        /// Takes a plain object, which fits a single-argument callback. Null arguments, or
        /// arguments that are not TPInfoForOnTheFlyFreeforming, are ignored silently.
        /// </summary>
        private void AsyncUpdateToothAbrasion(object o)
        {
            var reactingInfo = o as TPInfoForOnTheFlyFreeforming;
            if (reactingInfo != null)
            {
                reactingInfo.UpdateToothAbrasion();
            }
        }

        /// <summary>
        /// Disposes the controls of both jaws, builds new ones for the requested mode, and stores
        /// the mode only after building. Returns false only when the scene is missing for a mode
        /// other than None. A mode whose reference lists are empty still returns true, and no
        /// control is built for it.
        /// </summary>
        private Boolean InitSymmetryPlaneWithControls(AdvancedSymmetryPlaneMode symmetryPlaneMode)
        {
            // Clearing both fields first means a call with ASPM_None simply removes any existing
            // controls.
            if (m_SymmetryPlaneWithControls_UJ != null)
                m_SymmetryPlaneWithControls_UJ.Dispose();
            m_SymmetryPlaneWithControls_UJ = null;

            if (m_SymmetryPlaneWithControls_LJ != null)
                m_SymmetryPlaneWithControls_LJ.Dispose();
            m_SymmetryPlaneWithControls_LJ = null;


            // The mode is held at None while rebuilding, so an early return on a null scene leaves
            // the mode reading None.
            this.m_OnTheFlySymmetry_SymmetryPlaneMode = AdvancedSymmetryPlaneMode.ASPM_None;
            if (symmetryPlaneMode == AdvancedSymmetryPlaneMode.ASPM_None)
                return true;

            if (m_Scene == null)
                return false;

            // Needs non-empty reference lists for both jaws. One control receives both lists, and
            // both fields point to that same instance.
            if (symmetryPlaneMode == AdvancedSymmetryPlaneMode.ASPM_BothJawsEachOneWithIndependantUpAndDownVector)
            {
                if ((m_SymmetryPlaneReferenceTPs_UJ != null) && (m_SymmetryPlaneReferenceTPs_UJ.Count > 0)
                    && (m_SymmetryPlaneReferenceTPs_LJ != null) && (m_SymmetryPlaneReferenceTPs_LJ.Count > 0))
                {
                    #region independant ups for each jaw
                    this.m_SymmetryPlaneWithControls_UJ = new SymmetryPlaneWithControls(m_Scene, JawModeling.SymmetryForJaw.Upper);
                    // The lists are passed by ref, so the control can replace the reference lists
                    // stored in these fields.
                    m_SymmetryPlaneWithControls_UJ.InitSymmetryPlaneWithControls(ref m_SymmetryPlaneReferenceTPs_UJ, ref m_SymmetryPlaneReferenceTPs_LJ);
                    m_SymmetryPlaneWithControls_UJ.IATM = this;
                    this.m_SymmetryPlaneWithControls_LJ = this.m_SymmetryPlaneWithControls_UJ;
                    #endregion
                }
            }
            else if (symmetryPlaneMode == AdvancedSymmetryPlaneMode.ASPM_SingleJawWithIndependantUpAndDownVector)
            {
                // Only an upper-jaw control is built, from the upper reference list;
                // m_SymmetryPlaneWithControls_LJ stays null.
                if ((m_SymmetryPlaneReferenceTPs_UJ != null) && (m_SymmetryPlaneReferenceTPs_UJ.Count > 0))
                {   // in this case the up pointing is in the upper jaw and the down pointing
                    // is int the lower jaw, one jaw at a time
                    this.m_SymmetryPlaneWithControls_UJ = new SymmetryPlaneWithControls(m_Scene, JawModeling.SymmetryForJaw.Upper);
                    m_SymmetryPlaneWithControls_UJ.InitSymmetryPlaneWithControls(ref m_SymmetryPlaneReferenceTPs_UJ);
                    m_SymmetryPlaneWithControls_UJ.IATM = this;
                }
            }
            else if (symmetryPlaneMode == AdvancedSymmetryPlaneMode.ASPM_SingleJawWithCombinedUpAndDownVector)
            {

                // Each jaw gets its own control only if its reference list is non-empty, so either
                // field may remain null.
                if ((m_SymmetryPlaneReferenceTPs_UJ != null) && (m_SymmetryPlaneReferenceTPs_UJ.Count > 0))
                {   
                    this.m_SymmetryPlaneWithControls_UJ = new SymmetryPlaneWithControls(m_Scene, JawModeling.SymmetryForJaw.Upper);
                    m_SymmetryPlaneWithControls_UJ.InitSymmetryPlaneWithControls(ref m_SymmetryPlaneReferenceTPs_UJ);
                    m_SymmetryPlaneWithControls_UJ.IATM = this;
                }

                if ((m_SymmetryPlaneReferenceTPs_LJ != null) && (m_SymmetryPlaneReferenceTPs_LJ.Count > 0))
                {   
                    this.m_SymmetryPlaneWithControls_LJ = new SymmetryPlaneWithControls(m_Scene, JawModeling.SymmetryForJaw.Lower);
                    m_SymmetryPlaneWithControls_LJ.InitSymmetryPlaneWithControls(ref m_SymmetryPlaneReferenceTPs_LJ);
                    m_SymmetryPlaneWithControls_LJ.IATM = this;
                }
            }

            // The mode is stored even when empty reference lists meant no control was built.
            this.m_OnTheFlySymmetry_SymmetryPlaneMode = symmetryPlaneMode;

            // Opacity is applied to whichever controls exist. In the both-jaws mode the shared
            // instance receives it twice.
            this.m_SymmetryPlaneWithControls_UJ?.SetOccludedControlsOpacity(this.m_SymmetryPlaneWithControls_OccludedControlsOpacity);
            this.m_SymmetryPlaneWithControls_LJ?.SetOccludedControlsOpacity(this.m_SymmetryPlaneWithControls_OccludedControlsOpacity);

            return true;
        }

        /// <summary>
        /// True when the part is in its jaw's symmetry list and that jaw currently has a control.
        /// Lower jaw is checked before upper jaw.
        /// </summary>
        private Boolean GlobalSymmetryActingOn(DentalData.ToothPart tp)
        {
            if (tp == null)
                return false;

            if ((bool)tp.IsLower)
            {
                if ((this.m_SymmetryTPs_LJ != null) && (this.m_SymmetryTPs_LJ.Contains(tp)))
                {
                    if (m_SymmetryPlaneWithControls_LJ != null)
                    {
                        return (true);
                    }
                }
            }

            if ((bool)tp.IsUpper)
            {
                if ((m_SymmetryTPs_UJ != null) && (this.m_SymmetryTPs_UJ.Contains(tp)))
                {
                    if (this.m_SymmetryPlaneWithControls_UJ != null)
                    {
                        return (true);
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Sets SymmetryDataInSynch to false on each given info; a null or empty list does nothing.
        /// </summary>
        private void MarkDataAreNotInSynch(List<TPInfoForOnTheFlyFreeforming> symmetryTPIs)
        {
            if (symmetryTPIs == null)
                return;
            if (symmetryTPIs.Count == 0)
                return;

            foreach (var symTPI in symmetryTPIs)
            {
                symTPI.SymmetryDataInSynch = false;
            }

            return;
        }

        /// <summary>
        /// Deformation data in internal engine classes has already been updated in advanced
        /// deformation function. Here, teeth that need an update, get updated!
        /// </summary>
        private void DeformAllTPs(Matrix4 relativeMatrix, bool updateOnlyForRequiredTPs)
        {
            // Nothing is deformed, and the usage check is skipped, unless both lists exist and
            // their counts match.
            if (m_ReactingTPs != null)
            {
                if (m_ReactingTPsInfo != null)
                {
                    if (m_ReactingTPs.Count == m_ReactingTPsInfo.Count)
                    {
                        // Deformation runs only while the antagonist or minimum-thickness module
                        // is active. The usage check below runs in either case.
                        if (m_OnTheFlyModuleActive_DeformWithAntagonist || m_OnTheFlyModuleActive_DeformWithMinThickness)
                        {
                            foreach (var reactingTPInfo in m_ReactingTPsInfo)
                            {
                                // With updateOnlyForRequiredTPs false, every info is deformed;
                                // with true, only the flagged ones. The flag is cleared after
                                // deforming, so the part is skipped on the next restricted pass
                                // until it is flagged again.
                                if ((updateOnlyForRequiredTPs == false) || (reactingTPInfo.RequireDeformationUpdate))
                                {
                                    // The same matrix is passed by ref to every part, so any
                                    // change DeformWith makes to it is seen by the parts that
                                    // follow.
                                    reactingTPInfo.DeformWith(ref relativeMatrix);

                                    // reset flag
                                    reactingTPInfo.RequireDeformationUpdate = false;

                                    // update tp for viewer
                                    reactingTPInfo.UpdateTPInViewer(false);

                                    // When the app setting asks for it, each deformed part is
                                    // checked for self-intersections after its viewer update.
                                    if (DentalData.Config.ApplicationSettings.OnTheFlyCheckAndCorrectSelfIntersections)
                                    {
                                        reactingTPInfo.CheckAndCorrectSelfIntersections();
                                    }
                                }
                            }
                        }

                        UsageMetaData_CheckIfSomeFunctionalityWasApplied();
                    }
                }
            }
        }

        #region anatagonists
        /// <summary>
        /// Picks the stored static reference of the opposite jaw: the lower-jaw one for a part
        /// considered upper, the upper-jaw one otherwise. Returns null when the part, its tooth or
        /// its jaw is missing. Returns an empty list when that reference field is null.
        /// </summary>
        private List<OnTheFlyAntagonistInfo> AbrasionFacets_GetAntagonistsInfo_Static(ToothPart referenceTP, List<TPInfoForOnTheFlyFreeforming> TPsInfo) 
        {
            if (referenceTP == null)
                return null;

            if ((referenceTP.Tooth != null) && (referenceTP.Tooth.Jaw != null))
            {   
                OnTheFlyAntagonistInfo antagonist = m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static;
                if (TPInfoForOnTheFlyFreeforming.ConsiderAsUpperTooth(referenceTP) == false)
                {
                    antagonist = this.m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static;
                }

                List<OnTheFlyAntagonistInfo> result = new List<OnTheFlyAntagonistInfo>();
                if ((antagonist != null) && (!result.Contains(antagonist)))
                    result.Add(antagonist);

                return result;
            }
            else
                return null;
        }

        /// <summary>
        /// Same selection as the static variant, but from the dynamic reference fields.
        /// </summary>
        private List<OnTheFlyAntagonistInfo> AbrasionFacets_GetAntagonistsInfo_Dynamic(ToothPart referenceTP, List<TPInfoForOnTheFlyFreeforming> TPsInfo)
        {
            if (referenceTP == null)
                return null;

            if ((referenceTP.Tooth != null) && (referenceTP.Tooth.Jaw != null))
            {   
                OnTheFlyAntagonistInfo antagonist = m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic;
                if (TPInfoForOnTheFlyFreeforming.ConsiderAsUpperTooth(referenceTP) == false)
                {
                    antagonist = this.m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic;
                }

                List<OnTheFlyAntagonistInfo> result = new List<OnTheFlyAntagonistInfo>();
                if ((antagonist != null) && (!result.Contains(antagonist)))
                    result.Add(antagonist);

                return result;
            }
            else
                return null;
        }

        /// <summary>
        /// Disposes and clears both static references, then rebuilds them with
        /// FindAndInitAntagonistData_Static. The rebuilt offset objects are renamed and coloured
        /// blue. A jaw that ends up with no antagonist keeps a null field. Returns false when the
        /// info list is null.
        /// </summary>
        private Boolean AbrasionFacets_Init_Static_Antagonists(Double scanOffsetStatic)
        {
            if (m_ReactingTPsInfo == null)
                return false;

            if (m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static != null)
            {
                m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static.Dispose();
                m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static = null;
            }
            if (m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static != null)
            {
                m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static.Dispose();
                m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static = null;
            }

            // The fields are passed by ref, so the finder writes straight into them and sets a
            // field to null when its Init fails.
            var initSuccessfull = FindAndInitAntagonistData_Static(ref m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static, ref m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static, scanOffsetStatic);

            if ((m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static != null) && (m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static.RefAntagonistOffsetObject != null))
            {
                m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static.RefAntagonistOffsetObject.NameShort = "Abrasion Facets: Static Morph offset";
                m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static.RefAntagonistOffsetObject.RenderMaterial = DentalBaseDotNet.RenderMaterial.GetDefaultRenderMaterial(Color.Blue);
            }
            if ((m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static != null) && (m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static.RefAntagonistOffsetObject != null))
            {
                m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static.RefAntagonistOffsetObject.NameShort = "Abrasion Facets: Static Morph offset";
                m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static.RefAntagonistOffsetObject.RenderMaterial = DentalBaseDotNet.RenderMaterial.GetDefaultRenderMaterial(Color.Blue);
            }
            return initSuccessfull;
        }

        /// <summary>
        /// Collects parts whose abrasion acting state, cast to int, is above -1. anteriorOnly true
        /// keeps front teeth only, and false keeps only non-front teeth, so the default call yields
        /// posterior parts. Returns null rather than an empty list when nothing matches.
        /// </summary>
        private List<ToothPart> AbrasionTPs(Boolean anteriorOnly = false)
        {
            if ((m_ReactingTPsInfo == null) || (m_ReactingTPsInfo.Count == 0))
                return null;
            List<ToothPart> abrasionTPs = new List<ToothPart>();
            foreach (var tpi in m_ReactingTPsInfo)
            {
                if ((int)tpi.ActingState_Abrasion > -1)
                {
                    if (anteriorOnly)
                    {
                        if (TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tpi.ForToothPart))
                        {
                            abrasionTPs.Add(tpi.ForToothPart);
                        }
                    }
                    else
                    {
                        if (TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tpi.ForToothPart) == false)
                        {
                            abrasionTPs.Add(tpi.ForToothPart);
                        }
                    }
                }
            }
            if (abrasionTPs.Count > 0)
                return abrasionTPs;
            else
                return null;
        }

        #region impl
        /// <summary>
        /// Finds and initializes antagonist for abrasion free forming.
        /// </summary>
        /// <param name="antagonistInUpperJaw">Antagonist config within upper jaw - if any - will be returned through this parameter.</param>
        /// <param name="antagonistInLowerJaw">Antagonist config within lower jaw - if any - will be returned through this parameter.</param>
        private Boolean FindAndInitAntagonistData_Static(ref OnTheFlyAntagonistInfo antagonistInUpperJaw, 
            ref OnTheFlyAntagonistInfo antagonistInLowerJaw, Double scanOffset)
        {
            // The jaw is taken from the first reacting part's tooth. For reacting parts in one
            // jaw, allowed antagonist types come from the first such part, and the first matching
            // part of the other jaw becomes the antagonist.
            Boolean initSuccesfull = true;

            Jaw j = null;

            if ((m_ReactingTPs != null) && (m_ReactingTPs.Count > 0))
            {                
                if (m_ReactingTPs[0].Tooth != null)
                    j = m_ReactingTPs[0].Tooth.Jaw;

                // Returns false without touching either ref argument when the first part has no
                // tooth or no jaw.
                if (j == null)
                    return false;

                #region LJ get antagonist teeth from UJ
                if (AnyTeethInJaw(JawType.JT_Lower, m_ReactingTPs))
                {
                    var LJ_TPs = ToothPart.GetLowerJawParts(m_ReactingTPs);
                    var LJ_TPs_AntagonistTypes = GetAllowedAntagonistPartTypes((LJ_TPs != null && LJ_TPs.Count > 0) ? LJ_TPs[0] : null, OrthoPlanningMode);

                    // The call with true serves as the upper-jaw search here, and the call with
                    // false as the lower-jaw search below.
                    var UJ_TPs = j.AllPartsOfType(LJ_TPs_AntagonistTypes, true);
                    if (UJ_TPs != null)
                    {
                        if (UJ_TPs.Count > 0)
                        {                           
                            antagonistInUpperJaw = new OnTheFlyAntagonistInfo();
                            // A failed Init nulls this reference and sets the result to false, but
                            // the other jaw is still tried.
                            if (antagonistInUpperJaw.Init(UJ_TPs[0], OnTheFlyAntagonistInfoType.OTFAIT_Ignore, null, scanOffset, OrthoPlanningMode, true) == false)
                            {
                                antagonistInUpperJaw = null;
                                initSuccesfull = false;
                            }
                        }
                    }
                }
                #endregion

                #region UJ get antagonist teeth from LJ
                if (AnyTeethInJaw(JawType.JT_Upper, m_ReactingTPs))
                {
                    var UJ_TPs = ToothPart.GetUpperJawParts(m_ReactingTPs);
                    var UJ_TPs_AntagonistTypes = GetAllowedAntagonistPartTypes((UJ_TPs != null && UJ_TPs.Count > 0) ? UJ_TPs[0] : null, OrthoPlanningMode);

                    var LJ_TPs = j.AllPartsOfType(UJ_TPs_AntagonistTypes, false);
                    if (LJ_TPs != null)
                    {
                        if (LJ_TPs.Count > 0)
                        {
                            antagonistInLowerJaw = new OnTheFlyAntagonistInfo();
                            if (antagonistInLowerJaw.Init(LJ_TPs[0], OnTheFlyAntagonistInfoType.OTFAIT_Ignore, null, scanOffset, OrthoPlanningMode, true) == false)
                            {
                                antagonistInLowerJaw = null;
                                initSuccesfull = false;
                            }
                        }
                    }
                }
                #endregion

                // Also true when no antagonist was found in either jaw, because only a failed Init
                // clears the flag.
                return initSuccesfull;
            }
            // Reached when there are no reacting parts.
            return false;
        }
        #endregion
        #endregion
    }
}
