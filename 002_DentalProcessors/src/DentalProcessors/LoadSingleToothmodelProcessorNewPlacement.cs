/*
 * The single tooth placement's own helpers: the segmented neighbours (parts the host's control fills with the
 * neighbour teeth cut out of the jaw scan), the bow registered onto them, the pontics of the bridge, contact points
 * kept per placement, the estimate of where the user would click on a neighbour, and the release of what the step
 * holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors;

public partial class LoadSingleToothmodelProcessorNew
{
    /// <summary>A typical tooth width (mm): how far from the tooth's centre a neighbour's centre is estimated.</summary>
    private const double EstimatedNeighborDistance = 8.0;

    private readonly Dictionary<(ToothPart, bool), (Matrix4, Vec3)> m_ContactPointCache = new Dictionary<(ToothPart, bool), (Matrix4, Vec3)>();

    /// <summary>The mesial neighbour cut out of the jaw scan (its part holds the segmentation); null while it is not segmented (no part or an empty one).</summary>
    public ToothPart MesialSegmented
    {
        get => segmentedMesialTp != null && !segmentedMesialTp.IsDisposedViewerObject && segmentedMesialTp.VertexCount > 0 ? segmentedMesialTp : null;
        set => segmentedMesialTp = value;
    }

    /// <summary>The distal neighbour cut out of the jaw scan; null while it is not segmented.</summary>
    public ToothPart DistalSegmented
    {
        get => segmentedDistalTp != null && !segmentedDistalTp.IsDisposedViewerObject && segmentedDistalTp.VertexCount > 0 ? segmentedDistalTp : null;
        set => segmentedDistalTp = value;
    }

    /// <summary>Whether the tooth counts as a pontic here (waxup teeth included, as for the models loaded).</summary>
    public bool IsPontic(Tooth t)
    {
        GC.KeepAlive(this);
        return t != null && LoadToothmodelProcessor.IsPontic(t, true);
    }

    /// <summary>
    /// Makes the (empty, hidden) parts that the neighbours' segmentations go into, once, and takes the jaw scans the
    /// segmentations are cut from: the current tooth's side's first scan of a segmentable type.
    /// </summary>
    private void CreatePartsToHoldSegmentations()
    {
        Scene scene = GetScene();
        if (segmentedMesialTp == null || segmentedMesialTp.IsDisposedViewerObject)
            segmentedMesialTp = new ToothPart(ToothPartType.Prepared, scene) { Name = "Segmented mesial neighbour", Visible = false };
        if (segmentedDistalTp == null || segmentedDistalTp.IsDisposedViewerObject)
            segmentedDistalTp = new ToothPart(ToothPartType.Prepared, scene) { Name = "Segmented distal neighbour", Visible = false };
        if (jawScanOfMesialSegmented == null)
            jawScanOfMesialSegmented = MesialJawScan;
        if (jawScanOfDistalSegmented == null)
            jawScanOfDistalSegmented = DistalJawScan;
        initialised = true;
    }

    /// <summary>Releases what the step holds: the segmentation parts, the second neighbour, the debug parts and canvas, the native placement data, the cached contact points.</summary>
    private unsafe void Cleanup()
    {
        segmentedMesialTp?.Dispose();
        segmentedDistalTp?.Dispose();
        segmentedMesialTp = null;
        segmentedDistalTp = null;
        RemoveSecondNeighborSegmentedTooth();
        foreach (ToothPart p in _partsInDebugViz)
        {
            if (p != null)
                p.IsAddedToViewer = false;
        }
        _partsInDebugViz.Clear();
        debug_canvas?.Dispose();
        debug_canvas = null;
        if (toothPlacement != null)
        {
            NativeMemory.Free(toothPlacement);
            toothPlacement = null;
        }
        m_ContactPointCache.Clear();
        initialised = false;
    }

    /// <summary>
    /// Keeps how much higher (along the current tooth's occlusal axis) each segmented neighbour stands than its
    /// library model placed in the bow; 0 for a side without both.
    /// </summary>
    private void StoreNeighborHeighDifference()
    {
        Vec3 occlusal = CurrentTooth?.AxisOcclusal ?? Vec3.NaN;
        if (occlusal.isNaN_Or_Infinity)
            occlusal = CurrentLibTP?.AxisOcclusal ?? Vec3.AxisZ;
        occlusal = occlusal.GetNormalized();
        libraryMesialHeightDifference = HeightDifference(MesialSegmented, MesialLibTP, occlusal);
        libraryDistalHeightDifference = HeightDifference(DistalSegmented, DistalLibTP, occlusal);
        libraryHeighDifferenceMesial = libraryMesialHeightDifference;
        libraryHeighDifferenceDistal = libraryDistalHeightDifference;
    }

    private static float HeightDifference(ToothPart segmented, ToothPart library, Vec3 occlusal)
    {
        if (segmented == null || library == null || library.VertexCount == 0)
            return 0f;
        return (float)((segmented.GetCenter() - library.GetCenter()).Dot(occlusal));
    }

    /// <summary>
    /// The motion that carries the library model onto the segmented tooth: its centre onto the segmentation's and, when
    /// scaling is allowed, its size (the boxes' diagonals) to the segmentation's within the scale limit. Not applied.
    /// </summary>
    private Matrix4 registerSingleTooth(ToothPart segmentedTP, ToothPart libTP, bool allowScaling)
    {
        if (segmentedTP == null || libTP == null || segmentedTP.VertexCount == 0 || libTP.VertexCount == 0)
            return Matrix4.Identity;
        Vec3 from = libTP.GetCenter(), to = segmentedTP.GetCenter();
        Matrix4 motion = Matrix4.Translation(to - from);
        if (allowScaling)
        {
            double libSize = libTP.BoundingBox.Extends.GetLength(), segSize = segmentedTP.BoundingBox.Extends.GetLength();
            if (libSize > 1e-9)
            {
                bool limited = false;
                double scale = GetValidScaleFactor(0, libTP, segSize / libSize, ref limited, DentalData.Config.ApplicationSettings.ToothMaxRelativeScaleFactor);
                motion = Matrix4.Scaling(scale, from) * motion;
            }
        }
        GC.KeepAlive(this);
        return motion;
    }

    /// <summary>The part's left or right contact point, kept per part and placement (recomputed when the part moved).</summary>
    private Vec3 GetContactPointWithCache(ToothPart part, bool left)
    {
        if (part == null)
            return Vec3.NaN;
        Matrix4 placement = part.MatrixToWorld;
        if (m_ContactPointCache.TryGetValue((part, left), out (Matrix4, Vec3) cached) && cached.Item1.ToString() == placement.ToString())
            return cached.Item2;
        Vec3 point = left ? GetLeftContactPoint(part) : GetRightContactPoint(part);
        m_ContactPointCache[(part, left)] = (placement, point);
        return point;
    }

    /// <summary>
    /// Registers the bow onto the segmented neighbours: each neighbour's library model (placed in the bow) is carried
    /// onto its segmentation (their centres; the second neighbour's too), rigidly, all models together. Without a
    /// segmented neighbour the bow is registered onto the preparations, else onto the existing teeth.
    /// </summary>
    private void RegisterBowWithNeighbors(List<Tooth> teeth)
    {
        var from = new List<Vec3>();
        var to = new List<Vec3>();
        void Pair(ToothPart library, ToothPart segmented)
        {
            if (library != null && segmented != null && library.VertexCount > 0 && segmented.VertexCount > 0)
            {
                from.Add(library.GetCenter());
                to.Add(segmented.GetCenter());
            }
        }
        Pair(MesialLibTP, MesialSegmented);
        Pair(DistalLibTP, DistalSegmented);
        if (_secondNeighbor != null)
            Pair(GetLibraryModel(_secondNeighbor), SecondSegmented);
        Matrix4? motion = RigidPointFit.Fit(from, to);
        if (motion != null)
            MoveBow(teeth, motion.Value);
        else if (!RegisterBowWithPreparations(teeth, true))
            RegisterBowWithExistingTeeth(teeth, false);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Brings the library models of the other pontics of the current tooth's bridge along: placed between their
    /// neighbours (each row of consecutive pontics as one gap) when asked, else moved by the motion given.
    /// </summary>
    private void UpdatePontics(Matrix4 motion, bool placeBetweenNeighbours)
    {
        if (CurrentTooth == null)
            return;
        List<Tooth> pontics = ToothSorter.FindBridge(CurrentTooth).Where(t => t != CurrentTooth && IsPontic(t) && GetLibraryModel(t) != null).ToList();
        if (!placeBetweenNeighbours)
        {
            foreach (Tooth t in pontics)
                ApplyMotion(GetLibraryModel(t), motion);
            return;
        }
        ToothSorter.SortTeethAlongJaw(pontics);
        var row = new List<Tooth>();
        foreach (Tooth t in pontics)
        {
            if (row.Count > 0 && Math.Abs(Tooth.ArchPosition(t.ToothNumber) - Tooth.ArchPosition(row[row.Count - 1].ToothNumber)) != 1)
            {
                InterpolateAndPlaceBetweenContactPoints(row, true, true);
                row = new List<Tooth>();
            }
            row.Add(t);
        }
        if (row.Count > 0)
            InterpolateAndPlaceBetweenContactPoints(row, true, true);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Where the user would click on the neighbour of the side: the point of the side's jaw scan nearest to where the
    /// neighbour's centre is estimated (the current tooth's preparation centre one tooth width along the mesial axis,
    /// against it for the distal side). The mesial axis is the estimate from the alignment when there is one (unless
    /// ignored), else the estimator's for the tooth, else the tooth's. The flag tells whether an estimate was found.
    /// Null when there is no scan or no axis.
    /// </summary>
    public Tuple<ToothPart, Vec3> EstimateClickPosition(bool mesialElseDistal, bool ignoreAlignmentEstimate, bool ignoreStoredClick, ref bool estimationSucceeded)
    {
        estimationSucceeded = false;
        ToothPart scan = mesialElseDistal ? MesialJawScan : DistalJawScan;
        if (scan == null || CurrentTooth == null)
            return null;
        Vec3 stored = mesialElseDistal ? MesialClickPoint : DistalClickPoint;
        if (!ignoreStoredClick && !stored.isNaN_Or_Infinity)
        {
            estimationSucceeded = true;
            return Tuple.Create(scan, stored);
        }
        Vec3 mesial = ignoreAlignmentEstimate ? Vec3.NaN : EstimatedMesialAxisFromAlignment;
        if (mesial.isNaN_Or_Infinity && estimator.IsInitialized)
            mesial = estimator.getMesialEstimateForTooth(CurrentTooth);
        if (mesial.isNaN_Or_Infinity)
            mesial = CurrentTooth.AxisMesial;
        ToothPart preparation = PreparationTP;
        if (mesial.isNaN_Or_Infinity || mesial.GetLength() < 1e-9 || preparation == null || preparation.VertexCount == 0)
            return null;
        Vec3 guess = preparation.GetCenter() + mesial.GetNormalized() * (mesialElseDistal ? EstimatedNeighborDistance : -EstimatedNeighborDistance);
        ObjectPartInfo nearest = scan.findNearestPoint(guess);
        if (nearest == null || nearest.LocationGlobal.isNaN_Or_Infinity)
            return null;
        estimationSucceeded = true;
        GC.KeepAlive(this);
        return Tuple.Create(scan, nearest.LocationGlobal);
    }
}
