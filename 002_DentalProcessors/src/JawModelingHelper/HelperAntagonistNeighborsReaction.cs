/*
 * Coordinates how tooth parts respond when one of them is freeformed in the 3D viewer. Parts of
 * the same bridge group, and opposing parts in the other jaw, are handed to reaction routines
 * according to the neighbor and antagonist reaction types. Init splits the applicable parts by
 * tooth number into lower and upper lists, each with index-parallel info objects linked to
 * antagonist infos. ReInitAntagonistParts collects the scan-data antagonist parts, so both must
 * run before FreeformTP can make any antagonist reaction. FreeformTP is the per-move entry point;
 * the Space key triggers a simulated force step, and mouse-up clears the shared pivot point.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalData;

using DentalGUIHelper;

namespace JawModelingHelper
{
    public partial class HelperAntagonistNeighborsReaction : IDisposable
    {
        /// <summary>
        /// Scene that owns the helper's marker spheres and arrows and raises the MouseUp and key
        /// events. When it is null the constructor creates no markers and subscribes to nothing,
        /// SimulateGForce does nothing, and the G and A2 propagation paths return false.
        /// </summary>
        [NonSerialized]
        private DentalData.Scene m_Scene;
        /// <summary>
        /// Read by FreeformTP on every move; with both types at None a move triggers no reaction at
        /// all.
        /// </summary>
        private NeighborsReactionType m_NeighborsReactionType;
        private AntagonistReactionType m_AntagonistReactionType;
        /// <summary>
        /// Tolerances forwarded to the contact checks and antagonist reactions; they are stored as
        /// float although the properties expose double.
        /// </summary>
        private float m_AllowedAntagonistReactionOffset;
        private float m_AllowedInterToothReactionOffset;

        /// <summary>
        /// Applicable parts whose tooth number is above 30, sorted by tooth number. The TPInfo list
        /// below holds one info per part at the same index, and FindReactingNeighborhood and
        /// GetAntagonistToothPartsInfo rely on that pairing.
        /// </summary>
        private List<DentalData.ToothPart> m_TPsInLowerJaw;
        private List<TPInfoForAntagonistNeighborsReaction> m_TPsInLowerJawTPInfo;
        /// <summary>
        /// Antagonist parts built by ReInitAntagonistParts, each with an info at the same index in
        /// the list below; FindReactingAntagonistParts hands all of them to reactions of parts in
        /// the opposite jaw.
        /// </summary>
        private List<DentalData.ToothPart> m_AntagonistsInLowerJaw;
        private List<TPInfoForAntagonistNeighborsReaction> m_AntagonistsInLowerJawTPInfo;
        /// <summary>
        /// Applicable parts with tooth number 30 or lower, sorted and paired by index with their
        /// infos exactly like the lower-jaw lists.
        /// </summary>
        private List<DentalData.ToothPart> m_TPsInUpperJaw;
        private List<TPInfoForAntagonistNeighborsReaction> m_TPsInUpperJawTPInfo;
        private List<DentalData.ToothPart> m_AntagonistsInUpperJaw;
        private List<TPInfoForAntagonistNeighborsReaction> m_AntagonistsInUpperJawTPInfo;
        /// <summary>
        /// Tooth of each applicable part in input order, so a tooth with several applicable parts
        /// appears several times; used for the bridge groups and to reach the jaw in
        /// ReInitAntagonistParts.
        /// </summary>
        private List<DentalData.Tooth> m_AllApplicableTeeth;
        /// <summary>
        /// Kept so the OnMouseDownObject handlers can be removed from exactly these parts on a
        /// later Init and on release.
        /// </summary>
        private List<DentalData.ToothPart> m_AllApplicableToothParts;

        /// <summary>
        /// Step length for the simulated force; GetActingGForce sets it to 0.2 just before
        /// SimulateGForce scales the direction with it, so it stays zero until the first successful
        /// GetActingGForce.
        /// </summary>
        private double m_g;
        private DentalBaseDotNet.Vec3 m_ActingPivotPoint_start;
        private DentalBaseDotNet.Matrix4 m_ActingPivotPointMat_start;
        private DentalBaseDotNet.Vec3 m_ActingPivotPoint_last;
        private DentalBaseDotNet.Matrix4 m_ActingPivotPointMat_last;
        private bool m_needBackRotationCorrection;
        /// <summary>
        /// Hidden marker spheres of radius 0.015, added to the viewer by the constructor, hidden
        /// again on mouse-up and removed from the scene on release.
        /// </summary>
        [NonSerialized]
        private SphereObject m_ActingPivotPoint_acting;
        [NonSerialized]
        private SphereObject m_ActingPivotPoint_back_correcting;
        /// <summary>
        /// Hidden marker arrows, each created as a unit segment from the origin along +z, hidden on
        /// mouse-up and removed on release.
        /// </summary>
        [NonSerialized]
        private ArrowObject m_Current_Reference_Dir;
        [NonSerialized]
        private ArrowObject m_Start_Reference_Dir;
        [NonSerialized]
        private ArrowObject m_End_Reference_Dir;

        /// <summary>
        /// Pivot for rotation-based reactions; NaN means no pivot is active. Mouse-up resets it to
        /// NaN, and SimulateGForce and the A2 path refuse to rotate about a NaN pivot.
        /// </summary>
        private Vec3 m_ActingPivotPoint;
        /// <summary>
        /// Part the pivot belongs to; the A2 path only reacts when the moved part is this one.
        /// Mouse-up does not clear it, but while the pivot is NaN SimulateGForce ignores it.
        /// </summary>
        private ToothPart m_ActingPivotPointTP;
        private Vec3 m_MousePosition;

        /// <summary>
        /// Starts with both reaction types at None and zero offsets, so nothing reacts until the
        /// properties are set and Init has been called.
        /// </summary>
        public HelperAntagonistNeighborsReaction(DentalData.Scene scene)
        {
            m_Scene = scene;
            m_NeighborsReactionType = NeighborsReactionType.None;
            m_AntagonistReactionType = AntagonistReactionType.None;
            m_AllowedAntagonistReactionOffset = 0.0f;
            m_AllowedInterToothReactionOffset = 0.0f;

            // The part and info lists stay null until Init; GetAntagonistToothParts and
            // GetAntagonistToothPartsInfo check the part lists for null before use.
            m_TPsInLowerJaw = null;
            m_TPsInLowerJawTPInfo = null;

            m_TPsInUpperJaw = null;
            m_TPsInUpperJawTPInfo = null;

            m_AllApplicableTeeth = null;
            m_AllApplicableToothParts = null;

            // NaN marks that no pivot is active yet.
            m_ActingPivotPoint = Vec3.NaN;
            m_ActingPivotPointTP = null;

            #region create the mouse sphere
            // Each marker stays null when there is no scene, and every later use of a marker
            // checks for null first.
            m_ActingPivotPoint_acting = null;
            if (m_Scene != null)
            {
                Vec3 p = new Vec3(0.0, 0.0, 0.0);
                double r = 0.015;
                // Created once at the origin with the fixed radius 0.015; the colors come from the
                // configured color parameters, and it is registered with the viewer but hidden.
                SphereObject sphere = new SphereObject(m_Scene, p, r, true);
                m_ActingPivotPoint_acting = sphere;

                m_ActingPivotPoint_acting.ColorAmbient = DentalData.Config.ColorParams.GetColor("CalotteToolMouseCollisionPoint");
                m_ActingPivotPoint_acting.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("CalotteToolMouseCollisionPoint"));
                m_ActingPivotPoint_acting.ColorShininess = 1.0;
                m_ActingPivotPoint_acting.Opacity = 1.0;
                m_ActingPivotPoint_acting.IsMouseCollider = MouseColliderState.UseMesh;
                m_ActingPivotPoint_acting.IsAddedToViewer = true;
                m_ActingPivotPoint_acting.Visible = false;
            }
            #endregion

            #region create the mouse sphere - back
            m_ActingPivotPoint_back_correcting = null;
            if (m_Scene != null)
            {
                Vec3 p = new Vec3(0.0, 0.0, 0.0);
                double r = 0.015;
                SphereObject sphere = new SphereObject(m_Scene, p, r, true);
                m_ActingPivotPoint_back_correcting = sphere;

                m_ActingPivotPoint_back_correcting.ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainControlSelected");
                m_ActingPivotPoint_back_correcting.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ToothChainControlSelected"));
                m_ActingPivotPoint_back_correcting.ColorShininess = 1.0;
                m_ActingPivotPoint_back_correcting.Opacity = 1.0;
                m_ActingPivotPoint_back_correcting.IsMouseCollider = MouseColliderState.UseMesh;
                m_ActingPivotPoint_back_correcting.IsAddedToViewer = true;
                m_ActingPivotPoint_back_correcting.Visible = false;
            }
            #endregion

            #region create a reference dir arrow
            m_Current_Reference_Dir = null;
            if (m_Scene != null)
            {
                // Each arrow starts as the segment from (0, 0, 0) to (0, 0, 1), drawn with the
                // head and body ratios set below, registered with the viewer and hidden.
                Vec3 dir_s = new Vec3(0.0, 0.0, 1.0);
                Vec3 dir_o = new Vec3(0.0, 0.0, 0.0);
                LineSegment arrow_ls = new LineSegment(dir_o, dir_s);
                ArrowObject a = new ArrowObject(m_Scene, arrow_ls);
                m_Current_Reference_Dir = a;

                a.DrawStyle3D = DrawStyle3D.Normal;

                m_Current_Reference_Dir.ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainControlUnselected");
                m_Current_Reference_Dir.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ToothChainControlUnselected"));

                m_Current_Reference_Dir.IsAddedToViewer = true;
                m_Current_Reference_Dir.Visible = false;

                m_Current_Reference_Dir.BodyHeadLengthRatio = 0.25;
                m_Current_Reference_Dir.BodyRadiusToLengthRatio = 0.05;
            }
            #endregion

            #region create a reference dir arrow - start
            m_Start_Reference_Dir = null;
            if (m_Scene != null)
            {
                Vec3 dir_s = new Vec3(0.0, 0.0, 1.0);
                Vec3 dir_o = new Vec3(0.0, 0.0, 0.0);
                LineSegment arrow_ls = new LineSegment(dir_o, dir_s);
                ArrowObject a = new ArrowObject(m_Scene, arrow_ls);
                m_Start_Reference_Dir = a;

                a.DrawStyle3D = DrawStyle3D.Normal;

                m_Start_Reference_Dir.ColorAmbient = DentalData.Config.ColorParams.GetColor("CalotteToolMouseCollisionPoint");
                m_Start_Reference_Dir.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("CalotteToolMouseCollisionPoint"));

                m_Start_Reference_Dir.IsAddedToViewer = true;
                m_Start_Reference_Dir.Visible = false;

                m_Start_Reference_Dir.BodyHeadLengthRatio = 0.25;
                m_Start_Reference_Dir.BodyRadiusToLengthRatio = 0.05;
            }
            #endregion

            #region create a reference dir arrow - end
            m_End_Reference_Dir = null;
            if (m_Scene != null)
            {
                Vec3 dir_s = new Vec3(0.0, 0.0, 1.0);
                Vec3 dir_o = new Vec3(0.0, 0.0, 0.0);
                LineSegment arrow_ls = new LineSegment(dir_o, dir_s);
                ArrowObject a = new ArrowObject(m_Scene, arrow_ls);
                m_End_Reference_Dir = a;

                a.DrawStyle3D = DrawStyle3D.Normal;

                m_End_Reference_Dir.ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainControlSelected");
                m_End_Reference_Dir.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ToothChainControlSelected"));

                m_End_Reference_Dir.IsAddedToViewer = true;
                m_End_Reference_Dir.Visible = false;

                m_End_Reference_Dir.BodyHeadLengthRatio = 0.25;
                m_End_Reference_Dir.BodyRadiusToLengthRatio = 0.05;
            }
            #endregion

            // Handler subscriptions need a scene; without one, neither mouse-up nor key presses
            // ever reach this helper.
            if (m_Scene != null)
            {
                // Removing before adding leaves exactly one subscription of each handler, even if
                // this instance was already subscribed to the same scene.
                m_Scene.MouseUp -= this._OnViewerMouseUp;
                m_Scene.MouseUp += this._OnViewerMouseUp;

                m_Scene.OnViewerKeyDown -= this._OnViewerKeyDown;
                m_Scene.OnViewerKeyDown += this._OnViewerKeyDown;
            }
            // GC.KeepAlive keeps this instance reachable up to this point and changes no state;
            // the same call recurs before many returns below.
            GC.KeepAlive(this);
        }
    }

    public partial class HelperAntagonistNeighborsReaction :
        IDisposable
   {
        /// <summary>
        /// Undoes what the constructor and Init set up: scene event subscriptions, per-part
        /// mouse-down handlers, the four info lists and the five scene markers. Each info list is
        /// disposed element by element and then nulled, and each marker is nulled after removal, so
        /// a repeated call finds nulls and skips them.
        /// </summary>
        private void ReleaseManagedResources()
        {
            if (m_Scene != null)
            {
                m_Scene.MouseUp -= this._OnViewerMouseUp;
                m_Scene.OnViewerKeyDown -= this._OnViewerKeyDown;
            }

            // m_AllApplicableToothParts itself is not cleared, so a second release only repeats
            // harmless unsubscriptions on the same parts.
            if (m_AllApplicableToothParts!=null)
            foreach(var tp in m_AllApplicableToothParts)
            {
                tp.OnMouseDownObject -= this._OnViewerObjectMouseDown;
            }

            if (m_TPsInLowerJawTPInfo != null)
            {
                foreach (TPInfoForAntagonistNeighborsReaction i in m_TPsInLowerJawTPInfo)
                    i?.Dispose();
                m_TPsInLowerJawTPInfo = null;
            }

            if (m_TPsInUpperJawTPInfo != null)
            {
                foreach (TPInfoForAntagonistNeighborsReaction i in m_TPsInUpperJawTPInfo)
                    i?.Dispose();
                m_TPsInUpperJawTPInfo = null;
            }

            // The antagonist info lists exist only after ReInitAntagonistParts; before that they
            // are null and skipped.
            if (m_AntagonistsInLowerJawTPInfo != null)
            {
                foreach (TPInfoForAntagonistNeighborsReaction i in m_AntagonistsInLowerJawTPInfo)
                    i?.Dispose();
                m_AntagonistsInLowerJawTPInfo = null;
            }
            if (m_AntagonistsInUpperJawTPInfo != null)
            {
                foreach (TPInfoForAntagonistNeighborsReaction i in m_AntagonistsInUpperJawTPInfo)
                    i?.Dispose();
                m_AntagonistsInUpperJawTPInfo = null;
            }

            #region remove the mouse sphere
            if (m_Scene != null)
            {
                if (m_ActingPivotPoint_acting != null)
                {
                    // The marker is taken out of the viewer before RemoveObject removes it from
                    // the scene, and the field is nulled so a later call does not remove it again.
                    if (m_ActingPivotPoint_acting.IsAddedToViewer)
                    {
                        m_ActingPivotPoint_acting.IsAddedToViewer=false;
                    }
                    m_Scene.RemoveObject(m_ActingPivotPoint_acting, true);
                    m_ActingPivotPoint_acting = null;
                }
            }
            #endregion

            #region remove the mouse sphere - back
            if (m_Scene != null)
            {
                if (m_ActingPivotPoint_back_correcting != null)
                {
                    if (m_ActingPivotPoint_back_correcting.IsAddedToViewer)
                    {
                        m_ActingPivotPoint_back_correcting.IsAddedToViewer = false;
                    }
                    m_Scene.RemoveObject(m_ActingPivotPoint_back_correcting, true);
                    m_ActingPivotPoint_back_correcting = null;
                }
            }
            #endregion

            #region remove the reference dir arrow
            if (m_Scene != null)
            {
                if (m_Current_Reference_Dir != null)
                {
                    if (m_Current_Reference_Dir.IsAddedToViewer)
                    {
                        m_Current_Reference_Dir.IsAddedToViewer = false;
                    }
                    m_Scene.RemoveObject(m_Current_Reference_Dir, true);
                    m_Current_Reference_Dir = null;
                }
            }
            #endregion

            #region remove the reference dir arrow - start
            if (m_Scene != null)
            {
                if (m_Start_Reference_Dir != null)
                {
                    if (m_Start_Reference_Dir.IsAddedToViewer)
                    {
                        m_Start_Reference_Dir.IsAddedToViewer = false;
                    }
                    m_Scene.RemoveObject(m_Start_Reference_Dir, true);
                    m_Start_Reference_Dir = null;
                }
            }
            #endregion

            #region remove the reference dir arrow - end
            if (m_Scene != null)
            {
                if (m_End_Reference_Dir != null)
                {
                    if (m_End_Reference_Dir.IsAddedToViewer)
                    {
                        m_End_Reference_Dir.IsAddedToViewer = false;
                    }
                    m_Scene.RemoveObject(m_End_Reference_Dir, true);
                    m_End_Reference_Dir = null;
                }
            }
            #endregion
        }

        private void ReleaseUnmanagedResources()
        {
        }

        /// <summary>
        /// Returns false for a null or empty list and then leaves all previous state untouched.
        /// Otherwise it rebuilds both jaw lists and their infos, resubscribes mouse-down handlers,
        /// and links each info to its antagonist infos. If an info Init fails it returns false
        /// midway; infos already added stay in the lists until the next Init or release disposes
        /// them, and no antagonist links are made.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Init(List<ToothPart> applicableToothParts)
        {
            if (applicableToothParts != null && applicableToothParts.Count != 0)
            {
                m_TPsInLowerJaw = new List<ToothPart>();
                m_TPsInUpperJaw = new List<ToothPart>();
                m_AllApplicableTeeth = new List<Tooth>();

                // Handlers are first removed from the parts of the previous Init, so parts missing
                // from the new list stop triggering this helper.
                if (m_AllApplicableToothParts != null)
                    foreach (var oldTp in m_AllApplicableToothParts)
                        oldTp.OnMouseDownObject -= this._OnViewerObjectMouseDown;
                // The caller's list is copied, so later changes to it do not affect this helper.
                m_AllApplicableToothParts = new List<ToothPart>();
                m_AllApplicableToothParts.AddRange(applicableToothParts);

                ToothPart tp;
                foreach (var tpi in m_AllApplicableToothParts)
                {
                    tp = tpi as ToothPart;
                    // The split depends on the tooth number alone: above 30 goes to the lower
                    // list, everything else, including any number out of range, to the upper list.
                    // A part with a null Tooth throws here.
                    if (tp.Tooth.ToothNumber > 30)
                    {
                        m_TPsInLowerJaw.Add(tp);
                    }
                    else
                    {
                        m_TPsInUpperJaw.Add(tp);
                    }
                    // Added once per part, so teeth repeat when a tooth has several applicable
                    // parts.
                    m_AllApplicableTeeth.Add(tp.Tooth);

                    // The -= and += pair keeps a single subscription even if a part occurs twice
                    // in the input.
                    tp.OnMouseDownObject -= this._OnViewerObjectMouseDown;
                    tp.OnMouseDownObject += this._OnViewerObjectMouseDown;
                }

                DentalData.ToothPartToothNumberComparer comparer = new DentalData.ToothPartToothNumberComparer();

                // Sorting before the infos are created makes each info list follow the same
                // tooth-number order as its part list, which the index lookups elsewhere depend
                // on.
                m_TPsInLowerJaw.Sort(comparer);
                m_TPsInUpperJaw.Sort(comparer);

                // Infos from a previous Init are disposed before new ones are made, so
                // re-initialising does not leak them.
                if (m_TPsInLowerJawTPInfo != null)
                {
                    foreach (TPInfoForAntagonistNeighborsReaction i in m_TPsInLowerJawTPInfo)
                        i?.Dispose();
                    m_TPsInLowerJawTPInfo = null;
                }

                if (m_TPsInUpperJawTPInfo != null)
                {
                    foreach (TPInfoForAntagonistNeighborsReaction i in m_TPsInUpperJawTPInfo)
                        i?.Dispose();
                    m_TPsInUpperJawTPInfo = null;
                }

                m_TPsInLowerJawTPInfo = new List<TPInfoForAntagonistNeighborsReaction>();
                foreach (var i in m_TPsInLowerJaw)
                {
                    TPInfoForAntagonistNeighborsReaction tpi = new TPInfoForAntagonistNeighborsReaction(i);

                    // A false result from Init(false, false) disposes this info and aborts the
                    // whole call.
                    bool res = tpi.Init(false, false);
                    if (!res)
                    {
                        tpi.Dispose();
                        GC.KeepAlive(this);
                        return false;
                    }
                    m_TPsInLowerJawTPInfo.Add(tpi);
                }
                m_TPsInUpperJawTPInfo = new List<TPInfoForAntagonistNeighborsReaction>();
                foreach (var i in m_TPsInUpperJaw)
                {
                    TPInfoForAntagonistNeighborsReaction tpi = new TPInfoForAntagonistNeighborsReaction(i);

                    bool res = tpi.Init(false, false);
                    if (!res)
                    {
                        tpi.Dispose();
                        GC.KeepAlive(this);
                        return false;
                    }
                    m_TPsInUpperJawTPInfo.Add(tpi);
                }

                // Linking runs only after both jaw info lists exist, because
                // GetAntagonistToothPartsInfo reads the upper list for a lower part and the lower
                // list for an upper part. An empty result is not assigned, so such an info keeps
                // its previous AntagonistToothPartsInfo.
                List<TPInfoForAntagonistNeighborsReaction> antagonistsInLowerJawTPInfo;
                foreach (var ppp in m_TPsInLowerJawTPInfo)
                {
                    antagonistsInLowerJawTPInfo = GetAntagonistToothPartsInfo(ppp.ForToothPart);
                    if (antagonistsInLowerJawTPInfo != null)
                    {
                        if (antagonistsInLowerJawTPInfo.Count > 0)
                        {
                            ppp.AntagonistToothPartsInfo = antagonistsInLowerJawTPInfo;
                        }
                    }
                }

                List<TPInfoForAntagonistNeighborsReaction> antagonistsInUpperJawTPInfo;
                foreach (var ppp in m_TPsInUpperJawTPInfo)
                {
                    antagonistsInUpperJawTPInfo = GetAntagonistToothPartsInfo(ppp.ForToothPart);
                    if (antagonistsInUpperJawTPInfo != null)
                    {
                        if (antagonistsInUpperJawTPInfo.Count > 0)
                        {
                            ppp.AntagonistToothPartsInfo = antagonistsInUpperJawTPInfo;
                        }
                    }
                }

                GC.KeepAlive(this);
                return true;
            }
            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Rebuilds the antagonist part and info lists from the jaw of the first applicable tooth,
        /// so Init must have run first. Without applicable teeth or a jaw it returns false after
        /// the old antagonist lists are already discarded. Unlike Init, the info Init results are
        /// not checked here. A side with no matching parts keeps null lists, so parts of the
        /// opposite jaw then find no antagonists.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ReInitAntagonistParts()
        {
            if (m_AntagonistsInLowerJawTPInfo != null)
            {
                foreach (TPInfoForAntagonistNeighborsReaction i in m_AntagonistsInLowerJawTPInfo)
                {
                    i?.Dispose();
                }
                m_AntagonistsInLowerJawTPInfo = null;
            }
            if (m_AntagonistsInUpperJawTPInfo != null)
            {
                foreach (TPInfoForAntagonistNeighborsReaction i in m_AntagonistsInUpperJawTPInfo)
                {
                    i?.Dispose();
                }
                m_AntagonistsInUpperJawTPInfo = null;
            }

            m_AntagonistsInLowerJaw = null;
            m_AntagonistsInUpperJaw = null;

            // The 'as' cast yields null for any other jaw type, which leads to the false return
            // below.
            Jaw jaw = null;
            if (m_AllApplicableTeeth != null)
            {
                if (m_AllApplicableTeeth.Count > 0)
                {
                    jaw = m_AllApplicableTeeth[0].Jaw as DentalData.Jaw;
                }
            }
            if (jaw == null)
            {
                GC.KeepAlive(this);
                return false;
            }

            // Scan-data part types minus sinus floor; in implant planning mode implant fixation
            // parts are added, so they also count as antagonists.
            ToothPartTypeCollection tpts = ToothPartTypeCollection.ScanDataOfJaw.Minus(ToothPartType.SinusFloorFromScanData);
            if (DentalData.Config.ApplicationSettings.ImplantPlanningMode)
            {
                tpts.Add(ToothPartType.PartialReconstructionFixationImplantToothPart);
            }
            // The result for true fills the upper antagonist lists and the result for false the
            // lower ones; each part gets its own info at the same index.
            List<ToothPart> antagonistsInUpperJaw=jaw.AllPartsOfType(tpts, true);
            if (antagonistsInUpperJaw != null && antagonistsInUpperJaw.Count != 0)
            {
                m_AntagonistsInUpperJaw = new List<ToothPart>();
                m_AntagonistsInUpperJaw.AddRange(antagonistsInUpperJaw);

                m_AntagonistsInUpperJawTPInfo = new List<TPInfoForAntagonistNeighborsReaction>();
                foreach (var i in antagonistsInUpperJaw)
                {
                    TPInfoForAntagonistNeighborsReaction tpi = new TPInfoForAntagonistNeighborsReaction(i);

                    // The Init result is ignored, so every found part gets an info even if its
                    // initialisation failed.
                    tpi.Init(false, false);
                    m_AntagonistsInUpperJawTPInfo.Add(tpi);
                }
            }

            List<ToothPart> antagonistsInLowerJaw = jaw.AllPartsOfType(tpts, false);
            if (antagonistsInLowerJaw != null && antagonistsInLowerJaw.Count != 0)
            {
                m_AntagonistsInLowerJaw = new List<ToothPart>();
                m_AntagonistsInLowerJaw.AddRange(antagonistsInLowerJaw);


                m_AntagonistsInLowerJawTPInfo = new List<TPInfoForAntagonistNeighborsReaction>();
                foreach (var i in antagonistsInLowerJaw)
                {
                    TPInfoForAntagonistNeighborsReaction tpi = new TPInfoForAntagonistNeighborsReaction(i);

                    tpi.Init(false, false);
                    m_AntagonistsInLowerJawTPInfo.Add(tpi);
                }
            }

            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// Entry point after a part has been moved by relativeMatrix. Nothing happens unless vobj
        /// is a ToothPart and at least one reaction type is set. Both back-correction antagonist
        /// modes use the A2 path whatever the neighbor type is, and the A2 result is discarded.
        /// Otherwise, if either type is AvoidCollision or StickTo, the plain propagation runs,
        /// which does not receive relativeMatrix.
        /// </summary>
        public void FreeformTP(ViewerObject vobj, Matrix4 relativeMatrix)
        {
            if (vobj != null)
            {
                DentalData.ToothPart referenceTP = vobj as DentalData.ToothPart;
                if (referenceTP!=null)
                {
                    if (m_AntagonistReactionType != AntagonistReactionType.None || m_NeighborsReactionType != NeighborsReactionType.None)
                    {
                        List<DentalBaseDotNet.Matrix4> tempTransfromations =
                            new List<DentalBaseDotNet.Matrix4>();

                        switch (m_AntagonistReactionType)
                        {
                            case AntagonistReactionType.AvoidCollisionWithBackCorrection:
                            case AntagonistReactionType.StickToWithBackCorrection:
                                // The last flag is true only for StickToWithBackCorrection, so
                                // AvoidCollisionWithBackCorrection runs the same path with
                                // sticking off.
                                PropagateReactionToNeighborhoodAndAntagonist_A2(referenceTP, relativeMatrix, m_AntagonistReactionType == AntagonistReactionType.StickToWithBackCorrection);
                                break;
                            default:
                                if (m_NeighborsReactionType == NeighborsReactionType.AvoidCollision
                                    || m_NeighborsReactionType == NeighborsReactionType.StickTo
                                    || m_AntagonistReactionType == AntagonistReactionType.AvoidCollision
                                    || m_AntagonistReactionType == AntagonistReactionType.StickTo)
                                {
                                    // Each reaction type becomes two flags; for example, neighbors
                                    // StickTo with antagonist None passes false, true, false,
                                    // false.
                                    if (PropagateReactionToNeighborhoodAndAntagonist(referenceTP, m_NeighborsReactionType == NeighborsReactionType.AvoidCollision, m_NeighborsReactionType == NeighborsReactionType.StickTo, m_AntagonistReactionType == AntagonistReactionType.AvoidCollision, m_AntagonistReactionType == AntagonistReactionType.StickTo) == false)
                                    {
                                        // Reached only when the propagation reports failure;
                                        // IsLower.Value throws if the part's jaw side is unknown.
                                        RestoreTheseTransformations(tempTransfromations, referenceTP.IsLower.Value);
                                    }
                                }
                                break;
                        }
                        GC.KeepAlive(this);
                    }
                }
            }
        }

        /// <summary>
        /// Changes take effect on the next FreeformTP call, because the value is read on each move.
        /// </summary>
        public NeighborsReactionType ReactionTypeNeighbors
        {
            get
            {
                return m_NeighborsReactionType;
            }
            set
            {
                m_NeighborsReactionType = value;
            }
        }

        public AntagonistReactionType ReactionTypeAntagonist
        {
            get
            {
                return m_AntagonistReactionType;
            }
            set
            {
                m_AntagonistReactionType = value;
            }
        }

        /// <summary>
        /// The setter narrows to float, so a value reads back rounded: setting 0.1 returns about
        /// 0.100000001490116.
        /// </summary>
        public double AllowedAntagonistReactionOffset
        {
            get
            {
                return m_AllowedAntagonistReactionOffset;
            }
            set
            {
                m_AllowedAntagonistReactionOffset = (float)value;
            }
        }

        public double AllowedInterToothReactionOffset
        {
            get
            {
                return m_AllowedInterToothReactionOffset;
            }
            set
            {
                m_AllowedInterToothReactionOffset = (float)value;
            }
        }

        /// <summary>
        /// Space triggers one simulated-force step, but only in AvoidCollisionWithBackCorrection
        /// mode; StickToWithBackCorrection and all other modes ignore the key, and so does a null
        /// event argument.
        /// </summary>
        public void _OnViewerKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (m_AntagonistReactionType == AntagonistReactionType.AvoidCollisionWithBackCorrection)
            {
                if (e!=null)
                if (e.KeyCode == System.Windows.Forms.Keys.Space)
                {
                    SimulateGForce();
                }
            }
        }

        /// <summary>
        /// Runs the reactions in passes. First comes a neighbor pass without sticking and an
        /// antagonist pass. Then, if adjacent bridge parts touch, a neighbor pass runs from a
        /// non-freeformable part of that contact, followed by another antagonist pass. Only for
        /// neighbor StickTo does a final sticking neighbor pass and antagonist pass follow. It
        /// returns false when no bridge neighborhood is found.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool PropagateReactionToNeighborhoodAndAntagonist(ToothPart referenceTP,
                                                                [MarshalAs(UnmanagedType.U1)] bool avoidCollisionWithNeighbors,
                                                                [MarshalAs(UnmanagedType.U1)] bool keepNeighborTeethInContact,
                                                                [MarshalAs(UnmanagedType.U1)] bool avoidCollisionWithAntagonist,
                                                                [MarshalAs(UnmanagedType.U1)] bool keepInContactWithAntagonist)
        {
            List<ToothPart> resultingBridgeTPs = null;
            List<TPInfoForAntagonistNeighborsReaction> resultingBridgeTPInfos = null;

            if (referenceTP == null)
            {
                return false;
            }

            resultingBridgeTPs = new List<ToothPart>();
            resultingBridgeTPInfos = new List<TPInfoForAntagonistNeighborsReaction>();

            // Failure here means the part belongs to no bridge group or its infos could not be
            // matched; nothing is moved then.
            if (!FindReactingNeighborhood(referenceTP, ref resultingBridgeTPs, ref resultingBridgeTPInfos))
            {
                return false;
            }

            List<ToothPart> antagonistTPs = new List<ToothPart>();
            List<TPInfoForAntagonistNeighborsReaction> antagonistTPInfos = new List<TPInfoForAntagonistNeighborsReaction>();
            // The result is ignored. Without antagonists the lists stay empty, and
            // ReactWithAntagonists then returns false without acting.
            FindReactingAntagonistParts(referenceTP, ref antagonistTPs, ref antagonistTPInfos);

            // Neighbors also react to the antagonist whenever any neighbor reaction is on, so the
            // antagonist passes also walk the freeformable neighbors.
            bool allNeighborsShouldReactWithAntagonist = avoidCollisionWithNeighbors || keepNeighborTeethInContact;

            if (avoidCollisionWithNeighbors || keepNeighborTeethInContact)
            {
                // keepTeethInContact is false here even for StickTo; sticking is applied only in
                // the last pass.
                PropagateReactionToNeighboringTPs(referenceTP, resultingBridgeTPs, resultingBridgeTPInfos, false, keepInContactWithAntagonist, m_AllowedInterToothReactionOffset);
            }

            if (avoidCollisionWithAntagonist || keepInContactWithAntagonist)
            {
                // The result of this first antagonist pass is not used; only the later passes
                // decide the return value.
                ReactWithAntagonists(referenceTP, resultingBridgeTPs, resultingBridgeTPInfos, antagonistTPs, antagonistTPInfos, avoidCollisionWithAntagonist, keepInContactWithAntagonist, allNeighborsShouldReactWithAntagonist, m_AllowedAntagonistReactionOffset);
            }

            bool still_keepNeighborTeethInContact = true;
            bool alreadyReacted;

            if (avoidCollisionWithNeighbors || keepNeighborTeethInContact)
            {
                alreadyReacted = false;
                ToothPart referenceTPnew = null;

                int m;
                // Scans adjacent pairs of the sorted bridge list. For a pair in contact within the
                // offset, a non-freeformable member becomes the new reference, and a later pair
                // overrides an earlier one. For example, with contacts only in pairs 0-1 and 2-3,
                // where only parts 1 and 3 are not freeformable, part 3 is chosen.
                for (m = 0; m < resultingBridgeTPInfos.Count - 1; m++)
                {
                    TPInfoForAntagonistNeighborsReaction tpInfo1 = resultingBridgeTPInfos[m];
                    TPInfoForAntagonistNeighborsReaction tpInfo2 = resultingBridgeTPInfos[m + 1];
                    float allowedInterToothReactionOffset = m_AllowedInterToothReactionOffset;

                    if (AnyContactBetweenTPs(tpInfo1, tpInfo2, allowedInterToothReactionOffset))
                    {
                        alreadyReacted = true;
                        if (!resultingBridgeTPs[m].FreeformingAllowed)
                        {
                            referenceTPnew = resultingBridgeTPs[m];
                        }
                        if (!resultingBridgeTPs[m + 1].FreeformingAllowed)
                        {
                            referenceTPnew = resultingBridgeTPs[m + 1];
                        }
                    }
                }
                // Without such a fixed part the first pass stands, and
                // still_keepNeighborTeethInContact stays true.
                if (alreadyReacted && referenceTPnew != null)
                {
                    still_keepNeighborTeethInContact = PropagateReactionToNeighboringTPs(referenceTPnew, resultingBridgeTPs, resultingBridgeTPInfos, false, keepInContactWithAntagonist, m_AllowedInterToothReactionOffset);
                }
            }

            // The antagonist pass is repeated so that moves made by the neighbor passes are
            // checked against the antagonist again; a false from the neighbor re-run skips it.
            if (still_keepNeighborTeethInContact && (avoidCollisionWithAntagonist || keepInContactWithAntagonist))
            {
                still_keepNeighborTeethInContact = ReactWithAntagonists(referenceTP, resultingBridgeTPs, resultingBridgeTPInfos, antagonistTPs, antagonistTPInfos, avoidCollisionWithAntagonist, keepInContactWithAntagonist, allNeighborsShouldReactWithAntagonist, m_AllowedAntagonistReactionOffset);
            }

            // Without neighbor StickTo, the result of the last pass that ran is returned. With
            // only antagonist reactions, that is the second ReactWithAntagonists call.
            if (keepNeighborTeethInContact == false)
            {
                GC.KeepAlive(this);
                return still_keepNeighborTeethInContact;
            }

            // Final sticking pass from the original reference, followed by one more antagonist
            // pass if the neighbor pass succeeded.
            bool synchronized = PropagateReactionToNeighboringTPs(referenceTP, resultingBridgeTPs, resultingBridgeTPInfos, true, keepInContactWithAntagonist, m_AllowedInterToothReactionOffset);
            if (synchronized)
            {
                if (avoidCollisionWithAntagonist || keepInContactWithAntagonist)
                {
                    synchronized = ReactWithAntagonists(referenceTP, resultingBridgeTPs, resultingBridgeTPInfos, antagonistTPs, antagonistTPInfos, avoidCollisionWithAntagonist, keepInContactWithAntagonist, allNeighborsShouldReactWithAntagonist, m_AllowedAntagonistReactionOffset);
                }
            }

            GC.KeepAlive(this);
            return synchronized;
        }

        /// <summary>
        /// Walks outward from referenceTP in the sorted bridge list and hands each adjacent pair to
        /// ReactBetweenTwoNeighboringTPs, with the part nearer the reference first. On each side it
        /// stops at the first part whose FreeformingAllowed is false, and that part is not passed.
        /// Returns false on null input, lists of different length, or a reference missing from the
        /// list; a one-part list returns true at once.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        static bool PropagateReactionToNeighboringTPs(ToothPart referenceTP,
                                                      List<ToothPart> referenceTPs,
                                                      List<TPInfoForAntagonistNeighborsReaction> referenceTPInfos,
                                                      [MarshalAs(UnmanagedType.U1)] bool keepTeethInContact,
                                                      [MarshalAs(UnmanagedType.U1)] bool keepInContactWithAntagonist,
                                                      float allowedInterToothReactionOffset)
        {
            if (referenceTP != null && referenceTPs != null && referenceTPInfos != null)
            {
                if (referenceTPs.Count != referenceTPInfos.Count)
                {
                    return false;
                }
                if (referenceTPs.Count == 1)
                {
                    return true;
                }
                int referenceTPTP = referenceTPs.IndexOf(referenceTP);
                if (referenceTPTP == -1)
                {
                    return false;
                }
                int i = referenceTPTP;
                if (referenceTPTP < referenceTPInfos.Count - 1)
                {
                    // For parts [A, B, C, D], with B the reference, C freeformable and D not, this
                    // loop reacts (B, C) and stops at D; the loop below reacts (B, A) if A is
                    // freeformable.
                    while (referenceTPs[i + 1].FreeformingAllowed)
                    {
                        TPInfoForAntagonistNeighborsReaction tpInfoP = referenceTPInfos[i + 1];

                        ReactBetweenTwoNeighboringTPs(referenceTPInfos[i], tpInfoP, keepTeethInContact, allowedInterToothReactionOffset);
                        ++i;
                        // The break keeps i + 1 inside the list for the next loop check.
                        if (i >= referenceTPInfos.Count - 1)
                        {
                            break;
                        }
                    }
                }
                int j = referenceTPTP;
                if (referenceTPTP > 0)
                {
                    while (referenceTPs[j - 1].FreeformingAllowed)
                    {
                        TPInfoForAntagonistNeighborsReaction tpInfoM = referenceTPInfos[j - 1];

                        ReactBetweenTwoNeighboringTPs(referenceTPInfos[j], tpInfoM, keepTeethInContact, allowedInterToothReactionOffset);
                        --j;
                        if (j <= 0)
                        {
                            break;
                        }
                    }
                }
                // True is returned even when no pair was processed.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Applies ReactWithAntagonist to the reference part's info against all antagonist infos.
        /// When allNeighborsShouldReactWithAntagonist is set, it also does this for the
        /// freeformable parts next to the reference, walking outward on each side until a
        /// non-freeformable part, which is left out. Unlike the neighbor walk, each visited part
        /// reacts on its own. Returns false on null or mismatched lists, no antagonists, or a
        /// reference missing from the list; otherwise true, whatever the single reactions did.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        static bool ReactWithAntagonists(ToothPart referenceTP,
            List<ToothPart> referenceNeighboringTPs, List<TPInfoForAntagonistNeighborsReaction> referenceNeighboringTPInfos,
            List<ToothPart> referenceAntagonistParts, List<TPInfoForAntagonistNeighborsReaction> referenceAntagonistPartsInfo,
            [MarshalAs(UnmanagedType.U1)] bool avoidCollisionWithAntagonist,
            [MarshalAs(UnmanagedType.U1)] bool keepInContactWithAntagonist,
            [MarshalAs(UnmanagedType.U1)] bool allNeighborsShouldReactWithAntagonist,
            float allowedReactionOffset)
        {
            if (referenceTP != null && referenceNeighboringTPs != null && referenceNeighboringTPInfos != null)
            {
                if (referenceNeighboringTPs.Count != referenceNeighboringTPInfos.Count)
                {
                    return false;
                }
                if (referenceAntagonistParts != null && referenceAntagonistPartsInfo != null)
                {
                    if (referenceAntagonistParts.Count != 0 && referenceAntagonistParts.Count == referenceAntagonistPartsInfo.Count)
                    {
                        int referenceTPTP = referenceNeighboringTPs.IndexOf(referenceTP);
                        if (referenceTPTP == -1)
                        {
                            return false;
                        }
                        ReactWithAntagonist(referenceNeighboringTPInfos[referenceTPTP], referenceAntagonistPartsInfo, avoidCollisionWithAntagonist, keepInContactWithAntagonist, allowedReactionOffset);
                        if (allNeighborsShouldReactWithAntagonist)
                        {
                            // Starts one past the reference, because the reference already reacted
                            // just above.
                            int i = referenceTPTP + 1;
                            if (i <= referenceNeighboringTPInfos.Count - 1)
                            {
                                while (referenceNeighboringTPs[i].FreeformingAllowed)
                                {
                                    ReactWithAntagonist(referenceNeighboringTPInfos[i], referenceAntagonistPartsInfo, avoidCollisionWithAntagonist, keepInContactWithAntagonist, allowedReactionOffset);
                                    i++;
                                    if (i > referenceNeighboringTPInfos.Count - 1)
                                    {
                                        break;
                                    }
                                }
                            }
                            int j = referenceTPTP - 1;
                            if (j >= 0)
                            {
                                while (referenceNeighboringTPs[j].FreeformingAllowed)
                                {
                                    ReactWithAntagonist(referenceNeighboringTPInfos[j], referenceAntagonistPartsInfo, avoidCollisionWithAntagonist, keepInContactWithAntagonist, allowedReactionOffset);
                                    j--;
                                    if (j < 0)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        return true;
                    }
                    return false;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Only shows a notification; no part matrix is changed, so after a failed propagation the
        /// parts keep the state the passes left them in.
        /// </summary>
        void RestoreTheseTransformations(List<Matrix4> tempTransfromations, [MarshalAs(UnmanagedType.U1)] bool inUpperJaw)
        {
            DentalGUIHelper.ExoNotification.Show("RestoreStartTransformations called: check this, actually must never happen.", "Tooth reaction:", true);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Builds the run of parts that react together with referenceTP. It takes the jaw's
        /// applicable parts in the bridge group of the reference tooth, sorted by tooth number, and
        /// extends from the reference upward and downward, each time up to and including the first
        /// non-freeformable part. Infos are taken by index from the jaw's parallel info list, so
        /// both outputs end up sorted and equal in length. The output lists should be empty on
        /// entry; both callers pass new ones.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool FindReactingNeighborhood(ToothPart referenceTP, ref List<ToothPart> resultingBridgeTPs, ref List<TPInfoForAntagonistNeighborsReaction> resultingBridgeTPInfos)
        {
            if (referenceTP != null && resultingBridgeTPs != null && resultingBridgeTPInfos != null)
            {
                List<ToothPart> tpsOfJaw = null;
                List<TPInfoForAntagonistNeighborsReaction> resultingBridgeTPInfos2 = null;
                // If both IsLower and IsUpper were true, the upper lists win because they are
                // assigned last; both accessors must have values.
                if (referenceTP.IsLower.Value)
                {
                    tpsOfJaw = m_TPsInLowerJaw;
                    resultingBridgeTPInfos2 = m_TPsInLowerJawTPInfo;
                }
                if (referenceTP.IsUpper.Value)
                {
                    tpsOfJaw = m_TPsInUpperJaw;
                    resultingBridgeTPInfos2 = m_TPsInUpperJawTPInfo;
                }
                if (tpsOfJaw != null && resultingBridgeTPInfos2 != null)
                {
                    // Bridge groups are computed on every call from the applicable teeth of both
                    // jaws, and the first group containing the reference tooth is used.
                    List<List<Tooth>> possBridges = DentalData.ToothSorter.FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(m_AllApplicableTeeth, true);
                    Tooth toothReference = referenceTP.Tooth;
                    List<Tooth> nonBridgeTeethA = null;
                    foreach (var il in possBridges)
                    {
                        if (il.Contains(toothReference))
                        {
                            nonBridgeTeethA = il;
                            break;
                        }
                    }
                    
                    if (nonBridgeTeethA != null && nonBridgeTeethA.Count != 0)
                    {
                        if (nonBridgeTeethA.Contains(referenceTP.Tooth) == false)
                        {
                            GC.KeepAlive(this);
                            return false;
                        }
                        List<ToothPart> allApplicableToothPartsAsc = new List<ToothPart>();
                        foreach (var il in tpsOfJaw)
                        {
                            if (nonBridgeTeethA.Contains(il.Tooth))
                            {
                                allApplicableToothPartsAsc.Add(il);
                            }
                        }

                        DentalData.ToothPartToothNumberComparer comparer = new DentalData.ToothPartToothNumberComparer();

                        allApplicableToothPartsAsc.Sort(comparer);
                        resultingBridgeTPs.Add(referenceTP);
                        
                        // The reference is missing here when it is not one of the jaw's applicable
                        // parts; the call then returns false after the reference was already added
                        // to the output.
                        int indexOfReferenceTP = allApplicableToothPartsAsc.IndexOf(referenceTP);
                        if (indexOfReferenceTP == -1)
                        {
                            GC.KeepAlive(this);
                            return false;
                        }
                        // Example: for sorted [P1, P2, P3, P4, P5] with P3 the reference, P4 and
                        // P1 not freeformable and P2 freeformable, the upward loop adds P4 and
                        // stops, and the downward loop adds P2 and then P1. After sorting this
                        // gives [P1, P2, P3, P4].
                        int i = indexOfReferenceTP + 1;
                        if (i <= allApplicableToothPartsAsc.Count - 1)
                        {
                            do
                            {
                                resultingBridgeTPs.Add(allApplicableToothPartsAsc[i]);
                                if (!allApplicableToothPartsAsc[i].FreeformingAllowed)
                                {
                                    break;
                                }
                                i++;
                            }
                            while (i <= allApplicableToothPartsAsc.Count - 1);
                        }
                        int j = indexOfReferenceTP - 1;
                        if (j >= 0)
                        {
                            do
                            {
                                resultingBridgeTPs.Add(allApplicableToothPartsAsc[j]);
                                if (!allApplicableToothPartsAsc[j].FreeformingAllowed)
                                {
                                    break;
                                }
                                j--;
                            }
                            while (j >= 0);
                        }
                        // Sorting restores tooth-number order, because the downward loop appended
                        // parts in descending order.
                        resultingBridgeTPs.Sort(comparer);

                        foreach (var tp in resultingBridgeTPs)
                        {
                            // The index lookup relies on tpsOfJaw and its info list being
                            // parallel, as Init builds them.
                            if (tpsOfJaw.Contains(tp))
                            {
                                resultingBridgeTPInfos.Add(resultingBridgeTPInfos2[tpsOfJaw.IndexOf(tp)]);
                            }
                        }

                        if (resultingBridgeTPs.Count == 0)
                        {
                            GC.KeepAlive(this);
                            return false;
                        }
                        if (resultingBridgeTPs.Count != resultingBridgeTPInfos.Count)
                        {
                            GC.KeepAlive(this);
                            return false;
                        }
                        return true;
                    }
                    GC.KeepAlive(this);
                    return false;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Collects every antagonist part of the opposite jaw built by ReInitAntagonistParts, not
        /// only those near referenceTP, and appends them to the caller's lists. Returns true only
        /// when at least one exists; before ReInitAntagonistParts, or when that side had none, it
        /// returns false and leaves the lists empty. referenceTP must not be null, and IsUpper and
        /// IsLower must have values.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool FindReactingAntagonistParts(ToothPart referenceTP, ref List<ToothPart> referenceAntagonistParts, ref List<TPInfoForAntagonistNeighborsReaction> referenceAntagonistPartsInfos)
        {
            if (referenceAntagonistParts != null && referenceAntagonistPartsInfos != null)
            {
                List<ToothPart> tempAntagonistTPs = new List<ToothPart>();
                List<TPInfoForAntagonistNeighborsReaction> tempAntagonistTPInfos = new List<TPInfoForAntagonistNeighborsReaction>();

                if (referenceTP.IsUpper.Value)
                {
                    if (m_AntagonistsInLowerJaw != null)
                        if (m_AntagonistsInLowerJaw.Count > 0)
                        {
                            tempAntagonistTPs.AddRange(m_AntagonistsInLowerJaw);
                            tempAntagonistTPInfos.AddRange(m_AntagonistsInLowerJawTPInfo);
                        }
                }
                if (referenceTP.IsLower.Value)
                {
                    if (m_AntagonistsInUpperJaw != null)
                        if (m_AntagonistsInUpperJaw.Count > 0)
                        {
                            tempAntagonistTPs.AddRange(m_AntagonistsInUpperJaw);
                            tempAntagonistTPInfos.AddRange(m_AntagonistsInUpperJawTPInfo);
                        }
                }

                if (tempAntagonistTPs.Count == 0)
                {
                    GC.KeepAlive(this);
                    return false;
                }
                if (tempAntagonistTPs.Count != tempAntagonistTPInfos.Count)
                {
                    GC.KeepAlive(this);
                    return false;
                }
                referenceAntagonistParts.AddRange(tempAntagonistTPs);
                referenceAntagonistPartsInfos.AddRange(tempAntagonistTPInfos);

                GC.KeepAlive(this);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the opposite jaw's applicable parts for the antagonist tooth of referenceTP and
        /// for that tooth's LeftNeighbor and RightNeighbor, taking at most one part per tooth,
        /// sorted by tooth number. Returns an empty list on null input, when the opposite jaw has
        /// no applicable parts, or when the jaw yields no antagonist tooth; a tooth without a Jaw
        /// also gives an empty list.
        /// </summary>
        List<ToothPart> GetAntagonistToothParts(ToothPart referenceTP)
        {
            List<ToothPart> resultingAntagonistToothParts = new List<ToothPart>();
            List<ToothPart> tempAntagonistToothParts = new List<ToothPart>();
            if (referenceTP == null)
            {
                return resultingAntagonistToothParts;
            }
            if (referenceTP.IsUpper.Value)
            {
                if (m_TPsInLowerJaw == null || m_TPsInLowerJaw.Count == 0)
                {
                    GC.KeepAlive(this);
                    return resultingAntagonistToothParts;
                }
                tempAntagonistToothParts.AddRange(m_TPsInLowerJaw);
            }
            if (referenceTP.IsLower.Value)
            {
                if (m_TPsInUpperJaw == null || m_TPsInUpperJaw.Count == 0)
                {
                    GC.KeepAlive(this);
                    return resultingAntagonistToothParts;
                }
                tempAntagonistToothParts.AddRange(m_TPsInUpperJaw);
            }
            DentalData.Tooth toothRef = referenceTP.Tooth;
            if (toothRef.Jaw != null)
            {
                // The antagonist tooth is looked up in the reference tooth's own jaw object by
                // ToothNumberInAntagonistJaw; only the first matching part per tooth is taken.
                DentalData.Tooth antagonistOfToothRef = ((DentalData.Jaw)toothRef.Jaw)[toothRef.ToothNumberInAntagonistJaw];
                if (antagonistOfToothRef == null)
                {
                    GC.KeepAlive(this);
                    return resultingAntagonistToothParts;
                }
                foreach (ToothPart tptemp in tempAntagonistToothParts)
                {
                    if (tptemp.Tooth == antagonistOfToothRef)
                    {
                        resultingAntagonistToothParts.Add(tptemp);
                        break;
                    }
                }
                DentalData.Tooth antagonistLeftOfToothRef = antagonistOfToothRef.LeftNeighbor;
                if (antagonistLeftOfToothRef != null)
                {
                    foreach (ToothPart tptemp2 in tempAntagonistToothParts)
                    {
                        if (tptemp2.Tooth == antagonistLeftOfToothRef)
                        {
                            resultingAntagonistToothParts.Add(tptemp2);
                            break;
                        }
                    }
                }
                DentalData.Tooth antagonistRightOfToothRef = antagonistOfToothRef.RightNeighbor;
                if (antagonistRightOfToothRef != null)
                {
                    foreach (ToothPart tptemp3 in tempAntagonistToothParts)
                    {
                        if (tptemp3.Tooth == antagonistRightOfToothRef)
                        {
                            resultingAntagonistToothParts.Add(tptemp3);
                            break;
                        }
                    }
                }
                DentalData.ToothPartToothNumberComparer comparer = new DentalData.ToothPartToothNumberComparer();
                resultingAntagonistToothParts.Sort(comparer);
            }
            GC.KeepAlive(this);
            return resultingAntagonistToothParts;
        }

        /// <summary>
        /// Same selection as GetAntagonistToothParts, but it returns the opposite jaw's info
        /// objects and finds the adjacent antagonist teeth by number instead of by neighbor links.
        /// For antagonist number n it looks up n, then n + 1, then n - 1, each only if
        /// ValidToothNumber accepts it. The n + 1 and n - 1 lookups run even when tooth n is
        /// missing, and the result keeps this order without sorting.
        /// </summary>
        List<TPInfoForAntagonistNeighborsReaction> GetAntagonistToothPartsInfo(ToothPart referenceTP)
        {
            List<TPInfoForAntagonistNeighborsReaction> resultingAntagonistToothPartsInfo = new List<TPInfoForAntagonistNeighborsReaction>();
            List<TPInfoForAntagonistNeighborsReaction> tempAntagonistToothPartsInfo = new List<TPInfoForAntagonistNeighborsReaction>();
            if (referenceTP == null)
            {
                return resultingAntagonistToothPartsInfo;
            }
            if (referenceTP.IsUpper.Value)
            {
                if (m_TPsInLowerJaw == null || m_TPsInLowerJaw.Count == 0)
                {
                    GC.KeepAlive(this);
                    return resultingAntagonistToothPartsInfo;
                }
                // The null and count checks apply to the part list, but the info list of the same
                // side is read; Init creates both together.
                tempAntagonistToothPartsInfo.AddRange(m_TPsInLowerJawTPInfo);
            }
            if (referenceTP.IsLower.Value)
            {
                if (m_TPsInUpperJaw == null || m_TPsInUpperJaw.Count == 0)
                {
                    GC.KeepAlive(this);
                    return resultingAntagonistToothPartsInfo;
                }
                tempAntagonistToothPartsInfo.AddRange(m_TPsInUpperJawTPInfo);
            }
            DentalData.Tooth toothRef = referenceTP.Tooth;

            if (toothRef.Jaw != null)
            {
                DentalData.Tooth antagonistOfToothRef = ((DentalData.Jaw)toothRef.Jaw)[toothRef.ToothNumberInAntagonistJaw];
                if (antagonistOfToothRef != null)
                {
                    foreach (TPInfoForAntagonistNeighborsReaction tptemp in tempAntagonistToothPartsInfo)
                    {
                        if (tptemp.ForToothPart.Tooth == antagonistOfToothRef)
                        {
                            resultingAntagonistToothPartsInfo.Add(tptemp);
                            break;
                        }
                    }
                }

                int number = toothRef.ToothNumberInAntagonistJaw + 1;
                if (DentalData.Tooth.ValidToothNumber(number))
                {
                    DentalData.Tooth antagonistPlusOfToothRef = ((DentalData.Jaw)toothRef.Jaw)[number];
                    if (antagonistPlusOfToothRef != null)
                    {
                        foreach (TPInfoForAntagonistNeighborsReaction tptemp in tempAntagonistToothPartsInfo)
                        {
                            if (tptemp.ForToothPart.Tooth == antagonistPlusOfToothRef)
                            {
                                resultingAntagonistToothPartsInfo.Add(tptemp);
                                break;
                            }
                        }
                    }
                }

                number = toothRef.ToothNumberInAntagonistJaw - 1;
                if (DentalData.Tooth.ValidToothNumber(number))
                {
                    DentalData.Tooth antagonistMinusOfToothRef = ((DentalData.Jaw)toothRef.Jaw)[number];
                    if (antagonistMinusOfToothRef != null)
                    {
                        foreach (TPInfoForAntagonistNeighborsReaction tptemp in tempAntagonistToothPartsInfo)
                        {
                            if (tptemp.ForToothPart.Tooth == antagonistMinusOfToothRef)
                            {
                                resultingAntagonistToothPartsInfo.Add(tptemp);
                                break;
                            }
                        }
                    }
                }
            }
            GC.KeepAlive(this);
            return resultingAntagonistToothPartsInfo;
        }

        /// <summary>
        /// One simulated-force step, triggered by Space. With an active pivot it uses the pivot's
        /// part and rotates it about the pivot; otherwise it takes the first object under the
        /// cursor, if that is a freeformable tooth part, and translates it. The moved part is then
        /// handed to the G propagation for antagonist reactions. Nothing happens when the cursor is
        /// over no object, even with an active pivot.
        /// </summary>
        void SimulateGForce()
        {
            if (m_Scene != null)
                if (m_Scene.ObjectsUnderCursor != null && m_Scene.ObjectsUnderCursor.Count != 0)
            {
                bool keepActingPivotPointFreeOnSimulatedG = true;
                ToothPart referenceTP = null;
                // After mouse-up the pivot is NaN, so the stored pivot part is ignored and the
                // part under the cursor is used instead.
                if (!m_ActingPivotPoint.isNaN && m_ActingPivotPointTP != null)
                {
                    referenceTP = m_ActingPivotPointTP;
                }
                else
                {
                    DentalData.ToothPart partUnderCursor= m_Scene.ObjectsUnderCursor[0].obj as DentalData.ToothPart;
                    if (partUnderCursor != null)
                    { 
                        // A part under the cursor that may not be freeformed leaves referenceTP
                        // null, and the step does nothing.
                        if (partUnderCursor.FreeformingAllowed)
                        {
                            keepActingPivotPointFreeOnSimulatedG = false;
                            referenceTP = partUnderCursor;
                        }
                    }
                }
                if (referenceTP != null)
                {
                    Vec3 G;
                    Vec3 c;
                    Vec3 gforce = new Vec3(0.0, 0.0, 1.0);
                    G = gforce;
                    // GetActingGForce replaces G with a unit z direction and sets m_g to 0.2, the
                    // step length all three branches use.
                    if (GetActingGForce(referenceTP, ref G))
                    {
                        c = referenceTP.GetCenter();
                        if (keepActingPivotPointFreeOnSimulatedG == true)
                        {
                            if (m_ActingPivotPoint.isNaN)
                            {
                                GC.KeepAlive(this);
                                return;
                            }
                            // The units digit of the tooth number picks the rotation kind. Five or
                            // more, as in 26, rotates freely toward the displaced center; below
                            // five, as in 13, keeps only the rotation across the mesial direction.
                            if (referenceTP.Tooth.ToothNumber % 10 >= 5)
                            {
                                Vec3 a, b, B;
                                // a points from the pivot to the part's center, and b from the
                                // pivot to the center moved by 0.2 along G; with G = (0, 0, 1) the
                                // target is the center raised by 0.2. The rotation about the pivot
                                // carries a onto b.
                                a = c - m_ActingPivotPoint;
                                a.Normalize();

                                B = G * m_g;
                                b = c + B - m_ActingPivotPoint;
                                b.Normalize();

                                Matrix4 invm;
                                invm = Matrix4.Rotation(a, b, m_ActingPivotPoint);

                                Matrix4 raw = referenceTP.MatrixToWorld;
                                Matrix4 mod = raw*invm;
                                referenceTP.MatrixToWorld = mod;

                                PropagateReactionToNeighborhoodAndAntagonistG(referenceTP, invm, true, false);
                            }
                            else
                            {
                                // The mesial direction comes from mesh data when it is present,
                                // otherwise from AxisMesial.
                                Vec3 directionMesialOfReferenceTp = referenceTP.GetMeshData_Direction("MesialDirection", true) ?? referenceTP.AxisMesial;
                                Vec3 rayOriginalInWorldCoords = c - m_ActingPivotPoint;
                                rayOriginalInWorldCoords.Normalize();

                                Vec3 B = G * m_g;
                                Vec3 rayTargetInWorldCoords = c + B - m_ActingPivotPoint;
                                rayTargetInWorldCoords.Normalize();

                                // The change between the two unit rays is projected into the plane
                                // through the pivot whose normal is the mesial direction, which
                                // removes its component along that direction.
                                Vec3 directionProjectionInWorld_fromRayOriginalToRayTarget = rayTargetInWorldCoords - rayOriginalInWorldCoords;

                                // This plane is meant to get the component of the direction_to_apply which is orthogonal to the mesial direction, i.e. residual direction in the occlusal plane
                                CPlane planeNormalToMesialDirection = new CPlane(directionMesialOfReferenceTp, m_ActingPivotPoint);

                                Vec3 projection_of_direction_toApply_on_plane_normal_to_our_mesial_direction = planeNormalToMesialDirection.projectVector(directionProjectionInWorld_fromRayOriginalToRayTarget);

                                // The projected change is capped at length 0.2; a length of 0.5 is
                                // scaled down to 0.2, while 0.1 stays unchanged.
                                if (projection_of_direction_toApply_on_plane_normal_to_our_mesial_direction.Length > 0.2)
                                {
                                    projection_of_direction_toApply_on_plane_normal_to_our_mesial_direction = projection_of_direction_toApply_on_plane_normal_to_our_mesial_direction.GetNormalized() * 0.2;
                                }

                                // The original ray is rebuilt from the center projected into the
                                // plane, and the target ray is that ray plus the capped change;
                                // both are normalized before the rotation is built.
                                rayOriginalInWorldCoords = planeNormalToMesialDirection.projectPoint(c) - m_ActingPivotPoint;
                                rayOriginalInWorldCoords.Normalize();
                                rayTargetInWorldCoords = rayOriginalInWorldCoords + projection_of_direction_toApply_on_plane_normal_to_our_mesial_direction;

                                rayTargetInWorldCoords.Normalize();

                                Matrix4 invm;
                                invm = Matrix4.Rotation(rayOriginalInWorldCoords, rayTargetInWorldCoords, m_ActingPivotPoint);
                                Matrix4 raw = referenceTP.MatrixToWorld;
                                Matrix4 mod = raw*invm;
                                referenceTP.MatrixToWorld = mod;
                                // Same propagation as the branch above, but with
                                // onlyMesialRotation set to true.
                                PropagateReactionToNeighborhoodAndAntagonistG(referenceTP, invm, true, true);
                            }

                        }
                        else
                        {
                            // Without a pivot the part is shifted by 0.2 along G, and the G
                            // propagation uses the part's center in place of a stored pivot.
                            Matrix4 invm;
                            invm = Matrix4.Translation(G * m_g);

                            Matrix4 raw = referenceTP.MatrixToWorld;
                            Matrix4 mod = raw*invm;
                            referenceTP.MatrixToWorld = mod;

                            PropagateReactionToNeighborhoodAndAntagonistG(referenceTP, invm, false, false);
                        }
                    }
                }
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Chooses +z or -z by jaw side and articulator orientation, and sets m_g to 0.2. With
        /// articulator orientation, lower parts get (0, 0, 1) and upper parts (0, 0, -1); without
        /// it, or when HasArticulatorOrientation is null, the signs are swapped. If neither side
        /// flag is true the result stays (0, 0, 1). Returns false, with m_g unchanged, when the
        /// part, its tooth or its jaw is null.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool GetActingGForce(ToothPart referenceTP, ref Vec3 actingGForce)
        {
            if (referenceTP != null)
            {
                if (referenceTP.Tooth != null)
                {
                    if (referenceTP.Tooth.Jaw != null)
                    {
                        bool mulBy_m1;
                        Vec3 gforceOccOrientation = new Vec3(0.0, 0.0, 1.0);
                        actingGForce = gforceOccOrientation;

                        {
                            bool? hasArticulatorOrientation = referenceTP.Tooth.Jaw.HasArticulatorOrientation;
                            mulBy_m1 = !hasArticulatorOrientation.GetValueOrDefault();
                        }

                        // The bool casts throw if IsLower or IsUpper has no value.
                        if ((bool)referenceTP.IsLower)
                        {
                            int multiplicator = 1;
                            if (mulBy_m1 == true)
                            {
                                multiplicator = -multiplicator;
                            }
                            Vec3 gforceOccOrientation2 = new Vec3(0.0, 0.0, (double)multiplicator);
                            actingGForce = gforceOccOrientation2;
                        }
                        if ((bool)referenceTP.IsUpper)
                        {
                            int multiplicator = -1;
                            if (mulBy_m1 == true)
                            {
                                multiplicator = -multiplicator;
                            }
                            Vec3 gforceOccOrientation2 = new Vec3(0.0, 0.0, (double)multiplicator);
                            actingGForce = gforceOccOrientation2;
                        }
                        m_g = 0.2;
                        return true;
                    }
                }
            }
            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Locates the moved part in its bridge neighborhood and lets only its info react against
        /// its own linked antagonists and all antagonists of the opposite jaw; the neighbors do not
        /// react on this path. With keepActingPivotPointFixed it needs a non-NaN pivot and passes
        /// m_ActingPivotPoint by reference, so the reaction can update the stored pivot. Otherwise
        /// it passes a copy of the part's center, and any change made to that copy is discarded.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool PropagateReactionToNeighborhoodAndAntagonistG(ToothPart
        referenceTP,
        Matrix4 relativeMatrix,
        [MarshalAs(UnmanagedType.U1)] bool keepActingPivotPointFixed,
        [MarshalAs(UnmanagedType.U1)] bool onlyMesialRotation)
        {
            List<ToothPart> resultingBridgeTPs = null;
            List<TPInfoForAntagonistNeighborsReaction> resultingBridgeTPInfos = null;

            if (referenceTP == null)
            {
                return false;
            }
            if (m_Scene == null)
            {
                return false;
            }

            resultingBridgeTPs = new List<ToothPart>();
            resultingBridgeTPInfos = new List<TPInfoForAntagonistNeighborsReaction>();

            if (!FindReactingNeighborhood(referenceTP, ref resultingBridgeTPs, ref resultingBridgeTPInfos))
            {
                return false;
            }

            List<ToothPart> antagonistTPs = new List<ToothPart>();
            List<TPInfoForAntagonistNeighborsReaction> antagonistTPInfos = new List<TPInfoForAntagonistNeighborsReaction>();
            // Without antagonists these lists stay empty, and ReactWithAntagonistsG then returns
            // false.
            FindReactingAntagonistParts(referenceTP, ref antagonistTPs, ref antagonistTPInfos);

            if (keepActingPivotPointFixed == true)
            {
                if (m_ActingPivotPoint.isNaN)
                {
                    GC.KeepAlive(this);
                    return false;
                }

                if (ReactWithAntagonistsG(referenceTP, relativeMatrix, ref m_ActingPivotPoint, keepActingPivotPointFixed, onlyMesialRotation, m_AllowedAntagonistReactionOffset, resultingBridgeTPs, resultingBridgeTPInfos, antagonistTPs, antagonistTPInfos) == false)
                {
                    GC.KeepAlive(this);
                    return false;
                }
            }
            else
            {
                Vec3 keepActingPivotPointFixed_vec = referenceTP.GetCenter();
                if (ReactWithAntagonistsG(referenceTP, relativeMatrix, ref keepActingPivotPointFixed_vec, false, onlyMesialRotation, m_AllowedAntagonistReactionOffset, resultingBridgeTPs, resultingBridgeTPInfos, antagonistTPs, antagonistTPInfos) == false)
                {
                    GC.KeepAlive(this);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs the reacting part's info first against its own AntagonistToothPartsInfo, then
        /// against every info in referenceAntagonistPartsInfo, in that order. A null entry or a
        /// false from any single reaction ends the loop and returns false, so the remaining
        /// antagonists are skipped; with both lists empty it returns true without acting.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        static bool ReactWithAntagonistsG(
            TPInfoForAntagonistNeighborsReaction reactingTPInfo,
            Matrix4 relativeMatrix, ref Vec3 actingPivotPoint,
            [MarshalAs(UnmanagedType.U1)] bool keepActingPivotPointFixed,
            [MarshalAs(UnmanagedType.U1)] bool onlyMesialRotation,
            float allowedReactionOffset,
            List<TPInfoForAntagonistNeighborsReaction> referenceAntagonistPartsInfo)
        {
            if (reactingTPInfo != null && referenceAntagonistPartsInfo != null)
            {
                List<TPInfoForAntagonistNeighborsReaction> antagoTemp = new List<TPInfoForAntagonistNeighborsReaction>();
                List<TPInfoForAntagonistNeighborsReaction> ownAntagonistInfos = reactingTPInfo.AntagonistToothPartsInfo;
                if (ownAntagonistInfos != null)
                {
                    if (ownAntagonistInfos.Count > 0)
                    {
                        antagoTemp.AddRange(ownAntagonistInfos);
                    }
                }
                if (referenceAntagonistPartsInfo.Count > 0)
                {
                    antagoTemp.AddRange(referenceAntagonistPartsInfo);
                }
                foreach (TPInfoForAntagonistNeighborsReaction referenceAntagonistTP in antagoTemp)
                {
                    bool broughtOutOfContact;

                    if (referenceAntagonistTP == null)
                    {
                        return false;
                    }

                    // Without a fixed pivot the plain BringOutOfContactWithAntagonist is used;
                    // with one, the fixed-pivot variant also receives onlyMesialRotation.
                    if (keepActingPivotPointFixed == false)
                    {
                        broughtOutOfContact = BringOutOfContactWithAntagonist(reactingTPInfo, referenceAntagonistTP, ref actingPivotPoint, allowedReactionOffset);
                    }
                    else
                    {
                        broughtOutOfContact = BringOutOfContactWithAntagonistG_FixedPivotPoint(reactingTPInfo, referenceAntagonistTP, ref actingPivotPoint, allowedReactionOffset, onlyMesialRotation);
                    }
                    if (!broughtOutOfContact)
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Validates the lists the way ReactWithAntagonists does, rejects a pivot equal to
        /// Vec3.NaN, and forwards only referenceTP's own info to the info-level overload above.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        static bool ReactWithAntagonistsG(
            ToothPart referenceTP,
            DentalBaseDotNet.Matrix4 relativeMatrix,
            ref DentalBaseDotNet.Vec3 actingPivotPoint,
            [MarshalAs(UnmanagedType.U1)] bool keepActingPivotPointFixed,
            [MarshalAs(UnmanagedType.U1)] bool onlyMesialRotation,
            float allowedReactionOffset,
            List<ToothPart> referenceNeighboringTPs, List<TPInfoForAntagonistNeighborsReaction> referenceNeighboringTPInfos,
            List<ToothPart> referenceAntagonistParts, List<TPInfoForAntagonistNeighborsReaction> referenceAntagonistPartsInfo)
        {
            if (referenceTP != null && referenceNeighboringTPs != null && referenceNeighboringTPInfos != null)
            {
                if (referenceNeighboringTPs.Count != referenceNeighboringTPInfos.Count)
                {
                    return false;
                }
                if (referenceAntagonistParts != null && referenceAntagonistPartsInfo != null)
                {
                    if (referenceAntagonistParts.Count != 0 && referenceAntagonistParts.Count == referenceAntagonistPartsInfo.Count)
                    {
                        if (actingPivotPoint == DentalBaseDotNet.Vec3.NaN)
                        {
                            return false;
                        }
                        int referenceTPTP = referenceNeighboringTPs.IndexOf(referenceTP);
                        if (referenceTPTP == -1)
                        {
                            return false;
                        }
                        bool res = ReactWithAntagonistsG(referenceNeighboringTPInfos[referenceTPTP], relativeMatrix, ref actingPivotPoint, keepActingPivotPointFixed, onlyMesialRotation, allowedReactionOffset, referenceAntagonistPartsInfo);
                        return res;
                    }
                    return false;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Single-pair form of the dispatch in ReactWithAntagonistsG: without a fixed pivot it
        /// calls BringOutOfContactWithAntagonist, otherwise the fixed-pivot variant with
        /// onlyMesialRotation. Returns false when either info is null.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        static bool BringOutOfContactWithAntagonistG(
            TPInfoForAntagonistNeighborsReaction reactingTPInfo,
            TPInfoForAntagonistNeighborsReaction reactingAntagonistInfo,
            ref Vec3 actingPivotPoint,
            float allowedReactionOffset,
            [MarshalAs(UnmanagedType.U1)] bool keepActingPivotPointFixed,
            [MarshalAs(UnmanagedType.U1)] bool onlyMesialRotation)
        {
            if (reactingTPInfo != null && reactingAntagonistInfo != null)
            {
                if (keepActingPivotPointFixed == false)
                {
                    return BringOutOfContactWithAntagonist(reactingTPInfo, reactingAntagonistInfo, ref actingPivotPoint, allowedReactionOffset);
                }

                return BringOutOfContactWithAntagonistG_FixedPivotPoint(reactingTPInfo, reactingAntagonistInfo, ref actingPivotPoint, allowedReactionOffset, onlyMesialRotation);
            }
            return false;
        }

        /// <summary>
        /// Back-correction path for a part dragged about the active pivot. It first multiplies the
        /// part's MatrixToWorld by the inverse of relativeMatrix, and that change stays even when a
        /// later check returns false. It goes on only when a pivot is active and referenceTP is the
        /// pivot's part. It then queries GetActingForceAndMouseCollisionPointFrom_A2, runs the
        /// antagonist reaction, and queries again, returning that last result.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool PropagateReactionToNeighborhoodAndAntagonist_A2(ToothPart referenceTP,
        DentalBaseDotNet.Matrix4 relativeMatrix,
        [MarshalAs(UnmanagedType.U1)] bool stickToAntagonist)
        {
            List<ToothPart> resultingBridgeTPs = null;
            List<TPInfoForAntagonistNeighborsReaction> resultingBridgeTPInfos = null;

            if (referenceTP == null)
            {
                return false;
            }
            if (m_Scene == null)
            {
                return false;
            }
            DentalBaseDotNet.Matrix4 rm = relativeMatrix.Inverse();

            referenceTP.MatrixToWorld = referenceTP.MatrixToWorld * rm;

            if (m_ActingPivotPoint.isNaN)
            {
                GC.KeepAlive(this);
                return false;
            }

            // A drag of any part other than the pivot's part stops here, after its matrix has
            // already been changed above.
            if ((referenceTP != m_ActingPivotPointTP) || (m_ActingPivotPointTP == null))
            {
                return false;
            }

            resultingBridgeTPs = new List<ToothPart>();
            resultingBridgeTPInfos = new List<TPInfoForAntagonistNeighborsReaction>();

            if (!FindReactingNeighborhood(referenceTP, ref resultingBridgeTPs, ref resultingBridgeTPInfos))
            {
                return false;
            }

            List<DentalData.ToothPart> antagonistTPs = new List<DentalData.ToothPart>();
            List<TPInfoForAntagonistNeighborsReaction> antagonistTPInfos = new List<TPInfoForAntagonistNeighborsReaction>();
            FindReactingAntagonistParts(referenceTP, ref antagonistTPs, ref antagonistTPInfos);

            Vec3 tempGforce = Vec3.NaN;
            Vec3 tempMousePos = Vec3.NaN;
            Vec3 staticPivotPoint = Vec3.NaN;
            // The two queries share the same local force, mouse-position and pivot vectors by
            // reference; a false from the first one ends the call before any antagonist reaction.
            if (GetActingForceAndMouseCollisionPointFrom_A2(m_Scene,
                referenceTP, relativeMatrix, m_ActingPivotPoint,
                ref tempGforce, ref tempMousePos, ref staticPivotPoint) == false)
            {
                    return false;
            }

            // m_ActingPivotPoint is passed by reference, so the reaction can move the stored pivot
            // that the second query then reads.
            if (ReactWithAntagonists_A2(referenceTP, relativeMatrix, ref m_ActingPivotPoint,
                                      m_AllowedAntagonistReactionOffset, resultingBridgeTPs, resultingBridgeTPInfos, antagonistTPs, antagonistTPInfos, stickToAntagonist) == false)
            {
                return false;
            }

            return GetActingForceAndMouseCollisionPointFrom_A2(m_Scene,
                referenceTP, relativeMatrix, m_ActingPivotPoint,
                ref tempGforce, ref tempMousePos, ref staticPivotPoint);
        }

        /// <summary>
        /// Validates the lists like ReactWithAntagonists, rejects a pivot equal to Vec3.NaN, and
        /// passes only referenceTP's info together with all antagonist infos to the info-level A2
        /// reaction, returning its result.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool ReactWithAntagonists_A2(ToothPart referenceTP,
	DentalBaseDotNet.Matrix4 relativeMatrix, ref DentalBaseDotNet.Vec3 actingPivotPoint,
                                    float allowedReactionOffset, 
                                    List<ToothPart> referenceNeighboringTPs, List<TPInfoForAntagonistNeighborsReaction> referenceNeighboringTPInfos,
                                     List<ToothPart> referenceAntagonistParts, List<TPInfoForAntagonistNeighborsReaction> referenceAntagonistPartsInfo,
                                     [MarshalAs(UnmanagedType.U1)] bool stickToAntagonist)
        {
            if (referenceTP != null && referenceNeighboringTPs != null && referenceNeighboringTPInfos != null)
            {
                if (referenceNeighboringTPs.Count != referenceNeighboringTPInfos.Count)
                {
                    GC.KeepAlive(this);
                    return false;
                }
                if (referenceAntagonistParts != null && referenceAntagonistPartsInfo != null)
                {
                    if (referenceAntagonistParts.Count != 0 && referenceAntagonistParts.Count == referenceAntagonistPartsInfo.Count)
                    {
                        if (actingPivotPoint == DentalBaseDotNet.Vec3.NaN)
                        {
                            GC.KeepAlive(this);
                            return false;
                        }
                        int referenceTPTP = referenceNeighboringTPs.IndexOf(referenceTP);
                        if (referenceTPTP == -1)
                        {
                            GC.KeepAlive(this);
                            return false;
                        }
                        bool outOfContactWithAntagonist_A2Ret = true;
                        outOfContactWithAntagonist_A2Ret = ReactWithAntagonists_A2(referenceNeighboringTPInfos[referenceTPTP], relativeMatrix, ref actingPivotPoint, allowedReactionOffset, referenceAntagonistPartsInfo, stickToAntagonist);
                        GC.KeepAlive(this);
                        return outOfContactWithAntagonist_A2Ret;
                    }
                    GC.KeepAlive(this);
                    return false;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Chooses the rotation reaction by the units digit of the tooth number. Below five, as in
        /// 22, it goes to the Front variant; otherwise, as in 47, to the Pre_Molar variant. Returns
        /// false on null infos or a pivot equal to Vec3.NaN.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool ReactWithAntagonistWithRotationReaction_A2(
            TPInfoForAntagonistNeighborsReaction reactingTPInfo,
            TPInfoForAntagonistNeighborsReaction reactingAntagonistInfo,
            ref Vec3 actingPivotPoint,
            float allowedReactionOffset,
            [MarshalAs(UnmanagedType.U1)] bool stickToAntagonist)
        {
            if (reactingTPInfo != null && reactingAntagonistInfo != null)
            {
                if (actingPivotPoint == DentalBaseDotNet.Vec3.NaN)
                {
                    GC.KeepAlive(this);
                    return false;
                }

                if (reactingTPInfo.ForToothPart.Tooth.ToothNumber % 10 < 5)
                {
                    GC.KeepAlive(this);
                    return ReactWithAntagonistWithRotationReaction_Front_A2(reactingTPInfo, reactingAntagonistInfo, ref actingPivotPoint, allowedReactionOffset, stickToAntagonist);
                }
                return ReactWithAntagonistWithRotationReaction_Pre_Molar_A2(reactingTPInfo, reactingAntagonistInfo, ref actingPivotPoint, allowedReactionOffset, stickToAntagonist);
            }
            return false;
        }

        /// <summary>
        /// Moves the viewer's mouse position onto a scene point: the point is mapped with
        /// m_Scene.ScreenMatrix, cut to whole pixels and handed to the renderer, followed by a
        /// native pixel read at that position. pScene is only checked for null, and all the work
        /// goes through m_Scene. NaN or infinite points are ignored.
        /// </summary>
        void UpdateMousePositionTo(Scene pScene, Vec3 positionInScene)
        {
            if (pScene != null)
            {
                if (positionInScene.isNaN_Or_Infinity)
                {
                    GC.KeepAlive(this);
                }
                else {
                    Matrix4 screenMatrix = m_Scene.ScreenMatrix;
                    Vec3 vecOut;
                    vecOut = screenMatrix.Mult(positionInScene);
                    // The int casts cut off the fraction; (412.8, 97.3) becomes pixel (412, 97).
                    Point pnt = new Point((int)vecOut.x, (int)vecOut.y);
                    m_Scene.SetMousePositionDirectlyByRenderer(pnt);

                    m_Scene.getViewerNative().OGL_readPixelAtMousePos();

                    GC.KeepAlive(this);
                }
            }
        }

        /// <summary>
        /// Ends any pivot interaction: clears the pivot to NaN, hides all five markers and clears
        /// m_needBackRotationCorrection. m_ActingPivotPointTP keeps its value, but with a NaN pivot
        /// SimulateGForce ignores it and the A2 path returns false.
        /// </summary>
        void _OnViewerMouseUp(object sender, System.Windows.Forms.MouseEventArgs args)
        {
            m_ActingPivotPoint = Vec3.NaN;

            if (m_ActingPivotPoint_acting != null)
            {
                m_ActingPivotPoint_acting.Visible = false;
            }
            if (m_ActingPivotPoint_back_correcting != null)
            {
                m_ActingPivotPoint_back_correcting.Visible = false;
            }
            if (m_Current_Reference_Dir != null)
            {
                m_Current_Reference_Dir.Visible = false;
            }
            if (m_Start_Reference_Dir != null)
            {
                m_Start_Reference_Dir.Visible = false;
            }
            if (m_End_Reference_Dir != null)
            {
                m_End_Reference_Dir.Visible = false;
            }

            m_needBackRotationCorrection = false;
        }

        /// <summary>
        /// Managed cleanup runs only when disposing is true; a false argument does nothing.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleaseManagedResources();
            }
        }

        /// <summary>
        /// Releases managed resources and suppresses finalization. A second call only repeats the
        /// unsubscriptions, since the release has already nulled the info lists and markers.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
