/*
 * A freeform editing processor limited to gingiva parts, where GingivaPart and JointGingiva serve
 * as both the modified and the input part types and no part or reconstruction type is forbidden.
 * PrepareAction hides every part of the jaw and then shows the parts to modify. FinalizeAction
 * stamps each modified part with a mesh data flag. GetPartToModify prefers the clicked part from
 * StartLocationInfo when it qualifies, and SelectNextStepProcessor is favored next while
 * MergePartsProcessor is disfavored.
 */
using DentalBaseDotNet;

using DentalConfig;

using DentalData;

using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalProcessors
{
    public class FreeformModelGingivaMaskProcessor : FreeformProcessor, IFreeformModelGingivaMaskProcessor
    {
        private static FeatureLabel TemporaryPreparationFeatureLabel
        {
            get
            {
                // The label is bit 30 alone, 1 << 30 = 1073741824, cast to FeatureLabel.
                return (FeatureLabel)(1 << 30);
            }
        }

        public FreeformModelGingivaMaskProcessor()
        {
            try
            {
                // Only this base flag is changed here; if setting it throws, the catch disposes
                // the base part before rethrowing.
                m_assureMinThickness = false;
            }
            catch
            {
                base.Dispose(true);

                throw;
            }
        }

        private void Dispose_Old()
        {
        }

        public override ToothPart GetPartToModify(Tooth t)
        {
            if (StartLocationInfo != null)
            {
                if (StartLocationInfo.ViewerObject is ToothPart tp)
                {
                    var partTypesToModify = GetModifiedParts();
                    // The clicked part qualifies only if its type is GingivaPart or JointGingiva
                    // and it has at least one triangle, so an empty gingiva mesh falls through to
                    // the base lookup.
                    bool condition = partTypesToModify.Contains(tp.PartType) && tp.TriangleCount > 0;
                    if (condition)
                    {
                        // If another tooth than the one selecte to clicked on is to be modified, that is fine
                        // (Example: Model casts for the LJCastType.Combination_Block).
                        // Therefore, if the part belongs to the selected tooth t, the part is returned
                        // If not, null is returned to evoke the default behaviour
                        if (!tp.Teeth.Contains(t))
                            return null;

                        return tp;
                    }
                }
            }

            // Reached when there is no start location, the clicked object is not a ToothPart, or
            // it failed the type and triangle test.
            return base.GetPartToModify(t);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            var ret = new ToothPartTypeCollection
            {
                ToothPartType.GingivaPart,
                ToothPartType.JointGingiva
            };
            return ret;
        }

        public override List<Tooth> GetApplicableTeeth(System.Collections.Generic.List<Tooth> tryTeeth, ref int priority)
        {
            return base.GetApplicableTeeth(tryTeeth, ref priority);
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            ToothPartTypeCollection ret = ToothPartTypeCollection.None;
            return ret;
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return new ReconstructionTypeCollection();
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return GetModifiedParts();
        }

        public override void FinalizeAction()
        {
            foreach (var part in GetAllPartsToModify(false))
                part.SetMeshData_Int("ModelFreeformedSinceAttachments", 1);
        }

        public override void PrepareAction()
        {
            base.PrepareAction();

            foreach (var p in GetJaw().AllParts)
                p.Visible = false;

            // Order matters: hiding all jaw parts first and then re-showing these leaves only the
            // editable gingiva visible among the jaw parts.
            foreach (var p in GetAllPartsToModify(true))
                p.Visible = true;
        }

        public override void GetFavoredDisfavoredNextProcessors(out Type favoredProcessor, out Type disfavoredProcessor, System.Collections.Generic.List<DentalProcessors.Models.Interface.IIProcessor> lastProcessors)
        {
            favoredProcessor = typeof(SelectNextStepProcessor);
            disfavoredProcessor = typeof(MergePartsProcessor);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // The finally block makes base disposal run even if Dispose_Old throws.
                    Dispose_Old();
                }
                finally
                {
                    base.Dispose(true);
                }
                return;
            }

            try
            {

            }
            finally
            {
                // On the finalizer path nothing local is released and the base is told disposing
                // is false.
                base.Dispose(false);
            }
        }
    }
}
