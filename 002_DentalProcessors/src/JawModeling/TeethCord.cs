/*
 * Keeps an ordered chain of tooth parts (the cord) and moves, rotates or scales them together when
 * one of them is manipulated. InitCord copies the teeth, numbers them 0 to Count-1, builds control
 * splines and a control mesh from them and saves a start configuration. ActionInfo then records
 * the acting tooth and its matrix, and the React… and Scale… methods branch on whether that tooth
 * is fixed (pinned) or free, mostly by deforming the control mesh and carrying the teeth from the
 * saved start state to the new one, then rescaling and re-contacting the affected blocks. Blocks
 * are runs of free teeth bounded by fixed teeth, and m_freeTPsBlock carries the last computed
 * block between steps. Native meshes and solvers are held through pointers and released by Dispose
 * or the finalizer.
 */
using System.Collections.Generic;

using System;
using System.Runtime.InteropServices;

using DentalBaseDotNet;
using DentalData;
using DentalGUIHelper;
using DentalHelperLib;

namespace JawModeling
{
    public partial class TeethCord : IDisposable
    {
        /// <summary>
        /// Display and behaviour switches. Most are plain flags read by the move and scale methods,
        /// while m_CordControlsMustBeShown also drives the visibility of the centre control spline.
        /// </summary>
        private bool m_ShowCord;
        private bool m_CordControlsMustBeShown;
        private bool m_KeepChainTeethInContact;
        private bool m_PerformOcclusalCorrection;
        /// <summary>
        /// Initialised from the application settings in the constructor, not from a parameter, so
        /// each new cord starts with the configured value.
        /// </summary>
        private bool m_UseBBCorrectionForMeshesWithSelfIntersections;
        private bool m_TeethScalable;
        private bool m_ToothMoveFreeInCord;
        private float m_CordRadius;
        /// <summary>
        /// Index into m_JawFTPsInCord of the tooth being moved, or -1 before ActionInfo has run.
        /// Almost every React… and Scale… method indexes the list with it directly, so it must be a
        /// valid index when they are called.
        /// </summary>
        private int m_actingID;
        private Matrix4 m_actingMatrix;
        /// <summary>
        /// The cord's own copy of the teeth, in chain order. A tooth's position in this list is the
        /// ID used by every block list, spline control point and matrix list in this class.
        /// </summary>
        [NonSerialized]
        private List<FeatureToothPart> m_JawFTPsInCord;
        /// <summary>
        /// Holds 0 … Count-1 after InitCord, and is passed as the "whole cord" block to
        /// CorrectTilt.
        /// </summary>
        private List<int> m_IDsOfFTPsInCord;
        [NonSerialized]
        private SplineCurveDrawingInterface m_ControlSplineCenter;
        [NonSerialized]
        private SplineCurveDrawingInterface m_ControlSplineOcclusal;
        [NonSerialized]
        private SplineCurveDrawingInterface m_ControlSplineBuccal;
        [NonSerialized]
        private Viewer m_ControlViewerTeethCord;
        /// <summary>
        /// Native control mesh and its saved copy. They are only ever set to null here; the spline
        /// and mesh generation methods fill them.
        /// </summary>
        [NonSerialized]
        private unsafe DentalBase.IMesh* m_ControlMesh;
        [NonSerialized]
        private unsafe DentalBase.IMesh* m_ControlMeshStart;
        /// <summary>
        /// Control geometry parameters set in the constructor: a radius of 8 with subdivision
        /// counts of 8 and 1.
        /// </summary>
        private double m_ControlRadius;
        private int m_SubDivR;
        private int m_SubDivL;
        /// <summary>
        /// A native plane mesh created and initialised in the constructor; its size comes from the
        /// configured over-scaling ratio.
        /// </summary>
        [NonSerialized]
        private unsafe DentalBase.IMesh* m_testPlane;
        /// <summary>
        /// Scratch block of tooth IDs shared between steps. The move and scale methods overwrite
        /// it, and ComputeSubcordScalingCenter both reads and replaces it, so its content depends
        /// on the last operation that ran.
        /// </summary>
        public List<int> m_freeTPsBlock;
        /// <summary>
        /// Native constrainer state; all four pointers start out null and are set up by
        /// InitConstrainer.
        /// </summary>
        private unsafe ToothChainConstrainer* m_ControlSplineCenterConstrainer;
        private unsafe DentalBase.PointArray* m_ControlSplineCenterStartPositions;
        private unsafe DentalBase.PointArray* m_ConstrainerCenterPointsToApproximate;
        private unsafe DentalBase.PointArray* m_ConstrainerCenterPointsToMove;
        /// <summary>
        /// Created once in the constructor from NativeModule and kept for the cord's whole
        /// lifetime.
        /// </summary>
        [NonSerialized]
        public unsafe DentalBase.LaplacianMeshProcessor* m_LaplacianMeshProc;
        /// <summary>
        /// Exposed through DeformationStrength with no checks; any double is stored as given.
        /// </summary>
        public double m_DeformationStrength;
        /// <summary>
        /// Set only through ToothBowPinned; the pinned-bow React… methods form a separate path from
        /// the normal React… methods.
        /// </summary>
        private bool m_ToothBowPinned;
        [NonSerialized]
        private SplineCurveDrawingInterface m_CordControlTootBowSpline;
        /// <summary>
        /// Native spline chain constrainer; it starts out null in the constructor.
        /// </summary>
        private unsafe JawModelingHelperNative.ToothChainSplineConstrainer* mp_splineChainConstrainer;

        /// <summary>
        /// Sets every flag off, loads the self-intersection setting, and creates the two native
        /// objects this instance owns from the start: the Laplacian processor and the plane mesh.
        /// Splines, the viewer and the teeth stay null until InitCord.
        /// </summary>
        public unsafe TeethCord()
        {
            m_ShowCord = false;
            m_CordControlsMustBeShown = false;
            // Read once here; later changes to the application setting do not reach an existing
            // cord.
            m_UseBBCorrectionForMeshesWithSelfIntersections = DentalData.Config.ApplicationSettings.ChainModeUseBBCorrectionForMeshesWithSelfIntersections;
            m_KeepChainTeethInContact = false;
            m_TeethScalable = false;
            m_ToothMoveFreeInCord = false;
            m_PerformOcclusalCorrection = false;
            m_CordRadius = 1f;
            m_ControlViewerTeethCord = null;
            m_ControlSplineCenter = null;
            m_ControlSplineOcclusal = null;
            m_ControlSplineBuccal = null;
            unsafe
            {
                m_ControlMesh = null;
                m_ControlMeshStart = null;
            }
            m_ControlRadius = 8.0;
            m_SubDivR = 8;
            m_SubDivL = 1;
            unsafe
            {
                // The processor is created before any tooth is known, so it exists even on a cord
                // that is never initialised.
                m_LaplacianMeshProc = NativeModule.CreateLaplacianMeshProcessor();
            }
            unsafe
            {
                m_ControlSplineCenterConstrainer = null;
                m_ControlSplineCenterStartPositions = null;
                m_ConstrainerCenterPointsToApproximate = null;
                m_ConstrainerCenterPointsToMove = null;
            }
            // -1 marks "no acting tooth"; CheckIfToothPartTooFarFromReferenceCordCenter treats any
            // negative value as a refusal.
            m_actingID = -1;
            m_freeTPsBlock = null;
            m_IDsOfFTPsInCord = null;
            // The plane is created first and then initialised in place; the over-scaling ratio
            // times ten gives its size.
            m_testPlane = NativeModule.CreateMesh();
            float num = (float)DentalData.Config.ApplicationSettings.ChainModeOverScalingRatio;
            NativeModule.InitializePlaneMesh(m_testPlane, num * 10f, 30, 20, 0.0f);
            m_ToothBowPinned = false;
            m_CordControlTootBowSpline = null;
            unsafe
            {
                mp_splineChainConstrainer = null;
            }
        }

        /// <summary>
        /// The finalizer path calls Dispose(false), so only native resources are released; managed
        /// objects such as splines and the viewer may already be collected at that point.
        /// </summary>
        ~TeethCord()
        {
            Dispose(false);
        }

        /// <summary>
        /// Removes each of the three control splines from the viewer, but only when the spline
        /// reports that it has been added and a viewer is known. Each field is then cleared, and
        /// the native side is released last.
        /// </summary>
        private void ReleaseManagedResources()
        {
            {
                SplineCurveDrawingInterface controlSplineCenter1 = m_ControlSplineCenter;
                if (controlSplineCenter1 != null)
                {
                    // A spline that was never added to a viewer is just dropped, with no
                    // RemoveObject call.
                    if (controlSplineCenter1.IsAddedToViewer)
                    {
                        Viewer controlViewerTeethCord = m_ControlViewerTeethCord;
                        if (controlViewerTeethCord != null)
                        {
                            controlViewerTeethCord.RemoveObject(m_ControlSplineCenter, true);
                        }
                    }
                    m_ControlSplineCenter = null;
                }
            }
            {
                SplineCurveDrawingInterface controlSplineOcclusal1 = m_ControlSplineOcclusal;
                if (controlSplineOcclusal1 != null)
                {
                    if (controlSplineOcclusal1.IsAddedToViewer)
                    {
                        Viewer controlViewerTeethCord = m_ControlViewerTeethCord;
                        if (controlViewerTeethCord != null)
                        {
                            controlViewerTeethCord.RemoveObject(m_ControlSplineOcclusal, true);
                        }
                    }
                    m_ControlSplineOcclusal = null;
                }
            }
            {
                SplineCurveDrawingInterface controlSplineBuccal1 = m_ControlSplineBuccal;
                if (controlSplineBuccal1 != null)
                {
                    if (controlSplineBuccal1.IsAddedToViewer)
                    {
                        Viewer controlViewerTeethCord = m_ControlViewerTeethCord;
                        if (controlViewerTeethCord != null)
                        {
                            controlViewerTeethCord.RemoveObject(m_ControlSplineBuccal, true);
                        }
                    }
                    m_ControlSplineBuccal = null;
                }
            }
            // Native release runs after the managed splines are gone, so the managed and native
            // cleanups run in a fixed order when Dispose(true) is called.
            ReleaseNativeResources();
        }

        /// <summary>
        /// Setting the flag also updates the centre spline right away. It becomes visible only when
        /// the cord has at least one tooth, the first tooth's base part is visible and the flag is
        /// true; for example, with the first tooth hidden, setting true still leaves the spline
        /// hidden.
        /// </summary>
        public bool CordControlsMustBeShown
        {
            [return: MarshalAs(UnmanagedType.U1)] get
            {
                return m_CordControlsMustBeShown;
            }
            [param: MarshalAs(UnmanagedType.U1)] set
            {
                m_CordControlsMustBeShown = value;
                List<FeatureToothPart> jawFtPsInCord1 = m_JawFTPsInCord;
                if (jawFtPsInCord1 != null && m_ControlSplineCenter != null)
                {
                    m_ControlSplineCenter.Visible = jawFtPsInCord1.Count <= 0 || !m_JawFTPsInCord[0].BaseToothPart.Visible ? false : m_CordControlsMustBeShown;
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Write-only switch; the centre spline is shown only when both the given value and
        /// CordControlsMustBeShown are true, so this can hide the controls but never show them
        /// against that flag.
        /// </summary>
        public bool TeethCordControls_Visible
        {
            [param: MarshalAs(UnmanagedType.U1)] set
            {
                SplineCurveDrawingInterface controlSplineCenter = m_ControlSplineCenter;
                if (controlSplineCenter != null)
                {
                    if (value && m_CordControlsMustBeShown)
                    {
                        controlSplineCenter.Visible = true;
                    }
                    else
                    {
                        controlSplineCenter.Visible = false;
                    }
                    GC.KeepAlive(this);
                }
            }
        }

        public double DeformationStrength
        {
            get
            {
                return m_DeformationStrength;
            }
            set
            {
                m_DeformationStrength = value;
            }
        }

        public bool KeepChainTeethInContact
        {
            [return: MarshalAs(UnmanagedType.U1)] get
            {
                return m_KeepChainTeethInContact;
            }
            [param: MarshalAs(UnmanagedType.U1)] set
            {
                m_KeepChainTeethInContact = value;
            }
        }

        public bool PerformOcclusalCorrection
        {
            [return: MarshalAs(UnmanagedType.U1)] get
            {
                return m_PerformOcclusalCorrection;
            }
            [param: MarshalAs(UnmanagedType.U1)] set
            {
                m_PerformOcclusalCorrection = value;
            }
        }

        public bool TeethScalable
        {
            [return: MarshalAs(UnmanagedType.U1)] get
            {
                return m_TeethScalable;
            }
            [param: MarshalAs(UnmanagedType.U1)] set
            {
                m_TeethScalable = value;
            }
        }

        public bool ToothMoveFreeInCord
        {
            [return: MarshalAs(UnmanagedType.U1)] get
            {
                return m_ToothMoveFreeInCord;
            }
            [param: MarshalAs(UnmanagedType.U1)] set
            {
                m_ToothMoveFreeInCord = value;
            }
        }

        public bool ToothBowPinned
        {
            [return: MarshalAs(UnmanagedType.U1)] get
            {
                return m_ToothBowPinned;
            }
            [param: MarshalAs(UnmanagedType.U1)] set
            {
                m_ToothBowPinned = value;
            }
        }

        /// <summary>
        /// Returns the internal list itself, so callers that change it change the cord's chain and
        /// its ID mapping.
        /// </summary>
        public List<FeatureToothPart> JawFTPsInCord
        {
            get
            {
                return m_JawFTPsInCord;
            }
        }

        /// <summary>
        /// The internal ID list, not a copy.
        /// </summary>
        public List<int> IDsOfFTPsInCord
        {
            get
            {
                return m_IDsOfFTPsInCord;
            }
        }

        /// <summary>
        /// Records which tooth moves and by which matrix, for the next React… or Scale… call.
        /// IndexOf gives -1 for a tooth not in the cord, and most later calls index the list with
        /// that value.
        /// </summary>
        public void ActionInfo(FeatureToothPart ftp, Matrix4 actingMatrix)
        {
            List<FeatureToothPart> jawFtPsInCord = m_JawFTPsInCord;
            m_actingID = jawFtPsInCord.IndexOf(ftp);
            m_actingMatrix = actingMatrix;
        }

        /// <summary>
        /// Builds the cord from the given teeth. It needs at least one tooth, and the first tooth
        /// must supply a viewer unless one is still kept from an earlier call; otherwise nothing
        /// changes.
        /// </summary>
        public virtual void InitCord(List<FeatureToothPart> jawFTPs)
        {
            if (jawFTPs != null && jawFTPs.Count >= 1)
            {
                // If the new first tooth has no viewer, the viewer from a previous InitCord is
                // kept and used.
                if (jawFTPs[0] != null && jawFTPs[0].BaseToothPart != null && jawFTPs[0].BaseToothPart.Viewer != null)
                {
                    m_ControlViewerTeethCord = jawFTPs[0].BaseToothPart.Viewer;
                }
                if (m_ControlViewerTeethCord != null)
                {
                    List<FeatureToothPart> jawFtPsInCord;
                    // The incoming list is copied, so later changes to the caller's list do not
                    // alter the cord.
                    m_JawFTPsInCord = jawFtPsInCord = new List<FeatureToothPart>();
                    jawFtPsInCord.AddRange(jawFTPs);
                    if (m_IDsOfFTPsInCord == null)
                    {
                        m_IDsOfFTPsInCord = new List<int>();
                    }
                    m_IDsOfFTPsInCord.Clear();
                    int index1 = 0;
                    if (0 < m_JawFTPsInCord.Count)
                    {
                        do
                        {
                            // The list is emptied first, so the ids are 0 … Count-1.
                            m_IDsOfFTPsInCord.Add(index1);
                            ++index1;
                        }
                        while (index1 < m_JawFTPsInCord.Count);
                    }
                    // Order matters: the splines come from the teeth, the mesh from the splines,
                    // the splines are then resynced from the mesh, tilt is corrected, the
                    // constrainer is set up, and only then is the start state saved, so that later
                    // deformations are measured from this settled state.
                    GenerateControlSplinesFromFTPs();
                    GenerateControlMeshFromControlSplines(true);
                    UpdateControlSplinesFromControlMesh();
                    CorrectTilt(m_IDsOfFTPsInCord, false, false, false);
                    InitConstrainer();
                    SaveStartConfiguration();
                }
            }
            else
            {
                // A null or empty list leaves the cord and all its state as they were.
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Entry point after ActionInfo. It saves the start state and then chooses a strategy: free
        /// movement for an interior tooth when ToothMoveFreeInCord is set, else the free (green)
        /// path for an unfixed acting tooth or the fixed (red) path.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ReactToToothTranslationOrRotation([MarshalAs(UnmanagedType.U1)] bool teethScalable, [MarshalAs(UnmanagedType.U1)] bool allowRotationOnActingTooth)
        {
            // The start configuration is saved before any branch, because the green and red paths
            // carry teeth from this saved state to the deformed one.
            SaveStartConfiguration();
            // Free movement never applies to the first or last tooth; with 5 teeth only IDs 1 to 3
            // qualify, and IDs 0 and 4 fall through to the pinned checks.
            if (m_ToothMoveFreeInCord && m_actingID != 0 && m_actingID != m_JawFTPsInCord.Count - 1)
            {
                GC.KeepAlive(this);
                return TranslateOrRotateToothFree(teethScalable, allowRotationOnActingTooth);
            }
            // IsFixed picks the path: false goes to TranslateOrRotateGreenTooth, true to
            // TranslateOrRotateRedTooth.
            if (!m_JawFTPsInCord[m_actingID].IsFixed)
            {
                GC.KeepAlive(this);
                return TranslateOrRotateGreenTooth(teethScalable, allowRotationOnActingTooth);
            }
            return TranslateOrRotateRedTooth(teethScalable, allowRotationOnActingTooth);
        }

        /// <summary>
        /// Moves the acting tooth alone by the acting matrix, without deforming the control mesh,
        /// then keeps neighbours in contact either within its own block (free tooth) or in each
        /// block around it (fixed tooth).
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool TranslateOrRotateToothFree([MarshalAs(UnmanagedType.U1)] bool teethScalable, [MarshalAs(UnmanagedType.U1)] bool allowRotationOnActingTooth)
        {
            // Refuses the move when the tooth would end up too far from its centre control point.
            // It still returns true, and the refusal is shown to the user as a notification.
            if (CheckIfToothPartTooFarFromReferenceCordCenter())
            {
                return true;
            }
            // The acting matrix is applied straight to this one tooth; no other tooth is moved by
            // the mesh here.
            m_JawFTPsInCord[m_actingID].TransformFeatureToothPart(m_actingMatrix);
            CorrectTilt(m_IDsOfFTPsInCord, true, true, true);
            // This checks the tooth's fixed state after the move: a free tooth is handled within
            // its own block including the pinned teeth at its ends, a fixed one through the blocks
            // on each side.
            if (!m_JawFTPsInCord[m_actingID].IsFixed)
            {
                if (teethScalable || m_KeepChainTeethInContact)
                {
                    // An empty block here returns false after the tooth has already been moved and
                    // tilt-corrected.
                    List<int> forActiveTeeth = GetIDsOfMixedTeethInABlock(m_actingID, true);
                    if (forActiveTeeth == null || forActiveTeeth.Count == 0)
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                    if (m_KeepChainTeethInContact && teethScalable)
                    {
                        // The scaling runs twice in a row; the second call works on the teeth as
                        // the first one left them, since the first already transformed them.
                        ApplyScalingBeforeContact(forActiveTeeth, true, true);
                        ApplyScalingBeforeContact(forActiveTeeth, true, true);
                    }
                    if (m_KeepChainTeethInContact)
                    {
                        BringTeethInAGivenBlockInContact(forActiveTeeth, teethScalable);
                    }
                }
            }
            else
            {
                // One block per free side of the acting tooth; with no free neighbour the list is
                // empty and nothing is re-contacted.
                List<List<int>> colliedTeethInCord = GetBlocksOfMixedTeethInCord(m_actingID);
                int index = 0;
                if (0 < colliedTeethInCord.Count)
                {
                    do
                    {
                        if (m_KeepChainTeethInContact && teethScalable)
                        {
                            ApplyScalingBeforeContact(colliedTeethInCord[index], true, true);
                            ApplyScalingBeforeContact(colliedTeethInCord[index], true, true);
                        }
                        if (m_KeepChainTeethInContact)
                        {
                            BringTeethInAGivenBlockInContact(colliedTeethInCord[index], teethScalable);
                        }
                        ++index;
                    }
                    while (index < colliedTeethInCord.Count);
                }
            }
            // A final tilt pass over the whole cord runs after every contact step.
            CorrectTilt(m_IDsOfFTPsInCord, false, false, false);
            return true;
        }

        /// <summary>
        /// Handles a free acting tooth: the control mesh is deformed over its run of free teeth,
        /// then every tooth is moved from the saved start state to the deformed state, then the
        /// block is optionally scaled, re-contacted and occlusally resynced.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool TranslateOrRotateGreenTooth([MarshalAs(UnmanagedType.U1)] bool teethScalable, [MarshalAs(UnmanagedType.U1)] bool allowRotationOnActingTooth)
        {
            // The run of free teeth around the acting tooth, sorted, without the fixed teeth at
            // its ends; it is stored as shared state for the later steps.
            List<int> freeBlockIDs = GetIDsOfFreeTeethInABlock(m_actingID);
            m_freeTPsBlock = freeBlockIDs;
            // Only this block and the acting matrix drive the mesh deformation; fixed teeth
            // outside it are not part of it.
            DeformControlMesh(freeBlockIDs, m_actingID, m_actingMatrix);
            CorrectTilt(m_freeTPsBlock, false, true, allowRotationOnActingTooth);
            // Moves every tooth in the cord, not only the block, by its start-to-current
            // transformation. This relies on SaveStartConfiguration having run first, which the
            // dispatcher does.
            TransformTeethInCordFromStartToCurrentState();
            // When rotation of the acting tooth is allowed, the first tilt pass passed that
            // permission on, and a second pass then runs without it.
            if (allowRotationOnActingTooth)
            {
                CorrectTilt(m_freeTPsBlock, false, true, false);
            }
            // Scaling and contact need the fixed teeth at the block ends as well, so the block is
            // widened by one tooth on each side where possible.
            if (teethScalable || m_KeepChainTeethInContact)
            {
                m_freeTPsBlock = GetIDsOfMixedTeethInABlock(m_actingID, true);
            }
            List<int> freeTpsBlock = m_freeTPsBlock;
            if (freeTpsBlock != null && freeTpsBlock.Count != 0)
            {
                if (teethScalable)
                {
                    ApplyScalingBeforeContact(m_freeTPsBlock, false, true);
                }
                if (m_KeepChainTeethInContact)
                {
                    BringTeethInAGivenBlockInContact(m_freeTPsBlock, teethScalable);
                }
                // Occlusal correction rebuilds the control geometry from the teeth's new
                // positions: splines from teeth, mesh from splines, then splines from mesh again.
                if (m_PerformOcclusalCorrection)
                {
                    UpdateControlSplinesFromFTPs();
                    UpdateControlMeshFromControlSplines();
                    UpdateControlSplinesFromControlMesh();
                }
                CorrectTilt(m_IDsOfFTPsInCord, false, false, false);
                return true;
            }
            // Returns false only when the block is empty; by then the teeth have already been
            // moved.
            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Handles a fixed acting tooth: the deformation block is the fixed tooth plus the free
        /// runs on each side, without the outer fixed ends. Afterwards each neighbouring block is
        /// scaled and re-contacted on its own.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool TranslateOrRotateRedTooth([MarshalAs(UnmanagedType.U1)] bool teethScalable, [MarshalAs(UnmanagedType.U1)] bool allowRotationOnActingTooth)
        {
            // For example, with fixed flags F f f F f F and acting ID 3, the block is [1,2,3,4].
            List<int> mixedBlockIDs = GetIDsOfMixedTeethInABlock(m_actingID, false);
            m_freeTPsBlock = mixedBlockIDs;
            if (mixedBlockIDs != null && mixedBlockIDs.Count != 0)
            {
                DeformControlMesh(m_freeTPsBlock, m_actingID, m_actingMatrix);
                // Unlike the prosthesis variant, this tilt pass is called with false as its third
                // argument.
                CorrectTilt(m_freeTPsBlock, false, false, allowRotationOnActingTooth);
                TransformTeethInCordFromStartToCurrentState();
                if (allowRotationOnActingTooth)
                {
                    CorrectTilt(m_freeTPsBlock, false, false, false);
                }
                // With free teeth on both sides this yields two blocks, each including its fixed
                // end teeth, and each is handled separately.
                List<List<int>> colliedTeethInCord = GetBlocksOfMixedTeethInCord(m_actingID);
                int index = 0;
                if (0 < colliedTeethInCord.Count)
                {
                    do
                    {
                        if (teethScalable)
                        {
                            ApplyScalingBeforeContact(colliedTeethInCord[index], false, true);
                        }
                        if (m_KeepChainTeethInContact)
                        {
                            BringTeethInAGivenBlockInContact(colliedTeethInCord[index], teethScalable);
                        }
                        ++index;
                    }
                    while (index < colliedTeethInCord.Count);
                }
                // Occlusal correction runs once for the whole cord, after all blocks are in
                // contact.
                if (m_PerformOcclusalCorrection)
                {
                    UpdateControlSplinesFromFTPs();
                    UpdateControlMeshFromControlSplines();
                    UpdateControlSplinesFromControlMesh();
                }
                CorrectTilt(m_IDsOfFTPsInCord, false, false, false);
                return true;
            }
            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Same dispatch as ReactToToothTranslationOrRotation, except that a fixed acting tooth
        /// goes to TranslateOrRotateRedTooth_Prosthesis.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ReactToToothTranslationOrRotation_Prosthesis([MarshalAs(UnmanagedType.U1)] bool teethScalable, [MarshalAs(UnmanagedType.U1)] bool allowRotationOnActingTooth)
        {
            SaveStartConfiguration();
            if (m_ToothMoveFreeInCord && m_actingID != 0 && m_actingID != m_JawFTPsInCord.Count - 1)
            {
                GC.KeepAlive(this);
                return TranslateOrRotateToothFree(teethScalable, allowRotationOnActingTooth);
            }
            if (!m_JawFTPsInCord[m_actingID].IsFixed)
            {
                GC.KeepAlive(this);
                return TranslateOrRotateGreenTooth(teethScalable, allowRotationOnActingTooth);
            }
            // Only the fixed-tooth branch differs from the non-prosthesis path.
            return TranslateOrRotateRedTooth_Prosthesis(teethScalable, allowRotationOnActingTooth);
        }

        /// <summary>
        /// Variant of TranslateOrRotateRedTooth with two differences: the first tilt pass gets true
        /// as its third argument, and there is no occlusal correction step at the end.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool TranslateOrRotateRedTooth_Prosthesis([MarshalAs(UnmanagedType.U1)] bool teethScalable, [MarshalAs(UnmanagedType.U1)] bool allowRotationOnActingTooth)
        {
            List<int> mixedBlockIDs = GetIDsOfMixedTeethInABlock(m_actingID, false);
            m_freeTPsBlock = mixedBlockIDs;
            if (mixedBlockIDs != null && mixedBlockIDs.Count != 0)
            {
                DeformControlMesh(m_freeTPsBlock, m_actingID, m_actingMatrix);
                // The third argument true here, against false in TranslateOrRotateRedTooth, is one
                // of the two differences from that method.
                CorrectTilt(m_freeTPsBlock, false, true, allowRotationOnActingTooth);
                TransformTeethInCordFromStartToCurrentState();
                if (allowRotationOnActingTooth)
                {
                    CorrectTilt(m_freeTPsBlock, false, false, false);
                }
                // Each neighbouring block is scaled and re-contacted separately, as in the
                // non-prosthesis path.
                List<List<int>> colliedTeethInCord = GetBlocksOfMixedTeethInCord(m_actingID);
                int index = 0;
                if (0 < colliedTeethInCord.Count)
                {
                    do
                    {
                        if (teethScalable)
                        {
                            ApplyScalingBeforeContact(colliedTeethInCord[index], false, true);
                        }
                        if (m_KeepChainTeethInContact)
                        {
                            BringTeethInAGivenBlockInContact(colliedTeethInCord[index], teethScalable);
                        }
                        ++index;
                    }
                    while (index < colliedTeethInCord.Count);
                }
                // The last tilt pass covers the whole cord, even though only the neighbouring
                // blocks were changed.
                CorrectTilt(m_IDsOfFTPsInCord, false, false, false);
                return true;
            }
            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Applies the acting matrix to the acting tooth, rebuilds the control geometry from the
        /// teeth, and re-contacts the neighbouring blocks. Scalability comes from the
        /// m_TeethScalable field rather than from a parameter.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ReactToToothScaling_ProsthesisPosterior()
        {
            if (m_JawFTPsInCord == null)
            {
                return false;
            }
            // A negative or too-large acting ID returns false and changes nothing.
            if (m_actingID >= 0)
            {
                int lastID = m_JawFTPsInCord.Count - 1;
                int index1 = m_actingID;
                if (index1 <= lastID)
                {
                    List<int> mixedTeethInAblock = GetIDsOfMixedTeethInABlock(index1, false);
                    m_freeTPsBlock = mixedTeethInAblock;
                    if (mixedTeethInAblock != null && mixedTeethInAblock.Count != 0)
                    {
                        // The tooth is transformed first, so the splines are rebuilt from its new
                        // position and not from the deformed mesh.
                        m_JawFTPsInCord[m_actingID].TransformFeatureToothPart(m_actingMatrix);
                        UpdateControlSplinesFromFTPs();
                        UpdateControlMeshFromControlSplines();
                        UpdateControlSplinesFromControlMesh();
                        CorrectTilt(m_freeTPsBlock, false, true, false);
                        List<List<int>> colliedTeethInCord = GetBlocksOfMixedTeethInCord(m_actingID);
                        int index2 = 0;
                        if (0 < colliedTeethInCord.Count)
                        {
                            do
                            {
                                // The member flags decide both scaling and contact here, unlike
                                // the parameter-driven paths.
                                if (m_TeethScalable)
                                {
                                    ApplyScalingBeforeContact(colliedTeethInCord[index2], false, true);
                                }
                                if (m_KeepChainTeethInContact)
                                {
                                    bool teethScalable = m_TeethScalable;
                                    BringTeethInAGivenBlockInContact(colliedTeethInCord[index2], teethScalable);
                                }
                                ++index2;
                            }
                            while (index2 < colliedTeethInCord.Count);
                        }
                        // The final tilt pass covers only the stored block, not the whole cord.
                        CorrectTilt(m_freeTPsBlock, false, false, false);
                        return true;
                    }
                    GC.KeepAlive(this);
                    return false;
                }
            }
            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Scales the acting tooth in its own frame and then re-contacts the blocks around it. A
        /// contact failure after the second attempt returns false and skips the final tilt pass.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ScaleToothFree(Vec3 scaleVec)
        {
            // A tooth frame is built from the chain's mesial and occlusal axes. The buccal axis is
            // taken from the tooth, and mesial is then recomputed as buccal × occlusal so that it
            // is perpendicular to both.
            FeatureToothPart jawFtPsInCord = m_JawFTPsInCord[m_actingID];
            Vec3 axisMesialInChain = jawFtPsInCord.AxisMesialInChain;
            axisMesialInChain.Normalize();
            Vec3 axisOcclusalInChain = jawFtPsInCord.AxisOcclusalInChain;
            axisOcclusalInChain.Normalize();
            Vec3 axisBuccalFirstDraft = jawFtPsInCord.BaseToothPart.Tooth.CalculateAxisBuccal(axisMesialInChain, axisOcclusalInChain);
            Vec3 axisMesial = axisBuccalFirstDraft.Cross(axisOcclusalInChain);
            axisMesial.Normalize();
            // The frame origin is the acting tooth's control point on the centre spline, so that
            // point stays fixed while scaling.
            Vec3 controlPoint = m_ControlSplineCenter.GetControlPoint(m_actingID);
            Matrix4 matrix = Matrix4.TransformationToCoordinateSystem(axisMesial, axisBuccalFirstDraft, axisOcclusalInChain, controlPoint);
            Matrix4 toGlobal = matrix;
            Matrix4 to = Matrix4.Scaling(scaleVec);
            // The scale is conjugated by the frame, so scaleVec x, y and z act along the mesial,
            // buccal and occlusal axes. For example, (1.1, 1, 1) widens the tooth by 10% mesially
            // only.
            Matrix4 m = matrix.Inverse() * to * toGlobal;
            jawFtPsInCord.TransformFeatureToothPart(m);
            List<List<int>> colliedTeethInCord = GetBlocksOfMixedTeethInCord(m_actingID);
            // Without KeepChainTeethInContact the loop does nothing, and only the acting tooth has
            // changed.
            for (int index = 0; index < colliedTeethInCord.Count; ++index)
            {
                if (m_KeepChainTeethInContact)
                {
                    ApplyScalingBeforeContact(colliedTeethInCord[index], true, true);
                    ApplyScalingBeforeContact(colliedTeethInCord[index], true, true);
                    // First contact attempt without scaling; on failure two more main-direction
                    // scalings run and contact is retried with scaling allowed.
                    if (!BringTeethInAGivenBlockInContact(colliedTeethInCord[index], false))
                    {
                        ApplyScalingBeforeContact(colliedTeethInCord[index], true, true);
                        ApplyScalingBeforeContact(colliedTeethInCord[index], true, true);
                        if (!BringTeethInAGivenBlockInContact(colliedTeethInCord[index], true))
                        {
                            // Returns early, leaving the teeth as the last attempt placed them and
                            // without the final tilt correction.
                            return false;
                        }
                    }
                }
            }
            CorrectTilt(m_IDsOfFTPsInCord, false, false, false);
            return true;
        }

        /// <summary>
        /// Scales in one of three ways: a free tooth with a purely mesial scale changes alone; a
        /// free tooth with any other scale scales its whole free run; a fixed tooth scales itself
        /// and the free teeth of its neighbouring blocks.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ScaleTeethInOneDirectionOnly(Vec3 scaleVec)
        {
            if (!m_JawFTPsInCord[m_actingID].IsFixed)
            {
                // For example, scaleVec (1.2, 1, 1) counts as mesial-only, while (1.2, 1.2, 1.2)
                // or (1, 1.1, 1) do not.
                if (MesialOrDistalScaling(scaleVec))
                {
                    FeatureToothPart jawFtPsInCord = m_JawFTPsInCord[m_actingID];
                    Vec3 axisMesialInChain = jawFtPsInCord.AxisMesialInChain;
                    axisMesialInChain.Normalize();
                    Vec3 axisOcclusalInChain = jawFtPsInCord.AxisOcclusalInChain;
                    axisOcclusalInChain.Normalize();
                    Vec3 axisBuccalFirstDraft = jawFtPsInCord.BaseToothPart.Tooth.CalculateAxisBuccal(axisMesialInChain, axisOcclusalInChain);
                    Vec3 axisMesial = axisBuccalFirstDraft.Cross(axisOcclusalInChain);
                    axisMesial.Normalize();
                    Vec3 controlPoint = m_ControlSplineCenter.GetControlPoint(m_actingID);
                    Matrix4 matrix = Matrix4.TransformationToCoordinateSystem(axisMesial, axisBuccalFirstDraft, axisOcclusalInChain, controlPoint);
                    Matrix4 toGlobal = matrix;
                    Matrix4 to = Matrix4.Scaling(scaleVec);
                    Matrix4 m = matrix.Inverse() * to * toGlobal;
                    jawFtPsInCord.TransformFeatureToothPart(m);
                    // Without contact keeping, m_freeTPsBlock still holds the block stored by the
                    // previous operation, and the emptiness test below reads that.
                    if (m_KeepChainTeethInContact)
                    {
                        m_freeTPsBlock = GetIDsOfMixedTeethInABlock(m_actingID, true);
                    }
                    // Returns false when there is no block to re-contact, after the acting tooth
                    // has already been scaled.
                    List<int> freeTpsBlock = m_freeTPsBlock;
                    if (freeTpsBlock == null || freeTpsBlock.Count == 0)
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                    if (m_KeepChainTeethInContact)
                    {
                        ApplyScalingBeforeContact(m_freeTPsBlock, true, true);
                        ApplyScalingBeforeContact(m_freeTPsBlock, true, true);
                        if (!BringTeethInAGivenBlockInContact(m_freeTPsBlock, false))
                        {
                            ApplyScalingBeforeContact(m_freeTPsBlock, true, true);
                            ApplyScalingBeforeContact(m_freeTPsBlock, true, true);
                            if (!BringTeethInAGivenBlockInContact(m_freeTPsBlock, false))
                                return false;
                        }
                    }
                }
                else
                {
                    // Each free tooth in the run gets its own frame and control point, so every
                    // tooth scales about its own place in the chain.
                    List<int> inAblock = GetIDsOfFreeTeethInABlock(m_actingID);
                    m_freeTPsBlock = inAblock;
                    // The matrices come back in the same order as the block, which the loop below
                    // relies on when it pairs them by position.
                    List<Matrix4> transformationList = ComputeScalingTransformation(inAblock, scaleVec);
                    int index = 0;
                    if (0 < m_freeTPsBlock.Count)
                    {
                        do
                        {
                            int toothID = m_freeTPsBlock[index];
                            FeatureToothPart jawFtPsInCord = m_JawFTPsInCord[toothID];
                            Matrix4 m = transformationList[index];
                            jawFtPsInCord.TransformFeatureToothPart(m);
                            ++index;
                        }
                        while (index < m_freeTPsBlock.Count);
                    }
                    if (m_KeepChainTeethInContact)
                    {
                        m_freeTPsBlock = GetIDsOfMixedTeethInABlock(m_actingID, true);
                    }
                    List<int> freeTpsBlock = m_freeTPsBlock;
                    if (freeTpsBlock == null || freeTpsBlock.Count == 0)
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                    // Here contact is tried before any extra scaling; only on failure are two
                    // main-direction scalings applied and contact retried.
                    if (m_KeepChainTeethInContact && !BringTeethInAGivenBlockInContact(m_freeTPsBlock, false))
                    {
                        ApplyScalingBeforeContact(m_freeTPsBlock, true, true);
                        ApplyScalingBeforeContact(m_freeTPsBlock, true, true);
                        if (!BringTeethInAGivenBlockInContact(m_freeTPsBlock, false))
                            return false;
                    }
                }
            }
            else
            {
                // Fixed acting tooth: it is scaled in its own frame, then each neighbouring block
                // is scaled with per-tooth frames.
                FeatureToothPart jawFtPsInCord = m_JawFTPsInCord[m_actingID];
                Vec3 axisMesialInChain = jawFtPsInCord.AxisMesialInChain;
                axisMesialInChain.Normalize();
                Vec3 axisOcclusalInChain = jawFtPsInCord.AxisOcclusalInChain;
                axisOcclusalInChain.Normalize();
                Vec3 axisBuccalFirstDraft = jawFtPsInCord.BaseToothPart.Tooth.CalculateAxisBuccal(axisMesialInChain, axisOcclusalInChain);
                Vec3 axisMesial = axisBuccalFirstDraft.Cross(axisOcclusalInChain);
                axisMesial.Normalize();
                Vec3 controlPoint = m_ControlSplineCenter.GetControlPoint(m_actingID);
                Matrix4 matrix = Matrix4.TransformationToCoordinateSystem(axisMesial, axisBuccalFirstDraft, axisOcclusalInChain, controlPoint);
                Matrix4 toGlobal = matrix;
                Matrix4 to = Matrix4.Scaling(scaleVec);
                Matrix4 m = matrix.Inverse() * to * toGlobal;
                jawFtPsInCord.TransformFeatureToothPart(m);
                // Blocks include their fixed end teeth, so the loop below skips those and scales
                // only the free teeth.
                List<List<int>> colliedTeethInCord = GetBlocksOfMixedTeethInCord(m_actingID);
                for (int index = 0; index < colliedTeethInCord.Count; ++index)
                {
                    List<Matrix4> transformationList = ComputeScalingTransformation(colliedTeethInCord[index], scaleVec);
                    int index1 = 0;
                    if (0 < colliedTeethInCord[index].Count)
                    {
                        do
                        {
                            List<FeatureToothPart> jawFtPsInCord1 = m_JawFTPsInCord;
                            int index2 = colliedTeethInCord[index][index1];
                            jawFtPsInCord = jawFtPsInCord1[index2];
                            // Fixed teeth keep their size; only free teeth get their precomputed
                            // matrix, still looked up by their position in the block.
                            if (!jawFtPsInCord.IsFixed)
                            {
                                Matrix4 m1 = transformationList[index1];
                                jawFtPsInCord.TransformFeatureToothPart(m1);
                            }
                            ++index1;
                        }
                        while (index1 < colliedTeethInCord[index].Count);
                    }
                    // Same two-stage retry as in ScaleToothFree: a failure of the second contact
                    // attempt returns false.
                    if (m_KeepChainTeethInContact)
                    {
                        ApplyScalingBeforeContact(colliedTeethInCord[index], true, true);
                        ApplyScalingBeforeContact(colliedTeethInCord[index], true, true);
                        if (!BringTeethInAGivenBlockInContact(colliedTeethInCord[index], false))
                        {
                            ApplyScalingBeforeContact(colliedTeethInCord[index], true, true);
                            ApplyScalingBeforeContact(colliedTeethInCord[index], true, true);
                            if (!BringTeethInAGivenBlockInContact(colliedTeethInCord[index], true))
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            CorrectTilt(m_IDsOfFTPsInCord, false, false, false);
            return true;
        }

        /// <summary>
        /// Scales the acting tooth along all axes in its own frame. A free tooth then re-contacts
        /// its block; a fixed tooth re-contacts the blocks on each side. Contact failures here do
        /// not change the return value.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ScaleTeethInAllDirections(Vec3 scaleVec)
        {
            if (!m_JawFTPsInCord[m_actingID].IsFixed)
            {
                FeatureToothPart jawFtPsInCord = m_JawFTPsInCord[m_actingID];
                Vec3 axisMesialInChain = jawFtPsInCord.AxisMesialInChain;
                axisMesialInChain.Normalize();
                Vec3 axisOcclusalInChain = jawFtPsInCord.AxisOcclusalInChain;
                axisOcclusalInChain.Normalize();
                Vec3 axisBuccalFirstDraft = jawFtPsInCord.BaseToothPart.Tooth.CalculateAxisBuccal(axisMesialInChain, axisOcclusalInChain);
                Vec3 axisMesial = axisBuccalFirstDraft.Cross(axisOcclusalInChain);
                axisMesial.Normalize();
                Vec3 controlPoint = m_ControlSplineCenter.GetControlPoint(m_actingID);
                Matrix4 matrix = Matrix4.TransformationToCoordinateSystem(axisMesial, axisBuccalFirstDraft, axisOcclusalInChain, controlPoint);
                Matrix4 toGlobal = matrix;
                Matrix4 to = Matrix4.Scaling(scaleVec);
                Matrix4 m = matrix.Inverse() * to * toGlobal;
                jawFtPsInCord.TransformFeatureToothPart(m);
                // As in ScaleTeethInOneDirectionOnly, without contact keeping the emptiness test
                // reads the block left by the last operation.
                if (m_KeepChainTeethInContact)
                {
                    m_freeTPsBlock = GetIDsOfMixedTeethInABlock(m_actingID, true);
                }
                List<int> freeTpsBlock = m_freeTPsBlock;
                if (freeTpsBlock == null || freeTpsBlock.Count == 0)
                {
                    GC.KeepAlive(this);
                    return false;
                }
                // One full scaling pass, then contact with scaling allowed; on failure one
                // main-direction scaling pass and another contact try, whose result is not
                // checked.
                if (m_KeepChainTeethInContact)
                {
                    // Scaling here is uniform because InMainDirectionOnly is false, so the factor
                    // applies along all three axes.
                    ApplyScalingBeforeContact(m_freeTPsBlock, false, true);
                    if (!BringTeethInAGivenBlockInContact(m_freeTPsBlock, true))
                    {
                        ApplyScalingBeforeContact(m_freeTPsBlock, true, true);
                        BringTeethInAGivenBlockInContact(m_freeTPsBlock, true);
                    }
                }
            }
            else
            {
                // Fixed acting tooth: only it is scaled by scaleVec, and the neighbours are only
                // rescaled for contact.
                FeatureToothPart jawFtPsInCord = m_JawFTPsInCord[m_actingID];
                Vec3 axisMesialInChain = jawFtPsInCord.AxisMesialInChain;
                axisMesialInChain.Normalize();
                Vec3 axisOcclusalInChain = jawFtPsInCord.AxisOcclusalInChain;
                axisOcclusalInChain.Normalize();
                Vec3 axisBuccalFirstDraft = jawFtPsInCord.BaseToothPart.Tooth.CalculateAxisBuccal(axisMesialInChain, axisOcclusalInChain);
                Vec3 axisMesial = axisBuccalFirstDraft.Cross(axisOcclusalInChain);
                axisMesial.Normalize();
                Vec3 controlPoint = m_ControlSplineCenter.GetControlPoint(m_actingID);
                Matrix4 matrix = Matrix4.TransformationToCoordinateSystem(axisMesial, axisBuccalFirstDraft, axisOcclusalInChain, controlPoint);
                Matrix4 toGlobal = matrix;
                Matrix4 to = Matrix4.Scaling(scaleVec);
                Matrix4 m = matrix.Inverse() * to * toGlobal;
                jawFtPsInCord.TransformFeatureToothPart(m);
                List<List<int>> colliedTeethInCord = GetBlocksOfMixedTeethInCord(m_actingID);
                int index = 0;
                if (0 < colliedTeethInCord.Count)
                {
                    do
                    {
                        // Each side block gets a single main-direction scaling pass and one
                        // contact attempt, whose result is ignored.
                        if (m_KeepChainTeethInContact)
                        {
                            ApplyScalingBeforeContact(colliedTeethInCord[index], true, true);
                            BringTeethInAGivenBlockInContact(colliedTeethInCord[index], true);
                        }
                        ++index;
                    }
                    while (index < colliedTeethInCord.Count);
                }
            }
            CorrectTilt(m_IDsOfFTPsInCord, false, false, false);
            return true;
        }

        /// <summary>
        /// Reports whether scaleVec changes only the mesial (x) axis: y and z must match within
        /// 1e-4 and x must differ from y by more than that. For example, (1.2, 1.00005, 1) gives
        /// true, and (1, 1, 1) gives false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool MesialOrDistalScaling(Vec3 scaleVec)
        {
            // Equality is tested with a tolerance of 1e-4 on each side instead of an exact
            // compare, so small float noise still counts as equal.
            bool sameYAndZ = scaleVec.y - scaleVec.z >= -1.0 / 10000.0 && scaleVec.y - scaleVec.z <= 1.0 / 10000.0;
            if (sameYAndZ)
            {
                bool sameXAndY = scaleVec.x - scaleVec.y >= -1.0 / 10000.0 && scaleVec.x - scaleVec.y <= 1.0 / 10000.0;
                if (!sameXAndY)
                {
                    GC.KeepAlive(this);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Moves every tooth to its reference matrix, resyncs the control geometry, and then
        /// returns fixed teeth and the cord ends to their pre-reset world poses, bending the free
        /// interior teeth along a control mesh deformed for those pinned poses.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ResetCord(List<Matrix4> refMat, [MarshalAs(UnmanagedType.U1)] bool applyScaling)
        {
            if (refMat != null)
            {
                SplineCurveDrawingInterface controlSplineCenter = m_ControlSplineCenter;
                if (controlSplineCenter != null && m_JawFTPsInCord != null)
                {
                    // The reference list must match both the control point count and the tooth
                    // count; a mismatch returns false before anything moves.
                    if (refMat.Count != controlSplineCenter.ControlPointCount)
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                    if (refMat.Count != m_JawFTPsInCord.Count)
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                    if (m_IDsOfFTPsInCord == null)
                    {
                        return false;
                    }
                    // Records whether any tooth is fixed; only then is the control mesh deformed
                    // for pinned teeth.
                    bool fixedTeethAreTakenReferenceTransformation = false;
                    List<Matrix4> toGlobalMatrices = new List<Matrix4>();
                    int index1 = 0;
                    if (0 < m_JawFTPsInCord.Count)
                    {
                        do
                        {
                            // Each tooth's current world matrix is saved first, then undone and
                            // replaced by its reference matrix.
                            FeatureToothPart jawFtPsInCord = m_JawFTPsInCord[index1];
                            ToothPart baseToothPart = jawFtPsInCord.BaseToothPart;
                            Matrix4 matrix4 = baseToothPart.MatrixToWorld;
                            toGlobalMatrices.Add(matrix4);
                            Matrix4 toGlobal = baseToothPart.MatrixToWorld;
                            Matrix4 matrix1_1 = toGlobal.Inverse();
                            jawFtPsInCord.TransformFeatureToothPart(matrix1_1);
                            Matrix4 matrix1_2 = refMat[index1];
                            jawFtPsInCord.TransformFeatureToothPart(matrix1_2);
                            if (jawFtPsInCord.IsFixed)
                                fixedTeethAreTakenReferenceTransformation = true;
                            ++index1;
                        }
                        while (index1 < m_JawFTPsInCord.Count);
                    }
                    // The control geometry is rebuilt from the reference poses, and after contact
                    // and tilt this becomes the new start configuration.
                    UpdateControlSplinesFromFTPs();
                    UpdateControlMeshFromControlSplines();
                    UpdateControlSplinesFromControlMesh();
                    if (m_KeepChainTeethInContact)
                    {
                        BringTeethInCordInContact(false, applyScaling);
                    }
                    CorrectTilt(m_IDsOfFTPsInCord, false, false, false);
                    // Saving here makes later start-to-current transforms measure from the
                    // reference configuration.
                    SaveStartConfiguration();
                    // World matrices right after the save; nothing moves between here and the loop
                    // below, so an interior free tooth's pair gives the identity.
                    List<Matrix4> deformationMatrices = new List<Matrix4>();
                    int index2 = 0;
                    if (0 < m_JawFTPsInCord.Count)
                    {
                        do
                        {
                            Matrix4 toWorld = m_JawFTPsInCord[index2].BaseToothPart.MatrixToWorld;
                            deformationMatrices.Add(toWorld);
                            ++index2;
                        }
                        while (index2 < m_JawFTPsInCord.Count);
                    }
                    // For each tooth, the change from its current world matrix to a target: the
                    // saved pre-reset pose for fixed teeth and the two cord ends, and the current
                    // pose (identity change) for free interior teeth.
                    List<Matrix4> transformationMatrices = new List<Matrix4>();
                    int index3 = 0;
                    if (0 < m_JawFTPsInCord.Count)
                    {
                        do
                        {
                            if (m_JawFTPsInCord[index3].IsFixed)
                            {
                                Matrix4 m1 = toGlobalMatrices[index3];
                                Matrix4 matrix4_1_1 = m_JawFTPsInCord[index3].BaseToothPart.MatrixToWorld;
                                Matrix4 toLocal = matrix4_1_1.Inverse();
                                Matrix4 matrix = toLocal * m1;
                                transformationMatrices.Add(matrix);
                            }
                            else if (index3 != 0 && index3 != m_JawFTPsInCord.Count - 1)
                            {
                                // deformationMatrices[index3] and the current MatrixToWorld are
                                // the same matrix here, so the product is the identity.
                                Matrix4 m1 = deformationMatrices[index3];
                                Matrix4 matrix4_1 = m_JawFTPsInCord[index3].BaseToothPart.MatrixToWorld;
                                Matrix4 toLocal = matrix4_1.Inverse();
                                Matrix4 matrix2 = toLocal * m1;
                                transformationMatrices.Add(matrix2);
                            }
                            else
                            {
                                // The first and last tooth are treated like pinned ones and target
                                // their pre-reset pose even when not fixed.
                                Matrix4 m = toGlobalMatrices[index3];
                                Matrix4 matrix4_2 = m_JawFTPsInCord[index3].BaseToothPart.MatrixToWorld;
                                Matrix4 toLocal1 = matrix4_2.Inverse();
                                Matrix4 matrix1 = toLocal1 * m;
                                transformationMatrices.Add(matrix1);
                            }
                            ++index3;
                        }
                        while (index3 < m_JawFTPsInCord.Count);
                    }
                    // Without any fixed tooth the mesh is not deformed, and the free teeth's
                    // start-to-current transforms come from the undeformed state.
                    if (fixedTeethAreTakenReferenceTransformation)
                    {
                        DeformControlMeshForPinnedTeeth(transformationMatrices, true, true);
                    }
                    CorrectTilt(m_IDsOfFTPsInCord, false, false, false);
                    // Computed after the mesh deformation and tilt pass, so it carries the free
                    // teeth along the bent cord.
                    List<Matrix4> fromCurrentToNewMatrices = ComputeTransformationFromStartToCurrentState();
                    int index4 = 0;
                    if (0 < m_JawFTPsInCord.Count)
                    {
                        do
                        {
                            // Fixed teeth jump back to their saved poses; every other tooth,
                            // including free cord ends, follows the mesh deformation.
                            if (m_JawFTPsInCord[index4].IsFixed)
                            {
                                FeatureToothPart jawFtPsInCord = m_JawFTPsInCord[index4];
                                Matrix4 m = transformationMatrices[index4];
                                jawFtPsInCord.TransformFeatureToothPart(m);
                            }
                            else
                            {
                                FeatureToothPart jawFtPsInCord = m_JawFTPsInCord[index4];
                                Matrix4 m = fromCurrentToNewMatrices[index4];
                                jawFtPsInCord.TransformFeatureToothPart(m);
                            }
                            ++index4;
                        }
                        while (index4 < m_JawFTPsInCord.Count);
                    }
                    CorrectTilt(m_IDsOfFTPsInCord, false, false, false);
                    // Each block is scaled twice with uniform factors; the second pass starts from
                    // the first pass's result.
                    if (applyScaling)
                    {
                        List<List<int>> colliedTeethInCord = GetBlocksOfMixedTeethInCord();
                        int index6 = 0;
                        if (0 < colliedTeethInCord.Count)
                        {
                            do
                            {
                                ApplyScalingBeforeContact(colliedTeethInCord[index6], false, true);
                                ApplyScalingBeforeContact(colliedTeethInCord[index6], false, true);
                                ++index6;
                            }
                            while (index6 < colliedTeethInCord.Count);
                        }
                    }
                    CorrectTilt(m_IDsOfFTPsInCord, false, false, false);
                    // A failed contact shows a notification, but the method still returns true.
                    if (m_KeepChainTeethInContact && !BringTeethInCordInContact(true, applyScaling))
                    {
                        DentalGUIHelper.SolverenNotification.Show("JawModelingProcessor.KeepChainTeethInContact.Text", "JawModelingProcessor.KeepChainTeethInContact.Title", true);
                    }
                    CorrectTilt(m_IDsOfFTPsInCord, false, false, false);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Like ResetCord but without the reference step: the control geometry is rebuilt from the
        /// teeth as they are, and fixed teeth and cord ends move to the given configuration while
        /// the free interior teeth follow the deformed mesh.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Cord_ResetToCurrentAndKeepPinned_MovePinned(List<Matrix4> toResetConfiguration, [MarshalAs(UnmanagedType.U1)] bool applyScaling)
        {
            List<FeatureToothPart> jawFtPsInCord1 = m_JawFTPsInCord;
            if (jawFtPsInCord1 != null && m_IDsOfFTPsInCord != null)
            {
                // The configuration must have one matrix per tooth, otherwise false is returned
                // and nothing moves.
                if (toResetConfiguration != null && toResetConfiguration.Count == jawFtPsInCord1.Count)
                {
                    // The scan stops at the first fixed tooth found.
                    bool anyToothFixed = false;
                    int index1 = 0;
                    while (index1 < m_JawFTPsInCord.Count)
                    {
                        if (m_JawFTPsInCord[index1].IsFixed)
                        {
                            anyToothFixed = true;
                            break;
                        }
                        ++index1;
                    }
                    // With no fixed tooth there is nothing to pin; true is returned with the cord
                    // unchanged.
                    if (anyToothFixed)
                    {
                        // The geometry is resynced to the current teeth, then contact and tilt are
                        // settled and the result saved as the start state.
                        UpdateControlSplinesFromFTPs();
                        UpdateControlMeshFromControlSplines();
                        UpdateControlSplinesFromControlMesh();
                        if (m_KeepChainTeethInContact)
                        {
                            BringTeethInCordInContact(false, applyScaling);
                        }
                        CorrectTilt(m_IDsOfFTPsInCord, false, false, false);
                        SaveStartConfiguration();
                        List<Matrix4> deformationMatrices = new List<Matrix4>();
                        int index2 = 0;
                        if (0 < m_JawFTPsInCord.Count)
                        {
                            do
                            {
                                Matrix4 toWorld = m_JawFTPsInCord[index2].BaseToothPart.MatrixToWorld;
                                deformationMatrices.Add(toWorld);
                                ++index2;
                            }
                            while (index2 < m_JawFTPsInCord.Count);
                        }
                        // Targets are taken from toResetConfiguration for fixed teeth and both
                        // cord ends; free interior teeth get an identity change, as in ResetCord.
                        List<Matrix4> transformationMatrices = new List<Matrix4>();
                        int index3 = 0;
                        if (0 < m_JawFTPsInCord.Count)
                        {
                            do
                            {
                                if (m_JawFTPsInCord[index3].IsFixed)
                                {
                                    // The matrix maps the tooth from its current world pose to the
                                    // configured pose, in the same product order as in ResetCord.
                                    Matrix4 m1 = toResetConfiguration[index3];
                                    Matrix4 toWorld = m_JawFTPsInCord[index3].BaseToothPart.MatrixToWorld;
                                    Matrix4 matrix1 = toWorld.Inverse();
                                    Matrix4 matrix2 = matrix1 * m1;
                                    transformationMatrices.Add(matrix2);
                                }
                                else if (index3 != 0 && index3 != m_JawFTPsInCord.Count - 1)
                                {
                                    Matrix4 m1 = deformationMatrices[index3];
                                    Matrix4 toWorld = m_JawFTPsInCord[index3].BaseToothPart.MatrixToWorld;
                                    Matrix4 matrix1 = toWorld.Inverse();
                                    Matrix4 matrix2 = matrix1 * m1;
                                    transformationMatrices.Add(matrix2);
                                }
                                else
                                {
                                    Matrix4 m = toResetConfiguration[index3];
                                    Matrix4 toWorld1 = m_JawFTPsInCord[index3].BaseToothPart.MatrixToWorld;
                                    Matrix4 matrix1_1 = toWorld1.Inverse();
                                    Matrix4 matrix1_2 = matrix1_1 * m;
                                    transformationMatrices.Add(matrix1_2);
                                }
                                ++index3;
                            }
                            while (index3 < m_JawFTPsInCord.Count);
                        }
                        // Unlike ResetCord, the deformation runs unconditionally, since reaching
                        // this point means at least one tooth is fixed.
                        DeformControlMeshForPinnedTeeth(transformationMatrices, true, true);
                        CorrectTilt(m_IDsOfFTPsInCord, false, false, false);
                        List<Matrix4> fromCurrentToNewMatrices = ComputeTransformationFromStartToCurrentState();
                        int index4 = 0;
                        if (0 < m_JawFTPsInCord.Count)
                        {
                            do
                            {
                                if (m_JawFTPsInCord[index4].IsFixed)
                                {
                                    FeatureToothPart jawFtPsInCord2 = m_JawFTPsInCord[index4];
                                    Matrix4 m = transformationMatrices[index4];
                                    jawFtPsInCord2.TransformFeatureToothPart(m);
                                }
                                else
                                {
                                    FeatureToothPart jawFtPsInCord2 = m_JawFTPsInCord[index4];
                                    Matrix4 m = fromCurrentToNewMatrices[index4];
                                    jawFtPsInCord2.TransformFeatureToothPart(m);
                                }
                                ++index4;
                            }
                            while (index4 < m_JawFTPsInCord.Count);
                        }
                        CorrectTilt(m_IDsOfFTPsInCord, false, false, false);
                        if (applyScaling)
                        {
                            List<List<int>> colliedTeethInCord = GetBlocksOfMixedTeethInCord();
                            int index6 = 0;
                            if (0 < colliedTeethInCord.Count)
                            {
                                do
                                {
                                    ApplyScalingBeforeContact(colliedTeethInCord[index6], false, true);
                                    ApplyScalingBeforeContact(colliedTeethInCord[index6], false, true);
                                    ++index6;
                                }
                                while (index6 < colliedTeethInCord.Count);
                            }
                        }
                        CorrectTilt(m_IDsOfFTPsInCord, false, false, false);
                        if (m_KeepChainTeethInContact && !BringTeethInCordInContact(true, applyScaling))
                        {
                            DentalGUIHelper.SolverenNotification.Show("JawModelingProcessor.KeepChainTeethInContact.Text", "JawModelingProcessor.KeepChainTeethInContact.Title", true);
                        }
                        CorrectTilt(m_IDsOfFTPsInCord, false, false, false);
                        return true;
                    }
                    // No fixed tooth counts as success; only null input or a count mismatch
                    // returns false.
                    GC.KeepAlive(this);
                    return true;
                }
                GC.KeepAlive(this);
                return false;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Puts each tooth's world matrix to the matrix stored under
        /// "ChainMode_RefConfig_ResetToCurrentAndKeepPinned", or to the identity when that entry is
        /// missing.
        /// </summary>
        public void Cord_ResetToCurrentAndKeepPinned_ResetToReference()
        {
            List<FeatureToothPart> jawFtPsInCord = m_JawFTPsInCord;
            if (jawFtPsInCord != null && m_IDsOfFTPsInCord != null)
            {
                foreach (FeatureToothPart featureToothPart in jawFtPsInCord)
                {
                    ToothPart baseToothPart = featureToothPart.BaseToothPart;
                    Matrix4 toWorld1 = featureToothPart.BaseToothPart.MatrixToWorld;
                    Matrix4 matrix1 = toWorld1.Inverse();
                    // A matrix times its own inverse, so the world matrix becomes the identity
                    // within rounding before the stored matrix is applied.
                    Matrix4 matrix2_1 = baseToothPart.MatrixToWorld * matrix1;
                    baseToothPart.MatrixToWorld = matrix2_1;
                    // A missing entry gives a null Matrix4?, which GetValueOrDefault turns into
                    // the identity, so such a tooth ends at the identity pose.
                    Matrix4? meshDataMatrix4 = featureToothPart.BaseToothPart.GetMeshData_Matrix4("ChainMode_RefConfig_ResetToCurrentAndKeepPinned");
                    Matrix4 matrix4_1 = meshDataMatrix4.GetValueOrDefault(Matrix4.Identity);
                    ToothPart toothPart = featureToothPart.BaseToothPart;
                    Matrix4 toWorld2 = toothPart.MatrixToWorld;
                    // The product is the stored matrix, since the left factor was just set to the
                    // identity.
                    Matrix4 matrix4_2 = toWorld2 * matrix4_1;
                    toothPart.MatrixToWorld = matrix4_2;
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Tries to bring every block of the cord into contact and returns whether all of them
        /// succeeded. A failing block does not stop the loop, and a cord of fewer than two teeth
        /// returns true at once.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool BringTeethInCordInContact([MarshalAs(UnmanagedType.U1)] bool usePinningInfo, [MarshalAs(UnmanagedType.U1)] bool teethScalable)
        {
            List<FeatureToothPart> jawFtPsInCord = m_JawFTPsInCord;
            // With zero or one tooth there is no pair to put in contact, so true is returned.
            if (jawFtPsInCord != null && jawFtPsInCord.Count >= 2)
            {
                bool allBlocksInContact = true;
                List<List<int>> blocksOfMixedTeethInCord = GetBlocksOfMixedTeethInCord();
                int index = 0;
                if (0 < blocksOfMixedTeethInCord.Count)
                {
                    do
                    {
                        // With KeepChainTeethInContact off, no contact is attempted, and the
                        // method returns true after the tilt pass.
                        if (m_KeepChainTeethInContact && !BringTeethInAGivenBlockInContact(blocksOfMixedTeethInCord[index], teethScalable))
                        {
                            if (teethScalable)
                            {
                                ApplyScalingBeforeContact(blocksOfMixedTeethInCord[index], false, true);
                            }
                            // Second attempt after an optional uniform scaling pass; only its
                            // failure clears the result.
                            if (!BringTeethInAGivenBlockInContact(blocksOfMixedTeethInCord[index], teethScalable))
                            {
                                allBlocksInContact = false;
                            }
                        }
                        ++index;
                    }
                    while (index < blocksOfMixedTeethInCord.Count);
                }
                CorrectTilt(m_IDsOfFTPsInCord, false, false, false);
                return allBlocksInContact;
            }
            else
            {
                GC.KeepAlive(this);
                return true;
            }
        }

        /// <summary>
        /// Builds a bitmask with one bit per block position, set when that tooth is fixed or marked
        /// as kept fixed for undo. For example, block [3,4,5] with teeth 3 and 5 fixed gives bits 0
        /// and 2, i.e. 5.
        /// </summary>
        public uint GetMaskAccordingToBlockPinningInfo(List<int> blockToConsider)
        {
            if (blockToConsider != null && m_JawFTPsInCord != null)
            {
                uint fixedEntriesMask = 0U;
                int index = 0;
                if (0 < blockToConsider.Count)
                {
                    do
                    {
                        List<FeatureToothPart> jawFtPsInCord1 = m_JawFTPsInCord;
                        // IDs beyond the cord are skipped and leave their bit clear.
                        if (blockToConsider[index] < jawFtPsInCord1.Count)
                        {
                            List<FeatureToothPart> jawFtPsInCord2 = m_JawFTPsInCord;
                            int index1 = blockToConsider[index];
                            FeatureToothPart jawFtPsIn = jawFtPsInCord2[index1];
                            if (jawFtPsIn.IsFixed || jawFtPsIn.KeepPartFixedBecauseUserWentBackInTimeForUndo)
                            {
                                // The bit index is the position within the block, not the tooth
                                // ID.
                                fixedEntriesMask = fixedEntriesMask | 1U << index;
                            }
                        }
                        ++index;
                    }
                    while (index < blockToConsider.Count);
                }
                GC.KeepAlive(this);
                return fixedEntriesMask;
            }
            else
            {
                return 0U;
            }
        }

        /// <summary>
        /// Returns true, meaning "refuse the move", when the acting tooth's moved reference centre
        /// would be farther from its centre control point than its bounding-box diagonal times a
        /// configured factor. Missing state also returns true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool CheckIfToothPartTooFarFromReferenceCordCenter()
        {
            // A negative acting ID, for example after ActionInfo with a tooth outside the cord, is
            // refused without touching the list.
            int actingId = m_actingID;
            if (actingId < 0)
            {
                return true;
            }
            List<FeatureToothPart> jawFtPsInCord = m_JawFTPsInCord;
            if (jawFtPsInCord != null && m_ControlSplineCenter != null)
            {
                OBox3 boundingBoxO = jawFtPsInCord[actingId].BaseToothPart.BoundingBoxO;
                // Limit example: a diagonal of 10 and a factor of 1.5 give max 15, so a distance
                // of 16 is refused.
                double diagonalLength = boundingBoxO.DiagonalLength;
                double outerBoundLimitFactor = DentalData.Config.ApplicationSettings.ChainFreeModeToothOuterBoundLimitFactor;
                double max = diagonalLength * outerBoundLimitFactor;
                FeatureToothPart jawFtPsIn = m_JawFTPsInCord[m_actingID];
                if (jawFtPsIn == null)
                {
                    GC.KeepAlive(this);
                    return true;
                }
                // The reference centre is moved by the pending acting matrix, so the check looks
                // at the tooth's position after the move, not before.
                Vec3 referenceCenterInChain = jawFtPsIn.ComputeReferenceCenterInChain();
                Vec3 referenceCenterActual = m_actingMatrix.Mult(referenceCenterInChain);
                Vec3 controlPoint = m_ControlSplineCenter.GetControlPoint(m_actingID);
                Vec3 referenceCenter = referenceCenterActual - controlPoint;
                // Only the length of the offset matters, so the direction in which the tooth
                // leaves the cord makes no difference.
                if (referenceCenter.GetLength() > max)
                {
                    DentalGUIHelper.SolverenNotification.Show("TeethCord.CheckIfToothPartOutsideTheCord.Text", "TeethCord.CheckIfToothPartOutsideTheCord.Title", true);
                    GC.KeepAlive(this);
                    return true;
                }
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Scales the teeth of a block by the factor ComputeScalingFactorBeforeContact returns,
        /// each tooth in its own frame about its control point. A factor within 1e-8 of 1 changes
        /// nothing.
        /// </summary>
        public void ApplyScalingBeforeContact(List<int> block, [MarshalAs(UnmanagedType.U1)] bool InMainDirectionOnly, [MarshalAs(UnmanagedType.U1)] bool ignoreFixed)
        {
            if (block != null && m_JawFTPsInCord != null)
            {
                // The factor is computed once for the whole block, so all teeth in the block get
                // the same factor.
                double ifactor = ComputeScalingFactorBeforeContact(block, ignoreFixed);
                double factorDeviation = ifactor - 1.0;
                // Treats values such as 1.000000005 as one and skips the transforms.
                bool factorIsOne = factorDeviation >= -1E-08 && factorDeviation <= 1E-08;
                if (!factorIsOne)
                {
                    Vec3 scaling = new Vec3(ifactor, ifactor, ifactor);
                    // Main direction only scales the mesial axis; for example, a factor of 1.05
                    // gives (1.05, 1, 1) instead of (1.05, 1.05, 1.05).
                    if (InMainDirectionOnly)
                    {
                        Vec3 vec = new Vec3(ifactor, 1.0, 1.0);
                        scaling = vec;
                    }
                    int index1 = 0;
                    if (0 < block.Count)
                    {
                        do
                        {
                            // IDs outside the cord are skipped silently.
                            if (block[index1] < m_JawFTPsInCord.Count)
                            {
                                List<FeatureToothPart> jawFtPsInCord = m_JawFTPsInCord;
                                int index2 = block[index1];
                                FeatureToothPart jawFtPsIn = jawFtPsInCord[index2];
                                // Fixed teeth are skipped only when ignoreFixed is true; with
                                // false they are scaled too.
                                if (!jawFtPsIn.IsFixed || !ignoreFixed)
                                {
                                    Vec3 axisMesialInChain = jawFtPsIn.AxisMesialInChain;
                                    axisMesialInChain.Normalize();
                                    Vec3 axisOcclusalInChain = jawFtPsIn.AxisOcclusalInChain;
                                    axisOcclusalInChain.Normalize();
                                    Vec3 axisBuccalFirstDraft = jawFtPsIn.BaseToothPart.Tooth.CalculateAxisBuccal(axisMesialInChain, axisOcclusalInChain);
                                    Vec3 axisMesial = axisBuccalFirstDraft.Cross(axisOcclusalInChain);
                                    axisMesial.Normalize();
                                    Matrix4 matrix;
                                    // Without occlusal correction the frame origin is the tooth's
                                    // centre control point; with it,
                                    // GetOcclusallyCorrectedTransformation supplies the whole
                                    // matrix.
                                    if (!m_PerformOcclusalCorrection)
                                    {
                                        SplineCurveDrawingInterface controlSplineCenter = m_ControlSplineCenter;
                                        int index3 = block[index1];
                                        Vec3 controlPoint = controlSplineCenter.GetControlPoint(index3);
                                        Matrix4 toGlobal = Matrix4.TransformationToCoordinateSystem(axisMesial, axisBuccalFirstDraft, axisOcclusalInChain, controlPoint);
                                        Matrix4 matrix4 = toGlobal;
                                        Matrix4 to = Matrix4.Scaling(scaling);
                                        matrix = toGlobal.Inverse() * to * matrix4;
                                    }
                                    else
                                    {
                                        matrix = GetOcclusallyCorrectedTransformation(jawFtPsIn, axisMesial, axisBuccalFirstDraft, axisOcclusalInChain, scaling);
                                    }
                                    jawFtPsIn.TransformFeatureToothPart(matrix);
                                }
                            }
                            ++index1;
                        }
                        while (index1 < block.Count);
                    }
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Returns the sorted IDs of the unbroken run of free teeth containing startingAtID. It is
        /// empty for a fixed or out-of-range start. For example, with flags F f f F f and start 2,
        /// it gives [1,2].
        /// </summary>
        public List<int> GetIDsOfFreeTeethInABlock(int startingAtID)
        {
            List<int> intList = new List<int>();
            if (m_JawFTPsInCord != null && m_JawFTPsInCord.Count > 0)
            {
                if (startingAtID >= 0 && startingAtID < m_JawFTPsInCord.Count)
                {
                    // A fixed start tooth has no free run, so the list stays empty.
                    if (m_JawFTPsInCord[startingAtID].IsFixed)
                    {
                        GC.KeepAlive(this);
                        return intList;
                    }
                    intList.Add(startingAtID);
                    // Walks toward ID 0 until a fixed tooth or the start of the list.
                    int index1 = startingAtID - 1;
                    if (index1 >= 0)
                    {
                        while (!m_JawFTPsInCord[index1].IsFixed)
                        {
                            intList.Add(index1);
                            index1 += -1;
                            if (index1 < 0)
                                break;
                        }
                    }
                    // Walks toward the last ID until a fixed tooth or the end of the list.
                    int index2 = startingAtID + 1;
                    if (index2 < m_JawFTPsInCord.Count)
                    {
                        while (!m_JawFTPsInCord[index2].IsFixed)
                        {
                            intList.Add(index2);
                            ++index2;
                            if (index2 >= m_JawFTPsInCord.Count)
                                break;
                        }
                    }
                    // The walks add IDs in the order start, left, right, so sorting restores chain
                    // order.
                    intList.Sort();
                    GC.KeepAlive(this);
                    return intList;
                }
                else
                {
                    GC.KeepAlive(this);
                    return intList;
                }
            }
            else
            {
                GC.KeepAlive(this);
                return intList;
            }
        }

        /// <summary>
        /// For a free start it gives that tooth's free run; for a fixed start, the tooth itself
        /// plus the free runs right beside it. When asked, the result grows by one ID at each end
        /// unless already at the cord's end.
        /// </summary>
        public List<int> GetIDsOfMixedTeethInABlock(int startingAtID, [MarshalAs(UnmanagedType.U1)] bool includingPinnedStartOrEndTeeth)
        {
            List<int> intList = new List<int>();
            if (m_JawFTPsInCord != null && m_JawFTPsInCord.Count > 0)
            {
                if (startingAtID >= 0 && startingAtID < m_JawFTPsInCord.Count)
                {
                    // Example with flags F f f F f f F: start 1 gives [1,2], and with the flag set
                    // [0,1,2,3].
                    if (!m_JawFTPsInCord[startingAtID].IsFixed)
                    {
                        intList = GetIDsOfFreeTeethInABlock(startingAtID);
                    }
                    else
                    {
                        // Only the direct neighbours are checked; if a neighbour is fixed, that
                        // side adds nothing. For start 3 in F f f F f f F the runs [4,5] and [1,2]
                        // are joined with 3 into [1,2,3,4,5].
                        int nextFreeID = -1;
                        int previousFreeID = -1;
                        if (startingAtID != 0)
                        {
                            previousFreeID = !m_JawFTPsInCord[startingAtID - 1].IsFixed ? startingAtID - 1 : previousFreeID;
                        }
                        if (startingAtID != m_JawFTPsInCord.Count - 1)
                        {
                            nextFreeID = !m_JawFTPsInCord[startingAtID + 1].IsFixed ? startingAtID + 1 : nextFreeID;
                        }
                        List<int> intList1 = new List<int>();
                        List<int> collection1 = new List<int>();
                        if (nextFreeID != -1)
                        {
                            intList1 = GetIDsOfFreeTeethInABlock(nextFreeID);
                        }
                        if (previousFreeID != -1)
                        {
                            collection1 = GetIDsOfFreeTeethInABlock(previousFreeID);
                        }
                        intList.AddRange(intList1);
                        intList.AddRange(collection1);
                        intList.Add(startingAtID);
                        intList.Sort();
                    }
                    // Widening adds the pinned teeth at the ends of the run; with the example
                    // above and the flag set, [1..5] becomes [0..6].
                    if (includingPinnedStartOrEndTeeth && intList.Count > 0)
                    {
                        int firstID = intList[0];
                        if (firstID != 0)
                        {
                            intList.Insert(0, firstID - 1);
                        }
                        int lastID = intList[intList.Count - 1];
                        if (lastID != m_JawFTPsInCord.Count - 1)
                        {
                            intList.Add(lastID + 1);
                        }
                    }
                    GC.KeepAlive(this);
                    return intList;
                }
                else
                {
                    GC.KeepAlive(this);
                    return intList;
                }
            }
            else
            {
                GC.KeepAlive(this);
                return intList;
            }
        }

        /// <summary>
        /// Same walk as GetIDsOfFreeTeethInABlock but returns the tooth objects. They are not
        /// sorted: the start tooth first, then the teeth to its left going outward, then those to
        /// its right.
        /// </summary>
        public List<FeatureToothPart> GetFreeTeethInABlock(FeatureToothPart ftpToStartWith)
        {
            List<FeatureToothPart> blockOfFreeTeeth = new List<FeatureToothPart>();
            if (m_JawFTPsInCord != null && m_JawFTPsInCord.Count > 0)
            {
                if (!m_JawFTPsInCord.Contains(ftpToStartWith))
                {
                    GC.KeepAlive(this);
                    return blockOfFreeTeeth;
                }
                // Contains was checked above, so the index found here is valid.
                int index1 = m_JawFTPsInCord.IndexOf(ftpToStartWith);
                if (m_JawFTPsInCord[index1].IsFixed)
                {
                    GC.KeepAlive(this);
                    return blockOfFreeTeeth;
                }
                // For flags f f F and a start at ID 1, the result is teeth 1, 0 in that order.
                blockOfFreeTeeth.Add(ftpToStartWith);
                int index2 = index1 - 1;
                if (index2 >= 0)
                {
                    while (!m_JawFTPsInCord[index2].IsFixed)
                    {
                        List<FeatureToothPart> jawFtPsInCord = m_JawFTPsInCord;
                        blockOfFreeTeeth.Add(jawFtPsInCord[index2]);
                        index2 += -1;
                        if (index2 < 0)
                            break;
                    }
                }
                int nextIndex = index1 + 1;
                if (nextIndex < m_JawFTPsInCord.Count)
                {
                    while (!m_JawFTPsInCord[nextIndex].IsFixed)
                    {
                        List<FeatureToothPart> jawFtPsInCord = m_JawFTPsInCord;
                        blockOfFreeTeeth.Add(jawFtPsInCord[nextIndex]);
                        ++nextIndex;
                        if (nextIndex >= m_JawFTPsInCord.Count)
                            break;
                    }
                }
                GC.KeepAlive(this);
                return blockOfFreeTeeth;
            }
            else
            {
                GC.KeepAlive(this);
                return blockOfFreeTeeth;
            }
        }

        /// <summary>
        /// Returns the blocks that must be re-contacted around startingAtID: the single block of a
        /// free tooth, or for a fixed tooth one block per free neighbour. Each block includes its
        /// pinned end teeth.
        /// </summary>
        public List<List<int>> GetBlocksOfMixedTeethInCord(int startingAtID)
        {
            List<List<int>> intListList = new List<List<int>>();
            if (m_JawFTPsInCord.Count < 0)
            {
                GC.KeepAlive(this);
                return intListList;
            }
            // A free start yields exactly one block.
            if (!m_JawFTPsInCord[startingAtID].IsFixed)
            {
                intListList.Add(GetIDsOfMixedTeethInABlock(startingAtID, true));
                GC.KeepAlive(this);
                return intListList;
            }
            // The neighbour IDs are computed from m_actingID, and every caller in this class
            // passes m_actingID as startingAtID, so the two agree.
            int actingID = -1;
            int previousID = -1;
            if (startingAtID != 0 && !m_JawFTPsInCord[startingAtID - 1].IsFixed)
            {
                previousID = m_actingID - 1;
            }
            if (startingAtID != m_JawFTPsInCord.Count - 1 && !m_JawFTPsInCord[startingAtID + 1].IsFixed)
            {
                actingID = m_actingID + 1;
            }
            // A fixed tooth with fixed neighbours on both sides, or at a cord end next to a fixed
            // tooth, gives an empty list.
            if (previousID == -1 && actingID == -1)
                return intListList;
            if (previousID != -1)
            {
                intListList.Add(GetIDsOfMixedTeethInABlock(previousID, true));
            }
            if (actingID != -1)
            {
                intListList.Add(GetIDsOfMixedTeethInABlock(actingID, true));
            }
            GC.KeepAlive(this);
            return intListList;
        }

        /// <summary>
        /// Splits the whole cord into blocks that start and end at a fixed tooth or at a cord end,
        /// with adjacent blocks sharing their fixed boundary tooth. For example, flags F f f F F f
        /// give [[0,1,2,3],[4,5]].
        /// </summary>
        public List<List<int>> GetBlocksOfMixedTeethInCord()
        {
            List<List<int>> intListList = new List<List<int>>();
            List<FeatureToothPart> jawFtPsInCord1 = m_JawFTPsInCord;
            if (jawFtPsInCord1 != null && jawFtPsInCord1.Count >= 0)
            {
                int index1 = 0;
                if (0 < m_JawFTPsInCord.Count)
                {
                    do
                    {
                        // Each pass starts a candidate block at index1; it is kept only if it
                        // reaches a fixed tooth or the last tooth.
                        List<int> intList = new List<int>();
                        intList.Add(index1);
                        int index2 = index1 + 1;
                        while (index2 < m_JawFTPsInCord.Count)
                        {
                            bool fixedThis = m_JawFTPsInCord[index2 - 1].IsFixed;
                            intList.Add(index2);
                            FeatureToothPart jawFtPsIn = m_JawFTPsInCord[index2];
                            // Two adjacent fixed teeth form no block; the candidate is dropped and
                            // the scan restarts at the second fixed tooth.
                            if (fixedThis && jawFtPsIn.IsFixed)
                            {
                                index1 = index2 - 1;
                                break;
                            }
                            // The block closes on the fixed tooth that ends it, and the scan
                            // restarts there, so the next block begins with that same tooth.
                            if (jawFtPsIn.IsFixed || index2 == m_JawFTPsInCord.Count - 1)
                            {
                                intList.Sort();
                                intListList.Add(intList);
                                index1 = index2 - 1;
                                break;
                            }
                            ++index2;
                        }
                        // When index1 reaches the last tooth, the inner loop does not run and that
                        // single-tooth candidate is dropped.
                        ++index1;
                    }
                    while (index1 < m_JawFTPsInCord.Count);
                }
                GC.KeepAlive(this);
                return intListList;
            }
            else
            {
                GC.KeepAlive(this);
                return intListList;
            }
        }

        /// <summary>
        /// Writes through the pointers whether the block's first and last IDs are fixed teeth; an
        /// empty or null block writes false to both. Both pointers must be valid.
        /// </summary>
        public unsafe void CheckIfBlockLimitsAreFixed(List<int> block, bool* startFixed, bool* endFixed)
        {
            if (block != null && block.Count > 0)
            {
                List<FeatureToothPart> jawFtPsInCord1 = m_JawFTPsInCord;
                int index = block[0];
                *startFixed = jawFtPsInCord1[index].IsFixed;
                List<FeatureToothPart> jawFtPsInCord2 = m_JawFTPsInCord;
                int index1 = block[block.Count - 1];
                *endFixed = jawFtPsInCord2[index1].IsFixed;
            }
            else
            {
                *startFixed = false;
                *endFixed = false;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Looks for the nearest fixed tooth on each side: "right" searches lower IDs, "left"
        /// higher ones, with -10 meaning none found. For example, with fixed teeth 1 and 5 and
        /// active 3, it gives right 1 and left 5, and returns true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AnyRightOrLeftBound(int activeNumber, ref bool rightBound, ref int rightBoundID, ref bool leftBound, ref int leftBoundID)
        {
            rightBound = false;
            rightBoundID = -10;
            // For an interior tooth the search starts next to it, so the tooth never counts as its
            // own bound.
            if (activeNumber != 0)
            {
                for (int index = activeNumber - 1; index >= 0; index += -1)
                {
                    if (m_JawFTPsInCord[index].IsFixed)
                    {
                        rightBound = true;
                        rightBoundID = index;
                        break;
                    }
                }
            }
            else if (m_JawFTPsInCord[0].IsFixed)
            {
                // At ID 0 the tooth itself becomes the right bound if it is fixed.
                rightBound = true;
                rightBoundID = 0;
            }
            leftBound = false;
            leftBoundID = -10;
            // Symmetric to the right side: at the last ID the tooth itself is tested.
            if (activeNumber != m_JawFTPsInCord.Count - 1)
            {
                for (int index = activeNumber + 1; index <= m_JawFTPsInCord.Count - 1; ++index)
                {
                    if (m_JawFTPsInCord[index].IsFixed)
                    {
                        leftBound = true;
                        leftBoundID = index;
                        break;
                    }
                }
            }
            else
            {
                int index = m_JawFTPsInCord.Count - 1;
                if (m_JawFTPsInCord[index].IsFixed)
                {
                    leftBound = true;
                    leftBoundID = m_JawFTPsInCord.Count - 1;
                }
            }
            // False only when no fixed tooth was found on either side.
            if (!rightBound && !leftBound)
                return false;
            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// Applies the start-to-current transforms. When the flag is set, fixed teeth stay in place
        /// except the acting tooth; a count mismatch between transforms and teeth applies nothing.
        /// </summary>
        private void TransformTeethInCordFromStartToCurrentState([MarshalAs(UnmanagedType.U1)] bool ignorePinendButAcceptActing)
        {
            if (m_JawFTPsInCord != null)
            {
                List<Matrix4> fromCurrentToNewMatrices = ComputeTransformationFromStartToCurrentState();
                if (fromCurrentToNewMatrices != null && fromCurrentToNewMatrices.Count == m_JawFTPsInCord.Count)
                {
                    int index = 0;
                    if (0 < m_JawFTPsInCord.Count)
                    {
                        do
                        {
                            // With the flag false every tooth moves; with it true a fixed tooth
                            // moves only if it is the acting one.
                            if (!ignorePinendButAcceptActing || !m_JawFTPsInCord[index].IsFixed || index == m_actingID)
                            {
                                FeatureToothPart jawFtPsInCord = m_JawFTPsInCord[index];
                                Matrix4 m = fromCurrentToNewMatrices[index];
                                jawFtPsInCord.TransformFeatureToothPart(m);
                            }
                            ++index;
                        }
                        while (index < m_JawFTPsInCord.Count);
                    }
                    GC.KeepAlive(this);
                }
                else
                {
                    GC.KeepAlive(this);
                }
            }
        }

        /// <summary>
        /// Moves every tooth by its start-to-current transform; nothing happens if the transform
        /// count differs from the tooth count.
        /// </summary>
        public void TransformTeethInCordFromStartToCurrentState()
        {
            if (m_JawFTPsInCord != null)
            {
                List<Matrix4> fromCurrentToNewMatrices = ComputeTransformationFromStartToCurrentState();
                if (fromCurrentToNewMatrices.Count != m_JawFTPsInCord.Count)
                {
                    GC.KeepAlive(this);
                }
                else
                {
                    int index = 0;
                    if (0 < m_JawFTPsInCord.Count)
                    {
                        do
                        {
                            FeatureToothPart jawFtPsInCord = m_JawFTPsInCord[index];
                            Matrix4 m = fromCurrentToNewMatrices[index];
                            jawFtPsInCord.TransformFeatureToothPart(m);
                            ++index;
                        }
                        while (index < m_JawFTPsInCord.Count);
                    }
                    GC.KeepAlive(this);
                }
            }
        }

        /// <summary>
        /// Same as TransformTeethInCordFromStartToCurrentState but skips the teeth found in the
        /// given list.
        /// </summary>
        public void TransformTeethWhichAreNotInTheSymmetryFromStartToCurrentState(List<FeatureToothPart> teethInTheSymmetry)
        {
            if (teethInTheSymmetry != null && m_JawFTPsInCord != null)
            {
                List<Matrix4> fromCurrentToNewMatrices = ComputeTransformationFromStartToCurrentState();
                if (fromCurrentToNewMatrices.Count != m_JawFTPsInCord.Count)
                {
                    GC.KeepAlive(this);
                }
                else
                {
                    int index = 0;
                    if (0 < m_JawFTPsInCord.Count)
                    {
                        do
                        {
                            List<FeatureToothPart> jawFtPsInCord1 = m_JawFTPsInCord;
                            // Membership is tested with List.Contains, so teeth are matched by
                            // equality with the cord's own instances.
                            if (!teethInTheSymmetry.Contains(jawFtPsInCord1[index]))
                            {
                                FeatureToothPart jawFtPsInCord2 = m_JawFTPsInCord[index];
                                Matrix4 m = fromCurrentToNewMatrices[index];
                                jawFtPsInCord2.TransformFeatureToothPart(m);
                            }
                            ++index;
                        }
                        while (index < m_JawFTPsInCord.Count);
                    }
                    GC.KeepAlive(this);
                }
            }
        }

        /// <summary>
        /// Pinned-bow translation. Free movement is not supported and only shows a notification.
        /// Without scaling but with contact keeping, certain bound layouts are refused with a true
        /// result and no movement, before dispatching by the acting tooth's fixed state.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ReactToToothTranslationOnPinnedBow([MarshalAs(UnmanagedType.U1)] bool teethScalable)
        {
            // The message is shown and true is returned without moving anything, for an interior
            // tooth only.
            if (m_ToothMoveFreeInCord && m_actingID != 0 && m_actingID != m_JawFTPsInCord.Count - 1)
            {
                DentalGUIHelper.SolverenNotification.Show("No \"Move free\" with pinned tooth bow supported at the moment.", "Pinned tooth bow mode:", true);
                GC.KeepAlive(this);
                return true;
            }
            // These checks apply only when teeth cannot scale but must stay in contact.
            if (!teethScalable && m_KeepChainTeethInContact)
            {
                bool rightBound = false;
                bool leftBound = false;
                int rightBoundID = -10;
                int leftBoundID = -10;
                AnyRightOrLeftBound(m_actingID, ref rightBound, ref rightBoundID, ref leftBound, ref leftBoundID);
                // A free tooth goes ahead only when it is bounded on both sides or on neither;
                // one-sided bounds are refused.
                if (!m_JawFTPsInCord[m_actingID].IsFixed && rightBound != leftBound)
                {
                    GC.KeepAlive(this);
                    return true;
                }
                // A fixed tooth with fixed teeth in both directions is refused.
                if (m_JawFTPsInCord[m_actingID].IsFixed && rightBound && leftBound)
                {
                    GC.KeepAlive(this);
                    return true;
                }
                // A fixed interior tooth with any fixed tooth in one direction is refused. At a
                // cord end the tooth is its own bound and passes, e.g. a fixed ID 0 with no other
                // fixed tooth continues.
                if (m_JawFTPsInCord[m_actingID].IsFixed)
                {
                    if (rightBound && m_actingID != rightBoundID)
                        return true;
                    if (leftBound && m_actingID != leftBoundID)
                        return true;
                }
            }
            // The block is only checked for being non-empty here; the translate methods work out
            // their own blocks.
            List<int> inAblock = GetIDsOfMixedTeethInABlock(m_actingID, true);
            if (inAblock != null && inAblock.Count != 0)
            {
                if (m_JawFTPsInCord[m_actingID].IsFixed)
                {
                    GC.KeepAlive(this);
                    return TranslateRedToothOnPinnedBow(teethScalable, m_KeepChainTeethInContact);
                }
                else
                {
                    return TranslateGreenToothOnPinnedBow(teethScalable, m_KeepChainTeethInContact);
                }
            }
            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Pinned-bow rotation. Free movement is refused with a notification and false. Without
        /// scaling but with contact keeping, a free tooth bounded on both sides, or a fixed tooth
        /// with another fixed tooth on either side, is refused with true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ReactToToothRotationOnPinnedBow([MarshalAs(UnmanagedType.U1)] bool teethScalable, [MarshalAs(UnmanagedType.U1)] bool allowRotationOnActingTooth)
        {
            // Unlike translation, this check covers end teeth too and returns false.
            if (m_ToothMoveFreeInCord)
            {
                DentalGUIHelper.SolverenNotification.Show("No \"Move free\" with pinned tooth bow supported at the moment.", "Pinned tooth bow mode:", true);
                GC.KeepAlive(this);
                return false;
            }
            if (!teethScalable && m_KeepChainTeethInContact)
            {
                bool rightBound = false;
                bool leftBound = false;
                int rightBoundID = -10;
                int leftBoundID = -10;
                AnyRightOrLeftBound(m_actingID, ref rightBound, ref rightBoundID, ref leftBound, ref leftBoundID);
                // Unlike translation, a free tooth with a bound on only one side may rotate.
                if (!m_JawFTPsInCord[m_actingID].IsFixed && rightBound && leftBound)
                {
                    GC.KeepAlive(this);
                    return true;
                }
                if (m_JawFTPsInCord[m_actingID].IsFixed)
                {
                    if (rightBound && m_actingID != rightBoundID)
                        return true;
                    if (leftBound && m_actingID != leftBoundID)
                        return true;
                }
            }
            List<int> inAblock = GetIDsOfMixedTeethInABlock(m_actingID, true);
            if (inAblock != null && inAblock.Count != 0)
            {
                if (!m_JawFTPsInCord[m_actingID].IsFixed)
                {
                    GC.KeepAlive(this);
                    return RotateGreenToothOnPinnedBow(teethScalable, allowRotationOnActingTooth);
                }
                else
                {
                    return RotateRedToothOnPinnedBow(teethScalable, allowRotationOnActingTooth);
                }
            }
            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Extracts the scale from the acting matrix expressed in the acting tooth's frame and
        /// passes it to the one-direction or all-direction pinned-bow scaling.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ReactToToothScalingOnPinnedBow([MarshalAs(UnmanagedType.U1)] bool onlyInMainDirection)
        {
            FeatureToothPart jawFtPsInCord = m_JawFTPsInCord[m_actingID];
            Vec3 axisMesialInChain = jawFtPsInCord.AxisMesialInChain;
            axisMesialInChain.Normalize();
            Vec3 axisOcclusalInChain = jawFtPsInCord.AxisOcclusalInChain;
            axisOcclusalInChain.Normalize();
            Vec3 axisBuccalFirstDraft = jawFtPsInCord.BaseToothPart.Tooth.CalculateAxisBuccal(axisMesialInChain, axisOcclusalInChain);
            Vec3 axisMesial = axisBuccalFirstDraft.Cross(axisOcclusalInChain);
            axisMesial.Normalize();
            Vec3 translate1 = default(Vec3);
            Vec3 scale = default(Vec3);
            Matrix4 rotate = default(Matrix4);
            Matrix4 shear = default(Matrix4);
            // The frame here has no origin, and the acting matrix is composed with it so that the
            // decomposed scale is expressed along the tooth's mesial, buccal and occlusal axes.
            Matrix4 toGlobal = Matrix4.TransformationToCoordinateSystem(axisMesial, axisBuccalFirstDraft, axisOcclusalInChain) * m_actingMatrix;
            // Only the scale part is used afterwards; translation, rotation and shear are
            // discarded.
            toGlobal.GetTransform(ref translate1, ref rotate, ref scale, ref shear);
            if (m_ToothMoveFreeInCord)
            {
                DentalGUIHelper.SolverenNotification.Show("No \"Move free\" with pinned tooth bow supported at the moment.", "Pinned tooth bow mode:", true);
                GC.KeepAlive(this);
                return false;
            }
            // The free-movement refusal runs after the decomposition, so the frame is built even
            // for a refused call.
            if (onlyInMainDirection)
            {
                return ScaleTeethInOneDirectionOnlyOnPinnedBow(scale);
            }
            return ScaleTeethInAllDirectionsOnPinnedBow(scale);
        }

        /// <summary>
        /// True when the block around the tooth, including its pinned ends, holds exactly two teeth
        /// whose ToothNumber ends in 1. For example, a block with numbers 12, 11, 21, 22 gives
        /// true; 11, 12, 13 gives false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool BelongsToFrontBlock(FeatureToothPart refFTP)
        {
            if (refFTP != null)
            {
                List<FeatureToothPart> jawFtPsInCord = m_JawFTPsInCord;
                if (jawFtPsInCord != null)
                {
                    if (!jawFtPsInCord.Contains(refFTP))
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                    List<FeatureToothPart> jawFtPsInCord1 = m_JawFTPsInCord;
                    List<int> mixedTeethInAblock = GetIDsOfMixedTeethInABlock(jawFtPsInCord1.IndexOf(refFTP), true);
                    int frontTeethInBlockCount = 0;
                    int index = 0;
                    if (0 < mixedTeethInAblock.Count)
                    {
                        do
                        {
                            List<FeatureToothPart> jawFtPsInCord2 = m_JawFTPsInCord;
                            int index1 = mixedTeethInAblock[index];
                            FeatureToothPart jawFtPsIn = jawFtPsInCord2[index1];
                            // The last decimal digit of the tooth number is compared, so 11, 21,
                            // 31 and 41 all count.
                            if (jawFtPsIn.BaseToothPart.Tooth.ToothNumber % 10 == 1)
                            {
                                ++frontTeethInBlockCount;
                            }
                            ++index;
                        }
                        while (index < mixedTeethInAblock.Count);
                        // Exactly two matches are required; one or three give false.
                        if (frontTeethInBlockCount == 2)
                        {
                            GC.KeepAlive(this);
                            return true;
                        }
                    }
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns one scaling matrix per block entry, in block order, each built in that tooth's
        /// own frame about its centre control point. Every ID must be a valid tooth and control
        /// point index.
        /// </summary>
        private List<Matrix4> ComputeScalingTransformation(List<int> block, Vec3 scaleVec)
        {
            List<Matrix4> matrix4List = new List<Matrix4>();
            int index1 = 0;
            if (0 < block.Count)
            {
                do
                {
                    List<FeatureToothPart> jawFtPsInCord = m_JawFTPsInCord;
                    int index2 = block[index1];
                    FeatureToothPart jawFtPsIn = jawFtPsInCord[index2];
                    Vec3 axisMesialInChain = jawFtPsIn.AxisMesialInChain;
                    axisMesialInChain.Normalize();
                    Vec3 axisOcclusalInChain = jawFtPsIn.AxisOcclusalInChain;
                    axisOcclusalInChain.Normalize();
                    Vec3 axisBuccalFirstDraft = jawFtPsIn.BaseToothPart.Tooth.CalculateAxisBuccal(axisMesialInChain, axisOcclusalInChain);
                    Vec3 axisMesial = axisBuccalFirstDraft.Cross(axisOcclusalInChain);
                    axisMesial.Normalize();
                    SplineCurveDrawingInterface controlSplineCenter = m_ControlSplineCenter;
                    int index3 = block[index1];
                    Vec3 controlPoint = controlSplineCenter.GetControlPoint(index3);
                    Matrix4 matrix = Matrix4.TransformationToCoordinateSystem(axisMesial, axisBuccalFirstDraft, axisOcclusalInChain, controlPoint);
                    Matrix4 toGlobal = matrix;
                    Matrix4 to = Matrix4.Scaling(scaleVec);
                    // The same conjugation as in the Scale… methods, so scaleVec x, y and z follow
                    // each tooth's mesial, buccal and occlusal axes.
                    Matrix4 matrix4_1 = matrix.Inverse() * to * toGlobal;
                    matrix4List.Add(matrix4_1);
                    ++index1;
                }
                while (index1 < block.Count);
            }
            GC.KeepAlive(this);
            return matrix4List;
        }

        /// <summary>
        /// Runs ApplyScalingBeforeContact once on every block of the cord with the same two
        /// options.
        /// </summary>
        private void ApplyScalingBeforeContactForEachBlock([MarshalAs(UnmanagedType.U1)] bool InMainDirectionOnly, [MarshalAs(UnmanagedType.U1)] bool ignoreFixed)
        {
            List<List<int>> blocksOfMixedTeethInCord = GetBlocksOfMixedTeethInCord();
            int index = 0;
            if (0 < blocksOfMixedTeethInCord.Count)
            {
                do
                {
                    ApplyScalingBeforeContact(blocksOfMixedTeethInCord[index], InMainDirectionOnly, ignoreFixed);
                    ++index;
                }
                while (index < blocksOfMixedTeethInCord.Count);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Runs a temporary native chain constrainer over the given points with the given mask and
        /// writes the results to resPos and sFactors. It returns true only when the solver reports
        /// success, and false for any null buffer.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool FindNewScalingPoints(DentalBase.PointArray* limPos, DentalBase.PointArray* resPos, float* sFactors, uint useThisCordMasking, int numberOfPoints)
        {
            if (limPos != null && resPos != null && sFactors != null)
            {
                // Raw native memory is allocated first and the constrainer is constructed in it,
                // so the two steps must be undone separately.
                ToothChainConstrainer* constrainer = (ToothChainConstrainer*)NativeModule.OperatorNew(24ul);
                bool flag = false;
                ToothChainConstrainer* pToothChainConstrainer;
                // If construction throws, the flag stays false and the finally block frees the raw
                // memory before the exception propagates.
                try
                {
                    if (constrainer != null)
                    {
                        pToothChainConstrainer = NativeModule.ConstructToothChainConstrainer(constrainer, numberOfPoints);
                        flag = true;
                    }
                    else
                    {
                        pToothChainConstrainer = null;
                        flag = true;
                    }
                }
                finally
                {
                    // After a successful construction the memory is released further down, after
                    // the solve.
                    if (!flag)
                    {
                        NativeModule.OperatorDelete(constrainer, 24ul);
                    }
                }
                // The mask selects the points the solver treats specially; the two weights are
                // fixed values applied with a full mask.
                NativeModule.SetConstrainerMask(pToothChainConstrainer, useThisCordMasking);
                NativeModule.SetConstrainerFirstWeight(pToothChainConstrainer, 0.1f, uint.MaxValue);
                NativeModule.SetConstrainerSecondWeight(pToothChainConstrainer, 1f, uint.MaxValue);
                // The status is kept so the constrainer can be destroyed before the method
                // returns.
                DentalBaseDotNet.RetVal status = NativeModule.SolveConstrainer(pToothChainConstrainer, limPos, resPos, sFactors);
                // Destruction and freeing run whether the solve succeeded or not.
                if (pToothChainConstrainer != null)
                {
                    NativeModule.DestroyToothChainConstrainer(pToothChainConstrainer);
                    NativeModule.OperatorDelete(pToothChainConstrainer, 24ul);
                }
                if (status == DentalBaseDotNet.RetVal.Success)
                {
                    GC.KeepAlive(this);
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

        /// <summary>
        /// Chooses a scaling centre. With a fixed bound it is the control point of the free tooth
        /// beside that fixed tooth, and the two IDs are returned through the refs. Without bounds
        /// it is the average of the free run's control points.
        /// </summary>
        private Vec3 ComputeSubcordScalingCenter(int startAtID, ref int pinnedID, ref int nextToPinendID)
        {
            int pinnedBoundID = -10;
            int nextToPinnedID = -10;
            bool rightBound = false;
            bool leftBound = false;
            int rightBoundID = -10;
            int leftBoundID = -10;
            // A right (lower-ID) bound is preferred; the left one is used only when no right bound
            // exists.
            AnyRightOrLeftBound(startAtID, ref rightBound, ref rightBoundID, ref leftBound, ref leftBoundID);
            if (rightBoundID >= 0)
            {
                pinnedBoundID = rightBoundID;
            }
            else if (leftBoundID >= 0)
            {
                pinnedBoundID = leftBoundID;
            }
            // The neighbour is searched in m_freeTPsBlock; if both neighbours are in it, the
            // higher ID wins because it is tested last.
            if (pinnedBoundID >= 0)
            {
                List<int> freeTPsBlock = m_freeTPsBlock;
                if (freeTPsBlock != null)
                {
                    if (freeTPsBlock.Contains(pinnedBoundID - 1))
                        nextToPinnedID = pinnedBoundID - 1;
                    if (m_freeTPsBlock.Contains(pinnedBoundID + 1))
                        nextToPinnedID = pinnedBoundID + 1;
                }
            }
            // Without a centre spline it falls back to the first tooth's reference centre, or to
            // the origin for an empty cord.
            if (m_ControlSplineCenter == null)
            {
                List<FeatureToothPart> jawFtPsInCord = m_JawFTPsInCord;
                if (jawFtPsInCord != null && jawFtPsInCord.Count > 0)
                {
                    Vec3 referenceCenterInChain = m_JawFTPsInCord[0].ComputeReferenceCenterInChain();
                    GC.KeepAlive(this);
                    return referenceCenterInChain;
                }
                Vec3 vec = new Vec3(0.0, 0.0, 0.0);
                GC.KeepAlive(this);
                return vec;
            }
            else
            {
                // Without bounds, the free run becomes the shared block and its control points are
                // averaged; for example, x values 0, 3 and 6 give a centre at x = 3.
                if (!rightBound && !leftBound)
                {
                    List<int> inAblock = GetIDsOfFreeTeethInABlock(startAtID);
                    m_freeTPsBlock = inAblock;
                    if (inAblock != null)
                    {
                        Vec3 center = new Vec3(0.0, 0.0, 0.0);
                        int index = 0;
                        if (0 < m_freeTPsBlock.Count)
                        {
                            do
                            {
                                center.op_AdditionAssignment(m_ControlSplineCenter.GetControlPoint(m_freeTPsBlock[index]));
                                ++index;
                            }
                            while (index < m_freeTPsBlock.Count);
                        }
                        // The sum is divided by the run's length to form the average.
                        center.op_DivisionAssignment(m_freeTPsBlock.Count);
                        GC.KeepAlive(this);
                        return center;
                    }
                    else
                    {
                        Vec3 vec = new Vec3(0.0, 0.0, 0.0);
                        GC.KeepAlive(this);
                        return vec;
                    }
                }
                else
                {
                    // The ref outputs are written only on this path; the other paths leave them as
                    // the caller passed them.
                    pinnedID = pinnedBoundID;
                    nextToPinendID = nextToPinnedID;
                    Vec3 controlPoint = m_ControlSplineCenter.GetControlPoint(nextToPinnedID);
                    GC.KeepAlive(this);
                    return controlPoint;
                }
            }
        }

        /// <summary>
        /// Pinned-bow rotation of a free tooth: the mesh is deformed over its free run and the
        /// teeth follow while fixed ones stay put, then the widened block is scaled and
        /// re-contacted. Returns the contact result, or true without contact keeping.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool RotateGreenToothOnPinnedBow([MarshalAs(UnmanagedType.U1)] bool teethScalable, [MarshalAs(UnmanagedType.U1)] bool allowRotationOnActingTooth)
        {
            bool result = true;
            // The start state is saved here because this path is reached directly, without a
            // dispatcher that saves it.
            SaveStartConfiguration();
            List<int> block1 = GetIDsOfFreeTeethInABlock(m_actingID);
            DeformControlMesh(block1, m_actingID, m_actingMatrix);
            CorrectTiltOnPinnedBow(block1, false, true, allowRotationOnActingTooth);
            // The true flag keeps every fixed tooth in place while the free teeth follow the
            // deformed mesh.
            TransformTeethInCordFromStartToCurrentState(true);
            if (allowRotationOnActingTooth)
            {
                CorrectTiltOnPinnedBow(block1, false, false, false);
            }
            // Scaling and contact use the block widened by its pinned end teeth.
            List<int> forActiveTeeth = GetIDsOfMixedTeethInABlock(m_actingID, true);
            if (teethScalable)
            {
                ApplyScalingBeforeContactOnPinnedBow(forActiveTeeth, false, true);
                ApplyScalingBeforeContactOnPinnedBow(forActiveTeeth, false, true);
            }
            if (m_KeepChainTeethInContact)
            {
                // The mask 0U marks no block position.
                result = BringTeethInAGivenBlockInContactOnPinnedBow(forActiveTeeth, teethScalable, false, 0U);
            }
            return result;
        }

        /// <summary>
        /// Pinned-bow rotation of a fixed tooth: as for a free tooth, but the deformation block
        /// also holds the fixed tooth and the free runs on either side.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool RotateRedToothOnPinnedBow([MarshalAs(UnmanagedType.U1)] bool teethScalable, [MarshalAs(UnmanagedType.U1)] bool allowRotationOnActingTooth)
        {
            bool result = true;
            SaveStartConfiguration();
            // For flags F f F f F and acting ID 2 this gives [1,2,3].
            List<int> block1 = GetIDsOfMixedTeethInABlock(m_actingID, false);
            DeformControlMesh(block1, m_actingID, m_actingMatrix);
            CorrectTiltOnPinnedBow(block1, false, false, allowRotationOnActingTooth);
            TransformTeethInCordFromStartToCurrentState(true);
            if (allowRotationOnActingTooth)
            {
                CorrectTiltOnPinnedBow(block1, false, false, false);
            }
            List<int> forActiveTeeth = GetIDsOfMixedTeethInABlock(m_actingID, true);
            if (teethScalable)
            {
                ApplyScalingBeforeContactOnPinnedBow(forActiveTeeth, false, true);
                ApplyScalingBeforeContactOnPinnedBow(forActiveTeeth, false, true);
            }
            if (m_KeepChainTeethInContact)
            {
                result = BringTeethInAGivenBlockInContactOnPinnedBow(forActiveTeeth, teethScalable, false, 0U);
            }
            return result;
        }

        /// <summary>
        /// Standard dispose split: an explicit Dispose releases the managed splines and then the
        /// native side, while the finalizer releases only the native side.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // ReleaseManagedResources calls ReleaseNativeResources itself, so native cleanup
                // is not repeated here.
                ReleaseManagedResources();
            }
            else
            {
                ReleaseNativeResources();
            }
        }

        /// <summary>
        /// Disposes fully and suppresses finalization, so the native release does not run a second
        /// time from the finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
