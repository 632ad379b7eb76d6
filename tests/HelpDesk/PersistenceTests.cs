/*
 * Tests the generic data access and unit of work: adding, loading, updating and loading many
 * entities by ID, soft deletion, and what a rolled-back or uncommitted transaction leaves behind.
 * Most tests save through DatabaseTest's Save and call UnitOfWork.Restart before reading, so the
 * asserted values come back from the database and not from objects still held in memory. Category
 * is the usual test entity, since NewCategory sets nothing on it but its name.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using NHibernate.Criterion;
using NUnit.Framework;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.Infrastructure.DataAccess;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    [TestFixture]
    public class PersistenceTests : DatabaseTest
    {
        /// <summary>
        /// Callers pass a Unique name, except the text-index test, which needs fixed words in the
        /// name.
        /// </summary>
        private Category NewCategory(string name)
        {
            Category category = Container.CreateEntity<Category>();
            category.Name = name;
            return Save(category);
        }

        [Test]
        public void AddGetUpdateAndGetManyByID()
        {
            Category first = NewCategory(Unique("Printers"));
            Category second = NewCategory(Unique("Screens"));
            Assert.Greater(first.ID, 0);

            UnitOfWork.Restart();
            Category loaded = (Category) Data.GetByID(typeof (Category), first.ID);
            Assert.AreEqual(first.Name, loaded.Name);
            loaded.Name = loaded.Name + " and scanners";
            Save(loaded);

            UnitOfWork.Restart();
            Assert.AreEqual(first.Name + " and scanners", ((Category) Data.GetByID(typeof (Category), first.ID)).Name);
            // The IDs are compared as a set, so the order GetManyByID returns rows in is not
            // tested.
            CollectionAssert.AreEquivalent(new[] { first.ID, second.ID },
                Data.GetManyByID(typeof (Category), new[] { first.ID, second.ID }).Cast<Category>().Select(c => c.ID).ToArray());
        }

        [Test]
        public void SoftDeleteFreesUniqueValuesAndFiltersLookups()
        {
            ContactUser contact = NewContact(NewUnit(BusinessUnitType.Account, "Account"));
            string username = contact.Username;
            SoftDelete(contact);

            UnitOfWork.Restart();
            // GetNotDeletedByID misses a soft-deleted row, while GetDeletedByID and GetDeletedAll
            // still find it and GetAll leaves it out.
            Assert.IsNull(Data.GetNotDeletedByID(typeof (ContactUser), contact.ID));
            ContactUser deleted = (ContactUser) Data.GetDeletedByID(typeof (ContactUser), contact.ID);
            Assert.AreEqual("[" + contact.ID + "]" + username, deleted.Username);
            Assert.AreEqual("[" + contact.ID + "]" + username + "@example.org", deleted.Data.Email);
            Assert.IsTrue(Data.GetDeletedAll(typeof (ContactUser)).Cast<ContactUser>().Any(c => c.ID == contact.ID));
            Assert.IsFalse(Data.GetAll(typeof (ContactUser)).Cast<ContactUser>().Any(c => c.ID == contact.ID));
        }

        [Test]
        public void EntityWithoutDeletionFilterIsRemoved()
        {
            Attachment attachment = Container.CreateEntity<Attachment>();
            attachment.Name = "log.txt";
            attachment.Data = new byte[] { 1, 2, 3 };
            Save(attachment);

            // Attachment has no deletion filter, so SoftDelete removes its row, and even plain
            // GetByID finds nothing afterwards.
            SoftDelete(attachment);

            UnitOfWork.Restart();
            Assert.IsNull(Data.GetByID(typeof (Attachment), attachment.ID));
        }

        [Test]
        public void NothingOfARolledBackTransactionIsWrittenLater()
        {
            Category loaded = NewCategory(Unique("Loaded before"));
            string name = Unique("Never stored");
            // This transaction is disposed without Commit, and the next one is rolled back
            // explicitly. The final count of zero shows that neither add is written, even after
            // later saves in the same unit of work.
            using (ITransaction transaction = UnitOfWork.BeginTransaction())
            {
                Category category = Container.CreateEntity<Category>();
                category.Name = name;
                Data.Add(category);
            }
            using (ITransaction transaction = UnitOfWork.BeginTransaction())
            {
                Category category = Container.CreateEntity<Category>();
                category.Name = name;
                Data.Add(category);
                // loaded was stored earlier, so this rename must be undone with the rollback; only
                // the later rename to renamed may reach the database.
                loaded.Name = name;
                transaction.Rollback();
            }
            NewCategory(Unique("Stored later"));
            string renamed = Unique("Renamed after the rollback");
            loaded.Name = renamed;
            Save(loaded);

            UnitOfWork.Restart();
            Assert.AreEqual(0, Data.Find(CriteriaQuery.For<Category>().AddAnd(Restrictions.Eq("Name", name))).Count);
            Assert.AreEqual(renamed, ((Category) Data.GetByID(typeof (Category), loaded.ID)).Name);
        }

        [Test]
        public void ARolledBackRenameStaysOutOfTheTextIndex()
        {
            // A random word starting with "zq" keeps the text search from matching categories made
            // by other tests.
            string word = "zq" + Guid.NewGuid().ToString("N").Substring(0, 10);
            Category category = NewCategory("Kilo " + word);
            CategoryRepository categories = Container.Resolve<CategoryRepository>();
            // Disposed without a commit; inside it, the search for the shared word finds exactly
            // one category.
            using (UnitOfWork.BeginTransaction())
            {
                category.Name = "Lima " + word;
                Assert.AreEqual(1, categories.GetByFilter(new NameValueCollection { { "textsearch", word } }).Count);
            }

            // After the rollback the index holds only the old name: "kilo" plus the word finds the
            // category, and "lima" plus the word finds nothing. The lower-case "kilo" finding
            // "Kilo" shows that the search ignores case.
            Assert.AreEqual(category.ID, IDs(categories.GetByFilter(new NameValueCollection { { "textsearch", "kilo " + word } })).Single());
            Assert.AreEqual(0, categories.GetByFilter(new NameValueCollection { { "textsearch", "lima " + word } }).Count);
        }

        [Test]
        public void AnEntityAddedInARolledBackTransactionIsAddedAgainLater()
        {
            Category category = Container.CreateEntity<Category>();
            category.Name = Unique("Refused");
            // This add is never committed, yet the Save below must still insert the category under
            // its corrected name rather than treat it as already stored.
            using (UnitOfWork.BeginTransaction())
                Data.Add(category);
            category.Name = Unique("Corrected");
            Save(category);

            UnitOfWork.Restart();
            Assert.AreEqual(category.Name, ((Category) Data.GetByID(typeof (Category), category.ID)).Name);
        }
    }
}
