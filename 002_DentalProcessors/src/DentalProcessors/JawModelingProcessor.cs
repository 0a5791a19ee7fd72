using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using JawModeling;
using JawModelingHelper;

namespace DentalProcessors
{
    /// <summary>
    /// The jaw modelling step: the teeth of each jaw (upper and lower) are prepared as a modelling jaw, and
    /// when the user moves a tooth in the viewer the jaws answer the move (a jaw with a chain moves the
    /// tooth's neighbours with it; a jaw that refuses the move puts its teeth back).
    /// </summary>
    public partial class JawModelingProcessor : IProcessor
    {
        protected LowerJaw m_LowerJaw;

        protected UpperJaw m_UpperJaw;

        protected Scene m_Scene;

        /// <summary>The undo information of the step's parts (made by the steps that need it).</summary>
        protected UndoRedoControlInformation m_UndoRedoControlInformation;

        /// <summary>The neighbours' parts the step took into its chains besides the applicable teeth's.</summary>
        protected List<ToothPart> m_addedToothParts;

        /// <summary>How the jaws' teeth are chained.</summary>
        public TeethChainModeType ChainModeType { get; set; } = TeethChainModeType.FullDenturePosteriorsInABlock;

        /// <summary>Whether the step is the one the user works with now.</summary>
        public bool IsActiveProcessor { get; set; }

        /// <summary>Whether the step changes the tooth models only (not the other parts).</summary>
        public bool ModifiesOnlyModel { get; set; }

        public LowerJaw GetLowerJaw() => m_LowerJaw;

        public UpperJaw GetUpperJaw() => m_UpperJaw;

        /// <summary>Makes the two modelling jaws and prepares each with its applicable teeth.</summary>
        public override void PrepareAction()
        {
            base.PrepareAction();
            m_Scene = GetScene();
            m_addedToothParts = new List<ToothPart>();
            m_LowerJaw?.Dispose();
            m_UpperJaw?.Dispose();
            m_LowerJaw = new LowerJaw();
            m_UpperJaw = new UpperJaw();
            m_LowerJaw.JawChainModeType = m_UpperJaw.JawChainModeType = ChainModeType;
            ModelingJaw lower = m_LowerJaw, upper = m_UpperJaw;
            PrepareJaw(ref lower);
            PrepareJaw(ref upper);
            IsActiveProcessor = true;
        }

        /// <summary>The applicable teeth of the modelling jaw (by their jaw), in their order along the arch.</summary>
        protected List<Tooth> ApplicableTeethOfJaw(ModelingJaw mJaw)
        {
            bool upper = mJaw.JawType == JawType.Maxilla;
            var teeth = ApplicableTeeth.Where(t => t.IsUpper == upper).ToList();
            teeth.Sort(Module1.CompareTeeth);
            return teeth;
        }

        /// <summary>Prepares the modelling jaw without a chain: its teeth are the parts to modify of its applicable teeth, each moved on its own.</summary>
        public virtual void PrepareJaw(ref ModelingJaw mJaw)
        {
            List<ToothPart> parts = ApplicableTeethOfJaw(mJaw).Select(GetPartToModify).Where(p => p != null).ToList();
            mJaw.SceneJaw(GetJaw());
            mJaw.InitWithoutChain(m_Scene, parts, m_UndoRedoControlInformation);
        }

        /// <summary>
        /// The part of the tooth's neighbour on the side, so that the end of a chain has a tooth to hold on
        /// to: taken into the chain (and remembered as added) when the neighbour has a part to modify; null otherwise.
        /// </summary>
        protected ToothPart CheckAndAddAVirtualToothPartOnSide(Tooth t, FeatureToothPartBoundSide side)
        {
            Tooth neighbor = side == FeatureToothPartBoundSide.Left ? t?.LeftNeighbor : side == FeatureToothPartBoundSide.Right ? t?.RightNeighbor : null;
            ToothPart part = neighbor == null ? null : GetPartToModify(neighbor);
            if (part == null)
                return null;
            if (m_addedToothParts == null)
                m_addedToothParts = new List<ToothPart>();
            if (!m_addedToothParts.Contains(part))
                m_addedToothParts.Add(part);
            return part;
        }

        /// <summary>
        /// The answer of the jaws to a move of a tooth in the viewer (the move is already applied to the part):
        /// the tooth's jaw takes the move back and moves the tooth itself; when it refuses, the tooth stays where it was.
        /// </summary>
        public virtual void ReactToViewerFreeformMovement(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        {
            var tp = vobj as ToothPart;
            ModelingJaw jaw = tp == null ? null : new ModelingJaw[] { m_LowerJaw, m_UpperJaw }.FirstOrDefault(j => j != null && j.IsJawActive && j.JawToothParts.Contains(tp));
            if (jaw == null || Math.Abs(relativeMatrix.Det4) <= 0.0001)
                return;
            tp.MatrixToWorld = tp.MatrixToWorld * relativeMatrix.Inverse();
            jaw.SaveStartFreeformConfiguration();
            if (!jaw.ReactToViewerFreeformMovement(tp, relativeMatrix))
                jaw.TransformBackToStartFreeformConfiguration();
        }

        /// <summary>What the jaws do with each other after a move: nothing without chains that react to each other.</summary>
        public virtual void ReactBetweenChains()
        {
        }

        /// <summary>
        /// Marks where neighbouring tooth models touch: for each pair of parts of neighbouring teeth, the
        /// nearest points of the two meshes are kept with each part ("ApproximalContactMesial"/"ApproximalContactDistal",
        /// world coordinates) when the parts come closer than the contact distance.
        /// </summary>
        protected static void GuessApproximalContactsIfRequiredForToothParts(List<ToothPart> parts)
        {
            if (parts == null)
                return;
            const double contactDistance = 1.0;
            foreach (ToothPart p in parts)
            {
                Tooth t = p?.Tooth;
                ToothPart mesialPart = t?.MesialNeighbor == null ? null : parts.FirstOrDefault(o => o != null && o != p && o.IsInTooth(t.MesialNeighbor));
                if (mesialPart == null)
                    continue;
                Vec3[] a = p.GetVerticesInWorld(), b = mesialPart.GetVerticesInWorld();
                double best = double.MaxValue;
                Vec3 pa = Vec3.NaN, pb = Vec3.NaN;
                foreach (Vec3 va in a)
                    foreach (Vec3 vb in b)
                    {
                        double d = va.distanceTo(vb);
                        if (d < best)
                        {
                            best = d;
                            pa = va;
                            pb = vb;
                        }
                    }
                if (best > contactDistance)
                    continue;
                p.SetMeshData_Point("ApproximalContactMesial", pa, true);
                mesialPart.SetMeshData_Point("ApproximalContactDistal", pb, true);
            }
        }

        public override void FinalizeAction()
        {
            base.FinalizeAction();
            IsActiveProcessor = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_LowerJaw?.Dispose();
                m_UpperJaw?.Dispose();
                m_LowerJaw = null;
                m_UpperJaw = null;
            }
            base.Dispose(disposing);
        }
    }
}
