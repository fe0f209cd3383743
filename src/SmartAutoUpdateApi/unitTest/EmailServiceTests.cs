/*
 * Checks that EmailService, given SMTP settings but no recipients, logs a single warning and no
 * error when asked to send.
 */
using IisAutoUpdaterApp;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Moq;
using Xunit;

namespace SmartAutoUpdateApi.unitTest
{
    public class EmailServiceTests
    {
        [Fact]
        public void SendEmail_SemDestinos_AvisaENaoEnvia()
        {
            // Only the four SMTP keys are supplied and no recipient key appears under
            // EmailSettings, which is the condition the test name describes.
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["EmailSettings:SmtpServer"] = "localhost",
                ["EmailSettings:SmtpPort"] = "1",
                ["EmailSettings:SmtpUser"] = "updater@localhost",
                ["EmailSettings:SmtpPass"] = "senha"
            }).Build();
            var logger = new Mock<ILogger<EmailService>>();

            new EmailService(configuration, logger.Object).SendEmail("[SUCESSO] Teste", "<p>corpo</p>");

            // The warning must be logged exactly once with a null exception, and the next check
            // forbids any Error entry, so the call must end quietly after the warning.
            logger.Verify(l => l.Log(LogLevel.Warning, It.IsAny<EventId>(), It.IsAny<It.IsAnyType>(), null, It.IsAny<Func<It.IsAnyType, Exception?, string>>()), Times.Once);
            logger.Verify(l => l.Log(LogLevel.Error, It.IsAny<EventId>(), It.IsAny<It.IsAnyType>(), It.IsAny<Exception?>(), It.IsAny<Func<It.IsAnyType, Exception?, string>>()), Times.Never);
        }
    }
}
