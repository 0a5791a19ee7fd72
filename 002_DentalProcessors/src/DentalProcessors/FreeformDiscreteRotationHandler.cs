/*
 * Snaps a freeform-dragged viewer object to discrete rotations about an axis, for objects with
 * n-fold rotational symmetry. The constructor builds a hidden, semi-transparent ghost that shares
 * the object's mesh and is scaled by 1.2. FFStarted reads the axis and the centre from the
 * viewer's FreeformSettings, records the starting pose and shows the ghost. FFMoving lets the
 * ghost follow the drag while the real object jumps to the nearest multiple of 2π/n. FFEnding
 * hides the ghost, and Dispose removes it from the viewer. When rotationalSymmetry is 1 or less,
 * nothing is snapped.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalServices;
using System;
using System.Windows.Media.Media3D;

namespace DentalProcessors
{
    class FreeformDiscreteRotationHandler : FreeFormSettingsChanger.IFreeFormHandler, IDisposable
    {
        protected int rotationalSymmetry;
        protected Vec3 rotationAxis;
        protected Vec3 pointOnAxis;
        protected ViewerObject vobjOriginal;
        protected ViewerObject vobjGhost;
        protected Matrix4 toWorldBeginning;

        public FreeformDiscreteRotationHandler(ViewerObject vobj, int rotationalSymmetry)
        {
            this.rotationalSymmetry = rotationalSymmetry;
            this.vobjOriginal = vobj;

            this.toWorldBeginning = vobj.MatrixToWorld;

            this.vobjGhost = MeshFactoryDotNet.CreateSharedMesh(vobj, null);
            vobj.Viewer.AddObject(this.vobjGhost);
            this.vobjGhost.MatrixToWorld = this.vobjGhost.MatrixToWorld * Matrix4.Scaling(1.2, vobj.GetCenter());
            this.vobjGhost.RenderMaterial_FreeformingAllowed = DentalData.Config.ColorParams.GetFreeformRenderMaterial(ToothPartType.Mesh2);
            this.vobjGhost.RenderMaterial = DentalData.Config.ColorParams.GetFreeformRenderMaterial(ToothPartType.Mesh2);
            this.vobjGhost.ColorDiffuse = DentalData.Config.ColorParams.GetColor("FreeFormingGhost", System.Drawing.Color.Red);
            this.vobjGhost.Opacity = 0.3;
            this.vobjGhost.Visible = false;
        }


        public virtual void FFStarting(ViewerObject vobj)
        {
        }

        public virtual void FFStarted()
        {
            if (rotationalSymmetry > 1)
            {
                FreeformSettings fs = vobjOriginal.Viewer.FreeformSettings;
                this.rotationAxis = fs.Direction.GetNormalized();
                this.pointOnAxis = vobjOriginal.Viewer.FreeformSettings.CenterPoint;
                this.vobjGhost.MatrixToWorld = vobjOriginal.MatrixToWorld * Matrix4.Scaling(1.2, pointOnAxis);
                this.vobjGhost.Visible = true;
                // Resetting the start pose here makes snapping count from the pose at the start of
                // the drag, not from the pose at construction.
                this.toWorldBeginning = vobjOriginal.MatrixToWorld;
            }
        }

        public virtual void FFMoving(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        {
            // Only the object this handler was built for is snapped. Moves of any other object
            // pass through unchanged.
            if (vobj == vobjOriginal)
            {
                if (rotationalSymmetry > 1)
                {
                    // The ghost takes on the raw relative drag, so it tracks the unconstrained
                    // motion.
                    this.vobjGhost.MatrixToWorld = this.vobjGhost.MatrixToWorld * relativeMatrix;
                    // Ghost Closest matrix
                    Matrix4 m = (toWorldBeginning.Inverse()) * (this.vobjGhost.MatrixToWorld);
                    // A vector perpendicular to the axis is carried through m. The signed angle
                    // between it and its image, measured about rotationAxis, is how far the drag
                    // has turned the object.
                    Vec3 axis2 = rotationAxis.GetOrthogonalVector().GetNormalized();
                    Vec3 ax = m.MultDirMatrix(axis2);
                    ax = ax.GetNormalized();
                    // angle between moved direction and ortho rotation axis
                    double angle = axis2.CalculateInnerAngleRightHandedSigned(ax, rotationAxis);

                    // Converts the angle into a count of symmetry steps. For example, with n = 4
                    // and angle = 1.0 rad, 4·1.0/6.283 ≈ 0.637, so floor is 0 and ceil is 1. Since
                    // 0.363 is not greater than 0.637, num is 1, which gives 90°. A tie rounds up.
                    double numRotations = (rotationalSymmetry * angle) / (Math.PI * 2.0);
                    double numRotationsUp = Math.Ceiling(numRotations);
                    double numRotationsDown = Math.Floor(numRotations);
                    double num;
                    if (numRotationsUp - numRotations > numRotations - numRotationsDown)
                    {
                        num = numRotationsDown;
                    }
                    else
                    {
                        num = numRotationsUp;
                    }
                    // The real object is set to the start pose rotated by num steps about the axis
                    // through pointOnAxis.
                    vobjOriginal.MatrixToWorld = toWorldBeginning * Matrix4.Rotation(rotationAxis, num * ((Math.PI * 2.0) / rotationalSymmetry), pointOnAxis);
                    // The ghost is rebuilt from the start pose using only the exact angle and the
                    // 1.2 scaling. Any part of the drag other than rotation about the axis is
                    // dropped.
                    this.vobjGhost.MatrixToWorld = toWorldBeginning * Matrix4.Rotation(rotationAxis, angle, pointOnAxis) * Matrix4.Scaling(1.2, pointOnAxis);
                }
            }
        }

        public virtual void FFEnding(ViewerObject vobj)
        {
            this.vobjGhost.Visible = false;
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only explicit disposal removes the ghost. Nulling the field makes a repeated Dispose
            // do nothing.
            if (disposing && this.vobjGhost != null)
            {
                if (this.vobjGhost.Viewer != null)
                    this.vobjGhost.Viewer.RemoveObject(this.vobjGhost, true);
                this.vobjGhost = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
