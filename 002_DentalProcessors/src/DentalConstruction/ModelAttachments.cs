using System.Runtime.InteropServices;

namespace DentalConstruction
{
    /// <summary>
    /// The native attachment manager of a model's attachments: it lives in unmanaged memory (368 bytes, as its owner
    /// frees it) and is handled by pointer only.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 368)]
    public struct ModelAttachments
    {
        /// <summary>A native part of the model: the jaws it lies on (1 upper, 2 lower, 3 both).</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ModelPart
        {
            public int Jaws;
        }

        /// <summary>A native component of an attachment: a model part whose placement is valid or not (0).</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Component
        {
            public ModelPart Part;

            public int Valid;
        }
    }
}
