/*
 * Builds a jaw chain from three control spheres per tooth (center, central fossa, buccal) and
 * keeps hidden spline curves derived from them. InitChain copies the teeth and gathers the
 * spheres. CreateControlSplines makes a center and a central-fossa spline with one point per
 * tooth, plus extended versions with 2n+1 points. UpdateControlSplinesFromFCS places the base
 * points at the sphere positions, samples the base curves at half-parameter steps into the
 * extended curves, and extrapolates the extended end points linearly. InitChain then calls the
 * mesh steps, and UpdateChain toggles the mesh object's visibility.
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
	public partial class Laplace2JawChain : JawChain
	{
		/// <summary>
		/// UpdateChain dereferences this unchecked, so it must be set before UpdateChain first
		/// runs.
		/// </summary>
		private ViewerObject m_Laplace2MeshObject;

		private unsafe IMesh* m_Laplace2Mesh;

		private unsafe IMesh* m_Laplace2MeshOld;

		private unsafe abo* m_LaplacianMeshProc;

		private double m_Radius;

		private int m_rDiv;

		private int m_lDiv;

		private List<FeatureControlSphere> m_fcsForLaplace2Mesh;

		/// <summary>
		/// Must stay 3 to match AddFCSForLaplace2, which adds three spheres per tooth. The splines
		/// read only offsets 0 and 1; the buccal entry at 3*i+2 is not read by the spline update.
		/// </summary>
		private int m_Laplace2FCSstepCount;

		private SplineCurveDrawingInterface m_splineCenter;

		private SplineCurveDrawingInterface m_splineCenterExtended;

		private SplineCurveDrawingInterface m_splineCentralFossa;

		private SplineCurveDrawingInterface m_splineCentralFossaExtended;

		public unsafe Laplace2JawChain()
		{
			// A failure during initialization disposes the base before the exception propagates.
			bool flag = false;
			try
			{
				m_Laplace2MeshObject = null;
				m_Laplace2Mesh = null;
				m_Laplace2MeshOld = null;
				m_fcsForLaplace2Mesh = null;
				m_Laplace2FCSstepCount = 3;
				m_LaplacianMeshProc = Module1.kjn();
				m_splineCenter = null;
				m_splineCenterExtended = null;
				m_splineCentralFossa = null;
				m_splineCentralFossaExtended = null;
				m_Radius = 8.0;
				m_rDiv = 8;
				// Unlike the single-layer chain, m_lDiv starts at 2 here.
				m_lDiv = 2;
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
			mju();
		}

		/// <summary>
		/// mju runs on both paths, and the base Dispose in finally runs even if mju throws.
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
					mju();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}

		public override void InitChain(List<FeatureToothPart> jawFTPs)
		{
			// Fewer than two teeth throws, which also keeps the extended splines at five or more
			// points for the end extrapolation.
			if (jawFTPs.Count < 2)
			{
				throw new Exception("In InitChain there are no or only one tooth. No chain mode is possible.");
			}
			m_JawFTPsInChain = new List<FeatureToothPart>();
			m_JawTPsInChain = new List<ToothPart>();
			foreach (FeatureToothPart current in jawFTPs)
			{
				m_JawFTPsInChain.Add(current);
				m_JawTPsInChain.Add(current.BaseToothPart);
			}
			// Spheres must be gathered and the splines created before the splines are filled by
			// index.
			AddFCSForLaplace2();
			CreateControlSplines();
			UpdateControlSplinesFromFCS();
			GenerateLaplace2Mesh();
			CreateLaplace2MeshObject();
			UpdateChain();
		}

		public override void UpdateChain()
		{
			if (m_ChainActive && m_ChainControlsMustBeShown)
			{
				m_Laplace2MeshObject.Visible = true;
			}
			else
			{
				m_Laplace2MeshObject.Visible = false;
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

		private void AddFCSForLaplace2()
		{
			m_fcsForLaplace2Mesh = new List<FeatureControlSphere>();
			int num = 0;
			if (0 < m_JawFTPsInChain.Count)
			{
				do
				{
					FeatureToothPart featureToothPart = m_JawFTPsInChain[num];
					// Only the first sphere of each kind is taken, in the order center, fossa,
					// buccal.
					m_fcsForLaplace2Mesh.Add(featureToothPart.GetCenterFCS()[0]);
					m_fcsForLaplace2Mesh.Add(featureToothPart.GetCentralFossaFCS()[0]);
					m_fcsForLaplace2Mesh.Add(featureToothPart.GetBuccalFCS()[0]);
					num = checked(num + 1);
				}
				while (num < m_JawFTPsInChain.Count);
			}
		}

		/// <summary>
		/// All four splines are hidden. For 3 teeth the base splines get 3 points and the extended
		/// ones 7.
		/// </summary>
		private void CreateControlSplines()
		{
			checked
			{
				SplineCurveDrawingInterface splineCurveDrawingInterface = new SplineCurveDrawingInterface(m_JawFTPsInChain[0].BaseToothPart.Viewer, false, false, 3);
				m_splineCenter = splineCurveDrawingInterface;
				splineCurveDrawingInterface.Visible = false;
				SplineCurveDrawingInterface splineCurveDrawingInterface2 = new SplineCurveDrawingInterface(m_JawFTPsInChain[0].BaseToothPart.Viewer, false, false, 3);
				m_splineCenterExtended = splineCurveDrawingInterface2;
				splineCurveDrawingInterface2.Visible = false;
				SplineCurveDrawingInterface splineCurveDrawingInterface3 = new SplineCurveDrawingInterface(m_JawFTPsInChain[0].BaseToothPart.Viewer, false, false, 3);
				m_splineCentralFossa = splineCurveDrawingInterface3;
				splineCurveDrawingInterface3.Visible = false;
				SplineCurveDrawingInterface splineCurveDrawingInterface4 = new SplineCurveDrawingInterface(m_JawFTPsInChain[0].BaseToothPart.Viewer, false, false, 3);
				m_splineCentralFossaExtended = splineCurveDrawingInterface4;
				splineCurveDrawingInterface4.Visible = false;
				int num = 0;
				checked
				{
					if (0 < m_JawFTPsInChain.Count)
					{
						do
						{
							m_splineCenter.AddControlPoint(new Vec3(0.0, 0.0, 0.0), new Vec3(0.0, 0.0, 0.0));
							m_splineCentralFossa.AddControlPoint(new Vec3(0.0, 0.0, 0.0), new Vec3(0.0, 0.0, 0.0));
							num++;
						}
						while (num < m_JawFTPsInChain.Count);
					}
					int num2 = 0;
					// Both extended splines are filled in the same loop, so they always have equal
					// point counts, which UpdateControlSplinesFromFCS relies on.
					if (0 < m_JawFTPsInChain.Count * 2 + 1)
					{
						do
						{
							m_splineCenterExtended.AddControlPoint(new Vec3(0.0, 0.0, 0.0), new Vec3(0.0, 0.0, 0.0));
							m_splineCentralFossaExtended.AddControlPoint(new Vec3(0.0, 0.0, 0.0), new Vec3(0.0, 0.0, 0.0));
							num2++;
						}
						while (num2 < m_JawFTPsInChain.Count * 2 + 1);
					}
				}
			}
		}

		private void UpdateControlSplinesFromFCS()
		{
			checked
			{
				// Base point i is tooth i's center or fossa sphere, with no spare end points on
				// these curves.
				int num = 0;
				if (0 < m_JawFTPsInChain.Count)
				{
					do
					{
						m_splineCenter.SetControlPoint(num, m_fcsForLaplace2Mesh[m_Laplace2FCSstepCount * num].PositionGlobal, m_fcsForLaplace2Mesh[m_Laplace2FCSstepCount * num].PositionGlobal);
						m_splineCentralFossa.SetControlPoint(num, m_fcsForLaplace2Mesh[m_Laplace2FCSstepCount * num + 1].PositionGlobal, m_fcsForLaplace2Mesh[m_Laplace2FCSstepCount * num + 1].PositionGlobal);
						num++;
					}
					while (num < m_JawFTPsInChain.Count);
				}
				// Starts at -0.5 so the first sample is at parameter 0. For 3 teeth, extended
				// points 1 to 5 take parameters 0, 0.5, 1, 1.5 and 2.
				double num2 = -0.5;
				if (0 < m_splineCenterExtended.ControlPointCount)
				{
					int num3 = 1;
					do
					{
						num2 += 0.5;
						Vec3 renderPoint = m_splineCenter.RenderPointByParameterBetween0AndN(num2, out Vec3 DirAtPoint);
						m_splineCenterExtended.SetControlPoint(num3, renderPoint, renderPoint);
						Vec3 renderPoint2 = m_splineCentralFossa.RenderPointByParameterBetween0AndN(num2, out DirAtPoint);
						m_splineCentralFossaExtended.SetControlPoint(num3, renderPoint2, renderPoint2);
						num3++;
					}
					while (num3 < m_splineCenterExtended.ControlPointCount - 1);
				}
				// Each end point mirrors its second neighbour through the first: with point 1 at
				// (0,0,0) and point 2 at (1,0,0), point 0 becomes (-1,0,0).
				Vec3 controlPoint = m_splineCenterExtended.GetControlPoint(2);
				Vec3 firstCenter = m_splineCenterExtended.GetControlPoint(1) * 2.0 - controlPoint;
				m_splineCenterExtended.SetControlPoint(0, firstCenter, firstCenter);
				Vec3 controlPoint2 = m_splineCenterExtended.GetControlPoint(m_splineCenterExtended.ControlPointCount - 3);
				Vec3 lastCenter = m_splineCenterExtended.GetControlPoint(m_splineCenterExtended.ControlPointCount - 2) * 2.0 - controlPoint2;
				m_splineCenterExtended.SetControlPoint(m_splineCenterExtended.ControlPointCount - 1, lastCenter, lastCenter);
				Vec3 controlPoint3 = m_splineCentralFossaExtended.GetControlPoint(2);
				Vec3 firstFossa = m_splineCentralFossaExtended.GetControlPoint(1) * 2.0 - controlPoint3;
				m_splineCentralFossaExtended.SetControlPoint(0, firstFossa, firstFossa);
				// Indexes the fossa curve by the center curve's point count, which is valid
				// because both extended curves were built to the same length.
				Vec3 controlPoint4 = m_splineCentralFossaExtended.GetControlPoint(m_splineCenterExtended.ControlPointCount - 3);
				Vec3 lastFossa = m_splineCentralFossaExtended.GetControlPoint(m_splineCenterExtended.ControlPointCount - 2) * 2.0 - controlPoint4;
				m_splineCentralFossaExtended.SetControlPoint(m_splineCenterExtended.ControlPointCount - 1, lastFossa, lastFossa);
			}
		}
	}
}
