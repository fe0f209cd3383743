/*
 * Verifies that SecurityBootstrapper.EnsurePasswordsAreEncrypted rewrites a plaintext SmtpPass in
 * the appsettings.json beside the test binaries into a value SecretProtector.Decrypt turns back,
 * sets IsPasswordEncrypted, and leaves the file unchanged on a second run.
 */
using System.Text.Json.Nodes;
using IisAutoUpdaterApp;
using SmartAutoUpdateApi.util;
using Xunit;

namespace SmartAutoUpdateApi.unitTest
{
    public class SecurityBootstrapperTests
    {
        [Fact]
        public void EnsurePasswordsAreEncrypted_SenhaPura_CriptografaUmaVezEDepoisMantem()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            // The existing file, if any, is saved so the finally block can restore it, or delete
            // the one the test wrote.
            var original = File.Exists(path) ? File.ReadAllText(path) : null;
            try
            {
                File.WriteAllText(path, "{\"EmailSettings\":{\"SmtpPass\":\"segredo\",\"IsPasswordEncrypted\":false}}");

                SecurityBootstrapper.EnsurePasswordsAreEncrypted();
                var encrypted = File.ReadAllText(path);
                var email = JsonNode.Parse(encrypted)!["EmailSettings"]!;
                Assert.True(email["IsPasswordEncrypted"]!.GetValue<bool>());
                Assert.NotEqual("segredo", email["SmtpPass"]!.GetValue<string>());
                Assert.Equal("segredo", SecretProtector.Decrypt(email["SmtpPass"]!.GetValue<string>()));

                // The file text must equal the first run's output, so the second call may not
                // re-encrypt or reformat the already-flagged password.
                SecurityBootstrapper.EnsurePasswordsAreEncrypted();
                Assert.Equal(encrypted, File.ReadAllText(path));
            }
            finally
            {
                if (original != null) File.WriteAllText(path, original); else File.Delete(path);
            }
        }
    }
}
