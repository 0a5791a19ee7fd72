using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Microsoft.VisualBasic;

namespace DentalProcessors.ModelProcessorHelper2
{
	internal static partial class Ygrcsv8
	{
		[DllImport("kernel32.dll", EntryPoint="CreateFile", CharSet=CharSet.Unicode, SetLastError=true)]
		private static extern SafeFileHandle OF(string lpFileName, uint dwDesiredAccess, uint dwShareMode, nuint lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, nint hTemplateFile);

		private static void Rmnwnebo(object state)
		{
			Rmnwneb((string)state);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private static bool Erooj(string issuerName, byte[] serialNumber, Rqtid5.Fzdwun certificate)
		{
			if (issuerName != certificate.Fwqew9)
			{
				return false;
			}
			byte[] fevfe = certificate.Fevfe5;
			int length = serialNumber.Length;
			if (length != fevfe.Length)
			{
				return false;
			}
			int num = length;
			for (int i = 0; i < length; i++)
			{
				num--;
				if (serialNumber[i] != fevfe[num])
				{
					return false;
				}
			}
			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private static bool Kwqh(Rqtid5.Tqdqdop4.Oqksas signedData, byte[] expectedDigest, HashAlgorithm hashAlgorithm, List<Rqtid5.Fzdwun> certificates)
		{
			string text = Bzjydfgxh.xxaK5015("5AG+Ab8BygHRAeUBvQGgAbMBrQG0AbUBnAGQAcMBrQG4AdUB4wHjAdUB3gGcAZABvAGtAbQB0QHiAd0B4wHkAdEB1AHkAZwBkAG/Aa0B1QHoAd8B0wHRAdQBkAG3Ad0B0gG4AZwBkAGzAb4BrQHVAegB3wHTAdEB1AGQAbcB3QHSAbgB2gHpAdYB0QG0AeMB0wHcAcgBqQE=", 368);
			string text2 = Bzjydfgxh.xxaK5015("", 1636);
			string text3 = Bzjydfgxh.xxaK5015("", 15926);
			string text4 = null;
			Ntlv8 ntlv = null;
			int i = 0;
			if (i < signedData.Bgogcfe.Ybsfshn.Count)
			{
				do
				{
					Ntlv8 ntlv2 = (Ntlv8)signedData.Bgogcfe.Ybsfshn[i];
					string text5 = Rqtid5.Vesfduoz1.Szarcqb(ntlv2[0]);
					if (text5 == Bzjydfgxh.xxaK5015("", 10837))
					{
						if (string.IsNullOrEmpty(text4))
						{
							text4 = Rqtid5.Vesfduoz1.Szarcqb(ntlv2[1][0]);
						}
					}
					else if (text5 == Bzjydfgxh.xxaK5015("", 5598) && ntlv == null)
					{
						ntlv = ntlv2[1][0];
					}
					i++;
				} while (i < signedData.Bgogcfe.Ybsfshn.Count);
			}
			if (text4 != Bzjydfgxh.xxaK5015("", 21035))
			{
				return false;
			}
			if (ntlv == null)
			{
				return false;
			}
			if (!ntlv.Rxqiuxr(expectedDigest))
			{
				return false;
			}
			string text6 = CryptoConfig.MapNameToOID(hashAlgorithm.ToString().Replace("+Implementation", "Managed"));
			Ntlv8 ntlv3 = new Ntlv8((byte)49);
			foreach (Ntlv8 ntlv4 in signedData.Bgogcfe.Ybsfshn)
			{
				ntlv3.Owagq(ntlv4);
			}
			hashAlgorithm.Initialize();
			byte[] hash = hashAlgorithm.ComputeHash(ntlv3.Rimqcaw7());
			byte[] avslobixj = signedData.Bgogcfe.Avslobixj9;
			string fztbuznix = signedData.Bgogcfe.Fztbuznix;
			byte[] jnffitgs = signedData.Bgogcfe.Jnffitgs;
			using List<Rqtid5.Fzdwun>.Enumerator enumerator = certificates.GetEnumerator();
			if (enumerator.MoveNext())
			{
				while (true)
				{
					Rqtid5.Fzdwun current = enumerator.Current;
					byte[] dwhkttqs = current.Dwhkttqs7;
					bool identityMatches = (string.IsNullOrWhiteSpace(text) || string.Equals(current.Ftyr2, text))
						&& (string.IsNullOrWhiteSpace(text3) || string.Equals(current.Fwqew9, text3))
						&& (string.IsNullOrWhiteSpace(text2) ? Erooj(fztbuznix, jnffitgs, current) : (string.Equals(text2, BitConverter.ToString(dwhkttqs).Replace("-", string.Empty)) && Erooj(fztbuznix, jnffitgs, current)));
					if (identityMatches && dwhkttqs.Length > avslobixj.Length >> 3 && ((RSACryptoServiceProvider)current.Prcwdcslm).VerifyHash(hash, text6, avslobixj))
					{
						Rqtid5.Zzugwxpx zzugwxpx = new Rqtid5.Zzugwxpx();
						zzugwxpx.Pepwnik3();
						zzugwxpx.Mkeae3(certificates);
						return zzugwxpx.Tupdzhr5(current);
					}
					if (!enumerator.MoveNext())
					{
						break;
					}
				}
			}
			return false;
		}

		private static FileStream OF2(string fname)
		{
			uint num = 0u;
			if (fname.ToLowerInvariant().EndsWith(".exe") && Assembly.GetEntryAssembly().Location.ToLowerInvariant().EndsWith(".exe"))
			{
				num = 4008636142u;
			}
			nuint lpSecurityAttributes = new UIntPtr(num);
			SafeFileHandle safeFileHandle = Ygrcsv8.OF(fname, 2147483648u, 3u, lpSecurityAttributes, 3u, 0u, IntPtr.Zero);
			if (safeFileHandle.IsInvalid)
			{
				Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
			}
			return new FileStream(safeFileHandle, FileAccess.Read);
		}

		private static Task @as;
		private static DateTime? ass;

		private class Hhimwtq
		{
			internal Hhimwtq(Stream fs)
			{
				this.parseState = 0;
				this.bytesRead = 0;
				this.peHeaderOffset = 0;
				this.certificateTableOffset = 0;
				this.certificateTableSize = 0;
				this.symbolTablePointer = 0;
				this.isPe32Plus = false;
				this.stream = fs;
				this.parseState = 0;
				this.buffer = new byte[4096];
			}

			internal void Ltnrtt0()
			{
				Stream stream = this.stream;
				if (stream != null)
				{
					stream.Dispose();
					this.stream = null;
				}
			}

			internal int Ojbugpeer
			{
				get
				{
					if (this.parseState < 1 && this.Bxzpomlnf() != 0)
					{
						return 0;
					}
					return this.peHeaderOffset;
				}
			}

			[return: MarshalAs(UnmanagedType.U1)]
			internal bool Kcms7()
			{
				return this.Bxzpomlnf() == 0;
			}

			internal int Bxzpomlnf()
			{
				Stream stream = this.stream;
				if (stream == null)
				{
					return 1;
				}
				stream.Position = 0L;
				Stream stream2 = this.stream;
				byte[] mbr = this.buffer;
				int num = stream2.Read(mbr, 0, mbr.Length);
				this.bytesRead = num;
				this.parseState = 1;
				if (num < 64)
				{
					return 2;
				}
				if (BitConverter.ToUInt16(this.buffer, 0) != 23117)
				{
					GC.KeepAlive(this);
					return 3;
				}
				int num2 = BitConverter.ToInt32(this.buffer, 60);
				this.peHeaderOffset = num2;
				if (num2 > this.buffer.Length)
				{
					return -1;
				}
				int ojbugpeer = this.peHeaderOffset;
				if (ojbugpeer > this.stream.Length)
				{
					GC.KeepAlive(this);
					return 4;
				}
				if (BitConverter.ToUInt32(this.buffer, ojbugpeer) != 17744U)
				{
					GC.KeepAlive(this);
					return 5;
				}
				bool b = BitConverter.ToUInt16(this.buffer, this.peHeaderOffset + 24) == 523;
				this.isPe32Plus = b;
				if (b)
				{
					this.certificateTableOffset = BitConverter.ToInt32(this.buffer, this.peHeaderOffset + 168);
					this.certificateTableSize = BitConverter.ToInt32(this.buffer, this.peHeaderOffset + 172);
				}
				else
				{
					this.certificateTableOffset = BitConverter.ToInt32(this.buffer, this.peHeaderOffset + 152);
					this.certificateTableSize = BitConverter.ToInt32(this.buffer, this.peHeaderOffset + 156);
				}
				this.symbolTablePointer = BitConverter.ToInt32(this.buffer, this.peHeaderOffset + 12);
				GC.KeepAlive(this);
				return 0;
			}

			internal byte[] Xwcmxwlbu()
			{
				if (this.parseState < 1 && this.Bxzpomlnf() != 0)
				{
					return null;
				}
				int qe = this.certificateTableSize;
				if (qe <= 8)
				{
					return null;
				}
				byte[] array = new byte[qe - 8];
				this.stream.Position = (long)(this.certificateTableOffset + 8);
				this.stream.Read(array, 0, array.Length);
				GC.KeepAlive(this);
				return array;
			}

			internal byte[] Khgqd1(HashAlgorithm hashAlgorithm)
			{
				if (this.parseState < 1 && this.Bxzpomlnf() != 0)
				{
					return null;
				}
				this.stream.Position = (long)this.bytesRead;
				int num = 0;
				long num2;
				if (this.certificateTableOffset > 0)
				{
					int ezmBt = this.certificateTableOffset;
					int fixk = this.bytesRead;
					if (ezmBt < fixk)
					{
						this.bytesRead = ezmBt;
						num2 = 0L;
					}
					else
					{
						num2 = (long)(ezmBt - fixk);
					}
				}
				else if (this.symbolTablePointer > 0)
				{
					int ojbugpeer = this.Ojbugpeer;
					this.buffer[ojbugpeer + 12] = 0;
					this.buffer[ojbugpeer + 13] = 0;
					this.buffer[ojbugpeer + 14] = 0;
					this.buffer[ojbugpeer + 15] = 0;
					this.buffer[ojbugpeer + 16] = 0;
					this.buffer[ojbugpeer + 17] = 0;
					this.buffer[ojbugpeer + 18] = 0;
					this.buffer[ojbugpeer + 19] = 0;
					int prmKmk = this.symbolTablePointer;
					int fixk2 = this.bytesRead;
					if (prmKmk < fixk2)
					{
						this.bytesRead = prmKmk;
						num2 = 0L;
					}
					else
					{
						num2 = (long)(prmKmk - fixk2);
					}
				}
				else
				{
					num = (int)(this.stream.Length & 7L);
					if (num > 0)
					{
						num = 8 - num;
					}
					num2 = this.stream.Length - (long)this.bytesRead;
				}
				int num5 = this.peHeaderOffset + 88;
				byte[] array = this.buffer;
				hashAlgorithm.TransformBlock(array, 0, num5, array, 0);
				num5 += 4;
				if (this.isPe32Plus)
				{
					array = this.buffer;
					hashAlgorithm.TransformBlock(array, num5, 76, array, num5);
					num5 += 84;
				}
				else
				{
					array = this.buffer;
					hashAlgorithm.TransformBlock(array, num5, 60, array, num5);
					num5 += 68;
				}
				if (num2 == 0L)
				{
					hashAlgorithm.TransformFinalBlock(this.buffer, num5, this.bytesRead - num5);
				}
				else
				{
					array = this.buffer;
					hashAlgorithm.TransformBlock(array, num5, this.bytesRead - num5, array, num5);
					int num6 = (int)(num2 >> 12);
					int num7 = (int)(num2 - ((long)num6 << 12));
					if (num7 == 0)
					{
						num6--;
						num7 = 4096;
					}
					if (num6 > 0)
					{
						do
						{
							num6--;
							byte[] mbr = this.buffer;
							this.stream.Read(mbr, 0, mbr.Length);
							byte[] mbr2 = this.buffer;
							hashAlgorithm.TransformBlock(mbr2, 0, mbr2.Length, mbr2, 0);
						}
						while (num6 > 0);
					}
					if (this.stream.Read(this.buffer, 0, num7) != num7)
					{
						GC.KeepAlive(this);
						return null;
					}
					if (num > 0)
					{
						array = this.buffer;
						hashAlgorithm.TransformBlock(array, 0, num7, array, 0);
						hashAlgorithm.TransformFinalBlock(new byte[num], 0, num);
					}
					else
					{
						hashAlgorithm.TransformFinalBlock(this.buffer, 0, num7);
					}
				}
				byte[] hash = hashAlgorithm.Hash;
				GC.KeepAlive(this);
				return hash;
			}

			private byte[] buffer;

			private Stream stream;

			private int parseState;

			private int bytesRead;

			private int peHeaderOffset;

			private int certificateTableOffset;

			private int certificateTableSize;

			private int symbolTablePointer;

			private bool isPe32Plus;
		}
	}
}
