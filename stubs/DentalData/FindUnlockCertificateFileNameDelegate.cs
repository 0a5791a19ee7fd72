// Stand-in for the CAD host's DentalData.FindUnlockCertificateFileNameDelegate (finds the certificate that unlocks a
// protected library file; the host sets it); not the host's code.
namespace DentalData
{
    /// <summary>The certificate file that unlocks the file, or null/blank when there is none.</summary>
    public delegate string FindUnlockCertificateFileNameDelegate(object owner, string fileName);
}
