/*
 * Exercises the incident entity against the database: saving and reading back, the history entry
 * added on each save, the change flags, clean-up of the description in the conversation, check-in
 * validation, building from a template and soft deletion. Reads after UnitOfWork.Restart go
 * through a new unit of work, so they check stored values rather than the objects the test holds.
 */
using System;
using System.Linq;
using NUnit.Framework;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.Infrastructure.DataAccess;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    [TestFixture]
    public class IncidentTests : DatabaseTest
    {
        [Test]
        public void CreateSaveAndReadBackAnIncident()
        {
            Incident incident = NewIncident("Printer does not print");
            // A fresh incident from NewIncident passes check-in validation as it is.
            Assert.IsTrue(incident.ValidateForCheckin().IsValid);
            Save(incident);

            UnitOfWork.Restart();
            Incident stored = Container.Resolve<IncidentRepository>().GetByID(incident.ID);
            Assert.AreEqual("Printer does not print", stored.Data.Title);
            Assert.AreEqual(Status.New, stored.Data.Status);
            Assert.AreEqual(incident.Data.Contact.ID, stored.Data.Contact.ID);
            Assert.AreEqual(1, stored.HistoryEntries.Count);
            // The open history entry ends at DateTime.MaxValue; only the dates are compared.
            Assert.AreEqual(DateTime.MaxValue.Date, stored.HistoryEntries[0].EndedOn.Date);
            Assert.AreEqual(2, stored.CreatedBy.ID);
        }

        [Test]
        public void EditingAddsHistoryEndsTheLastEntryAndTracksChanges()
        {
            Incident incident = Save(NewIncident("Mail is slow"));
            UnitOfWork.Restart();
            // The edit is made on an incident reloaded from the database, as a stored incident
            // would be edited.
            incident = Container.Resolve<IncidentRepository>().GetByID(incident.ID);

            incident.Data.Status = Status.Inprogress;
            // The description holds an onclick attribute and a Script element with odd case. The
            // assertion at the end expects both removed and the b element kept as "<b>300</b>".
            incident.Data.Description = "The queue holds <b onclick=\"expand()\">300</b> mails.<Script>expand()</Script>";
            Save(incident);

            // The flags are read after Save: only the status was changed.
            Assert.IsTrue(incident.StatusHasChanged);
            Assert.IsFalse(incident.PriorityHasChanged);
            UnitOfWork.Restart();
            Incident stored = Container.Resolve<IncidentRepository>().GetByID(incident.ID);
            Assert.AreEqual(2, stored.HistoryEntries.Count);
            // The second save ended the first entry, so its end is now well below
            // DateTime.MaxValue.
            Assert.Less(stored.HistoryEntries[0].EndedOn, DateTime.MaxValue.AddDays(-1));
            Assert.AreEqual(Status.New, stored.HistoryEntries[0].Data.Status);
            Assert.AreEqual(Status.Inprogress, stored.HistoryEntries[1].Data.Status);
            IncidentConversationHistory conversation = IncidentConversationHistory.CreateFrom(stored.Data.Conversation);
            Assert.AreEqual("The queue holds <b>300</b> mails.", conversation.Items.Single().Description);
        }

        [Test]
        public void ValidationNamesTheMissingTeamAndTheForeignContact()
        {
            Incident incident = NewIncident("No team");
            incident.Data.Team = null;
            // A contact from a different account makes validation report
            // ContactMustBeMemberOfAccount next to the missing team.
            incident.Data.Contact = NewContact(NewUnit(BusinessUnitType.Account, "Other account"));

            string[] errors = incident.ValidateForCheckin().Errors.Select(e => e.ToString()).ToArray();

            CollectionAssert.Contains(errors, IncidentValidationLabels.TeamMustBeAssigned.ToString());
            CollectionAssert.Contains(errors, IncidentValidationLabels.ContactMustBeMemberOfAccount.ToString());
        }

        [Test]
        public void TemplateConstructsAnIncident()
        {
            IncidentTemplate template = Container.CreateEntity<IncidentTemplate>();
            template.Name = Unique("Printer template");
            template.Data.Title = "Printer";
            template.Data.Priority = Priority.High;
            Save(template);

            // ConstructEntity copies the template's title and priority and links back to the very
            // same template instance.
            Incident incident = template.ConstructEntity();

            Assert.AreEqual("Printer", incident.Data.Title);
            Assert.AreEqual(Priority.High, incident.Data.Priority);
            Assert.AreSame(template, incident.IncidentTemplate);
        }

        [Test]
        public void ClosedIncidentIsSoftDeleted()
        {
            Incident incident = NewIncident("Old request");
            // The incident is closed before it is soft-deleted.
            incident.Data.Status = Status.Closed;
            Save(incident);
            SoftDelete(incident);

            UnitOfWork.Restart();
            // After a soft delete, GetNotDeletedByID returns null while GetDeletedByID still loads
            // the incident with its data.
            Assert.IsNull(Container.Resolve<IncidentRepository>().GetNotDeletedByID(incident.ID));
            Incident deleted = Container.Resolve<IncidentRepository>().GetDeletedByID(incident.ID);
            Assert.AreEqual(Status.Closed, deleted.Data.Status);
        }
    }
}
