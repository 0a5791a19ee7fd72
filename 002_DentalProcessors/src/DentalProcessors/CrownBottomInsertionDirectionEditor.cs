/*
 * Runs insertion-direction edit sessions for crown bottoms. A start call first destroys edit parts
 * that other creators own on the jaw. It then opens sessions per bridge and per single tooth, each
 * with its own axis colour, and stores a per-tooth InsertionEditSession holding the tooth, average
 * and occlusal axes. When a reference tooth is chosen, the aggregate (bridge average) parts are
 * backed up and destroyed; they are rebuilt from the backups when the reference is cleared.
 * Conflict checks are merged into one running InsertionLimitStatus, and FinishInsertionEditSession
 * empties all bookkeeping.
 */
using System.Collections.Generic;
using System.Drawing;
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;

namespace DentalProcessors
{
    public partial class CrownBottomInsertionDirectionEditor : AverageInsertionDirectionEditor
    {
        #region Fields

        /// <summary>
        /// Per-tooth session built by DetermineToothRefAxis. Update paths read its AverageAxis
        /// without a null check, so any tooth carrying a part from this editor is expected to have
        /// an entry here.
        /// </summary>
        private Dictionary<Tooth, InsertionEditSession> InsertionEditSessions;
        /// <summary>
        /// Edit axes of aggregate parts destroyed when a reference tooth was set.
        /// RestoreAverageEditAxes rebuilds a part for each one and then empties the list.
        /// </summary>
        private List<AxisEditInfo3D> AverageEditAxesBackup;
        /// <summary>
        /// Maps each average edit axis to the individual per-tooth parts it drives. It is used to
        /// rebuild an aggregate part and to drop an average axis once its last tooth part is gone.
        /// </summary>
        private Dictionary<AxisEditInfo3D, List<AngleEditToothPart>> InsertionAngleEditToothPartsPerAverageAxis;
        /// <summary>
        /// Worst violation seen since the last reset. It changes only through
        /// UpdateInsertionLimitStatus or an explicit reset at the start of a pass.
        /// </summary>
        private InsertionLimitStatus _currentInsertionLimitStatus = InsertionLimitStatus.NoViolation;

        #endregion

        #region Properties

        public InsertionLimitStatus CurrentInsertionLimitStatus
        {
            get { return _currentInsertionLimitStatus;}
        }

        #endregion

        #region Constructor

        public CrownBottomInsertionDirectionEditor(IAngleEditToothPartCreator creator, ToothPartTypeCollection visibilityTypes) :
            base(creator, visibilityTypes)
        {
            AverageEditAxesBackup = new List<AxisEditInfo3D>();
            InsertionEditSessions = new Dictionary<Tooth,InsertionEditSession>();
            InsertionAngleEditToothPartsPerAverageAxis = new Dictionary<AxisEditInfo3D,List<AngleEditToothPart>>();
        }

        #endregion

        #region Public

        /// <summary>
        /// Prefers the session's average axis and falls back to the tooth's own axis. It returns
        /// Vec3.NaN when there is no session or neither axis exists, so callers must test for NaN
        /// rather than null.
        /// </summary>
        public Vec3 GetCommonAxis(Tooth t)
        {
            if ((t != null) && (InsertionEditSessions != null) && InsertionEditSessions.ContainsKey(t))
            {
                InsertionEditSession aies = InsertionEditSessions[t];
                if (aies != null)
                {
                    AxisInfo3D avgInfo3D = aies.AverageAxis;
                    if (avgInfo3D != null)
                    {
                        return avgInfo3D.Axis;
                    }
                    AxisInfo3D aInfo3D = aies.ToothAxis;
                    if (aInfo3D != null)
                    {
                        return aInfo3D.Axis;
                    }
                }
            }
            return Vec3.NaN;
        }

        /// <summary>
        /// Null or empty input does nothing. Bridges take colour indices 0 to bridges.Count-1 and
        /// single teeth continue after them. For example, 2 bridges and 3 single teeth use indices
        /// 0 to 4 out of a total of 5.
        /// </summary>
        public void StartInsertionEditSession(List<Tooth> teeth, Tooth referenceTooth, bool showErrors3D, bool relativeToOcclusal, bool isShowingAngleNumbers)
        {
            if ((teeth != null) && (teeth.Count > 0))
            {
                // Only the first tooth's jaw is cleaned of other creators' parts.
                FinishOtherInsertionEditSessions(teeth[0]);

                _currentInsertionLimitStatus = InsertionLimitStatus.NoViolation;

                List<ToothList> bridges = null;
                List<Tooth> teethWithoutBridges = null;
                // Splits the teeth into bridges and remaining single teeth. Both out lists are
                // used below without a null check.
                ToothSorter.FindBridges(teeth, false, true, out bridges, out teethWithoutBridges);
                int totalBridgeAndSingleToothCount = teethWithoutBridges.Count + bridges.Count;

                for (int i = 0; i < bridges.Count; i++)
                {
                    Color axisColor = AxisInfo.DetermineAxisColor(i, totalBridgeAndSingleToothCount);

                    // always the reference tooth of tooth strip, not of the current bridge
                    StartInsertionEditSession(bridges[i], referenceTooth, false, axisColor, false, relativeToOcclusal, true,
                                              isShowingAngleNumbers);
                }

                for (int i = 0; i < teethWithoutBridges.Count; i++)
                {
                    Color axisColor = AxisInfo.DetermineAxisColor(bridges.Count + i, totalBridgeAndSingleToothCount);

                    // Each single tooth is wrapped in a one-element list so it goes through the
                    // same overload as a bridge.
                    List<Tooth> tList = new List<Tooth>(1);
                    tList.Add(teethWithoutBridges[i]);

                    // always the reference tooth of tooth strip, not of the current bridge
                    StartInsertionEditSession(tList, referenceTooth, false, axisColor, false, relativeToOcclusal, true,
                                              isShowingAngleNumbers);
                }

                // Conflicts are checked only after every session exists, because each check
                // compares against the edit axes of all teeth in the list.
                if (showErrors3D)
                {
                    UpdateConflictingAxes(teeth);
                }
            }
        }

        /// <summary>
        /// Recomputes axes and conflicts for every part this editor created on the given teeth. The
        /// status is reset first, so afterwards it reflects only this pass.
        /// </summary>
        public void UpdateInsertionEditSession(List<Tooth> teeth, bool showErrors3D)
        {
            if (teeth != null)
            {
                _currentInsertionLimitStatus = InsertionLimitStatus.NoViolation;
                // Collected once before the loop, so every part is checked against the same set of
                // edit axes.
                List<AxisEditInfo3D> editAxes = GetInsertionAxisInfosFromTeeth(teeth);
                foreach (Tooth tooth in teeth)
                {
                    List<ToothPart> parts = tooth.GetAllPartsByType(ToothPartType.AngleEditToothPart);
                    InsertionEditSession insertionEditSession = null;
                    InsertionEditSessions.TryGetValue(tooth, out insertionEditSession);
                    foreach (AngleEditToothPart aetp in parts)
                    {
                        if (
                            (aetp != null) &&
                            ReferenceEquals(aetp.Creator, Creator)
                            )
                        {
                            // Aggregate parts keep their colour. Only individual tooth axes are
                            // recoloured by whether the tooth has a problematic insertion.
                            if (ColorizeProblematicInsertion && (! aetp.IsAggregate))
                            {
                                Color insertionColor = InsertionDirectionProcessor.GetInsertionColor(InsertionDirectionProcessor.HasProblematicInsertion(tooth));
                                aetp.EditAxis.AxisColor = insertionColor;
                            }

                            UpdateAxesAndFinalize(aetp, showErrors3D, editAxes, insertionEditSession.AverageAxis);
                        }
                    }

                    // The visualization is refreshed once per tooth, after all its parts are
                    // updated.
                    tooth.UpdateAxisVisualization();
                }
            }
        }

        /// <summary>
        /// Reassigns reference axes when the reference tooth or occlusal mode changes. With no
        /// reference tooth, previously destroyed average parts are rebuilt first. With a reference
        /// tooth, every aggregate part is collected, its edit axis is backed up, and the part is
        /// destroyed, so a later call with null can restore it.
        /// </summary>
        public void UpdateInsertionEditSessionReference(List<Tooth> teeth, Tooth referenceTooth, bool showErrors3D, bool relativeToOcclusal)
        {
            if (teeth != null)
            {
                List<AxisEditInfo3D> editAxes = GetInsertionAxisInfosFromTeeth(teeth);
                AxisInfo3D refAxis = null;
                InsertionEditSession refIAES = null;
                InsertionEditSession iaes = null;
                if (referenceTooth == null)
                {
                    // Restoring before the loop means the rebuilt aggregate parts are also visited
                    // and updated below.
                    RestoreAverageEditAxes(relativeToOcclusal);
                }
                else
                {
                    // If the reference tooth has no session, refAxis stays null and each tooth's
                    // own session axes are used instead.
                    if (InsertionEditSessions.TryGetValue(referenceTooth, out refIAES))
                    {
                        refAxis = refIAES.ToothAxis;
                    }
                }
                
                // A bridge part is attached to every tooth of the bridge, so it is met once per
                // tooth. Contains keeps a single entry, and destruction waits until every tooth
                // has been visited.
                List<ToothPart> bridgePartsToRemove = new List<ToothPart>();
                _currentInsertionLimitStatus = InsertionLimitStatus.NoViolation;
                foreach (Tooth tooth in teeth)
                {
                    List<ToothPart> parts = tooth.GetAllPartsByType(ToothPartType.AngleEditToothPart);
                    iaes = null;
                    InsertionEditSessions.TryGetValue(tooth, out iaes);
                    foreach (AngleEditToothPart aetp in parts)
                    {
                        if (
                            (aetp != null) && 
                            ReferenceEquals(aetp.Creator, Creator)
                            )
                        {
                            if (aetp.IsAggregate && (referenceTooth != null))
                            {
                                if (!bridgePartsToRemove.Contains(aetp))
                                {
                                    bridgePartsToRemove.Add(aetp);
                                }
                            }
                            else
                            {
                                // Read before the reference axis is replaced, so the
                                // interactability decision below uses the part's original
                                // reference type.
                                bool isInsertion = aetp.ReferenceAxis.IsInsertion;

                                // Priority is the reference tooth's axis, then the average axis
                                // when not relative to occlusal, otherwise the occlusal axis. A
                                // missing average axis also falls through to the occlusal branch.
                                // The IsAverage and IsOcclusal checks skip reassignment when the
                                // current reference is already of that kind.
                                if (refAxis != null)
                                {
                                    aetp.ReferenceAxis = refAxis;
                                }
                                else if (iaes != null)
                                {
                                    if (!relativeToOcclusal && (iaes.AverageAxis != null))
                                    {
                                        if (!aetp.ReferenceAxis.IsAverage)
                                        {
                                            aetp.ReferenceAxis = iaes.AverageAxis;
                                        }
                                    }
                                    else if (!aetp.ReferenceAxis.IsOcclusal)
                                    {
                                        aetp.ReferenceAxis = iaes.OcclusalAxis;
                                    }
                                }

                                if (!aetp.IsAggregate)
                                {
                                    bool isSameAsReferenceTooth = ReferenceEquals(referenceTooth, tooth);
                                    // Interactability changes only if the original reference was
                                    // an insertion axis or a reference tooth is set. The reference
                                    // tooth's own axis becomes fixed and keeps its initial colour;
                                    // all other axes become editable.
                                    if (isInsertion || (referenceTooth != null))
                                    {
                                        aetp.EditAxis.IsInteractable = !isSameAsReferenceTooth;
                                        aetp.EditAxis.IsKeepingInitialColor = isSameAsReferenceTooth;
                                    }

                                    // The reference tooth shows the tooth-axis colour. Other teeth
                                    // get the problem colour when colourizing is on, else the
                                    // plain edit colour.
                                    if (isSameAsReferenceTooth)
                                    {
                                        aetp.EditAxis.AxisColor = InsertionDirectionEditor.ToothAxisColor;
                                    }
                                    else if (ColorizeProblematicInsertion)
                                    {
                                        Color insertionColor = InsertionDirectionProcessor.GetInsertionColor(InsertionDirectionProcessor.HasProblematicInsertion(tooth));
                                        aetp.EditAxis.AxisColor = insertionColor;
                                    }
                                    else
                                    {
                                        aetp.EditAxis.AxisColor = EditAxisColor;
                                    }
                                }

                                // The status was reset above, so the conflicts found in this loop
                                // alone decide CurrentInsertionLimitStatus.
                                UpdateAxesAndFinalize(aetp, showErrors3D, editAxes, iaes.AverageAxis);
                            }
                        }
                    }
                }

                // Each removed aggregate's edit axis is backed up once, before the part is
                // destroyed. RestoreAverageEditAxes later finds its per-tooth parts through
                // InsertionAngleEditToothPartsPerAverageAxis.
                foreach (AngleEditToothPart aetp in bridgePartsToRemove)
                {
                    if (!AverageEditAxesBackup.Contains(aetp.EditAxis))
                    {
                        AverageEditAxesBackup.Add(aetp.EditAxis);
                    }

                    Destroy(aetp, Creator);
                }

                bridgePartsToRemove.Clear();
            }
        }

        /// <summary>
        /// Base cleanup runs first. Then all three collections are emptied whatever
        /// onlyFinishOwnSession is, so no backup, mapping or session carries into the next start.
        /// </summary>
        public override void FinishInsertionEditSession(List<Tooth> teeth, bool onlyFinishOwnSession)
        {
            base.FinishInsertionEditSession(teeth, onlyFinishOwnSession);
            AverageEditAxesBackup.Clear();
            InsertionEditSessions.Clear();
            InsertionAngleEditToothPartsPerAverageAxis.Clear();
        }

        #endregion

        #region Protected

        /// <summary>
        /// Aggregate parts are detached from every source tooth of their edit axis; individual
        /// parts only from their own tooth. Bookkeeping is dropped only when another creator causes
        /// the removal. When this editor removes a part itself, the backup and mapping stay so the
        /// average part can be rebuilt.
        /// </summary>
        protected override void RemoveFromTooth(AngleEditToothPart partToRemove, bool isDestroyedByOtherCreator)
        {
            if (partToRemove.IsAggregate)
            {
                if (isDestroyedByOtherCreator)
                {
                    AverageEditAxesBackup.Remove(partToRemove.EditAxis);
                    InsertionAngleEditToothPartsPerAverageAxis.Remove(partToRemove.EditAxis);
                }

                foreach (Tooth tooth in partToRemove.EditAxis.SourceTeeth)
                {
                    tooth.RemovePart(partToRemove);
                    if (isDestroyedByOtherCreator)
                    {
                        if (InsertionEditSessions != null)
                        {
                            InsertionEditSessions.Remove(tooth);
                        }
                    }
                }
            }
            else
            {
                if (isDestroyedByOtherCreator)
                {
                    if (InsertionEditSessions != null)
                    {
                        InsertionEditSessions.Remove(partToRemove.Tooth);
                    }
                    AxisEditInfo3D aeToRemove = null;
                    // Removes the part from every mapped list, iterating backwards. If several
                    // lists end up empty, aeToRemove holds the last one found, so only that
                    // average axis is dropped.
                    foreach (KeyValuePair<AxisEditInfo3D, List<AngleEditToothPart>> kvp in InsertionAngleEditToothPartsPerAverageAxis)
                    {
                        List<AngleEditToothPart> aetps = kvp.Value;
                        for (int i = aetps.Count - 1; i >= 0; i--)
                        {
                            if (ReferenceEquals(aetps[i], partToRemove))
                            {
                                aetps.Remove(partToRemove);
                            }
                        }

                        if ((aetps.Count == 0) && (! ReferenceEquals(kvp.Key, aeToRemove)))
                        {
                            aeToRemove = kvp.Key;
                        }
                    }

                    // Removal happens after the loop because a Dictionary must not be modified
                    // while it is being enumerated.
                    if (aeToRemove != null)
                    {
                        AverageEditAxesBackup.Remove(aeToRemove);
                        InsertionAngleEditToothPartsPerAverageAxis.Remove(aeToRemove);
                    }
                }

                // The part is detached from its tooth in every case, whoever destroyed it.
                partToRemove.Tooth.RemovePart(partToRemove);
            }
        }

        #endregion

        #region Private

        /// <summary>
        /// Creates one individual part per converted edit axis, each with a reference axis chosen
        /// by DetermineToothRefAxis, which also registers the tooth's session. For several teeth,
        /// the parts are collected and linked to the aggregate part so that editing the average
        /// also updates them. When an aggregate part is given, it is added to every tooth.
        /// </summary>
        private void StartInsertionEditSessionPerTooth(List<Tooth> teeth, AxisInfo3D avgRefAxis3D,
                                                      AngleEditToothPart averageAngleEditToothPart,
                                                      Color averageColor, bool areTeethInteractable, 
                                                      bool showErrors3D, bool isShowingAngleNumbers, 
                                                      AxisInfo3D averageAxis, AxisInfo3D occlusalAxis,
                                                      AxisEditInfo3D avgEditAxis3D, Tooth referenceTooth)
        {
            List<AngleEditToothPart> angleEditToothPartsPerTooth = null;
            // For example, a three-tooth bridge gets a list of capacity 3. A single tooth leaves
            // it null, so SetOtherPartsToUpdate and the mapping below receive null.
            if (teeth.Count != 1)
            {
                angleEditToothPartsPerTooth = new List<AngleEditToothPart>(teeth.Count);
            }

            // When the application setting limits insertion to the occlusal plane, each edit axis
            // is constrained to a plane whose normal is the tooth's occlusal segmentation axis.
            bool useOcclusalOcclusion = ApplicationSettings.InsertionDirectionLimitToOcclusalPlane;
            List<AxisEditInfo3D> editAxes = ConvertToInsertionAxisInfos(teeth, averageColor);

            foreach (AxisEditInfo3D aei3D in editAxes)
            {
                if (aei3D != null)
                {
                    Tooth t = aei3D.SourceTooth;

                    if (useOcclusalOcclusion)
                    {
                        aei3D.ConstraintPlaneNormal = t.AxisOcclusalForSegmentation;
                    }

                    AxisInfo3D refAxis3D = DetermineToothRefAxis(t, referenceTooth, avgRefAxis3D, averageAxis, occlusalAxis);
                    AngleEditToothPart iaetp = StartInsertionEditSession(t, aei3D, refAxis3D, areTeethInteractable, isShowingAngleNumbers);

                    if (showErrors3D)
                    {
                        // editAxes already holds every converted axis, so each new part is checked
                        // against the whole group as it is created.
                        InsertionLimitStatus insertionLimitStatus = UpdateConflictingAxes(iaetp, editAxes, averageAxis); 
                        UpdateInsertionLimitStatus(insertionLimitStatus);
                    }
                    if (angleEditToothPartsPerTooth != null)
                    {
                        angleEditToothPartsPerTooth.Add(iaetp);
                    }
                    if (averageAngleEditToothPart != null)
                    {
                        t.AddPart(averageAngleEditToothPart);
                    }
                }
            }

            // if the teeth are just interactable because the avg-aetp exist and the individual-aetps are dependent
            if (averageAngleEditToothPart != null)
            {
                averageAngleEditToothPart.SetOtherPartsToUpdate(angleEditToothPartsPerTooth);
            }
                
            // Dictionary.Add throws on a duplicate key, so each average edit axis may be
            // registered only once until FinishInsertionEditSession clears the mapping.
            if ((InsertionAngleEditToothPartsPerAverageAxis != null) && (avgEditAxis3D != null))
            {
                InsertionAngleEditToothPartsPerAverageAxis.Add(avgEditAxis3D, angleEditToothPartsPerTooth);
            }
        }

        /// <summary>
        /// Every part on the jaw whose creator is another object is handed to that creator to
        /// destroy, with this editor's Creator passed as the destroyer. Parts without a creator
        /// stay.
        /// </summary>
        private void FinishOtherInsertionEditSessions(Tooth referenceTooth)
        {
            if (referenceTooth != null)
            {
                Jaw jaw = referenceTooth.Jaw;
                foreach (Tooth tooth in jaw.Teeth)
                {
                    List<ToothPart> parts = tooth.GetAllPartsByType(ToothPartType.AngleEditToothPart);
                    foreach (AngleEditToothPart aetp in parts)
                    {
                        if (aetp != null)
                        {
                            IAngleEditToothPartCreator ac = aetp.Creator;
                            if (
                                (ac != null) &&
                                (!ReferenceEquals(ac, Creator))
                                )
                            {
                                ac.Destroy(aetp, Creator);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The reference axis is refreshed before the edit axis. Conflicts are always cleared, so
        /// with showErrors3D false the part shows none. They are recomputed and merged into the
        /// status only when errors are shown, and the edit is finalized last.
        /// </summary>
        private void UpdateAxesAndFinalize(AngleEditToothPart aetp, bool showErrors3D, List<AxisEditInfo3D> editAxes, AxisInfo3D averageAxis)
        {
            aetp.UpdateReferenceAxis();
            aetp.UpdateEditAxis();

            aetp.ClearConflictingAxes();
            if (showErrors3D)
            {
                InsertionLimitStatus insertionLimitStatus = UpdateConflictingAxes(aetp, editAxes, averageAxis);
                UpdateInsertionLimitStatus(insertionLimitStatus);
            }

            aetp.FinalizeEditionAction();
        }

        // returns one of the violation flags
        private InsertionLimitStatus UpdateConflictingAxes(AngleEditToothPart partToUpdate, List<AxisEditInfo3D> editAxes, AxisInfo3D averageAxis)
        {
            // The between-teeth check is skipped when the edit and reference axes are the same
            // object. Only one conflicting axis is marked on the part: the reference axis if it is
            // an insertion axis and conflicts, else the average axis if violated. The returned
            // status still reflects both checks.
            AxisInfo3D refAxis = partToUpdate.ReferenceAxis;
            AxisEditInfo3D editAxis = partToUpdate.EditAxis;

            bool isViolatingOtherTooth = false;
            if (!ReferenceEquals(editAxis, refAxis) && IsAxisConflictingWithTeeth(editAxis, editAxes))
            {
                isViolatingOtherTooth = true;
            }

            bool isViolatingAverage = editAxis.IsConflictingWithAverage(averageAxis); // different than above: also when direction is lifted from anterior - should be green for single tooth session then

            if (refAxis.IsInsertion)
            {
                if (editAxis.IsConflictingWithTooth(refAxis))
                {
                    partToUpdate.SetConflictingAxis(refAxis);
                }
            }
            else if (isViolatingAverage)
            {
                partToUpdate.SetConflictingAxis(averageAxis);
            }

            // For example, conflicting with a neighbour and the average gives BothViolated, only
            // the neighbour gives BetweenTeethViolation, and only the average gives
            // AverageBridgeViolation.
            if (isViolatingOtherTooth)
            {
                if (isViolatingAverage)
                {
                    return InsertionLimitStatus.BothViolated;
                }

                return InsertionLimitStatus.BetweenTeethViolation;
            }

            if (isViolatingAverage)
            {
                return InsertionLimitStatus.AverageBridgeViolation;
            }

            return InsertionLimitStatus.NoViolation;
        }

        // For a certain set of teeth it checks for all teeth if the axes are colliding with each other
        private void UpdateConflictingAxes(List<Tooth> teeth)
        {
            InsertionEditSession iaes = null;
            if (teeth != null)
            {
                // Unlike UpdateAxesAndFinalize, this does not clear existing conflicting axes. It
                // only adds markings and merges each result into the running status.
                List<AxisEditInfo3D> editAxes = GetInsertionAxisInfosFromTeeth(teeth);
                foreach (Tooth tooth in teeth)
                {
                    iaes = null;
                    InsertionEditSessions.TryGetValue(tooth, out iaes);
                    List<ToothPart> parts = tooth.GetAllPartsByType(ToothPartType.AngleEditToothPart);
                    foreach (AngleEditToothPart aetp in parts)
                    {
                        if (
                            (aetp != null) &&
                             ReferenceEquals(aetp.Creator, Creator)
                            )
                        {
                            InsertionLimitStatus insertionLimitStatus = UpdateConflictingAxes(aetp, editAxes, iaes.AverageAxis);
                            UpdateInsertionLimitStatus(insertionLimitStatus);
                        }
                    }
                }
            }
        }

        // check if the axis (tooth axis or set axis) of a tooth is conflicting with the any of the teeth axes
        private bool IsAxisConflictingWithTeeth(AxisEditInfo3D forAxis, List<AxisEditInfo3D> otherAxes)
        {
            // A null axis, missing source tooth or null list gives false. At least two axes are
            // required because the list contains forAxis itself, which is skipped by reference.
            if ((forAxis != null) && (forAxis.SourceTooth != null) && (otherAxes != null))
            {
                if (otherAxes.Count > 1)
                {
                    foreach (AxisInfo3D otherAxis in otherAxes)
                    {
                        if (
                            (! ReferenceEquals(forAxis, otherAxis)) && 
                            forAxis.IsConflictingWithTooth(otherAxis)
                            )
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private void ResetInsertionLimitStatus()
        {
            _currentInsertionLimitStatus = InsertionLimitStatus.NoViolation;
        }

        /// <summary>
        /// Merges a result into the running status. NoViolation inputs are ignored and the first
        /// violation is taken as is. A different second kind escalates to BothViolated, which never
        /// drops back here. For example, AverageBridgeViolation then BetweenTeethViolation gives
        /// BothViolated, while the same kind twice stays unchanged.
        /// </summary>
        private void UpdateInsertionLimitStatus(InsertionLimitStatus newInsertionLimitStatus)
        {
            if (newInsertionLimitStatus != InsertionLimitStatus.NoViolation)
            {
                switch (_currentInsertionLimitStatus)
                {
                    case InsertionLimitStatus.BothViolated:
                        // nothing to do - already the worst case
                        break;

                    case InsertionLimitStatus.NoViolation:
                        _currentInsertionLimitStatus = newInsertionLimitStatus;
                        break;

                    default:
                        if (_currentInsertionLimitStatus != newInsertionLimitStatus)
                        {
                            // neither NoViolation (because of if before switch command), 
                            // nor BothViolated (because of case)
                            // but Between or Average violated, and something else is violated, too
                            _currentInsertionLimitStatus = InsertionLimitStatus.BothViolated;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Takes the edit axis of the one part the tooth's indexer returns for the
        /// AngleEditToothPart type. Null teeth, parts and axes are skipped, so the result can be
        /// shorter than teeth. The creator is not checked here.
        /// </summary>
        private List<AxisEditInfo3D> GetInsertionAxisInfosFromTeeth(List<Tooth> teeth)
        {
            List<AxisEditInfo3D> editAxes = new List<AxisEditInfo3D>(teeth.Count);

            foreach (Tooth t in teeth)
            {
                if (t != null)
                {
                    AngleEditToothPart aetp = (AngleEditToothPart)t[ToothPartType.AngleEditToothPart];
                    if (aetp != null)
                    {
                        AxisEditInfo3D ae = aetp.EditAxis;
                        if (ae != null)
                        {
                            editAxes.Add(ae);
                        }
                    }
                }
            }

            return editAxes;
        }

        private void RestoreAverageEditAxes(bool relativeToOcclusal)
        {
            // needed for restoration of average axis from individual editing mode - three aetp's used
            foreach (AxisEditInfo3D avgAxisBackup in AverageEditAxesBackup)
            {
                // The indexer throws if a backed-up axis has no mapping. RemoveFromTooth drops an
                // axis from both collections together, which keeps them in step.
                List<AngleEditToothPart> angleEditPartsRemovedForAverage = InsertionAngleEditToothPartsPerAverageAxis[avgAxisBackup];
                // first restore averageAngleEditToothPart
                if ((angleEditPartsRemovedForAverage != null) && (angleEditPartsRemovedForAverage.Count != 0))
                {
                    // The first per-tooth part supplies the scene and the session. With
                    // relativeToOcclusal the rebuilt part references the occlusal axis; otherwise
                    // it references the average axis.
                    AngleEditToothPart template = angleEditPartsRemovedForAverage[0];
                    InsertionEditSession iaes = InsertionEditSessions[template.Tooth];
                    AxisInfo3D refAxisInfo;
                    if (relativeToOcclusal)
                    {
                        refAxisInfo = iaes.OcclusalAxis;
                    }
                    else
                    {
                        refAxisInfo = iaes.AverageAxis;
                    }
                    AngleEditToothPart resaetp = new AngleEditToothPart(Creator, template.Scene, avgAxisBackup, refAxisInfo, UnobstructedViewDuringCameraMovement);
                    resaetp.SetOtherPartsToUpdate(angleEditPartsRemovedForAverage);
                    // The rebuilt part reports finished edits to the processor's handler and is
                    // added to each tooth that has an individual part, so one part is shared
                    // across the bridge.
                    resaetp.AngleEditActionFinishedEvent += InsertionDirectionProcessor.OnDirectionEditActionFinished;
                    // add the editAxis to all source teeth
                    foreach (AngleEditToothPart aetp in angleEditPartsRemovedForAverage)
                    {
                        aetp.Tooth.AddPart(resaetp);
                    }
                }
            }

            // Cleared afterwards, so a second call does not rebuild the same parts again.
            AverageEditAxesBackup.Clear();
        }

        // For a certain tooth, only an own axis or an axis specially provided for the bridge has to be considered. In in case of a bridge and the bridge's tooth s
        // should not itself it has to be its own axis.
        private AxisInfo3D DetermineToothRefAxis(Tooth t, Tooth referenceTooth, AxisInfo3D avgRefAxis3D, AxisInfo3D averageAxis, AxisInfo3D occlusalAxis)
        {
            // A session is built for t on every call but stored only if t has none yet. The
            // reference tooth itself gets that freshly built session's tooth axis. Other teeth get
            // the reference tooth's axis, with its session created on demand. Without a reference
            // tooth, or if InsertionEditSessions is null, avgRefAxis3D is returned.
            InsertionEditSession refIAES = null;
            if (InsertionEditSessions != null)
            {
                InsertionEditSession iaes = CreateInsertionEditSession(t, averageAxis, occlusalAxis);
                if (!InsertionEditSessions.ContainsKey(t))
                {
                    InsertionEditSessions.Add(t, iaes);
                }
                if (referenceTooth != null)
                {
                    if (ReferenceEquals(t, referenceTooth))
                    {
                        return iaes.ToothAxis;
                    }
                    else
                    {
                        refIAES = null;
                        if (!InsertionEditSessions.TryGetValue(referenceTooth, out refIAES))
                        {
                            refIAES = CreateInsertionEditSession(referenceTooth, averageAxis, occlusalAxis);
                            InsertionEditSessions.Add(referenceTooth, refIAES);
                        }
                        return refIAES.ToothAxis;
                    }
                }
            }
            return avgRefAxis3D;
        }

        /// <summary>
        /// ToothAxis is set only when the tooth has a part matching VisibilityTypes. Otherwise it
        /// stays null, and GetCommonAxis returns NaN if the average axis is also null. The average
        /// and occlusal axes are shared, not copied, across sessions.
        /// </summary>
        private InsertionEditSession CreateInsertionEditSession(Tooth t, AxisInfo3D averageAxis, AxisInfo3D occlusalAxis)
        {
            var iaes = new InsertionEditSession();
            ToothPart tp = null;
            Vec3 position = DetermineAngleToothPartPosition(t);

            tp = t.GetPartByType(VisibilityTypes);
            if (tp != null)
            {
                iaes.ToothAxis = AxisInfo3D.CreateInsertionAxisInfo3D(t, tp, position, -InsertionDirectionAxisLength, InsertionDirectionEditor.ToothAxisColor);
            }
            
            iaes.AverageAxis = averageAxis;
            iaes.OcclusalAxis = occlusalAxis;

            return iaes;
        }

        #endregion
    }
}
