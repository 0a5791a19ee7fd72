/*
 * Orders points and objects along a jaw curve and exposes the occlusal-axis and jaw-to-curve
 * transform state that the init overloads fill in. PrepareAction runs init on the jaw from GetJaw,
 * and the getters only show meaningful values after some init has run. ApplyTiltProject can be
 * called afterwards to carry the stored axis, scan center and matrix through the inverse of a
 * tilt. Sorting builds a comparer bound to this instance, which maps each item to a point and then
 * to the number GetParameterAlongJawCurve returns, and orders by that number.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DentalHelperLib;
using DentalData;
using DentalBaseDotNet;
using DentalBase;
using DentalConfig;

namespace DentalProcessors
{
    [ProcessorTypeMightNotExistInOlderVersions()]
    public unsafe partial class MesialAxisEstimator : IProcessor
    {
        bool estimateMightBeWrong;
        bool lowerjawPresent;
        bool upperjawPresent;
        bool initialized;
        /// <summary>
        /// ApplyTiltProject changes this matrix in place, and MatrixFromJawcurveToJaw inverts it,
        /// so both see any tilt that was applied.
        /// </summary>
        Matrix4 _MatrixFromJawToJawcurve;
        Vec3 axisOcclusalFromAlignment;
        /// <summary>
        /// Records which jaw axisOcclusalFromAlignment points for; the Upper and Lower getters
        /// negate the stored vector for the other jaw.
        /// </summary>
        bool axisOcclusalIsUpper;
        int _knownPositionsUsed;
        List<ToothPart> tpsUsedForAlignment;
        Jaw _jaw;
        xt.xu* pJawCurve;
        xv* _Peaks;
        bool useBaseplate;
        float modelCenterOffset;
        bool isModelAlignment;
        Vec3 jawScanCenter;


        public bool IsInitialized
        {
            get
            {
                return initialized;
            }
        }

        public int KnownPositionsUsed
        {
            get
            {
                return _knownPositionsUsed;
            }
        }

        /// <summary>
        /// With 0 or 1 known positions this is true, and with 2 or more it is false.
        /// </summary>
        public bool EstimateReliesOnScandataEstimate => KnownPositionsUsed < 2;

        public bool UseBaseplate
        {
            get
            {
                return useBaseplate;
            }
            set
            {
                useBaseplate = value;
            }
        }

        public float ModelCenterOffset
        {
            get
            {
                return modelCenterOffset;
            }
            set
            {
                modelCenterOffset = value;
            }
        }

        public bool IsModelAlignment
        {
            get
            {
                return isModelAlignment;
            }
            set
            {
                isModelAlignment = value;
            }
        }

        public Vec3 JawScanCenter
        {
            get
            {
                return jawScanCenter;
            }
            set
            {
                jawScanCenter = value;
            }
        }

        public bool EstimateMightBeWrong
        {
            get
            {
                return estimateMightBeWrong;
            }
        }

        public Matrix4 MatrixFromJawToJawcurve
        {
            get
            {
                return _MatrixFromJawToJawcurve;
            }
        }

        /// <summary>
        /// The inverse is computed anew on every get and is not cached, so it always follows the
        /// current matrix.
        /// </summary>
        public Matrix4 MatrixFromJawcurveToJaw
        {
            get
            {
                Matrix4 result = MatrixFromJawToJawcurve;
                Matrix4 inverse = result.Inverse();
                GC.KeepAlive(this); return inverse;
            }
        }

        /// <summary>
        /// If the stored axis is (0,0,1) and axisOcclusalIsUpper is false, this returns (0,0,-1)
        /// and AxisOcclusalFromAlignementLower returns (0,0,1).
        /// </summary>
        public Vec3 AxisOcclusalFromAlignementUpper
        {
            get
            {
                Vec3 result;
                if (axisOcclusalIsUpper)
                {
                    result = axisOcclusalFromAlignment;
                }
                else
                {
                    result = -axisOcclusalFromAlignment;
                }
                GC.KeepAlive(this); return result;

            }
        }

        public Vec3 AxisOcclusalFromAlignementLower
        {
            get
            {
                Vec3 result;
                if (axisOcclusalIsUpper)
                {
                    result = -axisOcclusalFromAlignment;
                }
                else
                {
                    result = axisOcclusalFromAlignment;
                }
                return result;
            }
        }

        public List<ToothPart> TpsUsedForAlignment { get => tpsUsedForAlignment; set => tpsUsedForAlignment = value; }
        /// <summary>
        /// Initializes from the jaw returned by GetJaw, using every tooth of that jaw through
        /// init(Jaw).
        /// </summary>
        public override void PrepareAction()
        {
            init(GetJaw());
        }

        /// <summary>
        /// Passes null as the third argument, so this overload adds nothing beyond the jaw and
        /// tooth list.
        /// </summary>
        public void init(Jaw jaw, List<Tooth> restrictToTeeth)
        {
            init(jaw, restrictToTeeth, null);
        }

        public void init(Jaw jaw)
        {
            init(jaw, jaw.Teeth);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The axis goes through MultDirMatrix, so only rotation and scale act on it and no
        /// translation, while JawScanCenter is transformed as a point. The jaw-to-curve matrix is
        /// multiplied on the right by the same inverse, which keeps all three in the same untilted
        /// frame. Calling this twice applies the inverse twice.
        /// </summary>
        public void ApplyTiltProject(Matrix4 tiltProjectMatrix)
        {
            axisOcclusalFromAlignment = tiltProjectMatrix.Inverse().MultDirMatrix(axisOcclusalFromAlignment);
            this.JawScanCenter = tiltProjectMatrix.Inverse() * JawScanCenter;
            _MatrixFromJawToJawcurve *= tiltProjectMatrix.Inverse();
            GC.KeepAlive(this);
        }


        public class EstimateResult
        {
            public Vec3 LeftCenter;
            public Vec3 RightCenter;
            public Vec3 LeftAxis;
            public Vec3 RightAxis;
        }



        /// <summary>
        /// Delegates with null as the second argument and discards the UseAPOC flag returned
        /// through ref.
        /// </summary>
        public Vec3 getMesialEstimateForTooth(Tooth t, [MarshalAs(UnmanagedType.U1)] bool ignoreAxisCouldBeWrong)
        {
            bool UseAPOC = false;
            return getMesialEstimateForTooth(t, null, ignoreAxisCouldBeWrong, ref UseAPOC);
        }


        /// <summary>
        /// Same as the overload above with ignoreAxisCouldBeWrong set to true.
        /// </summary>
        public Vec3 getMesialEstimateForTooth(Tooth t)
        {
            bool UseAPOC = false;
            return getMesialEstimateForTooth(t, null, true, ref UseAPOC);
        }

        /// <summary>
        /// objectToPointFunction must not be null, because the comparer's object Compare throws as
        /// soon as the sort compares two items.
        /// </summary>
        public void SortAlongJawCurve(List<object> objectsToSort, System.Func<object, Vec3> objectToPointFunction)
        {
            MesialAxisEstimatorJawCurveComparer c = new MesialAxisEstimatorJawCurveComparer(this);
            c.ObjectToPointFunction = objectToPointFunction;
            objectsToSort.Sort(c);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Only the Vec3 value decides the order and the int key plays no part. List.Sort is not
        /// stable, so keys whose points have equal parameters may end up in any order.
        /// </summary>
        public void SortAlongJawCurve(List<KeyValuePair<int, Vec3>> pointsToSort)
        {
            MesialAxisEstimatorJawCurveComparer c = new MesialAxisEstimatorJawCurveComparer(this);
            pointsToSort.Sort(c);
            GC.KeepAlive(this);
        }


        public void SortAlongJawCurve(List<Vec3> pointsToSort)
        {
            MesialAxisEstimatorJawCurveComparer c = new MesialAxisEstimatorJawCurveComparer(this);
            pointsToSort.Sort(c);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Every overload ends up in the double comparison, so objects, pairs and points all sort
        /// by their jaw-curve parameter.
        /// </summary>
        public class MesialAxisEstimatorJawCurveComparer : IComparer<Vec3>, IComparer<double>, IComparer<KeyValuePair<int, Vec3>>, IComparer<object>
        {
            public MesialAxisEstimator _MesialAxisEstimator;
            public System.Func<object, Vec3> ObjectToPointFunction;
            public MesialAxisEstimatorJawCurveComparer(MesialAxisEstimator m)
            {
                _MesialAxisEstimator = m;
            }

            /// <summary>
            /// B is mapped before A, but the result is still computed as A against B, so a negative
            /// value means A comes first.
            /// </summary>
            public virtual int Compare(object A, object B)
            {
                if (ObjectToPointFunction == null)
                {
                    throw new NullReferenceException("ObjectToPointFunction must be set");
                }
                // need to compare as points
                Vec3 bPoint = ObjectToPointFunction(B);
                Vec3 aPoint = ObjectToPointFunction(A);
                int result = Compare(aPoint, bPoint);
                GC.KeepAlive(this); return result;
            }


            /// <summary>
            /// NaN is ranked below every number and two NaNs count as equal, which gives a
            /// consistent total order. For example, P = NaN and Q = 3 returns -1, P = 2 and Q = NaN
            /// returns 1, and P = 2 and Q = 3 returns -1.
            /// </summary>
            public virtual int Compare(double P, double Q)
            {
                if (double.IsNaN(P))
                {
                    if (double.IsNaN(Q))
                    {
                        GC.KeepAlive(this); return 0;
                    }
                    return -1;
                }
                if (double.IsNaN(Q))
                {
                    GC.KeepAlive(this); return 1;
                }
                if (P<Q)
                {
                    return -1;
                }
                else if (P == Q)
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }

            public virtual int Compare(KeyValuePair<int, Vec3> p, KeyValuePair<int, Vec3> q)
            {
                // need to compare as points
                Vec3 qPoint = q.Value;
                Vec3 pPoint = p.Value;
                int result = Compare(pPoint, qPoint);
                GC.KeepAlive(this); return result;
            }

            /// <summary>
            /// Both points are turned into parameters through the owning estimator, so any point
            /// whose parameter is NaN sorts ahead of all others.
            /// </summary>
            public virtual int Compare(Vec3 p, Vec3 q)
            {
                double pParam = _MesialAxisEstimator.GetParameterAlongJawCurve(p);
                double qParam = _MesialAxisEstimator.GetParameterAlongJawCurve(q);
                int result = Compare(pParam, qParam);
                GC.KeepAlive(this); return result;
            }
        }
    }
}
