/*
 * Parses a byte array of nested tag-length-value elements into a tree of nodes and writes such a
 * tree back out as bytes. The byte-array constructor reads the outer element, and if its tag has
 * bit 0x20 set, ParseChildren walks the bytes after the header, using ReadElement to split off
 * each child and recursing into constructed children. Encode works the other way: it concatenates
 * the children's encodings, or uses the stored content when there are no children, and prefixes
 * the tag and a short- or long-form length. Value and ValueEquals expose the stored content as a
 * copy or compare it.
 */
namespace DentalProcessors.MergePartsWProcessorHelper;

using System;
using System.Collections;
using System.Runtime.InteropServices;

internal sealed class TlvNode
{
    /// <summary>
    /// Single tag byte; bit 0x20 marks a constructed element whose value holds nested elements.
    /// </summary>
    private byte tag;

    /// <summary>
    /// Raw value bytes. Stays null for an element with the 0x80 length byte and for nodes built
    /// without data, until Encode fills it.
    /// </summary>
    private byte[] content;

    /// <summary>
    /// Created lazily by AddChild, so it is null until the first child is added.
    /// </summary>
    private ArrayList children;

    internal TlvNode(byte[] data)
    {
        this.tag = 0;
        this.tag = data[0];
        int length;
        int lengthByte = data[1];
        // A byte above 128 is the long form, where the low bits give how many big-endian length
        // bytes follow; for example 0x82 0x01 0x2C gives 2 bytes and length 1*256+44 = 300.
        if (lengthByte > 128)
        {
            int lengthByteCount = lengthByte - 128;
            length = 0;
            int index = 0;
            if (0 < lengthByteCount)
            {
                do
                {
                    // Rejects the length before multiplying by 256 once it is too large to fit the
                    // array, which also keeps the int from overflowing.
                    if (length > data.Length / 256)
                    {
                        throw new ArgumentException("Length field exceeds the available data.", nameof(data));
                    }
                    length = (int)data[index + 2] + length * 256;
                    index++;
                }
                while (index < lengthByteCount);
            }
            int valueStart = lengthByteCount + 2;
            // Checked before allocating, so a declared length beyond the array throws
            // ArgumentException instead of allocating a huge buffer.
            if (length > data.Length - valueStart)
            {
                throw new ArgumentException("Length field exceeds the available data.", nameof(data));
            }
            byte[] buffer = new byte[length];
            this.content = buffer;
            Buffer.BlockCopy(data, valueStart, buffer, 0, length);
            if ((this.tag & 32) != 0)
            {
                // Children are parsed from the first value byte up to the end of the whole input
                // array.
                int startIndex = valueStart;
                this.ParseChildren(data, ref startIndex, data.Length);
            }
        }
        else
        {
            // The 0x80 length byte is accepted but nothing is read, so only the tag is set and
            // content stays null.
            if (lengthByte == 128)
            {
                return;
            }
            // Short form: the byte itself is the length, 0 to 127, starting at offset 2.
            length = lengthByte;
            byte[] buffer = new byte[length];
            this.content = buffer;
            Buffer.BlockCopy(data, 2, buffer, 0, length);
            if ((this.tag & 32) != 0)
            {
                int startIndex = 2;
                this.ParseChildren(data, ref startIndex, data.Length);
            }
        }
    }

    internal TlvNode(byte tag, byte[] data)
    {
        this.tag = 0;
        this.tag = tag;
        this.content = data;
    }

    internal TlvNode(byte tag)
    {
        this.tag = 0;
        this.tag = tag;
        this.content = null;
    }

    internal TlvNode()
    {
        this.tag = 0;
        this.tag = 0;
        this.content = null;
    }

    internal int ChildCount
    {
        get
        {
            ArrayList list = this.children;
            if (list == null)
            {
                return 0;
            }
            int count = list.Count;
            GC.KeepAlive(this);
            return count;
        }
    }

    internal byte Tag
    {
        get
        {
            return this.tag;
        }
    }

    internal int Length
    {
        get
        {
            byte[] buffer = this.content;
            if (buffer != null)
            {
                return buffer.Length;
            }
            return 0;
        }
    }

    internal byte[] Value
    {
        get
        {
            if (this.content == null)
            {
                // A node with no stored content gets it from Encode, which caches the children's
                // concatenated encodings.
                this.Encode();
            }
            // A clone is returned, so changing the result does not change the node.
            byte[] copy = this.content != null ? (byte[])this.content.Clone() : new byte[0];
            GC.KeepAlive(this);
            return copy;
        }

        set
        {
            // Null is ignored and keeps the old content; any other array is copied in.
            if (value != null)
            {
                this.content = (byte[])value.Clone();
            }
            GC.KeepAlive(this);
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    private static bool BytesEqual(byte[] first, byte[] second)
    {
        int length = first.Length;
        // Arrays of different length are unequal without comparing bytes; the first mismatching
        // byte returns false.
        bool equal = length == second.Length;
        if (equal)
        {
            int index = 0;
            int count = length;
            if (0 < count)
            {
                do
                {
                    if (first[index] != second[index])
                    {
                        return false;
                    }
                    index++;
                } while (index < count);
            }
        }
        return equal;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal bool ValueEquals(byte[] other)
    {
        bool result = TlvNode.BytesEqual(this.content, other);
        GC.KeepAlive(this);
        return result;
    }

    /// <summary>
    /// Null children are skipped; the argument is returned so a caller can add and then fill the
    /// node in one step.
    /// </summary>
    internal TlvNode AddChild(TlvNode child)
    {
        if (child != null)
        {
            if (this.children == null)
            {
                this.children = new ArrayList();
            }
            this.children.Add(child);
        }
        GC.KeepAlive(this);
        return child;
    }

    internal byte[] Encode()
    {
        byte[] payload = null;
        // Child encodings take priority over the stored content, so a node with children is always
        // written from its children.
        if (this.ChildCount > 0)
        {
            int totalLength = 0;
            ArrayList encodedChildren = new ArrayList();
            foreach (object item in this.children)
            {
                byte[] encodedChild = ((TlvNode)item).Encode();
                encodedChildren.Add(encodedChild);
                totalLength += encodedChild.Length;
            }
            payload = new byte[totalLength];
            int offset = 0;
            for (int index = 0; index < this.children.Count; index++)
            {
                byte[] part = (byte[])encodedChildren[index];
                Buffer.BlockCopy(part, 0, payload, offset, part.Length);
                offset += part.Length;
            }
        }
        else if (this.content != null)
        {
            payload = this.content;
        }

        int lengthField = 0;
        byte[] result;
        if (payload != null)
        {
            int length = payload.Length;
            // Up to 127 bytes use the one-byte short form, giving two header bytes.
            if (length <= 127)
            {
                result = new byte[length + 2];
                Buffer.BlockCopy(payload, 0, result, 2, length);
                lengthField = length;
            }
            else
            {
                // The length is written in as few big-endian bytes as hold it; for 300 that is 2
                // bytes, so the header is 0x82 0x01 0x2C and the result is 304 bytes.
                int lengthByteCount;
                if (length <= 255)
                {
                    lengthByteCount = 1;
                }
                else if (length <= 65535)
                {
                    lengthByteCount = 2;
                }
                else if (length <= 16777215)
                {
                    lengthByteCount = 3;
                }
                else
                {
                    lengthByteCount = 4;
                }
                result = new byte[length + 2 + lengthByteCount];
                Buffer.BlockCopy(payload, 0, result, 2 + lengthByteCount, length);
                lengthField = 128 + lengthByteCount;
                for (int index = 0; index < lengthByteCount; index++)
                {
                    result[2 + index] = (byte)(length >> (8 * (lengthByteCount - 1 - index)));
                }
            }
            // Content is filled only while it is still null, so a node that already holds content
            // keeps it even when the bytes just written come from its children.
            if (this.content == null)
            {
                this.content = payload;
            }
        }
        else
        {
            // With no children and no content, the output is just the tag and a zero length.
            result = new byte[2];
        }
        result[0] = this.tag;
        result[1] = (byte)lengthField;
        return result;
    }

    private void ParseChildren(byte[] data, ref int position, int end)
    {
        byte childTag = default;
        int childLength = default;
        byte[] childValue = null;
        // At least two bytes, for a tag and a length, must remain before another element is read.
        if (position < end - 1)
        {
            do
            {
                TlvNode.ReadElement(data, ref position, ref childTag, ref childLength, ref childValue);
                // A zero tag adds no node and skips only its header, so runs of zero bytes are
                // consumed two at a time.
                if (childTag != 0)
                {
                    TlvNode child = this.AddChild(new TlvNode(childTag, childValue));
                    if ((childTag & 32) != 0)
                    {
                        int childPosition = position;
                        // The recursion gets its own copy of the position, bounded to this child's
                        // value, while the outer position then jumps over the whole value.
                        child.ParseChildren(data, ref childPosition, childPosition + childLength);
                    }
                    position += childLength;
                }
            }
            while (position < end - 1);
        }
        GC.KeepAlive(this);
    }

    private static void ReadElement(byte[] data, ref int position, ref byte elementTag, ref int elementLength, ref byte[] elementValue)
    {
        elementTag = data[position];
        position++;
        int lengthByte = data[position];
        position++;
        elementLength = lengthByte;
        // Here 0x80 with no length bytes yields a length of zero rather than being treated
        // specially.
        if ((lengthByte & 128) != 0)
        {
            int lengthByteCount = lengthByte & 127;
            elementLength = 0;
            for (int index = 0; index < lengthByteCount; index++)
            {
                if (elementLength > data.Length / 256)
                {
                    throw new ArgumentException("Length field exceeds the available data.", nameof(data));
                }
                elementLength = (int)data[position] + elementLength * 256;
                position++;
            }
        }
        // The position now points at the first value byte, so the check compares against exactly
        // the bytes that remain.
        if (elementLength > data.Length - position)
        {
            throw new ArgumentException("Length field exceeds the available data.", nameof(data));
        }
        byte[] buffer = new byte[elementLength];
        elementValue = buffer;
        Buffer.BlockCopy(data, position, buffer, 0, elementLength);
    }
}
