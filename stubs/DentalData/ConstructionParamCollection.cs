// Stand-in for the CAD host's set of construction parameters (DentalData.ConstructionParamCollection); not the host's code.
using System.Collections.Generic;

namespace DentalData
{
    public class ConstructionParamCollection : List<ConstructionParam>
    {
        public ConstructionParamCollection(params ConstructionParam[] parameters)
            : base(parameters)
        {
        }

        /// <summary>Every construction parameter.</summary>
        public static ConstructionParamCollection All => new ConstructionParamCollection(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Cast<ConstructionParam>(System.Enum.GetValues(typeof(ConstructionParam))))));

        /// <summary>The construction parameters of the cloud crown generation: those named after it (none are named so here).</summary>
        public static ConstructionParamCollection CloudCrownGenParameters => new ConstructionParamCollection(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(All, p => p.ToString().StartsWith("CloudCrown"))));

        /// <summary>No construction parameter.</summary>
        public static ConstructionParamCollection None => new ConstructionParamCollection();

        /// <summary>The parameters of the anchor pin pillars.</summary>
        public static ConstructionParamCollection AnchorPinPillarParameters => new ConstructionParamCollection(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(All, p => p.ToString().StartsWith("ANCHOR_PIN_PILLAR_"))));

        /// <summary>The model builder's own parameters: none of the construction parameters the sources name (a model type brings its parameters).</summary>
        public static ConstructionParamCollection ModelBuilderParams => new ConstructionParamCollection();
    }
}
