/*
 * Checks full-text search through the repositories' "textsearch" filter key. It covers incidents
 * found by the words of their data, whole hyphenated words and e-mail addresses, categories found
 * by name or ID with deleted ones listed apart, and an emptied index rebuilt by
 * FullTextSearchIndexer. Every search word comes from Word(), so a match can only come from rows
 * the same test saved.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using NUnit.Framework;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.HelpDesk.Configuration;
using Renridor.ServiceDesk.HelpDesk.Search;
using Renridor.ServiceDesk.Infrastructure.DataAccess;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    [TestFixture]
    public class FullTextSearchTests : DatabaseTest
    {
        /// <summary>
        /// Builds a word no other row should contain: "zq" plus the first 10 hex digits of a new
        /// GUID, 12 characters in all, for example "zq3f9a1c07be".
        /// </summary>
        private static string Word()
        {
            return "zq" + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        /// <summary>
        /// Wraps a search text as the one-key filter collection that the GetByFilter methods take.
        /// </summary>
        private static NameValueCollection TextSearch(string text)
        {
            return new NameValueCollection { { "textsearch", text } };
        }

        [Test]
        public void IncidentListFindsSavedIncidentsByTheWordsOfTheirData()
        {
            string word = Word();
            Incident incident = Save(NewIncident("Printer " + word + " jammed"));
            IncidentRepository incidents = Container.Resolve<IncidentRepository>();

            // The search "word jam" finds the incident although its title holds "jammed", not
            // "jam".
            CollectionAssert.AreEqual(new[] { incident.ID }, incidents.GetByFilter(TextSearch(word + " jam")).Cast<Incident>().Select(i => i.ID).ToArray());
            // A second word absent from the data empties the result, so every word of the search
            // must match.
            Assert.AreEqual(0, incidents.GetByFilter(TextSearch(word + " scanner")).Count);
            Assert.AreEqual(0, incidents.GetByFilter(TextSearch(Word())).Count);
        }

        [Test]
        public void WholeEmailAddressesAndHyphenatedWordsAreFound()
        {
            string word = Word();
            // The random word is joined to "jammed" by a hyphen, so the search below must match
            // the hyphenated word as a whole.
            Incident incident = Save(NewIncident("Printer " + word + "-jammed"));
            User contact = incident.Data.Contact;

            CollectionAssert.AreEqual(new[] { incident.ID }, IDs(Container.Resolve<IncidentRepository>().GetByFilter(TextSearch(word + "-jammed"))));
            // The contact's e-mail address is looked up whole through the "email" key of the
            // contact repository, and only that contact comes back.
            CollectionAssert.AreEqual(new[] { contact.ID },
                IDs(Container.Resolve<ContactRepository>().GetContactsByFilter(new NameValueCollection { { "email", contact.Data.Email } })));
        }

        [Test]
        public void ListSearchMatchesNameAndIDAndLeavesOutDeletedEntities()
        {
            string word = Word();
            Category category = Container.CreateEntity<Category>();
            category.Name = "Scanners " + word;
            Save(category);
            CategoryRepository categories = Container.Resolve<CategoryRepository>();

            // Single() also asserts that exactly one category carries the word.
            Assert.AreEqual(category.ID, ((Category) categories.GetByFilter(TextSearch(word)).Cast<object>().Single()).ID);
            // Searching by the ID's digits only asserts that the category is among the results,
            // since other names or IDs may hold the same digits.
            Assert.IsTrue(categories.GetByFilter(TextSearch(category.ID.ToString())).Cast<Category>().Any(c => c.ID == category.ID));

            // The delete is committed in its own transaction before the lists are queried again.
            using (ITransaction transaction = UnitOfWork.BeginTransaction())
            {
                Data.Delete(category);
                transaction.Commit();
            }
            Assert.AreEqual(0, categories.GetByFilter(TextSearch(word)).Count);
            // A deleted category is still searchable by its word, but only through
            // GetDeletedByFilter.
            Assert.AreEqual(category.ID, categories.GetDeletedByFilter(TextSearch(word)).Cast<Category>().Single().ID);
        }

        [Test]
        public void IndexIfRequiredRebuildsAnEmptiedIndex()
        {
            string word = Word();
            Category category = Container.CreateEntity<Category>();
            category.Name = "Keyboards " + word;
            Save(category);
            // Emptying the category's index folder makes the search find nothing, though the
            // category is still stored, so the search reads the index and not the table.
            string folder = Path.Combine(Container.Resolve<InstanceInfo>().DataFolder, "lucene", "Category");
            foreach (string file in Directory.GetFiles(folder))
                File.Delete(file);
            CategoryRepository categories = Container.Resolve<CategoryRepository>();
            Assert.AreEqual(0, categories.GetByFilter(TextSearch(word)).Count);

            // IndexIfRequired detects the emptied index and rebuilds it; afterwards a progress
            // file exists and RequiresIndexing reports nothing left to do for "Category".
            new FullTextSearchIndexer().IndexIfRequired();

            Assert.AreEqual(category.ID, categories.GetByFilter(TextSearch(word)).Cast<Category>().Single().ID);
            Assert.IsTrue(File.Exists(Path.Combine(folder, "progress")));
            Assert.IsFalse(new FullTextSearchIndexer().RequiresIndexing(Container.Resolve<InstanceInfo>(), "Category").RequiresIndexing);
        }
    }
}
