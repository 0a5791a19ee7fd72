/*
 * Lets a wizard step change the implant type of a single tooth, then brings that tooth's
 * reconstruction type and geometry parts in line with the new type. IsApplicableTooth and
 * GetApplicableTeeth decide which teeth qualify. The CurrentTooth getter picks one of them lazily
 * and at that moment records its implant type and reconstruction type as undo backups.
 * FinalizeAction reads the public m_ fields, writes the new implant type, removes parts that no
 * longer fit and converts the reconstruction type through the static maps, sharing
 * ConvertToothModelForImplantSetup for that step. UndoAction restores from the backups, and the
 * cached tooth has to be cleared before another tooth is handled.
 */
using DentalData;
using static DentalData.Config;
using DH = DentalHelperLib;
using DentalGUIHelper;
using CC = DentalConfig.ConfigBase;

using System;
using System.Windows;
using System.Linq;
using System.Collections.Generic;

namespace DentalProcessors
{
    /// <summary>
    /// Each instance keeps its own state: the resolved tooth plus the implant and reconstruction
    /// backups. The backups are written only while they are still null, so they keep the first
    /// values seen until something else overwrites them.
    /// </summary>
    [ProcessorTypeMightNotExistInOlderVersions]
    public class SelectImplantTypeProcessor : DH.IProcessor
    {
        public SelectImplantTypeProcessor() // Konstruktor
        {
            // The control is named by its full type name as a string, so renaming that class is
            // not caught at compile time.
            ControlTypeName = "DentalProcessorControls.SelectImplantTypeProcessorControl";

            ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable = true;
        }

        // This should definitely be set to NULL before selection / change of the tooth !!!
        Tooth m_CurrentTooth = null;

        /// <summary>
        /// Resolves the tooth on first access and caches it in m_CurrentTooth; later reads return
        /// the cached tooth without searching again. Because IsApplicableTooth returns null for an
        /// applicable tooth, the tests use "!= false" and so accept both null and true. Example:
        /// with ApplicableTeeth [A with priority 0, B with HighPriority], the first pass picks B.
        /// If no tooth has a positive priority, the second pass picks A, the first applicable
        /// tooth.
        /// </summary>
        public Tooth CurrentTooth
        {
            get
            {
                // m_CurrentTooth helps us to access certain information for the tooth like old RecoType & implant type to publish the changes to the tooth after the wizard has been closed...
                if (m_CurrentTooth == null)
                {
                    // Holds the fallback candidate from the second pass, which ignores priority.
                    Tooth tempCurrentTooth = null;

                    foreach (Tooth t in ApplicableTeeth)
                    {
                        int toothPriority = 0;

                        // First pass: only a tooth that reports a positive priority is taken. In
                        // IsApplicableTooth that happens only for the standard crown or pontic
                        // implant types without abutment-marker parts.
                        if ((IsApplicableTooth(t, Teeth, ref toothPriority) != false) && (toothPriority > 0))
                        {
                            m_CurrentTooth = t;

                            break;
                        }
                    }
                    // Second pass, reached when no applicable tooth had a positive priority.
                    if (m_CurrentTooth == null)
                    {
                        foreach (Tooth t in ApplicableTeeth)
                        {
                            int toothPriority = 0;

                            if (IsApplicableTooth(t, Teeth, ref toothPriority) != false)
                            {
                                tempCurrentTooth = t;

                                break;
                            }
                        }

                        if ((m_CurrentTooth == null) && (tempCurrentTooth != null))
                            m_CurrentTooth = tempCurrentTooth;
                    }

                    // The backups are captured only the first time a tooth resolves and only while
                    // they are null. They therefore hold the state from before FinalizeAction
                    // changes anything, which UndoAction relies on.
                    if (m_CurrentTooth != null)
                    {
                        if (m_OldImplantType == null)
                        {
                            m_OldImplantType = m_CurrentTooth.ImplantType;
                        }

                        if (_reconstructionTypeBackup == null)
                        {
                            _reconstructionTypeBackup = m_CurrentTooth.ReconstructionType;
                        }
                    }
                }
                // GC.KeepAlive keeps this instance reachable up to this point; the same call comes
                // before most returns below.
                GC.KeepAlive(this);
                return m_CurrentTooth;
            }
        }

        /// <summary>
        /// The implant type that FinalizeAction applies. NoneForCrOrAbOnlyWithoutImplant skips the
        /// whole implant-type rewrite block but still lets the reconstruction-type steps run.
        /// </summary>
        public ImplantType m_SelectedImplantType;

        /// <summary>
        /// Three-state switch for the conversion after the selection None. Null turns the
        /// conversion off. True turns crowns into pontics through
        /// ReconstructionTypePairsRemoveImplant. False turns pontics into crowns through
        /// ReconstructionTypePonticToCrownChange.
        /// </summary>
        public bool? m_UsePonticForImplantTypeNone;

        /// <summary>
        /// When it holds a value that differs from m_UsePonticForImplantTypeNone, FinalizeAction
        /// runs the pontic or crown conversion even if the old implant type was already None.
        /// </summary>
        public bool? m_UsePonticForImplantTypeNoneDetectedOnLastStart;

        /// <summary>
        /// When true, the crown-to-pontic branch also removes the bottom hole, lateral hole and
        /// screw hole bottom parts.
        /// </summary>
        public bool? m_UsePonticForImplantTypeNoneDeleteBottoms;

        /// <summary>
        /// Implant type from before this step. It is read by IsApplicableTooth and FinalizeAction
        /// and written back by UndoAction.
        /// </summary>
        private ImplantType? m_OldImplantType;

        /// <summary>
        /// Reconstruction type from before this step; UndoAction writes it back when it differs
        /// from the current one.
        /// </summary>
        private ReconstructionType? _reconstructionTypeBackup;

        /// <summary>
        /// Builds a new list on every access, so callers can change it without affecting others. In
        /// IsApplicableTooth, membership lets a tooth with implant type None still qualify.
        /// </summary>
        public static List<ReconstructionType> AlwaysAllowProcessorForTheseReconstructions
        {
            get
            {
                List<ReconstructionType> returnValue = new List<ReconstructionType>();

                returnValue.Add(ReconstructionType.CrownUpperJawPosterior);
                returnValue.Add(ReconstructionType.ReducedCrownAnterior);
                returnValue.Add(ReconstructionType.CrownLowerJawPosterior);
                returnValue.Add(ReconstructionType.CrownLowerJawAnterior);
                returnValue.Add(ReconstructionType.PonticUpperJawPosterior);
                returnValue.Add(ReconstructionType.ReducedPonticAnterior);
                returnValue.Add(ReconstructionType.PonticLowerJawPosterior);
                returnValue.Add(ReconstructionType.JacketCrownUpperJawAnterior);
                returnValue.Add(ReconstructionType.ReducedJacketCrownUpperJawAnterior);
                returnValue.Add(ReconstructionType.JacketPonticUpperJawAnterior);
                returnValue.Add(ReconstructionType.Telescopes);
                returnValue.Add(ReconstructionType.Primaries);
                returnValue.Add(ReconstructionType.Partials);
                returnValue.Add(ReconstructionType.Secondaries);

                // Milling bar is not here because it does not support any implant types because it does not have any occlusal.

                return returnValue;
            }
        }

        /// <summary>
        /// Map of possible reconstruction types to be made if the implant is removed according to the wishes of the customer.
        /// </summary>
        public static Dictionary<ReconstructionType, ReconstructionType> ReconstructionTypePairsRemoveImplant
        {
            // Maps each crown-like type to the pontic used once the implant is removed. Both
            // JacketCrownUpperJawAnterior and ReducedJacketCrownUpperJawAnterior map to
            // JacketPonticUpperJawAnterior, so the reverse direction cannot tell them apart.
            // FinalizeAction handles that with a special case for reduced crowns. Example:
            // CrownLowerJawAnterior becomes PonticLowerJawPosterior.
            get
            {
                // These Reconstruction types are basically only possible if an implant type is present. So we need to loose them if we remove the implant type.

                Dictionary<ReconstructionType, ReconstructionType> retval = new Dictionary<ReconstructionType, ReconstructionType>();
                retval.Add(ReconstructionType.CrownUpperJawPosterior, ReconstructionType.PonticUpperJawPosterior);
                retval.Add(ReconstructionType.CrownLowerJawPosterior, ReconstructionType.PonticLowerJawPosterior);
                retval.Add(ReconstructionType.ReducedCrownAnterior, ReconstructionType.ReducedPonticAnterior);
                retval.Add(ReconstructionType.JacketCrownUpperJawAnterior, ReconstructionType.JacketPonticUpperJawAnterior);
                retval.Add(ReconstructionType.ReducedJacketCrownUpperJawAnterior, ReconstructionType.JacketPonticUpperJawAnterior);
                retval.Add(ReconstructionType.CrownLowerJawAnterior, ReconstructionType.PonticLowerJawPosterior);
                retval.Add(ReconstructionType.AnatomicCrownLowerJaw, ReconstructionType.PonticLowerJawPosterior);
                retval.Add(ReconstructionType.AnatomicCrownUpperJaw, ReconstructionType.PonticUpperJawPosterior);
                retval.Add(ReconstructionType.JacketCrownUpperJawPosterior, ReconstructionType.JacketPonticUpperJawPosterior);

                return retval;
            }
        }

        /// <summary>
        /// Map of possible reconstruction types to be made if an implant is added according to the wishes of the customer.
        /// </summary>
        public static Dictionary<ReconstructionType, ReconstructionType> ReconstructionTypePairsAddImplant
        {
            // Used when an implant type other than None is chosen. Pontics map to their matching
            // crown. None, Inlay, Onlay, Veneer, MilingBarAbutment and Bridge all collapse to
            // CrownUpperJawPosterior. Each access builds a new dictionary.
            get
            {
                // These Reconstruction types are basically only possible if an implant type is present. So we need to loose them if we can add an implant type.

                Dictionary<ReconstructionType, ReconstructionType> retval = new Dictionary<ReconstructionType, ReconstructionType>();
                retval.Add(ReconstructionType.PonticUpperJawPosterior, ReconstructionType.CrownUpperJawPosterior);
                retval.Add(ReconstructionType.PonticLowerJawPosterior, ReconstructionType.CrownLowerJawPosterior);
                retval.Add(ReconstructionType.ReducedPonticAnterior, ReconstructionType.ReducedCrownAnterior);
                retval.Add(ReconstructionType.JacketPonticUpperJawAnterior, ReconstructionType.JacketCrownUpperJawAnterior);
                retval.Add(ReconstructionType.None, ReconstructionType.CrownUpperJawPosterior);
                retval.Add(ReconstructionType.JacketPonticUpperJawPosterior, ReconstructionType.JacketCrownUpperJawPosterior);
                retval.Add(ReconstructionType.Inlay, ReconstructionType.CrownUpperJawPosterior);
                retval.Add(ReconstructionType.Onlay, ReconstructionType.CrownUpperJawPosterior);
                retval.Add(ReconstructionType.Veneer, ReconstructionType.CrownUpperJawPosterior);
                retval.Add(ReconstructionType.MilingBarAbutment, ReconstructionType.CrownUpperJawPosterior);
                retval.Add(ReconstructionType.Bridge, ReconstructionType.CrownUpperJawPosterior);

                return retval;
            }
        }

        /// <summary>
        /// Map of possible reconstruction types to be made according to the wishes of the customer.
        /// </summary>
        public static Dictionary<ReconstructionType, ReconstructionType> ReconstructionTypePonticToCrownChange
        {
            // Holds only the pontic-to-crown pairs. The same five pairs also appear in
            // ReconstructionTypePairsAddImplant, but without the entries that collapse other types
            // to a crown.
            get
            {
                Dictionary<ReconstructionType, ReconstructionType> retval = new Dictionary<ReconstructionType, ReconstructionType>();
                retval.Add(ReconstructionType.PonticUpperJawPosterior, ReconstructionType.CrownUpperJawPosterior);
                retval.Add(ReconstructionType.PonticLowerJawPosterior, ReconstructionType.CrownLowerJawPosterior);
                retval.Add(ReconstructionType.ReducedPonticAnterior, ReconstructionType.ReducedCrownAnterior);
                retval.Add(ReconstructionType.JacketPonticUpperJawAnterior, ReconstructionType.JacketCrownUpperJawAnterior);
                retval.Add(ReconstructionType.JacketPonticUpperJawPosterior, ReconstructionType.JacketCrownUpperJawPosterior);

                return retval;
            }
        }

        /// <summary>
        /// Builds the implant types offered for the current tooth. None and the standard abutment
        /// and manual types are always added first; the standard crown and pontic are added only in
        /// debug mode. The tooth's own type is then appended if it is missing. The later removals
        /// can still drop RootHead06 or the manual types, even when one of them is the tooth's own
        /// type.
        /// </summary>
        public ImplantTypeCollection ImplantTypesSelectableForCurrentTooth
        {
            get
            {
                ImplantTypeCollection retval = new ImplantTypeCollection(new ImplantType[0]);

                retval.Add(ImplantType.None);

                if (ApplicationSettings.ImplantPlanningDebugMode == true)
                {
                    retval.Add(ImplantType.ImplantStandardCrown);
                    retval.Add(ImplantType.ImplantStandardPontic);
                }

                retval.Add(ImplantType.RootHead06);
                retval.Add(ImplantType.ImplantStandardAbutmentAndScrew);
                retval.Add(ImplantType.ImplantStandardAbutment);
                retval.Add(ImplantType.ManualWithoutScrew);
                retval.Add(ImplantType.Manual);

                // Reading CurrentTooth here can resolve and cache the tooth and its backups as a
                // side effect.
                if (this.CurrentTooth != null && !retval.Contains(this.CurrentTooth.ImplantType))
                {
                    retval.Add(this.CurrentTooth.ImplantType);
                }

                // RootHead06 stays only when stock abutments are allowed and either planning mode
                // is on or the jaw has imported planning data with precise registration. Example:
                // stock abutments allowed, planning mode off, no jaw found means RootHead06 is
                // removed.
                if (ApplicationSettings.SelectImplantTypeProcessorAllowStockAbutment == true &&
                  ((ApplicationSettings.ImplantPlanningMode == true)
                    || ((GetJaw() != null) && (GetJaw().HasImportedImplantPlanningInformationWithPreciseRegistration == true))
                  )
                )
                {
                    // do nothing
                }
                else
                {
                    retval.Remove(ImplantType.RootHead06);
                }

                // Each of the three conditions removes both manual types on its own. So planning
                // mode on removes them even when manual types are allowed.
                if ((ApplicationSettings.SelectImplantTypeProcessorAllowManualTypes == false) ||
                    (ApplicationSettings.ImplantPlanningMode == true) ||
                    ApplicationSettings.ImlantTypeManualForbiddenDueToRegulatoryMarketComplianceRequiredForAbutmentCAD == true)
                {
                    retval.Remove(ImplantType.Manual);
                    retval.Remove(ImplantType.ManualWithoutScrew);
                }

                GC.KeepAlive(this);
                return retval;
            }
        }

        /// <summary>
        /// Managed release currently consists of dropping the cached tooth.
        /// </summary>
        private void ReleaseManagedState()
        {
            ReleaseCurrentTooth();
        }

        private void ReleaseCurrentTooth()
        {
            // Only the tooth is cleared, not the two backups. A later resolution in CurrentTooth
            // leaves the earlier backup values in place, because they are captured only while
            // null.
            m_CurrentTooth = null;
        }

        /// <summary>
        /// Is the given tooth applicable by this processor ?
        /// </summary>
        /// <param name="t">Tooth to check</param>
        /// <returns>if tooth is applicable...</returns>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // Return contract: false means not applicable and null means applicable. True is never
            // returned. toothPriority is reset to 0 only after the early checks, so an early false
            // return leaves the caller's value unchanged.
            if (t == null) return false;

            if (ApplicationSettings.SelectImplantTypeProcessorAllowed == false) { GC.KeepAlive(this); return false; }

            // Outside planning mode, a tooth that already has RootHead06 is not offered.
            if ((ApplicationSettings.ImplantPlanningMode == false) && (t.ImplantType == ImplantType.RootHead06))
            {
                GC.KeepAlive(this);
                return false;
            }

            // In planning mode, a tooth whose preparation margin is unregistered is excluded.
            if ((ApplicationSettings.ImplantPlanningMode == true) && (t.GetPartByType(ToothPartType.UnregisteredPreparationMargin) != null))
            {
                GC.KeepAlive(this);
                return false;
            }

            if (t.IsMultidie == true)
            {
                GC.KeepAlive(this);
                return false;
            }

            // Tooth number 0 is excluded like a null tooth.
            if (t.ToothNumber == 0) { GC.KeepAlive(this); return false; }

            toothPriority = 0;

            // Collects every implant type that counts as "has an implant": the abutment types, the
            // types without abutment, and the standard pontic and crown.
            ImplantTypeCollection implantTypeGroup = ImplantTypeCollection.ImplantAbutments;
            implantTypeGroup.AddRange(ImplantTypeCollection.ImplantWithoutAbutments);
            implantTypeGroup.Add(ImplantType.ImplantStandardPontic);
            implantTypeGroup.Add(ImplantType.ImplantStandardCrown);

            // RemovedImplantType takes precedence, so a tooth whose implant was removed earlier is
            // still judged by that earlier type.
            var implantTypeNowOrBefore = t.RemovedImplantType ?? t.ImplantType; // The effective type can be the one before as well!

            // The processor's own backup takes precedence over the tooth's current type, so a
            // tooth already changed by this step is judged by its type from before the change.
            var oldImplantType = m_OldImplantType ?? t.ImplantType;

            // True only when the current, the removed-or-current and the backed-up types are all
            // None or NoneForCrOrAbOnlyWithoutImplant.
            bool caseWithPureImplantTypeNoneBeforeAndNow =
              (t.ImplantType == ImplantType.None || t.ImplantType == ImplantType.NoneForCrOrAbOnlyWithoutImplant) &&
              (implantTypeNowOrBefore == ImplantType.None || implantTypeNowOrBefore == ImplantType.NoneForCrOrAbOnlyWithoutImplant) &&
              (oldImplantType == ImplantType.None || oldImplantType == ImplantType.NoneForCrOrAbOnlyWithoutImplant);

            // Rejects a tooth that is not an implant abutment, is not
            // NoneForCrOrAbOnlyWithoutImplant, and has none of the three types in the group. The
            // one exception is a pure None case with the matching setting on. Example: type None,
            // nothing removed, no backup, crown reconstruction, setting off gives false.
            if (t.ReconstructionType != ReconstructionType.ImplantAbutment &&
                t.ImplantType != ImplantType.NoneForCrOrAbOnlyWithoutImplant &&
                (implantTypeGroup.Contains(t.ImplantType) == false) &&
                (implantTypeGroup.Contains(implantTypeNowOrBefore) == false) &&
                (implantTypeGroup.Contains(oldImplantType) == false))
            {
                if (ApplicationSettings.SelectImplantTypeProcessorAllowedForPureImplantTypeNoneCase == false ||
                     (caseWithPureImplantTypeNoneBeforeAndNow == false))
                {
                    GC.KeepAlive(this);
                    return false;
                }
            }

            bool isSpecialImplantType = (t.ImplantType == ImplantType.ImplantStandardCrown || t.ImplantType == ImplantType.ImplantStandardPontic);

            // With this setting on, an ordinary tooth qualifies only if the standard crown or
            // pontic is its current type, its removed type or the backed-up type.
            if (ApplicationSettings.SelectImplantTypeProcessorAllowedOnlyWithImplantTypeAny && t.ReconstructionType != ReconstructionType.ImplantAbutment && isSpecialImplantType == false &&
                !(((t.RemovedImplantType != null) && (t.RemovedImplantType.Value == ImplantType.ImplantStandardCrown || t.RemovedImplantType.Value == ImplantType.ImplantStandardPontic))
                || (m_OldImplantType != null && (m_OldImplantType.Value == ImplantType.ImplantStandardCrown || m_OldImplantType.Value == ImplantType.ImplantStandardPontic))))
            {
                GC.KeepAlive(this);
                return false;
            }

            // With the pure-None setting off, a non-abutment tooth that has never had an implant
            // is rejected here.
            if (ApplicationSettings.SelectImplantTypeProcessorAllowedForPureImplantTypeNoneCase == false &&
              t.ReconstructionType != ReconstructionType.ImplantAbutment &&
              caseWithPureImplantTypeNoneBeforeAndNow == true)
            {
                GC.KeepAlive(this);
                return false;
            }

            // A bottom hole extension part excludes every tooth except those with the standard
            // crown or pontic type.
            if (isSpecialImplantType == false && t[ToothPartType.BottomHoleExtensionSurface] != null)
            {
                GC.KeepAlive(this);
                return false;
            }

            bool returnedValue = false;

            // Any real implant type makes the tooth applicable, and the standard crown or pontic
            // also raise its priority. A None-like type qualifies only if an implant was removed
            // earlier or the reconstruction type is in
            // AlwaysAllowProcessorForTheseReconstructions.
            if (t.ImplantType != ImplantType.NoneForCrOrAbOnlyWithoutImplant && t.ImplantType != ImplantType.None)
            {
                returnedValue = true;

                if (isSpecialImplantType == true)
                {
                    toothPriority = this.HighPriority;
                }
            }
            else if (t.RemovedImplantType != null || AlwaysAllowProcessorForTheseReconstructions.Contains(t.ReconstructionType))
            {
                returnedValue = true;
            }

            // One part processed by the abutment marker step is enough to force priority 0,
            // whatever was set above. Applicability itself is not affected.
            foreach (var a in t.Parts)
            {
                if (a.GetProcessorsUsedCount(typeof(AbutmentMarkerProcessor)) > 0)
                {
                    toothPriority = 0; // never show the processor
                }
            }

            // Applicability is reported as null rather than true.
            if (returnedValue == true)
            {
                GC.KeepAlive(this);
                return null;
            }
            else
            {
                GC.KeepAlive(this);
                return false;
            }
        }

        /// <summary>
        /// Returns a new empty list for null or empty input, or when the processor is disabled,
        /// without calling the base.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            if (tryTeeth == null || tryTeeth.Count == 0 || ApplicationSettings.SelectImplantTypeProcessorAllowed == false)
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }

            // The base result is returned as it is, whether it is null, empty or filled.
            var returnedValue = base.GetApplicableTeeth(tryTeeth, ref priority);

            if (returnedValue != null && returnedValue.Count > 0)
            {
                return returnedValue;
            }

            GC.KeepAlive(this);
            return returnedValue;
        }

        /// <summary>
        /// Order matters here. The reconstruction type, implant type and marker presence are
        /// captured first. Then the implant type and its parts are rewritten, then the
        /// reconstruction type is converted, then the pontic flag is applied, and finally markers
        /// are regenerated. Every step works on CurrentTooth, which resolves the tooth if it is not
        /// cached yet.
        /// </summary>
        public override void FinalizeAction()
        {
            var currentReconstructionType = this.CurrentTooth.ReconstructionType;

            var oldImplantType = this.CurrentTooth.ImplantType;
            var t = this.CurrentTooth;

            bool callImprintParameterProcessor = (t.GetPartsOfTypes(ToothPartTypeCollection.MinThicknessMarkers).Count > 0);

            // Starts from the tooth's manual-screw-channel flag. The block below and the change
            // branch can only set it, never clear it.
            bool needToSetImplantTypeRefreshStatus = this.CurrentTooth.ImplantTypeForManualScrewChannelDefinition;

            // A manual type that was removed earlier counts as the old type. Example: current type
            // ImplantStandardAbutment with RemovedImplantType Manual gives oldImplantType Manual
            // and sets the refresh flag.
            if (DentalData.Config.ApplicationSettings.SelectImplantTypeProcessorAllowManualTypes)
            {
                if (this.CurrentTooth.RemovedImplantType == ImplantType.Manual ||
                    this.CurrentTooth.RemovedImplantType == ImplantType.ManualWithoutScrew)
                {
                    oldImplantType = this.CurrentTooth.RemovedImplantType.Value;
                    needToSetImplantTypeRefreshStatus = true;
                }
            }

            if (m_SelectedImplantType != ImplantType.NoneForCrOrAbOnlyWithoutImplant)
            {
                // The backup is overwritten only when one already exists; a null backup stays
                // null.
                if (m_OldImplantType != null)
                {
                    m_OldImplantType = oldImplantType;
                }

                // Selecting the type the tooth already has skips all part removal below.
                if (oldImplantType != m_SelectedImplantType)
                {
                    // Only the first original type is kept in RemovedImplantType; repeated changes
                    // do not overwrite it.
                    if (this.CurrentTooth.RemovedImplantType == null)
                    {
                        this.CurrentTooth.RemovedImplantType = oldImplantType;
                    }

                    needToSetImplantTypeRefreshStatus |= this.CurrentTooth.ImplantTypeForManualScrewChannelDefinition;

                    this.CurrentTooth.ImplantType = m_SelectedImplantType;

                    // Records the change as a session event for error reporting.
                    DentalConfig.ErrorReporting.AddSessionEvent("SelectImplantType(Tooth=" + this.CurrentTooth.ToothNumber.ToString() + ", OldImplantType=" + oldImplantType.ToString() + ", NewImplantType=" + m_SelectedImplantType.ToString() + ")");

                    // A type that is not an abutment loses its bottom-related parts, while an
                    // abutment type only loses the top hole surface.
                    if (ImplantTypeCollection.ImplantAbutments.Contains(this.CurrentTooth.ImplantType) == false)
                    {
                        if (this.CurrentTooth[ToothPartType.BottomHoleSurface] != null)
                        {
                            // The bottom hole surface is kept only when there is no flat or
                            // concave bottom and a lateral hole exists.
                            if (this.CurrentTooth[ToothPartType.FlatBottom] == null &&
                                this.CurrentTooth[ToothPartType.ConcaveBottom] == null &&
                                this.CurrentTooth[ToothPartType.LateralHoleSurface] != null)
                            {
                                // Dann sind wir in der ImplantBase Klammer und brauchen nix weiter machen...
                            }
                            else
                            {
                                this.CurrentTooth.RemovePartByType(ToothPartType.BottomHoleSurface);
                            }
                        }
                        this.CurrentTooth.RemoveParts(new ToothPartTypeCollection(ToothPartType.FlatBottom, ToothPartType.ConcaveBottom, ToothPartType.OcclusalBottomSurfaceAreaExtent));
                        this.CurrentTooth.RemoveParts(new ToothPartTypeCollection(ToothPartType.CircularBottomCutout, ToothPartType.CircularHoleBottomCutout, ToothPartType.NavigationBars));
                    }
                    else
                    {
                        this.CurrentTooth.RemovePartByType(ToothPartType.TopHoleSurface);
                    }

                    // When true, the access hole, screw channel and abutment detail parts are
                    // removed further down.
                    bool callAbutmentConnectionUnion = false;

                    // For non-manual types a pending refresh clears ImplantConfig. The abutment
                    // parts are always removed, and the manual-screw-channel flag is reset.
                    if (this.CurrentTooth.ImplantType != ImplantType.Manual && this.CurrentTooth.ImplantType != ImplantType.ManualWithoutScrew)
                    {
                        if (needToSetImplantTypeRefreshStatus)
                        {
                            callAbutmentConnectionUnion = true;
                            this.CurrentTooth.ImplantConfig = null;
                        }
                        this.CurrentTooth.RemoveParts(new ToothPartTypeCollection(new ToothPartType[] { ToothPartType.AbutmentTop, ToothPartType.AbutmentConnectionBottom, ToothPartType.AbutmentConnection, ToothPartType.AbutmentTopBottom }));

                        if (this.CurrentTooth.ImplantTypeForManualScrewChannelDefinition)
                        {
                            // Reset state and continue processing
                            this.CurrentTooth.ImplantTypeForManualScrewChannelDefinition = false;
                        }
                    }
                    else
                    {
                        // For manual types, the connection parts are removed only when no refresh
                        // is pending.
                        if (needToSetImplantTypeRefreshStatus == false)
                        {
                            callAbutmentConnectionUnion = true;
                        }
                    }

                    // Reached only for non-manual types without a refresh, or for manual types
                    // with a refresh pending.
                    if (!callAbutmentConnectionUnion)
                    {
                        ImplantType implantTypeToUse = m_SelectedImplantType;

                        // A manual selection whose screw channel is already defined, with an
                        // access hole and an abutment connection bottom present, is swapped for
                        // the matching standard type. Manual becomes
                        // ImplantStandardAbutmentAndScrew and ManualWithoutScrew becomes
                        // ImplantStandardAbutment.
                        if (implantTypeToUse == ImplantType.Manual || implantTypeToUse == ImplantType.ManualWithoutScrew)
                        {
                            // Special case
                            if (this.CurrentTooth.ImplantTypeForManualScrewChannelDefinition
                                && needToSetImplantTypeRefreshStatus == true &&
                                this.CurrentTooth[ToothPartType.AccessHole] != null &&
                                this.CurrentTooth[ToothPartType.AbutmentConnectionBottom] != null)
                            {
                                // Change the selected implant type in order of compatibility with the implant configuration
                                switch (implantTypeToUse)
                                {
                                    case ImplantType.Manual:
                                        this.CurrentTooth.ImplantType = ImplantType.ImplantStandardAbutmentAndScrew;
                                        break;

                                    case ImplantType.ManualWithoutScrew:
                                        this.CurrentTooth.ImplantType = ImplantType.ImplantStandardAbutment;
                                        break;
                                }

                                DentalConfig.ErrorReporting.AddSessionEvent("SelectImplantType(Tooth=" + this.CurrentTooth.ToothNumber.ToString() + ", OldImplantType=" + oldImplantType.ToString() + ", NewImplantType=" + this.CurrentTooth.ImplantType.ToString() + ", Reason=ManualScrewChannelDefinitionWasAlreadyDone)");
                            }
                        }
                    }

                    // Choosing None removes the implant parts loaded from the library. Any other
                    // choice removes every preparation part except the margin, and coming from
                    // None it also drops the bottom hole and mesial surfaces.
                    if (m_SelectedImplantType == ImplantType.None)
                    {
                        this.CurrentTooth.RemoveParts(ToothPartTypeCollection.ImplantPartsToLoadFromLibrary);
                    }
                    else
                    {
                        this.CurrentTooth.RemoveParts(ToothPartTypeCollection.Preparations.Minus(ToothPartType.PreparationMargin));

                        if (oldImplantType == ImplantType.None)
                        {
                            this.CurrentTooth.RemoveParts(new ToothPartTypeCollection(ToothPartType.BottomHoleSurface, ToothPartType.MesialSurface, ToothPartType.MesialApproximalSurface));
                        }
                    }

                    if (m_SelectedImplantType == ImplantType.None || callAbutmentConnectionUnion == true)
                    {
                        this.CurrentTooth.RemoveParts(new ToothPartTypeCollection(new ToothPartType[] { ToothPartType.AccessHole, ToothPartType.ScrewChannelSurface, ToothPartType.AbutmentTopBottom, ToothPartType.AbutmentEmergenceProfile, ToothPartType.TopHoleSurface }));
                    }
                    this.CurrentTooth.RemoveParts(ToothPartTypeCollection.MinThicknessMarkers);
                }
            }

            // An implant-planning abutment tooth is converted to a CAD reconstruction type when
            // the setting allows it or when planning mode is off.
            if ((this.CurrentTooth.ReconstructionType == ReconstructionType.ImplantAbutment)
              &&
              (DentalData.Config.ApplicationSettings.SelectImplantTypeProcessorChangeImplantPlanningToothReconstructionType == true || ApplicationSettings.ImplantPlanningMode == false))
            {
                if (this._reconstructionTypeBackup == null)
                {
                    this._reconstructionTypeBackup = this.CurrentTooth.ReconstructionType;
                }

                // Passing true lets the crown and pontic maps apply after the abutment conversion.
                ConvertToothModelForImplantSetup(this.CurrentTooth, m_SelectedImplantType, true, this);

                DentalConfig.ErrorReporting.AddSessionEvent("SelectImplantTypeProcessorChangedReconstructionTypeFromImplantPlanningTooth(ToothNumber=" + this.CurrentTooth.ToothNumber.ToString() + ", OldRecoType=" + currentReconstructionType.ToString() + ", NewRecoType=" + this.CurrentTooth.ReconstructionType.ToString() + ")");
            }
            else if ((ImplantTypeCollection.ImplantAbutments.Contains(m_SelectedImplantType) ||
                 ImplantTypeCollection.ImplantWithoutAbutments.Contains(m_SelectedImplantType) ||
                 ImplantTypeCollection.ImplantPlanningTypesToBeSet.Contains(m_SelectedImplantType)) &&
                 (ReconstructionTypeCollection.Pontics.Contains(this.CurrentTooth.ReconstructionType) &&
                  ReconstructionTypeCollection.Waxups.Contains(this.CurrentTooth.ReconstructionType) == false))
            {
                // Reached when the selected type is an implant type and the tooth is a pontic that
                // is not a wax-up. The conversion then turns the pontic into its matching crown
                // through ReconstructionTypePairsAddImplant.
                if (this._reconstructionTypeBackup == null)
                {
                    this._reconstructionTypeBackup = this.CurrentTooth.ReconstructionType;
                }

                ConvertToothModelForImplantSetup(this.CurrentTooth, m_SelectedImplantType, true, this);

                DentalConfig.ErrorReporting.AddSessionEvent("SelectImplantTypeProcessorChangedReconstructionTypeFromPonticForImplant(ToothNumber=" + this.CurrentTooth.ToothNumber.ToString() + ", OldRecoType=" + currentReconstructionType.ToString() + ", NewRecoType=" + this.CurrentTooth.ReconstructionType.ToString() + ")");
            }

            // Runs only when the pontic choice was made, that is, when the field is not null.
            if (m_UsePonticForImplantTypeNone != null)
            {
                // Needs the selection None together with either a real type change away from
                // another type, or a flag that differs from the one detected on the last start.
                // Example: old type None, detected false, now true means the conversion still
                // runs.
                if ((m_SelectedImplantType == ImplantType.None) && ((oldImplantType != ImplantType.None) || ((m_UsePonticForImplantTypeNoneDetectedOnLastStart != null) && (m_UsePonticForImplantTypeNoneDetectedOnLastStart.Value != m_UsePonticForImplantTypeNone.Value))))
                {
                    if (this.CurrentTooth.ReconstructionType != ReconstructionType.ImplantAbutment)
                    {
                        if (ReconstructionTypeCollection.TeethMissingOrWithoutReconstruction.Contains(this.CurrentTooth.ReconstructionType) == false)
                        {
                            if (m_UsePonticForImplantTypeNone.Value == true)
                            {
                                // Crowns become pontics only if the old type is not already a
                                // pontic or wax-up pontic and has an entry in the remove map.
                                if ((ReconstructionTypeCollection.PonticsOrWaxupPontic.Contains(currentReconstructionType) == false) && (ReconstructionTypePairsRemoveImplant.ContainsKey(currentReconstructionType)))
                                {
                                    // The first original reconstruction type is kept and is not
                                    // overwritten by later conversions.
                                    if (this.CurrentTooth.RemovedReconstructionType == null)
                                    {
                                        this.CurrentTooth.RemovedReconstructionType = currentReconstructionType;
                                    }

                                    this.CurrentTooth.ReconstructionType = ReconstructionTypePairsRemoveImplant[currentReconstructionType];
                                }

                                if (m_UsePonticForImplantTypeNoneDeleteBottoms == true)
                                {
                                    this.CurrentTooth.RemovePartByType(ToothPartType.BottomHoleSurface);
                                    this.CurrentTooth.RemovePartByType(ToothPartType.LateralHoleSurface);
                                    this.CurrentTooth.RemovePartByType(ToothPartType.ScrewHoleBottom);
                                }
                            }
                            else
                            {
                                // The opposite direction: a pontic goes back to its crown.
                                if (ReconstructionTypePonticToCrownChange.ContainsKey(currentReconstructionType))
                                {
                                    if (this.CurrentTooth.RemovedReconstructionType == null)
                                    {
                                        this.CurrentTooth.RemovedReconstructionType = currentReconstructionType;
                                    }

                                    this.CurrentTooth.ReconstructionType = ReconstructionTypePonticToCrownChange[currentReconstructionType];

                                    // Special case for reduced crowns
                                    if (this.CurrentTooth.ReconstructionType == ReconstructionType.JacketCrownUpperJawAnterior && 
                                        currentReconstructionType == ReconstructionType.JacketPonticUpperJawAnterior &&
                                        this.CurrentTooth.RemovedReconstructionType != null &&
                                        ReconstructionTypeCollection.Reduced.Contains(this.CurrentTooth.RemovedReconstructionType.Value))
                                    {
                                        this.CurrentTooth.ReconstructionType = ReconstructionType.ReducedJacketCrownUpperJawAnterior;
                                    }
                                }
                            }

                            // Part types, holes and short names are adjusted only when the
                            // reconstruction type actually changed.
                            if (this.CurrentTooth.ReconstructionType != currentReconstructionType)
                            {
                                ConvertLibraryModelToPonticProcessor.AutoChangePartTypeAndOpenOrCloseHoleForPonticOrAnatomicCrownToMatchLoadToothLibraryStandardBehavior(this.CurrentTooth, this);

                                DentalConfig.ErrorReporting.AddSessionEvent("SelectImplantTypeProcessorChangedReconstructionTypeDueToUsePonticForImplantTypeNoneFlag(ToothNumber=" + this.CurrentTooth.ToothNumber.ToString() + ", OldRecoType=" + currentReconstructionType.ToString() + ", NewRecoType=" + this.CurrentTooth.ReconstructionType.ToString() + ")");

                                foreach (var part in this.CurrentTooth.Parts)
                                    part.UpdateShortName();
                            }
                        }
                    }
                }
            }

            if (callImprintParameterProcessor == true)
            {
                // Rebuilds the minimum-thickness markers that were present before the change.
                MinThicknessMarkerMaker.GetMarker(this.CurrentTooth, ProcessorException);
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Static, so it can be called from other processors; processor may be null, in which case
        /// a fixed step name is used. It first converts an implant-planning abutment, then applies
        /// the add or remove map. Example: abutment tooth with type Manual, selected None, outside
        /// planning mode gives CrownUpperJawPosterior, then PonticUpperJawPosterior.
        /// </summary>
        public static void ConvertToothModelForImplantSetup(Tooth CurrentTooth, ImplantType selectedImplantType, bool? allowToChangeCADReconstructionTypesAccordingly, DH.IProcessor processor)
        {
            if (ReconstructionTypeCollection.TeethWithoutReconstruction.Contains(CurrentTooth.ReconstructionType) == false &&
                CurrentTooth.ReconstructionType != ReconstructionType.MilingBarAbutment)
            {
                var oldReconstructionType = CurrentTooth.ReconstructionType;

                // The decision uses the tooth's own current implant type, not selectedImplantType.
                // When called from FinalizeAction, that type has already been replaced if it
                // changed.
                if (CurrentTooth.ReconstructionType == ReconstructionType.ImplantAbutment && ApplicationSettings.ImplantPlanningMode == false)
                {
                    if (CurrentTooth.ImplantType == ImplantType.None)
                    {
                        CurrentTooth.ReconstructionType = ReconstructionType.PonticUpperJawPosterior;
                    }
                    else
                    {
                        CurrentTooth.ReconstructionType = ReconstructionType.CrownUpperJawPosterior;
                    }

                    if (ApplicationSettings.ImmediateLoadChangeImplantPlanningToothReconstructionTypeShowNotification)
                    {
                        var t = "ImplantPlanningToothConvertedToCADReconstructionTypeNotification";
                        ExoNotification.ShowOrConsolidate(

                        CC.Translation.StringFormat(t, new object[] { CurrentTooth.ToothNumber, CC.Translation[CurrentTooth.ReconstructionType.ToString()] }),
                        t + ".Title",
                        MessageBoxImage.Information,
                        t,
                        ExoNotification.ConsolidationMode.DisregardIfPresent,
                        null
                        );
                    }
                }

                // Only true applies the maps; null or false leaves the type as the block above set
                // it.
                if (allowToChangeCADReconstructionTypesAccordingly == true)
                {
                    if (selectedImplantType == ImplantType.None)
                    {
                        if (ReconstructionTypePairsRemoveImplant.ContainsKey(CurrentTooth.ReconstructionType))
                        {
                            CurrentTooth.ReconstructionType = ReconstructionTypePairsRemoveImplant[CurrentTooth.ReconstructionType];
                        }
                    }
                    else
                    {
                        if (ReconstructionTypePairsAddImplant.ContainsKey(CurrentTooth.ReconstructionType))
                        {
                            CurrentTooth.ReconstructionType = ReconstructionTypePairsAddImplant[CurrentTooth.ReconstructionType];
                        }
                    }
                }

                var stepName = "ConvertToothModelForImplantSetup";
                if (processor != null)
                {
                    stepName = processor.ProcessorName;
                }

                if (CurrentTooth.ReconstructionType != oldReconstructionType)
                {
                    DentalConfig.ErrorReporting.AddSessionEvent("ChangedReconstructionType(Tooth=" + CurrentTooth.ToothNumber.ToString() + ", RecoType=" + CurrentTooth.ReconstructionType.ToString() + ", OldRecoType = " + oldReconstructionType.ToString() + ", StepName= " + stepName + ")");
                }

                // Called even when the reconstruction type is unchanged, so part types and holes
                // always get adjusted.
                ConvertLibraryModelToPonticProcessor.AutoChangePartTypeAndOpenOrCloseHoleForPonticOrAnatomicCrownToMatchLoadToothLibraryStandardBehavior(CurrentTooth, processor);

                if (CurrentTooth.ReconstructionType != oldReconstructionType)
                {
                    if (ApplicationSettings.SelectImplantTypeProcessorChangeImplantPlanningToothReconstructionTypeShowNotification)
                    {
                        var t = "ReconstructionTypeWasChangedNotification";
                        ExoNotification.ShowOrConsolidate(

                        CC.Translation.StringFormat(t, new object[] { CurrentTooth.ToothNumber, CC.Translation[oldReconstructionType.ToString()], CC.Translation[CurrentTooth.ReconstructionType.ToString()] }),
                        t + ".Title",
                        MessageBoxImage.Information,
                        t,
                        ExoNotification.ConsolidationMode.DisregardIfPresent,
                        null
                        );
                    }
                }
            }
            else
            {
                // Teeth without a reconstruction, and milling bar abutments, cannot carry an
                // implant type, so any real type is reset to None.
                if (!(CurrentTooth.ImplantType == ImplantType.None || CurrentTooth.ImplantType == ImplantType.NoneForCrOrAbOnlyWithoutImplant))
                {
                    CurrentTooth.ImplantType = ImplantType.None;
                }
            }
        }

        /// <summary>
        /// The step is never accepted automatically when the wizard closes.
        /// </summary>
        public override bool? GetAutoAcceptOnWizardClose()
        {
            return false;
        }

        /// <summary>
        /// All merged parts except the flat bottom are declared forbidden.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            var returnedValue = ToothPartTypeCollection.MergedParts.Minus(ToothPartType.FlatBottom);
            GC.KeepAlive(this);
            return returnedValue;
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            // Lists the constructed parts, the library implant parts and the abutment parts that
            // FinalizeAction can remove, with duplicates dropped.
            var returnedValue = ToothPartTypeCollection.ConstructedParts.Join(ToothPartTypeCollection.ImplantPartsToLoadFromLibrary);
            returnedValue = returnedValue.Join(new ToothPartType[] { ToothPartType.AbutmentTop, ToothPartType.AbutmentConnectionBottom, ToothPartType.AbutmentConnection });
            returnedValue.RemoveDuplictates();
            GC.KeepAlive(this);
            return returnedValue;
        }

        // undo actions to undo changes to implant types and recoType

        public override void UndoAction()
        {
            // Revert altered: ImplantType
            if (m_CurrentTooth != null && m_OldImplantType != null)
            {
                // m_CurrentTooth is not null here, so CurrentTooth returns the cached tooth
                // without resolving it again.
                if (m_OldImplantType.Value != this.CurrentTooth.ImplantType)
                {
                    DentalConfig.ErrorReporting.AddSessionEvent("SelectImplantTypeUndo(Tooth=" + m_CurrentTooth.ToothNumber.ToString() + ", OldImplantType=" + m_CurrentTooth.ImplantType.ToString() + ", NewImplantType=" + m_OldImplantType.Value + ")");
                    m_CurrentTooth.ImplantType = m_OldImplantType.Value;
                }
            }

            // If no tooth is cached, CurrentTooth resolves one here and captures any backup that
            // is still null before the restore.
            if (this.CurrentTooth != null && this._reconstructionTypeBackup != null)
            {
                if (this._reconstructionTypeBackup.Value != this.CurrentTooth.ReconstructionType)
                {
                    this.CurrentTooth.ReconstructionType = this._reconstructionTypeBackup.Value;
                    DentalConfig.ErrorReporting.AddSessionEvent("SelectImplantTypeUndoReconstructionType(Tooth=" + this.CurrentTooth.ToothNumber.ToString() + ", RecoType=" + this.CurrentTooth.ReconstructionType.ToString() + ")");
                }
            }

            // The base undo runs after the implant type and the reconstruction type have been
            // restored.
            base.UndoAction();
        }



        /// <summary>
        /// Both paths clear the cached tooth, and the finally block makes sure the base disposal
        /// runs even if the release throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                    ReleaseManagedState();
                else
                    ReleaseCurrentTooth();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }


    }
}
