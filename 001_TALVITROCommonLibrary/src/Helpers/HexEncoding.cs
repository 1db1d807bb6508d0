/*
 * Static helpers for hex text and message framing, which read hex in different ways. GetBytes and
 * GetByteCount drop non-hex characters and an odd last digit, while HexDecode treats an odd string
 * as if it had a leading zero. ToString and HexEncode write uppercase, while ConvertToHex writes
 * lowercase, so pick the method whose edge behavior the caller expects. GetBytesToSend builds a
 * length-prefixed frame, and GetBytes(String) copies raw UTF-16 memory.
 */
using System;

using System.Globalization;
using System.Text;


namespace TALVITRO.CommonLibrary.Helpers
{
    public class HexEncoding
    {
        #region Consts
        /// <summary>
        /// Written as the last byte of every frame from GetBytesToSend and counted in its length.
        /// </summary>
        private const byte ASCII_SEPARADOR_FIN_MSG = 3;
        #endregion

        #region Atributos públicos

        /// <summary>
        /// Uppercase digit table indexed by nibble value, used by HexEncode.
        /// </summary>
        private static readonly char[] Hex = "0123456789ABCDEF".ToCharArray();

        #endregion

        #region Métodos públicos
        public HexEncoding()
        {

        }
        /// <summary>
        /// Gets the number of bytes that would be returned by calling the GetBytes method.
        /// </summary>
        /// <param name="hexString">Valid formatted hex string.</param>
        /// <returns />
        public static int GetByteCount(string hexString)
        {
            int numHexChars = 0;
            // remove all none A-F, 0-9, characters
            for (int i = 0; i < hexString.Length; i++)
            {
                if (IsHexDigit(hexString[i]))
                    numHexChars++;
            }
            // if odd number of characters, discard last character
            if (numHexChars % 2 != 0)
            {
                numHexChars--;
            }
            return numHexChars / 2; // 2 characters per byte
        }

        /// <summary>
        /// Converts an array of hexadecimal characters to an array of bytes.
        /// </summary>
        /// <param name="hexString">Valid formatted hex string.</param>
        /// <param name="discarded">Number of characters in the string which were not valid.</param>
        /// <returns />
        public static byte[] GetBytes(string hexString, out int discarded)
        {
            discarded = 0;
            string newString = "";
            char c;
            // remove all none A-F, 0-9, characters
            for (int i = 0; i < hexString.Length; i++)
            {
                c = hexString[i];
                if (IsHexDigit(c))
                    newString += c;
                else
                    discarded++;
            }
            // if odd number of characters, discard last character
            if (newString.Length % 2 != 0)
            {
                discarded++;
                newString = newString.Substring(0, newString.Length - 1);
            }

            int byteLength = newString.Length / 2;
            byte[] bytes = new byte[byteLength];
            string hex;
            int j = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                hex = new String(new Char[] { newString[j], newString[j + 1] });
                bytes[i] = HexToByte(hex);
                j = j + 2;
            }
            return bytes;
        }

        /// <summary>
        /// Writes two uppercase digits per byte; an empty array gives empty text.
        /// </summary>
        public static string ToString(byte[] bytes)
        {
            string hexString = "";
            for (int i = 0; i < bytes.Length; i++)
            {
                hexString += bytes[i].ToString("X2");
            }
            return hexString;
        }

        /// <summary>
        /// Returns true for an empty string, since no character fails the check.
        /// </summary>
        public static bool InHexFormat(string hexString)
        {
            bool hexFormat = true;
            foreach (char digit in hexString)
            {
                if (!IsHexDigit(digit))
                {
                    hexFormat = false;
                    break;
                }
            }
            return hexFormat;
        }

        /// <summary>
        /// Case-insensitive through Char.ToUpper, accepting exactly 0-9 and A-F.
        /// </summary>
        public static bool IsHexDigit(Char c)
        {
            int numChar;
            int numA = Convert.ToInt32('A');
            int num1 = Convert.ToInt32('0');
            c = Char.ToUpper(c);
            numChar = Convert.ToInt32(c);
            if (numChar >= numA && numChar < (numA + 6))
                return true;
            if (numChar >= num1 && numChar < (num1 + 10))
                return true;
            return false;
        }



        private static byte HexToByte(string hex)
        {
            if (hex.Length > 2 || hex.Length <= 0)
                throw new ArgumentException("hex must be 1 or 2 characters in length");
            byte newByte = byte.Parse(hex, System.Globalization.NumberStyles.HexNumber);
            return newByte;
        }

        /// <summary>
        /// Consumes two hex digits per pass and turns each pair into one char, so 4142 gives AB. It
        /// expects an even number of digits.
        /// </summary>
        public static string HexToASCII(string hex)
        {
            StringBuilder ascii = new StringBuilder();
            while (hex.Length > 0)
            {
                ascii.Append(Convert.ToChar(Convert.ToUInt32(hex.Substring(0, 2), 16)).ToString());
                hex = hex.Substring(2, hex.Length - 2);
            }
            return ascii.ToString();

        }

        /// <summary>
        /// Writes each char code with at least two uppercase digits, so AB gives 4142. Codes above
        /// 0xFF take three or four digits, so the output is then no longer fixed width.
        /// </summary>
        public static string ToHex(string data)
        {
            string value = string.Empty;
            foreach (char c in data)
            {
                value += ((int)c).ToString("X2");
            }
            return value;
        }
        /// <summary>
        /// Convierte Cadena Ascii En Hexadecimal
        /// </summary>
        /// <param name="asciiString"></param>
        /// <returns></returns>
        public static string ConvertToHex(string asciiString)
        {
            string hex = "";
            foreach (char c in asciiString)
            {
                int tmp = c;
                hex += String.Format("{0:x2}", Convert.ToUInt32(tmp.ToString()));
            }
            return hex;
        }

        /// <summary>
        /// Null or empty input gives an empty array, and one or two digits are parsed directly, so
        /// F gives {0x0F}.
        /// </summary>
        public static byte[] HexDecode(string hex)
        {
            if (hex == null || hex.Length == 0)
            {
                return new byte[] { };
            }
            if (hex.Length < 3)
            {
                return new byte[] { (byte)(int.Parse(hex, System.Globalization.NumberStyles.HexNumber) & 0xFF) };
            }
            int byteCount = hex.Length;
            int odd = 0;
            // An odd length is padded at the front: starting with odd set to 1 sends the first
            // digit to a low nibble. So ABC gives {0x0A, 0xBC}, unlike Ascii2Hex, which gives
            // {0xAB, 0xC0}.
            if (byteCount % 2 != 0)
            {
                byteCount++;
                odd = 1;
            }
            byte[] bytes = new byte[byteCount / 2];
            char c = '\0';
            int b = 0, hexCount = 0;
            for (int i = 0; i < bytes.Length; ++i)
            {
                for (int j = 0; j < 2 && hexCount < hex.Length; ++j)
                {
                    c = hex[hexCount++];
                    if (c >= 'A' && c <= 'F')
                    {
                        c = (char)(c - 'A' + 10);
                    }
                    else if (c >= '0' && c <= '9')
                    {
                        c = (char)(c - '0');
                    }
                    else if (c >= 'a' && c <= 'f')
                    {
                        c = (char)(c - 'a' + 10);
                    }
                    // odd alternates between 0 and 1: 0 stores a high nibble in b, and 1 ORs in
                    // the low nibble and writes the finished byte.
                    if (odd == 0)
                    {
                        b = c << 4;
                    }
                    else
                    {
                        b |= c;
                        bytes[i] = (byte)b;
                    }
                    odd = 1 - odd;
                }
            }
            return bytes;
        }
        /// <summary>
        /// Copies the arrays in argument order into one new array whose length is the sum of
        /// theirs; a null entry throws.
        /// </summary>
        public static byte[] ConcatenateByteArrays(params byte[][] arrays)
        {
            int totalArrayLength = 0;
            foreach (byte[] array in arrays)
            {
                totalArrayLength += array.Length;
            }
            byte[] newArray = new byte[totalArrayLength];
            int index = 0;
            foreach (byte[] array in arrays)
            {
                Buffer.BlockCopy(array, 0, newArray, index, array.Length);
                index = index + array.Length;
            }
            return newArray;
        }

        /// <summary>
        /// Encodes a chunk of data in a byte array into a hex string.
        /// </summary>
        /// <param name="buffer">The byte array that holds the data to encode.</param>
        /// <param name="start">Where to start from.</param>
        /// <param name="length">How many bytes from the start to encode.</param>
        /// <returns>A hex string.</returns>
        public static string HexEncode(byte[] buffer, int start, int length)
        {
            if (buffer.Length == 0)
                return "";

            int i = 0;
            char[] pret = new char[length * 2];
            int x = -1;

            for (i = start; i < start + length; i++)
            {
                int hiValueInByte = (buffer[i] & 0xF0) >> 4;
                pret[(++x) * 2] = HexEncoding.Hex[hiValueInByte];

                int lowValueInByte = (buffer[i] & 0x0F);
                pret[x * 2 + 1] = HexEncoding.Hex[lowValueInByte];
            }

            return new string(pret);
        }
        #endregion

        #region Métodos privados
        /// <summary>
        /// The frame is a two-byte big-endian length, then the ASCII data, then
        /// ASCII_SEPARADOR_FIN_MSG. The length counts the whole frame, including itself and the
        /// last byte, so ABC gives {0x00, 0x06, 'A', 'B', 'C', 3}. A total over 32767 makes
        /// Convert.ToInt16 throw OverflowException.
        /// </summary>
        public static byte[] GetBytesToSend(string szData)
        {
            int iLenData = System.Text.Encoding.ASCII.GetByteCount(szData);
            byte[] arrBytes = new byte[iLenData + 3];
            Int16 iLenMsg = Convert.ToInt16(iLenData + 3);
            arrBytes[0] = Convert.ToByte(iLenMsg / 256);
            arrBytes[1] = Convert.ToByte(iLenMsg % 256);
            System.Text.Encoding.ASCII.GetBytes(szData, 0, szData.Length, arrBytes, 2);
            arrBytes[arrBytes.Length - 1] = ASCII_SEPARADOR_FIN_MSG;
            return arrBytes;
        }


        /// <summary>
        /// Copies the string's UTF-16 code units in memory byte order, two bytes per char, so A
        /// gives {0x41, 0x00} on little-endian machines. Unlike the ASCII GetBytes extension, no
        /// text encoding is applied.
        /// </summary>
        public static byte[] GetBytes(String str)
        {

            byte[] bytes = new byte[str.Length * sizeof(char)];
            System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }
        #endregion

    }
}
