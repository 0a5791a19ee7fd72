/*
 * Handles viewer key presses for the on-the-fly freeforming helper and offers bulk updates and
 * static queries that the rest of the helper builds on. Key-down events reach _OnViewerKeyDown
 * only after SetScene has subscribed it to the scene; from there Ctrl and Shift either switch the
 * feature-deformation mode or drive the scaling helper's axis preview for the tooth part under the
 * cursor. The TPIs_ methods push one setting, such as an option mask from GetOptionsMaskFor or a
 * recomputed antagonist list, to every entry of the shared m_ReactingTPsInfo list. The static
 * Any…/Get… predicates combine ApplicationSettings switches with a caller's tooth-part list to
 * decide which tools and UI apply to a jaw.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using System.Windows;
using System.Numerics;

using DentalBaseDotNet;

using DentalData;

namespace HelperOnTheFlyFreeforming
{
    public partial class HelperOnTheFlyFreeforming : IDisposable
    {
        /// <summary>
        /// Runs on every viewer key-down once SetScene has attached it. It does nothing while there
        /// is no scene, no viewer with recent mouse events, no args, the helper tab is not
        /// selected, or another handler already marked the key handled. Feature deformation takes
        /// priority: when it is active and actuated, the key is consumed and scaling is not looked
        /// at.
        /// </summary>
        public void _OnViewerKeyDown(object sender, KeyEventArgs argsMayBeNull)
        {
            if (m_Scene == null || Viewer.ViewerWithLastMouseEvents == null || argsMayBeNull == null)
            {
                // Keeps this instance reachable up to this point; the same call comes before every
                // exit in this file.
                GC.KeepAlive(this);
                return;
            }

            if (m_OnTheFlyHelperToolsTabSelected == false)
            {
                GC.KeepAlive(this);
                return;
            }

            if (argsMayBeNull.Handled)
            {
                GC.KeepAlive(this);
                return;
            }

            // Control.ModifierKeys is a WinForms Keys flag set in which Shift is bit 16 (0x10000)
            // and Control is bit 17 (0x20000). Shifting and masking tests each modifier directly,
            // whatever other key was pressed.
            bool currentlyControlKeyPressed = ((((int)Control.ModifierKeys >> 17) & 1) != 0);
            bool currentlyShiftKeyPressed = ((((int)Control.ModifierKeys >> 16) & 1) != 0);

            if ((m_OnTheFlyModuleActive_FeatureDeformation) &&
                (m_OnTheFly_FeatureDeformation_Actuated))
            {
                // Mode 0 means no modifier. It is the default when neither Ctrl nor Shift is held.
                int newlySetMode = 0;
                if (currentlyControlKeyPressed ||
                    currentlyShiftKeyPressed)
                {
                    // Encodes the modifiers as Ctrl*2 + Shift. Shift alone gives 1, Ctrl alone
                    // gives 2, and both give 3. The value is cast to OnTheFlyMode_FeatureDeform
                    // below.
                    newlySetMode = ((currentlyControlKeyPressed == true) ? 1 : 0) * 2 + ((currentlyShiftKeyPressed == true) ? 1 : 0);
                }

                // Only an actual change of mode touches state, so auto-repeated key-downs with the
                // same modifiers leave the current tooth's setup alone.
                if (newlySetMode != (int)m_OnTheFly_FeatureDeformation_Mode)
                {
                    m_OnTheFly_FeatureDeformation_Mode = (OnTheFlyMode_FeatureDeform)newlySetMode;
                    if (m_CurrentlyFreeformingTP != null)
                    {
                        // Reads the field into a local so the null check and the write below act
                        // on the same object.
                        TPInfoForOnTheFlyFreeforming currTPI = m_CurrentlyFreeformingTPInfo;
                        if (currTPI != null)
                            currTPI.FeatureDeform_DelayedInitRequired = true;
                    }
                }

                // Marks the key as consumed so later handlers that check Handled skip it, even
                // when the mode did not change.
                argsMayBeNull.Handled = true;
                GC.KeepAlive(this);
                return;
            }

            if (m_OnTheFlyModuleActive_SpecialScaling)
            {
                HelperOnTheFlyScaling currentOTFSc = m_OnTheFlyScalingHelper;
                if (currentOTFSc != null)
                {
                    // Holding Shift starts or refreshes the scaling-axes preview. Any key-down
                    // without Shift clears the helper's "already scaling" flag instead.
                    if (currentlyShiftKeyPressed)
                    {
                        // The preview is only re-identified while no scaling is in progress, so
                        // key repeats during a drag do not swap the axes.
                        if (currentOTFSc.OnTheFlyCurrentlyAlreadyPerformingScaling == false)
                        {
                            // Refreshes ObjectsUnderCursor first so the pick reflects the current
                            // cursor position and not the last mouse-move.
                            Viewer.ViewerWithLastMouseEvents.UpdateObjectsUnderMouseCursor(true);
                            if ((Viewer.ViewerWithLastMouseEvents.ObjectsUnderCursor != null) &&
                                (Viewer.ViewerWithLastMouseEvents.ObjectsUnderCursor.Count > 0))
                            {
                                ToothPart cursorSelectedTP = null;

                                // With the setting on, the first ToothPart anywhere in the hit
                                // list is used, even if another object lies in front of it. With
                                // the setting off, only the topmost hit is considered, and a
                                // non-tooth hit leaves cursorSelectedTP null.
                                if (DentalData.Config.ApplicationSettings.OnTheFlyUseNewObjectsUnderCursorBehaviorToFindReactingToothModel == true)
                                {
                                    foreach (ObjectPartInfo singleObj_Info in Viewer.ViewerWithLastMouseEvents.ObjectsUnderCursor)
                                    {
                                        ToothPart currTPNmbr = singleObj_Info.obj as ToothPart;
                                        if (currTPNmbr != null)
                                        {
                                            cursorSelectedTP = currTPNmbr;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    ObjectPartInfo numberOneObj_Info = Viewer.ViewerWithLastMouseEvents.ObjectsUnderCursor[0];
                                    if (numberOneObj_Info == null)
                                    {
                                        GC.KeepAlive(this);
                                        return;
                                    }

                                    cursorSelectedTP = numberOneObj_Info.obj as ToothPart;
                                }

                                TPInfoForOnTheFlyFreeforming cursorSelectedTP_TPInfoMayBeNull = null;
                                // The picked part gets axes if it has its own reacting info or
                                // shares a mesh with a reacting part. Otherwise any visible axes
                                // are hidden, so the preview never stays on a non-reacting part.
                                if (FindReactingTPInfo(cursorSelectedTP, ref cursorSelectedTP_TPInfoMayBeNull) ||
                                    AnyReactingTPThatHasTheSameSharedMesh(cursorSelectedTP))
                                {
                                    m_OnTheFlyScalingHelper.IdentifyAndPreviewReferenceAxes(cursorSelectedTP,
                                                                                            currentlyShiftKeyPressed,
                                                                                            currentlyControlKeyPressed);
                                }
                                else
                                {
                                    m_OnTheFlyScalingHelper.Hide_ScalingAxes();
                                }
                            }
                        }
                    }
                    else
                    {
                        currentOTFSc.OnTheFlyCurrentlyAlreadyPerformingScaling = false;
                    }
                }
            }

            GC.KeepAlive(this);
        }


        /// <summary>
        /// Resets every reacting tooth-part info through SetInitStatesForTPI. A null list is a
        /// no-op.
        /// </summary>
        public void TPIs_SetInitStates()
        {
            List<TPInfoForOnTheFlyFreeforming> tpiList = m_ReactingTPsInfo;
            if (tpiList != null)
            {
                foreach (TPInfoForOnTheFlyFreeforming currTPI in tpiList)
                {
                    SetInitStatesForTPI(currTPI);
                }
            }
        }
        /// <summary>
        /// Gives every reacting tooth-part info the same option bits, normally built by
        /// GetOptionsMaskFor. A null list is a no-op.
        /// </summary>
        public void TPIs_UpdateWithOptionsMask(uint optionMask)
        {
            List<TPInfoForOnTheFlyFreeforming> tpiList = m_ReactingTPsInfo;
            if (tpiList != null)
            {
                foreach (TPInfoForOnTheFlyFreeforming currTPI in tpiList)
                {
                    currTPI.SetOptionsMask(optionMask);
                }

                GC.KeepAlive(this);
            }
        }
        /// <summary>
        /// Packs jaw and tool switches into a bit mask: bit 0 (0x1) is set for the maxillary jaw,
        /// 0x2 for deformation, 0x4 for cutting, and 0x8 for minimum thickness. For example,
        /// maxillary with cutting only gives 0x1|0x4 = 0x5, and mandibular with all three tools
        /// gives 0x2|0x4|0x8 = 0xE.
        /// </summary>
        public static uint GetOptionsMaskFor(DentalData.JawType forJawType,
                                             [MarshalAs(UnmanagedType.U1)] bool withActiveDeformation,
                                             [MarshalAs(UnmanagedType.U1)] bool withActiveCutting,
                                             [MarshalAs(UnmanagedType.U1)] bool withActiveMinThickness)
        {
            uint res = 0;
            // Any jaw type other than MaxillaryJaw leaves bit 0 clear.
            res = ((forJawType == JawType.MaxillaryJaw) ? (uint)0x1u : (uint)0x0u);

            if (withActiveDeformation) res = res | (uint)0x2u;
            if (withActiveCutting) res = res | (uint)0x4u;
            if (withActiveMinThickness) res = res | (uint)0x8u;

            return res;
        }
        /// <summary>
        /// Recomputes AllPossibleAntagonistsInfo for every reacting tooth-part info according to
        /// the requested antagonist source. Undefined clears the lists, and any value not handled
        /// below leaves them unchanged. Every branch passes the same static and dynamic antagonists
        /// for both jaws; only the fallback flag differs.
        /// </summary>
        public void TPIs_ResetAntagonistToType(DentalData.JawType jawType,
                                               OnTheFlyAntagonistInfoType onTheFlyAntagonistType)
        {
            if (onTheFlyAntagonistType == OnTheFlyAntagonistInfoType.Undefined)
            {
                // Setting the list to null drops any antagonists gathered earlier for each tooth.
                foreach (TPInfoForOnTheFlyFreeforming currTPI in m_ReactingTPsInfo)
                {
                    currTPI.AllPossibleAntagonistsInfo = null;
                }

                GC.KeepAlive(this);
            }
            else if (onTheFlyAntagonistType == OnTheFlyAntagonistInfoType.Normal)
            {
                foreach (TPInfoForOnTheFlyFreeforming currTPI in m_ReactingTPsInfo)
                {
                    ToothPart tp = currTPI.ForToothPart;
                    currTPI.AllPossibleAntagonistsInfo = GetAntagonistToothPartsInfoFor(tp,
                                                                                        false,
                                                                                        m_ReactingTPsInfo,
                                                                                        m_OnTheFlyAntagonist_Static_UJ,
                                                                                        m_OnTheFlyAntagonist_Static_LJ,
                                                                                        m_OnTheFlyAntagonist_Dynamic_UJ,
                                                                                        m_OnTheFlyAntagonist_Dynamic_LJ);
                }

                GC.KeepAlive(this);
            }
            else if (onTheFlyAntagonistType == OnTheFlyAntagonistInfoType.VirtualImprintsOrNormal)
            {
                // Virtual impressions are used here only when dynamic antagonists exist for both
                // jaws. Otherwise every tooth is computed as in the Normal case.
                bool usingVirtualImpressions = ((m_OnTheFlyAntagonist_Dynamic_UJ != null) && (m_OnTheFlyAntagonist_Dynamic_LJ != null));
                if (usingVirtualImpressions == true)
                {
                    foreach (TPInfoForOnTheFlyFreeforming currTPI in m_ReactingTPsInfo)
                    {
                        ToothPart tp = currTPI.ForToothPart;
                        bool allowToFallbackToNormalAntagonistCalculation = false;
                        // The fallback flag stays false unless the "if present" setting is on.
                        // With ForPosteriorOnly set, posterior teeth get true and front teeth keep
                        // false. With ForPosteriorOnly cleared, front teeth get true and posterior
                        // teeth keep false.
                        if (DentalData.Config.ApplicationSettings.OnTheFlyVirtualImprintsAllowUsingAsAntagonistsIfPresent == true)
                        {
                            if (TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tp) == false)
                            {
                                allowToFallbackToNormalAntagonistCalculation = ((DentalData.Config.ApplicationSettings.OnTheFlyVirtualImprintsAllowUsingAsAntagonistsForPosteriorOnly) ? (true) : (allowToFallbackToNormalAntagonistCalculation));
                            }
                            if (TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tp) == true)
                            {
                                allowToFallbackToNormalAntagonistCalculation = ((DentalData.Config.ApplicationSettings.OnTheFlyVirtualImprintsAllowUsingAsAntagonistsForPosteriorOnly == false) ? (true) : (allowToFallbackToNormalAntagonistCalculation));
                            }
                        }

                        currTPI.AllPossibleAntagonistsInfo = GetAntagonistToothPartsInfoFor(tp,
                                                                                            allowToFallbackToNormalAntagonistCalculation,
                                                                                            m_ReactingTPsInfo,
                                                                                            m_OnTheFlyAntagonist_Static_UJ,
                                                                                            m_OnTheFlyAntagonist_Static_LJ,
                                                                                            m_OnTheFlyAntagonist_Dynamic_UJ,
                                                                                            m_OnTheFlyAntagonist_Dynamic_LJ);
                    }
                }
                else
                {
                    foreach (TPInfoForOnTheFlyFreeforming currTPI in m_ReactingTPsInfo)
                    {
                        ToothPart tp = currTPI.ForToothPart;
                        currTPI.AllPossibleAntagonistsInfo = GetAntagonistToothPartsInfoFor(tp,
                                                                                            false,
                                                                                            m_ReactingTPsInfo,
                                                                                            m_OnTheFlyAntagonist_Static_UJ,
                                                                                            m_OnTheFlyAntagonist_Static_LJ,
                                                                                            m_OnTheFlyAntagonist_Dynamic_UJ,
                                                                                            m_OnTheFlyAntagonist_Dynamic_LJ);
                    }
                }

                GC.KeepAlive(this);
            }
            else if (onTheFlyAntagonistType == OnTheFlyAntagonistInfoType.JustVirtualImprints)
            {
                // Unlike VirtualImprintsOrNormal, one jaw with a dynamic antagonist is enough here
                // to take the per-tooth fallback path.
                bool usingVirtualImpressions = ((m_OnTheFlyAntagonist_Dynamic_UJ != null) || (m_OnTheFlyAntagonist_Dynamic_LJ != null));
                if (usingVirtualImpressions == true)
                {
                    foreach (TPInfoForOnTheFlyFreeforming currTPI in m_ReactingTPsInfo)
                    {
                        ToothPart tp = currTPI.ForToothPart;
                        bool allowToFallbackToNormalAntagonistCalculation = false;
                        if (DentalData.Config.ApplicationSettings.OnTheFlyVirtualImprintsAllowUsingAsAntagonistsIfPresent == true)
                        {
                            if (TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tp) == false)
                            {
                                allowToFallbackToNormalAntagonistCalculation = ((DentalData.Config.ApplicationSettings.OnTheFlyVirtualImprintsAllowUsingAsAntagonistsForPosteriorOnly) ? (true) : (allowToFallbackToNormalAntagonistCalculation));
                            }
                            if (TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tp) == true)
                            {
                                allowToFallbackToNormalAntagonistCalculation = ((DentalData.Config.ApplicationSettings.OnTheFlyVirtualImprintsAllowUsingAsAntagonistsForPosteriorOnly == false) ? (true) : (allowToFallbackToNormalAntagonistCalculation));
                            }
                        }

                        currTPI.AllPossibleAntagonistsInfo = GetAntagonistToothPartsInfoFor(tp,
                                                                                            allowToFallbackToNormalAntagonistCalculation,
                                                                                            m_ReactingTPsInfo,
                                                                                            m_OnTheFlyAntagonist_Static_UJ,
                                                                                            m_OnTheFlyAntagonist_Static_LJ,
                                                                                            m_OnTheFlyAntagonist_Dynamic_UJ,
                                                                                            m_OnTheFlyAntagonist_Dynamic_LJ);
                    }
                }
                else
                {
                    foreach (TPInfoForOnTheFlyFreeforming currTPI in m_ReactingTPsInfo)
                    {
                        ToothPart tp = currTPI.ForToothPart;
                        currTPI.AllPossibleAntagonistsInfo = GetAntagonistToothPartsInfoFor(tp,
                                                                                            false,
                                                                                            m_ReactingTPsInfo,
                                                                                            m_OnTheFlyAntagonist_Static_UJ,
                                                                                            m_OnTheFlyAntagonist_Static_LJ,
                                                                                            m_OnTheFlyAntagonist_Dynamic_UJ,
                                                                                            m_OnTheFlyAntagonist_Dynamic_LJ);
                    }
                }

                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Returns false only when all nine on-the-fly switches below are off. A single active
        /// switch makes it true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool AnyApplicationSettingsActiveFor()
        {
            return ((DentalData.Config.ApplicationSettings.OnTheFlyHelperToolsTabActive == false) &&
                    (DentalData.Config.ApplicationSettings.OnTheFlySpecialScalingActive == false) &&
                    (DentalData.Config.ApplicationSettings.OnTheFlyToothFeaturesDeformationActive == false) &&
                    (DentalData.Config.ApplicationSettings.OnTheFlyAnteriorToothAbrasionActive == false) &&
                    (DentalData.Config.ApplicationSettings.OnTheFlyPosteriorToothAbrasionActive == false) &&
                    (DentalData.Config.ApplicationSettings.OnTheFlyDeformationWithAntagonistActive == false) &&
                    (DentalData.Config.ApplicationSettings.OnTheFlyCuttingWithAntagonistActive == false) &&
                    (DentalData.Config.ApplicationSettings.OnTheFlyAnteriorReactionWithMinThicknessActive == false) &&
                    (DentalData.Config.ApplicationSettings.OnTheFlyPosteriorReactionWithMinThicknessActive == false)) ? (false) : (true);
        }


        /// <summary>
        /// True only if some part of refTPs lies in jawType and at least one tool needing the jaw
        /// UI applies: deformation or cutting with antagonist, or a minimum-thickness reaction for
        /// that jaw. A null or empty list gives false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool AnyTeethInJaw_AndRequireVisibleUI(DentalData.JawType jawType,
                                                             List<ToothPart> refTPs)
        {
            if ((refTPs == null) || (refTPs.Count == 0))
                return false;

            if (AnyTeethInJaw(jawType,
                              refTPs) == false)
                return false;

            return ((DentalData.Config.ApplicationSettings.OnTheFlyDeformationWithAntagonistActive == false) &&
                    (DentalData.Config.ApplicationSettings.OnTheFlyCuttingWithAntagonistActive == false) &&
                    (MinThicknessReactionActivatedFor(jawType, refTPs) == false)) ? (false) : (true);
        }


        /// <summary>
        /// Matches jaw membership through the part's Tooth: MandibularJaw checks IsLower and
        /// MaxillaryJaw checks IsUpper. Any other jaw value never matches, so the result is false.
        /// It returns at the first match.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool AnyTeethInJaw(DentalData.JawType jawType,
                                         List<ToothPart> refTPs)
        {
            if ((refTPs == null) || (refTPs.Count == 0))
                return false;

            foreach (ToothPart currTP in refTPs)
            {
                if ((jawType == DentalData.JawType.MandibularJaw) &&
                    ((currTP.Tooth.IsLower == true)) ||
                    ((jawType == DentalData.JawType.MaxillaryJaw) && ((currTP.Tooth.IsUpper == true))))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// frontOrPosteriors true asks for any front tooth; false asks for any tooth that
        /// ConsiderAsFrontTooth rejects. All parts of the list are considered, whatever their jaw.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool AnyTeethAs([MarshalAs(UnmanagedType.U1)] bool frontOrPosteriors,
                                      List<ToothPart> refTPs)
        {
            if ((refTPs == null) || (refTPs.Count == 0))
                return false;

            foreach (ToothPart currTP in refTPs)
            {
                if (((frontOrPosteriors == true) && TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(currTP)) ||
                    ((frontOrPosteriors == false) && (TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(currTP) == false)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same test as AnyTeethAs, but restricted to parts whose own JawType equals jawType. Note
        /// that this compares ToothPart.JawType, not the Tooth's IsUpper/IsLower as AnyTeethInJaw
        /// does.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool AnyTeethInJawAs(DentalData.JawType jawType,
                                           [MarshalAs(UnmanagedType.U1)] bool frontOrPosteriors,
                                           List<ToothPart> refTPs)
        {
            if ((refTPs == null) || (refTPs.Count == 0))
                return false;

            List<ToothPart> filteredList = new List<ToothPart>();
            foreach (ToothPart currTP in refTPs)
            {
                if (currTP.JawType == jawType)
                {
                    filteredList.Add(currTP);
                }
            }

            // filteredList is never null here, so only the empty case can return.
            if ((filteredList == null) || (filteredList.Count == 0))
                return false;

            foreach (ToothPart currTP in filteredList)
            {
                if (((frontOrPosteriors == true) && TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(currTP)) ||
                    ((frontOrPosteriors == false) && (TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(currTP) == false)))
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// True when GetAllowedAntagonistPartsInJaw finds at least one part. It returns null
        /// instead of an empty list, so both cases are treated as "none".
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool AnyAllowedAntagonistPartInJaw(DentalData.JawType jawType,
                                                         List<ToothPart> refTPs)
        {
            if ((refTPs == null) || (refTPs.Count == 0))
                return false;

            List<ToothPart> availableList = GetAllowedAntagonistPartsInJaw(jawType,
                                                                           refTPs);
            if ((availableList != null) && (availableList.Count > 0))
                return true;

            return false;
        }

        /// <summary>
        /// Looks only at the first entry of refTPs. It takes that entry's Tooth.Jaw and collects
        /// parts whose types GetAllowedAntagonistPartTypes permits for that entry. The bool passed
        /// on is true only for MaxillaryJaw. It returns null rather than an empty list when the
        /// first entry has no tooth or jaw, or when nothing matches.
        /// </summary>
        public static List<ToothPart> GetAllowedAntagonistPartsInJaw(DentalData.JawType jawType,
                                                                     List<ToothPart> refTPs)
        {
            if ((refTPs == null) || (refTPs.Count == 0))
                return null;

            List<ToothPart> availableList;
            Jaw antagonistJaw = null;
            if ((refTPs[0] != null) && (refTPs[0].Tooth != null))
            {
                antagonistJaw = refTPs[0].Tooth.Jaw;
            }

            if (antagonistJaw == null)
                return null;

            availableList = antagonistJaw.AllPartsOfType(GetAllowedAntagonistPartTypes(refTPs[0], null),
                                                         ((jawType == DentalData.JawType.MaxillaryJaw) ? (true) : (false)));
            if ((availableList != null) && (availableList.Count > 0))
                return availableList;
            
            return null;
        }


        /// <summary>
        /// Requires the minimum-thickness reaction to be active for jawType. It then returns true
        /// at the first part whose class (front or posterior) has its setting on and for which
        /// MinThicknessMeshFor yields a mesh. The loop itself does not filter by jaw.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool AnyAllowedMinThicknessPartInJaw(DentalData.JawType jawType,
                                                                  List<ToothPart> refTPs)
        {
            if ((refTPs == null) || (refTPs.Count == 0))
                return false;

            if (MinThicknessReactionActivatedFor(jawType, refTPs) == false)
                return false;

            foreach (ToothPart currTP in refTPs)
            {
                // A front tooth whose anterior setting is off falls through to the posterior test,
                // which its own ConsiderAsFrontTooth result then rejects, so such a tooth never
                // counts.
                if ((DentalData.Config.ApplicationSettings.OnTheFlyAnteriorReactionWithMinThicknessActive == true) &&
                     TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(currTP))
                {
                    if (TPInfoForOnTheFlyFreeforming.MinThicknessMeshFor(currTP) != null)
                    {
                        return true;
                    }
                }
                else if ((DentalData.Config.ApplicationSettings.OnTheFlyPosteriorReactionWithMinThicknessActive == true) &&
                         (TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(currTP) == false))
                {
                    if (TPInfoForOnTheFlyFreeforming.MinThicknessMeshFor(currTP) != null)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True when some part lies in jawType and the anterior setting is on with any front tooth,
        /// or the posterior setting is on with any posterior tooth. The front and posterior checks
        /// use AnyTeethAs over the whole list, not just the parts of jawType. For example, a lower
        /// molar plus an upper incisor with only the anterior setting on gives true for
        /// MandibularJaw.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool MinThicknessReactionActivatedFor(DentalData.JawType jawType,
                                                            List<ToothPart> refTPs)
        {
            if ((refTPs == null) || (refTPs.Count == 0))
                return false;

            if (AnyTeethInJaw(jawType, refTPs) == true)
            {
                if ((DentalData.Config.ApplicationSettings.OnTheFlyAnteriorReactionWithMinThicknessActive == true) &&
                     AnyTeethAs(true, refTPs))
                {
                    return true;
                }
                else if ((DentalData.Config.ApplicationSettings.OnTheFlyPosteriorReactionWithMinThicknessActive == true) &&
                         AnyTeethAs(false, refTPs))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true when the part's "ToothModelFileName" mesh data is null, empty or
        /// whitespace, and false when a name is stored. A null part gives false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsSegmentedToothPart(ToothPart tp)
        {
            if (tp == null)
                return false;

            string segmentedModelFileName = tp.GetMeshData_String("ToothModelFileName");
            return (string.IsNullOrWhiteSpace(segmentedModelFileName) == true);
        }


        public void UsageMetaData_CheckIfSomeFunctionalityWasApplied()
        {
            // For perf-metric-analytics, do the affected tooth placements only happen if some functionality has been applied to that tooth ?
            List<ToothPart> modifiedReactingToothList = m_ReactingTPs;
            if (modifiedReactingToothList != null)
            {
                foreach (ToothPart currTP in modifiedReactingToothList)
                {
                    ((ViewerObject)currTP).SetMeshData_Int("OnTheFly_Done_SomeFunctionality", 0);

                    // Missing values count as 0. The part stays at 0 only when all four integer
                    // markers are 0 and the abrasion amount lies within ±1e-8. For example,
                    // abrasion 0.5 with all markers 0 sets the flag to 1, while abrasion 5e-9
                    // leaves it at 0.
                    if (((((currTP.GetMeshData_Int("OnTheFly_Done_DeformationWithAntagonist") ?? 0) == 0) &&
                          ((currTP.GetMeshData_Int("OnTheFly_Done_CuttingWithAntagonist") ?? 0) == 0)) &&
                    (((currTP.GetMeshData_Int("OnTheFly_Done_DeformationWithMinThickness") ?? 0) == 0) &&
                          ((currTP.GetMeshData_Int("OnTheFly_Done_FeatureFreeforming") ?? 0) == 0))) &&
                         ((currTP.GetMeshData_Double("OnTheFly_Done_Abrasion") ?? 0.0) <= 1e-8 && (currTP.GetMeshData_Double("OnTheFly_Done_Abrasion") ?? 0.0) >= -1e-8))
                    {
                        continue;
                    }

                    ((ViewerObject)currTP).SetMeshData_Int("OnTheFly_Done_SomeFunctionality", 1);
                }

                GC.KeepAlive(this);
            }
        }


        /// <summary>
        /// Stores the flag that turns on extra initialization for abrasion facets. U1 marshals the
        /// bool as one byte for native callers.
        /// </summary>
        public bool OnTheFly_AbrasionFacets_InitAdditionalData
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return m_OnTheFly_AbrasionFacets_InitAdditionalData; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { m_OnTheFly_AbrasionFacets_InitAdditionalData = value; }
        }

        /// <summary>
        /// Offset for the static antagonist reference surfaces. This setter only stores the value;
        /// AbrasionFacets_OffsetAntagonist_Static applies an offset to the surfaces.
        /// </summary>
        public double OnTheFly_AbrasionFacets_ReferenceOffset_Static
        {
            get { return m_OnTheFly_AbrasionFacets_ReferenceOffset_Static; }
            set { m_OnTheFly_AbrasionFacets_ReferenceOffset_Static = value; }
        }

        /// <summary>
        /// Offset for the dynamic antagonist reference surfaces. This setter only stores the value;
        /// AbrasionFacets_OffsetAntagonist_Dynamic applies an offset to the surfaces.
        /// </summary>
        public double OnTheFly_AbrasionFacets_ReferenceOffset_Dynamic
        {
            get { return m_OnTheFly_AbrasionFacets_ReferenceOffset_Dynamic; }
            set { m_OnTheFly_AbrasionFacets_ReferenceOffset_Dynamic = value; }
        }

        /// <summary>
        /// Applies the same occlusal offset to the static reference surfaces of both jaws. A jaw
        /// without a reference is skipped, so one jaw alone still gets offset.
        /// </summary>
        public void AbrasionFacets_OffsetAntagonist_Static(double byOffset)
        {
            var antagoListUJ = m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static;
            if (antagoListUJ != null)
            {
                antagoListUJ.OffsetOcclusallyReferenceSurface(byOffset);
            }

            var antagoListLJ = m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static;
            if (antagoListLJ != null)
            {
                antagoListLJ.OffsetOcclusallyReferenceSurface(byOffset);
            }

            GC.KeepAlive(this);
        }
        /// <summary>
        /// Dynamic counterpart of AbrasionFacets_OffsetAntagonist_Static. It offsets the dynamic
        /// upper and lower references by the same amount and skips either one that is null.
        /// </summary>
        public void AbrasionFacets_OffsetAntagonist_Dynamic(double byOffset)
        {
            var antagoListUJ = m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic;
            if (antagoListUJ != null)
            {
                antagoListUJ.OffsetOcclusallyReferenceSurface(byOffset);
            }

            var antagoListLJ = m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic;
            if (antagoListLJ != null)
            {
                antagoListLJ.OffsetOcclusallyReferenceSurface(byOffset);
            }

            GC.KeepAlive(this);
        }


        //
        // Public methods:
        //
        public unsafe void SetScene(Scene scene)
        {
            // Passing the scene already held does nothing, which avoids re-wiring handlers. With
            // no scene held, even a null argument runs the full path.
            Scene oldScene = m_Scene;
            if ((oldScene != null) && object.ReferenceEquals(oldScene, scene) == true)
            {
                GC.KeepAlive(this);
                return;
            }

            // Detaches all four viewer handlers from the previous scene so it no longer drives
            // this helper after the switch.
            if (oldScene != null)
            {
                oldScene.MouseUp -= new MouseEventHandler(this._OnViewerMouseUp);
                oldScene.OnMouseMoveOverObject -= new OnMouseMoveOverObjectEvent(this._OnViewerMouseMoveOverObject);
                oldScene.OnViewerKeyDown -= new KeyEventHandler(this._OnViewerKeyDown);
                oldScene.OnViewerKeyUp -= new KeyEventHandler(this._OnViewerKeyUp);
            }

            m_Scene = scene;
            if (scene != null)
            {
                // The native viewer is only fetched for a non-null scene. Passing null leaves
                // m_ControlViewerNative as it was.
                m_ControlViewerNative = scene.getViewerNative();
            }

            HelperOnTheFlyScaling currOTFScalingHelper = m_OnTheFlyScalingHelper;
            if (currOTFScalingHelper != null)
            {
                // The scaling helper always follows this helper's scene, null included, so its
                // axis previews target the same viewer.
                currOTFScalingHelper.SetScene(m_Scene);
            }

            Scene currentScene = m_Scene;
            if (currentScene != null)
            {
                // Removing a delegate before adding it keeps exactly one subscription per event.
                // Delegates for the same method and target compare equal, and removing one that is
                // not attached is a no-op.
                currentScene.MouseUp -= new MouseEventHandler(this._OnViewerMouseUp);
                m_Scene.MouseUp += new MouseEventHandler(this._OnViewerMouseUp);

                m_Scene.OnMouseMoveOverObject -= new OnMouseMoveOverObjectEvent(this._OnViewerMouseMoveOverObject);
                m_Scene.OnMouseMoveOverObject += new OnMouseMoveOverObjectEvent(this._OnViewerMouseMoveOverObject);

                m_Scene.OnViewerKeyDown -= new KeyEventHandler(this._OnViewerKeyDown);
                m_Scene.OnViewerKeyDown += new KeyEventHandler(this._OnViewerKeyDown);

                m_Scene.OnViewerKeyUp -= new KeyEventHandler(this._OnViewerKeyUp);
                m_Scene.OnViewerKeyUp += new KeyEventHandler(this._OnViewerKeyUp);

                // Re-applies the stored tab-selected state so the new scene reflects whether the
                // helper tools tab is currently shown.
                OnTheFlyHelperToolsTabSelected(m_OnTheFlyHelperToolsTabSelected);
            }
        }
    }
}
