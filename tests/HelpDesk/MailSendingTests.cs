/*
 * Tests for outgoing mail. Sending accounts point at the test SMTP server, and
 * EmailNotificationService reacts to saved incidents, created users, password reset requests and
 * new instances. Receive reads each result back as a MimeMessage from the recipient's mailbox.
 * Templates with $...$ placeholders are saved first, then wired to teams through an
 * EmailNotification or to the OptionsService defaults. When the account points at a port where
 * nothing listens, the send fails and leaves a ScheduledTask. TasksMentioning finds such tasks,
 * and SchedulerService.Execute replays them once the port is fixed.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MimeKit;
using NHibernate.Criterion;
using NUnit.Framework;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.HelpDesk.Configuration;
using Renridor.ServiceDesk.HelpDesk.Emails;
using Renridor.ServiceDesk.HelpDesk.Scheduler;
using Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    /// <summary>
    /// Mails sent by EmailNotificationService through the SMTP server, read back from the
    /// recipients' mailboxes; failed sends queued and replayed by the scheduler.
    /// </summary>
    [TestFixture]
    public class MailSendingTests : MailTest
    {
        /// <summary>
        /// The template is saved with a unique name. Placeholders in the subject and body are
        /// filled only when a mail is sent.
        /// </summary>
        private EmailTemplate NewTemplate(string subject, string body)
        {
            EmailTemplate template = Container.CreateEntity<EmailTemplate>();
            template.Name = Unique("Mail template");
            template.Subject = subject;
            template.Body = body;
            return Save(template);
        }

        /// <summary>A team that sends through the account, notifying those the rules name.</summary>
        private BusinessUnit NotifyingTeam(EmailAccount sender, EmailTemplate created, EmailTemplate updated, string recipientsJson,
                                           params UserToNotify[] onCreation)
        {
            // The recipients JSON may be null; it is stored as given. The notification is saved
            // before the team references it.
            EmailNotification notification = Container.CreateEntity<EmailNotification>();
            notification.Name = Unique("Notification");
            notification.IncidentCreatedEmailTemplate = created;
            notification.IncidentUpdatedEmailTemplate = updated;
            notification.NotificationRecipients2 = recipientsJson;
            // Each listed user kind becomes a recipient under the IncidentCreated rule, so these
            // kinds are notified on creation only.
            foreach (UserToNotify userToNotify in onCreation)
            {
                NotificationRecipient recipient = Container.CreateEntity<NotificationRecipient>();
                recipient.NotificationRule = Container.Resolve<NotificationRuleRepository>().IncidentCreated;
                recipient.UserToNotify = userToNotify;
                recipient.EmailNotification = notification;
                notification.AddNotificationRecipient(recipient);
            }
            Save(notification);
            BusinessUnit team = NewUnit(BusinessUnitType.Team, "Mail team");
            team.Data.EmailAccount = sender;
            team.Data.EmailNotification = notification;
            return Save(team);
        }

        /// <summary>
        /// The mailbox serves as both username and email. The receive flag decides whether
        /// notifications reach the user. InternalSendNotification selects which user mail, if any,
        /// the save sends; the tests expect it to be null again after the save.
        /// </summary>
        private T MailUser<T>(string mailbox, bool receiveEmails, SendUserNotificationType? notification = null) where T : User
        {
            T user = Container.CreateEntity<T>();
            user.Username = mailbox;
            user.Data.Email = mailbox;
            user.Data.FirstName = "Ann";
            user.Data.ReceiveEmails = receiveEmails;
            user.Password = new Password(9);
            user.InternalSendNotification = notification;
            return Save(user);
        }

        private Incident NewIncident(BusinessUnit team, ContactUser contact, string title)
        {
            // A fresh account holding the contact is saved because the incident references it. The
            // incident itself is returned unsaved, so callers can add attachments before Save
            // triggers the mail.
            BusinessUnit account = NewUnit(BusinessUnitType.Account, "Account");
            account.Data.AddMember(contact);
            Incident incident = Container.CreateEntity<Incident>();
            incident.Data.Title = title;
            incident.Data.Contact = contact;
            incident.Data.Account = Save(account);
            incident.Data.Team = team;
            incident.Data.Service = Container.Resolve<ServiceRepository>().GetDefaultService();
            return incident;
        }

        private Attachment NewAttachment(string name, string text)
        {
            Attachment attachment = Container.CreateEntity<Attachment>();
            attachment.Name = name;
            attachment.Data = System.Text.Encoding.UTF8.GetBytes(text);
            // Length is the UTF-8 byte count. For "toner 5%" that is 8 bytes.
            attachment.Length = attachment.Data.Length;
            return Save(attachment);
        }

        private static string AttachmentText(MimeMessage message, string name)
        {
            // Single throws unless exactly one attachment has that file name. DecodeTo undoes the
            // transfer encoding before the bytes are read as UTF-8.
            MimePart part = message.Attachments.OfType<MimePart>().Single(p => p.FileName == name);
            using (System.IO.MemoryStream content = new System.IO.MemoryStream())
            {
                part.Content.DecodeTo(content);
                return System.Text.Encoding.UTF8.GetString(content.ToArray());
            }
        }

        /// <summary>A port of the mail server's address on which nothing listens.</summary>
        private static int ClosedPort()
        {
            // Port 0 makes the system pick a free port on that address. Stopping the listener
            // releases it, so connecting there fails.
            TcpListener listener = new TcpListener(IPAddress.Parse(Server), 0);
            listener.Start();
            int port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private ScheduledTask[] TasksMentioning(string text)
        {
            UnitOfWork.Restart();
            // The restart reads tasks committed by the service. The LIKE on Data matches any task
            // whose stored data contains the text, such as a unique title or mailbox.
            return Data.Find(CriteriaQuery.For<ScheduledTask>().AddAnd(Restrictions.Like("Data", "%" + text + "%"))).Cast<ScheduledTask>().ToArray();
        }

        private static void UserNotifications(OptionsService options, bool on)
        {
            // Read before set, as a settings page does: these setters need the option's stored row.
            bool shown = options.EnableRegisterContactNotification & options.EnableNewUserRegisteredEmailNotification;
            options.EnableRegisterContactNotification = options.EnableNewUserRegisteredEmailNotification = on;
        }

        private OptionsService DefaultAccountAndTemplates(EmailAccount account, EmailTemplate template)
        {
            // One template serves user creation, user update and password reset, and the account
            // becomes the default sender. The options are returned so a test can change a template
            // or switch notifications.
            OptionsService options = Container.Resolve<OptionsService>();
            options.DefaultEmailAccount = account.ID;
            options.CreateUserEmailTemplate = options.UpdateUserEmailTemplate = options.ResetPasswordEmailTemplate = template.ID;
            return options;
        }

        [Test]
        public void IncidentNotificationRendersTheTemplateForTheRuleRecipientsWithTheAttachments()
        {
            // The subject renders title and status; the body renders five fields separated by "|".
            // The template's To adds a fixed recipient to every mail built from it.
            EmailTemplate created = NewTemplate("$Title$ is $Status$", "$Description$|$Priority$|$Team$|$Contact$|$HelpDeskUrl$");
            created.To = NewMailbox("watcher");
            Save(created);
            EmailTemplate twin = Container.CreateEntity<EmailTemplate>();
            twin.Name = created.Name;
            // A second template with the same name fails validation with PropertyAlreadyExist for
            // "Email Notification name".
            CollectionAssert.Contains(Errors(twin), string.Format(CommonValidationLabels.PropertyAlreadyExist.ToString(), "Email Notification name"));
            BusinessUnit team = NotifyingTeam(NewSendingAccount(NewMailbox("desk"), Port("Smtp")), created, created, null,
                                              UserToNotify.Contact, UserToNotify.AllBusinessUnitMembers);
            RegularUser member = MailUser<RegularUser>(NewMailbox("member"), true);
            team.Data.AddMember(member);
            ContactUser contact = MailUser<ContactUser>(NewMailbox("contact"), true);
            // Team and contact are reloaded in the new session, so the incident refers to
            // instances from that session.
            UnitOfWork.Restart();
            team = Container.Resolve<BusinessUnitRepository>().GetByID(team.ID);
            contact = Container.Resolve<ContactRepository>().GetByID(contact.ID);
            string title = Unique("Toner low");
            Incident incident = NewIncident(team, contact, title);
            // The text body must show "Only 5% left": the paragraph tags are dropped and the
            // non-breaking space becomes a plain space.
            incident.Data.Description = "<p>Only&nbsp;5% left</p>";
            incident.Data.Attachments.Add(NewAttachment("level.txt", "toner 5%"));

            Save(incident);

            // The sender appends " [ID: n]" to the rendered subject. With status New, "$Title$ is
            // $Status$" becomes "<title> is New [ID: n]".
            string subject = title + " is New [ID: " + incident.ID + "]";
            MimeMessage mail = Receive(contact.Data.Email, title);
            Assert.AreEqual(subject, mail.Subject);
            // The contact's mail lists both the template's fixed To address and the contact.
            // $Priority$ renders "Planning" for this new incident.
            CollectionAssert.AreEquivalent(new[] { created.To, contact.Data.Email }, mail.To.Mailboxes.Select(m => m.Address));
            StringAssert.Contains("Only 5% left|Planning|" + team.Name + "|" + contact.Name + "|http://127.0.0.1/desk/", mail.TextBody);
            Assert.AreEqual("toner 5%", AttachmentText(mail, "level.txt"));
            // The team member and the template's To address receive the same subject as separate
            // deliveries.
            Assert.AreEqual(subject, Receive(member.Data.Email, title).Subject);
            Assert.AreEqual(subject, Receive(created.To, title).Subject);
        }

        [Test]
        public void UserNotificationOnCreationAndOnRegistration()
        {
            EmailAccount account = NewSendingAccount(NewMailbox("desk"), Port("Smtp"));
            OptionsService options = DefaultAccountAndTemplates(account, NewTemplate("Welcome $UserName$", "Password: $Password$ at $HelpDeskTitle$"));
            // Registration mail uses the update template, so replacing it here gives registered
            // users a different subject and body than created ones.
            options.UpdateUserEmailTemplate = NewTemplate("Registered $UserName$", "$FirstName$, you are registered.").ID;
            UserNotifications(options, true);

            ContactUser created = MailUser<ContactUser>(NewMailbox("created"), true, SendUserNotificationType.Created);
            ContactUser registered = MailUser<ContactUser>(NewMailbox("registered"), true, SendUserNotificationType.Registered);

            // The creation mail carries the generated password text and the help desk title. After
            // the save the user's pending notification flag is null again.
            Assert.AreEqual("Password: " + created.Password.PasswordText + " at " + options.HelpDeskTitle,
                            Receive(created.Data.Email, "Welcome " + created.Username).TextBody.Trim());
            Assert.AreEqual("Ann, you are registered.", Receive(registered.Data.Email, "Registered " + registered.Username).TextBody.Trim());
            Assert.IsNull(created.InternalSendNotification);
        }

        [Test]
        public void PasswordResetMailCarriesTheResetUrl()
        {
            DefaultAccountAndTemplates(NewSendingAccount(NewMailbox("desk"), Port("Smtp")), NewTemplate("Reset for $UserName$", "Open $ResetPasswordUrl$"));
            RegularUser user = MailUser<RegularUser>(NewMailbox("forgetful"), true);
            EmailNotificationService service = Container.Resolve<EmailNotificationService>();

            // Only an address known as a user gets a reset: the unknown mailbox returns false.
            Assert.IsTrue(service.RequestUserPasswordReset(user.Data.Email));
            Assert.IsFalse(service.RequestUserPasswordReset(NewMailbox("nobody")));

            UnitOfWork.Restart();
            // The reset GUID is read in a new session and must not be empty. The mail body
            // contains the reset URL that CallerUrlProvider builds from that GUID.
            string guid = Container.Resolve<UserRepository>().GetBaseUserByID(user.ID).ResetPasswordGUID.ToString();
            Assert.AreNotEqual(System.Guid.Empty.ToString(), guid);
            StringAssert.Contains("Open " + new CallerUrlProvider().GetResetPasswordUrl(guid), Receive(user.Data.Email, "Reset for").TextBody);
        }

        [Test]
        public void WelcomeMailNamesTheNewHelpDesk()
        {
            // Only the default account is set; the welcome mail needs no template here.
            Container.Resolve<OptionsService>().DefaultEmailAccount = NewSendingAccount(NewMailbox("desk"), Port("Smtp")).ID;
            string owner = NewMailbox("owner");

            Container.Resolve<EmailNotificationService>().SendFreeShadowCreatedNotification("http://desk.example.org/", "Owner", owner);

            // The mail goes to the owner address given, and its body contains the URL passed in.
            StringAssert.Contains("http://desk.example.org/", Receive(owner, "instance has been created").TextBody);
        }

        [Test]
        public void FailedSendIsQueuedAndSentByTheSchedulerReplay()
        {
            // The account points at a closed port, so the send on save fails. Exactly one task
            // then mentions the unique title.
            EmailAccount sender = NewSendingAccount(NewMailbox("desk"), ClosedPort());
            EmailTemplate created = NewTemplate("Queued $Title$", "$Title$");
            created.Cc = NewMailbox("copy");
            created.Bcc = NewMailbox("blind");
            Save(created);
            ContactUser contact = MailUser<ContactUser>(NewMailbox("contact"), true);
            string title = Unique("Retry");
            Incident incident = NewIncident(NotifyingTeam(sender, created, created, null, UserToNotify.Contact), contact, title);
            incident.Data.Attachments.Add(NewAttachment("trace.txt", "retry me"));
            Save(incident);
            Assert.AreEqual(1, TasksMentioning(title).Length);

            // With the port fixed, Execute runs with only its first flag set. The replay must
            // deliver the subject, the attachment, and the Cc and Bcc copies, and then remove the
            // task.
            sender.SmtpPort = Port("Smtp");
            Save(sender);
            Container.Resolve<SchedulerService>().Execute(true, false, false, false, false);

            MimeMessage mail = Receive(contact.Data.Email, title);
            Assert.AreEqual("Queued " + title + " [ID: " + incident.ID + "]", mail.Subject);
            Assert.AreEqual("retry me", AttachmentText(mail, "trace.txt"));
            Assert.AreEqual(mail.Subject, Receive(created.Cc, title).Subject);
            Assert.AreEqual(mail.Subject, Receive(created.Bcc, title).Subject);
            Assert.AreEqual(0, TasksMentioning(title).Length);
        }

        [Test]
        public void QueuedHtmlMailIsSentAsHtml()
        {
            string desk = NewMailbox("desk"), reader = NewMailbox("reader");
            EmailAccount sender = NewSendingAccount(desk, Port("Smtp"));
            string title = Unique("Html");
            System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage(desk, reader) { Subject = title, Body = "<p>" + title + "</p>", IsBodyHtml = true };
            SchedulerService scheduler = Container.Resolve<SchedulerService>();
            // A System.Net.Mail message is queued directly with no attachment IDs, then replayed.
            // The received HTML body equals the original, so IsBodyHtml survives the queue.
            scheduler.ScheduleSendEmail(mail, sender, new long[0]);
            scheduler.Execute(true, false, false, false, false);

            Assert.AreEqual(mail.Body, Receive(reader, title).HtmlBody.Trim());
        }

        [Test]
        public void UserNotificationsOffOrForUpdatesAreNotSent()
        {
            // A closed port, so any attempted send would leave a task naming the recipient's
            // mailbox.
            EmailAccount account = NewSendingAccount(NewMailbox("desk"), ClosedPort());
            OptionsService options = DefaultAccountAndTemplates(account, NewTemplate("Hello $UserName$", "-"));
            // With user notifications off, the Created and Registered users below are saved
            // without a mail.
            UserNotifications(options, false);
            string[] mailboxes = { NewMailbox("off"), NewMailbox("off"), NewMailbox("updated") };

            MailUser<ContactUser>(mailboxes[0], true, SendUserNotificationType.Created);
            MailUser<ContactUser>(mailboxes[1], true, SendUserNotificationType.Registered);
            // Notifications are on again, but the Updated type still sends nothing.
            UserNotifications(options, true);
            MailUser<ContactUser>(mailboxes[2], true, SendUserNotificationType.Updated);

            // A send would fail on the closed port and leave a task to retry.
            foreach (string mailbox in mailboxes)
                Assert.AreEqual(0, TasksMentioning(mailbox).Length, mailbox);
        }

        [Test]
        public void TeamRulesAndPriorityEscalationChooseTheRecipients()
        {
            // The JSON turns on high-priority escalation for the contact and the current team
            // members. On creation only all business unit members are notified. The update
            // template renders the new priority.
            BusinessUnit team = NotifyingTeam(NewSendingAccount(NewMailbox("desk"), Port("Smtp")),
                                              NewTemplate("Opened $Title$", "-"), NewTemplate("Escalated $Title$ to $Priority$", "-"),
                                              "{ \"HighPriorityEscalation\": { \"Contact\": true, \"CurrentTeamMembers\": true } }",
                                              UserToNotify.AllBusinessUnitMembers);
            RegularUser member = MailUser<RegularUser>(NewMailbox("member"), true);
            // A member whose receive flag is false. The mailbox count at the end checks that no
            // mail reached it.
            RegularUser silent = MailUser<RegularUser>(NewMailbox("silent"), false);
            team.Data.AddMember(member);
            team.Data.AddMember(silent);
            ContactUser contact = MailUser<ContactUser>(NewMailbox("contact"), true);
            string title = Unique("Server down");
            Incident incident = Save(NewIncident(team, contact, title));
            Assert.AreEqual("Opened " + title + " [ID: " + incident.ID + "]", Receive(member.Data.Email, "Opened").Subject);

            // Raising the priority to High sends the update template: "Escalated <title> to High
            // [ID: n]". The contact gets it, and so does the member.
            incident.Data.Priority = Priority.High;
            Save(incident);

            Assert.AreEqual("Escalated " + title + " to High [ID: " + incident.ID + "]", Receive(contact.Data.Email, "Escalated").Subject);
            Receive(member.Data.Email, "Escalated");
            // The contact's mailbox holds only the escalation, because the contact is not among
            // the creation recipients.
            Assert.AreEqual(1, Count(contact.Data.Email));
            Assert.AreEqual(0, Count(silent.Data.Email));
        }
    }
}
