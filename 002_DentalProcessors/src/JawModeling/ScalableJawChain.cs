/*
 * Groups the given tooth parts into one chain and splits it into cords, which are runs of adjacent
 * parts that are positioned together. InitChain records the parts in two parallel lists,
 * m_JawFTPsInChain and m_JawTPsInChain, that share indices. It then applies pinning, builds the
 * cords, copies the cord layout for pinned-bow mode and saves a reset configuration.
 * UpdateCordsCount is the usual rebuild path: GenerateCordsInChain rebuilds the cords and the
 * index cache m_CachedIDsInCords, whose groups are separated by -1. UpdateChain then pushes the
 * chain settings into every part and cord and brings the teeth into contact. Fixation is kept in
 * mesh meta data and changed while m_ChainActive is off, and ResetChain returns the teeth to the
 * saved matrices, either cord by cord or along rebuilt pinned-bow splines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JawModeling
{
    /// <summary>
    /// Definiert eine abgeschlossene Gruppe von physisch benachbarten, miteinander in Kontakt stehenden FeatureToothParts.
    /// Die Ketten sind hierarchisch aufgebaut, eine Chain kann einen Bogen, einen Frontzahn oder mehrere Backen enthalten. Alle Elemente einer Chain sind dann nicht mehr frei beweglich, sondern werden im 
    /// Zusammenhang aller Chainelemente gemeinsam bewegt.  
    /// </summary>
    public partial class ScalableJawChain : JawChain
    {
        /// <summary> 
        /// Creates the empty cord list and the cached cord ID lists. 
        /// </summary>
        public ScalableJawChain() : base()
        {
            // initialized turns true only after all three lists exist. If an allocation throws,
            // the finally block calls Dispose(true) before the exception leaves the constructor,
            // because the caller never gets a reference it could dispose.
            bool initialized = false;
            try
            {
                m_TeethCords = new List<TeethCord>();
                m_CachedIDsInCords = new List<int>();
                m_CachedIDsInCordsForPinnedBow = new List<int>();
                initialized = true;
            }
            finally
            {
                if (!initialized)
                {
                    Dispose(true);
                }
            }
        }

        /// <summary> Initializes and activates this chain and all FeatureToothParts assigned to this chain. </summary>
        /// <param name="jawFTPs"> The complete set of FeatureToothParts that are to be placed in a chain. </param>
        public override unsafe void InitChain(List<FeatureToothPart> jawFTPs)
        {
            // A null or empty list only clears m_ChainValid (else branch below). UpdateChain,
            // ResetChain and BringAllTeethInChainInContact do nothing while m_ChainValid is false.
            if ((jawFTPs != null) && (jawFTPs.Count > 0))
            {
                m_ChainValid = true;

                // Init Control Viewer
                if (m_ControlViewerNative == null)
                {
                    // The native viewer is taken from the first part only and is kept across later
                    // InitChain calls. If the first part has no tooth part or viewer and none was
                    // set before, the chain stays invalid and nothing below runs.
                    if ((jawFTPs[0] != null) && (jawFTPs[0].BaseToothPart != null) && (jawFTPs[0].BaseToothPart.Viewer != null))
                    {
                        m_ControlViewerNative = jawFTPs[0].BaseToothPart.Viewer.getViewerNative();
                    }
                }
                if (m_ControlViewerNative == null) { m_ChainValid = false; }
                else
                {
                    // Both lists are rebuilt from scratch and filled in the same order, so index i
                    // in m_JawFTPsInChain and m_JawTPsInChain refers to the same part.
                    // GenerateCordsInChain, PinOrUnpinAllUFOs and ResetChain rely on this shared
                    // index.
                    m_JawFTPsInChain = new List<FeatureToothPart>();
                    m_JawTPsInChain = new List<DentalData.ToothPart>();
                    foreach (FeatureToothPart ftp in jawFTPs)
                    {
                        ftp.InitControlPoint();
                        m_JawFTPsInChain.Add(ftp);
                        m_JawTPsInChain.Add(ftp.BaseToothPart);
                        // Each part gets a back reference to this chain.
                        ftp.FTPJawChain = this;
                        // Virtual antagonists are fixed both on the part and in its meta data, and
                        // their control spheres are hidden. RestoreChainBackup later sets fixation
                        // again from ChainLockedToothPart and has no special case for this part
                        // type.
                        if (ftp.BaseToothPart.PartType == DentalData.ToothPartType.plVirtualAntagonist)
                        {
                            ftp.StoreIsFixedInMetaData(true);
                            ftp.AllFeatureControlSpheresSelected = true;
                            ftp.IsFixed = true;
                            List<FeatureControlSphere> controlFCSs = null;
                            if (ftp.GetControlFCSs(ref controlFCSs))
                            {
                                foreach (FeatureControlSphere fcs in controlFCSs)
                                {
                                    fcs.InvisibleFCS = true;
                                }
                            }
                        }
                    }
                    // Init Teeth Cords
                    if (m_KeepChainTeethInContact)
                    {
                        // When contact is kept, cords are built here once from the fixation state
                        // left by the loop, before any UFO pinning.
                        UpdateCordsCount();
                    }

                    // When this setting is on, every virtual tooth in chain is fixed and the UFO
                    // flag for its side is set to 1. This changes where GenerateCordsInChain
                    // splits the cords.
                    if (DentalData.Config.ApplicationSettings.ChainModeAtStartAlwaysPinPlacementDiscs)
                    {
                        Chain_PinUFOs();
                    }

                    // This rebuild reflects the fixation after the loop and the optional UFO
                    // pinning. Its index cache is the layout that pinned-bow mode keeps.
                    UpdateCordsCount();

                    // m_CachedIDsInCordsForPinnedBow receives a copy of the current -1-separated
                    // cord index list. Later rebuilds change m_CachedIDsInCords but not this copy,
                    // and ResetChain in pinned-bow mode groups parts by the copy.
                    if (m_CachedIDsInCordsForPinnedBow != null)
                    {
                        m_CachedIDsInCordsForPinnedBow.Clear();
                        if (m_CachedIDsInCords != null)
                        {
                            m_CachedIDsInCordsForPinnedBow.InsertRange(0, m_CachedIDsInCords);
                        }
                    }
                    // A failure here aborts initialization with an exception after m_ChainValid
                    // was already set true and the cords were built.
                    if (!InitReferencePinnedBowsUsingCurrentConfiguration())
                    {
                        throw new Exception("At InitReferencePinnedBowsUsingCurrentConfiguration initialization problem. No pinned bow mode possible.");
                    }


                    // Fixation is then taken from the stored meta data, which can differ from the
                    // state the pinned-bow copy above was built with.
                    RestoreChainBackup();

                    // Default pinning by mode type is applied only when both settings are on and
                    // the reference jaw uses one of the two full-denture modes with posteriors in
                    // separate chains.
                    if (DentalData.Config.ApplicationSettings.ChainModeAndDentureAllowDifferentInteractionModes && DentalData.Config.ApplicationSettings.ChainModeAndDentureStartWithDefaultPinningForDifferentInteractionModes)
                    {
                        // for Pinned bow chain mode: Pin the chain members in a way that different interaction modes are possible. 
                        if (m_ChainReferenceModelingJaw != null)
                        {
                            if (m_ChainReferenceModelingJaw.JawChainModeType == JawModelingHelper.TeethChainModeType.FullDenturePosteriorsInSeparateChains ||
                                m_ChainReferenceModelingJaw.JawChainModeType == JawModelingHelper.TeethChainModeType.FullDenturePosteriorsSynchronInSeparateChains)
                            {
                                SetToothPinningAccordingToChainModeType(m_ChainReferenceModelingJaw.JawChainModeType);
                            }
                        }
                    }

                    // Cords are rebuilt once more so they match the final fixation state before
                    // the configuration is saved.
                    UpdateCordsCount();

                    // Saved as the very last step, after the final cord rebuild and the contact
                    // pass it triggers.
                    SaveResetConfiguration();
                }

            }
            else
            {
                // The part lists and cords from an earlier call are left as they were.
                m_ChainValid = false;
            }
        }

        /// <summary> 
        /// Passes the chain settings to all FeatureToothParts and cords and brings the teeth in contact. 
        /// </summary>
        public override void UpdateChain()
        {
            // Settings are copied into every part and every cord on each call. A changed chain
            // field takes effect only after UpdateChain, or after UpdateCordsCount, which ends
            // with it.
            if (m_ChainValid)
            {
                foreach (FeatureToothPart ftp in m_JawFTPsInChain)
                    ftp.FTPControlsMustBeShown = m_ChainControlsMustBeShown;

                if (m_TeethCords != null)
                {
                    foreach (TeethCord cord in m_TeethCords)
                    {
                        cord.CordControlsMustBeShown = m_ChainControlsMustBeShown;
                        cord.KeepChainTeethInContact = m_KeepChainTeethInContact;
                        cord.m_DeformationStrength = m_DeformationStrength;
                        cord.TeethScalable = m_ChainTeethScalable;
                        cord.ToothMoveFreeInCord = m_ToothMoveFreeInChain;
                        cord.ToothBowPinned = m_ToothBowPinned;
                        cord.PerformOcclusalCorrection = m_PerformOcclusalCorrection;
                    }
                    // In pinned-bow mode, contact is computed along the bow regardless of
                    // m_KeepChainTeethInContact. The call is made twice in a row, so the second
                    // pass starts from the positions the first one produced, and the tube bounds
                    // are updated afterwards.
                    if (m_ToothBowPinned)
                    {
                        BringAllTeethInContactOnPinnedBow();
                        BringAllTeethInContactOnPinnedBow();
                        UpdatePinnedBowTubeBounds();
                    }
                    else
                    {
                        if (m_KeepChainTeethInContact)
                        {
                            BringAllTeethInChainInContact();
                        }
                    }
                }

            }
        }

        /// <summary> 
        /// Resets the current chain to the positions saved at the end of the InitChain() function call. 
        /// </summary>
        public override void ResetChain()
        {

            // Nothing happens unless the chain is valid, cords exist, and the saved reset matrices
            // hold exactly one matrix per part. m_resetMatrices is indexed by the part's position
            // in m_JawFTPsInChain.
            if (m_ChainValid && m_TeethCords != null && m_JawFTPsInChain != null)
            {
                if (m_resetMatrices != null)
                {
                    if (m_JawFTPsInChain.Count == m_resetMatrices.Count)
                    {
                        if (!m_ToothBowPinned)
                        {
                            // One list instance is reused, cleared and refilled for each cord with
                            // the saved matrices of that cord's parts in cord order. For example,
                            // a cord holding chain parts 3 and 4 receives m_resetMatrices[3] and
                            // m_resetMatrices[4].
                            var currentResetList = new List<DentalBaseDotNet.Matrix4>();
                            foreach (TeethCord cord in m_TeethCords)
                            {
                                currentResetList.Clear();
                                if (cord.JawFTPsInCord != null) // nur Cords mit initialisierten FTPs 
                                {
                                    foreach (FeatureToothPart ftp in cord.JawFTPsInCord)
                                    {
                                        // Parts that are not found in m_JawFTPsInChain are
                                        // skipped, so the list can be shorter than the cord.
                                        int i = m_JawFTPsInChain.IndexOf(ftp);
                                        if (i >= 0)
                                        {
                                            DentalBaseDotNet.Matrix4 mat = m_resetMatrices[i];
                                            currentResetList.Add(mat);
                                        }
                                    }
                                    cord.ResetCord(currentResetList, m_ChainTeethScalable); // setzt die ursprüngliche Teethposition wieder her
                                }
                            }
                            // GC.KeepAlive keeps this chain object reachable until this point of
                            // the call.
                            GC.KeepAlive(this);
                        }
                        else
                        {
                            // The pinned-bow reset works from the cord layout copied in InitChain.
                            // When that copy is null or empty, the method does nothing.
                            if (m_CachedIDsInCordsForPinnedBow != null && m_CachedIDsInCordsForPinnedBow.Count != 0)
                            {
                                List<ControlPinnedBow> resetControlPinnedBows = new List<ControlPinnedBow>();
                                // The guarded do-while visits cordID 0 to cordCount-1 once each,
                                // one pass per group in the cached list.
                                int cordCount = CordCountIn(m_CachedIDsInCordsForPinnedBow);
                                int cordID = 0;
                                if (cordID < cordCount)
                                {
                                    do // go through all cords
                                    {
                                        List<FeatureToothPart> ftpsForThisCord = GetFTPsForThisCordIDIn(cordID, m_CachedIDsInCordsForPinnedBow);
                                        
                                        // For each part, the current world matrix is saved in
                                        // current. The matrix is then replaced by itself times its
                                        // inverse and multiplied by the part's reset matrix, which
                                        // puts the part at its saved reset pose.
                                        List<DentalBaseDotNet.Matrix4> current = new List<DentalBaseDotNet.Matrix4>();
                                        foreach (FeatureToothPart ftp in ftpsForThisCord)
                                        {
                                            current.Add(ftp.BaseToothPart.MatrixToWorld);

                                            DentalData.ToothPart tp = ftp.BaseToothPart;
                                            ftp.BaseToothPart.MatrixToWorld = tp.MatrixToWorld * (tp.MatrixToWorld.Inverse());

                                            // go to reset
                                            int chainIndex = m_JawFTPsInChain.IndexOf(ftp);
                                            ftp.BaseToothPart.MatrixToWorld = tp.MatrixToWorld * m_resetMatrices[chainIndex];
                                        }
                                        // The bow generated here therefore follows the reset poses
                                        // of this group's parts.
                                        resetControlPinnedBows.Add(ControlPinnedBow.GenerateControlPinnedBowFor(ftpsForThisCord, false, false));

                                        // reset the transformation of the FTPs --> otherwise the following curve based transformation ("ApplyNewTransform()") will be combined with the stored transformations of the FTPs...
                                        for (int i = 0; i < ftpsForThisCord.Count; i++)
                                        {
                                            // The same identity step returns each part to the
                                            // matrix saved in current, by the same index. After
                                            // this loop the teeth are back where they were, and
                                            // only the bow keeps the reset shape.
                                            DentalData.ToothPart tp = ftpsForThisCord[i].BaseToothPart;
                                            ftpsForThisCord[i].BaseToothPart.MatrixToWorld = tp.MatrixToWorld * (tp.MatrixToWorld.Inverse());

                                            // go to saved one:
                                            DentalData.ToothPart ttp = ftpsForThisCord[i].BaseToothPart;
                                            ftpsForThisCord[i].BaseToothPart.MatrixToWorld = ttp.MatrixToWorld * current[i];
                                        }

                                        cordID = cordID + 1;

                                    }
                                    while (cordID < cordCount);

                                }


                                // Each current cord, which may be grouped differently from the
                                // cached layout, gets its reset matrices collected as in the
                                // non-pinned branch.
                                List<DentalBaseDotNet.Matrix4> currentResetList = new List<DentalBaseDotNet.Matrix4>();

                                foreach (TeethCord cord in m_TeethCords)
                                {
                                    currentResetList.Clear();
                                    // ResetList: setze alle Matrices, die mit den FTPs in diesem Cord zu tun haben
                                    foreach (FeatureToothPart ftp in cord.JawFTPsInCord)
                                    {
                                        int i = m_JawFTPsInChain.IndexOf(ftp);
                                        if (i >= 0)
                                        {
                                            DentalBaseDotNet.Matrix4 mat = m_resetMatrices[i];
                                            currentResetList.Add(mat);
                                        }
                                    }
                                    // The bow for a cord is chosen through the cord's first part.
                                    // The returned ID is used directly as an index into
                                    // resetControlPinnedBows, which was filled in cordID order,
                                    // and the cord is then reset along that bow's spline.
                                    FeatureToothPart testFTP = cord.JawFTPsInCord[0];
                                    int id = GetControlPinnedBowIDForThisFTP(testFTP);
                                    ControlPinnedBow cpb = resetControlPinnedBows[id];
                                    DentalBaseDotNet.SplineCurveDrawingInterface ifa = cpb.ControlPinnedBowSpline;
                                    cord.ResetCordUsePinnedBow(currentResetList, m_ChainTeethScalable, ifa); // setzt die ursprüngliche Teethposition wieder her
                                }

                                // The tube bounds are refreshed once all cords are reset. The
                                // temporary bows are then disposed, because only their splines
                                // were needed.
                                UpdatePinnedBowTubeBounds();
                                foreach (ControlPinnedBow cpb in resetControlPinnedBows)
                                {
                                    if (cpb != null)
                                    {
                                        cpb.Dispose();
                                    }
                                }
                                GC.KeepAlive(this);
                            }
                            else
                            {
                                GC.KeepAlive(this);
                            }
                        }
                    }
                }
            }
        }

        /// <summary> 
        /// Brings the teeth of all cords of this chain in contact. 
        /// </summary>
        public override void BringAllTeethInChainInContact()
        {
            // Each cord moves only its own teeth, so parts that ended up in no cord are not
            // touched here.
            if (m_ChainValid)
            {
                if (m_TeethCords != null)
                {
                    foreach (TeethCord cord in m_TeethCords)
                        cord.BringTeethInCordInContact(true, m_ChainTeethScalable);
                    GC.KeepAlive(this);
                }
            }
        }


        /// <summary> 
        /// Initializes all Cord objects with the contained FeatureToothParts, counted cord-wise but only relative to this chain object. 
        /// </summary>
        public override void GenerateCordsInChain()
        {
            // ftps collects the chain indices of the group being built.
            List<int> ftps = new List<int>();

            // Old cords are disposed before the list is cleared. The cord list and the index cache
            // are each recreated if null, so the method also works before InitChain has filled the
            // part lists.
            if (m_TeethCords != null)
            {
                foreach (TeethCord cord in m_TeethCords)
                {
                    if (cord != null)
                    {
                        cord.Dispose();
                    }
                }


                m_TeethCords.Clear();
            }
            if (m_TeethCords == null)
            {
                m_TeethCords = new List<TeethCord>();
            }
            if (m_CachedIDsInCords != null)
                m_CachedIDsInCords.Clear();
            if (m_CachedIDsInCords == null)
                m_CachedIDsInCords = new List<int>();

            // Consecutive parts are grouped in list order. A group closes at the last part, when a
            // part and the next are both fixed, or when the tooth numbers differ and the current
            // tooth's RightNeighbor does not have the next part's tooth number. Only groups of two
            // or more parts become cords, and each is appended to m_CachedIDsInCords followed by
            // -1.
            if (m_JawFTPsInChain != null)
            {
                for (int i = 0; i < m_JawFTPsInChain.Count; i++)
                {
                    // The inner while walks one group. Breaking out of it lets the for increment
                    // move i to the first part of the next group.
                    while (i < m_JawFTPsInChain.Count)
                    {
                        FeatureToothPart tp = m_JawFTPsInChain[i];
                        ftps.Add(i);
                        // At the last part the group is closed and the while is left, and the
                        // following for increment ends the loop.
                        if (i == m_JawFTPsInChain.Count - 1)
                        {
                            // A single leftover part gets neither a cord nor a cache entry.
                            if (ftps.Count > 1)
                            {
                                TeethCord cord = CreateACord(ftps);
                                m_TeethCords.Add(cord);
                                m_CachedIDsInCords.AddRange(ftps);
                                m_CachedIDsInCords.Add(-1);
                            }
                            ftps.Clear();
                            break;
                        }
                        FeatureToothPart next = m_JawFTPsInChain[i + 1];

                        // Two fixed neighbours split the chain: the group closes with the current
                        // fixed part, and the next part starts a new group without leaving the
                        // while. For example, with parts 0 to 3 where 1 and 2 are fixed, {0,1}
                        // becomes a cord, then {2,3} closes at the end, giving the cache
                        // 0,1,-1,2,3,-1.
                        if (tp.IsFixed && next.IsFixed)
                        {
                            if (ftps.Count > 1)
                            {
                                TeethCord cord = CreateACord(ftps);
                                m_TeethCords.Add(cord);
                                m_CachedIDsInCords.AddRange(ftps);
                                m_CachedIDsInCords.Add(-1);
                            }
                            ftps.Clear();
                            i = i + 1;
                            continue;
                        }

                        // Parts with the same tooth number stay in one group. A change of tooth
                        // number continues the group only through the RightNeighbor check. For
                        // example, five unfixed parts where that check fails between index 2 and 3
                        // give the cords {0,1,2} and {3,4} and the cache 0,1,2,-1,3,4,-1.
                        if (m_JawTPsInChain[i].Tooth.ToothNumber != m_JawTPsInChain[i + 1].Tooth.ToothNumber)
                        {
                            DentalData.Tooth left = m_JawTPsInChain[i].Tooth.RightNeighbor, right = m_JawTPsInChain[i + 1].Tooth;
                            if (left == null || left.ToothNumber != right.ToothNumber)
                            {

                                if (ftps.Count > 1)
                                {
                                    TeethCord cord = CreateACord(ftps);
                                    m_TeethCords.Add(cord);
                                    m_CachedIDsInCords.AddRange(ftps);
                                    m_CachedIDsInCords.Add(-1);
                                }
                                ftps.Clear();
                                break;
                            }

                        }

                        i = i + 1;

                    }

                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Updates visible display of controls as well as the contact interactions between teeth (i.e. updates the contact lists in each FeatureToothPart). 
        /// </summary>
        public override void UpdateCordsCount()
        {

            // zuerst Ketten mit Orginalkontakten bilden
            GenerateCordsInChain();
            // Cords built by GenerateCordsInChain receive the chain settings and the contact pass
            // only through this call.
            UpdateChain();

        }

        /// <summary> 
        /// Sets all FeatureToothParts to the fixation state stored in the meta data. 
        /// </summary>
        public override void RestoreChainBackup()
        {
            if (m_JawFTPsInChain != null)
            {
                // m_ChainActive is switched off while fixation changes, then put back to its
                // earlier value at the end.
                bool wasChainActive = m_ChainActive;
                m_ChainActive = false;

                for (int counter = 0; counter < m_JawFTPsInChain.Count; counter++)
                {
                    FeatureToothPart f1p = m_JawFTPsInChain[counter];
                    bool isPinned = false;
                    // A missing meta data value counts as 0, meaning not locked.
                    int? chainLockedToothPart = f1p.BaseToothPart.GetMeshData_Int("ChainLockedToothPart");
                    int lockedValue = chainLockedToothPart.GetValueOrDefault(0);
                    // Virtual teeth in chain take their pin state from the UFO they refer to. Side
                    // 1 reads ChainMode_UFOPinnedLeft, side 2 reads ChainMode_UFOPinnedRight, and
                    // only the value 1 pins. Without a UFO reference, or with any other side
                    // value, the tooth is unpinned even if ChainLockedToothPart is set.
                    if(f1p.BaseToothPart.PartType == DentalData.ToothPartType.virtualToothInChain)
                    {
                        if (f1p.m_UFOrefTP != null)
                        {
                            int? sideMeshData = f1p.BaseToothPart.GetMeshData_Int("ChainMode_VirtualToothOnSide");
                            int side = sideMeshData.GetValueOrDefault(0);
                            if (side == 1)
                            {
                                int? pinnedMeshData = f1p.m_UFOrefTP.GetMeshData_Int("ChainMode_UFOPinnedLeft");
                                int pinnedValue = pinnedMeshData.GetValueOrDefault(0);
                                if (pinnedValue == 1)
                                {
                                    isPinned = true;
                                }
                            }
                            else if (side == 2)
                            {
                                int? pinnedMeshData = f1p.m_UFOrefTP.GetMeshData_Int("ChainMode_UFOPinnedRight");
                                int pinnedValue = pinnedMeshData.GetValueOrDefault(0);
                                if (pinnedValue == 1)
                                {
                                    isPinned = true;
                                }
                            }
                        }
                        // The state is written back to the meta data as well, so the stored and
                        // live fixation agree after the loop.
                        if (isPinned)
                        {
                            f1p.AllFeatureControlSpheresSelected = true;
                            f1p.IsFixed = true;
                            f1p.StoreIsFixedInMetaData(true);
                        }
                        else
                        {
                            f1p.AllFeatureControlSpheresSelected = false;
                            f1p.IsFixed = false;
                            f1p.StoreIsFixedInMetaData(false);
                        }
                    }
                    else if (lockedValue > 0)
                    {
                        f1p.AllFeatureControlSpheresSelected = true;
                        f1p.IsFixed = true;
                        f1p.StoreIsFixedInMetaData(true);
                    }
                    else
                    {
                        f1p.AllFeatureControlSpheresSelected = false;
                        f1p.IsFixed = false;
                        f1p.StoreIsFixedInMetaData(false);
                    }
                }
                m_ChainActive = wasChainActive;
            }

        }

        /// <summary> 
        /// This chain does not react to the FTPs in the opposite chain. 
        /// </summary>
        /// <returns> Always false. </returns>
        public override bool ReactToAnyFTPsInOppositeChain(JawChain oppositeChain, bool onlyForRed, bool reactInLabialDirection)
        {
            return false;
        }

        /// <summary>
        /// Pins or unpins all virtual teeth and their UFOs, depending on the pinning state of the given virtual tooth, and rebuilds the cords.
        /// </summary>
        public override void PinOrUnpinAllUFOs(DentalData.ToothPart tp)
        {
            // Changes happen only for a virtual tooth in chain that belongs to this chain, and
            // only when the two part lists have equal length. Every other case only keeps the
            // object alive.
            if (tp != null && tp.PartType == DentalData.ToothPartType.virtualToothInChain)
            {
                if (m_JawTPsInChain != null && m_JawTPsInChain.Contains(tp))
                {
                    List<FeatureToothPart> lftp = m_JawFTPsInChain;
                    if (lftp != null)
                    {
                        if (m_JawTPsInChain.Count == lftp.Count)
                        {
                            // pinstatechange holds the current IsFixed of the given tooth's part,
                            // found through the shared index of the two lists, and every virtual
                            // tooth is set to the opposite. For example, if the given tooth is
                            // fixed, every virtual tooth in chain is unfixed, its spheres are
                            // deselected and its side's UFO flag becomes 0.
                            bool pinstatechange = m_JawFTPsInChain[m_JawTPsInChain.IndexOf(tp)].IsFixed;
                            bool wasChainActive = m_ChainActive;
                            m_ChainActive = false;
                            foreach (FeatureToothPart ftp in m_JawFTPsInChain)
                            {
                                if (ftp != null)
                                {
                                    if (ftp.BaseToothPart != null)
                                    {
                                        if (ftp.BaseToothPart.PartType == DentalData.ToothPartType.virtualToothInChain)
                                        {
                                            // UFO flags are written only for side 1 or 2. A
                                            // virtual tooth without a UFO reference still changes
                                            // its own fixation below.
                                            if (ftp.m_UFOrefTP != null)
                                            {
                                                int? sideMeshData = ftp.BaseToothPart.GetMeshData_Int("ChainMode_VirtualToothOnSide");
                                                int side = sideMeshData.GetValueOrDefault(0);
                                                if (side == 1)
                                                {
                                                    if (!pinstatechange)
                                                    {
                                                        ftp.m_UFOrefTP.SetMeshData_Int("ChainMode_UFOPinnedLeft", 1);
                                                    }
                                                    else
                                                    {
                                                        ftp.m_UFOrefTP.SetMeshData_Int("ChainMode_UFOPinnedLeft", 0);
                                                    }
                                                }
                                                else if (side == 2)
                                                {
                                                    if (!pinstatechange)
                                                    {
                                                        ftp.m_UFOrefTP.SetMeshData_Int("ChainMode_UFOPinnedRight", 1);
                                                    }
                                                    else
                                                    {
                                                        ftp.m_UFOrefTP.SetMeshData_Int("ChainMode_UFOPinnedRight", 0);
                                                    }
                                                }
                                            }
                                            if (pinstatechange)
                                            {
                                                ftp.AllFeatureControlSpheresSelected = false;
                                            }
                                            else
                                            {
                                                ftp.AllFeatureControlSpheresSelected = true;
                                            }
                                            ftp.IsFixed = !pinstatechange;
                                            ftp.StoreIsFixedInMetaData(!pinstatechange);
                                        }
                                    }
                                }
                            }
                            m_ChainActive = wasChainActive;

                            // Cords are rebuilt for the new fixation, through the pinned-bow
                            // variant when the bow is pinned.
                            if (m_ToothBowPinned)
                            {
                                UpdateCordsCountUsingPinnedBow();
                            }
                            else
                            {
                                UpdateCordsCount();
                            }
                        }
                        else
                        {
                            GC.KeepAlive(this);
                        }
                    }
                    else
                    {
                        GC.KeepAlive(this);
                    }
                }
                else
                {
                    GC.KeepAlive(this);
                }
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Unlike PinOrUnpinAllUFOs, this always pins, including virtual teeth without a UFO
        /// reference, and it neither rebuilds cords nor updates the chain. InitChain calls
        /// UpdateCordsCount right after it.
        /// </summary>
        private void Chain_PinUFOs()
        {
            if (m_JawFTPsInChain != null)
            {
                bool wasChainActive = m_ChainActive;
                m_ChainActive = false;
                foreach (FeatureToothPart ftp in m_JawFTPsInChain)
                {
                    if (ftp != null)
                    {
                        if (ftp.BaseToothPart != null)
                        {
                            if (ftp.BaseToothPart.PartType == DentalData.ToothPartType.virtualToothInChain)
                            {
                                if (ftp.m_UFOrefTP != null)
                                {
                                    int? sideMeshData = ftp.BaseToothPart.GetMeshData_Int("ChainMode_VirtualToothOnSide");
                                    int side = sideMeshData.GetValueOrDefault(0);
                                    if (side == 1)
                                    {
                                        ftp.m_UFOrefTP.SetMeshData_Int("ChainMode_UFOPinnedLeft", 1);
                                    }
                                    else if (side == 2)
                                    {
                                        ftp.m_UFOrefTP.SetMeshData_Int("ChainMode_UFOPinnedRight", 1);
                                    }
                                }
                                ftp.AllFeatureControlSpheresSelected = true;
                                ftp.IsFixed = true;
                                ftp.StoreIsFixedInMetaData(true);
                            }
                        }
                    }
                }
                m_ChainActive = wasChainActive;
            }
        }


        #region inner workings of the Chain

        /// <summary>
        /// Fixes the first and last part of each run of neighbouring teeth. The outer counter
        /// starts a run, and the inner loop walks until the last part or until the RightNeighbor
        /// number differs from the next tooth; it then fixes that part and moves counter there. For
        /// example, five parts with a break between 2 and 3 fix parts 0, 2, 3 and 4. The meta data
        /// is not written here.
        /// </summary>
        void MarkEnds()
        {
            if (m_JawFTPsInChain != null)
            {
                bool wasChainActive = m_ChainActive;
                m_ChainActive = false;

                for (int counter = 0; counter < m_JawFTPsInChain.Count; counter++)
                {
                    m_JawFTPsInChain[counter].AllFeatureControlSpheresSelected = true;
                    m_JawFTPsInChain[counter].IsFixed = true;

                    for (int innerloop = counter; innerloop < m_JawTPsInChain.Count; innerloop++)
                    {
                        if (innerloop + 1 >= m_JawTPsInChain.Count)
                        {
                            m_JawFTPsInChain[innerloop].AllFeatureControlSpheresSelected = true;
                            m_JawFTPsInChain[innerloop].IsFixed = true;
                            counter = innerloop;
                            break;
                        }

                        DentalData.Tooth left = m_JawTPsInChain[innerloop].Tooth.RightNeighbor, right = m_JawTPsInChain[innerloop + 1].Tooth;
                        if (left.ToothNumber != right.ToothNumber)
                        {
                            m_JawFTPsInChain[innerloop].AllFeatureControlSpheresSelected = true;
                            m_JawFTPsInChain[innerloop].IsFixed = true;
                            counter = innerloop;
                            break;
                        }


                    }

                }
                m_ChainActive = wasChainActive;
            }
        }

        /// <summary>
        /// Sorts the given indices in place, which also reorders the caller's list, and initializes
        /// a cord with the parts at those indices. A null or empty list returns a new cord on which
        /// InitCord was never called.
        /// </summary>
        TeethCord CreateACord(List<int> ftpIDs)
        {
            TeethCord cord = new TeethCord();

            if (ftpIDs != null && ftpIDs.Count != 0)
            {
                ftpIDs.Sort();
                List<FeatureToothPart> ftps = new List<FeatureToothPart>();
                for (int n = 0; n < ftpIDs.Count; n++)
                {
                    ftps.Add(m_JawFTPsInChain[ftpIDs[n]]);
                }
                cord.InitCord(ftps);
                GC.KeepAlive(this);
                return cord;
            }
            GC.KeepAlive(this);
            return cord;
        }
        #endregion
    }
}
