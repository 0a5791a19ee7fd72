using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using JawModeling;

namespace JawModeling
{
    public partial class ProsthesisJawChain : JawChain
    {
        #region Constructors and Destructors
        public ProsthesisJawChain()
        {
            // If any step throws, the base part is disposed so a half-built chain does not keep
            // its resources.
            bool disposedSuccessfull = false;
            try
            {
                m_TeethCords = new List<TeethCord>();
                m_CachedIDsInCords = new List<int>();
                m_upperRotationLimit = 15.0f; // Up to 15 deg rotation as a limit
                m_signedDistanceSmallestLimit = 0.1f; // Regard only distances >= 0.1 mm in the smallest intersection set
                m_upperTranslationLimit = 1.5f; // Up to 1.5 mm translation as a limit
                                                // By default posteriors are handled in groups
                m_MovePosteriorsInGroups = true;
                disposedSuccessfull = true;
            }
            finally
            {
                if (disposedSuccessfull == false)
                    base.Dispose(true);
            }
        }

        #endregion

        #region JawChain Supplements
        /// <summary>
        /// Leaves the chain unchanged when the list is null or empty, so m_ChainValid keeps its
        /// earlier value. Each other early exit sets it to false.
        /// </summary>
        public override unsafe void InitChain(List<FeatureToothPart> jawFTPs)
        {
            if (jawFTPs == null || jawFTPs.Count == 0)
            {
                GC.KeepAlive(this);
                return;
            }

            // Shall the molars (and premolars) be handled in groups?
            if (jawFTPs.Count > 0)
            {
                if ((jawFTPs[0].BaseToothPart != null) && (jawFTPs[0].BaseToothPart.Jaw != null))
                {
                    m_MovePosteriorsInGroups = DentalProcessors.CorrectProstheticToothPlacementProcessor.MovePosteriorsInGroupsForChainMode(jawFTPs[0].BaseToothPart.Jaw);
                }
            }

            // Regard only the mesial molars and premolars. The distal ones will be forced to behave in the same way automatically.
            List<FeatureToothPart> localFTPs = new List<FeatureToothPart>();
            // With grouping on, each run of posteriors is reduced to one tooth. In an odd quadrant
            // a posterior is dropped when the next tooth is a posterior of the same quadrant, so
            // only the last of the run stays. In an even quadrant the loop stops at the first
            // posterior, so it is kept and every later tooth is skipped. Example: three
            // odd-quadrant posteriors at 5, 6, 7 keep only 7.
            for (int i = 0; i < jawFTPs.Count; i++)
            {
                localFTPs.Add(jawFTPs[i]);
                var t = jawFTPs[i].BaseToothPart.Tooth;
                if ((m_MovePosteriorsInGroups == true) && (t.ToothNumberIsMolarOrPremolar == true))
                {
                    int quadrant = t.Quadrant;
                    if (quadrant % 2 != 1)
                    {
                        // In even quadrants, only the first posterior tooth is regarded.
                        break;
                    }
                    if (i < jawFTPs.Count - 1)
                    {
                        var tNext = jawFTPs[i + 1].BaseToothPart.Tooth;
                        if ((tNext.ToothNumberIsMolarOrPremolar == true) && (tNext.Quadrant == quadrant))
                        {
                            localFTPs.RemoveAt(localFTPs.Count - 1);
                        }
                    }
                }
            }

            if (localFTPs.Count == 0)
            {
                m_ChainValid = false;
                return;
            }

            m_ChainValid = true;

            // m_ControlViewerNative will be set, only if it has not been set previously.
            // BUT THE TEETH IN LOWER AND UPPER JAW MUST HAVE THE SAME PARENTAL VIEWER!
            if ((m_ControlViewerNative == null) && (localFTPs[0] != null) &&
                (localFTPs[0].BaseToothPart != null) && (localFTPs[0].BaseToothPart.Viewer != null) &&
                (localFTPs[0].BaseToothPart.Viewer.getViewerNative() != null))
            {
                m_ControlViewerNative = localFTPs[0].BaseToothPart.Viewer.getViewerNative();
            }

            if (m_ControlViewerNative == null)
            {
                m_ChainValid = false;
                return;
            }

            m_JawFTPsInChain = new List<FeatureToothPart>();
            m_JawTPsInChain = new List<DentalData.ToothPart>();

            foreach (var ftp in localFTPs)
            {
                ftp.InitControlPoint();
                // When a teeth chain is started, certain teeth might be locked by default.
                // The locked teeth/tooth parts are then forced not to move.
                // This data is saved together with the model and is hence available.
                m_JawFTPsInChain.Add(ftp);
                m_JawTPsInChain.Add(ftp.BaseToothPart);
                ftp.FTPJawChain = this;
            }

            // The reset matrices are captured before any locking or backup restore, and their
            // order follows m_JawFTPsInChain. ResetChain indexes them by chain position.
            SaveResetConfiguration();

            // End teeth refer to posterior FTPs, which give a much larger brush to teeth orientations
            // (also to the orientation rubber around the buccal/lingual axis).
            MarkEndsAndRemoveControlSphere();

            // Calling UpdateCordsCount distributes the intended pin setting to all control spheres.
            UpdateCordsCount();

            // At this moment, distances to projections already exist.
            // Hence, we may restore potentially saved orientations without the need to handle distance dependencies.
            RestoreChainBackup();

            // Chain modes should be started at default settings for the active pinnings.
            // This means: all teeth are not locked and the posteriors might be locked in full dentures.
            if (DentalData.Config.ApplicationSettings.ChainModeAndDentureAllowDifferentInteractionModes == true)
            {
                if (DentalData.Config.ApplicationSettings.ChainModeAndDentureStartWithDefaultPinningForDifferentInteractionModes == true)
                {
                    if ((m_ChainReferenceModelingJaw != null) && (m_ChainReferenceModelingJaw.JawChainModeType == JawModelingHelper.TeethChainModeType.FullDenturePosteriorsInABlock))
                    {
                        SetToothPinningAccordingToChainModeType(m_ChainReferenceModelingJaw.JawChainModeType);
                    }
                }
            }

            // Cords are rebuilt again because the default pinning above may have changed which
            // teeth are fixed.
            UpdateCordsCount();
        }

        public override void UpdateChain()
        {
            if (m_ChainValid == false)
                return;

            // This method must provide the relevant information to the chain.
            // The jaw chain then treats its cords accordingly.

            foreach (var ftp in m_JawFTPsInChain)
                ftp.FTPControlsMustBeShown = m_ChainControlsMustBeShown;

            // Next, do the chain mode settings.
            if (m_ChainValid == false)
                return;
            // Cord settings are pushed on every call, so cords rebuilt by GenerateCordsInChain
            // start with the current chain flags.
            var cords = m_TeethCords;
            if (cords == null)
                return;

            foreach (var cord in cords)
            {
                cord.CordControlsMustBeShown = m_ChainControlsMustBeShown;
                cord.KeepChainTeethInContact = m_KeepChainTeethInContact;
                cord.m_DeformationStrength = m_DeformationStrength;
                cord.ToothMoveFreeInCord = m_ToothMoveFreeInChain;
                cord.TeethScalable = m_ChainTeethScalable;
                cord.PerformOcclusalCorrection = m_PerformOcclusalCorrection;
            }

            if (m_KeepChainTeethInContact == true)
            {
                // Since we are working with multiple cords now, it makes sense again,
                // to bring all teeth in contact, should this be requested.
                BringAllTeethInChainInContact();
            }
        }

        public override void ResetChain()
        {
            if (m_ChainValid == false)
                return;

            // One list is reused for each cord. A tooth part missing from the chain adds no
            // matrix, so that cord gets a shorter list.
            var matrices = new List<Matrix4>();

            foreach (var cord in m_TeethCords)
            {
                matrices.Clear();
                foreach (var ftp in cord.JawFTPsInCord)
                {
                    int index = m_JawFTPsInChain.IndexOf(ftp);
                    if (index >= 0)
                    {
                        var stored = m_resetMatrices[index];
                        matrices.Add(stored);
                    }
                }

                // No forced update yet
                cord.ResetCord(matrices, false);
            }

            // Since we need the viewer's native object which we might not have
            // anymore when the chain is destroyed (viewer active or not);
            // we need to be careful when the chain and its viewer are destroyed.
            GC.KeepAlive(this);
        }

        public override void BringAllTeethInChainInContact()
        {
            if (m_ChainValid == false)
                return;

            var cords = m_TeethCords;
            if (cords == null)
                return;

            foreach (var cord in cords)
            {
                // Forced update is on
                cord.BringTeethInCordInContact(true, m_ChainTeethScalable);
            }

            // Since we need the viewer's native object which we might not have
            // anymore when the chain is destroyed (viewer active or not);
            // we need to be careful when the chain and its viewer are destroyed.
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Cords run between fixed teeth, and each cord includes the fixed teeth at both ends.
        /// m_CachedIDsInCords holds the indices of all cords in order, each followed by -1.
        /// Example: states F N N F F N at indices 0..5 give the cords {0,1,2,3} and {4,5}, cached
        /// as 0 1 2 3 -1 4 5 -1.
        /// </summary>
        public override void GenerateCordsInChain()
        {
            if (m_ChainValid == false)
                return;

            if (m_TeethCords == null)
                m_TeethCords = new List<TeethCord>();

            // In the clean-up phase, we must do the deletion of each cord gently.
            foreach (var cord in m_TeethCords)
            {
                // Old cords are disposed before the list is cleared, so none is left undisposed
                // when it is replaced.
                cord?.Dispose();
            }

            m_TeethCords.Clear();
            m_CachedIDsInCords.Clear();

            // The ids which define the boundaries of a cord are the ones which belong to "fixed" ftps.
            // The boundary ids (fixed ftps) are also part of the respective cord.

            List<int> boundaryIDs = new List<int>();

            int id;
            for (id = 0; id < m_JawFTPsInChain.Count; id++)
            {
                // A fixed tooth never starts a cord. It only joins one as the left or right
                // boundary of free teeth.
                if (m_JawFTPsInChain[id].IsFixed)
                    continue;

                // Find and add lower boundary, if it exists.
                int leftID = id - 1;  // Left <-> Right might depend on the jaw!
                if (leftID >= 0)
                {
                    if (m_JawFTPsInChain[leftID].IsFixed)
                        boundaryIDs.Add(leftID);
                }

                // Found one not fixed FTP. Shall also be part of the cord being constructed.
                int act = id;
                if (act < m_JawTPsInChain.Count)
                {
                    for (; ; )
                    {
                        boundaryIDs.Add(act);
                        // Reaching the last tooth closes the current cord and ends the whole
                        // generation, even if its last member is free.
                        if (act == m_JawFTPsInChain.Count - 1)
                        {
                            // We are at the end of the teeth chain.
                            // Last, push the current cord to the cord container.
                            m_TeethCords.Add(CreateACord(boundaryIDs));
                            m_CachedIDsInCords.AddRange(boundaryIDs);
                            m_CachedIDsInCords.Add(-1);
                            GC.KeepAlive(this);
                            return;
                        }
                        // Find the next label which is AND a tooth part.
                        if ((m_JawFTPsInChain[act].IsFixed == true) && ((act + 1 < m_JawTPsInChain.Count) && (m_JawFTPsInChain[act + 1].IsFixed == true)))
                        {
                            // Found the next label (tooth part or not) which is not in the current cord any more.
                            // Generate a new cord from the current list.
                            m_TeethCords.Add(CreateACord(boundaryIDs));
                            // Reset this, once the new cord has been assigned this content.
                            m_CachedIDsInCords.AddRange(boundaryIDs);
                            m_CachedIDsInCords.Add(-1);
                            boundaryIDs.Clear();

                            // Continue with the next fixed/non fixed sequence of teeth.
                            id = act + 1;
                            break;
                        }
                        act++;
                        if (act >= m_JawTPsInChain.Count)
                        {
                            break;
                        }
                    }
                }
            }

            GC.KeepAlive(this);
        }
        /// <summary>
        /// Cords are regenerated first and then receive the chain settings, so this order must
        /// stay.
        /// </summary>
        public override void UpdateCordsCount()
        {
            GenerateCordsInChain();
            UpdateChain();
        }
        public override void RestoreChainBackup()
        {
            if (m_JawFTPsInChain == null)
                return;

            // The control transforms have already been restored so this just needs
            // the setting of a boolean valid in the object and a boolean property.
            bool storeNewState = m_ChainActive;
            // m_ChainActive is cleared while the lock states are written and its earlier value is
            // restored afterwards.
            m_ChainActive = false;
            // The lock state comes from the "ChainLockedToothPart" mesh data. A missing value or a
            // value of 0 or less means unlocked.
            for (int i = 0; i < m_JawFTPsInChain.Count; i++)
            {
                var f = m_JawFTPsInChain[i];

                int? ftpIsLocked = f.BaseToothPart.GetMeshData_Int("ChainLockedToothPart");
                if (ftpIsLocked != null && ftpIsLocked > 0)
                {
                    f.AllFeatureControlSpheresSelected = true;
                    f.IsFixed = true;
                }
                else
                {
                    f.AllFeatureControlSpheresSelected = false;
                    f.IsFixed = false;
                }
            }
            m_ChainActive = storeNewState;
        }
        public override bool ReactToAnyFTPsInOppositeChain(JawChain oppositeChain, bool onlyForRed, bool reactInLabialDirection)
        {
            DentalData.ToothPart ignoreTp = null;

            if (m_ChainActive == false && oppositeChain.ChainActive == false)
            {
                GC.KeepAlive(this);
                return false;
            }

            Matrix4 m1, m2;
            m2 = new Matrix4();
            m1 = new Matrix4();
            ignoreTp = null;

            // A limit of 0 or less still allows one correction pass, because the counter is tested
            // only after the first pass.
            int maxRunIterations = DentalData.Config.ApplicationSettings.ChainModeDentureTriesToSolveIntersectionUJvsLJ;

            int iterations = 0;
            for (; ; )
            {
                ignoreTp = null;
                // A false result from the search aborts the whole reaction with false. A null
                // ignoreTp means no intersection is left, which counts as success.
                if (FindTheLargestIntersectionInOppositeAndComputeReaction(oppositeChain, ref ignoreTp, onlyForRed, reactInLabialDirection, ref m1, ref m2) == false)
                {
                    GC.KeepAlive(this);
                    return false;
                }

                if (ignoreTp == null)
                    break;

                // If collisions are detected, they are resolved iteratively until either
                // the maximum number of iterations is reached or no intersection remains.
                if ((this.ReactToToothPartTransformation(ignoreTp, ref m1) == false) || (this.ReactToToothPartTransformation(ignoreTp, ref m2) == false))
                {
                    GC.KeepAlive(this);
                    return false;
                }

                if (ignoreTp == null)
                    break;

                iterations++;
                if (iterations >= maxRunIterations)
                    break;
            }

            return true;
        }
        public override void DealWithThisControlSelection(bool shiftPressed, bool controlPressed, FeatureToothPart ftpToWorkOn, bool isSelected)
        {
            if (m_JawTPsInChain == null)
                return;

            var jaws = m_JawFTPsInChain;
            if (jaws == null)
                return;

            if (m_JawTPsInChain.Count != jaws.Count)
            {
                GC.KeepAlive(this);
                return;
            }
            else
            {
                if (shiftPressed == true)
                {
                    if (controlPressed) // Lock or unlock all inner teeth of this chain.
                    {
                        // Only the inner teeth are toggled, never the first or last. If any inner
                        // tooth already has the state !isSelected, every inner tooth gets
                        // isSelected instead. Mixed states therefore always flip to one common
                        // state.
                        bool lockteeth = !isSelected;
                        int i;
                        for (i = 1; i < m_JawTPsInChain.Count - 1; i++)
                        {
                            // If any tooth already has this locking state, the opposite state is applied.
                            // The end tooth parts are not regarded.
                            if (m_JawFTPsInChain[i].IsFixed == lockteeth)
                            {
                                lockteeth = isSelected;
                                break;
                            }
                        }

                        // This path returns before m_LastActuatedFTP is updated, so the next lasso
                        // still starts from the tooth actuated before it.
                        bool storeChainActive = m_ChainActive;
                        m_ChainActive = false;
                        for (i = 1; i < m_JawFTPsInChain.Count - 1; i++)
                        {
                            var thef = m_JawFTPsInChain[i];
                            thef.AllFeatureControlSpheresSelected = lockteeth;
                            thef.IsFixed = lockteeth;
                            thef.StoreIsFixedInMetaData(lockteeth);
                        }
                        m_ChainActive = storeChainActive;

                        UpdateCordsCount();
                        return;
                    }

                    // "Lasso" the selection !!!
                    int idxLast = m_JawFTPsInChain.IndexOf(m_LastActuatedFTP);
                    int idxAct = m_JawFTPsInChain.IndexOf(ftpToWorkOn);
                    if ((idxLast >= 0) && (idxAct >= 0))
                    {
                        // The indices are swapped so the loop also runs ascending when the
                        // selection goes backwards along the jaw.
                        if (idxLast > idxAct)
                        {
                            var swap = idxLast;
                            idxLast = idxAct;
                            idxAct = swap;
                        }
                        bool storeChainActive = m_ChainActive;
                        m_ChainActive = false;

                        bool isCFTPSelected = m_LastActuatedFTP.IsFixed;

                        for (int i = idxLast; i <= idxAct; i++)
                        {
                            var thef = m_JawFTPsInChain[i];

                            thef.AllFeatureControlSpheresSelected = isCFTPSelected;
                            thef.IsFixed = isCFTPSelected;
                            thef.StoreIsFixedInMetaData(isCFTPSelected);
                        }

                        // Handle the symmetry issues.
                        if (this.m_IsReactingSymmetrically == true)
                        {
                            // Odd quadrants refer to the left reference side.
                            var relevantSide = (m_LastActuatedFTP.BaseToothPart.Tooth.Quadrant % 2 != 0) ? ReferenceSymmetrySide.Left : ReferenceSymmetrySide.Right;
                            EnforceControlPointSelectionSymmetry(relevantSide, m_symmetryType);
                        }

                        m_ChainActive = storeChainActive;

                        UpdateCordsCount();
                    }
                }

                // Set after a plain click and after a lasso, so each click becomes the anchor of
                // the next lasso.
                m_LastActuatedFTP = ftpToWorkOn;
            }
        }
        public override void PinThisTooth(DentalData.ToothPart tp)
        {
            if (m_JawTPsInChain == null)
                return;

            var jaws = m_JawFTPsInChain;
            if (jaws == null)
                return;

            if (m_JawTPsInChain.Count != jaws.Count)
            {
                GC.KeepAlive(this);
                return;
            }

            if (m_JawTPsInChain.Contains(tp) == false)
            {
                GC.KeepAlive(this);
                return;
            }

            var ftpIdx = m_JawTPsInChain.IndexOf(tp);
            // The end teeth of the chain cannot be toggled.
            if (ftpIdx == 0 || ftpIdx == m_JawFTPsInChain.Count - 1)
            {
                GC.KeepAlive(this);
                return;
            }

            // Each call flips the current lock state of the tooth and stores it in the mesh
            // metadata, so RestoreChainBackup can read it back.
            bool newFTPState = !m_JawFTPsInChain[ftpIdx].IsFixed;

            bool storeChainActive = m_ChainActive;
            m_ChainActive = false;

            m_JawFTPsInChain[ftpIdx].AllFeatureControlSpheresSelected = newFTPState;
            m_JawFTPsInChain[ftpIdx].IsFixed = newFTPState;
            m_JawFTPsInChain[ftpIdx].StoreIsFixedInMetaData(newFTPState);

            // Handle the symmetry issues.
            if (this.m_IsReactingSymmetrically == true)
            {
                // Odd quadrants refer to the left reference side.
                var relevantSide = (m_JawFTPsInChain[ftpIdx].BaseToothPart.Tooth.Quadrant % 2 != 0) ? ReferenceSymmetrySide.Left : ReferenceSymmetrySide.Right;
                EnforceControlPointSelectionSymmetry(relevantSide, m_symmetryType);
            }

            m_ChainActive = storeChainActive;

            UpdateCordsCount();
        }
        /// <summary>
        /// Returns the indices in inChain of the full crowns of the antagonist tooth and its left
        /// and right neighbours, so at most three. The list is empty when idt is out of range or
        /// there is no jaw or antagonist. The antagonist is looked up through the jaw of this
        /// tooth.
        /// </summary>
        private List<int> GetOppositeIDs(int idt, JawChain inChain)
        {
            var list = new List<int>();
            var relevantTPs = new List<DentalData.ToothPart>();

            if (idt >= m_JawTPsInChain.Count)
            {
                GC.KeepAlive(this);
                return list;
            }

            DentalData.Tooth tooth = m_JawTPsInChain[idt].Tooth;
            if (tooth.Jaw == null)
            {
                GC.KeepAlive(this);
                return list;
            }

            var jaw = tooth.Jaw;
            int toothNumberOpposing = tooth.ToothNumberInAntagonistJaw;

            DentalData.Tooth oppTooth = jaw[toothNumberOpposing];
            if (oppTooth == null)
            {
                GC.KeepAlive(this);
                return list;
            }
            DentalData.ToothPart oppTp = null;

            oppTp = oppTooth[DentalData.ToothPartType.FullCrown];
            if (oppTp != null)
            {
                relevantTPs.Add(oppTp);
            }

            var oppLeft = oppTooth.LeftNeighbor;
            if (oppLeft != null)
            {
                var tp = oppLeft[DentalData.ToothPartType.FullCrown];
                if (tp != null)
                {
                    relevantTPs.Add(tp);
                }
            }
            var oppRight = oppTooth.RightNeighbor;
            if (oppRight != null)
            {
                var tp = oppRight[DentalData.ToothPartType.FullCrown];
                if (tp != null)
                {
                    relevantTPs.Add(tp);
                }
            }

            var inJaws = inChain.TPsInChain;

            for (int i = 0; i < relevantTPs.Count; i++)
            {
                int idxInChain = inJaws.IndexOf(relevantTPs[i]);
                if (idxInChain >= 0)
                {
                    list.Add(idxInChain);
                }
            }

            GC.KeepAlive(this);
            return list;
        }

        /// <summary>
        /// ftpIDs is sorted in place, so the caller's list changes order too. A null or empty list
        /// gives a cord without InitCord.
        /// </summary>
        private TeethCord CreateACord(List<int> ftpIDs)
        {
            TeethCord cord = new TeethCord();

            if (ftpIDs == null || ftpIDs.Count == 0)
            {
                GC.KeepAlive(this);
                return cord;
            }

            ftpIDs.Sort();
            var ftps = new List<FeatureToothPart>();
            for (int i = 0; i < ftpIDs.Count; i++)
            {
                ftps.Add(m_JawFTPsInChain[ftpIDs[i]]);
            }

            cord.InitCord(ftps);

            GC.KeepAlive(this);
            return cord;
        }

        private void MarkEndsAndRemoveControlSphere()
        {
            if (m_JawTPsInChain == null)
                return;

            var jaws = m_JawFTPsInChain;
            if (jaws == null)
                return;

            if (m_JawTPsInChain.Count != jaws.Count)
            {
                GC.KeepAlive(this);
                return;
            }

            bool storeChainActive = m_ChainActive;
            m_ChainActive = false;

            List<FeatureControlSphere> fcss = null;
            for (int ctps = 0; ctps < m_JawTPsInChain.Count; ctps++)
            {
                DentalData.ToothPart tp = m_JawTPsInChain[ctps];
                // && binds tighter than ||, so Zero tooth parts are always fixed. Posteriors are
                // fixed only when grouping is on.
                if (m_MovePosteriorsInGroups && (tp.Tooth.ToothNumberIsMolarOrPremolar == true) || (tp.PartType == DentalData.ToothPartType.Zero))
                {
                    // Zero tooth part is fixed by definition.
                    m_JawFTPsInChain[ctps].AllFeatureControlSpheresSelected = true;
                    m_JawFTPsInChain[ctps].IsFixed = true;
                    m_JawFTPsInChain[ctps].StoreIsFixedInMetaData(true);
                    // The control spheres of these tooth parts are made invisible,
                    // so they can no longer be moved.
                    fcss = null;
                    if (m_JawFTPsInChain[ctps].GetControlFCSs(ref fcss) == true)
                    {
                        foreach (var fcs in fcss)
                        {
                            // Hidden control spheres keep the posterior and Zero parts from being
                            // moved by the user.
                            fcs.InvisibleFCS = true;
                        }
                    }
                }
            }

            m_ChainActive = storeChainActive;
        }
        #endregion

        #region IDisposable

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                base.Dispose(true);
            }
            else
            {
                base.Dispose(false);
            }
        }
        #endregion
        //region Fields
        private float m_upperRotationLimit;
        private float m_signedDistanceSmallestLimit;
        private float m_upperTranslationLimit;
        //endregion
        private bool m_MovePosteriorsInGroups;
    };
}
