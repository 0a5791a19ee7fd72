/*
 * Fits a replacement premolar onto a reference tooth by rewriting the new tooth's MatrixToWorld
 * and RelativeTransformation in place. Feature points 0 and 1 set a uniform width scale, points 2
 * and 3 set a scale along local Y, and points 2, 3 and 4 build an orthonormal frame that is
 * aligned with the reference frame as the last step. Each scaling acts in the tooth's local space:
 * the current MatrixToWorld is undone, the scale is applied, then the saved matrix is reapplied,
 * so the order of the steps matters. The returned matrix is always identity, and callers see the
 * result only through the changed tooth.
 */
namespace JawModelingToothReplacement
{
    using System;
    using System.Runtime.InteropServices;
    
    
    public class PremolarReplaceToothInfo : ReplaceToothInfo
    {
        
        public PremolarReplaceToothInfo()
        {
        }
        
        /// <summary>
        /// Both arguments need at least five feature points (indices 0 to 4), and newLoadedRTI must
        /// have m_ForTP set. The steps run in order: width scaling, height scaling, then frame
        /// alignment. Each step reads feature points through the transform that the earlier steps
        /// left, so reordering the steps changes the fit.
        /// </summary>
        public override DentalBaseDotNet.Matrix4 FitTeethUsingReplaceToothInfo(ReplaceToothInfo referenceRTI, ReplaceToothInfo newLoadedRTI)
        {
            DentalBaseDotNet.Matrix4 result = DentalBaseDotNet.Matrix4.Identity;
            // Reference points go through the reference's own m_relTransformation, so they are
            // compared in the same space as the new tooth's points.
            DentalBaseDotNet.Vec3 referencePoint2 = referenceRTI.m_relTransformation.Mult(referenceRTI.m_featurePoints[2]);
            DentalBaseDotNet.Vec3 referencePoint3 = referenceRTI.m_relTransformation.Mult(referenceRTI.m_featurePoints[3]);
            DentalBaseDotNet.Vec3 referencePoint4 = referenceRTI.m_relTransformation.Mult(referenceRTI.m_featurePoints[4]);
            DentalBaseDotNet.Vec3 referencePoint0 = referenceRTI.m_relTransformation.Mult(referenceRTI.m_featurePoints[0]);
            DentalBaseDotNet.Vec3 referencePoint1 = referenceRTI.m_relTransformation.Mult(referenceRTI.m_featurePoints[1]);
            DentalBaseDotNet.Vec3 newPoint0 = newLoadedRTI.m_relTransformation.Mult(newLoadedRTI.m_featurePoints[0]);
            DentalBaseDotNet.Vec3 newPoint1 = newLoadedRTI.m_relTransformation.Mult(newLoadedRTI.m_featurePoints[1]);
            DentalBaseDotNet.Vec3 referenceWidth = referencePoint0 - referencePoint1;
            DentalBaseDotNet.Vec3 newWidth = newPoint0 - newPoint1;
            // Uniform factor from the two widths: a reference width of 8 against a new width of 10
            // gives 0.8, shrinking all three axes by 20%. If new points 0 and 1 coincide, the
            // divisor is zero, and double arithmetic yields infinity or NaN rather than an
            // exception.
            double widthScale = (referenceWidth.GetLength() / newWidth.GetLength());
            DentalBaseDotNet.Vec3 origin = new DentalBaseDotNet.Vec3(0, 0, 0);
            DentalBaseDotNet.Vec3 widthScaleVector = new DentalBaseDotNet.Vec3(widthScale, widthScale, widthScale);
            DentalBaseDotNet.Matrix4 widthScaling = DentalBaseDotNet.Matrix4.Scaling(widthScaleVector, origin);
            // Saved before any change. The three update pairs below conjugate the scaling by this
            // matrix, so the scale acts along the tooth's local axes about its local origin, not
            // about the world origin.
            DentalBaseDotNet.Matrix4 toothToWorld = ((DentalBaseDotNet.ViewerObject)(newLoadedRTI.m_ForTP)).MatrixToWorld;
            // Multiplying MatrixToWorld by the inverse of its own current value resets it to
            // identity. After the scaling and the reapplied toothToWorld, the net value is
            // widthScaling * toothToWorld.
            DentalData.ToothPart tooth = newLoadedRTI.m_ForTP;
            ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld = ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld * toothToWorld.Inverse();
            // RelativeTransformation receives the same factor after each MatrixToWorld update, so
            // the two stay in step.
            newLoadedRTI.RelativeTransformation = newLoadedRTI.m_relTransformation * toothToWorld.Inverse();
            tooth = newLoadedRTI.m_ForTP;
            ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld = ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld * widthScaling;
            newLoadedRTI.RelativeTransformation = newLoadedRTI.m_relTransformation * widthScaling;
            tooth = newLoadedRTI.m_ForTP;
            ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld = ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld * toothToWorld;
            newLoadedRTI.RelativeTransformation = newLoadedRTI.m_relTransformation * toothToWorld;
            // Height points are read after the width scaling, so the height ratio only corrects
            // what that scaling left. With a reference height of 6 and a scaled new height of 5,
            // the factor is 1.2.
            DentalBaseDotNet.Vec3 newPoint2 = newLoadedRTI.m_relTransformation.Mult(newLoadedRTI.m_featurePoints[2]);
            DentalBaseDotNet.Vec3 newPoint3 = newLoadedRTI.m_relTransformation.Mult(newLoadedRTI.m_featurePoints[3]);
            double heightScale = 1;
            DentalBaseDotNet.Vec3 newHeight = (newPoint2 - newPoint3);
            double newHeightLength = newHeight.GetLength();
            // If the new height is within 1e-8 of zero, the ratio is skipped, the factor stays 1,
            // and the height scaling below becomes identity.
            bool isDegenerate = (-1e-08 <= newHeightLength) && (newHeightLength <= 1e-08);
            if (!isDegenerate)
            {
                DentalBaseDotNet.Vec3 referenceHeight = (referencePoint2 - referencePoint3);
                newHeight = (newPoint2 - newPoint3);
                heightScale = (referenceHeight.GetLength() / newHeight.GetLength());
            }
            origin = new DentalBaseDotNet.Vec3(0, 0, 0);
            // Only local Y is stretched; X and Z keep their width-scaled size.
            DentalBaseDotNet.Vec3 heightScaleVector = new DentalBaseDotNet.Vec3(1, heightScale, 1);
            DentalBaseDotNet.Matrix4 heightScaling = DentalBaseDotNet.Matrix4.Scaling(heightScaleVector, origin);
            // Re-read because MatrixToWorld now includes the width scaling; conjugating by the
            // earlier value would apply the height scale in the wrong frame.
            toothToWorld = ((DentalBaseDotNet.ViewerObject)(newLoadedRTI.m_ForTP)).MatrixToWorld;
            tooth = newLoadedRTI.m_ForTP;
            ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld = ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld * toothToWorld.Inverse();
            newLoadedRTI.RelativeTransformation = newLoadedRTI.m_relTransformation * toothToWorld.Inverse();
            tooth = newLoadedRTI.m_ForTP;
            ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld = ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld * heightScaling;
            newLoadedRTI.RelativeTransformation = newLoadedRTI.m_relTransformation * heightScaling;
            tooth = newLoadedRTI.m_ForTP;
            ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld = ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld * toothToWorld;
            newLoadedRTI.RelativeTransformation = newLoadedRTI.m_relTransformation * toothToWorld;
            DentalBaseDotNet.Vec3 scaledPoint2 = newLoadedRTI.m_relTransformation.Mult(newLoadedRTI.m_featurePoints[2]);
            DentalBaseDotNet.Vec3 scaledPoint3 = newLoadedRTI.m_relTransformation.Mult(newLoadedRTI.m_featurePoints[3]);
            DentalBaseDotNet.Vec3 scaledPoint4 = newLoadedRTI.m_relTransformation.Mult(newLoadedRTI.m_featurePoints[4]);
            // Premolar frame: X points from point 2 to point 4, and Y points from point 2 to point
            // 3.
            DentalBaseDotNet.Vec3 referenceAxisX = (referencePoint4 - referencePoint2);
            referenceAxisX.Normalize();
            DentalBaseDotNet.Vec3 referenceAxisY = (referencePoint3 - referencePoint2);
            referenceAxisY.Normalize();
            // Z is the normal of the plane through the three points. If the points are collinear,
            // the cross product is the zero vector and the frame has no defined orientation.
            DentalBaseDotNet.Vec3 referenceAxisZ = referenceAxisX.Cross(referenceAxisY);
            referenceAxisZ.Normalize();
            // Y is rebuilt from Z and X, so all three axes are perpendicular even when the
            // measured Y was not at a right angle to X.
            referenceAxisY = referenceAxisZ.Cross(referenceAxisX);
            referenceAxisY.Normalize();
            DentalBaseDotNet.Vec3 newAxisX = (scaledPoint4 - scaledPoint2);
            newAxisX.Normalize();
            DentalBaseDotNet.Vec3 newAxisY = (scaledPoint3 - scaledPoint2);
            newAxisY.Normalize();
            DentalBaseDotNet.Vec3 newAxisZ = newAxisX.Cross(newAxisY);
            newAxisZ.Normalize();
            newAxisY = newAxisZ.Cross(newAxisX);
            newAxisY.Normalize();
            DentalBaseDotNet.Matrix4 toReference = DentalBaseDotNet.Matrix4.TransformationToCoordinateSystem(referenceAxisX, referenceAxisY, referenceAxisZ, referencePoint2);
            // The product of the new frame's transform, anchored at scaled point 2, and the
            // reference frame's transform, anchored at reference point 2, moves the new tooth's
            // point 2 onto the reference's point 2 and turns its axes to match. Both frames are
            // orthonormal, so this step adds no scaling.
            DentalBaseDotNet.Matrix4 alignment = DentalBaseDotNet.Matrix4.TransformationFromCoordinateSystem(newAxisX, newAxisY, newAxisZ, scaledPoint2) * toReference;
            tooth = newLoadedRTI.m_ForTP;
            ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld = ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld * alignment;
            newLoadedRTI.RelativeTransformation = newLoadedRTI.m_relTransformation * alignment;
            // Always identity; the fit lives in the tooth's MatrixToWorld and
            // RelativeTransformation.
            return result;
        }
        
        /// <summary>
        /// Earlier fitting path with uniform scaling and alignment only, and no height scaling. It
        /// updates MatrixToWorld alone and leaves RelativeTransformation unchanged, so the new
        /// feature points are carried through the inverse toothToWorld and the scaling by hand.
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
            // Same width ratio as in the main fit; for example, 8 over 10 gives 0.8.
            double scale = (referenceWidth.GetLength() / newWidth.GetLength());
            DentalBaseDotNet.Vec3 origin = new DentalBaseDotNet.Vec3(0, 0, 0);
            DentalBaseDotNet.Vec3 scaleVector = new DentalBaseDotNet.Vec3(scale, scale, scale);
            DentalBaseDotNet.Matrix4 scaling = DentalBaseDotNet.Matrix4.Scaling(scaleVector, origin);
            // MatrixToWorld becomes the scaling alone here, because it was reset to identity and
            // toothToWorld is not reapplied.
            tooth = newLoadedRTI.m_ForTP;
            ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld = ((DentalBaseDotNet.ViewerObject)(tooth)).MatrixToWorld * scaling;
            DentalBaseDotNet.Vec3 newPoint2 = newLoadedRTI.m_relTransformation.Mult(newLoadedRTI.m_featurePoints[2]);
            DentalBaseDotNet.Vec3 newPoint3 = newLoadedRTI.m_relTransformation.Mult(newLoadedRTI.m_featurePoints[3]);
            DentalBaseDotNet.Vec3 newPoint4 = newLoadedRTI.m_relTransformation.Mult(newLoadedRTI.m_featurePoints[4]);
            // m_relTransformation has not been updated, so each point is moved by hand: first out
            // of the saved toothToWorld, then through the scaling, to match the tooth's new
            // placement.
            newPoint2 = toothToWorld.Inverse().Mult(newPoint2);
            newPoint3 = toothToWorld.Inverse().Mult(newPoint3);
            newPoint4 = toothToWorld.Inverse().Mult(newPoint4);
            newPoint2 = scaling.Mult(newPoint2);
            newPoint3 = scaling.Mult(newPoint3);
            newPoint4 = scaling.Mult(newPoint4);
            DentalBaseDotNet.Vec3 referenceAxisX = (referencePoint4 - referencePoint2);
            referenceAxisX.Normalize();
            DentalBaseDotNet.Vec3 referenceAxisY = (referencePoint3 - referencePoint2);
            referenceAxisY.Normalize();
            DentalBaseDotNet.Vec3 referenceAxisZ = referenceAxisX.Cross(referenceAxisY);
            referenceAxisZ.Normalize();
            referenceAxisY = referenceAxisZ.Cross(referenceAxisX);
            referenceAxisY.Normalize();
            DentalBaseDotNet.Vec3 newAxisX = (newPoint4 - newPoint2);
            newAxisX.Normalize();
            DentalBaseDotNet.Vec3 newAxisY = (newPoint3 - newPoint2);
            newAxisY.Normalize();
            DentalBaseDotNet.Vec3 newAxisZ = newAxisX.Cross(newAxisY);
            newAxisZ.Normalize();
            newAxisY = newAxisZ.Cross(newAxisX);
            newAxisY.Normalize();
            // Frame alignment works as in the main fit but uses the hand-moved points. The final
            // MatrixToWorld is scaling * alignment.
            DentalBaseDotNet.Matrix4 toReference = DentalBaseDotNet.Matrix4.TransformationToCoordinateSystem(referenceAxisX, referenceAxisY, referenceAxisZ, referencePoint2);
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
