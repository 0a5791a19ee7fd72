/*
 * Colours undercut areas on restoration parts relative to an insertion axis and draws the
 * preparation margin of a tooth as a separate line part. The tooth-level entry points first reduce
 * the teeth to one part per tooth through GetUniquePartListForUndercutVisualization. They then
 * visualize, update or clear each selected part. Per-part UndercutResult values are merged with
 * BuildMax into one result that carries the colour-bar limits, the largest strength and area, and
 * the parts whose undercuts pass the configured thresholds. When no distance is given, the
 * colour-bar limits come from the teeth's construction parameters, capped by application defaults.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using DentalData;
using DentalBaseDotNet;
using Config = DentalData.Config;

namespace DentalProcessors
{
    public partial class UndercutVisualization
    {
        /// <summary>
        /// Holds the result for one part, or the merged result for several parts; a NaN colour-bar
        /// limit means the limit has not been set yet.
        /// </summary>
        public class UndercutResult
        {
            public double FalseColorBarMinValue;
            public double FalseColorBarMaxValue;
            public double MaxUnderCutStrength;
            public double AreaWithUnderCut;
            public List<ToothPart> PartsWithUndercut;
            public ToothPart MaxUnderCutPart;

            /// <summary>
            /// Rebuilt on every read: the distinct non-null teeth of all listed parts, in order of
            /// first occurrence, so a part shared by several teeth yields each tooth once.
            /// </summary>
            public List<Tooth> TeethWithUndercut
            {
                get
                {
                    List<Tooth> ret = new List<Tooth>();
                    foreach(ToothPart p in PartsWithUndercut)
                    {
                        foreach (Tooth t in p.Teeth)
                        {
                            if (t != null)
                            {
                                if (ret.Contains(t) == false)
                                {
                                    ret.Add(t);
                                }
                            }
                        }
                    }

                    GC.KeepAlive(this);
                    return ret;
                }
            }

            /// <summary>
            /// Both constructors start the colour-bar limits at NaN so that the first merge in
            /// BuildMax always takes the other result's limits.
            /// </summary>
            public UndercutResult(double maxStrength, double area)
            {
                FalseColorBarMinValue = Double.NaN;
                FalseColorBarMaxValue = Double.NaN;
                MaxUnderCutStrength = maxStrength;
                AreaWithUnderCut = area;
                PartsWithUndercut = new List<ToothPart>();
            }

            public UndercutResult()
            {
                FalseColorBarMinValue = Double.NaN;
                FalseColorBarMaxValue = Double.NaN;
                MaxUnderCutStrength = 0.0;
                AreaWithUnderCut = 0.0;
                PartsWithUndercut = new List<ToothPart>();
            }

            /// <summary>
            /// Merges another result into this one: strength and area become the larger of the two,
            /// the colour-bar range widens to cover both, and a null rhs changes nothing.
            /// </summary>
            public void BuildMax(UndercutResult rhs)
            {
                if (rhs != null)
                {
                    // Parts are collected only when rhs passes a threshold, while strength, area
                    // and bar limits below are merged whether or not it does.
                    if (rhs.UndercutsGreaterThanThreshold())
                    {
                        foreach(ToothPart part in rhs.PartsWithUndercut)
                        {
                            if (part != null && !part.IsDisposedViewerObject)
                            {
                                if (PartsWithUndercut.Contains(part) == false)
                                {
                                    PartsWithUndercut.Add(part);
                                }
                            }
                        }
                    }


                    // The strict comparison means that on equal areas the current MaxUnderCutPart
                    // stays; with a current area of 2.0 and an rhs area of 3.5 the part switches
                    // to the rhs part and the area becomes 3.5.
                    if (AreaWithUnderCut < rhs.AreaWithUnderCut)
                    {
                        MaxUnderCutPart = rhs.MaxUnderCutPart;
                    }
                    MaxUnderCutStrength = Math.Max(MaxUnderCutStrength, rhs.MaxUnderCutStrength);
                    AreaWithUnderCut = Math.Max(AreaWithUnderCut, rhs.AreaWithUnderCut);

                    // Comparisons with a NaN rhs limit are false, so an unset rhs limit never
                    // replaces a set one, while an unset own limit always takes the rhs value.
                    if (Double.IsNaN(FalseColorBarMinValue) || FalseColorBarMinValue > rhs.FalseColorBarMinValue)
                    {
                        FalseColorBarMinValue = rhs.FalseColorBarMinValue;
                    }
                    if (Double.IsNaN(FalseColorBarMaxValue) || FalseColorBarMaxValue < rhs.FalseColorBarMaxValue)
                    {
                        FalseColorBarMaxValue = rhs.FalseColorBarMaxValue;
                    }
                }
            }

            /// <summary>
            /// False as soon as any tooth with undercut has INT_BlockOut equal to -1; true when
            /// there are no such teeth.
            /// </summary>
            public bool AreUndercutsAllBlockedOut
            {
                get
                {
                    foreach(Tooth t in TeethWithUndercut)
                    {
                        if (t.GetConstructionParam(ConstructionParam.INT_BlockOut, false) == -1)
                        {
                            GC.KeepAlive(this);
                            return false;
                        }
                    }
                    return true;
                }
            }

            /// <summary>
            /// True when either the strength or the area is strictly above its configured
            /// threshold; a value exactly at the threshold does not count.
            /// </summary>
            public bool UndercutsGreaterThanThreshold()
            {
                Trace.WriteLine("MaxUnderCutStrength:" + MaxUnderCutStrength);
                Trace.WriteLine("AreaWithUnderCut:" + AreaWithUnderCut);
                if (MaxUnderCutStrength > Config.ApplicationSettings.VisualizeUndercutsInMergeStep_UndercutStrengthThreshold)
                {
                    GC.KeepAlive(this);
                    return true;
                }
                if (AreaWithUnderCut > Config.ApplicationSettings.VisualizeUndercutsInMergeStep_AreaThreshold)
                {
                    GC.KeepAlive(this);
                    return true;
                }
                return false;
            }
        }

        public static int TextureChannelForUndercutVisualization = 1;

        /// <summary>
        /// Same as the overload below with no alpha channel in the texture.
        /// </summary>
        public static UndercutResult VisualizeUndercutsForTeeth(List<Tooth> teeth, ToothPartTypeCollection partsToVisualize, Vec3 axis, double maxUndercutDistance)
        {
            return VisualizeUndercutsForTeeth(teeth, partsToVisualize, axis, maxUndercutDistance, false);
        }

        /// <summary>
        /// Returns an empty result, with NaN bar limits and zero strength and area, when no part
        /// qualifies for visualization.
        /// </summary>
        public static UndercutResult VisualizeUndercutsForTeeth(List<Tooth> teeth, ToothPartTypeCollection partsToVisualize, Vec3 axis, double maxUndercutDistance, bool createTextureWithAlphaChannel)
        {
            UndercutResult ret = new UndercutResult();

            List<ToothPart> unique = GetUniquePartListForUndercutVisualization(teeth, partsToVisualize);

            if (unique != null && unique.Count > 0)
            {
                
                // NaN asks for default limits, and the default maximum is also used as the
                // distance passed to each part.
                if (Double.IsNaN(maxUndercutDistance))
                {
                    MinMaxDouble minMax = GetDefaultUndercutVisualizationMinMaxParameter(unique);
                    ret.FalseColorBarMinValue = minMax.Min;
                    double defaultMax = minMax.Max;
                    ret.FalseColorBarMaxValue = defaultMax;
                    maxUndercutDistance = defaultMax;
                }
                else
                {
                    // An explicit distance gives a colour bar running from 0 up to that distance.
                    ret.FalseColorBarMinValue = 0.0;
                    ret.FalseColorBarMaxValue = maxUndercutDistance;
                }

                foreach (ToothPart p in unique)
                {
                    UndercutResult result = UndercutVisualization.VisualizeUndercutsForPart(p, axis, maxUndercutDistance, createTextureWithAlphaChannel);
                    ret.BuildMax(result);
                }
            }

            return ret;
        }

        public static void UpdateUndercutDistance(List<Tooth> teeth, ToothPartTypeCollection partsToVisualize, double distance)
        {
            UpdateUndercutDistance(teeth, partsToVisualize, distance, false);
        }

        /// <summary>
        /// Applies a new distance to the parts picked by the same selection rule as
        /// VisualizeUndercutsForTeeth, without computing a new result.
        /// </summary>
        public static void UpdateUndercutDistance(List<Tooth> teeth, ToothPartTypeCollection partsToVisualize, double distance, bool createTextureWithAlphaChannel)
        {
            List<ToothPart> unique = GetUniquePartListForUndercutVisualization(teeth, partsToVisualize);
            foreach (ToothPart p in unique)
            {
                UpdateUndercutDistance(p, distance, createTextureWithAlphaChannel);
            }
        }

        /// <summary>
        /// The types given here run through the same selection rule, so passing the types used for
        /// visualizing clears the same parts.
        /// </summary>
        public static void DisableUndercutVisualizationForTeeth(List<Tooth> teeth, ToothPartTypeCollection partsNotToVisualize)
        {
            List<ToothPart> unique = GetUniquePartListForUndercutVisualization(teeth, partsNotToVisualize);
            foreach (ToothPart p in unique)
            {
                DisableUndercutVisualizationForPart(p);
            }
        }

        /// <summary>
        /// Removes the texture on channel 1 and asks the scene to redraw; a part with no scene only
        /// loses its texture.
        /// </summary>
        public static void DisableUndercutVisualizationForPart(ToothPart p)
        {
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
        /// Gives the colour-bar range from the teeth's construction parameters: the largest tooth
        /// maximum and the smallest tooth minimum, each per-tooth maximum capped by a default that
        /// depends on part type and reconstruction.
        /// </summary>
        public static MinMaxDouble GetDefaultUndercutVisualizationMinMaxParameter(List<ToothPart> parts)
        {
            double undercutDistanceMaximum = 0.0;
            // Starting values for the running maximum and minimum; any tooth seen replaces the
            // minimum when its own minimum is smaller.
            double undercutDistanceMinimum = 100.0;
            if (parts != null && parts.Count > 0)
            {
                foreach(ToothPart part in parts)
                {
                    foreach (Tooth t in part.Teeth)
                    {
                        double minimum = t.GetConstructionParam(ConstructionParam.FLOAT_UndercutDistanceMinimum, false);
                        double maximum = t.GetConstructionParam(ConstructionParam.FLOAT_UndercutDistanceMaximum, false);
                        
                        double defaultMaximum = Config.ApplicationSettings.UndercutDistanceMaximumDefault;
                        // Screw-channel parts, and crown-type parts of secondary telescopes, may
                        // get a lower default cap, used only when that setting is a positive
                        // number.
                        if (part.PartType == ToothPartType.PART_CTSC_SCREW_CHANNEL || part.PartType == ToothPartType.PART_CTSS_SCREW_CHANNEL)
                        {
                            if (!double.IsNaN(Config.ApplicationSettings.UndercutDistanceMaximumDefaultForManualDefinedScrewChannel) && Config.ApplicationSettings.UndercutDistanceMaximumDefaultForManualDefinedScrewChannel > 0.0)
                            {
                                defaultMaximum = Math.Min(Config.ApplicationSettings.UndercutDistanceMaximumDefaultForManualDefinedScrewChannel, defaultMaximum);
                            }
                        }
                        else if ((part.PartType == ToothPartType.PART_CTTS || part.PartType == ToothPartType.PART_CTCOMPLETE) && (t.ReconstructionType == ReconstructionType.SkeletalSecondaryTelescope && !double.IsNaN(Config.ApplicationSettings.UndercutDistanceMaximumDefaultForSecondaryTelescope) && Config.ApplicationSettings.UndercutDistanceMaximumDefaultForSecondaryTelescope > 0.0))
                        {
                            defaultMaximum = Math.Min(Config.ApplicationSettings.UndercutDistanceMaximumDefaultForSecondaryTelescope, defaultMaximum);
                        }
                        // A tooth maximum that is missing or above the cap becomes the cap; with a
                        // cap of 0.5, maxima of NaN and 0.3 give 0.5 and 0.3, so the result
                        // maximum is 0.5.
                        if ((double.IsNaN(maximum) || defaultMaximum < maximum))
                        {
                            maximum = defaultMaximum;
                        }
                        // A missing minimum counts as 0, so any tooth without a minimum pulls the
                        // result minimum down to 0.
                        if (double.IsNaN(minimum))
                        {
                            minimum = 0.0;
                        }
                        undercutDistanceMaximum = Math.Max(maximum, undercutDistanceMaximum);
                        undercutDistanceMinimum = Math.Min(minimum, undercutDistanceMinimum);
                    }
                }

                // With no teeth, or when every maximum is 0 or less, the fallback range from 0 to
                // the application default is returned.
                if (undercutDistanceMaximum > 0.0)
                {
                    return new MinMaxDouble(undercutDistanceMinimum, undercutDistanceMaximum);
                }
            }

            return new MinMaxDouble(0.0, Config.ApplicationSettings.UndercutDistanceMaximumDefault);
        }

        /// <summary>
        /// Rebuilds the PART_PREPARATION_MARGIN line of a tooth from the border of its restoration
        /// or preset part; a thickness outside the open range from 0 to Single.MaxValue removes the
        /// line without drawing a new one.
        /// </summary>
        public static void SetPreparationMarginVisualization(Tooth t, double lineThickness)
        {
            if (t != null)
            {
                ToothPart marginSourcePart;
                // Source priority: complete part, then crown, then preset, then deep-margin
                // preset, which may be null.
                ToothPart candidatePart = t[ToothPartType.PART_CTCOMPLETE];
                if (candidatePart != null)
                {
                    marginSourcePart = candidatePart;
                }
                else
                {
                    candidatePart = t[ToothPartType.PART_CTCROWN];
                    if (candidatePart != null)
                    {
                        marginSourcePart = candidatePart;
                    }
                    else
                    {
                        candidatePart = t[ToothPartType.PART_PRESET];
                        if (candidatePart != null)
                        {
                            marginSourcePart = candidatePart;
                        }
                        else
                        {
                            marginSourcePart = t[ToothPartType.PART_PRESET_DEEP_MARGIN];
                        }
                    }
                }

                bool drawPreparationMargin = (lineThickness > 0.0 && lineThickness < Single.MaxValue);

                MeshWay longestBoundary = null;
                if (marginSourcePart != null && marginSourcePart.TriangleCount != 0)
                {
                    if (drawPreparationMargin)
                    {
                        longestBoundary = MeshWay.GetLongestBoundary(marginSourcePart, FeatureLabel.MESH_VERTEXLABEL_NONE, FeatureLabel.MESH_EDGELABEL_BORDER, true);
                        // A boundary of three points or fewer is not drawn as a margin line.
                        if (longestBoundary == null || longestBoundary.Count <= 3)
                        {
                            drawPreparationMargin = false;
                        }
                    }
                }
                else
                {
                    drawPreparationMargin = false;
                }

                // Any existing margin part is removed and disposed before anything is drawn, so
                // the tooth never holds two margin parts and a call that draws nothing still
                // clears the old one.
                ToothPart partToReplace = t[ToothPartType.PART_PREPARATION_MARGIN];
                if (partToReplace != null)
                {
                    t.RemovePart(partToReplace);
                    partToReplace.Dispose();
                }
                if (drawPreparationMargin)
                {
                    MeshCurveObjectDotNet curve = new MeshCurveObjectDotNet(marginSourcePart, longestBoundary);
                    ToothPart marginPart = new ToothPart(marginSourcePart.Scene);
                    marginPart.PartType = ToothPartType.PART_PREPARATION_MARGIN;
                    marginPart.SetObject3D(curve);
                    // The margin part is derived from the source mesh on each call and is kept out
                    // of serialization.
                    marginPart.SerializationDisabled = true;
                    marginPart.SetColorAndOpacityByType();
                    marginPart.IsAddedToViewer = true;
                    marginPart.LineThickness = lineThickness;
                    marginPart.Lighting = false;
                    t.AddPart(marginPart);
                    if (curve != null) curve.Dispose();
                }
            }
        }

      

        /// <summary>
        /// Picks at most one part per tooth from the requested types, skipping missing teeth, teeth
        /// without reconstruction and pontics, and lists each part once even when several teeth
        /// share it.
        /// </summary>
        private static List<ToothPart> GetUniquePartListForUndercutVisualization(List<Tooth> teeth, ToothPartTypeCollection types)
        {
            List<ToothPart> ret = new List<ToothPart>();
            foreach (Tooth t in teeth)
            {
                // The type set is copied for every tooth so that removing inlay types for one
                // tooth does not affect the next.
                ToothPartTypeCollection thisTypes = new ToothPartTypeCollection(types);
                if (ReconstructionTypeCollection.TeethMissingOrWithoutReconstruction.Contains(t.ReconstructionType) == false
                    && ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType) == false)
                {
                    // Teeth with a complete, crown or CTTC part never use an inlay part for
                    // undercut display.
                    if (t[ToothPartType.PART_CTCOMPLETE] != null || t[ToothPartType.PART_CTCROWN] != null || t[ToothPartType.PART_CTTC] != null)
                    {
                        thisTypes.Remove(ToothPartType.PART_CTINLAY);
                        thisTypes.Remove(ToothPartType.PART_CTINLAY_ORTHO);
                    }
                    List<ToothPart> parts = t.GetPartsOfTypes(thisTypes);
                    if (parts.Count > 0)
                    {
                        // Only the first part returned for the remaining types is taken.
                        ToothPart part = parts[0];
                        if (ret.Contains(part) == false)
                        {
                            ret.Add(part);
                        }
                    }
                }
            }
            return ret;
        }
    }
}
