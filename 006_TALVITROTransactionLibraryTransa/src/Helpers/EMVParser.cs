using System.Collections.Generic;
using TALVITRO.CommonLibrary.Helpers;

namespace TALVITRO.TransactionLibrary.Helpers
{
    /// <summary>
    /// Reads a list of BER-TLV EMV tags; templates such as 71 and 72 are kept whole.
    /// </summary>
    public class EMVParser
    {
        private readonly byte[] _Tlv;

        public EMVParser(byte[] pTlv)
        {
            _Tlv = pTlv ?? new byte[0];
        }

        /// <summary>
        /// Keyed by the tag in hex; a one-byte tag is padded with "00", so tag 91 is "9100".
        /// </summary>
        public Dictionary<string, TagEMV> getTagsEMV()
        {
            var tags = new Dictionary<string, TagEMV>();
            int pos = 0;
            while (pos < _Tlv.Length)
            {
                int tagStart = pos;
                // Low five bits all set: the tag goes on while the next bytes have bit 8 set.
                if ((_Tlv[pos++] & 0x1F) == 0x1F)
                    while (pos < _Tlv.Length && (_Tlv[pos++] & 0x80) == 0x80) { }
                string tag = _Tlv.Hex2Ascii(tagStart, pos - tagStart);
                if (tag.Length == 2)
                    tag += "00";
                if (pos >= _Tlv.Length)
                    break;

                // Long form: 0x81 or 0x82 tell how many length bytes follow.
                int length = _Tlv[pos++];
                if (length > 0x80)
                {
                    int lengthBytes = length & 0x7F;
                    length = 0;
                    for (int i = 0; i < lengthBytes && pos < _Tlv.Length; i++)
                        length = length * 256 + _Tlv[pos++];
                }
                if (length > _Tlv.Length - pos)
                    break;
                tags[tag] = new TagEMV(tag, _Tlv.Hex2Ascii(pos, length));
                pos += length;
            }
            return tags;
        }
    }

    public class TagEMV
    {
        private readonly string _Tag;
        private readonly string _Datos;

        public TagEMV(string pTag, string pDatos)
        {
            _Tag = pTag;
            _Datos = pDatos;
        }

        public string getTag()
        {
            return _Tag;
        }

        /// <summary>
        /// The value in upper-case hex, two characters a byte.
        /// </summary>
        public string getDatos()
        {
            return _Datos;
        }
    }
}
