using System;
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
                return GetApplicationUrl() + "reset?guid=" + guid;
            }
        }

        private static IoCContainer _container;

        protected IoCContainer Container
        {
            get { return _container; }
        }

        protected IDataRepository Data
        {
            get { return _container.Resolve<IDataRepository>(); }
        }

        protected IUnitOfWork UnitOfWork
        {
            get { return _container.Resolve<IUnitOfWork>(); }
        }

        [SetUp]
        public void StartUnitOfWork()
        {
            if (_container == null)
            {
                string connectionString = ConfigurationManager.ConnectionStrings["helpdesk"].ConnectionString;
                string database = (string) new DbConnectionStringBuilder { ConnectionString = connectionString }["Database"];
                _container = HelpDeskStartup.Start(connectionString, Path.Combine(Path.GetTempPath(), "helpdesk-data-" + database));
                _container.RegisterObject("Web.ApplicationUrlProvider", typeof (CallerUrlProvider), ObjectScope.Application, null);
            }
            IoC.Container = _container;
            UnitOfWork.Restart();
            _container.Resolve<IdentityContext>().AuthenticatedUser = _container.Resolve<UserRepository>().GetBaseUserByID(2);
        }

        [TearDown]
        public void FinishUnitOfWork()
        {
            UnitOfWork.Finish();
        }

        protected static string Unique(string name)
        {
            return name + " " + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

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
            Save(contact);
            account.Data.AddMember(contact);
            return contact;
        }

        protected BusinessUnit NewUnit(BusinessUnitType type, string name)
        {
            BusinessUnit unit = Container.CreateEntity<BusinessUnit>();
            unit.Name = Unique(name);
            unit.BusinessUnitType = type;
            unit.Data.AssignableTeam = type == BusinessUnitType.Team;
            return Save(unit);
        }

        /// <summary>
        /// A valid new incident of a new contact of a new account, for a new team.
        /// </summary>
        protected Incident NewIncident(string title)
        {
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
