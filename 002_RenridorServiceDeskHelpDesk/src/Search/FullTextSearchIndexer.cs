/*
 * Rebuilds full-text search indexes in bounded time slices and records how far each entity kind
 * got, so later runs can resume. IndexIfRequired sets a one-minute deadline and walks a fixed list
 * of entity kinds. For each kind, RequiresIndexing reads a progress record from a per-kind folder
 * under the instance's data folder. If that record asks for indexing, the matching repository's
 * Index receives it together with the shared deadline. IndexEntity pages through all rows of one
 * type through an NHibernate Search session, indexes them, and rewrites the progress file after
 * every page, so that file is the state carried between runs.
 */
#region Using Directives

using System;
using System.Linq;
using Renridor.ServiceDesk.DataAccess;
using Renridor.ServiceDesk.HelpDesk.ActivityTracking;
using Renridor.ServiceDesk.HelpDesk.Documents;
using Renridor.ServiceDesk.HelpDesk.Emails;
using Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Document = Renridor.ServiceDesk.HelpDesk.Documents.Document;
using Email = Renridor.ServiceDesk.HelpDesk.Emails.Email;
using Service = Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement.Service;
using System.IO;
using System.Runtime.Serialization;

#endregion

namespace Renridor.ServiceDesk.HelpDesk.Search
{
    /// <summary>
    /// Has no instance fields; everything a run needs comes from the container and from the
    /// progress files on disk.
    /// </summary>
    public class FullTextSearchIndexer
    {
        /// <summary>
        /// Rows fetched and indexed per page; page n covers rows n*40 to n*40+39, so a
        /// LastIndexedPage of 3 resumes at row 120.
        /// </summary>
        private const int PageSize = 40;
        /// <summary>
        /// Length in minutes of the time budget IndexIfRequired gives to one pass over the entity
        /// kinds.
        /// </summary>
        private const int Minutes = 1;

        /// <summary>
        /// Indexes rows of type T page by page, starting from progress.LastIndexedPage, until a
        /// page is empty or the clock passes finishAt, and saves progress after each page. The
        /// repository must be a DataRepositorySession whose NHibernate session is an
        /// IFullTextSession, and progress.File must name a writable path. The deadline is checked
        /// only after a page, so at least one page runs and a page already started is finished even
        /// past finishAt.
        /// </summary>
        public static void IndexEntity<T>(IDataRepository dataRepository, 
            FullTextSearchIndexerProgress progress, DateTime finishAt)
        {
            var session = dataRepository as DataRepositorySession;
            var fts = session.HibernateSession as NHibernate.Search.IFullTextSession;

            // Keeps the caller's cache mode and switches to Ignore so the bulk read of every row
            // does not go through the second-level cache; the saved mode is put back at the end.
            var cacheBefore = fts.CacheMode;
            fts.CacheMode = NHibernate.CacheMode.Ignore;
            var hasMoreResults = true;
            // Resumes from the page saved by the previous run of this kind.
            var indexedPage = progress.LastIndexedPage;
            // The loop runs while the clock has not passed finishAt and the page just fetched
            // returned at least one row. A short page still counts as having results, so the end
            // is found only by fetching one extra, empty page. Example with 95 rows from page 0:
            // pages 0, 1 and 2 index 40, 40 and 15 rows, page 3 is empty, and indexedPage ends at
            // 4.
            do 
            {
                // Reset before each fetch; only a returned row sets it back to true, which is what
                // ends the loop at the first empty page.
                hasMoreResults = false;
                foreach (var toIndex in session.GetAll(typeof(T)).GetItems(indexedPage*PageSize, PageSize))
                {
                    hasMoreResults = true;
                    fts.Index(toIndex);
                }
                
                // Advanced even after an empty page, so the saved value points one past the last
                // page fetched.
                indexedPage ++;

                // FileMode.Create truncates any existing file, so it holds just the latest
                // progress; writing after every page means an interrupted run repeats at most the
                // one page that was in flight.
                using (Stream stream = File.Open(progress.File, FileMode.Create))
                {
                    // Set here, after the page is indexed, so the saved value never claims a page
                    // that has not been indexed yet.
                    progress.LastIndexedPage = indexedPage;
                    var serializer = new DataContractSerializer(typeof(FullTextSearchIndexerProgress));
                    serializer.WriteObject(stream, progress);
                    stream.Flush();
                }
            }
            while (!(DateTime.Now > finishAt) && hasMoreResults);

            // Reached with hasMoreResults false only when the last fetch was empty; if the
            // deadline stopped the loop instead, RequiresIndexing is left as it was and the next
            // run continues from the saved page.
            if (!hasMoreResults)
            {
                using (Stream stream = File.Open(progress.File, FileMode.Create))
                {
                    // Once this record is read back, its false flag makes IndexIfRequired skip
                    // this kind without resolving its repository.
                    progress.RequiresIndexing = false;
                    progress.LastIndexedPage = indexedPage;

                    var serializer = new DataContractSerializer(typeof(FullTextSearchIndexerProgress));
                    serializer.WriteObject(stream, progress);
                    stream.Flush();
                }
            }

            // Restores the cache mode saved before the loop, so the session behaves as before for
            // the caller.
            fts.CacheMode = cacheBefore;
        }


        /// <summary>
        /// Spends up to one minute indexing entity kinds in a fixed order: configuration and
        /// template kinds first, then users, contacts, incidents, work orders, documents, history
        /// entries, emails and action logs. A kind is started only if the clock is still before
        /// finishAt. Every repository receives the same finishAt, so a kind with many rows can use
        /// up the rest of the budget and push the later kinds to a later call.
        /// </summary>
        public void IndexIfRequired()
        {
            // Computed once; every check below and every Index call share this one deadline.
            var finishAt = DateTime.Now.AddMinutes(Minutes);
            // Supplies the data folder that RequiresIndexing builds paths from and the database
            // name used in its error log.
            var gatherInstanceInfo = IoC.Container.Resolve<IGatherInstanceInfo>();

            var toIndex = RequiresIndexing(gatherInstanceInfo, typeof(RegularUser).Name);
            // Each block re-reads the clock, so once the deadline passes every remaining kind is
            // skipped for this call; their progress files stay untouched and they are reached
            // again on the next call.
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(IncidentTemplate).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof (IncidentTemplate));
                    var incidentTemplateRepository = IoC.Container.Resolve<IncidentTemplateRepository>();
                    // The repository gets the progress record itself, including its File path,
                    // together with the deadline.
                    incidentTemplateRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(IncidentTemplate));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(DocumentTemplate).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(DocumentTemplate));
                    var documentTemplateRepository = IoC.Container.Resolve<DocumentTemplateRepository>();
                    documentTemplateRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(DocumentTemplate));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(EmailTemplate).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(EmailTemplate));
                    var emailTemplateRepository = IoC.Container.Resolve<EmailTemplateRepository>();
                    emailTemplateRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(EmailTemplate));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(UserTemplate).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(UserTemplate));
                    var userTemplateRepository = IoC.Container.Resolve<UserTemplateRepository>();
                    userTemplateRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(UserTemplate));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(ContactTemplate).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(ContactTemplate));
                    var contactTemplateRepository = IoC.Container.Resolve<ContactTemplateRepository>();
                    contactTemplateRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(ContactTemplate));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(PredefinedView).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(PredefinedView));
                    var predefinedViewRepository = IoC.Container.Resolve<PredefinedViewRepository>();
                    predefinedViewRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(PredefinedView));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(EmailNotification).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(EmailNotification));
                    var emailNotificationRepository = IoC.Container.Resolve<EmailNotificationRepository>();
                    emailNotificationRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(EmailNotification));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(EmailAccount).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(EmailAccount));
                    var emailAccountRepository = IoC.Container.Resolve<EmailAccountRepository>();
                    emailAccountRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(EmailAccount));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(WorkOrderTemplate).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(WorkOrderTemplate));
                    var workOrderTemplateRepository = IoC.Container.Resolve<WorkOrderTemplateRepository>();
                    workOrderTemplateRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(WorkOrderTemplate));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(BusinessUnitTemplate).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(BusinessUnitTemplate));
                    var businessUnitTemplateRepository = IoC.Container.Resolve<BusinessUnitTemplateRepository>();
                    businessUnitTemplateRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(BusinessUnitTemplate));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(BusinessUnit).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(BusinessUnit));
                    var businessUnitRepository = IoC.Container.Resolve<BusinessUnitRepository>();
                    businessUnitRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(BusinessUnit));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(Language).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(Language));
                    var languageRepository = IoC.Container.Resolve<LanguageRepository>();
                    languageRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(Language));
                }
            }
            if (DateTime.Now < finishAt)
            {
                // Service is the ServiceLevelManagement type named by the alias at the top; its
                // short Name selects the folder lucene/Service.
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(Service).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(Service));
                    var serviceRepository = IoC.Container.Resolve<ServiceRepository>();
                    serviceRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(Service));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(ServiceLevel).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(ServiceLevel));
                    var serviceLevelRepository = IoC.Container.Resolve<ServiceLevelRepository>();
                    serviceLevelRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(ServiceLevel));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(ServiceLevelAgreement).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(ServiceLevelAgreement));
                    var serviceLevelAgreementRepository = IoC.Container.Resolve<ServiceLevelAgreementRepository>();
                    serviceLevelAgreementRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(ServiceLevelAgreement));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(Role).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(Role));
                    var roleRepository = IoC.Container.Resolve<RoleRepository>();
                    roleRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(Role));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(Category).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(Category));
                    var categoryRepository = IoC.Container.Resolve<CategoryRepository>();
                    categoryRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(Category));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(ClosureClassification).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(ClosureClassification));
                    var closureClassificationRepository = IoC.Container.Resolve<ClosureClassificationRepository>();
                    closureClassificationRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(ClosureClassification));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(Origin).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(Origin));
                    var originRepository = IoC.Container.Resolve<OriginRepository>();
                    originRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(Origin));
                }
            }
            if (DateTime.Now < finishAt)
            {
                // The kind name passed is the type's short name, so RegularUser progress lives in
                // a folder named after that type, not after UserRepository.
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(RegularUser).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(RegularUser));
                    var userRepository = IoC.Container.Resolve<UserRepository>();
                    userRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(RegularUser));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(ContactUser).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(ContactUser));
                    var contactRepository = IoC.Container.Resolve<ContactRepository>();
                    contactRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(ContactUser));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(Incident).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(Incident));
                    var incidentRepository = IoC.Container.Resolve<IncidentRepository>();
                    incidentRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(Incident));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(WorkOrder).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(WorkOrder));
                    var workOrderRepository = IoC.Container.Resolve<WorkOrderRepository>();
                    workOrderRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(WorkOrder));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(Document).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(Document));
                    var documentRepository = IoC.Container.Resolve<DocumentRepository>();
                    documentRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(Document));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(WorkOrderHistoryEntry).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(WorkOrderHistoryEntry));
                    var workOrderHistoryRepository = IoC.Container.Resolve<WorkOrderHistoryEntryRepository>();
                    workOrderHistoryRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(WorkOrderHistoryEntry));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(IncidentHistoryEntry).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(IncidentHistoryEntry));
                    var incidentHistoryRepository = IoC.Container.Resolve<IncidentHistoryEntryRepository>();
                    incidentHistoryRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(IncidentHistoryEntry));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(Email).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(Email));
                    var emailRepository = IoC.Container.Resolve<EmailRepository>();
                    emailRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(Email));
                }
            }
            if (DateTime.Now < finishAt)
            {
                toIndex = RequiresIndexing(gatherInstanceInfo, typeof(ActionLog).Name);
                if (toIndex.RequiresIndexing)
                {
                    Logger.Debug(this, "Started indexing object [{0}]", typeof(ActionLog));
                    var actionLogRepository = IoC.Container.Resolve<ActionLogRepository>();
                    actionLogRepository.Index(toIndex, finishAt);
                    Logger.Debug(this, "Finished reindexing object [{0}]", typeof(ActionLog));
                }
            }
        }

        /// <summary>
        /// Decides from files on disk whether one entity kind needs indexing and where its progress
        /// is stored. A missing folder means nothing to do. A folder with fewer than two files
        /// gives a record built for the progress path without reading it. Otherwise the saved
        /// record is deserialized when the progress file exists.
        /// </summary>
        public FullTextSearchIndexerProgress RequiresIndexing(IGatherInstanceInfo gatherInstanceInfo, string entityName)
        {
            // For a data folder of /data and the kind Incident, this gives /data/lucene/Incident, and
            // the file is /data/lucene/Incident/progress.
            var indexFolder = Path.Combine(gatherInstanceInfo.DataFolder, "lucene", entityName);
            var file = Path.Combine(indexFolder, "progress");

            var directory = new DirectoryInfo(indexFolder);
            // A kind with no index folder is reported as not needing indexing, and the returned
            // record has no File path.
            if (!directory.Exists)
            {
                return new FullTextSearchIndexerProgress() { RequiresIndexing = false };
            }

            // GetFiles lists only files directly in the folder, not in subfolders, and the count
            // includes the progress file itself. With zero or one file present, the stored
            // progress is not read, and the result comes from the constructor that takes the path.
            if (directory.GetFiles().Length < 2)
            {
                return new FullTextSearchIndexerProgress(file);
            }

            // Fallback result, returned unchanged when the progress file does not exist or cannot
            // be read.
            var result = new FullTextSearchIndexerProgress(file);
            try
            {
                if (File.Exists(file))
                {
                    using (Stream stream = File.OpenRead(file))
                    {
                        var serializer = new DataContractSerializer(typeof(FullTextSearchIndexerProgress));
                        // Reads back the same contract type that IndexEntity writes, including
                        // LastIndexedPage and RequiresIndexing.
                        result = serializer.ReadObject(stream) as FullTextSearchIndexerProgress;
                        // Overwrites whatever path was deserialized, so later writes go to the
                        // path computed here.
                        result.File = file;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from opening or reading the file are logged with the database name, file
                // and kind rather than thrown, and the method still returns result.
                Logger.Error(this, ex,
                             "Exception while checking if instance requires indexing for instance [{0}], at accessing file [{1}], entity [{2}]",
                             gatherInstanceInfo.DatabaseName, file, entityName);
            }
            return result;
        }
    }
}
