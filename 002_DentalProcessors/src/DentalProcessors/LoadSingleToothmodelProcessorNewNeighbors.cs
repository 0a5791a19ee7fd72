/*
 * The single tooth placement's neighbours: the parts that hold the segmentations of the mesial and
 * distal neighbour on the scan, the fit of a neighbour's library model onto its segmentation, the
 * bow registered onto the segmented neighbours, the pontics of the bridge following the model, the
 * estimated click on a neighbour, the neighbours' height differences, the contact points kept per
 * model placement, and the release of what the step holds.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors;

public partial class LoadSingleToothmodelProcessorNew
{
    private readonly Dictionary<ToothPart, KeyValuePair<Matrix4, Vec3>>[] m_ContactPointCache =
        { new Dictionary<ToothPart, KeyValuePair<Matrix4, Vec3>>(), new Dictionary<ToothPart, KeyValuePair<Matrix4, Vec3>>() };

    /// <summary>The segmentation of the mesial neighbour; null while it holds none.</summary>
    public ToothPart? MesialSegmented
    {
        get { var r = segmentedMesialTp != null && segmentedMesialTp.TriangleCount > 0 ? segmentedMesialTp : null; GC.KeepAlive(this); return r; }
    }

    /// <summary>The segmentation of the distal neighbour; null while it holds none.</summary>
    public ToothPart? DistalSegmented
    {
        get { var r = segmentedDistalTp != null && segmentedDistalTp.TriangleCount > 0 ? segmentedDistalTp : null; GC.KeepAlive(this); return r; }
    }

    /// <summary>
    /// The parts that take the neighbours' segmentations; made once, empty and out of the viewer
    /// until a segmentation is put into them.
    /// </summary>
    private void CreatePartsToHoldSegmentations()
    {
        if (segmentedMesialTp == null)
            segmentedMesialTp = new ToothPart(ToothPartType.Scan_MesialTooth, GetScene());
        if (segmentedDistalTp == null)
            segmentedDistalTp = new ToothPart(ToothPartType.Scan_DistalTooth, GetScene());
        GC.KeepAlive(this);
    }

    /// <summary>
    /// The motion that fits a neighbour's library model onto its segmentation: the model's centre
    /// onto the segmentation's centre; with allowScaling also scaled about it to the
    /// segmentation's width along the model's mesial axis (within the valid scale factors).
    /// Identity when either part is missing or empty.
    /// </summary>
    private Matrix4 registerSingleTooth(ToothPart segmentedTP, ToothPart libTP, bool allowScaling)
    {
        if (segmentedTP == null || libTP == null || segmentedTP.TriangleCount == 0 || libTP.TriangleCount == 0)
            return Matrix4.Identity;
        Vec3 target = segmentedTP.GetCenter();
        Matrix4 motion = Matrix4.Translation(target - libTP.GetCenter());
        double width = libTP.GetSizeInDirection(libTP.AxisMesial);
        if (allowScaling && width > 0)
            motion = motion * Matrix4.Scaling(GetValidScaleFactor(segmentedTP.GetSizeInDirection(libTP.AxisMesial) / width), target);
        GC.KeepAlive(this);
        return motion;
    }

    /// <summary>
    /// Moves the loaded bow onto the segmented neighbours: each segmented neighbour's library model
    /// is fitted onto its segmentation, and every model of the teeth moves by the mean of the fits.
    /// Without a segmented neighbour with a library model the bow stays where it is.
    /// </summary>
    private void RegisterBowWithNeighbors(List<Tooth> registerTeeth)
    {
        var fits = new List<NeighborRegisterInfo>();
        foreach (var side in new[] { new KeyValuePair<ToothPart, Tooth>(MesialSegmented, MesialNeighbor), new KeyValuePair<ToothPart, Tooth>(DistalSegmented, DistalNeighbor) })
        {
            ToothPart library = side.Key != null && side.Value != null ? GetLibraryModel(side.Value) : null;
            if (library != null)
                fits.Add(new NeighborRegisterInfo { transform = registerSingleTooth(side.Key, library), segmented = side.Key, library = library });
        }
        if (fits.Count == 0)
        {
            GC.KeepAlive(this);
            return;
        }
        Vec3 shift = Vec3.Zero;
        foreach (var fit in fits)
            shift += fit.transform.Mult(Vec3.Zero);
        Matrix4 motion = Matrix4.Translation(shift / fits.Count);
        foreach (var t in registerTeeth)
        {
            var library = GetLibraryModel(t);
            if (library != null)
                library.MatrixToWorld = library.MatrixToWorld * motion;
        }
        GC.KeepAlive(this);
    }

    /// <summary>
    /// The pontics of the current tooth's bridge (not the tooth itself) follow the motion; with
    /// applyTransformationToMesh their placement is put into their meshes.
    /// </summary>
    public void UpdatePontics(Matrix4 motion, bool applyTransformationToMesh)
    {
        if (CurrentTooth == null)
            return;
        foreach (var tooth in ToothSorter.FindBridge(CurrentTooth))
        {
            if (tooth == CurrentTooth || !IsPontic(tooth, false))
                continue;
            var library = GetLibraryModel(tooth);
            if (library == null)
                continue;
            library.MatrixToWorld = library.MatrixToWorld * motion;
            if (applyTransformationToMesh)
                library.ApplyTransformationToMesh();
        }
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Where the user would click the neighbour on the jaw scan: one preparation width from the
    /// preparation along the mesial axis (mesial side) or against it (distal side), taken to the
    /// nearest point of the scan. The mesial axis is the alignment's estimate unless
    /// ignoreAlignmentEstimate, else the estimator's, else the tooth's. needsInversion tells that
    /// the point found lies on the other side of the preparation; with invertIfNeeded the
    /// alignment's estimate is then flipped. Null without preparation, axis or scan.
    /// </summary>
    public Tuple<ToothPart, Vec3>? EstimateClickPosition(bool mesialElseDistal, bool ignoreAlignmentEstimate, bool invertIfNeeded, ref bool needsInversion)
    {
        needsInversion = false;
        ToothPart? preparation = CurrentTooth != null ? PreparationTP : null;
        ToothPart? scan = mesialElseDistal ? MesialJawScan : DistalJawScan;
        if (preparation == null || scan == null || preparation.TriangleCount == 0)
            return null;
        Vec3 axis = ignoreAlignmentEstimate ? Vec3.NaN : EstimatedMesialAxisFromAlignment;
        if (axis.isNaN_Or_Infinity && estimator.IsInitialized)
            axis = estimator.getMesialEstimateForTooth(CurrentTooth);
        if (axis.isNaN_Or_Infinity || axis.isZeroVector)
            axis = CurrentTooth.AxisMesial;
        if (axis.isNaN_Or_Infinity || axis.isZeroVector)
            return null;
        axis = axis.GetNormalized() * (mesialElseDistal ? 1.0 : -1.0);
        Vec3 center = preparation.GetCenter();
        var nearest = scan.findNearestPoint(center + axis * preparation.GetSizeInDirection(axis));
        if (nearest == null)
            return null;
        Vec3 click = nearest.LocationGlobal;
        needsInversion = (click - center).Dot(axis) < 0.0;
        if (needsInversion && invertIfNeeded && !ignoreAlignmentEstimate && !EstimatedMesialAxisFromAlignment.isNaN)
            FlipEstimatedMesialAxis();
        GC.KeepAlive(this);
        return Tuple.Create(scan, click);
    }

    /// <summary>
    /// Keeps, per segmented neighbour, how far the top of its placed library model lies above the
    /// top of its segmentation along the current tooth's occlusal axis (0 for a side without).
    /// </summary>
    private void StoreNeighborHeighDifference()
    {
        Vec3 axis = CurrentTooth.AxisOcclusal;
        if (axis.isNaN_Or_Infinity && CurrentLibTP != null)
            axis = CurrentLibTP.AxisOcclusal;
        libraryMesialHeightDifference = HeightDifference(MesialSegmented, MesialLibTP, axis);
        libraryDistalHeightDifference = HeightDifference(DistalSegmented, DistalLibTP, axis);
        GC.KeepAlive(this);
    }

    private static float HeightDifference(ToothPart? segmented, ToothPart? library, Vec3 axis)
    {
        if (segmented == null || library == null || library.TriangleCount == 0 || axis.isNaN_Or_Infinity || axis.isZeroVector)
            return 0f;
        return (float)(HighestAlong(library, axis) - HighestAlong(segmented, axis));
    }

    private static double HighestAlong(ToothPart part, Vec3 axis)
    {
        double highest = double.NegativeInfinity;
        foreach (Vec3 v in part.GetVerticesInWorld())
            highest = Math.Max(highest, v.Dot(axis.GetNormalized()));
        return highest;
    }

    /// <summary>The left (or right) contact point of the model, found again only when the model has moved since.</summary>
    private Vec3 GetContactPointWithCache(ToothPart part, bool leftElseRight)
    {
        var cache = m_ContactPointCache[leftElseRight ? 0 : 1];
        KeyValuePair<Matrix4, Vec3> cached;
        if (cache.TryGetValue(part, out cached) && cached.Key == part.MatrixToWorld)
            return cached.Value;
        Vec3 point = leftElseRight ? GetLeftContactPoint(part) : GetRightContactPoint(part);
        cache[part] = new KeyValuePair<Matrix4, Vec3>(part.MatrixToWorld, point);
        GC.KeepAlive(this);
        return point;
    }

    /// <summary>
    /// Releases what the step holds: the neighbours' segmentations, the second neighbour's, the
    /// parts shown for debugging, the kept contact points and the native placement state.
    /// </summary>
    private unsafe void Cleanup()
    {
        segmentedMesialTp?.Dispose();
        segmentedMesialTp = null;
        segmentedDistalTp?.Dispose();
        segmentedDistalTp = null;
        RemoveSecondNeighborSegmentedTooth();
        foreach (var part in _partsInDebugViz)
            if (part != null)
                part.IsAddedToViewer = false;
        _partsInDebugViz.Clear();
        foreach (var cache in m_ContactPointCache)
            cache.Clear();
        NativeMemory.Free(toothPlacement);
        toothPlacement = null;
        GC.KeepAlive(this);
    }
}
