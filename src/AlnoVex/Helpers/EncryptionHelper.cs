/*
 * Provides symmetric string encryption and hashing. Encrypt turns UTF-16 text into Base64
 * ciphertext using AES for Method 1 or Triple DES for Method 2. Decrypt reverses it, and Hash
 * returns a Base64 SHA-512 digest. A round trip works only when Encrypt and Decrypt get the same
 * key string and Method.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace AlnoVex.Helpers
{
    class EncryptionHelper
    {
        public static string Encrypt(string str, string key32bytes, int Method)
        {
            // Null or empty input is returned unchanged, without encryption.
            if (string.IsNullOrEmpty(str)) return str;
               // Text is encoded as UTF-16, and Decrypt decodes with the same encoding.
               byte[] plainTextBytes = Encoding.Unicode.GetBytes(str);

                byte[] keyBytes = null;
                byte[] Vector = null;
                SymmetricAlgorithm cryptoProvider = null;

                // create instance of provided encryption algorithm
                if (Method == 1)
                {
                    // The whole key string becomes the AES key as ASCII bytes, so it must be 16,
                    // 24 or 32 characters long. Substring(5, 16) also requires at least 21
                    // characters.
                    cryptoProvider = new AesCryptoServiceProvider();
                    keyBytes = Encoding.ASCII.GetBytes(key32bytes);
                    Vector = Encoding.ASCII.GetBytes(key32bytes.Substring(5, 16));
                    cryptoProvider.Mode = CipherMode.ECB;
                    cryptoProvider.Padding = PaddingMode.PKCS7;
                }
                if (Method == 2)
                {
                    // Triple DES takes the first 24 key characters as its key and 8 characters
                    // starting at index 5 as its IV.
                    cryptoProvider = new TripleDESCryptoServiceProvider();
                    keyBytes = Encoding.ASCII.GetBytes(key32bytes.Substring(0, 24));
                    Vector = Encoding.ASCII.GetBytes(key32bytes.Substring(5, 8));
                    cryptoProvider.Mode = CipherMode.ECB;
                    cryptoProvider.Padding = PaddingMode.PKCS7;
                }
                // Any Method other than 1 or 2 leaves cryptoProvider null, so this line throws a
                // NullReferenceException.
                cryptoProvider.Key = keyBytes;
                cryptoProvider.IV = Vector;
                ICryptoTransform transform = cryptoProvider.CreateEncryptor();
                // PKCS7 padding rounds the output up to whole blocks. For example, "abc" is 6
                // bytes, which AES pads to 16, giving 24 Base64 characters; Triple DES pads it to
                // 8 bytes, giving 12.
                byte[] results = transform.TransformFinalBlock(plainTextBytes, 0, plainTextBytes.Length);
                cryptoProvider.Clear();
                string stringBase64 = Convert.ToBase64String(results);
                return stringBase64;
        }

        public static string Decrypt(string strbase64, string key32bytes, int Method)
        {
            if (string.IsNullOrEmpty(strbase64)) return strbase64;
                // Input that is not valid Base64 throws FormatException here. A wrong key or
                // method usually fails the padding check in TransformFinalBlock with a
                // CryptographicException.
                byte[] cypherTextBytes = Convert.FromBase64String(strbase64);
                byte[] keyBytes = null;
                byte[] Vector = null;
                SymmetricAlgorithm cryptoProvider = null;
                // create instance of encryption algorithm
                if (Method == 1)
                {
                    cryptoProvider = new AesCryptoServiceProvider();
                    keyBytes = Encoding.ASCII.GetBytes(key32bytes);
                    Vector = Encoding.ASCII.GetBytes(key32bytes.Substring(5, 16));
                    cryptoProvider.Mode = CipherMode.ECB;
                    cryptoProvider.Padding = PaddingMode.PKCS7;
                }
                if (Method == 2)
                {
                    cryptoProvider = new TripleDESCryptoServiceProvider();
                    keyBytes = Encoding.ASCII.GetBytes(key32bytes.Substring(0, 24));
                    Vector = Encoding.ASCII.GetBytes(key32bytes.Substring(5, 8));
                    cryptoProvider.Mode = CipherMode.ECB;
                    cryptoProvider.Padding = PaddingMode.PKCS7;
                }
                cryptoProvider.Key = keyBytes;
                cryptoProvider.IV = Vector;
                ICryptoTransform transform = cryptoProvider.CreateDecryptor();
                byte[] results = transform.TransformFinalBlock(cypherTextBytes, 0, cypherTextBytes.Length);
                cryptoProvider.Clear();
                string decryptedString = Encoding.Unicode.GetString(results);
                return decryptedString;
          }

        public static string Hash(string str)
        {
            // Null or empty input returns the fixed text "FF" instead of a digest, so all empty
            // inputs hash alike.
            if (string.IsNullOrEmpty(str)) return "FF";
            HashAlgorithm algorithm = new SHA512CryptoServiceProvider();
            byte[] inputBytes = Encoding.Unicode.GetBytes(str);
            byte[] hash = algorithm.ComputeHash(inputBytes);
            // The 64-byte digest becomes 88 Base64 characters.
            string stringBase64 = Convert.ToBase64String(hash);
            return stringBase64;
        }

    }
}
