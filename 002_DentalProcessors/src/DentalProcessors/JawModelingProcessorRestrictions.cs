/*
 * What a modelling step forbids its placement controls for every tooth (tooth scaling, the
 * symmetry features): null when the step has no rule of its own (the user's settings decide).
 */
namespace DentalProcessors
{
    public partial class JawModelingProcessor
    {
        public virtual bool? DisallowAnyToothScalingForAnyTooth()
        {
            return null;
        }

        public virtual bool? DisallowAnySymmetryFeature()
        {
            return null;
        }
    }
}
