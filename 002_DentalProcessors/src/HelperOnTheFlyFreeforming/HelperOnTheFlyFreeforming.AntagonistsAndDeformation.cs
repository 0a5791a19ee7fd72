/*
 * Manages the upper and lower dynamic antagonist slots, copies the current antagonist data into
 * each reacting tooth info, and drives deformation updates for the reacting tooth parts. The
 * reinit methods dispose the m_OnTheFlyAntagonist_Dynamic_UJ/LJ fields, rebuild them, and in one
 * overload also rebuild the abrasion-facet reference pair. TPIs_UpdateAllPossibleAntagonists then
 * pushes the static and dynamic slots into every entry of m_ReactingTPsInfo, which the
 * AnyTeethWithActive_DeformWithAntagonist2 query depends on. m_ReactingTPs and m_ReactingTPsInfo
 * are used as parallel lists: ReinitHelper_TPIs and GetReactingTPIUnderMouse only continue when
 * their counts match, and the latter maps a tooth part to its info by shared index. The
 * deformation methods set RequireDeformationUpdate, deform, and refresh the viewer, with many
 * paths calling GC.KeepAlive(this) before they return.
 */
using System;
using System.Collections.Generic;
using HelperOnTheFlyFreeforming;
using System.Runtime.InteropServices;

namespace HelperOnTheFlyFreeforming
{
    public partial class HelperOnTheFlyFreeforming : IDisposable
    {
        /// <summary>
        /// Disposes both dynamic slots and rebuilds them through FindAndInitAntagonistData_Dynamic.
        /// Returns false when the setting forbids using virtual imprints as antagonists, when the
        /// requested jaw side could not be built, or when the per-tooth refresh fails. The U1
        /// attributes marshal each bool as a single byte.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Reinit_Dynamic_Antagonists(OnTheFlyMode_DynamicAntagonistType dat,
            [MarshalAs(UnmanagedType.U1)] bool cutByBB,
            [MarshalAs(UnmanagedType.U1)] bool addToViewer,
            [MarshalAs(UnmanagedType.U1)] bool visibleInViewer)
        {
            // Starts true and is only lowered by the jaw-specific checks below, although the final
            // refresh can still force the result to false.
            bool retVal = true;

            // Each old slot is disposed before it is nulled, so its resources are released before
            // the new pair is built. Both fields stay null until they are reassigned further down.
            if (m_OnTheFlyAntagonist_Dynamic_UJ != null)
            {
                m_OnTheFlyAntagonist_Dynamic_UJ.Dispose();
                m_OnTheFlyAntagonist_Dynamic_UJ = null;
            }

            if (m_OnTheFlyAntagonist_Dynamic_LJ != null)
            {
                m_OnTheFlyAntagonist_Dynamic_LJ.Dispose();
                m_OnTheFlyAntagonist_Dynamic_LJ = null;
            }

            // When virtual imprints may not be used as antagonists, both dynamic slots are left
            // empty. The per-tooth lists are refreshed before this return; the abrasion references
            // are not.
            if (DentalData.Config.ApplicationSettings.OnTheFlyVirtualImprintsAllowUsingAsAntagonistsIfPresent == false)
            {
                TPIs_UpdateAllPossibleAntagonists();
                GC.KeepAlive(this);
                return false;
            }
 

            // Both slots get fresh instances because the helper receives them by ref. The checks
            // that follow treat a slot that comes back null as one that could not be built.
            m_OnTheFlyAntagonist_Dynamic_UJ = new OnTheFlyAntagonistInfo();
            m_OnTheFlyAntagonist_Dynamic_LJ = new OnTheFlyAntagonistInfo();
            FindAndInitAntagonistData_Dynamic(dat, ref m_OnTheFlyAntagonist_Dynamic_UJ, ref m_OnTheFlyAntagonist_Dynamic_LJ, cutByBB, addToViewer, visibleInViewer, m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Dynamic);

            // For UpperJaw the pair is all-or-nothing: if either side is null, both are disposed
            // and the result is false. For LowerJaw the result is false only when both sides are
            // null. For example, UJ null with LJ set still returns true. Any other dat value skips
            // these checks.
            if (dat == OnTheFlyMode_DynamicAntagonistType.UpperJaw)
            {
                if (m_OnTheFlyAntagonist_Dynamic_UJ == null || m_OnTheFlyAntagonist_Dynamic_LJ == null)
                {
                    if (m_OnTheFlyAntagonist_Dynamic_UJ != null)
                    {
                        m_OnTheFlyAntagonist_Dynamic_UJ.Dispose();
                        m_OnTheFlyAntagonist_Dynamic_UJ = null;
                    }

                    if (m_OnTheFlyAntagonist_Dynamic_LJ != null)
                    {
                        m_OnTheFlyAntagonist_Dynamic_LJ.Dispose();
                        m_OnTheFlyAntagonist_Dynamic_LJ = null;
                    }

                    retVal = false;
                }
            }
            else if (dat == OnTheFlyMode_DynamicAntagonistType.LowerJaw && m_OnTheFlyAntagonist_Dynamic_UJ == null)
            {
                if (m_OnTheFlyAntagonist_Dynamic_LJ == null)
                    retVal = false;
            }

            // When extra abrasion-facet data is enabled, a second dynamic pair is built as the
            // abrasion reference. It uses the abrasion reference offset, and its visibility comes
            // from the ShowReference setting instead of visibleInViewer. Whether this pair
            // succeeds never changes retVal.
            if (m_OnTheFly_AbrasionFacets_InitAdditionalData)
            {
                if (m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic != null)
                {
                    m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic.Dispose();
                    m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic = null;
                }

                if (m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic != null)
                {
                    m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic.Dispose();
                    m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic = null;
                }

                m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic = new OnTheFlyAntagonistInfo();
                m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic = new OnTheFlyAntagonistInfo();

                FindAndInitAntagonistData_Dynamic(dat, ref m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic, ref m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic, cutByBB, addToViewer,
                                                   DentalData.Config.ApplicationSettings.SingleToothPlacementOnTheFlyHelperAbrasionFacets_ShowReference, m_OnTheFly_AbrasionFacets_ReferenceOffset_Dynamic);

                // Each offset object of the reference pair gets a fixed short name and a green
                // default render material. The null checks cover a slot, or its offset object,
                // that the helper did not create.
                if (m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic != null && m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic.RefAntagonistOffsetObject != null)
                {
                    m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic.RefAntagonistOffsetObject.NameShort = "Abrasion Facets: Dynamic Cut offset";
                    m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic.RefAntagonistOffsetObject.RenderMaterial = DentalBaseDotNet.RenderMaterial.GetDefaultRenderMaterial(System.Drawing.Color.Green);
                }

                if (m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic != null && m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic.RefAntagonistOffsetObject != null)
                {
                    m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic.RefAntagonistOffsetObject.NameShort = "Abrasion Facets: Dynamic Cut offset";
                    m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic.RefAntagonistOffsetObject.RenderMaterial = DentalBaseDotNet.RenderMaterial.GetDefaultRenderMaterial(System.Drawing.Color.Green);
                }
            }

            // The per-tooth lists are refreshed last so they see the new slots. If the refresh
            // returns false, which happens only when the info list is null, a true retVal is
            // overridden.
            return TPIs_UpdateAllPossibleAntagonists() ? retVal : false;
        }


        /// <summary>
        /// This overload keeps an existing complete pair instead of disposing it, and calls the
        /// three-argument FindAndInitAntagonistData_Dynamic, which takes no type, cut or viewer
        /// flags. Unlike the other overload, it does not rebuild abrasion references or refresh the
        /// per-tooth lists. When the setting forbids imprints as antagonists, it disposes both
        /// slots and returns false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Reinit_Dynamic_Antagonists()
        {
            bool retVal = true;

            if (DentalData.Config.ApplicationSettings.OnTheFlyVirtualImprintsAllowUsingAsAntagonistsIfPresent == false)
            {
                if (m_OnTheFlyAntagonist_Dynamic_UJ != null)
                {
                    m_OnTheFlyAntagonist_Dynamic_UJ.Dispose();
                    m_OnTheFlyAntagonist_Dynamic_UJ = null;
                }

                if (m_OnTheFlyAntagonist_Dynamic_LJ != null)
                {
                    m_OnTheFlyAntagonist_Dynamic_LJ.Dispose();
                    m_OnTheFlyAntagonist_Dynamic_LJ = null;
                }

                return false;
            }


            // A half-filled pair is discarded and both slots are replaced with fresh instances, so
            // the helper always receives two non-null objects.
            if (m_OnTheFlyAntagonist_Dynamic_UJ == null || m_OnTheFlyAntagonist_Dynamic_LJ == null)
            {
                if (m_OnTheFlyAntagonist_Dynamic_UJ != null)
                {
                    m_OnTheFlyAntagonist_Dynamic_UJ.Dispose();
                    m_OnTheFlyAntagonist_Dynamic_UJ = null;
                }

                if (m_OnTheFlyAntagonist_Dynamic_LJ != null)
                {
                    m_OnTheFlyAntagonist_Dynamic_LJ.Dispose();
                    m_OnTheFlyAntagonist_Dynamic_LJ = null;
                }

                m_OnTheFlyAntagonist_Dynamic_UJ = new OnTheFlyAntagonistInfo();
                m_OnTheFlyAntagonist_Dynamic_LJ = new OnTheFlyAntagonistInfo();
            }


            FindAndInitAntagonistData_Dynamic(ref m_OnTheFlyAntagonist_Dynamic_UJ, ref m_OnTheFlyAntagonist_Dynamic_LJ, m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Dynamic);

            // Applies the same all-or-nothing rule as the UpperJaw path: a single missing side
            // clears both slots and returns false.
            if (m_OnTheFlyAntagonist_Dynamic_UJ == null || m_OnTheFlyAntagonist_Dynamic_LJ == null)
            {
                if (m_OnTheFlyAntagonist_Dynamic_UJ != null)
                {
                    m_OnTheFlyAntagonist_Dynamic_UJ.Dispose();
                    m_OnTheFlyAntagonist_Dynamic_UJ = null;
                }

                if (m_OnTheFlyAntagonist_Dynamic_LJ != null)
                {
                    m_OnTheFlyAntagonist_Dynamic_LJ.Dispose();
                    m_OnTheFlyAntagonist_Dynamic_LJ = null;
                }

                retVal = false;
            }

            return retVal;
        }

        
        /// <summary>
        /// For each reacting tooth info, recomputes the list of possible antagonists from the
        /// current static and dynamic slots, plus the static and dynamic abrasion reference lists.
        /// Null slots are passed through as they are. Returns false only when the info list is
        /// null; an empty list returns true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool TPIs_UpdateAllPossibleAntagonists()
        {
            if (m_ReactingTPsInfo == null)
                return false;

            foreach (TPInfoForOnTheFlyFreeforming tpi in m_ReactingTPsInfo)
            {
                DentalData.ToothPart tp = tpi.ForToothPart;
                tpi.AllPossibleAntagonistsInfo = GetAntagonistToothPartsInfoFor(tp, false, m_ReactingTPsInfo,
                                                                                                m_OnTheFlyAntagonist_Static_UJ, m_OnTheFlyAntagonist_Static_LJ, m_OnTheFlyAntagonist_Dynamic_UJ, m_OnTheFlyAntagonist_Dynamic_LJ);

                tpi.AbrasionFacetsReferenceAntagonistsInfo_Static = AbrasionFacets_GetAntagonistsInfo_Static(tp, m_ReactingTPsInfo);
                tpi.AbrasionFacetsReferenceAntagonistsInfo_Dynamic = AbrasionFacets_GetAntagonistsInfo_Dynamic(tp, m_ReactingTPsInfo);
            }


            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// Reinitialises the modules of every tooth info, but only when the info list exists and
        /// its count matches m_ReactingTPs. Otherwise it returns false without rebuilding anything.
        /// The result is true only if every ReinitTPI_Modules call returned true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ReinitHelper_TPIs([MarshalAs(UnmanagedType.U1)] bool forChangedMeshesOnly)
        {
            if (m_ReactingTPs == null)
                return false;

            if (m_ReactingTPsInfo != null && m_ReactingTPsInfo.Count == m_ReactingTPs.Count)
            {
                bool allOK = true;

                // With the setting on, the calls go through
                // DentalHelperLib.IProcessor.RunFunctionOnObjects, and the returned list of
                // results is checked for any false. A single false clears allOK.
                if (DentalData.Config.ApplicationSettings.IATM_RunInitReinitInParallel)
                {
                    Func<TPInfoForOnTheFlyFreeforming, bool> lambda_ReinitTPI_Modules = (TPInfoForOnTheFlyFreeforming tpi) => { return tpi.ReinitTPI_Modules(); };
                    List<bool> success = DentalHelperLib.IProcessor.RunFunctionOnObjects<TPInfoForOnTheFlyFreeforming, bool>(m_ReactingTPsInfo, lambda_ReinitTPI_Modules);

                    if (success.Contains(false))
                        allOK = false;
                }
                else
                {
                    // The sequential loop keeps going after a failure, so every entry still gets
                    // its ReinitTPI_Modules call.
                    foreach (TPInfoForOnTheFlyFreeforming tpi in m_ReactingTPsInfo)
                    {
                        if (tpi.ReinitTPI_Modules() == false)
                            allOK = false;
                    }
                }

                GC.KeepAlive(this);
                return allOK;
            }

            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Returns the backing list itself, typed as read-only, so it may be null and reflects
        /// later changes to the field.
        /// </summary>
        public IReadOnlyCollection<DentalData.ToothPart> ReactingTPs
        {
            get
            {
                return m_ReactingTPs;
            }
        }

        /// <summary>
        /// Returns the info list itself, typed as read-only. It may be null before the infos are
        /// built.
        /// </summary>
        public IReadOnlyCollection<TPInfoForOnTheFlyFreeforming> ReactingTPsInfo
        {
            get
            {
                return m_ReactingTPsInfo;
            }
        }

        #region ActingState methods
        /// <summary>
        /// Returns true as soon as one info has a special-scaling state above Initialized, so only
        /// states ordered past Initialized count as active. A null or empty list returns false. For
        /// example, states Initialized and Interacting return true at the second entry.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AnyTeethWithActive_SpecialScaling()
        {
            if (m_ReactingTPsInfo == null || m_ReactingTPsInfo.Count == 0)
            {
                GC.KeepAlive(this);
                return false;
            }

            foreach (TPInfoForOnTheFlyFreeforming tpi in m_ReactingTPsInfo)
            {
                if (tpi.ActingState_SpecialScaling <= OnTheFlyActingState.Initialized)
                    continue;

                GC.KeepAlive(this);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the same scan as the special-scaling query, applied to ActingState_FeatureDeform.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AnyTeethWithActive_FeatureDeformation()
        {
            if (m_ReactingTPsInfo == null || m_ReactingTPsInfo.Count == 0)
            {
                GC.KeepAlive(this);
                return false;
            }

            foreach (TPInfoForOnTheFlyFreeforming tpi in m_ReactingTPsInfo)
            {
                if (tpi.ActingState_FeatureDeform <= OnTheFlyActingState.Initialized)
                    continue;

                GC.KeepAlive(this);
                return true;
            }

            return false;
        }
        /// <summary>
        /// anteriorOnly true looks only at teeth that ConsiderAsFrontTooth accepts, while false
        /// looks only at the other teeth, so false does not mean all teeth. For example, an active
        /// front tooth alone returns true for anteriorOnly true and false for anteriorOnly false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AnyTeethWithActive_Abrasion([MarshalAs(UnmanagedType.U1)] bool anteriorOnly)
        {
            if (m_ReactingTPsInfo == null || m_ReactingTPsInfo.Count == 0)
            {
                GC.KeepAlive(this);
                return false;
            }

            foreach (TPInfoForOnTheFlyFreeforming tpi in m_ReactingTPsInfo)
            {
                if (tpi.ActingState_Abrasion <= OnTheFlyActingState.Initialized)
                    continue;

                if (anteriorOnly)
                {
                    if (TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tpi.ForToothPart) == false)
                        continue;
                }
                else
                {
                    if (TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tpi.ForToothPart))
                        continue;
                }

                GC.KeepAlive(this);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Looks for an info with the deform-with-antagonist state above Initialized whose tooth
        /// sits in the given jaw. Entries without a tooth part are skipped. A jawType other than
        /// UpperJaw or LowerJaw never matches, so it returns false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AnyTeethWithActive_DeformWithAntagonist(DentalData.JawType jawType)
        {
            if (m_ReactingTPsInfo == null || m_ReactingTPsInfo.Count == 0)
            {
                GC.KeepAlive(this);
                return false;
            }

            foreach (TPInfoForOnTheFlyFreeforming tpi in m_ReactingTPsInfo)
            {
                if (tpi.ActingState_DeformationWithAntagonist <= OnTheFlyActingState.Initialized)
                    continue;

                if (tpi.ForToothPart == null)
                    continue;

                if (jawType == DentalData.JawType.UpperJaw)
                {
                    if (tpi.ForToothPart.Tooth.IsUpper == true)
                    {
                        GC.KeepAlive(this);
                        return true;
                    }
                }
                else if (jawType == DentalData.JawType.LowerJaw)
                {
                    if (tpi.ForToothPart.Tooth.IsLower == true)
                    {
                        GC.KeepAlive(this);
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Works like AnyTeethWithActive_DeformWithAntagonist, but also requires a non-empty
        /// AllPossibleAntagonistsInfo. That list is filled by TPIs_UpdateAllPossibleAntagonists, so
        /// the answer depends on when that refresh last ran.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AnyTeethWithActive_DeformWithAntagonist2(DentalData.JawType jawType)
        {
            if (m_ReactingTPsInfo == null || m_ReactingTPsInfo.Count == 0)
            {
                GC.KeepAlive(this);
                return false;
            }

            foreach (TPInfoForOnTheFlyFreeforming tpi in m_ReactingTPsInfo)
            {
                if (tpi.ActingState_DeformationWithAntagonist <= OnTheFlyActingState.Initialized)
                    continue;

                if (tpi.ForToothPart == null)
                    continue;

                if (jawType == DentalData.JawType.UpperJaw)
                {
                    if (tpi.ForToothPart.Tooth.IsUpper == true && tpi.AllPossibleAntagonistsInfo != null && tpi.AllPossibleAntagonistsInfo.Count > 0)
                    {
                        GC.KeepAlive(this);
                        return true;
                    }
                }
                else if (jawType == DentalData.JawType.LowerJaw)
                {
                    if (tpi.ForToothPart.Tooth.IsLower == true && tpi.AllPossibleAntagonistsInfo != null && tpi.AllPossibleAntagonistsInfo.Count > 0)
                    {
                        GC.KeepAlive(this);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Applies the same per-jaw test as AnyTeethWithActive_DeformWithAntagonist, using the
        /// minimum-thickness acting state.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AnyTeethWithActive_DeformWithMinThickness(DentalData.JawType jawType)
        {
            if (m_ReactingTPsInfo == null || m_ReactingTPsInfo.Count == 0)
            {
                GC.KeepAlive(this);
                return false;
            }

            foreach (TPInfoForOnTheFlyFreeforming tpi in m_ReactingTPsInfo)
            {
                if (tpi.ActingState_DeformationWithMinThickness <= OnTheFlyActingState.Initialized)
                    continue;

                if (tpi.ForToothPart == null)
                    continue;

                if (jawType == DentalData.JawType.UpperJaw)
                {
                    if (tpi.ForToothPart.Tooth.IsUpper == true)
                    {
                        GC.KeepAlive(this);
                        return true;
                    }
                }
                else if (jawType == DentalData.JawType.LowerJaw)
                {
                    if (tpi.ForToothPart.Tooth.IsLower == true)
                    {
                        GC.KeepAlive(this);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reports whether the dynamic slot for the given jaw is set. Both reinit overloads null
        /// the two slots together when a required side fails. Any other jaw type returns false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Jaw_AnyDynamicAntagonistIn(DentalData.JawType jawType)
        {
            if (jawType == DentalData.JawType.LowerJaw)
            {
                if (m_OnTheFlyAntagonist_Dynamic_LJ != null)
                    return true;
            }
            else if (jawType == DentalData.JawType.UpperJaw)
            {
                if (m_OnTheFlyAntagonist_Dynamic_UJ != null)
                    return true;
            }

            return false;
        }
        #endregion

        #region Deformation methods

        /// <summary>
        /// Flags each given info and hands it to UpdateToothDeformation. That method deforms only
        /// while a deform module is active, and only then clears the flag.
        /// </summary>
        public void UpdateDeformation_AllTPs(ref List<TPInfoForOnTheFlyFreeforming> tpis)
        {
            if (tpis == null)
                return;

            foreach (TPInfoForOnTheFlyFreeforming tpi in tpis)
            {
                tpi.RequireDeformationUpdate = true;
                UpdateToothDeformation(tpi);
            }
        }

        /// <summary>
        /// Flags only the infos whose tooth belongs to the given jaw and skips entries without a
        /// tooth. It then calls the bool overload with true for updateOnlyForRequiredTPs.
        /// </summary>
        public void UpdateDeformation_AllTPs(DentalData.JawType jawType)
        {
            if (m_ReactingTPsInfo == null)
                return;

            foreach (TPInfoForOnTheFlyFreeforming tpi in m_ReactingTPsInfo)
            {
                if (tpi.ForToothPart != null && tpi.ForToothPart.Tooth != null)
                {
                    if (jawType == DentalData.JawType.UpperJaw)
                    {
                        if (tpi.ForToothPart.Tooth.IsUpper == true)
                            tpi.RequireDeformationUpdate = true;
                    }
                    else if (jawType == DentalData.JawType.LowerJaw)
                    {
                        if (tpi.ForToothPart.Tooth.IsLower == true)
                            tpi.RequireDeformationUpdate = true;
                    }
                }
            }

            UpdateDeformation_AllTPs(true);
        }


        /// <summary>
        /// Deforms through DeformAllTPs with an identity correction matrix. It then calls
        /// UpdateTPInViewer(true) on each info whose antagonist and min-thickness states are both
        /// below Interacting.
        /// </summary>
        public void UpdateDeformation_AllTPs([MarshalAs(UnmanagedType.U1)] bool updateOnlyForRequiredTPs)
        {
            //
            // Update the TP
            //

            DentalBaseDotNet.Matrix4 invCorrectionMatrix = DentalBaseDotNet.Matrix4.Identity;
            DeformAllTPs(invCorrectionMatrix, updateOnlyForRequiredTPs);


            //
            // Update the TPs in Viewer
            //

            if (m_ReactingTPsInfo != null)
            {
                foreach (TPInfoForOnTheFlyFreeforming tpi in m_ReactingTPsInfo)
                {
                    if (tpi.ActingState_DeformationWithAntagonist < OnTheFlyActingState.Interacting && tpi.ActingState_DeformationWithMinThickness < OnTheFlyActingState.Interacting)
                        tpi.UpdateTPInViewer(true);
                }

                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Passes false for updateOnlyForRequiredTPs.
        /// </summary>
        public void UpdateDeformation_AllTPs()
        {
            UpdateDeformation_AllTPs(false);
        }

        /// <summary>
        /// Resets each info to its reference. No viewer refresh or deformation runs here.
        /// </summary>
        public void ResetDeformation_AllTPs()
        {
            if (m_ReactingTPsInfo != null)
            {
                foreach (TPInfoForOnTheFlyFreeforming reactingTPInfo in m_ReactingTPsInfo)
                {
                    reactingTPInfo.ResetToReference();
                }

                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Re-queries the objects under the cursor on the viewer with the last mouse events, picks
        /// a tooth part, finds its info with FindReactingTPInfo, and forces one deformation of that
        /// info. Nothing happens when there is no scene, no such viewer, or no hit.
        /// </summary>
        public void UpdateToothDeformation_OnViewerMouseUp()
        {
            //
            // Get reacting tooth info
            //

            TPInfoForOnTheFlyFreeforming reactingTP = null;

            if (m_Scene != null && DentalBaseDotNet.Viewer.ViewerWithLastMouseEvents != null)
            {
                DentalBaseDotNet.Viewer.ViewerWithLastMouseEvents.UpdateObjectsUnderMouseCursor(true, null);

                if (DentalBaseDotNet.Viewer.ViewerWithLastMouseEvents.ObjectsUnderCursor != null && DentalBaseDotNet.Viewer.ViewerWithLastMouseEvents.ObjectsUnderCursor.Count != 0)
                {
                    DentalData.ToothPart reactingToothPart = null;

                    // The newer behaviour takes the first ToothPart anywhere in the hit list. The
                    // older one looks only at the first hit, so a non-tooth first hit yields null
                    // for the lookup.
                    if (DentalData.Config.ApplicationSettings.OnTheFlyUseNewObjectsUnderCursorBehaviorToFindReactingToothModel)
                    {
                        foreach (DentalBaseDotNet.ObjectPartInfo opi in DentalBaseDotNet.Viewer.ViewerWithLastMouseEvents.ObjectsUnderCursor)
                        {
                            reactingToothPart = opi.obj as DentalData.ToothPart;
                            if (reactingToothPart != null)
                                break;
                        }
                    }
                    else
                    {
                        DentalBaseDotNet.ObjectPartInfo opi = DentalBaseDotNet.Viewer.ViewerWithLastMouseEvents.ObjectsUnderCursor[0];
                        if (opi == null)
                        {
                            GC.KeepAlive(this);
                            return;
                        }

                        reactingToothPart = opi.obj as DentalData.ToothPart;
                    }

                    reactingTP = null;
                    if (FindReactingTPInfo(reactingToothPart, ref reactingTP))
                    {
                        if (reactingTP == null)
                            return;


                        //
                        // Update 
                        //


                        reactingTP.RequireDeformationUpdate = true;


                        // The flag is forced to true just before this call so the update runs even
                        // if the flag was clear.
                        UpdateToothDeformation(reactingTP);


                        // The flag is cleared again here because UpdateToothDeformation only
                        // clears it when a deform module is active.
                        reactingTP.RequireDeformationUpdate = false;
                    }
                }
            }

            GC.KeepAlive(this);
        }

        // Updates the deformation of the reacting tooth part 
        public void UpdateToothDeformation(TPInfoForOnTheFlyFreeforming reactingTPInfo)
        {
            // Deformation runs only when one of the two deform modules is active and the flag is
            // set. The flag is cleared after DeformWith, the viewer is refreshed with false, and
            // self-intersections are corrected when that setting is on. The usage-metadata check
            // and the final refresh run even when no deformation happened.
            if (reactingTPInfo == null)
                return;

            if (m_OnTheFlyModuleActive_DeformWithAntagonist || m_OnTheFlyModuleActive_DeformWithMinThickness)
            {
                if (reactingTPInfo.RequireDeformationUpdate == true)
                {
                    DentalBaseDotNet.Matrix4 invCorrectionMatrix = DentalBaseDotNet.Matrix4.Identity;
                    reactingTPInfo.DeformWith(ref invCorrectionMatrix);

                    reactingTPInfo.RequireDeformationUpdate = false;


                    reactingTPInfo.UpdateTPInViewer(false);


                    if (DentalData.Config.ApplicationSettings.OnTheFlyCheckAndCorrectSelfIntersections)
                        reactingTPInfo.CheckAndCorrectSelfIntersections();
                }
            }

            UsageMetaData_CheckIfSomeFunctionalityWasApplied();


            // The refresh with true is skipped while either deformation state is Interacting or
            // higher.
            if (reactingTPInfo.ActingState_DeformationWithAntagonist < OnTheFlyActingState.Interacting && reactingTPInfo.ActingState_DeformationWithMinThickness < OnTheFlyActingState.Interacting)
                reactingTPInfo.UpdateTPInViewer(true);

            GC.KeepAlive(this);
        }
        #endregion

        #region UpdateDeformable TP
        
        /// <summary>
        /// Calls DeformWithMinThickness directly on every given info, whatever the module flags
        /// are, and refreshes each in the viewer with false. RequireDeformationUpdate is set here
        /// and left set.
        /// </summary>
        public void UpdateDeformWithMinThickness_AllTPs(ref List<TPInfoForOnTheFlyFreeforming> tpis)
        {
            if (tpis == null)
                return;

            foreach (TPInfoForOnTheFlyFreeforming tpi in tpis)
            {
                tpi.RequireDeformationUpdate = true;

                DentalBaseDotNet.Matrix4 invCorrectionMatrix = DentalBaseDotNet.Matrix4.Identity;
                tpi.DeformWithMinThickness(ref invCorrectionMatrix);

                tpi.UpdateTPInViewer(false);
            }

            GC.KeepAlive(this);
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Uses the hit list already stored on the viewer without refreshing it, unlike the
        /// mouse-up path. It takes the first ToothPart hit and returns the info at the same index
        /// in the parallel list. For example, a hit at index 2 of m_ReactingTPs returns
        /// m_ReactingTPsInfo[2]. It returns null if the lists are missing or of different length,
        /// or if no reacting tooth part is hit.
        /// </summary>
        public TPInfoForOnTheFlyFreeforming GetReactingTPIUnderMouse()
        {
            if (m_ReactingTPs != null)
            {
                var reactingTPIs = m_ReactingTPsInfo;
                if (reactingTPIs != null)
                {
                    int reactingTPCount = reactingTPIs.Count;

                    if (m_ReactingTPs.Count == reactingTPCount)
                    {
                        if (m_Scene != null && DentalBaseDotNet.Viewer.ViewerWithLastMouseEvents != null && DentalBaseDotNet.Viewer.ViewerWithLastMouseEvents.ObjectsUnderCursor != null && DentalBaseDotNet.Viewer.ViewerWithLastMouseEvents.ObjectsUnderCursor.Count > 0)
                        {
                            DentalData.ToothPart reactingToothPart = null;

                            foreach (DentalBaseDotNet.ObjectPartInfo opi in DentalBaseDotNet.Viewer.ViewerWithLastMouseEvents.ObjectsUnderCursor)
                            {
                                reactingToothPart = opi.obj as DentalData.ToothPart;
                                if (reactingToothPart != null)
                                    break;
                            }

                            if (reactingToothPart != null)
                            {
                                if (m_ReactingTPs.Contains(reactingToothPart))
                                {
                                    int i = m_ReactingTPs.IndexOf(reactingToothPart);

                                    GC.KeepAlive(this);
                                    return m_ReactingTPsInfo[i];
                                }
                            }

                            GC.KeepAlive(this);
                            return null;
                        }

                        GC.KeepAlive(this);
                        return null;
                    }
                }
            }

            GC.KeepAlive(this);
            return null;
        }
        #endregion

        /// <summary>
        /// Reads and replaces the backing list directly, and the setter accepts null.
        /// </summary>
        public List<DentalBaseDotNet.ViewerObject> BackupSyncAdditionalParts
        {
            get
            {
                return azoc;
            }
            set
            {
                azoc = value;
            }
        }

        /// <summary>
        /// The getter and setter only read and store the flag, with one-byte bool marshalling;
        /// setting it triggers no recomputation.
        /// </summary>
        public bool OnTheFlyModuleActive_Abrasion
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return m_OnTheFlyModuleActive_Abrasion;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                m_OnTheFlyModuleActive_Abrasion = value;
            }
        }

        /// <summary>
        /// Only stores or returns the block value, with no side effects.
        /// </summary>
        public OnTheFlyActingTeethBlocks OnTheFlyActingTeethBlocks_Abrasion
        {
            get
            {
                return m_OnTheFlyActingTeethBlocks_Abrasion;
            }
            set
            {
                m_OnTheFlyActingTeethBlocks_Abrasion = value;
            }
        }
    }
}
