using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace DentalProcessors.MergePartsWProcessorHelper
{
    /// <summary>
    /// Node of a tag-length-value tree. Bit 0x20 of the tag marks a constructed record whose
    /// content is itself a sequence of records; leaf nodes keep their bytes in content, constructed
    /// ones also hold parsed children.
    /// </summary>
    internal sealed class TlvNode
    {
        private byte tag;
        private byte[] content;
        private ArrayList children;

        /// <summary>
        /// Parses one record starting at data[0]; data must hold at least two bytes. A length byte
        /// of exactly 0x80 returns early, leaving content null, so Encode later writes an empty
        /// record.
        /// </summary>
        internal TlvNode(byte[] data)
        {
            tag = 0;
            tag = data[0];

            int length;
            int lengthByteCount = 0;
            length = data[1];
            // Above 0x80 the low bits give how many big-endian length bytes follow; for example
            // 0x82 0x01 0x2C declares 300 bytes of content starting at offset 4.
            if (length > 0x80)
            {
                lengthByteCount = length - 0x80;
                long declaredLength = 0;
                int index = 0;
                while (index < lengthByteCount)
                {
                    declaredLength = data[index + 2] + (declaredLength * 0x100);
                    // Checked after each byte so a long run of length bytes fails before the value
                    // can overflow the int cast below.
                    if (declaredLength > data.Length)
                    {
                        throw new ArgumentException("Record length exceeds the available data.", nameof(data));
                    }
                    index++;
                }
                length = (int)declaredLength;
            }
            else if (length == 0x80)
            {
                return;
            }
            int contentOffset = lengthByteCount + 2;
            if (length > data.Length - contentOffset)
            {
                throw new ArgumentException("Record length exceeds the available data.", nameof(data));
            }
            byte[] buffer = new byte[length];
            content = buffer;
            Buffer.BlockCopy(data, contentOffset, buffer, 0, length);
            if ((tag & 0x20) != 0)
            {
                int position = contentOffset;
                // Children are parsed from the content offset to the end of the whole buffer, not
                // just to the end of this record's content.
                ParseChildren(data, ref position, data.Length);
            }
        }

        internal TlvNode(byte tag, byte[] data)
        {
            this.tag = 0;

            this.tag = tag;
            content = data;
        }

        internal TlvNode(byte tag)
        {
            this.tag = 0;
            this.tag = tag;
            content = null;
        }

        internal TlvNode()
        {
            tag = 0;
            tag = 0;
            content = null;
        }

        internal int ChildCount
        {
            get
            {
                ArrayList arrayList = children;
                if (arrayList == null)
                {
                    return 0;
                }
                int num = arrayList.Count;
                GC.KeepAlive(this);
                return num;
            }
        }

        internal byte Tag
        {
            get
            {
                return tag;
            }
        }

        internal int ContentLength
        {
            get
            {
                byte[] array = content;
                if (array != null)
                {
                    return array.Length;
                }
                return 0;
            }
        }

        /// <summary>
        /// Reading with no content encodes first, which fills content from the children; the
        /// returned array is a copy, so callers cannot change the node through it.
        /// </summary>
        internal byte[] Content
        {
            get
            {
                if (content == null)
                {
                    Encode();
                }
                byte[] array = (byte[])content.Clone();
                GC.KeepAlive(this);
                return array;
            }
            set
            {
                // A null value is ignored and keeps the previous content.
                if (value != null)
                {
                    content = (byte[])value.Clone();
                }
                GC.KeepAlive(this);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private static bool BytesEqual(byte[] first, byte[] second)
        {
            int i;
            int num;
            bool result;
            int num2 = first.Length;
            if (result = num2 == second.Length)
            {
                i = 0;
                num = num2;
                if (0 < num)
                {
                    do
                    {
                        if (first[i] != second[i])
                        {
                            return false;
                        }
                        i++;
                    } while (i < num);
                }
            }
            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        internal bool ContentEquals(byte[] other)
        {
            bool result = BytesEqual(content, other);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// A null child is not added and null is returned; duplicates are added again. Returns the
        /// child so callers can chain.
        /// </summary>
        internal TlvNode AddChild(TlvNode child)
        {
            if (child != null)
            {
                if (children == null)
                {
                    children = new ArrayList();
                }
                children.Add(child);
            }
            GC.KeepAlive(this);
            return child;
        }

        /// <summary>
        /// Children, when any exist, take precedence over content: the body is their encodings
        /// joined in insertion order. The first call on a node with children and no content caches
        /// that body as content.
        /// </summary>
        internal byte[] Encode()
        {
            int length;
            byte[] dataArray;
            byte[] body = null;
            byte[] tmpData;
            int num;
            IEnumerator enumerator;
            int num2;
            if (ChildCount > 0)
            {
                num2 = 0;
                ArrayList obj = new ArrayList();
                enumerator = children.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        byte[] encodedChild = ((TlvNode)enumerator.Current).Encode();
                        obj.Add(encodedChild);
                        num2 += encodedChild.Length;
                    }
                }
                finally
                {
                    if (enumerator is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }
                }
                body = new byte[num2];
                int chunkLen2 = 0;
                int chunkLen1 = 0;
                if (0 < children.Count)
                {
                    do
                    {
                        tmpData = (byte[])obj[chunkLen1];
                        Buffer.BlockCopy(tmpData, 0, body, chunkLen2, tmpData.Length);
                        chunkLen2 += tmpData.Length;
                        chunkLen1++;
                    } while (chunkLen1 < children.Count);
                }
            }
            else
            {
                tmpData = content;
                if (tmpData != null)
                {
                    body = tmpData;
                }
            }
            num = 0;
            if (body != null)
            {
                length = body.Length;
                // Lengths up to 0x7F use the short form, a single length byte. Longer bodies write
                // 0x80 plus the count of big-endian length bytes, then those bytes; for example
                // 300 bytes gives 0x82 0x01 0x2C.
                if (length > 0x7F)
                {
                    if (length <= 255)
                    {
                        dataArray = new byte[length + 3];
                        Buffer.BlockCopy(body, 0, dataArray, 3, length);
                        num = 129;
                        dataArray[2] = (byte)length;
                    }
                    else if (length <= 65535)
                    {
                        dataArray = new byte[length + 4];
                        Buffer.BlockCopy(body, 0, dataArray, 4, length);
                        num = 130;
                        dataArray[2] = (byte)(length >> 8);
                        dataArray[3] = (byte)length;
                    }
                    else if (length <= 16777215)
                    {
                        dataArray = new byte[length + 5];
                        Buffer.BlockCopy(body, 0, dataArray, 5, length);
                        num = 131;
                        dataArray[2] = (byte)(length >> 16);
                        dataArray[3] = (byte)(length >> 8);
                        dataArray[4] = (byte)length;
                    }
                    else
                    {
                        dataArray = new byte[length + 6];
                        Buffer.BlockCopy(body, 0, dataArray, 6, length);
                        num = 132;
                        dataArray[2] = (byte)(length >> 24);
                        dataArray[3] = (byte)(length >> 16);
                        dataArray[4] = (byte)(length >> 8);
                        dataArray[5] = (byte)length;
                    }
                }
                else
                {
                    dataArray = new byte[length + 2];
                    Buffer.BlockCopy(body, 0, dataArray, 2, length);
                    num = length;
                }
                if (content == null)
                {
                    content = body;
                }
            }
            else
            {
                // No body yields the two-byte record tag, 0x00.
                dataArray = new byte[2];
            }
            dataArray[0] = tag;
            dataArray[1] = (byte)num;
            return dataArray;
        }

        /// <summary>
        /// Reads sibling records from position up to end, descending into constructed ones with
        /// their own limit. The loop stops when fewer than two bytes remain, so a lone trailing
        /// byte is skipped.
        /// </summary>
        private void ParseChildren(byte[] data, ref int position, int end)
        {
            byte childTag = default;
            int childLength = default;
            int num;
            TlvNode child;
            byte[] childContent = null;
            if (position < end - 1)
            {
                int num2;
                do
                {
                    ReadRecord(data, ref position, ref childTag, ref childLength, ref childContent);
                    // A zero tag is treated as padding: no child is made and position is not
                    // advanced past its content, only past its tag and length.
                    if (childTag != 0)
                    {
                        child = AddChild(new TlvNode(childTag, childContent));
                        if ((childTag & 0x20) != 0)
                        {
                            // A copy of position is passed so the nested walk does not move this
                            // level's cursor; this level then skips the whole child content.
                            num = position;
                            num2 = num;
                            child.ParseChildren(data, ref num2, num + childLength);
                        }
                        position += childLength;
                    }
                } while (position < end - 1);
            }
            GC.KeepAlive(this);
        }

        private static void ReadRecord(byte[] data, ref int position, ref byte recordTag, ref int recordLength, ref byte[] recordContent)
        {
            int num = position;
            position++;
            recordTag = data[num];
            num = position;
            position++;
            recordLength = data[num];
            // Here any length byte with the high bit set is long form, so 0x80 reads zero length
            // bytes and gives an empty record, unlike the node constructor.
            if ((recordLength & 0x80) != 0)
            {
                int num3 = recordLength & 0x7F;
                long declaredLength = 0;
                if (0 < num3)
                {
                    int num2 = num3;
                    do
                    {
                        num = position;
                        position++;
                        declaredLength = data[num] + (declaredLength * 256);
                        if (declaredLength > data.Length)
                        {
                            throw new ArgumentException("Record length exceeds the available data.", nameof(data));
                        }
                        num2 += -1;
                    } while (num2 > 0);
                }
                recordLength = (int)declaredLength;
            }
            // The content must fit inside the rest of the buffer from the current position, or
            // parsing fails instead of copying past the end.
            if (recordLength > data.Length - position)
            {
                throw new ArgumentException("Record length exceeds the available data.", nameof(data));
            }
            byte[] array = new byte[recordLength];
            recordContent = array;
            Buffer.BlockCopy(data, position, array, 0, recordLength);
        }
    }
}
