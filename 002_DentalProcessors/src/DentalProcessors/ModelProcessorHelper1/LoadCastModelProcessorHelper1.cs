/*
 * Parses a DER-encoded CMS/PKCS#7 SignerInfo into its fields on top of a small ASN.1 tree node,
 * plus a Base64-based string decoding helper. Asn1Node reads one tag-length-value from a byte
 * array, copies its content, and for constructed tags (bit 0x20) decodes children recursively.
 * GetBytes re-encodes a node, building content from its children when it has any. Asn1SignerInfo
 * reads the first node's children by position: version, signer identifier, digest algorithm,
 * optional [0] authenticated attributes, signature algorithm, signature, and optional [1]
 * unauthenticated attributes. Byte-array properties return clones, so callers cannot change the
 * stored arrays.
 */
using System;

namespace DentalProcessors.ModelProcessorHelper1
{
	#region string decoding and signer info
	internal class Asn1SignerInfo
	{
		byte version;
		string hashAlgorithm;
		System.Collections.ArrayList authenticatedAttributes;
		System.Collections.ArrayList unauthenticatedAttributes;
		byte[] signature;
		string issuerName;
		byte[] serialNumber;
		byte[] subjectKeyIdentifier;

		/// <summary>
		/// Base64 bytes are read as little-endian 16-bit chars; with an odd byte count the last
		/// byte is dropped. Each char is then lowered by offset modulo 65536. Example: offset 3
		/// turns code 2 into (2-3+65536)%65536 = 65535.
		/// </summary>
		internal static string DecodeString(String encoded, Int32 offset)
		{
			char[] charr;
			Int32 ix;
			string rr;
			Int32 i;
			Int32 s;
			byte[] bytes;
			char[] decoded;
			Int32 count, prefixLength, substringLength, startIndex;
			UInt16 tmp;
			Int32 shift = -offset;
			bytes = Convert.FromBase64String(encoded);
			charr = new Char[bytes.Length / 2];
			i = 0;
			for (s = 0; (i < charr.Length); s = (s + 2))
			{
				charr[i] = ((char)(bytes[(s + 1)] << 8 | bytes[s]));
				i = (i + 1);
			}
			count = charr.Length;
			decoded = new Char[count];
			ix = 0;
			for (; (ix < charr.Length); ix = (ix + 1))
			{
				tmp = Convert.ToChar(((Convert.ToInt32(charr[ix])+shift+65536) % 65536));
				decoded[ix] = ((char)(tmp));
			}
			rr = new String(decoded);
			// Returns null unless the decoded text carries both fixed markers; otherwise returns
			// the text between them.
			if ((rr.StartsWith("tNOZauM0") && rr.EndsWith("jyfaDsclX9")))
			{
				prefixLength = "tNOZauM0".Length;
				substringLength = ((rr.Length - prefixLength) - "jyfaDsclX9".Length);
				startIndex = "tNOZauM0".Length;
				return rr.Substring(startIndex, substringLength);
			}
			return null;
		}

		/// <summary>
		/// Fields are filled only when the node at index 0 is a SEQUENCE (tag 48) with at least
		/// five children and an INTEGER (tag 2) first child; otherwise they keep the defaults set
		/// by this().
		/// </summary>
		internal Asn1SignerInfo(Asn1Node asn1) : this()
		{
			int index;
			int jx;
			Asn1Node sub;
			int nn;
			int rb;
			Asn1Node unauthenticated;
			Asn1Node authenticated;
			Asn1Node node;
			if (((asn1[0].Tag == 48) && asn1[0].Count >= 5))
			{
				if ((asn1[0][0].Tag == 2))
				{
					Asn1Node sequence = (asn1[0]);
					// Only the first byte of the integer's content is kept as the version.
					version = (sequence[0].Value[0]);
					Asn1Node signerIdentifier = (asn1[0][1]);
					// Tag 128 is a primitive context [0] element; for version 3 it holds a subject
					// key identifier, otherwise the identifier has issuer and serial children.
					if (((signerIdentifier.Tag) == 128 && (version) == 3))
					{
						subjectKeyIdentifier = signerIdentifier.Value;
					}
					else
					{
						issuerName = Rqtid5.Dwbzizpa.Ztitpst0(signerIdentifier[0]);
						serialNumber = (signerIdentifier[1].Value);
					}
					Asn1Node digestAlgorithm = (asn1[0][2]);
					hashAlgorithm = Rqtid5.Vesfduoz1.Szarcqb(digestAlgorithm[0]);
					// The index counts child positions. Without [0] attributes (tag 160),
					// signature algorithm is 3, signature 4, unauthenticated 5. With them,
					// attributes are 3, algorithm 4, signature 5, unauthenticated 6.
					index = 3;
					authenticated = (asn1[0][3]);
					if (((authenticated.Tag) == 160))
					{
						index = 4;
						for (jx = 0; (jx < authenticated.Count); jx = (jx + 1))
						{
							System.Collections.ArrayList attributes = (authenticatedAttributes);
							sub = (authenticated[jx]);
							attributes.Add(sub);
						}
					}
					index = (index + 1);
					Asn1Node signerSequence = (asn1[0]);
					nn = index;
					index = (index + 1);
					node = (signerSequence[nn]);
					// Only an OCTET STRING (tag 4) is taken as the signature; otherwise the field
					// stays null.
					if (((node.Tag) == 4))
					{
						signature = (node.Value);
					}
					unauthenticated = (asn1[0][index]);
					// Tag 161 is the constructed [1] element holding unauthenticated attributes.
					if (((unauthenticated != null) && ((unauthenticated.Tag) == 161)))
					{
						for (rb = 0; (rb < unauthenticated.Count); rb = (rb + 1))
						{
							System.Collections.ArrayList attributes = (unauthenticatedAttributes);
							node = (unauthenticated[rb]);
							attributes.Add(node);
						}
					}
				}
			}
		}

		internal Asn1SignerInfo(byte[] data) : this(new Asn1Node(data))
		{
		}

		/// <summary>
		/// Version ends as 1; the attribute lists start empty so the parsing constructor can append
		/// to them.
		/// </summary>
		internal Asn1SignerInfo()
		{
			version = 0;
			version = 1;
			authenticatedAttributes = new System.Collections.ArrayList();
			unauthenticatedAttributes = new System.Collections.ArrayList();
		}

		internal string IssuerName
		{
			get
			{
				return issuerName;
			}
		}
		internal byte[] SerialNumber
		{
			get
			{
				byte[] serial = (serialNumber);
				if (serial == null)
				{
					return null;
				}
				byte[] copy = ((byte[])serial.Clone());
				return copy;
			}
		}
		internal System.Collections.ArrayList AuthenticatedAttributes
		{
			get
			{
				return authenticatedAttributes;
			}
		}
		internal string HashAlgorithm
		{
			get
			{
				return hashAlgorithm;
			}
			set
			{
				hashAlgorithm = value;
			}
		}

		internal byte[] Signature
		{
			get
			{
				byte[] getNullOrClone = signature;
				if (getNullOrClone == null)
				{
					return null;
				}
				byte[] copy = ((byte[])getNullOrClone.Clone());
				return copy;
			}
			// A null value is ignored and the previous signature is kept.
			set
			{
				if ((value != null))
				{
					signature = ((byte[])value.Clone());
				}
			}
		}
	}
	#endregion

	#region ASN1
	internal sealed partial class Asn1Node
	{
		byte tag;
		byte[] value;
		System.Collections.ArrayList children;

		/// <summary>
		/// Byte 1 is the length. Below 128 it is the content length itself; 129 to 132 give 1 to 4
		/// big-endian length bytes; 128 returns at once, leaving value null. Example: 0x82 0x01
		/// 0x2C gives length 1*256+44 = 300, with content from index 4.
		/// </summary>
		internal Asn1Node(byte[] data)
		{
			tag = 0;
			tag = data[0];
			int length, lengthIndex, lengthBytes = 0;
			length = data[1];
			if (length > 128)
			{
				lengthBytes = length - 128;
				if (lengthBytes > 4)
				{
					throw new ArgumentException("Unsupported ASN.1 length encoding.");
				}
				length = 0;
				for (lengthIndex = 0; (lengthIndex < lengthBytes); lengthIndex = (lengthIndex + 1))
				{
					length = (data[(lengthIndex + 2)] + (length * 256));
				}
			}
			else if (length == 128)
			{
				return;
			}
			int init = (lengthBytes + 2);
			// The range check throws before copying when the declared length runs past the array.
			CheckRange(data, init, length);
			byte[] dataa = new byte[length];
			value = (dataa);
			Buffer.BlockCopy(data, init, dataa, 0, length);
			if (((byte)(tag & 32)) != 0)
			{
				int position = init;
				Decode(data, ref position, (init + length));
			}
		}

		internal Asn1Node(byte tag, byte[] data)
		{
			this.tag = 0;
			this.tag = tag;
			value = (data);
		}

		internal Asn1Node(byte tag)
		{
			this.tag = 0;
			this.tag = tag;
			value = (null);
		}

		internal Asn1Node()
		{
			tag = 0;
			tag = 0;
			value = (null);
		}

		internal int Count
		{
			get
			{
				System.Collections.ArrayList list = (children);
				if (list == null)
				{
					return 0;
				}
				int ret = (list.Count);
				return ret;
			}
		}

		internal byte Tag
		{
			get
			{
				return tag;
			}
		}

		internal int Length
		{
			get
			{
				byte[] bytes = (value);
				if (bytes != null)
				{
					return bytes.Length;
				}
				return 0;
			}
		}

		/// <summary>
		/// A null value is first rebuilt by GetBytes, which caches the payload.
		/// </summary>
		internal byte[] Value
		{
			get
			{
				if ((value == null))
				{
					GetBytes();
				}
				if ((value == null))
				{
					return null;
				}
				byte[] copy = ((byte[])value.Clone());
				return copy;
			}
			set
			{
				if ((value != null))
				{
					this.value = ((byte[])value.Clone());
				}
			}
		}

		/// <summary>
		/// Compares lengths first, then each byte in order; a null first array throws
		/// NullReferenceException.
		/// </summary>
		static bool BytesEqual(byte[] first, byte[] second)
		{
			int index, end;
			bool equal;
			int firstLength = first.Length;
			equal = ((firstLength) == second.Length);
			if (equal)
			{
				index = 0;
				for (end = firstLength; (index < end); index = (index + 1))
				{
					if ((first[index] != second[index]))
					{
						return false;
					}
				}
			}
			return equal;
		}

		internal bool CompareValue(byte[] other)
		{
			bool result = (BytesEqual(value, other));
			return result;
		}

		internal Asn1Node Add(Asn1Node child)
		{
			if ((child != null))
			{
				if (children == null)
				{
					children = new System.Collections.ArrayList();
				}
				children.Add(child);
			}
			return child;
		}

		/// <summary>
		/// Encodes tag, a definite length in as few bytes as needed (short form to 127, then 0x81
		/// to 0x84), then the content. Example: a 300-byte payload gives 0x82, 0x01, 0x2C and a
		/// 304-byte result. Without a payload the result is the tag and a zero length.
		/// </summary>
		internal byte[] GetBytes()
		{
			int val;
			byte[] ret;
			byte[] payload = null;
			int lengthByte, childIndex;
			byte[] temp;
			int pos;
			System.Collections.IEnumerator enumm;
			int lng;
			byte[] arr;
			if (Count > 0)
			{
				lng = 0;
				System.Collections.ArrayList lt = new System.Collections.ArrayList();
				{
					enumm = children.GetEnumerator();
					try
					{
						while (enumm.MoveNext())
						{
							byte[] childBytes = ((Asn1Node)enumm.Current).GetBytes();
							lt.Add(childBytes);
							lng = (lng + childBytes.Length);
						}
					}
					finally
					{
						IDisposable tmpDisp = enumm as IDisposable;
						if (tmpDisp != null)
						{
							tmpDisp.Dispose();
						}
					}
				}
				payload = new byte[lng];
				pos = 0;
				for (childIndex = 0; (childIndex < children.Count); childIndex = (childIndex + 1))
				{
					temp = ((byte[])(lt[(childIndex)]));
					Buffer.BlockCopy(temp, 0, payload, pos, temp.Length);
					pos = (pos + temp.Length);
				}
			}
			else
			{
				arr = (value);
				if (arr != null)
				{
					payload = arr;
				}
			}
			lengthByte = 0;
			if ((payload != null))
			{
				val = payload.Length;
				if ((val > 127))
				{
					if ((val <= 255))
					{
						ret = new byte[val + 3];
						Buffer.BlockCopy(payload, 0, ret, 3, val);
						lengthByte = 129;
						ret[2] = ((byte)val);
					}
					else if ((val <= 65535))
					{
						ret = new byte[val + 4];
						Buffer.BlockCopy(payload, 0, ret, 4, val);
						lengthByte = 130;
						ret[2] = ((byte)(val >> 8));
						ret[3] = ((byte)val);
					}
					else if ((val <= 16777215))
					{
						ret = new byte[val + 5];
						Buffer.BlockCopy(payload, 0, ret, 5, val);
						lengthByte = 131;
						ret[2] = ((byte)(val >> 16));
						ret[3] = ((byte)(val >> 8));
						ret[4] = ((byte)val);
					}
					else
					{
						ret = new byte[val + 6];
						Buffer.BlockCopy(payload, 0, ret, 6, val);
						lengthByte = 132;
						ret[2] = ((byte)(val >> 24));
						ret[3] = ((byte)(val >> 16));
						ret[4] = ((byte)(val >> 8));
						ret[5] = ((byte)val);
					}
				}
				else
				{
					ret = new byte[val + 2];
					Buffer.BlockCopy(payload, 0, ret, 2, val);
					lengthByte = val;
				}
				if ((value == null))
				{
					value = (payload);
				}
			}
			else
			{
				ret = new byte[2];
			}
			ret[0] = (tag);
			ret[1] = ((byte)lengthByte);
			return ret;
		}

		/// <summary>
		/// Reads consecutive TLVs until position reaches end-1, so a single trailing byte is never
		/// read. Children with tag 0 are not added; constructed children are decoded within their
		/// own content range, then position jumps past that content.
		/// </summary>
		void Decode(byte[] data, ref int position, int end)
		{
			byte childTag = default(byte);
			int childLength = default(int), childPosition;
			Asn1Node tlv;
			byte[] childValue = null;
			if ((position < (end - 1)))
			{
				while (true)
				{
					DecodeTlv(data, ref position, ref childTag, ref childLength, ref childValue);
					if ((childTag != 0))
					{
						tlv = Add(new Asn1Node(childTag, childValue));
						if (((byte)(childTag & 32)) != 0)
						{
							childPosition = position;
							tlv.Decode(data, ref childPosition, (childPosition + childLength));
						}
						position = (position + childLength);
					}
					if (!(position < (end - 1)))
					{
						break;
					}
				}
			}
		}

		/// <summary>
		/// Leaves position at the start of the content, just after tag and length bytes; more than
		/// four length bytes throw.
		/// </summary>
		static void DecodeTlv(byte[] data, ref int position, ref byte tag, ref int length, ref byte[] value)
		{
			int lengthBytes, lengthPosition;
			byte[] result;
			int remaining, current, nextLength;
			int tagPosition = position;
			int firstLengthByte;
			byte tagByte = data[tagPosition];
			position = (tagPosition + 1);
			tag = tagByte;
			lengthPosition = position;
			firstLengthByte = (data[lengthPosition]);
			position = (lengthPosition + 1);
			length = firstLengthByte;
			if (((firstLengthByte & 128) != 0))
			{
				lengthBytes = ((firstLengthByte & 127));
				if (lengthBytes > 4)
				{
					throw new ArgumentException("Unsupported ASN.1 length encoding.");
				}
				length = 0;
				for (remaining = lengthBytes; (remaining > 0); remaining = (remaining - 1))
				{
					current = position;
					nextLength = (data[current] + (length * 256));
					position = (current + 1);
					length = (nextLength);
				}
			}
			CheckRange(data, position, length);
			result = new byte[length];
			value = (result);
			Buffer.BlockCopy(data, position, result, 0, length);
		}

		/// <summary>
		/// The count is compared with the bytes left after offset, so offset plus count is never
		/// added and cannot overflow.
		/// </summary>
		static void CheckRange(byte[] data, int offset, int count)
		{
			if (offset < 0 || count < 0 || offset > data.Length || count > (data.Length - offset))
			{
				throw new ArgumentException("ASN.1 length exceeds the available data.");
			}
		}
	}

	#endregion
}
