/*
 * Tests work orders and their repositories against a real database, using the helpers of the
 * DatabaseTest base class. Each test builds teams, contacts, incidents and work orders, saves
 * them, and then checks validation errors, stored values, history entries or the results of list
 * and look-up queries. Where a test reads a work order back, it first restarts the unit of work,
 * so the values come from a new load and not from the object just saved. The list tests give each
 * work order a distinct mix of fields and modification times, so every filter should select a
 * known subset.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using NUnit.Framework;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    /// <summary>
    /// Work orders: creation, validation, saving with history, statuses, lists and history lists.
    /// </summary>
    [TestFixture]
    public class WorkOrderTests : DatabaseTest
    {
        /// <summary>
        /// Each repository property asks the container on every access instead of keeping its own
        /// instance.
        /// </summary>
        private WorkOrderRepository WorkOrders
        {
            get { return Container.Resolve<WorkOrderRepository>(); }
        }

        private WorkOrderHistoryEntryRepository History
        {
            get { return Container.Resolve<WorkOrderHistoryEntryRepository>(); }
        }

        private WorkOrderStatusRepository Statuses
        {
            get { return Container.Resolve<WorkOrderStatusRepository>(); }
        }

        /// <summary>
        /// Builds an unsaved work order for a title and a team, and sets the user to null so that
        /// no assignee is checked against the team. ValidationRules shows that a user outside the
        /// team is a validation error. A null team is allowed here, and the validation test uses it
        /// to trigger TeamMustBeAssigned.
        /// </summary>
        private WorkOrder NewWorkOrder(string title, BusinessUnit team)
        {
            WorkOrder workOrder = Container.CreateEntity<WorkOrder>();
            workOrder.Data.Title = title;
            workOrder.Data.Team = team;
            workOrder.Data.User = null;
            return workOrder;
        }

        [Test]
        public void CreateSaveEditAndReadBackAWorkOrder()
        {
            BusinessUnit team = NewUnit(BusinessUnitType.Team, "Team");
            WorkOrder workOrder = NewWorkOrder("Replace the toner", team);
            workOrder.Data.User = NewContact(team);
            // Check-in validation passes when there is a team and the user is a contact of that
            // same team.
            Assert.IsTrue(workOrder.ValidateForCheckin().IsValid);
            Save(workOrder);

            // Status and priority change between the two saves. The change flags and the second
            // history entry below are checked against this.
            workOrder.Data.Status = Statuses.Open;
            workOrder.Data.Priority = Priority.High;
            Save(workOrder);

            // The flags are read after the second save and still report status and priority as
            // changed. Team and assignee were not touched after the first save, so they report no
            // change.
            Assert.IsTrue(workOrder.StatusHasChanged);
            Assert.IsTrue(workOrder.PriorityHasChanged);
            Assert.IsFalse(workOrder.TeamHasChanged);
            Assert.IsFalse(workOrder.AssigneeHasChanged);
            // Restarting before GetByID means the checks below run on a newly loaded work order,
            // which shows the values were really stored.
            UnitOfWork.Restart();
            WorkOrder stored = WorkOrders.GetByID(workOrder.ID);
            Assert.AreEqual(Statuses.Open, stored.Data.Status);
            Assert.AreEqual(Priority.High, stored.Data.Priority);
            // Each of the two saves added one history entry. LastHistoryEntry is expected to show
            // New, not the Open set before the second save, and entry 1 carries the assignee.
            Assert.AreEqual(2, stored.HistoryEntries.Count);
            Assert.AreEqual(Statuses.New, stored.LastHistoryEntry.Data.Status);
            Assert.AreEqual(workOrder.Data.User.ID, stored.HistoryEntries[1].Data.User.ID);
        }

        [Test]
        public void TemplateConstructsAWorkOrder()
        {
            // Save(category) runs inside AddCategory, before the template is saved, so the
            // template refers to a stored category.
            Category category = Container.CreateEntity<Category>();
            category.Name = Unique("Category");
            WorkOrderTemplate template = Container.CreateEntity<WorkOrderTemplate>();
            template.Name = Unique("Toner template");
            template.Data.Title = "Replace the toner";
            template.Data.Status = Statuses.Ready;
            template.Data.AddCategory(Save(category));
            Save(template);

            // The work order built from the template gets its title, status and category, and
            // keeps a link back to the template. The template sets no team, so one must be given
            // before saving.
            WorkOrder workOrder = template.ConstructEntity();
            workOrder.Data.Team = NewUnit(BusinessUnitType.Team, "Team");
            workOrder.Data.User = null;
            Save(workOrder);

            UnitOfWork.Restart();
            WorkOrder stored = WorkOrders.GetByID(workOrder.ID);
            Assert.AreEqual("Replace the toner", stored.Data.Title);
            Assert.AreEqual(Statuses.Ready, stored.Data.Status);
            Assert.AreEqual(template.ID, stored.WorkOrderTemplate.ID);
            Assert.AreEqual(category.ID, stored.Data.Categories.Single().ID);
        }

        [Test]
        public void ValidationRules()
        {
            BusinessUnit team = NewUnit(BusinessUnitType.Team, "Team");
            Incident incident = Save(NewIncident("Printer"));

            // Four faults at once: a 256-character title is one over the 255 limit, and the team
            // is null. The contact belongs to the incident's account but is not the incident's
            // contact, with no account set. The work order is also marked deleted. All four are
            // reported together, and AreEquivalent ignores their order. The user raises no
            // UserMustBeInTeam error while the team is null.
            WorkOrder workOrder = NewWorkOrder(new string('x', 256), null);
            workOrder.Data.User = NewContact(team);
            workOrder.Data.AttachedToIncident = incident;
            workOrder.Data.Contact = NewContact(incident.Data.Account);
            workOrder.Deleted = true;
            string[] errors = Errors(workOrder);
            CollectionAssert.AreEquivalent(new[]
                {
                    new ConstraintViolation(CommonValidationLabels.PropertyMustNotExceed, "Title", 255L).ToString(),
                    WorkOrderValidationLabels.IncidentDataDoesntMatch.ToString(),
                    WorkOrderValidationLabels.TeamMustBeAssigned.ToString(),
                    CommonValidationLabels.CannotSaveOrDeleteDeletedEntity.ToString()
                }, errors);

            // Copying the contact and account from the incident removes the mismatch. Only the
            // assignee is left as a fault: a contact of the first team, not of the work order's
            // other team.
            workOrder = NewWorkOrder("Printer", NewUnit(BusinessUnitType.Team, "Other team"));
            workOrder.Data.User = NewContact(team);
            workOrder.Data.AttachedToIncident = incident;
            workOrder.Data.Contact = incident.Data.Contact;
            workOrder.Data.Account = incident.Data.Account;
            CollectionAssert.AreEqual(new[] { WorkOrderValidationLabels.UserMustBeInTeam.ToString() }, Errors(workOrder));

            // With no user and a soft-deleted team, only ChildEntitiesWereDeleted is reported.
            // TeamMustBeAssigned does not appear because the team is still set.
            workOrder.Data.User = null;
            SoftDelete(workOrder.Data.Team);
            CollectionAssert.AreEqual(new[] { WorkOrderValidationLabels.ChildEntitiesWereDeleted.ToString() }, Errors(workOrder));
        }

        [Test]
        public void StatusesAreFixedAndStoredAsTheirID()
        {
            // The statuses are a fixed set, and GetAll does not list them in ID order: Open, with
            // ID 3, comes after ID 4.
            Assert.AreEqual(new long[] { 1, 2, 4, 3, 5 }, Statuses.GetAll().Cast<WorkOrderStatus>().Select(s => s.ID).ToArray());
            Assert.AreEqual(Statuses.Open, Statuses.GetByID(3));
            Assert.AreEqual(Statuses.ToBeApproved, Statuses.GetByName("to be approved"));
            Assert.IsNull(Statuses.GetByName("Lost"));
            // ID 9 matches no status and is skipped. The result comes back as New and then Closed,
            // although 5 was asked for first.
            CollectionAssert.AreEqual(new[] { Statuses.New, Statuses.Closed }, Statuses.GetManyByID(new long[] { 5, 1, 9 }));
            // Open is the only status in the NotAccountable category.
            CollectionAssert.AreEqual(new[] { Statuses.Open }, Statuses.GetByStatusCategories(StatusCategory.NotAccountable));

            WorkOrder workOrder = NewWorkOrder("Status", NewUnit(BusinessUnitType.Team, "Team"));
            workOrder.Data.Status = Statuses.Closed;
            Save(workOrder);
            // Reading the column with raw SQL shows that the status is stored as its ID, 5 for
            // Closed. Convert.ToInt64 turns the object returned by UniqueResult into a long for
            // the comparison.
            Assert.AreEqual(5L, Convert.ToInt64(Data.Session.CreateSQLQuery("SELECT status FROM workorder WHERE workorderid = :id")
                .SetParameter("id", workOrder.ID).UniqueResult()));
        }

        [Test]
        public void FilterKeysOfTheTeamList()
        {
            // The current time is read once, so tenDaysAgo and the modification times of a and b
            // are all offsets from the same instant.
            DateTime now = DateTime.UtcNow;
            BusinessUnit team = NewUnit(BusinessUnitType.Team, "Team");
            ContactUser agent = NewContact(team);
            Category category = Container.CreateEntity<Category>();
            category.Name = Unique("Category");
            Incident incident = Save(NewIncident("Printer"));

            // a fills every field a filter key can match, while b has only a team. a was modified
            // three days ago and b twenty days ago; tenDaysAgo falls between them, so the
            // modification keys split the two.
            WorkOrder a = NewWorkOrder("A", team);
            a.Data.Status = Statuses.Open;
            a.Data.Priority = Priority.High;
            a.Data.AttachedToIncident = incident;
            a.Data.AddCategory(Save(category));
            a.Data.User = agent;
            a.Data.Contact = incident.Data.Contact;
            a.Data.Account = incident.Data.Account;
            a.CreatedBy = agent;
            a.CreatedOn = new DateTime(2020, 3, 1, 10, 0, 0);
            a.ModifiedOn = now.AddDays(-3);
            Save(a);
            WorkOrder b = NewWorkOrder("B", team);
            b.ModifiedOn = now.AddDays(-20);
            Save(b);
            string tenDaysAgo = Day(now.AddDays(-10));

            // list runs the team list with the given key and value pairs and returns the IDs
            // found. With no keys the team alone selects both work orders, and an empty team list
            // gives no results at all.
            Func<object[], long[]> list = keys => SortedIDs(WorkOrders.FindWorkOrdersByTeams(new[] { team.ID }, Filter(keys)));
            CollectionAssert.AreEqual(Sorted(a, b), list(new object[0]));
            Assert.IsEmpty(WorkOrders.FindWorkOrdersByTeams(new long[0], Filter()));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "status", Statuses.Open.ID }));
            // A status ID that matches no status does not narrow the list, so both work orders
            // come back.
            CollectionAssert.AreEqual(Sorted(a, b), list(new object[] { "status", 99 }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "priority", (long) Priority.High }));
            // attachedtoincident with 0 selects work orders that have no incident, which leaves
            // only b.
            CollectionAssert.AreEqual(Sorted(b), list(new object[] { "attachedtoincident", 0 }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "attachedtoincident", incident.ID }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "category", category.ID }));
            CollectionAssert.AreEqual(Sorted(b), list(new object[] { "id", b.ID }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "user", agent.ID }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "contact", incident.Data.Contact.ID }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "account", incident.Data.Account.ID }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "createdby", agent.ID }));
            // Last7Days goes by modification time. a, modified three days ago, matches even though
            // its creation time is set in the past. b, modified twenty days ago, does not.
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "DataTimeRange", "Last7Days" }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "created", "2020-03-01" }));
            // A value that starts with a comma gives only an upper bound: modified up to ten days
            // ago, which is b.
            CollectionAssert.AreEqual(Sorted(b), list(new object[] { "modified", "," + tenDaysAgo }));
            // createdge and createdle bound the creation day from below and above. Only b was
            // created after the first day given, and only a by the day after its own creation.
            CollectionAssert.AreEqual(Sorted(b), list(new object[] { "createdge", "2021-01-01" }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "createdle", "2020-03-02" }));
            // Bounded at tenDaysAgo, a lies on the later side of the modification split and b on
            // the earlier side.
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "modifiedge", tenDaysAgo }));
            CollectionAssert.AreEqual(Sorted(b), list(new object[] { "modifiedle", tenDaysAgo }));
            // maxresults 1 cuts the list down to a alone. Once createdle is given as well, both
            // come back and the limit no longer cuts the list.
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "maxresults", 1 }));
            CollectionAssert.AreEqual(Sorted(a, b), list(new object[] { "maxresults", 1, "createdle", "2100-01-01" }));
            // A modifiedge value that cannot be read as a day throws a plain Exception, and its
            // message names the parameter startdate.
            Assert.AreEqual("Invalid value for parameter startdate.",
                Assert.Throws<Exception>(() => WorkOrders.FindWorkOrdersByTeams(new[] { team.ID }, Filter("modifiedge", "soon"))).Message);
        }

        [Test]
        public void OtherListsAndLookUps()
        {
            BusinessUnit team = NewUnit(BusinessUnitType.Team, "Team");
            ContactUser agent = NewContact(team);
            Incident incident = Save(NewIncident("Printer"));
            string title = Unique("Look-up");
            // Four work orders share a unique title. open has status Open, an assignee, a contact
            // and an incident, and its modification time is three days back. fresh keeps its
            // defaults, critical has Critical priority, and deleted is soft-deleted. The other
            // team holds none of them.
            WorkOrder open = NewWorkOrder(title + " open", team);
            open.Data.Status = Statuses.Open;
            open.Data.User = agent;
            open.Data.Contact = incident.Data.Contact;
            open.Data.AttachedToIncident = incident;
            open.ModifiedOn = open.ModifiedOn.AddDays(-3);
            Save(open);
            WorkOrder fresh = Save(NewWorkOrder(title + " new", team));
            WorkOrder critical = NewWorkOrder(title + " critical", team);
            critical.Data.Priority = Priority.Critical;
            Save(critical);
            WorkOrder deleted = Save(NewWorkOrder(title + " deleted", team));
            SoftDelete(deleted);
            long otherTeam = NewUnit(BusinessUnitType.Team, "Other").ID;

            // Only the soft-deleted work order appears in the deleted lists, both with an empty
            // filter collection and with a team filter.
            CollectionAssert.AreEqual(Sorted(deleted), SortedIDs(WorkOrders.FindDeletedWorkOrdersByTeams(new[] { team.ID }, new NameValueCollection())));
            CollectionAssert.AreEqual(Sorted(deleted), SortedIDs(WorkOrders.GetDeletedWorkOrders(Filter("team", team.ID))));
            // The list runs from newest modification to oldest: critical was saved after fresh,
            // open was pushed back three days, and deleted is left out.
            CollectionAssert.AreEqual(new[] { critical.ID, fresh.ID, open.ID },
                WorkOrders.FindByFilterSortedByModifiedOn(Filter("team", team.ID)).Cast<WorkOrder>().Select(w => w.ID).ToArray());
            // FindByTeam takes a user and returns the undeleted work orders of that user's team.
            // The assignee, service user and incident look-ups each find only open.
            CollectionAssert.AreEqual(Sorted(open, fresh, critical), SortedIDs(WorkOrders.FindByTeam(agent)));
            CollectionAssert.AreEqual(Sorted(open), SortedIDs(WorkOrders.FindByAssigneeUser(agent)));
            CollectionAssert.AreEqual(Sorted(open), SortedIDs(WorkOrders.FindByServiceUser(incident.Data.Contact)));
            CollectionAssert.AreEqual(Sorted(open), SortedIDs(WorkOrders.FindWorkOrdersByIncident(incident)));
            // An incident that was never saved gives null, not an empty list.
            Assert.IsNull(WorkOrders.FindWorkOrdersByIncident(NewIncident("Unsaved")));

            // These lists span all teams, so only membership is checked. open, with status Open,
            // is not active, and critical, unlike fresh, is not escalatable.
            long[] active = SortedIDs(WorkOrders.FindAllActiveWorkOrders());
            long[] escalatable = SortedIDs(WorkOrders.FindAllEscalatableWorkOrders());
            CollectionAssert.IsSubsetOf(Sorted(fresh, critical), active);
            CollectionAssert.DoesNotContain(active, open.ID);
            CollectionAssert.Contains(escalatable, fresh.ID);
            CollectionAssert.DoesNotContain(escalatable, critical.ID);

            // The search still matches with a leading space and in upper case, and returns all
            // three undeleted work orders for AllTime. Today drops open, whose modification is
            // three days old. The ID of fresh, passed as text, also finds that work order.
            CollectionAssert.AreEqual(Sorted(open, fresh, critical), SortedIDs(WorkOrders.FindMyWorkOrdersByPartialStringAndTime(" " + title.ToUpper(), WorkOrderTemporalFilter.AllTime)));
            CollectionAssert.AreEqual(Sorted(fresh, critical), SortedIDs(WorkOrders.FindMyWorkOrdersByPartialStringAndTime(title, WorkOrderTemporalFilter.Today)));
            CollectionAssert.Contains(SortedIDs(WorkOrders.FindMyWorkOrdersByPartialStringAndTime(fresh.ID.ToString(), WorkOrderTemporalFilter.Last2Days)), fresh.ID);
            // Open counts as inactive here. So Active over the last seven days gives fresh and
            // critical, and Inactive over thirty days gives open alone.
            CollectionAssert.AreEqual(Sorted(fresh, critical), SortedIDs(WorkOrders.FindWorkOrdersByPartialStringAndTime(title, WorkOrderTemporalFilter.Last7Days, WorkOrderStatusFilter.Active)));
            CollectionAssert.AreEqual(Sorted(open), SortedIDs(WorkOrders.FindWorkOrdersByPartialStringAndTime(title, WorkOrderTemporalFilter.Last30Days, WorkOrderStatusFilter.Inactive)));
            CollectionAssert.AreEqual(Sorted(open, fresh, critical), SortedIDs(WorkOrders.FindWorkOrdersByPartialStringAndTime(title, WorkOrderTemporalFilter.AllTime, WorkOrderStatusFilter.All)));

            // The latest work order is deleted, the last one created, even though it is
            // soft-deleted.
            Assert.AreEqual(deleted.ID, WorkOrders.FindLatestWorkOrders().ID);
            // These ID look-ups need both the right team and the right deleted state. A different
            // team, or a work order in the other state, gives null.
            Assert.AreEqual(open.ID, WorkOrders.GetNotDeletedByIDAndTeamID(open.ID, team.ID).ID);
            Assert.IsNull(WorkOrders.GetNotDeletedByIDAndTeamID(open.ID, otherTeam));
            Assert.AreEqual(deleted.ID, WorkOrders.GetDeletedByIDAndTeamID(deleted.ID, team.ID).ID);
            Assert.IsNull(WorkOrders.GetDeletedByIDAndTeamID(open.ID, team.ID));
        }

        [Test]
        public void HistoryLists()
        {
            BusinessUnit team = NewUnit(BusinessUnitType.Team, "Team");
            // live gets two history entries; the second comes from the save that set Ready and
            // Low. deleted gets one entry before it is soft-deleted. first and second are taken in
            // the order of HistoryEntries.
            WorkOrder live = Save(NewWorkOrder("Live", team));
            live.Data.Status = Statuses.Ready;
            live.Data.Priority = Priority.Low;
            Save(live);
            WorkOrder deleted = Save(NewWorkOrder("Deleted", team));
            SoftDelete(deleted);
            WorkOrderHistoryEntry first = live.HistoryEntries[0], second = live.HistoryEntries[1];
            long[] teams = { team.ID };
            long otherTeam = NewUnit(BusinessUnitType.Team, "Other").ID;

            CollectionAssert.AreEqual(Sorted(first, second), SortedIDs(History.GetForWorkOrder(live.ID)));
            CollectionAssert.AreEqual(Sorted(first, second), SortedIDs(History.GetByFilter(Filter("team", team.ID))));
            // The status and priority filters each pick only second, the entry that holds Ready
            // and Low. Adding the incident and createdby pair still returns both entries, and
            // maxresults 1 keeps second, the later one.
            CollectionAssert.AreEqual(Sorted(second), SortedIDs(History.GetByFilter(Filter("team", team.ID, "status", Statuses.Ready.ID))));
            CollectionAssert.AreEqual(Sorted(second), SortedIDs(History.GetByFilter(Filter("team", team.ID, "priority", (long) Priority.Low))));
            CollectionAssert.AreEqual(Sorted(first, second), SortedIDs(History.GetByFilter(Filter("team", team.ID, "attachedtoincident", 0, "createdby", 2))));
            CollectionAssert.AreEqual(Sorted(second), SortedIDs(History.GetByFilter(Filter("team", team.ID, "maxresults", 1))));
            // The deleted-history filter returns only the entry of the soft-deleted work order.
            CollectionAssert.AreEqual(Sorted(deleted.HistoryEntries[0]), SortedIDs(History.GetDeletedByFilter(Filter("team", team.ID))));

            // The entry is found with its own team. A team list without that team, or an empty
            // list, gives null.
            Assert.AreEqual(second.ID, History.GetByIdAndTeam(second.ID, teams).ID);
            Assert.IsNull(History.GetByIdAndTeam(second.ID, new[] { otherTeam }));
            Assert.IsNull(History.GetByIdAndTeam(second.ID, new long[0]));
            CollectionAssert.AreEqual(Sorted(first, second), SortedIDs(History.GetAllByTeamForNotDeletedWorkOrders(teams)));
            CollectionAssert.AreEqual(Sorted(deleted.HistoryEntries[0]), SortedIDs(History.GetAllByTeamForDeletedWorkOrders(teams)));
            // This list spans all teams, so only membership is checked.
            CollectionAssert.Contains(SortedIDs(History.GetAllForNotDeletedWorkOrders()), first.ID);
            Assert.AreEqual(first.ID, History.GetByIDAndTeamIDForNotDeletedWorkOrder(first.ID, team.ID).ID);
            Assert.IsNull(History.GetByIDAndTeamIDForNotDeletedWorkOrder(first.ID, otherTeam));
            Assert.AreEqual(deleted.HistoryEntries[0].ID, History.GetByIDAndTeamIDForDeletedWorkOrders(deleted.HistoryEntries[0].ID, team.ID).ID);
            Assert.IsNull(History.GetByIDAndTeamIDForDeletedWorkOrders(first.ID, team.ID));
            // GetDeletedAll is expected to throw InvalidOperationException rather than return a
            // list.
            Assert.Throws<InvalidOperationException>(() => History.GetDeletedAll());
        }
    }
}
