using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using IisAutoUpdaterApp; // SecretProtector

namespace SmartAutoUpdateApi.util
{
    /// <summary>
    /// Runs before the host exists, so it reports to the console instead of ILogger. Every failure
    /// is swallowed, and startup continues.
    /// </summary>
    public static class SecurityBootstrapper
    {
        public static void EnsurePasswordsAreEncrypted()
        {
            try
            {
                // Uses the file next to the executable, not the working directory, which differs
                // when running as a Windows service.
                var appSettingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");

                if (!File.Exists(appSettingsPath))
                {
                    Console.WriteLine("Aviso: appsettings.json não encontrado. Ignorando bootstrapper de segurança.");
                    return;
                }

                var jsonText = File.ReadAllText(appSettingsPath);
                var jsonNode = JsonNode.Parse(jsonText);

                if (jsonNode == null) return;

                var emailSettings = jsonNode["EmailSettings"];
                if (emailSettings == null) return;

                // A missing flag counts as false. A non-boolean value throws into the catch and
                // leaves the file untouched.
                bool isEncrypted = emailSettings["IsPasswordEncrypted"]?.GetValue<bool>() ?? false;

                if (isEncrypted)
                {
                    // A senha já está criptografada, nenhuma ação necessária!
                    return;
                }

                // Se chegou aqui, a senha está em texto puro. Vamos criptografar!
                var rawPassword = emailSettings["SmtpPass"]?.GetValue<string>();

                // JsonNode.Parse rejects comments by default, so a commented appsettings.json
                // throws before this point and stays in plain text.
                if (!string.IsNullOrWhiteSpace(rawPassword))
                {
                    var encryptedPassword = SecretProtector.Encrypt(rawPassword);

                    // Atualiza os nós do JSON na memória
                    emailSettings["SmtpPass"] = encryptedPassword;
                    // Written in the same save, so the next start and EmailService treat SmtpPass
                    // as ciphertext.
                    emailSettings["IsPasswordEncrypted"] = true;

                    // Salva o arquivo. Usamos suporte a WriteIndented para o arquivo continuar legível.
                    var options = new JsonSerializerOptions { WriteIndented = true };
                    var modifiedJson = jsonNode.ToJsonString(options);

                    // Needs write access to the install folder. If the write fails, the catch logs
                    // it and the service starts with the plain password.
                    File.WriteAllText(appSettingsPath, modifiedJson);

                    // Log no console (como é a inicialização, ainda não temos HostBuilder rodando)
                    Console.WriteLine("Sucesso: A senha do SMTP foi criptografada e o arquivo de configuração foi atualizado.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Erro crítico ao tentar criptografar a senha no appsettings: {ex.Message}");
                // Em caso de erro aqui, deixamos passar para ele tentar subir o worker. 
            }
        }
    }
}
