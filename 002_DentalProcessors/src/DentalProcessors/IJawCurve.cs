/*
 * Defines the abstract curve type that the cut placement controller holds as its jaw curve. Its
 * members work on native yv pointers and a float curve parameter. Two concrete curves each own a
 * readonly disposable m_jawCurve and release it through the standard dispose pattern. The plated
 * model answers nearest-point queries by passing its wrapped curve to a native helper.
 */
using System;
using DentalBaseDotNet;

namespace DentalProcessors
{
    public partial class JawCutPlacementController
    {
        public abstract class IJawCurve
        {
            public abstract unsafe DentalBase.yv* eval(DentalBase.yv* p0, float t);
            public abstract unsafe DentalBase.yv* evald(DentalBase.yv* p0, float t);
            public abstract unsafe float find_nearest_point(DentalBase.yv* pt);
            public abstract unsafe DentalBase.yv* project_onto_curve(DentalBase.yv* p0, DentalBase.yv* pt);

            public IJawCurve()
            {
            }
        }

        public partial class JawCurvePlatedModel : IJawCurve, IDisposable
        {
            public readonly aqe m_jawCurve;

            public override unsafe float find_nearest_point(DentalBase.yv* pt)
            {
                // The helper receives the wrapped curve and the query point; KeepAlive afterwards
                // keeps this wrapper reachable until the call has returned.
                float nearestPoint = Module1.abkd(m_jawCurve.op_MemberSelection(), pt);
                GC.KeepAlive(this);

                return nearestPoint;
            }

            public void Cleanup()
            {
            }

            protected virtual void Dispose(bool disposing)
            {
                // Only the explicit Dispose path releases m_jawCurve; a call with false leaves it
                // alone.
                if (disposing)
                {
                    m_jawCurve.Dispose();
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.KeepAlive(this);
            }
        }

        public partial class JawCurveInterpolation : IJawCurve, System.IDisposable
        {
            public readonly aqf m_jawCurve;

            public void Cleanup()
            {
            }

            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                {
                    m_jawCurve.Dispose();
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.KeepAlive(this);
            }
        }
    }
}
