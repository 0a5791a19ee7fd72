using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace DentalProcessors.MergePartsWProcessorHelper
{
	internal static partial class Ygrcsv8
	{
		private const uint GenericRead = 0x80000000u;
		private const uint FileShareReadWrite = 3u;
		private const uint OpenExisting = 3u;

		[DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, UIntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		private static void VerifyFileWorker(object state)
		{
			Ygrcsv8.Rmnwneb((string)state);
		}

		private static bool MatchesSignerData(string name, byte[] data, Rqtid5.Fzdwun signer)
		{
			if (name != signer.Fwqew9)
			{
				return false;
			}
			byte[] expected = signer.Fevfe5;
			int length = data.Length;
			if (length != expected.Length)
			{
				return false;
			}
			for (int index = 0; index < length; index++)
			{
				if (data[index] != expected[length - 1 - index])
				{
					return false;
				}
			}
			return true;
		}

		private static bool VerifySignature(Rqtid5.Tqdqdop4.Oqksas signedData, byte[] contentDigest, HashAlgorithm hashAlgorithm, List<Rqtid5.Fzdwun> signers)
		{
			string requiredSubject = Bzjydfgxh.xxaK5015("5AG+Ab8BygHRAeUBvQGgAbMBrQG0AbUBnAGQAcMBrQG4AdUB4wHjAdUB3gGcAZABvAGtAbQB0QHiAd0B4wHkAdEB1AHkAZwBkAG/Aa0B1QHoAd8B0wHRAdQBkAG3Ad0B0gG4AZwBkAGzAb4BrQHVAegB3wHTAdEB1AGQAbcB3QHSAbgB2gHpAdYB0QG0AeMB0wHcAcgBqQE=", 368);
			string requiredHash = Bzjydfgxh.xxaK5015("", 1636);
			string requiredName = Bzjydfgxh.xxaK5015("", 15926);
			string contentType = null;
			Ntlv8 messageDigest = null;
			for (int index = 0; index < signedData.Bgogcfe.Ybsfshn.Count; index++)
			{
				Ntlv8 attribute = (Ntlv8)signedData.Bgogcfe.Ybsfshn[index];
				string attributeType = Rqtid5.Vesfduoz1.Szarcqb(attribute[0]);
				if (attributeType == Bzjydfgxh.xxaK5015("", 10837))
				{
					if (string.IsNullOrEmpty(contentType))
					{
						contentType = Rqtid5.Vesfduoz1.Szarcqb(attribute[1][0]);
					}
				}
				else if (attributeType == Bzjydfgxh.xxaK5015("", 5598) && messageDigest == null)
				{
					messageDigest = attribute[1][0];
				}
			}
			if (contentType != Bzjydfgxh.xxaK5015("", 21035))
			{
				return false;
			}
			if (messageDigest == null)
			{
				return false;
			}
			if (!messageDigest.Rxqiuxr(contentDigest))
			{
				return false;
			}
			string algorithmOid = CryptoConfig.MapNameToOID(hashAlgorithm.ToString().Replace("+Implementation", "Managed"));
			Ntlv8 attributeSet = new Ntlv8((byte)49);
			foreach (Ntlv8 signedAttribute in signedData.Bgogcfe.Ybsfshn)
			{
				attributeSet.Owagq(signedAttribute);
			}
			hashAlgorithm.Initialize();
			byte[] attributesHash = hashAlgorithm.ComputeHash(attributeSet.Rimqcaw7());
			byte[] signature = signedData.Bgogcfe.Avslobixj9;
			string resourceName = signedData.Bgogcfe.Fztbuznix;
			byte[] resourceData = signedData.Bgogcfe.Jnffitgs;
			foreach (Rqtid5.Fzdwun signer in signers)
			{
				byte[] serialNumber = signer.Dwhkttqs7;
				if (!string.IsNullOrWhiteSpace(requiredSubject) && !string.Equals(signer.Ftyr2, requiredSubject))
				{
					continue;
				}
				if (!string.IsNullOrWhiteSpace(requiredName) && !string.Equals(signer.Fwqew9, requiredName))
				{
					continue;
				}
				if (!string.IsNullOrWhiteSpace(requiredHash) && !string.Equals(requiredHash, BitConverter.ToString(serialNumber).Replace("-", string.Empty)))
				{
					continue;
				}
				if (!MatchesSignerData(resourceName, resourceData, signer))
				{
					continue;
				}
				if (serialNumber.Length > signature.Length >> 3 && ((RSACryptoServiceProvider)signer.Prcwdcslm).VerifyHash(attributesHash, algorithmOid, signature))
				{
					Rqtid5.Zzugwxpx chainValidator = new Rqtid5.Zzugwxpx();
					chainValidator.Pepwnik3();
					chainValidator.Mkeae3(signers);
					return chainValidator.Tupdzhr5(signer);
				}
			}
			return false;
		}

		private static FileStream OpenFileForReading(string fileName)
		{
			string lowerName = fileName.ToLowerInvariant();
			IntPtr templateFile = IntPtr.Zero;
			uint securityAttributes;
			if (lowerName.EndsWith(".exe") && Assembly.GetEntryAssembly().Location.ToLowerInvariant().EndsWith(".exe"))
			{
				securityAttributes = 4008636142u;
			}
			else
			{
				securityAttributes = 0u;
			}
			SafeFileHandle handle = Ygrcsv8.CreateFile(fileName, GenericRead, FileShareReadWrite, new UIntPtr(securityAttributes), OpenExisting, 0u, templateFile);
			if (handle.IsInvalid)
			{
				Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
			}
			return new FileStream(handle, FileAccess.Read);
		}

		private static Task _verificationTask = null;

		private static DateTime? _lastVerificationTime = null;

		private class PeImageReader
		{
			internal PeImageReader(Stream fs)
			{
				this._headersRead = 0;
				this._bytesRead = 0;
				this._peHeaderOffset = 0;
				this._certificateTableOffset = 0;
				this._certificateTableSize = 0;
				this._symbolTablePointer = 0;
				this._isPe32Plus = false;
				this._stream = fs;
				this._headersRead = 0;
				this._buffer = new byte[4096];
			}

			internal void Close()
			{
				Stream stream = this._stream;
				if (stream != null)
				{
					stream.Dispose();
				}
				this._stream = null;
			}

			internal int PeHeaderOffset
			{
				get
				{
					if (this._headersRead < 1 && this.ReadHeaders() != 0)
					{
						return 0;
					}
					return this._peHeaderOffset;
				}
			}

			internal bool IsValidImage()
			{
				return this.ReadHeaders() == 0;
			}

			internal int ReadHeaders()
			{
				Stream stream = this._stream;
				if (stream == null)
				{
					return 1;
				}
				stream.Position = 0L;
				this._bytesRead = this._stream.Read(this._buffer, 0, this._buffer.Length);
				this._headersRead = 1;
				if (this._bytesRead < 64)
				{
					return 2;
				}
				if (BitConverter.ToUInt16(this._buffer, 0) != 23117)
				{
					GC.KeepAlive(this);
					return 3;
				}
				int peHeaderOffset = BitConverter.ToInt32(this._buffer, 60);
				this._peHeaderOffset = peHeaderOffset;
				if (peHeaderOffset > this._buffer.Length)
				{
					return -1;
				}
				if (this._peHeaderOffset > this._stream.Length)
				{
					GC.KeepAlive(this);
					return 4;
				}
				if (BitConverter.ToUInt32(this._buffer, this._peHeaderOffset) != 17744U)
				{
					GC.KeepAlive(this);
					return 5;
				}
				this._isPe32Plus = BitConverter.ToUInt16(this._buffer, this._peHeaderOffset + 24) == 523;
				if (this._isPe32Plus)
				{
					this._certificateTableOffset = BitConverter.ToInt32(this._buffer, this._peHeaderOffset + 168);
					this._certificateTableSize = BitConverter.ToInt32(this._buffer, this._peHeaderOffset + 172);
				}
				else
				{
					this._certificateTableOffset = BitConverter.ToInt32(this._buffer, this._peHeaderOffset + 152);
					this._certificateTableSize = BitConverter.ToInt32(this._buffer, this._peHeaderOffset + 156);
				}
				this._symbolTablePointer = BitConverter.ToInt32(this._buffer, this._peHeaderOffset + 12);
				GC.KeepAlive(this);
				return 0;
			}

			internal byte[] ReadCertificateTable()
			{
				if (this._headersRead < 1 && this.ReadHeaders() != 0)
				{
					return null;
				}
				int size = this._certificateTableSize;
				if (size > 8)
				{
					byte[] data = new byte[size - 8];
					this._stream.Position = (long)(this._certificateTableOffset + 8);
					this._stream.Read(data, 0, data.Length);
					GC.KeepAlive(this);
					return data;
				}
				return null;
			}

			internal byte[] ComputeImageHash(HashAlgorithm hashAlgorithm)
			{
				if (this._headersRead < 1 && this.ReadHeaders() != 0)
				{
					return null;
				}
				this._stream.Position = (long)this._bytesRead;
				int padding = 0;
				long remaining;
				if (this._certificateTableOffset > 0)
				{
					int bytesRead = this._bytesRead;
					if (this._certificateTableOffset < bytesRead)
					{
						this._bytesRead = this._certificateTableOffset;
						remaining = 0L;
					}
					else
					{
						remaining = this._certificateTableOffset - bytesRead;
					}
				}
				else if (this._symbolTablePointer > 0)
				{
					for (int offset = 12; offset < 20; offset++)
					{
						this._buffer[this.PeHeaderOffset + offset] = 0;
					}
					int symbolTablePointer = this._symbolTablePointer;
					int bytesRead = this._bytesRead;
					if (symbolTablePointer < bytesRead)
					{
						this._bytesRead = symbolTablePointer;
						remaining = 0L;
					}
					else
					{
						remaining = symbolTablePointer - bytesRead;
					}
				}
				else
				{
					padding = (int)this._stream.Length & 7;
					if (padding > 0)
					{
						padding = 8 - padding;
					}
					remaining = this._stream.Length - this._bytesRead;
				}
				int position = this._peHeaderOffset + 88;
				hashAlgorithm.TransformBlock(this._buffer, 0, position, this._buffer, 0);
				position += 4;
				if (this._isPe32Plus)
				{
					hashAlgorithm.TransformBlock(this._buffer, position, 76, this._buffer, position);
					position += 84;
				}
				else
				{
					hashAlgorithm.TransformBlock(this._buffer, position, 60, this._buffer, position);
					position += 68;
				}
				if (remaining == 0L)
				{
					hashAlgorithm.TransformFinalBlock(this._buffer, position, this._bytesRead - position);
				}
				else
				{
					hashAlgorithm.TransformBlock(this._buffer, position, this._bytesRead - position, this._buffer, position);
					long blockCount = remaining >> 12;
					int lastBlockSize = (int)(remaining - (blockCount << 12));
					if (lastBlockSize == 0)
					{
						blockCount -= 1L;
						lastBlockSize = 4096;
					}
					while (blockCount > 0L)
					{
						blockCount -= 1L;
						this._stream.Read(this._buffer, 0, this._buffer.Length);
						hashAlgorithm.TransformBlock(this._buffer, 0, this._buffer.Length, this._buffer, 0);
					}
					if (this._stream.Read(this._buffer, 0, lastBlockSize) != lastBlockSize)
					{
						GC.KeepAlive(this);
						return null;
					}
					if (padding > 0)
					{
						hashAlgorithm.TransformBlock(this._buffer, 0, lastBlockSize, this._buffer, 0);
						hashAlgorithm.TransformFinalBlock(new byte[padding], 0, padding);
					}
					else
					{
						hashAlgorithm.TransformFinalBlock(this._buffer, 0, lastBlockSize);
					}
				}
				byte[] hash = hashAlgorithm.Hash;
				GC.KeepAlive(this);
				return hash;
			}

			private byte[] _buffer;

			private Stream _stream;

			private int _headersRead;

			private int _bytesRead;

			private int _peHeaderOffset;

			private int _certificateTableOffset;

			private int _certificateTableSize;

			private int _symbolTablePointer;

			private bool _isPe32Plus;
		}
	}
}
