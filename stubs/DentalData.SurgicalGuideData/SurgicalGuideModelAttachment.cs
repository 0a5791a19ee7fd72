// Stand-in for the CAD host's DentalData.SurgicalGuideData.SurgicalGuideModelAttachment (an attachment of a guide as
// saved with the case); not the host's code. Plain data.
using System.Collections.Generic;
using DentalBaseDotNet;

namespace DentalData
{
    public partial class SurgicalGuideData
    {
        public class SurgicalGuideModelAttachment
        {
            public string LibraryKeyword;

            public SurgicalGuideModelAttachment Peer;

            /// <summary>The placement in model space.</summary>
            public Matrix4 Location;

            public ModelType.Attachment ModelTypeAttachment;

            public Dictionary<string, double> Parameters;

            public bool IsConnector;
        }
    }
}
