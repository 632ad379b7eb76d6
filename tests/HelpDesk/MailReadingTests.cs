/*
 * Tests for reading mail: messages are placed in test mailboxes with Put, and
 * EmailAutomationService.CheckMailAndOpenIncidents then reads every reading account. The effects
 * are checked in incidents, stored Email rows and the mailbox counts. Raw messages come from two
 * templates filled by Mail with sender, subject, a unique Message-ID and body. The service's
 * result tells whether incidents were opened: it is true in smart modes and false when mail only
 * goes to the waiting list. Account settings (protocol, IMAP folders, deletion age, automation
 * mode) are saved before mail is put and read.
 */
using System;
using System.IO;
using System.Linq;
using NHibernate.Criterion;
using NUnit.Framework;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.HelpDesk.Emails;
using Renridor.ServiceDesk.Infrastructure.DataAccess;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    /// <summary>
    /// Mail reading: EmailAutomationService reads the enabled accounts' mailboxes over POP3 and IMAP
    /// and opens or updates incidents.
    /// </summary>
    [TestFixture]
    public class MailReadingTests : MailTest
    {
        /// <summary>
        /// A multipart/mixed mail with a nested multipart/related HTML body. The body has an
        /// onclick attribute and an image referenced by cid:shot1, and a separate log.txt
        /// attachment follows. {0} is the sender, {1} the subject, {2} the Message-ID local part.
        /// It has no body placeholder.
        /// </summary>
        private const string Related = @"From: {0}
To: desk@helpdesk.test
Subject: {1}
Message-ID: <{2}@example.org>
Date: Mon, 14 Dec 2020 10:00:00 +0000
MIME-Version: 1.0
Content-Type: multipart/mixed; boundary=""out""

--out
Content-Type: multipart/related; boundary=""in""

--in
Content-Type: text/html; charset=utf-8

<html><body><p onclick=""expand()"">The printer jams.</p><img src=""cid:shot1""></body></html>
--in
Content-Type: image/png
Content-ID: <shot1>
Content-Disposition: inline; filename=""shot.png""
Content-Transfer-Encoding: base64

iVBORw0KGgo=
--in--
--out
Content-Type: text/plain; name=""log.txt""
Content-Disposition: attachment; filename=""log.txt""

paper jam at tray 2
--out--
";

        /// <summary>
        /// A single text/plain mail. {3} is its body; the other placeholders match Related.
        /// </summary>
        private const string Plain = @"From: {0}
To: desk@helpdesk.test
Subject: {1}
Message-ID: <{2}@example.org>
Date: Mon, 14 Dec 2020 10:00:00 +0000
Content-Type: text/plain; charset=utf-8

{3}
";

        /// <summary>
        /// Each call gets its own Message-ID. Spaces are stripped from the unique value because the
        /// ID sits as one token inside angle brackets. Related has no {3}, so the body argument is
        /// then unused.
        /// </summary>
        private static string Mail(string template, string from, string subject, string body = "")
        {
            return string.Format(template, from, subject, Unique("id").Replace(" ", ""), body);
        }

        private bool CheckMail()
        {
            // Returns the service's flag. The tests expect true when incidents were opened and
            // false in forwarding mode.
            return Container.Resolve<EmailAutomationService>().CheckMailAndOpenIncidents();
        }

        private Incident IncidentTitled(string title)
        {
            // The restart lets the query see what the service committed. SingleOrDefault returns
            // null when no incident has that title and throws if two share it.
            UnitOfWork.Restart();
            return Data.Find(CriteriaQuery.For<Incident>().AddAnd(Restrictions.Eq("Data.Title", title))).Cast<Incident>().SingleOrDefault();
        }

        private Email[] EmailsWithSubject(string subject)
        {
            // No restart here; callers that need fresh data restart first or call IncidentTitled
            // before.
            return Data.Find(CriteriaQuery.For<Email>().AddAnd(Restrictions.Eq("Subject", subject))).Cast<Email>().ToArray();
        }

        [Test]
        public void Pop3MailOpensAnIncidentWithAttachmentAndInlineImageAndIsDeleted()
        {
            string mailbox = NewMailbox("pop");
            EmailAccount account = NewReadingAccount(EmailDownloadProtocol.POP3, mailbox, EmailAutomationMode.AutomationSmartMode);
            // DeleteEmails with DeleteEmailsAfter 0 removes each mail once read, so the mailbox
            // count ends at 0.
            account.DeleteEmails = true;
            account.DeleteEmailsAfter = 0;
            Save(account);
            // The sender is a contact of the template's account, so the incident gets that contact
            // and the template's team.
            ContactUser contact = NewContact(account.IncidentTemplate.Data.Account);
            string subject = Unique("Printer jams");
            Put(mailbox, "INBOX", Mail(Related, contact.Data.Email, subject));

            Assert.IsTrue(CheckMail());

            Incident incident = IncidentTitled(subject);
            Assert.AreEqual(contact.ID, incident.Data.Contact.ID);
            Assert.AreEqual(account.IncidentTemplate.Data.Team.ID, incident.Data.Team.ID);
            Assert.AreEqual(IncidentInternalOrigin.EmailAutomation, incident.Data.InternalOrigin);
            // Only log.txt becomes an incident attachment; the inline image does not.
            Assert.AreEqual("log.txt", incident.Data.Attachments.Single().Name);
            StringAssert.Contains("The printer jams.", incident.Data.Description);
            // The paragraph text is kept, but the onclick handler text is removed from the
            // description.
            StringAssert.DoesNotContain("expand()", incident.Data.Description);
            // The inline image appears as a quoted attribute value that starts with the
            // embedded-attachment URL schema. Stripping the schema leaves the file name under the
            // instance's email resource folder. That file must hold the bytes given below.
            string image = incident.Data.Description.Split('"').Single(s => s.StartsWith(EmailConversionHelper.EmbeddedAttachmentUrlSchema))
                                   .Substring(EmailConversionHelper.EmbeddedAttachmentUrlSchema.Length);
            string folder = Path.Combine(Container.Resolve<IGatherInstanceInfo>().DataFolder, EmailConversionHelper.EmailResourceDirectoryName);
            Assert.AreEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, File.ReadAllBytes(Path.Combine(folder, image)));
            Assert.AreEqual(0, Count(mailbox));
        }

        [Test]
        public void ImapMailInAChosenFolderOpensAnIncident()
        {
            string mailbox = NewMailbox("imap");
            EmailAccount account = NewReadingAccount(EmailDownloadProtocol.IMAP, mailbox, EmailAutomationMode.AutomationSmartMode);
            // The folder list is split at ";" and the mail is put in "Support" while the list says
            // " support". Finding it shows the names are trimmed and matched without regard to
            // case.
            account.ImapFolders = "Other; support";
            Save(account);
            ContactUser contact = NewContact(account.IncidentTemplate.Data.Account);
            string subject = Unique("Screen flickers");
            Put(mailbox, "Support", Mail(Plain, contact.Data.Email, subject, "Since this morning."));

            Assert.IsTrue(CheckMail());

            Incident incident = IncidentTitled(subject);
            Assert.AreEqual(contact.ID, incident.Data.Contact.ID);
            StringAssert.Contains("Since this morning.", incident.Data.Description);
            Email email = EmailsWithSubject(subject).Single();
            Assert.AreEqual(incident.ID, email.IncidentID);
            Assert.AreEqual(account.ID, email.EmailAccountID);
            // The stored MessageID is not the header's Message-ID but digits, a space and "1".
            StringAssert.IsMatch("^[0-9]+ 1$", email.MessageID);
        }

        [Test]
        public void MailFromAContactWithoutAccountsOpensAnIncidentWhenTheTemplateNamesNoAccount()
        {
            string mailbox = NewMailbox("noaccount");
            EmailAccount account = NewReadingAccount(EmailDownloadProtocol.POP3, mailbox, EmailAutomationMode.AutomationSmartMode);
            // The template names no account, and the contact below belongs to no business unit.
            // The incident still opens, with the contact matched by the sender address.
            account.IncidentTemplate.Data.Account = null;
            Save(account.IncidentTemplate);
            ContactUser contact = Container.CreateEntity<ContactUser>();
            contact.Username = Unique("contact").Replace(" ", "");
            contact.Data.Email = contact.Username + "@example.org";
            Save(contact);
            string subject = Unique("Keyboard");
            Put(mailbox, "INBOX", Mail(Plain, contact.Data.Email, subject));

            CheckMail();

            Assert.AreEqual(contact.ID, IncidentTitled(subject).Data.Contact.ID);
        }

        [Test]
        public void IdInTheSubjectUpdatesThatIncidentUnlessItIsClosed()
        {
            string mailbox = NewMailbox("pop");
            EmailAccount account = NewReadingAccount(EmailDownloadProtocol.POP3, mailbox, EmailAutomationMode.AutomationSmartMode);
            ContactUser contact = NewContact(account.IncidentTemplate.Data.Account);
            string subject = Unique("Disk full");
            // The first check opens the incident that the second mail will refer to.
            Put(mailbox, "INBOX", Mail(Plain, contact.Data.Email, subject, "First mail."));
            CheckMail();
            Incident incident = IncidentTitled(subject);
            Incident closed = Save(NewIncident(Unique("Closed")));
            closed.Data.Status = Status.Closed;
            Save(closed);

            // A subject carrying "[ID: n]" of an open incident appends the mail to it: the
            // description gains "Second mail." and the status stays New. No incident is opened
            // with the prefixed title.
            Put(mailbox, "INBOX", Mail(Plain, contact.Data.Email, "[ID: " + incident.ID + "] " + subject, "Second mail."));
            // The ID here points at a closed incident. Instead of reopening it, a new incident is
            // opened whose title is the whole subject. The closed one keeps Status.Closed.
            string reopen = "Re: " + closed.Data.Title + " [ID: " + closed.ID + "]";
            Put(mailbox, "INBOX", Mail(Plain, contact.Data.Email, reopen, "Third mail."));
            Assert.IsTrue(CheckMail());

            incident = IncidentTitled(subject);
            StringAssert.Contains("Second mail.", incident.Data.Description);
            Assert.AreEqual(Status.New, incident.Data.Status);
            Assert.IsNull(IncidentTitled("[ID: " + incident.ID + "] " + subject));
            StringAssert.Contains("Third mail.", IncidentTitled(reopen).Data.Description);
            Assert.AreEqual(Status.Closed, Container.Resolve<IncidentRepository>().GetByID(closed.ID).Data.Status);
        }

        [Test]
        public void MailsAlreadyReadAreSkippedOverPop3AndImap()
        {
            string pop = NewMailbox("pop"), imap = NewMailbox("imap");
            NewReadingAccount(EmailDownloadProtocol.POP3, pop, EmailAutomationMode.ForwardEmailsToWaitingList);
            NewReadingAccount(EmailDownloadProtocol.IMAP, imap, EmailAutomationMode.ForwardEmailsToWaitingList);
            string subject = Unique("Stored once");
            Put(pop, "INBOX", Mail(Plain, "someone@example.org", subject));
            Put(imap, "INBOX", Mail(Plain, "someone@example.org", subject));

            // Two checks in a row. Each account stores the mail once, so two Email rows exist, not
            // four.
            CheckMail();
            CheckMail();

            UnitOfWork.Restart();
            Assert.AreEqual(2, EmailsWithSubject(subject).Length);
            // Neither account deletes mail, so the POP3 mailbox still holds its message after both
            // reads.
            Assert.AreEqual(1, Count(pop));
        }

        [Test]
        public void Pop3DeletesMailsDeliveredMoreThanTheAccountsDaysAgo()
        {
            string mailbox = NewMailbox("pop");
            EmailAccount account = NewReadingAccount(EmailDownloadProtocol.POP3, mailbox, EmailAutomationMode.ForwardEmailsToWaitingList);
            account.DeleteEmails = true;
            // Mail older than 3 days is deleted. The first mail keeps the template's fixed past
            // Date header. The second has it replaced with the current time in RFC 1123 form, so
            // only that one remains.
            account.DeleteEmailsAfter = 3;
            Save(account);
            string subject = Unique("Recent");
            Put(mailbox, "INBOX", Mail(Plain, "someone@example.org", Unique("Old")));
            Put(mailbox, "INBOX", Mail(Plain, "someone@example.org", subject).Replace("Mon, 14 Dec 2020 10:00:00 +0000", System.DateTime.UtcNow.ToString("r")));

            CheckMail();

            Assert.AreEqual(1, Count(mailbox));
            Assert.AreEqual(1, EmailsWithSubject(subject).Length);
        }

        [Test]
        public void ImapDeletesEachMailReadOrThoseReceivedMoreThanTheAccountsDaysAgo()
        {
            string atOnce = NewMailbox("imap"), later = NewMailbox("imap");
            EmailAccount deleteAtOnce = NewReadingAccount(EmailDownloadProtocol.IMAP, atOnce, EmailAutomationMode.ForwardEmailsToWaitingList);
            deleteAtOnce.DeleteEmails = true;
            deleteAtOnce.DeleteEmailsAfter = 0;
            Save(deleteAtOnce);
            EmailAccount deleteLater = NewReadingAccount(EmailDownloadProtocol.IMAP, later, EmailAutomationMode.ForwardEmailsToWaitingList);
            deleteLater.DeleteEmails = true;
            deleteLater.DeleteEmailsAfter = 3;
            Save(deleteLater);
            Put(atOnce, "INBOX", Mail(Plain, "someone@example.org", Unique("Read")));
            // Both mails in the later mailbox carry the same past Date header from the template.
            // The one kept is the one put without a date, while the one put five days back (5 > 3)
            // is deleted. This shows IMAP judges age by the date given to Put, not by the header.
            Put(later, "INBOX", Mail(Plain, "someone@example.org", Unique("Old")), DateTimeOffset.Now.AddDays(-5));
            Put(later, "INBOX", Mail(Plain, "someone@example.org", Unique("Recent")));

            CheckMail();

            // DeleteEmailsAfter 0 empties the first mailbox right after reading.
            Assert.AreEqual(0, Count(atOnce));
            Assert.AreEqual(1, Count(later));
        }

        [Test]
        public void ImapAndSmtpUserNamesAreUniqueAmongTheirOwnKind()
        {
            string mailbox = NewMailbox("imap");
            EmailAccount first = NewSendingAccount(mailbox, Port("Smtp"));
            first.UseEmailDownloadProtocol = (long) EmailDownloadProtocol.IMAP;
            first.ImapServer = Server;
            first.ImapPort = Port("Imap");
            // Both accounts use the same name for IMAP and SMTP. The second is only validated,
            // never saved.
            first.ImapUsername = first.SmtpUsername = mailbox;
            Save(first);
            EmailAccount second = NewSendingAccount(NewMailbox("desk"), Port("Smtp"));
            second.UseEmailDownloadProtocol = (long) EmailDownloadProtocol.IMAP;
            second.ImapServer = Server;
            second.ImapPort = Port("Imap");
            second.ImapUsername = second.SmtpUsername = mailbox;

            string[] errors = second.ValidateForCheckin().Errors.Select(e => e.ToString()).ToArray();

            // Errors are compared as strings. Only the IMAP and SMTP uniqueness errors appear,
            // since no POP3 username is shared.
            CollectionAssert.Contains(errors, EmailValidationLabels.EmailAccountMustHaveUniqueImapUsername.ToString());
            CollectionAssert.Contains(errors, EmailValidationLabels.EmailAccountMustHaveUniqueSmtpUsername.ToString());
            CollectionAssert.DoesNotContain(errors, EmailValidationLabels.EmailAccountMustHaveUniquePop3Username.ToString());
        }

        [Test]
        public void UnknownSenderGetsAContactOnlyWhenTheAccountRegistersUsers()
        {
            string smart = NewMailbox("pop"), registering = NewMailbox("pop");
            // Both accounts are in smart mode, but only the second registers users. Each gets mail
            // from an address unknown to the desk.
            NewReadingAccount(EmailDownloadProtocol.POP3, smart, EmailAutomationMode.AutomationSmartMode);
            EmailAccount account = NewReadingAccount(EmailDownloadProtocol.POP3, registering, EmailAutomationMode.AutomationSmartModeWithUserRegistration);
            string stranger = NewMailbox("stranger"), newcomer = NewMailbox("newcomer");
            string subject = Unique("From a stranger");
            Put(smart, "INBOX", Mail(Plain, stranger, subject));
            Put(registering, "INBOX", Mail(Plain, newcomer, subject + " too"));

            Assert.IsTrue(CheckMail());

            // Without registration the incident opens with no contact, and none is created for the
            // sender.
            Assert.IsNull(IncidentTitled(subject).Data.Contact);
            Assert.IsNull(Container.Resolve<ContactRepository>().GetByEmail(stranger, false));
            Incident incident = IncidentTitled(subject + " too");
            ContactUser contact = Container.Resolve<ContactRepository>().GetByEmail(newcomer, false);
            // With registration a contact is created whose username is the sender address. The
            // incident is linked to it, and its only business unit is the template's account.
            Assert.AreEqual(newcomer, contact.Username);
            Assert.AreEqual(contact.ID, incident.Data.Contact.ID);
            Assert.AreEqual(account.IncidentTemplate.Data.Account.ID, contact.Data.BusinessUnits.Single().ID);
        }

        [Test]
        public void ForwardingModeOnlyStoresTheMail()
        {
            string mailbox = NewMailbox("imap");
            EmailAccount account = NewReadingAccount(EmailDownloadProtocol.IMAP, mailbox, EmailAutomationMode.ForwardEmailsToWaitingList);
            ContactUser contact = NewContact(account.IncidentTemplate.Data.Account);
            string subject = Unique("Waiting list");
            Put(mailbox, "INBOX", Mail(Plain, contact.Data.Email, subject));

            // Forwarding mode opens nothing, so the service returns false.
            Assert.IsFalse(CheckMail());

            Assert.IsNull(IncidentTitled(subject));
            Email email = EmailsWithSubject(subject).Single();
            // The mail is stored with IncidentID 0, meaning it is linked to no incident, and keeps
            // the sender address.
            Assert.AreEqual(0, email.IncidentID);
            Assert.AreEqual(contact.Data.Email, email.FromEmail);
        }

        [Test]
        public void ForwardedMailIsQuotedOnceAfterThePlainBody()
        {
            // The template's text/plain header and body are replaced with a multipart/mixed part:
            // the text "Look below." followed by a message/rfc822 part holding a second plain
            // mail.
            string raw = Mail(Plain, "a@example.org", "Fwd", "Look below.").Replace("Content-Type: text/plain; charset=utf-8\n\nLook below.",
                "Content-Type: multipart/mixed; boundary=\"b\"\n\n--b\nContent-Type: text/plain\n\nLook below.\n--b\nContent-Type: message/rfc822\n\n"
                + Mail(Plain, "b@example.org", "Original", "Original problem.") + "--b--");
            // The raw text is split on line feeds for MimeReader, then converted to the mail type
            // the helper takes.
            string description = EmailConversionHelper.ExtractDescriptionFromEmailBody(
                new Net.Mime.MimeReader(raw.Split('\n')).CreateMimeEntity().ToMailMessageEx());

            // Splitting on the phrase gives one piece more than its occurrences, so the phrase
            // appears exactly once. The regex runs on the description with line feeds turned into
            // spaces, because "." does not match a line feed. The forwarded text must follow
            // inside a styled div.
            Assert.AreEqual(1, description.Split(new[] { "Look below." }, System.StringSplitOptions.None).Length - 1);
            StringAssert.IsMatch("Look below.*<div style=.*Original problem.", description.Replace("\n", " "));
            // Encoding the plain text must not switch Mono to the web configuration, which hides the caller's sections.
            Assert.IsNotNull(System.Configuration.ConfigurationManager.GetSection("postgresServer"));
        }
    }
}
