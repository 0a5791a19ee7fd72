using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace DentalProcessors.ModelProcessorHelper2 {
    internal sealed class Ntlv8 {
        /// <summary>
        /// tag used for data inside an Ntlv8 packet
        /// </summary>
        private byte packetTag;
        /// <summary>
        /// data in this instance of an Ntlv8 packet
        /// </summary>
        private byte[] packetBytes;
        /// <summary>
        /// sub Ntlv8 packets hanging off this Ntlv8 object
        /// </summary>
        private ArrayList subPackets;

        internal Ntlv8(byte[] data) {
            this.packetTag = 0;
            this.packetTag = data[0];
            int num2;
            int num = 0;
            num2 = (int) data[1];
            // A length byte above 0x80 is the long form. Its low bits give how many big-endian
            // length bytes follow, 1 to 4. For example, 0x82 0x01 0x2C gives 1*256 + 44 = 300.
            if (num2 > 128) {
                num = num2 - 128;
                if (num > 4 || num > data.Length - 2) {
                    throw new ArgumentException("Invalid length field in Ntlv8 packet.", nameof(data));
                }
                num2 = 0;
                int num3 = 0;
                if (0 < num) {
                    do {
                        num2 = (int) data[num3 + 2] + num2 * 256;
                        num3++;
                    } while (num3 < num);
                }
            }
            else if ((num2 == 128)) {
                return;
            }
            // This bounds check covers both forms. The declared payload must fit after the tag
            // byte, the length byte and any extra length bytes.
            if (num2 < 0 || num2 > data.Length - (num + 2)) {
                throw new ArgumentException("Ntlv8 packet length exceeds the buffer size.", nameof(data));
            }
            byte[] hCdr33 = new byte[num2];
            this.packetBytes = hCdr33;
            int e = num + 2;
            Buffer.BlockCopy(data, e, hCdr33, 0, num2);
            // Bit 0x20 marks a constructed tag. Its payload is parsed again as a run of child
            // packets, starting right after the length field and running to the end of the payload.
            if ((this.packetTag & 32) != 0) {
                this.ParseSubPackets(data, ref e, e + num2);
            }
        }

        /// <summary>
        /// The array is stored as given, not copied, so later changes by the caller show through.
        /// </summary>
        internal Ntlv8(byte tag, byte[] data) {
            this.packetTag = 0;
            this.packetTag = tag;
            this.packetBytes = data;
        }

        internal Ntlv8(byte tag) {
            this.packetTag = 0;
            this.packetTag = tag;
            this.packetBytes = null;
        }

        internal Ntlv8() {
            this.packetTag = 0;
            this.packetTag = 0;
            this.packetBytes = null;
        }

        /// <summary>
        /// Get the number of sub-packets attached to this packet.
        /// </summary>
        /// <returns>
        /// The number of sub-packets attached to this packet.
        /// </returns>
        internal int SubPacketCount {
            // A packet that never had a child added reports 0.
            get {
                ArrayList hCdr35 = this.subPackets;
                if (hCdr35 == null) { return 0; }
                int count = hCdr35.Count;
                GC.KeepAlive(this);
                return count;
            }
        }

        /// <summary>
        /// read the tag of this structure.
        /// </summary>
        internal byte Tag {
            get {
                return this.packetTag;
            }
        }

        /// <summary>
        /// Gets the data length for this structure w/o embedded tags
        /// </summary>
        internal int DataLength {
            get {
                byte[] hCdr36 = this.packetBytes;
                if (hCdr36 != null) { return hCdr36.Length; }
                return 0;
            }
        }

        /// <summary>
        /// get or set the data part of this structure
        /// </summary>
        internal byte[] Data {
            get {
                // When no payload is stored, serializing fills it from the children's bytes. The
                // caller always receives a copy, so later changes to the returned array do not
                // affect this packet.
                if (this.packetBytes == null) { this.ToBytes(); }
                byte[] hCdr37 = this.packetBytes != null ? (byte[]) this.packetBytes.Clone() : new byte[0];
                GC.KeepAlive(this);
                return hCdr37;
            }
            set {
                // A null value is ignored, and the stored payload is a copy of the caller's array.
                if (value != null) { this.packetBytes = (byte[]) value.Clone(); }
                GC.KeepAlive(this);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)] 
        private static bool IsEqualArray(byte[] array1, byte[] array2) {
            int e;
            int num2;
            bool flag;
            int length = array1.Length;
            flag = length == array2.Length ? true : false;
            if (flag) {
                e = 0;
                num2 = length;
                if (0 < num2) {
                    do {
                        if ((array1[e] != array2[e])) { return false; }
                        e++;
                    } while (e < num2);
                }
            }
            return flag;
        }

        /// <summary>
        /// compare this structure's data to the data argument
        /// </summary>
        /// <param name="data">
        /// buffer to compare to
        /// </param>
        /// <returns>
        /// true if these data arrays are the same in content. This method does NOT compare sub Ntlv8 packet data.
        /// </returns>
        [return: MarshalAs(UnmanagedType.U1)] 
        internal bool IsData(byte[] data) {
            bool flag = IsEqualArray(this.packetBytes, data);
            GC.KeepAlive(this);
            return flag;
        }

        /// <summary>
        /// A null packet is not added, and the list of children is created on first use. The
        /// argument is returned so that a caller can keep building on the child.
        /// </summary>
        internal Ntlv8 Add(Ntlv8 p) {
            if (p != null) {
                if (this.subPackets == null) { this.subPackets = new ArrayList(); }
                this.subPackets.Add((object) p);
            }
            GC.KeepAlive(this);
            return p;
        }

        /// <summary>
        /// make a serialized Ntlv8 buffer from this structure and its sub packets
        /// </summary>
        /// <returns>
        /// an array of bytes for this structure
        /// </returns>
        internal byte[] ToBytes() {
            int num;
            byte[] array;
            byte[] array2 = null;
            int e, num3;
            byte[] array3;
            int num2;
            IEnumerator enumerator;
            int num5;
            byte[] array4;
            if (this.SubPacketCount > 0) {
                num5 = 0;
                IDisposable disposable;
                byte[] array5;
                ArrayList arrayList = new ArrayList();
                enumerator = this.subPackets.GetEnumerator();
                try {
                    while (enumerator.MoveNext()) {
                        array5 = ((Ntlv8) enumerator.Current).ToBytes();
                        arrayList.Add((object) array5);
                        num5 += array5.Length;
                    }
                }
                finally {
                    disposable = enumerator as IDisposable;
                    if (disposable != null) { disposable.Dispose(); }
                }
                array2 = new byte[num5];
                num2 = 0;
                num3 = 0;
                if (0 < this.subPackets.Count) {
                    do {
                        array3 = (byte[]) arrayList[num3];
                        Buffer.BlockCopy(array3, 0, array2, num2, array3.Length);
                        num2 += array3.Length;
                        num3++;
                    } while (num3 < this.subPackets.Count);
                }
            }
            else {
                array4 = this.packetBytes;
                if (array4 != null) { array2 = array4; }
            }
            e = 0;
            if (array2 != null) {
                num = array2.Length;
                // From 128 bytes on, the long form is needed because the short form's single
                // length byte only holds 0 to 127.
                if (num > 127) {
                    if (num <= 255) {
                        array = new byte[num + 3];
                        Buffer.BlockCopy(array2, 0, array, 3, count: num);
                        e = 129;
                        array[2] = (byte) num;
                    }
                    else if (num <= 65535) {
                        array = new byte[num + 4];
                        Buffer.BlockCopy(array2, 0, array, 4, count: num);
                        e = 130;
                        array[2] = (byte) (num >> 8);
                        array[3] = (byte) num;
                    }
                    else if (num <= 16777215) {
                        array = new byte[num + 5];
                        Buffer.BlockCopy(array2, 0, array, 5, count: num);
                        e = 131;
                        array[2] = (byte) (num >> 16);
                        array[3] = (byte) (num >> 8);
                        array[4] = (byte) num;
                    }
                    else {
                        array = new byte[num + 6];
                        Buffer.BlockCopy(array2, 0, array, 6, count: num);
                        e = 132;
                        array[2] = (byte) (num >> 24);
                        array[3] = (byte) (num >> 16);
                        array[4] = (byte) (num >> 8);
                        array[5] = (byte) num;
                    }
                }
                else {
                    array = new byte[num + 2];
                    Buffer.BlockCopy(array2, 0, array, 2, count: num);
                    e = num;
                }
                // The built body is cached as the payload only when none was set, so a payload
                // that was already set is not overwritten.
                if (this.packetBytes == null) { this.packetBytes = array2; }
            }
            else {
                // A packet with neither payload nor children serializes to two bytes: the tag and
                // a length of 0.
                array = new byte[2];
            }
            array[0] = this.packetTag;
            array[1] = (byte) e;
            return array;
        }

        /// <summary>
        /// Parse the sub packets in the handed-in buffer and attach them to this packet.
        /// </summary>
        /// <param name="data">
        /// Ntlv8 packet data.
        /// </param>
        /// <param name="dataIndex">
        /// position in 'data' to resume processing of buffer.
        /// </param>
        /// <param name="dataLength">
        /// maximum length in 'data' to process.
        /// </param>
        private void ParseSubPackets(byte[] data, ref int dataIndex, int dataLength) {
            byte tag = default(byte);
            int num2 = default(int), num;
            byte[] data2 = null;
            // At least two bytes must remain, enough for a tag and a length, before another child
            // is read.
            if (dataIndex < dataLength - 1) {
                do {
                    ReadPacket(data, ref dataIndex, ref tag, ref num2, ref data2);
                    if (tag != 0) {
                        Ntlv8 ntlv = this.Add(new Ntlv8(tag, data2));
                        // A constructed child parses only its own payload range, from dataIndex to
                        // dataIndex + num2. A working copy of the index is used so that this
                        // loop's position is not moved by the child.
                        if ((tag & 32) != 0) {
                            num = dataIndex;
                            ntlv.ParseSubPackets(data, ref num, num + num2);
                        }
                        // This skips the child's payload, which was already copied or parsed, so
                        // the next tag is read after it.
                        dataIndex += num2;
                    }
                } while (dataIndex < dataLength - 1);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Extract one Ntlv8 packet of data from the serialized buffer.
        /// </summary>
        /// <param name="data">
        /// serialized buffer to extract from.
        /// </param>
        /// <param name="dataIndex">
        /// position in 'data' to start extract from. fctn. updates this argument upon exit.
        /// </param>
        /// <param name="tag">
        /// tag of extracted Ntlv8 packet
        /// </param>
        /// <param name="dataLength">
        /// length of packet
        /// </param>
        /// <param name="packetData">
        /// un-serialized packet from 'data'
        /// </param>
        private static void ReadPacket(byte[] data, ref int dataIndex, ref byte tag, ref int dataLength, ref byte[] packetData) {
            int num, num2, num4;
            byte[] array;
            int startIndex = dataIndex;
            byte array2 = data[startIndex];
            dataIndex = startIndex + 1;
            tag = array2;
            num = dataIndex;
            num4 = data[num];
            dataIndex = num + 1;
            dataLength = num4;
            // With the high bit set, the low 7 bits count the big-endian length bytes that follow.
            // 0x80 therefore yields a length of 0.
            if ((num4 & 128) != 0) {
                num2 = num4 & 127;
                if (num2 > 4 || num2 > data.Length - dataIndex) {
                    throw new ArgumentException("Invalid length field in Ntlv8 packet.", nameof(data));
                }
                dataLength = 0;
                if (0 < num2) {
                    do {
                        num = dataIndex;
                        int num3 = data[num] + dataLength * 256;
                        dataIndex = num + 1;
                        dataLength = num3;
                        num2--;
                    } while (num2 > 0);
                }
            }
            if (dataLength < 0 || dataLength > data.Length - dataIndex) {
                throw new ArgumentException("Ntlv8 packet length exceeds the buffer size.", nameof(data));
            }
            array = new byte[dataLength];
            packetData = array;
            Buffer.BlockCopy(data, dataIndex, array, 0, dataLength);
        }
    }
}
