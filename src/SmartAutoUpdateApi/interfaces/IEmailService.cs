/*
 * Sends an email given only a subject and body text.
 */
namespace SmartAutoUpdateApi.interfaces;

public interface IEmailService
{
    void SendEmail(string subject, string body);
}
