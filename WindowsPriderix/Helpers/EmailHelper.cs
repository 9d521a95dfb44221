using System;
using System.Net.Mail;
using WindowsPriderix.Services;
using WindowsPriderix.Services.Contracts;

namespace WindowsPriderix.Helpers
{
    /// <summary>
    /// Sends mail through the SMTP settings of the program's configuration (system.net/mailSettings).
    /// </summary>
    internal class EmailHelper
    {
        private readonly ILoggingService loggingService = new LoggingService(typeof(EmailHelper));

        /// <summary>
        /// False, logged, when the mail could not be sent.
        /// </summary>
        public bool Send(string to, string subject, string body)
        {
            try
            {
                using (var client = new SmtpClient())
                using (var message = new MailMessage())
                {
                    message.To.Add(to);
                    message.Subject = subject;
                    message.Body = body;
                    client.Send(message);
                }
                return true;
            }
            catch (Exception e)
            {
                loggingService.LogException(e, "Failed to send mail to {0}", to);
                return false;
            }
        }
    }
}
