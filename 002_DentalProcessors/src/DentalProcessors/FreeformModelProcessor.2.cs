/*
 * A freeform processor for model parts. It modifies, and takes as input, the final, control and
 * bite models, plus the study model unless StudyModelFreeformAllowed is false. A part the user
 * started on is preferred when it qualifies, and PrepareAction hides every other part of the jaw.
 * No part type is forbidden, and SelectNextStepProcessor and MergePartsProcessor are named as the
 * favored and disfavored next steps.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public class FreeformModelProcessor : FreeformProcessor, IFreeformModelProcessor
    {
        #region constructors
        /// <summary>
        /// Clears m_assureMinThickness, which is declared by the base class, for this processor.
        /// </summary>
        public FreeformModelProcessor()
            : base()
        {
            m_assureMinThickness = false;
        }

        #endregion //eo constructors
        /// <summary>
        /// Empty here, so both branches of Dispose(bool) do no work of their own before the base
        /// class disposes.
        /// </summary>
        private void ReleaseNative()
        {
        }

        private void DisposeManaged()
        {
            ReleaseNative();
        }

        /// <summary>
        /// If the start location's object is a tooth part of a modified type with at least one
        /// triangle, that part is returned when it belongs to tooth t. Otherwise null is returned,
        /// with no fallback to the base choice. In every other case the base class decides.
        /// </summary>
        public override ToothPart GetPartToModify(Tooth t)
        {
            if (StartLocationInfo != null)
            {
                if (StartLocationInfo.ViewerObject is ToothPart sliceableTeethPart)
                {
                    if (
                          GetModifiedParts().Contains(sliceableTeethPart.PartType) &&
                          sliceableTeethPart.TriangleCount > 0
                       )
                    {
                        if (!sliceableTeethPart.Teeth.Contains(t))
                        {
                            { GC.KeepAlive(this); }
                            return null;
                        }
                        return sliceableTeethPart;
                    }
                }
            }
            return base.GetPartToModify(t);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            var toothPartTypeCollection = new ToothPartTypeCollection();
            toothPartTypeCollection.Add(ToothPartType.TargetFinalModel);
            toothPartTypeCollection.Add(ToothPartType.TPT_CONTROL_MODEL);
            toothPartTypeCollection.Add(ToothPartType.TPT_BITE_MODEL);
            // A null setting counts as allowed, so only an explicit false leaves the study model
            // out.
            if (Config.ApplicationSettings.StudyModelFreeformAllowed ?? true)
            {
                toothPartTypeCollection.Add(ToothPartType.TPT_STUDY_MODEL);
            }

            { GC.KeepAlive(this); }
            return toothPartTypeCollection;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            return base.GetApplicableTeeth(tryTeeth, ref priority);
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            ToothPartTypeCollection list = ToothPartTypeCollection.None;

            { GC.KeepAlive(this); }
            return list;
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return new ReconstructionTypeCollection();
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return GetModifiedParts();
        }

        /// <summary>
        /// Hides every part of the jaw first and then shows only the parts to modify. In the
        /// reverse order, the parts to modify would end up hidden as well.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();
            foreach (var item in GetJaw().AllParts)
            {
                item.Visible = false;
            }

            foreach (var part2 in GetAllPartsToModify(true))
            {
                part2.Visible = true;
            }

            { GC.KeepAlive(this); }
        }

        public override void GetFavoredDisfavoredNextProcessors(out System.Type favoredProcessor, out System.Type disfavoredProcessor)
        {
            favoredProcessor = typeof(SelectNextStepProcessor);
            disfavoredProcessor = typeof(MergePartsProcessor);

            { GC.KeepAlive(this); }
        }

        #region private static properties
        private static FeatureLabel TemporaryPreparationFeatureLabel
        {
            get
            {
                return (FeatureLabel)1073741824;
            }
        }

        #endregion //eo private static properties

        /// <summary>
        /// The finally blocks run the base disposal even if the release step throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManaged();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    ReleaseNative();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

    } //eo FreeformModelProcessor Class

} //eo namespace DentalProcessors
