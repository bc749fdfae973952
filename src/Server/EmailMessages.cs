using System.Net.Mail;

namespace Server
{
    static class EmailMessages
    {
        /// <summary>
        /// The SMTP host, port and sender come from system.net/mailSettings in App.config.
        /// </summary>
        public static void SendAccountVerification(string username, string email, string key)
        {
            using (SmtpClient client = new SmtpClient())
            using (MailMessage message = new MailMessage())
            {
                message.To.Add(email);
                message.Subject = "Verify your account";
                message.Body = "Hello " + username + ",\r\n\r\nYour verification key is: " + key;
                client.Send(message);
            }
        }
    }
}
