/*
 * Fits a newly loaded molar model onto a reference tooth in three steps, each applied both to the
 * new part's world matrix and to its info's relative transformation. The first is a uniform scale
 * that equalises the two contact-point spans, the second a rigid alignment of frames built from
 * the cervical, occlusal and buccal feature points, and the third a best-fit registration against
 * the reference viewer object. Both infos need the five feature points that ComputeFeaturePoints
 * produces. The result comes through these side effects; the returned matrix is the identity.
 */
using System;
using System.Collections.Generic;

using DentalBaseDotNet;
using DentalData;

namespace JawModelingToothReplacement
{
	public class MolarReplaceToothInfo: ReplaceToothInfo
	{
		public MolarReplaceToothInfo()
		{
		}

		public override Matrix4 FitTeethUsingReplaceToothInfo(ReplaceToothInfo referenceRTI,
		ReplaceToothInfo newLoadedRTI)
		{
			Matrix4 ro = Matrix4.Identity;
			ToothPart newTP = newLoadedRTI.GeneratedForTP;
			ViewerObject newVO = newTP;

			Matrix4 referenceTransformation = referenceRTI.RelativeTransformation;
			List<Vec3> referencePoints = referenceRTI.FeaturePoints;
			// The points go to world through the reference's relative transformation. Index 2 is
			// the frame origin (cervical), 3 gives the x direction (occlusal), 4 the y direction
			// (buccal), and 0 and 1 are the contacts.
			Vec3 referenceOrigin = referenceTransformation.Mult(referencePoints[2]);
			Vec3 referenceXPoint = referenceTransformation.Mult(referencePoints[3]);
			Vec3 referenceYPoint = referenceTransformation.Mult(referencePoints[4]);
			Vec3 referenceContact0 = referenceTransformation.Mult(referencePoints[0]);
			Vec3 referenceContact1 = referenceTransformation.Mult(referencePoints[1]);

			List<Vec3> newPoints = newLoadedRTI.FeaturePoints;
			Vec3 newContact0 = newLoadedRTI.RelativeTransformation.Mult(newPoints[0]);
			Vec3 newContact1 = newLoadedRTI.RelativeTransformation.Mult(newPoints[1]);

			Vec3 referenceContactSpan = referenceContact0 - referenceContact1;
			Vec3 newContactSpan = newContact0 - newContact1;
			// The scale is the ratio of contact spans: a reference span of 10 and a new span of 8
			// give 1.25.
			double scale = referenceContactSpan.GetLength() / newContactSpan.GetLength();
			Matrix4 scaling = Matrix4.Scaling(new Vec3(scale, scale, scale), new Vec3(0, 0, 0));

			// Multiplying by the inverse of the current matrix brings the part to identity, so the
			// scaling, built about (0,0,0), acts about its local origin before the original
			// placement is put back. The relative transformation takes the same three factors so
			// the feature points stay with the mesh.
			Matrix4 originalMatrix = newVO.MatrixToWorld;
			newVO.MatrixToWorld = newVO.MatrixToWorld * originalMatrix.Inverse();
			newLoadedRTI.RelativeTransformation = newLoadedRTI.RelativeTransformation * originalMatrix.Inverse();
			newVO.MatrixToWorld = newVO.MatrixToWorld * scaling;
			newLoadedRTI.RelativeTransformation = newLoadedRTI.RelativeTransformation * scaling;
			newVO.MatrixToWorld = newVO.MatrixToWorld * originalMatrix;
			newLoadedRTI.RelativeTransformation = newLoadedRTI.RelativeTransformation * originalMatrix;

			// This is read only after scaling, so the new origin and axis points already carry the
			// new size.
			Matrix4 newTransformation = newLoadedRTI.RelativeTransformation;
			Vec3 newOrigin = newTransformation.Mult(newPoints[2]);
			Vec3 newXPoint = newTransformation.Mult(newPoints[3]);
			Vec3 newYPoint = newTransformation.Mult(newPoints[4]);

			// The frame is orthonormal: x runs from origin to the occlusal point, z is
			// perpendicular to x and the raw y, and y is recomputed as z×x so it is exactly
			// perpendicular to x.
			Vec3 referenceX = referenceXPoint - referenceOrigin;
			referenceX.Normalize();
			Vec3 referenceY = referenceYPoint - referenceOrigin;
			referenceY.Normalize();
			Vec3 referenceZ = referenceX.Cross(referenceY);
			referenceZ.Normalize();
			referenceY = referenceZ.Cross(referenceX);
			referenceY.Normalize();

			Vec3 newX = newXPoint - newOrigin;
			newX.Normalize();
			Vec3 newY = newYPoint - newOrigin;
			newY.Normalize();
			Vec3 newZ = newX.Cross(newY);
			newZ.Normalize();
			newY = newZ.Cross(newX);
			newY.Normalize();

			// Pairs the new frame's and the reference frame's coordinate-system transforms, so the
			// new tooth's frame is carried onto the reference's.
			Matrix4 toReference = Matrix4.TransformationToCoordinateSystem(referenceX, referenceY, referenceZ, referenceOrigin);
			Matrix4 alignment = Matrix4.TransformationFromCoordinateSystem(newX, newY, newZ, newOrigin) * toReference;
			newVO.MatrixToWorld = newVO.MatrixToWorld * alignment;
			newLoadedRTI.RelativeTransformation = newLoadedRTI.RelativeTransformation * alignment;

			// Registration runs last, starting from the scaled and aligned pose. It returns
			// identity when the reference object is absent.
			Matrix4 registration = RegisterViewerObjects(referenceRTI.ReferenceVO, newTP);
			newVO.MatrixToWorld = newVO.MatrixToWorld * registration;
			newLoadedRTI.RelativeTransformation = newLoadedRTI.RelativeTransformation * registration;

			// The axes are directions, so MultDirMatrix applies only alignment and registration;
			// the uniform scale is left out.
			Matrix4 occlusalTransformation = alignment * registration;
			newTP.AxisOcclusal = occlusalTransformation.MultDirMatrix(newTP.AxisOcclusal);
			Matrix4 mesialTransformation = alignment * registration;
			newTP.AxisMesial = mesialTransformation.MultDirMatrix(newTP.AxisMesial);

			GC.KeepAlive(this);
			return ro;
		}
		/// <summary>
		/// Changes only the part's world matrix and leaves the relative transformation as it was.
		/// After scaling and aligning it resets the matrix, keeps the uniform scaling and the
		/// alignment's rotation, and adds a translation restoring the aligned centre, so the axis
		/// scalings do not survive. It returns the identity.
		/// </summary>
		public Matrix4 FitTeethUsingReplaceToothInfoOld(ReplaceToothInfo referenceRTI, ReplaceToothInfo newLoadedRTI)
		{
			Matrix4 app = Matrix4.Identity;
			ToothPart newTP = newLoadedRTI.GeneratedForTP;
			ViewerObject newVO = newTP;

			Matrix4 originalMatrix = newVO.MatrixToWorld;
			newVO.MatrixToWorld = newVO.MatrixToWorld * originalMatrix.Inverse();

			Matrix4 referenceTransformation = referenceRTI.RelativeTransformation;
			List<Vec3> referencePoints = referenceRTI.FeaturePoints;
			Vec3 referenceOrigin = referenceTransformation.Mult(referencePoints[2]);
			Vec3 referenceXPoint = referenceTransformation.Mult(referencePoints[3]);
			Vec3 referenceYPoint = referenceTransformation.Mult(referencePoints[4]);
			Vec3 referenceContact0 = referenceTransformation.Mult(referencePoints[0]);
			Vec3 referenceContact1 = referenceTransformation.Mult(referencePoints[1]);

			Matrix4 newTransformation = newLoadedRTI.RelativeTransformation;
			List<Vec3> newPoints = newLoadedRTI.FeaturePoints;
			Vec3 newContact0 = newTransformation.Mult(newPoints[0]);
			Vec3 newContact1 = newTransformation.Mult(newPoints[1]);

			Vec3 referenceContactSpan = referenceContact0 - referenceContact1;
			Vec3 newContactSpan = newContact0 - newContact1;
			double scale = referenceContactSpan.GetLength() / newContactSpan.GetLength();
			Matrix4 uniformScaling = Matrix4.Scaling(new Vec3(scale, scale, scale), new Vec3(0, 0, 0));
			newVO.MatrixToWorld = newVO.MatrixToWorld * uniformScaling;

			Vec3 newOrigin = newTransformation.Mult(newPoints[2]);
			Vec3 newXPoint = newTransformation.Mult(newPoints[3]);
			Vec3 newYPoint = newTransformation.Mult(newPoints[4]);

			// The points were read through the unchanged relative transformation. They are mapped
			// back by the original matrix's inverse, which gives local coordinates when the two
			// are equal, and then through the uniform scaling.
			newOrigin = originalMatrix.Inverse().Mult(newOrigin);
			newXPoint = originalMatrix.Inverse().Mult(newXPoint);
			newYPoint = originalMatrix.Inverse().Mult(newYPoint);

			newOrigin = uniformScaling.Mult(newOrigin);
			newXPoint = uniformScaling.Mult(newXPoint);
			newYPoint = uniformScaling.Mult(newYPoint);

			Vec3 referenceXSpan = referenceXPoint - referenceOrigin;
			Vec3 newXSpan = newXPoint - newOrigin;
			// Stretches along local x so the origin-to-occlusal distances match: 6 against 5 gives
			// 1.2. The points are rescaled straight after, so the y ratio sees stretched
			// positions.
			double xScale = referenceXSpan.GetLength() / newXSpan.GetLength();
			Matrix4 xScaling = Matrix4.Scaling(new Vec3(xScale, 1, 1), new Vec3(0, 0, 0));
			newVO.MatrixToWorld = newVO.MatrixToWorld * xScaling;

			newOrigin = xScaling.Mult(newOrigin);
			newXPoint = xScaling.Mult(newXPoint);
			newYPoint = xScaling.Mult(newYPoint);

			Vec3 referenceYSpan = referenceOrigin - referenceYPoint;
			Vec3 newYSpan = newOrigin - newYPoint;
			double yScale = referenceYSpan.GetLength() / newYSpan.GetLength();
			Matrix4 yScaling = Matrix4.Scaling(new Vec3(1, yScale, 1), new Vec3(0, 0, 0));
			newVO.MatrixToWorld = newVO.MatrixToWorld * yScaling;

			newOrigin = yScaling.Mult(newOrigin);
			newXPoint = yScaling.Mult(newXPoint);
			newYPoint = yScaling.Mult(newYPoint);

			Vec3 referenceX = referenceXPoint - referenceOrigin;
			referenceX.Normalize();
			Vec3 referenceY = referenceYPoint - referenceOrigin;
			referenceY.Normalize();
			Vec3 referenceZ = referenceX.Cross(referenceY);
			referenceZ.Normalize();
			referenceY = referenceZ.Cross(referenceX);
			referenceY.Normalize();

			Vec3 newX = newXPoint - newOrigin;
			newX.Normalize();
			Vec3 newY = newYPoint - newOrigin;
			newY.Normalize();
			Vec3 newZ = newX.Cross(newY);
			newZ.Normalize();
			newY = newZ.Cross(newX);
			newY.Normalize();

			Matrix4 toReference = Matrix4.TransformationToCoordinateSystem(referenceX, referenceY, referenceZ, referenceOrigin);
			Matrix4 alignment = Matrix4.TransformationFromCoordinateSystem(newX, newY, newZ, newOrigin) * toReference;
			newVO.MatrixToWorld = newVO.MatrixToWorld * alignment;

			// The unit axes are taken through the alignment as directions. The centre is captured
			// in the aligned pose, before the reset discards it.
			Vec3 axisX = alignment.MultDirMatrix(new Vec3(1, 0, 0));
			Vec3 axisY = alignment.MultDirMatrix(new Vec3(0, 1, 0));
			Vec3 axisZ = alignment.MultDirMatrix(new Vec3(0, 0, 1));
			Vec3 center = newTP.GetCenter();

			Matrix4 currentMatrix = newVO.MatrixToWorld;
			newVO.MatrixToWorld = newVO.MatrixToWorld * currentMatrix.Inverse();
			newVO.MatrixToWorld = newVO.MatrixToWorld * uniformScaling;

			Matrix4 toAxes = Matrix4.TransformationToCoordinateSystem(axisX, axisY, axisZ);
			newVO.MatrixToWorld = newVO.MatrixToWorld * toAxes;

			Vec3 newCenter = newTP.GetCenter();
			Matrix4 centering = Matrix4.Translation(center - newCenter);
			newVO.MatrixToWorld = newVO.MatrixToWorld * centering;

			GC.KeepAlive(this);
			return app;
		}

		#region IDisposable Members

		/// <summary>
		/// Passes the same flag to the base, which releases the reference viewer object only when
		/// disposing is true.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				try
				{
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}

		#endregion
	}
}
