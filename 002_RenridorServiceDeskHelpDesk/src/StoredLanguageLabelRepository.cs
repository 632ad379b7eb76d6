/*
 * Stores and looks up translated labels saved per language, each one identified by a GUID string.
 * Every lookup is an HQL query handed to the shared data repository. Its named parameters are
 * given as alternating name and value entries in an object array.
 */
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.HelpDesk.Authorization;
using System.Collections;

namespace Renridor.ServiceDesk.HelpDesk
{
    [Component(Name = "Identity.StoredLanguageLabelRepository")]
    public class StoredLanguageLabelRepository : RepositoryBase<StoredLanguageLabel>
    {
        /// <summary>
        /// Filters on both language and GUID. GetLabel asks for a unique result, so it expects at
        /// most one row per language and GUID pair.
        /// </summary>
        private const string _LabelByLanguageAndGUIDQuery =
            "FROM StoredLanguageLabel label WHERE (label.Language=:label_language) AND (label.Guid=:label_guid)";

        private const string _LabelByLanguageQuery =
            "FROM StoredLanguageLabel label WHERE (label.Language=:label_language)";

        public StoredLanguageLabelRepository(IDataRepository dataRepository) : base(dataRepository) {}

        public virtual void Add(StoredLanguageLabel label)
        {
            DataRepository.Add(label);
        }

        /// <summary>
        /// Loads every label for the language only to count them. It returns true when at least one
        /// exists.
        /// </summary>
        public virtual bool LabelForLanguageExists(Language language)
        {
            return GetLabels(language).Count != 0;
        }

        /// <summary>
        /// Returns whatever FindUniqueResult yields for the language and GUID pair, cast to
        /// StoredLanguageLabel.
        /// </summary>
        public virtual StoredLanguageLabel GetLabel(Language language, string guid)
        {
            StoredLanguageLabel entry =
                (StoredLanguageLabel)
                DataRepository.FindUniqueResult(
                    new HqlQuery(_LabelByLanguageAndGUIDQuery, new object[] {"label_language", language, "label_guid", guid}));
            return entry;
        }

        public virtual IList GetLabels(Language language)
        {
            return DataRepository.Find(new HqlQuery(_LabelByLanguageQuery, new object[] {"label_language", language}));
        }
    }
}
