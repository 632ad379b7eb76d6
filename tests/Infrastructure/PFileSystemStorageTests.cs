/*
 * Exercises a folder-backed JSON document store through its public calls; each test gets a new
 * store over a new temporary folder, and TearDown deletes that folder with everything left in it.
 * The tests check revision numbering and refusal of stale writes on Put, refusal of bodies that
 * are not JSON objects, literal handling of a wildcard id, and compaction of an old lock file and
 * older revision files.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using NUnit.Framework;
using Renridor.ServiceDesk.Infrastructure.PFileSystemStorage;
using Storage = Renridor.ServiceDesk.Infrastructure.PFileSystemStorage.PFileSystemStorage;

namespace Renridor.ServiceDesk.Tests.Infrastructure
{
    [TestFixture]
    public class PFileSystemStorageTests
    {
        /// <summary>
        /// Temporary folder behind the store; a different one is made for each test.
        /// </summary>
        private string _folder;
        private Storage _storage;

        [SetUp]
        public void SetUp()
        {
            // Upper-case letters in the folder: paths must keep their case on Linux.
            _folder = Path.Combine(Path.GetTempPath(), "Store-" + Guid.NewGuid().ToString("N").ToUpperInvariant());
            _storage = new Storage(_folder);
        }

        [TearDown]
        public void TearDown()
        {
            // The delete must be recursive because the store leaves revision and lock files in the
            // folder.
            Directory.Delete(_folder, true);
        }

        [Test]
        public void PostPutGetGetsAndDeleteWithRevisionConflict()
        {
            // Post returns the stored document as JSON text, with its new id in "_doc" and its
            // revision in "_rev".
            JObject posted = JObject.Parse(_storage.Post("{\"Title\":\"Printer\"}"));
            string id = (string) posted["_doc"];
            string firstRevision = (string) posted["_rev"];
            StringAssert.StartsWith("1-", firstRevision);

            posted["Title"] = "Printer jam";
            // The body still carries the "1-" revision, which is current, so the write is accepted
            // and the revision becomes "2-".
            JObject put = JObject.Parse(_storage.Put(id, posted.ToString()));
            StringAssert.StartsWith("2-", (string) put["_rev"]);
            Assert.AreEqual("Printer jam", (string) JObject.Parse(_storage.Get(id))["Title"]);

            // A second writer still holding revision 1 is refused, and the lock is released.
            posted["Title"] = "Stale";
            // Put signals the conflict by returning null instead of the stored JSON text.
            Assert.IsNull(_storage.Put(id, posted.ToString()));
            // put carries the current "2-" revision, so this write goes through.
            put["Title"] = "Fixed";
            Assert.IsNotNull(_storage.Put(id, put.ToString()));

            _storage.Post("{\"Title\":\"Second\"}");
            // The first document now has three revisions, yet Gets lists each document once, so
            // exactly two titles come back.
            CollectionAssert.AreEquivalent(new[] { "Fixed", "Second" }, _storage.Gets().Select(j => (string) JObject.Parse(j)["Title"]).ToArray());

            Assert.IsTrue(_storage.Delete(id));
            // After Delete, Get of the id returns null and Gets no longer lists it.
            Assert.IsNull(_storage.Get(id));
            Assert.AreEqual(1, _storage.Gets().Count);
        }

        [Test]
        public void PostOfNonObjectOrNullIsRefused()
        {
            // JSON null and an array are not objects, so Post returns null and stores nothing.
            Assert.IsNull(_storage.Post("null"));
            Assert.IsNull(_storage.Post("[1,2]"));
            // Put of an id that was never posted is refused in the same way.
            Assert.IsNull(_storage.Put("missing", "{\"_rev\":\"1-x\"}"));
            Assert.AreEqual(0, _storage.Gets().Count);
        }

        [Test]
        public void AnIdWithAWildcardMatchesNoOtherDocument()
        {
            _storage.Post("{\"Title\":\"A\"}");
            _storage.Post("{\"Title\":\"B\"}");

            // "*" is used as a literal id, so it matches no stored file: Get returns null, and
            // Delete reports true but removes neither document.
            Assert.IsNull(_storage.Get("*"));
            Assert.IsTrue(_storage.Delete("*"));
            Assert.AreEqual(2, _storage.Gets().Count);
        }

        [Test]
        public void CompactionRemovesStaleLockAndOlderRevisions()
        {
            JObject posted = JObject.Parse(_storage.Post("{\"Title\":\"A\"}"));
            string id = (string) posted["_doc"];
            // Writing the same body back adds a second revision, which leaves an older revision
            // file for compaction to remove.
            _storage.Put(id, posted.ToString());

            JObject other = JObject.Parse(_storage.Post("{\"Title\":\"B\"}"));
            // DocumentFileName gives the path of the lock file for the second document; an empty
            // file there, last written an hour ago, acts as a lock that was never released.
            string staleLock = DocumentFileName.CreateLockDocumentFileName(_folder, (string) other["_doc"]).FileNameWithPath;
            File.WriteAllText(staleLock, string.Empty);
            File.SetLastWriteTime(staleLock, DateTime.Now.AddHours(-1));

            // Compaction runs on a random one call in 25.
            for (int i = 0; i < 2000 && !_storage.Compaction(); i++)
            {
            }

            // Once a run reports true, the old lock is gone and one file is left for each of the
            // two documents.
            Assert.IsFalse(File.Exists(staleLock));
            Assert.AreEqual(2, Directory.GetFiles(_folder).Length);
            // Compaction keeps the latest revision readable.
            Assert.AreEqual("A", (string) JObject.Parse(_storage.Get(id))["Title"]);
        }
    }
}
