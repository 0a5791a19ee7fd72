/*
 * Holds the shared state and operations of a chain of teeth on one jaw; derived classes supply
 * building, updating and reacting through the abstract members. Teeth are kept as index-aligned
 * lists of feature tooth parts and tooth parts. Cords are runs of chain indices separated by -1 in
 * cached ID lists. Most lookups map a tooth to its chain index, then to a cord ID, then to the
 * TeethCord or pinned-bow control at that index. Symmetry uses a separate list in which entry i
 * and entry Count-1-i are mirror partners. Pin states live both on each part (IsFixed) and in mesh
 * data ("ChainLockedToothPart"), and methods that change pins clear m_ChainActive around the
 * change and regenerate cords afterwards.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalData;
using JawModelingHelper;

#nullable enable

namespace JawModeling {

	public abstract partial class JawChain : IDisposable {

		/// <summary>
		/// Guards most configuration updates; several methods clear it while they pin teeth
		/// temporarily and restore the saved value afterwards.
		/// </summary>
		protected Boolean m_ChainValid;
		/// <summary>
		/// Cleared around each block that rewrites pin states and restored to its previous value
		/// afterwards.
		/// </summary>
		protected Boolean m_ChainActive;
		protected Boolean m_ChainTeethScalable;
		protected Boolean m_ChainControlsMustBeShown;
		protected Boolean m_KeepChainTeethInContact;
		protected Boolean m_PerformOcclusalCorrection;
		/// <summary>
		/// Copied to every cord by Chain_UpdateCordsCount_WithoutCofigurationUpdate; the
		/// constructor starts it at 0.3.
		/// </summary>
		protected Double m_DeformationStrength;
		protected Boolean m_ToothMoveFreeInChain;
		protected Boolean m_ForceMesialRotationOnly;
		protected Int32 m_activeNumber;
		protected Matrix4 m_activeMatrix;
		protected Boolean m_wasTranslation;
		protected Boolean m_wasRotation;
		protected Boolean m_wasScale;
		[NonSerialized]
		protected DentalBaseDotNet.Viewer m_ControlViewerNative;
		/// <summary>
		/// One TeethCord per cord; the cord ID returned by GetCordIDForThisFTPID indexes this list.
		/// ReleaseTeethCords disposes and drops it.
		/// </summary>
		[NonSerialized]
		protected List<TeethCord>? m_TeethCords;

		/// <summary>
		/// Chain order of the teeth; m_JawTPsInChain holds their base tooth parts at the same
		/// indices, and several methods check that the two counts match before indexing one list
		/// with an index taken from the other.
		/// </summary>
		[NonSerialized]
		protected List<FeatureToothPart>? m_JawFTPsInChain;
		[NonSerialized]
		protected List<ToothPart>? m_JawTPsInChain;
		protected List<Matrix4> ?m_StartTransformation;

		// the reset configuration
		protected List<Matrix4>? m_resetMatrices;
		/// <summary>
		/// World matrices saved by SaveSymmetryResetConfiguration in chain order;
		/// ResetChainSymmetry uses them only when their count equals the chain's.
		/// </summary>
		protected List<Matrix4>? m_symmetryResetMatrices;
		/// <summary>
		/// Chain indices grouped by cord, each cord closed by a -1: for [0,1,2,-1,3,4,-1], teeth 0
		/// to 2 form cord 0 and teeth 3 and 4 form cord 1. The cord lookup methods read it.
		/// </summary>
		protected List<Int32>? m_CachedIDsInCords;
		/// <summary>
		/// Snapshot written by Chain_ResetToCurrentAndKeepPinned_SaveCurrentConfiguration and read
		/// by Chain_ResetToCurrentAndKeepPinned_MovePinned, in chain order.
		/// </summary>
		public List<Matrix4>? m_currentConfigurationForReset;
		protected Boolean m_IsReactingSymmetrically;
		protected Boolean m_ShowSymmetryInfo;
		/// <summary>
		/// Last type passed to ActivateSymmetryType.
		/// </summary>
		protected SymmetryType m_symmetryType;
		/// <summary>
		/// Paired symmetric teeth laid out as the left half followed by the reversed right half, so
		/// entry i and entry Count-1-i are partners; FindOverallFTPsForSymmetry and
		/// FindFrontFTPsForSymmetry rebuild it.
		/// </summary>
		[NonSerialized]
		protected List<FeatureToothPart>? m_FTPsInChainForSymmetry;

		protected SymmetryControl ?m_SymmetryControl;

		protected ModelingJaw? m_ChainReferenceModelingJaw;
		/// <summary>
		/// Anchor for shift-click range pinning in DealWithThisControlSelection.
		/// </summary>
		protected FeatureToothPart ?m_LastActuatedFTP;

		// pinned bow related
		protected Boolean m_ToothBowPinned;
		/// <summary>
		/// Same -1 separated layout as m_CachedIDsInCords, used to map teeth to entries of
		/// m_ControlPinnedBows.
		/// </summary>
		protected List<Int32>? m_CachedIDsInCordsForPinnedBow;
		/// <summary>
		/// One bow per cord of m_CachedIDsInCordsForPinnedBow, at the same index as that cord.
		/// </summary>
		protected List<ControlPinnedBow>? m_ControlPinnedBows;

		protected HelperOnTheFlyFreeforming.HelperOnTheFlyFreeforming? m_ChainModeWithOnTheFly_HelperIATM;


		/// <summary>
		/// Starts with no teeth, cords or snapshots; every list stays null until derived
		/// initialisation or the save methods fill it, which is why most methods test for null
		/// first.
		/// </summary>
		public JawChain() {

			m_JawFTPsInChain = null;
			m_JawTPsInChain = null;
			m_StartTransformation = null;

			m_ChainValid = false;
			m_ChainActive = false;
			m_ChainTeethScalable = false;
			m_ChainControlsMustBeShown = false;
			m_KeepChainTeethInContact = false;
			m_PerformOcclusalCorrection = false;
			m_DeformationStrength = 0.3;
			m_ToothMoveFreeInChain = false;
			m_ForceMesialRotationOnly = false;

			m_ToothBowPinned = false;

			m_IsReactingSymmetrically = false;
			m_ShowSymmetryInfo = false;
			m_SymmetryControl = null;

			m_ChainReferenceModelingJaw = null;

			m_resetMatrices = null;
			m_symmetryResetMatrices = null;
			m_currentConfigurationForReset = null;

			m_TeethCords = null;

			m_FTPsInChainForSymmetry = null;

			m_ControlPinnedBows = null;

			m_ChainModeWithOnTheFly_HelperIATM = null;
		}


		/// <summary>
		/// Calls Dispose(false), which releases nothing, so the cords are disposed only by an
		/// explicit Dispose call.
		/// </summary>
		~JawChain() {
			Dispose(false);
		}



		/// <summary>
		/// Disposes each cord, skipping null entries, then clears and drops the list, so a second
		/// call does nothing.
		/// </summary>
		private void ReleaseTeethCords() {

			if (m_TeethCords != null) {

				foreach (TeethCord cord in m_TeethCords) {
					cord?.Dispose();
				}

				m_TeethCords.Clear();
				m_TeethCords = null;
			}

			return;
		}



		public Boolean ChainValid {

			get {
				return m_ChainValid;
			}

			[param: MarshalAs(UnmanagedType.U1)]
			set {
				m_ChainValid = value;
			}
		}



		public Boolean ChainActive {

			get {
				return m_ChainActive;
			}

			[param: MarshalAs(UnmanagedType.U1)]
			set {
				m_ChainActive = value;
			}
		}



		public Boolean ChainTeethScalable {

			get {
				return m_ChainTeethScalable;
			}

			// Changing the scaling flag reruns UpdateChain at once; the option setters below do
			// the same.
			[param: MarshalAs(UnmanagedType.U1)]
			set {
				m_ChainTeethScalable = value;
				UpdateChain();
			}
		}


		public Boolean ChainControlsMustBeShown {

			get {
				return m_ChainControlsMustBeShown;
			}

			[param: MarshalAs(UnmanagedType.U1)]
			set {
				m_ChainControlsMustBeShown = value;
				UpdateChain();
			}
		}



		/// <summary>
		/// Set-only: pushes the visibility to the controls of every cord and every pinned-bow
		/// control, without storing it on the chain.
		/// </summary>
		public Boolean ChainControls_Visible {

			[param: MarshalAs(UnmanagedType.U1)]
			set {

				if (m_TeethCords != null) {
					foreach (TeethCord cord in m_TeethCords) {
						cord.TeethCordControls_Visible = value;
					}
				}

				if (m_ControlPinnedBows != null) {
					foreach (ControlPinnedBow jawPinnedBowControl in m_ControlPinnedBows) {
						jawPinnedBowControl.ControlPinnedBow_Visible = value;
					}
				}

				// GC.KeepAlive(this) here and throughout keeps the instance reachable until this
				// point, so the finalizer cannot run while a method is still working with the
				// object's fields.
				GC.KeepAlive(this);
			}
		}




		public Boolean KeepChainTeethInContact {

			get {
				return m_KeepChainTeethInContact;
			}

			[param: MarshalAs(UnmanagedType.U1)]
			set {
				m_KeepChainTeethInContact = value;
				UpdateChain();
			}
		}



		public Boolean PerformOcclusalCorrection {
			get {
				return m_PerformOcclusalCorrection;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set {
				m_PerformOcclusalCorrection = value;
				UpdateChain();
			}
		}



		public Boolean ToothMoveFreeInChain {

			get {
				return m_ToothMoveFreeInChain;
			}

			[param: MarshalAs(UnmanagedType.U1)]
			set {
				m_ToothMoveFreeInChain = value;
				UpdateChain();
			}
		}



		public Boolean ForceMesialRotationOnly {

			get {
				return m_ForceMesialRotationOnly;
			}

			[param: MarshalAs(UnmanagedType.U1)]
			set {
				m_ForceMesialRotationOnly = value;
				UpdateChain();
			}
		}



		public List<ToothPart>? TPsInChain {
			get { return m_JawTPsInChain; }
		}

		public List<FeatureToothPart>? FTPsInChain {
			get { return m_JawFTPsInChain; }
		}


		public SymmetryControl? SymmetryControl {
			get {
				return m_SymmetryControl;
			}
			set {
				m_SymmetryControl = value;
			}
		}



		public ModelingJaw? ChainReferenceModelingJaw {
			get {
				return m_ChainReferenceModelingJaw;
			}
			set {
				m_ChainReferenceModelingJaw = value;
			}
		}



		/// <summary>
		/// Members a derived chain must supply; the option setters call UpdateChain, and the
		/// pinning methods call UpdateCordsCount and GenerateCordsInChain to rebuild cords.
		/// </summary>
		abstract public void InitChain(List<FeatureToothPart> jawFTPs);
		abstract public void UpdateChain();

		abstract public void ResetChain();

		abstract public void UpdateCordsCount();

		abstract public void GenerateCordsInChain();

		[return: MarshalAs(UnmanagedType.U1)]
		abstract public Boolean ReactToToothPartTransformation(ToothPart tp, ref Matrix4 mat);

		[return: MarshalAs(UnmanagedType.U1)]
		abstract public Boolean ReactToAnyFTPsInOppositeChain(
			JawChain oppositeChain,
			[MarshalAs(UnmanagedType.U1)] Boolean onlyForRed,
			[MarshalAs(UnmanagedType.U1)] Boolean reactInLabialDirection);

		abstract public void BringAllTeethInChainInContact();

		/// <summary>
		/// For each cord, gathers the saved symmetry matrices of its teeth in cord order by looking
		/// up each tooth's chain index, then lets the cord reset itself; teeth not found in the
		/// chain are skipped, so the list can be shorter than the cord.
		/// </summary>
		public virtual void ResetChainSymmetry() {

			if ((m_ChainValid == true) && (m_TeethCords != null) && (m_JawFTPsInChain != null)) {

				// A missing snapshot, or one taken when the chain had a different size, turns the
				// whole reset into a no-op.
				if ((m_symmetryResetMatrices == null) || (m_symmetryResetMatrices.Count != m_JawFTPsInChain.Count)) {
					GC.KeepAlive(this);
					return;
				}

				List<Matrix4> matrixList = new List<Matrix4>();

				foreach (TeethCord tc in m_TeethCords) {

					// The one list is cleared, refilled and handed to each cord in turn.
					matrixList.Clear();

					if (tc.JawFTPsInCord != null) {

						foreach (FeatureToothPart ftpInCord in tc.JawFTPsInCord) {
							Int32 indexInJawChain = m_JawFTPsInChain.IndexOf(ftpInCord);

							if (indexInJawChain >= 0) {
								Matrix4 matToUse = m_symmetryResetMatrices[indexInJawChain];
								matrixList.Add(matToUse);
							}
						}

						tc.ResetCord(matrixList, m_ChainTeethScalable);
					}
				}

				GC.KeepAlive(this);
			}

			return;
		}



		/// <summary>
		/// Same lookup as ResetChainSymmetry, but reads the snapshot taken by
		/// Chain_ResetToCurrentAndKeepPinned_SaveCurrentConfiguration and builds a fresh list for
		/// each cord.
		/// </summary>
		public virtual void Chain_ResetToCurrentAndKeepPinned_MovePinned() {

			if ((m_ChainValid == true) && (m_TeethCords != null) && (m_JawFTPsInChain != null)) {

				if ((m_currentConfigurationForReset == null) || (m_currentConfigurationForReset.Count != m_JawFTPsInChain.Count)) {
					GC.KeepAlive(this);
					return;
				}

				foreach (TeethCord tc in m_TeethCords) {

					if (tc.JawFTPsInCord != null) {

						List<Matrix4> matrixList = new List<Matrix4>();

						foreach (FeatureToothPart ftpInCord in tc.JawFTPsInCord) {
							Int32 indexInJawChain = m_JawFTPsInChain.IndexOf(ftpInCord);

							if (indexInJawChain >= 0) {
								Matrix4 matToUse = m_currentConfigurationForReset[indexInJawChain];
								matrixList.Add(matToUse);
							}
						}

						tc.Cord_ResetToCurrentAndKeepPinned_MovePinned(matrixList, m_ChainTeethScalable);
					}
				}

				GC.KeepAlive(this);
			}

			return;
		}



		/// <summary>
		/// Stores each tooth's current world matrix in chain order; the snapshot stays usable only
		/// while the chain keeps the same tooth count.
		/// </summary>
		public void Chain_ResetToCurrentAndKeepPinned_SaveCurrentConfiguration() {

			if (m_JawFTPsInChain != null) {

				m_currentConfigurationForReset = new List<Matrix4>();

				foreach (FeatureToothPart jawFTP in m_JawFTPsInChain) {
					m_currentConfigurationForReset.Add(jawFTP.BaseToothPart!.MatrixToWorld);
				}

				GC.KeepAlive(this);
			}

			return;
		}



		/// <summary>
		/// Delegates to every cord; no snapshot held by this class is used.
		/// </summary>
		public void Chain_ResetToCurrentAndKeepPinned_ResetToReference() {

			if ((m_TeethCords != null) && (m_JawFTPsInChain != null)) {

				foreach (TeethCord tc in m_TeethCords) {
					tc.Cord_ResetToCurrentAndKeepPinned_ResetToReference();
				}

				GC.KeepAlive(this);
			}

			return;
		}



		/// <summary>
		/// Regenerates the cords, then copies the chain-level options onto every tooth and every
		/// new cord. UpdateChain is not called, so tooth positions are not recomputed.
		/// </summary>
		public void Chain_UpdateCordsCount_WithoutCofigurationUpdate() {

			GenerateCordsInChain();

			if (m_ChainValid == true) {

				// The settings are pushed only when the chain is valid after generation.
				foreach (FeatureToothPart jawFTP in m_JawFTPsInChain!) {
					jawFTP.FTPControlsMustBeShown = m_ChainControlsMustBeShown;
				}

				if (m_TeethCords != null) {

					foreach (TeethCord tc in m_TeethCords) {
						tc.CordControlsMustBeShown = m_ChainControlsMustBeShown;
						tc.KeepChainTeethInContact = m_KeepChainTeethInContact;
						tc.m_DeformationStrength = m_DeformationStrength;
						tc.TeethScalable = m_ChainTeethScalable;
						tc.ToothMoveFreeInCord = m_ToothMoveFreeInChain;
					}

					GC.KeepAlive(this);
				}
			}

			return;
		}



		public virtual void RestoreChainBackup() {

			return;
		}



		/// <summary>
		/// Reloads each tooth's pin state from its stored lock flag, with a missing flag counting
		/// as unpinned, so IsFixed and the control-sphere selection match the mesh data.
		/// </summary>
		public void Chain_UndoRedo_UpdatePinningInfoFromBackup() {

			if (m_JawFTPsInChain != null) {

				// m_ChainActive reads false while the pins are rewritten and gets its old value
				// back afterwards; the same pattern recurs wherever pins change.
				Boolean wasActive = m_ChainActive;
				m_ChainActive = false;

				for (Int32 i = 0; i < m_JawFTPsInChain.Count; ++i) {
					FeatureToothPart jawFTP = m_JawFTPsInChain[i];

					Int32? lockInt = jawFTP.BaseToothPart!.GetMeshData_Int("ChainLockedToothPart");
					Boolean locked = (lockInt ?? 0) != 0;

					jawFTP.AllFeatureControlSpheresSelected = locked;
					jawFTP.IsFixed = locked;
				}

				m_ChainActive = wasActive;
			}

			return;
		}



		public void Chain_UndoRedo_UpdateConfigurationAfterEvent() {

			Chain_UpdateCordsCount_WithoutCofigurationUpdate();

			return;
		}



		/// <summary>
		/// Chain-ordered world matrices kept apart from the symmetry and keep-pinned snapshots, so
		/// each reset path has its own reference.
		/// </summary>
		public virtual void SaveResetConfiguration() {

			if (m_JawFTPsInChain != null) {

				m_resetMatrices = new List<Matrix4>();

				foreach (FeatureToothPart jawFTP in m_JawFTPsInChain) {
					m_resetMatrices.Add(jawFTP.BaseToothPart!.MatrixToWorld);
				}

				GC.KeepAlive(this);
			}

			return;
		}



		public virtual void SaveSymmetryResetConfiguration() {

			if (m_JawFTPsInChain != null) {

				m_symmetryResetMatrices = new List<Matrix4>();

				foreach (FeatureToothPart jawFTP in m_JawFTPsInChain) {
					m_symmetryResetMatrices.Add(jawFTP.BaseToothPart!.MatrixToWorld);
				}

				GC.KeepAlive(this);
			}

			return;
		}



		/// <summary>
		/// Counts the -1 separators that come before ftpID in m_CachedIDsInCords. With
		/// [0,1,2,-1,3,4,-1] and ftpID 4, one separator is passed at index 3 and the match comes at
		/// index 4, giving cord 1. An ID not in the list, or -1 itself, gives -1.
		/// </summary>
		public Int32 GetCordIDForThisFTPID(Int32 ftpID) {

			Int32 cordId = -1;

			if (ftpID == -1)
				return -1;

			if ((m_CachedIDsInCords != null) && m_CachedIDsInCords.Contains(ftpID)) {

				cordId = 0;

				for (Int32 i = 0; i < m_CachedIDsInCords.Count; ++i) {

					if (m_CachedIDsInCords[i] == -1) {
						++cordId;
					}

					if (m_CachedIDsInCords[i] == ftpID) {
						break;
					}
				}
			}

			GC.KeepAlive(this);

			return cordId;
		}


		/// <summary>
		/// Same separator count as GetCordIDForThisFTPID, but over m_CachedIDsInCordsForPinnedBow
		/// and starting from the tooth object, whose chain index is looked up first; the result
		/// indexes m_ControlPinnedBows.
		/// </summary>
		public Int32 GetControlPinnedBowIDForThisFTP(FeatureToothPart ftp) {

			Int32 cordId = -1;

			Int32 iftp = m_JawFTPsInChain!.IndexOf(ftp);

			if (m_CachedIDsInCordsForPinnedBow!.Contains(iftp)) {

				cordId = 0;

				for (Int32 i = 0; i < m_CachedIDsInCordsForPinnedBow.Count; ++i) {

					if (m_CachedIDsInCordsForPinnedBow[i] == -1) {
						++cordId;
					}

					if (m_CachedIDsInCordsForPinnedBow[i] == iftp) {
						break;
					}
				}
			}

			GC.KeepAlive(this);

			return cordId;
		}



		/// <summary>
		/// Each cord ends with one -1, so the number of separators is the number of cords;
		/// [0,1,-1,2,-1] gives 2, and null gives 0.
		/// </summary>
		public Int32 CordCountIn(List<Int32> IDsInCords) {

			Int32 cordCount = 0;

			if (IDsInCords == null) {
				return 0;
			}

			for (Int32 i = 0; i < IDsInCords.Count; ++i) {

				if (IDsInCords[i] == -1) {
					++cordCount;
				}
			}

			GC.KeepAlive(this);

			return cordCount;
		}




		/// <summary>
		/// Walks the separators until the running cord counter equals cordId, then collects chain
		/// teeth up to the next -1. For [0,1,2,-1,3,4,-1] and cordId 1, the counter reaches 1 after
		/// index 3, so teeth 3 and 4 are returned. An out-of-range or negative cordId returns an
		/// empty list.
		/// </summary>
		public List<FeatureToothPart> GetFTPsForThisCordID(Int32 cordId) {

			List<FeatureToothPart> ftps = [];

			Int32 cord = 0;

			for (Int32 i = 0; i < m_CachedIDsInCords!.Count; ++i) {

				if (cord == cordId) {
					for (Int32 k = i; k < m_CachedIDsInCords.Count; ++k) {

						if (m_CachedIDsInCords[k] == -1) {
							break;
						}
						else {
							ftps.Add(m_JawFTPsInChain![m_CachedIDsInCords[k]]);
						}
					}
					break;
				}

				if (m_CachedIDsInCords[i] == -1) {
					++cord;
				}
			}

			GC.KeepAlive(this);

			return ftps;
		}



		/// <summary>
		/// Same walk as GetFTPsForThisCordID over a list the caller supplies, used with the
		/// pinned-bow cache.
		/// </summary>
		public List<FeatureToothPart> GetFTPsForThisCordIDIn(Int32 cordId, List<Int32> cachedIDsInCords) {

			List<FeatureToothPart> ftps = new List<FeatureToothPart>();

			Int32 cord = 0;

			for (Int32 i = 0; i < cachedIDsInCords.Count; ++i) {

				if (cord == cordId) {
					for (Int32 k = i; k < cachedIDsInCords.Count; ++k) {

						if (cachedIDsInCords[k] == -1) {
							break;
						}
						else {
							ftps.Add(m_JawFTPsInChain![cachedIDsInCords[k]]);
						}
					}
					break;
				}

				if (cachedIDsInCords[i] == -1) {
					++cord;
				}
			}

			GC.KeepAlive(this);

			return ftps;
		}


		public Boolean IsReactingSymmetrically {

			get {
				return m_IsReactingSymmetrically;
			}
		}


		/// <summary>
		/// Marks or unmarks every control sphere of every symmetry tooth; GetControlFCSs fills the
		/// shared list for each tooth, and teeth for which it returns false are skipped. The
		/// symmetry list must already be built.
		/// </summary>
		public void ShowSymmetryInfo([MarshalAs(UnmanagedType.U1)] Boolean state) {

			Int32 i;
			List<FeatureControlSphere>? ctrlSpheres = null;

			if (state) {

				ctrlSpheres = null;

				for (i = 0; i < m_FTPsInChainForSymmetry!.Count; ++i) {

					if (m_FTPsInChainForSymmetry[i].GetControlFCSs(ref ctrlSpheres)) {

						foreach (FeatureControlSphere fcs in ctrlSpheres!) {
							fcs.SymmetrySectedFCS = true;
						}
					}
				}
			}
			else {

				ctrlSpheres = null;

				for (i = 0; i < m_FTPsInChainForSymmetry!.Count; ++i) {

					if (m_FTPsInChainForSymmetry[i].GetControlFCSs(ref ctrlSpheres)) {

						foreach (FeatureControlSphere fcs in ctrlSpheres!) {
							fcs.SymmetrySectedFCS = false;
						}
					}
				}
			}

			GC.KeepAlive(this);

			return;
		}


		/// <summary>
		/// Records the type and clears symmetric reaction first, so a refused type leaves the chain
		/// non-symmetric. Each tooth not held for undo gets its "SymmetryModeActive" mesh flag set
		/// to 0 or 1 and is refreshed only when the value changes. For front or overall symmetry
		/// this happens only if IsSymmetryTypePossibleAndAreTeethMirrored succeeds, after which
		/// UpdateChain runs with symmetric reaction on.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public Boolean ActivateSymmetryType(SymmetryType symmetryType, [MarshalAs(UnmanagedType.U1)] ref Boolean mirrorTeethIdentic) {

			m_IsReactingSymmetrically = false;
			m_symmetryType = symmetryType;

			if (symmetryType == SymmetryType.NoSymmetry) {

				if (m_JawFTPsInChain != null) {

					foreach (FeatureToothPart jawFTP in m_JawFTPsInChain) {
						ToothPart? tp = jawFTP.BaseToothPart;
						if (tp != null && jawFTP.KeepPartFixedBecauseUserWentBackInTimeForUndo == false) {
							Int32? actInt = tp.GetMeshData_Int("SymmetryModeActive");
							if ((actInt ?? 0) != 0) {
								Int32? setInt = 0;
								tp.SetMeshData_Int("SymmetryModeActive", setInt);
								tp.Refresh(true, false, false, false);
							}
						}
					}
				}

				// Turning symmetry off always succeeds and reports the teeth as identical.
				mirrorTeethIdentic = true;
				GC.KeepAlive(this);
				return true;
			}
			else if (symmetryType == SymmetryType.FrontSymmetry) {

				if (IsSymmetryTypePossibleAndAreTeethMirrored(SymmetryType.FrontSymmetry, ref mirrorTeethIdentic)) {

					if (m_JawFTPsInChain != null) {

						foreach (FeatureToothPart jawFTP in m_JawFTPsInChain) {
							ToothPart? tp = jawFTP.BaseToothPart;
							if (tp != null && jawFTP.KeepPartFixedBecauseUserWentBackInTimeForUndo == false) {
								Int32? actInt = tp.GetMeshData_Int("SymmetryModeActive");
								if ((actInt ?? 0) != 1) {
									Int32? setInt = 1;
									tp.SetMeshData_Int("SymmetryModeActive", setInt);
									tp.Refresh(true, false, false, false);
								}
							}
						}
					}

					m_IsReactingSymmetrically = true;

					UpdateChain();

					return true;
				}
				else
					return false;
			}
			else if (symmetryType == SymmetryType.OverallSymmetry) {

				if (IsSymmetryTypePossibleAndAreTeethMirrored(SymmetryType.OverallSymmetry, ref mirrorTeethIdentic)) {

					if (m_JawFTPsInChain != null) {

						foreach (FeatureToothPart jawFTP in m_JawFTPsInChain) {
							ToothPart? tp = jawFTP.BaseToothPart;
							if (tp != null && jawFTP.KeepPartFixedBecauseUserWentBackInTimeForUndo == false) {
								Int32? actInt = tp.GetMeshData_Int("SymmetryModeActive");
								if ((actInt ?? 0) != 1) {
									Int32? setInt = 1;
									tp.SetMeshData_Int("SymmetryModeActive", setInt);
									tp.Refresh(true, false, false, false);
								}
							}
						}
					}

					m_IsReactingSymmetrically = true;

					UpdateChain();

					return true;
				}
				else
					return false;
			}
			else
				return false;
		}



		/// <summary>
		/// With the on-the-fly tools tab active and asymmetric teeth allowed, only whether the type
		/// is possible is checked. Otherwise the mirrored check runs too, but only its return value
		/// counts; the mirrored flag it produces is dropped.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public Boolean SymmetryTypeApplicable(SymmetryType symmetryType) {

			if (symmetryType == SymmetryType.NoSymmetry)
				return true;

			if (Config.ApplicationSettings.OnTheFlyHelperToolsTabActive && Config.ApplicationSettings.ChainModeSymmetryAllowAsymmetricTeeth && (symmetryType == SymmetryType.OverallSymmetry || symmetryType == SymmetryType.FrontSymmetry)) {
				GC.KeepAlive(this);
				return IsSymmetryTypePossible(symmetryType);
			}

			switch (symmetryType) {

				case SymmetryType.OverallSymmetry:
				case SymmetryType.FrontSymmetry:

					Boolean teethMirrored = false;

					if (IsSymmetryTypePossibleAndAreTeethMirrored(symmetryType, ref teethMirrored))
						return true;
					else
						return false;

				default:
					return false;
			}
		}



		/// <summary>
		/// Maps an index to its mirror partner. With 6 entries, halfCount is 3: indices 0, 1 and 2
		/// map to 5, 4 and 3 through Count-i-1, and indices 3, 4 and 5 map to 2, 1 and 0 through
		/// halfCount - i % halfCount - 1. A tooth outside the symmetry list gives null.
		/// </summary>
		public FeatureToothPart? GetSymmetryFTPForThisOne(FeatureToothPart ftp1) {

			Int32 i;
			Int32 halfCount = (Int32)(((Double)m_FTPsInChainForSymmetry!.Count) * 0.5);

			if (m_FTPsInChainForSymmetry.Contains(ftp1)) {

				i = m_FTPsInChainForSymmetry.IndexOf(ftp1);

				if (i < halfCount) {
					GC.KeepAlive(this);
					return m_FTPsInChainForSymmetry[m_FTPsInChainForSymmetry.Count - i - 1];
				}
				else {
					GC.KeepAlive(this);
					return m_FTPsInChainForSymmetry[halfCount - i % halfCount - 1];
				}
			}

			GC.KeepAlive(this);

			return null;
		}



		/// <summary>
		/// Optionally clears the on-the-fly deformations of the symmetry teeth, mirrors the
		/// reference side onto the other side, then adapts the teeth outside the symmetry. Under
		/// front symmetry, a neighbour collision of the partner of the tooth at m_activeNumber
		/// returns false before that last step, after the mirroring has already been applied.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public Boolean ReactSymmetricallyNew(SymmetryType symmetryType, ReferenceSymmetrySide referenceSide, Vec3 symmetryCenter, Vec3 symmetryNormal) {

			if (symmetryType == SymmetryType.NoSymmetry) {
				return true;
			}
			if ((symmetryType == SymmetryType.OverallSymmetry) || (symmetryType == SymmetryType.FrontSymmetry)) {

				if (DentalData.Config.ApplicationSettings.ChainModeWithOnTheFly_ApplyOnMouseUp_Allowed == true) {
					ChainModeWithOnTheFly_ResetDeformationsForAllTeethInSymmetry();
				}

				MirrorFromReferenceSideToOpposite_FTPsWhichActInSymmetry(referenceSide, symmetryCenter, symmetryNormal);

				if (symmetryType == SymmetryType.FrontSymmetry) {

					if (OppositeSymmetryFTPCollidesWithNeighbor(m_activeNumber, referenceSide) == true) {
						return false;
					}
				}

				UpdateConfigurationForTeethWhichAreNotInTheSymmetry();

				return true;
			}

			return false;
		}



		/// <summary>
		/// Finds the cord of refTP through its chain index and lets that cord react to the plane.
		/// It still returns true when the tooth is in no cord, and returns false only when the
		/// control or the tooth is missing or the type is unknown.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public Boolean ReactWithSymmetryPlaneOnFrontCord(ToothPart? refTP, SymmetryControl? symmetryControl) {

			if (symmetryControl == null) {
				return false;
			}

			if (refTP != null && m_JawTPsInChain != null) {

				if (symmetryControl.SymmetryTypeUsed == SymmetryType.NoSymmetry) {
					GC.KeepAlive(this);
					return true;
				}
				else if (symmetryControl.SymmetryTypeUsed == SymmetryType.OverallSymmetry || symmetryControl.SymmetryTypeUsed == SymmetryType.FrontSymmetry) {

					Int32 cordID = GetCordIDForThisFTPID(m_JawTPsInChain.IndexOf(refTP));
					if (cordID >= 0) {

						// checking if we can react
						if (m_TeethCords != null && cordID < m_TeethCords.Count)
							m_TeethCords[cordID].ReactWithSymmetryPlane(refTP, symmetryControl);
					}

					GC.KeepAlive(this);

					return true;
				}
			}

			return false;
		}



		/// <summary>
		/// Mirrors by freeforming, then adapts the teeth outside the symmetry, and finally rescales
		/// and re-contacts the whole chain, in that order; every path returns true.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public Boolean MirrorSides(
			SymmetryType symmetryType,
			ReferenceSymmetrySide referenceSide,
			Vec3 symmetryCenter,
			Vec3 symmetryNormal)
		{
			switch (symmetryType) {
				case SymmetryType.NoSymmetry:
					break;
				case SymmetryType.OverallSymmetry:
				case SymmetryType.FrontSymmetry:

					MirrorByFreeformingAllFTPsInChainForSymmetry(referenceSide, symmetryCenter, symmetryNormal);
					UpdateConfigurationForTeethWhichAreNotInTheSymmetry();
					UpdateWholeConfigurationAfterAppliedSymmetry(ChainTeethScalable);

					return true;
			}

			return true;
		}



		/// <summary>
		/// Finds the tooth's chain index, takes the feature part at the same index and returns the
		/// base part of its partner at Count-1-index in the symmetry list; objects that are not
		/// tooth parts, and teeth outside the symmetry, give null.
		/// </summary>
		public ViewerObject? GetOppositeSymmetricallyActingObject(ViewerObject? vobj) {

			FeatureToothPart? ftp;

			if (vobj == null)
				return null;
			ToothPart? tp = vobj as ToothPart;
			if (tp != null) {

				if (m_JawTPsInChain!.Contains(tp)) {

					Int32 toothNumber = m_JawTPsInChain.IndexOf(tp);

					ftp = m_JawFTPsInChain![toothNumber];

					if (m_FTPsInChainForSymmetry!.Contains(ftp) == false) {
						GC.KeepAlive(this);
						return null;
					}

					Int32 newIndex;
					Int32 oldIndex = m_FTPsInChainForSymmetry.IndexOf(ftp);

					newIndex = m_FTPsInChainForSymmetry.Count - oldIndex - 1;

					ToothPart? tpToReturn = m_FTPsInChainForSymmetry[newIndex].BaseToothPart;

					GC.KeepAlive(this);

					return tpToReturn;
				}
			}

			GC.KeepAlive(this);

			return null;
		}



		/// <summary>
		/// Read left to right, the product cancels the target's current world matrix and its
		/// model-initial matrix, then applies the source's initial matrix, the source's current
		/// world matrix and the reflection. A missing "ToothModelInitialMatrix" counts as identity.
		/// </summary>
		public void MirrorFtpToFtp_UseModelInitialMatrix(FeatureToothPart thisOne, FeatureToothPart toThisOne, Matrix4 reflectionMat)
		{
			if (thisOne != null && toThisOne != null) {

				ToothPart? tp1 = thisOne.BaseToothPart;
				ToothPart? tp2 = toThisOne.BaseToothPart;

				// get the initial matrix
				Matrix4 tp1_InitialLocal = tp1!.GetMeshData_Matrix4("ToothModelInitialMatrix") ?? Matrix4.Identity;
				Matrix4 tp2_InitialLocal = tp2!.GetMeshData_Matrix4("ToothModelInitialMatrix") ?? Matrix4.Identity;

				Matrix4 tp1_CurrentMatrix = tp1.MatrixToWorld;
				Matrix4 tp2_CurrentMatrix = tp2.MatrixToWorld;

				Matrix4 refMat = reflectionMat;
				Matrix4 inverseTp2_InitialLocal = tp2_InitialLocal.Inverse();

				Matrix4 matToApply = tp2_CurrentMatrix.Inverse() * inverseTp2_InitialLocal * tp1_InitialLocal * tp1_CurrentMatrix * refMat;
				toThisOne.TransformFeatureToothPart(matToApply);


				// The source's chain axes are reflected as directions and written to the target's
				// mesh data, so the target's occlusal and mesial axes become mirror images of the
				// source's.
				Vec3 thisOneOcclUnchanged = thisOne.AxisOcclusalInChain;
				Vec3 thisOneMesialUnchanged = thisOne.AxisMesialInChain;

				Vec3 newOcclAxis = reflectionMat.MultDirMatrix(thisOneOcclUnchanged);
				tp2.SetMeshData_Direction("AxisOcclusalInChain", newOcclAxis, true, true);

				Vec3 newMesialAxis = reflectionMat.MultDirMatrix(thisOneMesialUnchanged);
				tp2.SetMeshData_Direction("AxisMesialInChain", newMesialAxis, true, true);


				GC.KeepAlive(this);
			}

			return;
		}



		/// <summary>
		/// True when both middle entries of the symmetry list, the two front partners, are pinned;
		/// with 6 entries these are indices 2 and 3. The list needs at least two entries.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public Boolean IsFrontTeethSelected() {

			Int32 halfCount = (Int32)(((Double)m_FTPsInChainForSymmetry!.Count) * 0.5);

			if (m_FTPsInChainForSymmetry[halfCount].IsFixed && m_FTPsInChainForSymmetry[halfCount - 1].IsFixed) {
				GC.KeepAlive(this);
				return true;
			}
			else
				return false;
		}



		/// <summary>
		/// Compares two teeth in their own model frames: each is moved so that its world matrix
		/// becomes the inverse of its initial matrix, measured, then moved back. Both parts must be
		/// non-null, and their MatrixToWorld is overwritten during the call.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public Boolean AreBoundingBoxesForTeethIdentic(ToothPart? tp1, ToothPart? tp2)
		{
			// get the initial matrix
			Matrix4 tp1_InitialLocal = tp1!.GetMeshData_Matrix4("ToothModelInitialMatrix") ?? Matrix4.Identity;
			Matrix4 tp2_InitialLocal = tp2!.GetMeshData_Matrix4("ToothModelInitialMatrix") ?? Matrix4.Identity;

			Matrix4 tp1_CurrentMatrix = tp1.MatrixToWorld;
			Matrix4 tp2_CurrentMatrix = tp2.MatrixToWorld;

			// MatrixToWorld times its own inverse gives identity; multiplying by the inverse
			// initial matrix then leaves the part in its unplaced model frame.
			Matrix4 matToSet_tp1_World_Inverse = tp1_CurrentMatrix.Inverse();
			tp1.MatrixToWorld = tp1.MatrixToWorld * matToSet_tp1_World_Inverse;

			Matrix4 matToSet_tp2_World_Inverse = tp2_CurrentMatrix.Inverse();
			tp2.MatrixToWorld = tp2.MatrixToWorld * matToSet_tp2_World_Inverse;

			Matrix4 matToSet_tp1_Local_Inverse = tp1_InitialLocal.Inverse();
			tp1.MatrixToWorld = tp1.MatrixToWorld * matToSet_tp1_Local_Inverse;

			Matrix4 matToSet_tp2_Local_Inverse = tp2_InitialLocal.Inverse();
			tp2.MatrixToWorld = tp2.MatrixToWorld * matToSet_tp2_Local_Inverse;


			// Both boxes are built along the z axis and the vector (1,0,0).
			Vec3 yDir = new Vec3(1, 0, 0);
			Vec3 zDir = new Vec3(0, 0, 1);


			OBox3 TPOBox3 = tp1.GetBoundingBoxO_XY(zDir, yDir);
			OBox3 RPOBox3 = tp2.GetBoundingBoxO_XY(zDir, yDir);


			// Only the second output of GetSpan is kept for each part and axis; every call
			// overwrites maxDistToPlane.
			Double maxDistToPlane = 0.0;
			Double mesial1 = 0.0;
			Vec3 m_mesPlPos1 = new Vec3(0, 0, 0);
			Vec3 m_mesPlNormal1 = new Vec3(1, 0, 0);
			TPOBox3.GetSpan(m_mesPlNormal1, out maxDistToPlane, out mesial1, m_mesPlPos1);

			Double mesial2 = 0.0;
			Vec3 m_mesPlPos2 = new Vec3(0, 0, 0);
			Vec3 m_mesPlNormal2 = new Vec3(1, 0, 0);
			RPOBox3.GetSpan(m_mesPlNormal2, out maxDistToPlane, out mesial2, m_mesPlPos2);


			Double occlusal1 = 0.0;
			Vec3 m_occlPlPos1 = new Vec3(0, 0, 0);
			Vec3 m_occlPlNormal1 = new Vec3(0, 0, 1);
			TPOBox3.GetSpan(m_occlPlNormal1, out maxDistToPlane, out occlusal1, m_occlPlPos1);

			Double occlusal2 = 0.0;
			Vec3 m_occlPlPos2 = new Vec3(0, 0, 0);
			Vec3 m_occlPlNormal2 = new Vec3(0, 0, 1);
			RPOBox3.GetSpan(m_occlPlNormal2, out maxDistToPlane, out occlusal2, m_occlPlPos2);


			// Applying the initial matrix and then the saved world matrix reverses the earlier
			// steps, because inverse(initial) times initial is identity, which leaves each part at
			// its original placement.
			Matrix4 matToSet_tp1_Local = tp1_InitialLocal;
			Matrix4 matToSet_tp1_Local_World = tp1.MatrixToWorld * matToSet_tp1_Local;
			tp1.MatrixToWorld = matToSet_tp1_Local_World;

			Matrix4 matToSet_tp2_Local_World = tp2_InitialLocal;
			Matrix4 matToSet_tp2_Local_World2 = tp2.MatrixToWorld * matToSet_tp2_Local_World;
			tp2.MatrixToWorld = matToSet_tp2_Local_World2;

			Matrix4 matToSet_tp1_World_Current = tp1_CurrentMatrix;
			Matrix4 matToSet_tp1_World_Current_World = tp1.MatrixToWorld * matToSet_tp1_World_Current;
			tp1.MatrixToWorld = matToSet_tp1_World_Current_World;

			Matrix4 matToSet_tp2_World_Current = tp2_CurrentMatrix;
			Matrix4 matToSet_tp2_World_Current_World = tp2.MatrixToWorld * matToSet_tp2_World_Current;
			tp2.MatrixToWorld = matToSet_tp2_World_Current_World;


			// Each deviation must lie within the configured tolerance on both sides. For mesial
			// spans of 8.2 and 8.0 with a maximum of 0.3, the deviation of 0.2 passes, and the
			// occlusal spans are then checked the same way.
			Single mesialMax = (Single)Config.ApplicationSettings.ChainModeSymmetryCheckToothMaxMesialDeviation;
			Single mesialDeviation = (Single)mesial1 - (Single)mesial2;

			if (-mesialMax <= mesialDeviation && mesialDeviation <= mesialMax) {

				Single occlusalMax = (Single)Config.ApplicationSettings.ChainModeSymmetryCheckToothMaxOcclusalDeviation;
				Single occlusalDeviation = (Single) occlusal1 - (Single)occlusal2;

				if (-occlusalMax <= occlusalDeviation && occlusalDeviation <= occlusalMax) {
					GC.KeepAlive(this);
					return true;
				}
			}

			return false;
		}



		/// <summary>
		/// Copies the pin state from each reference-side tooth to its partner at Count-i-1 and also
		/// sets the partner's sphere selection. For 6 entries and the Left side, entries 0, 1 and 2
		/// are copied to 5, 4 and 3; for Right the direction reverses. Odd counts, fewer than two
		/// entries and any other side change nothing.
		/// </summary>
		public void EnforceControlPointSelectionSymmetry(ReferenceSymmetrySide referenceSide, SymmetryType symmetryType) {

			if (m_FTPsInChainForSymmetry != null && m_FTPsInChainForSymmetry.Count >= 2) {

				if ((m_FTPsInChainForSymmetry.Count % 2) == 0) {

					Int32 halfCount = (Int32)(((Double)m_FTPsInChainForSymmetry.Count) * 0.5);
					for (Int32 i = 0; i < halfCount; i++) {
						Int32 iLeft;
						Int32 iRight;
						// iLeft always indexes the reference-side tooth that is read, and iRight
						// indexes its partner that is written.
						if (referenceSide == ReferenceSymmetrySide.Left) {
							iLeft = i;
							iRight = m_FTPsInChainForSymmetry.Count - i - 1;
						}
						else if (referenceSide == ReferenceSymmetrySide.Right) {
							iLeft = m_FTPsInChainForSymmetry.Count - i - 1;
							iRight = i;
						}
						else {
							break;
						}

						m_FTPsInChainForSymmetry[iRight].AllFeatureControlSpheresSelected = m_FTPsInChainForSymmetry[iLeft].IsFixed;
						m_FTPsInChainForSymmetry[iRight].IsFixed = m_FTPsInChainForSymmetry[iLeft].IsFixed;
					}
					GC.KeepAlive(this);
				}
				else {
					GC.KeepAlive(this);
					return;
				}
			}
			else {
				GC.KeepAlive(this);
				return;
			}

			return;
		}

		/// <summary>
		/// Outermost partners, the first and last entries; both are null when there are fewer than
		/// two teeth.
		/// </summary>
		public void GetEndTeethForSymmetry(ref FeatureToothPart? endFTP1, ref FeatureToothPart? endFTP2) {

			if (m_FTPsInChainForSymmetry != null && m_FTPsInChainForSymmetry.Count >= 2) {

				endFTP1 = m_FTPsInChainForSymmetry[0];
				endFTP2 = m_FTPsInChainForSymmetry[m_FTPsInChainForSymmetry.Count - 1];
			}
			else {
				endFTP1 = null;
				endFTP2 = null;
			}

			GC.KeepAlive(this);

			return;
		}



		/// <summary>
		/// Defaults to the end pair, then searches from the outer end of the reference half inward
		/// for the first pinned tooth and returns it with its partner, always with the left-half
		/// entry first. For 6 entries, the Right side and only index 4 pinned, index 5 is skipped
		/// and the result is entries 1 and 4.
		/// </summary>
		public void GetPinnedTeethForSymmetry(ReferenceSymmetrySide refSide, ref FeatureToothPart? pinnedFTP1, ref FeatureToothPart? pinnedFTP2) {

			if (m_FTPsInChainForSymmetry != null && m_FTPsInChainForSymmetry.Count >= 2) {

				pinnedFTP1 = m_FTPsInChainForSymmetry[0];
				pinnedFTP2 = m_FTPsInChainForSymmetry[m_FTPsInChainForSymmetry.Count - 1];

				Int32 halfCount = (Int32)(((Double)m_FTPsInChainForSymmetry.Count) * 0.5);

				switch (refSide) {
					case ReferenceSymmetrySide.Left:
					case ReferenceSymmetrySide.Both:

						for (Int32 i = 0; i < halfCount; ++i) {
							if (m_FTPsInChainForSymmetry[i].IsFixed == true) {
								pinnedFTP1 = m_FTPsInChainForSymmetry[i];
								pinnedFTP2 = m_FTPsInChainForSymmetry[m_FTPsInChainForSymmetry.Count - i - 1];
								break;
							}
						}
						break;

					case ReferenceSymmetrySide.Right:

						for (Int32 i = m_FTPsInChainForSymmetry.Count - 1; i >= halfCount; --i) {
							if (m_FTPsInChainForSymmetry[i].IsFixed == true) {
								pinnedFTP1 = m_FTPsInChainForSymmetry[m_FTPsInChainForSymmetry.Count - i - 1];
								pinnedFTP2 = m_FTPsInChainForSymmetry[i];
								break;
							}
						}
						break;
				}
			}
			else {
				pinnedFTP1 = null;
				pinnedFTP2 = null;
			}

			GC.KeepAlive(this);

			return;
		}



		/// <summary>
		/// Middle pair of the list; with 6 entries, indices 2 and 3.
		/// </summary>
		public void GetFrontTeethForSymmetry(ref FeatureToothPart? frontFTP1, ref FeatureToothPart? frontFTP2) {

			if (m_FTPsInChainForSymmetry != null && m_FTPsInChainForSymmetry.Count >= 2) {

				Int32 halfCount = (Int32)(((Double)m_FTPsInChainForSymmetry.Count) * 0.5);
				frontFTP1 = m_FTPsInChainForSymmetry[halfCount - 1];
				frontFTP2 = m_FTPsInChainForSymmetry[halfCount];
			}
			else {
				frontFTP1 = null;
				frontFTP2 = null;
			}

			GC.KeepAlive(this);

			return;
		}




		/// <summary>
		/// Builds the symmetry list from all non-scan teeth. Teeth pair when the last digit of
		/// their tooth numbers matches; virtual teeth pair only with virtual teeth whose
		/// "ChainMode_VirtualToothOnSide" value differs, with a missing value counting as 0. Pairs
		/// (A1,B1), (A2,B2), (A3,B3) become [A1,A2,A3,B3,B2,B1].
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public Boolean FindOverallFTPsForSymmetry(
			[MarshalAs(UnmanagedType.U1)] ref Boolean teethMirrored,
			[MarshalAs(UnmanagedType.U1)] Boolean checkIfTeethAreMirrored)
		{

			if (m_JawFTPsInChain == null) {
				return false;
			}

			List<FeatureToothPart> jawFtpsForSymmetry = new List<FeatureToothPart>();

			for (Int32 i = 0; i < m_JawFTPsInChain.Count; ++i) {
				if (m_JawFTPsInChain[i].BaseToothPart!.PartType != ToothPartType.ToothPartScan) {
					jawFtpsForSymmetry.Add(m_JawFTPsInChain[i]);
				}
			}

			List<FeatureToothPart> jawFTPsSymEnsured = new List<FeatureToothPart>();

			for (Int32 i = 0; i < jawFtpsForSymmetry.Count; ++i) {

				Tooth t1 = jawFtpsForSymmetry[i].BaseToothPart!.Tooth!;

				Int32 ton1 = t1.ToothNumber % 10;

				// The partner search runs from the end of the list, and each tooth joins at most
				// one pair; the break ends only this inner search.
				for (Int32 i2 = jawFtpsForSymmetry.Count - 1; i2 >= 0; --i2) {

					Tooth t2 = jawFtpsForSymmetry[i2].BaseToothPart!.Tooth!;

					Int32 ton2 = t2.ToothNumber % 10;

					// if the tooth numbers are complementary
					if ((Object)t2 != (Object)t1 &&
						 ton2 == ton1 &&
						 !jawFTPsSymEnsured.Contains(jawFtpsForSymmetry[i]) &&
						 !jawFTPsSymEnsured.Contains(jawFtpsForSymmetry[i2])) {


						if (jawFtpsForSymmetry[i].BaseToothPart!.PartType == ToothPartType.VirtualTooth ||
							 jawFtpsForSymmetry[i2].BaseToothPart!.PartType == ToothPartType.VirtualTooth) {

							if (jawFtpsForSymmetry[i].BaseToothPart!.PartType == jawFtpsForSymmetry[i2].BaseToothPart!.PartType) {

								Int32? ton1VTSide = jawFtpsForSymmetry[i].BaseToothPart!.GetMeshData_Int("ChainMode_VirtualToothOnSide");
								Int32 ton1VTSideInt = ton1VTSide ?? 0;
								Int32? ton2VTSide = jawFtpsForSymmetry[i2].BaseToothPart!.GetMeshData_Int("ChainMode_VirtualToothOnSide");
								Int32 ton2VTSideInt = ton2VTSide ?? 0;

								if (ton1VTSideInt != ton2VTSideInt) {
									jawFTPsSymEnsured.Add(jawFtpsForSymmetry[i]);
									jawFTPsSymEnsured.Add(jawFtpsForSymmetry[i2]);
									break;
								}
							}
						}
						else {
							jawFTPsSymEnsured.Add(jawFtpsForSymmetry[i]);
							jawFTPsSymEnsured.Add(jawFtpsForSymmetry[i2]);
							break;
						}
					}
				}
			}


			// Fewer than four paired teeth, or an odd count, fails before the stored list changes.
			if (jawFTPsSymEnsured.Count <= 3 || (jawFTPsSymEnsured.Count % 2) != 0) {
				return false;
			}

			List<FeatureToothPart> jawFTPLeft = new List<FeatureToothPart>();
			List<FeatureToothPart> jawFTPRight = new List<FeatureToothPart>();

			for (Int32 i = 0; i < jawFTPsSymEnsured.Count; i += 2) {
				jawFTPLeft.Add(jawFTPsSymEnsured[i]);
				jawFTPRight.Add(jawFTPsSymEnsured[i + 1]);
			}

			jawFTPRight.Reverse();

			m_FTPsInChainForSymmetry = null;

			m_FTPsInChainForSymmetry = new List<FeatureToothPart>();
			m_FTPsInChainForSymmetry.AddRange(jawFTPLeft);
			m_FTPsInChainForSymmetry.AddRange(jawFTPRight);
			teethMirrored = true;

			// teethMirrored stays true unless a pair in which neither tooth is held for undo
			// differs in bounding box beyond tolerance; the first mismatch ends the check.
			if (checkIfTeethAreMirrored == true) {

				for (Int32 i = 0; i < (m_FTPsInChainForSymmetry.Count / 2); ++i) {

					FeatureToothPart ftp1 = m_FTPsInChainForSymmetry[i];
					FeatureToothPart ftp2 = m_FTPsInChainForSymmetry[m_FTPsInChainForSymmetry.Count - i - 1];

					if (ftp1.KeepPartFixedBecauseUserWentBackInTimeForUndo == false && ftp2.KeepPartFixedBecauseUserWentBackInTimeForUndo == false) {

						ToothPart tp2 = ftp2.BaseToothPart!;
						ToothPart tp1 = ftp1.BaseToothPart!;

						if (!AreBoundingBoxesForTeethIdentic(tp1, tp2)) {
							teethMirrored = false;
							break;
						}
					}
				}
			}

			// The list and teethMirrored are already replaced here, yet overall symmetry is
			// reported only if some paired tooth lies beyond the front range setting; a set made
			// only of front teeth returns false.
			for (Int32 i = 0; i < m_FTPsInChainForSymmetry.Count; ++i) {
				if (m_FTPsInChainForSymmetry[i].BaseToothPart!.Tooth!.ToothNumber % 10 > Config.ApplicationSettings.ChainModeFrontSymmetryUpToToothRange) {
					GC.KeepAlive(this);
					return true;
				}
			}

			return false;
		}



		/// <summary>
		/// Same pairing and layout as FindOverallFTPsForSymmetry, but only teeth whose last
		/// tooth-number digit is at most the front range setting take part, and any set of four or
		/// more paired teeth succeeds. With a range of 3, teeth ending in 1 to 3 are kept.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public Boolean FindFrontFTPsForSymmetry(
			[MarshalAs(UnmanagedType.U1)] ref Boolean teethMirrored,
			[MarshalAs(UnmanagedType.U1)] Boolean checkIfTeethAreMirrored)
		{

			if (m_JawFTPsInChain == null) {
				return false;
			}

			List<FeatureToothPart> jawFtpsUnsorted = new List<FeatureToothPart>();
			for (Int32 i = 0; i < m_JawFTPsInChain.Count; ++i) {
				if (m_JawFTPsInChain[i].BaseToothPart!.PartType != ToothPartType.ToothPartScan) {
					jawFtpsUnsorted.Add(m_JawFTPsInChain[i]);
				}
			}

			List<FeatureToothPart> jawFtpsForSymmetry = new List<FeatureToothPart>();
			for (Int32 i = 0; i < jawFtpsUnsorted.Count; ++i) {
				if (jawFtpsUnsorted[i]!.BaseToothPart!.Tooth!.ToothNumber % 10 <= Config.ApplicationSettings.ChainModeFrontSymmetryUpToToothRange) {
					jawFtpsForSymmetry.Add(jawFtpsUnsorted[i]);
				}
			}

			List<FeatureToothPart> jawFTPsSymEnsured = new List<FeatureToothPart>();

			for (Int32 i = 0; i < jawFtpsForSymmetry.Count; ++i) {

				Tooth t1 = jawFtpsForSymmetry[i].BaseToothPart!.Tooth!;

				Int32 ton1 = t1.ToothNumber % 10;

				for (Int32 i2 = jawFtpsForSymmetry.Count - 1; i2 >= 0; --i2) {

					Tooth t2 = jawFtpsForSymmetry[i2].BaseToothPart!.Tooth!;

					Int32 ton2 = t2.ToothNumber % 10;

					// if the tooth numbers are complementary
					if ((Object)t2 != (Object)t1 &&
						 ton2 == ton1 &&
						 !jawFTPsSymEnsured.Contains(jawFtpsForSymmetry[i]) &&
						 !jawFTPsSymEnsured.Contains(jawFtpsForSymmetry[i2])) {

						if (jawFtpsForSymmetry[i].BaseToothPart!.PartType == ToothPartType.VirtualTooth ||
							 jawFtpsForSymmetry[i2].BaseToothPart!.PartType == ToothPartType.VirtualTooth) {

							if (jawFtpsForSymmetry[i].BaseToothPart!.PartType == jawFtpsForSymmetry[i2].BaseToothPart!.PartType) {

								Int32? ton1VTSide = jawFtpsForSymmetry[i].BaseToothPart!.GetMeshData_Int("ChainMode_VirtualToothOnSide");
								Int32 ton1VTSideInt = ton1VTSide ?? 0;
								Int32? ton2VTSide = jawFtpsForSymmetry[i2].BaseToothPart!.GetMeshData_Int("ChainMode_VirtualToothOnSide");
								Int32 ton2VTSideInt = ton2VTSide ?? 0;

								if (ton1VTSideInt != ton2VTSideInt) {
									jawFTPsSymEnsured.Add(jawFtpsForSymmetry[i]);
									jawFTPsSymEnsured.Add(jawFtpsForSymmetry[i2]);
									break;
								}
							}
						}
						else {
							jawFTPsSymEnsured.Add(jawFtpsForSymmetry[i]);
							jawFTPsSymEnsured.Add(jawFtpsForSymmetry[i2]);
							break;
						}
					}
				}
			}


			if (jawFTPsSymEnsured.Count <= 3 || (jawFTPsSymEnsured.Count % 2) != 0) {
				return false;
			}

			List<FeatureToothPart> jawFTPLeft = new List<FeatureToothPart>();
			List<FeatureToothPart> jawFTPRight = new List<FeatureToothPart>();

			for (Int32 i = 0; i < jawFTPsSymEnsured.Count; i += 2) {
				jawFTPLeft.Add(jawFTPsSymEnsured[i]);
				jawFTPRight.Add(jawFTPsSymEnsured[i + 1]);
			}

			jawFTPRight.Reverse();

			m_FTPsInChainForSymmetry = null;

			m_FTPsInChainForSymmetry = new List<FeatureToothPart>();
			m_FTPsInChainForSymmetry.AddRange(jawFTPLeft);
			m_FTPsInChainForSymmetry.AddRange(jawFTPRight);
			teethMirrored = true;

			if (checkIfTeethAreMirrored == true) {

				for (Int32 i = 0; i < (m_FTPsInChainForSymmetry.Count / 2); ++i) {

					FeatureToothPart ftp1 = m_FTPsInChainForSymmetry[i];
					FeatureToothPart ftp2 = m_FTPsInChainForSymmetry[m_FTPsInChainForSymmetry.Count - i - 1];

					if (ftp1.KeepPartFixedBecauseUserWentBackInTimeForUndo == false && ftp2.KeepPartFixedBecauseUserWentBackInTimeForUndo == false) {

						ToothPart tp2 = ftp2.BaseToothPart!;
						ToothPart tp1 = ftp1.BaseToothPart!;

						if (!AreBoundingBoxesForTeethIdentic(tp1, tp2)) {
							teethMirrored = false;
							break;
						}
					}
				}
			}

			GC.KeepAlive(this);

			return true;
		}



		/// <summary>
		/// Compares cord IDs; two teeth that are in no cord both get -1 and so count as being in
		/// the same cord.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public Boolean FTPsInSameCord(FeatureToothPart refFTP1, FeatureToothPart refFTP2)
		{
			if (GetCordIDForThisFTPID(m_JawFTPsInChain!.IndexOf(refFTP1)) == GetCordIDForThisFTPID(m_JawFTPsInChain!.IndexOf(refFTP2))) {
				GC.KeepAlive(this);
				return true;
			}
			else
				return false;
		}



		/// <summary>
		/// Maps the tooth to its chain index and cord, then asks that cord whether the matching
		/// feature part is in its front block; teeth outside any cord give false.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public Boolean BelongsToFrontCord(ToothPart? refTP)
		{
			if (refTP != null) {

				if (m_JawTPsInChain != null) {

					if (m_JawTPsInChain.Contains(refTP)) {

						Int32 cordID = GetCordIDForThisFTPID(m_JawTPsInChain.IndexOf(refTP));
						if (cordID != -1) {
							TeethCord tc = m_TeethCords![cordID];
							FeatureToothPart ftpInCord = m_JawFTPsInChain![m_JawTPsInChain.IndexOf(refTP)];
							Boolean isInFrontBlock = tc.BelongsToFrontBlock(ftpInCord);

							GC.KeepAlive(this);
							return isInFrontBlock;
						}

						GC.KeepAlive(this);
						return false;
					}
				}
			}

			return false;
		}



		[return: MarshalAs(UnmanagedType.U1)]
		public Boolean FTPIsActingInSymmetry(FeatureToothPart? refFTP)
		{
			if (refFTP == null) {
				return false;
			}

			if (m_FTPsInChainForSymmetry == null) {
				return false;
			}

			if (m_FTPsInChainForSymmetry.Contains(refFTP)) {
				GC.KeepAlive(this);
				return true;
			}
			else
				return false;
		}



		/// <summary>
		/// Uses the same even-count and side rules as EnforceControlPointSelectionSymmetry; for
		/// each pair, MirrorCopyFtpToFtp receives the reference-side entry first and its partner
		/// second. Returns false when the list is missing, too short or of odd length.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public Boolean MirrorCopyFTPs(
			SymmetryType symmetryType,
			ReferenceSymmetrySide referenceSide,
			Vec3 symmetryCenter,
			Vec3 symmetryNormal)
		{
			if (m_FTPsInChainForSymmetry != null && m_FTPsInChainForSymmetry.Count >= 2 && (m_FTPsInChainForSymmetry.Count % 2) == 0) {

				Int32 halfCount = m_FTPsInChainForSymmetry.Count / 2;

				for (Int32 i = 0; i < halfCount; i++) {
					Int32 iLeft;
					Int32 iRight;
					if (referenceSide == ReferenceSymmetrySide.Left) {
						iLeft = i;
						iRight = m_FTPsInChainForSymmetry.Count - i - 1;
					}
					else if (referenceSide == ReferenceSymmetrySide.Right) {
						iLeft = m_FTPsInChainForSymmetry.Count - i - 1;
						iRight = i;
					}
					else {
						break;
					}

					if (iLeft < m_FTPsInChainForSymmetry.Count && iRight < m_FTPsInChainForSymmetry.Count) {
						FeatureToothPart ftpLeft = m_FTPsInChainForSymmetry[iRight];
						FeatureToothPart ftpRight = m_FTPsInChainForSymmetry[iLeft];
						MirrorCopyFtpToFtp(ftpRight, ftpLeft, symmetryCenter, symmetryNormal);
					}
				}

				GC.KeepAlive(this);

				return true;
			}

			GC.KeepAlive(this);

			return false;
		}



		/// <summary>
		/// Lets only the symmetry teeth move: every other chain tooth and both ends of the symmetry
		/// list are pinned for the duration. Scalable cords then scale each mixed block and correct
		/// tilt, and contact is restored when required. All original pin states come back from the
		/// saved list, which covers the ends too because they are chain teeth. Expects a non-empty
		/// symmetry list.
		/// </summary>
		public void UpdateConfigurationForTeethWhichAreInTheSymmetry() {

			if ((m_ChainValid == true) && (m_TeethCords != null)) {

				Boolean wasValid = m_ChainValid;
				// m_ChainValid is false while the temporary pins are set and regains its saved
				// value at the end.
				m_ChainValid = false;

				List<Boolean> oldFTPFixedState = new List<Boolean>();

				foreach (FeatureToothPart jawFtp in m_JawFTPsInChain!) {
					oldFTPFixedState.Add(jawFtp.IsFixed);

					if (!m_FTPsInChainForSymmetry!.Contains(jawFtp)) {
						jawFtp.IsFixed = true;
					}
				}

				Boolean wasFirstFTPFixed = m_FTPsInChainForSymmetry![0].IsFixed;
				m_FTPsInChainForSymmetry[0].IsFixed = true;
				Boolean wasLastFTPFixed = m_FTPsInChainForSymmetry[m_FTPsInChainForSymmetry.Count - 1].IsFixed;
				m_FTPsInChainForSymmetry[m_FTPsInChainForSymmetry.Count - 1].IsFixed = true;


				if (m_ChainTeethScalable) {

					foreach (TeethCord cord in m_TeethCords) {

						List<List<Int32>> mergeBlocksInThisCord = cord.GetBlocksOfMixedTeethInCord();

						for (Int32 i = 0; i < mergeBlocksInThisCord.Count; ++i) {
							cord.ApplyScalingBeforeContact(mergeBlocksInThisCord[i], false, true);
						}

						cord.CorrectTilt(cord.IDsOfFTPsInCord, false, false, false);
					}
				}


				if (m_KeepChainTeethInContact) {
					foreach (TeethCord tc in m_TeethCords) {
						tc.BringTeethInCordInContact(true, m_ChainTeethScalable);
					}
				}

				for (Int32 i = 0; i < m_JawFTPsInChain.Count; ++i) {
					m_JawFTPsInChain[i].IsFixed = oldFTPFixedState[i];
				}

				m_ChainValid = wasValid;
			}

			return;
		}



		/// <summary>
		/// The reverse case: all symmetry teeth are pinned so that only the others move, and only
		/// cords that report mixed blocks are processed. When every chain tooth is in the symmetry
		/// there is nothing to adapt, and the method returns early.
		/// </summary>
		public void UpdateConfigurationForTeethWhichAreNotInTheSymmetry() {

			if ((m_ChainValid == true) && (m_JawFTPsInChain != null)) {

				if (m_FTPsInChainForSymmetry == null) {
					return;
				}

				if (m_JawFTPsInChain.Count == m_FTPsInChainForSymmetry.Count) {

					GC.KeepAlive(this);

					return;
				}

				Boolean wasValid = m_ChainValid;
				m_ChainValid = false;

				List<Boolean> oldFTPFixedState = new List<Boolean>();

				if ((m_FTPsInChainForSymmetry != null)) {

					foreach (FeatureToothPart ftp in m_FTPsInChainForSymmetry) {
						oldFTPFixedState.Add(ftp.IsFixed);
						ftp.IsFixed = true;
					}

					if ((m_TeethCords != null)) {

						foreach (TeethCord tc in m_TeethCords) {

							List<List<Int32>> mergeBlocksInThisCord = tc.GetBlocksOfMixedTeethInCord();

							if (mergeBlocksInThisCord.Count != 0) {
								if (m_ChainTeethScalable) {
									for (Int32 i = 0; i < mergeBlocksInThisCord.Count; ++i) {
										tc.ApplyScalingBeforeContact(mergeBlocksInThisCord[i], false, true);
									}
								}
								// Here contact comes before tilt correction and is applied
								// whatever m_KeepChainTeethInContact holds.
								tc.BringTeethInCordInContact(true, m_ChainTeethScalable);
								tc.CorrectTilt(tc.IDsOfFTPsInCord, false, false, false);
							}
						}

					} // if ((m_TeethCords != null))

					for (Int32 i = 0; i < m_FTPsInChainForSymmetry.Count; ++i) {
						m_FTPsInChainForSymmetry[i].IsFixed = oldFTPFixedState[i];
					}

					m_ChainValid = wasValid;

				} // if ((m_FTPsInChainForSymmetry != null))


			} // if ((m_ChainValid == true) && (m_JawFTPsInChain != null))


			return;
		}



		/// <summary>
		/// After mirroring, scalable cords scale each mixed block and correct tilt. If contact must
		/// be kept, the two outer symmetry teeth are pinned during the contact pass and their pin
		/// states are restored after it.
		/// </summary>
		public void UpdateWholeConfigurationAfterAppliedSymmetry([MarshalAs(UnmanagedType.U1)] Boolean scaleBeforeContact)
		{
			if (m_ChainValid == true) {

				if (m_TeethCords != null) {

					if (m_ChainTeethScalable) {

						foreach (TeethCord tc in m_TeethCords) {

							List<List<Int32>> mergeBlocksInThisCord = tc.GetBlocksOfMixedTeethInCord();

							for (Int32 i = 0; i < mergeBlocksInThisCord.Count; ++i) {
								tc.ApplyScalingBeforeContact(mergeBlocksInThisCord[i], false, true);
							}

							tc.CorrectTilt(tc.IDsOfFTPsInCord, false, false, false);
						}
					}

					if (m_KeepChainTeethInContact) {

						Boolean wasValid = m_ChainValid;
						m_ChainValid = false;

						// preserve the fist and last id for back correction
						Boolean firstWasFixed = m_FTPsInChainForSymmetry![0].IsFixed;
						m_FTPsInChainForSymmetry[0].IsFixed = true;
						Boolean lastWasFixed = m_FTPsInChainForSymmetry[m_FTPsInChainForSymmetry.Count - 1].IsFixed;
						m_FTPsInChainForSymmetry[m_FTPsInChainForSymmetry.Count - 1].IsFixed = true;

						foreach (TeethCord tc in m_TeethCords) {
							tc.BringTeethInCordInContact(true, m_ChainTeethScalable);
						}

						m_FTPsInChainForSymmetry[0].IsFixed = firstWasFixed;
						m_FTPsInChainForSymmetry[m_FTPsInChainForSymmetry.Count - 1].IsFixed = lastWasFixed;

						m_ChainValid = wasValid;
					}
				}
			}

			return;
		}

		/// <summary>
		/// Resolves the tooth to its chain index and cord and lets that cord decide and supply the
		/// scaling center; teeth outside the chain or outside any cord give false and leave
		/// newScalingCenter untouched.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public Boolean IsBBScalingPossibleAndGetCenter(ToothPart? tp, ref Vec3 newScalingCenter) {

			if ((m_JawTPsInChain != null) && (m_TeethCords != null)) {
				if (!m_JawTPsInChain.Contains(tp!)) {
					GC.KeepAlive(this);
					return false;
				}

				Int32 ftpIndexInChain = m_JawTPsInChain.IndexOf(tp!);

				Int32 cordID = GetCordIDForThisFTPID(ftpIndexInChain);

				if (cordID == -1) {
					return false;
				}

				TeethCord theCord = m_TeethCords[cordID];
				FeatureToothPart ftpInChain = m_JawFTPsInChain![ftpIndexInChain];
				Boolean bbScalingIsPossible = theCord.IsBBScalingPossibleAndGetCenter(ftpInChain, ref newScalingCenter);

				GC.KeepAlive(this);

				return bbScalingIsPossible;
			}

			return false;
		}

		/// <summary>
		/// Shift with Ctrl pins or unpins all teeth; Shift alone copies the pin state of the last
		/// clicked tooth over the range between it and this tooth. Changed pins are stored in mesh
		/// data and the cords are regenerated, using the pinned-bow path when the bow is pinned.
		/// </summary>
		public virtual void DealWithThisControlSelection(
			[MarshalAs(UnmanagedType.U1)] Boolean shiftPressed,
			[MarshalAs(UnmanagedType.U1)] Boolean controlPressed,
			FeatureToothPart ftpToWorkOn,
			[MarshalAs(UnmanagedType.U1)] Boolean isSelected)
		{
			if (m_JawFTPsInChain == null)
				return;
			if (m_JawTPsInChain == null)
				return;

			if (shiftPressed) {

				if (controlPressed) {

					// selectionSwitch starts as the opposite of isSelected and flips back to
					// isSelected if any tooth already has that opposite state. With isSelected
					// true, any unpinned tooth means all teeth get pinned; otherwise all get
					// unpinned. The loop bound is the tooth-part count, so both lists must have
					// the same length.
					Boolean selectionSwitch;

					// if some already have value selected, we select all of them
					// if all are not selected, we select all
					selectionSwitch = (!isSelected) ? true : false;

					for (Int32 i = 0; i < m_JawTPsInChain.Count; ++i) {
						if (m_JawFTPsInChain[i].IsFixed == selectionSwitch) {
							selectionSwitch = isSelected;
							break;
						}
					}

					Boolean wasActive = m_ChainActive;
					m_ChainActive = false;

					for (Int32 i = 0; i < m_JawFTPsInChain.Count; i++) {
						m_JawFTPsInChain[i].AllFeatureControlSpheresSelected = selectionSwitch;
						m_JawFTPsInChain[i].IsFixed = selectionSwitch;

						m_JawFTPsInChain[i].StoreIsFixedInMetaData(selectionSwitch);
					}

					m_ChainActive = wasActive;

					if (m_ToothBowPinned)
						UpdateCordsCountUsingPinnedBow();
					else
						UpdateCordsCount();

					// This early return leaves m_LastActuatedFTP unchanged.
					return;
				}
				else {

					// A missing anchor, or a tooth outside the chain, gives -1 and skips the
					// range; the indices are swapped so the loop runs from low to high.
					Int32 indexOfFtp1 = m_JawFTPsInChain.IndexOf(m_LastActuatedFTP!);
					Int32 indexOfFtp2 = m_JawFTPsInChain.IndexOf(ftpToWorkOn);

					if (indexOfFtp1 >= 0 && indexOfFtp2 >= 0) {

						if (indexOfFtp1 > indexOfFtp2) {
							Int32 temp = indexOfFtp1;
							indexOfFtp1 = indexOfFtp2;
							indexOfFtp2 = temp;
						}

						Boolean wasActive = m_ChainActive;
						m_ChainActive = false;

						Boolean newState = m_LastActuatedFTP!.IsFixed;

						for (Int32 i = indexOfFtp1; i <= indexOfFtp2; ++i) {
							m_JawFTPsInChain[i].AllFeatureControlSpheresSelected = newState;
							m_JawFTPsInChain[i].IsFixed = newState;

							m_JawFTPsInChain[i].StoreIsFixedInMetaData(newState);
						}

						if (m_IsReactingSymmetrically) {

							// Odd quadrants count as the left reference side and even quadrants as
							// the right, and the pins are then mirrored onto the other side.
							ReferenceSymmetrySide refSide = ReferenceSymmetrySide.Left;

							if (m_LastActuatedFTP!.BaseToothPart!.Tooth!.Quadrant % 2 != 0) {
								refSide = ReferenceSymmetrySide.Left;
							}
							else {
								refSide = ReferenceSymmetrySide.Right;
							}

							EnforceControlPointSelectionSymmetry(refSide, m_symmetryType);
						}

						m_ChainActive = wasActive;

						if (m_ToothBowPinned)
							UpdateCordsCountUsingPinnedBow();
						else
							UpdateCordsCount();
					}
				}
			}

			// Every click except Shift with Ctrl becomes the anchor for the next range.
			m_LastActuatedFTP = ftpToWorkOn;

			return;
		}




		/// <summary>
		/// Toggles the pin of one tooth through MarkAsPinned, mirrors the pins when reacting
		/// symmetrically, and regenerates the cords. Does nothing unless the tooth is in the chain
		/// and both lists have the same length.
		/// </summary>
		virtual public void PinThisTooth(ToothPart tp) {

			if ((m_JawTPsInChain != null) && m_JawTPsInChain.Contains(tp) && (m_JawFTPsInChain !=  null)) {

				Int32 ftpCount = m_JawFTPsInChain.Count;

				if (m_JawTPsInChain.Count == ftpCount) {

					Int32 toothNumber = m_JawTPsInChain.IndexOf(tp);

					// 1 means the tooth is currently free and is to be pinned.
					Int32 setFTPFixed = m_JawFTPsInChain[toothNumber].IsFixed ? 0 : 1;

					Boolean wasActive = m_ChainActive;
					m_ChainActive = false;

					m_JawFTPsInChain[toothNumber].MarkAsPinned(setFTPFixed != 0);

					if (m_IsReactingSymmetrically) {
						ReferenceSymmetrySide refSide = ReferenceSymmetrySide.Left;

						if (m_JawFTPsInChain![toothNumber].BaseToothPart!.Tooth!.Quadrant % 2 != 0) {
							refSide = ReferenceSymmetrySide.Left;
						}
						else {
							refSide = ReferenceSymmetrySide.Right;
						}

						EnforceControlPointSelectionSymmetry(refSide, m_symmetryType);

						// Under front symmetry, the symmetry control is also asked to pin its
						// front-symmetry end teeth.
						if (m_SymmetryControl != null && m_SymmetryControl.SymmetryTypeUsed == SymmetryType.FrontSymmetry) {
							m_SymmetryControl.PinFrontSymmetryEndTPs();
						}
					}

					m_ChainActive = wasActive;

					if (m_ToothBowPinned)
						UpdateCordsCountUsingPinnedBow();
					else
						UpdateCordsCount();
				}
			}
			else
				GC.KeepAlive(this);

			return;
		}



		virtual public void PinOrUnpinAllUFOs(ToothPart? tp) {

			return;
		}



		/// <summary>
		/// Looks for the first chain tooth whose number equals the given tooth's antagonist number,
		/// with the same part type and a pin state different from withState, and toggles it with
		/// PinThisTooth, which leaves it at withState. At most one tooth changes.
		/// </summary>
		public void PinToothAntagonistTo(FeatureToothPart? ftp, [MarshalAs(UnmanagedType.U1)] Boolean withState) {

			if (ftp != null && ftp.BaseToothPart != null && ftp.BaseToothPart.Tooth != null) {

				if (m_JawFTPsInChain != null) {

					Int32 antagoniststoothNum = ftp.BaseToothPart.Tooth.ToothNumberInAntagonistJaw;

					for (Int32 i = 0; i < m_JawFTPsInChain.Count; ++i) {
						FeatureToothPart tempFTP = m_JawFTPsInChain[i];
						ToothPart tempTP = tempFTP.BaseToothPart!;

						if (tempFTP != null && tempTP != null &&
							 tempTP.Tooth!.ToothNumber == antagoniststoothNum &&
							 tempTP.PartType == ftp.BaseToothPart.PartType &&
							 tempFTP.IsFixed != withState) {

							PinThisTooth(tempTP);
							GC.KeepAlive(this);
							return;
						}
					}
				}
			}
			else
				GC.KeepAlive(this);

			return;
		}


		/// <summary>
		/// Applies default pins for each chain mode unless the user overrode them: a stored
		/// "ChainDentureUserChangedPinning" that is nonzero pins, 0 frees, and a missing value
		/// (read as -1) keeps the default. In the two separate-chain modes, teeth ending in 4
		/// default to free and teeth ending in 3 to pinned; in block mode, teeth ending in 3
		/// default to free.
		/// </summary>
		public void SetToothPinningAccordingToChainModeType(TeethChainModeType jawChainModeType) {

			if (m_JawFTPsInChain != null) {

				Boolean wasActive = m_ChainActive;
				m_ChainActive = false;

				if (jawChainModeType == TeethChainModeType.FullDenturePosteriorsSynchronInSeparateChains ||
					 jawChainModeType == TeethChainModeType.FullDenturePosteriorsInSeparateChains) {

					for (Int32 i = 0; i < m_JawFTPsInChain.Count; ++i) {

						FeatureToothPart jawFTP = m_JawFTPsInChain[i];

						if (jawFTP.BaseToothPart!.Tooth!.ToothNumber % 10 == 4) {

							Int32 userChangedPinning = jawFTP.BaseToothPart.GetMeshData_Int("ChainDentureUserChangedPinning") ?? -1;

							if (userChangedPinning == -1) {

								if (jawFTP.IsFixed) {
									jawFTP.AllFeatureControlSpheresSelected = false;
									jawFTP.IsFixed = false;
								}
							}
							else {
								Boolean releaseByUserDecision = userChangedPinning != 0;

								jawFTP.AllFeatureControlSpheresSelected = releaseByUserDecision;
								jawFTP.IsFixed = releaseByUserDecision;
							}
						}

						if (jawFTP.BaseToothPart.Tooth.ToothNumber % 10 == 3) {

							Int32 userChangedPinning = jawFTP.BaseToothPart.GetMeshData_Int("ChainDentureUserChangedPinning") ?? -1;

							if (userChangedPinning == -1) {

								if (jawFTP.IsFixed == false) {
									jawFTP.AllFeatureControlSpheresSelected = true;
									jawFTP.IsFixed = true;
								}
							}
							else {
								Boolean releaseByUserDecision = userChangedPinning != 0;

								jawFTP.AllFeatureControlSpheresSelected = releaseByUserDecision;
								jawFTP.IsFixed = releaseByUserDecision;
							}
						}

						// Virtual teeth take their override from the reference part in m_UFOrefTP
						// under the "ForUfo" key and default to pinned only when the chain is
						// scalable; without a reference part, this step changes nothing.
						if (jawFTP.BaseToothPart.PartType == ToothPartType.VirtualTooth) {
							ToothPart? refTP = jawFTP.m_UFOrefTP;

							if (refTP != null) {
								Int32 userChangedPinning = refTP.GetMeshData_Int("ChainDentureUserChangedPinningForUfo") ?? -1;

								if (userChangedPinning == -1) {

									if (m_ChainTeethScalable) {
										jawFTP.AllFeatureControlSpheresSelected = true;
										jawFTP.IsFixed = true;
									}
									else {
										jawFTP.AllFeatureControlSpheresSelected = false;
										jawFTP.IsFixed = false;
									}
								}
								else {
									Boolean releaseByUserDecision = userChangedPinning != 0;

									jawFTP.AllFeatureControlSpheresSelected = releaseByUserDecision;
									jawFTP.IsFixed = releaseByUserDecision;
								}
							}
						}
					}
				}

				if (jawChainModeType == TeethChainModeType.FullDenturePosteriorsInABlock) {

					for (Int32 i = 0; i < m_JawFTPsInChain.Count; ++i) {

						FeatureToothPart jawFTP = m_JawFTPsInChain[i];

						if (jawFTP.BaseToothPart!.Tooth!.ToothNumber % 10 == 3) {

							Int32 userChangedPinning = jawFTP.BaseToothPart.GetMeshData_Int("ChainDentureUserChangedPinning") ?? -1;

							if (userChangedPinning == -1) {
								jawFTP.AllFeatureControlSpheresSelected = false;
								jawFTP.IsFixed = false;
							}
							else {
								Boolean releaseByUserDecision = userChangedPinning != 0;

								jawFTP.AllFeatureControlSpheresSelected = releaseByUserDecision;
								jawFTP.IsFixed = releaseByUserDecision;
							}
						}
					}
				}

				m_ChainActive = wasActive;

				// The cords are regenerated through UpdateCordsCount even when the bow is pinned.
				UpdateCordsCount();
			}

			return;
		}



		/// <summary>
		/// The flag is stored before activation or deactivation runs, because both pass
		/// m_ToothBowPinned on to the cords.
		/// </summary>
		public Boolean ToothBowPinned {
			get {
				return m_ToothBowPinned;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set {

				m_ToothBowPinned = value;

				if (value)
					ActivatePinnedBowMode();
				else
					DeactivatePinnedBowMode();
			}
		}



		/// <summary>
		/// Disposes any existing bows and creates one for each cord of the pinned-bow cache, on the
		/// viewer of the first tooth. On a missing or empty cache, an empty chain or no viewer, it
		/// returns false and leaves an empty list; otherwise it returns true when every bow was
		/// created. The bows have no shape until UpdateReferencePinnedBowsUsingCurrentConfiguration
		/// runs.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public Boolean InitReferencePinnedBowsUsingCurrentConfiguration() {

			if (m_ControlPinnedBows != null) {

				foreach (ControlPinnedBow cpb in m_ControlPinnedBows) {
					cpb?.Dispose();
				}

				m_ControlPinnedBows.Clear();
				m_ControlPinnedBows = null;
			}

			m_ControlPinnedBows = new List<ControlPinnedBow>();

			if (m_CachedIDsInCordsForPinnedBow == null) {
				GC.KeepAlive(this);
				return false;
			}

			if (m_CachedIDsInCordsForPinnedBow.Count == 0) {
				GC.KeepAlive(this);
				return false;
			}

			if (m_JawTPsInChain == null) {
				GC.KeepAlive(this);
				return false;
			}

			if (m_JawTPsInChain.Count == 0) {
				GC.KeepAlive(this);
				return false;
			}

			if (m_JawTPsInChain[0].Viewer == null) {
				GC.KeepAlive(this);
				return false;
			}

			for (Int32 i = 0; i < CordCountIn(m_CachedIDsInCordsForPinnedBow); ++i) {

				ControlPinnedBow cpb = new ControlPinnedBow(m_JawTPsInChain[0].Viewer!);
				if (cpb != null) {
					m_ControlPinnedBows.Add(cpb);
				}
			}

			if (m_ControlPinnedBows.Count == CordCountIn(m_CachedIDsInCordsForPinnedBow)) {
				return true;
			}

			return false;
		}



		/// <summary>
		/// Fits each bow to the teeth of its cord, with initial visibility from
		/// PinnedBowShouldVisibleAtInit, and refreshes its tube bounds. Runs only when the bow
		/// count equals the cord count; a failing bow returns false at once, leaving the earlier
		/// bows already updated.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public Boolean UpdateReferencePinnedBowsUsingCurrentConfiguration()
		{
			if (m_ControlPinnedBows != null) {

				if (m_ControlPinnedBows.Count == CordCountIn(m_CachedIDsInCordsForPinnedBow!)) {

					if (m_CachedIDsInCordsForPinnedBow != null && m_CachedIDsInCordsForPinnedBow.Count != 0) {

						for (Int32 i = 0; i < CordCountIn(m_CachedIDsInCordsForPinnedBow); ++i) {
							List<FeatureToothPart> ftps = GetFTPsForThisCordIDIn(i, m_CachedIDsInCordsForPinnedBow);
							Boolean pinnedBowShouldVisible = ControlPinnedBow.PinnedBowShouldVisibleAtInit(ftps);

							if (m_ControlPinnedBows[i].UpdateControlPinnedBowFor(ftps, pinnedBowShouldVisible, true)) {
								m_ControlPinnedBows[i].UpdateTubeBounds();
							}
							else {
								return false;
							}
						}

						GC.KeepAlive(this);

						return true;
					}
					else {
						GC.KeepAlive(this);
						return false;
					}
				}
			}

			return false;
		}



		/// <summary>
		/// Each cord brings its teeth into contact along its pinned bow.
		/// </summary>
		virtual public void BringAllTeethInContactOnPinnedBow() {

			if (m_ChainValid == true) {

				if (m_TeethCords != null) {

					foreach (TeethCord tc in m_TeethCords) {
						tc.BringTeethInCordInContactOnPinnedBow(true, m_ChainTeethScalable);
					}

					GC.KeepAlive(this);
				}
			}

			return;
		}



		/// <summary>
		/// Disposes the bows and drops the list, unlike DeactivatePinnedBowMode, which only clears
		/// their shape.
		/// </summary>
		public void RemovePinnedToothBow() {

			if (m_ControlPinnedBows != null) {
				foreach (ControlPinnedBow cpb in m_ControlPinnedBows) {
					cpb?.Dispose();
				}

				m_ControlPinnedBows.Clear();
				m_ControlPinnedBows = null;
			}

			return;
		}



		/// <summary>
		/// Regenerated cords must be bound to the bows again before UpdateChain recomputes the
		/// layout.
		/// </summary>
		public void UpdateCordsCountUsingPinnedBow() {

			GenerateCordsInChain();

			if (m_ToothBowPinned == true) {
				InitCordsToWorkOnPinnedBows();
			}

			UpdateChain();

			return;
		}



		public void UpdatePinnedBowTubeBounds() {

			if (m_ControlPinnedBows != null && m_ControlPinnedBows.Count != 0) {

				foreach (ControlPinnedBow controlPinnedBow in m_ControlPinnedBows) {
					controlPinnedBow.UpdateTubeBounds();
				}

				GC.KeepAlive(this);
			}
			else
				GC.KeepAlive(this);

			return;
		}



		/// <summary>
		/// Returns false as soon as one tooth's size is out of range; a chain without teeth counts
		/// as in range.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public Boolean ConfigurationIsInScalingLimits() {

			if (m_JawFTPsInChain == null)
				return true;

			for (Int32 i = 0; i < m_JawFTPsInChain.Count; i++) {

				if (!m_JawFTPsInChain[i].ToothSizeInRange()) {
					return false;
				}
			}

			GC.KeepAlive(this);

			return true;
		}



		/// <summary>
		/// Without a pinned bow, or without any bows, everything counts as within limits; otherwise
		/// the tube of every bow must be in bounds.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public Boolean PinnendConfigurationIsInLimits() {

			if (m_ToothBowPinned == false)
				return true;

			if (m_ControlPinnedBows != null && m_ControlPinnedBows.Count != 0) {

				foreach (ControlPinnedBow cpb in m_ControlPinnedBows) {

					if (cpb.TubeInBounds() == false) {
						GC.KeepAlive(this);
						return false;
					}
				}
			}
			else
				GC.KeepAlive(this);

			return true;
		}



		/// <summary>
		/// Searches the cord of refFTP: if it holds any pinned tooth that is not virtual, the
		/// answer is null; otherwise it is the first virtual tooth other than refFTP. A tooth
		/// outside every cord yields cord -1, an empty list and null.
		/// </summary>
		public FeatureToothPart? GetOppositeVirtualToothStartingAt(FeatureToothPart ?refFTP) {

			FeatureToothPart? ftp = null;

			if (refFTP != null) {

				if (m_JawFTPsInChain != null) {

					List<FeatureToothPart>? ftpsForCord = GetFTPsForThisCordID(GetCordIDForThisFTPID(m_JawFTPsInChain.IndexOf(refFTP)));

					if (ftpsForCord == null) {
						GC.KeepAlive(this);
						return ftp;
					}

					foreach (FeatureToothPart otherFTP in ftpsForCord) {

						if (otherFTP.IsFixed == true && otherFTP.BaseToothPart!.PartType != ToothPartType.VirtualTooth) {
							GC.KeepAlive(this);
							return ftp;
						}
					}

					foreach (FeatureToothPart otherFTP in ftpsForCord) {

						if (otherFTP.BaseToothPart!.PartType == ToothPartType.VirtualTooth && (Object)otherFTP != (Object)refFTP) {
							GC.KeepAlive(this);
							return otherFTP;
						}
					}

					return ftp;
				}
			}

			return ftp;
		}



		/// <summary>
		/// Raises the opacity of the hovered virtual tooth and its counterpart and, when the
		/// setting allows, shows both as selected; nothing happens without a counterpart.
		/// </summary>
		public void Chain_ReactToMouseMoveOverVirtualTooth(ToothPart tp) {

			if (tp != null) {

				if (m_JawTPsInChain != null && m_JawFTPsInChain != null) {

					if (!m_JawTPsInChain.Contains(tp)) {
						GC.KeepAlive(this);
						return;
					}

					Int32 ftpCount = m_JawFTPsInChain.Count;

					if (m_JawTPsInChain.Count != ftpCount) {
						GC.KeepAlive(this);
						return;
					}

					FeatureToothPart currentVtFTP = m_JawFTPsInChain[m_JawTPsInChain.IndexOf(tp)];

					if (currentVtFTP == null) {
						GC.KeepAlive(this);
						return;
					}

					FeatureToothPart? otherVtFTP = GetOppositeVirtualToothStartingAt(currentVtFTP);

					if (otherVtFTP != null) {

						currentVtFTP.BaseToothPart!.Opacity = Config.ApplicationSettings.ChainModePlacementDiscOpacityMax;
						otherVtFTP.BaseToothPart!.Opacity = Config.ApplicationSettings.ChainModePlacementDiscOpacityMax;

						if (Config.ApplicationSettings.ChainModePinVirtualToothAtMouseOver) {
							currentVtFTP.AllFeatureControlSpheresSelected = true;
							otherVtFTP.AllFeatureControlSpheresSelected = true;
						}

						GC.KeepAlive(this);
					}
				}
			}

			return;
		}



		/// <summary>
		/// Lowers both opacities and, when the hover setting is on, resets each tooth's selection
		/// display to its stored lock flag, with a missing flag counting as unpinned.
		/// </summary>
		public void Chain_ReactToMouseLeaveVirtualTooth(ToothPart tp) {

			if (tp != null) {

				if (m_JawTPsInChain != null && m_JawFTPsInChain != null) {

					if (!m_JawTPsInChain.Contains(tp)) {
						GC.KeepAlive(this);
						return;
					}

					Int32 ftpCount = m_JawFTPsInChain.Count;

					if (m_JawTPsInChain.Count != ftpCount) {
						GC.KeepAlive(this);
						return;
					}

					FeatureToothPart currentVtFTP = m_JawFTPsInChain[m_JawTPsInChain.IndexOf(tp)];

					if (currentVtFTP == null) {
						GC.KeepAlive(this);
						return;
					}

					FeatureToothPart? otherVtFTP = GetOppositeVirtualToothStartingAt(currentVtFTP);

					if (otherVtFTP != null) {

						currentVtFTP.BaseToothPart!.Opacity = Config.ApplicationSettings.ChainModePlacementDiscOpacityMin;
						otherVtFTP.BaseToothPart!.Opacity = Config.ApplicationSettings.ChainModePlacementDiscOpacityMin;

						if (Config.ApplicationSettings.ChainModePinVirtualToothAtMouseOver) {
							Boolean currentIsFixed = (currentVtFTP.BaseToothPart.GetMeshData_Int("ChainLockedToothPart") ?? 0) != 0;
							Int32? pin = otherVtFTP.BaseToothPart.GetMeshData_Int("ChainLockedToothPart") ?? 0;
							currentVtFTP.AllFeatureControlSpheresSelected = currentIsFixed;
							otherVtFTP.AllFeatureControlSpheresSelected = pin != 0;
						}

						GC.KeepAlive(this);
					}
				}
			}

			return;
		}



		/// <summary>
		/// Pins both virtual teeth through IsFixed while the chain is inactive.
		/// </summary>
		public void Chain_ReactToMouseDownVirtualTooth(ToothPart tp) {

			if (tp != null) {

				if (m_JawTPsInChain != null && m_JawFTPsInChain != null) {

					if (!m_JawTPsInChain.Contains(tp)) {
						GC.KeepAlive(this);
						return;
					}

					Int32 ftpCount = m_JawFTPsInChain.Count;

					if (m_JawTPsInChain.Count != ftpCount) {
						GC.KeepAlive(this);
						return;
					}

					FeatureToothPart currentVtFTP = m_JawFTPsInChain[m_JawTPsInChain.IndexOf(tp)];

					if (currentVtFTP == null) {
						GC.KeepAlive(this);
						return;
					}

					FeatureToothPart? otherVtFTP = GetOppositeVirtualToothStartingAt(currentVtFTP);

					if (otherVtFTP != null) {

						currentVtFTP.BaseToothPart!.Opacity = Config.ApplicationSettings.ChainModePlacementDiscOpacityMax;
						otherVtFTP.BaseToothPart!.Opacity = Config.ApplicationSettings.ChainModePlacementDiscOpacityMax;

						Boolean wasActive = m_ChainActive;
						m_ChainActive = false;
						currentVtFTP.IsFixed = true;
						otherVtFTP.IsFixed = true;
						m_ChainActive = wasActive;
					}
				}
			}

			return;
		}



		/// <summary>
		/// Resets every tooth in the cord of the released tooth to its stored lock flag, for both
		/// IsFixed and the sphere selection, replacing whatever IsFixed held before.
		/// </summary>
		public void Chain_ReactToViewerMouseUp(ToothPart tp) {

			if (tp != null) {

				if (m_JawTPsInChain != null) {

					if (m_JawFTPsInChain != null) {

						if (!m_JawTPsInChain.Contains(tp)) {
							GC.KeepAlive(this);
							return;
						}

						Int32 ftpCount = m_JawFTPsInChain.Count;

						if (m_JawTPsInChain.Count != ftpCount) {
							GC.KeepAlive(this);
							return;
						}

						Int32 IDInChain = m_JawTPsInChain.IndexOf(tp);

						if (m_CachedIDsInCords == null)
							return;

						if (!m_CachedIDsInCords.Contains(IDInChain)) {
							GC.KeepAlive(this);
							return;
						}

						List<FeatureToothPart>? affectedFTPS = GetFTPsForThisCordID(GetCordIDForThisFTPID(IDInChain));

						if (affectedFTPS != null &&
							 affectedFTPS.Count > 0) {
							Boolean wasActive = m_ChainActive;
							m_ChainActive = false;

							foreach (FeatureToothPart affectedFTP in affectedFTPS) {

								Boolean lockedStat = (affectedFTP.BaseToothPart!.GetMeshData_Int("ChainLockedToothPart") ?? 0) != 0;
								affectedFTP.IsFixed = lockedStat;
								affectedFTP.AllFeatureControlSpheresSelected = lockedStat;
							}

							m_ChainActive = wasActive;
						}
						else {
							GC.KeepAlive(this);
						}
					}
				}
			}

			return;
		}


		/// <summary>
		/// Keeps the backups of all chain teeth in step before storing a new synchronised backup. A
		/// tooth counts as not current when its backup ID is valid but below the last one; with 5
		/// backups and ID 2 it is not current.
		/// </summary>
		public void Backup_StoreData_And_Synchronize_With_New_Backup_For_All_If_Required() {

			if (m_JawFTPsInChain != null) {

				List<ToothPart> tpsOfAllInChain = [];
				List<ToothPart> tpsThatAreNotCurrent = [];

				foreach (FeatureToothPart jawFTP in m_JawFTPsInChain) {
					ToothPart? tp = jawFTP.BaseToothPart;

					if (tp != null) {
						tpsOfAllInChain.Add(tp);
						Int32 tpCurrent = tp.Backup_FindBackupID();
						if (tpCurrent >= 0 && tpCurrent < (tp.Backup_GetCount() - 1)) {
							tpsThatAreNotCurrent.Add(tp);
						}
					}
				}

				// this should not happen
				if (tpsOfAllInChain.Count == 0) {
					GC.KeepAlive(this);
					return;
				}

				// If only some teeth are behind, the later backups of every tooth with more than
				// one backup are removed and every current ID is invalidated before storing. If
				// all teeth are behind, nothing is stored; if none are, the backup is stored
				// directly.
				if (tpsThatAreNotCurrent.Count > 0) {
					if (tpsThatAreNotCurrent.Count < tpsOfAllInChain.Count) {
						// remove the backups that are not needed
						foreach (ToothPart tpa in tpsOfAllInChain) {
							if (tpa.Backup_FindBackupID() >= 0 && tpa.Backup_GetCount() - 1 != 0) {
								tpa.Backup_RemoveAllAfterCurrent(false);
							}
							tpa.Backup_InvalidateCurrentId();
						}
					}
					else {
						GC.KeepAlive(this);
						return;
					}
				}

				ToothPart.Backup_StoreData_And_Synchronize_With_New_Backup_For_All_If_Required(tpsOfAllInChain);

				GC.KeepAlive(this);
			}

			return;
		}

		public HelperOnTheFlyFreeforming.HelperOnTheFlyFreeforming? ChainModeWithOnTheFly_HelperIATM {
			get {

				return m_ChainModeWithOnTheFly_HelperIATM;
			}
			set {
				m_ChainModeWithOnTheFly_HelperIATM = value;
			}
		}

		/// <summary>
		/// Collects the base parts of every tooth in the cord that holds tp and hands them to the
		/// on-the-fly helper; returns false without a helper, and for teeth outside the chain or
		/// outside any cord.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public Boolean ChainModeWithOnTheFly_ResetDeformationsForCordContainingThisTooth(ToothPart tp) {

			if (tp == null || m_JawTPsInChain!.Contains(tp) == false)
				return false;

			if (m_ChainModeWithOnTheFly_HelperIATM == null) {
				return false;
			}

			Int32 myIDInCord = m_JawTPsInChain.IndexOf(tp);
			Int32 cordID = GetCordIDForThisFTPID(myIDInCord);
			if (cordID == -1) {
				return false;
			}

			if (m_TeethCords == null || m_TeethCords.Count < cordID) {
				GC.KeepAlive(this);
				return false;
			}

			TeethCord? tc = m_TeethCords[cordID];
			if (tc == null) {
				GC.KeepAlive(this);
				return false;
			}

			List<FeatureToothPart>? jawFTPs = tc.JawFTPsInCord;
			if (jawFTPs == null) {
				GC.KeepAlive(this);
				return false;
			}

			List<ToothPart> ftpsToReset = new List<ToothPart>();

			foreach (FeatureToothPart jawInChain in jawFTPs) {
				ftpsToReset.Add(jawInChain.BaseToothPart!);
			}

			m_ChainModeWithOnTheFly_HelperIATM.ForChainMode_ResetDeformation(ftpsToReset);

			GC.KeepAlive(this);

			return true;
		}



		/// <summary>
		/// Sets the on-the-fly modification mesh flag to 1 on every tooth of the cord and refreshes
		/// each one.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public Boolean ChainModeWithOnTheFly_MarkTeethAsBeingTransformed(TeethCord teethCord) {

			if (teethCord == null)
				return false;

			List<FeatureToothPart>? jawFTPs = teethCord.JawFTPsInCord;
			if (jawFTPs == null) {
				GC.KeepAlive(this);
				return false;
			}


			foreach (FeatureToothPart jawInChain in jawFTPs) {

				ToothPart? tp = jawInChain.BaseToothPart;

				if (tp != null) {
					Int32? setInt = 1;
					tp.SetMeshData_Int("ChainModeAndOnTheFly_ChainModeModifiedToothPart", setInt);
					tp.Refresh(true, false, false, false);
				}
			}

			GC.KeepAlive(this);

			return true;
		}



		/// <summary>
		/// Same reset for every tooth in the symmetry list; ReactSymmetricallyNew calls it before
		/// mirroring when the mouse-up setting allows.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public Boolean ChainModeWithOnTheFly_ResetDeformationsForAllTeethInSymmetry() {
			if (m_FTPsInChainForSymmetry == null) {
				return false;
			}

			if (m_ChainModeWithOnTheFly_HelperIATM == null) {
				return false;
			}

			List<ToothPart> tpsInSym = [];

			foreach (FeatureToothPart ftp in m_FTPsInChainForSymmetry) {
				tpsInSym.Add(ftp.BaseToothPart!);
			}

			m_ChainModeWithOnTheFly_HelperIATM.ForChainMode_ResetDeformation(tpsInSym);

			GC.KeepAlive(this);

			return true;
		}



		/// <summary>
		/// Sets the "PinnedBowModeActive" mesh flag on teeth not held for undo, refreshing only
		/// those that change, then fits the bows to the current layout and binds each cord to its
		/// bow.
		/// </summary>
		protected void ActivatePinnedBowMode() {

			if (m_JawFTPsInChain != null) {

				foreach (FeatureToothPart jawFTP in m_JawFTPsInChain) {
					ToothPart? tp = jawFTP.BaseToothPart;
					if (tp != null && jawFTP.KeepPartFixedBecauseUserWentBackInTimeForUndo == false) {
						Int32? actInt = tp.GetMeshData_Int("PinnedBowModeActive");
						if ((actInt ?? 0) != 1) {
							Int32? setInt = 1;
							tp.SetMeshData_Int("PinnedBowModeActive", setInt);
							tp.Refresh(true, false, false, false);
						}
					}
				}
			}

			UpdateReferencePinnedBowsUsingCurrentConfiguration();
			InitCordsToWorkOnPinnedBows();

			return;
		}



		/// <summary>
		/// Clears the flag the same way, empties the bows without disposing them and returns every
		/// cord, if any, to its normal bow.
		/// </summary>
		protected void DeactivatePinnedBowMode() {

			if (m_JawFTPsInChain != null) {

				foreach (FeatureToothPart jawFTP in m_JawFTPsInChain) {
					ToothPart? tp = jawFTP.BaseToothPart;
					if (tp != null && jawFTP.KeepPartFixedBecauseUserWentBackInTimeForUndo == false) {
						Int32? actInt = tp.GetMeshData_Int("PinnedBowModeActive");
						if ((actInt ?? 0) != 0) {
							Int32? setInt = 0;
							tp.SetMeshData_Int("PinnedBowModeActive", setInt);
							tp.Refresh(true, false, false, false);
						}
					}
				}
			}

			if (m_ControlPinnedBows != null) {
				foreach (ControlPinnedBow cpb in m_ControlPinnedBows) {
					cpb.ClearBow();
				}
			}

			if (m_TeethCords != null) {
				foreach (TeethCord tc in m_TeethCords) {
					tc.ToothBowPinned = m_ToothBowPinned;
					tc.InitCordToWorkOnNormalBow();
				}
			}

			GC.KeepAlive(this);

			return;
		}



		/// <summary>
		/// Each cord finds its bow through its first tooth and receives that bow's spline with the
		/// occlusal normal and center; every cord needs at least one tooth and a matching bow
		/// index.
		/// </summary>
		protected void InitCordsToWorkOnPinnedBows() {

			foreach (TeethCord tc in m_TeethCords!) {

				tc.ToothBowPinned = m_ToothBowPinned;

				FeatureToothPart firstFTPInCord = tc.JawFTPsInCord![0];
				Int32 pinnedBowID = GetControlPinnedBowIDForThisFTP(firstFTPInCord);
				ControlPinnedBow cpb = m_ControlPinnedBows![pinnedBowID];

				if (cpb != null) {
					Vec3 occlusalCenter = cpb.OcclusalPinnedCenter;
					Vec3 occlusalNormal = cpb.OcclusalPinnedNormal;
					tc.InitCordToWorkOnPinnedBow(cpb.ControlPinnedBowSpline, occlusalNormal, occlusalCenter);
				}
			}

			GC.KeepAlive(this);

			return;
		}



		/// <summary>
		/// Only the disposing path releases the cords; the finalizer path leaves managed objects
		/// alone.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] Boolean disposing) {

			if (disposing) {
				ReleaseTeethCords();
				RemovePinnedToothBow();
			}

			return;
		}



		/// <summary>
		/// SuppressFinalize removes the pending finalizer call, since everything is released here.
		/// </summary>
		public void Dispose() {

			Dispose(true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);

			return;
		}
	}
}
