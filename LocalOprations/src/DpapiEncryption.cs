/*
 * Protects strings with Windows DPAPI under the CurrentUser scope, so the ciphertext can be
 * decrypted only by the same Windows user, and carries it as Base64 text. Both methods return
 * null, empty or whitespace input unchanged.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace LocalOprations
{
    internal static class DpapiEncryption
    {
        public static string Encrypt(string plainText)
        {
            if (string.IsNullOrWhiteSpace(plainText))
                return plainText;

            byte[] data = Encoding.UTF8.GetBytes(plainText);

            byte[] encrypted = ProtectedData.Protect(
                data,
                null, // optional entropy
                DataProtectionScope.CurrentUser);

            return Convert.ToBase64String(encrypted);
        }

        public static string Decrypt(string encryptedText)
        {
            if (string.IsNullOrWhiteSpace(encryptedText))
                return encryptedText;

            // Text that is not Base64 throws FormatException here; data protected by another user
            // makes Unprotect throw.
            byte[] data = Convert.FromBase64String(encryptedText);

            byte[] decrypted = ProtectedData.Unprotect(
                data,
                null,
                DataProtectionScope.CurrentUser);

            return Encoding.UTF8.GetString(decrypted);
        }
    }
}
