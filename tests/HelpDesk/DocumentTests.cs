/*
 * Checks the document store against the database. Documents saved without a parent get the
 * Namespace type; articles sit under a namespace. The repositories list, filter, version and
 * validate both kinds. Tests give namespaces unique titles so they never collide with rows from
 * earlier runs. Most tests restart the unit of work before querying, so results come back from the
 * database. Authorship checks switch the logged-in user between saves with SaveAs; the setup's
 * user ID 2 is the default creator.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using NUnit.Framework;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.HelpDesk.Documents;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    [TestFixture]
    public class DocumentTests : DatabaseTest
    {
        private DocumentRepository Documents
        {
            // Resolved again on each access, so it follows the container after a restart.
            get { return Container.Resolve<DocumentRepository>(); }
        }

        private Document NewDocument(string title, Document parent)
        {
            Document document = Container.CreateEntity<Document>();
            document.Data.Title = title;
            document.Data.Parent = parent;
            // Without a parent the document becomes a namespace; otherwise its type is left as
            // created. The result is unsaved.
            if (parent == null)
                document.Data.DocumentType = DocumentType.Namespace;
            return document;
        }

        private void SaveAs(User user, IEntity entity)
        {
            // The switched user stays logged in for the rest of the test, so later saves are also
            // recorded under that user.
            Container.Resolve<IdentityContext>().AuthenticatedUser = user;
            Save(entity);
        }

        [Test]
        public void ArticleIsStoredInItsNamespaceAndListed()
        {
            Document space = Save(NewDocument(Unique("Printing"), null));
            Document article = NewDocument("Changing the toner", space);
            article.Data.Body = "Open the front cover.";
            Assert.IsTrue(article.ValidateForCheckin().IsValid);
            Save(article);

            UnitOfWork.Restart();
            // Listing by the namespace's ID returns the article alone, not the namespace itself.
            CollectionAssert.AreEqual(new[] { article.ID }, IDs(Documents.GetDocumentsByFilter(space.ID, new NameValueCollection())));
            Document stored = Documents.FindByNamespaceAndDocumentName(Documents.FindNamespaceByID(space.ID), "Changing the toner");
            Assert.AreEqual(article.ID, stored.ID);
            Assert.AreEqual(space.ID, stored.Data.Parent.ID);
            // No status was set before saving, yet the stored article holds the Approved status.
            Assert.AreEqual(Container.Resolve<DocumentStatusRepository>().Approved.ID, stored.Data.Status.ID);
            // One save gives exactly one history entry, created by the setup's user ID 2.
            Assert.AreEqual(2, stored.HistoryEntries.Single().CreatedBy.ID);
            Assert.AreEqual(article.ID, Documents.FindByNamespaceAndDocument(space.ID, article.ID).ID);
            CollectionAssert.AreEqual(new[] { article.ID }, IDs(Documents.FindByParent(space.ID)));
            CollectionAssert.AreEqual(new[] { space.ID }, IDs(Documents.FindByName(space.Name)));
        }

        [Test]
        public void DocumentStatusesAreFixedObjectsStoredByID()
        {
            DocumentStatusRepository statuses = Container.Resolve<DocumentStatusRepository>();
            // AreSame shows the repository hands back the fixed instance itself, not a loaded
            // copy. There are four statuses, and IDs 2 and 4 are Approved and Withdrawn.
            Assert.AreSame(statuses.Draft, statuses.GetByID(1));
            Assert.AreEqual(4, statuses.GetAll().Count);
            CollectionAssert.AreEquivalent(new[] { statuses.Approved, statuses.Withdrawn }, statuses.GetManyByID(new long[] { 2, 4 }));

            Document space = Save(NewDocument(Unique("Drafts"), null));
            Document draft = NewDocument("Unfinished", space);
            draft.Data.Status = statuses.Draft;
            Save(draft);
            Document approved = Save(NewDocument("Finished", space));

            UnitOfWork.Restart();
            Assert.AreEqual("Draft", Documents.GetByID(draft.ID).Data.Status.Name);
            // The recent list includes the approved document but leaves out the draft.
            long[] recent = IDs(Documents.FindRecentDocuments());
            CollectionAssert.Contains(recent, approved.ID);
            CollectionAssert.DoesNotContain(recent, draft.ID);
        }

        [Test]
        public void TitleMustBeShortAndFreeOfFileAndUrlCharacters()
        {
            Document space = Save(NewDocument(Unique("Titles"), null));

            // A 256-character title breaks the 255 limit, which appears in the message as a long.
            CollectionAssert.Contains(Errors(NewDocument("", space)), Message(CommonValidationLabels.PropertyMustBeSpecified, "Title"));
            CollectionAssert.Contains(Errors(NewDocument(new string('t', 256), space)), Message(CommonValidationLabels.PropertyMustNotExceed, "Title", 255L));
            // FormMessageFromErrors puts the offending character in brackets after the sentence.
            Assert.AreEqual("Title contains invalid characters such as single quotation marks. [/]", NewDocument("In/Out", space).ValidateForCheckin().FormMessageFromErrors());
            string notEncodable = Message(DocumentValidationLabels.NameConnotContainCharactersThatCannotBeEncoded);
            // A dot alone yields only the encoding error, while a question mark is expected to
            // raise it among others.
            CollectionAssert.AreEqual(new[] { notEncodable }, Errors(NewDocument("Version 1.2", space)));
            CollectionAssert.Contains(Errors(NewDocument("Why?", space)), notEncodable);
        }

        [Test]
        public void ArticlesNeedANamespaceAndTitlesAreUniqueWithinIt()
        {
            Document space = Save(NewDocument(Unique("Mail"), null));
            Document other = Save(NewDocument(Unique("Phones"), null));
            Document article = Save(NewDocument("Setting up", space));
            string notUnique = Message(DocumentValidationLabels.DocumentNameMustBeUnique);

            Document orphan = NewDocument("Orphan", null);
            orphan.Data.DocumentType = DocumentType.Article;
            // An article type without a parent fails only for lacking a namespace.
            CollectionAssert.AreEqual(new[] { Message(DocumentValidationLabels.DocumentMustHaveNamespace) }, Errors(orphan));
            // A title clashes within its own namespace but not in another, and the saved article
            // does not clash with itself.
            CollectionAssert.AreEqual(new[] { notUnique }, Errors(NewDocument("Setting up", space)));
            CollectionAssert.IsEmpty(Errors(NewDocument("Setting up", other)));
            CollectionAssert.IsEmpty(Errors(article));
            // A new namespace reusing an existing namespace's title also fails as not unique.
            CollectionAssert.AreEqual(new[] { notUnique }, Errors(NewDocument(space.Data.Title, null)));
            CollectionAssert.IsEmpty(Errors(space));

            Category category = Container.CreateEntity<Category>();
            category.Name = Unique("Old");
            Save(category);
            SoftDelete(category);
            article.Data.AddCategory(category);
            article.Deleted = true;
            // Adding a soft-deleted category and flagging the article deleted produces both
            // errors; AreEquivalent ignores their order.
            CollectionAssert.AreEquivalent(new[] { Message(CommonValidationLabels.CannotSaveOrDeleteDeletedEntity), Message(IncidentValidationLabels.ChildEntitiesWereDeleted) },
                                           Errors(article));
            UnitOfWork.Restart();
        }

        [Test]
        public void EverySaveAddsAHistoryEntryThatKeepsTheCreator()
        {
            RegularUser editor = NewAgent();
            Document space = Save(NewDocument(Unique("History"), null));
            Document article = NewDocument("Backups", space);
            article.Data.Body = "Nightly.";
            Save(article);
            article.Data.Body = "Hourly.";
            // The first save is recorded under user ID 2 and the second under the editor.
            SaveAs(editor, article);

            Assert.IsTrue(article.ContainsHistoryEntries);
            // Before the restart the in-memory LastHistoryEntry still holds the first body,
            // "Nightly.".
            Assert.AreEqual("Nightly.", article.LastHistoryEntry.Data.Body);
            Assert.AreEqual(2, article.CreatedBy.ID);
            Assert.AreEqual(editor.ID, article.ModifiedBy.ID);
            UnitOfWork.Restart();
            DocumentHistoryEntryRepository history = Container.Resolve<DocumentHistoryEntryRepository>();
            DocumentHistoryEntry[] entries = history.FindDocumentHistory(space.ID, article.ID).Cast<DocumentHistoryEntry>().OrderBy(e => e.ID).ToArray();
            CollectionAssert.AreEqual(new[] { "Nightly.", "Hourly." }, entries.Select(e => e.Data.Body).ToArray());
            // CreatedBy stays 2 in both entries, while ModifiedBy follows whoever saved.
            CollectionAssert.AreEqual(new[] { 2L, 2L }, entries.Select(e => e.CreatedBy.ID).ToArray());
            CollectionAssert.AreEqual(new[] { 2L, editor.ID }, entries.Select(e => e.ModifiedBy.ID).ToArray());
            // The search term differs in case from the title "Backups", yet it matches, and
            // "Hourly" narrows the result to the second entry.
            Assert.AreEqual(entries[1].ID, IDs(history.FindFilteredDocumentHistory(space.ID, article.ID, Filter("textsearch", "BACKUPS Hourly"))).Single());
            // Document ID 0 returns the namespace's own history. The namespace has one entry, and
            // the filtered namespace history finds nothing for the article's title.
            Assert.AreEqual(space.ID, history.FindDocumentHistory(space.ID, 0).Cast<DocumentHistoryEntry>().Single().Document.ID);
            Assert.AreEqual(space.ID, history.FindNamespaceHistory(space.ID).Cast<DocumentHistoryEntry>().Single().Document.ID);
            Assert.AreEqual(0, history.FindFilteredNamespaceHistory(space.ID, Filter("textsearch", "Backups")).Count);
        }

        [Test]
        public void ListFiltersOnDatesCategoryIdNamespaceAndAuthors()
        {
            RegularUser author = NewAgent();
            RegularUser editor = NewAgent();
            Category category = Container.CreateEntity<Category>();
            category.Name = Unique("Network");
            Save(category);
            Document space = Save(NewDocument(Unique("Lists"), null));
            Container.Resolve<IdentityContext>().AuthenticatedUser = author;
            Document first = NewDocument("Cables", space);
            first.Data.AddCategory(category);
            Save(first);
            Document second = Save(NewDocument("Switches", space));
            // Second is saved by the author, then the editor, then the author again, so the editor
            // modified it but did not modify it last.
            SaveAs(editor, second);
            SaveAs(author, second);
            string ns = space.ID.ToString();
            // Date-only strings two days either side of now, in UTC, bracket both documents'
            // times.
            string before = DateTime.UtcNow.AddDays(-2).ToString("yyyy-MM-dd");
            string after = DateTime.UtcNow.AddDays(2).ToString("yyyy-MM-dd");

            UnitOfWork.Restart();
            // Each query prepends namespace=<space ID> to the given pairs before Filter turns them
            // into parameters.
            Func<string[], long[]> find = pairs => IDs(Documents.GetDocumentsByFilter(Filter(new[] { "namespace", ns }.Concat(pairs).ToArray())));
            CollectionAssert.AreEquivalent(new[] { first.ID, second.ID }, find(new string[0]));
            CollectionAssert.AreEqual(new[] { first.ID }, find(new[] { "Category", category.ID.ToString() }));
            // The id value carries a trailing comma, which the test expects to still match the
            // single ID.
            CollectionAssert.AreEqual(new[] { second.ID }, find(new[] { "id", second.ID + "," }));
            CollectionAssert.AreEquivalent(new[] { first.ID, second.ID }, find(new[] { "created", before + "," + after }));
            CollectionAssert.IsEmpty(find(new[] { "modified", "2000-01-01" }));
            // With both bounds and maxresults 1, both documents are still expected; maxresults on
            // its own limits the result to one.
            CollectionAssert.AreEquivalent(new[] { first.ID, second.ID }, find(new[] { "createdge", before, "createdle", after, "maxresults", "1" }));
            CollectionAssert.IsEmpty(find(new[] { "modifiedge", after }));
            CollectionAssert.AreEquivalent(new[] { first.ID, second.ID }, find(new[] { "modifiedle", after }));
            Assert.AreEqual(1, find(new[] { "maxresults", "1" }).Length);
            CollectionAssert.AreEquivalent(new[] { first.ID, second.ID }, find(new[] { "createdby", author.ID.ToString() }));
            CollectionAssert.AreEqual(new[] { second.ID }, find(new[] { "modifiedby", editor.ID.ToString() }));
            // Lastmodifiedby finds nothing for the editor, because the author saved second last.
            CollectionAssert.IsEmpty(find(new[] { "lastmodifiedby", editor.ID.ToString() }));
            CollectionAssert.IsEmpty(find(new[] { "createdby", editor.ID.ToString() }));
            // An unparsable date throws a plain Exception whose message names startdate.
            Exception error = Assert.Throws<Exception>(() => find(new[] { "createdge", "not a date" }));
            Assert.AreEqual("Invalid value for parameter startdate.", error.Message);

            SoftDelete(Documents.GetByID(second.ID));
            CollectionAssert.AreEqual(new[] { second.ID }, IDs(Documents.GetDeletedDocumentsByFilter(space.ID, new NameValueCollection())));
            // Namespace ID 0 returns no deleted documents, while filtering by this namespace finds
            // the deleted one.
            CollectionAssert.IsEmpty(IDs(Documents.GetDeletedDocumentsByFilter(0, new NameValueCollection())));
            CollectionAssert.AreEqual(new[] { second.ID }, IDs(Documents.GetDeletedDocumentsByFilter(Filter("namespace", ns))));
            // The live listing now returns only the first document.
            CollectionAssert.AreEqual(new[] { first.ID }, IDs(Documents.GetDocumentsByFilter(Filter("namespace", ns))));
        }

        [Test]
        public void NamespacesListAndDeletedNamespacesAreKeptApart()
        {
            Document live = Save(NewDocument(Unique("Live"), null));
            Document gone = Save(NewDocument(Unique("Gone"), null));
            SoftDelete(gone);

            Save(NewDocument("Article", live));
            long[] listed = IDs(Documents.GetFilteredNamespaces(new NameValueCollection()));
            CollectionAssert.Contains(listed, live.ID);
            CollectionAssert.DoesNotContain(listed, gone.ID);
            // An empty filter on GetFilteredNamespaces gives the same set as GetAllNamespaces.
            CollectionAssert.AreEquivalent(listed, IDs(Documents.GetAllNamespaces()));
            CollectionAssert.Contains(IDs(Documents.GetAllDeletedNamespaces()), gone.ID);
            Assert.AreEqual(gone.ID, Documents.FindDeletedNamespaceByID(gone.ID).ID);
            // A deleted namespace is found only by the deleted lookups; FindNamespaceByID returns
            // null for it.
            Assert.IsNull(Documents.FindNamespaceByID(gone.ID));
        }

        [Test]
        public void DocumentTemplatesListByDeletedStateAndMaxResults()
        {
            DocumentTemplate live = Container.CreateEntity<DocumentTemplate>();
            live.Name = Unique("FAQ");
            live.Data.Title = "Question";
            Save(live);
            DocumentTemplate gone = Container.CreateEntity<DocumentTemplate>();
            gone.Name = Unique("Old FAQ");
            Save(gone);
            SoftDelete(gone);

            UnitOfWork.Restart();
            DocumentTemplateRepository templates = Container.Resolve<DocumentTemplateRepository>();
            long[] listed = IDs(templates.GetByFilter(new NameValueCollection()));
            CollectionAssert.Contains(listed, live.ID);
            CollectionAssert.DoesNotContain(listed, gone.ID);
            // Deleted templates appear only in the deleted listing, and maxresults caps the live
            // listing at one.
            CollectionAssert.Contains(IDs(templates.GetDeletedByFilter(new NameValueCollection())), gone.ID);
            Assert.AreEqual(1, templates.GetByFilter(Filter("maxresults", "1")).Count);
            Assert.AreEqual("Question", templates.GetByID(live.ID).Data.Title);
        }
    }
}
