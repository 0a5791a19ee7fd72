// Stand-in for the CAD host's DentalData.ToothCollection (a set of teeth given by kinds of teeth, as flags); not the host's code.
namespace DentalData
{
    public class ToothCollection
    {
        /// <summary>The kinds of teeth in the set, in the order the constructor takes them.</summary>
        public bool[] Flags { get; }

        public ToothCollection(params bool[] flags)
        {
            Flags = flags;
        }
    }
}
