// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled only off Windows,
// where the real package throws PlatformNotSupportedException. Holds only what SecretProtector calls.
// AES-GCM under a key derived from this machine's /etc/machine-id (and the entropy, when given);
// the random nonce and the tag are kept with the ciphertext. Data from another machine, or altered,
// makes Unprotect throw a CryptographicException.
using System.Text;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        LocalMachine
    }

    public static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var result = new byte[NonceSize + TagSize + userData.Length];
            using var aes = new AesGcm(DeriveKey(optionalEntropy), TagSize);
            aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));
            nonce.CopyTo(result, 0);
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < NonceSize + TagSize)
                throw new CryptographicException("Dados protegidos inválidos.");

            var plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using var aes = new AesGcm(DeriveKey(optionalEntropy), TagSize);
            aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                encryptedData.AsSpan(NonceSize, TagSize), plain);
            return plain;
        }

        private static byte[] DeriveKey(byte[]? entropy)
        {
            var machineId = Encoding.UTF8.GetBytes(File.ReadAllText("/etc/machine-id").Trim());
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, machineId, 32, entropy ?? Array.Empty<byte>());
        }
    }
}
