/*
 * Asn1Node holds one ASN.1 element, a single-byte tag with its content, as a tree. The byte-array
 * constructor reads a top-level tag and definite length and copies the content. When the tag has
 * the constructed bit 0x20 it builds child nodes through ParseChildren and ReadElement, recursing
 * into constructed children within their own content. GetBytes goes the other way, encoding
 * children or the stored value behind the tag and a length in short or long form. Value reads and
 * writes copy the array, so callers never share m_value.
 */
namespace DentalProcessors.ModelProcessorHelper2
{
    using System;
    using System.Collections;
    using System.Runtime.InteropServices;
    using DentalProcessors;

    internal sealed class Asn1Node
    {
        /// <summary>
        /// In long form the second byte minus 128 gives the count of big-endian length bytes, at
        /// most 4. Example: 30 82 01 2C gives length 300 with content starting at offset 4. Four
        /// 0xFF length bytes overflow int to -1 and are rejected by the range check below.
        /// </summary>
        internal Asn1Node(byte[] data)
        {
            m_tag = 0;
            m_tag = data[0];
            int length;
            var lengthBytes = 0;
            length = data[1];
            if (length > 128)
            {
                lengthBytes = length - 128;
                if (lengthBytes > 4)
                {
                    throw new FormatException("Invalid ASN.1 length.");
                }

                length = 0;
                var i = 0;
                if (0 < lengthBytes)
                {
                    do
                    {
                        length = data[i + 2] + (length * 0x100);
                        i++;
                    }
                    while (i < lengthBytes);
                }
            }
            else if (length == 128)
            {
                // A length byte of exactly 128 (indefinite length) returns early, leaving m_value
                // null and no children.
                return;
            }

            var srcOffset = lengthBytes + 2;
            // The content must fit in the bytes after the header, or FormatException is thrown.
            if ((length < 0) || (length > data.Length - srcOffset))
            {
                throw new FormatException("Invalid ASN.1 length.");
            }

            var destinationArray = new byte[length];
            m_value = destinationArray;
            Buffer.BlockCopy(data, srcOffset, destinationArray, 0, length);
            if ((m_tag & 0x20) != 0)
            {
                var offset = srcOffset;
                ParseChildren(data, ref offset, srcOffset + length);
            }
        }

        internal Asn1Node(byte tag, byte[] data)
        {
            m_tag = 0;
            m_tag = tag;
            m_value = data;
        }

        internal Asn1Node(byte tag)
        {
            m_tag = 0;
            m_tag = tag;
            m_value = null;
        }

        internal Asn1Node()
        {
            m_tag = 0;
            m_tag = 0;
            m_value = null;
        }

        internal int Count
        {
            get
            {
                if (m_children == null)
                {
                    return 0;
                }

                var count = m_children.Count;
                GC.KeepAlive(this);
                return count;
            }
        }

        internal byte Tag
        {
            get { return m_tag; }
        }

        internal int Length
        {
            get
            {
                if (m_value != null)
                {
                    return m_value.Length;
                }

                return 0;
            }
        }

        internal byte[] Value
        {
            get
            {
                // For a node without a stored value, GetBytes is called only for its side effect
                // of storing the concatenated child encodings in m_value.
                if (m_value == null)
                {
                    GetBytes();
                }

                var value = m_value == null ? new byte[0] : (byte[])m_value.Clone();
                GC.KeepAlive(this);
                return value;
            }
            set
            {
                if (value != null)
                {
                    m_value = (byte[])value.Clone();
                }

                GC.KeepAlive(this);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private static bool AreEqual(byte[] first, byte[] second)
        {
            // Both arrays must be non-null. Lengths are compared first, then each byte, and two
            // empty arrays are equal.
            var length = first.Length;
            var equal = length == second.Length;
            if (equal)
            {
                for (var i = 0; i <= length - 1; i++)
                {
                    if (first[i] != second[i])
                    {
                        return false;
                    }
                }
            }

            return equal;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        internal bool ValueEquals(byte[] other)
        {
            var result = AreEqual(m_value, other);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// A null child is ignored, and the child list is created on first use; the child is
        /// returned so the caller can keep building under it.
        /// </summary>
        internal Asn1Node AddChild(Asn1Node child)
        {
            if (child != null)
            {
                if (m_children == null)
                {
                    m_children = new ArrayList();
                }

                m_children.Add(child);
            }

            GC.KeepAlive(this);
            return child;
        }

        internal byte[] GetBytes()
        {
            byte[] content = null;
            byte[] buffer;
            var lengthByte = 0;
            // With children, the content is each child's full encoding concatenated in order, and
            // any stored value is not used.
            if (Count > 0)
            {
                var totalLength = 0;
                var childBytes = new ArrayList();
                foreach (Asn1Node child in m_children)
                {
                    var bytes = child.GetBytes();
                    childBytes.Add(bytes);
                    totalLength += bytes.Length;
                }

                content = new byte[totalLength];
                var dstOffset = 0;
                for (var i = 0; i < m_children.Count; i++)
                {
                    var bytes = (byte[])childBytes[i];
                    Buffer.BlockCopy(bytes, 0, content, dstOffset, bytes.Length);
                    dstOffset += bytes.Length;
                }
            }
            else
            {
                if (m_value != null)
                {
                    content = m_value;
                }
            }

            if (content != null)
            {
                var length = content.Length;
                // Lengths up to 127 use one length byte. Longer ones use 0x81 to 0x84 followed by
                // one to four big-endian bytes. Example: 200 bytes of content encode as tag, 0x81,
                // 0xC8, then the content, 203 bytes in all; 300 bytes encode as tag, 0x82, 0x01,
                // 0x2C.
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
                        buffer[2] = (byte)(length >> 16);
                        buffer[3] = (byte)(length >> 8);
                        buffer[4] = (byte)length;
                    }
                    else
                    {
                        buffer = new byte[length + 6];
                        Buffer.BlockCopy(content, 0, buffer, 6, length);
                        lengthByte = 0x84;
                        buffer[2] = (byte)(length >> 24);
                        buffer[3] = (byte)(length >> 16);
                        buffer[4] = (byte)(length >> 8);
                        buffer[5] = (byte)length;
                    }
                }
                else
                {
                    buffer = new byte[length + 2];
                    Buffer.BlockCopy(content, 0, buffer, 2, length);
                    lengthByte = length;
                }

                // Content built from children is stored as the value only when none was set, so an
                // existing value is never overwritten here.
                if (m_value == null)
                {
                    m_value = content;
                }
            }
            else
            {
                // With no content at all, the node encodes as its tag followed by a zero length.
                buffer = new byte[2];
            }

            buffer[0] = m_tag;
            buffer[1] = (byte)lengthByte;
            return buffer;
        }

        private void ParseChildren(byte[] data, ref int offset, int end)
        {
            byte tag = default;
            int length = default;
            byte[] value = null;
            // Stops once fewer than two bytes remain before end, since a tag and a length byte are
            // the minimum element. An element with a zero tag adds no child and is not skipped by
            // its length. Example: a 00 00 pair consumes two bytes and adds nothing.
            while (offset < (end - 1))
            {
                ReadElement(data, ref offset, ref tag, ref length, ref value);
                if (tag != 0)
                {
                    var child = AddChild(new Asn1Node(tag, value));
                    if ((tag & 0x20) != 0)
                    {
                        // A constructed child is parsed within its own content, from offset to
                        // offset plus length, and the parent then advances past that content.
                        var childOffset = offset;
                        child.ParseChildren(data, ref childOffset, childOffset + length);
                    }

                    offset += length;
                }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Leaves offset at the start of the content, not after it; the caller advances by the
        /// returned length. A length byte of 0x80 means zero long-form bytes and so gives a length
        /// of 0.
        /// </summary>
        private static void ReadElement(byte[] data, ref int offset, ref byte tag, ref int length, ref byte[] value)
        {
            tag = data[offset];
            offset++;
            int lengthValue = data[offset];
            offset++;
            length = lengthValue;
            if ((lengthValue & 0x80) != 0)
            {
                var lengthBytes = lengthValue & 0x7F;
                if (lengthBytes > 4)
                {
                    throw new FormatException("Invalid ASN.1 length.");
                }

                length = 0;
                for (var i = 0; i < lengthBytes; i++)
                {
                    length = data[offset] + (length * 0x100);
                    offset++;
                }
            }

            if ((length < 0) || (length > data.Length - offset))
            {
                throw new FormatException("Invalid ASN.1 length.");
            }

            var buffer = new byte[length];
            value = buffer;
            Buffer.BlockCopy(data, offset, buffer, 0, length);
        }

        private byte m_tag;
        private byte[] m_value;
        private ArrayList m_children;
    }
}
