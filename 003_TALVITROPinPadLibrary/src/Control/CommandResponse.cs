/*
 * Holds one parsed pinpad reply: its command, its subcommand and a map from tag ID to raw value
 * bytes, filled by Transport's parser. The getters read one tag in different shapes. When the tag
 * is absent they return a neutral value (an empty string, null, false or 0) instead of throwing.
 */
using System;
using System.Collections.Generic;
using TALVITRO.CommonLibrary.Helpers;

namespace TALVITRO.PinPadLibrary.Control
{
    public class CommandResponse
    {
        public byte Command { get; set; }

        public byte Subcommand { get; set; }

        /// <summary>
        /// Tag IDs are unique per reply, because the parser's Dictionary.Add throws on a repeated
        /// ID.
        /// </summary>
        public Dictionary<byte, byte[]> Data { get; set; }

        public CommandResponse()
        {
            Data = new Dictionary<byte, byte[]>();
        }

        public string GetStringTag(byte pTagID)
        {
            if (!Data.ContainsKey(pTagID))
            {
                return String.Empty;
            }
            return Data[pTagID].GetString();
        }

        /// <summary>
        /// A missing tag gives an empty string; otherwise the raw bytes go through the Hex2Ascii
        /// helper.
        /// </summary>
        public string GetHexToAsciiTag(byte pTagID)
        {
            var value = GetByteArrayTag(pTagID);
            if (value == null)
            {
                return String.Empty;
            }
            return value.Hex2Ascii();
        } 

        public byte[] GetByteArrayTag(byte pTagID)
        {
            if (!Data.ContainsKey(pTagID))
            {
                return null;
            }
            return Data[pTagID];
        }

        public byte[] GetAsciiToHexTag(byte pTagID)
        {
            var value = GetStringTag(pTagID);
            if (String.IsNullOrEmpty(value))
            {
                return null;
            }
            return value.Ascii2Hex();
        }

        /// <summary>
        /// Returns true when the first value byte is nonzero; a missing tag reads as false.
        /// </summary>
        public bool GetBooleanTag(byte pTagID)
        {
            var value = GetByteArrayTag(pTagID);
            if (value == null || value[0] == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Parses the tag's text as a decimal integer. Missing or empty text gives 0, while
        /// non-numeric text makes Convert.ToInt32 throw FormatException.
        /// </summary>
        public int GetIntegerTag(byte pTagID)
        {
            var value = GetStringTag(pTagID);
            if (String.IsNullOrEmpty(value))
            {
                return 0;
            }
            return Convert.ToInt32(value);
        }
    }
}
