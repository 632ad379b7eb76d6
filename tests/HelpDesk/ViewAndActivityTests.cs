/*
 * Checks saved views, user preferences, saved incident searches, the action log and daily usage
 * statistics against the database through DatabaseTest. NewView sets the owner as the
 * authenticated user on IdentityContext just before creating each view. Ownership and visibility
 * then decide which lists each view appears in. The preference tests cover two cases: the
 * repository returning the instance just added, and several threads reading the same user's
 * preferences at once, each finishing its own unit of work. The statistic test moves a record back
 * one day so the next update starts a fresh record.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using NUnit.Framework;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.HelpDesk.ActivityTracking;
using Renridor.ServiceDesk.HelpDesk.Statistics;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    [TestFixture]
    public class ViewAndActivityTests : DatabaseTest
    {
        /// <summary>
        /// Read by the fixed ID 2 on every access, so these tests depend on that user existing in
        /// the database.
        /// </summary>
        private User Administrator
        {
            get { return Container.Resolve<UserRepository>().GetBaseUserByID(2); }
        }

        /// <summary>
        /// Sets the authenticated user before the entity is created; the tests show the view then
        /// belongs to that user. The setting stays in place after return and applies to later
        /// calls. The view is not saved here.
        /// </summary>
        private PredefinedView NewView(User owner, string value, ViewVisibility visibility)
        {
            Container.Resolve<IdentityContext>().AuthenticatedUser = owner;
            PredefinedView view = Container.CreateEntity<PredefinedView>();
            view.Name = Unique("View");
            view.Value = value;
            view.Visibility = visibility;
            return view;
        }

        [Test]
        public void SavedViewIsFoundThroughItsOwner()
        {
            PredefinedView view = NewView(Administrator, "incidents/list?status=1", ViewVisibility.Private);
            Assert.IsTrue(view.ValidateForCheckin().IsValid);
            Save(view);
            RegularUser other = NewAgent();

            UnitOfWork.Restart();
            PredefinedViewRepository views = Container.Resolve<PredefinedViewRepository>();
            // GetByIDAndUser returns the view only for its owner and null for any other user.
            // GetByUser accepts either the user or its ID and returns nothing for a user without
            // views.
            Assert.AreEqual(view.Value, views.GetByIDAndUser(view.ID, Administrator).Value);
            Assert.IsNull(views.GetByIDAndUser(view.ID, other));
            CollectionAssert.Contains(IDs(views.GetByUser(Administrator)), view.ID);
            CollectionAssert.Contains(IDs(views.GetByUser(2)), view.ID);
            CollectionAssert.IsEmpty(views.GetByUser(other));
        }

        [Test]
        public void ViewListsKeepTheUsersAndThePublicViewsOfTheTemplate()
        {
            RegularUser me = NewAgent();
            RegularUser colleague = NewAgent();
            PredefinedView mine = Save(NewView(me, "incidents/open?status=1", ViewVisibility.Private));
            PredefinedView otherPage = Save(NewView(me, "workorders/open", ViewVisibility.Private));
            PredefinedView shared = Save(NewView(colleague, "/incidents/late", ViewVisibility.Public));
            PredefinedView hidden = Save(NewView(colleague, "incidents/secret", ViewVisibility.Private));

            PredefinedViewRepository views = Container.Resolve<PredefinedViewRepository>();
            // Lists the caller's private views whose value fits the template, plus other users'
            // public views. It leaves out the caller's views for other pages and colleagues'
            // private views. For the caller's view, the {view} segment comes from the current URL
            // while the view's own query is kept: incidents/open?status=1 with
            // /incidents/mine?page=2 gives incidents/mine?status=1. The colleague's public view
            // here comes back unchanged.
            PredefinedView[] listed = views.GetByUserOrPublic(me, "incidents/{view}", "/incidents/mine?page=2").Cast<PredefinedView>().ToArray();
            long[] ids = IDs(listed);
            CollectionAssert.IsSubsetOf(new[] { mine.ID, shared.ID }, ids);
            CollectionAssert.DoesNotContain(ids, otherPage.ID);
            CollectionAssert.DoesNotContain(ids, hidden.ID);
            Assert.AreEqual("incidents/mine?status=1", listed.Single(v => v.ID == mine.ID).Value);
            Assert.AreEqual("/incidents/late", listed.Single(v => v.ID == shared.ID).Value);

            // Filter is given alternating keys and values. Public true matches the public view and
            // Public false excludes it. An unrecognised value such as maybe leaves visibility
            // unfiltered, so the private view is found by ID alone.
            Func<string[], long[]> find = pairs => IDs(views.FindByFilterSortedByID(Filter(pairs)));
            CollectionAssert.AreEqual(new[] { shared.ID }, find(new[] { "Value", "/incidents/late", "Public", "true", "Name", shared.Name }));
            CollectionAssert.IsEmpty(find(new[] { "Name", shared.Name, "Public", "false" }));
            CollectionAssert.AreEqual(new[] { hidden.ID }, find(new[] { "ID", hidden.ID.ToString(), "Public", "maybe" }));
            UnitOfWork.Restart();
        }

        [Test]
        public void SavedViewNeedsAUniqueShortNameAndAValue()
        {
            // A duplicate name and a blank value give exactly two violations, in that order, since
            // AreEqual compares the whole list.
            PredefinedView existing = Save(NewView(Administrator, "incidents/list", ViewVisibility.Public));
            PredefinedView view = NewView(Administrator, " ", ViewVisibility.Private);
            view.Name = existing.Name;
            CollectionAssert.AreEqual(new[]
                {
                    new ConstraintViolation(CommonValidationLabels.PropertyAlreadyExist, "View name").ToString(),
                    new ConstraintViolation(CommonValidationLabels.PropertyMustBeSpecified, "View value").ToString()
                }, Errors(view));
            // 256 characters is one over the 255 limit; with a valid value this is the only
            // violation.
            view.Name = new string('v', 256);
            view.Value = "incidents/list";
            CollectionAssert.AreEqual(new[] { new ConstraintViolation(CommonValidationLabels.PropertyMustNotExceed, "View name", 255).ToString() }, Errors(view));
            view.Name = null;
            CollectionAssert.AreEqual(new[] { new ConstraintViolation(CommonValidationLabels.PropertyMustBeSpecified, "View name").ToString() }, Errors(view));
            // The existing view passes, so its own stored name is not counted as a duplicate.
            CollectionAssert.IsEmpty(Errors(existing));
        }

        [Test]
        public void UserPreferencesAreReadFromTheDatabaseOnceAndAddedToTheCache()
        {
            RegularUser user = NewAgent();
            UserPreference stored = Container.CreateEntity<UserPreference>();
            stored.Name = "theme";
            stored.Value = "dark";
            stored.User = user;
            Save(stored);

            UserPreferenceRepository preferences = Container.Resolve<UserPreferenceRepository>();
            // A stored preference is read back by name and user, and a missing name gives null
            // rather than throwing.
            Assert.AreEqual("dark", preferences.GetByNameAndUser("theme", user).Value);
            Assert.IsNull(preferences.GetByNameAndUser("language", user));
            UserPreference added = Container.CreateEntity<UserPreference>();
            added.Name = "language";
            added.Value = "de";
            added.User = user;
            // After Add, the next lookup returns the same instance, which has been given a
            // database ID. Reading it through Data after a restart shows the value was stored.
            preferences.Add(added);

            Assert.AreSame(added, preferences.GetByNameAndUser("language", user));
            Assert.Greater(added.ID, 0);
            UnitOfWork.Restart();
            Assert.AreEqual("de", ((UserPreference) Data.GetByID(typeof (UserPreference), added.ID)).Value);
        }

        [Test]
        public void RequestsAtOnceReadTheSameUsersPreferences()
        {
            UserPreferenceRepository preferences = Container.Resolve<UserPreferenceRepository>();
            List<Exception> errors = new List<Exception>();
            // The race is repeated for ten rounds, each with a newly created agent.
            for (int round = 0; round < 10; round++)
            {
                RegularUser user = NewAgent();
                // The barrier holds all four threads until each has arrived, so their lookups
                // start together. Its count must equal the thread count, or SignalAndWait blocks
                // forever.
                Barrier start = new Barrier(4);
                Thread[] requests = Enumerable.Range(0, 4).Select(i => new Thread(() =>
                {
                    start.SignalAndWait();
                    try
                    {
                        preferences.GetByNameAndUser("theme", user);
                    }
                    catch (Exception e)
                    {
                        // List<T> is not thread-safe, so failures are added under a lock and
                        // checked only after all threads have joined.
                        lock (errors)
                            errors.Add(e);
                    }
                    finally
                    {
                        // Each thread finishes the unit of work it used. This is done in finally,
                        // so it also happens after a failure.
                        Container.Resolve<IUnitOfWork>().Finish();
                    }
                })).ToArray();
                foreach (Thread request in requests)
                    request.Start();
                foreach (Thread request in requests)
                    request.Join();
            }

            CollectionAssert.IsEmpty(errors);
        }

        [Test]
        public void SavedIncidentSearchFindsByTitleOrID()
        {
            // Ten hex characters of a new GUID make a word that only these two incident titles
            // contain.
            string word = Guid.NewGuid().ToString("N").Substring(0, 10);
            Incident older = Save(NewIncident("Scanner " + word + " jams"));
            Incident newer = Save(NewIncident("Scanner " + word + " is slow"));
            IncidentSpecification search = Container.CreateEntity<IncidentSpecification>();
            search.Name = Unique("Scanners");
            // The search text has padding spaces and different case, yet both incidents match,
            // newer first.
            search.SimpleSearch = " SCANNER " + word.ToUpperInvariant() + " ";
            // Add returns the new ID, which is used to reload the search after the restart.
            long id = Container.Resolve<IncidentSpecificationRepository>().Add(search);

            UnitOfWork.Restart();
            IncidentSpecification stored = (IncidentSpecification) Container.Resolve<IncidentSpecificationRepository>().GetByID(id);
            Assert.AreEqual(search.Name, stored.Name);
            CollectionAssert.AreEqual(new[] { newer.ID, older.ID }, IDs(Data.Find(stored.SpecificationQuery)));
            // A numeric search finds the incident with that ID, and any other hit must contain the
            // number in its title.
            stored.SimpleSearch = older.ID.ToString();
            Incident[] byID = Data.Find(stored.SpecificationQuery).Cast<Incident>().ToArray();
            CollectionAssert.Contains(IDs(byID), older.ID);
            Assert.IsTrue(byID.All(i => i.ID == older.ID || i.Data.Title.Contains(stored.SimpleSearch)));
            // With no search text, the query counts every incident, the same total as
            // FindTotalIncidentCount.
            stored.SimpleSearch = null;
            Assert.AreEqual(Container.Resolve<IncidentRepository>().FindTotalIncidentCount().TotalCount, Data.Find(stored.SpecificationQuery).TotalCount);
            UnitOfWork.Restart();
        }

        [Test]
        public void AllIncidentsSearchIsStoredBesideTheOthersAndCannotBeEdited()
        {
            Save(NewIncident("Any incident"));
            AllIncidentsSpecification all = Container.CreateEntity<AllIncidentsSpecification>();
            all.Name = Unique("All incidents");
            Save(all);

            UnitOfWork.Restart();
            // GetAll returns this search as its own subtype, marked not editable, and its query
            // counts every incident.
            AbstractIncidentSpecification stored = Container.Resolve<IncidentSpecificationRepository>().GetAll().Single(s => s.ID == all.ID);
            Assert.IsInstanceOf<AllIncidentsSpecification>(stored);
            Assert.IsFalse(stored.IsEditable);
            Assert.AreEqual(Container.Resolve<IncidentRepository>().FindTotalIncidentCount().TotalCount, Data.Find(stored.SpecificationQuery).TotalCount);
        }

        [Test]
        public void ActionLogRecordsRequestsAndListsThemByStatusAndDate()
        {
            // Random.Next excludes its upper bound, so the status ranges from 1000 to int.MaxValue
            // - 1. A random value keeps these two log entries apart from others when filtering by
            // status.
            int status = new Random().Next(1000, int.MaxValue);
            ActionLogService service = Container.Resolve<ActionLogService>();
            service.AddActionLog("10.0.0.1", "GET", status, "http://desk.example.org/incidents", "incidents", "http://desk.example.org/");
            service.AddActionLog("10.0.0.1", "POST", status, "http://desk.example.org/incidents/7", "incidents/7", "http://desk.example.org/incidents");

            UnitOfWork.Restart();
            // GetLatestUserRequests lists newest first, so the POST comes before the GET.
            ActionLog[] latest = service.GetLatestUserRequests(Administrator).Cast<ActionLog>().Take(2).ToArray();
            CollectionAssert.AreEqual(new[] { "POST", "GET" }, latest.Select(l => l.HttpMethod).ToArray());
            Assert.AreEqual(status, latest[0].HttpStatus);
            Assert.AreEqual("incidents/7", latest[0].RelativeUrl);
            ActionLogRepository logs = Container.Resolve<ActionLogRepository>();
            string before = DateTime.UtcNow.AddDays(-2).ToString("yyyy-MM-dd");
            string after = DateTime.UtcNow.AddDays(2).ToString("yyyy-MM-dd");
            // created takes two dates separated by a comma, here two days either side of now. A
            // status padded with spaces still matches, and maxresults 1 keeps only the newest
            // entry. A created value of 2000-01-01 alone matches nothing.
            CollectionAssert.AreEqual(IDs(latest), IDs(logs.GetByFilter(Filter("httpstatus", status.ToString(), "created", before + "," + after))));
            CollectionAssert.AreEqual(new[] { latest[0].ID }, IDs(logs.GetByFilter(Filter("httpstatus", " " + status + " ", "maxresults", "1"))));
            CollectionAssert.IsEmpty(logs.GetByFilter(Filter("httpstatus", status.ToString(), "created", "2000-01-01")));
        }

        [Test]
        public void UsageStatisticKeepsOneRecordPerDay()
        {
            // An incident is saved first so there is a latest incident to compare with.
            Save(NewIncident("Counted incident"));
            IncidentRepository incidents = Container.Resolve<IncidentRepository>();
            UsageStatisticService service = Container.Resolve<UsageStatisticService>();

            // Update fills today's record with the incident count and the newest creation time. A
            // second Update on the same day keeps the same record.
            service.Update();
            UsageStatistic today = (UsageStatistic) service.GetByDate()[0];
            Assert.AreEqual(incidents.FindTotalIncidentCount().Count, today.IncidentCount);
            Assert.AreEqual(service.GetIncidentCount(), today.IncidentCount);
            Assert.AreEqual(incidents.FindLatestIncidents().CreatedOn, today.LastIncidentCreatedOn);
            service.Update();
            Assert.AreEqual(today.ID, ((UsageStatistic) service.GetByDate()[0]).ID);

            // Moving ModifiedOn back a day makes the next Update create a new record. GetByDate
            // lists the newest first, and with no new incidents in between both records hold the
            // same count.
            today.ModifiedOn = today.ModifiedOn.AddDays(-1);
            Save(today);
            service.Update();
            UnitOfWork.Restart();
            UsageStatistic[] stored = Container.Resolve<UsageStatisticRepository>().GetByDate().Cast<UsageStatistic>().ToArray();
            Assert.AreNotEqual(today.ID, stored[0].ID);
            Assert.AreEqual(today.ID, stored[1].ID);
            Assert.AreEqual(stored[1].IncidentCount, stored[0].IncidentCount);
        }
    }
}
