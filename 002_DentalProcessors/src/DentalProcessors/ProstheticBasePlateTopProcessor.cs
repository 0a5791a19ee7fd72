/*
 * Top stage of the prosthetic base plate, built on ProstheticBaseProcessor. It needs the
 * ProstheticBasePlateBottomTmp part as input and reports the top, bottom, adapted and merged plate
 * parts as modified. The part type getters and GetBottomProcessorType name the plate types and the
 * bottom processor for each role, and DerivedProcessorConstructionParamDictionary maps its plate
 * parameters to ProstheticBase ones. Use is gated by the module 9 check, cached in Module1.yxf and
 * Module1.yxe, and by the bite template check.
 */
using System;
using System.Collections.Generic;
using DentalData;
using DentalHelperLib;
using DentalBaseDotNet;
using System.Windows.Forms;

namespace DentalProcessors
{
    public class ProstheticBasePlateTopProcessor
        : ProstheticBaseProcessor
    {
        private Dictionary<ConstructionParam, ConstructionParam> m_ParametersConvertedToBaseParameters = null;

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ProstheticBasePlateBottomTmp);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // The input bottom part is listed as modified too, next to the top part and the two
            // types from GetMergedToothPartTypes.
            return new ToothPartTypeCollection(ToothPartType.ProstheticBasePlateTopTmp, ToothPartType.ProstheticBasePlateBottomTmp, ToothPartType.ProstheticBasePlateAdaptedTmp, ToothPartType.ProstheticBasePlateTmp);
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ProstheticBasePlateBottomTmp);
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Module1.yxf is a three-state cache: 0 not checked, 1 failed, 2 passed. It is set to
            // 1 before the check, so a failure sticks and later calls return All at once.
            if (Module1.yxf == 0)
            {
                Module1.yxf = 1;
                if (!Module1.DongleActivatorCheckSyncT(9, 0))
                {
                    Module1.auog();
                    ToothPartTypeCollection result = ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return result;
                }
                Module1.yxf = 2;
            }
            else if (Module1.yxf == 1)
            {
                ToothPartTypeCollection result = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return result;
            }

            // When allowed, only the merged ProstheticBasePlateTmp part is forbidden.
            ToothPartTypeCollection result1 = new ToothPartTypeCollection(ToothPartType.ProstheticBasePlateTmp);
            GC.KeepAlive(this);
            return result1;
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.ProstheticBasePlate);
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection
            (
                ConstructionParam.ProstheticBasePlateTopThicknessForDoubleStructure,
                ConstructionParam.ProstheticBasePlateTopBaseWidth,
                ConstructionParam.ProstheticBasePlateTopBaseHeight
            );
        }

        public override ToothPartType GetBottomToothPartType()
        {
            return ToothPartType.ProstheticBasePlateBottomTmp;
        }

        public override ToothPartType GetTopToothPartType()
        {
            return ToothPartType.ProstheticBasePlateTopTmp;
        }

        public override ToothPartTypeCollection GetMergedToothPartTypes()
        {
            ToothPartTypeCollection result = new ToothPartTypeCollection(ToothPartType.ProstheticBasePlateTmp, ToothPartType.ProstheticBasePlateAdaptedTmp);
            GC.KeepAlive(this);
            return result;
        }

        public override Type GetBottomProcessorType()
        {
            Type result = typeof(DentalProcessors.ProstheticBasePlateBottomProcessor);
            GC.KeepAlive(this);
            return result;
        }

        public override IReadOnlyDictionary<ConstructionParam, ConstructionParam> DerivedProcessorConstructionParamDictionary
        {
            get
            {
                // Unlike the bottom processor, only the modified parameters are mapped, with a
                // single prefix rule from ProstheticBasePlate to ProstheticBase; the map is built
                // on first read and then kept for the instance.
                if (m_ParametersConvertedToBaseParameters == null)
                {
                    string myEntityPrefix = "ProstheticBasePlate";
                    string newEntityPrefix = "ProstheticBase";

                    ConstructionParamCollection modifiedParameters = GetModifiedConstructionParameters();
                    m_ParametersConvertedToBaseParameters = ConstructionParamCollection.GenerateDerivedConstructionParameterDictionaryWithPrefix(
                        modifiedParameters, myEntityPrefix, newEntityPrefix);
                }
                GC.KeepAlive(this);
                return m_ParametersConvertedToBaseParameters;
            }
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            Boolean? valid;

            // Same three-state pattern cached in Module1.yxe; an empty list means no tooth
            // applies.
            if (Module1.yxe == 0)
            {
                Module1.yxe = 1;
                if (!Module1.DongleActivatorCheckSyncT(9, 0))
                {
                    Module1.auog();
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
                Module1.yxe = 2;
            }
            else if (Module1.yxe == 1)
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
    }
}
