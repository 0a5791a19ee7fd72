using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    /// <summary>
    /// The members of the freeform step that its files call and none declares: the settings it
    /// takes at preparation, the teeth it adds, the premill constraint, the gingiva thickness
    /// colouring and the temporary feature labels.
    /// </summary>
    public partial class FreeformProcessor
    {
        /// <summary>
        /// Hands the parts whose temporary feature labels follow their surface types to the
        /// listeners (the given parts, else the parts this step modifies on its teeth), and notes
        /// that this was done.
        /// </summary>
        public void UpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequired(List<ToothPart> restrictToThisToothPartListOrNullptrForPrepareActionOrAll)
        {
            List<ToothPart> parts = restrictToThisToothPartListOrNullptrForPrepareActionOrAll
                ?? ApplicableTeeth.Select(GetPartToModify).Where(p => p != null).Distinct().ToList();
            OnUpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequired?.Invoke(parts);
            m_UpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequiredDoneOnce = true;
        }

        /// <summary>The settings the step keeps while it runs: attachments are held when bar attachments are allowed.</summary>
        private void _UpdateApplicationSettings()
        {
            m_HoldAttachmentsFeatureLabel = AllowBarAttachments ? HoldAttachmentsFeatureLabelDefault : 0;
        }

        /// <summary>
        /// Adds the teeth that share a part this step modifies (the members of a bridge) and are
        /// not applicable yet; when asked, only those that are applicable themselves.
        /// </summary>
        private void AddPossiblyApplicableToothForModifiedParts(bool onlyApplicableTeeth)
        {
            foreach (Tooth t in ApplicableTeeth.ToList())
            {
                ToothPart part = GetPartToModify(t);
                if (part == null)
                    continue;
                foreach (Tooth other in part.Teeth)
                {
                    if (ApplicableTeeth.Contains(other))
                        continue;
                    int priority = 0;
                    if (!onlyApplicableTeeth || IsApplicableTooth(other, ApplicableTeeth, ref priority) == true)
                        ApplicableTeeth.Add(other);
                }
            }
        }

        /// <summary>Whether every tooth of each modified part (among the given teeth) modifies that same part.</summary>
        protected bool GetPartToModifyIsConsistentForEachToothOfTheToothPart(List<Tooth> teeth)
        {
            foreach (Tooth t in teeth)
            {
                ToothPart part = GetPartToModify(t);
                if (part == null)
                    continue;
                foreach (Tooth other in part.Teeth)
                {
                    if (teeth.Contains(other) && !ReferenceEquals(GetPartToModify(other), part))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Whether a prosthetic tooth may be freeformed (approximally, occlusally or either when
        /// null; the parts hold no surface-wise limits here): not when the settings forbid it always
        /// or once the jaw has a monoblock, nor when the part itself may not be freeformed.
        /// </summary>
        public static bool IsProstheticToothFreeformable(ToothPart pm, bool? approx_or_occlusal)
        {
            if (pm == null || Config.ApplicationSettings.TotalProsthesisProstheticToothFreeformAlwaysForbidden)
                return false;
            if (Config.ApplicationSettings.TotalProsthesisProstheticToothFreeformAlwaysForbiddenWhenProstheticMonoblockIsPresent
                && pm.Jaw != null && pm.Jaw.AllParts.Any(p => p.PartType.ToString().IndexOf("Monoblock", StringComparison.OrdinalIgnoreCase) >= 0))
                return false;
            return pm.FreeformingAllowed;
        }

        /// <summary>
        /// Keeps a premilled abutment inside its blank: the part's vertices that lie outside the
        /// premill's maximal shape go onto it (with simulationOnly nothing moves and Error says that
        /// some lie outside). NotApplicable for a tooth without a premill and its maximal shape;
        /// merging, saving and adapting get the same constraint.
        /// </summary>
        public static unsafe RetVal ApplyConstraintsForPremanufacturedTooth(Tooth t, ToothPart partToModify, bool simulationOnly, bool forMergingOrSavingPartNow, bool forAdapt)
        {
            ToothPart maxShape = t?[ToothPartType.PremillMaxShape];
            DentalBase.IMesh* mesh = partToModify?.GetMesh();
            if (t?.ImplantConfig == null || !t.ImplantConfig.SelectedContainsPremill || maxShape?.GetMesh() == null || mesh == null)
                return RetVal.NotApplicable;
            Vec3[] shape = maxShape.GetVerticesInWorld();
            Vec3[] world = partToModify.GetVerticesInWorld();
            Matrix4 toLocal = partToModify.MatrixToWorld.Inverse();
            bool outside = false;
            for (int i = 0; i < world.Length; i++)
            {
                if (!HelperOnTheFlyFreeformingNative.HelperOnTheFlyNative.NearestOnMesh(world[i], shape, maxShape.GetMesh(), out Vec3 nearest, out Vec3 normal, out double distance) || distance <= 0)
                    continue;
                outside = true;
                if (!simulationOnly)
                    mesh->SetVertex(i, toLocal.Mult(nearest));
            }
            return outside && simulationOnly ? RetVal.Error : RetVal.Ok;
        }

        /// <summary>
        /// Sets up the colouring of the gingiva parts this step modifies by their distance to the
        /// jaw's scan: anew when asked (or when there is none), else the colours are worked out
        /// again. The thresholds run from 0 to the largest distance. False when there is nothing to
        /// colour.
        /// </summary>
        protected unsafe bool GingivaVisualizeThicknessInitialize(bool enabled, bool recreate)
        {
            if (m_FreeformGingivaThicknessVisualization != null && !recreate)
            {
                m_FreeformGingivaThicknessVisualization.Update();
                return true;
            }
            m_FreeformGingivaThicknessVisualization?.Dispose();
            m_FreeformGingivaThicknessVisualization = null;
            var pairs = new List<Tuple<ViewerObject, ViewerObject>>();
            var bases = new List<ToothPart>();
            foreach (Tooth t in ApplicableTeeth)
            {
                ToothPart gingiva = GetPartToModify(t);
                if (gingiva == null || (gingiva.PartType != ToothPartType.Gingiva && gingiva.PartType != ToothPartType.GingivaPreferred) || pairs.Exists(p => p.Item1 == gingiva))
                    continue;
                ToothPart scan = t.Jaw?.AllPartsOfType(ToothPartTypeCollection.ScanDataOfJaw, t.IsUpper).FirstOrDefault();
                if (scan == null)
                    continue;
                pairs.Add(Tuple.Create<ViewerObject, ViewerObject>(gingiva, scan));
                if (!bases.Contains(scan))
                    bases.Add(scan);
            }
            m_GingivaThicknessVisualizationBases = bases;
            if (pairs.Count == 0)
                return false;
            double largest = 0;
            foreach (var pair in pairs)
            {
                Vec3[] target = pair.Item2.GetVerticesInWorld();
                foreach (Vec3 p in pair.Item1.GetVerticesInWorld())
                {
                    if (HelperOnTheFlyFreeformingNative.HelperOnTheFlyNative.NearestOnMesh(p, target, pair.Item2.GetMesh(), out Vec3 nearest, out Vec3 normal, out double distance))
                        largest = Math.Max(largest, Math.Abs(distance));
                }
            }
            m_GingivaThicknessVisualizationThresholdLimits = new MinMaxDouble(0, largest);
            m_GingivaThicknessVisualizationThresholdDefaults = new MinMaxDouble(0, largest);
            m_FreeformGingivaThicknessVisualization = new FreeformDistanceVisualizationTexture(GetScene()?.Viewer, pairs, 0, largest, 0, false);
            m_FreeformGingivaThicknessVisualization.EnableVisualization = enabled;
            return true;
        }
    }
}
