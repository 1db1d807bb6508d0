/*
 * Encrypts and decrypts strings as Base64 text with TripleDES in ECB mode and PKCS7 padding, using
 * a key that GetKey derives fresh on every call. Both public methods catch every exception and
 * return an empty string, so an empty result means either empty input or a failure, and callers
 * cannot tell the two apart.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace TALVITRO.CommonLibrary.Configuration
{
    class Crypto
    {
        public static string EncryptString(string plainText)
        {
            try
            {
                byte[] Key = Crypto.GetKey();
                // Null or empty input throws here and is caught below, so it yields an empty
                // string rather than an exception.
                if (plainText == null || plainText.Length <= 0) throw new ArgumentNullException("plainText");
                byte[] encrypted;

                using (TripleDES tdsAlg = TripleDES.Create())
                {
                    tdsAlg.Key = Key;
                    // ECB does not use the IV, so the IV passed to CreateEncryptor has no effect
                    // on the output and DecryptString can decrypt without knowing it.
                    tdsAlg.Mode = CipherMode.ECB;
                    tdsAlg.Padding = PaddingMode.PKCS7;

                    ICryptoTransform encryptor = tdsAlg.CreateEncryptor(tdsAlg.Key, tdsAlg.IV);

                    using (MemoryStream msEncrypt = new MemoryStream())
                    {
                        using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        {
                            // The writer encodes the text as UTF-8; disposing it also closes the
                            // CryptoStream, which writes the final padded block.
                            using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                            {
                                //Write all data to the stream.
                                swEncrypt.Write(plainText);
                            }
                            // Read only after the writer is disposed, so the array includes the
                            // final block; reading earlier would drop the padding and decryption
                            // would fail.
                            encrypted = msEncrypt.ToArray();

                        }
                    }
                }

                // Return the encrypted bytes from the memory stream.
                return Convert.ToBase64String(encrypted);
            }
            catch (Exception)
            {
                return string.Empty;                
            }
        }

        public static string DecryptString(string value)
        {
            try
            {
                byte[] Key = Crypto.GetKey();
                
                // Null or non-Base64 input throws here and ends in the empty-string return, as
                // does a wrong key or bad padding while reading below.
                byte[] cipherText = Convert.FromBase64String(value);
                if (cipherText.Length == 0)
                    throw new ArgumentNullException("value");

                string plaintext;

                using (TripleDES tdsAlg = TripleDES.Create())
                {
                    tdsAlg.Mode = CipherMode.ECB;
                    tdsAlg.Key = Key;
                    tdsAlg.Padding = PaddingMode.PKCS7;
                    ICryptoTransform decryptor = tdsAlg.CreateDecryptor(tdsAlg.Key, tdsAlg.IV);

                    using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                            {
                                // Read the decrypted bytes from the decrypting stream
                                // and place them in a string.
                                plaintext = srDecrypt.ReadToEnd();
                            }
                        }
                    }
                }

                return plaintext;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Hashes a fixed ASCII string with MD5, giving the 16 bytes TripleDES accepts as a key;
        /// both directions must derive the same bytes or decryption fails and returns empty.
        /// </summary>
        private static byte[] GetKey()
        {
            MD5 md5 = MD5.Create();
            byte[] UIDInput = System.Text.Encoding.ASCII.GetBytes("<KEY_PLACEHOLDER>");
            return md5.ComputeHash(UIDInput);
        }
    }
}
