// Stands in for the vendor's mail service, whose server can't be had here: mail is handed to
// System.Net.Mail.SmtpClient on the host named by ELVEZO_SMTP_HOST (port ELVEZO_SMTP_PORT,
// default 25). With no host set nothing is sent and that is logged.
using System;
using System.IO;
using System.Net.Mail;
using System.Threading.Tasks;
using elvezo.Helper;

namespace elvezo.Services
{
    public class EmailService
    {
        private string _loginId = "";

        public void Init(string loginId)
        {
            _loginId = loginId ?? "";
        }

        public async Task SendMailAsync(string to, string from, string subject, string body, string attachment)
        {
            var host = Environment.GetEnvironmentVariable("ELVEZO_SMTP_HOST");
            if (string.IsNullOrEmpty(host))
            {
                Utils.LogWrite(LogEventType.Warning, $"EmailService: ELVEZO_SMTP_HOST is not set, mail '{subject}' to {to} was not sent (login {_loginId}).");
                return;
            }

            if (!int.TryParse(Environment.GetEnvironmentVariable("ELVEZO_SMTP_PORT"), out var port))
                port = 25;

            try
            {
                using var message = new MailMessage(from, to, subject, body);
                if (!string.IsNullOrEmpty(attachment) && File.Exists(attachment))
                    message.Attachments.Add(new Attachment(attachment));

                using var client = new SmtpClient(host, port);
                await client.SendMailAsync(message);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"EmailService: sending '{subject}' to {to} failed: {ex.Message}");
            }
        }
    }
}
