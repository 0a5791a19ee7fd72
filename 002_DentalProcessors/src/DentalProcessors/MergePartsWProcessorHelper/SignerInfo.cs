/*
 * Reads a CMS/PKCS #7 SignerInfo from a parsed ASN.1 tree into version, signer identifier, digest
 * algorithm, attribute lists and signature. The byte-array constructor parses the data first and
 * passes on to the element constructor, which first runs the default one so the lists exist before
 * anything is added. DecodeString is a standalone helper that turns Base64 text into characters
 * shifted back by a fixed amount and keeps only the text between fixed leading and trailing
 * markers.
 */
using System;
using System.Collections;

namespace DentalProcessors.MergePartsWProcessorHelper
{
	internal class SignerInfo
	{
		private byte version;
		private string digestAlgorithm;
		private ArrayList authenticatedAttributes;
		private ArrayList unauthenticatedAttributes;
		private byte[] signature;
		private string issuerName;
		private byte[] serialNumber;
		private byte[] subjectKeyIdentifier;

		internal static string DecodeString(string encoded, int shift)
		{
			byte[] encodedBytes = Convert.FromBase64String(encoded);
			// Each pair of bytes forms one little-endian UTF-16 char; an odd last byte is dropped.
			char[] encodedChars = new char[encodedBytes.Length / 2];
			for (int i = 0; i < encodedChars.Length; i++)
			{
				encodedChars[i] = (char)((encodedBytes[i * 2 + 1] << 8) | encodedBytes[i * 2]);
			}
			int length = encodedChars.Length;
			char[] decodedChars = new char[length];
			for (int i = 0; i < encodedChars.Length; i++)
			{
				// Adding 65536 before the modulo keeps the shift in range: with shift 2, 0x0001
				// wraps to 0xFFFF, while 0x0041 with shift 3 becomes 0x003E.
				char decodedChar = Convert.ToChar((Convert.ToInt32(encodedChars[i]) - shift + 65536) % 65536);
				decodedChars[i] = decodedChar;
			}
			string text = new string(decodedChars);
			if (text.StartsWith("tNOZauM0") && text.EndsWith("jyfaDsclX9"))
			{
				int contentLength = text.Length - ("tNOZauM0".Length + "jyfaDsclX9".Length);
				int contentStart = "tNOZauM0".Length;
				return text.Substring(contentStart, contentLength);
			}
			// Text without both markers gives null.
			return null;
		}

		internal SignerInfo(Asn1Element asn1)
			: this()
		{
			// Parsing starts only for a SEQUENCE (48) with at least five children whose first
			// child is an INTEGER (2); otherwise the defaults remain.
			if (asn1[0].Tag == 48 && asn1[0].Count >= 5)
			{
				if (asn1[0][0].Tag != 2)
				{
					return;
				}
				Asn1Element signerInfoSequence = asn1[0];
				version = signerInfoSequence[0].Value[0];
				Asn1Element signerIdentifier = asn1[0][1];
				// Tag 128 is the context [0] subject key identifier, used here only with version
				// 3; otherwise the identifier is read as issuer name plus serial number.
				if (signerIdentifier.Tag == 128 && version == 3)
				{
					subjectKeyIdentifier = signerIdentifier.Value;
				}
				else
				{
					issuerName = Asn1Convert.X501.ToName(signerIdentifier[0]);
					serialNumber = signerIdentifier[1].Value;
				}
				Asn1Element digestAlgorithmElement = asn1[0][2];
				digestAlgorithm = Asn1Convert.Oids.ToOidString(digestAlgorithmElement[0]);
				int position = 3;
				Asn1Element authenticatedAttributesElement = asn1[0][3];
				// Tag 160 is the optional [0] authenticated attributes; when it is present, each
				// later element sits one index further on.
				if (authenticatedAttributesElement.Tag == 160)
				{
					position = 4;
					for (int i = 0; i < authenticatedAttributesElement.Count; i++)
					{
						ArrayList attributes = authenticatedAttributes;
						Asn1Element value = authenticatedAttributesElement[i];
						attributes.Add(value);
					}
				}
				// This step skips the signature algorithm, so the signature is at index 4, or 5
				// with authenticated attributes, and the optional [1] (161) unauthenticated
				// attributes come one index after it.
				position++;
				Asn1Element sequence = asn1[0];
				int signaturePosition = position;
				position++;
				Asn1Element signatureElement = sequence[signaturePosition];
				if (signatureElement.Tag == 4)
				{
					signature = signatureElement.Value;
				}
				Asn1Element unauthenticatedAttributesElement = asn1[0][position];
				if (unauthenticatedAttributesElement != null && unauthenticatedAttributesElement.Tag == 161)
				{
					for (int j = 0; j < unauthenticatedAttributesElement.Count; j++)
					{
						ArrayList attributes = unauthenticatedAttributes;
						Asn1Element value = unauthenticatedAttributesElement[j];
						attributes.Add(value);
					}
				}
			}
		}

		internal SignerInfo(byte[] data)
			: this(new Asn1Element(data))
		{
		}

		internal SignerInfo()
		{
			version = 0;
			version = 1;
			// Starting with empty lists lets the parser add attributes without null checks.
			authenticatedAttributes = new ArrayList();
			unauthenticatedAttributes = new ArrayList();
		}

		internal string IssuerName => issuerName;

		internal byte[] SerialNumber
		{
			get
			{
				byte[] array = serialNumber;
				if (array == null)
				{
					return null;
				}
				// Getters return copies, so callers cannot change the stored bytes.
				byte[] result = (byte[])array.Clone();
				GC.KeepAlive(this);
				return result;
			}
		}

		internal ArrayList AuthenticatedAttributes => authenticatedAttributes;

		internal string DigestAlgorithm
		{
			get
			{
				return digestAlgorithm;
			}
			set
			{
				digestAlgorithm = value;
			}
		}

		internal byte[] Signature
		{
			get
			{
				byte[] array = signature;
				if (array == null)
				{
					return null;
				}
				byte[] result = (byte[])array.Clone();
				GC.KeepAlive(this);
				return result;
			}
			set
			{
				// A null value is ignored and the previous signature is kept.
				if (value != null)
				{
					signature = (byte[])value.Clone();
				}
				GC.KeepAlive(this);
			}
		}
	}
}
