/*
 * Process-wide singleton that, under a mutex, runs queued scheduled tasks and then optional jobs.
 * The jobs are email-to-incident automation, priority escalation, Active Directory synchronisation
 * and full-text indexing. ScheduleSendEmail stores a MailMessage as JSON in a ScheduledTask.
 * ExecuteAndDeleteListOfTasks later rebuilds and sends it, deleting the task only after a
 * successful send. Each job has its own try/catch, so one failure does not stop the rest. The
 * cache is cleared when email automation or escalation reports a change.
 */
using System.ComponentModel;
using System.Text;

namespace Renridor.ServiceDesk.HelpDesk.Scheduler
{
    using System;
    using System.Net.Mail;
    using System.Threading;
    using Infrastructure.Core;
    using Infrastructure.DataAccess;
    using Infrastructure.DependencyInjection;
    using Infrastructure.Domain;
    using Infrastructure.Web;
    using Emails;
    using Propagation;
    using ImportExport;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Search;

    [Component(Scope = ObjectScope.Singleton)]
    public class SchedulerService
    {
        /// <summary>
        /// Unnamed, so it excludes only threads of this process; being a singleton, all callers
        /// share this one instance. The owning thread must release it, which the finally block
        /// does.
        /// </summary>
        private readonly Mutex _mutex = new Mutex();
        public SchedulerService()
        {
        }

        /// <summary>
        /// Runs every job: queued tasks, email automation, escalation, directory sync and indexing.
        /// </summary>
        public void Execute(bool forced)
        {
            Execute(forced, true, true, true, true);
        }

        /// <summary>
        /// To, From, CC and Bcc are stored as MailAddressCollection strings, which Add parses back
        /// on send. Attachments are stored only as IDs and reloaded at send time, so one removed in
        /// between is skipped. mail.From must be set, or ToString throws before anything is stored.
        /// </summary>
        public void ScheduleSendEmail(MailMessage mail, EmailAccount emailAccount, long[] attachments)
        {
            Logger.Info(this, "Scheduling email to be sent over scheduler; email account: [{0}], email subject: [{1}], to: [{2}]", emailAccount.Name, mail.Subject, mail.To.ToString());

            IEntityFactory entityFactory = IoC.Container.Resolve<IEntityFactory>();
            ScheduledTask scheduledTask = entityFactory.CreateEntity<ScheduledTask>();

            JObject data = new JObject(
                new JProperty("type", "SendEmail"),
                new JProperty("emailAccountID", emailAccount.ID),
                new JProperty("subject", mail.Subject),
                new JProperty("body", mail.Body),
                new JProperty("isBodyHtml", mail.IsBodyHtml),
                new JProperty("to", mail.To.ToString()),
                new JProperty("from", mail.From.ToString()),
                new JProperty("cc", mail.CC.ToString()),
                new JProperty("bcc", mail.Bcc.ToString()),
                new JProperty("attachments", new JArray(attachments)));
            

            // ExecuteAndDeleteListOfTasks never reads ScheduledOn and takes every stored task on
            // the next run.
            scheduledTask.ScheduledOn = null;
            scheduledTask.Data = data.ToString(Newtonsoft.Json.Formatting.Indented);

            IDataRepository dataRepository = IoC.Container.Resolve<IDataRepository>();
            IUnitOfWork unitOfWork = IoC.Container.Resolve<IUnitOfWork>();
            // The task is added and committed in its own transaction before the method returns.
            using (ITransaction transaction = unitOfWork.BeginTransaction())
            {
                dataRepository.Add(scheduledTask);
                transaction.Commit();
            }   
        }

        /// <summary>
        /// Waits up to 100 ms for the mutex; if another thread holds it, only a warning is logged
        /// and nothing runs.
        /// </summary>
        public void Execute(bool forced, bool runIndexingAllData, bool emailAutomatization, bool priorityEscalation, bool activeDirectorySyncronization)
        {
            // prevent the scheduler executing the tasks multiple times concurrently
            if (_mutex.WaitOne(100))
            {
                Logger.Info(this, "Starting scheduler execution with options: forced [{0}], email automatization [{1}], priority escalation [{2}], Active Directory synchronization [{3}].",
                            forced, emailAutomatization, priorityEscalation, activeDirectorySyncronization);

                try
                {
                    IsRunning = true;

                    SchedulerExecutionPolicy schedulerExecutionPolicy = IoC.Container.Resolve<SchedulerExecutionPolicy>();

                    // forced bypasses SchedulerExecutionPolicy; when neither holds, nothing runs,
                    // not even queued tasks.
                    if (forced || schedulerExecutionPolicy.ShouldExecute())
                    {
                        ScheduledTaskRepository repo = IoC.Container.Resolve<ScheduledTaskRepository>();
                        // Queued tasks run first; a failure inside one task is caught per task and
                        // does not reach the outer catch.
                        ExecuteAndDeleteListOfTasks(repo.GetAll());

                        // Only email automation and escalation set this; directory sync and
                        // indexing never trigger cache clearing.
                        bool anythingChanged = false;

                        if (emailAutomatization)
                        {
                            try
                            {
                                Logger.Debug(this, "Start scheduler email automatization");
                                EmailAutomationService emailAutomationService = IoC.Container.Resolve<EmailAutomationService>();
                                if (emailAutomationService.CheckMailAndOpenIncidents())
                                    anythingChanged = true;
                                Logger.Debug(this, "Successfully finished scheduler email automatization");
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(this, ex, "Exception occured while executing Email Automatization scheduler.");
                            }
                        }

                        #region Priority Escalation

                        if (priorityEscalation)
                        {
                            try
                            {
                                Logger.Debug(this, "Start scheduler priority escalation");
                                PropagationService propagationService = IoC.Container.Resolve<PropagationService>();
                                if (propagationService.Propagate())
                                    anythingChanged = true;
                                Logger.Debug(this, "Successfully finished scheduler priority escalation");
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(this, ex, "Exception occured while executing Priority Escalation scheduler.");
                            }
                        }
                        #endregion

                        // The cache is cleared before directory sync and indexing run.
                        if (anythingChanged)
                            CacheHelper.Deletes();

                        #region Executing Active Directory Syncronization
                        // A sync failure is logged and indexing still runs.
                        if (activeDirectorySyncronization)
                        {
                            try
                            {
                                Logger.Debug(this, "Start scheduler active directory synchronization");
                                ImportExportService importExportService = IoC.Container.Resolve<ImportExportService>();
                                importExportService.Synchronise();
                                Logger.Debug(this, "Successfully finished scheduler active directory synchronization");
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(this, ex, "Exception occured while executing Active Directory Syncronization scheduler.");
                            }
                        }
                        #endregion

                        #region Executing Run Indexing All Data
                        if (runIndexingAllData)
                        {
                            try
                            {
                                Logger.Debug(this, "Start scheduler full Text Search Indexer");

                                // A new indexer is created on each run; IndexIfRequired decides
                                // whether any work is done.
                                FullTextSearchIndexer fullTextSearchIndexer = new FullTextSearchIndexer();
                                fullTextSearchIndexer.IndexIfRequired();
                                Logger.Debug(this, "Successfully finished scheduler full Text Search Indexer");
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(this, ex, "Exception occured while executing Run Indexing All Data scheduler.");
                            }
                        }
                        #endregion
                    }
                }
                catch (Exception ex)
                {
                    // Reached only by failures outside the per-job catches, such as resolving the
                    // policy or loading tasks. It logs and rethrows, and the finally block still
                    // resets IsRunning and releases the mutex.
                    Logger.Error(this, ex, "Exception occured while executing scheduler.");
                    throw;
                }
                finally
                {
                    IsRunning = false;
                    _mutex.ReleaseMutex();
                }
            }
            else
            {
                Logger.Warn(this, "Could not execute scheduler as it is already in use.");
            }
        }

        /// <summary>
        /// True only while a run holds the mutex; the finally block resets it even when the run
        /// throws.
        /// </summary>
        public bool IsRunning { get; protected set; }

        /// <summary>
        /// Tasks whose type is not "SendEmail" are parsed and left in place. A failing task is
        /// logged and kept, so it is retried on every later run.
        /// </summary>
        private void ExecuteAndDeleteListOfTasks(System.Collections.IList tasksToExecute)
        {
            Logger.Debug(this, "Executing scheduled tasks.");
            foreach (ScheduledTask task in tasksToExecute)
            {
                try
                {
                    JObject data = JObject.Parse(task.Data);

                    if ((string)data["type"] == "SendEmail")
                    {
                        Logger.Warn(this, "Executing SendEmail scheduled task.");
                        
                        // MailMessage accepts a comma-separated "to" string, so multiple
                        // recipients survive the round trip.
                        MailMessage mail = new MailMessage((string)data["from"], (string)data["to"]);
                        mail.Subject = (string) data["subject"];
                        mail.Body = (string) data["body"];
                        mail.BodyEncoding = Encoding.UTF8;
                        // A missing or null isBodyHtml converts to a null bool? and falls back to
                        // plain text.
                        mail.IsBodyHtml = (bool?) data["isBodyHtml"] ?? false;

                        string cc = (string) data["cc"];
                        // An empty collection serialises to "", and MailAddressCollection.Add
                        // rejects an empty string, so blank values are skipped.
                        if (cc != null && cc.Trim() != string.Empty)
                        {
                            mail.CC.Add(cc);
                        }

                        string bcc = (string) data["bcc"];
                        if (bcc != null && bcc.Trim() != string.Empty)
                        {
                            mail.Bcc.Add(bcc);
                        }

                        AttachmentRepository attachmentRepo = IoC.Container.Resolve<AttachmentRepository>();
                        // Each JSON array element is converted to long; IDs with no matching
                        // attachment are skipped.
                        foreach (long attachmentId in data["attachments"])
                        {
                            HelpDesk.Attachment attachment = attachmentRepo.GetByID(attachmentId);
                            if (attachment != null)
                            {
                                mail.Attachments.Add(
                                    new System.Net.Mail.Attachment(
                                        new System.IO.MemoryStream(attachment.Data), attachment.Name));
                            }
                        }

                        // If the account no longer exists, emailAccount is null; the resulting
                        // exception is caught below and the task is kept.
                        long emailAccountID = (long)data["emailAccountID"];
                        EmailAccountRepository emailAccountRepo = IoC.Container.Resolve<EmailAccountRepository>();
                        EmailAccount emailAccount = emailAccountRepo.GetByID(emailAccountID);

                        // With SMTP disabled, the task is neither sent nor deleted, so it stays
                        // queued for later runs.
                        if (emailAccount.EnableSMTP)
                        {
                            EmailSender sender = new EmailSender(emailAccount.SmtpServer, emailAccount.SmtpPort, emailAccount.SmtpUseSsl,
                                                                 emailAccount.SmtpUseTls, emailAccount.SmtpUsername, emailAccount.SmtpPassword);
                            sender.Send(mail);

                            IUnitOfWork unitOfWork = IoC.Container.Resolve<IUnitOfWork>();
                            using (ITransaction transaction = unitOfWork.BeginTransaction())
                            {
                                IDataRepository dataRepository = IoC.Container.Resolve<IDataRepository>();
                                // Deletion happens only after Send returns; if the delete fails,
                                // the task stays and the email is sent again on the next run.
                                dataRepository.Delete(task);
                                transaction.Commit();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn(this, e, "Exception occured while executing scheduled task with ID: [{0}].", task.ID);
                }
            }
        }
    }
}
