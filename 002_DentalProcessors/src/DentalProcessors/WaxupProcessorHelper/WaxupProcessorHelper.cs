/*
 * Holds a tag-length-value tree for ASN.1 BER/DER data and a reader for a PKCS#7 SignerInfo built
 * on that tree. TlvNode parses a byte array into nested nodes and descends into constructed tags
 * (bit 0x20). Encode writes the tree back out with short or long length forms. SignerInfo takes
 * the first child of a parsed tree as its sequence and reads version, signer identifier, digest
 * algorithm, attributes and encrypted digest by position. SignerInfo.DecodeString turns a Base64
 * text into a string by shifting UTF-16 code units and removing a fixed prefix and suffix.
 */
using System.Collections;
using System;

namespace DentalProcessors.WaxupProcessorHelper
{
    internal sealed partial class TlvNode
    {
        /// <summary>
        /// Reads the tag, then the length. A length byte up to 127 is the length itself. 0x80
        /// (indefinite form) returns at once with no value. Above 0x80, the low bits give how many
        /// big-endian length bytes follow, at most 4. Example: 30 82 01 00 gives lenOfLen 2 and
        /// length 0x0100 = 256, with content starting at index 4.
        /// </summary>
        internal TlvNode(byte[] data)
        {
            _Tag = data[0];
            int lenOfLen = 0;
            int lenBytes = data[1];
            if (lenBytes > 128)
            {
                lenOfLen = lenBytes - 128;
                if (lenOfLen > 4 || lenOfLen > data.Length - 2)
                {
                    throw new ArgumentException("Invalid TLV length encoding.");
                }
                lenBytes = 0;
                for (int i = 0; i < lenOfLen; i++)
                {
                    lenBytes = (data[i + 2] + lenBytes * 256);
                }
                // Four length bytes can overflow int into a negative value; that is rejected here.
                if (lenBytes < 0)
                {
                    throw new ArgumentException("Invalid TLV length encoding.");
                }
            }
            else if (lenBytes == 128)
            {
                return;
            }
            int index = lenOfLen + 2;
            if (lenBytes > data.Length - index)
            {
                throw new ArgumentException("TLV length exceeds available data.");
            }
            _Value = new byte[lenBytes];
            Buffer.BlockCopy(data, index, _Value, 0, lenBytes);
            // For a constructed tag, the content bytes are also parsed as children of this node,
            // within the same buffer.
            if ((_Tag & 0x20) != 0)
            {
                int index2 = index;
                Decode(data, ref index2, index + lenBytes);
            }
        }

        internal TlvNode(byte tag, byte[] data)
        {
            _Tag = tag;
            _Value = data;
        }

        internal TlvNode(byte tag)
        {
            _Tag = tag;
            _Value = null;
        }

        internal TlvNode()
        {
            _Tag = 0;
            _Value = null;
        }

        /// <summary>
        /// The number of child nodes added by Decode or AddNode; 0 when none have been added.
        /// </summary>
        internal int Count
        {
            get
            {
                ArrayList list = node_list;
                if (list == null)
                {
                    return 0;
                }
                return list.Count;
            }
        }

        internal byte Tag
        {
            get
            {
                return _Tag;
            }
        }


        internal int ByteLength
        {
            get
            {
                if (_Value != null)
                {
                    return _Value.Length;
                }
                return 0;
            }
        }
        private static bool ArraysEqual(byte[] first, byte[] second)
        {
            bool flag = first.Length == second.Length;
            if (flag)
            {
                for (int i = 0; i < first.Length; i++)
                {
                    if (first[i] != second[i])
                    {
                        return false;
                    }
                }
            }
            return flag;
        }

        internal bool ContentEqual(byte[] content)
        {
            return ArraysEqual(_Value, content);
        }

        /// <summary>
        /// A null argument is ignored and returned. The child list is created on the first add.
        /// </summary>
        internal TlvNode AddNode(TlvNode node)
        {
            if (node != null)
            {
                if (node_list == null)
                {
                    node_list = new ArrayList();
                }
                node_list.Add(node);
            }
            return node;
        }

        /// <summary>
        /// Serializes the node. Children are encoded recursively and concatenated, and that
        /// replaces any stored value. The length uses the short form up to 127 bytes, or 0x81 to
        /// 0x84 followed by 1 to 4 big-endian bytes. Example: 200 content bytes give tag, 0x81,
        /// 0xC8 and a 203-byte buffer. A node with no content encodes as tag and 0x00.
        /// </summary>
        internal byte[] Encode()
        {
            byte[] buffer;
            byte[] content = null;
            byte lengthByte = 0;
            if (Count > 0)
            {
                int totalLength = 0;
                ArrayList encodedNodes = new ArrayList();
                foreach (TlvNode node in node_list)
                {
                    byte[] encoded = node.Encode();
                    encodedNodes.Add(encoded);
                    totalLength += encoded.Length;
                }
                content = new byte[totalLength];
                int dstOffset = 0;
                for (int index = 0; index < node_list.Count; index++)
                {
                    byte[] src = (byte[])encodedNodes[index];
                    Buffer.BlockCopy(src, 0, content, dstOffset, src.Length);
                    dstOffset += src.Length;
                }
            }
            else if (_Value != null)
            {
                content = _Value;
            }
            if (content != null)
            {
                int length = content.Length;
                if (length > 0x7f)
                {
                    if (length <= 0xff)
                    {
                        buffer = new byte[length + 3];
                        Buffer.BlockCopy(content, 0, buffer, 3, length);
                        lengthByte = 0x81;
                        buffer[2] = (byte)length;
                    }
                    else if (length <= 0xffff)
                    {
                        buffer = new byte[length + 4];
                        Buffer.BlockCopy(content, 0, buffer, 4, length);
                        lengthByte = 0x82;
                        buffer[2] = (byte)(length >> 8);
                        buffer[3] = (byte)length;
                    }
                    else if (length <= 0xffffff)
                    {
                        buffer = new byte[length + 5];
                        Buffer.BlockCopy(content, 0, buffer, 5, length);
                        lengthByte = 0x83;
                        buffer[2] = (byte)(length >> 0x10);
                        buffer[3] = (byte)(length >> 8);
                        buffer[4] = (byte)length;
                    }
                    else
                    {
                        buffer = new byte[length + 6];
                        Buffer.BlockCopy(content, 0, buffer, 6, length);
                        lengthByte = 0x84;
                        buffer[2] = (byte)(length >> 0x18);
                        buffer[3] = (byte)(length >> 0x10);
                        buffer[4] = (byte)(length >> 8);
                        buffer[5] = (byte)length;
                    }
                }
                else
                {
                    buffer = new byte[length + 2];
                    Buffer.BlockCopy(content, 0, buffer, 2, length);
                    lengthByte = (byte)length;
                }
                // A node built only from children keeps its concatenated content as its value, so
                // ValueByteContent can return it later.
                if (_Value == null)
                {
                    _Value = content;
                }
            }
            else
            {
                buffer = new byte[2];
            }
            buffer[0] = _Tag;
            buffer[1] = lengthByte;
            return buffer;
        }

        /// <summary>
        /// Calls Encode first when no value is stored yet, so children are folded into the value.
        /// Returns an empty array if there is still nothing, and a copy otherwise. The setter
        /// ignores null and stores a copy.
        /// </summary>
        internal byte[] ValueByteContent
        {
            get
            {
                if (_Value == null)
                {
                    Encode();
                }
                if (_Value == null)
                {
                    return new byte[0];
                }
                return (byte[])_Value.Clone();
            }
            set
            {
                if (value != null)
                {
                    _Value = (byte[])value.Clone();
                }
            }
        }

        /// <summary>
        /// Reads consecutive elements until fewer than two bytes (tag and length) are left before
        /// endIndex. Tag-0 elements are skipped but still consumed. A constructed child is decoded
        /// over its own content range with a separate index, so the outer index moves past it by
        /// its length.
        /// </summary>
        private void Decode(byte[] data, ref int index, int endIndex)
        {
            while (index < (endIndex - 1))
            {
                byte tag;
                int length;
                byte[] content;
                ReadElement(data, ref index, out tag, out length, out content);
                if (tag != 0)
                {
                    TlvNode node = AddNode(new TlvNode(tag, content));
                    if ((tag & 0x20) != 0)
                    {
                        int childIndex = index;
                        node.Decode(data, ref childIndex, childIndex + length);
                    }
                }
                index += length;
            }
        }

        /// <summary>
        /// Advances index past the tag and length bytes only, leaving it at the start of the
        /// content. The caller adds the length itself. The long-form length is handled as in the
        /// constructor, with the same bounds and overflow checks.
        /// </summary>
        private static void ReadElement(byte[] data, ref int index, out byte tag, out int length, out byte[] content)
        {
            tag = data[index];
            index++;
            length = data[index];
            index++;
            if ((length & 0x80) != 0)
            {
                int lenOfLen = length & 0x7f;
                if (lenOfLen > 4 || lenOfLen > data.Length - index)
                {
                    throw new ArgumentException("Invalid TLV length encoding.");
                }
                length = 0;
                for (int i = 0; i < lenOfLen; i++)
                {
                    length = data[index] + length * 0x100;
                    index++;
                }
                if (length < 0)
                {
                    throw new ArgumentException("Invalid TLV length encoding.");
                }
            }
            if (length > data.Length - index)
            {
                throw new ArgumentException("TLV length exceeds available data.");
            }
            content = new byte[length];
            Buffer.BlockCopy(data, index, content, 0, length);
        }

        private byte _Tag;

        private byte[] _Value;

        private ArrayList node_list;
    }

    internal class SignerInfo
    {
        /// <summary>
        /// Base64-decodes the text and pairs the bytes low byte first into UTF-16 code units; an
        /// odd trailing byte is ignored. Each unit is lowered by shift modulo 0x10000, so with
        /// shift 3, bytes 41 00 give 0x003E. The result must start and end with the fixed markers.
        /// Only the part between them is returned; otherwise the result is null.
        /// </summary>
        internal static string DecodeString(string encoded, int shift)
        {
            byte[] bytes = Convert.FromBase64String(encoded);
            char[] chars = new char[bytes.Length / 2];
            for (int i = 0; i < chars.Length; i++)
            {
                chars[i] = (char)((bytes[2 * i + 1] << 8) | bytes[2 * i]);
            }
            char[] shifted = new char[chars.Length];
            for (int i = 0; i < chars.Length; i++)
            {
                shifted[i] = Convert.ToChar((Convert.ToInt32(chars[i]) - shift + 0x10000) % 0x10000);
            }
            string text = new string(shifted);
            if (text.StartsWith("tNOZauM0") && text.EndsWith("jyfaDsclX9"))
            {
                int length = text.Length - "tNOZauM0".Length - "jyfaDsclX9".Length;
                int startIndex = "tNOZauM0".Length;
                return text.Substring(startIndex, length);
            }
            return null;
        }

        /// <summary>
        /// Chaining to the parameterless constructor means the attribute lists exist even when
        /// parsing stops early. That happens when the first child is not a SEQUENCE (0x30), has
        /// fewer than 5 elements, or lacks an INTEGER (tag 2) version.
        /// </summary>
        internal SignerInfo(TlvNode asn1)
            : this()
        {
            TlvNode sequence = asn1[0];
            if (sequence.Tag != 0x30 || sequence.Count < 5 || sequence[0].Tag != 2)
            {
                return;
            }
            version = sequence[0].ValueByteContent[0];
            TlvNode signerIdentifier = sequence[1];
            // A context tag 0x80 with version 3 is a subject key identifier. Otherwise the
            // identifier is read as issuer name (child 0) and serial number (child 1).
            if ((signerIdentifier.Tag == 0x80) && (version == 3))
            {
                subjectKeyIdentifier = signerIdentifier.ValueByteContent;
            }
            else
            {
                issuerName = Rqtid5.Dwbzizpa.Ztitpst0(signerIdentifier[0]);
                serialNumber = signerIdentifier[1].ValueByteContent;
            }
            TlvNode digestAlgorithmNode = sequence[2];
            digestAlgorithm = Rqtid5.Vesfduoz1.Szarcqb(digestAlgorithmNode[0]);
            int index = 3;
            TlvNode authenticated = sequence[3];
            // Optional authenticated attributes ([0], tag 0xa0) move every later element one
            // position further on.
            if (authenticated.Tag == 0xa0)
            {
                index = 4;
                for (int i = 0; i < authenticated.Count; i++)
                {
                    authenticatedAttributes.Add(authenticated[i]);
                }
            }
            // This step skips the digest encryption algorithm element, so the encrypted digest is
            // read at 4, or 5 when authenticated attributes are present.
            index++;
            TlvNode digest = sequence[index];
            index++;
            if (digest.Tag == 4)
            {
                encryptedDigest = digest.ValueByteContent;
            }
            TlvNode unauthenticated = sequence[index];
            // The trailing element is taken as unauthenticated attributes only if it is non-null
            // and has the [1] tag 0xa1.
            if ((unauthenticated != null) && (unauthenticated.Tag == 0xa1))
            {
                for (int i = 0; i < unauthenticated.Count; i++)
                {
                    unauthenticatedAttributes.Add(unauthenticated[i]);
                }
            }
        }

        internal SignerInfo(byte[] data) : this(new TlvNode(data))
        {
        }

        internal SignerInfo()
        {
            version = 1;
            authenticatedAttributes = new ArrayList();
            unauthenticatedAttributes = new ArrayList();
        }

        internal string IssuerName
        {
            get
            {
                return issuerName;
            }
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the stored serial number.
        /// </summary>
        internal byte[] SerialNumber
        {
            get
            {
                byte[] buffer = serialNumber;
                if (buffer == null)
                {
                    return null;
                }
                return (byte[])buffer.Clone();
            }
        }

        internal ArrayList AuthenticatedAttributes
        {
            get
            {
                return authenticatedAttributes;
            }
        }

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

        /// <summary>
        /// The getter returns a copy. The setter stores a copy and ignores null, which keeps the
        /// earlier digest.
        /// </summary>
        internal byte[] EncryptedDigest
        {
            get
            {
                byte[] buffer = encryptedDigest;
                if (buffer == null)
                {
                    return null;
                }
                return (byte[])buffer.Clone();
            }
            set
            {
                if (value != null)
                {
                    encryptedDigest = (byte[])value.Clone();
                }
            }
        }

        private byte version;

        private string digestAlgorithm;

        private ArrayList authenticatedAttributes;

        private ArrayList unauthenticatedAttributes;

        private byte[] encryptedDigest;

        private string issuerName;

        private byte[] serialNumber;

        private byte[] subjectKeyIdentifier;
    }
}
