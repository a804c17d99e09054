/*
 * Encrypts text with Windows data protection under the local machine's key and returns the cipher
 * bytes as Base64, and Decrypt reverses both steps; text is UTF-8 both ways and no extra entropy
 * is passed.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DPAPI
{
    /// <summary>
    /// Protects strings with the machine's data protection key; the cipher text is Base64.
    /// </summary>
    public static class DPAPI
    {
        public enum KeyType
        {
            LocalMachine
        }

        public static string Encrypt(string plainText, KeyType keyType)
        {
            var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(cipher);
        }

        public static string Decrypt(string cipherText)
        {
            // Text that is not valid Base64 throws FormatException before any decryption is tried.
            var plain = ProtectedData.Unprotect(Convert.FromBase64String(cipherText), null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(plain);
        }
    }
}
