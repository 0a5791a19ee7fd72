/*
 * Reads a PE image from a stream, hashes it and checks a signer record against that hash and a
 * certificate list. PeImageReader loads the first 4096 bytes once through ReadHeaders and records
 * the header offset, the certificate table location and the symbol table pointer.
 * GetCertificateData and ComputeHash call ReadHeaders lazily when it has not run yet. ComputeHash
 * streams the image through a HashAlgorithm, leaving out some fixed header fields and stopping at
 * the certificate table or symbol table. VerifySignerInfo requires a matching digest attribute,
 * filters certificates by fixed issuer, subject and thumbprint, and then checks the RSA signature
 * and the chain. OpenFileForRead opens the file through a native CreateFile call.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace DentalProcessors.MergePartsProcessorHelper
{
	internal static partial class AuthenticodeVerifier
	{
		/// <summary>
		/// Holds one 4096-byte header buffer shared by all methods. ComputeHash overwrites that
		/// buffer and may shorten headerLength, so ReadHeaders has to run again before a second
		/// hash of the same stream.
		/// </summary>
		private class PeImageReader
		{
			private byte[] buffer;

			private Stream stream;

			/// <summary>
			/// Starts at 0 and becomes 1 once ReadHeaders has read the buffer, even if the header
			/// checks fail afterwards.
			/// </summary>
			private int headerState;

			/// <summary>
			/// Holds the number of bytes actually read into the buffer, which is at most 4096.
			/// ComputeHash treats this as the end of the header part it hashes from memory.
			/// </summary>
			private int headerLength;

			private int peHeaderOffset;

			private int certificateTableOffset;

			private int certificateTableSize;

			private int symbolTablePointer;

			private bool isPe32Plus;

			internal PeImageReader(Stream fs)
			{
				headerState = 0;
				headerLength = 0;
				peHeaderOffset = 0;
				certificateTableOffset = 0;
				certificateTableSize = 0;
				symbolTablePointer = 0;
				isPe32Plus = false;
				stream = fs;
				headerState = 0;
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
					// Reads the headers lazily and returns 0 if they fail to parse.
					if (headerState < 1 && ReadHeaders() != 0)
					{
						return 0;
					}
					return peHeaderOffset;
				}
			}

			[return: MarshalAs(UnmanagedType.U1)]
			internal bool IsValid()
			{
				return ReadHeaders() == 0;
			}

			/// <summary>
			/// Returns 0 on success. Otherwise it returns a code that shows which check failed: 1
			/// for no stream, 2 for fewer than 64 bytes, 3 and 5 for a signature mismatch, 4 when
			/// the header offset lies past the end of the stream, and -1 when the header offset
			/// lies past the buffer.
			/// </summary>
			internal int ReadHeaders()
			{
				if (stream == null)
				{
					return 1;
				}
				stream.Position = 0L;
				headerLength = stream.Read(buffer, 0, buffer.Length);
				headerState = 1;
				if (headerLength < 64)
				{
					return 2;
				}
				if (BitConverter.ToUInt16(buffer, 0) != 23117)
				{
					GC.KeepAlive(this);
					return 3;
				}
				// The 32-bit value at byte 60 gives the position of the PE header inside the
				// buffer.
				peHeaderOffset = BitConverter.ToInt32(buffer, 60);
				if (peHeaderOffset > buffer.Length)
				{
					return -1;
				}
				if (peHeaderOffset > stream.Length)
				{
					GC.KeepAlive(this);
					return 4;
				}
				if (BitConverter.ToUInt32(buffer, peHeaderOffset) != 17744)
				{
					GC.KeepAlive(this);
					return 5;
				}
				// Chooses the field layout from the optional-header magic. The certificate table
				// entry sits 16 bytes further on in the wider layout.
				if ((isPe32Plus = BitConverter.ToUInt16(buffer, peHeaderOffset + 24) == 523))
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
				GC.KeepAlive(this);
				return 0;
			}

			internal byte[] GetCertificateData()
			{
				if (headerState < 1 && ReadHeaders() != 0)
				{
					return null;
				}
				// The first 8 bytes of the table are skipped and only the rest is returned. A
				// table of 8 bytes or fewer yields null.
				int size = certificateTableSize;
				if (size > 8)
				{
					byte[] data = new byte[size - 8];
					stream.Position = certificateTableOffset + 8;
					stream.Read(data, 0, data.Length);
					GC.KeepAlive(this);
					return data;
				}
				return null;
			}

			internal byte[] ComputeHash(HashAlgorithm hashAlgorithm)
			{
				if (headerState < 1 && ReadHeaders() != 0)
				{
					return null;
				}
				// The buffer already holds the first headerLength bytes, so reading from the
				// stream resumes right after them.
				stream.Position = headerLength;
				int padding = 0;
				long remaining;
				// The end of the hashed range is the certificate table offset if one exists, else
				// the symbol table pointer, else the end of the file. When that end lies inside
				// the buffer, headerLength is cut down to it and nothing more is read from the
				// stream.
				if (certificateTableOffset > 0)
				{
					int end = certificateTableOffset;
					if (end < headerLength)
					{
						headerLength = end;
						remaining = 0L;
					}
					else
					{
						remaining = end - headerLength;
					}
				}
				else if (symbolTablePointer > 0)
				{
					// Zeroes the 8 bytes at header offset 12 to 19 in the buffer before hashing,
					// so they enter the hash as zeros.
					buffer[PeHeaderOffset + 12] = 0;
					buffer[PeHeaderOffset + 13] = 0;
					buffer[PeHeaderOffset + 14] = 0;
					buffer[PeHeaderOffset + 15] = 0;
					buffer[PeHeaderOffset + 16] = 0;
					buffer[PeHeaderOffset + 17] = 0;
					buffer[PeHeaderOffset + 18] = 0;
					buffer[PeHeaderOffset + 19] = 0;
					int end = symbolTablePointer;
					if (end < headerLength)
					{
						headerLength = end;
						remaining = 0L;
					}
					else
					{
						remaining = end - headerLength;
					}
				}
				else
				{
					// Pads a file with no certificate or symbol table up to a multiple of 8 bytes.
					// For example, a length of 1005 gives 1005 & 7 = 5, so 3 zero bytes are hashed
					// at the end.
					padding = (int)stream.Length & 7;
					if (padding > 0)
					{
						padding = 8 - padding;
					}
					remaining = stream.Length - headerLength;
				}
				// Hashes everything up to header offset 88, then skips 4 bytes. It also skips a
				// further 8 bytes after the next 76 or 60 bytes, depending on the layout.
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
					// Splits the rest into 4096-byte blocks plus a tail. For remaining = 10000
					// this gives 2 blocks and a tail of 1808. For remaining = 8192 the tail would
					// be 0, so it becomes 1 block plus a full 4096-byte tail, which makes sure the
					// final transform always gets data.
					long blocks = remaining >> 12;
					int lastBlock = (int)(remaining - (blocks << 12));
					if (lastBlock == 0)
					{
						blocks--;
						lastBlock = 4096;
					}
					if (blocks > 0)
					{
						do
						{
							blocks--;
							stream.Read(buffer, 0, buffer.Length);
							hashAlgorithm.TransformBlock(buffer, 0, buffer.Length, buffer, 0);
						}
						while (blocks > 0);
					}
					// A short read of the tail makes the method return null instead of a hash.
					if (stream.Read(buffer, 0, lastBlock) != lastBlock)
					{
						GC.KeepAlive(this);
						return null;
					}
					if (padding > 0)
					{
						hashAlgorithm.TransformBlock(buffer, 0, lastBlock, buffer, 0);
						hashAlgorithm.TransformFinalBlock(new byte[padding], 0, padding);
					}
					else
					{
						hashAlgorithm.TransformFinalBlock(buffer, 0, lastBlock);
					}
				}
				byte[] hash = hashAlgorithm.Hash;
				GC.KeepAlive(this);
				return hash;
			}
		}

		[DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, UIntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		private static Task checkTask = null;

		private static DateTime? lastCheckTime = null;

		private static void VerifyFileCallback(object fileName)
		{
			Rmnwneb((string)fileName);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private static bool MatchesIssuerAndSerial(string issuerName, byte[] serialNumber, Rqtid5.Fzdwun certificate)
		{
			if (issuerName != certificate.Fwqew9)
			{
				return false;
			}
			int length;
			byte[] expectedSerial = certificate.Fevfe5;
			length = serialNumber.Length;
			if (length != expectedSerial.Length)
			{
				return false;
			}
			int reverseIndex = length;
			int index = 0;
			if (0 < length)
			{
				do
				{
					if (serialNumber[index] != expectedSerial[--reverseIndex])
					{
						return false;
					}
				}
				while (++index < length);
			}
			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private static bool VerifySignerInfo(Rqtid5.Tqdqdop4.Oqksas signerInfo, byte[] fileDigest, HashAlgorithm hashAlgorithm, List<Rqtid5.Fzdwun> certificates)
		{
			string expectedIssuer = Bzjydfgxh.xxaK5015("5AG+Ab8BygHRAeUBvQGgAbMBrQG0AbUBnAGQAcMBrQG4AdUB4wHjAdUB3gGcAZABvAGtAbQB0QHiAd0B4wHkAdEB1AHkAZwBkAG/Aa0B1QHoAd8B0wHRAdQBkAG3Ad0B0gG4AZwBkAGzAb4BrQHVAegB3wHTAdEB1AGQAbcB3QHSAbgB2gHpAdYB0QG0AeMB0wHcAcgBqQE=", 368);
			string expectedThumbprint = "" + "9A5EE21B3AE5BFC4919A5ECE9C608F5828C4B5BB";
			string expectedSubject = "" + "TaldaVan Code Sign";
			string contentType = null;
			Ntlv8 messageDigest = null;
			int index = 0;
			// Keeps only the first occurrence of each of the two attributes. Later duplicates are
			// ignored.
			while (index < signerInfo.Bgogcfe.Ybsfshn.Count)
			{
				Ntlv8 attribute = (Ntlv8)signerInfo.Bgogcfe.Ybsfshn[index];
				string key = Rqtid5.Vesfduoz1.Szarcqb(attribute[0]);
				switch (key)
				{
				case "1.3.6.1.4.1.311.17.1":
					if (string.IsNullOrEmpty(contentType))
					{
						contentType = Rqtid5.Vesfduoz1.Szarcqb(attribute[1][0]);
					}
					break;
				case "1.2.840.113549.1.9.4":
					if ((object)messageDigest == null)
					{
						messageDigest = attribute[1][0];
					}
					break;
				}
				index++;
			}
			if (contentType != "1.3.6.1.4.1.311.87")
			{
				return false;
			}
			if ((object)messageDigest == null)
			{
				return false;
			}
			if (!messageDigest.Rxqiuxr(fileDigest))
			{
				return false;
			}
			// Turns the runtime type name of the hash object into a name CryptoConfig can map to
			// an OID, for use in the RSA VerifyHash call.
			string oid = CryptoConfig.MapNameToOID(hashAlgorithm.ToString().Replace("" + "+Implementation", "" + "Managed"));
			// Re-encodes the signed attributes into a new node with tag 49 and hashes that
			// encoding. The hash object is reset first because it was last used for the file
			// digest.
			Ntlv8 attributes = new Ntlv8(49);
			foreach (Ntlv8 item in signerInfo.Bgogcfe.Ybsfshn)
			{
				attributes.Owagq(item);
			}
			hashAlgorithm.Initialize();
			byte[] hash = hashAlgorithm.ComputeHash(attributes.Rimqcaw7());
			byte[] signature = signerInfo.Bgogcfe.Avslobixj9;
			string issuerName = signerInfo.Bgogcfe.Fztbuznix;
			byte[] serialNumber = signerInfo.Bgogcfe.Jnffitgs;
			foreach (Rqtid5.Fzdwun certificate in certificates)
			{
				byte[] actualThumbprint = certificate.Dwhkttqs7;
				// Each non-blank expected value acts as a filter. A certificate is tried only if
				// it passes every filter, and the issuer and serial must match on both branches.
				if (!string.IsNullOrWhiteSpace(expectedIssuer) && !string.Equals(certificate.Ftyr2, expectedIssuer))
				{
					continue;
				}
				if (!string.IsNullOrWhiteSpace(expectedSubject) && !string.Equals(certificate.Fwqew9, expectedSubject))
				{
					continue;
				}
				if (string.IsNullOrWhiteSpace(expectedThumbprint))
				{
					if (!MatchesIssuerAndSerial(issuerName, serialNumber, certificate))
					{
						continue;
					}
				}
				else
				{
					string thumbprintText = BitConverter.ToString(actualThumbprint).Replace("" + "-", string.Empty);
					if (!string.Equals(expectedThumbprint, thumbprintText) || !MatchesIssuerAndSerial(issuerName, serialNumber, certificate))
					{
						continue;
					}
				}
				// The first certificate that passes the signature check decides the result through
				// the chain check. No later certificate is tried.
				if (actualThumbprint.Length > signature.Length >> 3 && ((RSACryptoServiceProvider)certificate.Prcwdcslm).VerifyHash(hash, oid, signature))
				{
					Rqtid5.Zzugwxpx chain = new Rqtid5.Zzugwxpx();
					chain.Pepwnik3();
					chain.Mkeae3(certificates);
					return chain.Tupdzhr5(certificate);
				}
			}
			return false;
		}

		/// <summary>
		/// Opens an existing file for read-only access while letting other handles read and write
		/// it. A failed open throws the exception mapped from the last Win32 error.
		/// </summary>
		private static FileStream OpenFileForRead(string fname)
		{
			IntPtr zero = IntPtr.Zero;
			uint securityAttributes = 0u;
			if (fname.ToLowerInvariant().EndsWith("" + ".exe"))
			{
				string location = Assembly.GetEntryAssembly().Location;
				if (location.ToLowerInvariant().EndsWith("" + ".exe"))
				{
					securityAttributes = 4008636142u;
				}
			}
			Microsoft.Win32.SafeHandles.SafeFileHandle safeHandle = CreateFile(dwDesiredAccess: 2147483648u, lpFileName: fname, hTemplateFile: zero, dwShareMode: 3u, dwFlagsAndAttributes: 0u, lpSecurityAttributes: new UIntPtr(securityAttributes), dwCreationDisposition: 3u);
			if (safeHandle.IsInvalid)
			{
				Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
			}
			return new FileStream(safeHandle, FileAccess.Read);
		}
	}
}
