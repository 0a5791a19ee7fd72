/*
 * Decides which teeth a surgical guide design processor may run on, and exposes the jaw-role
 * settings that subclasses specialise. GetApplicableTeeth first passes a license dongle check. It
 * then rejects the whole request unless the jaw has implant planning and guide data and its guide
 * design information matches this processor's static/moving, single/dual-jaw and stackable roles.
 * Only then does it split the teeth by upper and lower jaw, rank each side through the base class
 * and pick one side, which RunOnLowerJaw can force; that setter also flushes the applicable-teeth
 * cache. Subclasses supply the result part type and the guide design information for a jaw, while
 * the role properties derived from UsedForJawInDualJawCase steer both the filtering and the
 * base-mesh lookups.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DentalData;
using static DentalData.Config;
using static DentalData.SurgicalGuideData;
using DentalHelperLib;
using System.Windows;

namespace DentalProcessors
{
    public abstract partial class GuideDesignProcessorBase : ImplantPlanningProcessorBase
    {
        /// <summary>
        /// Forced jaw choice read by GetApplicableTeeth: null leaves the choice to the priority
        /// rules, true picks the lower jaw and false the upper. It is written through RunOnLowerJaw
        /// so that the cache is flushed.
        /// </summary>
        protected bool? m_RunOnLowerJaw = null;

        /// <summary>
        /// Part type this processor produces. A tooth that already holds it gets no priority boost
        /// in GetApplicableTeeth, and the value also keys EquivalentPartTypesFromOtherGuideTypes
        /// and IsUsedForFixationGuideDesign.
        /// </summary>
        public abstract ToothPartType GuideDesignResultPartType
        {
            get;
        }

        /// <summary>
        /// Called repeatedly in GetApplicableTeeth with the jaw of the first tried tooth, and by
        /// the GuideDesignInformation property with GetJaw().
        /// </summary>
        public abstract SurgicalGuideDesignInformationManipulator GetGuideDesignInformation(Jaw jaw);

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Every rejection in this method returns a new empty list rather than null, so callers
            // can test Count directly.
            if (ApplicationSettings.ImplantPlanningMode && tryTeeth != null && tryTeeth.Count > 0)
            {
                // State 0 runs the synchronous check once: the state is set to 1 while it runs and
                // to 2 after success. A failed check leaves it at 1, so this call and all later
                // calls return no teeth, while state 2 skips the check.
                if (LicenseModule.DongleCheckState == 0)
                {
                    LicenseModule.DongleCheckState = 1;
                    if (!LicenseModule.DongleActivatorCheckSyncT(34, 0))
                    {
                        LicenseModule.OnDongleCheckFailed();
                        return new List<Tooth>();
                    }
                    LicenseModule.DongleCheckState = 2;
                }
                else if (LicenseModule.DongleCheckState == 1)
                {
                    return new List<Tooth>();
                }
                if (ApplicationSettings.SurgicalGuideSupportedForceAlwaysDisabled)
                    return new List<Tooth>();
                // Every tried tooth must belong to a jaw with implant planning and surgical guide
                // data, and a single tooth lacking them rejects the whole set; the checks after
                // this use only the first tooth's jaw.
                foreach (Tooth t in tryTeeth)
                {
                    if (t.Jaw == null || t.Jaw.ImplantPlanningData == null || t.Jaw.SurgicalGuideData == null)
                        return new List<Tooth>();
                }
                Jaw jaw = tryTeeth[0].Jaw;
                if (!GetGuideDesignInformation(jaw).IsBaseMeshDefined)
                    return new List<Tooth>();
                if (!jaw.ImplantPlanningData.HasEnoughRegistrationInformationToStartSurgicalGuideWorkflow)
                    return new List<Tooth>();
                // A single-jaw processor counts as static, so it needs static-jaw design data with
                // a supported workflow; a dual-jaw processor checks only its own side.
                if (IsUsedForStaticJaw && !GetGuideDesignInformation(jaw).ExistsForStaticJaw())
                    return new List<Tooth>();
                if (IsUsedForMovingJaw && !GetGuideDesignInformation(jaw).ExistsForMovingJaw())
                    return new List<Tooth>();
                if (IsUsedForStaticJaw && GetGuideDesignInformation(jaw).GetGuideDesignModeForStaticJaw() == SurgicalGuideWorkflows.UnsupportedWorkflow)
                    return new List<Tooth>();
                if (IsUsedForMovingJaw && GetGuideDesignInformation(jaw).GetGuideDesignModeForMovingJaw() == SurgicalGuideWorkflows.UnsupportedWorkflow)
                    return new List<Tooth>();
                // Single-jaw processors refuse an upper-and-lower planning selection and dual-jaw
                // processors require it, so for a given jaw only one of the two kinds can pass.
                if (IsUsedForSingleJawPlanning && jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.UpperAndLowerJaw)
                    return new List<Tooth>();
                if (IsUsedForDualJawPlanning && jaw.ImplantPlanningData.SelectedJawForPlanning != JawType.UpperAndLowerJaw)
                    return new List<Tooth>();
                // Each jaw set to define a gingiva contact surface must already have that surface
                // extracted from its guide design base part.
                foreach (JawType jawType in GetGuideDesignInformation(jaw).GetJawTypes())
                {
                    SurgicalGuideDesignInformation info = GetGuideDesignInformation(jaw).GetForJaw(jawType);
                    if (info.DefineGingivaContactSurface && info.GetExtractedGingivaSurfaceFromGuideDesignBasePartIfExisting() == null)
                        return new List<Tooth>();
                }
                // Outside bone reduction design, the processor's stackable flag must equal the
                // stackable setting of the guide it serves. For example, a non-stackable static
                // processor is rejected when the static guide enables stackable design; missing
                // information counts as not stackable.
                if (!IsUsedForBoneReductionGuideDesign)
                {
                    SurgicalGuideDesignInformation infoStatic = GetGuideDesignInformation(jaw).GetForStaticJaw();
                    SurgicalGuideDesignInformation infoMoving = GetGuideDesignInformation(jaw).GetForMovingJaw();
                    bool isStackableGuideConfiguredForLowerSurgicalGuide = infoStatic != null && infoStatic.EnableStackableGuideDesign;
                    bool isStackableGuideConfiguredForUpperSurgicalGuide = infoMoving != null && infoMoving.EnableStackableGuideDesign;
                    if (IsUsedForStaticJaw && IsUsedForStackableGuideDesign != isStackableGuideConfiguredForLowerSurgicalGuide)
                        return new List<Tooth>();
                    if (IsUsedForMovingJaw && IsUsedForStackableGuideDesign != isStackableGuideConfiguredForUpperSurgicalGuide)
                        return new List<Tooth>();
                }
                List<Tooth> upperTeeth = new List<Tooth>();
                List<Tooth> lowerTeeth = new List<Tooth>();
                // Teeth flagged as neither upper nor lower are dropped here.
                foreach (Tooth x in tryTeeth)
                {
                    if (x.IsUpper != null && (bool)x.IsUpper)
                    {
                        upperTeeth.Add(x);
                    }
                    else if (x.IsLower != null && (bool)x.IsLower)
                    {
                        lowerTeeth.Add(x);
                    }
                }
                // Each side is ranked by the base class with its own copy of the incoming
                // priority, so one side's result cannot affect the other before the choice is
                // made.
                int tmpPriorityUpper = priority;
                int tmpPriorityLower = priority;
                List<Tooth> upperTeethProcessed = base.GetApplicableTeeth(upperTeeth, ref tmpPriorityUpper);
                List<Tooth> lowerTeethProcessed = base.GetApplicableTeeth(lowerTeeth, ref tmpPriorityLower);
                bool existsLowerTeeth = lowerTeethProcessed.Count > 0;
                bool existsUpperTeeth = upperTeethProcessed.Count > 0;
                bool hasHighPriorityLower = (tmpPriorityLower == HighPriority);
                bool hasHighPriorityUpper = (tmpPriorityUpper == HighPriority);
                // When the base class gave neither side high priority, a side whose first
                // applicable tooth has no result part yet is promoted to high priority, which
                // favours a jaw whose guide has not been generated.
                if (!hasHighPriorityUpper && !hasHighPriorityLower)
                {
                    if (existsUpperTeeth)
                    {
                        Tooth firstTooth = upperTeethProcessed[0];
                        if (firstTooth != null && firstTooth[GuideDesignResultPartType] == null)
                        {
                            hasHighPriorityUpper = true;
                            tmpPriorityUpper = HighPriority;
                        }
                    }
                    if (existsLowerTeeth)
                    {
                        Tooth firstTooth = lowerTeethProcessed[0];
                        if (firstTooth != null && firstTooth[GuideDesignResultPartType] == null)
                        {
                            hasHighPriorityLower = true;
                            tmpPriorityLower = HighPriority;
                        }
                    }
                }
                // Lower is chosen only if it has teeth and either upper has none or only lower is
                // high priority. For example, teeth on both sides with both high, or both not
                // high, gives the upper jaw. A non-null RunOnLowerJaw overrides this, even toward
                // a side without teeth.
                bool useLowerJaw = (existsLowerTeeth && (!existsUpperTeeth || (!hasHighPriorityUpper && hasHighPriorityLower)));
                bool? userSuggestion = RunOnLowerJaw;
                if (userSuggestion != null)
                    useLowerJaw = (bool)m_RunOnLowerJaw;
                // The caller's priority receives the chosen side's value, including any promotion
                // made above.
                var result = useLowerJaw ? tmpPriorityLower : tmpPriorityUpper;
                priority = result;
                if (useLowerJaw)
                {
                    // Any tooth of the chosen jaw with a gingiva surface but no gingiva contact
                    // surface blocks the processor; every tooth of the jaw is checked, not only
                    // the processed ones.
                    foreach (Tooth tooth in jaw.LowerTeeth)
                    {
                        if (tooth[ToothPartType.GingivaSurface] != null &&
                            tooth[ToothPartType.GingivaContactSurface] == null)
                        {
                            return new List<Tooth>();
                        }
                    }
                    return lowerTeethProcessed;
                }
                else
                {
                    foreach (Tooth tooth in jaw.UpperTeeth)
                    {
                        if (tooth[ToothPartType.GingivaSurface] != null &&
                            tooth[ToothPartType.GingivaContactSurface] == null)
                        {
                            return new List<Tooth>();
                        }
                    }
                    return upperTeethProcessed;
                }

            }
            else
                return new List<Tooth>();
        }

        /// <summary>
        /// Determines whether a tooth part type is applicable to processors implementing this base class.
        /// </summary>
        /// <param name="t">The tooth which is tested</param>
        /// <param name="tryTeeth">A list of teeth which were found by corresponding processors previously. If a tooth in this list fits this interface then its priority can be set.</param>
        /// <param name="toothPriority">An out reference. The priority of a tooth can be set if the parameter tryTeeth is meaningful. </param>
        /// <returns>true if the tooth meets the needs for this processor, false if the tooth is not applicable. null if the tooth is not applicable but a critical error is found within this processor or the system so that the generation chain had to be stopped to prevent data corruption.</returns>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // Only a null or true result from the base class is refined further, and a false
            // result from the base stays false.
            bool? result = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
            if (result == null || (bool)result)
            {
                // For a dual-jaw processor, teeth on the other side are excluded, while
                // JawType.None lets teeth from both sides through.
                if (t.Jaw != null && t.Jaw.ImplantPlanningData != null && t.Jaw.SurgicalGuideData != null &&
                    (UsedForJawInDualJawCase != JawType.LowerJaw || t.IsLower == true) && (UsedForJawInDualJawCase != JawType.UpperJaw || t.IsUpper == true)
                    )
                {
                    // This override never returns true: null means the guide design information
                    // accepted the tooth, and every other path yields false.
                    if (t.Jaw.SurgicalGuideData.SurgicalGuideDesignInformation.IsApplicableTooth(t))
                    {
                        return null;
                    }
                }
            }
            return false;
        }

        //Force execution on given jaw
        public bool? RunOnLowerJaw
        {
            get
            {
                return m_RunOnLowerJaw;
            }
            set
            {
                m_RunOnLowerJaw = value;
                // Changing the forced jaw changes what GetApplicableTeeth returns, so cached
                // applicable teeth are dropped unless caching is disabled.
                if (!DisableApplicableTeethCaching)
                    ApplicableTeethFlushCache();
            }
        }

        public SurgicalGuideDesignInformationManipulator GuideDesignInformation
        {
            get
            {
                // Resolved for the current jaw on each access; nothing is stored.
                return GetGuideDesignInformation(GetJaw());
            }
        }

        public ToothPartTypeCollection EquivalentPartTypesFromOtherGuideTypes
        {
            get
            {
                // Maps the result part type to the base part types that other guide kinds produce:
                // splint base, fixation bottom and static guide base form one group, and upper
                // splint base and fixation top form another. Any other type breaks into an
                // attached debugger and yields an empty collection.
                switch (GuideDesignResultPartType)
                {
                    case ToothPartType.SplintBase:
                        return new ToothPartTypeCollection(ToothPartType.FixationGuideBaseBottom, ToothPartType.StaticGuideBase);
                    case ToothPartType.UpperFixationGuideSplintBase:
                        return new ToothPartTypeCollection(ToothPartType.FixationGuideBaseTop);
                    case ToothPartType.FixationGuideBaseBottom:
                        return new ToothPartTypeCollection(ToothPartType.SplintBase, ToothPartType.StaticGuideBase);
                    case ToothPartType.FixationGuideBaseTop:
                        return new ToothPartTypeCollection(ToothPartType.UpperFixationGuideSplintBase);
                    case ToothPartType.StaticGuideBase:
                        return new ToothPartTypeCollection(ToothPartType.SplintBase, ToothPartType.FixationGuideBaseBottom);
                    default:
                        if (Debugger.IsAttached)
                            Debugger.Break();
                        return new ToothPartTypeCollection();
                }
            }
        }

        public bool IsUsedForFixationGuideDesign
        {
            get
            {
                return ToothPartTypeCollection.FixationGuideTopBottom.Contains(GuideDesignResultPartType);
            }
        }

        public virtual bool IsUsedForStackableGuideDesign
        {
            get
            {
                return false; //should be overwritten in subclasses
            }
        }

        public virtual bool IsUsedForBoneReductionGuideDesign
        {
            get
            {
                return false; //should be overwritten in subclasses
            }
        }

        public override bool DicomObjectRequiredForProcessor
        {
            get
            {
                return false;
            }
        }
        
        /// <summary>
        /// JawType.None marks a single-jaw processor, and LowerJaw or UpperJaw names the side
        /// served in dual-jaw planning; the four role properties below derive from this value.
        /// </summary>
        public virtual JawType UsedForJawInDualJawCase
        {
            get
            {
                return JawType.None;
            }
        }

        public bool IsUsedForSingleJawPlanning
        {
            get
            {
                return UsedForJawInDualJawCase == JawType.None;
            }
        }

        public bool IsUsedForDualJawPlanning
        {
            get
            {
                return UsedForJawInDualJawCase != JawType.None;
            }
        }

        public bool IsUsedForStaticJaw
        {
            get
            {
                // Single-jaw planning counts as the static jaw, so None or LowerJaw makes this
                // true and UpperJaw makes IsUsedForMovingJaw true instead; any other value makes
                // both false.
                return IsUsedForSingleJawPlanning || UsedForJawInDualJawCase == JawType.LowerJaw;
            }
        }

        public bool IsUsedForMovingJaw
        {
            get
            {
                return UsedForJawInDualJawCase == JawType.UpperJaw;
            }
        }
        
        public GuideTypes GetGuideTypeForStaticJaw(Jaw jaw)
        {
            // A null jaw yields GuideTypeNotSupported; otherwise the selected guide type comes
            // from the static jaw's design information.
            if (jaw == null)
                return GuideTypes.GuideTypeNotSupported;
            return GetGuideDesignInformation(jaw).GetForStaticJaw().SelectedGuideType;
        }

        public GuideTypes GetGuideTypeForMovingJaw(Jaw jaw)
        {
            if (jaw == null)
                return GuideTypes.GuideTypeNotSupported;
            return GetGuideDesignInformation(jaw).GetForMovingJaw().SelectedGuideType;
        }
        
        //IsUsedForStaticJaw or IsUsedForMovingJaw must be checked to make the result of this method meaningful
        public bool GetIsBoneReductionRequested(Jaw jaw)
        {
            if (jaw == null)
                return false;
            ToothPart fullBase;
            // A processor not used for the static jaw falls through to the moving jaw's base mesh.
            if (IsUsedForStaticJaw)
            {
                fullBase = GetGuideDesignInformation(jaw).GetBaseMeshForStaticJaw();
            }
            else
            {
                fullBase = GetGuideDesignInformation(jaw).GetBaseMeshForMovingJaw();
            }
            // Bone reduction counts as requested only when that base mesh exists and is a
            // reduction base.
            return fullBase != null && fullBase.PartType == ToothPartType.ReductionBase;
        }
    }
}
