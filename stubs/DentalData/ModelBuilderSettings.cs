// Stand-in for the CAD host's DentalData.ModelBuilderSettings (the model builder's settings of a jaw: the
// chosen model type, its dies and parameters); not the host's code. Plain data: it keeps what is set.
using System.Collections.Generic;

namespace DentalData
{
    public class ModelBuilderSettings
    {
        /// <summary>The model is a plated model (no dies sawn out).</summary>
        public bool IsPlatedType { get; set; }

        /// <summary>The numbers of the teeth that get a die, or null.</summary>
        public List<int> TeethWithDies { get; set; }

        /// <summary>The teeth that get a die, by number, with the die's kind; or null.</summary>
        public Dictionary<int, string> TeethWithDiesExt { get; set; }

        /// <summary>The model type chosen (its die style, class, planes and parameters); null until chosen.</summary>
        public ModelType ModelType { get; set; }
    }
}
