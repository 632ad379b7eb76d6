/*
 * Builds one container, the first time any test setup runs, and keeps it in a static field for
 * every later test in the process. Before each test it restarts the unit of work and logs in a
 * fixed user, and it finishes the unit of work after the test. Helpers build, save, soft-delete
 * and inspect entities. Save and SoftDelete each commit a single change in their own transaction.
 * NewIncident chains NewUnit, NewContact and Save into a valid object graph. Data, UnitOfWork and
 * Container all read the static container, so setup must run before any helper.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Configuration;
using System.Data.Common;
using System.IO;
using NUnit.Framework;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.HelpDesk.Configuration;
using Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Web;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    /// <summary>
    /// Tests on the PostgreSQL database of the test configuration, started once as the example
    /// starts it. Each test has its own unit of work, logged in as the administrator.
    /// </summary>
    public abstract class DatabaseTest
    {
        /// <summary>
        /// The help desk's address, which its web front end (the caller) hands in.
        /// </summary>
        public class CallerUrlProvider : IApplicationUrlProvider
        {
            public string GetApplicationUrl()
            {
                return "http://127.0.0.1/desk/";
            }

            public string GetResetPasswordUrl(string guid)
            {
                // Appends the reset query to the fixed application URL, so a guid g yields that
                // base followed by reset?guid=g.
                return GetApplicationUrl() + "reset?guid=" + guid;
            }
        }

        /// <summary>
        /// Static so that it outlives a single fixture: every fixture deriving from this class
        /// shares the one startup.
        /// </summary>
        private static IoCContainer _container;

        protected IoCContainer Container
        {
            get { return _container; }
        }

        protected IDataRepository Data
        {
            // Resolved again on every access rather than cached, so callers get whatever the
            // container hands out after each Restart.
            get { return _container.Resolve<IDataRepository>(); }
        }

        protected IUnitOfWork UnitOfWork
        {
            get { return _container.Resolve<IUnitOfWork>(); }
        }

        [SetUp]
        public void StartUnitOfWork()
        {
            // Only the first setup in the process pays for startup; later tests skip straight to
            // the per-test steps below.
            if (_container == null)
            {
                string connectionString = ConfigurationManager.ConnectionStrings["helpdesk"].ConnectionString;
                // DbConnectionStringBuilder parses the connection string so the Database value can
                // name a temp data directory per database: a database D gives the folder
                // helpdesk-data-D under the temp path. The indexer throws ArgumentException if the
                // string has no Database key.
                string database = (string) new DbConnectionStringBuilder { ConnectionString = connectionString }["Database"];
                _container = HelpDeskStartup.Start(connectionString, Path.Combine(Path.GetTempPath(), "helpdesk-data-" + database));
                // Registered after Start returns, with application scope, under the key the web
                // layer resolves its URL provider by.
                _container.RegisterObject("Web.ApplicationUrlProvider", typeof (CallerUrlProvider), ObjectScope.Application, null);
            }
            // Assigned on every test so code reaching the container through the static IoC
            // accessor sees this same instance.
            IoC.Container = _container;
            // Runs after the container is in place, so each test begins with a fresh unit of work.
            UnitOfWork.Restart();
            // Logs in the user with ID 2 after the restart; entities saved later record that ID as
            // creator unless a test switches users.
            _container.Resolve<IdentityContext>().AuthenticatedUser = _container.Resolve<UserRepository>().GetBaseUserByID(2);
        }

        [TearDown]
        public void FinishUnitOfWork()
        {
            UnitOfWork.Finish();
        }

        protected static string Unique(string name)
        {
            // "N" formats the GUID as 32 hex digits without hyphens, so the suffix is ten hex
            // characters, as in "Account 3f2a9c0b1d". Callers that need a username or uid strip
            // the space.
            return name + " " + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        protected static string Day(DateTime time)
        {
            // Invariant culture and a 24-hour pattern give year-month-day hour:minute:second
            // whatever the machine's locale.
            return time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        protected static NameValueCollection Filter(params object[] keysAndValues)
        {
            NameValueCollection parameters = new NameValueCollection();
            // Even positions are keys and the following items their values, so
            // Filter("maxresults", 1) yields maxresults=1. An odd count throws
            // IndexOutOfRangeException when reading the missing value. A non-string key throws
            // InvalidCastException. Adding a key twice joins both values with a comma.
            for (int i = 0; i < keysAndValues.Length; i += 2)
                parameters.Add((string) keysAndValues[i], Convert.ToString(keysAndValues[i + 1], CultureInfo.InvariantCulture));
            return parameters;
        }

        protected static long[] IDs(IEnumerable entities)
        {
            // Keeps the source order; SortedIDs orders ascending so that order-free results can be
            // compared against Sorted. Cast throws if an element is not an IEntity.
            return entities.Cast<IEntity>().Select(e => e.ID).ToArray();
        }

        protected static long[] SortedIDs(IEnumerable entities)
        {
            return entities.Cast<IEntity>().Select(e => e.ID).OrderBy(id => id).ToArray();
        }

        protected static long[] Sorted(params IEntity[] entities)
        {
            return entities.Select(e => e.ID).OrderBy(id => id).ToArray();
        }

        protected static string[] Errors(IValidatable entity)
        {
            // Returns the text of each check-in validation error; Message produces the same text
            // for an expected error, so the two can be compared as strings.
            return entity.ValidateForCheckin().Errors.Select(e => e.ToString()).ToArray();
        }

        protected static string Message(ILabel label, params object[] args)
        {
            return new ConstraintViolation(label, args).ToString();
        }

        protected void SoftDelete(IEntity entity)
        {
            // The delete is committed in its own transaction, separately from the rest of the
            // test's unit of work.
            using (ITransaction transaction = UnitOfWork.BeginTransaction())
            {
                Data.Delete(entity);
                transaction.Commit();
            }
        }

        protected RegularUser NewAgent()
        {
            RegularUser agent = Container.CreateEntity<RegularUser>();
            // The space is removed so the username can serve as the local part of the mail
            // address, keeping both unique per call.
            agent.Username = Unique("agent").Replace(" ", "");
            agent.Data.Email = agent.Username + "@example.org";
            return Save(agent);
        }

        /// <summary>
        /// A tag the user gave an entity; nothing in the libraries writes tags.
        /// </summary>
        protected void Tag(long userId, EntityType type, long entityId, string tag)
        {
            // Raw SQL on the repository's session: the id comes from the tags_seq sequence and the
            // entity type is stored as its long value. No transaction is opened here, so the row
            // goes in under whatever the current session holds.
            Data.Session.CreateSQLQuery("INSERT INTO tags (id, userid, entitytype, entityid, name) VALUES (nextval('tags_seq'), :user, :type, :entity, :tag)")
                .SetParameter("user", userId).SetParameter("type", (long) type).SetParameter("entity", entityId).SetParameter("tag", tag)
                .ExecuteUpdate();
        }

        /// <summary>
        /// Adds and commits in one transaction, then returns the same instance so creation and
        /// saving chain in one expression.
        /// </summary>
        protected T Save<T>(T entity) where T : IEntity
        {
            using (ITransaction transaction = UnitOfWork.BeginTransaction())
            {
                Data.Add(entity);
                transaction.Commit();
            }
            return entity;
        }

        protected ContactUser NewContact(BusinessUnit account)
        {
            ContactUser contact = Container.CreateEntity<ContactUser>();
            contact.Username = Unique("contact").Replace(" ", "");
            contact.Data.Email = contact.Username + "@example.org";
            // The contact is saved before it joins the account. The membership change itself is
            // not saved here, so the caller must save the account afterwards.
            Save(contact);
            account.Data.AddMember(contact);
            return contact;
        }

        protected BusinessUnit NewUnit(BusinessUnitType type, string name)
        {
            BusinessUnit unit = Container.CreateEntity<BusinessUnit>();
            unit.Name = Unique(name);
            unit.BusinessUnitType = type;
            // Only units of type Team are marked assignable.
            unit.Data.AssignableTeam = type == BusinessUnitType.Team;
            return Save(unit);
        }

        /// <summary>
        /// A valid new incident of a new contact of a new account, for a new team.
        /// </summary>
        protected Incident NewIncident(string title)
        {
            // Order matters: the account exists before the contact joins it, and the account is
            // saved again afterwards to store that membership. The incident is returned unsaved,
            // so tests can change or validate it first.
            BusinessUnit account = NewUnit(BusinessUnitType.Account, "Account");
            Incident incident = Container.CreateEntity<Incident>();
            incident.Data.Title = title;
            incident.Data.Contact = NewContact(account);
            incident.Data.Account = Save(account);
            incident.Data.Team = NewUnit(BusinessUnitType.Team, "Team");
            incident.Data.Service = Container.Resolve<ServiceRepository>().GetDefaultService();
            return incident;
        }
    }
}
