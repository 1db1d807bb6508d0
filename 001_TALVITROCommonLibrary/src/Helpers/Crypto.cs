/*
 * Triple-DES in CBC mode with PKCS7 padding, working on raw bytes or on hex text. The string
 * overloads turn hex into bytes with Ascii2Hex, call the byte overload, and return uppercase hex
 * through Hex2Ascii. The two-argument forms use an IV of eight zero bytes; the string default
 * decodes to the same bytes as new byte[8].
 */
using System.Linq;
using System.Security.Cryptography;
using System.IO;

namespace TALVITRO.CommonLibrary.Helpers
{
    public sealed class Crypto
    {
        private Crypto() { }
        #region 3DES CBC
        #region Agrupada
        public static string EncryptTDES_CBC(string pPlainText, string pKey) { return EncryptTDES_CBC(pPlainText, pKey, "0000000000000000"); }
        public static byte[] EncryptTDES_CBC(byte[] pPlainText, byte[] pKey) { return EncryptTDES_CBC(pPlainText, pKey, new byte[8]); }

        public static string EncryptTDES_CBC(string pPlainText, string pKey, string pVector)
        {
            var r = EncryptTDES_CBC(pPlainText.Ascii2Hex(), pKey.Ascii2Hex(), pVector.Ascii2Hex());
            return r != null ? r.Hex2Ascii() : null;
        }
        /// <summary>
        /// The key must be a size TripleDES accepts, 16 or 24 bytes (32 or 48 hex digits), and the
        /// IV must be 8 bytes, or the setters throw. Padding makes the output a whole number of
        /// 8-byte blocks that is always longer than the input: 8 bytes in give 16 out.
        /// </summary>
        public static byte[] EncryptTDES_CBC(byte[] pPlainText, byte[] pKey, byte[] pVector)
        {
            var tripleDES = TripleDES.Create();
            tripleDES.Padding = PaddingMode.PKCS7;
            tripleDES.Key = pKey;
            tripleDES.Mode = CipherMode.CBC;
            tripleDES.IV = pVector;
            var memStre = new MemoryStream();
            var encryptor = new CryptoStream(memStre, tripleDES.CreateEncryptor(), CryptoStreamMode.Write);
            encryptor.Write(pPlainText, 0, pPlainText.Length);
            // Closing flushes the final padded block into the stream; calling ToArray before this
            // would lose that block.
            encryptor.Close();
            return memStre.ToArray();
        }
        #endregion
        #region Desagrupada

        public static string DecryptTDES_CBC(string pCipherData, string pKey)
        {
            return DecryptTDES_CBC(pCipherData, pKey, "0000000000000000");
        }
        public static byte[] DecryptTDES_CBC(byte[] pCipherData, byte[] pKey)
        {
            return DecryptTDES_CBC(pCipherData, pKey, new byte[8]);
        }

        public static string DecryptTDES_CBC(string pCipherData, string pKey, string pVector)
        {
            var r = DecryptTDES_CBC(pCipherData.Ascii2Hex(), pKey.Ascii2Hex(), pVector.Ascii2Hex());
            return r != null ? r.Hex2Ascii() : null;
        }
        public static byte[] DecryptTDES_CBC(byte[] pCipherData, byte[] pKey, byte[] pVector)
        {
            var tripleDES = TripleDES.Create();
            tripleDES.Padding = PaddingMode.PKCS7;
            tripleDES.Key = pKey;
            tripleDES.Mode = CipherMode.CBC;
            tripleDES.IV = pVector;
            var memStre = new MemoryStream();
            var encryptor = new CryptoStream(memStre, tripleDES.CreateDecryptor(), CryptoStreamMode.Write);
            // Input must be whole 8-byte blocks ending in valid PKCS7 padding, or the Close below
            // throws CryptographicException.
            encryptor.Write(pCipherData, 0, pCipherData.Length);
            encryptor.Close();
            return memStre.ToArray();
        }
        #endregion
        #endregion

    }
}
