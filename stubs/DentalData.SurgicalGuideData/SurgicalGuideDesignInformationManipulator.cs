// Stand-in for the CAD host's DentalData.SurgicalGuideData.SurgicalGuideDesignInformationManipulator
// (the guide design information of a case, one entry per jaw); not the host's code. In a case that
// plans both jaws the static jaw is the lower one and the moving jaw the upper; a case that plans one
// jaw has only a static jaw, the planned one.
using System.Collections.Generic;
using System.Linq;

namespace DentalData
{
    public partial class SurgicalGuideData
    {
        public class SurgicalGuideDesignInformationManipulator
        {
            private readonly SurgicalGuideData m_Data;

            public SurgicalGuideDesignInformationManipulator(SurgicalGuideData data, Dictionary<JawType, SurgicalGuideDesignInformation> forEachJaw)
            {
                m_Data = data;
                ForEachJaw = forEachJaw;
            }

            public Dictionary<JawType, SurgicalGuideDesignInformation> ForEachJaw { get; }

            public SurgicalGuideDesignInformation GetForJaw(JawType jaw)
            {
                ForEachJaw.TryGetValue(jaw, out SurgicalGuideDesignInformation info);
                return info;
            }

            public void SetForJaw(JawType jaw, SurgicalGuideDesignInformation info)
            {
                ForEachJaw[jaw] = info;
            }

            public void RemoveForJaw(JawType jaw)
            {
                ForEachJaw.Remove(jaw);
            }

            public List<JawType> GetJawTypes()
            {
                return ForEachJaw.Keys.ToList();
            }

            private JawType PlannedJaw => m_Data.Jaw?.ImplantPlanningData?.SelectedJawForPlanning ?? JawType.None;

            public JawType StaticJaw => PlannedJaw == JawType.Upper ? JawType.Upper : JawType.Lower;

            public SurgicalGuideDesignInformation GetForStaticJaw() => GetForJaw(StaticJaw);

            public SurgicalGuideDesignInformation GetForMovingJaw() => PlannedJaw == JawType.Both ? GetForJaw(JawType.Upper) : null;

            public bool ExistsForStaticJaw() => GetForStaticJaw() != null;

            public bool ExistsForMovingJaw() => GetForMovingJaw() != null;

            public SurgicalGuideWorkflows GetGuideDesignModeForStaticJaw() => GetForStaticJaw()?.SurgicalGuideWorkflowMode ?? SurgicalGuideWorkflows.undefined;

            public SurgicalGuideWorkflows GetGuideDesignModeForMovingJaw() => GetForMovingJaw()?.SurgicalGuideWorkflowMode ?? SurgicalGuideWorkflows.undefined;

            /// <summary>Whether a base mesh was chosen for the guide of any jaw.</summary>
            public bool IsBaseMeshDefined => ForEachJaw.Values.Any(info => info?.PartUsedForGuideDesign != null);

            public ToothPart GetBaseMeshForJaw(JawType jaw) => GetForJaw(jaw)?.PartUsedForGuideDesign;

            public ToothPart GetBaseMeshForStaticJaw() => GetForStaticJaw()?.PartUsedForGuideDesign;

            public ToothPart GetBaseMeshForMovingJaw() => GetForMovingJaw()?.PartUsedForGuideDesign;

            /// <summary>The jaws that have guide design information: one jaw, both, or none.</summary>
            public JawType AvailableJaw
            {
                get
                {
                    bool upper = GetForJaw(JawType.Upper) != null, lower = GetForJaw(JawType.Lower) != null;
                    return upper && lower ? JawType.Both : upper ? JawType.Upper : lower ? JawType.Lower : JawType.None;
                }
            }

            /// <summary>Whether a guide is designed for the tooth's jaw.</summary>
            public bool IsApplicableTooth(Tooth t)
            {
                return t?.IsUpper != null && GetForJaw(t.IsUpper == true ? JawType.Upper : JawType.Lower) != null;
            }

            public void ShowHideBaseMeshForSeatedGuide(JawType jaw, bool show)
            {
                ToothPart baseMesh = GetBaseMeshForJaw(jaw);
                if (baseMesh != null)
                    baseMesh.Visible = show;
            }
        }
    }
}
