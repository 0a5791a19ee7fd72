/*
 * Computes and manages false-colour undercut visualization for selected tooth parts, and builds a
 * line overlay for the preparation margin. The tooth-level entry points first reduce the teeth to
 * a de-duplicated list of parts, then act on each part: visualize, update the distance, or remove
 * the texture. When visualizing, the colour-bar range is either derived from per-tooth
 * construction parameters and application defaults or taken from the caller. The per-part results
 * are folded into one UndercutResult with BuildMax, which keeps maxima and collects the parts
 * whose undercuts exceed the configured thresholds.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;

namespace DentalProcessors
{
    public partial class UndercutVisualization
    {
        public static int TextureChannelForUndercutVisualization = 1;

        public static UndercutResult VisualizeUndercutsForTeeth(List<Tooth> teeth, ToothPartTypeCollection partsToVisualize, Vec3 axis, double maxUndercutDistance)
        {
            return VisualizeUndercutsForTeeth(teeth, partsToVisualize, axis, maxUndercutDistance, false);
        }

        /// <summary>
        /// Passing NaN as maxUndercutDistance means the range is derived from the parts, and the
        /// derived maximum is then used as the distance for every part. If no part qualifies, the
        /// result keeps its constructor defaults: NaN bar limits, zero strength and zero area.
        /// </summary>
        public static UndercutResult VisualizeUndercutsForTeeth(List<Tooth> teeth, ToothPartTypeCollection partsToVisualize, Vec3 axis, double maxUndercutDistance, [MarshalAs(UnmanagedType.U1)] bool createTextureWithAlphaChannel)
        {
            UndercutResult result = new UndercutResult();
            List<ToothPart> parts = GetUniquePartListForUndercutVisualization(teeth, partsToVisualize);
            if (parts != null && parts.Count > 0)
            {
                if (double.IsNaN(maxUndercutDistance))
                {
                    MinMaxDouble minMax = GetDefaultUndercutVisualizationMinMaxParameter(parts);
                    result.FalseColorBarMinValue = minMax.Min;
                    result.FalseColorBarMaxValue = minMax.Max;
                    maxUndercutDistance = minMax.Max;
                }
                else
                {
                    // An explicit distance always gives a colour bar starting at zero.
                    result.FalseColorBarMinValue = 0.0;
                    result.FalseColorBarMaxValue = maxUndercutDistance;
                }
                foreach (ToothPart part in parts)
                {
                    // Each part result is merged in turn, so the result holds the largest strength
                    // and area over all parts.
                    UndercutResult partResult = VisualizeUndercutsForPart(part, axis, maxUndercutDistance, createTextureWithAlphaChannel);
                    result.BuildMax(partResult);
                }
            }
            return result;
        }

        public static void UpdateUndercutDistance(List<Tooth> teeth, ToothPartTypeCollection partsToVisualize, double distance)
        {
            UpdateUndercutDistance(teeth, partsToVisualize, distance, false);
        }

        /// <summary>
        /// Uses the same part selection as the visualize call, so the same parts that were coloured
        /// get the new distance.
        /// </summary>
        public static void UpdateUndercutDistance(List<Tooth> teeth, ToothPartTypeCollection partsToVisualize, double distance, [MarshalAs(UnmanagedType.U1)] bool createTextureWithAlphaChannel)
        {
            foreach (ToothPart part in GetUniquePartListForUndercutVisualization(teeth, partsToVisualize))
            {
                UpdateUndercutDistance(part, distance, createTextureWithAlphaChannel);
            }
        }

        public static void DisableUndercutVisualizationForTeeth(List<Tooth> teeth, ToothPartTypeCollection partsNotToVisualize)
        {
            foreach (ToothPart part in GetUniquePartListForUndercutVisualization(teeth, partsNotToVisualize))
            {
                DisableUndercutVisualizationForPart(part);
            }
        }

        public static void DisableUndercutVisualizationForPart(ToothPart p)
        {
            // Removes texture channel 1 and asks the scene to redraw, so the false colouring
            // disappears without waiting for another change.
            p.RemoveTexture(1);
            Scene scene = p.Scene;
            if (scene != null)
            {
                scene.EnforceDrawSoon();
            }
        }

        public static UndercutResult VisualizeUndercutsForPart(ToothPart p, Vec3 axis, double maxUndercutDistance)
        {
            return VisualizeUndercutsForPart(p, axis, maxUndercutDistance, false);
        }

        /// <summary>
        /// Returns the narrowest minimum and widest maximum over every tooth of every part, with
        /// each tooth's maximum capped by the applicable default. Example: default 0.5,
        /// secondary-telescope default 0.2, a Preparation part of a secondary telescope with tooth
        /// max 0.4 and tooth min NaN; the cap becomes min(0.2, 0.5) = 0.2, 0.2 &lt; 0.4 so toothMax
        /// = 0.2, toothMin = 0, giving (0, 0.2).
        /// </summary>
        public static MinMaxDouble GetDefaultUndercutVisualizationMinMaxParameter(List<ToothPart> parts)
        {
            double maxDistance = 0.0;
            // The minimum starts at 100, so it stays 100 unless some tooth reports a smaller
            // value; a NaN tooth minimum counts as 0.
            double minDistance = 100.0;
            if (parts != null && parts.Count > 0)
            {
                foreach (ToothPart part in parts)
                {
                    foreach (Tooth t in part.Teeth)
                    {
                        double toothMin = t.GetConstructionParam(ConstructionParam.UndercutDistanceMinimum, false);
                        double toothMax = t.GetConstructionParam(ConstructionParam.UndercutDistanceMaximum, false);
                        double defaultMax = ApplicationSettings.UndercutDistanceMaximumDefault;
                        // Screw-channel parts use their own cap; for other parts, only
                        // preparations on secondary telescopes get a tighter cap. A NaN or
                        // non-positive setting leaves the general default in place.
                        if (part.PartType != ToothPartType.ManualScrewChannel && part.PartType != ToothPartType.ManualScrewChannelMesh)
                        {
                            if ((part.PartType == ToothPartType.PreparationOriginal || part.PartType == ToothPartType.Preparation)
                                && t.ReconstructionType == ReconstructionType.SecondaryTelescope
                                && !double.IsNaN(ApplicationSettings.UndercutDistanceMaximumDefaultForSecondaryTelescope)
                                && ApplicationSettings.UndercutDistanceMaximumDefaultForSecondaryTelescope > 0.0)
                            {
                                defaultMax = Math.Min(ApplicationSettings.UndercutDistanceMaximumDefaultForSecondaryTelescope, defaultMax);
                            }
                        }
                        else if (!double.IsNaN(ApplicationSettings.UndercutDistanceMaximumDefaultForManualDefinedScrewChannel)
                            && ApplicationSettings.UndercutDistanceMaximumDefaultForManualDefinedScrewChannel > 0.0)
                        {
                            defaultMax = Math.Min(ApplicationSettings.UndercutDistanceMaximumDefaultForManualDefinedScrewChannel, defaultMax);
                        }
                        // A missing tooth maximum, or one above the cap, is replaced by the cap.
                        if (double.IsNaN(toothMax) || defaultMax < toothMax)
                        {
                            toothMax = defaultMax;
                        }
                        if (double.IsNaN(toothMin))
                        {
                            toothMin = 0.0;
                        }
                        maxDistance = Math.Max(toothMax, maxDistance);
                        minDistance = Math.Min(toothMin, minDistance);
                    }
                }
                // If no tooth yields a positive maximum, the fallback range from zero to the
                // general default is returned instead.
                if (maxDistance > 0.0)
                {
                    return new MinMaxDouble(minDistance, maxDistance);
                }
            }
            return new MinMaxDouble(0.0, ApplicationSettings.UndercutDistanceMaximumDefault);
        }

        /// <summary>
        /// A lineThickness of zero or less, or of float.MaxValue or more, hides the margin. Because
        /// any existing margin part is removed first, such a call clears a previously shown margin.
        /// </summary>
        public static void SetPreparationMarginVisualization(Tooth t, double lineThickness)
        {
            if (t != null)
            {
                bool showMargin = lineThickness > 0.0 && lineThickness < float.MaxValue;
                // The preparation part is looked up in fixed order: Preparation,
                // PreparationCutted, PreparationScan, PreparationScanCutted.
                ToothPart preparation = t[ToothPartType.Preparation];
                if (preparation == null)
                {
                    preparation = t[ToothPartType.PreparationCutted];
                    if (preparation == null)
                    {
                        preparation = t[ToothPartType.PreparationScan];
                        if (preparation == null)
                        {
                            preparation = t[ToothPartType.PreparationScanCutted];
                        }
                    }
                }
                MeshWay margin = null;
                if (preparation != null && preparation.TriangleCount != 0)
                {
                    if (showMargin)
                    {
                        // The margin is the longest boundary of the preparation mesh. A boundary
                        // with three points or fewer is treated as no margin.
                        margin = MeshWay.GetLongestBoundary(preparation, FeatureLabel.None, FeatureLabel.Ignore, true);
                        if (margin == null || margin.Count <= 3)
                        {
                            showMargin = false;
                        }
                    }
                }
                else
                {
                    showMargin = false;
                }
                ToothPart oldMarginPart = t[ToothPartType.PreparationMargin];
                if (oldMarginPart != null)
                {
                    t.RemovePart(oldMarginPart);
                    oldMarginPart.Dispose();
                }
                if (showMargin)
                {
                    MeshCurveObjectDotNet curve = new MeshCurveObjectDotNet(preparation, margin);
                    // The margin part is built from the curve, is not serialized, is drawn unlit
                    // at the requested thickness, and gets its colour from its part type.
                    ToothPart marginPart = new ToothPart(preparation.Scene);
                    marginPart.PartType = ToothPartType.PreparationMargin;
                    marginPart.SetObject3D(curve);
                    marginPart.SerializationDisabled = true;
                    marginPart.SetColorAndOpacityByType();
                    marginPart.IsAddedToViewer = true;
                    marginPart.LineThickness = lineThickness;
                    marginPart.Lighting = false;
                    t.AddPart(marginPart);
                    if (curve != null)
                    {
                        curve.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Builds a copy of the type set for each tooth, so removing stump types for one tooth does
        /// not affect the next. Teeth without reconstruction, antagonists and pontics are skipped.
        /// Only the first matching part of each tooth is taken, and a part shared by several teeth
        /// is listed once.
        /// </summary>
        private static List<ToothPart> GetUniquePartListForUndercutVisualization(List<Tooth> teeth, ToothPartTypeCollection types)
        {
            List<ToothPart> uniqueParts = new List<ToothPart>();
            foreach (Tooth t in teeth)
            {
                ToothPartTypeCollection toothTypes = new ToothPartTypeCollection(types);
                if (t.ReconstructionType != ReconstructionType.NoReconstruction
                    && t.ReconstructionType != ReconstructionType.Antagonist
                    && !ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType))
                {
                    // When a preparation, cut preparation or abutment exists, stump parts are
                    // excluded so the visualization lands on that part instead.
                    if (t[ToothPartType.Preparation] != null || t[ToothPartType.PreparationCutted] != null || t[ToothPartType.Abutment] != null)
                    {
                        toothTypes.Remove(ToothPartType.Stump);
                        toothTypes.Remove(ToothPartType.StumpCutted);
                    }
                    List<ToothPart> parts = t.GetPartsOfTypes(toothTypes);
                    if (parts.Count > 0)
                    {
                        ToothPart part = parts[0];
                        if (!uniqueParts.Contains(part))
                        {
                            uniqueParts.Add(part);
                        }
                    }
                }
            }
            return uniqueParts;
        }

        /// <summary>
        /// Holds the merged outcome of one or more undercut visualizations. The NaN colour-bar
        /// defaults let the first BuildMax adopt the other result's limits.
        /// </summary>
        public class UndercutResult
        {
            public double FalseColorBarMinValue;
            public double FalseColorBarMaxValue;
            public double MaxUnderCutStrength;
            public double AreaWithUnderCut;
            public ToothPart MaxUnderCutPart;
            public List<ToothPart> PartsWithUndercut;
            /// <summary>
            /// Builds a new distinct list on every access from the teeth of each part in
            /// PartsWithUndercut, ignoring null teeth.
            /// </summary>
            public List<Tooth> TeethWithUndercut
            {
                get
                {
                    List<Tooth> teethWithUndercut = new List<Tooth>();
                    foreach (ToothPart part in PartsWithUndercut)
                    {
                        foreach (Tooth t in part.Teeth)
                        {
                            if (t != null && !teethWithUndercut.Contains(t))
                            {
                                teethWithUndercut.Add(t);
                            }
                        }
                    }
                    GC.KeepAlive(this);
                    return teethWithUndercut;
                }
            }
            
            public UndercutResult(double maxStrength, double area)
            {
                this.FalseColorBarMinValue = double.NaN;
                this.FalseColorBarMaxValue = double.NaN;
                this.MaxUnderCutStrength = maxStrength;
                this.AreaWithUnderCut = area;
                this.PartsWithUndercut = new List<ToothPart>();
            }
            public UndercutResult()
            {
                this.FalseColorBarMinValue = double.NaN;
                this.FalseColorBarMaxValue = double.NaN;
                this.MaxUnderCutStrength = 0.0;
                this.AreaWithUnderCut = 0.0;
                this.PartsWithUndercut = new List<ToothPart>();
            }
            /// <summary>
            /// Parts are collected only from results that pass the thresholds, and disposed or
            /// already listed parts are skipped. MaxUnderCutPart is compared against the area
            /// before AreaWithUnderCut is raised, so it follows the part with the largest area so
            /// far; on equal areas the earlier part is kept.
            /// </summary>
            public void BuildMax(UndercutResult rhs)
            {
                if (rhs != null)
                {
                    if (rhs.UndercutsGreaterThanThreshold())
                    {
                        foreach (ToothPart part in rhs.PartsWithUndercut)
                        {
                           if (    part is ToothPart 
                                && 
                                   part.IsDisposedViewerObject == false
                                && 
                                   !this.PartsWithUndercut.Contains(part))
                            {
                                PartsWithUndercut.Add(part);
                            }
                        }
                    }
                    if (this.AreaWithUnderCut < rhs.AreaWithUnderCut)
                    {
                        this.MaxUnderCutPart = rhs.MaxUnderCutPart;
                    }
                    MaxUnderCutStrength = Math.Max(MaxUnderCutStrength, rhs.MaxUnderCutStrength);
                    AreaWithUnderCut = Math.Max(AreaWithUnderCut, rhs.AreaWithUnderCut);
                    // A NaN or wider limit on this side is replaced, so the colour bar spans the
                    // union of both ranges. For example, this side (NaN, NaN) merged with (0, 0.3)
                    // becomes (0, 0.3).
                    if (double.IsNaN(this.FalseColorBarMinValue) || this.FalseColorBarMinValue > rhs.FalseColorBarMinValue)
                    {
                        this.FalseColorBarMinValue = rhs.FalseColorBarMinValue;
                    }
                    if (double.IsNaN(this.FalseColorBarMaxValue) || this.FalseColorBarMaxValue < rhs.FalseColorBarMaxValue)
                    {
                        this.FalseColorBarMaxValue = rhs.FalseColorBarMaxValue;
                    }
                }
            }
            /// <summary>
            /// Returns false as soon as any tooth with undercuts has the filled-mesh construction
            /// parameter equal to -1. With no teeth in the list, it returns true.
            /// </summary>
            public bool AreUndercutsAllBlockedOut
            {
                [return: MarshalAs(UnmanagedType.U1)]
                get
                {
                    foreach (Tooth t in this.TeethWithUndercut)
                    {
                        if (t.GetConstructionParam(ConstructionParam.PartSet_Mesh_Filled_Mesh, false) == -1.0)
                        {
                            GC.KeepAlive(this);
                            return false;
                        }
                    }
                    return true;
                }
            }
            /// <summary>
            /// Writes both values to the trace output, then returns true if either strength or area
            /// is strictly above its application-setting threshold.
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public bool UndercutsGreaterThanThreshold()
            {
                Trace.WriteLine("MaxUnderCutStrength:" + this.MaxUnderCutStrength);
                Trace.WriteLine("AreaWithUnderCut:" + this.AreaWithUnderCut);
                if (this.MaxUnderCutStrength > ApplicationSettings.VisualizeUndercutsInMergeStep_UndercutStrengthThreshold)
                {
                    GC.KeepAlive(this);
                    return true;
                }
                if (this.AreaWithUnderCut > ApplicationSettings.VisualizeUndercutsInMergeStep_AreaThreshold)
                {
                    GC.KeepAlive(this);
                    return true;
                }
                return false;
            }
        }//--eoc
    }//--eoo
}//--eons
