/*
 * Checks a set of unrelated infrastructure helpers, one test each: CSV output of a DataTable, a
 * configuration section handler that substitutes environment variables and merges a referenced
 * file, string helpers and the id-prefix renaming of deleted entities, a repository over enum
 * values, naming of Property fields, cloning into an existing set, and the JSON text built from
 * label classes, also under concurrent calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using NUnit.Framework;
using Renridor.ServiceDesk.Infrastructure.Configuration;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.Csv;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.Tests.Infrastructure
{
    [TestFixture]
    public class UtilitiesTests
    {
        /// <summary>
        /// Minimal entity whose id is set through the instrumentation interface, so that
        /// DeleatableHelper has an id for its prefix.
        /// </summary>
        private class Entity : EntityBase
        {
            public Entity(long id)
            {
                ((IInstrumentableEntity) this).SetID(id);
            }
        }

        /// <summary>
        /// The numeric values 1 to 3 are the ids the enum repository hands out.
        /// </summary>
        private enum Colour
        {
            Red = 1,
            Green = 2,
            Blue = 3
        }

        /// <summary>
        /// Title starts as an instance with a placeholder name and Count starts null, so the tests
        /// can tell the naming of existing fields apart from the creation of missing ones.
        /// </summary>
        private class Form
        {
            public Property<string> Title = new Property<string>("t");
            public Property<int> Count;
        }

        private class Data
        {
            public string Title;
            /// <summary>
            /// The set is created with the object, so the clone target already owns a set to fill.
            /// </summary>
            public ISet<string> Tags = new HashSet<string>();
        }

        [Test]
        public void CsvWriterQuotesCellsThatNeedIt()
        {
            var table = new DataTable();
            table.Columns.Add("name").Caption = "Name";
            table.Columns.Add("note").Caption = "Note";
            table.Rows.Add("Ann", "said \"hi\", twice");
            table.Rows.Add("Bob", null);

            // With headers on and forced quoting off, only the cell with a comma and quotes is
            // wrapped, inner quotes are doubled, the null cell is empty and each row ends in a
            // bare line feed. The second call drops the header and quotes every cell, the empty
            // one included.
            Assert.AreEqual("Name,Note\nAnn,\"said \"\"hi\"\", twice\"\nBob,\n", CsvWriter.WriteToString(table, true, false));
            Assert.AreEqual("\"Ann\",\"said \"\"hi\"\", twice\"\n\"Bob\",\"\"\n", CsvWriter.WriteToString(table, false, true));
        }

        [Test]
        public void ConfigSectionTakesEnvironmentSpecificValue()
        {
            // Gives the handler's %...% expansion a value inside the test process.
            System.Environment.SetEnvironmentVariable("RENRIDOR_TEST_SERVER", "db.local");
            var document = new XmlDocument();
            document.LoadXml("<settings>" +
                             "<add key=\"server\" value=\"default\" env-specific-value=\"%RENRIDOR_TEST_SERVER%\" />" +
                             "<add key=\"unset\" value=\"kept\" env-specific-value=\"%RENRIDOR_TEST_UNSET%\" />" +
                             "<add key=\"plain\" value=\"x\" /></settings>");

            var values = (NameValueCollection) new AppConfigConfigurableNameValueSectionHandler().Create(null, null, document.DocumentElement);

            // env-specific-value wins when its variable is set; with the variable unset, the plain
            // value is kept.
            Assert.AreEqual("db.local", values["server"]);
            Assert.AreEqual("kept", values["unset"]);
            Assert.AreEqual("x", values["plain"]);
        }

        [Test]
        public void ConfigSectionReadsItsFile()
        {
            string folder = Path.Combine(Path.GetTempPath(), "Config-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // The file attribute names a second file by a relative name in the same folder;
                // its entries are merged with the inline ones.
                File.WriteAllText(Path.Combine(folder, "app.config"), "<settings file=\"more.config\"><add key=\"plain\" value=\"x\" /></settings>");
                File.WriteAllText(Path.Combine(folder, "more.config"), "<appSettings><add key=\"server\" value=\"db.local\" /></appSettings>");
                var document = new ConfigXmlDocument();
                // The section is loaded from disk, next to the file it refers to.
                document.Load(Path.Combine(folder, "app.config"));

                var values = (NameValueCollection) new AppConfigConfigurableNameValueSectionHandler().Create(null, null, document.DocumentElement);

                Assert.AreEqual("x", values["plain"]);
                Assert.AreEqual("db.local", values["server"]);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Test]
        public void StringUtilAndDeletionRenaming()
        {
            // The ends are trimmed, and the platform line break and the tab each become one space,
            // which leaves two spaces between b and c.
            Assert.AreEqual("a b  c", StringUtil.NormalizeWhitespace(" a" + System.Environment.NewLine + "b\t c "));
            // Text longer than the limit is cut to five characters and three dots are appended;
            // shorter text is returned unchanged.
            Assert.AreEqual("Hello...", StringUtil.ShortenString("Hello world", 5));
            Assert.AreEqual("Hi", StringUtil.ShortenString("Hi", 5));

            var entity = new Entity(42);
            // Rename puts the entity id in brackets in front of the value; renaming again adds no
            // second prefix, and Reset strips the prefix.
            string renamed = DeleatableHelper.Rename("ann@example.org", entity);
            Assert.AreEqual("[42]ann@example.org", renamed);
            Assert.AreEqual(renamed, DeleatableHelper.Rename(renamed, entity));
            Assert.AreEqual("ann@example.org", DeleatableHelper.Reset(renamed, entity));
        }

        [Test]
        public void EnumRepositoryListsWrappedValues()
        {
            var repository = new EnumObjectCollectionRepository<Colour>();

            // GetAll wraps each of the three enum members; GetByID takes the numeric value and
            // returns null for 9, which has no member.
            Assert.AreEqual(3, repository.GetAll().Count);
            Assert.AreEqual(Colour.Green, ((EnumLookupObjectWrapper<Colour>) repository.GetByID(2)).UnderlyingEnum);
            Assert.IsNull(repository.GetByID(9));
            // Ids 3 and 1 are requested but come back as 1 then 3, so the result does not follow
            // request order.
            CollectionAssert.AreEqual(new[] { 1L, 3L },
                repository.GetManyByID(new List<long> { 3, 1 }).Cast<EnumLookupObjectWrapper<Colour>>().Select(w => w.ID).ToArray());
        }

        [Test]
        public void NamedPropertiesGetTheirFieldNames()
        {
            var form = new Form();
            // Each existing field is renamed to its field name, replacing the constructor
            // placeholder; null fields stay null.
            NamedProperty.GiveNamesToPropertyFields(form);
            Assert.AreEqual("Title", form.Title.Name);
            Assert.IsNull(form.Count);

            // Null Property fields are filled with named instances that hold the type's default
            // value, 0 for int.
            NamedProperty.InitializePropertyFieldsToDummies(form);
            Assert.AreEqual("Count", form.Count.Name);
            Assert.AreEqual(0, form.Count.Value);
            // GetTypeOfPropertyField returns the generic argument of the Property type.
            Assert.AreEqual(typeof (int), NamedProperty.GetTypeOfPropertyField(typeof (Property<int>)));
        }

        [Test]
        public void ObjectClonerCopiesSetContentsWithoutSharingTheSet()
        {
            var source = new Data { Title = "Printer" };
            source.Tags.Add("hardware");
            var target = new Data();
            ISet<string> targetTags = target.Tags;

            // Clone copies the title and fills the target's own set instead of assigning the
            // source set. The target keeps its original set instance, and an item added to the
            // source afterwards does not appear in it.
            ObjectCloner.Clone(source, target);
            source.Tags.Add("later");

            Assert.AreEqual("Printer", target.Title);
            Assert.AreSame(targetTags, target.Tags);
            CollectionAssert.AreEquivalent(new[] { "hardware" }, target.Tags);
        }

        [Test]
        public void LabelContainerJsonHoldsEveryLabelText()
        {
            // The JSON holds one property per public field of the label type, keyed by field name
            // with the label text as value; repeated calls for the same type give equal text.
            JObject json = JObject.Parse(LanguageLabelsContainer.GetJsonText(typeof (CommonValidationLabels)));

            Assert.AreEqual(typeof (CommonValidationLabels).GetFields().Length, json.Count);
            Assert.AreEqual("{0} must be specified.", (string) json["PropertyMustBeSpecified"]);
            Assert.AreEqual(LanguageLabelsContainer.GetJsonText(typeof (CommonValidationLabels)), LanguageLabelsContainer.GetJsonText(typeof (CommonValidationLabels)));
        }

        [Test]
        public void LabelContainerJsonServesConcurrentRequests()
        {
            // Types with no public fields give "}"; more than ten of them make the shared list grow
            // and be trimmed while other threads read it.
            Type[] types = typeof (object).Assembly.GetExportedTypes().Where(t => t.IsClass && t.GetFields().Length == 0).Take(40).ToArray();
            var errors = new System.Collections.Concurrent.ConcurrentBag<Exception>();
            // Eight threads each make 20000 calls, stepping through the types by seven from an
            // offset equal to the thread number, so the threads ask for different types at the
            // same moments.
            var threads = Enumerable.Range(0, 8).Select(n => new System.Threading.Thread(() =>
            {
                try
                {
                    for (int i = 0; i < 20000; i++)
                        LanguageLabelsContainer.GetJsonText(types[(i * 7 + n) % types.Length]);
                }
                catch (Exception ex)
                {
                    // Exceptions are collected here because a throw on another thread would not
                    // fail the test by itself.
                    errors.Add(ex);
                }
            })).ToList();

            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());
            // The test passes only if no thread threw.
            CollectionAssert.IsEmpty(errors);
        }
    }
}
