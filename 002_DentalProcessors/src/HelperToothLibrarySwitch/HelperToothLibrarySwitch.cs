/*
 * Holds per-jaw tooth library data and computes how a tooth moves from one library to another.
 * ToothLibraryBowInfo keeps lists of centres and of mesial, buccal and occlusal axes, indexed by
 * tooth ID 0 to 15. Every accessor returns NaN for an ID out of range or for a list that is
 * missing or too short, and all lists start as null. ComputeTransformationForFromTo reads these
 * four values from both libraries, turns each set into an orthonormalised frame matrix and
 * multiplies the two. GetIDForTooth supplies the ID from a tooth's interval index.
 */
using System;
using DentalConfig;
using DentalData;
using DentalBaseDotNet;
using System.Collections.Generic;
using DentalServices;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;


// Helper for Tooth Libraries

namespace HelperToothLibrarySwitch
{
    /// <summary>
    /// Per-tooth record that starts with ValidData false and every vector at zero until it is
    /// filled in.
    /// </summary>
    internal class ToothInfo
    {
        public bool ValidData;
        public DentalData.Tooth ForTooth;
        public Vec3 Center;
        public Vec3 AxisOcclusal;
        public Vec3 AxisMesial;
        public Vec3 AxisBuccal;


        public ToothInfo(DentalData.Tooth forTooth)
        {
            ValidData=(false);
            ForTooth=(forTooth);
            Center=(Vec3.Zero);
            AxisOcclusal=(Vec3.Zero);
            AxisMesial=(Vec3.Zero);
            AxisBuccal=(Vec3.Zero);

        }
    }
    /// <summary>
    /// Holds the tooth library data for one jaw of one library. The library name and the lower or
    /// upper choice are fixed at construction.
    /// </summary>
    public partial class ToothLibraryBowInfo : IDisposable
    {
        // helper class for storing tooth library info per bow (subtype of Lower and Upper)
        [NonSerialized] private DentalData.Scene m_Scene;// weak ref

        private string m_ToothLibraryName;
        private bool m_forLowerJaw;

        /// <summary>
        /// Null when no ortho planning mode was given, which is distinct from an explicit false.
        /// </summary>
        public Nullable<bool> OrthoPlanningMode;

        // goes with the Library
        private Vec3 m_occlusalAvrForJaw;
        // goes individually with each tooth, indexed by tooth ID
        private List<Vec3> m_occlusalAxes;
        private List<Vec3> m_buccalAxes;
        private List<Vec3> m_mesialAxes;
        /// <summary>
        /// All four per-tooth lists share one index, the tooth ID. They stay null until assigned,
        /// and until then every accessor returns NaN.
        /// </summary>
        private List<Vec3> m_centers;


        private List<ToothInfo> m_ToothInfo;

        // geometric ref of spline
        [NonSerialized] private SplineCurveDrawingInterface m_refBowSpline;

        /// <summary>
        /// Stores the scene without taking ownership of it. The jaw average starts as NaN and the
        /// per-tooth lists as null, so every lookup returns NaN until data is set.
        /// </summary>
        public ToothLibraryBowInfo(Scene scene, string toothLibraryName, [MarshalAs(UnmanagedType.U1)] bool forLowerJaw, Nullable<bool> OrthoPlanningMode)
        {
            
            m_Scene=(scene);
            this.m_ToothLibraryName=(toothLibraryName);
            this.m_forLowerJaw=(forLowerJaw);
            this.m_refBowSpline=(null);

            // init lists
            this.m_occlusalAvrForJaw=(Vec3.NaN);
            this.m_occlusalAxes=(null);
            this.m_buccalAxes=(null);
            this.m_mesialAxes=(null);
            this.m_centers=(null);
            this.OrthoPlanningMode=(OrthoPlanningMode);
        }

        #region Disposing
        /// <summary>
        /// Hides the spline and takes it out of the viewer before disposing it and setting it to
        /// null. A second call finds the field null and does nothing.
        /// </summary>
        private void ReleaseManagedResources()
        {

            SplineCurveDrawingInterface refBowSpline=this.m_refBowSpline;
            if (refBowSpline!=(SplineCurveDrawingInterface)null)
            {
                m_refBowSpline.Visible=(false);
                m_refBowSpline.IsAddedToViewer=(false);
                m_refBowSpline?.Dispose();
                m_refBowSpline=(null);
            }

            // m_Scene is weak ref, do not dispose
        }
        #endregion Disposing
        /// <summary>
        /// Jaw-wide occlusal average. It stays NaN, as the constructor leaves it, until it is
        /// assigned here.
        /// </summary>
        public Vec3 OcclusalAxisAverageProJaw
        {
            get
            {
                return m_occlusalAvrForJaw; 
            }
            set
            {
                m_occlusalAvrForJaw = value; 
            }
        }

        /// <summary>
        /// Valid IDs are 0 to 15. For example, ID 16 gives NaN, and ID 10 on a list of 8 entries
        /// also gives NaN because the count check fails.
        /// </summary>
        public Vec3 OcclusalAxisAt(int forID)
        {
            if(  forID>=0 && forID<=15 )
            {
                if  (this.m_occlusalAxes!=(List<Vec3>)null && this.m_occlusalAxes.Count>forID )
                {
                    Vec3 result=this.m_occlusalAxes[forID];
                    GC.KeepAlive(this);
                    return result;
                }
                GC.KeepAlive(this);
                return Vec3.NaN;
            }
            return Vec3.NaN;
        }

        /// <summary>
        /// Same range and count rules as OcclusalAxisAt, applied to the buccal list.
        /// </summary>
        public Vec3 BuccalAxisAt(int forID)
        {
            if(  forID>=0 && forID<=15 )
            {
                if (this.m_buccalAxes!=(List<Vec3>)null && this.m_buccalAxes.Count>forID)
                {
                    Vec3 result=this.m_buccalAxes[forID];
                    GC.KeepAlive(this);
                    return result;
                }
                GC.KeepAlive(this);
                return Vec3.NaN;
            }
            return  Vec3.NaN;
        }

        /// <summary>
        /// Same range and count rules, applied to the mesial list.
        /// </summary>
        public Vec3 MesialAxisAt(int forID)
        {
            if(  forID>=0 && forID<=15 )
            {
                if (this.m_mesialAxes!=(List<Vec3>)null && this.m_mesialAxes.Count>forID )
                {
                    Vec3 result=this.m_mesialAxes[forID];
                    GC.KeepAlive(this);
                    return result;
                }
                GC.KeepAlive(this);
                return Vec3.NaN;
            }
            return Vec3.NaN;
        }
                
        /// <summary>
        /// Same range and count rules, applied to the list of tooth centres.
        /// </summary>
        public Vec3 CenterAt(int forID)
        {
            if(  forID>=0 && forID<=15 )
            {
                if (this.m_centers!=(List<Vec3>)null && this.m_centers.Count>forID )
                {
                    Vec3 result=this.m_centers[forID];
                    GC.KeepAlive(this);
                    return result;
                }
                GC.KeepAlive(this);
                return Vec3.NaN;
            }
            return Vec3.NaN;
        }

        #region Helper Functions
        /// <summary>
        /// Returns identity for an ID outside 0 to 15 or for a null library. Otherwise each
        /// library's centre and mesial, buccal and occlusal axes for the tooth become a frame, and
        /// the product of the from frame and the to frame is returned. Missing data in either
        /// library does not cause an early exit; it reaches the matrix calls as NaN vectors.
        /// </summary>
        public static Matrix4 ComputeTransformationForFromTo(int forToothID, ToothLibraryBowInfo fromLB, ToothLibraryBowInfo toLB)
        {
            if(  forToothID>=0 && forToothID<=15 )
            {
                if( fromLB!=(ToothLibraryBowInfo)null  && toLB!=(ToothLibraryBowInfo)null )
                {
                    // IDs 5 to 10 take this branch, whose steps match the general path below.
                    if(forToothID>=5 && forToothID<=10)
                    {
                        // get main axes from libraries for the tooth
                        
                        Vec3 fromCenter=fromLB.CenterAt(forToothID);
                        Vec3 fromAxisOcc=fromLB.OcclusalAxisAt(forToothID);
                        Vec3 fromAxisBuccal=fromLB.BuccalAxisAt(forToothID);
                        Vec3 fromAxisMesial=fromLB.MesialAxisAt(forToothID);
                        // The axes are passed in the order mesial, buccal, occlusal, then the
                        // centre. The to side uses the same order, so the two frames line up axis
                        // by axis.
                        Matrix4 fromCoordinates=Matrix4.TransformationFromCoordinateSystem(fromAxisMesial,fromAxisBuccal,fromAxisOcc,fromCenter);
                        // Orthonormalises the 3x3 part, so library axes that are slightly skewed
                        // or not of unit length still give a rigid frame.
                        fromCoordinates=fromCoordinates.GetOrthonormalized3(false);
                                     
                        Vec3 toCenter=toLB.CenterAt(forToothID);
                        Vec3 toAxisOcc=toLB.OcclusalAxisAt(forToothID);
                        Vec3 toAxisBuccal=toLB.BuccalAxisAt(forToothID);
                        Vec3 toAxisMesial=toLB.MesialAxisAt(forToothID);
                        Matrix4 toCoordinates=Matrix4.TransformationToCoordinateSystem(toAxisMesial,toAxisBuccal,toAxisOcc,toCenter);
                        toCoordinates=toCoordinates.GetOrthonormalized3(false);
                                     
                        // now compute what is needed to go from one coordinate system into the other
                        return fromCoordinates* toCoordinates;
                    } 

                    // get main axes from libraries for the tooth
                                     
                    Vec3 fromCenter2=fromLB.CenterAt(forToothID);
                    Vec3 fromAxisOcc2=fromLB.OcclusalAxisAt(forToothID);
                    Vec3 fromAxisBuccal2=fromLB.BuccalAxisAt(forToothID);
                    Vec3 fromAxisMesial2=fromLB.MesialAxisAt(forToothID);

                    Matrix4 fromCoordinates2=Matrix4.TransformationFromCoordinateSystem(fromAxisMesial2,fromAxisBuccal2,fromAxisOcc2,fromCenter2);
                    fromCoordinates2=fromCoordinates2.GetOrthonormalized3(false);
                                             
                    Vec3 toCenter2=toLB.CenterAt(forToothID);
                    Vec3 toAxisOcc2=toLB.OcclusalAxisAt(forToothID);
                    Vec3 toAxisBuccal2=toLB.BuccalAxisAt(forToothID);
                    Vec3 toAxisMesial2=toLB.MesialAxisAt(forToothID);
                    Matrix4 toCoordinates2=Matrix4.TransformationToCoordinateSystem(toAxisMesial2,toAxisBuccal2,toAxisOcc2,toCenter2);
                    toCoordinates2=toCoordinates2.GetOrthonormalized3(false);
                                              
                    // now compute what is needed to go from one coordinate system into the other
                    return fromCoordinates2* toCoordinates2;
                }
                // A null library on either side gives identity, so the tooth is left where it is.
                return Matrix4.Identity;
            }
            // IDs outside 0 to 15 also give identity.
            return Matrix4.Identity;
        }
        
        // returns the interval index of the tooth, -1 if no tooth is given
        public static int GetIDForTooth(DentalData.Tooth forTooth)
        {
            // A null tooth gives -1, which the accessors and ComputeTransformationForFromTo both
            // treat as out of range.
            if (forTooth==(DentalData.Tooth)null)
            {
                return -1;
            }
            return forTooth.ToothIntervalIndex;
        }
        #endregion Helper Functions

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Only the disposing path releases anything; with disposing set to false, nothing is
            // released.
            if(disposing)
            {
                ReleaseManagedResources();
            }
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
