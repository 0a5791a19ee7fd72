/*
 * Verifies the embedded signature of a PE file. PeImage reads the first 4096 bytes and parses the
 * MZ and PE headers to locate the certificate table. It hashes the image while leaving out the
 * checksum field and the certificate-table directory entry, then streams the rest in 4096-byte
 * blocks up to the certificate table, the symbol table or the end of the file. GetCertificateData
 * returns the table contents after their 8-byte header. VerifySignerInfo requires specific signed
 * attributes and hashes them as a SET. It then looks for a certificate matching the signer's
 * issuer and reversed serial, checks the RSA signature with it and finishes with a chain check.
 * OpenFileForRead supplies the stream through a direct CreateFile call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace DentalProcessors.ModelProcessorHelper1
{
    static partial class Ygrcsv8
    {
        /// <summary>
        /// Called by OpenFileForRead with GENERIC_READ access, read/write sharing and
        /// OPEN_EXISTING.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFile", SetLastError = true, CharSet = CharSet.Unicode)]
        [MethodImplAttribute(MethodImplOptions.ForwardRef)]
        static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, nuint lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, nint hTemplateFile);
        private static System.Threading.Tasks.Task? s_verificationTask = null;
        private static DateTime? s_verificationTime = null;
        /// <summary>
        /// Takes an object so it can serve as a thread or task start routine; the argument must be
        /// a string.
        /// </summary>
        private static void VerifyFileWorker(object fileName)
        {
            Rmnwneb((string)fileName);
        }

        private class PeImage
        {
            /// <summary>
            /// Holds the first 4096 bytes of the file; every header field is read from this buffer.
            /// </summary>
            private byte[] _buffer;
            private Stream? _stream;
            /// <summary>
            /// 0 until ReadHeaders runs, then 1 whatever its result; the lazy callers only parse
            /// the headers when it is still 0.
            /// </summary>
            private int _headerState;
            private int _bytesRead;
            private int _peHeaderOffset;
            private int _certificateTableOffset;
            private int _certificateTableSize;
            private int _symbolTablePointer;
            private bool _isPe32Plus;
            internal PeImage(Stream fs)
            {
                _headerState = 0;
                _bytesRead = 0;
                _peHeaderOffset = 0;
                _certificateTableOffset = 0;
                _certificateTableSize = 0;
                _symbolTablePointer = 0;
                _isPe32Plus = false;
                _stream = fs;
                _headerState = 0;
                _buffer = new byte[4096];
            }
            internal void Close()
            {
                Stream? stream = _stream;
                if (stream != null)
                {
                    stream.Dispose();
                    _stream = null;
                }
            }
            internal int PeHeaderOffset
            {
                get
                {
                    if (_headerState < 1 && ReadHeaders() != 0)
                    {
                        return 0;
                    }
                    return _peHeaderOffset;
                }
            }
            internal bool IsValidImage()
            {
                return ReadHeaders() == 0;
            }
            /// <summary>
            /// Return codes: 0 success, 1 no stream, 2 fewer than 64 bytes, 3 no MZ signature, -1
            /// header offset beyond the buffer, 4 offset beyond the stream, 5 no PE signature.
            /// </summary>
            internal int ReadHeaders()
            {
                bool isPe32Plus;
                int peHeaderOffset, bytesRead;
                Stream? stream = _stream;
                if (stream == null)
                {
                    return 1;
                }
                stream.Position = 0;
                bytesRead = _stream.Read(_buffer, 0, _buffer.Length);
                _bytesRead = bytesRead;
                _headerState = 1;
                if (bytesRead < 64)
                {
                    return 2;
                }
                if (BitConverter.ToUInt16(_buffer, 0) != 0x5A4D)
                {
                    return 3;
                }
                // e_lfanew, at offset 60 of the DOS header, gives the PE header position.
                peHeaderOffset = BitConverter.ToInt32(_buffer, 60);
                _peHeaderOffset = peHeaderOffset;
                if (peHeaderOffset > _buffer.Length)
                {
                    return -1;
                }
                if (_peHeaderOffset > _stream.Length)
                {
                    return 4;
                }
                if (BitConverter.ToUInt32(_buffer, _peHeaderOffset) != 0x4550)
                {
                    return 5;
                }
                // Magic 0x20B marks PE32+. The certificate-table directory entry sits at
                // optional-header offset 144 for PE32+ and 128 for PE32, which is PE header plus
                // 168 or 152.
                isPe32Plus = BitConverter.ToUInt16(_buffer, _peHeaderOffset + 24) == 0x20B;
                _isPe32Plus = isPe32Plus;
                if (isPe32Plus)
                {
                    _certificateTableOffset = BitConverter.ToInt32(_buffer, _peHeaderOffset + 168);
                    _certificateTableSize = BitConverter.ToInt32(_buffer, _peHeaderOffset + 172);
                }
                else
                {
                    _certificateTableOffset = BitConverter.ToInt32(_buffer, _peHeaderOffset + 152);
                    _certificateTableSize = BitConverter.ToInt32(_buffer, _peHeaderOffset + 156);
                }
                // PointerToSymbolTable, at offset 12 of the COFF header.
                _symbolTablePointer = BitConverter.ToInt32(_buffer, _peHeaderOffset + 12);
                return 0;
            }
            internal byte[]? GetCertificateData()
            {
                if (_headerState < 1 && ReadHeaders() != 0)
                {
                    return null;
                }
                byte[] certificateData;
                int certificateTableSize = _certificateTableSize;
                // The table starts with an 8-byte header that is skipped. For example, a size of
                // 1000 reads 992 bytes from offset + 8.
                if (certificateTableSize > 8)
                {
                    certificateData = new byte[certificateTableSize - 8];
                    _stream.Position = _certificateTableOffset + 8;
                    _stream.Read(certificateData, 0, certificateData.Length);
                    return certificateData;
                }
                return null;
            }
            internal byte[]? ComputeHash(HashAlgorithm hashAlgorithm)
            {
                if (_headerState < 1 && ReadHeaders() != 0)
                {
                    return null;
                }
                // Streaming resumes right after the buffered bytes.
                _stream.Position = _bytesRead;
                int padding = 0;
                long remaining;
                int certificateTableOffset = _certificateTableOffset;
                // The hashed range ends at the certificate table. If the table starts inside the
                // buffer, _bytesRead is cut back so that later buffered bytes are not hashed.
                if (certificateTableOffset > 0)
                {
                    int bytesRead = _bytesRead;
                    if (certificateTableOffset < bytesRead)
                    {
                        _bytesRead = certificateTableOffset;
                        remaining = 0;
                    }
                    else
                    {
                        remaining = certificateTableOffset - bytesRead;
                    }
                }
                else
                {
                    // Without a certificate table, the symbol table ends the range.
                    // PointerToSymbolTable and NumberOfSymbols (PE header bytes 12–19) are zeroed
                    // in the buffer first.
                    if (_symbolTablePointer > 0)
                    {
                        for (int offset = 12; offset < 20; offset++)
                        {
                            _buffer[PeHeaderOffset + offset] = 0;
                        }

                        int symbolTablePointer = _symbolTablePointer;
                        int bytesRead = _bytesRead;
                        if (symbolTablePointer < bytesRead)
                        {
                            _bytesRead = symbolTablePointer;
                            remaining = 0;
                        }
                        else
                        {
                            remaining = symbolTablePointer - bytesRead;
                        }
                    }
                    else
                    {
                        // Otherwise the whole file is hashed, zero-padded to a multiple of 8. For
                        // example, a length of 1029 gives 1029 & 7 = 5, so padding is 3.
                        padding = (int)_stream.Length & 7;
                        if (padding > 0)
                        {
                            padding = 8 - padding;
                        }
                        long bytesRead = _bytesRead;
                        remaining = _stream.Length - bytesRead;
                    }
                }
                // Hashes everything before the checksum field at PE header + 88, then skips its 4
                // bytes.
                int position = _peHeaderOffset + 88;
                hashAlgorithm.TransformBlock(_buffer, 0, position, _buffer, 0);

                position += 4;
                if (_isPe32Plus)
                {
                    // Hashes up to the certificate-table directory entry and skips its 8 bytes: 76
                    // + 8 = 84 for PE32+, 60 + 8 = 68 for PE32.
                    hashAlgorithm.TransformBlock(_buffer, position, 76, _buffer, position);
                    position += 84;
                }
                else
                {
                    hashAlgorithm.TransformBlock(_buffer, position, 60, _buffer, position);
                    position += 68;
                }
                if (remaining == 0) { hashAlgorithm.TransformFinalBlock(_buffer, position, _bytesRead - position); }
                else
                {
                    hashAlgorithm.TransformBlock(_buffer, position, _bytesRead - position, _buffer, position);

                    // Splits the remaining bytes into full 4096-byte blocks plus a last block. For
                    // example, 10000 gives 2 blocks and a last block of 1808. 8192 gives 2 and 0,
                    // adjusted to 1 block and a last block of 4096, so the final read is never
                    // empty.
                    long blockCount = remaining >> 12;
                    int lastBlockSize = (int)(remaining - (blockCount << 12));
                    if (lastBlockSize == 0)
                    {
                        blockCount--;
                        lastBlockSize = 4096;
                    }
                    if (blockCount > 0)
                    {
                        do
                        {
                            blockCount--;
                            _stream.Read(_buffer, 0, _buffer.Length);
                            hashAlgorithm.TransformBlock(_buffer, 0, _buffer.Length, _buffer, 0);
                        } while (blockCount > 0);
                    }

                    // A short read of the last block yields null instead of a hash.
                    if (_stream.Read(_buffer, 0, lastBlockSize) != lastBlockSize)
                    {
                        return null;
                    }

                    if (padding > 0)
                    {
                        hashAlgorithm.TransformBlock(_buffer, 0, lastBlockSize, _buffer, 0);
                        hashAlgorithm.TransformFinalBlock(new byte[padding], 0, padding);
                    }
                    else
                    {
                        hashAlgorithm.TransformFinalBlock(_buffer, 0, lastBlockSize);
                    }
                }
                byte[] hash = hashAlgorithm.Hash;
                return hash;
            }
        }

        /// <summary>
        /// Opens an existing file read-only and throws on failure; disposing the returned
        /// FileStream closes the handle.
        /// </summary>
        private static FileStream OpenFileForRead(string fname)
        {
            var lowerName = fname.ToLowerInvariant();
            uint securityAttributes = (lowerName.EndsWith(".exe") && Assembly.GetEntryAssembly().Location.ToLowerInvariant().EndsWith(".exe")) ? 0xEEEEEEEE : 0;
            nuint securityAttributesPointer = new nuint(securityAttributes);
            SafeFileHandle handle = CreateFile(fname, 0x80000000, 3, securityAttributesPointer, 3, 0, new nint(0));
            if (handle.IsInvalid)
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }
            return new FileStream(handle, FileAccess.Read);
        }

        /// <summary>
        /// Requires the name to equal the certificate's Fwqew9 and the serial to equal the
        /// certificate's serial in reverse byte order. For example, {01,02,03} matches a stored
        /// {03,02,01}; a different length never matches.
        /// </summary>
        private static bool IdentifierMatches(string name, byte[] serialNumber, Rqtid5.Fzdwun certificate)
        {
            if (name != certificate.Fwqew9)
            {
                return false;
            }
            int index, reverseIndex, length;
            byte[] certificateSerial = certificate.Fevfe5;
            length = serialNumber.Length;
            if (length != certificateSerial.Length)
            {
                return false;
            }
            reverseIndex = length;
            index = 0;
            if (0 < length)
            {
                do
                {
                    reverseIndex--;
                    if (serialNumber[index] != certificateSerial[reverseIndex])
                    {
                        return false;
                    }
                    index++;
                } while (index < length);
            }
            return true;
        }

        private static bool VerifySignerInfo(Rqtid5.Tqdqdop4.Oqksas signerInfo, byte[] messageDigest, HashAlgorithm hashAlgorithm, List<Rqtid5.Fzdwun> certificates)
        {
            string signerFilter = Bzjydfgxh.xxaK5015("5AG+Ab8BygHRAeUBvQGgAbMBrQG0AbUBnAGQAcMBrQG4AdUB4wHjAdUB3gGcAZABvAGtAbQB0QHiAd0B4wHkAdEB1AHkAZwBkAG/Aa0B1QHoAd8B0wHRAdQBkAG3Ad0B0gG4AZwBkAGzAb4BrQHVAegB3wHTAdEB1AGQAbcB3QHSAbgB2gHpAdYB0QG0AeMB0wHcAcgBqQE=", 368);
            string expectedCertificateHash = Bzjydfgxh.xxaK5015("", 1636);
            string expectedAlgorithmOid = Bzjydfgxh.xxaK5015("", 15926);
            string orderId = null;
            Ntlv8 sessionKey = null;
            // Scans the signed attributes. Element 0 names the attribute and element 1 holds its
            // values. Only the first OrderID and the first SessionKey are kept.
            for (int index = 0; index < signerInfo.Bgogcfe.Ybsfshn.Count; index++)
            {
                Ntlv8 attribute = (Ntlv8)signerInfo.Bgogcfe.Ybsfshn[index];
                switch (Rqtid5.Vesfduoz1.Szarcqb(attribute[0]))
                {
                    case "OrderID":
                        if (string.IsNullOrEmpty(orderId))
                        {
                            orderId = Rqtid5.Vesfduoz1.Szarcqb(attribute[1][0]);
                        }
                        break;
                    case "SessionKey":
                        if (sessionKey == null)
                        {
                            sessionKey = attribute[1][0];
                        }
                        break;
                }
            }
            // The signer must carry this exact OrderID and a SessionKey attribute, and that
            // attribute must pass Rxqiuxr against messageDigest; otherwise the check fails before
            // any signature work.
            if (orderId != "48C547C7EB4FA85B8E4A554369AB4EF4")
                return false;
            if (sessionKey == null)
                return false;
            if (!sessionKey.Rxqiuxr(messageDigest))
                return false;
            // Rebuilds the signed attributes under tag 49 (0x31, a DER SET), the form a CMS
            // signature over signed attributes is computed on.
            Ntlv8 signedAttributes = new Ntlv8(49);
            foreach (Ntlv8 attribute in signerInfo.Bgogcfe.Ybsfshn) { signedAttributes.Owagq(attribute); }
            // Resets the algorithm, so earlier use of the same instance does not affect this hash.
            hashAlgorithm.Initialize();
            var signedAttributesHash = hashAlgorithm.ComputeHash(signedAttributes.Rimqcaw7());

            string algorithmName = hashAlgorithm.ToString();
            string algorithmOid = CryptoConfig.MapNameToOID(algorithmName.Replace("+Implementation", "Managed"));
            byte[] signature = signerInfo.Bgogcfe.Avslobixj9;
            string issuerName = signerInfo.Bgogcfe.Fztbuznix;
            byte[] serialNumber = signerInfo.Bgogcfe.Jnffitgs;
            // The first certificate that passes the filters, the identifier match and the RSA
            // check decides the result through the chain check; if none does, the result is false.
            foreach (Rqtid5.Fzdwun certificate in certificates)
            {
                byte[] certificateHash = certificate.Dwhkttqs7;
                // Each filter applies only when its string is not blank.
                if (string.IsNullOrWhiteSpace(signerFilter) || string.Equals(certificate.Ftyr2, signerFilter))
                {
                    if (string.IsNullOrWhiteSpace(expectedAlgorithmOid) || string.Equals(certificate.Fwqew9, expectedAlgorithmOid))
                    {
                        if (string.IsNullOrWhiteSpace(expectedCertificateHash))
                        {
                            if (!IdentifierMatches(issuerName, serialNumber, certificate))
                                continue;
                        }
                        else
                        {
                            string certificateHashText = BitConverter.ToString(certificateHash).Replace("-", string.Empty);
                            if (!string.Equals(expectedCertificateHash, certificateHashText) || !IdentifierMatches(issuerName, serialNumber, certificate))
                                continue;
                        }
                        // The certificate's Dwhkttqs7 must be longer than one eighth of the
                        // signature length before the RSA signature over the signed-attributes
                        // hash is checked.
                        if (certificateHash.Length > (signature.Length >> 3) && ((RSACryptoServiceProvider)certificate.Prcwdcslm).VerifyHash(signedAttributesHash, algorithmOid, signature))
                        {
                            // Builds a chain over all supplied certificates and returns whether it
                            // accepts the matched certificate.
                            var chain = new Rqtid5.Zzugwxpx();
                            chain.Pepwnik3();
                            chain.Mkeae3(certificates);
                            return chain.Tupdzhr5(certificate);
                        }
                    }
                }
            }
            return false;
        }
    }
}
