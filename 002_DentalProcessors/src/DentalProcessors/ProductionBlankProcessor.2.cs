/*
 * Picks the tooth parts that make up each production unit for a production blank. It also maps
 * blank types to their support and decoration types, decides whether a material is allowed from
 * configured regular expressions, and manages one material block library shared by all instances.
 * GetProductionUnits groups a bridge's teeth into per-unit part lists, and implant abutments are
 * added afterwards as single-part lists. The undo hooks save and restore per-part counters for
 * those units. The library loads in stages: a background preamble thread, an idle-priority call on
 * the WPF dispatcher, prototype creation, and a queued final step that builds the library, whose
 * completion handler publishes it. WaitForMaterialBlockLibraryInBackground and the
 * MaterialBlockLibrary getter can run pending dispatcher steps inline and block until the library
 * is published; all stages coordinate only through static nullable flags.
 */
using System;

using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using System.Threading;
using System.Runtime.CompilerServices;

using DentalData;
using DentalBaseDotNet;
using DentalHelperLib;
using DentalGUIHelper;
using DentalNesting;
using DentalConfig;

namespace DentalProcessors
{
    public partial class ProductionBlankProcessor : IProcessor
    {
        /// <summary>
        /// Explicit override for MergedPartsOnly. Null leaves the decision to the application
        /// settings, and a true value also makes UseHighPriorityOnlyForMergedParts return true.
        /// </summary>
        public bool? _MergedPartsOnly = null;
        /// <summary>
        /// automatically returns true unless overriden by _MergedPartsOnly (even if that PropertyValue is false)
        /// </summary>
        public bool? MergedPartsOnly
        {
            // Trace: with no override and the AfterMergingOnly setting true or unset, the
            // expert-mode setting returns null whenever CalculateApplicableTeethForWizard is not
            // true. Otherwise the result is true when UseHighPriorityOnlyForMergedParts holds. In
            // every other case the raw override is returned, so callers can get null, and
            // GetProductionUnits reads null as false.
            get
            {
                if (!_MergedPartsOnly.HasValue && DentalData.Config.ApplicationSettings.ProductionBlankProcessorAfterMergingOnly.GetValueOrDefault(true))
                {
                    if (DentalData.Config.ApplicationSettings.ProductionBlankProcessorAfterMergingOnlyButAllowInExpertMode)
                    {
                        if (CalculateApplicableTeethForWizard != true)
                            return _MergedPartsOnly;
                    }

                    if (UseHighPriorityOnlyForMergedParts)
                        return true;
                }
                return _MergedPartsOnly;
            }
            set
            {
                _MergedPartsOnly = value;
            }
        }

        public bool? MergedPartsHaveLowPriority = null;
        /// <summary>
        /// When this list has entries, GetProductionUnits keeps only the units that contain at
        /// least one of these parts.
        /// </summary>
        public List<ToothPart> RestrictProductionUnitsToTheseInputParts = null;
        public bool? ResolveBlankSizeFromConstructionParamIssueMode = null;

        /// <summary>
        /// <see cref="ProductionBlankTypeMode"/>
        /// </summary>
        protected ProductionBlankTypeMode? _ProductionBlankTypeMode = null;


        /// <summary>
        /// Reads the field rather than MergedPartsOnly, because that getter calls this property;
        /// going through it would make the two recurse.
        /// </summary>
        public bool UseHighPriorityOnlyForMergedParts
        {
            get
            {
                if (_MergedPartsOnly == true)
                    return true;

                var rv = UseHighPriorityOnlyForMergedPartsStaticGlobalStateIndependent;
                // GC.KeepAlive keeps this instance reachable up to this point, so the collector
                // cannot treat it as unreachable and finalize it while the method still depends on
                // it. Many members here end with the same call.
                GC.KeepAlive(this);
                return rv;
            }
        }

        /// <summary>
        /// Shared by every instance: the library handed out by the MaterialBlockLibrary property.
        /// It is filled by the background load's completion handler, by
        /// WaitForMaterialBlockLibraryInBackground, or directly through the property setter.
        /// </summary>
        private static MaterialBlockLibrary m_MaterialBlockLibrary = null;
        /// <summary>
        /// Callback given to InitMaterialBlockLibraryInBackground. Whichever of the completion
        /// handler or the wait method reaches it first takes it and clears it, so the other finds
        /// null.
        /// </summary>
        private static Action g_MaterialBlockLibraryLoadingInBackground_doThisWhenFinished = null;
        /// <summary>
        /// Library built by the final step. It may still be loading asynchronously until
        /// WaitLoadingAsyncToFinishIfRunning returns.
        /// </summary>
        private static MaterialBlockLibrary g_MaterialBlockLibraryLoadingInBackground = null;
        /// <summary>
        /// Thread running the preamble. It is assigned only when a load starts and is not cleared
        /// anywhere in this class, so InitMaterialBlockLibraryInBackground refuses every later
        /// start.
        /// </summary>
        private static Thread g_MaterialBlockLibraryLoadingInBackgroundPreambleThread = null;
        /// <summary>
        /// Null before the final step runs, false once the final step has built the library, and
        /// true after the completion handler fired. Any non-null value blocks new starts.
        /// </summary>
        private static bool? g_MaterialBlockLibraryLoadingInBackground_RunWorkerCompleted = null;
        /// <summary>
        /// Set false when the preamble begins and true just before the final step is queued on the
        /// dispatcher. The wait method uses it to tell that the final step is pending.
        /// </summary>
        private static bool? g_MaterialBlockLibraryLoadingInBackground_FinalInvoked = null;
        /// <summary>
        /// Queued dispatcher calls for the final step and for the main-thread step. The wait method
        /// aborts them when it runs their work itself.
        /// </summary>
        private static System.Windows.Threading.DispatcherOperation g_MaterialBlockLibraryLoadingInBackground_FinalInvokeOperation = null;
        private static System.Windows.Threading.DispatcherOperation g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation = null;
        /// <summary>
        /// Null until the final step first runs, false while it runs, and true afterwards. The
        /// final step only does its work while this is not true.
        /// </summary>
        private static bool? g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone = null;
        /// <summary>
        /// False while the preamble thread works. It is set true just before the final step is
        /// queued and again on every exit path, which ends the polling in
        /// WaitForMaterialBlockLibraryInBackground.
        /// </summary>
        private static bool? g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone = null;



        /// <summary>
        /// Undo snapshot for each input part: a weak reference to the part, its use count for this
        /// processor type, and its ProductionBlankFinishedWithBlank mesh value. The weak references
        /// let parts be collected even while a snapshot is held.
        /// </summary>
        private readonly List<Tuple<WeakReferenceT<ToothPart>, int, int?>> _inputPartInfoBackup;

        /// <summary>
        /// Sets the base flags (no multithreaded action, several parts, no jaw movement) and
        /// Standard blank mode. If any step throws, the finally block calls the base Dispose before
        /// the exception leaves, so a half-built instance is not left undisposed.
        /// </summary>
        public ProductionBlankProcessor()
        : base()
        {
            _inputPartInfoBackup = new List<Tuple<WeakReferenceT<ToothPart>, int, int?>>();

            bool createSucceeded = false;
            try
            {
                MultithreadAction = false;
                ControlTypeName = "DentalProcessorControls.ProductionBlankProcessorControl";
                ModifiesOnlyOnePart = false;
                JawMovementAllowed = false;

                m_DongleModuleID = 0;

                // The local has the same name as the field, so the next assignment needs this. to
                // reach the field.
                var _ProductionBlankTypeMode = DentalProcessors.ProductionBlankTypeMode.Standard;

                this._ProductionBlankTypeMode = _ProductionBlankTypeMode;


                GC.KeepAlive(this);

                createSucceeded = true;
            }
            finally
            {
                if (!createSucceeded)
                    base.Dispose(true);
            }
        }

        /// <summary>
        /// Called only from Dispose(true). The managed state here is just the undo snapshot.
        /// </summary>
        private void DisposeManagedState()
        {
            ReleaseInputPartInfoBackup();
        }

        private void ReleaseInputPartInfoBackup()
        {
            // Clearing drops only the weak references; the parts themselves are untouched.
            _inputPartInfoBackup.Clear();
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The forbidden set is the teeth-without-reconstruction collection joined with
        /// OxygenInsert.
        /// </summary>
        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            var rv = ReconstructionTypeCollection.TeethWithoutReconstruction.
                Join(ReconstructionType.OxygenInsert);

            GC.KeepAlive(this);
            return rv;
        }

        /// <summary>
        /// Starts from the considered blank types and appends each one's support and decoration
        /// type. Example: a null or Standard mode gives AutomaticProductionBlank, then
        /// AutomaticProductionBlankSupport and AutomaticProductionBlankDecoration, for three
        /// entries.
        /// </summary>
        public static ToothPartTypeCollection GetModifiedParts(ProductionBlankTypeMode? ProductionBlankTypeMode)
        {
            var rv = GetConsideredProductionBlankTypes(ProductionBlankTypeMode);

            // The loop runs backwards from the original last index, so the types appended inside
            // it are never visited. Visiting them would make the lookup helpers throw
            // ArgumentException for a non-blank type.
            for (int i = rv.Count - 1; i >= 0; --i)
            {
                var fromTP = rv[i];

                rv.Add(GetProductionBlankSupportTypeForBlankType(fromTP));
                rv.Add(GetProductionBlankDecorationTypeForBlankType(fromTP));
            }
            
            return rv;
        }

        /// <summary>
        /// Instance form of the static overload, using this processor's ProductionBlankTypeMode.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            var rv = GetModifiedParts(ProductionBlankTypeMode);
            GC.KeepAlive(this);
            return rv;
        }

        /// <summary>
        /// <see cref="ProductionBlankTypeMode"/>
        /// note that if ProductionBlankTypeMode is Null we will still return the ToothPartType with Standard Prodction Mode
        /// </summary>
        /// <param name="ProductionBlankTypeMode"></param>
        public static ToothPartTypeCollection GetConsideredProductionBlankTypes(ProductionBlankTypeMode? ProductionBlankTypeMode)
        {
            var rv = new ToothPartTypeCollection();

            if ((ProductionBlankTypeMode.GetValueOrDefault(DentalProcessors.ProductionBlankTypeMode.Standard) & DentalProcessors.ProductionBlankTypeMode.Abutments) != 0)
            {
                rv.Add(ToothPartType.AutomaticProductionBlankAbutment);
            }

            if ((ProductionBlankTypeMode.GetValueOrDefault(DentalProcessors.ProductionBlankTypeMode.Standard) & DentalProcessors.ProductionBlankTypeMode.Standard) != 0)
            {
                rv.Add(ToothPartType.AutomaticProductionBlank);
            }

            return rv;
        }

        /// <summary>
        /// <see cref="ProductionBlankTypeMode"/>
        /// note that if ProductionBlankTypeMode is Null we will still return the ToothPartType with Standard Prodction Mode
        /// </summary>
        public virtual ToothPartTypeCollection GetConsideredProductionBlankTypes()
        {
            var rv = GetConsideredProductionBlankTypes(ProductionBlankTypeMode);
            GC.KeepAlive(this);
            return rv;
        }

        /// <summary>
        /// Maps a blank type to its support type. Any type other than the two blank types throws
        /// ArgumentException carrying the type name.
        /// </summary>
        public static ToothPartType GetProductionBlankSupportTypeForBlankType(ToothPartType blankType)
        {
            switch (blankType)
            {
                case ToothPartType.AutomaticProductionBlank:
                    {
                        return ToothPartType.AutomaticProductionBlankSupport;
                    }
                case ToothPartType.AutomaticProductionBlankAbutment:
                    {
                        return ToothPartType.AutomaticProductionBlankAbutmentSupport;
                    }
            }
            throw new ArgumentException("InvalidBlankType_" + blankType.ToString());
        }

        /// <summary>
        /// Same mapping rule as the support lookup, here for decoration types.
        /// </summary>
        public static ToothPartType GetProductionBlankDecorationTypeForBlankType(ToothPartType blankType)
        {
            switch (blankType)
            {
                case ToothPartType.AutomaticProductionBlank:
                    {
                        return ToothPartType.AutomaticProductionBlankDecoration;
                    }
                case ToothPartType.AutomaticProductionBlankAbutment:
                    {
                        return ToothPartType.AutomaticProductionBlankAbutmentDecoration;
                    }
            }
            throw new ArgumentException("InvalidBlankType_" + blankType.ToString());
        }



        /// <param name="blank"></param>
        public static ToothPart GetProductionBlankSupportForBlank(ToothPart blank)
        {
            if (blank == null)
                return null;

            var supporttype = GetProductionBlankSupportTypeForBlankType(blank.PartType);

            foreach (var tooth in blank.Teeth)
            {
                var support = tooth[supporttype];

                if (support != null) return support;

            }
            return null;
        }


        /// <summary>
        /// Keeps the units that contain at least one of the given parts, in their original order;
        /// the break adds a unit that matches several parts only once. If either list is null or
        /// empty, the input list itself is returned. Example: units [A,B], [C] and [D] with parts
        /// [C,B] give [A,B] and [C].
        /// </summary>
        public static List<List<ToothPart>> FilterProductionUnitsToThoseThatContainTheseParts(List<List<ToothPart>> pus, List<ToothPart> RestrictProductionUnitsToTheseInputParts)
        {
            if (pus != null && RestrictProductionUnitsToTheseInputParts != null && pus.Count != 0 && RestrictProductionUnitsToTheseInputParts.Count != 0)
            {
                List<List<ToothPart>> pus2 = new List<List<ToothPart>>();
                for (int n1 = 0; n1 < pus.Count; ++n1)
                {
                    var pu = pus[n1];
                    for (int n2 = 0; n2 < RestrictProductionUnitsToTheseInputParts.Count; ++n2)
                    {
                        if (pu.Contains(RestrictProductionUnitsToTheseInputParts[n2]))
                        {
                            pus2.Add(pu);
                            break;
                        }
                    }
                }
                return pus2;
            }
            return pus;
        }

        /// <summary>
        /// Collects units for this instance's ApplicableTeeth, merged-only setting and mode, then
        /// narrows them when RestrictProductionUnitsToTheseInputParts has entries.
        /// </summary>
        public List<List<ToothPart>> GetProductionUnits()
        {
            var rv = GetProductionUnits(this.ApplicableTeeth, MergedPartsOnly, ProductionBlankTypeMode);

            if (rv != null && rv.Count > 0 && RestrictProductionUnitsToTheseInputParts?.Count > 0)
                rv = FilterProductionUnitsToThoseThatContainTheseParts(rv, RestrictProductionUnitsToTheseInputParts);

            GC.KeepAlive(this);
            return rv;
        }

        /// <summary>
        /// Builds production units as lists of parts. In Standard mode, teeth are grouped into
        /// bridges and each bridge yields at most one unit. In Abutments mode, each tooth's implant
        /// abutment part becomes its own single-part unit, added after the bridge units. Null or
        /// empty teeth give an empty list.
        /// </summary>
        public static List<List<ToothPart>> GetProductionUnits(List<Tooth> tryTeeth, bool? MergedPartsOnly, ProductionBlankTypeMode? ProductionBlankTypeMode)
        {
            List<List<ToothPart>> rv = new List<List<ToothPart>>();


            if (tryTeeth != null && tryTeeth.Count > 0)
            {
                List<ToothPart> List_part_Per_ToothList;



                // A null mode counts as Standard, so bridge units are built by default.
                if ((ProductionBlankTypeMode.GetValueOrDefault(DentalProcessors.ProductionBlankTypeMode.Standard) & DentalProcessors.ProductionBlankTypeMode.Standard) != 0)
                {
                    // Types that FindBridges uses to join teeth: the merged bridge or waxup types
                    // plus the listed single-tooth and wax types.
                    ToothPartTypeCollection MergedBridgesOrWaxupsAll = ToothPartTypeCollection.MergedBridgesOrWaxups.Join(
                        new ToothPartTypeCollection(new ToothPartType[] {
                            ToothPartType.ABBridgeEBWax,
                            ToothPartType.KBBridgeEBWax,
                            ToothPartType.AutomaticMergedCrownKey,
                            ToothPartType.AutomaticReducedCrown,
                            ToothPartType.AutomaticPartAbutmentSmooth,
                            ToothPartType.AutomaticMergedPonticGingivaOnly,
                            ToothPartType.AutomaticPontic,
                            ToothPartType.AutomaticInlayOnlevel }));
                    ToothPartTypeCollection cutin = null;
                    // With the splitter-disconnecting setting on, connection surfaces go into the
                    // collection passed as FindBridges' last argument; otherwise null is passed.
                    if (DentalData.Config.ApplicationSettings.ProductionBlankBridgeSplitterDisconnecting)
                    {
                        if (cutin == null)
                            cutin = new ToothPartTypeCollection();
                        cutin.Add(ToothPartType.ConnectionSurface);
                    }
                    // A null or empty result leads to the else branch below.
                    var bridges = ToothSorter.FindBridges(tryTeeth, true, false, MergedBridgesOrWaxupsAll, cutin);



                    // The two wax bridge types take part only in bridge finding. The per-tooth
                    // scan below uses the collection without them.
                    MergedBridgesOrWaxupsAll.Remove(ToothPartType.ABBridgeEBWax);
                    MergedBridgesOrWaxupsAll.Remove(ToothPartType.KBBridgeEBWax);

                    if (bridges != null && bridges.Count > 0)
                    {
                        // One candidate unit per bridge. Parts are gathered tooth by tooth, and a
                        // tooth may reuse a merged part found on an earlier tooth.
                        foreach (ToothList bridge in bridges)
                        {
                            List_part_Per_ToothList = new List<ToothPart>();
                            foreach (Tooth tooth in bridge)
                            {
                                ToothPart mergedPart = null;
                                // A merged part already in this unit that also covers the current
                                // tooth is reused, so a part spanning several teeth enters the
                                // unit only once.
                                foreach (ToothPart part1 in List_part_Per_ToothList)
                                {
                                    if (part1.Teeth.Contains(tooth) && ToothPartTypeCollection.MergedBridgesOrWaxups.Contains(part1.PartType))
                                    {
                                        mergedPart = part1;
                                        break;
                                    }
                                }
                                if (mergedPart == null)
                                {
                                    // Otherwise the tooth's first merged part that no earlier unit
                                    // in the result holds is taken. A merged part already used by
                                    // an earlier bridge is skipped.
                                    foreach (ToothPart part in tooth.GetAllPartsByType(ToothPartTypeCollection.MergedBridgesOrWaxups))
                                    {
                                        bool alreadyUsed = false;
                                        foreach (List<ToothPart> List_part_Per_ToothList1 in rv)
                                        {
                                            if (List_part_Per_ToothList1.Contains(part))
                                            {
                                                alreadyUsed = true;
                                                break;
                                            }
                                        }

                                        if (!alreadyUsed)
                                        {
                                            mergedPart = part;
                                            break;
                                        }
                                    }
                                }

                                bool isMergedWithBridgeSplitter = false;
                                // With the splitter setting on, a merged part already processed by
                                // BridgeSplitProcessor skips the per-tooth collection below and
                                // enters the unit on its own.
                                if (DentalData.Config.ApplicationSettings.ProductionBlankBridgeSplitterDisconnecting && mergedPart != null)
                                {
                                    if (mergedPart.GetProcessorsUsed(typeof(BridgeSplitProcessor)))
                                        isMergedWithBridgeSplitter = true;
                                }

                                bool containsreduced = false;
                                bool containsreducedCrown = false;
                                if (!isMergedWithBridgeSplitter)
                                {
                                    // Collects this tooth's parts of the bridge types. The
                                    // crown-key, reduced-crown and abutment-smooth types are
                                    // always added, but of all other types only the first one is,
                                    // and containsreduced records that it was found.
                                    foreach (ToothPart tp in tooth.GetAllPartsByType(MergedBridgesOrWaxupsAll))
                                    {
                                        if (tp.PartType != ToothPartType.AutomaticMergedCrownKey && tp.PartType != ToothPartType.AutomaticReducedCrown && tp.PartType != ToothPartType.AutomaticPartAbutmentSmooth)
                                        {
                                            if (containsreduced)
                                                continue;
                                            containsreduced = true;
                                        }

                                        var containsabt = tp.PartType == ToothPartType.AutomaticPartAbutmentSmooth;
                                        // containsreducedCrown becomes true only through an
                                        // AutomaticPartAbutmentSmooth part.
                                        containsreducedCrown = containsreducedCrown || containsabt;

                                        if (!List_part_Per_ToothList.Contains(tp))
                                            List_part_Per_ToothList.Add(tp);
                                    }


                                    // When an abutment-smooth part was seen and anatomy is not
                                    // preferred, every AutomaticReducedCrown is removed from the
                                    // whole unit, including ones added for earlier teeth. The
                                    // array copy lets the list change during the loop.
                                    if (containsreducedCrown && !DentalData.Config.ApplicationSettings.ProductionBlankProcessorPreferAnatomy)
                                    {
                                        var _crownParts = List_part_Per_ToothList.ToArray();
                                        for (int i1 = 0; i1 < _crownParts.Length; i1++)
                                        {
                                            var crownToke = _crownParts[i1];
                                            if (crownToke.PartType == ToothPartType.AutomaticReducedCrown)
                                                List_part_Per_ToothList.Remove(crownToke);
                                        }
                                    }
                                }


                                // When this is true, the fallbacks below accept only parts whose
                                // type is in WaxupsReducedFirst.
                                bool containsAnatomic = tooth.GetAllPartsByType(ToothPartTypeCollection.WaxupsReducedFirst).Count > 0;




                                // A merged part found above is always added, whether or not the
                                // splitter check skipped the per-tooth collection.
                                if (mergedPart != null)
                                {
                                    if (!List_part_Per_ToothList.Contains(mergedPart))
                                        List_part_Per_ToothList.Add(mergedPart);
                                }
                                else
                                {
                                    // Without a merged part, the tooth's first part of a merged,
                                    // known-bridge or pontic type is used instead.
                                    var mergedTypes = ToothPartTypeCollection.MergedBridgesOrWaxups.Join(
                                        new ToothPartTypeCollection(
                                            ToothPartType.KnownBridge,
                                            ToothPartType.AutomaticPontic,
                                            ToothPartType.AutomaticMergedPonticGingivaOnly));

                                    bool partFound = false;
                                    foreach (var mergedPart2 in tooth.GetAllPartsByType(mergedTypes))
                                    {
                                        if (!List_part_Per_ToothList.Contains(mergedPart2))
                                            List_part_Per_ToothList.Add(mergedPart2);

                                        partFound = true;
                                        break;
                                    }

                                    // Fallbacks run only when nothing was found, no other-type
                                    // bridge part was collected above, and MergedPartsOnly is not
                                    // true. Order: a reduced part for reduced or obsolete metal
                                    // reconstructions (only when anatomy is not preferred or the
                                    // abutment length is positive), then an anatomic or
                                    // inlay-onlevel part, then a reduced part for
                                    // reduced-and-offset reconstructions.
                                    if (!partFound && !containsreduced && !MergedPartsOnly.GetValueOrDefault(false))
                                    {
                                        if (!DentalData.Config.ApplicationSettings.ProductionBlankProcessorPreferAnatomy ||
                                            tooth.GetConstructionParam(ConstructionParam.Implant_Abutment_Abt_length, false) > 0)
                                        {
                                            if (ReconstructionTypeCollection.Reduced.Contains(tooth.ReconstructionType) ||
                                                tooth.ReconstructionType == ReconstructionType.MetalModelCrownObsolete ||
                                                 tooth.ReconstructionType == ReconstructionType.MetalModelInlayOnlevelObsolete)
                                            {
                                                foreach (var part in tooth.GetAllPartsByType(ToothPartTypeCollection.ReducedParts))
                                                {
                                                    if (containsAnatomic && !ToothPartTypeCollection.WaxupsReducedFirst.Contains(part.PartType)) continue;

                                                    // An implant type that needs an abutment but has no
                                                    // ImplantAbutment part yet ends this loop without
                                                    // adding anything.
                                                    if (tooth.ImplantTypeHasAbutment && tooth[ToothPartType.ImplantAbutment] == null) break;


                                                    if (!List_part_Per_ToothList.Contains(part))
                                                        List_part_Per_ToothList.Add(part);
                                                    partFound = true;
                                                    break;
                                                }
                                            }
                                        }

                                        if (!partFound)
                                        {
                                            foreach (var part in tooth.GetAllPartsByType(ToothPartTypeCollection.AnatomicParts.Join(ToothPartType.AutomaticInlayOnlevel)))
                                            {
                                                if (containsAnatomic && !ToothPartTypeCollection.WaxupsReducedFirst.Contains(part.PartType)) continue;

                                                if (tooth.ImplantTypeHasAbutment && tooth[ToothPartType.ImplantAbutment] == null)   break;


                                                if (!List_part_Per_ToothList.Contains(part))
                                                    List_part_Per_ToothList.Add(part);
                                                partFound = true;
                                                break;
                                            }
                                        }

                                        if (!partFound && ReconstructionTypeCollection.ReducedAndOffsetSurfaces.Contains(tooth.ReconstructionType))
                                        {
                                            foreach (var part in tooth.GetAllPartsByType(ToothPartTypeCollection.ReducedParts))
                                            {
                                                if (containsAnatomic && !ToothPartTypeCollection.WaxupsReducedFirst.Contains(part.PartType)) continue;


                                                if (tooth.ImplantTypeHasAbutment && tooth[ToothPartType.ImplantAbutment] == null) break;


                                                if (!List_part_Per_ToothList.Contains(part))
                                                    List_part_Per_ToothList.Add(part);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            // Second pass over a snapshot of the unit, checking each part that has
                            // a tooth against the material rules. A false result clears the unit
                            // and stops, so one forbidden material drops the whole bridge. True or
                            // null (no rule decided) keeps the part.
                            if (List_part_Per_ToothList.Count > 0)
                            {
                                foreach (var part in List_part_Per_ToothList.ToArray())
                                {
                                    if (part.Tooth == null)
                                        continue;

                                    if (IsProductionBlankAllowedOrForbiddenMaterial(part) != false)
                                    {
                                        // A crown part pulls in its tooth's abutment-smooth part,
                                        // or failing that its reduced crown. Parts added here are
                                        // not in the snapshot, so this pass does not check their
                                        // material.
                                        if (part.PartType == ToothPartType.AutomaticCrownKey
                                            || part.PartType == ToothPartType.AutomaticCrown
                                            || part.PartType == ToothPartType.AutomaticReducedOrInlayCrown
                                            || part.PartType == ToothPartType.AutomaticReducedCrownKey)
                                        {
                                            ToothPart w1 = part.Tooth[ToothPartType.AutomaticPartAbutmentSmooth];
                                            if (w1 == null)
                                            {
                                                w1 = part.Tooth[ToothPartType.AutomaticReducedCrown];
                                                if (w1 == null)
                                                    continue;
                                            }

                                            if (!List_part_Per_ToothList.Contains(w1))
                                                List_part_Per_ToothList.Add(w1);
                                        }
                                        else if (part.PartType == ToothPartType.ABBridgeEBWax || part.PartType == ToothPartType.KBBridgeEBWax)
                                        {
                                            var pkl = part.Tooth[ToothPartType.AutomaticPartAbutmentSmooth];
                                            var prk = part.Tooth[ToothPartType.AutomaticReducedCrown];

                                            if (pkl != null)
                                                List_part_Per_ToothList.Remove(pkl);

                                            if (prk != null)
                                                List_part_Per_ToothList.Remove(prk);
                                        }

                                        continue;
                                    }

                                    List_part_Per_ToothList.Clear();
                                    break;
                                }

                                // An emptied unit, whether from a forbidden material or from
                                // finding no parts, is not added.
                                if (List_part_Per_ToothList.Count > 0)
                                    rv.Add(List_part_Per_ToothList);
                            }
                        }
                    }
                    else
                    {
                        // No bridge at all returns the empty result at once, unless the mode also
                        // includes Abutments; then the abutment units are still collected below.
                        if ((ProductionBlankTypeMode.GetValueOrDefault(DentalProcessors.ProductionBlankTypeMode.Standard) & DentalProcessors.ProductionBlankTypeMode.Abutments) == 0)
                            return rv;
                    }
                }


                // Abutment units: one per tooth, in tryTeeth order. Each uses the implant abutment
                // part or, unless MergedPartsOnly is true, its CAM variant.
                if ((ProductionBlankTypeMode.GetValueOrDefault(DentalProcessors.ProductionBlankTypeMode.Standard) & DentalProcessors.ProductionBlankTypeMode.Abutments) != 0)
                {
                    foreach (Tooth tooth in tryTeeth)
                    {
                        var possibleCandidateForAbutment = tooth[ToothPartType.AutomaticPartImplantAbutment];
                        if (possibleCandidateForAbutment == null)
                        {
                            if (!MergedPartsOnly.GetValueOrDefault(false))
                                possibleCandidateForAbutment = tooth[ToothPartType.AutomaticPartImplantAbutmentCAM];

                            if (possibleCandidateForAbutment == null)
                                continue;
                        }

                        // With the ignore setting on, a premill abutment case is skipped. A null
                        // or false result from IsPremillAbutmentCase keeps the part.
                        if (DentalData.Config.ApplicationSettings.ProductionBlankProcessorIgnorePremillAbutments)
                        {
                            if (IsPremillAbutmentCase(possibleCandidateForAbutment) == true)
                                continue;
                        }

                        var list = new List<ToothPart>();
                        list.Add(possibleCandidateForAbutment);
                        rv.Add(list);
                    }
                }
            }

            return rv;
        }

        /// <summary>
        /// returns null if no blank can or should be produced for this tooth part
        /// </summary>
        /// <param name="part"></param>
        public static ToothPart GetProductionBlankOfPartToProduce(DentalData.ToothPart part, ProductionBlankTypeMode? ProductionBlankTypeMode)
        {
            if (part == null)
                return null;

            if (ToothPartTypeCollection.ProductionBlankRelatedTypes.Contains(part.PartType))
                throw new ArgumentException(part.Name + " must not be a blank or blank related related part");

            if (part.Tooth == null)
            {
                try
                {
                    // Throwing before reporting fills in the exception's stack trace. After the
                    // report the method returns null.
                    var ex = new ArgumentException(part.Name + " has no teeth");
                    throw ex;
                }
                catch (Exception exxx)
                {
                    DentalConfig.ErrorReporting.HandleException(exxx, true);
                    return null;
                }
            }

            // Only the implant abutment part and its CAM variant use the abutment blank, support
            // and mode rules.
            bool isAbutmentAppropiateApi = part.PartType == ToothPartType.AutomaticPartImplantAbutment || part.PartType == ToothPartType.AutomaticPartImplantAbutmentCAM ? true : false;
            if (ProductionBlankTypeMode != null)
            {
                // Tests bit 1 (value 2) of the mode. An abutment part returns null when that bit
                // is clear, and a non-abutment part returns null when the mode equals Abutments
                // exactly. A null mode skips both checks.
                bool isProductionModeRelatedToAbutments = ((int)ProductionBlankTypeMode.Value >> 1 & 1) != 0;
                if (isAbutmentAppropiateApi && !isProductionModeRelatedToAbutments)
                {
                    return null;
                }
                if (ProductionBlankTypeMode == DentalProcessors.ProductionBlankTypeMode.Abutments && !isAbutmentAppropiateApi)
                {
                    return null;
                }
            }

            // Checks each tooth of the part. A blank with triangles and a support is returned if
            // it was built from one of this tooth's merged parts, either directly or through that
            // merged part's own sources.
            foreach (var restoration in part.Teeth)
            {
                var blankType = isAbutmentAppropiateApi ? ToothPartType.AutomaticProductionBlankAbutment : ToothPartType.AutomaticProductionBlank;

                var blank = restoration[blankType];
                if ((blank != null) && (blank.TriangleCount != 0))
                {
                    var supporteType = isAbutmentAppropiateApi ? ToothPartType.AutomaticProductionBlankAbutmentSupport : ToothPartType.AutomaticProductionBlankSupport;

                    // The blank counts only with a support part on the same tooth and a non-empty
                    // source list; otherwise this tooth falls through to the premill branch.
                    if (restoration[supporteType] != null && blank.MergedPartSourceToothParts != null && blank.MergedPartSourceToothParts.Count != 0)
                    {
                        foreach (var e in restoration.GetAllPartsByType(ToothPartTypeCollection.MergedParts))
                        {
                            if (blank.MergedPartSourceToothParts.Contains(e))
                                return blank;

                            if (e.MergedPartSourceToothParts != null)
                            {
                                foreach (var f in e.MergedPartSourceToothParts)
                                {
                                    if (blank.MergedPartSourceToothPartExists(f))
                                        return blank;
                                }
                            }
                        }
                        // A blank with support and sources that matched nothing moves on to the
                        // next tooth and skips the premill branch for this one.
                        continue;
                    }
                }

                // Premill branch, only for abutment parts in Abutments or AllForReportGeneration
                // mode (exact match) with the premill setting on. It returns the tooth's
                // LabAbutment part or, for an implant without interface, its AbutmentWax part.
                if (isAbutmentAppropiateApi &&
                    (ProductionBlankTypeMode == DentalProcessors.ProductionBlankTypeMode.Abutments ||
                    ProductionBlankTypeMode == DentalProcessors.ProductionBlankTypeMode.AllForReportGeneration))
                {
                    if (DentalData.Config.ApplicationSettings.NestingProductionProcessorAllowPremillAbutments)
                    {
                        // Only a true result counts. The ImplantConfig check before it rules out
                        // one null case. IsPremillAbutmentCase also returns null when the abutment
                        // part spans more than one tooth.
                        if (restoration[ToothPartType.AutomaticPartImplantAbutment] != null && restoration.ImplantConfig != null && IsPremillAbutmentCase(restoration[ToothPartType.AutomaticPartImplantAbutment]) == true)
                        {
                            ToothPart premillBlank = restoration[ToothPartType.LabAbutment];
                            if (premillBlank != null)
                                return premillBlank;
                            if (!restoration.ImplantConfig.SelectedIsWithInterface)
                            {
                                var blank2 = restoration[ToothPartType.AbutmentWax];
                                if (blank2 != null)
                                    return blank2;
                            }
                        }
                    }
                }
            }

            return null;
        }




        /// <summary>
        /// Getter: with nesting in CAD unsupported, an existing library is hidden and null is
        /// returned. A published library is returned at once. Otherwise the call blocks in
        /// WaitForMaterialBlockLibraryInBackground and then returns whatever was published, which
        /// may still be null.
        /// </summary>
        public MaterialBlockLibrary MaterialBlockLibrary
        {
            get
            {
                if (m_MaterialBlockLibrary != null && !DentalProcessorDLL.NestingInCADSupported)
                {
                    GC.KeepAlive(this);
                    return null;
                }

                if (m_MaterialBlockLibrary != null)
                {
                    return m_MaterialBlockLibrary;
                }

                WaitForMaterialBlockLibraryInBackground();

                GC.KeepAlive(this);
                return m_MaterialBlockLibrary;
            }
            // Setter: a non-null value is ignored when nesting is unsupported. The
            // background-loaded library cannot be replaced, not even by null; only
            // ResetMaterialBlockLibraryAndSetToNull clears it. The value is static, so all
            // instances share it.
            set
            {
                if (value != null && !DentalProcessorDLL.NestingInCADSupported)
                {
                    GC.KeepAlive(this);
                    return;
                }

                if (m_MaterialBlockLibrary != null && object.ReferenceEquals(m_MaterialBlockLibrary, g_MaterialBlockLibraryLoadingInBackground))
                {
                    GC.KeepAlive(this);
                    return;
                }

                m_MaterialBlockLibrary = value;
            }
        }

        /// <summary>
        /// Waiting first lets any pending load finish and publish before both references are
        /// cleared. The preamble thread field stays set, so InitMaterialBlockLibraryInBackground
        /// will not start a load again.
        /// </summary>
        public static void ResetMaterialBlockLibraryAndSetToNull()
        {
            WaitForMaterialBlockLibraryInBackground();

            g_MaterialBlockLibraryLoadingInBackground = null;
            m_MaterialBlockLibrary = null;
        }

        /// <summary>
        /// Returns true only when it starts the preamble thread. It returns false if a library
        /// exists or is loading, shutdown has begun, nesting is unsupported, or a load was started
        /// before. The callback runs once the library is published, from the completion handler or
        /// from the wait method.
        /// </summary>
        public static bool InitMaterialBlockLibraryInBackground(System.Action doThisWhenFinished)
        {
            if (m_MaterialBlockLibrary != null)
                return false;

            if (g_MaterialBlockLibraryLoadingInBackground != null)
                return false;

            if (ConfigBase.HasHardShutdownStarted)
                return false;

            if (!DentalProcessorDLL.NestingInCADSupported)
                return false;

            // Any non-null completion state means a load already reached the final step.
            if (g_MaterialBlockLibraryLoadingInBackground_RunWorkerCompleted != null)
                return false;

            if (g_MaterialBlockLibraryLoadingInBackgroundPreambleThread != null)
                return false;

            if (ConfigBase.HasHardShutdownStarted)
                return false;


            g_MaterialBlockLibraryLoadingInBackground_doThisWhenFinished = doThisWhenFinished;

            g_MaterialBlockLibraryLoadingInBackgroundPreambleThread = new System.Threading.Thread(
                new ThreadStart(MaterialBlockLibraryLoadingInBackground_Preamble));
            // A background thread does not keep the process alive at exit.
            g_MaterialBlockLibraryLoadingInBackgroundPreambleThread.IsBackground = true;
            g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone = false;
            g_MaterialBlockLibraryLoadingInBackgroundPreambleThread.Start();

            return true;
        }

        /// <summary>
        /// Blocks until the staged load has gone as far as it can, then publishes the library and
        /// runs the stored callback. It can be called at any stage. If no load was ever started, it
        /// finds nothing to wait for and no callback.
        /// </summary>
        public static void WaitForMaterialBlockLibraryInBackground()
        {
            DentalBaseDotNet.HourGlassHolder hg1 = null;
            if (g_MaterialBlockLibraryLoadingInBackgroundPreambleThread != null &&
                g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone != true &&
                g_MaterialBlockLibraryLoadingInBackgroundPreambleThread.IsAlive)
            {
                using (hg1 = new DentalBaseDotNet.HourGlassHolder())
                {
                    if (g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone != true)
                    {
                        // Polls every 100 ms until the preamble thread ends or marks itself done.
                        while (true)
                        {
                            // The preamble thread waits on this queued call. If the caller is the
                            // dispatcher thread, the call could never run while this loop blocks
                            // it, so its work is done here and the queued call is aborted, which
                            // also releases the preamble's Wait.
                            if (g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation != null)
                            {
                                if (g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation.Status !=
                                    System.Windows.Threading.DispatcherOperationStatus.Completed)
                                {
                                    MaterialBlockLibraryLoadingInBackground_Preamble_MustRunOnMainThread();
                                    g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation.Abort();
                                }
                            }

                            Thread.Sleep(100);

                            if (!g_MaterialBlockLibraryLoadingInBackgroundPreambleThread.IsAlive)
                                break;

                            if (g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone == true)
                                break;
                        }
                    }
                }
            }
            // If the final step was queued but has not run yet, the queued call is aborted and the
            // step runs here, so the library is built without waiting for the dispatcher to go
            // idle.
            if (g_MaterialBlockLibraryLoadingInBackground_FinalInvoked == true &&
                g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone != true)
            {
                Exception ex = null;
                try
                {
                    if (g_MaterialBlockLibraryLoadingInBackground_FinalInvokeOperation != null)
                        g_MaterialBlockLibraryLoadingInBackground_FinalInvokeOperation.Abort();
                }
                catch (Exception exx)
                {
                    ex = exx;//unexpected, should not happen
                    DentalConfig.ErrorReporting.HandleException(ex, true);
                }
                if (g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone != true)
                {
                    MaterialBlockLibraryLoadingInBackground_Final();
                }
            }
            // Waits for the library's own asynchronous loading before publishing it, so this
            // method never hands out a library that is still loading.
            if (g_MaterialBlockLibraryLoadingInBackground != null)
            {
                g_MaterialBlockLibraryLoadingInBackground.WaitLoadingAsyncToFinishIfRunning();

                // This replaces any library set earlier through the setter.
                m_MaterialBlockLibrary = g_MaterialBlockLibraryLoadingInBackground;
            }
            // Taking and clearing the callback before invoking it means the completion handler,
            // which does the same, will not run it again.
            var doThisWhenFinished = g_MaterialBlockLibraryLoadingInBackground_doThisWhenFinished;
            g_MaterialBlockLibraryLoadingInBackground_doThisWhenFinished = null;
            if (doThisWhenFinished != null)
                doThisWhenFinished();
        }

        /// <summary>
        /// Directory used both for prototype creation in the preamble and for the library built in
        /// the final step.
        /// </summary>
        public static string MaterialBlockLibraryPrototypePath => DentalData.Config.ApplicationSettings.MaterialBlockLibraryPrototypeDir;

        /// <summary>
        /// After the base undo, restores each backed-up part's use count and
        /// ProductionBlankFinishedWithBlank value. Parts already collected or disposed are skipped.
        /// </summary>
        public override void UndoAction()
        {
            base.UndoAction();

            if (_inputPartInfoBackup.Count > 0)
            {
                for (int i = 0; i < _inputPartInfoBackup.Count; ++i)
                {
                    var backup = _inputPartInfoBackup[i];
                    var weakPart = backup.Item1;
                    if (weakPart == null)
                        continue;

                    var part = weakPart.Target;
                    if (part != null && !part.IsDisposedViewerObject)
                    {
                        part.SetProcessorsUsedCount(GetType(), backup.Item2);
                        part.SetMeshData_Int("ProductionBlankFinishedWithBlank", backup.Item3);
                    }
                }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Saves the counters for every part in the current production units. With overwrite, the
        /// list is cleared first. Without it, an existing entry keeps its older values, so the
        /// first snapshot wins. A part that appears in two units is stored once.
        /// </summary>
        public override void UndoActionStoreBackup(bool overWriteExistingBackup)
        {
            base.UndoActionStoreBackup(overWriteExistingBackup);

            if (overWriteExistingBackup)
                _inputPartInfoBackup.Clear();

            var productionUnits = GetProductionUnits();
            if (productionUnits != null && productionUnits.Count != 0)
            {
                foreach (var productionUnit in productionUnits)
                {
                    if (productionUnit == null || productionUnit.Count == 0)
                        continue;

                    foreach (var part in productionUnit)
                    {
                        int processorsUsedCount = part.GetProcessorsUsedCount(GetType());
                        int? finishedWithBlank = part.GetMeshData_Int("ProductionBlankFinishedWithBlank");

                        // Matching is by reference through the weak target, so entries whose part
                        // was collected no longer match anything.
                        int existingIndex = -1;
                        for (int i = 0; i < _inputPartInfoBackup.Count; ++i)
                        {
                            var weakPart = _inputPartInfoBackup[i].Item1;
                            if (weakPart != null && object.ReferenceEquals(weakPart.Target, part))
                            {
                                existingIndex = i;
                                break;
                            }
                        }

                        if (existingIndex >= 0)
                        {
                            // With overwrite, the entry is refreshed in place and keeps the same
                            // weak reference.
                            if (overWriteExistingBackup)
                                _inputPartInfoBackup[existingIndex] = new Tuple<WeakReferenceT<ToothPart>, int, int?>(_inputPartInfoBackup[existingIndex].Item1, processorsUsedCount, finishedWithBlank);
                            continue;
                        }

                        _inputPartInfoBackup.Add(new Tuple<WeakReferenceT<ToothPart>, int, int?>(new WeakReferenceT<ToothPart>(part), processorsUsedCount, finishedWithBlank));
                    }
                }
            }

            GC.KeepAlive(this);
        }


        /// <summary>
        /// Completion handler of the library's asynchronous load. It marks the stage complete,
        /// publishes the library unless one was already set, and runs the stored callback unless
        /// shutdown has begun.
        /// </summary>
        private static void MaterialBlockLibraryLoadingInBackground_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            g_MaterialBlockLibraryLoadingInBackground_RunWorkerCompleted = true;


            if (m_MaterialBlockLibrary == null)
                m_MaterialBlockLibrary = g_MaterialBlockLibraryLoadingInBackground;

            if (!ConfigBase.HasHardShutdownStarted)
            {
                var doThisWhenFinished = g_MaterialBlockLibraryLoadingInBackground_doThisWhenFinished;
                g_MaterialBlockLibraryLoadingInBackground_doThisWhenFinished = null;
                if (doThisWhenFinished != null)
                    doThisWhenFinished();
            }
        }



        /// <summary>
        /// Body of the preamble thread. Stage order: Nesting.InitStatic under an hourglass; CNC and
        /// blank library setup; a dispatcher call that must finish before prototypes are created;
        /// then queuing of the final step. Every early return leaves the final step unqueued.
        /// </summary>
        private static void MaterialBlockLibraryLoadingInBackground_Preamble()
        {
            try
            {
                // False here means the final step is not pending. It turns true only after
                // prototype creation has been attempted.
                g_MaterialBlockLibraryLoadingInBackground_FinalInvoked = false;

                if (ConfigBase.HasHardShutdownStarted)
                    return;

                if (m_MaterialBlockLibrary != null)
                    return;

                // Without a WPF application or a live dispatcher the later stages cannot be
                // queued, so the load stops here.
                if (System.Windows.Application.Current == null)
                    return;
                if (System.Windows.Application.Current.Dispatcher == null || System.Windows.Application.Current.Dispatcher.HasShutdownStarted)
                    return;
                {
                    try
                    {
                        using (new DentalGUIHelper.HourGlassHolder())
                        {
                            Nesting.InitStatic();
                        }
                    }
                    catch (Exception e)
                    {
                        // Failures during shutdown are dropped silently; otherwise they are
                        // reported and the load ends.
                        if (ConfigBase.HasHardShutdownStarted)
                            return;
                        ErrorReporting.HandleException(new Exception("MaterialBlockLibraryLoadingInBackground_Preamble NestingInitStatic crash", e));
                        return;
                    }
                    try
                    {
                        // These setup calls run on the background thread before the dispatcher is
                        // asked for anything.
                        RunCNCProcess.InitStatic();
                        Nesting.InitBlankLibraryAndMachineDescriptors();

                        // Queued at ApplicationIdle and awaited. The wait method may run this work
                        // itself and abort the call, which also ends this Wait.
                        g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation = System.Windows.Application.Current.Dispatcher.BeginInvoke(
                            new Action(MaterialBlockLibraryLoadingInBackground_Preamble_MustRunOnMainThread),
                            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                        g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation.Wait();

                        try
                        {
                            // A failure in prototype creation is reported but does not stop the
                            // load; the final step is queued regardless.
                            var ao = new AsyncOperationWatchDog();
                            MaterialBlockLibrary.CreatePrototypes(MaterialBlockLibraryPrototypePath, false, ao, true);
                        }
                        catch (Exception e4)
                        {
                            ErrorReporting.HandleException(new Exception("ProductionBlankProcessor could not CreatePrototypes", e4));
                        }

                        // Both flags are set before queuing. A waiter that leaves its polling loop
                        // on the done flag therefore already sees the final step as pending and
                        // can run it itself.
                        g_MaterialBlockLibraryLoadingInBackground_FinalInvoked = true;
                        g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone = true;
                        g_MaterialBlockLibraryLoadingInBackground_FinalInvokeOperation = System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(
                            MaterialBlockLibraryLoadingInBackground_Final),
                            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    }
                    catch (Exception e)
                    {
                        if (ConfigBase.HasHardShutdownStarted)
                            return;
                        ErrorReporting.HandleException(new Exception("MaterialBlockLibraryLoadingInBackground_Preamble crash", e));
                        return;
                    }
                }
            }
            finally
            {
                g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone = true;//needed if returning early because of internal problem (should not happen) or CheckAccess does not resume
            }
        }

        /// <summary>
        /// Builds the library with the completion handler attached. The condition reduces to the
        /// done flag not being true, and the flag is true after any run, early returns included. So
        /// the body runs once, whether the dispatcher or the wait method calls it first.
        /// </summary>
        private static void MaterialBlockLibraryLoadingInBackground_Final()
        {
            if (
                g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone != true &&
                g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone != false ||
                g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone == false)
            {
                g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone = false;
                try
                {
                    // An already published library makes this step do nothing; the finally block
                    // still marks it done.
                    if (m_MaterialBlockLibrary != null)
                        return;

                    if (ConfigBase.HasHardShutdownStarted)
                        return;

                    // False marks the load as past the final step, which blocks new starts even
                    // before the completion handler sets it true.
                    g_MaterialBlockLibraryLoadingInBackground_RunWorkerCompleted = false;


                    // The handler passed here later publishes the library and runs the stored
                    // callback.
                    g_MaterialBlockLibraryLoadingInBackground = new MaterialBlockLibrary(MaterialBlockLibraryPrototypePath, true,
                        true, new RunWorkerCompletedEventHandler(MaterialBlockLibraryLoadingInBackground_RunWorkerCompleted), true);


                    if (ConfigBase.HasHardShutdownStarted)
                        return;
                }
                finally
                {
                    g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone = true;
                }
            }
            return;
        }

        /// <summary>
        /// Runs on the dispatcher thread, or inline in the wait method. The property is read only
        /// for the effect of its getter, and the value is discarded.
        /// </summary>
        private static void MaterialBlockLibraryLoadingInBackground_Preamble_MustRunOnMainThread()
        {
            DentalBaseDotNet.HourGlassHolder hg1 = null;
            {
                using (hg1 = new DentalBaseDotNet.HourGlassHolder())
                {
                    var test = MaterialBlockLibraryEntry.tempNesting;
                }
            }
        }


        /// <summary>
        /// Uses Material, or MaterialName when Material is null or whitespace. A null part counts
        /// as forbidden (false).
        /// </summary>
        public static bool? IsProductionBlankAllowedOrForbiddenMaterial(ToothPart tp)
        {
            if (tp == null)
                return false;

            string materialString = tp.Material;
            if (string.IsNullOrWhiteSpace(materialString))
                materialString = tp.MaterialName;

            return IsProductionBlankAllowedOrForbiddenMaterial(materialString);
        }


        /// <summary>
        /// Each pattern is compiled from its setting on first use and then cached for the process,
        /// so later edits to the setting are not picked up.
        /// </summary>
        static System.Text.RegularExpressions.Regex m_ProductionBlankProcessorAlwaysMaterialRegEx = null;
        static System.Text.RegularExpressions.Regex m_ProductionBlankProcessorForbiddenMaterialRegEx = null;

        /// <param name="materialName">NULL for material unkown</param>
        public static bool? IsProductionBlankAllowedOrForbiddenMaterial(string materialName)
        {
            Exception exe2 = null;
            Exception exe3 = null;
            // Null becomes empty and other names are trimmed, so surrounding spaces never affect
            // the match.
            if (materialName == null)
                materialName = "";
            else
                materialName = materialName.Trim();

            //forbidden RegEx

            bool check1Success = false;
            if (!string.IsNullOrWhiteSpace(DentalData.Config.ApplicationSettings.ProductionBlankProcessorMaterialForbiddenRegEx))
            {
                if (m_ProductionBlankProcessorForbiddenMaterialRegEx == null)
                {
                    try
                    {
                        // IgnorePatternWhitespace makes unescaped spaces in the pattern itself
                        // meaningless. IgnoreCase with CultureInvariant matches
                        // case-insensitively, whatever the current culture.
                        m_ProductionBlankProcessorForbiddenMaterialRegEx = new System.Text.RegularExpressions.Regex(
                            DentalData.Config.ApplicationSettings.ProductionBlankProcessorMaterialForbiddenRegEx,
                            (System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                            (System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace |
                            System.Text.RegularExpressions.RegexOptions.CultureInvariant)));
                    }
                    catch (Exception exx)
                    {
                        exe2 = exx;

                        var mit = DentalData.Config.ApplicationSettings.ProductionBlankProcessorMaterialForbiddenRegEx;
                        DentalConfig.ErrorReporting.HandleException(new Exception("Invalid regex setting ProductionBlankProcessorMaterialForbiddenRegEx =" + mit, exe2));

                        // Clearing the setting after reporting means an invalid pattern is
                        // reported once, and afterwards this check is skipped.
                        DentalData.Config.ApplicationSettings.ProductionBlankProcessorMaterialForbiddenRegEx = null;
                    }
                }
                if (m_ProductionBlankProcessorForbiddenMaterialRegEx != null)
                {
                    if(m_ProductionBlankProcessorForbiddenMaterialRegEx.IsMatch(materialName))
                        return false;

                    // Reaching here means the forbidden pattern was applied and did not match.
                    check1Success = true;
                }
            }

            //always Material

            if (!string.IsNullOrWhiteSpace(DentalData.Config.ApplicationSettings.ProductionBlankProcessorMaterialAlwaysRequiredRegEx))
            {
                // Once a required pattern is configured, an empty name never passes, even if the
                // pattern cannot be compiled.
                if (string.IsNullOrWhiteSpace(materialName))
                    return false;

                if (m_ProductionBlankProcessorAlwaysMaterialRegEx == null)
                {
                    try
                    {
                        m_ProductionBlankProcessorAlwaysMaterialRegEx = new System.Text.RegularExpressions.Regex(
                        DentalData.Config.ApplicationSettings.ProductionBlankProcessorMaterialAlwaysRequiredRegEx,
                        (System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                        (System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace |
                        System.Text.RegularExpressions.RegexOptions.CultureInvariant)));

                    }
                    catch (Exception exx)
                    {
                        exe3 = exx;

                        var mit = DentalData.Config.ApplicationSettings.ProductionBlankProcessorMaterialAlwaysRequiredRegEx;
                        DentalConfig.ErrorReporting.HandleException(new Exception("Invalid regex setting ProductionBlankProcessorAlwaysMaterialRegEx =" + mit, exe3));

                        DentalData.Config.ApplicationSettings.ProductionBlankProcessorMaterialAlwaysRequiredRegEx = null;
                    }
                }

                // When compilation failed this block is skipped, and the result falls back to the
                // outcome of the forbidden check.
                if (m_ProductionBlankProcessorAlwaysMaterialRegEx != null)
                {
                    if (m_ProductionBlankProcessorAlwaysMaterialRegEx.IsMatch(materialName))
                        return true;

                    return false;
                }
            }

            if (check1Success)
            {
                return true;
            }
            return null;
        }

        public ProductionBlankTypeMode? ProductionBlankTypeMode => _ProductionBlankTypeMode;


        /// <summary>
        /// Null when the part is null, does not span exactly one tooth, or its tooth has no implant
        /// config. Otherwise: false for an interface selection; true when the selection contains
        /// premill or the tooth has a LabAbutment part; false in all other cases.
        /// </summary>
        public static bool? IsPremillAbutmentCase(ToothPart tp)
        {
            if (tp != null)
            {
                if (tp.Teeth.Count == 1)
                {
                    var tooth = tp.Tooth;
                    var sic = tooth.ImplantConfig;
                    if (sic != null)
                    {
                        if (sic.SelectedIsWithInterface)
                            return false;

                        if (sic.SelectedContainsPremill)
                            return true;

                        if (tooth[ToothPartType.LabAbutment] != null)
                            return true;

                        return false;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Links a merged part to the one production blank that covers exactly its teeth, and marks
        /// the part finished with that blank, when the blank's qualifying sources allow it. Nothing
        /// happens for null, disposed, empty, toothless or unmerged parts, for types saved without
        /// merging, or when the part has no merged sources.
        /// </summary>
        public static void MergePartsOnExistingBlanksTransferMergedSourcePartInfoFromUnmergedSourceToMergedParts(ToothPart mergedPart)
        {
            if (mergedPart != null)
            {
                if (mergedPart.IsDisposedViewerObject == false && mergedPart.TriangleCount > 0)
                {
                    if (mergedPart.Tooth != null)
                    {
                        if (ToothPartTypeCollection.MergedParts.Contains(mergedPart.PartType))
                        {
                            if (!ToothPartTypeCollection.PartsThatAreSavedWithoutMerging.Contains(mergedPart.PartType))
                            {
                                // The merged part's own sources; later, only blank sources that
                                // also appear here are counted.
                                List<ToothPart> it = mergedPart.MergedPartSourceToothParts;
                                if (it != null && it.Count > 0)
                                {
                                    List<ToothPart> list = new List<ToothPart>();
                                    foreach (Tooth tp in mergedPart.Teeth)
                                    {
                                        // The blank type depends only on the merged part's type,
                                        // so it is the same on every tooth.
                                        var pkk = ConstructionInfoFileWriter.GetProductionBlankTypeOfPartToProduce(mergedPart.PartType);

                                        ToothPart productionBlankPart = tp.GetPartByType(pkk);

                                        if (productionBlankPart != null)
                                        {
                                            // A blank that is empty, or whose teeth are not
                                            // exactly the merged part's teeth, aborts the whole
                                            // method and leaves both parts unchanged.
                                            if (productionBlankPart.TriangleCount == 0 ||
                                                productionBlankPart.Teeth.Count != mergedPart.Teeth.Count ||
                                                productionBlankPart.TeethSharedWith(mergedPart.Teeth).Count < productionBlankPart.Teeth.Count)
                                                return;

                                            if (!list.Contains(productionBlankPart))
                                                list.Add(productionBlankPart);
                                        }
                                    }
                                    // Proceeds only when exactly one distinct blank was found on
                                    // the part's teeth.
                                    if (list.Count > 0 && list.Count == 1)
                                    {
                                        var blank = list[0];
                                        List<ToothPart> blankSources = blank.MergedPartSourceToothParts;
                                        if (blankSources != null && blankSources.Count > 0)
                                        {
                                            bool foundNotFinishedPart = false;
                                            bool foundQualifiedPart = true;
                                            // Only the blank's live, unmerged sources that have a
                                            // tooth and are also sources of the merged part count.
                                            // A positive ProductionBlankFinishedWithBlank value
                                            // sets foundNotFinishedPart; a bottom or
                                            // reconstruction part without it clears
                                            // foundQualifiedPart.
                                            foreach (ToothPart tp in blankSources)
                                            {
                                                if (tp != null && tp.IsDisposedViewerObject == false)
                                                {
                                                    if (!ToothPartTypeCollection.MergedParts.Contains(tp.PartType) && tp.Tooth != null)
                                                    {
                                                        if (it.Contains(tp))
                                                        {
                                                            int? finisheTp1 = tp.GetMeshData_Int("ProductionBlankFinishedWithBlank");
                                                            if (finisheTp1.GetValueOrDefault(-1) > 0)
                                                            {
                                                                foundNotFinishedPart = true;
                                                                continue;
                                                            }
                                                            else if (ToothPartTypeCollection.Bottoms.Contains(tp.PartType) || ToothPartTypeCollection.Reconstructions.Contains(tp.PartType))
                                                            {
                                                                foundQualifiedPart = false;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            // Example: the sources are a reconstruction with value
                                            // 1 and a bottom with no value. foundNotFinishedPart
                                            // is true but foundQualifiedPart is false, so nothing
                                            // changes. If the bottom also has value 1, the merged
                                            // part gets value 1 and joins the blank's sources.
                                            if (foundNotFinishedPart && foundQualifiedPart)
                                            {
                                                int? productionBlankFinish = 1;
                                                mergedPart.SetMeshData_Int("ProductionBlankFinishedWithBlank", productionBlankFinish);
                                                blank.MergedPartSourceToothPartAdd(mergedPart);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Both branches clear the undo snapshot and then call the base Dispose with the same flag.
        /// The try/finally runs the base disposal even if clearing throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManagedState();
                }
                finally
                {
                    base.Dispose(true);
                }
                return;
            }

            {
                try
                {
                    ReleaseInputPartInfoBackup();
                }
                finally
                {
                    base.Dispose(false);
                }
                return;
            }
        }
    }
}
