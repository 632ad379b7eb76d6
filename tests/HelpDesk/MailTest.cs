using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Text;
using System.Threading;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.HelpDesk.Emails;
using Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using NUnit.Framework;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    /// <summary>
    /// Database tests that use the mail servers of the test configuration's "mailServers" section
    /// (set up by .ci/mail-servers): every address of its domain is a mailbox whose POP3/IMAP login
    /// is the address and the section's password. E-mail accounts made here are deleted after the
    /// test, so the mail reading of a later test does not read their mailboxes again.
    /// </summary>
    public abstract class MailTest : DatabaseTest
    {
        private static readonly NameValueCollection Settings = (NameValueCollection) ConfigurationManager.GetSection("mailServers");

        private readonly List<EmailAccount> _accounts = new List<EmailAccount>();

        protected static string Server
        {
            get { return Settings["Server"]; }
        }

        protected static string Password
        {
            get { return Settings["Password"]; }
        }

        protected static int Port(string protocol)
        {
            return int.Parse(Settings[protocol + "Port"]);
        }

        /// <summary>A new mailbox address of the test domain.</summary>
        protected static string NewMailbox(string name)
        {
            return Unique(name).Replace(" ", "").ToLowerInvariant() + "@" + Settings["Domain"];
        }

        [TearDown]
        public void DeleteAccounts()
        {
            UnitOfWork.Restart();
            using (ITransaction transaction = UnitOfWork.BeginTransaction())
            {
                foreach (EmailAccount account in _accounts)
                    Data.Delete(Container.Resolve<EmailAccountRepository>().GetByID(account.ID));
                transaction.Commit();
            }
        }

        /// <summary>
        /// A mail-reading account (POP3 or IMAP) on the mailbox, whose incident template
        /// gives a new team and a new account.
        /// </summary>
        protected EmailAccount NewReadingAccount(EmailDownloadProtocol protocol, string mailbox, EmailAutomationMode mode)
        {
            IncidentTemplate template = Container.CreateEntity<IncidentTemplate>();
            template.Name = Unique("Mail template");
            template.Data.Team = NewUnit(BusinessUnitType.Team, "Mail team");
            template.Data.Account = NewUnit(BusinessUnitType.Account, "Mail account");
            template.Data.Service = Container.Resolve<ServiceRepository>().GetDefaultService();
            Save(template);

            EmailAccount account = NewAccount(protocol, mailbox);
            account.AutomationMode = mode;
            account.IncidentTemplate = template;
            account.PopServer = account.ImapServer = Server;
            account.PopPort = Port("Pop3");
            account.ImapPort = Port("Imap");
            account.PopUsername = account.ImapUsername = mailbox;
            account.PopPassword = account.ImapPassword = Password;
            return Save(account);
        }

        /// <summary>An account that sends through the SMTP server from the given address.</summary>
        protected EmailAccount NewSendingAccount(string sender, int smtpPort)
        {
            EmailAccount account = NewAccount(EmailDownloadProtocol.None, sender);
            account.EnableSMTP = true;
            account.SmtpServer = Server;
            account.SmtpPort = smtpPort;
            account.SenderEmailAddress = sender;
            return Save(account);
        }

        private EmailAccount NewAccount(EmailDownloadProtocol protocol, string mailbox)
        {
            EmailAccount account = Container.CreateEntity<EmailAccount>();
            account.Name = Unique("Mailbox");
            account.UseEmailDownloadProtocol = (long) protocol;
            foreach (ContactTemplate contactTemplate in Container.Resolve<ContactTemplateRepository>().GetAllNotDeletedTemplates())
            {
                account.ContactTemplate = contactTemplate;
                break;
            }
            _accounts.Add(account);
            return account;
        }

        private static DateTime _lastFolderCreated;

        /// <summary>
        /// Puts a raw message into a folder of the mailbox (IMAP APPEND), creating the folder. Folders
        /// are created in different seconds, so their UIDVALIDITY (a time) differs: the help desk
        /// keys an IMAP mail it has read by UIDVALIDITY and UID alone.
        /// </summary>
        protected static void Put(string mailbox, string folder, string message, DateTimeOffset? received = null)
        {
            while (DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond == _lastFolderCreated.Ticks / TimeSpan.TicksPerSecond)
                Thread.Sleep(100);
            _lastFolderCreated = DateTime.UtcNow;
            using (ImapClient client = Connect(mailbox))
            {
                IMailFolder target = client.Inbox;
                if (folder != "INBOX")
                {
                    IMailFolder root = client.GetFolder(client.PersonalNamespaces[0]);
                    target = root.Create(folder, true);
                }
                target.Append(MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(message.Replace("\n", "\r\n")))),
                              MessageFlags.None, received ?? DateTimeOffset.Now);
            }
        }

        /// <summary>The messages in the mailbox's INBOX.</summary>
        protected static int Count(string mailbox)
        {
            using (ImapClient client = Connect(mailbox))
            {
                client.Inbox.Open(FolderAccess.ReadOnly);
                return client.Inbox.Count;
            }
        }

        /// <summary>
        /// Waits up to 30 seconds for a message whose subject contains the text to be delivered to
        /// the mailbox's INBOX.
        /// </summary>
        protected static MimeMessage Receive(string mailbox, string subject)
        {
            DateTime until = DateTime.Now.AddSeconds(30);
            while (true)
            {
                using (ImapClient client = Connect(mailbox))
                {
                    client.Inbox.Open(FolderAccess.ReadOnly);
                    foreach (UniqueId uid in client.Inbox.Search(SearchQuery.SubjectContains(subject)))
                        return client.Inbox.GetMessage(uid);
                }
                if (DateTime.Now > until)
                    throw new AssertionException("No mail with subject [" + subject + "] reached " + mailbox);
                Thread.Sleep(300);
            }
        }

        private static ImapClient Connect(string mailbox)
        {
            ImapClient client = new ImapClient();
            client.Connect(Server, Port("Imap"), MailKit.Security.SecureSocketOptions.None);
            client.Authenticate(mailbox, Password);
            return client;
        }
    }
}
