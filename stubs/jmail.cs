// Stand-in for the JMail COM component (jmail.Message, jmail.MessageClass), which can't be had here.
// It holds only the members that Helper.SendmailViaJmail calls, and Send hands the message on to System.Net.Mail.
using System;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace jmail
{
    /// <summary>
    /// A mail message, as Helper builds it
    /// </summary>
    public interface Message
    {
        bool Silent { get; set; }
        bool Logging { get; set; }
        string From { get; set; }
        string FromName { get; set; }
        string Subject { get; set; }
        string MailServerUserName { get; set; }
        string MailServerPassWord { get; set; }
        string Charset { get; set; }
        int Priority { get; set; }
        string HTMLBody { get; set; }
        string ContentType { get; set; }
        void AddRecipient(string emailAddress, string recipientName, string pgpKey);
        bool Send(string mailServer, bool enque);
        void Close();
    }

    /// <summary>
    /// The message, sent over SMTP by System.Net.Mail
    /// </summary>
    public class MessageClass : Message
    {
        private readonly MailMessage message = new MailMessage();

        public bool Silent { get; set; }
        public bool Logging { get; set; }
        public string From { get; set; }
        public string FromName { get; set; }
        public string Subject { get; set; }
        public string MailServerUserName { get; set; }
        public string MailServerPassWord { get; set; }
        public string Charset { get; set; }
        public int Priority { get; set; }
        public string HTMLBody { get; set; }
        public string ContentType { get; set; }

        /// <summary>
        /// Adds one recipient
        /// </summary>
        public void AddRecipient(string emailAddress, string recipientName, string pgpKey)
        {
            message.To.Add(new MailAddress(emailAddress, recipientName));
        }

        /// <summary>
        /// Sends the message to mailServer, "host" or "host:port"; a silent message gives false instead of throwing
        /// </summary>
        public bool Send(string mailServer, bool enque)
        {
            string[] server = mailServer.Split(':');
            try
            {
                using (SmtpClient client = new SmtpClient(server[0], server.Length > 1 ? int.Parse(server[1]) : 25))
                {
                    if (!string.IsNullOrEmpty(MailServerUserName))
                    {
                        client.Credentials = new NetworkCredential(MailServerUserName, MailServerPassWord);
                    }
                    message.From = new MailAddress(From, FromName);
                    message.Subject = Subject;
                    message.Body = HTMLBody;
                    message.IsBodyHtml = ContentType == "text/html";
                    message.BodyEncoding = Encoding.GetEncoding(Charset ?? "UTF-8");
                    message.SubjectEncoding = message.BodyEncoding;
                    message.Priority = Priority < 3 ? MailPriority.High : Priority > 3 ? MailPriority.Low : MailPriority.Normal;
                    client.Send(message);
                }
                return true;
            }
            catch (Exception)
            {
                if (!Silent)
                {
                    throw;
                }
                return false;
            }
        }

        /// <summary>
        /// Frees the message
        /// </summary>
        public void Close()
        {
            message.Dispose();
        }
    }
}
