using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using Renridor.ServiceDesk.HelpDesk.Configuration;
using Renridor.ServiceDesk.HelpDesk.Scheduler;
using Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.Web;

namespace Renridor.ServiceDesk.HelpDesk.Emails
{
    /// <summary>
    /// Keeps no per-message state. Its only fields are two read-only dependencies, so one instance
    /// can build any number of messages, and every other collaborator is resolved from
    /// IoC.Container inside the method that needs it.
    /// </summary>
    [Component]
    public class EmailNotificationService
    {
        /// <summary>
        /// The options service is kept because it supplies template IDs and the title and URL
        /// settings. The URL provider field is filled by its initializer from the container, which
        /// runs before this body, so the container must be able to resolve it whenever an instance
        /// is created.
        /// </summary>
        public EmailNotificationService(OptionsService optionsService, IDateTimeProvider dateTimeProvider)
        {
            _optionsService = optionsService;
        }

        #region FREE Shadow Email Testing Notification

        /// <summary>
        /// Sends the fixed welcome text to one address through the default email account, and does
        /// nothing when there is no default account or its SMTP sending is off. Unlike the other
        /// senders it has no try/catch and schedules no retry, so an invalid address or an SMTP
        /// failure propagates to the caller.
        /// </summary>
        public void SendFreeShadowCreatedNotification(string url, string name, string email)
        {
            EmailAccountRepository emailAccountRepository = IoC.Container.Resolve<EmailAccountRepository>();
            EmailAccount emailAccount = emailAccountRepository.GetDefaultEmailAccount();
            if (emailAccount != null && emailAccount.EnableSMTP)
            {
                MailMessage mailMessage = new MailMessage();

                // string.Format with no arguments returns the label text as it is; any brace pair
                // in that text would be read as a format item and make the call throw.
                mailMessage.Subject = string.Format(new LiteralLabel("New Vendorix Help Desk instance has been created.").ToString());

                StringBuilder body = new StringBuilder();

                // The label text is a composite format string whose only placeholder, {0},
                // receives the instance url at the next step. Any other literal brace added to the
                // text would make string.Format throw there.
                body.Append(new LiteralLabel("We're pleased you have chosen Vendorix Help Desk Hosted Edition.\r\n\r\nYou now have the full access to all the features of Vendorix Help Desk Hosted with:\r\n- 1 concurrent license for a support representative/technician/agent\r\n- unlimited number of end users (your clients/customers)\r\n\r\nYour Help Desk is available here:\r\n{0}\r\n\r\nTemporary user names and passwords are set as shown on the Welcome page. You are strongly recommended to change them as appropriate for your support team.\r\n\r\nShould you need more than 1 license for Vendorix Help Desk Hosted Edition, please visit our web shop to subscribe:\r\nhttp://www.vendorix.example/products/helpdeskhostededition/buynow.aspx \r\n\r\nOur sales and support teams are available for you at http://support.vendorix.example/helpdesk\r\n\r\nWelcome! \r\nVendorix Help Desk Team\r\nhttp://www.vendorix.example\r\n").ToString());

                mailMessage.Body = string.Format(body.ToString(), url);
                mailMessage.BodyEncoding = Encoding.UTF8;
                mailMessage.To.Add(email);
                // Every welcome message also goes as a blind copy to a fixed address, so the
                // addressee does not see that copy.
                mailMessage.Bcc.Add("sales@vendorix.example");
                mailMessage.From = new MailAddress(emailAccount.SenderEmailAddress);

                // EmailSender takes the account's SMTP host, port, SSL and TLS flags, user name
                // and password; every send path in this class passes the same six values in this
                // order.
                EmailSender emailSender = new EmailSender(emailAccount.SmtpServer, emailAccount.SmtpPort,
                                                          emailAccount.SmtpUseSsl, emailAccount.SmtpUseTls,
                                                          emailAccount.SmtpUsername, emailAccount.SmtpPassword);
                emailSender.Send(mailMessage);
            }
        }

        #endregion

        /// <summary>
        /// Sends an account email to one user after creation or registration, using the default
        /// email account. The send happens only when the option matching the notification type is
        /// on, the account is usable, and the user can receive mail. When sending throws, the
        /// message is queued for retry; any other failed condition ends the call silently.
        /// </summary>
        public void SendUserNotification(User user, SendUserNotificationType? notificationType)
        {
            OptionsService options = IoC.Container.Resolve<OptionsService>();
            // The nullable type is tested with GetValueOrDefault and HasValue together, so a null
            // type never counts as Created or Registered, even if one of them is the enum's
            // default. Example: Created sends only when EnableRegisterContactNotification is set,
            // and Registered only when EnableNewUserRegisteredEmailNotification is set; any other
            // value sends nothing.
            if (
                (options.EnableRegisterContactNotification &&
                (notificationType.GetValueOrDefault() == SendUserNotificationType.Created && notificationType.HasValue))
                || (options.EnableNewUserRegisteredEmailNotification &&
                    (notificationType.GetValueOrDefault() == SendUserNotificationType.Registered && notificationType.HasValue))
                )
            {
                EmailAccountRepository emailAccountRepository = IoC.Container.Resolve<EmailAccountRepository>();
                EmailAccount emailAccount = emailAccountRepository.GetDefaultEmailAccount();
                // Requires a default account that exists, has SMTP on and is not deleted. The user
                // must exist, not be deleted, have a non-blank address and accept emails;
                // otherwise the call returns without sending.
                if (emailAccount != null && emailAccount.EnableSMTP && !emailAccount.Deleted &&
                    user != null && !user.Deleted && user.Data.Email != null && user.Data.Email.Trim() != string.Empty &&
                    user.Data.ReceiveEmails)
                {
                    MailMessage mailMessage = new MailMessage();
                    EmailTemplateRepository emailTemplateRepository =
                        IoC.Container.Resolve<EmailTemplateRepository>();

                    EmailTemplate emailTemplate = null;
                    // Created uses the create-user template. Given the check above, the else
                    // branch is reached only for Registered, which uses the update-user template.
                    // A template ID that finds no template means no email is sent.
                    if (notificationType.GetValueOrDefault() == SendUserNotificationType.Created
                        && notificationType.HasValue)
                        emailTemplate = emailTemplateRepository.GetByID(_optionsService.CreateUserEmailTemplate);
                    else
                        emailTemplate = emailTemplateRepository.GetByID(_optionsService.UpdateUserEmailTemplate);
                    if (emailTemplate != null)
                    {
                        // Subject and body are separate templates. Each gets the user's attributes
                        // first and then the help desk title and URL, and ToString renders them
                        // below.
                        Antlr.StringTemplate.StringTemplate subjectTemplate =
                            new Antlr.StringTemplate.StringTemplate(emailTemplate.Subject);
                        ApplyUserPropertiesToTemplate(subjectTemplate, user);
                        ApplySettingsPropertiesToTemplate(subjectTemplate, _optionsService);

                        Antlr.StringTemplate.StringTemplate bodyTemplate =
                            new Antlr.StringTemplate.StringTemplate(emailTemplate.Body);
                        ApplyUserPropertiesToTemplate(bodyTemplate, user);
                        ApplySettingsPropertiesToTemplate(bodyTemplate, _optionsService);

                        mailMessage.Subject = subjectTemplate.ToString();
                        mailMessage.Body = bodyTemplate.ToString();
                        mailMessage.BodyEncoding = Encoding.UTF8;

                        mailMessage.To.Add(user.Data.Email);
                        mailMessage.From = new MailAddress(emailAccount.SenderEmailAddress);

                        // Only the SMTP send is guarded. An exception while rendering the
                        // templates or parsing the user's address on the To line above propagates
                        // to the caller.
                        try
                        {
                            EmailSender emailSender = new EmailSender(emailAccount.SmtpServer,
                                                                      emailAccount.SmtpPort, emailAccount.SmtpUseSsl, emailAccount.SmtpUseTls,
                                                                      emailAccount.SmtpUsername, emailAccount.SmtpPassword);
                            emailSender.Send(mailMessage);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(this, "Exception while trying to send email: Subject [{0}] To [{1}] To [{2}]  - Exception: {3}", mailMessage.Subject, mailMessage.To, mailMessage.From, ex.Message);

                            //schedule the email to be send again later on
                            SchedulerService schedulerService = IoC.Container.Resolve<SchedulerService>();
                            // The failed message is queued with SchedulerService, together with an
                            // empty attachment ID array because user messages carry no incident
                            // attachments.
                            schedulerService.ScheduleSendEmail(mailMessage, emailAccount, new long[0]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the notification about created or updated incident. 
        /// </summary>
        /// <param name="incident">The incident.</param>
        public bool SendIncidentUpdateNotification(Incident incident)
        {
            // The sending account is the one configured on the incident's team, not the default
            // account used by the other senders. A team without an account, an account with SMTP
            // off or deleted, or a deleted incident all return false without sending.
            EmailAccount emailAccount = incident.Data.Team.Data.EmailAccount;
            if (emailAccount != null && emailAccount.EnableSMTP && !emailAccount.Deleted && !incident.Deleted)
            {
                // GetNotificationRecipients already returns each qualifying user once, all of them
                // not deleted and accepting emails. The copy into a List allows the contact to be
                // removed below.
                List<User> users = new List<User>(GetNotificationRecipients(incident));
                if (users.Count != 0)
                {
                    // The rendered message may already hold the template's own To, CC and Bcc
                    // addresses and copies of the incident's attachments; the sender is set here
                    // from the team account.
                    MailMessage mailMessage = ConstructNotificationEmail(incident, emailAccount);
                    mailMessage.From = new MailAddress(emailAccount.SenderEmailAddress);

                    // When the contact accepts emails and is among the computed recipients with a
                    // non-empty address, the contact's address becomes a To recipient ahead of
                    // everyone else. The contact is then taken out of the list so the loop below
                    // does not add it again. An address that fails to parse is only logged at
                    // debug level, and the contact is still removed, so it is not tried as a Bcc
                    // either.
                    if (incident.Data.Contact != null && incident.Data.Contact.Data.ReceiveEmails)
                    {
                        User addedUser = null;

                        foreach(User user in users)
                        {
                            if(incident.Data.Contact != null &&
                                user.ID == incident.Data.Contact.ID &&
                                !string.IsNullOrEmpty(user.Data.Email))
                            {
                                try
                                {
                                    mailMessage.To.Add(incident.Data.Contact.Data.Email);
                                }
                                catch(Exception e)
                                {
                                    Logger.Debug(this, e,
                                                 "Invalid email address: " + incident.Data.Contact.Data.Email);
                                }

                                addedUser = user;
                                break;
                            }
                        }
                        if(addedUser != null)
                        {
                            users.Remove(addedUser);
                        }
                    }
                    // The remaining users are addressed so that at most one appears openly: a user
                    // goes to To only while To is still empty, and every later one goes to Bcc.
                    // Example: with no template To and no contact in the list, users A, B and C
                    // give To A and Bcc B and C; if the template or the contact already filled To,
                    // all three go to Bcc. An address that fails to parse is logged and skipped,
                    // so the next user can take the To slot.
                    foreach (User user in users)
                    {
                        try
                        {
                            if (mailMessage.To.Count == 0)
                            {
                                mailMessage.To.Add(user.Data.Email);
                            }
                            else
                            {
                                mailMessage.Bcc.Add(user.Data.Email);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Debug(this, ex, "Invalid email address: " + user.Data.Email);
                        }
                    }
                    // A message with an empty To is not sent, even if CC or Bcc addresses came
                    // from the template; a warning is logged and false is returned.
                    if (mailMessage.To.Count == 0)
                    {
                        Logger.Warn(this,
                            "No email notification sent for incident with ID [{0}] and title: [{1}], no recipients to send to.",
                            incident.ID, incident.Data.Title);

                        return false;
                    }

                    try
                    {
                        EmailSender emailSender = new EmailSender(emailAccount.SmtpServer,
                            emailAccount.SmtpPort, emailAccount.SmtpUseSsl, emailAccount.SmtpUseTls, 
                            emailAccount.SmtpUsername, emailAccount.SmtpPassword);

                        emailSender.Send(mailMessage);
                    }
                    catch (Exception ex)
                    {
                        // A failed send is logged and queued with SchedulerService, together with
                        // the IDs of the incident's attachments; the method still goes on to the
                        // return below.
                        Logger.Error(this, "Exception while trying to send email: Subject [{0}] To [{1}] To [{2}]  - Exception: {3}", mailMessage.Subject, mailMessage.To, mailMessage.From, ex.Message);
                        List<long> attachments = new List<long>();
                        foreach (Attachment attachment in incident.Data.Attachments)
                            attachments.Add(attachment.ID);
                        SchedulerService schedulerService = IoC.Container.Resolve<SchedulerService>();
                        schedulerService.ScheduleSendEmail(mailMessage, emailAccount, attachments.ToArray());

                    }
                }
                // Here users was non-empty at the check above, but the contact may have been
                // removed from it since. Example: when the contact is the only recipient, the
                // message is sent to the contact, the list is then empty and false is returned. A
                // failed send that was queued still returns true when other users remain.
                return users.Count != 0;
            }

            return false;
        }

        /// <summary>
        /// Processes the resetting user's password request.
        /// </summary>
        /// <param name="emailAddress">The email.</param>
        /// <returns></returns>
        public bool RequestUserPasswordReset(string emailAddress)
        {
            // Returns false without sending when there is no default account, or when the address
            // matches no live user with a non-blank email. Otherwise it stores a new reset GUID
            // and returns whether the reset template exists, which is true even when sending
            // failed and the message was queued. Only the existence of the default account is
            // checked before sending.
            Logger.Info(this, "Person has requested password reset data to be sent on email: [{0}] ", emailAddress);

            EmailAccountRepository emailAccountRepository = IoC.Container.Resolve<EmailAccountRepository>();
            EmailAccount emailAccount = emailAccountRepository.GetDefaultEmailAccount();
            if (emailAccount == null)
            {
                Logger.Warn(this,
                            "Password reset failed, no default Email Account to use for sending. Please set one as default and make sure it's working (e.g. not deleted).");
                return false;
            }

            UserRepository userRepository = IoC.Container.Resolve<UserRepository>();
            User user = userRepository.GetByEmail(emailAddress);
            if (user == null || user.Deleted || user.Data.Email == null || user.Data.Email.Trim() == string.Empty)
            {
                Logger.Warn(this, "Password reset failed, user or his email not defined.");
                return false;
            }

            IUnitOfWork unitOfWork = IoC.Container.Resolve<IUnitOfWork>();
            // The new GUID is committed in its own transaction before the templates are rendered,
            // because ApplyUserPropertiesToTemplate builds ResetPasswordUrl from it. Each request
            // replaces the GUID, so the value in a link from an earlier request differs from the
            // stored one afterwards.
            using (ITransaction transaction = unitOfWork.BeginTransaction())
            {
                user.ResetPasswordGUID = Guid.NewGuid();
                transaction.Commit();
            }

            OptionsService optionsService = IoC.Container.Resolve<OptionsService>();

            EmailTemplateRepository emailTemplateRepository = IoC.Container.Resolve<EmailTemplateRepository>();
            // The template ID comes from an options service resolved here, while the title and URL
            // attributes below come from the injected _optionsService. If the ID finds no
            // template, nothing is sent, the new GUID stays committed and the method returns
            // false.
            EmailTemplate emailTemplate = emailTemplateRepository.GetByID(optionsService.ResetPasswordEmailTemplate);
            if (emailTemplate != null)
            {
                Antlr.StringTemplate.StringTemplate subjectTemplate =
                    new Antlr.StringTemplate.StringTemplate(emailTemplate.Subject);
                ApplyUserPropertiesToTemplate(subjectTemplate, user);
                ApplySettingsPropertiesToTemplate(subjectTemplate, _optionsService);

                Antlr.StringTemplate.StringTemplate bodyTemplate =
                    new Antlr.StringTemplate.StringTemplate(emailTemplate.Body);
                ApplyUserPropertiesToTemplate(bodyTemplate, user);
                ApplySettingsPropertiesToTemplate(bodyTemplate, _optionsService);

                MailMessage mailMessage = new MailMessage();

                mailMessage.Subject = subjectTemplate.ToString();
                mailMessage.Body = bodyTemplate.ToString();
                mailMessage.BodyEncoding = Encoding.UTF8;

                mailMessage.To.Add(user.Data.Email);
                mailMessage.From = new MailAddress(emailAccount.SenderEmailAddress);

                try
                {
                    EmailSender emailSender = new EmailSender(emailAccount.SmtpServer, emailAccount.SmtpPort, 
                                                              emailAccount.SmtpUseSsl, emailAccount.SmtpUseTls, 
                                                              emailAccount.SmtpUsername, emailAccount.SmtpPassword);
                    emailSender.Send(mailMessage);
                }
                catch (Exception ex)
                {
                    Logger.Error(this, "Exception while trying to send email: Subject [{0}] To [{1}] To [{2}]  - Exception: {3}", mailMessage.Subject, mailMessage.To, mailMessage.From, ex.Message);
                    //We need to store this email and retry it later on... 
                    SchedulerService schedulerService = IoC.Container.Resolve<SchedulerService>();
                    // The reset message carries no attachments, so an empty ID array is queued
                    // with it.
                    schedulerService.ScheduleSendEmail(mailMessage, emailAccount, new long[0]);
                }
            }
            return emailTemplate != null;
        }

        /// <summary>
        /// Maps one UserToNotify target to concrete users and passes each one to AddRecipient,
        /// which filters and deduplicates them into the shared list. A null target, or any value
        /// the switch does not handle, adds nothing.
        /// </summary>
        private void AddUsersBasedOnNotificationRules(UserToNotify? userToNotify, Incident incident, ArrayList recipients)
        {
            Logger.Debug(this, "AddUsersBasedOnNotificationRules [" + (userToNotify.HasValue ? userToNotify.ToString() : "") + "] [" + incident.ID + "]");

            if (userToNotify != null)
            {
                switch (userToNotify)
                {
                    case UserToNotify.Contact:
                        if (incident.Data.Contact != null)
                        {
                            AddRecipient(incident.Data.Contact, recipients);
                        }
                        break;
                    case UserToNotify.CurrentAssignee:
                        if (incident.Data.User != null)
                        {
                            AddRecipient(incident.Data.User, recipients);

                        }
                        break;
                    case UserToNotify.OldAssignee:
                        // The old assignee is read from the last history entry, the same entry
                        // GetNotificationRecipients compares against to detect changed values.
                        if (incident.LastHistoryEntry.Data.User != null)
                        {
                            AddRecipient(incident.LastHistoryEntry.Data.User,
                                recipients);
                        }
                        break;
                    case UserToNotify.AllBusinessUnitMembers:
                        // All members of the incident's current team are offered one by one; those
                        // who are deleted, refuse emails or are already listed are left out by
                        // AddRecipient.
                        foreach (User user in incident.Data.Team.Data.Members)
                        {
                            AddRecipient(user, recipients);
                        }
                        break;
                    case UserToNotify.AllOldBusinessUnitMembers:
                        // The old team is the team stored in the last history entry, so after a
                        // team change this reaches the members of the team the incident came from.
                        foreach (User user in incident.LastHistoryEntry.Data.Team.Data.Members)
                        {
                            AddRecipient(user, recipients);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Appends the user unless a user with the same ID is already in the list, and only if the
        /// user accepts emails and is not deleted. The duplicate scan runs first and is linear in
        /// the list size. Example: offering an assignee who is also a team member a second time
        /// changes nothing, so each person gets at most one copy.
        /// </summary>
        private void AddRecipient(User newUser, ArrayList recipients)
        {
            foreach (User user in recipients)
            {
                if (newUser.ID == user.ID)
                {
                    return;
                }
            }

            if (newUser.Data.ReceiveEmails && !newUser.Deleted)
            {
                recipients.Add(newUser);
            }
        }

        /// <summary>
        /// Finds the service level for the incident. It returns the level of the agreement for the
        /// incident's service and account when both are present and not deleted and an agreement
        /// exists for that pair; in every other case it returns the repository's default service
        /// level.
        /// </summary>
        private ServiceLevel GetServiceLevel(Incident incident)
        {
            ServiceLevelRepository serviceLevelRepository = IoC.Container.Resolve<ServiceLevelRepository>();
            if (incident.Data.Service == null || incident.Data.Service.Deleted ||
                incident.Data.Account == null || incident.Data.Account.Deleted)
            {
                return serviceLevelRepository.GetDefaultServiceLevel();
            }
            ServiceLevelAgreementRepository serviceLevelAgreementRepository =
                IoC.Container.Resolve<ServiceLevelAgreementRepository>();
            ServiceLevelAgreement serviceLevelAgreement =
                serviceLevelAgreementRepository.GetBy(incident.Data.Service, incident.Data.Account);
            if (serviceLevelAgreement == null)
            {
                return serviceLevelRepository.GetDefaultServiceLevel();
            }
            return serviceLevelAgreement.ServiceLevel;
        }

        /// <summary>
        /// Collects the users to notify about the incident's current change. Two sources feed one
        /// ArrayList in this order: the priority escalation settings when the priority changed,
        /// then each recipient configured on the team whose rule matches what changed. AddRecipient
        /// keeps only the first occurrence of each user ID, so this order decides who can end up in
        /// To in SendIncidentUpdateNotification.
        /// </summary>
        private User[] GetNotificationRecipients(Incident incident)
        {
            ArrayList users = new ArrayList();

            GetServiceLevel(incident);

            // The team's escalation settings are parsed from NotificationRecipients2. When
            // CreateFrom yields null, both the priority escalation block and the email-automation
            // filtering below are skipped, and every matching rule recipient is added.
            EmailNotificationRecipients escalationRecipients = EmailNotificationRecipients.CreateFrom(incident.Data.Team.Data.EmailNotification.NotificationRecipients2);
            // Priority escalation runs only when the priority changed, and it uses the settings
            // for the new priority.
            if (escalationRecipients != null && incident.PriorityHasChanged)
            {
                EmailNotificationPriorityEscalationRecipients priorityEscalationRecipients = null;

                if (Priority.Planning == incident.Data.Priority)
                {
                    priorityEscalationRecipients = escalationRecipients.PlanningPriorityEscalation;
                }
                else if (Priority.Low == incident.Data.Priority)
                {
                    priorityEscalationRecipients = escalationRecipients.LowPriorityEscalation;
                }
                else if (Priority.Medium == incident.Data.Priority)
                {
                    priorityEscalationRecipients = escalationRecipients.MediumPriorityEscalation;
                }
                else if (Priority.High == incident.Data.Priority)
                {
                    priorityEscalationRecipients = escalationRecipients.HighPriorityEscalation;
                }
                else if (Priority.Critical == incident.Data.Priority)
                {
                    priorityEscalationRecipients = escalationRecipients.CriticalPriorityEscalation;
                }
                else if (Priority.BrokenSLA == incident.Data.Priority)
                {
                    priorityEscalationRecipients = escalationRecipients.BrokenSLAPriorityEscalation;
                }

                // The Contact, CurrentAssignee and CurrentTeamMembers flags are tested
                // independently and add their groups whatever rules the team has configured. A
                // contact who is also a team member still appears once, thanks to AddRecipient.
                if (priorityEscalationRecipients.Contact)
                {
                    AddUsersBasedOnNotificationRules(UserToNotify.Contact, incident, users);
                }
                if (priorityEscalationRecipients.CurrentAssignee)
                {
                    AddUsersBasedOnNotificationRules(UserToNotify.CurrentAssignee, incident, users);
                }
                if (priorityEscalationRecipients.CurrentTeamMembers)
                {
                    AddUsersBasedOnNotificationRules(UserToNotify.AllBusinessUnitMembers, incident, users);
                }
            }

            // Each configured recipient pairs a notification rule with a UserToNotify target. Its
            // rule ID is compared with the rules exposed by NotificationRuleRepository to find
            // which change that recipient listens for.
            NotificationRuleRepository notificationRuleRepository = IoC.Container.Resolve<NotificationRuleRepository>();
            foreach (NotificationRecipient recipient in incident.Data.Team.Data.EmailNotification.NotificationRecipients)
            {
                if (notificationRuleRepository.IncidentCreated.ID == recipient.NotificationRule.ID)
                {
                    // Creation is recognized by the incident having no history entries. This is
                    // the only rule filtered by CreatedFromEmail; every later rule uses
                    // UpdatedFromEmail.
                    if (!incident.ContainsHistoryEntries)
                    {
                        // For an incident created by email automation, when escalation settings
                        // exist, the recipient counts only if its target is enabled in
                        // CreatedFromEmail. Example: if CreatedFromEmail allows only Contact, a
                        // recipient targeting AllBusinessUnitMembers is dropped and one targeting
                        // Contact is added. OldAssignee and old-team targets are never added on
                        // this path.
                        if (escalationRecipients != null && incident.Data.InternalOrigin == IncidentInternalOrigin.EmailAutomation)
                        {
                            if (escalationRecipients.CreatedFromEmail.Contact && recipient.UserToNotify == UserToNotify.Contact)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                            else if (escalationRecipients.CreatedFromEmail.CurrentAssignee && recipient.UserToNotify == UserToNotify.CurrentAssignee)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                            else if (escalationRecipients.CreatedFromEmail.CurrentTeamMembers && recipient.UserToNotify == UserToNotify.AllBusinessUnitMembers)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                        }
                        else
                        {
                            AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                        }
                    }
                }
                else if (notificationRuleRepository.IncidentAsigneeChanged.ID == recipient.NotificationRule.ID)
                {
                     // For an assignee change under email automation, the filter also lets
                     // OldAssignee targets through when UpdatedFromEmail.OldAssignee is set, so
                     // the previous assignee can be told.
                     if (incident.UserHasChanged)
                    {
                        if (escalationRecipients != null && incident.Data.InternalOrigin == IncidentInternalOrigin.EmailAutomation)
                        {
                            if (escalationRecipients.UpdatedFromEmail.Contact && recipient.UserToNotify == UserToNotify.Contact)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                            else if (escalationRecipients.UpdatedFromEmail.CurrentAssignee && recipient.UserToNotify == UserToNotify.CurrentAssignee)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                            else if (escalationRecipients.UpdatedFromEmail.CurrentTeamMembers && recipient.UserToNotify == UserToNotify.AllBusinessUnitMembers)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                            else if (escalationRecipients.UpdatedFromEmail.OldAssignee && recipient.UserToNotify == UserToNotify.OldAssignee)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                        }
                        else
                        {
                            AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                        }
                    }
                }
                else if (notificationRuleRepository.IncidentGroupChanged.ID == recipient.NotificationRule.ID)
                {
                    // For a team change under email automation, the filter additionally accepts
                    // OldAssignee targets and AllOldBusinessUnitMembers targets, the latter when
                    // UpdatedFromEmail.OldTeamMembers is set; it is the only rule that can reach
                    // the previous team.
                    if (incident.TeamHasChanged)
                    {
                        if (escalationRecipients != null && incident.Data.InternalOrigin == IncidentInternalOrigin.EmailAutomation)
                        {
                            if (escalationRecipients.UpdatedFromEmail.Contact && recipient.UserToNotify == UserToNotify.Contact)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                            else if (escalationRecipients.UpdatedFromEmail.CurrentAssignee && recipient.UserToNotify == UserToNotify.CurrentAssignee)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                            else if (escalationRecipients.UpdatedFromEmail.CurrentTeamMembers && recipient.UserToNotify == UserToNotify.AllBusinessUnitMembers)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                            else if (escalationRecipients.UpdatedFromEmail.OldAssignee && recipient.UserToNotify == UserToNotify.OldAssignee)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                            else if (escalationRecipients.UpdatedFromEmail.OldTeamMembers && recipient.UserToNotify == UserToNotify.AllOldBusinessUnitMembers)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                        }
                        else
                        {
                            AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                        }
                    }
                }
                else if (notificationRuleRepository.IncidentStatusChangedToNew.ID == recipient.NotificationRule.ID)
                {
                    // Each status rule fires only when the status changed and the new status is
                    // the one the rule names. This one and the five status rules after it filter
                    // email-automation incidents alike, letting only Contact, CurrentAssignee and
                    // current-team targets pass; old assignee or old team targets on a status rule
                    // are dropped for such incidents.
                    if (incident.StatusHasChanged && incident.Data.Status == Status.New)
                    {
                        if (escalationRecipients != null && incident.Data.InternalOrigin == IncidentInternalOrigin.EmailAutomation)
                        {
                            if (escalationRecipients.UpdatedFromEmail.Contact && recipient.UserToNotify == UserToNotify.Contact)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                            else if (escalationRecipients.UpdatedFromEmail.CurrentAssignee && recipient.UserToNotify == UserToNotify.CurrentAssignee)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                            else if (escalationRecipients.UpdatedFromEmail.CurrentTeamMembers && recipient.UserToNotify == UserToNotify.AllBusinessUnitMembers)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                        }
                        else
                        {
                            AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                        }

                    }
                }
                else if (notificationRuleRepository.IncidentStatusChangedToInProgress.ID == recipient.NotificationRule.ID)
                {
                    if (incident.StatusHasChanged && incident.Data.Status == Status.Inprogress)
                    {
                        if (escalationRecipients != null && incident.Data.InternalOrigin == IncidentInternalOrigin.EmailAutomation)
                        {
                            if (escalationRecipients.UpdatedFromEmail.Contact && recipient.UserToNotify == UserToNotify.Contact)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                            else if (escalationRecipients.UpdatedFromEmail.CurrentAssignee && recipient.UserToNotify == UserToNotify.CurrentAssignee)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                            else if (escalationRecipients.UpdatedFromEmail.CurrentTeamMembers && recipient.UserToNotify == UserToNotify.AllBusinessUnitMembers)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                        }
                        else
                        {
                            AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                        }

                    }
                }
                else if (notificationRuleRepository.IncidentStatusChangedToWaiting.ID == recipient.NotificationRule.ID)
                {
                    if (incident.StatusHasChanged && incident.Data.Status == Status.Waiting)
                    {
                        if (escalationRecipients != null && incident.Data.InternalOrigin == IncidentInternalOrigin.EmailAutomation)
                        {
                            if (escalationRecipients.UpdatedFromEmail.Contact && recipient.UserToNotify == UserToNotify.Contact)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                            else if (escalationRecipients.UpdatedFromEmail.CurrentAssignee && recipient.UserToNotify == UserToNotify.CurrentAssignee)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                            else if (escalationRecipients.UpdatedFromEmail.CurrentTeamMembers && recipient.UserToNotify == UserToNotify.AllBusinessUnitMembers)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                        }
                        else
                        {
                            AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                        }
                    }
                }
                else if (notificationRuleRepository.IncidentStatusChangedToResolved.ID == recipient.NotificationRule.ID)
                {
                    if (incident.StatusHasChanged && incident.Data.Status == Status.Resolved)
                    {
                        if (escalationRecipients != null && incident.Data.InternalOrigin == IncidentInternalOrigin.EmailAutomation)
                        {
                            if (escalationRecipients.UpdatedFromEmail.Contact && recipient.UserToNotify == UserToNotify.Contact)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                            else if (escalationRecipients.UpdatedFromEmail.CurrentAssignee && recipient.UserToNotify == UserToNotify.CurrentAssignee)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                            else if (escalationRecipients.UpdatedFromEmail.CurrentTeamMembers && recipient.UserToNotify == UserToNotify.AllBusinessUnitMembers)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                        }
                        else
                        {
                            AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                        }
                    }
                }
                else if (notificationRuleRepository.IncidentStatusChangedToCompleted.ID == recipient.NotificationRule.ID)
                {
                    if (incident.StatusHasChanged && incident.Data.Status == Status.Completed)
                    {
                        if (escalationRecipients != null && incident.Data.InternalOrigin == IncidentInternalOrigin.EmailAutomation)
                        {
                            if (escalationRecipients.UpdatedFromEmail.Contact && recipient.UserToNotify == UserToNotify.Contact)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                            else if (escalationRecipients.UpdatedFromEmail.CurrentAssignee && recipient.UserToNotify == UserToNotify.CurrentAssignee)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                            else if (escalationRecipients.UpdatedFromEmail.CurrentTeamMembers && recipient.UserToNotify == UserToNotify.AllBusinessUnitMembers)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                        }
                        else
                        {
                            AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                        }
                    }
                }
                else if (notificationRuleRepository.IncidentStatusChangedToClosed.ID == recipient.NotificationRule.ID)
                {
                    if (incident.StatusHasChanged && incident.Data.Status == Status.Closed)
                    {
                        if (escalationRecipients != null && incident.Data.InternalOrigin == IncidentInternalOrigin.EmailAutomation)
                        {
                            if (escalationRecipients.UpdatedFromEmail.Contact && recipient.UserToNotify == UserToNotify.Contact)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                            else if (escalationRecipients.UpdatedFromEmail.CurrentAssignee && recipient.UserToNotify == UserToNotify.CurrentAssignee)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                            else if (escalationRecipients.UpdatedFromEmail.CurrentTeamMembers && recipient.UserToNotify == UserToNotify.AllBusinessUnitMembers)
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                        }
                        else
                        {
                            AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                        }
                    }
                }
                else if (notificationRuleRepository.IncidentUpdated.ID == recipient.NotificationRule.ID)
                {
                    // The generic update rule fires when the resolution or the description is
                    // non-blank and differs from the last history entry. It also fires whenever
                    // the incident has any attachment at all, including attachments from an
                    // earlier update. Example: an update that only changes the status of an
                    // incident with one old attachment still passes this test.
                    if ((!string.IsNullOrEmpty(incident.Data.Resolution) && incident.Data.Resolution.Trim() != string.Empty &&
                        incident.LastHistoryEntry != null &&
                        incident.LastHistoryEntry.Data.Resolution != incident.Data.Resolution) ||
                        (!string.IsNullOrEmpty(incident.Data.Description) && incident.Data.Description.Trim() != string.Empty &&
                        incident.LastHistoryEntry != null &&
                        incident.LastHistoryEntry.Data.Description != incident.Data.Description) ||
                        (incident.Data.Attachments.Count != 0 ))
                    {
                        // Requiring history entries keeps this rule out of creation, which the
                        // IncidentCreated rule handles.
                        if (incident.ContainsHistoryEntries)
                        {
                            if (escalationRecipients != null && incident.Data.InternalOrigin == IncidentInternalOrigin.EmailAutomation)
                            {
                                if (escalationRecipients.UpdatedFromEmail.Contact && recipient.UserToNotify == UserToNotify.Contact)
                                {
                                    AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                                }
                                else if (escalationRecipients.UpdatedFromEmail.CurrentAssignee && recipient.UserToNotify == UserToNotify.CurrentAssignee)
                                {
                                    AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                                }
                                else if (escalationRecipients.UpdatedFromEmail.CurrentTeamMembers && recipient.UserToNotify == UserToNotify.AllBusinessUnitMembers)
                                {
                                    AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                                }
                            }
                            else
                            {
                                AddUsersBasedOnNotificationRules(recipient.UserToNotify, incident, users);
                            }
                        }
                    }
                }
            }

            // ToArray(typeof(User)) builds a typed array; an incident that matches no rule yields
            // an empty array, not null.
            return users.ToArray(typeof (User)) as User[];
        }

        /// <summary>
        /// Renders the team's template for the incident into a new MailMessage. The message gets
        /// the subject, a UTF-8 body, the template's own To, CC and Bcc addresses and a copy of
        /// each incident attachment; the sender and the user recipients are left to the caller.
        /// </summary>
        private MailMessage ConstructNotificationEmail(Incident incident, EmailAccount emailAccount)
        {
            MailMessage mailMessage = new MailMessage();

            // The subject always ends with a space and this token. Example: a rendered subject
            // 'Printer down' for incident 42 becomes 'Printer down [ID: 42]'.
            string incidentToken = "[ID: " + incident.ID + "]";

            EmailTemplate emailTemplate = null;

            // A new incident has no history entries yet, so the created template applies; any
            // later change uses the updated template.
            if (!incident.ContainsHistoryEntries)
            {
                emailTemplate = incident.Data.Team.Data.EmailNotification.IncidentCreatedEmailTemplate;
            }
            else
            {
                emailTemplate = incident.Data.Team.Data.EmailNotification.IncidentUpdatedEmailTemplate;
            }

            Antlr.StringTemplate.StringTemplate subjectTemplate =
                new Antlr.StringTemplate.StringTemplate(emailTemplate.Subject);

            Antlr.StringTemplate.StringTemplate bodyTemplate =
                new Antlr.StringTemplate.StringTemplate(emailTemplate.Body);

            // Incident values are applied before the help desk title and URL.
            // ApplyUserPropertiesToTemplate must not also be applied to these templates: both
            // helpers set Title and Description, and StringTemplate turns a repeated SetAttribute
            // on one name into a multi-valued attribute.
            ApplyIncidentPropertiesToTemplate(subjectTemplate, incident);
            ApplyIncidentPropertiesToTemplate(bodyTemplate, incident);
            ApplySettingsPropertiesToTemplate(subjectTemplate, _optionsService);
            ApplySettingsPropertiesToTemplate(bodyTemplate, _optionsService);

            mailMessage.Subject = subjectTemplate.ToString() + " " + incidentToken;
            mailMessage.Body = bodyTemplate.ToString();
            mailMessage.BodyEncoding = Encoding.UTF8;

            // MailAddressCollection.Add accepts a comma-separated list, so a template field may
            // hold several addresses. A malformed one throws FormatException, which is logged, and
            // building the message continues with the next field.
            if (!String.IsNullOrEmpty(emailTemplate.To))
            {
                try
                {
                    mailMessage.To.Add(emailTemplate.To);
                }
                catch (Exception ex)
                {
                    Logger.Error(this, ex, "Invalid template email To address: " + emailTemplate.To);
                }
            }

            if (!String.IsNullOrEmpty(emailTemplate.Cc))
            {
                try
                {
                    mailMessage.CC.Add(emailTemplate.Cc);
                }
                catch (Exception ex)
                {
                    Logger.Error(this, ex, "Invalid template email Cc address: " + emailTemplate.Cc);
                }
            }

            if (!String.IsNullOrEmpty(emailTemplate.Bcc))
            {
                try
                {
                    mailMessage.Bcc.Add(emailTemplate.Bcc);
                }
                catch (Exception ex)
                {
                    Logger.Error(this, ex, "Invalid template email Bcc address: " + emailTemplate.Bcc);
                }
            }
            // Each attachment's stored bytes are wrapped in a new MemoryStream under its stored
            // name, so the message carries the file content itself. The retry path in
            // SendIncidentUpdateNotification passes only the attachment IDs.
            foreach (Attachment attachment in incident.Data.Attachments)
            {
                mailMessage.Attachments.Add(new System.Net.Mail.Attachment(new MemoryStream(attachment.Data),
                                                                           attachment.Name));
            }
           
            return mailMessage;
        }

        /// <summary>
        /// Builds the plain-text conversation for the Conversation template attribute. An entry
        /// with neither description nor resolution adds nothing. Every other entry adds two
        /// newlines, the posted-by label and poster name, then for each non-empty part a newline,
        /// its label, a newline and the HTML-stripped text. Example: one entry with only the
        /// description '&lt;p&gt;Hi&lt;/p&gt;' yields that header followed by the description label
        /// and '\r\rHi'. With no qualifying entries the result is an empty string.
        /// </summary>
        private string GetIncidentConversation(Incident incident)
        {
            string stringConversation = string.Empty;
            // The stored conversation text is parsed into items by CreateFrom, and StripHTML
            // cleans each description and resolution the same way as the incident's own fields.
            IncidentConversationHistory conversation = IncidentConversationHistory.CreateFrom(incident.Data.Conversation);

            foreach (IncidentConversation inconv in conversation.Items)
            {
                if (!string.IsNullOrEmpty(inconv.Description) || !string.IsNullOrEmpty(inconv.Resolution))
                {
                    stringConversation += "\n\n" + EmailAutomatizationLabels.PostedBy.ToString() + " " + inconv.PostedBy.Name;

                    if (!string.IsNullOrEmpty(inconv.Description))
                    {
                        stringConversation += "\n" + EmailAutomatizationLabels.Description.ToString() + "\n" + StripHTML(inconv.Description);
                    }
                    if (!string.IsNullOrEmpty(inconv.Resolution))
                    {
                        stringConversation += "\n" + EmailAutomatizationLabels.Resolution.ToString() + "\n" + StripHTML(inconv.Resolution);
                    }
                }
            }
            return stringConversation;
        }

        /// <summary>
        /// Adds the help desk title and URL, the only settings values a template can reference.
        /// Every render path in this class calls it after its entity-specific helper.
        /// </summary>
        private void ApplySettingsPropertiesToTemplate(Antlr.StringTemplate.StringTemplate template,
                                                        OptionsService options)
        {         
            template.SetAttribute("HelpDeskTitle", options.HelpDeskTitle);
            template.SetAttribute("HelpDeskUrl", options.HelpDeskUrl);
        }

        /// <summary>
        /// Turns an HTML fragment into plain text through a fixed chain of regex replacements. It
        /// flattens the source's own line breaks, deletes head, script and style blocks, and maps
        /// cell, line, list, div, row and paragraph tags to tabs and \r breaks. It then drops every
        /// remaining tag, converts a handful of entities and squeezes runs of breaks and tabs.
        /// </summary>
        private string StripHTML(string source)
        {
            // The try covers the whole conversion. Text whose first non-blank character is not '<'
            // is returned untouched. Any exception, including the one a null source raises at that
            // first check, makes the catch return the source exactly as given.
            try
            {
                // HTML has to start with <
                if (!source.TrimStart().StartsWith("<"))
                    return source;

                // Source line breaks become spaces and tabs vanish first, so the only breaks and
                // tabs left in the result are those produced from tags below. Example:
                // '<p>a\nb</p>' ends as '\r\ra b'.
                string result;

                // Remove CR from the source
                result = source.Replace("\r", " ");
                // Remove LF from the source
                result = result.Replace("\n", " ");
                // Remove Tab from the source
                result = result.Replace("\t", string.Empty);

                // Remove multi spaces
                result = System.Text.RegularExpressions.Regex.Replace(result, "( )+", " ");

                // Remove HEAD tag
                result = System.Text.RegularExpressions.Regex.Replace(result, "<( )*head([^>])*>", "<head>",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Remove any value between <head> and </head>
                result = System.Text.RegularExpressions.Regex.Replace(result, "(<( )*(/)( )*head( )*>)", "</head>",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // The greedy pattern removes everything from the first <head> to the last </head>.
                // Without Singleline the dot cannot cross a newline, but none remain after the
                // replacements above. Example: '<head>x</head>y' leaves 'y'.
                result = System.Text.RegularExpressions.Regex.Replace(result, "(<head>).*(</head>)", string.Empty,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Remove SCRIPT tag
                result = System.Text.RegularExpressions.Regex.Replace(result, "<( )*script([^>])*>", "<script>",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Opening and closing script tags are first rewritten to bare <script> and
                // </script>, losing attributes and inner spaces, so that the greedy removal on the
                // next step can match them. Example: '< SCRIPT type=x>' becomes '<script>'.
                result = System.Text.RegularExpressions.Regex.Replace(result, "(<( )*(/)( )*script( )*>)", "</script>",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Remove any value between <script> and </script>
                result = System.Text.RegularExpressions.Regex.Replace(result, "(<script>).*(</script>)", string.Empty,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Remove STYLE tag
                result = System.Text.RegularExpressions.Regex.Replace(result, "<( )*style([^>])*>", "<style>",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Remove any value between <style> and </style>
                result = System.Text.RegularExpressions.Regex.Replace(result, "(<( )*(/)( )*style( )*>)", "</style>",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Style blocks are removed the same way, after both their tags were normalized on
                // the two steps above.
                result = System.Text.RegularExpressions.Regex.Replace(result, "(<style>).*(</style>)", string.Empty,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Each opening td tag becomes one tab so that cells stay apart on a line, while
                // closing tags fall to the catch-all removal. Example: '<td>a</td><td>b</td>'
                // yields '\ta\tb'.
                result = System.Text.RegularExpressions.Regex.Replace(result, "<( )*td([^>])*>", "\t",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Only a br tag with optional spaces and no attributes matches here. A form with a
                // slash such as <br/> does not, and the catch-all tag removal drops it later
                // without leaving a break.
                result = System.Text.RegularExpressions.Regex.Replace(result, "<( )*br( )*>", "\r",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // As with br, only a bare li tag becomes a break; an li carrying attributes is
                // dropped by the catch-all removal without one.
                result = System.Text.RegularExpressions.Regex.Replace(result, "<( )*li( )*>", "\r",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Opening div tags, with any attributes, become a double break; closing tags are
                // left to the catch-all removal.
                result = System.Text.RegularExpressions.Regex.Replace(result, "<( )*div([^>])*>", "\r\r",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Each opening table row becomes a double break, so rows separate while the td
                // tabs above separate cells within a row.
                result = System.Text.RegularExpressions.Regex.Replace(result, "<( )*tr([^>])*>", "\r\r",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Because ([^>])* accepts any text after the letter, tags that merely start with
                // p, such as <pre> or <param>, also become a double break.
                result = System.Text.RegularExpressions.Regex.Replace(result, "<( )*p([^>])*>", "\r\r",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Remove all HTML tag's
                result = System.Text.RegularExpressions.Regex.Replace(result, "<[^>]*>", string.Empty,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Remove Space
                result = System.Text.RegularExpressions.Regex.Replace(result, "&nbsp;", " ",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Remove spezial chars and replace them by the original symbols
                result = System.Text.RegularExpressions.Regex.Replace(result, "&bull;", " * ",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Entities are converted only after all tags are gone, so these decoded angle
                // brackets can no longer be mistaken for markup.
                result = System.Text.RegularExpressions.Regex.Replace(result, "&lsaquo;", "<",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, "&rsaquo;", ">",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, "&trade;", "(tm)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, "&frasl;", "/",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Because &lt; and &gt; are decoded after tag removal, an escaped '&lt;b&gt;'
                // survives as the literal text '<b>' instead of being stripped.
                result = System.Text.RegularExpressions.Regex.Replace(result, "&lt;", "<",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, "&gt;", ">",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, "&copy;", "(c)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Entities not converted by this point, &amp; and &quot; among them, are deleted
                // by the next replacement, which removes '&', two to six characters and ';'.
                // Example: 'A &amp; B' becomes 'A  B'.
                result = System.Text.RegularExpressions.Regex.Replace(result, "&reg;", "(r)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Remove all others
                result = System.Text.RegularExpressions.Regex.Replace(result, "&(.{2,6});", string.Empty,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // make line breaking consistent
                result = result.Replace("\n", "\r");

                // Remove extra line breaks and tabs:
                // replace over 2 breaks with 2 and over 4 tabs with 4. 
                // Prepare first to remove any whitespaces in between
                // the escaped characters and remove redundant tabs in between line breaks
                result = System.Text.RegularExpressions.Regex.Replace(result, "(\r)( )+(\r)", "\r\r",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // These steps delete spaces standing between tabs and breaks, so that the run
                // squeezing below sees unbroken runs. Example: '\t  \t' becomes '\t\t'.
                result = System.Text.RegularExpressions.Regex.Replace(result, "(\t)( )+(\t)", "\t\t",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, "(\t)( )+(\r)", "\t\r",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, "(\r)( )+(\t)", "\r\t",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Tabs standing alone between two breaks are removed. Example: '\r\t\t\r' becomes
                // '\r\r'.
                result = System.Text.RegularExpressions.Regex.Replace(result, "(\r)(\t)+(\r)", "\r\r",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // A break followed by any number of tabs keeps exactly one tab. Example:
                // '\r\t\t\t' becomes '\r\t'.
                result = System.Text.RegularExpressions.Regex.Replace(result, "(\r)(\t)+", "\r\t",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Remove redundant tabs
                string extraBreaks = "\r\r\r";
                // The patterns start one longer than the allowed maximum: three breaks where two
                // are kept, and five tabs where four are kept.
                string extraTabs = "\t\t\t\t\t";

                int c;

                // The loop bound is read again on each pass against the shortening string, and
                // each pass widens both patterns by one character. Example: pass one turns
                // '\r\r\r' into '\r\r' and '\t\t\t\t\t' into '\t\t\t\t', and pass two then looks
                // for four breaks and six tabs.
                for (c = 0; c < result.Length; c++)
                {
                    result = result.Replace(extraBreaks, "\r\r");
                    result = result.Replace(extraTabs, "\t\t\t\t");
                    extraBreaks += "\r";
                    extraTabs += "\t";
                }

                // that's it.
                return result;
            }
            catch
            {
                // Any failure in the chain hands back the original text, so callers always get a
                // string for non-null input, possibly still containing markup.
                return source;
            }

        }

        /// <summary>
        /// Sets the incident attributes a template can reference. Description and Resolution pass
        /// through StripHTML, Conversation holds the plain-text history, and Priority and Status
        /// are localized labels. Related entities contribute their Name, or an empty string when
        /// missing, and the four change flags are passed as booleans for template conditionals.
        /// </summary>
        private void ApplyIncidentPropertiesToTemplate(Antlr.StringTemplate.StringTemplate template,
                                                       Incident incident)
        {

            // Title is set as stored while Description and Resolution are HTML-stripped, so any
            // markup in a title reaches the message unchanged.
            template.SetAttribute("Title", incident.Data.Title);
            template.SetAttribute("Description", StripHTML(incident.Data.Description));
            template.SetAttribute("Resolution", StripHTML(incident.Data.Resolution));
            // This helper runs once for the subject and once for the body, so the conversation and
            // the stripped texts are built twice per message.
            template.SetAttribute("Conversation", GetIncidentConversation(incident));
            template.SetAttribute("Priority", PriorityLabels.GetLabel(incident.Data.Priority));
            template.SetAttribute("Status", StatusLabels.GetLabel(incident.Data.Status));
            template.SetAttribute("Contact", incident.Data.Contact == null ? string.Empty : incident.Data.Contact.Name);
            template.SetAttribute("Service", incident.Data.Service == null ? string.Empty : incident.Data.Service.Name);
            template.SetAttribute("Team", incident.Data.Team == null ? string.Empty : incident.Data.Team.Name);
            template.SetAttribute("User", incident.Data.User == null ? string.Empty : incident.Data.User.Name);
            template.SetAttribute("Account", incident.Data.Account == null ? string.Empty : incident.Data.Account.Name);
            template.SetAttribute("ClosureClassification", incident.Data.ClosureClassification == null ? string.Empty : incident.Data.ClosureClassification.Name);
            template.SetAttribute("Origin", incident.Data.Origin == null ? string.Empty : incident.Data.Origin.Name);
            template.SetAttribute("UserHasChanged", incident.UserHasChanged);
            template.SetAttribute("TeamHasChanged", incident.TeamHasChanged);
            template.SetAttribute("StatusHasChanged", incident.StatusHasChanged);
            template.SetAttribute("PriorityHasChanged", incident.PriorityHasChanged);
        }

        /// <summary>
        /// Sets the user attributes for the user and password-reset templates, including Password
        /// from the user's stored password text and ResetPasswordUrl from the user's current reset
        /// GUID. Country and language fall back to empty strings when missing, while the other
        /// optional text fields are passed as they are, including null.
        /// </summary>
        private void ApplyUserPropertiesToTemplate(Antlr.StringTemplate.StringTemplate template, User user)
        {

            template.SetAttribute("UserName", user.Username);
            template.SetAttribute("Password", user.Password.PasswordText);
            template.SetAttribute("Name", user.Name);
            template.SetAttribute("FirstName", user.Data.FirstName);
            template.SetAttribute("LastName", user.Data.LastName);
            template.SetAttribute("Description", user.Data.Description);
            template.SetAttribute("TelephoneNumber", user.Data.TelephoneNumber);
            template.SetAttribute("Office", user.Data.Office);
            template.SetAttribute("Email", user.Data.Email);
            template.SetAttribute("WebPage", user.Data.WebPage);
            template.SetAttribute("Street", user.Data.Street);
            template.SetAttribute("PoBox", user.Data.PoBox);
            template.SetAttribute("City", user.Data.City);
            template.SetAttribute("StateProvince", user.Data.StateProvince);
            template.SetAttribute("ZipPostalCode", user.Data.ZipPostalCode);
            template.SetAttribute("TelephoneHome", user.Data.TelephoneHome);
            template.SetAttribute("TelephonePage", user.Data.TelephonePage);
            template.SetAttribute("TelephoneMobile", user.Data.TelephoneMobile);
            template.SetAttribute("TelephoneFax", user.Data.TelephoneFax);
            template.SetAttribute("TelephoneIPPhone", user.Data.TelephoneIPPhone);
            template.SetAttribute("Notes", user.Data.Notes);
            template.SetAttribute("Title", user.Data.Title);
            template.SetAttribute("ReceiveEmails", user.Data.ReceiveEmails);
            template.SetAttribute("CountryRegion", user.Data.CountryRegion == null ? string.Empty : user.Data.CountryRegion.Name);
            template.SetAttribute("Language", user.Data.Language == null ? string.Empty : user.Data.Language.Name);
            // The URL reflects ResetPasswordGUID at the moment this runs, which is why
            // RequestUserPasswordReset commits a new GUID before rendering.
            template.SetAttribute("ResetPasswordUrl", _applicationUrlProvider.GetResetPasswordUrl(user.ResetPasswordGUID.ToString()));
        }

        /// <summary>
        /// Injected through the constructor; supplies the template IDs for user mail and the title
        /// and URL attributes on every rendered template.
        /// </summary>
        private readonly OptionsService _optionsService;
        /// <summary>
        /// Resolved by the field initializer when the instance is built, and used only to turn a
        /// user's reset GUID into the ResetPasswordUrl attribute.
        /// </summary>
        private readonly IApplicationUrlProvider _applicationUrlProvider = IoC.Container.Resolve<IApplicationUrlProvider>();
    }
}
