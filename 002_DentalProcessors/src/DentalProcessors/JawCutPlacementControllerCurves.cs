using System;
using DentalBase;

namespace DentalProcessors
{
    public partial class JawCutPlacementController
    {
        public partial class JawCurvePlatedModel
        {
            /// <summary>
            /// Writes the curve's point at t into p0 and returns p0.
            /// </summary>
            public override unsafe yv* eval(yv* p0, float t)
            {
                *p0 = xt.xu.Eval(m_jawCurve.op_MemberSelection(), t);
                GC.KeepAlive(this);
                return p0;
            }

            /// <summary>
            /// Writes the curve's derivative at t into p0 and returns p0.
            /// </summary>
            public override unsafe yv* evald(yv* p0, float t)
            {
                *p0 = xt.xu.Derivative(m_jawCurve.op_MemberSelection(), t);
                GC.KeepAlive(this);
                return p0;
            }

            public override unsafe yv* project_onto_curve(yv* p0, yv* pt)
            {
                return eval(p0, find_nearest_point(pt));
            }
        }

        public partial class JawCurveInterpolation
        {
            public override unsafe yv* eval(yv* p0, float t)
            {
                *p0 = xt.xu.Eval(m_jawCurve.op_MemberSelection(), t);
                GC.KeepAlive(this);
                return p0;
            }

            public override unsafe yv* evald(yv* p0, float t)
            {
                *p0 = xt.xu.Derivative(m_jawCurve.op_MemberSelection(), t);
                GC.KeepAlive(this);
                return p0;
            }

            /// <summary>
            /// Returns the curve parameter closest to pt, as the plated model's curve does.
            /// </summary>
            public override unsafe float find_nearest_point(yv* pt)
            {
                float nearestPoint = Module1.abkd(m_jawCurve.op_MemberSelection(), pt);
                GC.KeepAlive(this);
                return nearestPoint;
            }

            public override unsafe yv* project_onto_curve(yv* p0, yv* pt)
            {
                return eval(p0, find_nearest_point(pt));
            }
        }
    }
}
