// Stand-in for the CAD host's DentalData.SurgicalGuideData (the surgical guide data of a case);
// not the host's code. The sources use DentalData.SurgicalGuideData both as a namespace and as a
// type; it is a type (as DentalData.Config is).
namespace DentalData
{
    public class SurgicalGuideData
    {
        /// <summary>The case the data belongs to; set by the case.</summary>
        internal Jaw Jaw { get; set; }

        /// <summary>The first part of the type on the working jaw (upper or lower), or null.</summary>
        public ToothPart GetPartForWorkingJaw(JawType workingJaw, ToothPartType type)
        {
            return Jaw?.AllPartsOfType(type).Find(part => part.JawType == workingJaw);
        }
    }
}
