/*
 * Holds per-tooth reference frames for one jaw of a tooth library and derives the transformation
 * that carries a tooth from one library's frame into another's. Centers and mesial, buccal and
 * occlusal axes are kept in parallel lists indexed by tooth ID 0 to 15. The accessor methods
 * return NaN vectors for IDs outside that range, or when a list is null or too short.
 * ComputeTransformationForFromTo reads those accessors on two instances, so missing data turns
 * into NaN entries in its result. The instance also owns a reference bow spline, which Dispose
 * hides, removes from the viewer and releases.
 */
using DentalConfig;
using DentalData;
using DentalBaseDotNet;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DentalServices;

namespace HelperToothLibrarySwitch
{
    /// <summary>
    /// Per-tooth record; ValidData stays false and every vector stays zero until a caller fills
    /// them in.
    /// </summary>
    internal class ToothInfo
    {
        public bool ValidData;
        public Tooth ForTooth;
        public Vec3 Center;
        public Vec3 AxisOcclusal;
        public Vec3 AxisMesial;
        public Vec3 AxisBuccal;


        public ToothInfo(Tooth forTooth)
        {
            ValidData = false;
            ForTooth = forTooth;
            Center = Vec3.Zero;
            AxisOcclusal = Vec3.Zero;
            AxisMesial = Vec3.Zero;
            AxisBuccal = Vec3.Zero;
        }
    } // end class ToothInfo

    public class ToothLibraryBowInfo : IDisposable
    {
        [NonSerialized]
        private Scene m_Scene;
        private string m_ToothLibraryName;
        private bool m_forLowerJaw;

        /// <summary>
        /// Average occlusal direction for the jaw; it starts as NaN, so an unset value can be told
        /// apart from any real direction.
        /// </summary>
        private Vec3 m_occlusalAvrForJaw;

        /// <summary>
        /// Parallel lists indexed by tooth ID; while one of them is null, the matching accessor
        /// returns NaN for every ID.
        /// </summary>
        private List<Vec3> m_occlusalAxes;
        private List<Vec3> m_buccalAxes;
        private List<Vec3> m_mesialAxes;
        private List<Vec3> m_centers;
        private List<ToothInfo> m_ToothInfo;

        [NonSerialized]
        private SplineCurveDrawingInterface m_refBowSpline;

        /// <summary>
        /// Stores the scene, library name and jaw side. It leaves the axis and center lists and
        /// m_ToothInfo null and the average occlusal axis NaN, so the accessors return NaN until
        /// the lists are assigned.
        /// </summary>
        public ToothLibraryBowInfo(Scene scene, string toothLibraryName, [MarshalAs(UnmanagedType.U1)] bool forLowerJaw)
        {
            m_Scene = scene;
            m_ToothLibraryName = toothLibraryName;
            m_forLowerJaw = forLowerJaw;
            m_refBowSpline = null;


            m_occlusalAvrForJaw = Vec3.NaN;
            m_occlusalAxes = null;
            m_buccalAxes = null;
            m_mesialAxes = null;
            m_centers = null;
        }

        /// <summary>
        /// Hides the spline and takes it out of the viewer before disposing it; setting the field
        /// to null makes later calls do nothing.
        /// </summary>
        private void ReleaseRefBowSpline()
        {
            if (m_refBowSpline != null)
            {
                m_refBowSpline.Visible = false;
                m_refBowSpline.IsAddedToViewer = false;
                m_refBowSpline.Dispose();
                m_refBowSpline = null;
            }
        }


        public Vec3 OcclusalAxisAverageProJaw
        {
            get { return m_occlusalAvrForJaw; }
            set { m_occlusalAvrForJaw = value; }
        }
        /// <summary>
        /// Two checks apply: an ID outside 0..15 returns NaN, and so does a valid ID past the end
        /// of the list, for example ID 3 when the list holds only three entries. The buccal, mesial
        /// and center accessors follow the same rule.
        /// </summary>
        public Vec3 OcclusalAxisAt(int forID)
        {
            if (forID >= 0 && forID <= 15) // 0..15
            {
                if (m_occlusalAxes != null && m_occlusalAxes.Count > forID)
                {
                    Vec3 rayVec = m_occlusalAxes[forID];
                    GC.KeepAlive(this);
                    return rayVec;
                }
                else
                {
                    GC.KeepAlive(this);
                    return Vec3.NaN;
                }
            }
            else
            {
                return Vec3.NaN;
            }
        }
        public Vec3 BuccalAxisAt(int forID)
        {
            if (forID >= 0 && forID <= 15) // 0..15
            {
                if (m_buccalAxes != null && m_buccalAxes.Count > forID)
                {
                    Vec3 rayVec = m_buccalAxes[forID];
                    GC.KeepAlive(this);
                    return rayVec;
                }
                else
                {
                    GC.KeepAlive(this);
                    return Vec3.NaN;
                }
            }
            else
            {
                return Vec3.NaN;
            }
        }
        public Vec3 MesialAxisAt(int forID)
        {
            if (forID >= 0 && forID <= 15) // 0..15
            {
                if (m_mesialAxes != null && m_mesialAxes.Count > forID)
                {
                    Vec3 rayVec = m_mesialAxes[forID];
                    GC.KeepAlive(this);
                    return rayVec;
                }
                else
                {
                    GC.KeepAlive(this);
                    return Vec3.NaN;
                }
            }
            else
            {
                return Vec3.NaN;
            }
        }
        public Vec3 CenterAt(int forID)
        {
            if (forID >= 0 && forID <= 15) // 0..15
            {
                if (m_centers != null && m_centers.Count > forID)
                {
                    Vec3 rayVec = m_centers[forID];
                    GC.KeepAlive(this);
                    return rayVec;
                }
                else
                {
                    GC.KeepAlive(this);
                    return Vec3.NaN;
                }
            }
            else
            {
                return Vec3.NaN;
            }
        }


        /// <summary>
        /// Builds a matrix from the source library's mesial, buccal and occlusal axes and center
        /// with TransformationFromCoordinateSystem and orthonormalizes its 3x3 part. It builds a
        /// second matrix from the target library with TransformationToCoordinateSystem,
        /// orthonormalizes it the same way and returns mat1 * mat3. A null library or an ID outside
        /// 0..15 gives Identity, which leaves the tooth unchanged.
        /// </summary>
        public static Matrix4 ComputeTransformationForFromTo(int forToothID, ToothLibraryBowInfo fromLB, ToothLibraryBowInfo toLB) //  notice: can produce NaNs!!!!
        {
            if (forToothID >= 0 && forToothID <= 15) // 0..15
            {
                if (fromLB != null && toLB != null)
                {
                    // IDs 5 to 10 take this branch and all others take the next one; both branches
                    // perform the same steps.
                    if (forToothID >= 5 && forToothID <= 10)
                    {

                        Vec3 vec3 = fromLB.CenterAt(forToothID);
                        Vec3 vec4 = fromLB.OcclusalAxisAt(forToothID);
                        Vec3 vec5 = fromLB.BuccalAxisAt(forToothID);
                        Matrix4 mat0 = Matrix4.TransformationFromCoordinateSystem(fromLB.MesialAxisAt(forToothID), vec5, vec4, vec3);
                        Matrix4 mat1 = mat0.GetOrthonormalized3(false);

                        vec3 = toLB.CenterAt(forToothID);
                        vec4 = toLB.OcclusalAxisAt(forToothID);
                        vec5 = toLB.BuccalAxisAt(forToothID);
                        Matrix4 mat2 = Matrix4.TransformationToCoordinateSystem(toLB.MesialAxisAt(forToothID), vec5, vec4, vec3);
                        Matrix4 mat3 = mat2.GetOrthonormalized3(false);

                        return mat1 * mat3;
                    }
                    else
                    {

                        Vec3 vec3 = fromLB.CenterAt(forToothID);
                        Vec3 vec4 = fromLB.OcclusalAxisAt(forToothID);
                        Vec3 vec5 = fromLB.BuccalAxisAt(forToothID);
                        Matrix4 mat0 = Matrix4.TransformationFromCoordinateSystem(fromLB.MesialAxisAt(forToothID), vec5, vec4, vec3);
                        Matrix4 mat1 = mat0.GetOrthonormalized3(false);

                        vec3 = toLB.CenterAt(forToothID);
                        vec4 = toLB.OcclusalAxisAt(forToothID);
                        vec5 = toLB.BuccalAxisAt(forToothID);
                        Matrix4 mat2 = Matrix4.TransformationToCoordinateSystem(toLB.MesialAxisAt(forToothID), vec5, vec4, vec3);
                        Matrix4 mat3 = mat2.GetOrthonormalized3(false);

                        return mat1 * mat3;
                    }
                }
                else
                {
                    return Matrix4.Identity;
                }
            }
            else
            {
                return Matrix4.Identity;
            }

        } // end method ComputeTransformationForFromTo

        /// <summary>
        /// Uses ToothIntervalIndex as the ID. A null tooth gives -1, for which every accessor
        /// returns NaN and ComputeTransformationForFromTo returns Identity.
        /// </summary>
        public static int GetIDForTooth(Tooth forTooth)
        {
            if (forTooth != null)
            {
                return forTooth.ToothIntervalIndex;
            }
            else
            {
                return -1;
            }
        }

    
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);

            GC.KeepAlive(this);
        }

        ~ToothLibraryBowInfo()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only the spline is released, and only on an explicit Dispose; from the finalizer,
        /// disposing is false and nothing happens.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleaseRefBowSpline();
            }
        }


    } // end class ToothLibraryBowInfo
} // end namespace HelperToothLibrarySwitch
