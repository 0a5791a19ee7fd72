/*
 * Quick-model variant of the die-with-bore processor. It applies only to settings whose model
 * class is ModelQuick, uses its own control type, and does not add or remove direction edit
 * interfaces. If the base run fails with anything other than a user break, the model class is
 * switched to ModelCommercial before the exception is rethrown.
 */
using System;
using DentalBaseDotNet;
using DentalData;


namespace DentalProcessors
{
    
    public class ModelQuickDieWithBoreProcessor : ModelDieWithBoreProcessor
    {
        public ModelQuickDieWithBoreProcessor()
        {
            this.ControlTypeName = "DentalProcessorControls.ModelQuickDieWithBoreProcessorControl";
        }

        public override void Run()
        {
            try
            {
                base.Run();                    
            }
            catch (UserBreakException ub)
            {
                throw ub;
            }
            catch (Exception ex)
            {
                // Did not work
                _modelBuilderSettings.ModelType.Class = ModelType.ClassType.ModelCommercial;
                throw ex;
            }
        }

        protected override bool IsApplicable(ModelBuilderSettings mbs)
        {
            return base.IsApplicable(mbs) && mbs.ModelType.Class == ModelType.ClassType.ModelQuick;
        }

        protected override void AddDirectionEditInterface(DetachableDie die, Vec3 origin, Vec3 direction, Vec3 coneAxis, float coneAperture)
        {
            // nothing to do
        }

        protected override void RemoveDirectionEditInterface(DetachableDie die)
        {
            // nothing to do
        }
    }
}
