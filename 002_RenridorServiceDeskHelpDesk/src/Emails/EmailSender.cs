/*
 * Sends one MailMessage per Send call over SMTP, using settings fixed at construction. Each call
 * builds a new SmtpClient, adds credentials only when they are non-blank, tags the message with a
 * generated Message-Id, turns on encryption if asked, sends, and logs before and after.
 */
using System;
using System.Net;
using System.Net.Mail;
using Renridor.ServiceDesk.Infrastructure.Core;

namespace Renridor.ServiceDesk.HelpDesk.Emails
{
    public class EmailSender
    {
        private readonly string _server;
        private readonly int _port;
        private readonly string _username;
        private readonly string _password;
        private readonly bool _useSsl;
        private readonly bool _useTls;

        public EmailSender(string server, int port, bool useSsl, bool useTls, string username, string password)
        {
            _server = server;
            _port = port;
            _username = username;
            _password = password;
            _useSsl = useSsl;
            _useTls = useTls;
        }

        public void Send(MailMessage mail)
        {
            Logger.Info(this,
                        "EmailSender.Send start sending emails. smtp.EnableSsl=[{0}] , SMTP Server:[{1}] , SMTP Port:[{2}]",
                        _useSsl, _server, _port);
            var smtp = new SmtpClient(_server, _port);
            
            // A non-blank user name or a non-blank password is enough to switch to explicit
            // credentials. Whitespace-only values count as blank, so with both blank the client
            // keeps its default credentials.
            if ((!string.IsNullOrEmpty(_username) && string.Empty != _username.Trim()) ||
                (!string.IsNullOrEmpty(_password) && string.Empty != _password.Trim()))
            {
                smtp.UseDefaultCredentials = false;
                smtp.Credentials = new NetworkCredential(_username, _password);           
            }
            // The timeout is in milliseconds, so a blocking send gives up after 30 seconds.
            smtp.Timeout = 30000;
            Logger.Info(this,
                        "EmailSender.Send start sending emails. smtp.EnableSsl=[{0}] , SMTP Server:[{1}] , SMTP Port:[{2}]",
                        smtp.EnableSsl, _server, _port);

            //Only to mark the email as a serviceDesk email.
            mail.Headers["Message-Id"] = "PID-1:" + Guid.NewGuid();
            // If both flags are set, the SSL branch wins, though both branches do the same thing.
            // ServicePointManager.SecurityProtocol is process-wide, so this change also reaches
            // other connections in the application.
            if (_useSsl)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                smtp.EnableSsl = _useSsl;
            }
            else if (_useTls)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                smtp.EnableSsl = _useTls;
            }
            // Disposing closes the client's connection. If Send throws, the exception propagates
            // and the completion log below is not written.
            using (smtp)
            {
                smtp.Send(mail);
            }
            Logger.Info(this,
                        "EmailSender.Send send and finished sending email. Sender:[{0}] , From:[{1}] , To:[{2}] , Subject:[{3}] , CC:[{4}] , BCC:[{5}] ",
                       mail.Sender, mail.From, mail.To, mail.Subject, mail.CC, mail.Bcc);

        }
    }
}
