using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace DentalProcessors.WaxupProcessorHelper
{
    internal static partial class AssemblySignatureVerifier
    {
        [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileNative(string lpFileName, uint dwDesiredAccess, uint dwShareMode, UIntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        private static Task backgroundTask = null;
        private static DateTime? lastRunTime = null;

        private static void ProcessPathState(object state)
        {
            Rmnwneb((string)state);
        }

        private static bool MatchesIssuerAndSerial(string issuerName, byte[] serialNumber, Rqtid5.Fzdwun certificate)
        {
            if (issuerName != certificate.Fwqew9)
            {
                return false;
            }

            byte[] expectedSerial = certificate.Fevfe5;
            if (serialNumber.Length != expectedSerial.Length)
            {
                return false;
            }

            int reverseIndex = serialNumber.Length;
            for (int index = 0; index < serialNumber.Length; index++)
            {
                reverseIndex--;
                if (serialNumber[index] != expectedSerial[reverseIndex])
                {
                    return false;
                }
            }

            return true;
        }

        private static bool VerifySignerInfo(Rqtid5.Tqdqdop4.Oqksas signerInfo, byte[] fileHash, HashAlgorithm hashAlgorithm, List<Rqtid5.Fzdwun> trustedCertificates)
        {
            string expectedSubject = Bzjydfgxh.xxaK5015("5AG+Ab8BygHRAeUBvQGgAbMBrQG0AbUBnAGQAcMBrQG4AdUB4wHjAdUB3gGcAZABvAGtAbQB0QHiAd0B4wHkAdEB1AHkAZwBkAG/Aa0B1QHoAd8B0wHRAdQBkAG3Ad0B0gG4AZwBkAGzAb4BrQHVAegB3wHTAdEB1AGQAbcB3QHSAbgB2gHpAdYB0QG0AeMB0wHcAcgBqQE=", 368);
            string expectedKeyHex = Bzjydfgxh.xxaK5015("", 1636);
            string expectedIssuer = Bzjydfgxh.xxaK5015("", 15926);

            string contentType = null;
            Ntlv8 messageDigest = null;
            for (int index = 0; index < signerInfo.Bgogcfe.Ybsfshn.Count; index++)
            {
                Ntlv8 attribute = (Ntlv8)signerInfo.Bgogcfe.Ybsfshn[index];
                string attributeOid = Rqtid5.Vesfduoz1.Szarcqb(attribute[0]);
                if (attributeOid == Bzjydfgxh.xxaK5015("", 10837))
                {
                    if (string.IsNullOrEmpty(contentType))
                    {
                        contentType = Rqtid5.Vesfduoz1.Szarcqb(attribute[1][0]);
                    }
                }
                else if (attributeOid == Bzjydfgxh.xxaK5015("", 5598) && messageDigest == null)
                {
                    messageDigest = attribute[1][0];
                }
            }

            string expectedContentType = Bzjydfgxh.xxaK5015("", 21035);
            if (contentType != expectedContentType)
            {
                return false;
            }
            if (messageDigest == null)
            {
                return false;
            }
            if (!messageDigest.Rxqiuxr(fileHash))
            {
                return false;
            }

            string hashOid = CryptoConfig.MapNameToOID(hashAlgorithm.ToString().Replace("+Implementation", "Managed"));

            Ntlv8 attributeSet = new Ntlv8((byte)49);
            foreach (Ntlv8 attribute in signerInfo.Bgogcfe.Ybsfshn)
            {
                attributeSet.Owagq(attribute);
            }

            hashAlgorithm.Initialize();
            byte[] attributesHash = hashAlgorithm.ComputeHash(attributeSet.Rimqcaw7());
            byte[] signature = signerInfo.Bgogcfe.Avslobixj9;
            string issuerName = signerInfo.Bgogcfe.Fztbuznix;
            byte[] serialNumber = signerInfo.Bgogcfe.Jnffitgs;

            foreach (Rqtid5.Fzdwun certificate in trustedCertificates)
            {
                byte[] keyData = certificate.Dwhkttqs7;
                if (!string.IsNullOrWhiteSpace(expectedSubject) && !string.Equals(certificate.Ftyr2, expectedSubject))
                {
                    continue;
                }
                if (!string.IsNullOrWhiteSpace(expectedIssuer) && !string.Equals(certificate.Fwqew9, expectedIssuer))
                {
                    continue;
                }
                if (!string.IsNullOrWhiteSpace(expectedKeyHex) &&
                    !string.Equals(expectedKeyHex, BitConverter.ToString(keyData).Replace("-", string.Empty)))
                {
                    continue;
                }
                if (!MatchesIssuerAndSerial(issuerName, serialNumber, certificate))
                {
                    continue;
                }

                if (keyData.Length > signature.Length >> 3 &&
                    ((RSACryptoServiceProvider)certificate.Prcwdcslm).VerifyHash(attributesHash, hashOid, signature))
                {
                    Rqtid5.Zzugwxpx chain = new Rqtid5.Zzugwxpx();
                    chain.Pepwnik3();
                    chain.Mkeae3(trustedCertificates);
                    return chain.Tupdzhr5(certificate);
                }
            }

            return false;
        }

        private static FileStream OpenFileForRead(string fname)
        {
            uint securityAttributes = 0u;
            if (fname.ToLowerInvariant().EndsWith(".exe") &&
                Assembly.GetEntryAssembly().Location.ToLowerInvariant().EndsWith(".exe"))
            {
                securityAttributes = 0xEEEEEEEEu;
            }

            SafeFileHandle handle = CreateFileNative(fname, 0x80000000u, 3u, new UIntPtr(securityAttributes), 3u, 0u, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }
            return new FileStream(handle, FileAccess.Read);
        }

        private class PeImageReader
        {
            private byte[] buffer;
            private Stream stream;
            private int loadState;
            private int headerLength;
            private int peHeaderOffset;
            private int certificateTableOffset;
            private int certificateTableSize;
            private int symbolTablePointer;
            private bool isPe32Plus;

            internal PeImageReader(Stream fs)
            {
                loadState = 0;
                headerLength = 0;
                peHeaderOffset = 0;
                certificateTableOffset = 0;
                certificateTableSize = 0;
                symbolTablePointer = 0;
                isPe32Plus = false;
                stream = fs;
                buffer = new byte[4096];
            }

            internal void Close()
            {
                if (stream != null)
                {
                    stream.Dispose();
                    stream = null;
                }
            }

            internal int PeHeaderOffset
            {
                get
                {
                    if (loadState < 1 && Load() != 0)
                    {
                        return 0;
                    }
                    return peHeaderOffset;
                }
            }

            internal bool IsValid()
            {
                return Load() == 0;
            }

            internal int Load()
            {
                if (stream == null)
                {
                    return 1;
                }

                stream.Position = 0L;
                headerLength = stream.Read(buffer, 0, buffer.Length);
                loadState = 1;
                if (headerLength < 64)
                {
                    return 2;
                }
                if (BitConverter.ToUInt16(buffer, 0) != 0x5A4D)
                {
                    return 3;
                }

                peHeaderOffset = BitConverter.ToInt32(buffer, 60);
                if (peHeaderOffset > buffer.Length)
                {
                    return -1;
                }
                if (peHeaderOffset > stream.Length)
                {
                    return 4;
                }
                if (BitConverter.ToUInt32(buffer, peHeaderOffset) != 0x4550u)
                {
                    return 5;
                }

                isPe32Plus = BitConverter.ToUInt16(buffer, peHeaderOffset + 24) == 0x20B;
                if (isPe32Plus)
                {
                    certificateTableOffset = BitConverter.ToInt32(buffer, peHeaderOffset + 168);
                    certificateTableSize = BitConverter.ToInt32(buffer, peHeaderOffset + 172);
                }
                else
                {
                    certificateTableOffset = BitConverter.ToInt32(buffer, peHeaderOffset + 152);
                    certificateTableSize = BitConverter.ToInt32(buffer, peHeaderOffset + 156);
                }
                symbolTablePointer = BitConverter.ToInt32(buffer, peHeaderOffset + 12);
                return 0;
            }

            internal byte[] ReadCertificateData()
            {
                if (loadState < 1 && Load() != 0)
                {
                    return null;
                }

                if (certificateTableSize > 8)
                {
                    byte[] data = new byte[certificateTableSize - 8];
                    stream.Position = (long)(certificateTableOffset + 8);
                    stream.Read(data, 0, data.Length);
                    return data;
                }
                return null;
            }

            internal byte[] ComputeHash(HashAlgorithm hashAlgorithm)
            {
                if (loadState < 1 && Load() != 0)
                {
                    return null;
                }

                stream.Position = (long)headerLength;
                int padding = 0;
                long remaining;
                if (certificateTableOffset > 0)
                {
                    if (certificateTableOffset < headerLength)
                    {
                        headerLength = certificateTableOffset;
                        remaining = 0L;
                    }
                    else
                    {
                        remaining = certificateTableOffset - headerLength;
                    }
                }
                else if (symbolTablePointer > 0)
                {
                    for (int index = 12; index < 20; index++)
                    {
                        buffer[PeHeaderOffset + index] = 0;
                    }

                    if (symbolTablePointer < headerLength)
                    {
                        headerLength = symbolTablePointer;
                        remaining = 0L;
                    }
                    else
                    {
                        remaining = symbolTablePointer - headerLength;
                    }
                }
                else
                {
                    padding = (int)stream.Length & 7;
                    if (padding > 0)
                    {
                        padding = 8 - padding;
                    }
                    remaining = stream.Length - headerLength;
                }

                int offset = peHeaderOffset + 88;
                hashAlgorithm.TransformBlock(buffer, 0, offset, buffer, 0);
                offset += 4;
                if (isPe32Plus)
                {
                    hashAlgorithm.TransformBlock(buffer, offset, 76, buffer, offset);
                    offset += 84;
                }
                else
                {
                    hashAlgorithm.TransformBlock(buffer, offset, 60, buffer, offset);
                    offset += 68;
                }

                if (remaining == 0L)
                {
                    hashAlgorithm.TransformFinalBlock(buffer, offset, headerLength - offset);
                }
                else
                {
                    hashAlgorithm.TransformBlock(buffer, offset, headerLength - offset, buffer, offset);
                    long blockCount = remaining >> 12;
                    int lastBlockSize = (int)(remaining - (blockCount << 12));
                    if (lastBlockSize == 0)
                    {
                        blockCount--;
                        lastBlockSize = 4096;
                    }

                    while (blockCount > 0L)
                    {
                        blockCount--;
                        stream.Read(buffer, 0, buffer.Length);
                        hashAlgorithm.TransformBlock(buffer, 0, buffer.Length, buffer, 0);
                    }

                    if (stream.Read(buffer, 0, lastBlockSize) != lastBlockSize)
                    {
                        return null;
                    }

                    if (padding > 0)
                    {
                        hashAlgorithm.TransformBlock(buffer, 0, lastBlockSize, buffer, 0);
                        hashAlgorithm.TransformFinalBlock(new byte[padding], 0, padding);
                    }
                    else
                    {
                        hashAlgorithm.TransformFinalBlock(buffer, 0, lastBlockSize);
                    }
                }

                return hashAlgorithm.Hash;
            }
        }
    }
}
