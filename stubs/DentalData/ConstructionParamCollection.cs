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

        public ConstructionParamCollection Join(ConstructionParamCollection other)
        {
            var joined = new ConstructionParamCollection(ToArray());
            joined.AddRange(other);
            return joined;
        }

        /// <summary>
        /// For each of the parameters whose name starts with myEntityPrefix, the parameter named with
        /// newEntityPrefix instead (the base processor's) mapped to it (the derived processor's);
        /// parameters without the prefix, or whose base name is no parameter, are left out.
        /// </summary>
        public static System.Collections.Generic.Dictionary<ConstructionParam, ConstructionParam> GenerateDerivedConstructionParameterDictionaryWithPrefix(ConstructionParamCollection parameters, string myEntityPrefix, string newEntityPrefix)
        {
            var map = new System.Collections.Generic.Dictionary<ConstructionParam, ConstructionParam>();
            foreach (ConstructionParam p in parameters)
            {
                string name = p.ToString();
                ConstructionParam baseParam;
                if (name.StartsWith(myEntityPrefix, System.StringComparison.Ordinal) && System.Enum.TryParse(newEntityPrefix + name.Substring(myEntityPrefix.Length), out baseParam))
                    map[baseParam] = p;
            }
            return map;
        }

        public ConstructionParamCollection(IEnumerable<ConstructionParam> parameters)
            : base(parameters)
        {
        }

        /// <summary>
        /// The thimble crown's minimal thickness parameters (named ThimbleCrown... with MinThickness in
        /// the name; none is named so here), each under the base parameter it stands for.
        /// </summary>
        public static Dictionary<ConstructionParam, ConstructionParam> ThimbleCrownMinThicknessParametersConvertedToBaseParameters =>
            GenerateDerivedConstructionParameterDictionaryWithPrefix(new ConstructionParamCollection(System.Linq.Enumerable.Where(All, p => p.ToString().IndexOf("MinThickness", System.StringComparison.OrdinalIgnoreCase) >= 0)), "ThimbleCrown", "");

        /// <summary>The thimble crown bottom's own parameters (named ThimbleCrownBottom_...).</summary>
        public static ConstructionParamCollection ThimbleCrownBottomParameters => new ConstructionParamCollection(System.Linq.Enumerable.Where(All, p => p.ToString().StartsWith("ThimbleCrownBottom_")));

        /// <summary>The thimble crown bottom's parameters, each under the crown bottom's parameter it stands for.</summary>
        public static Dictionary<ConstructionParam, ConstructionParam> ThimbleCrownBottomParametersConvertedToBaseParameters =>
            GenerateDerivedConstructionParameterDictionaryWithPrefix(ThimbleCrownBottomParameters, "ThimbleCrownBottom_", "");

        /// <summary>Keeps the first of each parameter (the name is the host's).</summary>
        public void RemoveDuplictates()
        {
            var distinct = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(this));
            Clear();
            AddRange(distinct);
        }
    }
}
