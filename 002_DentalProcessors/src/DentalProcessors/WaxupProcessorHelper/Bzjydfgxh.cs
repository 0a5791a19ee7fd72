/*
 * Turns a Base64 string of shifted UTF-16 units framed by fixed markers back into text. Also
 * provides a small ASN.1 tree: Asn1Node parses one tag-length-value element plus, for constructed
 * tags, its nested elements, and re-encodes a tree with definite lengths. Asn1KeyEntry reads an
 * entry from such a tree by element position: version, alias and salt or an encoded key,
 * algorithm, optional certificates, key data and optional attributes. It hands out copies of its
 * byte arrays.
 */
using System;
using System.Collections;

namespace DentalProcessors.WaxupProcessorHelper
{
    class Asn1KeyEntry
    {
        /// <summary>
        /// Reads the bytes as little-endian 16-bit units (an odd trailing byte is dropped) and
        /// subtracts shift from each modulo 65536. It returns the text between the fixed prefix and
        /// suffix, or null when either marker is missing. Example: unit 0x0044 with shift 3 gives
        /// 0x0041, and unit 1 with shift 3 wraps to 65534.
        /// </summary>
        static internal string DecodeString(string encoded, int shift)
        {
            int i;
            byte[] bytes = Convert.FromBase64String(encoded);
            char[] chars = new char[bytes.Length / 2];
            for (i = 0; i < chars.Length; i++)
            {
                chars[i] = (char)(bytes[i * 2] | (bytes[i * 2 + 1] << 8));
            }
            char[] shifted = new char[chars.Length];
            for (i = 0; i < chars.Length; i++)
            {
                // Adding 65536 keeps the value non-negative, since Convert.ToChar throws on
                // negative input.
                shifted[i] = Convert.ToChar((chars[i] - shift + 65536) % 65536);
            }
            string str = new string(shifted);
            if (!str.StartsWith("tNOZauM0") || !str.EndsWith("jyfaDsclX9"))return null;
            else return str.Substring("tNOZauM0".Length, str.Length - "tNOZauM0".Length - "jyfaDsclX9".Length);
        }

        #region ctor

        /// <summary>
        /// Reads by position from the SEQUENCE asn1[0]. If that is not a SEQUENCE with at least
        /// five entries, or its first entry is not an INTEGER, the defaults set by this() remain.
        /// </summary>
        internal Asn1KeyEntry(Asn1Node asn1): this()
        {
            // 0x30 = SEQUENCE (constructed)
            if (asn1[0].Tag == 0x30 && asn1[0].ChildCount >= 5)
            {
                // 0x02 = INTEGER
                if (asn1[0][0].Tag != 0x02)
                {
                    return;
                }
                Asn1Node rootAsn = asn1[0];
                // Only the first content byte of the INTEGER becomes the version.
                version = rootAsn[0].Data[0];
                Asn1Node keyInfoAsn = asn1[0][1];
                // 0x80 = context-specific [0], primitive
                if (keyInfoAsn.Tag == 0x80 && version == 3)
                {
                    encodedPrivateKey = keyInfoAsn.Data;
                }
                else
                {
                    alias = Rqtid5.Dwbzizpa.Ztitpst0(keyInfoAsn[0]);
                    salt = keyInfoAsn[1].Data;
                }
                Asn1Node algorithmAsn = asn1[0][2];
                keyAlgorithm = Rqtid5.Vesfduoz1.Szarcqb(algorithmAsn[0]);
                // x is 3, or 4 once a certificate block is found, and is incremented before use.
                // Key data therefore comes from entry 4 and attributes from entry 5, or entries 5
                // and 6 when certificates were present.
                int x = 3;
                Asn1Node certificatesAsn = asn1[0][3];
                // 0xA0 = context-specific [0], constructed
                if (certificatesAsn.Tag == 0xA0)
                {
                    x = 4;
                    for (int index = 0; index < certificatesAsn.ChildCount; index++)
                    {
                        certificates.Add(certificatesAsn[index]);
                    }
                }
                x++;
                Asn1Node sequenceAsn = asn1[0];
                int cur = x;
                x++;
                Asn1Node keyDataAsn = sequenceAsn[cur];
                // 0x04 = OCTET STRING
                if (keyDataAsn.Tag == 0x04)
                {
                    keyData = keyDataAsn.Data;
                }
                Asn1Node attributesAsn = asn1[0][x];
                // 0xA1 = context-specific [1], constructed
                if (attributesAsn != null && attributesAsn.Tag == 0xA1)
                {
                    for (int index = 0; index < attributesAsn.ChildCount; index++)
                    {
                        attributes.Add(attributesAsn[index]);
                    }
                }
            }
        }

        internal Asn1KeyEntry(byte[] data) : this(new Asn1Node(data))
        {
        }

        /// <summary>
        /// Runs before the node constructor's body through this(), leaving version 1 and empty
        /// lists for it to fill.
        /// </summary>
        internal Asn1KeyEntry()
        {
            version = 0;
            version = 1;
            certificates = new ArrayList();
            attributes = new ArrayList();
        }

        #endregion

        #region public props

        internal string Alias => alias;

        /// <summary>
        /// Returns a copy, or null when no salt was read, so the stored salt cannot be changed
        /// through it.
        /// </summary>
        internal byte[] Salt
        {
            get
            {
                var ret = salt;
                if (ret == null) return null;
                byte[] t = (byte[])ret.Clone();
                return t;
            }
        }

        /// <summary>
        /// Returns the stored list itself, so a caller's changes affect this entry.
        /// </summary>
        internal ArrayList Certificates => certificates;

        internal string KeyAlgorithm { get => keyAlgorithm; set => keyAlgorithm = value; }

        /// <summary>
        /// The getter returns a copy or null. The setter stores a copy and ignores null, so key
        /// data cannot be cleared through it.
        /// </summary>
        internal byte[] KeyData
        {
            get
            {
                var ret = keyData;
                if (ret == null) return null;
                byte[] nArr = (byte[])ret.Clone();
                return nArr;
            }
            set
            {
                if (value != null)
                {
                    keyData = (byte[])value.Clone();
                }
            }
        }

        #endregion

        #region private fields

        byte version;
        string keyAlgorithm;
        ArrayList certificates;
        ArrayList attributes;
        byte[] keyData;
        string alias;
        byte[] salt;
        byte[] encodedPrivateKey;

        #endregion
    }

    sealed internal class Asn1Node
    {
        #region ctor

        /// <summary>
        /// Parses a tag and a length, either short form or 0x81 to 0x84 followed by that many
        /// big-endian length bytes, then copies the content. Example: 30 82 01 2C gives length
        /// 0x012C = 300 with content from offset 4. A length byte of exactly 0x80 returns at once,
        /// with no data and no children.
        /// </summary>
        internal Asn1Node(byte[] data)
        {
            tag = data[0];
            int dataLen = 0, remainderLen = 0;
            int headerLen = data[1];
            if (headerLen > 0x80)
            {
                remainderLen = headerLen - 0x80;
                // Rejecting more than four length bytes, and lengths beyond data.Length, keeps the
                // int cast below in range.
                if (remainderLen > 4 || remainderLen > data.Length - 2)
                {
                    throw new ArgumentException("Invalid ASN.1 length encoding.", nameof(data));
                }
                long longLen = 0;
                for (int i = 0; i < remainderLen; i++)
                {
                    longLen = data[i + 2] + (longLen * 0x100);
                }
                if (longLen > data.Length - remainderLen - 2)
                {
                    throw new ArgumentException("ASN.1 length exceeds the available data.", nameof(data));
                }
                headerLen = (int)longLen;
            }
            else if (headerLen == 0x80) return;
            dataLen = headerLen;
            int dataStart = remainderLen + 2;
            if (dataLen > data.Length - dataStart)
            {
                throw new ArgumentException("ASN.1 length exceeds the available data.", nameof(data));
            }
            this.data = new byte[dataLen];
            Buffer.BlockCopy(data, dataStart, this.data, 0, dataLen);
            // 0x20 = constructed
            if ((tag & 0x20) != 0)
            {
                int val = dataStart;
                ParseChildren(data, ref val, dataStart + dataLen);
            }
        }

        /// <summary>
        /// Stores the given array as is; ParseChildren passes freshly sliced content here.
        /// </summary>
        internal Asn1Node(byte tag, byte[] data)
        {
            this.tag = tag; this.data = data;
        }

        internal Asn1Node(byte tag)
        {
            this.tag = tag; data = null;
        }

        internal Asn1Node()
        {
            tag = 0; data = null;
        }

        #endregion

        #region public props

        /// <summary>
        /// 0 until AddChild creates the list.
        /// </summary>
        internal int ChildCount
        {
            get
            {
                var ret = children;
                if (ret == null) { return 0; }
                int ret1 = ret.Count;
                return ret1;
            }
        }

        internal byte Tag => tag;

        internal int DataLength
        {
            get
            {
                var ret = data;
                if (ret != null)
                {
                    return ret.Length;
                }
                return 0;
            }
        }

        /// <summary>
        /// With no stored content, Encode fills data from the children first. The getter returns a
        /// copy, and the setter copies and ignores null.
        /// </summary>
        internal byte[] Data
        {
            get
            {
                if (data == null) { _=Encode(); }
                var ret = data == null ? new byte[0] : (byte[])data.Clone();
                return ret;
            }
            set
            {
                if (value != null) data = (byte[])value.Clone();
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Lengths must match before bytes are compared; the first mismatch returns false, and two
        /// empty arrays are equal.
        /// </summary>
        static bool BytesEqual(byte[] first, byte[] second)
        {
            bool ret;
            int i;
            if ((ret = (first.Length == second.Length)))
            {
                for (i = 0; i < first.Length; i++)
                {
                    if (first[i] != second[i]) { return false; }
                }
            }
            return ret;
        }

        /// <summary>
        /// Compares the stored content, without tag or length header.
        /// </summary>
        internal bool DataEquals(byte[] other) 
        {
            var ret = BytesEqual(data, other);
            return ret;
        }

        /// <summary>
        /// Null is ignored; the child is returned so callers can keep building under it.
        /// </summary>
        internal Asn1Node AddChild(Asn1Node child)
        {
            if (child != null)
            {
                if (children == null)
                {
                    children = new ArrayList();
                }
                children.Add(child);
            }
            return child;
        }

        /// <summary>
        /// Content is the concatenated encodings of all children, or the stored data when there are
        /// none. It gets the tag and a definite length prefixed: short form up to 127, otherwise
        /// 0x81 to 0x84 plus 1 to 4 big-endian length bytes. Example: 300 bytes give tag, 0x82,
        /// 0x01, 0x2C and the content, 304 in all. Without any content, only tag and zero length
        /// are returned.
        /// </summary>
        internal byte[] Encode()
        {
            byte[] val = null;
            if (ChildCount > 0)
            {
                int totalLen = 0;
                ArrayList encodedChildren = new ArrayList();
                foreach (Asn1Node child in children)
                {
                    var temp = child.Encode();
                    encodedChildren.Add(temp);
                    totalLen += temp.Length;
                }
                val = new byte[totalLen];
                int totalCurrent = 0;
                for (int i = 0; i < children.Count; i++)
                {
                    byte[] tempPart = (byte[])encodedChildren[i];
                    Buffer.BlockCopy(tempPart, 0, val, totalCurrent, tempPart.Length);
                    totalCurrent += tempPart.Length;
                }
            }
            else
            {
                var temp = data;
                if (temp!=null) val = temp;
            }
            byte[] valPlusHeader;
            int lenFinal = 0;
            if (val != null)
            {
                int lenOrig = val.Length;
                if (lenOrig <= 0x7f)
                {
                    lenFinal = lenOrig;
                    valPlusHeader = new byte[lenOrig + 2];
                    Buffer.BlockCopy(val, 0, valPlusHeader, 2, lenOrig);
                }
                else if (lenOrig <= 0xFF)
                {
                    valPlusHeader = new byte[lenOrig + 3];
                    Buffer.BlockCopy(val, 0, valPlusHeader, 3, lenOrig);
                    lenFinal = 0x81;
                    valPlusHeader[2] = (byte)lenOrig;
                }
                else if (lenOrig <= 0xFFFF)
                {
                    valPlusHeader = new byte[lenOrig + 4];
                    Buffer.BlockCopy(val, 0, valPlusHeader, 4, lenOrig);
                    lenFinal = 0x82;
                    valPlusHeader[2] = (byte)(lenOrig >> 8);
                    valPlusHeader[3] = (byte)(lenOrig);
                }
                else if (lenOrig <= 0xFFFFFF)
                {
                    valPlusHeader = new byte[lenOrig + 5];
                    Buffer.BlockCopy(val, 0, valPlusHeader, 5, lenOrig);
                    lenFinal = 0x83;
                    valPlusHeader[2] = (byte)(lenOrig >> 16);
                    valPlusHeader[3] = (byte)(lenOrig >> 8);
                    valPlusHeader[4] = (byte)(lenOrig);
                }
                else
                {
                    valPlusHeader = new byte[lenOrig + 6];
                    Buffer.BlockCopy(val, 0, valPlusHeader, 6, lenOrig);
                    lenFinal = 0x84;
                    valPlusHeader[2] = (byte)(lenOrig >> 24);
                    valPlusHeader[3] = (byte)(lenOrig >> 16);
                    valPlusHeader[4] = (byte)(lenOrig >> 8);
                    valPlusHeader[5] = (byte)(lenOrig);
                }
                // Caching built content when none was stored is what lets the Data getter work for
                // a node built only from children.
                if (data == null)
                {
                    data = val;
                }
            }
            else
            {
                valPlusHeader = new byte[2];
            }
            valPlusHeader[0] = tag;
            valPlusHeader[1] = (byte)(lenFinal);
            return valPlusHeader;
        }

        #endregion

        #region tlp

        /// <summary>
        /// Reads consecutive elements while at least two bytes remain for a header, and makes each
        /// non-zero tag a child. A constructed child parses its own content range through a
        /// separate offset, after which the outer offset skips past that content.
        /// </summary>
        void ParseChildren(byte[] buffer, ref int offset, int end)
        {
            if (offset < end - 1)
            {
                do
                {
                    ReadTlv(buffer, ref offset, out byte childTag, out int dataLen, out byte[] value);
                    if (childTag != 0)
                    {
                        var child = AddChild(new Asn1Node(childTag, value));
                        if ((childTag & 0x20) != 0)
                        {
                            int childOffset = offset;
                            child.ParseChildren(buffer, ref childOffset, childOffset + dataLen);
                        }
                    }
                    offset += dataLen;
                } while (offset < end - 1);
            }
        }

        /// <summary>
        /// Leaves offset at the value start; the value is copied but not skipped, so the caller
        /// must advance by length. Example: 04 81 C8 gives a 200-byte OCTET STRING.
        /// </summary>
        static void ReadTlv(byte[] buffer, ref int offset, out byte tlvTag, out int length, out byte[] value)
        {
            tlvTag = buffer[offset++];
            length = buffer[offset++];
            if ((length & 0x80) != 0)
            {
                int lengthBytes = length & 0x7F;
                if (lengthBytes > 4)
                {
                    throw new ArgumentException("Invalid ASN.1 length encoding.", nameof(buffer));
                }
                long longLength = 0;
                for (int z = lengthBytes; z > 0; z--)
                {
                    longLength = buffer[offset++] + (longLength * 0x100);
                }
                // Comparing against the bytes left after offset makes an oversized length throw
                // instead of reading past the buffer.
                if (longLength > buffer.Length - offset)
                {
                    throw new ArgumentException("ASN.1 length exceeds the available data.", nameof(buffer));
                }
                length = (int)longLength;
            }
            if (length > buffer.Length - offset)
            {
                throw new ArgumentException("ASN.1 length exceeds the available data.", nameof(buffer));
            }
            value = new byte[length];
            Buffer.BlockCopy(buffer, offset, value, 0, length);
        }

        #endregion

        #region private fields

        byte tag;
        byte[] data;
        /// <summary>
        /// Null until the first AddChild.
        /// </summary>
        System.Collections.ArrayList children;

        #endregion
    }
}
