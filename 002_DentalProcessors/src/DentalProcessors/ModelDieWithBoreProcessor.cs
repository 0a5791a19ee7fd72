using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using static DentalData.Config;

namespace DentalProcessors
{
    /// <summary>
    /// The model builder's step that gives the dies of a sawn model their bores: the die (part) of each die
    /// tooth comes off the model along its bore's direction (the tooth's insertion axis, else the model's vertical),
    /// which the user may turn within the cone between the model's vertical and that direction (the direction
    /// edit interface). Its variants say which models it applies to.
    /// </summary>
    public class ModelDieWithBoreProcessor : IProcessor
    {
        /// <summary>
        /// A die of the model and its bore: from the origin (the centre of the die tooth's part) along the
        /// direction.
        /// </summary>
        public class DetachableDie
        {
            public Tooth Tooth;
            public Vec3 Origin;
            public Vec3 Direction;
        }

        protected ModelBuilderSettings _modelBuilderSettings;

        private readonly List<DetachableDie> _dies = new List<DetachableDie>();

        /// <summary>
        /// The direction edit interfaces shown: an arrow along each die's bore.
        /// </summary>
        private readonly Dictionary<DetachableDie, ArrowObject> _directionArrows = new Dictionary<DetachableDie, ArrowObject>();

        public ModelDieWithBoreProcessor()
        {
            m_DongleModuleID = 18;
            ControlTypeName = "DentalProcessorControls.ModelDieWithBoreProcessorControl";
            JawMovementAllowed = false;
        }

        /// <summary>
        /// The dies Run made.
        /// </summary>
        public List<DetachableDie> Dies
        {
            get { return _dies; }
        }

        /// <summary>
        /// The dies of the model (the pre-op variant takes the original parts).
        /// </summary>
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Die);
        }

        /// <summary>
        /// What accepting makes on each die tooth: the die with its bore.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ModelDieWithBoreModification);
        }

        /// <summary>
        /// The model builder settings of an unplated model whose alignment is valid (null counts as valid),
        /// outside the study model mode.
        /// </summary>
        protected virtual bool IsApplicable(ModelBuilderSettings mbs)
        {
            return mbs != null && !ApplicationSettings.StudyModelMode && mbs.alignment_is_invalid != true && !mbs.IsPlatedType;
        }

        /// <summary>
        /// The teeth of a jaw whose model builder settings the step applies to; null or no teeth come back as
        /// they are.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            if (tryTeeth == null || tryTeeth.Count == 0)
            {
                return tryTeeth;
            }
            if (!IsApplicable(tryTeeth[0].Jaw.ModelBuilderSettings))
            {
                return new List<Tooth>();
            }
            return base.GetApplicableTeeth(tryTeeth, ref priority);
        }

        public override void PrepareAction()
        {
            base.PrepareAction();
            _modelBuilderSettings = GetJaw().ModelBuilderSettings;
        }

        /// <summary>
        /// Makes the dies again: one for each applicable die tooth (TeethWithDies) that has an input part, each
        /// with its direction edit interface.
        /// </summary>
        public virtual void Run()
        {
            ClearDies();
            List<int> teethWithDies = _modelBuilderSettings.TeethWithDies ?? new List<int>();
            foreach (Tooth t in ApplicableTeeth)
            {
                ToothPart part = t.GetPartByType(GetInputParts());
                if (part == null || !teethWithDies.Contains(t.ToothNumber))
                {
                    continue;
                }
                Vec3 direction = t.AxisInsertionDefined ? t.AxisInsertion.GetNormalized() : Vec3.AxisZ;
                var die = new DetachableDie { Tooth = t, Origin = part.GetCenter(), Direction = direction };
                _dies.Add(die);
                AddDirectionEditInterface(die, die.Origin, die.Direction, Vec3.AxisZ, (float)direction.CalculateInnerAngle(Vec3.AxisZ));
            }
        }

        /// <summary>
        /// Accepting makes (anew) each die's part with the bore on its tooth: a copy of the die tooth's part, the
        /// bore's origin and direction kept with it (world coordinates, "BoreOrigin", "BoreDirection").
        /// </summary>
        public override void FinalizeAction()
        {
            base.FinalizeAction();
            foreach (DetachableDie die in _dies)
            {
                var part = new ToothPart(ToothPartType.ModelDieWithBoreModification, GetScene());
                part.CopyMeshFrom(die.Tooth.GetPartByType(GetInputParts()));
                part.SetMeshData_Point("BoreOrigin", die.Origin, true);
                part.SetMeshData_Direction("BoreDirection", die.Direction, true, true);
                die.Tooth.RemovePartByType(ToothPartType.ModelDieWithBoreModification);
                die.Tooth.AddPart(part);
                part.SetProcessorsUsed(GetType());
            }
        }

        /// <summary>
        /// Shows the die's bore as an arrow from the origin along the direction; the cone (its axis and
        /// aperture in radians) is where the user may turn it.
        /// </summary>
        protected virtual void AddDirectionEditInterface(DetachableDie die, Vec3 origin, Vec3 direction, Vec3 coneAxis, float coneAperture)
        {
            var arrow = new ArrowObject(origin, origin + direction * 10.0);
            GetScene().AddObject(arrow);
            _directionArrows[die] = arrow;
        }

        protected virtual void RemoveDirectionEditInterface(DetachableDie die)
        {
            if (_directionArrows.TryGetValue(die, out ArrowObject arrow))
            {
                GetScene().RemoveObject(arrow);
                arrow.Dispose();
                _directionArrows.Remove(die);
            }
        }

        private void ClearDies()
        {
            foreach (DetachableDie die in _dies)
            {
                RemoveDirectionEditInterface(die);
            }
            _dies.Clear();
        }

        public override void UndoAction()
        {
            ClearDies();
            base.UndoAction();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && GetJaw() != null)
            {
                ClearDies();
            }
            base.Dispose(disposing);
        }
    }
}
