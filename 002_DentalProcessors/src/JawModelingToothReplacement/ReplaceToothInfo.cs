/*
 * Holds what tooth-replacement fitting needs for one part: feature points in the part's own
 * coordinates, the transformation taking them to world, and an optional reference viewer object
 * kept at that transformation. A factory picks the molar, premolar or incisor subclass from the
 * tooth number. ComputeFeaturePoints fills points and transformation, and a subclass's fitting
 * then uses them with RegisterViewerObjects. Disposing releases the reference object.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DentalBaseDotNet;
using DentalData;

namespace JawModelingToothReplacement
{
	public partial class ReplaceToothInfo : IDisposable
	{

		protected internal ToothPart m_ForTP;
		protected internal List<Vec3> m_featurePoints;
		protected internal Matrix4 m_relTransformation;
		protected ViewerObject m_refVO;
		public ReplaceToothInfo()
		{
			m_ForTP = null;
			m_featurePoints = null;
			m_refVO = null;
		}

		/// <summary>
		/// An object still in a viewer is removed through that viewer; otherwise it is disposed
		/// directly. The field is cleared, so a second call does nothing.
		/// </summary>
		private void ReleaseReferenceObject()
		{
			ViewerObject a;
			ViewerObject b = m_refVO;
			if (b != null)
			{
				if (b.IsAddedToViewer)
				{
					m_refVO.Viewer.RemoveObject(m_refVO, true);
				}
				else
				{
					a = m_refVO;
					if (a != null)
					{
						a.Dispose();
					}
				}
				m_refVO = null;
			}
		}

		public List<Vec3> FeaturePoints
		{
			get { return m_featurePoints; }
		}

		public Matrix4 RelativeTransformation
		{
			set
			{
				// The reference object, if any, is moved to the same matrix.
				m_relTransformation = value;
				ViewerObject a = m_refVO;
				if (a != null)
				{
					a.MatrixToWorld = m_relTransformation;
				}
				GC.KeepAlive(this);
			}
			get { return m_relTransformation; }
		}
		public List<Vec3> ContactPoints
		{
			get
			{
				List<Vec3> a;
				List<Vec3> b = m_featurePoints;
				// Returns a new list of the first two points in world coordinates, or null when
				// fewer than two exist.
				if (b != null && b.Count > 1)
				{
					a = new List<Vec3>();
					Vec3 c, d, e;
					Vec3 f = m_featurePoints[0];
					e = m_relTransformation.Mult(f);
					a.Add(e);
					d = m_featurePoints[1];
					c = m_relTransformation.Mult(d);
					a.Add(c);
					GC.KeepAlive(this);
					return a;
				}
				return null;
			}
		}

		public ToothPart GeneratedForTP
		{
			set
			{
				m_ForTP = value;
			}
			get { return m_ForTP; }
		}

		public ViewerObject ReferenceVO
		{
			get { return m_refVO; }
		}

		public ReplaceToothInfo GetReplaceInfoAccordingToTooth(Tooth t)
		{
			// Chooses by the last digit of the tooth number: 6 to 9 gives molar (36), 0 to 3
			// incisor (12), and 4 or 5 premolar (14). The result is a new, empty info.
			if ((t.ToothNumber % 10) > 5)
			{
				MolarReplaceToothInfo a = new MolarReplaceToothInfo();
				GC.KeepAlive(this);
				return a;
			}
			if ((t.ToothNumber % 10) < 4)
			{
				IncisorReplaceToothInfo b = new IncisorReplaceToothInfo();
				GC.KeepAlive(this);
				return b;
			}
			if (((t.ToothNumber % 10) > 3) && ((t.ToothNumber % 10) < 6))
			{
				PremolarReplaceToothInfo c = new PremolarReplaceToothInfo();
				GC.KeepAlive(this);
				return c;
			}
			return null;
		}

		public ReplaceToothInfo GetReplaceInfoAccordingToTooth(ToothPart tp)
		{
			return GetReplaceInfoAccordingToTooth(tp.Tooth);
		}

		/// <summary>
		/// The part's feature points in its own coordinates, along the tooth's mesial and occlusal axes (the part's
		/// when the tooth has none, else its own x and z axes, which the loading gives a library model as its axes),
		/// each the part's centre moved to the mesh's extreme along an axis: 0 and 1 the mesial and distal contacts,
		/// 2 and 3 the cervical and occlusal points, 4 the buccal point; the relative transformation is the part's.
		/// False without a mesh.
		/// </summary>
		public virtual bool ComputeFeaturePoints(Tooth t, ToothPart tp, ref string errorString)
		{
			if (tp == null || tp.VertexCount == 0)
			{
				errorString = "No mesh to compute the feature points on";
				return false;
			}
			Matrix4 toLocal = tp.MatrixToWorld.Inverse();
			// The tooth's world axes win unless they are NaN or infinite. The inverse matrix turns
			// them into local directions, and unusable results fall back to local x and z.
			Vec3 mesial = toLocal.MultDirMatrix(t == null || t.AxisMesial.isNaN_Or_Infinity ? tp.AxisMesial : t.AxisMesial).GetNormalized();
			Vec3 occlusal = toLocal.MultDirMatrix(t == null || t.AxisOcclusal.isNaN_Or_Infinity ? tp.AxisOcclusal : t.AxisOcclusal).GetNormalized();
			if (mesial.isNaN_Or_Infinity)
				mesial = Vec3.AxisX;
			if (occlusal.isNaN_Or_Infinity)
				occlusal = Vec3.AxisZ;
			Vec3 buccal = occlusal.Cross(mesial).GetNormalized();
			List<Vec3> local = new List<Vec3>();
			foreach (Vec3 v in tp.GetVerticesInWorld())
				local.Add(toLocal.Mult(v));
			Vec3 center = toLocal.Mult(tp.GetCenter());
			// Moves the centre along the axis only, to the mesh's largest (sign 1) or smallest
			// (sign -1) projection. With a centre projection of 2, a maximum of 5 gives centre +
			// 3·axis, and a minimum of -4 gives centre - 6·axis.
			Func<Vec3, double, Vec3> onCenter = (axis, sign) => center + axis * (sign * local.Max(v => sign * v.Dot(axis)) - center.Dot(axis));
			m_featurePoints = new List<Vec3> { onCenter(mesial, 1), onCenter(mesial, -1), onCenter(occlusal, -1), onCenter(occlusal, 1), onCenter(buccal, 1) };
			m_relTransformation = tp.MatrixToWorld;
			return true;
		}
		public virtual Matrix4 FitTeethUsingReplaceToothInfo(ReplaceToothInfo referenceRTI, ReplaceToothInfo newLoadedRTI)
		{
			Matrix4 a = Matrix4.Identity;
			GC.KeepAlive(this);
			return a;
		}
		public Matrix4 RegisterViewerObjects(ViewerObject staticVO, ViewerObject movingVO)
		{
			if (staticVO != null && movingVO != null)
			{
				Registration3DSettings a = new Registration3DSettings();
				OBox3 b;
				Vec3 c, d, e, f;
				Matrix4 g;
				AsyncOperationWatchDog h = new AsyncOperationWatchDog();
				// The best fit starts from identity and writes its result back through the ref
				// argument.
				g = Matrix4.Identity;
				a.restrict_to_these_feature_labels_in_moving_model = ((FeatureLabel)134217728);
				a.restrict_to_these_feature_labels_in_static_model = ((FeatureLabel)134217728);
				// Both models get the same label restriction. The jiggle box is built from the
				// origin and three 0.1 vectors along x, y and z.
				a.maxDistance = 2.5;
				f = new Vec3(0, 0, 0.1);
				e = new Vec3(0, 0.1, 0);
				d = new Vec3(0.1, 0, 0);
				c = new Vec3(0, 0, 0);
				b = new OBox3(c, d, e, f);
				a.jiggleBox = b;
				Registration3D.BestFitRegistration(staticVO, movingVO, ref g, a, h);
				GC.KeepAlive(this);
				return g;
			}
			Matrix4 i = Matrix4.Identity;
			GC.KeepAlive(this);
			return i;
		}

		#region IDisposable Members

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				ReleaseReferenceObject();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}

		#endregion
	}
}
