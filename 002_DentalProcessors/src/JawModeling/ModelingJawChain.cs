using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using JawModelingHelper;

namespace JawModeling
{
    /// <summary>
    /// The jaw's teeth as the jaw modelling works on them: the tooth parts of the jaw, and the chain that
    /// keeps them together while one of them is moved. A jaw without a chain moves its teeth one by one.
    /// </summary>
    public partial class ModelingJaw : IDisposable
    {
        private JawChain m_JawChain;

        private Jaw m_SceneJaw;

        private Scene m_Scene;

        private UndoRedoControlInformation m_UndoRedoControlInformation;

        private readonly List<FeatureToothPart> m_JawFTPs = new List<FeatureToothPart>();

        private readonly Dictionary<ToothPart, Matrix4> m_StartFreeformConfiguration = new Dictionary<ToothPart, Matrix4>();

        /// <summary>Whether the jaw takes part in the modelling (it has teeth of its own).</summary>
        public bool IsJawActive { get; set; } = true;

        /// <summary>The jaw's tooth parts, in the chain's order.</summary>
        public List<ToothPart> JawToothParts { get; private set; } = new List<ToothPart>();

        /// <summary>How the jaw's teeth are chained (posteriors in a block, in separate chains ...).</summary>
        public TeethChainModeType JawChainModeType { get; set; } = TeethChainModeType.FullDenturePosteriorsInABlock;

        /// <summary>The case's jaw the modelling jaw belongs to.</summary>
        public void SceneJaw(Jaw jaw)
        {
            m_SceneJaw = jaw;
        }

        public JawChain GetJawChain()
        {
            return m_JawChain;
        }

        /// <summary>
        /// Takes the tooth parts as the jaw's teeth and builds their chain, of the kind the chain mode names
        /// (scalable, and with the posteriors in separate chains: a scalable chain; a single arch: a simple
        /// chain; else a denture chain); the jaw is active while it has teeth.
        /// </summary>
        public void Init(Scene scene, List<ToothPart> toothParts, UndoRedoControlInformation undoRedoControlInformation)
        {
            ReleaseChain();
            m_Scene = scene;
            m_UndoRedoControlInformation = undoRedoControlInformation;
            JawToothParts = toothParts.Where(tp => tp != null).Distinct().ToList();
            IsJawActive = JawToothParts.Count > 0;
            if (!IsJawActive)
                return;
            foreach (ToothPart tp in JawToothParts)
                m_JawFTPs.Add(new FeatureToothPart(tp, true));
            m_JawChain = JawChainModeType switch
            {
                TeethChainModeType.Scalable or TeethChainModeType.FullDenturePosteriorsInSeparateChains
                    or TeethChainModeType.FullDenturePosteriorsSynchronInSeparateChains => new ScalableJawChain(),
                TeethChainModeType.FullDentureSingleArchChain => new SimpleJawChain(),
                _ => new ProsthesisJawChain(),
            };
            m_JawChain.ChainReferenceModelingJaw = this;
            m_JawChain.InitChain(m_JawFTPs);
        }

        /// <summary>Takes the tooth parts as the jaw's teeth without a chain: each is moved on its own.</summary>
        public void InitWithoutChain(Scene scene, List<ToothPart> toothParts, UndoRedoControlInformation undoRedoControlInformation)
        {
            ReleaseChain();
            m_Scene = scene;
            m_UndoRedoControlInformation = undoRedoControlInformation;
            JawToothParts = toothParts.Where(tp => tp != null).Distinct().ToList();
            IsJawActive = JawToothParts.Count > 0;
        }

        private bool ChainValid => m_JawChain != null && m_JawChain.ChainValid;

        /// <summary>Whether the symmetry is used on the jaw (the symmetry control decides it per jaw).</summary>
        public bool SymmetryApplicable { get; set; }

        /// <summary>Keeps where the jaw's teeth are now, to go back there when a move is refused.</summary>
        public void SaveStartFreeformConfiguration()
        {
            m_StartFreeformConfiguration.Clear();
            foreach (ToothPart tp in JawToothParts)
                m_StartFreeformConfiguration[tp] = tp.MatrixToWorld;
        }

        /// <summary>Puts the jaw's teeth back where SaveStartFreeformConfiguration found them.</summary>
        public void TransformBackToStartFreeformConfiguration()
        {
            foreach (KeyValuePair<ToothPart, Matrix4> start in m_StartFreeformConfiguration)
                if (!start.Key.IsDisposedViewerObject)
                    start.Key.MatrixToWorld = start.Value;
        }

        /// <summary>
        /// The jaw's answer to a move of one of its teeth (already taken back to its start): with a chain the
        /// chain moves the tooth and its neighbours; without, the tooth is moved alone. False when the move is
        /// refused or the object is no tooth part; true for a part of the other jaw (nothing to refuse).
        /// </summary>
        public bool ReactToViewerFreeformMovement(ViewerObject vobj, Matrix4 relativeMatrix)
        {
            var tp = vobj as ToothPart;
            if (tp == null || !JawToothParts.Contains(tp))
                return tp != null;
            if (!ChainValid)
            {
                tp.MatrixToWorld = tp.MatrixToWorld * relativeMatrix;
                return true;
            }
            Matrix4 m = relativeMatrix;
            return m_JawChain.ReactToToothPartTransformation(tp, ref m);
        }

        /// <summary>The first and the last tooth of the chain (the ends the posteriors of a block act through); null without a chain.</summary>
        public FeatureToothPart GetTheFirstTPInChainToActOn()
        {
            return ChainValid ? m_JawChain.FTPsInChain?.FirstOrDefault() : null;
        }

        public FeatureToothPart GetTheLastTPInChainToActOn()
        {
            return ChainValid ? m_JawChain.FTPsInChain?.LastOrDefault() : null;
        }

        /// <summary>
        /// Moves the premolars and molars the chain leaves out (they follow their block's tooth in the chain)
        /// by the matrix, when the jaw's chain accepted the move.
        /// </summary>
        public void ApplyTransformationsToPreAndMolars(Matrix4 relativeMatrix, bool reactedSuccessfully)
        {
            if (!reactedSuccessfully)
                return;
            List<ToothPart> inChain = ChainValid ? m_JawChain.TPsInChain : null;
            foreach (ToothPart tp in JawToothParts)
                if (tp.Tooth != null && tp.Tooth.ToothNumberIsMolarOrPremolar && (inChain == null || !inChain.Contains(tp)))
                    tp.MatrixToWorld = tp.MatrixToWorld * relativeMatrix;
        }

        /// <summary>The chain's pinned (red) and free (green) teeth that are no premolar or molar.</summary>
        private IEnumerable<FeatureToothPart> FrontFTPs(bool pinned)
        {
            return ChainValid && m_JawChain.FTPsInChain != null
                ? m_JawChain.FTPsInChain.Where(f => f.IsFixed == pinned && f.BaseToothPart?.Tooth != null && !f.BaseToothPart.Tooth.ToothNumberIsMolarOrPremolar)
                : Enumerable.Empty<FeatureToothPart>();
        }

        public bool AnyRedFTPsWithoutPreAndMolars()
        {
            return FrontFTPs(true).Any();
        }

        public bool AnyGreenFTPsWithoutPreAndMolars()
        {
            return FrontFTPs(false).Any();
        }

        /// <summary>The jaw's chain gives way to the opposite jaw's pinned (red) teeth; true when nothing collides any more.</summary>
        public bool ReactToAnyRedFTPsOnOppositeJaw(ModelingJaw oppositeJaw)
        {
            return !ChainValid || oppositeJaw?.GetJawChain() == null || m_JawChain.ReactToAnyFTPsInOppositeChain(oppositeJaw.GetJawChain(), true, false);
        }

        /// <summary>The jaw's chain gives way to the opposite jaw's free (green) teeth.</summary>
        public bool ReactToAnyGreenFTPsOnOppositeJaw(ModelingJaw oppositeJaw)
        {
            return !ChainValid || oppositeJaw?.GetJawChain() == null || m_JawChain.ReactToAnyFTPsInOppositeChain(oppositeJaw.GetJawChain(), false, true);
        }

        /// <summary>Puts the jaw's teeth back where the chain started.</summary>
        public void ResetJaw()
        {
            if (ChainValid)
                m_JawChain.ResetChain();
        }

        public bool ActivateSymmetryType(SymmetryType symmetryType, ref bool mirrorTeethIdentic)
        {
            return ChainValid && m_JawChain.ActivateSymmetryType(symmetryType, ref mirrorTeethIdentic);
        }

        public bool SymmetryTypeApplicable(SymmetryType symmetryType)
        {
            return ChainValid && m_JawChain.SymmetryTypeApplicable(symmetryType);
        }

        public bool MirrorSides(SymmetryType symmetryType, ReferenceSymmetrySide referenceSide, Vec3 symmetryCenter, Vec3 symmetryNormal)
        {
            return ChainValid && m_JawChain.MirrorSides(symmetryType, referenceSide, symmetryCenter, symmetryNormal);
        }

        public bool MirrorCopyFTPs(SymmetryType symmetryType, ReferenceSymmetrySide referenceSide, Vec3 symmetryCenter, Vec3 symmetryNormal)
        {
            return ChainValid && m_JawChain.MirrorCopyFTPs(symmetryType, referenceSide, symmetryCenter, symmetryNormal);
        }

        public void EnforceControlPointSelectionSymmetry(ReferenceSymmetrySide referenceSide, SymmetryType symmetryType)
        {
            if (ChainValid)
                m_JawChain.EnforceControlPointSelectionSymmetry(referenceSide, symmetryType);
        }

        public void ShowSymmetryInfo(bool state)
        {
            if (ChainValid)
                m_JawChain.ShowSymmetryInfo(state);
        }

        public void ResetChainSymmetry()
        {
            if (ChainValid)
                m_JawChain.ResetChainSymmetry();
        }

        /// <summary>Keeps the jaw's teeth where they are as the configuration the symmetry resets to.</summary>
        public void SaveSymmetryResetJawFTPTransformations()
        {
            if (ChainValid)
                m_JawChain.SaveSymmetryResetConfiguration();
        }

        /// <summary>
        /// The teeth the symmetry refers to: the pinned ones of the reference side, the front teeth, and the two
        /// teeth that give the symmetry plane its size (the chain's end teeth).
        /// </summary>
        public void FindSymmetryReferenceToothParts(SymmetryType symmetryType, ReferenceSymmetrySide refSide,
            ref FeatureToothPart pinned1, ref FeatureToothPart pinned2, ref FeatureToothPart front1, ref FeatureToothPart front2,
            ref FeatureToothPart sizeRef1, ref FeatureToothPart sizeRef2)
        {
            if (!ChainValid)
                return;
            m_JawChain.GetPinnedTeethForSymmetry(refSide, ref pinned1, ref pinned2);
            m_JawChain.GetFrontTeethForSymmetry(ref front1, ref front2);
            m_JawChain.GetEndTeethForSymmetry(ref sizeRef1, ref sizeRef2);
        }

        /// <summary>
        /// The side the mirroring takes the teeth from: the side (of the symmetry plane through the centre
        /// with the normal) where more of the jaw's pinned teeth stand; the right side when even.
        /// </summary>
        public ReferenceSymmetrySide GetBestReferenceSymmetrySideForAGivenConfiguration(SymmetryType symmetryType, Vec3 symmetryCenter, Vec3 symmetryNormal)
        {
            int positive = 0, negative = 0;
            foreach (FeatureToothPart f in ChainValid ? m_JawChain.FTPsInChain.Where(x => x.IsFixed) : Enumerable.Empty<FeatureToothPart>())
            {
                double side = (f.BaseToothPart.GetCenter() - symmetryCenter).Dot(symmetryNormal);
                if (side > 0)
                    positive++;
                else if (side < 0)
                    negative++;
            }
            return negative > positive ? ReferenceSymmetrySide.Left : ReferenceSymmetrySide.Right;
        }

        /// <summary>The size of the symmetry plane: the distance between the chain's end teeth; false without them.</summary>
        public bool SymmetryPlaneSize(SymmetryType symmetryType, ref double size)
        {
            FeatureToothPart end1 = null, end2 = null;
            if (ChainValid)
                m_JawChain.GetEndTeethForSymmetry(ref end1, ref end2);
            if (end1 == null || end2 == null)
                return false;
            size = end1.BaseToothPart.GetCenter().distanceTo(end2.BaseToothPart.GetCenter());
            return size > 0;
        }

        private void ReleaseChain()
        {
            m_JawChain?.Dispose();
            m_JawChain = null;
            foreach (FeatureToothPart f in m_JawFTPs)
                f.Dispose();
            m_JawFTPs.Clear();
            m_StartFreeformConfiguration.Clear();
        }

        public void Dispose()
        {
            ReleaseChain();
        }
    }
}
