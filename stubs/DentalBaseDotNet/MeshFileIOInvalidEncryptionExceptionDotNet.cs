// Stand-in for the CAD host's DentalBaseDotNet.MeshFileIOInvalidEncryptionExceptionDotNet (an encrypted mesh file
// whose key or certificate does not open it); not the host's code.
using System;

namespace DentalBaseDotNet
{
    public class MeshFileIOInvalidEncryptionExceptionDotNet : Exception
    {
        public MeshFileIOInvalidEncryptionExceptionDotNet()
            : base("The mesh file's encryption cannot be opened.")
        {
        }
    }
}
