// Stand-in for the Trx framework's Trx.Messaging.Iso8583 (not served by any package registry):
// only the members that TALVITRO's clients call, with a plain text wire form of its own:
// 4-digit MTI, primary bitmap in 16 hex digits (a secondary one when a field above 64 is
// present), then each present field as a 3-digit length and its text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Trx.Messaging.Iso8583
{
    public class Iso8583Message
    {
        private static readonly Encoding _Latin = Encoding.GetEncoding("ISO-8859-1");

        public int MessageTypeIdentifier { get; set; }

        public FieldCollection Fields { get; private set; }

        public Iso8583Message() : this(0) { }

        public Iso8583Message(int pMessageTypeIdentifier)
        {
            MessageTypeIdentifier = pMessageTypeIdentifier;
            Fields = new FieldCollection();
        }

        /// <summary>
        /// Writes the message in the wire form; fields whose value is null are not sent.
        /// </summary>
        public byte[] GetBytes()
        {
            var present = new SortedDictionary<int, string>();
            foreach (var field in Fields.All)
                if (field.Value != null)
                    present.Add(field.FieldNumber, field.ToString());

            var bitmap = new bool[129];
            foreach (var number in present.Keys)
            {
                bitmap[number] = true;
                bitmap[1] |= number > 64;
            }

            var text = new StringBuilder(MessageTypeIdentifier.ToString("D4"));
            text.Append(BitmapToHex(bitmap, 1));
            if (bitmap[1])
                text.Append(BitmapToHex(bitmap, 65));
            foreach (var field in present)
                text.Append(field.Value.Length.ToString("D3")).Append(field.Value);
            return _Latin.GetBytes(text.ToString());
        }

        /// <summary>
        /// Reads a message written by GetBytes; every value read is a string.
        /// </summary>
        public static Iso8583Message Parse(byte[] pData)
        {
            string text = _Latin.GetString(pData);
            var message = new Iso8583Message(int.Parse(text.Substring(0, 4), CultureInfo.InvariantCulture));
            var bitmap = new bool[129];
            int pos = 4;
            HexToBitmap(text.Substring(pos, 16), bitmap, 1);
            pos += 16;
            if (bitmap[1])
            {
                HexToBitmap(text.Substring(pos, 16), bitmap, 65);
                pos += 16;
            }
            for (int number = 2; number <= 128; number++)
            {
                if (!bitmap[number])
                    continue;
                int length = int.Parse(text.Substring(pos, 3), CultureInfo.InvariantCulture);
                message.Fields.Add(number, text.Substring(pos + 3, length));
                pos += 3 + length;
            }
            return message;
        }

        private static string BitmapToHex(bool[] pBitmap, int pFirst)
        {
            var hex = new StringBuilder();
            for (int nibble = 0; nibble < 16; nibble++)
            {
                int value = 0;
                for (int bit = 0; bit < 4; bit++)
                    if (pBitmap[pFirst + nibble * 4 + bit])
                        value |= 8 >> bit;
                hex.Append(value.ToString("X"));
            }
            return hex.ToString();
        }

        private static void HexToBitmap(string pHex, bool[] pBitmap, int pFirst)
        {
            for (int nibble = 0; nibble < 16; nibble++)
            {
                int value = int.Parse(pHex.Substring(nibble, 1), NumberStyles.HexNumber);
                for (int bit = 0; bit < 4; bit++)
                    pBitmap[pFirst + nibble * 4 + bit] = (value & (8 >> bit)) != 0;
            }
        }
    }

    public class FieldCollection
    {
        private readonly Dictionary<int, Field> _Fields = new Dictionary<int, Field>();

        /// <summary>
        /// Adding a field that is already there replaces its value.
        /// </summary>
        public void Add(int pFieldNumber, object pValue)
        {
            _Fields[pFieldNumber] = new Field(pFieldNumber, pValue);
        }

        public bool Contains(int pFieldNumber)
        {
            return _Fields.ContainsKey(pFieldNumber);
        }

        public Field this[int pFieldNumber]
        {
            get { return _Fields[pFieldNumber]; }
        }

        internal IEnumerable<Field> All
        {
            get { return _Fields.Values; }
        }
    }

    public class Field
    {
        public int FieldNumber { get; private set; }

        public object Value { get; set; }

        public Field(int pFieldNumber, object pValue)
        {
            FieldNumber = pFieldNumber;
            Value = pValue;
        }

        /// <summary>
        /// The value's text in ISO-8859-1.
        /// </summary>
        public byte[] GetBytes()
        {
            return Encoding.GetEncoding("ISO-8859-1").GetBytes(ToString());
        }

        /// <summary>
        /// Strings as they are, integers in decimal digits, decimals in minor units on 12 digits
        /// (12.50 gives 000000001250) and byte arrays in upper-case hex.
        /// </summary>
        public override string ToString()
        {
            if (Value == null)
                return String.Empty;
            if (Value is decimal)
                return ((long)Math.Round((decimal)Value * 100)).ToString("D12", CultureInfo.InvariantCulture);
            var bytes = Value as byte[];
            if (bytes != null)
                return BitConverter.ToString(bytes).Replace("-", String.Empty);
            return Convert.ToString(Value, CultureInfo.InvariantCulture);
        }
    }
}
