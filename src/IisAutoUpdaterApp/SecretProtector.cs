/*
 * Turns a string into Base64 DPAPI ciphertext and back using machine scope; SecurityBootstrapper
 * encrypts the SMTP password at startup and EmailService decrypts it before each send.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace IisAutoUpdaterApp
{
    public static class SecretProtector
    {
        /// <summary>
        /// Any account on this computer can decrypt, but ciphertext moved to another machine cannot
        /// be read.
        /// </summary>
        private static readonly DataProtectionScope Scope = DataProtectionScope.LocalMachine;

        public static string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return plainText;

            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            var encryptedBytes = ProtectedData.Protect(plainBytes, null, Scope);
            return Convert.ToBase64String(encryptedBytes);
        }

        public static string Decrypt(string encryptedText)
        {
            if (string.IsNullOrEmpty(encryptedText)) return encryptedText;

            try
            {
                // Non-Base64 input throws FormatException, which this catch does not handle; only
                // DPAPI failures get the message below.
                var encryptedBytes = Convert.FromBase64String(encryptedText);
                var plainBytes = ProtectedData.Unprotect(encryptedBytes, null, Scope);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch (CryptographicException)
            {
                throw new Exception("Falha de segurança: Não foi possível descriptografar a senha nesta máquina.");
            }
        }
    }
}
