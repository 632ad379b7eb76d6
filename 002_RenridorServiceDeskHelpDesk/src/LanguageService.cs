/*
 * Converts application languages between Language entities, XML and CSV, and imports them through
 * repositories. The set of labels comes from reflection: public static fields of types that derive
 * directly from LanguageLabelsContainer in two named assemblies, each holding a UniqueLabel with a
 * GUID and default text. The export methods walk these fields to write every label, and
 * GetAssociatedUniqueLabel maps a GUID back to its label. The converters build a fresh or
 * repository-found Language whose StoredLanguageLabels are keyed by GUID; ImportLanguage checks
 * them against the embedded label set and writes them inside a transaction. The XML and CSV
 * exports use the element and column names the converters read back, so an exported file can be
 * edited and imported again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using LumenWorks.Framework.IO.Csv;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.Csv;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.HelpDesk {
    [Component(Name = "Identity.LanguageService")]
    public class LanguageService {
        /// <summary>
        /// Used only by the instance import and export methods; the static converters resolve a
        /// LanguageRepository through IoC.Container themselves.
        /// </summary>
        private readonly LanguageRepository _languageRepository;
        private readonly StoredLanguageLabelRepository _storedLanguageLabelRepository;
        private readonly IEntityFactory _entityFactory;
        private readonly IUnitOfWork _unitOfWork;

        /// <summary>
        /// A container object to hold all data necessary for label and containers info.
        /// </summary>
        public class LanguageContainerInfo {
            public LanguageContainerInfo(string name, IEnumerable<LanguageLabelInfo> labelInfos) {
                Name = name;
                LabelInfos = new ReadOnlyCollection<LanguageLabelInfo> (labelInfos.ToList ());
            }

            public string Name { get; private set; }
            public ReadOnlyCollection<LanguageLabelInfo> LabelInfos { get; private set; }
        }

        /// <summary>
        /// UniqueLabel is null when the field holds something other than a UniqueLabel, because
        /// GetAllLabelInfosForContainer converts the field value with 'as'.
        /// </summary>
        public class LanguageLabelInfo {
            public LanguageLabelInfo(string name, UniqueLabel uniqueLabel) {
                Name = name;
                UniqueLabel = uniqueLabel;
            }

            public string Name { get; private set; }
            public UniqueLabel UniqueLabel { get; private set; }
        }

        //this is internal because of unit testing (we need to have mock injected + this class does not have mockable interface)
        internal
            LanguageService(
            LanguageRepository languageRepository,
            StoredLanguageLabelRepository storedLanguageLabelRepository,
            IEntityFactory entityFactory,
            IUnitOfWork unitOfWork) {
            _languageRepository = languageRepository;
            _storedLanguageLabelRepository = storedLanguageLabelRepository;
            _entityFactory = entityFactory;
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Gets info for labels within container type that is a subclass of LanguageLabelsContainer.
        /// </summary>
        /// <param name="languageContainerType">Type of the container that has a property of type LanguageLabelsContainer.</param>
        /// <returns></returns>
        public static IList<LanguageLabelInfo> GetAllLabelInfosForContainer(Type languageContainerType) {
            // IsSubclassOf also accepts indirect subclasses, while GetAllLabelContainerTypes only
            // collects direct subclasses, so this method can be called for types that discovery
            // never lists.
            if (!languageContainerType.IsSubclassOf(typeof(LanguageLabelsContainer)))
                throw new ArgumentException("Argument 'languageContainerType' is not subclass of type 'LanguageLabelsContainer'.");

            IList<LanguageLabelInfo> result = new List<LanguageLabelInfo>();

            // GetFields with no binding flags returns public fields only, and GetValue(null) reads
            // them as statics, so every public field of a container has to be static.
            foreach (FieldInfo info in languageContainerType.GetFields()) {
                result.Add(new LanguageLabelInfo(info.Name, info.GetValue(null) as UniqueLabel));
            }

            return result;
        }

        /// <summary>
        /// Yields one LanguageContainerInfo per discovered container, named by the type's short
        /// Name without its namespace, in discovery order. ToList makes all the reflection run now
        /// rather than when the result is enumerated.
        /// </summary>
        public static IList<LanguageContainerInfo> GetAllLanguageContainerInfos() {
            return
                GetAllLabelContainerTypes()
                    .Select(
                        languageContainerType =>
                        new {
                            languageContainerType,
                            allLabelInfos = GetAllLabelInfosForContainer(languageContainerType)
                        })
                    .Select(o => new LanguageContainerInfo(o.languageContainerType.Name, o.allLabelInfos)).ToList();
        }

        /// <summary>
        /// Creates Language instance from xml structure that contains xml serialized language.
        /// </summary>
        /// <param name="xmlDocument"></param>
        /// <returns></returns>
        public static Language ConvertXmlToLanguage(XmlDocument xmlDocument) {
            // The accepted shape is a root element named language, in any case, with a name
            // attribute, holding only label elements that each have value and guid children. Any
            // other shape returns null rather than a partial language.
            XmlElement root = xmlDocument.DocumentElement;

            if (root == null || root.Name.ToLower() != "language" || !root.HasAttribute("name"))
                return null;

            string lanName = root.GetAttribute("name");

            // When a stored language has this name it is reused, so its existing labels stay and
            // any imported label with the same GUID is skipped below. Otherwise a new Language is
            // resolved from the container. ImportLanguage's IsNew check then applies to whichever
            // object is returned.
            Language lan = IoC.Container.Resolve<LanguageRepository>().GetByName(lanName) as Language;

            if (lan == null) {
                lan = IoC.Container.Resolve<Language>();
                lan.Name = root.GetAttribute("name");
            }

            // The cast skips non-element children such as comments and whitespace, but any element
            // not named label makes the whole conversion return null.
            foreach (XmlNode rootChild in root.ChildNodes) {
                XmlElement node = rootChild as XmlElement;
                if (node == null)
                    continue;

                if (node.Name.ToLower() != "label")
                    return null;

                StoredLanguageLabel slLabel = IoC.Container.Resolve<StoredLanguageLabel>();
                string value = null;
                string guid = null;

                // Child names are compared in lower case, so the Value and GUID elements written
                // by ExportLabelData match here. DefaultValue and Name children are ignored, and
                // if a child repeats, the last one wins.
                foreach (XmlNode childNode in node.ChildNodes) {
                    if (childNode.Name.ToLower() == "value") {
                        value = childNode.InnerText;
                    } else if (childNode.Name.ToLower() == "guid") {
                        guid = childNode.InnerText;
                    }
                }

                if (value == null || guid == null)
                    return null;

                slLabel.Value = value;
                slLabel.Guid = guid;

                slLabel.Language = lan;
                slLabel.Name = null; //unnecessary

                // The first occurrence of a GUID wins. A label whose GUID is already in
                // lan.Labels, whether stored earlier or added from an earlier label element, is
                // dropped with its value. Example: two label elements with the same GUID and the
                // values "A" then "B" keep "A".
                bool addThisLabelToLanguage = true;

                foreach (StoredLanguageLabel label in lan.Labels) {
                    if (label.Guid == slLabel.Guid)
                        addThisLabelToLanguage = false;
                }

                if (addThisLabelToLanguage)
                    lan.Labels.Add(slLabel);
            }

            return lan;
        }

        /// <summary>
        /// Creates Language Instance from stream that contains xml structure with xml serialized language.
        /// </summary>
        /// <param name="streamData"></param>
        /// <returns></returns>
        public static Language ConvertXmlToLanguage(Stream streamData) {
            // With XmlResolver set to null, external resources referenced by the document are not
            // fetched while loading.
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;

            // The whole stream is read as text with StreamReader's default encoding detection. A
            // parse error is only logged; the document stays empty, so ConvertXmlToLanguage finds
            // no root and returns null.
            try {
                doc.LoadXml(new StreamReader(streamData).ReadToEnd());
            }
            catch (Exception e) {
                Logger.Error(
                    typeof (LanguageService), e, "Error parsing stream to XML structure, invalid data in stream: [{0}].",
                    streamData);
            }

            return ConvertXmlToLanguage(doc);
        }

        public static Language ConvertCsvToLanguage(Stream csvStream) {
            // The data is read as UTF-8, with the first row as headers. Quoted fields may span
            // lines, and blank lines are skipped.
            using (
                CsvReader reader =
                    new CsvReader(new StreamReader(csvStream, Encoding.UTF8), true)) {
                reader.SupportsMultiline = true;
                reader.SkipEmptyLines = true;

                string[] headers;
                try {
                    // GetFieldHeaders throws when a header name is empty; without headers no
                    // column can be found, so conversion stops with null.
                    headers = reader.GetFieldHeaders();
                }
                catch (Exception e) {
                    Logger.Error(
                        typeof (LanguageService), e,
                        "Error parsing headers from CSV file. All headers names must not be empty.");
                    return null; //NO REQUIRED HEADERS, FATAL ERROR -- RETURN NULL; NO LANGUAGE PROCESSED
                }
                bool valueHeader = false;
                bool guidHeader = false;

                // Header names are matched exactly and case-sensitively, so "Value" or " guid"
                // does not count. The value and guid columns are required here, and "language
                // name" is checked after the first record is read.
                for (int i = 0; i < headers.Length; i++) {
                    if (headers[i] == "value") {
                        valueHeader = true;
                    }
                    if (headers[i] == "guid") {
                        guidHeader = true;
                    }
                }

                if (!valueHeader || !guidHeader) {
                    Logger.Warn(
                        typeof (LanguageService),
                        "Cannot convert CSV data to language, no \"value\" or \"guid\" column defined. They are required to be in header.");
                    return null;
                }

                // The language name is taken only from the first data row, and the language name
                // cells of later rows are ignored. A file with no data rows, no "language name"
                // column or an empty first-row name yields null.
                bool read = reader.ReadNextRecord();

                string languageName = read && Array.IndexOf(headers, "language name") >= 0 ? reader["language name"] : null;

                if (String.IsNullOrEmpty(languageName)) //FATAL ERROR - UNNAMED LANGUAGE
                    return null;

                Language lan = IoC.Container.Resolve<LanguageRepository>().GetByName(languageName) as Language;

                if (lan == null) {
                    lan = IoC.Container.Resolve<Language>();
                    lan.Name = languageName;
                }

                // Each row becomes one label. The loop reads the next record at its end, so on
                // entry read already holds the result for the first row.
                while (read) { //iterate all labels
                    string valueStr = null;
                    string guidStr = null;

                    try {
                        valueStr = reader["value"];
                        guidStr = reader["guid"];
                    }
                    catch (Exception e) {
                        Logger.Error(
                            typeof (LanguageService), e,
                            "Cannot create Language from CSV data provided, label value and guid cannot be parsed.");
                        return null; //FATAL ERROR - EQUALS TO IGNORING WHOLE LANGUAGE PROCESSING, RETURN
                    }

                    //this block should never execute because of exceptions above, just for safety
                    if (valueStr == null || guidStr == null) {
                        Logger.Warn(
                            typeof (LanguageService),
                            "Cannot create Language from CSV data provided, label value and guid cannot be parsed.");
                        return null; //FATAL ERROR - EQUALS TO IGNORING WHOLE LANGUAGE PROCESSING, RETURN
                    }

                    //but value can be parsed, commit value only if GUID is correct
                    try {
                        // The Guid constructor only validates the text; the raw string is stored,
                        // not a normalized form. A single malformed GUID in any row discards the
                        // whole language, not just that row.
                        new Guid(guidStr); //just checking if GUID is ok
                    }
                    catch (Exception e) {
                        Logger.Warn(typeof (LanguageService), e, "Cannot parse provided GUID: [{0}]", guidStr);
                        return null; //ERROR - EQUALS TO IGNORING WHOLE LANGUAGE PROCESSING, RETURN
                    }

                    // no errors, create language label

                    StoredLanguageLabel slLabel = IoC.Container.Resolve<StoredLanguageLabel>();
                    slLabel.Value = valueStr;
                    slLabel.Guid = guidStr;

                    slLabel.Language = lan;
                    slLabel.Name = null; //unnecessary

                    // The same first-wins rule as the XML converter applies: a GUID already in
                    // lan.Labels, stored or from an earlier row, keeps its earlier value.
                    bool addThisLabelToLanguage = true;

                    foreach (StoredLanguageLabel label in lan.Labels) {
                        if (label.Guid == slLabel.Guid)
                            addThisLabelToLanguage = false;
                    }

                    if (addThisLabelToLanguage)
                        lan.Labels.Add(slLabel);

                    read = reader.ReadNextRecord();
                }

                return lan;
            }
        }


        /// <summary>
        /// Searches every field of every container on each call. The comparison is ordinal against
        /// Guid.ToString(), which is lowercase with hyphens and no braces, so an uppercase or
        /// braced GUID string finds nothing and null is returned. The cast requires every public
        /// container field to hold a UniqueLabel.
        /// </summary>
        public static UniqueLabel GetAssociatedUniqueLabel(string guid) {
            foreach (Type containerType in GetAllLabelContainerTypes()) {
                foreach (FieldInfo fieldInfo in containerType.GetFields()) {
                    UniqueLabel labelInstance = (UniqueLabel) fieldInfo.GetValue(null);

                    if (guid == labelInstance.Guid.ToString())
                        return labelInstance;
                }
            }

            return null;
        }

        public static void ExportEmbeddedEnglishToStream(Stream stream) {
            // The output is UTF-16 XML, and the Close call at the end also closes the caller's
            // stream.
            XmlTextWriter xmlW = new XmlTextWriter(stream, Encoding.Unicode);
            xmlW.Formatting = Formatting.Indented;

            // Each label's Value and DefaultValue both carry the embedded default text, so the
            // file serves as a template whose Value elements can be translated and read back with
            // ConvertXmlToLanguage.
            xmlW.WriteStartDocument();
            xmlW.WriteComment(string.Empty);
            xmlW.WriteComment(" If you edit something be sure to save the file under a different name! ");
            xmlW.WriteComment(string.Empty);
            xmlW.WriteStartElement("language");
            xmlW.WriteStartAttribute("name");
            xmlW.WriteValue("English (embedded)");
            xmlW.WriteEndAttribute();


            foreach (Type type in GetAllLabelContainerTypes()) {
                xmlW.WriteComment(string.Empty);
                xmlW.WriteComment(" " + type.Name + " ");
                xmlW.WriteComment(string.Empty);
                foreach (FieldInfo fieldInfo in type.GetFields()) {
                    UniqueLabel labelInstance = (UniqueLabel) fieldInfo.GetValue(null);

                    // Names combine the container and the field; for example, a container type
                    // Common with a field Save gives Common_Save. The other exports use the bare
                    // field name.
                    string name = (type.Name + "_" + fieldInfo.Name);

                    ExportLabelData(labelInstance.DefaultValue, labelInstance.DefaultValue, labelInstance.Guid.ToString(), name, xmlW);
                }
            }

            xmlW.WriteEndElement();
            xmlW.WriteEndDocument();
            xmlW.Close();
        }

        public static XElement ExportLanguageToXml(Language language) {
            // When ID is 0, values are loaded through the current language from IdentityContext
            // instead; the name attribute still comes from the given language.
            Language labelLoader = language.ID != 0 ? language : IoC.Container.Resolve<IdentityContext> ().CurrentLanguage ();

            // SelectMany flattens the containers into one label element per field, in container
            // then field order. The lazy sequence, including each Load call, runs only at the
            // ToArray below.
            IEnumerable<XElement> allLabelsInTheDocument =
                GetAllLanguageContainerInfos().SelectMany(
                    languageContainerInfo => languageContainerInfo.LabelInfos, (languageContainerInfo, labelInfo) =>
                                                                               new XElement("label",
                                                                                            new XComment(" Edit only this: "),
                                                                                            new XElement("Value",
                                                                                                         labelLoader.Load(
                                                                                                             labelInfo.
                                                                                                                 UniqueLabel
                                                                                                                 .Guid.
                                                                                                                 ToString())),
                                                                                            new XComment(" Do not change values below: "),
                                                                                            new XElement(
                                                                                                "DefaultValue",
                                                                                                labelInfo.UniqueLabel.
                                                                                                    DefaultValue),
                                                                                            new XElement(
                                                                                                "GUID",
                                                                                                labelInfo.UniqueLabel.Guid.
                                                                                                    ToString()),
                                                                                            new XElement("Name",
                                                                                                         labelInfo.
                                                                                                             Name)));

            // XAttribute rejects a null value, so a null Name is written as an empty attribute.
            XElement languageElement = new XElement("language", new XAttribute("name", language.Name ?? string.Empty));
            languageElement.Add(allLabelsInTheDocument.ToArray());

            return languageElement;
        }

        public static Stream ExportLanguageToCsv(Language language) {
            // A language flagged IsNew produces no export, and null is returned.
            if (language.IsNew)
                return null;

            // The columns language name, value and guid are the ones ConvertCsvToLanguage reads;
            // embedded value and name are extra and ignored on import. Every row repeats the
            // language name, although import reads it only from the first row.
            DataTable table = CreateLabelsDataTable();

            foreach (LanguageContainerInfo languageContainerInfo in GetAllLanguageContainerInfos()) {
                foreach (LanguageLabelInfo labelInfo in languageContainerInfo.LabelInfos) {
                    AddLabelDataToDataTable(
                        language.Name, language.Load(labelInfo.UniqueLabel.Guid.ToString()),
                        labelInfo.UniqueLabel.DefaultValue,
                        labelInfo.UniqueLabel.Guid.ToString(), labelInfo.Name, table);
                }
            }

            // The StreamWriter is not disposed, which keeps its MemoryStream open for the caller;
            // Flush pushes the buffered text into it before the stream is returned. StreamWriter's
            // default UTF-8 matches the encoding the CSV importer reads.
            StreamWriter sw = new StreamWriter(new MemoryStream());
            CsvWriter.WriteToStream(sw, table, true, true);
            sw.Flush();

            return sw.BaseStream;
        }


        /// <summary>
        /// Same layout as ExportLanguageToXml, but Value holds the embedded default, no Language is
        /// needed and the name attribute is fixed.
        /// </summary>
        public static XElement ExportEmbeddedLanguageToXml() {
            IEnumerable<XElement> allLabelsInTheDocument =
                GetAllLanguageContainerInfos().SelectMany(
                    languageContainerInfo => languageContainerInfo.LabelInfos, (languageContainerInfo, labelInfo) =>
                                                                               new XElement("label",
                                                                                            new XComment(" Edit only this: "),
                                                                                            new XElement("Value",
                                                                                                         labelInfo.
                                                                                                             UniqueLabel.
                                                                                                             DefaultValue),
                                                                                            new XComment(" Do not change values below: "),
                                                                                            new XElement(
                                                                                                "DefaultValue",
                                                                                                labelInfo.UniqueLabel.
                                                                                                    DefaultValue),
                                                                                            new XElement(
                                                                                                "GUID",
                                                                                                labelInfo.UniqueLabel.Guid.
                                                                                                    ToString()),
                                                                                            new XElement("Name",
                                                                                                         labelInfo.
                                                                                                             Name)));

            XElement languageElement = new XElement("language",
                                                    new XAttribute("name", "English (embedded)"));
            languageElement.Add(allLabelsInTheDocument.ToArray());

            return languageElement;
        }

        /// <summary>
        /// CSV counterpart of the embedded XML export: the value and embedded value columns both
        /// hold the default text, under the fixed language name.
        /// </summary>
        public static Stream ExportEmbeddedLanguageToCsv() {
            DataTable table = CreateLabelsDataTable();

            foreach (LanguageContainerInfo languageContainerInfo in GetAllLanguageContainerInfos()) {
                foreach (LanguageLabelInfo labelInfo in languageContainerInfo.LabelInfos) {
                    AddLabelDataToDataTable(
                        "English (embedded)", labelInfo.UniqueLabel.DefaultValue, labelInfo.UniqueLabel.DefaultValue,
                        labelInfo.UniqueLabel.Guid.ToString(), labelInfo.Name, table);
                }
            }

            StreamWriter sw = new StreamWriter(new MemoryStream());
            CsvWriter.WriteToStream(sw, table, true, true);
            sw.Flush();

            return sw.BaseStream;
        }

        /// <summary>
        /// Gets all internal types that define default localizable label containers for different system namespaces.
        /// </summary>
        /// <returns></returns>
        public static IList<Type> GetAllLabelContainerTypes() {
            // Only types whose BaseType is exactly LanguageLabelsContainer are collected, so a
            // container derived from another container is skipped. Assembly.Load throws if either
            // name cannot be resolved, and GetTypes throws if a type fails to load, so every
            // caller depends on both assemblies loading. Types from Infrastructure come first.
            IList<Type> labelTypes = new List<Type>();

            List<string> assemblies = new List<string> {
                                                           "Renridor.ServiceDesk.Infrastructure",
                                                           "Renridor.ServiceDesk.HelpDesk"
                                                       };

            foreach (string assemblyString in assemblies) {
                Assembly loadedAssembly = Assembly.Load(assemblyString);
                Type[] types = loadedAssembly.GetTypes();

                foreach (Type type in types) {
                    if (type.BaseType == typeof (LanguageLabelsContainer))
                        labelTypes.Add(type);
                }
            }

            return labelTypes;
        }

        /// <summary>
        /// Gets number of all languages labels within the application.
        /// This is calculated by summing all fields in all language containers across all assemblies.
        /// </summary>
        /// <returns></returns>
        public static int GetNumberOfLabelsInApplication() {
            // The sum equals the total number of LabelInfos across GetAllLanguageContainerInfos.
            // For example, two containers with 3 and 5 public fields give 8.
            int count = 0;

            foreach (Type type in GetAllLabelContainerTypes()) {
                count += type.GetFields().Count();
            }

            return count;
        }

        /// <summary>
        /// Imports language from xml document.
        /// </summary>
        /// <param name="xmlDocument"></param>
        /// <returns></returns>
        public virtual LanguageImportResult ImportLanguage(XmlDocument xmlDocument) {
            // Every null from the converter, whether from a wrong root, a stray element or a label
            // without value or guid, is reported as FailedInvalidFileFormat.
            Language lan = ConvertXmlToLanguage(xmlDocument);

            if (lan == null)
                return LanguageImportResult.FailedInvalidFileFormat;

            return ImportLanguage(lan);
        }

        /// <summary>
        /// Strict defaults: every embedded label must have a non-blank value, and an existing
        /// language cannot be overwritten.
        /// </summary>
        public virtual LanguageImportResult ImportLanguage(Language language) {
            return ImportLanguage(language, false, false);
        }

        public virtual LanguageImportResult ImportLanguage(Language language, bool allowMissingLabels,
                                                           bool allowOverwriteExistingLanguage) {
            // A null language throws. After that, the checks run in order and the first failure is
            // returned: an existing language without overwrite, then missing labels, then an empty
            // name. So a nameless language with gaps reports FailedMissingLabels.
            if (language == null)
                throw new ArgumentException("Argument \"language\" cannot be null.");

            if (!language.IsNew && !allowOverwriteExistingLanguage)
                return LanguageImportResult.FailedLanguageAlreadyExists;

            // Starts from every embedded GUID and removes each one the language gives
            // non-whitespace text. Example: with three embedded labels, where the language sets
            // two and gives the third only spaces, one GUID remains, and the import fails unless
            // allowMissingLabels is true. Removal compares strings exactly, so a GUID written in
            // another case or format still counts as missing, and labels with non-embedded GUIDs
            // do not affect the count.
            HashSet<string> missingLabelGuids = new HashSet<string>();

            foreach (UniqueLabel label in Language.GetEmbeddedLabels()) {
                missingLabelGuids.Add(label.Guid.ToString());
            }

            foreach (StoredLanguageLabel slLabel in language.Labels) {
                if (!string.IsNullOrEmpty(slLabel.Value) && !string.IsNullOrEmpty(slLabel.Value.Trim())) {
                    missingLabelGuids.Remove(slLabel.Guid);
                }
            }

            if (!allowMissingLabels && missingLabelGuids.Count > 0)
                return LanguageImportResult.FailedMissingLabels;

            if (string.IsNullOrEmpty(language.Name))
                return LanguageImportResult.FailedLanguageNameNotSpecified;

            // Nothing is written before the transaction begins; returning from inside this block
            // leaves without calling Commit.
            using (ITransaction transaction = _unitOfWork.BeginTransaction()) {
                if (!language.IsNew && !allowOverwriteExistingLanguage) {
                    return LanguageImportResult.FailedLanguageAlreadyExists;
                }

                // Add is called for new and existing languages alike.
                _languageRepository.Add(language);

                // Labels are copied rather than added as they are. Each GUID is looked up for this
                // language: an existing row takes the new value, and otherwise a fresh
                // StoredLanguageLabel gets only the language, GUID and value, so Name is not
                // carried over.
                foreach (StoredLanguageLabel slLabel in language.Labels) {
                    StoredLanguageLabel existingLabel = _storedLanguageLabelRepository.GetLabel(language, slLabel.Guid);

                    if (existingLabel == null) {
                        StoredLanguageLabel newLabel = IoC.Container.Resolve<StoredLanguageLabel>();

                        newLabel.Language = language;
                        newLabel.Guid = slLabel.Guid;
                        newLabel.Value = slLabel.Value;

                        _storedLanguageLabelRepository.Add(newLabel);
                    } else {
                        existingLabel.Value = slLabel.Value;
                    }
                }

                // Commit runs only after every label has been written; an exception from a
                // repository call leaves the block before it.
                transaction.Commit();

                return LanguageImportResult.Success;
            }
        }

        /// <summary>
        /// Unlike ConvertXmlToLanguage(Stream), a parse error here returns FailedInvalidFileFormat
        /// directly without logging. Load lets XmlDocument detect the encoding from the stream, so
        /// the UTF-16 files written by the exporters load here.
        /// </summary>
        public virtual LanguageImportResult ImportLanguageFromXmlStream(Stream stream) {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;

            try {
                xmlDoc.Load(stream);
            }
            catch (Exception) {
                return LanguageImportResult.FailedInvalidFileFormat;
            }

            return ImportLanguage(xmlDoc);
        }

        /// <summary>
        /// Exports the labels the repository holds for the language, not its in-memory Labels. The
        /// stream is written as UTF-16 and closed when done.
        /// </summary>
        public virtual LanguageExportResult ExportLanguageToXml(Language language, Stream stream) {
            if (language == null)
                return LanguageExportResult.InvalidLanguage;
            IList slLabels = _storedLanguageLabelRepository.GetLabels(language);
            XmlTextWriter xmlW = new XmlTextWriter(stream, Encoding.Unicode);
            xmlW.Formatting = Formatting.Indented;

            xmlW.WriteStartDocument();

            xmlW.WriteStartElement("language");
            xmlW.WriteStartAttribute("name");
            xmlW.WriteString(language.Name);
            xmlW.WriteEndAttribute();

            // Labels whose GUID no longer matches an embedded label are skipped, so labels removed
            // from the containers drop out of the export. DefaultValue comes from the embedded
            // label and Name from the stored label.
            foreach (StoredLanguageLabel slLabel in slLabels) {
                UniqueLabel label = GetAssociatedUniqueLabel(slLabel.Guid);

                if (label == null)
                    continue;

                ExportLabelData(slLabel.Value, label.DefaultValue, slLabel.Guid, slLabel.Name, xmlW);
            }

            xmlW.WriteEndElement();
            xmlW.WriteEndDocument();
            xmlW.Close();

            return LanguageExportResult.Success;
        }

        /// <summary>
        /// Writes one label element with Value, DefaultValue, GUID and Name children between hint
        /// comments. ConvertXmlToLanguage matches these element names case-insensitively and
        /// ignores the DefaultValue and Name children on import.
        /// </summary>
        private static void ExportLabelData(string value, string defaultValue, string guid, string name, XmlWriter xmlW) {
            xmlW.Flush();

            xmlW.WriteStartElement("label");
            xmlW.WriteComment(" Edit only this: ");
            xmlW.WriteStartElement("Value");
            xmlW.WriteValue(value);
            xmlW.WriteEndElement();
            xmlW.WriteComment(" Do not change values below: ");
            xmlW.WriteStartElement("DefaultValue");
            xmlW.WriteValue(defaultValue);
            xmlW.WriteEndElement();
            xmlW.WriteStartElement("GUID");
            xmlW.WriteValue(guid);
            xmlW.WriteEndElement();
            xmlW.WriteStartElement("Name");
            xmlW.WriteValue(name);
            xmlW.WriteEndElement();
            xmlW.WriteEndElement();
        }

        /// <summary>
        /// Builds the five string columns shared by both CSV exports. The names are the keys that
        /// AddLabelDataToDataTable writes and the importer reads, so renaming one here breaks
        /// import unless it is renamed there too.
        /// </summary>
        private static DataTable CreateLabelsDataTable() {
            DataTable dataTable = new DataTable();

            DataColumn col = new DataColumn();
            col.DataType = typeof (string);
            col.ColumnName = "language name";
            dataTable.Columns.Add(col);

            col = new DataColumn();
            col.DataType = typeof (string);
            col.ColumnName = "value";
            dataTable.Columns.Add(col);


            col = new DataColumn();
            col.DataType = typeof (string);
            col.ColumnName = "embedded value";
            dataTable.Columns.Add(col);

            col = new DataColumn();
            col.DataType = typeof (string);
            col.ColumnName = "guid";
            dataTable.Columns.Add(col);

            col = new DataColumn();
            col.DataType = typeof (string);
            col.ColumnName = "name";
            dataTable.Columns.Add(col);

            return dataTable;
        }

        /// <summary>
        /// Adds one row per label; the DataRow indexer throws for any column name not created by
        /// CreateLabelsDataTable.
        /// </summary>
        private static void AddLabelDataToDataTable(string languageName, string value, string defaultValue, string guid,
                                                    string name, DataTable dataTable) {
            DataRow row = dataTable.NewRow();
            row["language name"] = languageName;
            row["value"] = value;
            row["embedded value"] = defaultValue;
            row["guid"] = guid;
            row["name"] = name;
            dataTable.Rows.Add(row);
        }
    }
}
