using System;
using System.Collections.Generic;
using System.Linq;
using DentalBase;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    /// <summary>
    /// The prosthetic base step of a denture, after its bottom step: it puts the top (the gum
    /// side) on the base bottom and merges bottom and top into the base. A derived step (the base
    /// plate top) names its own part types and bottom step, and its own parameters through
    /// DerivedProcessorConstructionParamDictionary.
    /// </summary>
    public class ProstheticBaseProcessor : IProcessor
    {
        public virtual ToothPartType GetBottomToothPartType()
        {
            return ToothPartType.ProstheticBaseBottom;
        }

        public virtual ToothPartType GetTopToothPartType()
        {
            return ToothPartType.ProstheticBaseGum;
        }

        /// <summary>The merged base, first, and the base adapted to the teeth.</summary>
        public virtual ToothPartTypeCollection GetMergedToothPartTypes()
        {
            return new ToothPartTypeCollection(ToothPartType.ProstheticBase, ToothPartType.ProstheticBaseAdapted);
        }

        /// <summary>The step that makes the bottom this step needs.</summary>
        public virtual Type GetBottomProcessorType()
        {
            return typeof(ProstheticBaseBottomProcessor);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(GetBottomToothPartType());
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(GetBottomToothPartType());
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(GetTopToothPartType(), GetBottomToothPartType()).Join(GetMergedToothPartTypes());
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection(ConstructionParam.ProstheticBaseTopThicknessForDoubleStructure, ConstructionParam.ProstheticBaseTopBaseWidth, ConstructionParam.ProstheticBaseTopBaseHeight);
        }

        /// <summary>The tooth's value of the parameter; a parameter that the derived step stands for is read under the derived step's name.</summary>
        public double GetConstructionParam(Tooth t, ConstructionParam param)
        {
            ConstructionParam derived;
            IReadOnlyDictionary<ConstructionParam, ConstructionParam> map = DerivedProcessorConstructionParamDictionary;
            if (map != null && map.TryGetValue(param, out derived))
                param = derived;
            return t.GetConstructionParam(param);
        }

        /// <summary>
        /// For each bottom of the applicable teeth (each once): the top is the bottom moved outward
        /// along its normals by the base height (ProstheticBaseTopBaseHeight, the largest of the
        /// teeth holding the bottom); the base (the first merged type) holds bottom and top in one
        /// mesh. Both go to every tooth that holds the bottom, in place of earlier ones.
        /// </summary>
        public override unsafe void FinalizeAction()
        {
            ToothPartType merged = GetMergedToothPartTypes()[0];
            foreach (ToothPart bottom in ApplicableTeeth.Select(t => t[GetBottomToothPartType()]).Where(p => p != null && p.VertexCount > 0).Distinct().ToList())
            {
                List<Tooth> teeth = bottom.Teeth;
                double height = teeth.Max(t => GetConstructionParam(t, ConstructionParam.ProstheticBaseTopBaseHeight));
                var top = new ToothPart(GetTopToothPartType(), bottom.Scene) { MatrixToWorld = bottom.MatrixToWorld };
                top.SetMesh(MeshVertexNormals.Offset(bottom.GetMesh(), double.IsNaN(height) ? 0.0 : height));
                var prostheticBase = new ToothPart(merged, bottom.Scene) { MatrixToWorld = bottom.MatrixToWorld };
                prostheticBase.CopyIntoMesh(bottom, false, default(DentalBaseDotNet.FeatureLabel), default(DentalBaseDotNet.FeatureLabel));
                prostheticBase.CopyIntoMesh(top, false, default(DentalBaseDotNet.FeatureLabel), default(DentalBaseDotNet.FeatureLabel));
                foreach (Tooth t in teeth)
                {
                    t.RemovePartByType(GetTopToothPartType());
                    t.RemovePartByType(merged);
                    t.AddPart(top);
                    t.AddPart(prostheticBase);
                }
                bottom.Scene?.AddObject(top);
                bottom.Scene?.AddObject(prostheticBase);
            }
        }

        /// <summary>Has the teeth's merged bases shown again with their render effect (the production blank they are placed in shows on them) at the next draw.</summary>
        public static void UpdateRenderEffectProductionBlankVisualization(List<Tooth> teeth)
        {
            ToothPartTypeCollection merged = new ToothPartTypeCollection(ToothPartType.ProstheticBase, ToothPartType.ProstheticBaseAdapted);
            foreach (ToothPart part in teeth.SelectMany(t => t.GetPartsOfTypes(merged)).Distinct())
                part.ReapplyRenderEffectOnNextDraw();
        }
    }
}
