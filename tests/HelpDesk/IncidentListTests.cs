/*
 * Each test builds its own team, incidents or history entries and limits every list to them with a
 * "team" or "Incident.ID" key, so rows from other tests stay out. Results are compared as sorted
 * ID arrays. Keys with several values take comma-separated strings. Date keys take a day, a
 * comma-separated range whose sides may be empty, or a ge/le bound. The list variants split rows
 * by their Deleted and HiddenIncident flags and by team or account arrays.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using NUnit.Framework;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    /// <summary>
    /// Incident lists (the filter keys of IncidentRepository.ConstructFilteredQuery and the list
    /// variants) and the incident history queries.
    /// </summary>
    [TestFixture]
    public class IncidentListTests : DatabaseTest
    {
        /// <summary>
        /// Resolved from the container on each access instead of being cached in a field.
        /// </summary>
        private IncidentRepository Incidents
        {
            get { return Container.Resolve<IncidentRepository>(); }
        }

        private IncidentHistoryEntryRepository History
        {
            get { return Container.Resolve<IncidentHistoryEntryRepository>(); }
        }

        /// <summary>
        /// Starts from NewIncident and only swaps the team; the incident is not saved, so callers
        /// can set more fields before Save.
        /// </summary>
        private Incident NewIncidentOfTeam(string title, BusinessUnit team)
        {
            Incident incident = NewIncident(title);
            incident.Data.Team = team;
            return incident;
        }

        /// <summary>
        /// Sets the Name property by reflection to a unique name, then saves. T must have a public
        /// settable Name, or GetProperty returns null and the SetValue call throws
        /// NullReferenceException.
        /// </summary>
        private T NewNamed<T>(string name) where T : IEntity
        {
            T entity = Container.CreateEntity<T>();
            typeof (T).GetProperty("Name").SetValue(entity, Unique(name), null);
            return Save(entity);
        }

        [Test]
        public void ListsTheIncidentsOfATeamByStatus()
        {
            Incident open = Save(NewIncident("Printer jams"));
            // Both incidents share one team, so only the status key can tell them apart.
            Incident closed = NewIncidentOfTeam("Toner is empty", open.Data.Team);
            closed.Data.Status = Status.Closed;
            Save(closed);

            // Enum values are passed as long, next to the team ID.
            IQueryResult result = Incidents.GetByFilter(Filter("team", open.Data.Team.ID, "status", (long) Status.New));

            CollectionAssert.AreEqual(new[] { open.ID }, SortedIDs(result));
        }

        [Test]
        public void EachIdKeyNarrowsTheList()
        {
            BusinessUnit team = NewUnit(BusinessUnitType.Team, "Team");
            ContactUser agent = NewContact(team);
            Category category = NewNamed<Category>("Category");
            ClosureClassification closure = NewNamed<ClosureClassification>("Closure");
            Origin origin = NewNamed<Origin>("Origin");

            Incident a = NewIncidentOfTeam("A", team);
            a.Data.Priority = Priority.High;
            a.Data.User = agent;
            a.Data.AddCategory(category);
            a.Data.ClosureClassification = closure;
            a.Data.Origin = origin;
            // Making the agent the creator as well as the assigned user lets both the "user" key
            // and the "createdby" key pick out a.
            a.CreatedBy = agent;
            Save(a);
            Incident b = NewIncidentOfTeam("B", team);
            b.Data.Status = Status.Inprogress;
            b.Data.Priority = Priority.Low;
            // b gets no service: the empty key list still returns it, while the "service" key
            // returns only a.
            b.Data.Service = null;
            Save(b);

            // Prepends the team key to the given pairs. For example, list({"priority", High})
            // queries Filter("team", team.ID, "priority", High). The team key limits every case to
            // a and b.
            Func<object[], long[]> list = keys => SortedIDs(Incidents.GetByFilter(Filter(new object[] { "team", team.ID }.Concat(keys).ToArray())));
            CollectionAssert.AreEqual(Sorted(a, b), list(new object[0]));
            // A comma-separated status list keeps b only.
            CollectionAssert.AreEqual(Sorted(b), list(new object[] { "status", "2,6" }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "priority", (long) Priority.High }));
            // The "id" key takes a comma-separated list of IDs.
            CollectionAssert.AreEqual(Sorted(a, b), list(new object[] { "id", a.ID + "," + b.ID }));
            // Only a comes back for a's contact, so each NewIncident gets its own contact.
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "contact", a.Data.Contact.ID }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "user", agent.ID }));
            // Likewise, only b comes back for b's account, so a's account differs.
            CollectionAssert.AreEqual(Sorted(b), list(new object[] { "account", b.Data.Account.ID }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "category", category.ID }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "closureclassification", closure.ID }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "origin", origin.ID }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "createdby", agent.ID }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "service", a.Data.Service.ID }));
        }

        [Test]
        public void DateKeysAndTheResultCap()
        {
            DateTime now = DateTime.UtcNow;
            BusinessUnit team = NewUnit(BusinessUnitType.Team, "Team");
            Incident a = NewIncidentOfTeam("A", team);
            // a was created on 2020-03-01 at 10:00 and modified 3 days ago, while b was modified
            // 20 days ago. b's creation is left to Save, and the createdge case shows it falls
            // after 2021-01-01.
            a.CreatedOn = new DateTime(2020, 3, 1, 10, 0, 0);
            a.ModifiedOn = now.AddDays(-3);
            Save(a);
            Incident b = NewIncidentOfTeam("B", team);
            b.ModifiedOn = now.AddDays(-20);
            Save(b);

            Func<object[], long[]> list = keys => SortedIDs(Incidents.GetByFilter(Filter(new object[] { "team", team.ID }.Concat(keys).ToArray())));
            // Last7Days picks a (3 days old) but not b (20 days); AllTime returns both.
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "DataTimeRange", "Last7Days" }));
            CollectionAssert.AreEqual(Sorted(a, b), list(new object[] { "DataTimeRange", "AllTime" }));
            // A single day matches the whole day, including a's 10:00 time. Two comma-separated
            // days give an inclusive range.
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "created", "2020-03-01" }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "created", "2020-02-01,2020-03-31" }));
            // An empty lower side leaves only the upper bound: modified on or before the day 10
            // days ago, which only b meets.
            CollectionAssert.AreEqual(Sorted(b), list(new object[] { "modified", "," + Day(now.AddDays(-10)) }));
            CollectionAssert.AreEqual(Sorted(b), list(new object[] { "createdge", "2021-01-01" }));
            // The le bound 2020-03-02 still includes a, created the day before.
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "createdle", "2020-03-02" }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "modifiedge", Day(now.AddDays(-10)) }));
            CollectionAssert.AreEqual(Sorted(b), list(new object[] { "modifiedle", Day(now.AddDays(-10)) }));

            // The newest-modified come first; a date bound or a category lifts the cap.
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "maxresults", 1 }));
            CollectionAssert.AreEqual(Sorted(a, b), list(new object[] { "maxresults", 1, "createdle", "2100-01-01" }));

            // An unreadable date throws a plain Exception. Its message names startdate for a ge
            // key and enddate for an le key.
            Assert.AreEqual("Invalid value for parameter startdate.",
                Assert.Throws<Exception>(() => Incidents.GetByFilter(Filter("createdge", "soon"))).Message);
            Assert.AreEqual("Invalid value for parameter enddate.",
                Assert.Throws<Exception>(() => Incidents.GetByFilter(Filter("modifiedle", "later"))).Message);
        }

        [Test]
        public void TagsOfTheAuthenticatedUserFilterTheList()
        {
            BusinessUnit team = NewUnit(BusinessUnitType.Team, "Team");
            Incident tagged = Save(NewIncidentOfTeam("Tagged", team));
            Incident other = Save(NewIncidentOfTeam("Other", team));
            string tag = Unique("urgent");
            using (ITransaction transaction = UnitOfWork.BeginTransaction())
            {
                // The tag row is written with raw SQL under userid 2, with the incident's entity
                // type and ID and a new ID from the tags_seq sequence. It is committed before the
                // list is queried.
                Data.Session.CreateSQLQuery("INSERT INTO tags (id, userid, entitytype, entityid, name) VALUES (nextval('tags_seq'), 2, :type, :id, :name)")
                    .SetParameter("type", (long) EntityType.Incident).SetParameter("id", tagged.ID).SetParameter("name", tag)
                    .ExecuteUpdate();
                transaction.Commit();
            }

            // A leading space in the tag value still matches the tag.
            CollectionAssert.AreEqual(Sorted(tagged), SortedIDs(Incidents.GetByFilter(Filter("team", team.ID, "tag", " " + tag))));
            // A tag value of only whitespace applies no filter, so both incidents come back.
            CollectionAssert.AreEqual(Sorted(tagged, other), SortedIDs(Incidents.GetByFilter(Filter("team", team.ID, "tag", "  "))));
        }

        [Test]
        public void DeletedHiddenTeamAndAccountVariants()
        {
            BusinessUnit team = NewUnit(BusinessUnitType.Team, "Team");
            BusinessUnit otherTeam = NewUnit(BusinessUnitType.Team, "Other team");
            BusinessUnit account = NewUnit(BusinessUnitType.Account, "Account");
            // Builds a saved incident of the team and the one account, with the given hidden and
            // deleted flags. The four calls below cover every combination.
            Func<string, bool, bool, Incident> create = (title, isHidden, isDeleted) =>
                {
                    Incident incident = NewIncidentOfTeam(title, team);
                    incident.Data.Account = account;
                    incident.HiddenIncident = isHidden;
                    incident.Deleted = isDeleted;
                    return Save(incident);
                };
            Incident shown = create("Shown", false, false);
            Incident hidden = create("Hidden", true, false);
            Incident deleted = create("Deleted", false, true);
            Incident deletedHidden = create("Deleted and hidden", true, true);
            // This incident belongs to another team and not to the account, so only the team-array
            // lists include it.
            Incident ofOtherTeam = Save(NewIncidentOfTeam("Other team", otherTeam));
            NameValueCollection ofTeam = Filter("team", team.ID);
            NameValueCollection none = new NameValueCollection();
            long[] teams = { team.ID, otherTeam.ID };
            long[] accounts = { account.ID };

            // GetByFilter drops deleted incidents but keeps hidden ones. The Visible variants also
            // drop hidden ones, and the Deleted variants return only deleted ones.
            CollectionAssert.AreEqual(Sorted(shown, hidden), SortedIDs(Incidents.GetByFilter(ofTeam)));
            CollectionAssert.AreEqual(Sorted(shown), SortedIDs(Incidents.GetVisibleByFilter(ofTeam)));
            CollectionAssert.AreEqual(Sorted(deleted, deletedHidden), SortedIDs(Incidents.GetDeletedByFilter(ofTeam)));
            CollectionAssert.AreEqual(Sorted(deleted), SortedIDs(Incidents.GetDeletedVisibleByFilter(ofTeam)));

            CollectionAssert.AreEqual(Sorted(shown, hidden, ofOtherTeam), SortedIDs(Incidents.GetByTeamsByFilter(teams, none)));
            // An empty team array gives an empty list, not an unfiltered one; the same holds for
            // an empty account array.
            Assert.IsEmpty(Incidents.GetByTeamsByFilter(new long[0], none));
            CollectionAssert.AreEqual(Sorted(deleted, deletedHidden), SortedIDs(Incidents.GetDeletedByTeamsByFilter(teams, none)));

            CollectionAssert.AreEqual(Sorted(shown, hidden), SortedIDs(Incidents.GetIncidentsByAccountByFilter(accounts, none)));
            Assert.IsEmpty(Incidents.GetIncidentsByAccountByFilter(new long[0], none));
            CollectionAssert.AreEqual(Sorted(shown), SortedIDs(Incidents.GetVisibleIncidentsByAccountByFilter(accounts, none)));
            CollectionAssert.AreEqual(Sorted(deleted, deletedHidden), SortedIDs(Incidents.GetDeletedByAccountsByFilter(accounts, none)));
            // The Find methods return the same incidents as their GetDeleted counterparts.
            CollectionAssert.AreEqual(Sorted(deleted, deletedHidden), SortedIDs(Incidents.FindDeletedIncidentsByAccounts(accounts, none)));
            CollectionAssert.AreEqual(Sorted(deleted), SortedIDs(Incidents.FindDeletedVisibleIncidentsByAccounts(accounts, none)));
        }

        [Test]
        public void HistoryOfAnIncidentNewestFirst()
        {
            Incident incident = Save(NewIncident("Screen flickers"));
            incident.Data.Status = Status.Inprogress;
            Save(incident);

            // The key names the property path "Incident.ID", unlike the incident list's "id" key.
            IList entries = History.GetByFilter(Filter("Incident.ID", incident.ID));

            // Newest first: the Inprogress entry from the second save comes before the New entry.
            Assert.AreEqual(new[] { Status.Inprogress, Status.New }, entries.Cast<IncidentHistoryEntry>().Select(e => e.Data.Status).ToArray());
        }

        [Test]
        public void HistoryFilterKeys()
        {
            Incident incident = NewIncident("Disk full");
            incident.Data.Priority = Priority.Medium;
            Save(incident);
            incident.Data.Status = Status.Inprogress;
            Save(incident);
            // HistoryEntries keeps the order of creation: [0] is the entry of the first save,
            // ended by the second save, and [1] is the entry still open.
            IncidentHistoryEntry first = incident.HistoryEntries[0], second = incident.HistoryEntries[1];

            Func<object[], long[]> list = keys => SortedIDs(History.GetByFilter(Filter(new object[] { "Incident.ID", incident.ID }.Concat(keys).ToArray())));
            CollectionAssert.AreEqual(Sorted(second), list(new object[] { "status", (long) Status.Inprogress }));
            CollectionAssert.AreEqual(Sorted(first, second), list(new object[] { "priority", (long) Priority.Medium }));
            CollectionAssert.AreEqual(Sorted(first, second), list(new object[] { "priority", "1,3" }));
            // Substring(0, 10) keeps the first ten characters of the Day text. Only the first
            // entry ended today; the open one ends at DateTime.MaxValue.
            CollectionAssert.AreEqual(Sorted(first), list(new object[] { "ended", Day(DateTime.UtcNow).Substring(0, 10) }));
            // The open entry ends after 2100-01-01, so the le bound keeps only the ended one and
            // the ge bound only the open one.
            CollectionAssert.AreEqual(Sorted(first), list(new object[] { "endedle", "2100-01-01" }));
            CollectionAssert.AreEqual(Sorted(second), list(new object[] { "endedge", "2100-01-01" }));
            CollectionAssert.AreEqual(Sorted(first, second), list(new object[] { "createdby", 2, "team", incident.Data.Team.ID }));
            // With a cap of one, only the newest entry remains.
            CollectionAssert.AreEqual(Sorted(second), list(new object[] { "maxresults", 1 }));
            // The same date check as the incident list runs here, even without an "Incident.ID"
            // key.
            Assert.AreEqual("Invalid value for parameter startdate.",
                Assert.Throws<Exception>(() => History.GetByFilter(Filter("createdge", "soon"))).Message);
        }

        [Test]
        public void HistoryOfDeletedIncidentsAndByTeam()
        {
            Incident live = Save(NewIncident("Live"));
            BusinessUnit team = live.Data.Team;
            Incident gone = Save(NewIncidentOfTeam("Gone", team));
            gone.Data.Status = Status.Closed;
            Save(gone);
            // SoftDelete requires no more than the closed status set just before; all of gone's
            // history entries move to the deleted queries.
            SoftDelete(gone);
            long[] teams = { team.ID };
            long[] otherTeams = { NewUnit(BusinessUnitType.Team, "Other").ID };
            // The IDs are taken from the in-memory history list, so they include every entry of
            // both saves.
            long[] goneEntries = Sorted(gone.HistoryEntries.ToArray());

            // The plain history query leaves out the entries of a deleted incident.
            Assert.IsEmpty(History.GetByFilter(Filter("Incident.ID", gone.ID)));
            CollectionAssert.AreEqual(goneEntries, SortedIDs(History.GetDeletedByFilter(Filter("Incident.ID", gone.ID))));
            CollectionAssert.AreEqual(goneEntries, SortedIDs(History.GetDeletedById(gone.ID)));
            CollectionAssert.AreEqual(goneEntries, SortedIDs(History.GetDeletedByTeamByFilter(teams, new NameValueCollection())));
            CollectionAssert.AreEqual(goneEntries, SortedIDs(History.GetDeletedByIdByTeam(gone.ID, teams)));
            // The team queries return only live's single entry, since gone's entries are deleted.
            CollectionAssert.AreEqual(Sorted(live.HistoryEntries[0]), SortedIDs(History.GetByTeamByFilter(teams, new NameValueCollection())));
            Assert.IsEmpty(History.GetByTeamByFilter(new long[0], new NameValueCollection()));
            CollectionAssert.AreEqual(Sorted(live.HistoryEntries[0]), SortedIDs(History.GetByIncidentIdByTeam(live.ID, teams)));
            // An incident's history is hidden when its team is not in the array.
            Assert.IsEmpty(History.GetByIncidentIdByTeam(live.ID, otherTeams));
            CollectionAssert.AreEqual(Sorted(live.HistoryEntries[0]), SortedIDs(History.GetByIdByTeam(live.HistoryEntries[0].ID, teams)));
        }
    }
}
