using System;
using System.Collections;

namespace DentalProcessors.MergePartsWProcessorHelper {

    internal class SignerInfo {

        private const string DecodedPrefix = "tNOZauM0";

        private const string DecodedSuffix = "jyfaDsclX9";

        private byte _version;

        private string _hashName;

        private ArrayList _authenticatedAttributes;

        private ArrayList _unauthenticatedAttributes;

        private byte[] _signature;

        private string _issuerName;

        private byte[] _serialNumber;

        private byte[] _subjectKeyIdentifier;

        internal static string DecodeString(string encoded, int shift) {
            byte[] bytes = Convert.FromBase64String(encoded);
            // Each char is built from two bytes, low byte first; an odd trailing byte is dropped.
            char[] chars = new char[bytes.Length / 2];
            for (int i = 0; i < chars.Length; i++) {
                chars[i] = (char)((bytes[2 * i + 1] << 8) | bytes[2 * i]);
            }
            for (int i = 0; i < chars.Length; i++) {
                // The shift is undone modulo 65536, so values below the shift wrap to the top of
                // the char range.
                chars[i] = Convert.ToChar((Convert.ToInt32(chars[i]) - shift + 65536) % 65536);
            }

            string text = new string(chars);
            // Text without both markers gives null, so a wrong shift or input is reported as null,
            // not as garbage.
            if (text.StartsWith(DecodedPrefix) && text.EndsWith(DecodedSuffix)) {
                return text.Substring(DecodedPrefix.Length, text.Length - DecodedPrefix.Length - DecodedSuffix.Length);
            }
            return null;
        }

        internal SignerInfo() {
            _version = 1;
            _authenticatedAttributes = new ArrayList();
            _unauthenticatedAttributes = new ArrayList();
        }

        internal SignerInfo(byte[] data) : this(new Ntlv8(data)) {
        }

        internal SignerInfo(Ntlv8 asn1) : this() {
            // The block must be a SEQUENCE (0x30) with at least five elements, and its first
            // element an INTEGER (0x02); otherwise the object keeps its defaults, version 1 and
            // empty attribute lists.
            if (asn1[0].Zliochi0 != 0x30 || asn1[0].Rhyaw < 5) {
                return;
            }
            if (asn1[0][0].Zliochi0 != 0x02) {
                return;
            }

            // Only the first byte of the version INTEGER is used.
            _version = asn1[0][0].Zfwyint[0];

            Ntlv8 signerIdentifier = asn1[0][1];
            // A version 3 signer with a context tag 0x80 is identified by subject key identifier;
            // otherwise by issuer name and serial number.
            if (signerIdentifier.Zliochi0 == 0x80 && _version == 3) {
                _subjectKeyIdentifier = signerIdentifier.Zfwyint;
            } else {
                _issuerName = Rqtid5.Dwbzizpa.Ztitpst0(signerIdentifier[0]);
                _serialNumber = signerIdentifier[1].Zfwyint;
            }

            _hashName = Rqtid5.Vesfduoz1.Szarcqb(asn1[0][2][0]);

            int index = 3;
            Ntlv8 authenticatedAttributes = asn1[0][index];
            // The authenticated attributes ([0], 0xA0) are optional, so the index only moves past
            // them when present.
            if (authenticatedAttributes.Zliochi0 == 0xA0) {
                index++;
                for (int i = 0; i < authenticatedAttributes.Rhyaw; i++) {
                    _authenticatedAttributes.Add(authenticatedAttributes[i]);
                }
            }

            // digest encryption algorithm is skipped
            index++;

            Ntlv8 signature = asn1[0][index++];
            // The signature is taken only when it is an OCTET STRING (0x04); otherwise it stays
            // null.
            if (signature.Zliochi0 == 0x04) {
                _signature = signature.Zfwyint;
            }

            Ntlv8 unauthenticatedAttributes = asn1[0][index];
            // The unauthenticated attributes ([1], 0xA1) are optional and may be missing at the
            // end of the sequence.
            if (unauthenticatedAttributes != null && unauthenticatedAttributes.Zliochi0 == 0xA1) {
                for (int i = 0; i < unauthenticatedAttributes.Rhyaw; i++) {
                    _unauthenticatedAttributes.Add(unauthenticatedAttributes[i]);
                }
            }
        }

        internal string IssuerName {
            get {
                return _issuerName;
            }
        }

        internal byte[] SerialNumber {
            get {
                if (_serialNumber == null) {
                    return null;
                }
                // A copy is returned so callers cannot change the stored bytes.
                return (byte[])_serialNumber.Clone();
            }
        }

        internal ArrayList AuthenticatedAttributes {
            get {
                return _authenticatedAttributes;
            }
        }

        internal string HashName {
            get {
                return _hashName;
            }
            set {
                _hashName = value;
            }
        }

        internal byte[] Signature {
            get {
                if (_signature == null) {
                    return null;
                }
                return (byte[])_signature.Clone();
            }
            set {
                // Null is ignored, so the signature cannot be cleared through this setter.
                if (value != null) {
                    _signature = (byte[])value.Clone();
                }
            }
        }
    }
}
