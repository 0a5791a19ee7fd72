// Stand-in for the CAD host's DentalData.AttachmentSettings (a placed attachment as saved with the case); not the host's code. Plain data.
using System.Collections.Generic;
using DentalBaseDotNet;

namespace DentalData
{
    public class AttachmentSettings
    {
        public string library_keyword;

        public bool initially_on_upper_jaw;

        /// <summary>The placement in model space.</summary>
        public Matrix4 location;

        public ModelType.Attachment model_type_attachment_def;

        public Dictionary<string, double> parameters;
    }
}
