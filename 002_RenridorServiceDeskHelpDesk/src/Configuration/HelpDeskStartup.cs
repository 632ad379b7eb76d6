using System;
using System.Configuration;
using System.IO;
using log4net.Config;
using NHibernate.Event;
using NHibernate.Search;
using NHibernate.Tool.hbm2ddl;
using Renridor.ServiceDesk.DataAccess;
using Renridor.ServiceDesk.HelpDesk.Documents;
using Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using NHibernateConfiguration = NHibernate.Cfg.Configuration;

namespace Renridor.ServiceDesk.HelpDesk.Configuration
{
    /// <summary>
    /// Starts the help-desk libraries for their caller: logging, the container (IoC.Container), the
    /// database on PostgreSQL with its schema brought up to the mappings and the rows the code
    /// expects, and a unit of work for the calling thread.
    /// </summary>
    public static class HelpDeskStartup
    {
        public static IoCContainer Start(string connectionString, string dataFolder)
        {
            // Logging is configured by the caller's log4net section, when it has one.
            if (ConfigurationManager.GetSection("log4net") != null)
                XmlConfigurator.Configure();
            // The code works with UTC and with DateTime.MaxValue, which the driver otherwise refuses
            // for columns without a time zone.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

            IoCContainer container = new IoCContainer(typeof (IoC).Assembly, typeof (HelpDeskStartup).Assembly);
            IoC.Container = container;
            ExecutionPolicy.IsRunningInProductionEnvironment = true;

            InstanceInfo instanceInfo = container.Resolve<InstanceInfo>();
            instanceInfo.ConnectionString = connectionString;
            instanceInfo.DataFolder = dataFolder.EndsWith("/") || dataFolder.EndsWith("\\") ? dataFolder : dataFolder + "/";

            NHibernateConfiguration configuration = new NHibernateConfiguration();
            configuration.SetProperty(NHibernate.Cfg.Environment.ConnectionDriver, typeof (NHibernate.Driver.NpgsqlDriver).AssemblyQualifiedName);
            configuration.SetProperty(NHibernate.Cfg.Environment.Dialect, typeof (PostgreSqlDialect).AssemblyQualifiedName);
            configuration.SetProperty(NHibernate.Cfg.Environment.ConnectionString, connectionString);
            configuration.SetProperty(NHibernate.Cfg.Environment.Hbm2ddlKeyWords, "auto-quote");
            // Entities are loaded eagerly; joining only the nearest associations keeps the queries
            // within PostgreSQL's limits, the rest come by their own selects.
            configuration.SetProperty(NHibernate.Cfg.Environment.MaxFetchDepth, "1");
            configuration.AddAssembly(typeof (HelpDeskStartup).Assembly);
            // Full-text indexes: one folder per indexed entity class under <data folder>/lucene,
            // written with the analyzer the repositories parse their queries with.
            configuration.SetProperty("hibernate.search.default.indexBase", Path.Combine(instanceInfo.DataFolder, "lucene"));
            configuration.SetProperty("hibernate.search.analyzer", typeof (WhitespaceAndAtSymbolAnalyzer).AssemblyQualifiedName);
            FullTextIndexEventListener indexListener = new FullTextIndexEventListener();
            configuration.AppendListeners(ListenerType.PostInsert, new IPostInsertEventListener[] { indexListener });
            configuration.AppendListeners(ListenerType.PostUpdate, new IPostUpdateEventListener[] { indexListener });
            configuration.AppendListeners(ListenerType.PostDelete, new IPostDeleteEventListener[] { indexListener });
            new SchemaUpdate(configuration).Execute(false, true);
            container.Resolve<HibernateSessionFactory>().SessionFactory = configuration.BuildSessionFactory();

            container.Resolve<IUnitOfWork>().Start();
            WriteExpectedRows(container);
            return container;
        }

        /// <summary>
        /// On a new database, writes the rows that the code finds by ID or by name: the system
        /// user (1), the administrator (2, with a random password to be reset) and the anonymous
        /// user, the English language, the notification rules 1-10, the default service and
        /// service level, a user and a contact template, the default knowledge-base namespace
        /// (document 1), and database version 1.
        /// </summary>
        private static void WriteExpectedRows(IoCContainer container)
        {
            IDataRepository dataRepository = container.Resolve<IDataRepository>();
            if (dataRepository.GetAll(typeof (DatabaseVersion)).Count > 0)
                return;

            using (ITransaction transaction = container.Resolve<IUnitOfWork>().BeginTransaction())
            {
                AddUser<SystemUser>(container, "system");
                AddUser<Administrator>(container, "admin");
                AddUser<AnonymousUser>(container, "anonymous");

                Language english = container.CreateEntity<Language>();
                english.Name = "English (International)";
                dataRepository.Add(english);

                string[] rules = { "Incident created", "Incident assignee changed", "Incident team changed", "Incident status changed to New",
                                   "Incident status changed to In progress", "Incident status changed to Waiting", "Incident status changed to Resolved",
                                   "Incident status changed to Completed", "Incident status changed to Closed", "Incident updated" };
                foreach (string name in rules)
                {
                    NotificationRule rule = container.CreateEntity<NotificationRule>();
                    rule.Name = name;
                    rule.Active = true;
                    dataRepository.Add(rule);
                }

                Service service = container.CreateEntity<Service>();
                service.Name = "Default service";
                dataRepository.Add(service);

                ServiceLevel serviceLevel = container.CreateEntity<ServiceLevel>();
                serviceLevel.Name = "Default service level";
                dataRepository.Add(serviceLevel);

                UserTemplate userTemplate = container.CreateEntity<UserTemplate>();
                userTemplate.Name = "Default user template";
                dataRepository.Add(userTemplate);

                ContactTemplate contactTemplate = container.CreateEntity<ContactTemplate>();
                contactTemplate.Name = "Default contact template";
                dataRepository.Add(contactTemplate);

                Document knowledgeBase = container.CreateEntity<Document>();
                knowledgeBase.Data.Title = "Knowledge base";
                knowledgeBase.Data.DocumentType = DocumentType.Namespace;
                dataRepository.Add(knowledgeBase);

                DatabaseVersion version = container.CreateEntity<DatabaseVersion>();
                version.VersionNumber = "1";
                version.Major = 1;
                version.InputDate = DateTime.UtcNow;
                dataRepository.Add(version);

                transaction.Commit();
            }
        }

        private static void AddUser<T>(IoCContainer container, string username) where T : User
        {
            T user = container.CreateEntity<T>();
            user.Username = username;
            user.Password = new Password(9);
            container.Resolve<IDataRepository>().Add(user);
        }
    }
}
