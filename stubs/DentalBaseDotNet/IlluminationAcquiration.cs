// Stand-in for the CAD host's DentalBaseDotNet.IlluminationAcquiration (holds an object's lighting, e.g. blocks its
// relighting, while a computation runs on it, until disposed); not the host's code. Nothing is lit here: it only
// records that the object is held.
using System;

namespace DentalBaseDotNet
{
    public sealed class IlluminationAcquiration : IDisposable
    {
        public IlluminationAcquiration(ViewerObject obj, IlluminationAcquirationType type)
        {
            Object = obj;
            Type = type;
        }

        public ViewerObject Object { get; private set; }

        public IlluminationAcquirationType Type { get; }

        /// <summary>Whether the hold is still in force (until disposed).</summary>
        public bool IsHeld => Object != null;

        public void Dispose()
        {
            Object = null;
        }
    }
}
