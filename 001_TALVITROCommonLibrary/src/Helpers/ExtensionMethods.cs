/*
 * Extension helpers for byte and text formats: hex text to and from bytes, ASCII and UTF-8
 * conversion, packed BCD for dates and amounts, a CRC-32 checksum, range copy and compare, and
 * fixed-width amount text. Crypto's string overloads rely on Hex2Ascii and Ascii2Hex.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TALVITRO.CommonLibrary.Helpers
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Convierte Arreglo De Bytes A Cadena Ascii
        /// </summary>
        /// <param name="array"></param>
        /// <returns></returns>
        public static string Hex2Ascii(this byte[] array)
        {
            if (array == null) return String.Empty;
            return Hex2Ascii(array, 0, array.Length);
        }
        /// <summary>
        /// Writes each byte as two uppercase hex digits, so {0x0A, 0xFF} becomes 0AFF. The range is
        /// not checked, so an offset plus len past the end throws.
        /// </summary>
        public static string Hex2Ascii(this byte[] array, int offset, int len)
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < len; i++)
            {
                stringBuilder.Append(String.Format("{0:X2}", array[offset + i]));
            }
            return stringBuilder.ToString();
        }
        /// <summary>
        /// Convierte Cadena Ascii A Arreglo De Bytes
        /// </summary>
        /// <param name="pAscii"></param>
        /// <returns></returns>
        public static byte[] Ascii2Hex(this string pAscii)
        {
            int longitud = String.IsNullOrEmpty(pAscii) ? 0 : pAscii.Length;
            byte tmp;
            if (longitud == 0)
                return null;
            string tmpHexStr = pAscii.ToUpper();
            // Null or empty input gives null, not an empty array. Odd lengths round up, with the
            // last digit in a high nibble, so ABC gives {0xAB, 0xC0}.
            byte[] result = new byte[longitud / 2 + longitud % 2];

            for (int i = 0; i < longitud; i++)
            {
                // Lowercase works through ToUpper, and any character that is not a hex digit
                // counts as F, so G1 gives 0xF1.
                if (tmpHexStr[i] >= '0' && tmpHexStr[i] <= '9')
                    tmp = (byte)(tmpHexStr[i] - '0');
                else if (tmpHexStr[i] >= 'A' && tmpHexStr[i] <= 'F')
                    tmp = (byte)((tmpHexStr[i] - 'A') + 10);
                else
                    tmp = 0xf;
                result[i / 2] = (i % 2 == 0) ? (byte)(tmp << 4) : (byte)(result[i / 2] | tmp);
            }
            return result;
        }
        public static byte[] GetBytes(this string str)
        {
            // Uses ASCII encoding; null or empty input gives a single zero byte rather than an
            // empty array.
            if (!String.IsNullOrEmpty(str))
                return Encoding.ASCII.GetBytes(str);
            else
                return new byte[1];
        }
        public static string GetString(this byte[] bytes)
        {
            if (bytes == null)
                return String.Empty;
            return Encoding.UTF8.GetString(bytes);
        }
        /// <summary>
        /// Convierte La Fecha y Hora En Bytes BCD yyyyMMddHHmmss
        /// </summary>
        /// <param name="Date"></param>
        /// <returns></returns>
        public static byte[] DatetoBCD(this DateTime Date)
        {
            List<byte> byteArray = new List<byte>();
            string dateTime = Date.ToString("yyyyMMddHHmmss");
            for (int i = 0; i < dateTime.Length; i += 2)
            {
                // Subtraction binds before the shift and the shift before OR, so each pair of
                // digits packs into one byte. A time of 14:07:09 ends the seven bytes with 0x14
                // 0x07 0x09.
                byteArray.Add((byte)(dateTime[i] - '0' << 4 | dateTime[i + 1] - '0'));
            }
            return byteArray.ToArray();
        }
        public static byte[] DecimalToBCD(this Decimal pDecimal)
        {
            // Both casts truncate, so 123.45 gives cents 45 and integer part 123, and 1.239 gives
            // cents 23.
            var cents = (Int64)(pDecimal * 100) % 100;
            var lValue = (Int64)(pDecimal);
            if ((lValue < 0) || (lValue > 9999999999))
                throw new ArgumentOutOfRangeException("value");
            List<byte> rBCD = new List<byte>();
            var longs = lValue.ToString("D").Length;
            // Pads the integer digits to an even count so Ascii2Hex packs them exactly: 123
            // becomes 0123, then {0x01, 0x23}, and the cents byte 0x45 follows.
            longs += longs % 2;
            var bcdStr = lValue.ToString("D" + longs);
            rBCD.AddRange(bcdStr.Ascii2Hex());
            rBCD.Add((byte)(((cents / 10) << 4) | (cents % 10)));
            return rBCD.ToArray();
        }
        public static byte[] GetCRC32(this byte[] pDatos)
        {
            return GetCRC32(pDatos, 0, pDatos.Length);
        }
        public static byte[] GetCRC32(this byte[] pDatos, int pOffset, int pCount)
        {
            // Table-driven reflected CRC-32 with an all-ones start and final XOR. The table is
            // rebuilt on every call, and ASCII 123456789 gives CB F4 39 26.
            const UInt32 polynomial = 0xEDB88320;
            UInt32[] table = new UInt32[256];

            // Make the table.
            int i, bit;
            UInt32 word;
            for (i = 0; i < 256; i++)
            {
                word = (UInt32)i;
                for (bit = 0; bit < 8; bit++)
                {
                    if ((word & 1) == 1)
                    {
                        word = (word >> 1) ^ polynomial;
                    }
                    else
                    {
                        word >>= 1;
                    }
                }
                table[i] = word;
            }
            UInt32 crc = 0xffffffff;
            for (int ii = pOffset; ii < pOffset + pCount; ii++)
            {
                crc = table[((int)crc & 0xff) ^ pDatos[ii]] ^ (crc / 0x100);
            }
            crc ^= 0xffffffff;
            var result = BitConverter.GetBytes(crc);
            // Reversed on little-endian machines so the four bytes always come out most
            // significant first.
            if (BitConverter.IsLittleEndian) Array.Reverse(result);
            return result;
        }
        /// <summary>
        /// copia el rango pedido
        /// </summary>
        /// <param name="ArraySource"></param>
        /// <param name="offset"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        public static byte[] CopyOfRange(this byte[] ArraySource, int offset, int len)
        {
            // Returns null instead of throwing when the range runs past the end: 10 bytes with
            // offset 8 and len 3 gives null.
            if (ArraySource.Length < len + offset) return null;
            byte[] arrayTmp = new byte[len];
            Array.Copy(ArraySource, offset, arrayTmp, 0, len);
            return arrayTmp;
        }
        /// <summary>
        /// Convierte Cantidad De Monto
        /// </summary>
        /// <param name="monto"></param>
        /// <returns></returns>
        public static string format_amount(this decimal monto)
        {
            // Produces twelve digits with the cents last and no point, using the invariant
            // culture: 15.5 gives 000000001550. More than two decimals are rounded.
            return monto.ToString("0000000000.00", System.Globalization.CultureInfo.InvariantCulture).Replace(".", "");
        }
        /// <summary>
        /// Convierte Cantidad de Monto de en Bytes  'String A Float'
        /// </summary>
        /// <param name="monto"></param>
        /// <returns></returns>
        public static string format_amount(this string monto)
        {
            decimal resto;
            // Parses with the current culture, so a null string gives 0 and non-numeric text
            // throws. The result is the number divided by 100 in the current culture's currency
            // format, so 1550 shows 15.50.
            decimal m_amount = Convert.ToDecimal(monto);
            resto = (m_amount % 100) / 100;
            m_amount = (m_amount / 100) - resto + resto;
            return m_amount.ToString("C");
        }


        public static void printHexa(byte[] hexa)
        {
            foreach (byte item in hexa)
                Console.Write("{0:X2}", item);
            Console.WriteLine();
        }

        public static bool IsEqual(this byte[] pArraySource, byte[] pArrayCompare)
        {
            if (!pArraySource.Length.Equals(pArrayCompare.Length)) return false;
            for (int i = 0; i < pArraySource.Length; i++)
                if (pArraySource[i] != pArrayCompare[i]) return false;
            return true;
        }
        /// <summary>
        /// Compares the same index range in both arrays. It returns false, without throwing, when
        /// either array is shorter than pOffset plus length.
        /// </summary>
        public static bool IsEqual(this byte[] pArraySource, byte[] pArrayCompare,int length,int pOffset)
        {
            if (pArraySource.Length < pOffset + length) return false;
            if (pArrayCompare.Length < pOffset + length) return false;
            for (int i = pOffset; i < pOffset+length; i++)
                if (pArraySource[i] != pArrayCompare[i]) return false;
            return true;
        }

    }
}
