/*
 * Starts the help desk from the "helpdesk" connection string and the "dataFolder" app setting. In
 * one transaction it adds a contact, an account that holds the contact, an assignable team, and an
 * incident tied to all three with the default service, then commits. It then restarts the unit of
 * work, loads the incident by the ID that Add returned, prints its fields and history count, and
 * finishes the unit of work.
 */
using System;
using System.Configuration;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.HelpDesk.Configuration;
using Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

namespace Renridor.ServiceDesk.Example
{
    /// <summary>
    /// Plays the help desk's caller: starts the libraries, records an incident for a contact of an
    /// account, handled by a team, and reads it back.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            IoCContainer container = HelpDeskStartup.Start(
                ConfigurationManager.ConnectionStrings["helpdesk"].ConnectionString,
                ConfigurationManager.AppSettings["dataFolder"]);
            IDataRepository data = container.Resolve<IDataRepository>();
            // The tick count makes the user name, e-mail and business-unit names differ on each
            // run, so reruns do not reuse them.
            string suffix = DateTime.Now.Ticks.ToString();

            long incidentID;
            using (ITransaction transaction = container.Resolve<IUnitOfWork>().BeginTransaction())
            {
                ContactUser contact = container.CreateEntity<ContactUser>();
                contact.Username = "ann" + suffix;
                contact.Data.FirstName = "Ann";
                contact.Data.Email = "ann" + suffix + "@example.org";
                data.Add(contact);

                BusinessUnit account = container.CreateEntity<BusinessUnit>();
                account.Name = "Example Ltd " + suffix;
                account.Data.AddMember(contact);
                data.Add(account);

                BusinessUnit team = container.CreateEntity<BusinessUnit>();
                team.Name = "First line " + suffix;
                team.BusinessUnitType = BusinessUnitType.Team;
                team.Data.AssignableTeam = true;
                data.Add(team);

                Incident incident = container.CreateEntity<Incident>();
                incident.Data.Title = "Printer does not print";
                incident.Data.Contact = contact;
                incident.Data.Account = account;
                incident.Data.Team = team;
                incident.Data.Service = container.Resolve<ServiceRepository>().GetDefaultService();
                // The check-in validation result is only printed; Add and Commit still run whether
                // or not it is valid.
                Console.WriteLine("Valid: " + incident.ValidateForCheckin().IsValid);
                incidentID = data.Add(incident);
                transaction.Commit();
            }

            // After the commit the incident is fetched again by ID instead of reusing the object
            // built above.
            container.Resolve<IUnitOfWork>().Restart();
            Incident stored = container.Resolve<IncidentRepository>().GetByID(incidentID);
            // {7} adds "y" or "ies" to "entr". For example, Count 1 prints "1 history entry" and
            // Count 2 prints "2 history entries".
            Console.WriteLine("Incident {0}: {1} ({2}), contact {3}, account {4}, team {5}, {6} history entr{7}",
                stored.ID, stored.Data.Title, stored.Data.Status, stored.Data.Contact.Username, stored.Data.Account.Name,
                stored.Data.Team.Name, stored.HistoryEntries.Count, stored.HistoryEntries.Count == 1 ? "y" : "ies");
            container.Resolve<IUnitOfWork>().Finish();
        }
    }
}
