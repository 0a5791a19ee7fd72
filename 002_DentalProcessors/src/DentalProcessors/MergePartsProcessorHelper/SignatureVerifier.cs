using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.IO;
using System.Reflection;
namespace DentalProcessors.MergePartsProcessorHelper
{
    static partial class SignatureVerifier
    {
        [DllImport("kernel32.dll", EntryPoint="CreateFile", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern SafeFileHandle OF(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            UIntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        private static void RunWithState(object state)
        {
            Rmnwneb((String) state);
        }

        private static bool IsMatchingIssuerAndSerial(string issuerName, byte[] serialNumber, Rqtid5.Fzdwun certificate)
        {
            if (issuerName != certificate.Fwqew9)
            {
                return false;
            }
            byte[] certificateSerial = certificate.Fevfe5;
            int length = serialNumber.Length;
            if (length != certificateSerial.Length)
            {
                return false;
            }
            int reverseIndex = length;
            for (int index = 0; index < length; index++)
            {
                reverseIndex--;
                if (serialNumber[index] != certificateSerial[reverseIndex])
                {
                    return false;
                }
            }
            return true;
        }

        private static bool VerifySignerInfo(Rqtid5.Tqdqdop4.Oqksas signerInfo, byte[] messageDigest, HashAlgorithm hashAlgorithm, List<Rqtid5.Fzdwun> certificates)
        {
            string subjectFilter = Bzjydfgxh.xxaK5015("5AG+Ab8BygHRAeUBvQGgAbMBrQG0AbUBnAGQAcMBrQG4AdUB4wHjAdUB3gGcAZABvAGtAbQB0QHiAd0B4wHkAdEB1AHkAZwBkAG/Aa0B1QHoAd8B0wHRAdQBkAG3Ad0B0gG4AZwBkAGzAb4BrQHVAegB3wHTAdEB1AGQAbcB3QHSAbgB2gHpAdYB0QG0AeMB0wHcAcgBqQE=", 368);
            string certificateFilter = Bzjydfgxh.xxaK5015("", 1636);
            string issuerFilter = Bzjydfgxh.xxaK5015("", 15926);
            string contentType = null;
            Ntlv8 digestAttribute = null;
            int index = 0;
            if (0 < signerInfo.Bgogcfe.Ybsfshn.Count)
            {
                do
                {
                    Ntlv8 attribute = (Ntlv8)signerInfo.Bgogcfe.Ybsfshn[index];
                    string attributeId = Rqtid5.Vesfduoz1.Szarcqb(attribute[0]);
                    if (attributeId == Bzjydfgxh.xxaK5015("", 10837))
                    {
                        if (string.IsNullOrEmpty(contentType))
                        {
                            contentType = Rqtid5.Vesfduoz1.Szarcqb(attribute[1][0]);
                        }
                    }
                    else if (attributeId == Bzjydfgxh.xxaK5015("", 5598))
                    {
                        if (null == digestAttribute)
                        {
                            digestAttribute = attribute[1][0];
                        }
                    }

                    index++;
                }
                while (index < signerInfo.Bgogcfe.Ybsfshn.Count);
            }

            if (contentType != Bzjydfgxh.xxaK5015("", 21035))
            {
                return false;
            }
            if (null == digestAttribute)
            {
                return false;
            }

            if (!digestAttribute.Rxqiuxr(messageDigest))
            {
                return false;
            }

            string algorithmName = hashAlgorithm.ToString();
            string algorithmOid = CryptoConfig.MapNameToOID(algorithmName.Replace("+Implementation", "Managed"));
            Ntlv8 signedAttributes = new Ntlv8((byte)0x31);
            System.Collections.IEnumerator attributes = signerInfo.Bgogcfe.Ybsfshn.GetEnumerator();
            try
            {
                while (attributes.MoveNext())
                {
                    Ntlv8 attribute = (Ntlv8)attributes.Current;
                    signedAttributes.Owagq(attribute);
                }
            }
            finally
            {
                IDisposable disposable = attributes as IDisposable;
                if (null != disposable)
                {
                    disposable.Dispose();
                }
            }

            hashAlgorithm.Initialize();
            byte[] attributesHash = hashAlgorithm.ComputeHash(signedAttributes.Rimqcaw7());
            byte[] signature = signerInfo.Bgogcfe.Avslobixj9;
            string issuerName = signerInfo.Bgogcfe.Fztbuznix;
            byte[] serialNumber = signerInfo.Bgogcfe.Jnffitgs;
            foreach (Rqtid5.Fzdwun certificate in certificates)
            {
                byte[] certificateData = certificate.Dwhkttqs7;
                if (string.IsNullOrWhiteSpace(subjectFilter) || (string.Equals(certificate.Ftyr2, subjectFilter)))
                {
                    if (string.IsNullOrWhiteSpace(issuerFilter) || (string.Equals(certificate.Fwqew9, issuerFilter)))
                    {
                        if (string.IsNullOrWhiteSpace(certificateFilter))
                        {
                            if (!IsMatchingIssuerAndSerial(issuerName, serialNumber, certificate))
                            {
                                continue;
                            }
                        }
                        else
                        {
                            string certificateHex = System.BitConverter.ToString(certificateData).Replace("-", string.Empty);
                            if (!string.Equals(certificateFilter, certificateHex) || !IsMatchingIssuerAndSerial(issuerName, serialNumber, certificate))
                            {
                                continue;
                            }
                        }

                        if ((certificateData.Length > (signature.Length >> 3))
                                && ((RSACryptoServiceProvider)certificate.Prcwdcslm).VerifyHash(attributesHash, algorithmOid, signature))
                        {
                            Rqtid5.Zzugwxpx chain = new Rqtid5.Zzugwxpx();
                            chain.Pepwnik3();
                            chain.Mkeae3(certificates);
                            return chain.Tupdzhr5(certificate);
                        }
                    }
                }
            }

            return false;
        }
        
        private static FileStream OF2(string fname)
        {
            IntPtr iso = IntPtr.Zero;
            uint iso2;
            string fname2 = fname.ToLowerInvariant();
            if (fname2.EndsWith(".exe"))
            {

                string entryLocation = Assembly.GetEntryAssembly().Location.ToLowerInvariant();
                if (entryLocation.EndsWith(".exe"))
                {
                    iso2 = 0xEEEEEEEE;
                }
                else
                {
                    iso2 = 0;
                }
            }
            else
            {
                iso2 = 0;
            }

            UIntPtr iso3 = new UIntPtr(iso2);

            SafeFileHandle handle = OF(fname, 0x80000000, 3, iso3, 3, 0, iso);

            if (handle.IsInvalid)
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }

            return new FileStream(handle, FileAccess.Read);
        }
        
        private class PortableExecutableFile
        {
            private byte[] buffer;
            private Stream stream;
            private int headerState;
            private int headerLength;
            private int peHeaderOffset;
            private int certificateTableOffset;
            private int certificateTableSize;
            private int symbolTableOffset;
            private bool isPe32Plus;

            internal PortableExecutableFile(Stream fs)
            {
                headerState = 0;
                headerLength = 0;
                peHeaderOffset = 0;
                certificateTableOffset = 0;
                certificateTableSize = 0;
                symbolTableOffset = 0;
                isPe32Plus = false;
                stream = fs;
                headerState = 0;
                buffer = new byte[0x1000];
            }

            internal void Close()
            {
                Stream current = stream;
                if (null != current)
                {
                    current.Dispose();
                    stream = null;
                }
            }


            internal int PeHeaderOffset
            {
                get
                {
                    if ((headerState < 1) && (0 != ReadHeaders()))
                    {
                        return 0;
                    }
                    return peHeaderOffset;
                }
            }

            [return: MarshalAs(UnmanagedType.U1)]
            internal bool IsValid()
            {
                return (0 == ReadHeaders()) ? true : false;
            }

            internal int ReadHeaders()
            {
                Stream current;
                int offset;
                current = stream;
                if (null == current)
                {
                    return 1;
                }
                current.Position = 0;
                headerLength = current.Read(buffer, 0, buffer.Length);
                headerState = 1;
                if (headerLength < 64)
                {
                    return 2;
                }
                if (System.BitConverter.ToUInt16(buffer, 0) != 0x5A4D)
                {
                    GC.KeepAlive(this);
                    return 3;
                }
                peHeaderOffset = offset = System.BitConverter.ToInt32(buffer, 60);
                if (offset < 0 || offset > buffer.Length || offset > headerLength - 26)
                {
                    return - 1;
                }
                int signatureOffset = peHeaderOffset;
                if (signatureOffset > stream.Length)
                {
                    GC.KeepAlive(this);
                    return 4;
                }
                if (System.BitConverter.ToUInt32(buffer, signatureOffset) != 0x4550)
                {
                    GC.KeepAlive(this);
                    return 5;
                }
                bool pe32Plus = (0x20B == System.BitConverter.ToUInt16(buffer, (peHeaderOffset + 24))) ? true : false;
                if (peHeaderOffset > headerLength - (pe32Plus ? 176 : 160))
                {
                    GC.KeepAlive(this);
                    return - 1;
                }
                isPe32Plus = pe32Plus;
                if (pe32Plus)
                {
                    certificateTableOffset = System.BitConverter.ToInt32(buffer, (peHeaderOffset + 168));
                    certificateTableSize = System.BitConverter.ToInt32(buffer, (peHeaderOffset + 172));
                }
                else
                {
                    certificateTableOffset = System.BitConverter.ToInt32(buffer, (peHeaderOffset + 152));
                    certificateTableSize = System.BitConverter.ToInt32(buffer, (peHeaderOffset + 156));
                }
                symbolTableOffset = System.BitConverter.ToInt32(buffer, (peHeaderOffset + 12));
                GC.KeepAlive(this);
                return 0;
            }

            internal byte[] GetCertificateTable()
            {
                if ((headerState < 1) && (0 != ReadHeaders()))
                {
                    return null;
                }
                byte[] table;                
                int tableSize = certificateTableSize;
                if (tableSize > 0x8)
                {
                    table = new byte[(tableSize - 0x8)];
                    stream.Position = (0x8 + certificateTableOffset);
                    stream.Read(table, 0, table.Length);
                    GC.KeepAlive(this);
                    return table;
                }
                return null;
            }

            internal byte[] ComputeImageHash(HashAlgorithm hashAlgorithm)
            {
                int offset;
                int tableOffset;
                long blockCount;
                long hashedLength;
                int lastBlockLength;
                byte[] data;
                if ((headerState < 1) && (0 != ReadHeaders()))
                {
                    return null;
                }
                stream.Position = headerLength;
                int paddingLength = 0x0;
                tableOffset = certificateTableOffset;
                if (tableOffset > 0)
                {
                    int readLength = headerLength;
                    if (tableOffset < readLength)
                    {
                        headerLength = tableOffset;
                        hashedLength = 0;
                    }
                    else
                    {
                        hashedLength = tableOffset - readLength;
                    }
                }
                else if (symbolTableOffset > 0)
                {
                    int index = 0xC + PeHeaderOffset;
                    buffer[index] = 0x0;
                    index = PeHeaderOffset + 0xD;
                    buffer[index] = 0x0;
                    index = PeHeaderOffset + 0xE;
                    buffer[index] = 0x0;
                    index = PeHeaderOffset + 0xF;
                    buffer[index] = 0x0;
                    index = PeHeaderOffset + 0x10;
                    buffer[index] = 0x0;
                    index = PeHeaderOffset + 0x11;
                    buffer[index] = 0x0;
                    index = PeHeaderOffset + 0x12;
                    buffer[index] = 0x0;
                    index = PeHeaderOffset + 0x13;
                    buffer[index] = 0x0;
                    tableOffset = symbolTableOffset;
                    int readLength = headerLength;
                    if (tableOffset < readLength)
                    {
                        headerLength = tableOffset;
                        hashedLength = 0;
                    }
                    else
                    {
                        hashedLength = tableOffset - readLength;
                    }
                }
                else
                {
                    paddingLength = (0x7 & (int)stream.Length);
                    if (paddingLength > 0)
                    {
                        paddingLength = (0x8 - paddingLength);
                    }
                    hashedLength = stream.Length - headerLength;
                }
                offset = peHeaderOffset + 0x58;
                data = buffer;
                hashAlgorithm.TransformBlock(data, 0, offset, data, 0);
                offset += 0x4;
                if (isPe32Plus)
                {
                    data = buffer;
                    hashAlgorithm.TransformBlock(data, offset, 0x4C, data, offset);
                    offset += 0x54;
                }
                else
                {
                    data = buffer;
                    hashAlgorithm.TransformBlock(data, offset, 0x3C, data, offset);
                    offset += 0x44;
                }
                if (hashedLength == 0)
                {
                    hashAlgorithm.TransformFinalBlock(buffer, offset, (headerLength - offset));
                }
                else
                {
                    data = buffer;
                    hashAlgorithm.TransformBlock(data, offset, (headerLength - offset), data, offset);
                    blockCount = (hashedLength >> 0xC);
                    lastBlockLength = (int)(hashedLength - (blockCount << 0xC));
                    if (lastBlockLength == 0)
                    {
                        blockCount = (blockCount - 0x1);
                        lastBlockLength = 0x1000;
                    }
                    if (blockCount > 0)
                    {
                        do
                        {
                            blockCount--;
                            data = buffer;
                            stream.Read(data, 0, data.Length);
                            data = buffer;
                            hashAlgorithm.TransformBlock(data, 0, data.Length, data, 0);
                        }
                        while (blockCount > 0);
                    }
                    if (stream.Read(buffer, 0, lastBlockLength) != lastBlockLength)
                    {
                        GC.KeepAlive(this);
                        return null;
                    }
                    if (paddingLength > 0)
                    {
                        data = buffer;
                        hashAlgorithm.TransformBlock(data, 0, lastBlockLength, data, 0);
                        hashAlgorithm.TransformFinalBlock(new byte[paddingLength], 0x0, paddingLength);
                    }
                    else
                    {
                        hashAlgorithm.TransformFinalBlock(buffer, 0, lastBlockLength);
                    }
                }
                byte[] hash = hashAlgorithm.Hash;
                GC.KeepAlive(this);
                return hash;
            }
        }
        private static Task verificationTask = null;
        private static DateTime? lastVerificationTime = null;
    }
}
