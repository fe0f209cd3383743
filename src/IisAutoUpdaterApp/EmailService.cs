/*
 * Sends one HTML alert to the addresses under EmailSettings:EmailDestinos, reading the SMTP
 * settings from configuration again on every call. When IsPasswordEncrypted is true, the stored
 * password is first decrypted with SecretProtector, which is the form SecurityBootstrapper writes
 * at startup. Any failure, from a missing setting to an SMTP error, is logged here and not
 * rethrown, so UpdaterOrchestrator can call it mid-deploy without guarding.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SmartAutoUpdateApi.interfaces;
using System;
using System.Net;
using System.Net.Mail;

namespace IisAutoUpdaterApp
{
    public class EmailService : IEmailService
    {
        private readonly IConfiguration _config;
        private readonly ILogger<EmailService> _logger;

        public EmailService(IConfiguration config, ILogger<EmailService> logger)
        {
            _config = config;
            _logger = logger;
        }

        public void SendEmail(string subject, string body)
        {
            try
            {
                // A missing server, user or password throws here, the general catch turns it into
                // a logged error, and the alert is skipped.
                var smtpServer = _config["EmailSettings:SmtpServer"] ?? throw new ArgumentNullException("SmtpServer");
                var smtpPort = _config.GetValue<int>("EmailSettings:SmtpPort");
                var smtpUser = _config["EmailSettings:SmtpUser"] ?? throw new ArgumentNullException("SmtpUser");
                var smtpPass = _config["EmailSettings:SmtpPass"] ?? throw new ArgumentNullException("SmtpPass");

                // A missing flag reads as false, and the password is then used as stored.
                var isPasswordEncrypted = _config.GetValue<bool>("EmailSettings:IsPasswordEncrypted");
                if (isPasswordEncrypted)
                {
                    smtpPass = SecretProtector.Decrypt(smtpPass);
                }

                // This is null when the section is absent; blank entries are skipped and the rest
                // are trimmed below.
                var recipients = _config.GetSection("EmailSettings:EmailDestinos").Get<string[]>();

                if (recipients == null || recipients.Length == 0)
                {
                    _logger.LogWarning("Nenhum e-mail de destino configurado no appsettings.json. O alerta não será enviado.");
                    return;
                }

                _logger.LogInformation("Preparando envio de e-mail para {Quantidade} destinatário(s) com o assunto: {Subject}", recipients.Length, subject);

                using var mail = new MailMessage();
                mail.From = new MailAddress(smtpUser);
                mail.Subject = subject;
                mail.Body = body; // Corpo HTML gerado pelo EmailTemplateBuilder

                // Adiciona todos os e-mails como destinatários
                foreach (var destino in recipients)
                {
                    if (!string.IsNullOrWhiteSpace(destino))
                    {
                        // An address that MailAddressCollection cannot parse throws
                        // FormatException, and the general catch then drops the whole send, not
                        // just that entry.
                        mail.To.Add(destino.Trim());
                    }
                }

                using var smtp = new SmtpClient(smtpServer, smtpPort)
                {
                    UseDefaultCredentials = false,
                    Credentials = new NetworkCredential(smtpUser, smtpPass),
                    DeliveryMethod = SmtpDeliveryMethod.Network,
                    EnableSsl = true
                };

                // The body comes from EmailTemplateBuilder as HTML, so without this flag
                // recipients would see raw markup.
                mail.IsBodyHtml = true;
                smtp.Send(mail);

                _logger.LogInformation("E-mail enviado com sucesso para a lista de destinatários.");
            }
            catch (SmtpException smtpEx)
            {
                _logger.LogError("Erro de SMTP ao enviar e-mail: {StatusCode} - {Message}", smtpEx.StatusCode, smtpEx.Message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro geral inesperado ao tentar enviar o e-mail de notificação.");
            }
        }
    }
}
