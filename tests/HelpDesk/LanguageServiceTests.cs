/*
 * Tests LanguageService import and export of label translations as XML and CSV, and how a Language
 * stores and loads label values by GUID. Labels read their text in the authenticated user's
 * language and fall back to their DefaultValue. Most tests build a small language file with File,
 * import it through ImportAllowingMissingLabels and compare loaded values with the labels'
 * defaults. Tests that change the user's language restore it in finally, so later reads see the
 * default language again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using NUnit.Framework;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    /// <summary>
    /// A caller's own label container, as the web front end keeps them.
    /// </summary>
    public class CallerLabels : LanguageLabelsContainer
    {
        /// <summary>
        /// Existing labels are reused under new field names. GetJsonText keys its output by these
        /// field names, giving "Required" and "TooLong" in the asserted JSON.
        /// </summary>
        public static readonly ILabel Required = CommonValidationLabels.PropertyMustBeSpecified;
        public static readonly ILabel TooLong = CommonValidationLabels.PropertyMustNotExceed;
    }

    [TestFixture]
    public class LanguageServiceTests : DatabaseTest
    {
        /// <summary>
        /// Translation of PropertyMustBeSpecified; it keeps the {0} placeholder of the original
        /// text.
        /// </summary>
        private const string German = "{0} muss angegeben werden.";
        /// <summary>
        /// No label of the application has this GUID, as the null returned by
        /// GetAssociatedUniqueLabel confirms.
        /// </summary>
        private const string UnknownGuid = "00000000-0000-0000-0000-00000000abcd";
        /// <summary>
        /// Cast to UniqueLabel so the tests can read Guid and DefaultValue.
        /// </summary>
        private static readonly UniqueLabel Required = (UniqueLabel) CommonValidationLabels.PropertyMustBeSpecified;
        private static readonly UniqueLabel TooLong = (UniqueLabel) CommonValidationLabels.PropertyMustNotExceed;

        private LanguageService Service
        {
            get { return Container.Resolve<LanguageService>(); }
        }

        private StoredLanguageLabelRepository Labels
        {
            get { return Container.Resolve<StoredLanguageLabelRepository>(); }
        }

        private static string IdOf(UniqueLabel label)
        {
            return label.Guid.ToString();
        }

        private static Stream ToStream(object content)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(content.ToString()));
        }

        /// <summary>
        /// Builds a &lt;language name="..."&gt; element with one &lt;label&gt; per pair: even
        /// indexes are GUIDs, odd indexes their values. For example, File("X", g, "v") yields one
        /// label whose Value is "v" and whose GUID is g. An odd number of strings makes
        /// guidsAndValues[i + 1] throw IndexOutOfRangeException.
        /// </summary>
        private static XElement File(string name, params string[] guidsAndValues)
        {
            XElement file = new XElement("language", new XAttribute("name", name));
            for (int i = 0; i < guidsAndValues.Length; i += 2)
                file.Add(new XElement("label", new XElement("Value", guidsAndValues[i + 1]), new XElement("GUID", guidsAndValues[i])));
            return file;
        }

        /// <summary>
        /// Single() throws if the file has no label, or more than one, with that GUID.
        /// </summary>
        private static XElement ValueOf(XElement file, UniqueLabel label)
        {
            return file.Elements("label").Single(l => l.Element("GUID").Value == IdOf(label)).Element("Value");
        }

        /// <summary>
        /// The tests here use the second argument to accept a language with missing labels and the
        /// third to overwrite an existing language. This helper allows missing labels but no
        /// overwrite.
        /// </summary>
        private Language ImportAllowingMissingLabels(XElement file)
        {
            Language language = LanguageService.ConvertXmlToLanguage(ToStream(file));
            Assert.AreEqual(LanguageImportResult.Success, Service.ImportLanguage(language, true, false));
            return language;
        }

        /// <summary>
        /// Swaps the language on the authenticated user without saving and returns the old one so
        /// the caller can restore it.
        /// </summary>
        private Language SetCurrentLanguage(Language language)
        {
            User user = Container.Resolve<IdentityContext>().AuthenticatedUser;
            Language before = user.Data.Language;
            user.Data.Language = language;
            return before;
        }

        [Test]
        public void EmbeddedEnglishExportedEditedAndImportedIsANewLanguage()
        {
            MemoryStream exported = new MemoryStream();
            LanguageService.ExportEmbeddedEnglishToStream(exported);
            XElement file = XDocument.Load(new MemoryStream(exported.ToArray())).Root;
            string name = Unique("Deutsch");
            file.SetAttributeValue("name", name);
            // Only one label value is edited; the imported copy must still hold every other label
            // with its English text.
            ValueOf(file, Required).Value = German;

            Assert.AreEqual(LanguageImportResult.Success, Service.ImportLanguageFromXmlStream(ToStream(file)));

            UnitOfWork.Restart();
            Language german = (Language) Container.Resolve<LanguageRepository>().GetByName(name);
            Assert.AreEqual(German, german.Load(IdOf(Required)));
            Assert.AreEqual(TooLong.DefaultValue, german.Load(IdOf(TooLong)));
        }

        [Test]
        public void LabelsReadInTheSignedInUsersLanguageElseInTheirDefaultText()
        {
            Language german = ImportAllowingMissingLabels(File(Unique("Deutsch"), IdOf(Required), German));

            Language before = SetCurrentLanguage(german);
            try
            {
                // Resolving the loader by name yields the user's current language object itself.
                Assert.AreSame(german, Container.GetObjectByName(UniqueLabel.CurrentLanguageLabelLoaderName));
                Assert.AreEqual(German, Required.ToString());
                // A label missing from the language reads its DefaultValue.
                Assert.AreEqual(TooLong.DefaultValue, TooLong.ToString());
                Assert.AreEqual("{\"Required\":\"" + German + "\",\"TooLong\":\"" + TooLong.DefaultValue + "\"}",
                                LanguageLabelsContainer.GetJsonText(typeof (CallerLabels)));
            }
            finally
            {
                SetCurrentLanguage(before);
            }
            // After the restore, the loader is the English language, compared by ID.
            Assert.AreEqual(Container.Resolve<LanguageRepository>().GetEnglish().ID,
                            ((Language) Container.GetObjectByName(UniqueLabel.CurrentLanguageLabelLoaderName)).ID);
            Assert.AreEqual(Required.DefaultValue, Required.ToString());
            Assert.AreEqual("{\"Required\":\"" + Required.DefaultValue + "\",\"TooLong\":\"" + TooLong.DefaultValue + "\"}",
                            LanguageLabelsContainer.GetJsonText(typeof (CallerLabels)));
        }

        [Test]
        public void ALanguageListsItsStoredLabels()
        {
            Language german = ImportAllowingMissingLabels(File(Unique("Deutsch"), IdOf(Required), German));
            // GetLabels lists only the stored label, not every label of the application.
            CollectionAssert.AreEqual(new[] { German }, german.GetLabels().Select(l => l.Value).ToArray());
        }

        [Test]
        public void CatalogueListsTheLabelContainersOfBothLibraries()
        {
            IList<LanguageService.LanguageContainerInfo> containers = LanguageService.GetAllLanguageContainerInfos();

            CollectionAssert.IsSubsetOf(new[] { "CommonValidationLabels", "LanguageValidationLabels" }, containers.Select(c => c.Name).ToArray());
            // The label count of the application equals the sum over all containers and the number
            // of embedded labels.
            Assert.AreEqual(LanguageService.GetNumberOfLabelsInApplication(), containers.Sum(c => c.LabelInfos.Count));
            Assert.AreEqual(LanguageService.GetNumberOfLabelsInApplication(), Language.GetEmbeddedLabels().Count);
            Assert.AreEqual("PropertyMustBeSpecified",
                            containers.Single(c => c.Name == "CommonValidationLabels").LabelInfos.Single(i => i.UniqueLabel == Required).Name);
            Assert.AreSame(Required, LanguageService.GetAssociatedUniqueLabel(IdOf(Required)));
            // The abstract base container itself is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => LanguageService.GetAllLabelInfosForContainer(typeof (LanguageLabelsContainer)));
        }

        [Test]
        public void LanguageExportedAsCsvImportsBackUnderAnotherName()
        {
            // A comma, quotes and a newline in the value check that CSV quoting survives the round
            // trip.
            const string text = "{0}, \"muss\"\nangegeben werden.";
            Language german = ImportAllowingMissingLabels(File(Unique("Deutsch"), IdOf(Required), text));

            Stream csv = LanguageService.ExportLanguageToCsv(german);
            csv.Position = 0;
            // The copy gets a new name by replacing the language name in the CSV text before it is
            // read back.
            Language copy = LanguageService.ConvertCsvToLanguage(ToStream(new StreamReader(csv).ReadToEnd().Replace(german.Name, german.Name + " copy")));
            Assert.AreEqual(LanguageImportResult.Success, Service.ImportLanguage(copy, true, false));
            Assert.AreEqual(german.Name + " copy", copy.Name);
            Assert.AreEqual(text, copy.Load(IdOf(Required)));

            Stream embedded = LanguageService.ExportEmbeddedLanguageToCsv();
            embedded.Position = 0;
            // The embedded CSV holds one label per label of the application.
            Assert.AreEqual(LanguageService.GetNumberOfLabelsInApplication(), LanguageService.ConvertCsvToLanguage(embedded).Labels.Count);
        }

        [Test]
        public void XmlExportsHoldKnownLabelsOnlyAndAnUnsavedLanguageShowsTheCurrentOnes()
        {
            // A value under an unknown GUID is still stored and loadable, although no label owns
            // it.
            Language german = ImportAllowingMissingLabels(File(Unique("Deutsch"), IdOf(Required), German, UnknownGuid, "Unbekannt"));
            Assert.AreEqual("Unbekannt", german.Load(UnknownGuid));
            Assert.IsNull(LanguageService.GetAssociatedUniqueLabel(UnknownGuid));

            MemoryStream stream = new MemoryStream();
            Assert.AreEqual(LanguageExportResult.Success, Service.ExportLanguageToXml(german, stream));
            XElement exported = XDocument.Load(new MemoryStream(stream.ToArray())).Root;
            // The stream export keeps only GUIDs of known labels, so the unknown one is dropped.
            CollectionAssert.AreEqual(new[] { IdOf(Required) }, exported.Elements("label").Select(l => l.Element("GUID").Value));
            // A null language is reported as InvalidLanguage rather than thrown.
            Assert.AreEqual(LanguageExportResult.InvalidLanguage, Service.ExportLanguageToXml(null, new MemoryStream()));

            // The XElement export lists every label of the application and leaves Value empty
            // where the language has none.
            XElement everyLabel = LanguageService.ExportLanguageToXml(german);
            Assert.AreEqual(German, ValueOf(everyLabel, Required).Value);
            Assert.AreEqual("", ValueOf(everyLabel, TooLong).Value);

            // An unsaved language exports the values of the user's current language under its own
            // name.
            Language unsaved = Container.CreateEntity<Language>();
            unsaved.Name = "Entwurf";
            Language before = SetCurrentLanguage(german);
            try
            {
                XElement draft = LanguageService.ExportLanguageToXml(unsaved);
                Assert.AreEqual("Entwurf", draft.Attribute("name").Value);
                Assert.AreEqual(German, ValueOf(draft, Required).Value);
            }
            finally
            {
                SetCurrentLanguage(before);
            }
        }

        [Test]
        public void ImportRefusesAnIncompleteLanguageUnlessAllowed()
        {
            XElement file = LanguageService.ExportEmbeddedLanguageToXml();
            file.SetAttributeValue("name", Unique("Deutsch"));
            // The first label is removed and Required's value is set to whitespace, so the strict
            // import through the XmlDocument overload refuses the file with FailedMissingLabels.
            file.Elements("label").First().Remove();
            ValueOf(file, Required).Value = "  ";
            XmlDocument document = new XmlDocument();
            document.LoadXml(file.ToString());

            Assert.AreEqual(LanguageImportResult.FailedMissingLabels, Service.ImportLanguage(document));

            Language language = LanguageService.ConvertXmlToLanguage(document);
            Assert.AreEqual(LanguageImportResult.Success, Service.ImportLanguage(language, true, false));
            // The lenient import stores one label fewer than the application has, so the
            // whitespace-only value is still stored.
            Assert.AreEqual(LanguageService.GetNumberOfLabelsInApplication() - 1, Labels.GetLabels(language).Count);
        }

        [Test]
        public void ImportRefusesAnExistingLanguageUnlessOverwriteIsAllowed()
        {
            string name = Unique("Deutsch");
            ImportAllowingMissingLabels(File(name, IdOf(Required), German));
            XElement again = File(name, IdOf(Required), "{0} ist Pflicht.", IdOf(TooLong), "{0} darf nur {1} Zeichen haben.");

            Assert.AreEqual(LanguageImportResult.FailedLanguageAlreadyExists,
                            Service.ImportLanguage(LanguageService.ConvertXmlToLanguage(ToStream(again)), true, false));
            // The refused labels are not written when the unit of work ends either.
            UnitOfWork.Finish();
            // Reloaded after the unit of work ends, the language still has its single label.
            Language german = (Language) Container.Resolve<LanguageRepository>().GetByName(name);
            Assert.AreEqual(1, Labels.GetLabels(german).Count);

            Assert.AreEqual(LanguageImportResult.Success,
                            Service.ImportLanguage(LanguageService.ConvertXmlToLanguage(ToStream(again)), true, true));
            // With overwrite allowed, the import adds the TooLong label to the existing language.
            Assert.AreEqual(2, Labels.GetLabels(german).Count);
            // A label the language already has keeps its stored value.
            Assert.AreEqual(German, german.Load(IdOf(Required)));
        }

        [Test]
        public void ImportRefusesFilesItCannotRead()
        {
            // Text that is not XML, a root element other than "language", and a label without a
            // GUID are all refused as FailedInvalidFileFormat.
            Assert.AreEqual(LanguageImportResult.FailedInvalidFileFormat, Service.ImportLanguageFromXmlStream(ToStream("not xml")));
            Assert.AreEqual(LanguageImportResult.FailedInvalidFileFormat,
                            Service.ImportLanguageFromXmlStream(ToStream(new XElement("lang", new XAttribute("name", "Deutsch")))));
            Assert.AreEqual(LanguageImportResult.FailedInvalidFileFormat,
                            Service.ImportLanguageFromXmlStream(ToStream(new XElement("language", new XAttribute("name", "Deutsch"),
                                                                                      new XElement("label", new XElement("Value", German))))));
            XElement unnamed = LanguageService.ExportEmbeddedLanguageToXml();
            unnamed.SetAttributeValue("name", "");
            // An empty name attribute yields FailedLanguageNameNotSpecified, while a null Language
            // throws ArgumentException.
            Assert.AreEqual(LanguageImportResult.FailedLanguageNameNotSpecified, Service.ImportLanguageFromXmlStream(ToStream(unnamed)));
            Assert.Throws<ArgumentException>(() => Service.ImportLanguage((Language) null));

            // ConvertCsvToLanguage returns null for a CSV without a guid column, with an empty
            // language name, without a language name column, or with only a header.
            Assert.IsNull(LanguageService.ConvertCsvToLanguage(ToStream("language name,value\nDeutsch," + German + "\n")));
            Assert.IsNull(LanguageService.ConvertCsvToLanguage(ToStream("language name,value,guid\n,x," + IdOf(Required) + "\n")));
            Assert.IsNull(LanguageService.ConvertCsvToLanguage(ToStream("value,guid\nx," + IdOf(Required) + "\n")));
            Assert.IsNull(LanguageService.ConvertCsvToLanguage(ToStream("language name,value,guid\n")));
        }
    }
}
