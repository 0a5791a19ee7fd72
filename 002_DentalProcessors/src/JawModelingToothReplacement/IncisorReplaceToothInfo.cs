/*
 * Fits a replacement incisor onto a reference tooth by rewriting the new tooth's MatrixToWorld,
 * its RelativeTransformation and its occlusal and mesial axes. Points 0 and 1 give a uniform width
 * scale, and points 2 and 3 give a scale along local Z. Points 2, 3 and 4 then build a frame with
 * X toward point 3 and Y toward point 4. Each scaling is conjugated by the current MatrixToWorld
 * so it acts in the tooth's local space. The frame alignment comes last and also turns the tooth's
 * axes, and the returned matrix is always identity.
 */
namespace JawModelingToothReplacement
{
    using System;
    using System.Runtime.InteropServices;
    
    
    public class IncisorReplaceToothInfo : ReplaceToothInfo
    {
        
        public IncisorReplaceToothInfo()
        {
        }
        
        /// <summary>
        /// Both arguments need at least five feature points (indices 0 to 4), and newLoadedRTI must
        /// have m_ForTP set. Width scaling, depth scaling, frame alignment and the axis update must
        /// run in this order, because each step reads points through the transform the previous one
        /// left.
        /// </summary>
        public override DentalBaseDotNet.Matrix4 FitTeethUsingReplaceToothInfo(ReplaceToothInfo referenceRTI, ReplaceToothInfo newLoadedRTI)
        {
            DentalBaseDotNet.Matrix4 result = DentalBaseDotNet.Matrix4.Identity;
            DentalBaseDotNet.Vec3 referencePoint2 = referenceRTI.m_relTransformation.Mult(referenceRTI.m_featurePoints[2]);
            DentalBaseDotNet.Vec3 referencePoint3 = referenceRTI.m_relTransformation.Mult(referenceRTI.m_featurePoints[3]);
            DentalBaseDotNet.Vec3 referencePoint4 = referenceRTI.m_relTransformation.Mult(referenceRTI.m_featurePoints[4]);
            DentalBaseDotNet.Vec3 referencePoint0 = referenceRTI.m_relTransformation.Mult(referenceRTI.m_featurePoints[0]);
            DentalBaseDotNet.Vec3 referencePoint1 = referenceRTI.m_relTransformation.Mult(referenceRTI.m_featurePoints[1]);
            DentalBaseDotNet.Vec3 newPoint0 = newLoadedRTI.m_relTransformation.Mult(newLoadedRTI.m_featurePoints[0]);
            DentalBaseDotNet.Vec3 newPoint1 = newLoadedRTI.m_relTransformation.Mult(newLoadedRTI.m_featurePoints[1]);
            // Starts at 1, so a degenerate new width leaves the size unchanged instead of dividing
            // by near zero.
            double widthScale = 1;
            DentalBaseDotNet.Vec3 newWidth = (newPoint0 - newPoint1);
            double newWidthLength = newWidth.GetLength();
            // A new width within 1e-8 of zero skips the ratio. Otherwise, for example, a reference
            // width of 9 over a new width of 7.5 gives a uniform factor of 1.2.
            bool isWidthDegenerate = (-1e-08 <= newWidthLength) && (newWidthLength <= 1e-08);
            if (!isWidthDegenerate)
            {
                DentalBaseDotNet.Vec3 referenceWidth = (referencePoint0 - referencePoint1);
                newWidth = (newPoint0 - newPoint1);
                widthScale = (referenceWidth.GetLength() / newWidth.GetLength());
            }
            DentalBaseDotNet.Vec3 origin = new DentalBaseDotNet.Vec3(0, 0, 0);
            DentalBaseDotNet.Vec3 widthScaleVector = new DentalBaseDotNet.Vec3(widthScale, widthScale, widthScale);
            DentalBaseDotNet.Matrix4 widthScaling = DentalBaseDotNet.Matrix4.Scaling(widthScaleVector, origin);
            // Saved before the change. MatrixToWorld times its own inverse is identity, so after
            // the three update pairs MatrixToWorld is widthScaling * toothToWorld, which scales
            // about the tooth's local origin.
            DentalBaseDotNet.Matrix4 toothToWorld = ((DentalBaseDotNet.ViewerObject)(newLoadedRTI.m_ForTP)).MatrixToWorld;
            DentalData.ToothPart tooth = newLoadedRTI.m_ForTP;
            ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld = ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld * toothToWorld.Inverse();
            // RelativeTransformation gets the same factor after each MatrixToWorld update, so the
            // two stay in step.
            newLoadedRTI.RelativeTransformation = newLoadedRTI.m_relTransformation * toothToWorld.Inverse();
            tooth = newLoadedRTI.m_ForTP;
            ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld = ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld * widthScaling;
            newLoadedRTI.RelativeTransformation = newLoadedRTI.m_relTransformation * widthScaling;
            tooth = newLoadedRTI.m_ForTP;
            ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld = ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld * toothToWorld;
            newLoadedRTI.RelativeTransformation = newLoadedRTI.m_relTransformation * toothToWorld;
            // Read after the width scaling, so the second ratio only corrects what is left. A
            // reference length of 10 against a scaled new length of 8 gives 1.25.
            DentalBaseDotNet.Vec3 newPoint2 = newLoadedRTI.m_relTransformation.Mult(newLoadedRTI.m_featurePoints[2]);
            DentalBaseDotNet.Vec3 newPoint3 = newLoadedRTI.m_relTransformation.Mult(newLoadedRTI.m_featurePoints[3]);
            newLoadedRTI.m_relTransformation.Mult(newLoadedRTI.m_featurePoints[4]);
            double depthScale = 1;
            DentalBaseDotNet.Vec3 newHeight = (newPoint2 - newPoint3);
            double newHeightLength = newHeight.GetLength();
            // If the new distance between points 2 and 3 is within 1e-8 of zero, the factor stays
            // 1 and the depth scaling below becomes identity.
            bool isHeightDegenerate = (-1e-08 <= newHeightLength) && (newHeightLength <= 1e-08);
            if (!isHeightDegenerate)
            {
                DentalBaseDotNet.Vec3 referenceHeight = (referencePoint2 - referencePoint3);
                newHeight = (newPoint2 - newPoint3);
                depthScale = (referenceHeight.GetLength() / newHeight.GetLength());
            }
            origin = new DentalBaseDotNet.Vec3(0, 0, 0);
            // Unlike the premolar fit, this ratio stretches local Z only, leaving X and Y at their
            // width-scaled size.
            DentalBaseDotNet.Vec3 depthScaleVector = new DentalBaseDotNet.Vec3(1, 1, depthScale);
            DentalBaseDotNet.Matrix4 depthScaling = DentalBaseDotNet.Matrix4.Scaling(depthScaleVector, origin);
            // Re-read because MatrixToWorld now holds the width scaling; the depth scale must be
            // conjugated by the current value to act in the tooth's local frame.
            toothToWorld = ((DentalBaseDotNet.ViewerObject)(newLoadedRTI.m_ForTP)).MatrixToWorld;
            tooth = newLoadedRTI.m_ForTP;
            ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld = ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld * toothToWorld.Inverse();
            newLoadedRTI.RelativeTransformation = newLoadedRTI.m_relTransformation * toothToWorld.Inverse();
            tooth = newLoadedRTI.m_ForTP;
            ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld = ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld * depthScaling;
            newLoadedRTI.RelativeTransformation = newLoadedRTI.m_relTransformation * depthScaling;
            tooth = newLoadedRTI.m_ForTP;
            ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld = ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld * toothToWorld;
            newLoadedRTI.RelativeTransformation = newLoadedRTI.m_relTransformation * toothToWorld;
            // Points 2, 3 and 4 after both scalings feed the new frame. The reference points were
            // fixed at the start.
            DentalBaseDotNet.Vec3 scaledPoint2 = newLoadedRTI.m_relTransformation.Mult(newLoadedRTI.m_featurePoints[2]);
            DentalBaseDotNet.Vec3 scaledPoint3 = newLoadedRTI.m_relTransformation.Mult(newLoadedRTI.m_featurePoints[3]);
            DentalBaseDotNet.Vec3 scaledPoint4 = newLoadedRTI.m_relTransformation.Mult(newLoadedRTI.m_featurePoints[4]);
            // Incisor frame: X runs from point 2 to point 3, and Y runs from point 2 to point 4,
            // which is the reverse of the premolar's roles for points 3 and 4.
            DentalBaseDotNet.Vec3 referenceAxisX = (referencePoint3 - referencePoint2);
            referenceAxisX.Normalize();
            DentalBaseDotNet.Vec3 referenceAxisY = (referencePoint4 - referencePoint2);
            referenceAxisY.Normalize();
            // Z is the normal of the plane through points 2, 3 and 4. If the points are collinear,
            // the cross product is the zero vector and the frame has no defined orientation.
            DentalBaseDotNet.Vec3 referenceAxisZ = referenceAxisX.Cross(referenceAxisY);
            referenceAxisZ.Normalize();
            // Y is rebuilt from Z and X, so all three axes are perpendicular.
            referenceAxisY = referenceAxisZ.Cross(referenceAxisX);
            referenceAxisY.Normalize();
            DentalBaseDotNet.Vec3 newAxisX = (scaledPoint3 - scaledPoint2);
            newAxisX.Normalize();
            DentalBaseDotNet.Vec3 newAxisY = (scaledPoint4 - scaledPoint2);
            newAxisY.Normalize();
            DentalBaseDotNet.Vec3 newAxisZ = newAxisX.Cross(newAxisY);
            newAxisZ.Normalize();
            newAxisY = newAxisZ.Cross(newAxisX);
            newAxisY.Normalize();
            DentalBaseDotNet.Matrix4 toReference = DentalBaseDotNet.Matrix4.TransformationToCoordinateSystem(referenceAxisX, referenceAxisY, referenceAxisZ, referencePoint2);
            // Composes the new frame's transform, anchored at scaled point 2, with the reference
            // frame's transform, anchored at reference point 2. The product moves the new tooth's
            // point 2 onto the reference's point 2 and turns its axes to match, without scaling.
            DentalBaseDotNet.Matrix4 alignment = DentalBaseDotNet.Matrix4.TransformationFromCoordinateSystem(newAxisX, newAxisY, newAxisZ, scaledPoint2) * toReference;
            tooth = newLoadedRTI.m_ForTP;
            ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld = ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld * alignment;
            newLoadedRTI.RelativeTransformation = newLoadedRTI.m_relTransformation * alignment;
            DentalBaseDotNet.Matrix4 identity = DentalBaseDotNet.Matrix4.Identity;
            tooth = newLoadedRTI.m_ForTP;
            ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld = ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld * identity;
            newLoadedRTI.RelativeTransformation = newLoadedRTI.m_relTransformation * identity;
            // The occlusal and mesial axes are directions, so MultDirMatrix turns them by the
            // alignment without its translation. The earlier scalings are not applied to them, and
            // since the alignment has no scale, their lengths are kept.
            DentalData.ToothPart occlusalTooth = newLoadedRTI.m_ForTP;
            DentalBaseDotNet.Matrix4 axisTransformation = alignment * identity;
            DentalBaseDotNet.Vec3 axisOcclusal = newLoadedRTI.m_ForTP.AxisOcclusal;
            occlusalTooth.AxisOcclusal = axisTransformation.MultDirMatrix(axisOcclusal);
            DentalData.ToothPart mesialTooth = newLoadedRTI.m_ForTP;
            axisTransformation = alignment * identity;
            DentalBaseDotNet.Vec3 axisMesial = newLoadedRTI.m_ForTP.AxisMesial;
            mesialTooth.AxisMesial = axisTransformation.MultDirMatrix(axisMesial);
            // Always identity; the fit lives in the tooth's matrices and axes.
            return result;
        }
        
        /// <summary>
        /// Earlier fitting path with uniform scaling and alignment only. It updates MatrixToWorld
        /// alone and leaves RelativeTransformation and the tooth axes unchanged, so the feature
        /// points are moved by hand rather than re-read.
        /// </summary>
        public DentalBaseDotNet.Matrix4 FitTeethUsingReplaceToothInfoOld(ReplaceToothInfo referenceRTI, ReplaceToothInfo newLoadedRTI)
        {
            DentalBaseDotNet.Matrix4 result = DentalBaseDotNet.Matrix4.Identity;
            DentalBaseDotNet.Matrix4 toothToWorld = ((DentalBaseDotNet.ViewerObject)(newLoadedRTI.m_ForTP)).MatrixToWorld;
            // MatrixToWorld times its own inverse leaves identity, so the tooth starts from its
            // local frame.
            DentalData.ToothPart tooth = newLoadedRTI.m_ForTP;
            ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld = ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld * toothToWorld.Inverse();
            DentalBaseDotNet.Vec3 referencePoint2 = referenceRTI.m_relTransformation.Mult(referenceRTI.m_featurePoints[2]);
            DentalBaseDotNet.Vec3 referencePoint3 = referenceRTI.m_relTransformation.Mult(referenceRTI.m_featurePoints[3]);
            DentalBaseDotNet.Vec3 referencePoint4 = referenceRTI.m_relTransformation.Mult(referenceRTI.m_featurePoints[4]);
            DentalBaseDotNet.Vec3 referencePoint0 = referenceRTI.m_relTransformation.Mult(referenceRTI.m_featurePoints[0]);
            DentalBaseDotNet.Vec3 referencePoint1 = referenceRTI.m_relTransformation.Mult(referenceRTI.m_featurePoints[1]);
            DentalBaseDotNet.Vec3 newPoint0 = newLoadedRTI.m_relTransformation.Mult(newLoadedRTI.m_featurePoints[0]);
            DentalBaseDotNet.Vec3 newPoint1 = newLoadedRTI.m_relTransformation.Mult(newLoadedRTI.m_featurePoints[1]);
            DentalBaseDotNet.Vec3 referenceWidth = (referencePoint0 - referencePoint1);
            DentalBaseDotNet.Vec3 newWidth = (newPoint0 - newPoint1);
            // Width ratio as in the main fit, without the degenerate-width check: 9 over 7.5 gives
            // 1.2.
            double scale = (referenceWidth.GetLength() / newWidth.GetLength());
            DentalBaseDotNet.Vec3 origin = new DentalBaseDotNet.Vec3(0, 0, 0);
            DentalBaseDotNet.Vec3 scaleVector = new DentalBaseDotNet.Vec3(scale, scale, scale);
            DentalBaseDotNet.Matrix4 scaling = DentalBaseDotNet.Matrix4.Scaling(scaleVector, origin);
            // MatrixToWorld becomes the scaling alone, because it was reset to identity and
            // toothToWorld is not reapplied.
            tooth = newLoadedRTI.m_ForTP;
            ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld = ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld * scaling;
            DentalBaseDotNet.Vec3 newPoint2 = newLoadedRTI.m_relTransformation.Mult(newLoadedRTI.m_featurePoints[2]);
            DentalBaseDotNet.Vec3 newPoint3 = newLoadedRTI.m_relTransformation.Mult(newLoadedRTI.m_featurePoints[3]);
            DentalBaseDotNet.Vec3 newPoint4 = newLoadedRTI.m_relTransformation.Mult(newLoadedRTI.m_featurePoints[4]);
            // m_relTransformation is unchanged, so each point is carried out of the saved
            // toothToWorld and then through the scaling, to match the tooth's new placement.
            newPoint2 = toothToWorld.Inverse().Mult(newPoint2);
            newPoint3 = toothToWorld.Inverse().Mult(newPoint3);
            newPoint4 = toothToWorld.Inverse().Mult(newPoint4);
            newPoint2 = scaling.Mult(newPoint2);
            newPoint3 = scaling.Mult(newPoint3);
            newPoint4 = scaling.Mult(newPoint4);
            // Same incisor frame as the main fit: X runs toward point 3 and Y toward point 4, with
            // Y rebuilt to be perpendicular.
            DentalBaseDotNet.Vec3 referenceAxisX = (referencePoint3 - referencePoint2);
            referenceAxisX.Normalize();
            DentalBaseDotNet.Vec3 referenceAxisY = (referencePoint4 - referencePoint2);
            referenceAxisY.Normalize();
            DentalBaseDotNet.Vec3 referenceAxisZ = referenceAxisX.Cross(referenceAxisY);
            referenceAxisZ.Normalize();
            referenceAxisY = referenceAxisZ.Cross(referenceAxisX);
            referenceAxisY.Normalize();
            DentalBaseDotNet.Vec3 newAxisX = (newPoint3 - newPoint2);
            newAxisX.Normalize();
            DentalBaseDotNet.Vec3 newAxisY = (newPoint4 - newPoint2);
            newAxisY.Normalize();
            DentalBaseDotNet.Vec3 newAxisZ = newAxisX.Cross(newAxisY);
            newAxisZ.Normalize();
            newAxisY = newAxisZ.Cross(newAxisX);
            newAxisY.Normalize();
            DentalBaseDotNet.Matrix4 toReference = DentalBaseDotNet.Matrix4.TransformationToCoordinateSystem(referenceAxisX, referenceAxisY, referenceAxisZ, referencePoint2);
            // The final MatrixToWorld is scaling * alignment, placing the scaled tooth so its
            // frame matches the reference frame.
            DentalBaseDotNet.Matrix4 alignment = DentalBaseDotNet.Matrix4.TransformationFromCoordinateSystem(newAxisX, newAxisY, newAxisZ, newPoint2) * toReference;
            tooth = newLoadedRTI.m_ForTP;
            ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld = ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld * alignment;
            alignment.Mult(newPoint2);
            alignment.Mult(newPoint3);
            alignment.Mult(newPoint4);
            return result;
        }
        
        /// <summary>
        /// Passes the disposing flag straight to the base. The U1 attribute marshals the bool as a
        /// single byte.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                base.Dispose(true);
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
