/*
 * Tests Report entities and ReportRepository: storage and lookup by name, filters on name, text,
 * creator and editors, the uniqueness and character rules on titles, and the history entries
 * written when a report is saved. NewReport only builds an unsaved report, and each test saves it
 * with Save. LogIn switches the acting user by setting IdentityContext.AuthenticatedUser. Before
 * anyone logs in, the user with ID 2 is expected as the creator.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using NUnit.Framework;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.HelpDesk.Reports;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    [TestFixture]
    public class ReportTests : DatabaseTest
    {
        private ReportRepository Reports
        {
            get { return Container.Resolve<ReportRepository>(); }
        }

        private Report NewReport(string title, string data)
        {
            Report report = Container.CreateEntity<Report>();
            report.Data.Title = title;
            report.Data.Data = data;
            return report;
        }

        /// <summary>
        /// Later saves record this user, as the CreatedBy, ModifiedBy and HistoryEntryCreatedBy
        /// asserts show.
        /// </summary>
        private void LogIn(User user)
        {
            Container.Resolve<IdentityContext>().AuthenticatedUser = user;
        }

        [Test]
        public void ReportIsStoredAndFoundByName()
        {
            Report report = NewReport(Unique("Open incidents per team"), "<table><tr><td>Sales</td><td>4</td></tr></table>");
            Assert.IsTrue(report.ValidateForCheckin().IsValid);
            Save(report);

            UnitOfWork.Restart();
            Report stored = Reports.FindByReportName(report.Name);
            Assert.AreEqual(report.ID, stored.ID);
            Assert.AreEqual(report.Data.Data, stored.Data.Data);
            // With no user logged in, both the report's creator and its only history entry's
            // creator are the user with ID 2.
            Assert.AreEqual(2, stored.CreatedBy.ID);
            Assert.AreEqual(2, stored.HistoryEntries.Single().HistoryEntryCreatedBy.ID);
            // AreSame, not AreEqual: within one unit of work, these lookups must return the very
            // instance loaded above.
            Assert.AreSame(stored, Reports.GetByName(report.Name));
            Assert.AreSame(stored, Reports.GetNotDeletedByName(report.Name));
            // A longer name that starts with the stored one finds nothing, so the lookup matches
            // the whole name.
            Assert.IsNull(Reports.FindByReportName(report.Name + " (old)"));
        }

        [Test]
        public void NameAndTextSearchFindReportsByTitleAndData()
        {
            string title = Unique("Toner"), data = Unique("Cartridges");
            Report report = Save(NewReport(title, "<td>" + data + "</td>"));

            CollectionAssert.AreEqual(new[] { report.ID }, IDs(Reports.GetReportsByFilter(Filter("name", title))));
            CollectionAssert.AreEqual(new[] { report.ID }, IDs(Reports.GetReportsByFilter(Filter("textsearch", data))));
        }

        [Test]
        public void TitleIsUniqueAmongLiveReportsAndDeletedOnesStayDeleted()
        {
            Report report = Save(NewReport(Unique("Monthly load"), "1"));
            Report deleted = Save(NewReport(Unique("Weekly load"), "2"));
            SoftDelete(deleted);
            string notUnique = new ConstraintViolation(ReportValidationLabels.ReportNameMustBeUnique).ToString();

            // A new report with a live report's title gets only the uniqueness error. The live
            // report itself passes, and a soft-deleted report's title is free for reuse.
            CollectionAssert.AreEqual(new[] { notUnique }, NewReport(report.Name, "3").ValidateForCheckin().Errors.Select(e => e.ToString()).ToArray());
            Assert.IsTrue(report.ValidateForCheckin().IsValid);
            Assert.IsTrue(NewReport(deleted.Name, "4").ValidateForCheckin().IsValid);
            // A soft-deleted report can no longer be saved or deleted, and only the lookups for
            // deleted reports find it.
            CollectionAssert.AreEqual(new[] { new ConstraintViolation(CommonValidationLabels.CannotSaveOrDeleteDeletedEntity).ToString() },
                                      deleted.ValidateForCheckin().Errors.Select(e => e.ToString()).ToArray());
            Assert.AreEqual(deleted.ID, Reports.FindDeletedByReportName(deleted.Name).ID);
            Assert.AreEqual(deleted.ID, Reports.GetDeletedByName(deleted.Name).ID);
            Assert.IsNull(Reports.GetNotDeletedByName(deleted.Name));
        }

        [Test]
        public void TitleMustNotHoldFileNameCharacters()
        {
            // A "/" in the title yields exactly one error, and that error names the rejected
            // character.
            CollectionAssert.AreEqual(new[] { Message(ReportValidationLabels.RestrictedTitleCharacters, "/") },
                                      Errors(NewReport(Unique("Sales/North"), "1")));
        }

        [Test]
        public void SavesAddHistoryEntriesUnlessHistoryIsSwitchedOff()
        {
            RegularUser editor = NewAgent();
            // The first save, with nobody logged in, writes the "version one" entry as user 2. The
            // editor's save writes "version two" under the editor's ID.
            Report report = Save(NewReport(Unique("Escalations"), "version one"));
            LogIn(editor);
            report.Data.Data = "version two";
            Save(report);
            // With HistoryToSave false, this save stores "version three" but adds no entry, so the
            // history keeps two entries.
            report.HistoryToSave = false;
            report.Data.Data = "version three";
            Save(report);

            Assert.AreEqual("version one", report.LastHistoryEntry.Data.Data);
            Assert.AreEqual(2, report.CreatedBy.ID);
            Assert.AreEqual(editor.ID, report.ModifiedBy.ID);
            UnitOfWork.Restart();
            ReportHistoryEntryRepository history = Container.Resolve<ReportHistoryEntryRepository>();
            ReportHistoryEntry[] entries = history.FindReportHistory(report.Name).Cast<ReportHistoryEntry>().ToArray();
            // History comes newest first, and the third version exists only in the report itself.
            CollectionAssert.AreEqual(new[] { "version two", "version one" }, entries.Select(e => e.Data.Data).ToArray());
            CollectionAssert.AreEqual(new[] { editor.ID, 2L }, entries.Select(e => e.HistoryEntryCreatedBy.ID).ToArray());
            Assert.AreEqual("version three", Reports.GetByID(report.ID).Data.Data);
            // Only the "version two" entry matches "escalations two", so each word must be found
            // in that entry's title or data.
            CollectionAssert.AreEqual(new[] { entries[0].ID }, IDs(history.FindFilteredReportHistory(report.Name, Filter("textsearch", "escalations two"))));
            Assert.AreEqual(2, history.FindFilteredReportHistory(report.Name, new NameValueCollection()).Count);
        }

        [Test]
        public void ListsFilterOnCreatorAndEditors()
        {
            RegularUser author = NewAgent();
            RegularUser editor = NewAgent();
            LogIn(author);
            Report kept = Save(NewReport(Unique("Backlog"), "a"));
            Report edited = Save(NewReport(Unique("Throughput"), "b"));
            LogIn(editor);
            // The editor saves once and then the author saves again. The editor is therefore a
            // modifier but not the last one: "modifiedby" finds the report for the editor, and
            // "lastmodifiedby" for the editor finds nothing.
            Save(edited);
            LogIn(author);
            Save(edited);
            Report deleted = Save(NewReport(Unique("Obsolete"), "c"));
            // Once soft-deleted, this report is found by GetDeletedReportsByFilter and left out of
            // the live lists.
            SoftDelete(deleted);
            string by = author.ID.ToString();

            UnitOfWork.Restart();
            CollectionAssert.AreEquivalent(new[] { kept.ID, edited.ID }, IDs(Reports.GetReportsByFilter(Filter("createdby", by))));
            CollectionAssert.AreEquivalent(new[] { kept.ID, edited.ID }, IDs(Reports.GetReportsByFilter(Filter("lastmodifiedby", by))));
            CollectionAssert.AreEqual(new[] { edited.ID }, IDs(Reports.GetReportsByFilter(Filter("createdby", by, "modifiedby", editor.ID.ToString()))));
            CollectionAssert.IsEmpty(IDs(Reports.GetReportsByFilter(Filter("lastmodifiedby", editor.ID.ToString()))));
            CollectionAssert.AreEqual(new[] { deleted.ID }, IDs(Reports.GetDeletedReportsByFilter(Filter("createdby", by))));
            // GetAllNamespaces must include live reports such as kept.
            CollectionAssert.Contains(IDs(Reports.GetAllNamespaces()), kept.ID);
        }

        [Test]
        public void AnEditedReportShowsItsEditTimeAndListsFirst()
        {
            RegularUser author = NewAgent();
            LogIn(author);
            Report edited = Save(NewReport(Unique("Queue length"), "a"));
            // newer is created after edited, but saving edited again gives it a later ModifiedOn.
            // The author's list is then expected to show edited first, newest change first.
            Report newer = Save(NewReport(Unique("Open tickets"), "b"));
            DateTime created = edited.ModifiedOn;
            edited.Data.Data = "c";
            Save(edited);

            Assert.Greater(edited.ModifiedOn, created);
            UnitOfWork.Restart();
            CollectionAssert.AreEqual(new[] { edited.ID, newer.ID }, IDs(Reports.GetReportsByFilter(Filter("createdby", author.ID.ToString()))));
        }
    }
}
