/*
 * Builds a jaw chain from each tooth's center and central-fossa control spheres, and fits two
 * spline curves through them that are extended past both ends of the chain. InitChain follows a
 * fixed order: it copies the teeth, collects the spheres into one interleaved list, creates the
 * two splines with two spare control points, and fills them from the sphere positions. It then
 * calls the mesh generation and mesh-object steps and sets the object's visibility. The sphere
 * list and the splines are shared state that later steps index by tooth position. Other helpers
 * scale teeth along their own axes, find the nearest fixed tooth on each side of an active tooth,
 * and bring neighbouring teeth into contact in a chosen order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
namespace JawModeling
{
	public partial class Laplace1JawChain : JawChain
	{
		/// <summary>
		/// UpdateChain dereferences this without a null check, so CreateLaplace1MeshObject must
		/// have set it before UpdateChain first runs.
		/// </summary>
		private ViewerObject m_Laplace1MeshObject;

		private unsafe IMesh* m_Laplace1Mesh;

		private unsafe abo* m_Laplacian1MeshProc;

		private double m_Radius;

		private int m_rDiv;

		/// <summary>
		/// The constructor leaves this at its default of 0, while m_Radius gets 8.0, m_rDiv 8 and
		/// m_SeparationBound 0.01.
		/// </summary>
		private int m_lDiv;

		private double m_SeparationBound;

		private unsafe IMesh* m_Laplace1MeshStart;

		private int m_activeNumber;

		private Matrix4 m_activeMatrix;

		private bool m_wasTranslation;

		private bool m_wasRotation;

		private bool m_wasScale;

		/// <summary>
		/// Number of entries each tooth occupies in m_fcsForLaplace1Mesh; it must stay 2 to match
		/// AddFCSForLaplace1, because tooth i's spheres are read at 2*i and 2*i+1.
		/// </summary>
		private int m_Laplace1FCSstepCount;

		/// <summary>
		/// Interleaved per tooth in chain order: even index is the center sphere, odd index the
		/// central-fossa sphere.
		/// </summary>
		private List<FeatureControlSphere> m_fcsForLaplace1Mesh;

		/// <summary>
		/// Both splines hold the tooth count plus two control points, one spare at each end for the
		/// extrapolated end points.
		/// </summary>
		private SplineCurveDrawingInterface m_splineCenter;

		private SplineCurveDrawingInterface m_splineCentralFossa;

		private SplineCurveDrawingInterface m_splineBuccal;

		public unsafe Laplace1JawChain()
		{
			bool flag = false;
			// If any assignment throws, flag stays false and the finally block disposes the base
			// before the exception propagates.
			try
			{
				m_Laplace1MeshObject = null;
				m_Laplace1Mesh = null;
				m_Laplace1MeshStart = null;
				m_Laplacian1MeshProc = Module1.kjn();
				m_fcsForLaplace1Mesh = null;
				m_Laplace1FCSstepCount = 2;
				m_splineCenter = null;
				m_splineCentralFossa = null;
				m_Radius = 8.0;
				m_rDiv = 8;
				m_SeparationBound = 0.01;
				flag = true;
			}
			finally
			{
				if (!flag)
				{
					base.Dispose(true);
				}
			}
		}

		private void DisposeManaged()
		{
			mjs();
		}

		/// <summary>
		/// Both branches run mjs and then the matching base Dispose inside finally, so the base is
		/// disposed even if mjs throws.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		override protected void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
		{
			if (A_0)
			{
				try
				{
					DisposeManaged();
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
					mjs();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}

		public override void InitChain(List<FeatureToothPart> jawFTPs)
		{
			// At least two teeth are needed; the spline end interpolation samples between
			// neighbouring teeth.
			if (jawFTPs.Count < 2)
			{
				throw new Exception("In InitChain Laplace1JawChain there are no or only one tooth. No chain mode is possible.");
			}
			m_JawFTPsInChain = new List<FeatureToothPart>();
			m_JawTPsInChain = new List<ToothPart>();
			foreach (FeatureToothPart current in jawFTPs)
			{
				m_JawFTPsInChain.Add(current);
				m_JawTPsInChain.Add(current.BaseToothPart);
			}
			// Order matters: the sphere list must exist before the splines are filled, and the
			// splines must be created before UpdateControlSplinesFromFCS sets points by index.
			AddFCSForLaplace1();
			CreateControlSplines();
			UpdateControlSplinesFromFCS();
			GenerateLaplace1Mesh();
			CreateLaplace1MeshObject();
			UpdateChain();
		}

		/// <summary>
		/// The mesh is shown only when the chain is active and its controls must be shown; any
		/// other combination hides it.
		/// </summary>
		public override void UpdateChain()
		{
			if (m_ChainActive && m_ChainControlsMustBeShown)
			{
				m_Laplace1MeshObject.Visible = true;
			}
			else
			{
				m_Laplace1MeshObject.Visible = false;
			}
		}

		public override void ResetChainToStartConfiguration()
		{
		}

		public override void ResetChain()
		{
		}

		public override void BringAllTeethInChainInContact()
		{
		}

		public override void UpdateCordsCount()
		{
		}

		public override void GenerateCordsInChain()
		{
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public override bool ReactToToothPartTransformation(ToothPart tp, ref Matrix4 mat)
		{
			return false;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public override bool ReactToAnyFTPsInOppositeChain(JawChain oppositeChain, [MarshalAs(UnmanagedType.U1)] bool onlyForRed, [MarshalAs(UnmanagedType.U1)] bool reactInLabialDirection)
		{
			return false;
		}

		/// <summary>
		/// Takes only the first center and first central-fossa sphere of each tooth, so the list
		/// ends up with exactly two entries per tooth.
		/// </summary>
		private void AddFCSForLaplace1()
		{
			m_fcsForLaplace1Mesh = new List<FeatureControlSphere>();
			int num = 0;
			if (0 < m_JawFTPsInChain.Count)
			{
				do
				{
					FeatureToothPart featureToothPart = m_JawFTPsInChain[num];
					m_fcsForLaplace1Mesh.Add(featureToothPart.GetCenterFCS()[0]);
					m_fcsForLaplace1Mesh.Add(featureToothPart.GetCentralFossaFCS()[0]);
					num = checked(num + 1);
				}
				while (num < m_JawFTPsInChain.Count);
			}
		}

		/// <summary>
		/// Both splines are created in the first tooth's viewer with zeroed control points. For 3
		/// teeth each gets 5 points, indices 0 to 4, which UpdateControlSplinesFromFCS then
		/// overwrites.
		/// </summary>
		private void CreateControlSplines()
		{
			checked
			{
				SplineCurveDrawingInterface splineCurveDrawingInterface = new SplineCurveDrawingInterface(m_JawFTPsInChain[0].BaseToothPart.Viewer, false, false, 3);
				m_splineCenter = splineCurveDrawingInterface;
				splineCurveDrawingInterface.Visible = true;
				SplineCurveDrawingInterface splineCurveDrawingInterface2 = new SplineCurveDrawingInterface(m_JawFTPsInChain[0].BaseToothPart.Viewer, false, false, 3);
				m_splineCentralFossa = splineCurveDrawingInterface2;
				splineCurveDrawingInterface2.Visible = true;
				int num = 0;
				if (0 < m_JawFTPsInChain.Count + 2)
				{
					do
					{
						m_splineCenter.AddControlPoint(new Vec3(0.0, 0.0, 0.0), new Vec3(0.0, 0.0, 0.0));
						m_splineCentralFossa.AddControlPoint(new Vec3(0.0, 0.0, 0.0), new Vec3(0.0, 0.0, 0.0));
						num = checked(num + 1);
					}
					while (num < m_JawFTPsInChain.Count + 2);
				}
			}
		}

		/// <summary>
		/// Control point i+1 takes tooth i's sphere, and points 0 and n+1 first duplicate the first
		/// and last tooth. For 3 teeth: points 0 and 1 are tooth 0, 2 is tooth 1, and 3 and 4 are
		/// tooth 2. InterpolateControlSplinesEnds then replaces end points.
		/// </summary>
		private void UpdateControlSplinesFromFCS()
		{
			checked
			{
				m_splineCenter.SetControlPoint(0, m_fcsForLaplace1Mesh[0].PositionGlobal, m_fcsForLaplace1Mesh[0].PositionGlobal);
				m_splineCentralFossa.SetControlPoint(0, m_fcsForLaplace1Mesh[1].PositionGlobal, m_fcsForLaplace1Mesh[1].PositionGlobal);
				int num = 0;
				if (0 < m_JawFTPsInChain.Count)
				{
					do
					{
						checked
						{
							int num2 = num + 1;
							m_splineCenter.SetControlPoint(num2, m_fcsForLaplace1Mesh[m_Laplace1FCSstepCount * num].PositionGlobal, m_fcsForLaplace1Mesh[m_Laplace1FCSstepCount * num].PositionGlobal);
							m_splineCentralFossa.SetControlPoint(num2, m_fcsForLaplace1Mesh[m_Laplace1FCSstepCount * num + 1].PositionGlobal, m_fcsForLaplace1Mesh[m_Laplace1FCSstepCount * num + 1].PositionGlobal);
							num = num2;
						}
					}
					while (num < m_JawFTPsInChain.Count);
				}
				int jawFTPsInChain = m_JawFTPsInChain.Count;
				int index = checked(jawFTPsInChain - 1);
				int ord = checked(jawFTPsInChain + 1);
				m_splineCenter.SetControlPoint(ord, m_fcsForLaplace1Mesh[checked(m_Laplace1FCSstepCount * index)].PositionGlobal, m_fcsForLaplace1Mesh[checked(m_Laplace1FCSstepCount * index)].PositionGlobal);
				m_splineCentralFossa.SetControlPoint(ord, m_fcsForLaplace1Mesh[checked(m_Laplace1FCSstepCount * index + 1)].PositionGlobal, m_fcsForLaplace1Mesh[checked(m_Laplace1FCSstepCount * index + 1)].PositionGlobal);
				// Runs only after every point is placed, because it samples the filled curves.
				InterpolateControlSplinesEnds();
			}
		}

		/// <summary>
		/// Each replaced point is found by sampling a spline point and its tangent, taking the
		/// distance to the neighbouring parameter, and stepping that distance along the normalized
		/// tangent away from the chain. On the center spline, points 1, 0, n and n+1 are replaced
		/// in that order, each step sampling the curve already changed by the previous one. On the
		/// central-fossa spline only the duplicates 0 and n+1 are replaced.
		/// </summary>
		private void InterpolateControlSplinesEnds()
		{
			checked
			{
				Vec3 direction = default(Vec3);
				// Moves control point 1 back from parameter 2 by the chord length from parameter 2
				// to 3.
				Vec3 point = m_splineCenter.RenderPointByParameterBetween0AndN(2.0, out direction);
				direction.Normalize();
				Vec3 value = m_splineCenter.RenderPointByParameterBetween0AndN(3.0, out Vec3 _) - point;
				Vec3 offset = direction * value.GetLength();
				Vec3 newPoint = point - offset;
				m_splineCenter.SetControlPoint(1, newPoint, newPoint);
				// Reads the curve after control point 1 has changed, so point 0 extends the new
				// start.
				Vec3 point2 = m_splineCenter.RenderPointByParameterBetween0AndN(1.0, out Vec3 direction2);
				direction2.Normalize();
				Vec3 value2 = m_splineCenter.RenderPointByParameterBetween0AndN(2.0, out Vec3 _) - point2;
				Vec3 offset2 = direction2 * value2.GetLength();
				Vec3 newPoint2 = point2 - offset2;
				m_splineCenter.SetControlPoint(0, newPoint2, newPoint2);
				// For n teeth, point n is pushed forward from parameter n-1 by the chord length
				// back to n-2. With 2 teeth, that means sampling at 1 and 0.
				int count = m_JawFTPsInChain.Count;
				double parameter = (double)(count - 1);
				Vec3 point3 = m_splineCenter.RenderPointByParameterBetween0AndN(parameter, out Vec3 direction3);
				direction3.Normalize();
				Vec3 value3 = m_splineCenter.RenderPointByParameterBetween0AndN(count - 2, out Vec3 _) - point3;
				Vec3 offset3 = direction3 * value3.GetLength();
				Vec3 newPoint3 = point3 + offset3;
				m_splineCenter.SetControlPoint(count, newPoint3, newPoint3);
				// Point n+1 is extrapolated from the curve that already has the new point n.
				Vec3 point4 = m_splineCenter.RenderPointByParameterBetween0AndN(count, out Vec3 direction4);
				direction4.Normalize();
				Vec3 value4 = m_splineCenter.RenderPointByParameterBetween0AndN(parameter, out Vec3 _) - point4;
				Vec3 offset4 = direction4 * value4.GetLength();
				Vec3 newPoint4 = point4 + offset4;
				m_splineCenter.SetControlPoint(count + 1, newPoint4, newPoint4);
				// The fossa spline keeps its tooth points and replaces only the duplicated end
				// points.
				Vec3 point5 = m_splineCentralFossa.RenderPointByParameterBetween0AndN(1.0, out Vec3 direction5);
				direction5.Normalize();
				Vec3 value5 = m_splineCentralFossa.RenderPointByParameterBetween0AndN(2.0, out Vec3 _) - point5;
				Vec3 offset5 = direction5 * value5.GetLength();
				Vec3 newPoint5 = point5 - offset5;
				m_splineCentralFossa.SetControlPoint(0, newPoint5, newPoint5);
				int num = m_JawFTPsInChain.Count;
				Vec3 point6 = m_splineCentralFossa.RenderPointByParameterBetween0AndN(num, out Vec3 direction6);
				direction6.Normalize();
				Vec3 value6 = m_splineCentralFossa.RenderPointByParameterBetween0AndN(num - 1, out Vec3 _) - point6;
				Vec3 offset6 = direction6 * value6.GetLength();
				Vec3 newPoint6 = point6 + offset6;
				m_splineCentralFossa.SetControlPoint(num + 1, newPoint6, newPoint6);
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool CheckIfAnyMovementUnderConstraints()
		{
			return true;
		}

		/// <summary>
		/// The first pass collects one scale per tooth: fixed teeth keep (1,1,1), and the others
		/// are set by ScaleInMesialDirection. No tooth matrix changes until the second pass, so
		/// every scale is computed against the chain as it was before this call.
		/// </summary>
		private void DealWithAnyMesialScalingWhileTranslating(int activeTooth)
		{
			checked
			{
				List<Vec3> list = new List<Vec3>();
				int num = 0;
				if (0 < m_JawTPsInChain.Count)
				{
					do
					{
						Vec3 theScale = new Vec3(1.0, 1.0, 1.0);
						if (!m_JawFTPsInChain[num].IsFixed)
						{
							ScaleInMesialDirection(num, ref theScale);
						}
						list.Add(theScale);
						num++;
					}
					while (num < m_JawTPsInChain.Count);
				}
				int num2 = 0;
				if (0 < m_JawFTPsInChain.Count)
				{
					do
					{
						FeatureToothPart featureToothPart = m_JawFTPsInChain[num2];
						Vec3 scale = list[num2];
						Vec3 axisMesial = featureToothPart.BaseToothPart.GetMeshData_Direction("AxisMesial", true).Value;
						axisMesial.Normalize();
						Vec3 axisOcclusal = featureToothPart.BaseToothPart.GetMeshData_Direction("AxisOcclusal", true).Value;
						axisOcclusal.Normalize();
						Vec3 axisCross = axisOcclusal.Cross(axisMesial);
						axisCross.Normalize();
						Vec3 center = featureToothPart.BaseToothPart.GetCenter();
						// Local frame with x along the mesial axis, y along occlusal cross mesial,
						// z along the occlusal axis, and origin at the tooth center.
						Matrix4 matrix = Matrix4.TransformationToCoordinateSystem(axisMesial, axisCross, axisOcclusal, center);
						ToothPart baseToothPart = featureToothPart.BaseToothPart;
						Matrix4 matrix2 = Matrix4.Scaling(scale);
						// The scaling is wrapped between the frame and its inverse so that its
						// components act along the tooth's own axes, not the world axes. A scale
						// of (1,1,1) gives the identity, so fixed teeth keep their MatrixToWorld.
						Matrix4 matrix3 = matrix.Inverse() * matrix2 * matrix;
						Matrix4 matrixToWorld = baseToothPart.MatrixToWorld;
						Matrix4 matrix4 = matrixToWorld * matrix3;
						baseToothPart.MatrixToWorld = matrix4;
						num2++;
					}
					while (num2 < m_JawFTPsInChain.Count);
				}
			}
		}

		/// <summary>
		/// Searches lower indices for the nearest fixed tooth (right bound) and higher indices for
		/// the nearest fixed tooth (left bound), using -10 when none is found. Example: 5 teeth,
		/// fixed at 1 and 4, active 2 gives right 1 and left 4. Active 0 skips the right search,
		/// and the last tooth skips the left one.
		/// </summary>
		private void AnyRightOrLeftBound(int activeNumber, ref bool rightBound, ref int rightBoundID, ref bool leftBound, ref int leftBoundID)
		{
			rightBound = false;
			rightBoundID = -10;
			if (activeNumber != 0)
			{
				for (int num = checked(activeNumber + -1); num >= 0; num = checked(num + -1))
				{
					if (m_JawFTPsInChain[num].IsFixed)
					{
						rightBound = true;
						rightBoundID = num;
						break;
					}
				}
			}
			leftBound = false;
			leftBoundID = -10;
			checked
			{
				if (activeNumber != m_JawTPsInChain.Count - 1)
				{
					int num2 = activeNumber + 1;
					int count = m_JawTPsInChain.Count;
					int num3 = count - 1;
					if (num2 <= num3)
					{
						int num4 = num2;
						while (true)
						{
							if (m_JawFTPsInChain[num4].IsFixed)
							{
								leftBound = true;
								leftBoundID = num4;
								break;
							}
							if (num4 == num3)
							{
								break;
							}
							num4++;
						}
					}
				}
			}
		}

		private unsafe void DeformLaplace1Mesh(int activeNumber, Matrix4* mat, double delta)
		{
		}

		private void TransformLaplace1ChainAccordingToInterpolationsLocal(int activeTooth, [MarshalAs(UnmanagedType.U1)] bool translation, [MarshalAs(UnmanagedType.U1)] bool rotation, [MarshalAs(UnmanagedType.U1)] bool scale)
		{
		}

		/// <summary>
		/// Walks neighbouring pairs outward and returns false at the first pair that fails, leaving
		/// the pairs already processed as they are.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		private bool BringChain1TeethInContact(int activeNumber)
		{
			bool rightBound = false;
			int rightBoundID = -10;
			bool leftBound = false;
			int leftBoundID = -10;
			AnyRightOrLeftBound(activeNumber, ref rightBound, ref rightBoundID, ref leftBound, ref leftBoundID);
			checked
			{
				if (!rightBound)
				{
					// Only a higher-index fixed tooth: pairs run from it down to index 0, as (L,
					// L-1) and so on to (1, 0).
					if (leftBound)
					{
						for (int num4 = leftBoundID; num4 > 0; num4--)
						{
							if (!BringBothTeethInContact(num4, num4 - 1))
							{
								return false;
							}
						}
						return true;
					}
					// No fixed tooth: with 5 teeth and active 2 the pairs are (2,1), (1,0), then
					// (2,3), (3,4).
					for (int num2 = activeNumber; num2 > 0; num2--)
					{
						if (!BringBothTeethInContact(num2, num2 - 1))
						{
							return false;
						}
					}
					for (int num3 = activeNumber; num3 < m_JawTPsInChain.Count - 1; num3++)
					{
						if (!BringBothTeethInContact(num3, num3 + 1))
						{
							return false;
						}
					}
					return true;
				}
				// Fixed teeth on both sides: nothing is moved and the result is false.
				if (leftBound)
				{
					return false;
				}
				// Only a lower-index fixed tooth: pairs run from it up to the last tooth.
				for (int num = rightBoundID; num < m_JawTPsInChain.Count - 1; num++)
				{
					if (!BringBothTeethInContact(num, num + 1))
					{
						return false;
					}
				}
				return true;
			}
		}
	}
}
