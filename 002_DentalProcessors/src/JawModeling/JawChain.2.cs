/*
 * Holds the shared state and the non-abstract behaviour of a chain of teeth in one jaw: which FTPs
 * and tooth parts belong to it, how they are split into cords, which are pinned, and how the
 * symmetry, pinned-bow, undo and backup steps act on them. Derived classes supply the abstract
 * steps such as InitChain, UpdateChain and GenerateCordsInChain; the flag setters for scaling,
 * controls, contact, occlusal correction, free movement and mesial rotation call UpdateChain, and
 * pin changes end in UpdateCordsCount or UpdateCordsCountUsingPinnedBow. m_JawFTPsInChain and
 * m_JawTPsInChain are read as index-aligned lists, and cord membership comes from
 * m_CachedIDsInCords, a flat list of FTP indices in which each cord's run is closed by -1.
 * Symmetry work goes through m_FTPsInChainForSymmetry, ordered so that entry i mirrors entry
 * Count-1-i. Many edits hold m_ChainValid or m_ChainActive false while pins and poses change and
 * then restore the saved value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JawModeling
{
    public abstract partial class JawChain : IDisposable
    {
        /// <summary>
        /// Snapshot of every FTP's MatrixToWorld taken by
        /// Chain_ResetToCurrentAndKeepPinned_SaveCurrentConfiguration, index-aligned with
        /// m_JawFTPsInChain; Chain_ResetToCurrentAndKeepPinned_MovePinned uses it only while its
        /// count still equals the chain's FTP count.
        /// </summary>
        public List<DentalBaseDotNet.Matrix4> m_currentConfigurationForReset;

        /// <summary>
        /// Gates most chain edits: ResetChainSymmetry, the MovePinned reset, the symmetry update
        /// methods and BringAllTeethInContactOnPinnedBow return at once while it is false, and the
        /// symmetry updates set it false themselves while their cord work runs.
        /// </summary>
        protected bool m_ChainValid;

        /// <summary>
        /// Held false while pin states are rewritten (range selection, PinThisTooth, undo pin
        /// restore, mouse handlers, denture pinning) and then put back to the value saved just
        /// before.
        /// </summary>
        protected bool m_ChainActive;

        /// <summary>
        /// When true, cords may scale teeth: it is passed to ResetCord and
        /// BringTeethInCordInContact, gates ApplyScalingBeforeContact in the symmetry updates, and
        /// sets the default pin of UFOs in the separate-chain denture modes.
        /// </summary>
        protected bool m_ChainTeethScalable;

        /// <summary>
        /// Copied to every FTP and every cord by Chain_UpdateCordsCount_WithoutCofigurationUpdate,
        /// so all of them show or hide their controls together.
        /// </summary>
        protected bool m_ChainControlsMustBeShown;

        /// <summary>
        /// Decides whether UpdateConfigurationForTeethWhichAreInTheSymmetry and
        /// UpdateWholeConfigurationAfterAppliedSymmetry bring the cords' teeth into contact; it is
        /// also copied to each cord when cords are regenerated.
        /// </summary>
        protected bool m_KeepChainTeethInContact;

        /// <summary>
        /// Native viewer pointer, marked NonSerialized like the cord and tooth lists below.
        /// </summary>
        [NonSerialized]
        unsafe protected DentalBase.Viewer* m_ControlViewerNative;

        /// <summary>
        /// Cords built by GenerateCordsInChain and owned here until DisposeTeethCords. Lookups
        /// index this list with the run number from GetCordIDForThisFTPID, so cord n has to match
        /// run n of m_CachedIDsInCords.
        /// </summary>
        [NonSerialized]
        protected List<TeethCord> m_TeethCords;

        /// <summary>
        /// The chain's FTPs in chain order; m_JawTPsInChain holds their base tooth parts at the
        /// same indices, and the code converts between the two by IndexOf on one list and indexing
        /// into the other.
        /// </summary>
        [NonSerialized]
        protected List<FeatureToothPart> m_JawFTPsInChain;

        [NonSerialized]
        protected List<DentalData.ToothPart> m_JawTPsInChain;

        protected List<DentalBaseDotNet.Matrix4> m_StartTransformation;

        protected bool m_PerformOcclusalCorrection;

        /// <summary>
        /// Filled by SaveResetConfiguration with one MatrixToWorld per FTP, in chain order.
        /// </summary>
        protected List<DentalBaseDotNet.Matrix4> m_resetMatrices;

        // Symmetry in chains properties
        protected List<DentalBaseDotNet.Matrix4> m_symmetryResetMatrices;

        /// <summary>
        /// Flat list of indices into m_JawFTPsInChain grouped per cord, each run closed by -1. For
        /// example [0,1,2,-1,3,4,-1] describes two cords, the second holding FTPs 3 and 4;
        /// CordCountIn counts the -1 markers and GetCordIDForThisFTPID counts those before an
        /// index.
        /// </summary>
        protected List<int> m_CachedIDsInCords;

        /// <summary>
        /// Defaults to 0.3 in the constructor and is copied into each cord's m_DeformationStrength
        /// when the cords are regenerated.
        /// </summary>
        protected double m_DeformationStrength;

        protected bool m_ToothMoveFreeInChain;

        protected bool m_ForceMesialRotationOnly;

        /// <summary>
        /// Passed to OppositeSymmetryFTPCollidesWithNeighbor when front symmetry reacts in
        /// ReactSymmetricallyNew.
        /// </summary>
        protected int m_activeNumber;

        protected DentalBaseDotNet.Matrix4 m_activeMatrix;

        protected bool m_wasTranslation;

        protected bool m_wasRotation;

        protected bool m_wasScale;

        /// <summary>
        /// Set only after a successful Front or Overall activation in ActivateSymmetryType; while
        /// true, PinThisTooth and range selection copy pins across to the mirrored side.
        /// </summary>
        protected bool m_IsReactingSymmetrically;

        protected bool m_ShowSymmetryInfo;

        /// <summary>
        /// Last type given to ActivateSymmetryType, stored even when the activation fails.
        /// </summary>
        protected SymmetryType m_symmetryType;

        /// <summary>
        /// Symmetry subset built by FindOverallFTPsForSymmetry or FindFrontFTPsForSymmetry, ordered
        /// so entry i and entry Count-1-i are mirror partners and the front pair sits at Count/2-1
        /// and Count/2.
        /// </summary>
        [NonSerialized]
        protected List<FeatureToothPart> m_FTPsInChainForSymmetry;

        protected SymmetryControl m_SymmetryControl;

        protected ModelingJaw m_ChainReferenceModelingJaw;

        /// <summary>
        /// Anchor of a shift-click range in DealWithThisControlSelection; replaced on every call
        /// except the shift+control path.
        /// </summary>
        protected FeatureToothPart m_LastActuatedFTP;

        // Tooth bow pinned
        protected bool m_ToothBowPinned;

        /// <summary>
        /// Same -1-closed run layout as m_CachedIDsInCords, but for the cords that follow pinned
        /// bows; run n belongs to m_ControlPinnedBows[n].
        /// </summary>
        protected List<int> m_CachedIDsInCordsForPinnedBow;

        /// <summary>
        /// One bow per run of m_CachedIDsInCordsForPinnedBow, created by
        /// InitReferencePinnedBowsUsingCurrentConfiguration and disposed by RemovePinnedToothBow.
        /// </summary>
        protected List<ControlPinnedBow> m_ControlPinnedBows;

        protected HelperOnTheFlyFreeforming.HelperOnTheFlyFreeforming m_Chain_IATM;

        public bool ChainValid
        {
            get => this.m_ChainValid;
            set => this.m_ChainValid = value;
        }

        public bool ChainActive
        {
            get => this.m_ChainActive;
            set => this.m_ChainActive = value;
        }

        /// <summary>
        /// The setter stores the flag and calls UpdateChain, so the derived chain re-applies it at
        /// once; the following flag properties work the same way.
        /// </summary>
        public bool ChainTeethScalable
        {
            get => this.m_ChainTeethScalable;
            set
            {
                this.m_ChainTeethScalable = value;
                this.UpdateChain();
            }
        }

        public bool ChainControlsMustBeShown
        {
            get => this.m_ChainControlsMustBeShown;
            set
            {
                this.m_ChainControlsMustBeShown = value;
                this.UpdateChain();
            }
        }

        /// <summary>
        /// Write-only: pushes visibility to every cord and pinned bow that exists at the moment of
        /// the call; cords or bows created later do not receive it from here.
        /// </summary>
        public bool ChainControls_Visible
        {
            set
            {

                if (this.m_TeethCords != null)
                {
                    foreach (TeethCord tc in this.m_TeethCords)
                    {
                        tc.TeethCordControls_Visible = value;
                    }
                }
                if (this.m_ControlPinnedBows != null)
                {
                    foreach (ControlPinnedBow cpb in this.m_ControlPinnedBows)
                    {
                        cpb.ControlPinnedBow_Visible = value;
                    }
                }
            }
        }

        public bool KeepChainTeethInContact
        {
            get => this.m_KeepChainTeethInContact;
            set
            {
                this.m_KeepChainTeethInContact = value;
                this.UpdateChain();
            }
        }
        public bool PerformOcclusalCorrection
        {
            get => this.m_PerformOcclusalCorrection;
            set
            {
                this.m_PerformOcclusalCorrection = value;
                this.UpdateChain();
            }
        }

        public bool ToothMoveFreeInChain
        {
            get => this.m_ToothMoveFreeInChain;
            set
            {
                this.m_ToothMoveFreeInChain = value;
                this.UpdateChain();
            }
        }

        public bool ForceMesialRotationOnly
        {
            get => this.m_ForceMesialRotationOnly;
            set
            {
                this.m_ForceMesialRotationOnly = value;
                this.UpdateChain();
            }
        }

        /// <summary>
        /// Both properties hand out the chain's own list objects, so changes made through them
        /// change the chain.
        /// </summary>
        public List<DentalData.ToothPart> TPsInChain => m_JawTPsInChain;
        public List<FeatureToothPart> FTPsInChain => m_JawFTPsInChain;
        public SymmetryControl SymmetryControl
        {
            get => m_SymmetryControl;

            set
            {
                m_SymmetryControl = value;
            }
        }

        public ModelingJaw ChainReferenceModelingJaw
        {
            get => this.m_ChainReferenceModelingJaw;
            set => this.m_ChainReferenceModelingJaw = value;
        }

        /// <summary>
        /// Leaves every list null and every mode off; only m_DeformationStrength gets a non-default
        /// value, 0.3. The lists stay null until derived code fills them, which is why most methods
        /// below check for null first.
        /// </summary>
        public JawChain()
        {
            this.m_JawFTPsInChain = null;
            this.m_JawTPsInChain = null;
            this.m_StartTransformation = null;

            this.m_ChainValid = false;
            this.m_ChainActive = false;
            this.m_ChainTeethScalable = false;
            this.m_ChainControlsMustBeShown = false;
            this.m_KeepChainTeethInContact = false;
            this.m_PerformOcclusalCorrection = false;
            this.m_DeformationStrength = 0.3;
            this.m_ToothMoveFreeInChain = false;
            this.m_ForceMesialRotationOnly = false;

            // Symmetry
            this.m_ToothBowPinned = false;
            this.m_IsReactingSymmetrically = false;
            this.m_ShowSymmetryInfo = false;
            this.m_SymmetryControl = null;
            this.m_ChainReferenceModelingJaw = null;
            this.m_resetMatrices = null;
            this.m_symmetryResetMatrices = null;
            this.m_currentConfigurationForReset = null;

            this.m_TeethCords = null;
            this.m_FTPsInChainForSymmetry = null;
            this.m_ControlPinnedBows = null;

            this.m_Chain_IATM = null;
        }

        /// <summary>
        /// Abstract steps supplied by derived chains. UpdateChain runs after each flag setter and
        /// after symmetry activation; UpdateCordsCount and GenerateCordsInChain rebuild the cords
        /// after pin changes.
        /// </summary>
        public abstract void InitChain(List<FeatureToothPart> jawFTPs);
        public abstract void UpdateChain();
        public abstract void ResetChain();
        public abstract void UpdateCordsCount();
        public abstract void GenerateCordsInChain();
        public abstract bool ReactToToothPartTransformation(DentalData.ToothPart tp, ref DentalBaseDotNet.Matrix4 mat);
        public abstract bool ReactToAnyFTPsInOppositeChain(JawChain oppositeChain, bool onlyForRed, bool reactInLabialDirection);
        public abstract void BringAllTeethInChainInContact();

        /// <summary>
        /// Disposes each cord, skipping null entries, then drops the list so later null checks skip
        /// all cord work.
        /// </summary>
        private void DisposeTeethCords()
        {
            if (this.m_TeethCords != null)
            {
                foreach (TeethCord cord in this.m_TeethCords)
                {
                    if (cord != null) cord.Dispose();
                }
                this.m_TeethCords.Clear();
                this.m_TeethCords = null;
            }
        }

        /// <summary>
        /// Resets each cord to the poses saved by SaveSymmetryResetConfiguration. The snapshot is
        /// used only when it holds one matrix per chain FTP, so a chain that gained or lost teeth
        /// since the save is left unchanged.
        /// </summary>
        public virtual void ResetChainSymmetry()
        {
            if (this.m_ChainValid == false) return;


            if (this.m_TeethCords != null && this.m_JawFTPsInChain != null)
            {
                List<DentalBaseDotNet.Matrix4> baseMats;

                if (this.m_symmetryResetMatrices != null && this.m_symmetryResetMatrices.Count == this.m_JawFTPsInChain.Count)
                {
                    baseMats = new List<DentalBaseDotNet.Matrix4>();

                    // baseMats is reused and cleared per cord and holds the saved matrices in the
                    // cord's own FTP order; cord FTPs that are not in the chain are skipped, so
                    // the list can be shorter than the cord.
                    foreach (TeethCord cord in this.m_TeethCords)
                    {
                        baseMats.Clear();

                        if (cord.JawFTPsInCord != null)
                        {
                            foreach (FeatureToothPart cordTP in cord.JawFTPsInCord)
                            {
                                int mat = this.m_JawFTPsInChain.IndexOf(cordTP);
                                if (mat >= 0)
                                {
                                    DentalBaseDotNet.Matrix4 matrix = this.m_symmetryResetMatrices[mat];
                                    baseMats.Add(matrix);
                                }
                            }

                            cord.ResetCord(baseMats, this.m_ChainTeethScalable);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Same per-cord matrix lookup as ResetChainSymmetry, but with the snapshot from
        /// Chain_ResetToCurrentAndKeepPinned_SaveCurrentConfiguration, and a new list is built for
        /// every cord.
        /// </summary>
        public virtual void Chain_ResetToCurrentAndKeepPinned_MovePinned()
        {
            if (this.m_ChainValid == false) return;


            if (this.m_TeethCords != null && this.m_JawFTPsInChain != null)
            {
                List<DentalBaseDotNet.Matrix4> baseMats;

                if (this.m_currentConfigurationForReset != null && this.m_currentConfigurationForReset.Count == this.m_JawFTPsInChain.Count)
                {
                    foreach (TeethCord cord in this.m_TeethCords)
                    {
                        if (cord.JawFTPsInCord == null) continue;
                        baseMats = new List<DentalBaseDotNet.Matrix4>();

                        foreach (FeatureToothPart cordFTP in cord.JawFTPsInCord)
                        {
                            int mat = this.m_JawFTPsInChain.IndexOf(cordFTP);
                            if (mat >= 0)
                            {
                                DentalBaseDotNet.Matrix4 matrix = this.m_currentConfigurationForReset[mat];
                                baseMats.Add(matrix);
                            }

                        }
                        cord.Cord_ResetToCurrentAndKeepPinned_MovePinned(baseMats, this.m_ChainTeethScalable);
                    }
                }
            }
        }

        /// <summary>
        /// Records every FTP's current MatrixToWorld in chain order, replacing any earlier
        /// snapshot; Chain_ResetToCurrentAndKeepPinned_MovePinned works from the latest snapshot
        /// taken here.
        /// </summary>
        public void Chain_ResetToCurrentAndKeepPinned_SaveCurrentConfiguration()
        {
            if (this.m_JawFTPsInChain != null)
            {
                this.m_currentConfigurationForReset = new List<DentalBaseDotNet.Matrix4>();

                foreach (FeatureToothPart jwFTP in this.m_JawFTPsInChain)
                {
                    this.m_currentConfigurationForReset.Add(jwFTP.BaseToothPart.MatrixToWorld);
                }
            }
        }

        /// <summary>
        /// Delegates to each cord; unlike the MovePinned step it neither checks m_ChainValid nor
        /// reads a snapshot.
        /// </summary>
        public void Chain_ResetToCurrentAndKeepPinned_ResetToReference()
        {
            if (this.m_TeethCords != null && this.m_JawFTPsInChain != null)
            {
                foreach (TeethCord cord in this.m_TeethCords)
                {
                    cord.Cord_ResetToCurrentAndKeepPinned_ResetToReference();
                }
            }
        }

        /// <summary>
        /// Rebuilds the cords through GenerateCordsInChain and, if the chain is valid, pushes the
        /// chain-level settings to every FTP and every new cord. It does not call UpdateChain,
        /// unlike UpdateCordsCountUsingPinnedBow.
        /// </summary>
        public void Chain_UpdateCordsCount_WithoutCofigurationUpdate()
        {
            this.GenerateCordsInChain();

            if (this.m_ChainValid)
            {
                foreach (FeatureToothPart jawFTP in this.m_JawFTPsInChain)
                {
                    jawFTP.FTPControlsMustBeShown = this.m_ChainControlsMustBeShown;
                }

                if (this.m_TeethCords != null)
                {
                    // Each cord receives the chain's current controls, contact, deformation
                    // strength, scaling and free-movement settings.
                    foreach (TeethCord cord in this.m_TeethCords)
                    {
                        cord.CordControlsMustBeShown = this.m_ChainControlsMustBeShown;
                        cord.KeepChainTeethInContact = this.m_KeepChainTeethInContact;
                        cord.m_DeformationStrength = this.m_DeformationStrength;
                        cord.TeethScalable = this.m_ChainTeethScalable;
                        cord.ToothMoveFreeInCord = this.m_ToothMoveFreeInChain;
                    }
                }
            }
        }

        public virtual void RestoreChainBackup()
        {
        }

        /// <summary>
        /// After undo or redo, pin state is rebuilt from each base tooth part's
        /// "ChainLockedToothPart" mesh data: a missing value counts as 0 (unpinned), and any
        /// non-zero value pins the tooth and selects all its control spheres.
        /// </summary>
        public void Chain_UndoRedo_UpdatePinningInfoFromBackup()
        {
            if (this.m_JawFTPsInChain != null)
            {
                // m_ChainActive is held false while the pins are rewritten and restored
                // afterwards.
                bool locked = this.m_ChainActive;
                this.m_ChainActive = false;

                for (int i = 0; i < this.m_JawFTPsInChain.Count; i++)
                {
                    FeatureToothPart jawFTP = this.m_JawFTPsInChain[i];

                    bool gotValue = ((jawFTP.BaseToothPart.GetMeshData_Int("ChainLockedToothPart") ?? 0) != 0);

                    jawFTP.AllFeatureControlSpheresSelected = gotValue;
                    jawFTP.IsFixed = gotValue;
                }
                this.m_ChainActive = locked;
            }
        }

        /// <summary>
        /// Undo or redo only rebuilds the cords and pushes the settings; UpdateChain is not re-run
        /// here.
        /// </summary>
        public void Chain_UndoRedo_UpdateConfigurationAfterEvent()
        {
            this.Chain_UpdateCordsCount_WithoutCofigurationUpdate();
        }



        /// <summary>
        /// Snapshots every FTP's MatrixToWorld in chain order into m_resetMatrices, replacing the
        /// previous list; does nothing while the FTP list is null.
        /// </summary>
        public virtual void SaveResetConfiguration()
        {
            if (m_JawFTPsInChain != null)
            {
                m_resetMatrices = new List<DentalBaseDotNet.Matrix4>();

                foreach (FeatureToothPart ftp in m_JawFTPsInChain)
                {
                    m_resetMatrices.Add(ftp.BaseToothPart.MatrixToWorld);
                }
            }
        }

        /// <summary>
        /// Same kind of snapshot, kept for ResetChainSymmetry, which uses it only if it still has
        /// one entry per chain FTP.
        /// </summary>
        public virtual void SaveSymmetryResetConfiguration()
        {
            if (m_JawFTPsInChain != null)
            {
                m_symmetryResetMatrices = new List<DentalBaseDotNet.Matrix4>();

                foreach (FeatureToothPart ftp in m_JawFTPsInChain)
                {
                    m_symmetryResetMatrices.Add(ftp.BaseToothPart.MatrixToWorld);
                }
            }
        }

        /// <summary>
        /// Maps an index into m_JawFTPsInChain to its cord number by counting the -1 markers before
        /// it in m_CachedIDsInCords. Example with [0,1,2,-1,3,4,-1] and index 4: the -1 at position
        /// 3 raises the count to 1, position 5 matches, so the result is cord 1. Returns -1 for
        /// input -1, a null cache or an index in no cord.
        /// </summary>
        public int GetCordIDForThisFTPID(int ftpID)
        {
            if (ftpID == -1) return -1;

            if (this.m_CachedIDsInCords == null) return -1;
            if (this.m_CachedIDsInCords.Contains(ftpID) == false)
            {
                return -1;
            }

            // The -1 test runs before the match test, and the match breaks the loop, so a run's
            // closing marker is never counted for its own members.
            int cordID = 0;
            for (int i = 0; i < this.m_CachedIDsInCords.Count; i++)
            {
                if (this.m_CachedIDsInCords[i] == (-1)) cordID++;
                if (this.m_CachedIDsInCords[i] == ftpID) break;
            }
            return cordID;
        }

        /// <summary>
        /// Same counting as GetCordIDForThisFTPID, applied to m_CachedIDsInCordsForPinnedBow; the
        /// result is the index into m_ControlPinnedBows.
        /// </summary>
        public int GetControlPinnedBowIDForThisFTP(FeatureToothPart ftp)
        {
            int ftpID = m_JawFTPsInChain.IndexOf(ftp);
            if (this.m_CachedIDsInCordsForPinnedBow.Contains(ftpID) == false)
            {
                return -1;
            }

            int bowID = 0;
            for (int i = 0; i < this.m_CachedIDsInCordsForPinnedBow.Count; i++)
            {
                if (this.m_CachedIDsInCordsForPinnedBow[i] == (-1)) bowID++;
                if (this.m_CachedIDsInCordsForPinnedBow[i] == ftpID) break;
            }

            return bowID;
        }

        /// <summary>
        /// Number of cords described by a run list, counted as its -1 markers; null gives 0, and
        /// [0,1,2,-1,3,4,-1] gives 2.
        /// </summary>
        public int CordCountIn(List<int> IDsInCords)
        {
            if (IDsInCords == null) return 0;

            int count = 0;

            for (int i = 0; i < IDsInCords.Count; i++)
            {
                if (IDsInCords[i] == (-1)) count++;
            }

            return count;
        }

        /// <summary>
        /// Collects the FTPs of one cord by walking m_CachedIDsInCords, counting -1 markers, and
        /// once the count equals cordId copying indices up to the next -1. With [0,1,2,-1,3,4,-1]
        /// and cordId 1 it returns FTPs 3 and 4; a negative or too large cordId returns an empty
        /// list, never null.
        /// </summary>
        public List<FeatureToothPart> GetFTPsForThisCordID(int cordId)
        {
            List<FeatureToothPart> theFTPs = new List<FeatureToothPart>();

            int actCordId = 0;
            for (int i = 0; i < this.m_CachedIDsInCords.Count; i++)
            {
                // The equality check comes before the marker count, so copying starts at the first
                // index after the closing -1 of the previous run.
                if (actCordId == cordId)
                {
                    for (int k = i; k < this.m_CachedIDsInCords.Count; k++)
                    {
                        if (this.m_CachedIDsInCords[k] != (-1))
                        {
                            theFTPs.Add(this.m_JawFTPsInChain[this.m_CachedIDsInCords[k]]);
                        }
                        else
                        {
                            break;
                        }
                    }
                    break;
                }

                if (this.m_CachedIDsInCords[i] == (-1)) actCordId++;
            }

            return theFTPs;
        }

        /// <summary>
        /// Same walk as GetFTPsForThisCordID over a run list supplied by the caller; used for the
        /// pinned-bow cords.
        /// </summary>
        public List<FeatureToothPart> GetFTPsForThisCordIDIn(int cordId, List<int> cachedIDsInCords)
        {
            List<FeatureToothPart> theFTPs = new List<FeatureToothPart>();

            int actCordId = 0;
            for (int i = 0; i < cachedIDsInCords.Count; i++)
            {
                if (actCordId == cordId)
                {
                    for (int k = i; k < cachedIDsInCords.Count; k++)
                    {
                        if (cachedIDsInCords[k] != (-1))
                        {
                            theFTPs.Add(this.m_JawFTPsInChain[cachedIDsInCords[k]]);
                        }
                        else
                        {
                            break;
                        }
                    }
                    break;
                }

                if (cachedIDsInCords[i] == (-1)) actCordId++;
            }

            return theFTPs;
        }

        public bool IsReactingSymmetrically => this.m_IsReactingSymmetrically;

        /// <summary>
        /// Sets (true) or clears (false) SymmetrySectedFCS on every control sphere that
        /// GetControlFCSs reports for each FTP of the symmetry subset; FTPs whose call returns
        /// false are skipped. The same fcsList variable is passed by ref to each call and then
        /// iterated.
        /// </summary>
        public void ShowSymmetryInfo(bool state)
        {
            List<FeatureControlSphere> fcsList = null;

            if (state == true)
            {
                fcsList = null;
                for (int i = 0; i < m_FTPsInChainForSymmetry.Count; i++)
                {
                    if (m_FTPsInChainForSymmetry[i].GetControlFCSs(ref fcsList) == true)
                    {
                        foreach (FeatureControlSphere fcs in fcsList)
                        {
                            fcs.SymmetrySectedFCS = true;
                        }
                    }
                }
            }
            else
            {
                fcsList = null;
                for (int i = 0; i < m_FTPsInChainForSymmetry.Count; i++)
                {
                    if (m_FTPsInChainForSymmetry[i].GetControlFCSs(ref fcsList) == true)
                    {
                        foreach (FeatureControlSphere fcs in fcsList)
                        {
                            fcs.SymmetrySectedFCS = false;
                        }
                    }
                }
            }

        }
        /// <summary>
        /// Switches the chain into a symmetry mode and records it in each base tooth part's
        /// "SymmetryModeActive" mesh data, 0 for none and 1 for front or overall. Parts flagged
        /// KeepPartFixedBecauseUserWentBackInTimeForUndo keep their value, and Refresh runs only
        /// where the stored value actually changes.
        /// </summary>
        public bool ActivateSymmetryType(SymmetryType symmetryType, ref bool mirrorTeethIdentic)
        {

            // Cleared first, so a failed Front or Overall request leaves the chain non-symmetric
            // while m_symmetryType still records the requested type.
            this.m_IsReactingSymmetrically = false;
            this.m_symmetryType = symmetryType;

            if (symmetryType == SymmetryType.NoSymmetry)
            {
                if (m_JawFTPsInChain != null)
                {
                    foreach (FeatureToothPart jawFTP in m_JawFTPsInChain)
                    {
                        DentalData.ToothPart bFtp = jawFTP.BaseToothPart;

                        if (bFtp != null)
                        {
                            if (jawFTP.KeepPartFixedBecauseUserWentBackInTimeForUndo == false)
                            {
                                if ((bFtp.GetMeshData_Int("SymmetryModeActive") ?? 0) != 0)
                                {
                                    bFtp.SetMeshData_Int("SymmetryModeActive", 0);
                                    bFtp.Refresh(true, false, false, false);
                                }
                            }
                        }


                    }
                }

                // Turning symmetry off always succeeds, reports the teeth as identical and does
                // not call UpdateChain.
                mirrorTeethIdentic = true;
                return true;
            }
            else if (symmetryType == SymmetryType.FrontSymmetry)
            {
                // The check can also set mirrorTeethIdentic for the caller; when it fails no part
                // is flagged and false is returned.
                if (this.IsSymmetryTypePossibleAndAreTeethMirrored(SymmetryType.FrontSymmetry, ref mirrorTeethIdentic) == true)
                {
                    if (m_JawFTPsInChain != null)
                    {
                        foreach (FeatureToothPart jawFTP in m_JawFTPsInChain)
                        {
                            DentalData.ToothPart bFtp = jawFTP.BaseToothPart;

                            if (bFtp != null)
                            {
                                if (jawFTP.KeepPartFixedBecauseUserWentBackInTimeForUndo == false)
                                {
                                    if ((bFtp.GetMeshData_Int("SymmetryModeActive") ?? 0) != 1)
                                    {
                                        bFtp.SetMeshData_Int("SymmetryModeActive", 1);
                                        bFtp.Refresh(true, false, false, false);
                                    }
                                }
                            }
                        }
                    }
                    // The reacting flag is set before UpdateChain runs.
                    m_IsReactingSymmetrically = true;
                    this.UpdateChain();
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else if (symmetryType == SymmetryType.OverallSymmetry)
            {
                if (this.IsSymmetryTypePossibleAndAreTeethMirrored(SymmetryType.OverallSymmetry, ref mirrorTeethIdentic) == true)
                {
                    if (m_JawFTPsInChain != null)
                    {
                        foreach (FeatureToothPart jawFTP in m_JawFTPsInChain)
                        {
                            DentalData.ToothPart bFtp = jawFTP.BaseToothPart;

                            if (bFtp != null)
                            {
                                if (jawFTP.KeepPartFixedBecauseUserWentBackInTimeForUndo == false)
                                {
                                    if ((bFtp.GetMeshData_Int("SymmetryModeActive") ?? 0) != 1)
                                    {
                                        bFtp.SetMeshData_Int("SymmetryModeActive", 1);
                                        bFtp.Refresh(true, false, false, false);
                                    }
                                }
                            }


                        }
                    }
                    m_IsReactingSymmetrically = true;
                    this.UpdateChain();
                    return true;
                }
                else
                {
                    return false;
                }
            }

            // Any other SymmetryType value is rejected.
            return false;
        }

        /// <summary>
        /// Answers without activating anything. NoSymmetry always applies; when both
        /// OnTheFlyHelperToolsTabActive and ChainModeSymmetryAllowAsymmetricTeeth are on, Front and
        /// Overall only need IsSymmetryTypePossible, otherwise they go through
        /// IsSymmetryTypePossibleAndAreTeethMirrored and its mirrored flag is discarded.
        /// </summary>
        public bool SymmetryTypeApplicable(SymmetryType symmetryType)
        {
            if (symmetryType == SymmetryType.NoSymmetry)
            { // Always allowed
                return true;
            }
            else
            {
                if (DentalData.Config.ApplicationSettings.OnTheFlyHelperToolsTabActive &&
                  DentalData.Config.ApplicationSettings.ChainModeSymmetryAllowAsymmetricTeeth)
                {
                    if (symmetryType == SymmetryType.OverallSymmetry
                     || symmetryType == SymmetryType.FrontSymmetry)
                    {
                        bool res = this.IsSymmetryTypePossible(symmetryType);

                        return res;
                    }
                }

                switch (symmetryType)
                {
                    case SymmetryType.OverallSymmetry:
                    case SymmetryType.FrontSymmetry:
                        bool tmpMirror = false;

                        if (IsSymmetryTypePossibleAndAreTeethMirrored(symmetryType, ref tmpMirror) == true)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    default:
                        break;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the mirror partner of ftp1 in the symmetry subset, or null if it is not there.
        /// With 6 entries middleIndex is 3: index 1 maps to 6-1-1=4, and index 4 maps to
        /// 3-(4%3)-1=1, so for even counts both halves give Count-1-index.
        /// </summary>
        public FeatureToothPart GetSymmetryFTPForThisOne(FeatureToothPart ftp1)
        {
            int middleIndex = (int)(this.m_FTPsInChainForSymmetry.Count * 0.5);
            if (this.m_FTPsInChainForSymmetry.Contains(ftp1))
            {
                int index1 = this.m_FTPsInChainForSymmetry.IndexOf(ftp1);
                if (index1 < middleIndex)
                {
                    int index = (this.m_FTPsInChainForSymmetry.Count - index1 - 1);
                    return this.m_FTPsInChainForSymmetry[index];
                }
                return this.m_FTPsInChainForSymmetry[middleIndex - (index1 % middleIndex) - 1];
            }
            return null;
        }
        /// <summary>
        /// Mirrors the reference side onto the opposite side of the symmetry subset, then lets the
        /// teeth outside the subset follow. For FrontSymmetry, a collision of the mirrored FTP for
        /// m_activeNumber with its neighbour returns false after the mirroring has been applied and
        /// before the other teeth are updated.
        /// </summary>
        public bool ReactSymmetricallyNew(SymmetryType symmetryType, ReferenceSymmetrySide referenceSide,
         DentalBaseDotNet.Vec3 symmetryCenter, DentalBaseDotNet.Vec3 symmetryNormal)
        {
            switch (symmetryType)
            {
                case SymmetryType.NoSymmetry:
                    return true;
                case SymmetryType.OverallSymmetry:
                case SymmetryType.FrontSymmetry:
                    this.MirrorFromReferenceSideToOpposite_FTPsWhichActInSymmetry(referenceSide, symmetryCenter, symmetryNormal);

                    if (symmetryType == SymmetryType.FrontSymmetry)
                    {
                        if (this.OppositeSymmetryFTPCollidesWithNeighbor(this.m_activeNumber, referenceSide) == true)
                        {
                            return false;
                        }
                    }

                    this.UpdateConfigurationForTeethWhichAreNotInTheSymmetry();
                    return true;

                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Finds the cord holding refTP and lets it react to the symmetry plane. Returns true for
        /// both symmetric types even when refTP is in no cord; false when symmetryControl, refTP or
        /// m_JawTPsInChain is null or the type is not one of the three.
        /// </summary>
        public bool ReactWithSymmetryPlaneOnFrontCord(DentalData.ToothPart refTP,
         SymmetryControl symmetryControl)
        {
            if (symmetryControl == null) return false;

            if (refTP != null)
            {
                if (this.m_JawTPsInChain != null)
                {
                    if (symmetryControl.SymmetryTypeUsed == SymmetryType.NoSymmetry)
                    {
                        return true;
                    }
                    else if (symmetryControl.SymmetryTypeUsed == SymmetryType.OverallSymmetry ||
                      symmetryControl.SymmetryTypeUsed == SymmetryType.FrontSymmetry)
                    {
                        // refTP's index in m_JawTPsInChain is used as its FTP index, which relies
                        // on the two lists being aligned.
                        int cordId = this.GetCordIDForThisFTPID(this.m_JawTPsInChain.IndexOf(refTP));

                        if (cordId >= 0)
                        {
                            if (this.m_TeethCords != null)
                            {
                                if ((cordId) < this.m_TeethCords.Count)
                                {
                                    this.m_TeethCords[cordId].ReactWithSymmetryPlane(refTP, symmetryControl);
                                }
                            }
                        }
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Mirrors every symmetry FTP by freeforming, then settles the teeth outside the subset,
        /// then re-scales and re-contacts the whole chain with the current scaling flag. Returns
        /// true for every type, including unknown ones.
        /// </summary>
        public bool MirrorSides(SymmetryType symmetryType, ReferenceSymmetrySide referenceSide,
         DentalBaseDotNet.Vec3 symmetryCenter, DentalBaseDotNet.Vec3 symmetryNormal)
        {
            switch (symmetryType)
            {
                case SymmetryType.NoSymmetry:
                    // Nothing to do
                    return true;
                case SymmetryType.OverallSymmetry:
                case SymmetryType.FrontSymmetry:

                    this.MirrorByFreeformingAllFTPsInChainForSymmetry(referenceSide, symmetryCenter, symmetryNormal);

                    this.UpdateConfigurationForTeethWhichAreNotInTheSymmetry();
                    this.UpdateWholeConfigurationAfterAppliedSymmetry(this.m_ChainTeethScalable);
                    return true;
                default:
                    break;

            }
            return true;
        }

        /// <summary>
        /// For a tooth part in the symmetry subset, returns the base tooth part at the mirrored
        /// position Count-(index+1); with 6 entries index 0 maps to 5 and index 2 to 3. Other
        /// objects, parts outside the chain and parts outside the subset give null.
        /// </summary>
        public DentalBaseDotNet.ViewerObject GetOppositeSymmetricallyActingObject(DentalBaseDotNet.ViewerObject vobj)
        {
            if (vobj == null) return null;
            if (vobj is DentalData.ToothPart tp)
            {
                if (this.m_JawTPsInChain.Contains(tp) == false) return null;
                int index = this.m_JawTPsInChain.IndexOf(tp);
                FeatureToothPart actFTP = this.m_JawFTPsInChain[index];

                if (this.m_FTPsInChainForSymmetry.Contains(actFTP) == false) return null;

                int ftpIndex = this.m_FTPsInChainForSymmetry.IndexOf(actFTP);
                int oppIndex = this.m_FTPsInChainForSymmetry.Count - (ftpIndex + 1);
                return this.m_FTPsInChainForSymmetry[oppIndex].BaseToothPart;
            }

            return null;
        }
        /// <summary>
        /// Moves toThisOne to the mirror image of thisOne; nothing happens if either is null. The
        /// transform multiplies, in this order, the inverse of the target's current MatrixToWorld,
        /// the inverse of the target's "ToothModelInitialMatrix", the source's initial matrix, the
        /// source's current matrix and reflectionMat, and is passed to TransformFeatureToothPart.
        /// </summary>
        public void MirrorFtpToFtp_UseModelInitialMatrix(FeatureToothPart thisOne, FeatureToothPart toThisOne,
         DentalBaseDotNet.Matrix4 reflectionMat)
        {
            if (thisOne != null && toThisOne != null)
            {
                DentalData.ToothPart bTPthis = thisOne.BaseToothPart;
                DentalData.ToothPart bTPotherOne = toThisOne.BaseToothPart;

                // Parts without a stored initial matrix fall back to Identity, so only their
                // current pose enters the product.
                DentalBaseDotNet.Matrix4 resetMat = bTPthis.GetMeshData_Matrix4("ToothModelInitialMatrix") ?? DentalBaseDotNet.Matrix4.Identity;
                DentalBaseDotNet.Matrix4 resetMatOther = bTPotherOne.GetMeshData_Matrix4("ToothModelInitialMatrix") ?? DentalBaseDotNet.Matrix4.Identity;

                DentalBaseDotNet.Matrix4 actMat = bTPthis.MatrixToWorld;
                DentalBaseDotNet.Matrix4 actMatOther = bTPotherOne.MatrixToWorld;

                DentalBaseDotNet.Matrix4 refMat = reflectionMat;
                DentalBaseDotNet.Matrix4 resetMatInv = resetMatOther.Inverse();

                DentalBaseDotNet.Matrix4 newMatrix =
                  actMatOther.Inverse() *
                  resetMatInv *
                  resetMat * actMat * refMat;

                toThisOne.TransformFeatureToothPart(newMatrix);

                {
                    // The source's occlusal and mesial chain axes are reflected as directions, not
                    // points, and stored on the target so its chain axes follow the mirrored pose.
                    DentalBaseDotNet.Vec3 axis = thisOne.AxisOcclusalInChain;
                    DentalBaseDotNet.Vec3 mAxis = thisOne.AxisMesialInChain;

                    DentalBaseDotNet.Vec3 mirrorAxis = reflectionMat.MultDirMatrix(axis);
                    bTPotherOne.SetMeshData_Direction("AxisOcclusalInChain", mirrorAxis, true, true);
                    DentalBaseDotNet.Vec3 mMirrorAxis = reflectionMat.MultDirMatrix(mAxis);
                    bTPotherOne.SetMeshData_Direction("AxisMesialInChain", mMirrorAxis, true, true);
                }
            }
        }

        /// <summary>
        /// True when both front teeth of the symmetry subset, at Count/2-1 and Count/2, are pinned;
        /// with 6 entries these are indices 2 and 3. It indexes the subset directly, so it needs at
        /// least two entries.
        /// </summary>
        public bool IsFrontTeethSelected()
        {
            int frontFTPIndex = (int)(this.m_FTPsInChainForSymmetry.Count * 0.5);
            if (this.m_FTPsInChainForSymmetry[frontFTPIndex].IsFixed &&
              this.m_FTPsInChainForSymmetry[frontFTPIndex - 1].IsFixed)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares two tooth models in their own model frames. Each part's MatrixToWorld is
        /// temporarily replaced: multiplying by its own inverse gives Identity, then by the inverse
        /// of its "ToothModelInitialMatrix"; the boxes are measured in that state and both factors
        /// are then multiplied back in reverse order to restore the pose.
        /// </summary>
        public bool AreBoundingBoxesForTeethIdentic(DentalData.ToothPart tp1, DentalData.ToothPart tp2)
        {
            DentalBaseDotNet.Matrix4 modelMat1 = tp1.GetMeshData_Matrix4("ToothModelInitialMatrix") ?? DentalBaseDotNet.Matrix4.Identity;
            DentalBaseDotNet.Matrix4 modelMat2 = tp2.GetMeshData_Matrix4("ToothModelInitialMatrix") ?? DentalBaseDotNet.Matrix4.Identity;

            DentalBaseDotNet.Matrix4 actMat1 = tp1.MatrixToWorld;
            DentalBaseDotNet.Matrix4 actMat2 = tp2.MatrixToWorld;

            DentalBaseDotNet.Matrix4 actMat1Inv = actMat1.Inverse();
            tp1.MatrixToWorld = tp1.MatrixToWorld * actMat1Inv;

            DentalBaseDotNet.Matrix4 actMat2Inv = actMat2.Inverse();
            tp2.MatrixToWorld = tp2.MatrixToWorld * actMat2Inv;

            DentalBaseDotNet.Matrix4 modelMat1Inv = modelMat1.Inverse();
            tp1.MatrixToWorld = tp1.MatrixToWorld * modelMat1Inv;

            DentalBaseDotNet.Matrix4 modelMat2Inv = modelMat2.Inverse();
            tp2.MatrixToWorld = tp2.MatrixToWorld * modelMat2Inv;

            // Boxes are built in the XY plane with Z as view direction and X as reference axis;
            // the diffZ values hold the second GetSpan output along X and are checked against the
            // mesial tolerance, the diffY values hold it along Z and are checked against the
            // occlusal tolerance.
            DentalBaseDotNet.Vec3 viewZDir = new DentalBaseDotNet.Vec3(0, 0, 1);
            DentalBaseDotNet.Vec3 viewXDir = new DentalBaseDotNet.Vec3(1, 0, 0);

            DentalBaseDotNet.OBox3 oBox_tp1 = tp1.GetBoundingBoxO_XY(viewZDir, viewXDir);
            DentalBaseDotNet.OBox3 oBox_tp2 = tp2.GetBoundingBoxO_XY(viewZDir, viewXDir);

            double dummy = 0.0;

            double diffY1 = 0.0;
            double diffZ1 = 0.0;

            oBox_tp1.GetSpan(new DentalBaseDotNet.Vec3(1, 0, 0), out dummy, out diffZ1, new DentalBaseDotNet.Vec3(0, 0, 0));
            oBox_tp1.GetSpan(new DentalBaseDotNet.Vec3(0, 0, 1), out dummy, out diffY1, new DentalBaseDotNet.Vec3(0, 0, 0));

            double diffY2 = 0.0;
            double diffZ2 = 0.0;

            oBox_tp2.GetSpan(new DentalBaseDotNet.Vec3(1, 0, 0), out dummy, out diffZ2, new DentalBaseDotNet.Vec3(0, 0, 0));
            oBox_tp2.GetSpan(new DentalBaseDotNet.Vec3(0, 0, 1), out dummy, out diffY2, new DentalBaseDotNet.Vec3(0, 0, 0));

            // Reset to original mats
            tp1.MatrixToWorld = tp1.MatrixToWorld * modelMat1;
            tp2.MatrixToWorld = tp2.MatrixToWorld * modelMat2;
            tp1.MatrixToWorld = tp1.MatrixToWorld * actMat1;
            tp2.MatrixToWorld = tp2.MatrixToWorld * actMat2;



            // Both tolerances come from application settings and are compared as floats. Example:
            // tolerance 0.2 with widths 7.5 and 7.4 gives a difference of 0.1, inside [-0.2, 0.2],
            // so the occlusal check runs next; both must pass for true.
            float sameBBX = (float)(DentalData.Config.ApplicationSettings.ChainModeSymmetryCheckToothMaxMesialDeviation);
            float SameBBX_diff = (float)(diffZ1 - diffZ2);

            // Check same mesial width
            if (SameBBX_diff >= -sameBBX && SameBBX_diff <= sameBBX)
            {

                float sameBBZ = (float)(DentalData.Config.ApplicationSettings.ChainModeSymmetryCheckToothMaxOcclusalDeviation);
                float SameBBZ_diff = (float)(diffY1 - diffY2);
                if (SameBBZ_diff >= -sameBBZ && SameBBZ_diff <= sameBBZ)
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Copies pin state across the mirror line of the symmetry subset: for each of the first
        /// Count/2 positions i, the reference-side FTP (i for Left, Count-1-i for Right) gives its
        /// IsFixed to its partner's IsFixed and control-sphere selection. Only even counts of at
        /// least two are handled, and other sides change nothing; with 6 entries and Left, pins go
        /// from 0 to 5, 1 to 4 and 2 to 3.
        /// </summary>
        public void EnforceControlPointSelectionSymmetry(ReferenceSymmetrySide referenceSide, SymmetryType symmetryType)
        {
            if (this.m_FTPsInChainForSymmetry != null &&
              this.m_FTPsInChainForSymmetry.Count >= 2 &&
              (this.m_FTPsInChainForSymmetry.Count % 2) == 0)
            {
                int halfCount = (int)(this.m_FTPsInChainForSymmetry.Count * 0.5);
                for (int i = 0; i < halfCount; i++)
                {
                    int leftFTPindex, rightFTPindex;
                    if (referenceSide == ReferenceSymmetrySide.Left)
                    {
                        leftFTPindex = i;
                        rightFTPindex = this.m_FTPsInChainForSymmetry.Count - i - 1;
                    }
                    else if (referenceSide == ReferenceSymmetrySide.Right)
                    {
                        leftFTPindex = this.m_FTPsInChainForSymmetry.Count - i - 1;
                        rightFTPindex = i;
                    }
                    else
                    {
                        continue;
                    }

                    this.m_FTPsInChainForSymmetry[rightFTPindex].AllFeatureControlSpheresSelected =
                      this.m_FTPsInChainForSymmetry[leftFTPindex].IsFixed;

                    this.m_FTPsInChainForSymmetry[rightFTPindex].IsFixed =
                      this.m_FTPsInChainForSymmetry[leftFTPindex].IsFixed;
                }
            }
        }

        /// <summary>
        /// The first and last teeth of the symmetry subset; both null when it holds fewer than two.
        /// </summary>
        public void GetEndTeethForSymmetry(ref FeatureToothPart endFTP1, ref FeatureToothPart endFTP2)
        {
            if (this.m_FTPsInChainForSymmetry != null && this.m_FTPsInChainForSymmetry.Count >= 2)
            {
                endFTP1 = this.m_FTPsInChainForSymmetry[0];
                endFTP2 = this.m_FTPsInChainForSymmetry[this.m_FTPsInChainForSymmetry.Count - 1];
            }
            else
            {
                endFTP1 = null;
                endFTP2 = null;
            }
        }

        /// <summary>
        /// Finds the first pinned tooth on the reference side and its mirror partner, defaulting to
        /// the two end teeth. Left and Both scan the first half from the start; Right scans the
        /// second half from the end. Example with 6 entries and Right: if index 5 is free and index
        /// 4 pinned, the result is index 1 and index 4.
        /// </summary>
        public void GetPinnedTeethForSymmetry(ReferenceSymmetrySide refSide,
         ref FeatureToothPart pinnedFTP1, ref FeatureToothPart pinnedFTP2)
        {
            if (this.m_FTPsInChainForSymmetry != null && this.m_FTPsInChainForSymmetry.Count >= 2)
            {
                pinnedFTP1 = this.m_FTPsInChainForSymmetry[0];
                pinnedFTP2 = this.m_FTPsInChainForSymmetry[this.m_FTPsInChainForSymmetry.Count - 1];

                int halfCount = (int)(this.m_FTPsInChainForSymmetry.Count * 0.5);

                switch (refSide)
                {
                    case ReferenceSymmetrySide.Left:
                    case ReferenceSymmetrySide.Both:
                        for (int i = 0; i < halfCount; i++)
                        {
                            if (this.m_FTPsInChainForSymmetry[i].IsFixed == true)
                            {
                                pinnedFTP1 = this.m_FTPsInChainForSymmetry[i];
                                int index2 = this.m_FTPsInChainForSymmetry.Count - i - 1;
                                pinnedFTP2 = this.m_FTPsInChainForSymmetry[index2];
                                break;
                            }
                        }
                        break;
                    case ReferenceSymmetrySide.Right:
                        for (int i = this.m_FTPsInChainForSymmetry.Count - 1; i >= halfCount; i--)
                        {
                            if (this.m_FTPsInChainForSymmetry[i].IsFixed == true)
                            {
                                int index = this.m_FTPsInChainForSymmetry.Count - i - 1;
                                pinnedFTP1 = this.m_FTPsInChainForSymmetry[index];
                                pinnedFTP2 = this.m_FTPsInChainForSymmetry[i];
                                break;
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
            else
            {
                pinnedFTP1 = null;
                pinnedFTP2 = null;
            }
        }

        /// <summary>
        /// The two teeth next to the mirror line, at Count/2-1 and Count/2; for 6 entries, indices
        /// 2 and 3.
        /// </summary>
        public void GetFrontTeethForSymmetry(ref FeatureToothPart frontFTP1, ref FeatureToothPart frontFTP2)
        {
            if (this.m_FTPsInChainForSymmetry != null && this.m_FTPsInChainForSymmetry.Count >= 2)
            {
                int middleIndex = (int)(this.m_FTPsInChainForSymmetry.Count * 0.5);

                frontFTP1 = this.m_FTPsInChainForSymmetry[middleIndex - 1];
                frontFTP2 = this.m_FTPsInChainForSymmetry[middleIndex];
            }
            else
            {
                frontFTP1 = null;
                frontFTP2 = null;
            }
        }

        /// <summary>
        /// Builds m_FTPsInChainForSymmetry from all non-KeyLine teeth by pairing teeth whose tooth
        /// numbers share the last digit, checks each pair's models, and requires at least one tooth
        /// beyond the front range. teethMirrored is written only when at least two pairs are found.
        /// </summary>
        public bool FindOverallFTPsForSymmetry(ref bool teethMirrored)
        {
            if (this.m_JawFTPsInChain == null) return false;

            List<FeatureToothPart> teethForSymmetry = new List<FeatureToothPart>();

            for (int i = 0; i < this.m_JawFTPsInChain.Count; i++)
            {
                if (this.m_JawFTPsInChain[i].BaseToothPart.PartType != DentalData.ToothPartType.KeyLine)
                {
                    teethForSymmetry.Add(this.m_JawFTPsInChain[i]);
                }
            }

            // Pair each tooth with the tooth of the same number in the opposite quadrant
            List<FeatureToothPart> pairedFTPs = new List<FeatureToothPart>();
            // Each tooth j1 is matched with the first unpaired tooth, scanning from the end, that
            // is a different tooth with the same last digit. Plain teeth pair with plain teeth; a
            // UFO pairs only with a UFO whose "ChainMode_VirtualToothOnSide" value differs.
            // Example with 13,12,11,21,22,23: pairs are (13,23), (12,22), (11,21), and the later
            // teeth find their partners already used.
            for (int j1 = 0; j1 < teethForSymmetry.Count; j1++)
            {
                DentalData.Tooth mostLeftToothInQ1 = teethForSymmetry[j1].BaseToothPart.Tooth;
                int mostLeftToothInQ1number = mostLeftToothInQ1.ToothNumber % 10;

                for (int j2 = teethForSymmetry.Count - 1; j2 >= 0; j2--)
                {
                    DentalData.Tooth mostLeftToothInQ1check = teethForSymmetry[j2].BaseToothPart.Tooth;
                    int mostLeftToothInQ1checknumber = mostLeftToothInQ1check.ToothNumber % 10;

                    if (mostLeftToothInQ1check == mostLeftToothInQ1) continue;
                    if (mostLeftToothInQ1checknumber != mostLeftToothInQ1number) continue;
                    if (pairedFTPs.Contains(teethForSymmetry[j1])) continue;
                    if (pairedFTPs.Contains(teethForSymmetry[j2])) continue;

                    if (teethForSymmetry[j1].BaseToothPart.PartType != DentalData.ToothPartType.UpperFillerObject &&
                      teethForSymmetry[j2].BaseToothPart.PartType != DentalData.ToothPartType.UpperFillerObject)
                    {
                        pairedFTPs.Add(teethForSymmetry[j1]);
                        pairedFTPs.Add(teethForSymmetry[j2]);
                        break;
                    }
                    // UFOs are only paired with a UFO on the other side
                    if (teethForSymmetry[j1].BaseToothPart.PartType == teethForSymmetry[j2].BaseToothPart.PartType)
                    {
                        if ((teethForSymmetry[j1].BaseToothPart.GetMeshData_Int("ChainMode_VirtualToothOnSide") ?? 0) !=
                          (teethForSymmetry[j2].BaseToothPart.GetMeshData_Int("ChainMode_VirtualToothOnSide") ?? 0))
                        {
                            pairedFTPs.Add(teethForSymmetry[j1]);
                            pairedFTPs.Add(teethForSymmetry[j2]);
                            break;
                        }
                    }
                }
            }

            // At least two pairs are needed. The first members keep their order and the second
            // members are appended reversed, so the example becomes 13,12,11,21,22,23 and entry i
            // mirrors entry Count-1-i. The previous subset is replaced here, even if the range
            // test below then returns false.
            if (pairedFTPs.Count > 3 && pairedFTPs.Count % 2 == 0)
            {
                // Ensure Symmetry
                // Important: front teeth MUST be in the middle!
                List<FeatureToothPart> sym1 = new List<FeatureToothPart>();
                List<FeatureToothPart> sym2 = new List<FeatureToothPart>();

                for (int i = 0; i < pairedFTPs.Count; i += 2)
                {
                    sym1.Add(pairedFTPs[i]);
                    sym2.Add(pairedFTPs[i + 1]);
                }

                sym2.Reverse();

                this.m_FTPsInChainForSymmetry = new List<FeatureToothPart>();
                this.m_FTPsInChainForSymmetry.AddRange(sym1);
                this.m_FTPsInChainForSymmetry.AddRange(sym2);

                // Check bounding boxes of teeth if identic
                // Default = true
                teethMirrored = true;

                // teethMirrored starts true and turns false at the first pair whose models differ
                // beyond the configured tolerances; pairs with a part kept fixed for undo are not
                // checked.
                for (int k1 = 0; k1 < this.m_FTPsInChainForSymmetry.Count / 2; k1++)
                {
                    FeatureToothPart pair1 = this.m_FTPsInChainForSymmetry[k1];
                    FeatureToothPart pair2 = this.m_FTPsInChainForSymmetry[(this.m_FTPsInChainForSymmetry.Count - k1) - 1];

                    // Special teeth with keep pinned info will be pinned later.
                    // Do no check this pair
                    if (pair1.KeepPartFixedBecauseUserWentBackInTimeForUndo == true) continue;
                    if (pair2.KeepPartFixedBecauseUserWentBackInTimeForUndo == true) continue;


                    DentalData.ToothPart tp1 = pair1.BaseToothPart;
                    DentalData.ToothPart tp2 = pair2.BaseToothPart;

                    // Check tooth models of both teeth
                    if (this.AreBoundingBoxesForTeethIdentic(tp1, tp2) == false)
                    {
                        teethMirrored = false;
                        break;
                    }
                }

                // Overall symmetry needs at least one tooth beyond the front range
                for (int i = 0; i < this.m_FTPsInChainForSymmetry.Count; i++)
                {
                    // Example with ChainModeFrontSymmetryUpToToothRange 3: a subset reaching tooth
                    // 15 or 25 passes because 5 > 3, while a subset of only 11 to 13 and 21 to 23
                    // returns false.
                    if ((this.m_FTPsInChainForSymmetry[i].BaseToothPart.Tooth.ToothNumber % 10) >
                     DentalData.Config.ApplicationSettings.ChainModeFrontSymmetryUpToToothRange)
                    {
                        return true;
                    }
                }
                return false;
            }

            // Nothing was found
            return false;
        }

        /// <summary>
        /// Same pairing, ordering and model check as FindOverallFTPsForSymmetry, limited to
        /// non-KeyLine teeth whose last digit is at most ChainModeFrontSymmetryUpToToothRange, and
        /// it succeeds whenever two or more pairs are found. With range 3, teeth 14 and 24 are left
        /// out and 13 to 23 are paired.
        /// </summary>
        public bool FindFrontFTPsForSymmetry(ref bool teethMirrored)
        {
            if (this.m_JawFTPsInChain == null) return false;

            List<FeatureToothPart> ftpsWithoutKeyLine = new List<FeatureToothPart>();

            for (int i = 0; i < this.m_JawFTPsInChain.Count; i++)
            {
                if (this.m_JawFTPsInChain[i].BaseToothPart.PartType != DentalData.ToothPartType.KeyLine)
                {
                    ftpsWithoutKeyLine.Add(this.m_JawFTPsInChain[i]);
                }
            }


            List<FeatureToothPart> ftpsInFront = new List<FeatureToothPart>();

            for (int i = 0; i < ftpsWithoutKeyLine.Count; i++)
            {
                if ((ftpsWithoutKeyLine[i].BaseToothPart.Tooth.ToothNumber % 10) <=
                 DentalData.Config.ApplicationSettings.ChainModeFrontSymmetryUpToToothRange)
                {
                    ftpsInFront.Add(ftpsWithoutKeyLine[i]);
                }
            }

            // Pair each tooth with the tooth of the same number in the opposite quadrant
            List<FeatureToothPart> pairedFTPs = new List<FeatureToothPart>();
            for (int j1 = 0; j1 < ftpsInFront.Count; j1++)
            {
                DentalData.Tooth mostLeftToothInQ1 = ftpsInFront[j1].BaseToothPart.Tooth;
                int mostLeftToothInQ1number = mostLeftToothInQ1.ToothNumber % 10;

                for (int j2 = ftpsInFront.Count - 1; j2 >= 0; j2--)
                {
                    DentalData.Tooth mostLeftToothInQ1check = ftpsInFront[j2].BaseToothPart.Tooth;
                    int mostLeftToothInQ1checknumber = mostLeftToothInQ1check.ToothNumber % 10;

                    if (mostLeftToothInQ1check == mostLeftToothInQ1) continue;
                    if (mostLeftToothInQ1checknumber != mostLeftToothInQ1number) continue;
                    if (pairedFTPs.Contains(ftpsInFront[j1])) continue;
                    if (pairedFTPs.Contains(ftpsInFront[j2])) continue;

                    if (ftpsInFront[j1].BaseToothPart.PartType != DentalData.ToothPartType.UpperFillerObject &&
                      ftpsInFront[j2].BaseToothPart.PartType != DentalData.ToothPartType.UpperFillerObject)
                    {
                        pairedFTPs.Add(ftpsInFront[j1]);
                        pairedFTPs.Add(ftpsInFront[j2]);
                        break;
                    }
                    // UFOs are only paired with a UFO on the other side
                    if (ftpsInFront[j1].BaseToothPart.PartType == ftpsInFront[j2].BaseToothPart.PartType)
                    {
                        if ((ftpsInFront[j1].BaseToothPart.GetMeshData_Int("ChainMode_VirtualToothOnSide") ?? 0) !=
                          (ftpsInFront[j2].BaseToothPart.GetMeshData_Int("ChainMode_VirtualToothOnSide") ?? 0))
                        {
                            pairedFTPs.Add(ftpsInFront[j1]);
                            pairedFTPs.Add(ftpsInFront[j2]);
                            break;
                        }
                    }
                }
            }

            if (pairedFTPs.Count > 3 && pairedFTPs.Count % 2 == 0)
            {
                // Ensure Symmetry
                // Important: front teeth MUST be in the middle!
                List<FeatureToothPart> sym1 = new List<FeatureToothPart>();
                List<FeatureToothPart> sym2 = new List<FeatureToothPart>();

                for (int i = 0; i < pairedFTPs.Count; i += 2)
                {
                    sym1.Add(pairedFTPs[i]);
                    sym2.Add(pairedFTPs[i + 1]);
                }

                sym2.Reverse();

                this.m_FTPsInChainForSymmetry = new List<FeatureToothPart>();
                this.m_FTPsInChainForSymmetry.AddRange(sym1);
                this.m_FTPsInChainForSymmetry.AddRange(sym2);

                // Check bounding boxes of teeth if identic
                // Default = true
                teethMirrored = true;

                for (int k1 = 0; k1 < this.m_FTPsInChainForSymmetry.Count / 2; k1++)
                {
                    FeatureToothPart pair1 = this.m_FTPsInChainForSymmetry[k1];
                    FeatureToothPart pair2 = this.m_FTPsInChainForSymmetry[(this.m_FTPsInChainForSymmetry.Count - k1) - 1];

                    // Special teeth with keep pinned info will be pinned later.
                    // Do no check this pair
                    if (pair1.KeepPartFixedBecauseUserWentBackInTimeForUndo == true) continue;
                    if (pair2.KeepPartFixedBecauseUserWentBackInTimeForUndo == true) continue;

                    DentalData.ToothPart tp1 = pair1.BaseToothPart;
                    DentalData.ToothPart tp2 = pair2.BaseToothPart;

                    // Check tooth models of both teeth
                    if (this.AreBoundingBoxesForTeethIdentic(tp1, tp2) == false)
                    {
                        teethMirrored = false;
                        break;
                    }
                }
                return true;
            }

            // nothing found
            return false;
        }



        /// <summary>
        /// Compares cord numbers from GetCordIDForThisFTPID; two FTPs that are both in no cord both
        /// give -1 and so also return true.
        /// </summary>
        public bool FTPsInSameCord(FeatureToothPart refFTP1, FeatureToothPart refFTP2)
        {
            if (this.GetCordIDForThisFTPID(this.m_JawFTPsInChain.IndexOf(refFTP1)) ==
           this.GetCordIDForThisFTPID(this.m_JawFTPsInChain.IndexOf(refFTP2)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps refTP to its cord and FTP through the aligned lists and lets the cord decide
        /// front-block membership; false when refTP is null, outside the chain or in no cord.
        /// </summary>
        public bool BelongsToFrontCord(DentalData.ToothPart refTP)
        {
            if (refTP != null)
            {
                if (this.m_JawTPsInChain != null)
                {
                    if (this.m_JawTPsInChain.Contains(refTP) == false)
                    {
                        return false;
                    }
                    int cordId = this.GetCordIDForThisFTPID(this.m_JawTPsInChain.IndexOf(refTP));

                    if (cordId != -1)
                    {
                        TeethCord cord = this.m_TeethCords[cordId];
                        FeatureToothPart ftpToCheck = this.m_JawFTPsInChain[this.m_JawTPsInChain.IndexOf(refTP)];

                        bool belongsToFrontBlock = cord.BelongsToFrontBlock(ftpToCheck);

                        return belongsToFrontBlock;
                    }
                }
            }
            return false;
        }

        public bool FTPIsActingInSymmetry(FeatureToothPart refFTP)
        {
            if (refFTP == null) return false;
            if (this.m_FTPsInChainForSymmetry == null) return false;

            if (this.m_FTPsInChainForSymmetry.Contains(refFTP) == true)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies each reference-side FTP of the symmetry subset onto its mirror partner through
        /// MirrorCopyFtpToFtp, with the same index pairing as EnforceControlPointSelectionSymmetry.
        /// Returns false only for a missing, too small or odd-sized subset; a side other than Left
        /// or Right stops the loop at once but still returns true.
        /// </summary>
        public bool MirrorCopyFTPs(SymmetryType symmetryType, ReferenceSymmetrySide referenceSide,
         DentalBaseDotNet.Vec3 symmetryCenter, DentalBaseDotNet.Vec3 symmetryNormal)
        {
            if (this.m_FTPsInChainForSymmetry != null &&
              this.m_FTPsInChainForSymmetry.Count >= 2 &&
              (this.m_FTPsInChainForSymmetry.Count % 2) == 0)
            {
                int halfCount = (this.m_FTPsInChainForSymmetry.Count / 2);

                for (int i = 0; i < halfCount; i++)
                {
                    int leftFTPindex, rightFTPindex;
                    if (referenceSide == ReferenceSymmetrySide.Left)
                    {
                        leftFTPindex = i;
                        rightFTPindex = this.m_FTPsInChainForSymmetry.Count - i - 1;

                    }
                    else if (referenceSide == ReferenceSymmetrySide.Right)
                    {
                        leftFTPindex = this.m_FTPsInChainForSymmetry.Count - i - 1;
                        rightFTPindex = i;
                    }
                    else
                    {
                        break;
                    }

                    if (rightFTPindex >= this.m_FTPsInChainForSymmetry.Count) break;
                    if (leftFTPindex >= this.m_FTPsInChainForSymmetry.Count) break;


                    FeatureToothPart leftCordFTP = this.m_FTPsInChainForSymmetry[leftFTPindex];
                    FeatureToothPart rightCordFTP = this.m_FTPsInChainForSymmetry[rightFTPindex];


                    this.MirrorCopyFtpToFtp(leftCordFTP, rightCordFTP, symmetryCenter, symmetryNormal);
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Lets the symmetry teeth settle while the rest holds still: teeth outside the subset and
        /// both subset ends are pinned, cords are scaled and tilted if scaling is on and brought
        /// into contact if contact is kept, and every pin is then restored.
        /// </summary>
        public void UpdateConfigurationForTeethWhichAreInTheSymmetry()
        {
            if (this.m_ChainValid == false) return;

            if (this.m_TeethCords != null)
            {
                // m_ChainValid is held false during the cord work, so the guarded methods of this
                // class return early if they are reached meanwhile; the saved value is restored at
                // the end.
                bool oldLocked = this.m_ChainValid;
                this.m_ChainValid = false;

                // teethLockedState is indexed like m_JawFTPsInChain, which also restores the two
                // subset ends because they come from that list.
                List<bool> teethLockedState = new List<bool>();
                foreach (FeatureToothPart jawFTP in this.m_JawFTPsInChain)
                {
                    teethLockedState.Add(jawFTP.IsFixed);
                    if (this.m_FTPsInChainForSymmetry.Contains(jawFTP) == false)
                    {
                        jawFTP.IsFixed = true;
                    }
                }

                this.m_FTPsInChainForSymmetry[0].IsFixed = true;
                this.m_FTPsInChainForSymmetry[this.m_FTPsInChainForSymmetry.Count - 1].IsFixed = true;

                if (this.m_ChainTeethScalable)
                {
                    foreach (TeethCord cord in this.m_TeethCords)
                    {
                        // Each mixed block is scaled before contact, then the tilt of the whole
                        // cord is corrected.
                        List<List<int>> mixedBlocks = cord.GetBlocksOfMixedTeethInCord();

                        for (int i = 0; i < mixedBlocks.Count; i++)
                        {
                            cord.ApplyScalingBeforeContact(mixedBlocks[i], false, true);
                        }
                        cord.CorrectTilt(cord.IDsOfFTPsInCord, false, false, false);
                    }
                }

                if (this.m_KeepChainTeethInContact)
                {
                    foreach (TeethCord cord in this.m_TeethCords)
                    {
                        cord.BringTeethInCordInContact(true, this.m_ChainTeethScalable);
                    }
                }

                for (int i = 0; i < m_JawFTPsInChain.Count; i++)
                {
                    this.m_JawFTPsInChain[i].IsFixed = teethLockedState[i];
                }

                this.m_ChainValid = oldLocked;
            }
        }
        /// <summary>
        /// The counterpart of the method above: symmetry teeth are pinned and the remaining teeth
        /// are scaled, contacted and tilted around them. It returns at once when every chain FTP is
        /// in the subset, for example 6 of 6; with 8 FTPs and 6 in the subset, only the other 2 can
        /// move.
        /// </summary>
        public void UpdateConfigurationForTeethWhichAreNotInTheSymmetry()
        {
            if (this.m_ChainValid == false) return;
            if (this.m_JawFTPsInChain == null) return;
            if (this.m_FTPsInChainForSymmetry == null) return;
            if (this.m_JawFTPsInChain.Count == this.m_FTPsInChainForSymmetry.Count) return;


            bool oldLocked = this.m_ChainValid;
            this.m_ChainValid = false;

            List<bool> teethLockedState = new List<bool>();
            if (this.m_FTPsInChainForSymmetry != null)
            {
                foreach (FeatureToothPart ftp in m_FTPsInChainForSymmetry)
                {
                    teethLockedState.Add(ftp.IsFixed);
                    ftp.IsFixed = true;
                }
            }

            if (this.m_TeethCords != null)
            {
                foreach (TeethCord cord in this.m_TeethCords)
                {
                    // A cord without mixed blocks is skipped entirely, including its contact and
                    // tilt steps.
                    List<List<int>> mixedBlocks = cord.GetBlocksOfMixedTeethInCord();

                    // Important for dentures
                    if (mixedBlocks.Count == 0) continue;

                    if (this.m_ChainTeethScalable)
                    {
                        for (int i = 0; i < mixedBlocks.Count; i++)
                        {
                            cord.ApplyScalingBeforeContact(mixedBlocks[i], false, true);
                        }
                    }
                    // Contact is applied here regardless of m_KeepChainTeethInContact, unlike in
                    // the other two update methods.
                    cord.BringTeethInCordInContact(true, this.m_ChainTeethScalable);
                    cord.CorrectTilt(cord.IDsOfFTPsInCord, false, false, false);
                }

            }

            for (int i = 0; i < this.m_FTPsInChainForSymmetry.Count; i++)
            {
                this.m_FTPsInChainForSymmetry[i].IsFixed = teethLockedState[i];
            }

            // The restore of m_ChainValid and the pin states runs whether or not cords exist.
            this.m_ChainValid = oldLocked;
        }

        /// <summary>
        /// Re-scales and re-tilts every cord when m_ChainTeethScalable is on, then, if contact is
        /// kept, closes gaps with the two ends of the symmetry subset pinned for the duration.
        /// </summary>
        public void UpdateWholeConfigurationAfterAppliedSymmetry(bool scaleBeforeContact)
        {
            if (this.m_ChainValid == false) return;

            if (this.m_TeethCords != null)
            {
                if (this.m_ChainTeethScalable)
                {
                    foreach (TeethCord cord in this.m_TeethCords)
                    {
                        List<List<int>> mixedBlocks = cord.GetBlocksOfMixedTeethInCord();

                        for (int i = 0; i < mixedBlocks.Count; i++)
                        {
                            cord.ApplyScalingBeforeContact(mixedBlocks[i], false, true);
                        }
                        cord.CorrectTilt(cord.IDsOfFTPsInCord, false, false, false);
                    }
                }

                if (this.m_KeepChainTeethInContact)
                {
                    // Only the contact step holds m_ChainValid false; the ends' own pin states are
                    // saved and restored around it.
                    bool oldLocked = this.m_ChainValid;
                    this.m_ChainValid = false;

                    bool lockedState1 = this.m_FTPsInChainForSymmetry[0].IsFixed;
                    this.m_FTPsInChainForSymmetry[0].IsFixed = true;
                    bool lockedState2 = this.m_FTPsInChainForSymmetry[this.m_FTPsInChainForSymmetry.Count - 1].IsFixed;
                    this.m_FTPsInChainForSymmetry[this.m_FTPsInChainForSymmetry.Count - 1].IsFixed = true;

                    foreach (TeethCord cord in this.m_TeethCords)
                    {
                        cord.BringTeethInCordInContact(true, this.m_ChainTeethScalable);
                    }

                    this.m_FTPsInChainForSymmetry[0].IsFixed = lockedState1;
                    this.m_FTPsInChainForSymmetry[this.m_FTPsInChainForSymmetry.Count - 1].IsFixed = lockedState2;

                    this.m_ChainValid = oldLocked;
                }
            }
        }

        /// <summary>
        /// Finds tp's cord through the aligned lists and lets the cord decide whether box scaling
        /// is possible and where its center lies; false for a part outside the chain or in no cord.
        /// </summary>
        public bool IsBBScalingPossibleAndGetCenter(DentalData.ToothPart tp, ref DentalBaseDotNet.Vec3 newScalingCenter)
        {
            if (this.m_JawTPsInChain != null && this.m_TeethCords != null)
            {
                if (this.m_JawTPsInChain.Contains(tp) == false)
                {
                    return false;
                }
                int actFTPKeyIndex = this.m_JawTPsInChain.IndexOf(tp);
                int cordId = this.GetCordIDForThisFTPID(actFTPKeyIndex);
                if (cordId == -1) return false;

                TeethCord cord = this.m_TeethCords[cordId];
                FeatureToothPart actFTP = this.m_JawFTPsInChain[actFTPKeyIndex];

                return cord.IsBBScalingPossibleAndGetCenter(actFTP, ref newScalingCenter);
            }

            return false;
        }

        /// <summary>
        /// Handles clicks on a tooth's controls. A plain click only records ftpToWorkOn as the
        /// anchor. Shift applies the anchor's pin state to every FTP between anchor and ftpToWorkOn
        /// inclusive, also storing it in metadata; shift with control pins or unpins the whole
        /// chain and leaves the anchor unchanged.
        /// </summary>
        public virtual void DealWithThisControlSelection(bool shiftPressed, bool controlPressed,
         FeatureToothPart ftpToWorkOn, bool isSelected)
        {
            if (this.m_JawTPsInChain != null)
            {
                if (this.m_JawFTPsInChain != null)
                {
                    if (shiftPressed == true)
                    {
                        if (controlPressed == false)
                        {
                            // Both ends must be in the chain, and the range is swapped so ind1 <=
                            // ind2. Example: anchor at 5 and click at 2 set indices 2 to 5.
                            int ind1 = this.m_JawFTPsInChain.IndexOf(this.m_LastActuatedFTP);
                            int ind2 = this.m_JawFTPsInChain.IndexOf(ftpToWorkOn);
                            if (ind1 >= 0 && ind2 >= 0)
                            {
                                if (ind1 > ind2)
                                {
                                    int tmp = ind1;
                                    ind1 = ind2;
                                    ind2 = tmp;
                                }

                                bool oldLocked = this.m_ChainActive;
                                this.m_ChainActive = false;

                                bool gotValue = this.m_LastActuatedFTP.IsFixed;

                                for (int i = ind1; i <= ind2; i++)
                                {
                                    this.m_JawFTPsInChain[i].AllFeatureControlSpheresSelected = gotValue;
                                    this.m_JawFTPsInChain[i].IsFixed = gotValue;
                                    this.m_JawFTPsInChain[i].StoreIsFixedInMetaData(gotValue);
                                }

                                if (this.m_IsReactingSymmetrically == true)
                                {
                                    // Quadrant parity picks the reference side, odd quadrants Left
                                    // and even ones Right, and the pins are then copied to the
                                    // mirrored side.
                                    ReferenceSymmetrySide usedSide = ReferenceSymmetrySide.Left;
                                    if ((this.m_LastActuatedFTP.BaseToothPart.Tooth.Quadrant % 2) == 0)
                                    {
                                        usedSide = ReferenceSymmetrySide.Right;
                                    }
                                    this.EnforceControlPointSelectionSymmetry(usedSide, this.m_symmetryType);
                                }

                                this.m_ChainActive = oldLocked;
                                // Cords are rebuilt afterwards, through the pinned-bow path when
                                // bow mode is on.
                                if (this.m_ToothBowPinned == true)
                                {
                                    this.UpdateCordsCountUsingPinnedBow();
                                }
                                else
                                {
                                    this.UpdateCordsCount();
                                }
                            }
                        }
                        else
                        {
                            // gotValue starts as the opposite of isSelected and flips back to
                            // isSelected if any FTP already has that opposite pin state. Example:
                            // isSelected true gives false, but one unpinned FTP makes it true and
                            // pins all; if every FTP is pinned, all are unpinned.
                            bool gotValue = (isSelected == false);

                            bool overwriteWholeChain = false;
                            for (int i = 0; i < this.m_JawTPsInChain.Count; i++)
                            {
                                if (this.m_JawFTPsInChain[i].IsFixed == gotValue)
                                {
                                    overwriteWholeChain = true;
                                    break;
                                }
                            }
                            if (overwriteWholeChain) gotValue = isSelected;

                            bool oldLocked = this.m_ChainActive;
                            this.m_ChainActive = false;

                            for (int i = 0; i < this.m_JawFTPsInChain.Count; i++)
                            {
                                this.m_JawFTPsInChain[i].AllFeatureControlSpheresSelected = gotValue;
                                this.m_JawFTPsInChain[i].IsFixed = gotValue;
                                this.m_JawFTPsInChain[i].StoreIsFixedInMetaData(gotValue);
                            }

                            this.m_ChainActive = oldLocked;
                            if (this.m_ToothBowPinned == true)
                            {
                                this.UpdateCordsCountUsingPinnedBow();
                            }
                            else
                            {
                                this.UpdateCordsCount();
                            }
                            return;
                        }
                    }

                    this.m_LastActuatedFTP = ftpToWorkOn;
                }
            }
        }
        /// <summary>
        /// Toggles the pin of one tooth through MarkAsPinned, then in symmetric mode copies pins to
        /// the mirrored side and, for front symmetry, has the symmetry control pin the end tooth
        /// parts. Nothing happens unless the tooth is in the chain and both lists have the same
        /// count; cords are rebuilt at the end.
        /// </summary>
        public virtual void PinThisTooth(DentalData.ToothPart tp)
        {
            if (this.m_JawTPsInChain != null && this.m_JawTPsInChain.Contains(tp) == true)
            {
                if (this.m_JawFTPsInChain != null && this.m_JawTPsInChain.Count == this.m_JawFTPsInChain.Count)
                {
                    int ind1 = this.m_JawTPsInChain.IndexOf(tp);

                    bool gotValue = (this.m_JawFTPsInChain[ind1].IsFixed == false);

                    bool oldLocked = this.m_ChainActive;
                    this.m_ChainActive = false;

                    this.m_JawFTPsInChain[ind1].MarkAsPinned(gotValue);

                    if (this.m_IsReactingSymmetrically == true)
                    {
                        ReferenceSymmetrySide usedSide = ReferenceSymmetrySide.Left;
                        if ((this.m_JawFTPsInChain[ind1].BaseToothPart.Tooth.Quadrant % 2) == 0)
                        {
                            usedSide = ReferenceSymmetrySide.Right;
                        }
                        this.EnforceControlPointSelectionSymmetry(usedSide, this.m_symmetryType);

                        if (this.m_SymmetryControl != null)
                        {
                            if (this.m_SymmetryControl.SymmetryTypeUsed == SymmetryType.FrontSymmetry)
                            {
                                this.m_SymmetryControl.PinFrontSymmetryEndTPs();
                            }
                        }
                    }
                    this.m_ChainActive = oldLocked;

                    if (this.m_ToothBowPinned == true)
                    {
                        this.UpdateCordsCountUsingPinnedBow();
                    }
                    else
                    {
                        this.UpdateCordsCount();
                    }
                }
            }
        }

        public virtual void PinOrUnpinAllUFOs(DentalData.ToothPart tp)
        {
        }

        /// <summary>
        /// Looks in this chain for the tooth numbered as ftp's antagonist, with the same part type
        /// and a pin state different from withState, and toggles it through PinThisTooth so it ends
        /// up matching withState. Only the first match changes; a tooth already in that state is
        /// left alone.
        /// </summary>
        public void PinToothAntagonistTo(FeatureToothPart ftp, bool withState)
        {
            if (ftp != null && ftp.BaseToothPart != null && ftp.BaseToothPart.Tooth != null)
            {
                if (this.m_JawFTPsInChain != null)
                {
                    int oppositeToothNumber = ftp.BaseToothPart.Tooth.ToothNumberInAntagonistJaw;

                    for (int i = 0; i < m_JawFTPsInChain.Count; i++)
                    {
                        FeatureToothPart checkFTP = this.m_JawFTPsInChain[i];
                        DentalData.ToothPart tpCheck = checkFTP.BaseToothPart;

                        if (checkFTP != null && tpCheck != null &&
                          tpCheck.Tooth.ToothNumber == oppositeToothNumber &&
                          tpCheck.PartType == ftp.BaseToothPart.PartType &&
                          checkFTP.IsFixed != withState)
                        {
                            this.PinThisTooth(tpCheck);

                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets denture default pins per chain mode, letting a stored user choice override the
        /// default. "ChainDentureUserChangedPinning" (or "ChainDentureUserChangedPinningForUfo" on
        /// the UFO's m_UFOrefTP) reads -1 when missing, meaning no choice; 0 unpins and any other
        /// value pins.
        /// </summary>
        public void SetToothPinningAccordingToChainModeType(JawModelingHelper.TeethChainModeType jawChainModeType)
        {
            if (this.m_JawFTPsInChain == null) return;

            bool oldLocked = this.m_ChainActive;
            this.m_ChainActive = false;

            // In the separate-chain modes teeth with last digit 4 default to unpinned, last digit
            // 3 to pinned, and UFOs to pinned only when teeth are scalable. Example: tooth 14 with
            // no stored value is unpinned, and tooth 13 with stored 0 is unpinned as well.
            if (jawChainModeType == JawModelingHelper.TeethChainModeType.FullDenturePosteriorsSynchronInSeparateChains ||
              jawChainModeType == JawModelingHelper.TeethChainModeType.FullDenturePosteriorsInSeparateChains)
            {
                for (int i = 0; i < this.m_JawFTPsInChain.Count; i++)
                {
                    FeatureToothPart jawFTP = this.m_JawFTPsInChain[i];

                    if (jawFTP.BaseToothPart.Tooth.ToothNumber % 10 == 4)
                    {
                        int userPinning = jawFTP.BaseToothPart.GetMeshData_Int("ChainDentureUserChangedPinning") ?? -1;
                        if (userPinning == -1)
                        {
                            if (jawFTP.IsFixed)
                            {
                                jawFTP.AllFeatureControlSpheresSelected = false;
                                jawFTP.IsFixed = false;
                            }
                        }
                        else
                        {
                            bool gotValue = (userPinning != 0);
                            jawFTP.AllFeatureControlSpheresSelected = gotValue;
                            jawFTP.IsFixed = gotValue;
                        }
                    }

                    if (jawFTP.BaseToothPart.Tooth.ToothNumber % 10 == 3)
                    {
                        int userPinning = jawFTP.BaseToothPart.GetMeshData_Int("ChainDentureUserChangedPinning") ?? -1;
                        if (userPinning == -1)
                        {
                            if (jawFTP.IsFixed == false)
                            {
                                jawFTP.AllFeatureControlSpheresSelected = true;
                                jawFTP.IsFixed = true;
                            }
                        }
                        else
                        {
                            bool gotValue = (userPinning != 0);
                            jawFTP.AllFeatureControlSpheresSelected = gotValue;
                            jawFTP.IsFixed = gotValue;
                        }
                    }

                    if (jawFTP.BaseToothPart.PartType == DentalData.ToothPartType.UpperFillerObject)
                    {
                        // A UFO without m_UFOrefTP keeps its current pin.
                        DentalData.ToothPart ufoRefTP = jawFTP.m_UFOrefTP;
                        if (ufoRefTP != null)
                        {
                            int userPinning = ufoRefTP.GetMeshData_Int("ChainDentureUserChangedPinningForUfo") ?? -1;
                            if (userPinning == -1)
                            {
                                jawFTP.AllFeatureControlSpheresSelected = this.m_ChainTeethScalable;
                                jawFTP.IsFixed = this.m_ChainTeethScalable;
                            }
                            else
                            {
                                bool gotValue = (userPinning != 0);
                                jawFTP.AllFeatureControlSpheresSelected = gotValue;
                                jawFTP.IsFixed = gotValue;
                            }
                        }
                    }
                }
            }

            // In the block mode only last-digit-3 teeth are touched and they default to unpinned;
            // other modes change no pin but still rebuild the cords.
            if (jawChainModeType == JawModelingHelper.TeethChainModeType.FullDenturePosteriorsInABlock)
            {
                for (int i = 0; i < this.m_JawFTPsInChain.Count; i++)
                {
                    FeatureToothPart jawFTP = this.m_JawFTPsInChain[i];

                    if (jawFTP.BaseToothPart.Tooth.ToothNumber % 10 == 3)
                    {
                        int userPinning = jawFTP.BaseToothPart.GetMeshData_Int("ChainDentureUserChangedPinning") ?? -1;
                        if (userPinning == -1)
                        {
                            jawFTP.AllFeatureControlSpheresSelected = false;
                            jawFTP.IsFixed = false;
                        }
                        else
                        {
                            bool gotValue = (userPinning != 0);
                            jawFTP.AllFeatureControlSpheresSelected = gotValue;
                            jawFTP.IsFixed = gotValue;
                        }
                    }
                }
            }

            this.m_ChainActive = oldLocked;
            this.UpdateCordsCount();
        }


        /// <summary>
        /// Flags each base tooth part with "PinnedBowModeActive" 1, skipping parts kept fixed for
        /// undo and refreshing only on change, then refits the existing bows to the current teeth
        /// before each cord is handed its bow, so the cords read splines and start points computed
        /// from the current configuration.
        /// </summary>
        protected void ActivatePinnedBowMode()
        {
            if (this.m_JawFTPsInChain != null)
            {
                foreach (FeatureToothPart jawFTP in this.m_JawFTPsInChain)
                {
                    DentalData.ToothPart bFtp = jawFTP.BaseToothPart;
                    if (bFtp != null)
                    {
                        if (jawFTP.KeepPartFixedBecauseUserWentBackInTimeForUndo == false)
                        {
                            if ((bFtp.GetMeshData_Int("PinnedBowModeActive") ?? 0) != 1)
                            {
                                bFtp.SetMeshData_Int("PinnedBowModeActive", 1);
                                bFtp.Refresh(true, false, false, false);
                            }
                        }
                    }
                }
            }

            this.UpdateReferencePinnedBowsUsingCurrentConfiguration();

            this.InitCordsToWorkOnPinnedBows();
        }

        /// <summary>
        /// Resets "PinnedBowModeActive" to 0 with the same rules, clears each bow while keeping the
        /// bow objects, and switches every cord back to the normal bow with the current
        /// m_ToothBowPinned, which the setter has already set to false.
        /// </summary>
        protected void DeactivatePinnedBowMode()
        {
            if (this.m_JawFTPsInChain != null)
            {
                foreach (FeatureToothPart jawFTP in this.m_JawFTPsInChain)
                {
                    DentalData.ToothPart bFtp = jawFTP.BaseToothPart;

                    if (bFtp != null)
                    {
                        if (jawFTP.KeepPartFixedBecauseUserWentBackInTimeForUndo == false)
                        {
                            if ((bFtp.GetMeshData_Int("PinnedBowModeActive") ?? 0) != 0)
                            {
                                bFtp.SetMeshData_Int("PinnedBowModeActive", 0);
                                bFtp.Refresh(true, false, false, false);
                            }
                        }
                    }
                }
            }

            if (this.m_ControlPinnedBows != null)
            {
                foreach (ControlPinnedBow cpb in this.m_ControlPinnedBows)
                {
                    cpb.ClearBow();
                }
            }

            // Cords, when present, are switched back to the normal bow.
            if (this.m_TeethCords != null)
            {
                foreach (TeethCord cord in this.m_TeethCords)
                {
                    cord.ToothBowPinned = this.m_ToothBowPinned;
                    cord.InitCordToWorkOnNormalBow();
                }
            }
        }

        /// <summary>
        /// Each cord finds its bow through its first FTP in the pinned-bow cache, then receives the
        /// bow's spline, its occlusal pinned normal as start direction and its occlusal pinned
        /// center as start point. It needs m_TeethCords set and every cord to hold at least one
        /// FTP.
        /// </summary>
        protected void InitCordsToWorkOnPinnedBows()
        {
            foreach (TeethCord cord in this.m_TeethCords)
            {
                cord.ToothBowPinned = this.m_ToothBowPinned;

                FeatureToothPart ftp = cord.JawFTPsInCord[0];
                int bowIndex = this.GetControlPinnedBowIDForThisFTP(ftp);
                ControlPinnedBow cpb = this.m_ControlPinnedBows[bowIndex];
                if (cpb != null)
                {
                    DentalBaseDotNet.Vec3 startPoint = cpb.OcclusalPinnedCenter;

                    DentalBaseDotNet.Vec3 startDir = cpb.OcclusalPinnedNormal;

                    cord.InitCordToWorkOnPinnedBow(cpb.ControlPinnedBowSpline,
                     startDir, startPoint);
                }
            }
        }
        /// <summary>
        /// The field is stored before activation or deactivation, so both pass the new value on to
        /// the cords.
        /// </summary>
        public bool ToothBowPinned
        {
            get => m_ToothBowPinned;

            set
            {
                m_ToothBowPinned = value;
                if (value == true)
                {
                    this.ActivatePinnedBowMode();
                }
                else
                {
                    this.DeactivatePinnedBowMode();
                }
            }
        }

        /// <summary>
        /// Disposes any existing bows and creates one new bow per cord in
        /// m_CachedIDsInCordsForPinnedBow, all on the viewer of the first chain tooth part. Returns
        /// true only when the bow count equals that cord count; with an empty cache or no viewer
        /// the list stays empty and false is returned.
        /// </summary>
        public bool InitReferencePinnedBowsUsingCurrentConfiguration()
        {
            if (this.m_ControlPinnedBows != null)
            {
                foreach (ControlPinnedBow cpb in this.m_ControlPinnedBows)
                {
                    if (cpb != null) cpb.Dispose();
                }
                this.m_ControlPinnedBows.Clear();
                this.m_ControlPinnedBows = null;
            }

            this.m_ControlPinnedBows = new List<ControlPinnedBow>();

            if (this.m_CachedIDsInCordsForPinnedBow != null && this.m_CachedIDsInCordsForPinnedBow.Count > 0)
            {
                if (this.m_JawTPsInChain != null && this.m_JawTPsInChain.Count > 0 &&
                     this.m_JawTPsInChain[0].Viewer != null)
                {
                    unsafe
                    {
                        for (int i = 0; i < this.CordCountIn(this.m_CachedIDsInCordsForPinnedBow); i++)
                        {
                            ControlPinnedBow cpb = new ControlPinnedBow(this.m_JawTPsInChain[0].Viewer);
                            if (cpb != null)
                            {
                                this.m_ControlPinnedBows.Add(cpb);
                            }

                        }
                    }

                    return (this.m_ControlPinnedBows.Count == this.CordCountIn(this.m_CachedIDsInCordsForPinnedBow));
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Fits bow i to the FTPs of pinned-bow cord i, with initial visibility from
        /// PinnedBowShouldVisibleAtInit, and refreshes its tube bounds. The bow count must match
        /// the cord count; the first failing bow stops the loop with false, leaving earlier bows
        /// already updated.
        /// </summary>
        public bool UpdateReferencePinnedBowsUsingCurrentConfiguration()
        {
            if (this.m_ControlPinnedBows != null &&
             this.m_ControlPinnedBows.Count == this.CordCountIn(this.m_CachedIDsInCordsForPinnedBow))
            {
                // A null cache counts as 0 cords and so passes the count check with an empty bow
                // list; this test then rejects it.
                if (this.m_CachedIDsInCordsForPinnedBow == null || this.m_CachedIDsInCordsForPinnedBow.Count == 0)
                {
                    return false;
                }

                for (int i = 0; i < this.CordCountIn(this.m_CachedIDsInCordsForPinnedBow); i++)
                {
                    List<FeatureToothPart> ftpsOnPinnedBow = this.GetFTPsForThisCordIDIn(i, this.m_CachedIDsInCordsForPinnedBow);

                    if (this.m_ControlPinnedBows[i].UpdateControlPinnedBowFor(ftpsOnPinnedBow,
                     ControlPinnedBow.PinnedBowShouldVisibleAtInit(ftpsOnPinnedBow), true) == false) return false;

                    this.m_ControlPinnedBows[i].UpdateTubeBounds();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Brings each cord's teeth into contact along its pinned bow; skipped while the chain is
        /// invalid.
        /// </summary>
        public virtual void BringAllTeethInContactOnPinnedBow()
        {
            if (this.m_ChainValid == false) return;

            if (this.m_TeethCords != null)
            {
                foreach (TeethCord cord in this.m_TeethCords)
                {
                    cord.BringTeethInCordInContactOnPinnedBow(true, this.m_ChainTeethScalable);
                }
            }
        }

        /// <summary>
        /// Disposes and drops the bows; Dispose calls it as well.
        /// </summary>
        public void RemovePinnedToothBow()
        {

            if (this.m_ControlPinnedBows != null)
            {
                foreach (ControlPinnedBow cpb in m_ControlPinnedBows)
                {
                    if (cpb != null) cpb.Dispose();
                }
                this.m_ControlPinnedBows.Clear();
                this.m_ControlPinnedBows = null;
            }
        }

        /// <summary>
        /// Unlike Chain_UpdateCordsCount_WithoutCofigurationUpdate, this path re-attaches the bows
        /// and calls UpdateChain, but it does not push the chain settings to the new cords.
        /// </summary>
        public void UpdateCordsCountUsingPinnedBow()
        {
            this.GenerateCordsInChain();
            if (this.m_ToothBowPinned == true)
            {
                this.InitCordsToWorkOnPinnedBows();
            }
            this.UpdateChain();
        }

        public void UpdatePinnedBowTubeBounds()
        {
            if (this.m_ControlPinnedBows != null && this.m_ControlPinnedBows.Count > 0)
            {
                foreach (ControlPinnedBow cpb in this.m_ControlPinnedBows)
                {
                    cpb.UpdateTubeBounds();
                }
            }
        }


        /// <summary>
        /// True when every FTP reports its size within range, or when there are no FTPs.
        /// </summary>
        public bool ConfigurationIsInScalingLimits()
        {
            if (this.m_JawFTPsInChain == null) return true;

            for (int i = 0; i < m_JawFTPsInChain.Count; i++)
            {
                if (m_JawFTPsInChain[i].ToothSizeInRange() == false)
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Checked only in pinned-bow mode: every bow's tube must be in bounds.
        /// </summary>
        public bool PinnendConfigurationIsInLimits()
        {
            if (this.m_ToothBowPinned == false) return true;

            if (this.m_ControlPinnedBows != null && this.m_ControlPinnedBows.Count > 0)
            {
                foreach (ControlPinnedBow cpb in this.m_ControlPinnedBows)
                {
                    if (cpb.TubeInBounds() == false) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Finds another UFO in refFTP's cord, but only when no non-UFO tooth in that cord is
        /// pinned. A refFTP in no cord gives cord -1, for which GetFTPsForThisCordID returns an
        /// empty list, so the result is null.
        /// </summary>
        public FeatureToothPart GetOppositeVirtualToothStartingAt(FeatureToothPart refFTP)
        {
            FeatureToothPart oppositeFTP = null;

            if (refFTP == null) return oppositeFTP;

            int cordID;
            if (this.m_JawFTPsInChain == null) return oppositeFTP;
            cordID = this.GetCordIDForThisFTPID(this.m_JawFTPsInChain.IndexOf(refFTP));
            List<FeatureToothPart> cordFTPs = this.GetFTPsForThisCordID(cordID);

            if(cordFTPs==null) return oppositeFTP;

            // Cord may not contain any pinned tooth other than virtual teeth
            foreach (FeatureToothPart theFTP in cordFTPs)
            {
                if (theFTP.IsFixed && theFTP.BaseToothPart.PartType != DentalData.ToothPartType.UpperFillerObject)
                {
                    return oppositeFTP;
                }
            }

            foreach (FeatureToothPart theFTP in cordFTPs)
            {
                if (theFTP.BaseToothPart.PartType == DentalData.ToothPartType.UpperFillerObject && theFTP != refFTP)
                {
                    oppositeFTP = theFTP;
                    break;
                }
            }

            return oppositeFTP;
        }

        /// <summary>
        /// Highlights a virtual tooth and its opposite UFO: both get the maximum placement-disc
        /// opacity, and if ChainModePinVirtualToothAtMouseOver is on their control spheres are
        /// shown as selected without changing IsFixed.
        /// </summary>
        public void Chain_ReactToMouseMoveOverVirtualTooth(DentalData.ToothPart tp)
        {
            if (tp != null)
            {
                if (this.m_JawTPsInChain != null && this.m_JawFTPsInChain != null)
                {
                    if (this.m_JawTPsInChain.Contains(tp) == false)
                    {
                        return;
                    }
                    if (this.m_JawTPsInChain.Count != this.m_JawFTPsInChain.Count)
                    {
                        return;
                    }

                    int ftpIndex = this.m_JawTPsInChain.IndexOf(tp);
                    FeatureToothPart toolTP = this.m_JawFTPsInChain[ftpIndex];

                    if (toolTP == null) return;

                    FeatureToothPart artifTP = this.GetOppositeVirtualToothStartingAt(toolTP);

                    if (artifTP != null)
                    {
                        toolTP.BaseToothPart.Opacity = DentalData.Config.ApplicationSettings.ChainModePlacementDiscOpacityMax;
                        artifTP.BaseToothPart.Opacity = DentalData.Config.ApplicationSettings.ChainModePlacementDiscOpacityMax;
                        if (DentalData.Config.ApplicationSettings.ChainModePinVirtualToothAtMouseOver == true)
                        {
                            toolTP.AllFeatureControlSpheresSelected = true;
                            artifTP.AllFeatureControlSpheresSelected = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Undoes the hover: minimum opacity, and the selection shown on hover is reset from each
        /// part's stored "ChainLockedToothPart" value.
        /// </summary>
        public void Chain_ReactToMouseLeaveVirtualTooth(DentalData.ToothPart tp)
        {
            if (tp != null)
            {
                if (this.m_JawTPsInChain != null && this.m_JawFTPsInChain != null)
                {
                    if (this.m_JawTPsInChain.Contains(tp) == false)
                    {
                        return;
                    }
                    if (this.m_JawTPsInChain.Count != this.m_JawFTPsInChain.Count)
                    {
                        return;
                    }

                    int ftpIndex = this.m_JawTPsInChain.IndexOf(tp);
                    FeatureToothPart toolTP = this.m_JawFTPsInChain[ftpIndex];

                    if (toolTP == null) return;

                    FeatureToothPart artifTP = this.GetOppositeVirtualToothStartingAt(toolTP);

                    if (artifTP != null)
                    {
                        toolTP.BaseToothPart.Opacity = DentalData.Config.ApplicationSettings.ChainModePlacementDiscOpacityMin;
                        artifTP.BaseToothPart.Opacity = DentalData.Config.ApplicationSettings.ChainModePlacementDiscOpacityMin;
                        if (DentalData.Config.ApplicationSettings.ChainModePinVirtualToothAtMouseOver == true)
                        {
                            // The byte step yields 1 for any non-zero stored value, so selection
                            // follows the stored pin exactly.
                            byte gotValue1 = ((toolTP.BaseToothPart.GetMeshData_Int("ChainLockedToothPart") ?? 0) == 0) ? (byte)0 : (byte)1;
                            byte gotValue2 = ((artifTP.BaseToothPart.GetMeshData_Int("ChainLockedToothPart") ?? 0) == 0) ? (byte)0 : (byte)1;

                            toolTP.AllFeatureControlSpheresSelected = (gotValue1 == (byte)1);
                            artifTP.AllFeatureControlSpheresSelected = (gotValue2 == (byte)1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raises both parts to maximum opacity and pins both, with m_ChainActive held false during
        /// the change; the stored "ChainLockedToothPart" values are not written here.
        /// </summary>
        public void Chain_ReactToMouseDownVirtualTooth(DentalData.ToothPart tp)
        {
            if (tp != null)
            {
                if (this.m_JawTPsInChain != null && this.m_JawFTPsInChain != null)
                {
                    if (this.m_JawTPsInChain.Contains(tp) == false)
                    {
                        return;
                    }
                    if (this.m_JawTPsInChain.Count != this.m_JawFTPsInChain.Count)
                    {
                        return;
                    }

                    int ftpIndex = this.m_JawTPsInChain.IndexOf(tp);
                    FeatureToothPart toolTP = this.m_JawFTPsInChain[ftpIndex];

                    if (toolTP == null) return;

                    FeatureToothPart artifTP = this.GetOppositeVirtualToothStartingAt(toolTP);

                    if (artifTP != null)
                    {
                        toolTP.BaseToothPart.Opacity = DentalData.Config.ApplicationSettings.ChainModePlacementDiscOpacityMax;
                        artifTP.BaseToothPart.Opacity = DentalData.Config.ApplicationSettings.ChainModePlacementDiscOpacityMax;

                        bool oldLocked = this.m_ChainActive;
                        this.m_ChainActive = false;
                        toolTP.IsFixed = true;
                        artifTP.IsFixed = true;
                        this.m_ChainActive = oldLocked;
                    }

                }
            }
        }

        /// <summary>
        /// Restores IsFixed and selection of every FTP in the released tooth's cord from the stored
        /// "ChainLockedToothPart" values, which undoes the temporary pins from mouse down unless
        /// the stored value says pinned.
        /// </summary>
        public void Chain_ReactToViewerMouseUp(DentalData.ToothPart tp)
        {
            if (tp != null)
            {
                if (this.m_JawTPsInChain != null && this.m_JawFTPsInChain != null)
                {
                    if (this.m_JawTPsInChain.Contains(tp) == false)
                    {
                        return;
                    }
                    if (this.m_JawTPsInChain.Count != this.m_JawFTPsInChain.Count)
                    {
                        return;
                    }

                    int ftpIndex = this.m_JawTPsInChain.IndexOf(tp);

                    if (this.m_CachedIDsInCords == null) return;
                    if (this.m_CachedIDsInCords.Contains(ftpIndex) == false)
                    {
                        return;
                    }

                    List<FeatureToothPart> cordFTPs = this.GetFTPsForThisCordID(this.GetCordIDForThisFTPID(ftpIndex));
                    if (cordFTPs == null || cordFTPs.Count == 0)
                    {
                        return;
                    }


                    bool oldLocked = this.m_ChainActive;
                    this.m_ChainActive = false;
                    foreach (FeatureToothPart cordFTP in cordFTPs)
                    {
                        bool gotValue = ((cordFTP.BaseToothPart.GetMeshData_Int("ChainLockedToothPart") ?? 0) == 0) ? false : true;
                        cordFTP.IsFixed = gotValue;
                        cordFTP.AllFeatureControlSpheresSelected = gotValue;
                    }
                    this.m_ChainActive = oldLocked;
                }
            }
        }


        /// <summary>
        /// Stores a synchronised backup for all chain tooth parts unless the undo history of every
        /// part stands before its end. A part counts as rewound when its current backup id is below
        /// its last index, e.g. id 2 of 5 backups. If only some are rewound, every part drops the
        /// backups after its current one and invalidates its current id before the new backup; if
        /// all are rewound, nothing is stored.
        /// </summary>
        public void Backup_StoreData_And_Synchronize_With_New_Backup_For_All_If_Required()
        {
            if (this.m_JawFTPsInChain != null)
            {
                List<DentalData.ToothPart> jawTps = new List<DentalData.ToothPart>();

                List<DentalData.ToothPart> jawTpsOldBack = new List<DentalData.ToothPart>();

                foreach (FeatureToothPart ftp in this.m_JawFTPsInChain)
                {
                    DentalData.ToothPart actTP = ftp.BaseToothPart;
                    if (actTP != null)
                    {
                        jawTps.Add(actTP);

                        int oldBackupID = actTP.Backup_FindBackupID();
                        if (oldBackupID >= 0 && oldBackupID < actTP.Backup_GetCount() - 1)
                        {
                            jawTpsOldBack.Add(actTP);
                        }
                    }
                }
                if (jawTps.Count == 0) return;


                if (jawTpsOldBack.Count > 0)
                {
                    if (jawTpsOldBack.Count < jawTps.Count)
                    {
                        foreach (DentalData.ToothPart tp in jawTps)
                        {
                            int oldBackupID = tp.Backup_FindBackupID();
                            // The count test skips the truncation for a part that holds a single
                            // backup.
                            if (oldBackupID >= 0 && tp.Backup_GetCount() - 1 != 0)
                            {
                                // if this tooth has an older backup remove it
                                tp.Backup_RemoveAllAfterCurrent(false);
                            }
                            tp.Backup_InvalidateCurrentId();
                        }
                    }
                    else
                    {
                        // Already some action done => could not undo this anymore
                        return;
                    }
                }

                DentalData.ToothPart.Backup_StoreData_And_Synchronize_With_New_Backup_For_All_If_Required(jawTps);
            }
        }

        public HelperOnTheFlyFreeforming.HelperOnTheFlyFreeforming Chain_IATM
        { get => m_Chain_IATM; set => m_Chain_IATM = value; }

        /// <summary>
        /// The cords and the pinned bows are released here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.DisposeTeethCords();
                this.RemovePinnedToothBow();
            }
        }

        /// <summary>
        /// Entry point of the dispose pattern; releases cords and bows through Dispose(true).
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
