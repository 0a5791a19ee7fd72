/*
 * Keeps the teeth on the two sides of a jaw mirror-symmetric while they are freeformed, and also
 * exposes a plane-action event and a few construction settings. Each jaw has an ordered list of
 * symmetry tooth parts, whose two halves are paired from the ends inward, and a
 * plane-with-controls object. InitSymmetryPlaneWithControls creates that object and
 * OnTheFlySymmetry_LeaveGlobalPlaneSymmetry disposes it. Tooth parts are matched to their
 * freeforming infos through m_ReactingTPs and m_ReactingTPsInfo, which are read as parallel lists
 * and only when their counts agree. Each info reaches its opposite tooth through SymmetricalTPI,
 * and exact mirroring copies the shape first and then the transformation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DentalConfig;
using DentalData;
using DentalGUIHelper;
using DentalBaseDotNet;
using Matrix = DentalBaseDotNet.Matrix4;
using ToothPart = DentalData.ToothPart;

namespace HelperOnTheFlyFreeforming
{
    public partial class HelperOnTheFlyFreeforming : System.IDisposable
    {
        #region Auto-symmetry for full arch functions
        public bool AnySegmentedTeeth()
        {
            // Both jaws' symmetry lists are merged into one temporary list; a null or empty list
            // just contributes nothing.
            var teeth = new List<ToothPart>();
            if (m_SymmetryTPs_UJ is { Count: > 0 }) teeth.AddRange(m_SymmetryTPs_UJ);
            if (m_SymmetryTPs_LJ is { Count: > 0 }) teeth.AddRange(m_SymmetryTPs_LJ);

            // With no symmetry teeth in either jaw the answer is false; otherwise the first
            // segmented tooth part found ends the search with true.
            if (teeth.Count == 0) return false;

            foreach (var tp in teeth)
                if (IsSegmentedToothPart(tp))
                    return true;

            return false;
        }

        /// <summary>
        /// Return true if the symmetry list of the given jaw holds any teeth.
        /// </summary>
        /// <param name="jawToApply"></param>
        /// <returns></returns>
        public bool AnyTeethForFrontSymmetry(JawModeling.SymmetryForJaw jawToApply)
        {
            // Only Upper and Lower are matched here, so passing Both returns false even when both
            // lists hold teeth.
            if (jawToApply == JawModeling.SymmetryForJaw.Upper && m_SymmetryTPs_UJ is { Count: > 0 })
                return true;
            if (jawToApply == JawModeling.SymmetryForJaw.Lower && m_SymmetryTPs_LJ is { Count: > 0 })
                return true;
            return false;

        }

        /// <summary>
        /// Return true if at least one of the two scale options (keep exact scale, apply relative scale)
        /// is actuated, which require the deformation to be mirrored directly to the symmetrical tooth.
        /// </summary>
        /// <returns></returns>
        public bool AnyOnTheFlySymmetryOptionsWhichRequireDirectFeatureDeformationMirroringActive() =>
            m_OnTheFlySymmetry_KeepExactScale_Actuated == true || m_OnTheFlySymmetry_ApplyRelativeScale_Actuated == true;

        public bool OnTheFlySymmetry_StartGlobalPlaneSymmetry(AdvancedSymmetryPlaneMode symmetryPlaneMode)
        {
            // Asking for the mode that is already active returns true without touching the teeth.
            // After leaving, the mode is back at its default, so from then on only a request for
            // that default is short-circuited.
            if (m_OnTheFlySymmetry_SymmetryPlaneMode == symmetryPlaneMode) return true;

            // The order matters: references are refreshed for undo/redo and deformations are reset
            // before the plane is built. Mirroring and the deformation update run only once a
            // plane exists.
            UpdateReferenceToBeValidAfterUndoRedoIfRequired();
            ResetDeformation_AllTPs();
            if (!InitSymmetryPlaneWithControls(symmetryPlaneMode))
            {
                // On failure, any plane already created for either jaw is disposed and the mode is
                // reset, so the failed mode does not stay set.
                OnTheFlySymmetry_LeaveGlobalPlaneSymmetry();
                return false;
            }
            MirrorAccordingToSymmetryPlane();
            // The deformation is recomputed only after the mirrored positions have been applied;
            // false is passed straight through.
            UpdateDeformation_AllTPs(false);

            return true;

        }

        public void OnTheFlySymmetry_LeaveGlobalPlaneSymmetry()
        {
            // Each jaw's plane is disposed and then nulled, so the null checks in
            // MirrorAccordingToSymmetryPlane, EnforceSymmetry and EnforceSymmetryFor treat
            // symmetry as off afterwards.
            if (m_SymmetryPlaneWithControls_UJ != null)
            {
                m_SymmetryPlaneWithControls_UJ.Dispose();
                m_SymmetryPlaneWithControls_UJ = null;
            }
            if (m_SymmetryPlaneWithControls_LJ != null)
            {
                m_SymmetryPlaneWithControls_LJ.Dispose();
                m_SymmetryPlaneWithControls_LJ = null;
            }
            // Resetting to the default value lets a later start with any other mode get past the
            // early-return check.
            m_OnTheFlySymmetry_SymmetryPlaneMode = default(AdvancedSymmetryPlaneMode);
        }

        public bool OnTheFlySymmetry_StartGlobalPlaneSymmetryWithoutToothAdaptation(AdvancedSymmetryPlaneMode symmetryPlaneMode)
        {
            // This uses the same short-circuit as the start above, but the teeth are not reset,
            // mirrored or re-deformed here; only the plane with controls is built.
            if (m_OnTheFlySymmetry_SymmetryPlaneMode == symmetryPlaneMode) return true;

            if (!InitSymmetryPlaneWithControls(symmetryPlaneMode))
            {
                OnTheFlySymmetry_LeaveGlobalPlaneSymmetry();
                return false;
            }
            return true;
        }


        /// <summary>
        /// Setting this directly skips plane creation and disposal, and it changes what the
        /// early-return checks in both start methods compare against.
        /// </summary>
        public AdvancedSymmetryPlaneMode OnTheFlySymmetry_SymmetryPlaneMode
        {
            get => m_OnTheFlySymmetry_SymmetryPlaneMode;
            set => m_OnTheFlySymmetry_SymmetryPlaneMode = value;
        }

        public void OnTheFlySymmetry_SetOccludedControlsOpacity(float opacity)
        {
            // The value is only stored; this method does not pass it on to a plane that already
            // exists.
            m_SymmetryPlaneWithControls_OccludedControlsOpacity = opacity;
        }

        public void MirrorAccordingToSymmetryPlane(TPInfoForOnTheFlyFreeforming reactingTPInfo,
            ref Matrix4 symmetryPlaneTransform)
        {
            // A missing info or a missing tooth part is ignored without any result or message.
            if (reactingTPInfo == null || reactingTPInfo.ForToothPart == null)
            {
                return;
            }

            var symmetryPlaneWithControls = m_SymmetryPlaneWithControls_UJ;
            // IsLower is compared with true, so a tooth part whose IsLower has no value uses the
            // upper-jaw plane.
            if (reactingTPInfo.ForToothPart.IsLower == true) symmetryPlaneWithControls = m_SymmetryPlaneWithControls_LJ;

            if (symmetryPlaneWithControls != null)
            {
                // symmetryPlaneTransform is passed on by reference, so anything the exact
                // mirroring writes into it is visible to the caller.
                MirrorShapeAndTransformationExactlyToOppositeTooth(reactingTPInfo, ref symmetryPlaneTransform, symmetryPlaneWithControls.SymmetryPlane);
            }
        }

        public void MirrorAccordingToSymmetryPlane(JawModeling.SymmetryForJaw jawToApply, ValueType symmetryPlane, ref Matrix4 symmetryPlaneTransform)
        {
            // symmetryPlane arrives boxed as a ValueType, so null means no plane was supplied and
            // the call does nothing.
            if (symmetryPlane != null)
            {
                List<DentalData.ToothPart>? symmetryTPs = null;

                // With Both, each jaw is processed on its own, upper first and then lower.
                if (jawToApply == JawModeling.SymmetryForJaw.Both)
                {
                    // Upper is handled before lower; each recursive call picks that jaw's own
                    // list.
                    MirrorAccordingToSymmetryPlane(JawModeling.SymmetryForJaw.Upper, symmetryPlane, ref symmetryPlaneTransform);
                    MirrorAccordingToSymmetryPlane(JawModeling.SymmetryForJaw.Lower, symmetryPlane, ref symmetryPlaneTransform);
                    return;
                }

                // A null or empty list leaves symmetryTPs null, which ends the call without
                // changes.
                if (jawToApply == JawModeling.SymmetryForJaw.Upper && m_SymmetryTPs_UJ != null && m_SymmetryTPs_UJ.Count > 0)
                {
                    symmetryTPs = m_SymmetryTPs_UJ;
                }

                if (jawToApply == JawModeling.SymmetryForJaw.Lower && m_SymmetryTPs_LJ != null && m_SymmetryTPs_LJ.Count > 0)
                {
                    symmetryTPs = m_SymmetryTPs_LJ;
                }

                if (symmetryTPs != null && symmetryTPs.Count >= 1)
                {
                    // Only an even count is processed, because the list is split into two equal
                    // halves; an odd count changes nothing.
                    if (symmetryTPs.Count % 2 != 0)
                    {
                    }
                    else if (m_ReactingTPs != null && m_ReactingTPsInfo != null)
                    {
                        var mirrorCount = m_ReactingTPsInfo!.Count;
                        // The index found in m_ReactingTPs is used to read m_ReactingTPsInfo, so
                        // when the two counts differ nothing is mirrored.
                        if (m_ReactingTPs.Count == mirrorCount)
                        {
                            // Example with six teeth a to f: the left half is a, b, c and the
                            // right half, filled backwards, is f, e, d. Equal positions in both
                            // halves therefore hold opposite teeth: a with f, b with e, c with d.
                            List<ToothPart> fromLeftArchPoints = new List<ToothPart>();
                            for (int i = 0; i < symmetryTPs.Count / 2; i++)
                            {
                                fromLeftArchPoints.Add(symmetryTPs[i]);
                            }

                            var fromRightArchPoints = new List<ToothPart>();
                            for (var i = symmetryTPs.Count - 1; i >= symmetryTPs.Count / 2; i--)
                            {
                                fromRightArchPoints.Add(symmetryTPs[i]);
                            }

                            // By default the right half is moved; when ShouldMirrorFromLeftToRight
                            // returns true for the reacting teeth, the left half is moved instead.
                            var pointsToDeform = fromRightArchPoints;
                            if (ShouldMirrorFromLeftToRight(symmetryTPs, m_ReactingTPs))
                                pointsToDeform = fromLeftArchPoints;

                            foreach (var symmetricToothpart in pointsToDeform)
                            {
                                // Every tooth in the chosen half gets the plane transform
                                // multiplied onto its world matrix, whether or not it is reacting.
                                var newMatrix = symmetricToothpart.MatrixToWorld * symmetryPlaneTransform;
                                symmetricToothpart.MatrixToWorld = newMatrix;

                                // Only reacting teeth have an info to mirror from. For them, shape
                                // and placement are then copied exactly to the opposite tooth. The
                                // plane transform was already applied just above, so the relative
                                // matrix passed on is identity.
                                if (m_ReactingTPs.Contains(symmetricToothpart))
                                {
                                    var symmetryPlaneIdentity = Matrix.Identity;
                                    var mirrorIndex = m_ReactingTPs.IndexOf(symmetricToothpart);
                                    MirrorShapeAndTransformationExactlyToOppositeTooth(
                                        m_ReactingTPsInfo[mirrorIndex], ref symmetryPlaneIdentity,
                                        symmetryPlane);
                                }

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors shape and transformation of the tooth part to its symmetrical tooth part
        /// according to the given symmetry plane.
        /// </summary>
        /// <param name="reactingTPInfo">Source toothpart info</param>
        /// <param name="relativeMatrix"></param>
        /// <param name="symmetryPlane">Precise symmetry plane</param>
        public bool MirrorShapeAndTransformationExactlyToOppositeTooth(
            TPInfoForOnTheFlyFreeforming reactingTPInfo,
            ref Matrix4 relativeMatrix,
            ValueType symmetryPlane)
        {
            // Without changing anything, this returns false when the info, its opposite info,
            // either tooth part or the plane is missing.
            if (reactingTPInfo == null || reactingTPInfo.SymmetricalTPI == null) return false;

            var sourceToothpart = reactingTPInfo.ForToothPart;
            var targetToothpart = reactingTPInfo.SymmetricalTPI.ForToothPart;

            if (sourceToothpart == null || targetToothpart == null)
            {
                return false;
            }
            
            if (symmetryPlane == null)
            {
                return false;
            }

            // The shape step comes first. Its scale step may write into relativeMatrix through the
            // ref, and the transformation step then reads that same matrix.
            MirrorShapeExactlyToOppositeTooth(reactingTPInfo, ref relativeMatrix);

            MirrorTransformationExactlyToOppositeTooth(reactingTPInfo, ref relativeMatrix, symmetryPlane);

            return true;

        }

        /// <summary>
        /// Mirrors the mesh shape of the tooth part to its symmetrical tooth part.
        /// Return false if one of both tooth parts is missing or the meshes could not be made similar.
        /// </summary>
        /// <param name="reactingTPInfo"></param>
        /// <param name="relativeMatrix"></param>
        /// <returns></returns>
        public bool MirrorShapeExactlyToOppositeTooth(TPInfoForOnTheFlyFreeforming reactingTPInfo, ref Matrix4 relativeMatrix)
        {
            if (reactingTPInfo == null || reactingTPInfo.SymmetricalTPI == null) return false;

            var sourceToothpart = reactingTPInfo.ForToothPart;
            var targetToothpart = reactingTPInfo.SymmetricalTPI.ForToothPart;

            if (sourceToothpart == null || targetToothpart == null)
            {
                return false;
            }

            // These two start as source and target but may be swapped below; every step after the
            // if/else uses them rather than the original argument.
            var reactingTPI = reactingTPInfo;
            var contralateralTPI = reactingTPInfo.SymmetricalTPI;
            // When the mirrored mesh structures differ, synchronising data is not enough, so the
            // opposite mesh is rebuilt from the reacting one.
            if (reactingTPInfo.SymmetricalTPI.HasSimilarMirroredMeshStructureAs(reactingTPInfo) == false)
            {
                // A notification naming both tooth numbers is shown only when the application
                // setting asks for it; mirroring continues either way.
                if (DentalData.Config.ApplicationSettings.IATM_Symmetry_ShowNotificationAtDealingWithNotSimilarMeshes)
                {
                    var msg = ConfigBase.Translation.StringFormat("OnTheFlySymmetry.ToothMeshStructureNotSimilar",
                                       sourceToothpart.ToothNumberStringForDisplay,
                                       targetToothpart.ToothNumberStringForDisplay);
                    var cap = ConfigBase.Translation["OnTheFlySymmetry.ToothMeshStructureNotSimilar.Text"];
                    DentalGUIHelper.SolverenNotification.Show(msg, cap, true);
                }

                /* If the target tooth is a pontic and the source tooth not,
                 * the meshes are mirrored vice versa,
                 * so that the updated tooth mesh is based on the tooth mesh of the pontic. */

                if (!TPInfoForOnTheFlyFreeforming.ConsiderAsPonticClosedMesh(reactingTPInfo.ForToothPart) &&
                    TPInfoForOnTheFlyFreeforming.ConsiderAsPonticClosedMesh(reactingTPInfo.SymmetricalTPI
                        .ForToothPart))
                {
                    // With the roles swapped, the source tooth is rebuilt from the pontic. The
                    // later steps (data update, scale and abrasion ratio) also flow from the
                    // pontic to the source.
                    reactingTPI = reactingTPInfo.SymmetricalTPI;
                    contralateralTPI = reactingTPInfo;
                }
                
                // The reference of the side being copied from is refreshed before its meshes are
                // read.
                reactingTPI.UpdateReferenceToBeValidAfterUndoRedo(false);
                // If rebuilding fails, a second optional notification is shown and false is
                // returned. In that case no data, scale or abrasion ratio has been copied.
                if (contralateralTPI.MirrorMeshesAndReinitFrom(reactingTPI))
                {
                }
                else
                {
                    if (DentalData.Config.ApplicationSettings.IATM_Symmetry_ShowNotificationAtDealingWithNotSimilarMeshes)
                    {
                        SolverenNotification.Show(
                            ConfigBase.Translation["OnTheFlySymmetry.MirrorMeshesToBeSimilarFailed"],
                            ConfigBase.Translation["OnTheFlySymmetry.MirrorMeshesToBeSimilarFailed.Text"],
                            true);
                    }

                    return false;
                }
            }
            else if (MirrorSynchRequired(reactingTPInfo, reactingTPInfo.SymmetricalTPI))
            {
                // Similar meshes only need their data synchronised, and only when
                // MirrorSynchRequired reports a pending reinit or data out of sync; both
                // references are refreshed first.
                reactingTPInfo.UpdateReferenceToBeValidAfterUndoRedo(false);
                reactingTPInfo.SymmetricalTPI.UpdateReferenceToBeValidAfterUndoRedo(false);
                reactingTPInfo.SymmetricalTPI.MirrorDataAndSynchFrom(reactingTPInfo);
            }

            // Both paths continue here with the possibly swapped pair. Data are updated
            // symmetrically, then the scale is mirrored through relativeMatrix, then the abrasion
            // ratio is copied across.
            reactingTPI.UpdateReferenceToBeValidAfterUndoRedo(false);
            TPInfoForOnTheFlyFreeforming.UpdateDataFromTo_Symmetrically(reactingTPI, contralateralTPI);

            MirrorScaleExactlyToOppositeTooth(reactingTPI, ref relativeMatrix);

            contralateralTPI.CurrentAbrasionRatio = reactingTPI.CurrentAbrasionRatio;

            return true;
        }

        /// <summary>
        /// Applies the relative transformation of the tooth part to its symmetrical tooth part,
        /// expressed in the frame of the symmetrical tooth part.
        /// </summary>
        /// <param name="reactingTPInfo"></param>
        /// <param name="relativeMatrix">relative transformation applied to the reacting tooth part</param>
        /// <returns></returns>
        public bool MirrorScaleRelativeToOppositeTooth(TPInfoForOnTheFlyFreeforming reactingTPInfo, ref Matrix4 relativeMatrix)
        {
            if (reactingTPInfo == null || reactingTPInfo.SymmetricalTPI == null) return false;

            var sourceToothpart = reactingTPInfo.ForToothPart;
            var targetToothpart = reactingTPInfo.SymmetricalTPI.ForToothPart;

            if (sourceToothpart == null || targetToothpart == null)
            {
                return false;
            }

            var worldMatrix1 = sourceToothpart.MatrixToWorld;
            var worldMatrix1Inverse = worldMatrix1.Inverse();
            var initModelMatrix1 = sourceToothpart.GetMeshData_Matrix4("ToothModelInitialMatrix") ?? Matrix4.Identity;
            var initModelMatrix1Inverse = initModelMatrix1.Inverse();

            var worldMatrix2 = targetToothpart.MatrixToWorld;
            var worldMatrix2Inverse = worldMatrix2.Inverse();
            var initModelMatrix2 = targetToothpart.GetMeshData_Matrix4("ToothModelInitialMatrix") ?? Matrix4.Identity;
            var initModelMatrix2Inverse = initModelMatrix2.Inverse();

            var t1 = worldMatrix2Inverse * initModelMatrix2Inverse * initModelMatrix1 * worldMatrix1 * relativeMatrix *
                     worldMatrix1Inverse * initModelMatrix1Inverse * initModelMatrix2 * worldMatrix2;

            // t1 is multiplied after the target's current world matrix, which is then replaced;
            // the source tooth is left unchanged.
            var newMatrix2 = targetToothpart.MatrixToWorld * t1;

            targetToothpart.MatrixToWorld = newMatrix2;

            return true;
        }

        public unsafe bool EnforceSymmetry(JawModeling.SymmetryForJaw jawToApply)
        {
            // Only the upper jaw is handled: Lower returns false, while Upper and Both both work
            // on the upper-jaw list.
            if (jawToApply == JawModeling.SymmetryForJaw.Lower)
            {
                return false;
            }

            List<DentalData.ToothPart>? symmetryTPs = null;
            if (m_SymmetryTPs_UJ != null && m_SymmetryTPs_UJ.Count != 0) symmetryTPs = m_SymmetryTPs_UJ;

            // Having no upper symmetry teeth counts as success with nothing to do.
            if (symmetryTPs == null || symmetryTPs.Count == 0)
            {
                return true;
            }

            if (m_ReactingTPs == null || m_ReactingTPsInfo == null)
            {
                return false;
            }

            var mirroringCount = m_ReactingTPsInfo!.Count;
            // The reacting lists are indexed in parallel below, so differing counts fail the call.
            if (m_ReactingTPs.Count != mirroringCount)
            {
                return false;
            }

            var upperJawSymmetryPlane = m_SymmetryPlaneWithControls_UJ;

            // Without the upper-jaw plane the call fails before any tooth is touched.
            if (upperJawSymmetryPlane == null) return false;

            // Only the first half of the list is walked. Each reacting tooth there reaches its
            // partner through SymmetricalTPI, not through the second half. With five teeth, only
            // indices 0 and 1 are visited, and the middle tooth is skipped.
            for (int i = 0; i < symmetryTPs.Count / 2; i++)
            {
                var toothPart = symmetryTPs[i];
                if (m_ReactingTPs.Contains(toothPart))
                {
                    var mirrorIndex = m_ReactingTPs.IndexOf(toothPart);
                    var tpi1 = m_ReactingTPsInfo![mirrorIndex];
                    if (tpi1 != null && tpi1.SymmetricalTPI != null)
                    {
                        var tpi2 = tpi1.SymmetricalTPI;

                        // Both sides are passed in together with the upper plane. Afterwards, each
                        // side's mesh data, when present, is passed to Module1.awlk with false.
                        EnforceExactFrontSymmetryOnBothSides(tpi1, tpi2, upperJawSymmetryPlane.SymmetryPlane);

                        if (tpi1.TPMeshData() != null)
                            Module1.awlk(tpi1.TPMeshData(), false);
                        if (tpi1.SymmetricalTPI.TPMeshData() != null)
                            Module1.awlk(tpi1.SymmetricalTPI.TPMeshData(), false);
                    }

                }
            }

            return true;
        }

        public unsafe bool EnforceSymmetryFor(TPInfoForOnTheFlyFreeforming? tpi1, TPInfoForOnTheFlyFreeforming? tpi2)
        {
            if (tpi1 != null && tpi2 != null)
            {
                // The pair must be linked by reference through SymmetricalTPI; any other pair is
                // refused.
                if (tpi1.SymmetricalTPI != tpi2)
                {
                    return false;
                }

                // A lower-jaw tooth is refused because only the upper-jaw plane is used below.
                if (tpi1.ForToothPart == null || tpi1.ForToothPart.IsLower.Value)
                {
                    return false;
                }

                var symmetryPlaneWithControls = m_SymmetryPlaneWithControls_UJ;

                if (symmetryPlaneWithControls == null)
                {
                    return false;
                }

                var symmetryPlane = symmetryPlaneWithControls.SymmetryPlane;

                EnforceExactFrontSymmetryOnBothSides(tpi1, tpi2, symmetryPlane);

                if (tpi1.TPMeshData() != null) Module1.awlk(tpi1.TPMeshData(), false);
                if (tpi2.TPMeshData() != null) Module1.awlk(tpi2.TPMeshData(), false);

                return true;
            }

            return false;
        }

        /// <summary>
        /// As a result of the mirrowing action, update the layout, precisely the form and size, of teeth on both side of the jaw.
        /// </summary>
        /// <param name="frontOrPreMolars"></param>
        /// <param name="symmetryTPs"></param>
        public void UpdateConfigurationToHaveExactShape(bool frontOrPreMolars, List<DentalData.ToothPart> symmetryTPs)
        {
            if (symmetryTPs == null || symmetryTPs.Count == 0) return;

            // This is the same split as in MirrorAccordingToSymmetryPlane, but odd counts are not
            // rejected. With five teeth, the first half holds indices 0 and 1, and the second half
            // holds 4, 3 and the middle index 2.
            var halfOfList1 = new List<ToothPart>();
            for (int i = 0; i < symmetryTPs.Count / 2; i++)
            {
                halfOfList1.Add(symmetryTPs[i]);
            }

            var halfOfList2 = new List<ToothPart>();
            for (var i = symmetryTPs.Count - 1; i >= symmetryTPs.Count / 2; i--)
            {
                halfOfList2.Add(symmetryTPs[i]);
            }

            // The second half is the default; ShouldMirrorFromLeftToRight switches the choice to
            // the first half.
            var pointsToDeform = halfOfList2;
            if (ShouldMirrorFromLeftToRight(symmetryTPs, m_ReactingTPs))
                pointsToDeform = halfOfList1;

            List<ToothPart> partsToMirror = new List<ToothPart>();
            foreach (var symmetricToothpart in pointsToDeform)
            {
                // When frontOrPreMolars is true, only teeth accepted by ConsiderAsFrontTooth are
                // kept; when it is false, only the others are kept.
                if (frontOrPreMolars)
                {
                    if (TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(symmetricToothpart)) partsToMirror.Add(symmetricToothpart);
                }
                else
                {
                    if (!TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(symmetricToothpart)) partsToMirror.Add(symmetricToothpart);
                }

            }

            if (partsToMirror.Count == 0)
            {
                return;
            }
            else
            {
                // Mirroring needs the parallel reacting lists with equal counts. Otherwise, and
                // for filtered teeth that are not reacting, nothing changes.
                if (m_ReactingTPsInfo != null && m_ReactingTPs != null)
                {
                    if (m_ReactingTPsInfo.Count == m_ReactingTPs.Count)
                    {
                        foreach (var partToMirror in partsToMirror)
                        {
                            if (m_ReactingTPs.Contains(partToMirror))
                            {
                                var idx = m_ReactingTPs.IndexOf(partToMirror);
                                var tpi = m_ReactingTPsInfo[idx];
                                // Only the shape step runs here, not the transformation step, and
                                // it is given no extra relative transform.
                                var identity = Matrix4.Identity;
                                MirrorShapeExactlyToOppositeTooth(tpi, ref identity);
                            }
                        }
                        return;
                    }
                }
                return;
            }
        }

        /// <summary>
        /// As a result of the mirrowing action, update the layout, precisely the form and size, of teeth on both side of the jaw.
        /// </summary>
        /// <param name="frontOrPreMolars" ></param>
        public void UpdateConfigurationToHaveExactShape(bool frontOrPreMolars)
        {
            // The upper jaw is handled first, then the lower; a null list is skipped, and an empty
            // one returns early in the overload.
            List<DentalData.ToothPart>? symmetryTPs = null;
            if (m_SymmetryTPs_UJ != null) symmetryTPs = m_SymmetryTPs_UJ;
            if (symmetryTPs != null) UpdateConfigurationToHaveExactShape(frontOrPreMolars, symmetryTPs);

            symmetryTPs = null;
            if (m_SymmetryTPs_LJ != null) symmetryTPs = m_SymmetryTPs_LJ;
            if (symmetryTPs != null) UpdateConfigurationToHaveExactShape(frontOrPreMolars, symmetryTPs);
        }

        public bool MirrorSynchRequired(TPInfoForOnTheFlyFreeforming referenceTPI, TPInfoForOnTheFlyFreeforming contralateralToChangeTPI)
        {
            // A null on either side reports that no synchronisation is needed.
            if (referenceTPI == null || contralateralToChangeTPI == null) return false;

            // Synchronisation is skipped only when neither side needs a reinit and both already
            // flag their symmetry data as in sync; every other combination returns true.
            if (referenceTPI.AReinitIsRequired() == false && contralateralToChangeTPI.AReinitIsRequired() == false)
            {
                // Data are already in synch => no mirror synchronization required
                if (referenceTPI.SymmetryDataInSynch == true &&
                    contralateralToChangeTPI.SymmetryDataInSynch == true) return false;

                return true;
            }

            return true;
        }

        public void OnTheFlySymmetry_UndoRedo_MarkDataAreNotInSynch()
        {
            List<TPInfoForOnTheFlyFreeforming>? symmetryTPIs = null;

            // Each jaw's info list is passed to MarkDataAreNotInSynch, upper first and then lower;
            // a null list is skipped.
            if (m_SymmetryTPIs_UJ != null) symmetryTPIs = m_SymmetryTPIs_UJ;
            if (symmetryTPIs != null) MarkDataAreNotInSynch(symmetryTPIs);

            symmetryTPIs = null;
            if (m_SymmetryTPIs_LJ != null) symmetryTPIs = m_SymmetryTPIs_LJ;
            if (symmetryTPIs != null) MarkDataAreNotInSynch(symmetryTPIs);
        }
        #endregion

        #region Auto-symmetry Events
        public event SymmetryPlaneActionFinishedEventHandler? OnSymmetryPlaneActionFinishedEvent
        {
            // Add and remove are marked Synchronized, which locks on the instance. Concurrent
            // subscribe and unsubscribe calls therefore cannot lose updates to the backing
            // delegate azod.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                azod += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                azod -= value;
            }
        }

        [SpecialName]
        protected void raise_OnSymmetryPlaneActionFinishedEvent(bool value0, bool value1)
        {
            // The delegate is copied to a local before the null check, so a handler removed on
            // another thread between the check and the call cannot lead to a call on null.
            var handler = azod;
            if (handler != null)
            {
                // value0 and value1 are passed unchanged to the subscribers, which run in the
                // order they subscribed.
                handler(value0, value1);
            }
        }

        public bool OnTheFlySymmetry_AtPlaneAction_AvoidAnyMouseUpReaction
        {
            get => m_OnTheFlySymmetry_AtPlaneAction_AvoidAnyMouseUpReaction;
            set => m_OnTheFlySymmetry_AtPlaneAction_AvoidAnyMouseUpReaction = value;
        }
        #endregion

        #region Subtle Construction Control for Sturdy Viewer Access

        public bool OnTheFlyModuleActive_DeformWithAntagonist
        {
            get => m_OnTheFlyModuleActive_DeformWithAntagonist;
            set => m_OnTheFlyModuleActive_DeformWithAntagonist = value;
        }

        public double OnTheFly_AverageConstructionParamStaticDistanceToAntagonist
        {
            get => m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Static;
            set => m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Static = value;
        }

        public double OnTheFly_AverageConstructionParamDynamicDistanceToAntagonist
        {
            get => m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Dynamic;
            set => m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Dynamic = value;
        }

        public bool OnTheFlyModuleActive_DeformWithMinThickness
        {
            get => m_OnTheFlyModuleActive_DeformWithMinThickness;
            set => m_OnTheFlyModuleActive_DeformWithMinThickness = value;
        }

        public OnTheFlyActingTeethBlocks OnTheFlyActingTeethBlocks_DeformWithMinThickness
        {
            get => m_OnTheFlyActingTeethBlocks_DeformWithMinThickness;
            set => m_OnTheFlyActingTeethBlocks_DeformWithMinThickness = value;
        }

        public bool Reinit_MinThicknessData()
        {
            // Without reacting teeth there is nothing to reinitialise, and the result is false.
            if (m_ReactingTPs == null) return false;

            // This runs only when the info list matches the tooth list in count; with both lists
            // empty the loop is skipped and the result is true.
            if (m_ReactingTPsInfo != null && m_ReactingTPsInfo.Count == m_ReactingTPs.Count)
            {
                var ok = true;
                foreach (var tpi in m_ReactingTPsInfo)
                {
                    // A failure does not stop the loop. Every remaining info is still
                    // reinitialised, and the overall result becomes false.
                    if (!tpi.Reinit_MinThicknessData()) ok = false;
                }

                return ok;
            }

            return false;
        }
        #endregion
    }
}
