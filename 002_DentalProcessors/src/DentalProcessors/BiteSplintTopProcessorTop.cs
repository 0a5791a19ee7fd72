using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors;

/// <summary>The bite splint top step's work: the top built on its worker thread and the release of its native helpers.</summary>
public partial class BiteSplintTopProcessor
{
    /// <summary>
    /// The worker: the top is the bite splint bottom moved outward along its normals by the
    /// applicable teeth's minimal bite splint thickness (BiteSplintMinThickness), kept as the
    /// BiteSplintTop of every applicable tooth (an existing top takes the new mesh); the occlusal
    /// axis is the bottom's. The boundary curve drawn by the user is kept with the parts' mesh
    /// data. Stops without a result without a bottom or when the watchdog is cancelled.
    /// </summary>
    private unsafe void AsyncUpdateBiteSplint(object processor)
    {
        try
        {
            ToothPart bottom = GetBiteSplintBottom();
            if (bottom == null || bottom.VertexCount == 0 || ApplicableTeeth.Count == 0 || m_WatchDog?.CancellationPending == true)
                return;
            double thickness = GetCombinedParameterForTeeth(ApplicableTeeth, ConstructionParam.BiteSplintMinThickness) ?? 0.0;
            ToothPart top = ApplicableTeeth[0][ToothPartType.BiteSplintTop] ?? new ToothPart(ToothPartType.BiteSplintTop, bottom.Scene);
            top.MatrixToWorld = bottom.MatrixToWorld;
            top.SetMesh(MeshVertexNormals.Offset(bottom.GetMesh(), double.IsNaN(thickness) ? 0.0 : thickness));
            m_AxisOcclusal = bottom.AxisOcclusal;
            top.AxisOcclusal = m_AxisOcclusal;
            foreach (Tooth t in ApplicableTeeth)
            {
                if (t[ToothPartType.BiteSplintTop] != top)
                {
                    t.RemovePartByType(ToothPartType.BiteSplintTop);
                    t.AddPart(top);
                }
            }
            top.IsAddedToViewer = true;
            StoreSplineCurveToMetaData(m_Sci);
            m_IsSuccess = m_WatchDog?.CancellationPending != true;
        }
        catch (Exception e)
        {
            ErrorReporting.HandleException(new Exception("BiteSplintTopProcessor", e), true);
            m_IsSuccess = false;
        }
        finally
        {
            m_IsRunning = false;
        }
    }

    /// <summary>Frees the spline evaluation's Fiedler vector and point search.</summary>
    private unsafe void ReleaseUnmanagedResources()
    {
        if (m_FiedlerVector != null)
        {
            Marshal.FreeHGlobal((IntPtr)m_FiedlerVector);
            m_FiedlerVector = null;
        }
        PointSearch.Release(m_SplineEvaluatorPointSearch);
        m_SplineEvaluatorPointSearch = null;
    }
}
