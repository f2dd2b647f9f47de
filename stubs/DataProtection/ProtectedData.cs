// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws
// PlatformNotSupportedException outside Windows. Same calls; the data is encrypted with
// AES-GCM under a key kept in a file that only the current user can read.
using System.IO;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser = 0,
        LocalMachine = 1,
    }

    /// <summary>
    /// Encrypts data so that only the user (or, for LocalMachine, the machine) that encrypted it
    /// can decrypt it. Output: nonce, tag, cipher text.
    /// </summary>
    public static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private static readonly object s_lock = new object();

        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(userData);

            byte[] result = new byte[NonceSize + TagSize + userData.Length];
            Span<byte> nonce = result.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);

            using (var aes = new AesGcm(GetKey(scope), TagSize))
            {
                aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
            }
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(encryptedData);
            if (encryptedData.Length < NonceSize + TagSize)
                throw new CryptographicException("The data is not protected data.");

            byte[] result = new byte[encryptedData.Length - NonceSize - TagSize];

            // Throws CryptographicException when the key or entropy differs or the data was changed.
            using (var aes = new AesGcm(GetKey(scope), TagSize))
            {
                aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), result, optionalEntropy);
            }
            return result;
        }

        /// <summary>
        /// Reads the scope's key, creating it on first use with read and write rights for its
        /// owner alone.
        /// </summary>
        private static byte[] GetKey(DataProtectionScope scope)
        {
            Environment.SpecialFolder root = scope == DataProtectionScope.LocalMachine
                ? Environment.SpecialFolder.CommonApplicationData
                : Environment.SpecialFolder.LocalApplicationData;
            string folder = Path.Combine(Environment.GetFolderPath(root, Environment.SpecialFolderOption.Create), "DataProtection");
            string file = Path.Combine(folder, "key.bin");

            lock (s_lock)
            {
                if (File.Exists(file))
                    return File.ReadAllBytes(file);

                Directory.CreateDirectory(folder);
                byte[] key = RandomNumberGenerator.GetBytes(32);
                var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
                if (!OperatingSystem.IsWindows())
                    options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

                using (var stream = new FileStream(file, options))
                {
                    stream.Write(key);
                }
                return key;
            }
        }
    }
}
