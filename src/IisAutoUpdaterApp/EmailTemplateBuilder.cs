/*
 * Builds the HTML body of every deploy alert as one inline-styled page: a colored header, a table
 * of application, host, status, target version and timestamp, and a monospace box with the
 * message. The isError flag alone picks the look, red with a cross or green with a check. The same
 * color is reused for the header, the status text and the message border. UpdaterOrchestrator
 * calls it for each outcome it reports and hands the result to EmailService.SendEmail.
 */
using System;

namespace IisAutoUpdaterApp
{
    public static class EmailTemplateBuilder
    {
        /// <summary>
        /// Arguments are placed into the markup exactly as given. Because the template is a
        /// verbatim interpolated string, every brace opens a hole, so a literal brace added later,
        /// such as a CSS rule in a style block, must be written doubled. Attributes use single
        /// quotes, so no quote escaping is needed.
        /// </summary>
        public static string BuildNotification(string appName, string status, string versionInfo, string message, bool isError = false)
        {
            // Status text never changes the color; a status that reads as a failure still shows
            // green unless isError is true.
            string statusColor = isError ? "#d9534f" : "#5cb85c"; // Vermelho se erro, Verde se sucesso
            string icon = isError ? "❌" : "✅";

            // hostname
            string machineName = System.Environment.MachineName;

            // This is the server's local time, in day/month/year order on a 24-hour clock with no
            // zone marker, so alerts from hosts in different zones cannot be compared directly.
            string currentDateTime = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");

            // O texto do HTML é definido abaixo
            return $@"
            <html>
            <body style='font-family: Arial, sans-serif; color: #333; line-height: 1.6; background-color: #f9f9f9; padding: 20px;'>
                <div style='max-width: 600px; margin: 0 auto; background: #fff; border: 1px solid #ddd; border-radius: 5px; overflow: hidden;'>
                    
                    <div style='background-color: {statusColor}; color: white; padding: 15px 20px; font-size: 18px; font-weight: bold;'>
                        {icon} Alerta de Deploy - IIS Auto Updater
                    </div>

                    <div style='padding: 20px;'>
                        <h3 style='margin-top: 0; color: #444;'>Detalhes da Execução</h3>
                        
                        <table style='width: 100%; border-collapse: collapse; margin-bottom: 20px;'>
                            <tr>
                                <td style='padding: 8px 0; border-bottom: 1px solid #eee; width: 120px;'><strong>Aplicação:</strong></td>
                                <td style='padding: 8px 0; border-bottom: 1px solid #eee;'>{appName}</td>
                            </tr>
                            <tr>
                                <td style='padding: 8px 0; border-bottom: 1px solid #eee;'><strong>Servidor (Host):</strong></td>
                                <td style='padding: 8px 0; border-bottom: 1px solid #eee;'>{machineName}</td>
                            </tr>
                            <tr>
                                <td style='padding: 8px 0; border-bottom: 1px solid #eee;'><strong>Status:</strong></td>
                                <td style='padding: 8px 0; border-bottom: 1px solid #eee;'><strong style='color: {statusColor};'>{status}</strong></td>
                            </tr>
                            <tr>
                                <td style='padding: 8px 0; border-bottom: 1px solid #eee;'><strong>Versão Alvo:</strong></td>
                                <td style='padding: 8px 0; border-bottom: 1px solid #eee;'>{versionInfo}</td>
                            </tr>
                            <tr>
                                <td style='padding: 8px 0; border-bottom: 1px solid #eee;'><strong>Data/Hora:</strong></td>
                                <td style='padding: 8px 0; border-bottom: 1px solid #eee;'>{currentDateTime}</td>
                            </tr>
                        </table>

                        <h4 style='margin-bottom: 5px; color: #444;'>Mensagem / Detalhes Técnicos:</h4>
                        <div style='background-color: #f5f5f5; border-left: 4px solid {statusColor}; padding: 10px 15px; font-family: Consolas, monospace; font-size: 13px; word-wrap: break-word;'>
                            {message}
                        </div>
                    </div>

                    <div style='background-color: #eee; text-align: center; padding: 10px; font-size: 12px; color: #777;'>
                        Este é um e-mail automático gerado pelo serviço IIS Auto Updater Enterprise.
                    </div>
                </div>
            </body>
            </html>";
        }
    }
}
