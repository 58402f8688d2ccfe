/*
 * Static string helpers: Base64 of UTF-8 text, per-user DPAPI protection, a SHA-256 digest
 * returned as Base64, and AES in CBC mode with PKCS7 padding, using key and IV given as UTF-8
 * strings. The decoding methods catch format and crypto errors and return either the input
 * unchanged or an empty string, instead of throwing.
 */
using RemoteEncrypt;
using System;
using System.Runtime.Remoting;
using System.Security.Cryptography;
using System.Text;

namespace CoveredTrader
{
    public class Encryption
    {
        public static string Base64_Encode(string Str_Source)// Base64 Encode
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(Str_Source));
        }

        /// <summary>
        /// Text that isn't valid Base64 is returned unchanged, so a caller can't tell a failed
        /// decode from plain input.
        /// </summary>
        public static string Base64_Decode(string Str_Encode)// Base64 Decode
        {
            string Str_Decode = Str_Encode;
            try
            {
                Str_Decode = Encoding.UTF8.GetString(Convert.FromBase64String(Str_Encode));
            }
            catch (Exception)
            {

            }
            return Str_Decode;
        }

        /// <summary>
        /// Protects a secret kept in a local file with the current user's data protection key
        /// (DPAPI), as Base64.
        /// </summary>
        public static string UserProtect(string Str_Source)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Str_Source), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// A value that the current user's key did not protect, such as one saved in plain text
        /// before, comes back unchanged.
        /// </summary>
        public static string UserUnprotect(string Str_Protect)
        {
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Str_Protect), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception)
            {
                return Str_Protect;
            }
        }

        /// <summary>
        /// Hashes the bytes of the system's default ANSI encoding, not UTF-8, so non-ASCII input
        /// hashes the same only on machines with the same code page.
        /// </summary>
        public static string SetSHA256(string pValue) //這是雜湊的function
        {
            SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider();
            return Convert.ToBase64String(sha256.ComputeHash(Encoding.Default.GetBytes(pValue)));
        }

        /// <summary>
        /// The key must be 16, 24 or 32 UTF-8 bytes and the IV 16 bytes, or CreateEncryptor throws.
        /// The result is the Base64 of the ciphertext.
        /// </summary>
        public static string AesEncrypt(string value, string key, string iv)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            ICryptoTransform encryptor = aes.CreateEncryptor(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(iv));
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
        }

        /// <summary>
        /// Bad Base64 or a wrong key or IV that breaks the padding check gives an empty string. A
        /// key or IV of the wrong length still throws, because CreateDecryptor runs outside the
        /// try.
        /// </summary>
        public static string AesDecrypt(string value, string key, string iv)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            ICryptoTransform decryptor = aes.CreateDecryptor(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(iv));
            byte[] bytesFromValue = null;
            byte[] bytes = null;
            try
            {
                bytesFromValue = Convert.FromBase64String(value);
                bytes = decryptor.TransformFinalBlock(bytesFromValue, 0, bytesFromValue.Length);
            }
            catch (Exception)
            {

            }
            if (bytes == null) return string.Empty;
            return Encoding.UTF8.GetString(bytes);
        }

    }

}
