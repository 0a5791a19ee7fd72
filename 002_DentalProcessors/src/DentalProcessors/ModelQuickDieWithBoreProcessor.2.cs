/*
 * Runs the die-with-bore processing for composite models only, with its own control type and no
 * direction-edit interface. When the base run fails with anything other than a user break, the
 * model class is set to Other before the exception is rethrown. Because IsApplicable requires the
 * Composite class, this processor then no longer applies to those settings.
 */
using System;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;

namespace DentalProcessors {
    public class ModelQuickDieWithBoreProcessor : ModelDieWithBoreProcessor {

        public ModelQuickDieWithBoreProcessor()
        {
            using (ModelDieWithBoreProcessor mdb = new ModelDieWithBoreProcessor())
            {
            }
            ControlTypeName = "DentalProcessorControls.ModelQuickDieWithBoreProcessorControl";
        }

        public override void Run()
        {
            try
            {
                base.Run();
            }
            catch (UserBreakException ube)
            {
                throw ube;
            }
            catch (Exception)
            {
                // This changes the shared settings object, so it also affects every later
                // IsApplicable check on the same settings.
                _modelBuilderSettings.ModelType.Class = ModelType.ClassType.Other;
                throw;
            }
        }
                              

        protected override bool IsApplicable(ModelBuilderSettings mbs)
        {
            return base.IsApplicable(mbs) && mbs.ModelType.Class == ModelType.ClassType.Composite;
        }

        #region DirectionEdit
        #pragma warning disable CA1416
        /// <summary>
        /// Both overrides are empty, so the base calls to add or remove the direction-edit
        /// interface do nothing here.
        /// </summary>
        protected override void AddDirectionEditInterface(DetachableDie die, Vec3 origin, Vec3 direction, Vec3 coneAxis, float coneAperture)
        {
        }

        protected override void RemoveDirectionEditInterface(DetachableDie die)
        {
        }

        #pragma warning restore CA1416

        #endregion DirectionEdit
    }

}
