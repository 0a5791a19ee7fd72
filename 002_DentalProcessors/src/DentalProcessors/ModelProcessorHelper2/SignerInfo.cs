/*
 * DecryptString turns a Base64 string into little-endian 16-bit characters, shifts each one back
 * by a given amount, and returns only the text between a fixed prefix and suffix, or null when
 * either marker is missing. SignerInfo reads a signer entry from an Asn1Node tree, taking fields
 * by position. In order these are the version INTEGER, the signer identifier, the digest
 * algorithm, optional signed attributes under context tag [0], the signature OCTET STRING and
 * optional unsigned attributes under [1]. The byte-array constructor builds the tree first and
 * then reuses the node constructor. The getters that return byte arrays hand out clones so the
 * stored bytes cannot be changed through them.
 */
namespace DentalProcessors.ModelProcessorHelper2
{
    using System;
    using System.Collections;
    using DentalProcessors;

    internal class SignerInfo
    {
        /// <summary>
        /// Each pair of bytes forms one character, low byte first, and an odd trailing byte is
        /// ignored. Adding 0x10000 before the modulo keeps the result non-negative. Example: bytes
        /// 0x41 0x00 give 0x0041, and a shift of 3 yields 0x003E; code 0x0001 with shift 3 wraps to
        /// 0xFFFE.
        /// </summary>
        internal static string DecryptString(string encoded, int shift)
        {
            var offset = -shift;
            var bytes = System.Convert.FromBase64String(encoded);
            var chars = new char[bytes.Length / 2];
            for (var i = 0; i < chars.Length; i++)
            {
                chars[i] = (char)(((uint)bytes[2 * i + 1] << 8) | bytes[2 * i]);
            }

            var letter_code = new char[chars.Length];
            for (var i = 0; i < letter_code.Length; i++)
            {
                letter_code[i] = System.Convert.ToChar((System.Convert.ToInt32(chars[i]) + offset + 0x10000) % 0x10000);
            }

            var text = new string(letter_code);
            // The markers are stripped from both ends; text that lacks either one gives null
            // rather than a partial string.
            if (text.StartsWith("tNOZauM0") && text.EndsWith("jyfaDsclX9"))
            {
                var start_index = "tNOZauM0".Length;
                var length = text.Length - start_index - "jyfaDsclX9".Length;
                return text.Substring(start_index, length);
            }

            return null;
        }

        /// <summary>
        /// Expects a SEQUENCE (tag 48) of at least five children whose first child is an INTEGER
        /// (tag 2); anything else leaves the defaults from the parameterless constructor, version 1
        /// and empty attribute lists.
        /// </summary>
        internal SignerInfo(Asn1Node asn1)
            : this()
        {
            if ((asn1[0].Tag == 48) && (asn1[0].Count >= 5))
            {
                if (asn1[0][0].Tag != 2)
                {
                    GC.KeepAlive(this);
                }
                else
                {
                    var sequence = asn1[0];
                    // Only the first byte of the INTEGER is kept as the version.
                    m_version = sequence[0].Value[0];
                    var identifier = asn1[0][1];
                    // A primitive context tag [0] (128) with version 3 is stored as a subject key
                    // identifier. Otherwise the identifier is read as an issuer name from its
                    // first child and a serial number from its second.
                    if ((identifier.Tag == 128) && (m_version == 3))
                    {
                        m_subjectKeyIdentifier = identifier.Value;
                    }
                    else
                    {
                        m_issuerName = Rqtid5.Dwbzizpa.Ztitpst0(identifier[0]);
                        m_serialNumber = identifier[1].Value;
                    }

                    var digestAlgorithm = asn1[0][2];
                    m_digestAlgorithm = Rqtid5.Vesfduoz1.Szarcqb(digestAlgorithm[0]);

                    // num tracks the next child index. With signed attributes present it becomes
                    // 4, then 5 after the increment, so the signature is child 5 and unsigned
                    // attributes are child 6. Without them the signature is child 4 and unsigned
                    // attributes are child 5.
                    var num = 3;
                    var signedAttributes = asn1[0][num];
                    if (signedAttributes.Tag == 160)
                    {
                        num = 4;
                        var first = 0;
                        var last = signedAttributes.Count - 1;
                        for (var i = first; i <= last; i++)
                        {
                            var list = m_signedAttributes;
                            var attribute = signedAttributes[i];
                            list.Add(attribute);
                        }
                    }

                    num++;
                    var signature = asn1[0][num++];
                    // The signature is stored only when that child is an OCTET STRING (tag 4);
                    // otherwise it stays null.
                    if (signature.Tag == 4)
                    {
                        m_signature = signature.Value;
                    }

                    var unsignedAttributes = asn1[0][num];
                    if ((unsignedAttributes != null) && (unsignedAttributes.Tag == 161))
                    {
                        var first = 0;
                        var last = unsignedAttributes.Count - 1;
                        for (var i = first; i <= last; i++)
                        {
                            var list = m_unsignedAttributes;
                            var attribute = unsignedAttributes[i];
                            list.Add(attribute);
                        }
                    }

                    GC.KeepAlive(this);
                }
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        internal SignerInfo(byte[] data)
            : this(new Asn1Node(data))
        {
        }

        /// <summary>
        /// Runs before either parsing constructor, so the attribute lists always exist when parsing
        /// adds to them.
        /// </summary>
        internal SignerInfo()
        {
            m_version = 0;
            m_version = 1;
            m_signedAttributes = new ArrayList();
            m_unsignedAttributes = new ArrayList();
        }

        internal string IssuerName
        {
            get { return m_issuerName; }
        }

        internal byte[] SerialNumber
        {
            get
            {
                var buffer = m_serialNumber;
                if (buffer == null)
                {
                    return null;
                }

                var buffer2 = (byte[])buffer.Clone();
                GC.KeepAlive(this);
                return buffer2;
            }
        }

        internal ArrayList SignedAttributes
        {
            get { return m_signedAttributes; }
        }

        internal string DigestAlgorithm
        {
            get { return m_digestAlgorithm; }
            set { m_digestAlgorithm = value; }
        }

        internal byte[] Signature
        {
            get
            {
                var buffer = m_signature;
                if (buffer == null)
                {
                    return null;
                }

                var buffer2 = (byte[])buffer.Clone();
                GC.KeepAlive(this);
                return buffer2;
            }
            set
            {
                // A null value is ignored, leaving the previous signature in place.
                if (value != null)
                {
                    m_signature = (byte[])value.Clone();
                }

                GC.KeepAlive(this);
            }
        }

        private byte m_version;
        private string m_digestAlgorithm;
        private ArrayList m_signedAttributes;
        private ArrayList m_unsignedAttributes;
        private byte[] m_signature;
        private string m_issuerName;
        private byte[] m_serialNumber;
        private byte[] m_subjectKeyIdentifier;
    }
}
