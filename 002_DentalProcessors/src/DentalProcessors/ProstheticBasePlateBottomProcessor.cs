/*
 * Bottom stage of the prosthetic base plate, specializing ProstheticBaseBottomProcessor by
 * returning ProstheticBasePlate part types and parameters instead of the ProstheticBase ones.
 * DerivedProcessorConstructionParamDictionary maps these plate parameters to their ProstheticBase
 * counterparts and is built once from the virtual parameter lists. Use is gated by the module 9
 * activator check, cached separately per method in Module1.yxd and Module1.yxc. GetApplicableTeeth
 * also requires an allowed prosthetic bite template before deferring to the base.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using DentalData;
using DentalHelperLib;
using System.Windows.Forms;

namespace DentalProcessors
{
    public class ProstheticBasePlateBottomProcessor
        : ProstheticBaseBottomProcessor
    {
        /// <summary>
        /// Built once per instance on first read, so derived processors get their own map.
        /// </summary>
        private Dictionary<ConstructionParam, ConstructionParam> m_ParametersConvertedToBaseParameters = null;

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.ProstheticBasePlate);
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection
            (
                ConstructionParam.ProstheticBasePlateBottomThicknessForDoubleStructure,
                ConstructionParam.ProstheticBasePlateBottomMaxThickness,
                ConstructionParam.ProstheticBasePlateBottomMinThickness,
                ConstructionParam.ProstheticBasePlateBottomLingualStrength,
                ConstructionParam.ProstheticBasePlateBottomVestibularStrength,
                ConstructionParam.ProstheticBasePlateBottomParallelToOppositeJawOffset,
                ConstructionParam.ProstheticBasePlateBottomBaseHeight,
                ConstructionParam.ProstheticBasePlateBottomBaseWidth,
                ConstructionParam.ProstheticBasePlateBottomBaseUpperEdgeHeight,
                ConstructionParam.MinimumThickness,
                ConstructionParam.CementGap
            );
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // The second type comes from the virtual GetBottomVisualizationPartType, so a derived
            // override changes this set too.
            ToothPartTypeCollection result = new ToothPartTypeCollection(ToothPartType.ProstheticBasePlateBottomTmp, this.GetBottomVisualizationPartType());
            GC.KeepAlive(this);
            return result;
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Module1.yxd is a three-state cache: 0 not checked, 1 failed, 2 passed. It is set to
            // 1 before the check, so after a failure every later call returns All without checking
            // again.
            if (Module1.yxd == 0)
            {
                Module1.yxd = 1;
                if (!Module1.DongleActivatorCheckSyncT(9, 0))
                {
                    Module1.auog();
                    ToothPartTypeCollection result = ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return result;
                }
                Module1.yxd = 2;
            }
            else if (Module1.yxd == 1)
            {
                ToothPartTypeCollection result = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return result;
            }

            // When allowed, only ProstheticBasePlateTmp is forbidden, the same type that
            // GetBasePartType returns.
            ToothPartTypeCollection result1 = new ToothPartTypeCollection(ToothPartType.ProstheticBasePlateTmp);
            GC.KeepAlive(this);
            return result1;
        }

        public override ToothPartType GetBottomVisualizationPartType()
        {
            return ToothPartType.ProstheticBasePlateBottomWithoutDistanceTmp;
        }

        public override ToothPartType GetBasePartType()
        {
            return ToothPartType.ProstheticBasePlateTmp;
        }

        public override ToothPartType GetAdaptedBasePartType()
        {
            return ToothPartType.ProstheticBasePlateAdaptedTmp;
        }

        public override IReadOnlyDictionary<ConstructionParam, ConstructionParam> DerivedProcessorConstructionParamDictionary
        {
            get
            {
                if (m_ParametersConvertedToBaseParameters == null)
                {
                    // Both parameter lists come from virtual methods, so a derived class that
                    // overrides them gets its own parameters mapped. Two maps are made from the
                    // joined list, one replacing the prefix ProstheticBasePlateBottom with
                    // ProstheticBaseBottom and one replacing ProstheticBasePlate with
                    // ProstheticBase.
                    ConstructionParamCollection modifiedParameters = GetModifiedConstructionParameters();
                    ConstructionParamCollection paramsToPrefixReplace = modifiedParameters.Join(GetUnmodifiedConstructionParameters());
                    Dictionary<ConstructionParam, ConstructionParam> bottomPrefixMap = ConstructionParamCollection.GenerateDerivedConstructionParameterDictionaryWithPrefix(
                        paramsToPrefixReplace, "ProstheticBasePlateBottom", "ProstheticBaseBottom");
                    Dictionary<ConstructionParam, ConstructionParam> basePrefixMap = ConstructionParamCollection.GenerateDerivedConstructionParameterDictionaryWithPrefix(
                        paramsToPrefixReplace, "ProstheticBasePlate", "ProstheticBase");
                    // Union drops pairs that occur in both maps; if one key is left with two
                    // different values, ToDictionary throws.
                    m_ParametersConvertedToBaseParameters = bottomPrefixMap.Union(basePrefixMap).ToDictionary(p => p.Key, p => p.Value);
                }
                GC.KeepAlive(this);
                return m_ParametersConvertedToBaseParameters;
            }
        }
        // wird im Derived-Processor um Parameter für Boden des Unterkiefers erweitert
        protected virtual ConstructionParamCollection GetUnmodifiedConstructionParameters()
        {
            return new ConstructionParamCollection(ConstructionParam.ProstheticBaseBottomLingualHeight, ConstructionParam.ProstheticBaseBottomVestibularHeight);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            Boolean? valid;

            // Same three-state pattern, but cached in Module1.yxc apart from the GetForbiddenParts
            // cache, so each method makes its own first check. An empty list means no tooth
            // applies.
            if (Module1.yxc == 0)
            {
                Module1.yxc = 1;
                if (!Module1.DongleActivatorCheckSyncT(9, 0))
                {
                    Module1.auog();
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
                Module1.yxc = 2;
            }
            else if (Module1.yxc == 1)
            {
                return new List<Tooth>();
            }

            // A null result from the bite template check counts as not allowed.
            valid = ProstheticBiteTemplateChecks.IsProstheticBiteTemplateAndAllowed(tryTeeth, true);
            if (!(valid ?? false))
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }
            return base.GetApplicableTeeth(tryTeeth, ref priority);
        }

        public override string BottomPropertiesTextId
        {
            get
            {
                return "ProstheticBasePlateBottom.BottomProperties";
            }
        }

        public ProstheticBasePlateBottomProcessor()
        {
        }
    }
}
