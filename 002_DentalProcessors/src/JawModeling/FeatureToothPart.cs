//-------------------------------------------------------------------------
#region Using Directives
using DentalBaseDotNet;
using DentalConfig;
using DentalHelperLib;
using DentalData;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DentalBase;

#endregion Using Directives
//-------------------------------------------------------------------------

namespace JawModeling
{
    //-------------------------------------------------------------------------

    public partial class FeatureToothPart : IDisposable
    {
        #region Public Properties

        /// <summary>
        /// Optional reference to a second tooth part, the denture UFO part. When it is set,
        /// MarkAsPinned writes a user-changed pinning flag on it and
        /// UpdateAdditionalMetadataFromUFO writes the left or right pinned flag on it. It is
        /// excluded from serialization like the other object references here.
        /// </summary>
        [NonSerialized]
        public ToothPart m_UFOrefTP = null;
        /// <summary>
        /// Starts as the value of MeshMarkedAsHavingSelfIntersections, so a mesh stored with the
        /// self-intersection marker set to 1 begins in need of distance correction.
        /// NeedDistanceCorrectionWith combines it with the opposing part's flag.
        /// </summary>
        public bool m_NeedDistanceCorrection = false;
        /// <summary>
        /// Set to true by the constructor and cleared by ChainMode_UndoRedo_Done. It tells callers
        /// whether the collision mesh data cached at construction still matches the part after an
        /// undo or redo.
        /// </summary>
        public bool m_FTPCollisionMeshInfo_Valid_AfterUndoRedo = false;

        #endregion Public Properties

        #region Private Members

        /// <summary>
        /// The tooth part this object wraps. Almost every method reads or writes its mesh data
        /// keys, backups and axes, and returns early or falls back to a default when it is null.
        /// </summary>
        [NonSerialized]
        private ToothPart m_ToothPart;

        /// <summary>
        /// Combined list of every sphere of all four kinds. Each Init method adds new spheres to
        /// both this list and its own per-kind list, and removes old ones from both. Selection,
        /// transforms and cleanup go through this list only.
        /// </summary>
        [NonSerialized]
        private List<FeatureControlSphere> m_AllFeatureControlSpheres;

        /// <summary>
        /// Holds at most one sphere, the tooth centre, built by InitCenterFeaturePoints.
        /// </summary>
        [NonSerialized]
        private List<FeatureControlSphere> m_CenterFeatureControlSpheres;

        [NonSerialized]
        private List<FeatureControlSphere> m_BuccalFeatureControlSpheres;

        /// <summary>
        /// Holds at most one sphere of type ControlPoint. Its visibility also follows the tooth
        /// part through _OnVisibilityChanged and FTPControlsMustBeShown.
        /// </summary>
        [NonSerialized]
        private List<FeatureControlSphere> m_ControlFeatureControlSpheres;

        /// <summary>
        /// Unlike the other kinds, this list holds one sphere per position that
        /// ComputeOcclusalFeaturePoints returns.
        /// </summary>
        [NonSerialized]
        private List<FeatureControlSphere> m_OcclusalFeatureControlSpheres;

        private bool m_Show;
        /// <summary>
        /// The requested visibility for control spheres. It is pushed to each control sphere's
        /// FCSMustBeShown flag by the FTPControlsMustBeShown setter.
        /// </summary>
        private bool m_FTPControlsMustBeShown;
        private bool m_IsForApplicableTeeth;
        private bool m_IsVisibleDuringProcessing;
        /// <summary>
        /// The in-memory pinned state. The IsFixed setter also writes it to the
        /// "ChainLockedToothPart" mesh data key. PinVitually changes only this field.
        /// </summary>
        private bool m_IsFixed;

        /// <summary>
        /// The lower and upper limits for the per-axis size ratio checked in ToothSizeInRange. They
        /// are read once from application settings in the constructor.
        /// </summary>
        private float m_underScalingRatio;
        private float m_overScalingRatio;

        // Grandeurs de la dent en millimetres
        private Double m_ToothModelInitialExtendsX;
        /// <summary>
        /// Full extents along the oriented box axes, captured once at construction. They are the
        /// reference for later size-ratio checks.
        /// </summary>
        private Double m_ToothModelInitialExtendsY;
        private Double m_ToothModelInitialExtendsZ;

        /// <summary>
        /// Raw pointers filled by CloseAndCacheMeshForCollisionMeshInfo and
        /// CacheClosedMeshPointSearch. The getters FTPClosedCachedMesh and
        /// GetClosedCachedMeshPointSearch hand these pointers out directly.
        /// </summary>
        [NonSerialized]
        private unsafe PointSearch* m_FTPClosedCachedMeshPointSearch = null;

        [NonSerialized]
        private unsafe IMesh* m_FTPClosedCachedMesh = null;

        /// <summary>
        /// The chain this part belongs to, assigned through FTPJawChain. The IsFixed setter updates
        /// cords only when this is non-null and the chain is valid and active. _OnVisibilityChanged
        /// mirrors tooth visibility onto its controls.
        /// </summary>
        [NonSerialized]
        private JawChain m_ftpIsInThisJawChain = null;

        /// <summary>
        /// The opacity range for the virtual tooth, copied from the chain-mode placement disc
        /// settings in the constructor.
        /// </summary>
        private double m_VirtualToothOpacityMin = 0.0;

        private double m_VirtualToothOpacityMax = 0.0;

        #endregion Private Members

        //-------------------------------------------------------------------------

        public unsafe FeatureToothPart(ToothPart tp, [MarshalAs(UnmanagedType.U1)] bool isForApplicableTeeth)
        {
            // Initialize the feature tooth part
            m_ToothPart = tp;
            // Default state: shown, controls hidden, visible during processing, not pinned, and no
            // UFO reference yet.
            m_Show = true;
            m_FTPControlsMustBeShown = false;
            m_IsForApplicableTeeth = isForApplicableTeeth;
            m_IsVisibleDuringProcessing  = true;
            m_IsFixed = false;
            m_UFOrefTP = null;

            m_FTPCollisionMeshInfo_Valid_AfterUndoRedo = true;

            // This reads mesh data through m_ToothPart, so it must come after m_ToothPart is
            // assigned above.
            m_NeedDistanceCorrection = MeshMarkedAsHavingSelfIntersections();

            m_underScalingRatio = (float)Config.ApplicationSettings.ChainModeUnderScalingRatio;
            m_overScalingRatio = (float)Config.ApplicationSettings.ChainModeOverScalingRatio;

            m_AllFeatureControlSpheres = new List<FeatureControlSphere>();
            m_CenterFeatureControlSpheres = new List<FeatureControlSphere>();
            m_OcclusalFeatureControlSpheres = new List<FeatureControlSphere>();
            m_BuccalFeatureControlSpheres = new List<FeatureControlSphere>();
            m_ControlFeatureControlSpheres = new List<FeatureControlSphere>();

            // The two Set calls write the "AxisMesialInChain" and "AxisOcclusalInChain" mesh data
            // before the properties below read them. This way the getters find stored directions
            // instead of falling into their rebuild path. Despite its name, toothCenter holds the
            // mesial direction, not a point.
            SetToothAxisMesialInChain();
            SetToothAxisOcclusalInChain();
            Vec3 toothCenter = AxisMesialInChain;
            Vec3 toothOcclusal = AxisOcclusalInChain;

            // The occlusal and mesial directions go in that order, the same order ToothSizeInRange
            // uses. Using the same order keeps the captured extents and later extents comparable
            // axis by axis.
            OBox3 toothBBOX = tp.GetBoundingBoxO_XY(toothOcclusal, toothCenter);

            // Each box axis length is doubled to give the stored extent. For example, an X axis
            // length of 4.0 is stored as 8.0. ToothSizeInRange doubles its own box the same way
            // before dividing.
            m_ToothModelInitialExtendsX = toothBBOX.AxisLengths.GetX() * 2.0;
            m_ToothModelInitialExtendsY = toothBBOX.AxisLengths.GetY() * 2.0;
            m_ToothModelInitialExtendsZ = toothBBOX.AxisLengths.GetZ() * 2.0;

            m_FTPClosedCachedMesh = null;
            // Each cached pointer is reset to null right before the call that fills it.
            CloseAndCacheMeshForCollisionMeshInfo();
            m_FTPClosedCachedMeshPointSearch = null;
            CacheClosedMeshPointSearch();

            m_ftpIsInThisJawChain = null;

            // watch tooth part visibility to change inactive features
            m_ToothPart.OnVisibilityChanged -= new OnVisibilityChangedEvent(this._OnVisibilityChanged);
            // Removing the handler before adding it means a handler already attached for this
            // instance is not added twice. .NET delegate removal matches on the same target and
            // method.
            m_ToothPart.OnVisibilityChanged += new OnVisibilityChangedEvent(this._OnVisibilityChanged);

            m_VirtualToothOpacityMin = Config.ApplicationSettings.ChainModePlacementDiscOpacityMin;
            m_VirtualToothOpacityMax = Config.ApplicationSettings.ChainModePlacementDiscOpacityMax;

            // Keeps this instance reachable until the end of the constructor. The same call recurs
            // at the exit points of most members below.
            GC.KeepAlive(this);
        }

		//-------------------------------------------------------------------------

        void cleanup()
		{
			// tooth part visibility
			this.m_ToothPart.OnVisibilityChanged -= new OnVisibilityChangedEvent(this._OnVisibilityChanged);
			// Disposes every sphere through the combined list, which holds all four kinds, then
			// clears that list. The per-kind lists are left as they are. Because of the Clear, a
			// second cleanup finds the list empty and disposes nothing again.
			if (null != this.m_AllFeatureControlSpheres)
			{
				foreach (FeatureControlSphere fcsp in this.m_AllFeatureControlSpheres)
				{
					if (null != fcsp)
						fcsp.Dispose();
				}
				this.m_AllFeatureControlSpheres.Clear();
			}
            // Runs last, after the event handler is detached and the spheres are gone.
            removeFTPdataFromMemory();
		}


		//-------------------------------------------------------------------------
		public Vec3 AxisMesialInChain
		{
			get
			{
				// With no tooth part, returns the unit X vector as the default mesial direction.
				if (m_ToothPart == null)
				{
					Vec3 resx1 = new Vec3(1.0, 0.0, 0.0);
					GC.KeepAlive(this);
					return resx1;
				}

				// The fallback is a zero vector, so a missing key falls into the rebuild branch
				// below, just like a stored NaN, infinite or zero direction.
				Vec3 meshAxisMesialInChain = m_ToothPart.GetMeshData_Direction("AxisMesialInChain", true).GetValueOrDefault(new Vec3(0.0, 0.0, 0.0));

				if (meshAxisMesialInChain.isNaN_Or_Infinity || meshAxisMesialInChain.isZeroVector)
				{
					// The getter can write mesh data here. It rebuilds the stored direction and
					// then re-reads it, falling back to the part's own AxisMesial if the key is
					// still absent.
					SetToothAxisMesialInChain();
					meshAxisMesialInChain = m_ToothPart.GetMeshData_Direction("AxisMesialInChain", true).GetValueOrDefault(m_ToothPart.AxisMesial);
				}

				GC.KeepAlive(this);
				return meshAxisMesialInChain;
			}
		}


        /// <summary>
        /// Builds the chain mesial direction from the "MesialDirection" key, defaulting to the
        /// part's AxisMesial. If that value is NaN, infinite or zero, it uses the owning Tooth's
        /// mesial axis instead. It stores that axis and also overwrites the part's AxisMesial with
        /// it.
        /// </summary>
        public void SetToothAxisMesialInChain()
        {
            if (m_ToothPart != null)
            {
                Vec3 meshMesialAxis = m_ToothPart.GetMeshData_Direction("MesialDirection", true).GetValueOrDefault(m_ToothPart.AxisMesial);
                if (meshMesialAxis.isNaN_Or_Infinity || meshMesialAxis.isZeroVector)
                {
                    // old file
                    ToothPart tp = m_ToothPart;
                    meshMesialAxis = tp.Tooth.AxisMesial;
                    tp.SetMeshData_Direction("AxisMesialInChain", meshMesialAxis, true, true);
                    m_ToothPart.AxisMesial = meshMesialAxis;
                }
                else
                {
                    m_ToothPart.SetMeshData_Direction("AxisMesialInChain", meshMesialAxis, true, true);
                }

                GC.KeepAlive(this);
            }
        }


        /// <summary>
        /// The occlusal counterpart of AxisMesialInChain, with unit Z as the default when there is
        /// no tooth part. Reading it can also rewrite the stored direction.
        /// </summary>
        public Vec3 AxisOcclusalInChain
        {
            get
            {
                if (m_ToothPart == null)
                {
                    Vec3 resx1 = new Vec3(0.0, 0.0, 1.0);
                    GC.KeepAlive(this);
                    return resx1;
                }

                Vec3 meshAxisOcclusalInChain = m_ToothPart.GetMeshData_Direction("AxisOcclusalInChain", true).GetValueOrDefault(new Vec3(0.0, 0.0, 0.0));

                if (meshAxisOcclusalInChain.isNaN_Or_Infinity || meshAxisOcclusalInChain.isZeroVector)
                {
                    SetToothAxisOcclusalInChain();
                    meshAxisOcclusalInChain = m_ToothPart.GetMeshData_Direction("AxisOcclusalInChain", true).GetValueOrDefault(m_ToothPart.AxisOcclusal);
                }

                GC.KeepAlive(this);
                return meshAxisOcclusalInChain;
            }
        }

        /// <summary>
        /// The occlusal counterpart of SetToothAxisMesialInChain. It reads "OcclusalDirection", and
        /// falls back to the owning Tooth's occlusal axis when the value is NaN, infinite or zero.
        /// </summary>
        public void SetToothAxisOcclusalInChain()
        {
            if (m_ToothPart != null)
            {
                Vec3 meshOcclusalAxis = m_ToothPart.GetMeshData_Direction("OcclusalDirection", true).GetValueOrDefault(m_ToothPart.AxisOcclusal);
                if (meshOcclusalAxis.isNaN_Or_Infinity || meshOcclusalAxis.isZeroVector)
                {
                    // old file
                    ToothPart tp = m_ToothPart;
                    meshOcclusalAxis = tp.Tooth.AxisOcclusal;
                    tp.SetMeshData_Direction("AxisOcclusalInChain", meshOcclusalAxis, true, true);
                    m_ToothPart.AxisOcclusal = meshOcclusalAxis;
                }
                else
                {
                    m_ToothPart.SetMeshData_Direction("AxisOcclusalInChain", meshOcclusalAxis, true, true);
                }

                GC.KeepAlive(this);

            }
        }

        //-------------------------------------------------------------------------
        public Vec3 ComputeReferenceCenterInChain()
        {
            // With no tooth part the result is the origin. GetPositionFCS_Center passes this
            // origin on when no centre sphere exists either.
            if (m_ToothPart == null)
            {
                Vec3 resx1 = new Vec3(0.0, 0.0, 0.0);
                GC.KeepAlive(this);
                return resx1;
            }

            Vec3 toothCenter = AxisMesialInChain;
            Vec3 toothOcclusal = AxisOcclusalInChain;

            // Both axis getters run first, so any missing or invalid stored axes are rebuilt
            // before the centre is computed.
            Vec3 computedRefCenterInChain = ComputeReferenceCenterInChainFor(m_ToothPart, toothOcclusal, toothCenter);

            GC.KeepAlive(this);
            return computedRefCenterInChain;
        }

         // ----------------------------------------------------------------------------
        public bool NeedDistanceCorrection
        {
            [param: MarshalAs(UnmanagedType.U1)]
            set { m_NeedDistanceCorrection = value; }

            [return: MarshalAs(UnmanagedType.U1)]
            get { return m_NeedDistanceCorrection; }
        }

    
        // ----------------------------------------------------------------------------
        [return: MarshalAs(UnmanagedType.U1)]
        public bool MeshMarkedAsHavingSelfIntersections()
        {
            // A missing key reads as 0. Only the value 1 counts as marked, so any other stored
            // integer gives false.
            if(null == m_ToothPart)
                return false;

            bool returnval = (1 == m_ToothPart.GetMeshData_Int("ChainMode_MeshHasSelfIntersections").GetValueOrDefault(0));
            GC.KeepAlive(this);
            return returnval;
        }

        // ----------------------------------------------------------------------------
        public static void MarkMeshAsHavingSelfIntersections(ToothPart tp, int valToUse)
        {
            if (tp != null)
            {
                // Writes whatever integer is passed. MeshMarkedAsHavingSelfIntersections treats
                // only 1 as marked. A null part is ignored.
                tp.SetMeshData_Int("ChainMode_MeshHasSelfIntersections", valToUse);
            }
        }

        // ----------------------------------------------------------------------------
        /**
         * If either of both tooth parts need correction
         */
        [return: MarshalAs(UnmanagedType.U1)]
        public bool NeedDistanceCorrectionWith(FeatureToothPart oppFtp)
        {
            GC.KeepAlive(this);
            // oppFtp must not be null, because its flag is read directly. The result is true as
            // soon as either part needs correction.
            return (m_NeedDistanceCorrection || oppFtp.m_NeedDistanceCorrection);
        }
        #region Plain Features

        // ----------------------------------------------------------------------------
        private void RemoveFromAllFeatureControlSpheres(List<FeatureControlSphere> kindList)
        {
            // Each sphere is removed from the combined list and then disposed. The caller's
            // per-kind list still holds the disposed spheres afterwards, which is why every Init
            // method clears it right after this call. Null entries are skipped.
            foreach (FeatureControlSphere fcsp in kindList)
            {
                if (null == fcsp)
                    continue;
                if (null != m_AllFeatureControlSpheres)
                    m_AllFeatureControlSpheres.Remove(fcsp);
                fcsp.Dispose();
            }
        }

        // ----------------------------------------------------------------------------
        [return: MarshalAs(UnmanagedType.U1)]
        public bool InitControlPoint()
        {
            if (m_ControlFeatureControlSpheres == null)
                return false;

            // The earlier spheres of this kind are taken out of the combined list and disposed
            // before the per-kind list is cleared.
            RemoveFromAllFeatureControlSpheres(m_ControlFeatureControlSpheres);
            m_ControlFeatureControlSpheres.Clear();
            List<Vec3> controlPos = new List<Vec3>();
            // Only the first computed position is used. Any further positions are ignored, so
            // there is at most one control sphere.
            ComputeControlPoint(controlPos);
            
            if (controlPos != null && controlPos.Count > 0 && m_ControlFeatureControlSpheres != null && m_AllFeatureControlSpheres != null)
            {
                Vec3 controlPosition = controlPos[0];
                FeatureControlSphere contFsp = new FeatureControlSphere(this, controlPosition, FeaturePointType.ControlPoint);
                m_ControlFeatureControlSpheres.Add(contFsp);
                m_AllFeatureControlSpheres.Add(contFsp);

                GC.KeepAlive(this);
                return true;
            }

            // When no position comes back, the old control spheres have already been removed. The
            // part is left with none.
            return false;
        }

        // ----------------------------------------------------------------------------
        [return: MarshalAs(UnmanagedType.U1)]
        public bool InitCenterFeaturePoints()
        {
            if (m_CenterFeatureControlSpheres == null)
                return false;

            // The same remove, clear and rebuild order as InitControlPoint. The position comes
            // from ComputeCenterFeaturePoints, which adds exactly one reference centre when the
            // tooth part exists.
            RemoveFromAllFeatureControlSpheres(m_CenterFeatureControlSpheres);
            m_CenterFeatureControlSpheres.Clear();
            List<Vec3> centerPos = new List<Vec3>();
            ComputeCenterFeaturePoints(centerPos);

            if (centerPos != null && centerPos.Count > 0 && m_CenterFeatureControlSpheres != null && m_AllFeatureControlSpheres != null)
            {
                Vec3 centerPosition = centerPos[0];
                FeatureControlSphere centerFsp = new FeatureControlSphere(this, centerPosition, FeaturePointType.ToothCenter);
                m_CenterFeatureControlSpheres.Add(centerFsp);
                m_AllFeatureControlSpheres.Add(centerFsp);

                GC.KeepAlive(this);
                return true;
            }

            return false;
        }

        // ----------------------------------------------------------------------------
        [return: MarshalAs(UnmanagedType.U1)]
        public bool InitOcclusalFeaturePoints()
        {
            if (m_OcclusalFeatureControlSpheres == null)
                return false;

            RemoveFromAllFeatureControlSpheres(m_OcclusalFeatureControlSpheres);
            m_OcclusalFeatureControlSpheres.Clear();
            List<Vec3> occlusalPos = new List<Vec3>();
            ComputeOcclusalFeaturePoints(occlusalPos);

            if (occlusalPos != null && occlusalPos.Count > 0 && m_OcclusalFeatureControlSpheres != null && m_AllFeatureControlSpheres != null)
            {
                foreach (Vec3 occlusalPosition in occlusalPos)
                {
                    // Every occlusal position becomes its own sphere, and all of them get the type
                    // AntagonistCuspContact1. For example, three returned positions give three
                    // spheres in both lists.
                    FeatureControlSphere occlusalFsp = new FeatureControlSphere(this, occlusalPosition, FeaturePointType.AntagonistCuspContact1);
                    m_OcclusalFeatureControlSpheres.Add(occlusalFsp);
                    m_AllFeatureControlSpheres.Add(occlusalFsp);
                }

                GC.KeepAlive(this);
                return true;
            }

            return false;
        }

         // ----------------------------------------------------------------------------
        [return: MarshalAs(UnmanagedType.U1)]
        public bool InitBuccalFeaturePoints()
        {
            if (m_BuccalFeatureControlSpheres == null)
                return false;

            // The same remove, clear and rebuild order as the centre and control kinds. Only the
            // first buccal position becomes a sphere.
            RemoveFromAllFeatureControlSpheres(m_BuccalFeatureControlSpheres);
            m_BuccalFeatureControlSpheres.Clear();
            List<Vec3> buccalPos = new List<Vec3>();
            ComputeBuccalFeaturePoints(buccalPos);

            if (buccalPos != null && buccalPos.Count > 0 && m_BuccalFeatureControlSpheres != null && m_AllFeatureControlSpheres != null)
            {
                Vec3 buccalPosition = buccalPos[0];
                FeatureControlSphere buccalFsp = new FeatureControlSphere(this, buccalPosition, FeaturePointType.BuccalPoint);
                m_BuccalFeatureControlSpheres.Add(buccalFsp);
                m_AllFeatureControlSpheres.Add(buccalFsp);

                GC.KeepAlive(this);
                return true;
            }

            return false;
        }

    
        // ----------------------------------------------------------------------------
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ComputeCenterFeaturePoints(List<Vec3> refPos)
        {
            // When the list or the tooth part is null, the list is left untouched and false is
            // returned. Otherwise it is cleared and holds exactly one point.
            if (refPos != null && m_ToothPart != null)
            {
                refPos.Clear();
                
                Vec3 referenceCenterInChain = ComputeReferenceCenterInChain();

                refPos.Add(referenceCenterInChain);

                GC.KeepAlive(this);
                return true;
            }

            return false;
        }

        // ----------------------------------------------------------------------------
        public void GetCenterPoints(List<Vec3> positions)
        {
            // The output list is cleared even when no centre spheres exist, so the caller then
            // gets an empty list. Positions are taken in world space from PositionGlobal.
            if (null != positions)
            {
                positions.Clear();
                if (null != m_CenterFeatureControlSpheres)
                {
                    foreach (FeatureControlSphere fcs in this.m_CenterFeatureControlSpheres)
                    {
                        Vec3 pos = fcs.PositionGlobal;
                        positions.Add(pos);
                    }
                }
                GC.KeepAlive(this);
            }
        }

        // ----------------------------------------------------------------------------
        public void GetOcclusalPoints(List<Vec3> positions)
        {
            if (null != positions)
            {
                positions.Clear();
                if (null != m_OcclusalFeatureControlSpheres)
                {
                    foreach (FeatureControlSphere fcs in this.m_OcclusalFeatureControlSpheres)
                    {
                        Vec3 pos = fcs.PositionGlobal;
                        positions.Add(pos);
                    }
                }
                GC.KeepAlive(this);
            }
        }

        // ----------------------------------------------------------------------------
        public void GetBuccalPoints(List<Vec3> positions)
        {
            if (null != positions)
            {
                positions.Clear();
                if (null != m_BuccalFeatureControlSpheres)
                {
                    foreach (FeatureControlSphere fcs in this.m_BuccalFeatureControlSpheres)
                    {
                        Vec3 pos = fcs.PositionGlobal;
                        positions.Add(pos);
                    }
                }
                GC.KeepAlive(this);
            }
        }
        #endregion Plain Features


        #region Features Visibility

        // ----------------------------------------------------------------------------
        public void CenterFSVisible([MarshalAs(UnmanagedType.U1)]bool state)
        {
            // Only the FCSMustBeShown flag is changed. Whether a sphere actually appears is
            // decided elsewhere from that flag.
            foreach(FeatureControlSphere fcs in m_CenterFeatureControlSpheres)
                fcs.FCSMustBeShown = state;
            GC.KeepAlive(this);
        }


        // ----------------------------------------------------------------------------
        public void OcclusalFSVisible([MarshalAs(UnmanagedType.U1)]bool state)
        {
            foreach(FeatureControlSphere fcs in m_OcclusalFeatureControlSpheres)
                fcs.FCSMustBeShown = state;
            GC.KeepAlive(this);
        }


        // ----------------------------------------------------------------------------
        public void BuccalFSVisible([MarshalAs(UnmanagedType.U1)]bool state)
        {
            foreach(FeatureControlSphere fcs in m_BuccalFeatureControlSpheres)
                fcs.FCSMustBeShown = state;
            GC.KeepAlive(this);
        }

    
        // ----------------------------------------------------------------------------
        #endregion Features Visibility

        #region Features Access

        // ----------------------------------------------------------------------------
        public List<FeatureControlSphere> GetCenterFCS()
        {
            // Returns the live internal list, not a copy. Adding or removing through it bypasses
            // the combined list that cleanup and transforms use.
            return m_CenterFeatureControlSpheres;
        }


        // ----------------------------------------------------------------------------
        public Vec3 GetPositionFCS_Center()
        {
            // Prefers the first centre sphere's world position. It falls back to a freshly
            // computed reference centre when no sphere exists, for example before
            // InitCenterFeaturePoints has run.
            if (m_CenterFeatureControlSpheres != null && m_CenterFeatureControlSpheres.Count > 0)
            {
                Vec3 retVal = m_CenterFeatureControlSpheres[0].PositionGlobal;
                GC.KeepAlive(this);
                return retVal;
            }

            GC.KeepAlive(this);
            return ComputeReferenceCenterInChain();
        }


		// ----------------------------------------------------------------------------
		public List<FeatureControlSphere> GetOcclusalFCS()
		{
			return m_OcclusalFeatureControlSpheres;
		}

		// ----------------------------------------------------------------------------
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetCenterFCSs(ref List<FeatureControlSphere> fcsList)
		{
			// On false, fcsList keeps whatever the caller passed in. On true, it receives the
			// internal list itself, so the caller shares it.
			if (m_CenterFeatureControlSpheres == null || m_CenterFeatureControlSpheres.Count == 0)
			{
				GC.KeepAlive(this);
				return false;
			}

			fcsList = m_CenterFeatureControlSpheres;
			return true;
		}


		// ----------------------------------------------------------------------------
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetControlFCSs(ref List<FeatureControlSphere> fcsList)
		{
			// Same contract as GetCenterFCSs, for the control-point list.
			if (m_ControlFeatureControlSpheres == null || m_ControlFeatureControlSpheres.Count == 0)
			{
				GC.KeepAlive(this);
				return false;
			}

			fcsList = m_ControlFeatureControlSpheres;
			return true;
		}


		// ----------------------------------------------------------------------------
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetOcclusalFCSs(ref List<FeatureControlSphere> fcsList)
		{
			// Same contract as GetCenterFCSs, for the occlusal list. It may hold several spheres.
			if (m_OcclusalFeatureControlSpheres == null || m_OcclusalFeatureControlSpheres.Count == 0)
			{
				GC.KeepAlive(this);
				return false;
			}

			fcsList = m_OcclusalFeatureControlSpheres;
			return true;
		}


		// ----------------------------------------------------------------------------
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetBuccalFCSs(ref List<FeatureControlSphere> fcsList)
		{
			// Same contract as GetCenterFCSs, for the buccal list.
			if (m_BuccalFeatureControlSpheres == null || m_BuccalFeatureControlSpheres.Count == 0)
			{
				GC.KeepAlive(this);
				return false;
			}

			fcsList = m_BuccalFeatureControlSpheres;
			return true;
		}

        /// <summary>
        /// True while any JawModelingToothPartUpdateLock exists. Otherwise it is true only when the
        /// current backup ID lies before the last backup index, which means an undo has moved back
        /// from the newest state.
        /// </summary>
        public bool KeepPartFixedBecauseUserWentBackInTimeForUndo
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                if (JawModelingToothPartUpdateLock.AnyLockExists)
                {
                    GC.KeepAlive(this);
                    return true;
                }
                if (m_ToothPart == null)
                    return false;
                int nValid = m_ToothPart.Backup_FindBackupID();
                if (nValid < 0)
                {
                    GC.KeepAlive(this);
                    return false;
                }

                // The backup ID is compared as an index into the backups. For example, with 5
                // backups the last index is 4. A current ID of 2 gives true, and a current ID of 4
                // gives false.
                int lastIndex = m_ToothPart.Backup_GetCount() - 1;
                if (nValid >= lastIndex)
                {
                    GC.KeepAlive(this);
                    return false;
                }
                GC.KeepAlive(this);
                return true;
            }
        }

        #endregion Features Access

        // ----------------------------------------------------------------------------
        public ToothPart BaseToothPart
        {
            get
            {
                return m_ToothPart;
            }
        }

        // ----------------------------------------------------------------------------
		public bool IsForApplicableTeeth
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return m_IsForApplicableTeeth;
			}
		}

        // ----------------------------------------------------------------------------
        public bool IsVisibleDuringProcessing
        {
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                m_IsVisibleDuringProcessing = value;
            }

            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return m_IsVisibleDuringProcessing;
            }
        }

        // ----------------------------------------------------------------------------
        public bool AllFeatureControlSpheresSelected
        {
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                foreach (FeatureControlSphere fcs in m_AllFeatureControlSpheres)
                    fcs.SelectedFCS = value;
                GC.KeepAlive(this);
            }

            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                foreach (FeatureControlSphere fcs in m_AllFeatureControlSpheres)
                {
                    if (!fcs.SelectedFCS)
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                }
                return true;                    
            }
        }

        // ----------------------------------------------------------------------------
        public bool IsFixed
        {
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                m_IsFixed = value;
                // The flag is always written to the mesh data, after the chain-dependent work
                // below, which runs only when the chain is both valid and active.
                if (null != m_ftpIsInThisJawChain)
                    if (m_ftpIsInThisJawChain.ChainValid && m_ftpIsInThisJawChain.ChainActive)
                    {
                        // Writes the lock flag only when it changed, and on change invalidates the
                        // current backup ID and refreshes the part.
                        StoreIsFixedInMetaData(value);
                        if (ToothPartType.DentureUfo == m_ToothPart.PartType)
                        {
                            UpdateAdditionalMetadataFromUFO(value);
                        }
                        // Chooses how cord counts are recomputed. A symmetrically reacting chain
                        // uses the variant without a configuration update. Otherwise the
                        // pinned-bow variant runs when the tooth bow is pinned, and the plain
                        // update runs when it is not.
                        if (!m_ftpIsInThisJawChain.IsReactingSymmetrically)
                        {
                            if (m_ftpIsInThisJawChain.ToothBowPinned)
                            {
                                m_ftpIsInThisJawChain.UpdateCordsCountUsingPinnedBow();
                                GC.KeepAlive(this);
                            }
                            else
                            {
                                m_ftpIsInThisJawChain.UpdateCordsCount();
                            }
                        }
                        else
                        {
                            m_ftpIsInThisJawChain.Chain_UpdateCordsCount_WithoutCofigurationUpdate();
                        } // if(! m_ftpIsInThisJawChain.IsReactingSymmetrically)
                    } // if (m_ftpIsInThisJawChain.ChainValid)
                // Writes the flag again without the change check, the backup invalidation or the
                // refresh. This is what keeps the mesh data in step when the chain block above is
                // skipped.
                StoreIsFixedInMetaDataNew();
                GC.KeepAlive(this);
            }

            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return m_IsFixed;
            }
        }

        // ----------------------------------------------------------------------------
        public void MarkAsPinned([MarshalAs(UnmanagedType.U1)]bool state)
        {
            // mark fcs
            AllFeatureControlSpheresSelected = state;

            // mark tooth part
            IsFixed = state;

            if (null != m_ToothPart)
            {
                // The flag order matters: spheres are selected before IsFixed runs its chain
                // update. A record that the user changed the pinning is kept only when both
                // interaction-mode settings are enabled. It is also written on the UFO reference
                // part when one is set.
                if( Config.ApplicationSettings.ChainModeAndDentureAllowDifferentInteractionModes &&
                    Config.ApplicationSettings.ChainModeAndDentureStartWithDefaultPinningForDifferentInteractionModes)
                {
                    m_ToothPart.SetMeshData_Int("ChainDentureUserChangedPinning", (state ? 1 : 0));
                    ToothPart ufoTP = this.m_UFOrefTP;
                    if (null != ufoTP)
                    {
                        ufoTP.SetMeshData_Int("ChainDentureUserChangedPinningForUfo", (state ? 1 : 0));
                    }
                }
                GC.KeepAlive(this);
            }
        }

        // ----------------------------------------------------------------------------
        public void MarkToothPartAndControlSpherePinning([MarshalAs(UnmanagedType.U1)]bool state)
        {
            // Same as the first two steps of MarkAsPinned, but without recording a user pinning
            // change.
            AllFeatureControlSpheresSelected = state;
            IsFixed = state;
        }

        // ----------------------------------------------------------------------------
        public bool PinVitually
        {
            // Changes only the in-memory pinned state. Unlike IsFixed, it writes no mesh data and
            // triggers no chain update.
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                // mark tooth part
                m_IsFixed = value;
            }
        }


        // ----------------------------------------------------------------------------
        public void StoreIsFixedInMetaData([MarshalAs(UnmanagedType.U1)]bool state)
        {
            // The pinned state is stored as 1 or 0.
            int valToSet = (state ? 1 : 0);
            if(null != m_ToothPart)
            {
                // A missing key reads as -1, which never equals 0 or 1, so the first call on a
                // part always writes the value.
                int currentMeshMetaDataValue = m_ToothPart.GetMeshData_Int("ChainLockedToothPart").GetValueOrDefault(-1);
                if(currentMeshMetaDataValue != valToSet)
                {
                    m_ToothPart.SetMeshData_Int("ChainLockedToothPart", valToSet);
                    m_ToothPart.Backup_InvalidateCurrentId();
                    m_ToothPart.Refresh(true, false, false, false);
                }
            }
            GC.KeepAlive(this);
        }

        // ----------------------------------------------------------------------------
        public void StoreIsFixedInMetaData()
        {
            // Uses the current IsFixed value. Unlike StoreIsFixedInMetaDataNew, it invalidates the
            // backup and refreshes only when the stored value changes.
            StoreIsFixedInMetaData(IsFixed);
        }

        // ----------------------------------------------------------------------------
        public void StoreIsFixedInMetaDataNew()
        {
            int valToSet = (m_IsFixed ? 1 : 0);
            if(null != m_ToothPart)
            {
                m_ToothPart.SetMeshData_Int("ChainLockedToothPart", valToSet);
            }
            GC.KeepAlive(this);
        }


        // ----------------------------------------------------------------------------
        public void UpdateAdditionalMetadataFromUFO([MarshalAs(UnmanagedType.U1)]bool state)
        {
            // Acts only for a DentureUfo part that has a UFO reference.
            // "ChainMode_VirtualToothOnSide" picks the key: 1 writes "ChainMode_UFOPinnedLeft",
            // and 2 writes "ChainMode_UFOPinnedRight". Any other value, including a missing key
            // read as 0, writes nothing.
            if (null != m_ToothPart && m_ToothPart.PartType == ToothPartType.DentureUfo)
            {
                if (null != m_UFOrefTP)
                {
                    int valToSet = (state ? 1 : 0);
                    int virtualToothOnLeftRight = m_ToothPart.GetMeshData_Int("ChainMode_VirtualToothOnSide").GetValueOrDefault(0);
                    if (1 == virtualToothOnLeftRight)
                    {
                        // A missing key reads as -1, so the first call always writes. On a change,
                        // the UFO part's current backup ID is invalidated and that part is
                        // refreshed.
                        int currentUFOMetaDataValue = m_UFOrefTP.GetMeshData_Int("ChainMode_UFOPinnedLeft").GetValueOrDefault(-1);
                        if (currentUFOMetaDataValue != valToSet)
                        {
                            m_UFOrefTP.SetMeshData_Int("ChainMode_UFOPinnedLeft", valToSet);
                            m_UFOrefTP.Backup_InvalidateCurrentId();
                            m_UFOrefTP.Refresh(true, false, false, false);
                        }
                    }
                    else if (2 == virtualToothOnLeftRight)
                    {
                        int currentUFOMetaDataValue = m_UFOrefTP.GetMeshData_Int("ChainMode_UFOPinnedRight").GetValueOrDefault(-1);
                        if (currentUFOMetaDataValue != valToSet)
                        {
                            m_UFOrefTP.SetMeshData_Int("ChainMode_UFOPinnedRight", valToSet);
                            m_UFOrefTP.Backup_InvalidateCurrentId();
                            m_UFOrefTP.Refresh(true, false, false, false);
                        }
                    }
                    GC.KeepAlive(this);
                } // if (null != m_UFOrefTP)
            }
            else
            {
                GC.KeepAlive(this);
            }
        }


        // ----------------------------------------------------------------------------
        public void StoreResetBackupNameID([MarshalAs(UnmanagedType.U1)]bool forStartChainConf, [MarshalAs(UnmanagedType.U1)]bool forCurrentChainConfig)
        {
            if (null != m_ToothPart)
            {
                // A missing backup ID (negative) is clamped to 0, and the stored value is the ID
                // plus one. For example, a current ID of 3 stores 4, and no ID stores 1.
                int backupID = m_ToothPart.Backup_FindBackupID();
                backupID = ((backupID >= 0) ? backupID : 0);
                if (forStartChainConf)
                    m_ToothPart.SetMeshData_Int("ChainResetStartBackupID", backupID + 1);
                if (forCurrentChainConfig)
                    m_ToothPart.SetMeshData_Int("ChainResetCurrentBackupID", backupID + 1);
                // The backup is invalidated and the part refreshed even when both flags are false
                // and nothing was written.
                m_ToothPart.Backup_InvalidateCurrentId();
                m_ToothPart.Refresh(true, false, false, false);

                GC.KeepAlive(this);
            }
        }

        // ----------------------------------------------------------------------------
        public unsafe void UndoToResetBackupNameID(string backupName)
        {
            if (null != m_ToothPart)
            {
                // Without a mesh, no undo or trimming is attempted.
                if (null == m_ToothPart.GetMesh())
                {
                    GC.KeepAlive(this);
                    return;
                }
                int currentBackupID = m_ToothPart.Backup_FindBackupID();
                // A missing key reads as -1.
                int destinationBackupId = m_ToothPart.GetMeshData_Int(backupName).GetValueOrDefault(-1);
                if (currentBackupID > destinationBackupId)
                {
                    int nOps = currentBackupID - destinationBackupId;
                    int i = 0;
                    // Backup_Undo is called first on each pass, so every pass performs one undo.
                    // The loop stops after nOps undos, on the first undo that does not return OK,
                    // or once the ID reaches the destination. For example, with current 6 and
                    // destination 4, nOps is 2. The first undo lands on 5 and the loop continues.
                    // The second lands on 4 and the loop ends.
                    while (i < nOps && RetVal.OK == m_ToothPart.Backup_Undo() && m_ToothPart.Backup_FindBackupID() > destinationBackupId)
                    {
                        i++;
                    }
                }

                // Runs whether or not any undo happened. It removes every backup after the one now
                // current, so redo past the reset point is no longer possible.
                m_ToothPart.Backup_RemoveAllAfterCurrent(true);

                GC.KeepAlive(this);
            }
        }


        // ----------------------------------------------------------------------------
        public unsafe void UndoToResetBackupID(int backupID)
        {
            if (null != m_ToothPart)
            {
                if (null == m_ToothPart.GetMesh())
                {
                    GC.KeepAlive(this);
                    return;
                }
                // IDs below 1 are rejected before any undo.
                if (backupID < 1)
                    return;

                int currentBackupID = m_ToothPart.Backup_FindBackupID();
                if (currentBackupID > backupID)
                {
                    int nOps = currentBackupID - backupID;
                    int i = 0;
                    // The same bounded undo loop as UndoToResetBackupNameID, this time aiming at
                    // the given ID.
                    while (i < nOps && RetVal.OK == m_ToothPart.Backup_Undo() && m_ToothPart.Backup_FindBackupID() > backupID)
                    {
                        i++;
                    }
                }

                // The trim point is one below the ID the undo landed on. No trim happens when that
                // ID is 0 or missing.
                int revtoCcurrentBackupID = m_ToothPart.Backup_FindBackupID();
                if (revtoCcurrentBackupID > 0)
                {
                    m_ToothPart.Backup_RemoveAllAfterID(revtoCcurrentBackupID - 1);
                }

                GC.KeepAlive(this);
            }
        }

        // ----------------------------------------------------------------------------
        public ToothPart UFOrefTP
        {
            get
            {
                return m_UFOrefTP;
            }

            set
            {
                m_UFOrefTP = value;
            }
        }

        // ----------------------------------------------------------------------------
        public JawChain FTPJawChain
        {
            get
            {
                return m_ftpIsInThisJawChain;
            }

            set
            {
                m_ftpIsInThisJawChain = value;
            }
        }

        // ----------------------------------------------------------------------------
        public bool FTPControlsMustBeShown
        {
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                m_FTPControlsMustBeShown = value;
                // Control spheres receive the new show flag. If the tooth part is hidden, they are
                // also forced invisible. Nothing here forces them visible when the part is shown.
                // The tooth part must exist whenever there is at least one control sphere.
                foreach (FeatureControlSphere fcs in m_ControlFeatureControlSpheres)
                {
                    fcs.FCSMustBeShown = m_FTPControlsMustBeShown;
                    if (!m_ToothPart.Visible)
                    {
                        fcs.Visible = false;
                    }
                }
                GC.KeepAlive(this);
            }

            [return: MarshalAs(UnmanagedType.U1)]
            get 
            {
                return m_FTPControlsMustBeShown;
            }
        }

        // ----------------------------------------------------------------------------
        public bool FTPCollisionMeshInfo_Valid_AfterUndoRedo
        {
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                m_FTPCollisionMeshInfo_Valid_AfterUndoRedo = value;
            }

            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return m_FTPCollisionMeshInfo_Valid_AfterUndoRedo;
            }
        }


        // ----------------------------------------------------------------------------
        public void ChainMode_UndoRedo_Done()
        {
            // Called after an undo or redo in chain mode, so the collision mesh data is treated as
            // stale until a caller sets the flag again.
            m_FTPCollisionMeshInfo_Valid_AfterUndoRedo = false;
        }

        // ----------------------------------------------------------------------------
        public unsafe PointSearch* GetClosedCachedMeshPointSearch()
        {
            return m_FTPClosedCachedMeshPointSearch;
        }

        // ----------------------------------------------------------------------------
        public unsafe IMesh* FTPClosedCachedMesh()
        {
            return m_FTPClosedCachedMesh;
        }


        // ----------------------------------------------------------------------------
        public unsafe void TransformFeatureControlSpheres(Matrix4* mat, FeatureControlSphere ignoreThis)
        {
            if (null != m_AllFeatureControlSpheres)
            {
                foreach (FeatureControlSphere fcsp in m_AllFeatureControlSpheres)
                {
                    if (fcsp != ignoreThis)
                    {
                        // Each sphere's world matrix is multiplied on the right by *mat, and
                        // ignoreThis is skipped by reference. Passing null skips none. mat must
                        // point to a valid matrix.
                        Matrix4 newLocationGlobal = fcsp.MatrixToWorld * (*mat);
                        fcsp.MatrixToWorld = newLocationGlobal;
                    }
                }
                GC.KeepAlive(this);
            }
        }


        // ----------------------------------------------------------------------------
        public unsafe void TransformFeatureControlSpheres(Matrix4* mat)
        {
            if (null != m_AllFeatureControlSpheres)
            {
                foreach (FeatureControlSphere fcsp in m_AllFeatureControlSpheres)
                {
                    Vec3 newLocationGlobal = fcsp.PositionGlobal;
                    fcsp.Location = newLocationGlobal;
                }
                GC.KeepAlive(this);
            }
        }


        // ----------------------------------------------------------------------------
        // only the location will be set here
		public void UpdateFeatureControlSpheresPosition()
		{
            if (null != m_AllFeatureControlSpheres)
            {
                foreach (FeatureControlSphere fcsp in m_AllFeatureControlSpheres)
                {
                    // Copies each sphere's world position into its Location, so the two agree
                    // again.
                    Vec3 globalPos = fcsp.PositionGlobal;
                    fcsp.Location = globalPos;
                }
                GC.KeepAlive(this);
            }
        }


		// ----------------------------------------------------------------------------
		// this one shouldnt be necessary, but in nonconfigurationmode the fsp are not updated otherwise
		public void UpdateAllFeatureControlSphereLocation()
		{
            if (null != m_AllFeatureControlSpheres)
            {
                foreach (FeatureControlSphere fcsp in m_AllFeatureControlSpheres)
                {
                    // Does the same copy as UpdateFeatureControlSpheresPosition, for every sphere
                    // of every kind.
                    Vec3 globalPos = fcsp.PositionGlobal;
                    fcsp.Location = globalPos;
                }
                GC.KeepAlive(this);
            }
		}
    
        // ----------------------------------------------------------------------------
        public void _OnVisibilityChanged(ViewerObject vobj)
        {
            if (null != vobj)
            {
                // Visibility is taken from the object that raised the event, not read from
                // m_ToothPart.
                bool tpVisible = vobj.Visible;
                
                if (null != m_ControlFeatureControlSpheres)
                {
                    foreach(FeatureControlSphere fcsp in m_ControlFeatureControlSpheres)
                    {
                        // A control sphere is shown only when all three hold: the tooth part is
                        // visible, the sphere must be shown, and it is not marked InvisibleFCS. In
                        // every other case it is hidden.
                        if (tpVisible && fcsp.FCSMustBeShown && !fcsp.InvisibleFCS)
                            fcsp.Visible = true;
                        else
                            fcsp.Visible = false;
                    }
                }

                if (null != m_ftpIsInThisJawChain)
                {
                    if (tpVisible)
                    {
                        // The chain's controls follow this tooth part's visibility directly,
                        // whatever other parts in the chain report.
                        m_ftpIsInThisJawChain.ChainControls_Visible = true;
                    }
                    else
                    {
                        m_ftpIsInThisJawChain.ChainControls_Visible = false;
                    }
                }

                GC.KeepAlive(this);
            }
        }

		// ----------------------------------------------------------------------------
		[return: MarshalAs(UnmanagedType.U1)]
		public bool ToothSizeInRange()
		{
            // Grandeurs de la dent en millimetres
            Double x = new Double(), y = new Double(), z = new Double();
            // The axes are passed in the same order as in the constructor, so x, y and z line up
            // with the stored initial extents.
            OBox3 obbo = m_ToothPart.GetBoundingBoxO_XY(AxisOcclusalInChain, AxisMesialInChain);
         
            x = obbo.AxisLengths.GetX() * 2.0;
            y = obbo.AxisLengths.GetY() * 2.0;
            z = obbo.AxisLengths.GetZ() * 2.0;
			
			// A box of near-zero size along any axis, within 1E-8 of zero, is rejected before
			// dividing.
			if (x <= 1E-8 && x >= -1E-8
				|| y <= 1E-8 && y >= -1E-8
				|| z <= 1E-8 && z >= -1E-8)
			{
				GC.KeepAlive(this);
				return false;
			}
			
            // Each axis is compared to its own initial extent, checking x, then y, then z, and the
            // first ratio out of range returns false. For example, an initial X of 8.0 and a
            // current X of 10.0 give a ratio of 1.25. That is rejected if the over-scaling setting
            // is below 1.25.
            Double xratio = x / m_ToothModelInitialExtendsX;
			
            if (xratio < m_underScalingRatio || xratio > m_overScalingRatio)
				return false;
			
            Double yratio = y / m_ToothModelInitialExtendsY;
			
			if (yratio < m_underScalingRatio || yratio > m_overScalingRatio)
				return false;

            Double zratio = z / m_ToothModelInitialExtendsZ;

			if (zratio < m_underScalingRatio || zratio > m_overScalingRatio)
				return false;

			return true;
		}

        #region IDisposable implementation

		// ----------------------------------------------------------------------------
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
		{
			// On the explicit Dispose path, cleanup detaches the visibility handler and disposes
			// the spheres before freeing the cached data. On the finalizer path, only
			// removeFTPdataFromMemory runs, as the standard dispose pattern touches no other
			// managed objects there.
			if(disposing)
			{
				this.cleanup();
			}
			else
			{
                removeFTPdataFromMemory();
			}
		}


		// ----------------------------------------------------------------------------
		public void Dispose()
		{
			this.Dispose(true);
			// After an explicit Dispose, the runtime no longer calls a finalizer for this
			// instance, so the disposing-false path is not reached later.
			GC.SuppressFinalize(this);
            GC.KeepAlive(this);
		}

        #endregion IDisposable implementation

    } // class FeatureToothPart

    //-------------------------------------------------------------------------

} // namespace JawModeling

//-------------------------------------------------------------------------
