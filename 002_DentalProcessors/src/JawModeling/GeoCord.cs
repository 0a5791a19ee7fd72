/*
 * Declares three cord types that do not reference one another. GeoCord follows the dispose
 * pattern, but its Dispose(bool) and release helpers have empty bodies. PhyCord keeps a control
 * radius, two subdivision counts, a spring coefficient and spring, acceleration and velocity
 * vector lists. RubberCord holds a native mesh pointer, a spline, a viewer object, reference
 * directions, sizing fields and a show flag.
 */
using System;
using System.Collections.Generic;
using DentalBase;
using DentalBaseDotNet;
using JawModeling;

namespace JawModeling
{
    public class GeoCord : IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GeoCord"/> class.
        /// </summary>
        public GeoCord()
        {
        }

        private void ReleaseManaged()
        {
        }

        private void ReleaseUnmanaged()
        {
        }

        /// <summary>
        /// The Dispose
        /// </summary>
        /// <param name="disposing">The disposing<see cref="bool"/></param>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// The Dispose
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // Tells the runtime not to run a finalizer for this instance once it has been
            // disposed.
            GC.SuppressFinalize(this);
        }
    }
    public class PhyCord
    {
        public double m_springCoef;
        public List<Vec3> m_springF;
        public List<Vec3> m_currAcceleration;
        public List<Vec3> m_prevAcceleration;
        public List<Vec3> m_currVelocity;
        public List<Vec3> m_prevVelocity;
        private double m_ControlRadius;
        private int m_SubDivR;
        private int m_SubDivL;
        /// <summary>
        /// Stores only the radius and subdivision counts, so the public lists stay null and
        /// m_springCoef stays zero until callers assign them.
        /// </summary>
        public PhyCord(double Radius, int SubDivR, int SubDivL)
        {
            m_ControlRadius = Radius;
            m_SubDivR = SubDivR;
            m_SubDivL = SubDivL;
        }
    }

    public class RubberCord
    {
        private List<FeatureControlSphere> m_fcsForRubberCord;
        /// <summary>
        /// A raw native pointer, which is why this field needs an unsafe context.
        /// </summary>
        private unsafe IMesh* m_RubberCordMesh;
        private DentalBaseDotNet.SplineCurveDrawingInterface m_RubberCordSpline;
        private ViewerObject m_RubberCordObject;
        private Vec3 m_RefDir1;
        private Vec3 m_RefDir2;
        private double m_Radius;
        private int m_rDiv;
        private int m_lDiv;

        private bool m_show;

        /// <summary>
        /// Records the requested visibility in m_show without changing the viewer object.
        /// </summary>
        public void Show(bool state)
        {
            m_show = state;
        }
    }
}
