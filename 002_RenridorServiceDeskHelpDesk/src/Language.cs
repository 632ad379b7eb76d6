/*
 * Language is a full-text indexed, named entity that owns per-language stored labels and checks
 * its own validity through constraints registered at construction. Label values are read through
 * the stored-label repository given to the internal constructor (Load), or through a repository
 * resolved from the container (GetLabels). GetEmbeddedLabels collects compiled-in labels by
 * reflection over label container types. The constraints block deleting the language that the
 * identity configuration names as default. They also require a non-empty name of at most 255
 * characters and reject a new language whose name is already in use.
 */
namespace Renridor.ServiceDesk.HelpDesk
{
    using System;
    using System.Reflection;

    using Renridor.ServiceDesk.Infrastructure;
    using Renridor.ServiceDesk.Infrastructure.Core;
    using Renridor.ServiceDesk.Infrastructure.DataAccess;
    using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
    using Renridor.ServiceDesk.Infrastructure.Domain;
    using Renridor.ServiceDesk.Infrastructure.Environment;
    using Renridor.ServiceDesk.Infrastructure.Localization;
    using System.Collections.Generic;
    using System.Linq;
    using NHibernate.Search.Attributes;

    [Indexed]
    [Component]
    public class Language : EntityBase, INamedEntity, ILabelLoader, IUseDeletionFilter
    {
        private readonly StoredLanguageLabelRepository _storedLanguageLabelRepository;
        private IdentityModuleConfiguration _identityModuleConfiguration;
        private LanguageType _type = LanguageType.CustomLanguage;
        private DateTime _createdOn;
        private DateTime _modifiedOn;
        private IList<StoredLanguageLabel> _storedLabels = new List<StoredLanguageLabel>();
        /// <summary>
        /// Both timestamps take the provider's current time. The constraints are registered here,
        /// so only instances built through this constructor validate anything.
        /// </summary>
        internal Language(IDateTimeProvider dateTimeProvider, IdentityContext identityContext, IdentityModuleConfiguration
            identityModuleConfiguration, StoredLanguageLabelRepository
            languageLabelRepository)
        {
            _identityModuleConfiguration = identityModuleConfiguration;
            _storedLanguageLabelRepository = languageLabelRepository;
            _createdOn = dateTimeProvider.CurrentTime;
            _modifiedOn = dateTimeProvider.CurrentTime;
            _InitializeEntityConstrains();
        }

        /// <summary>
        /// This constructor registers no constraints and leaves the repository and configuration
        /// fields null. Load and CanBeDeleted therefore cannot work on such an instance.
        /// </summary>
        protected Language()
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }

        [Field(Index.UnTokenized)]
        [DocumentId]
        public override long ID
        {
            get { return base.ID; }
            protected set { base.ID = value; }
        }

        [Field(Index.Tokenized)]
        public virtual string Name { get; set; }

        public virtual LanguageType LanguageType
        {
            get { return this._type; }
            set { this._type = value; }
        }

        //Language can be deleted
        public bool Deleted { get; set; }

        public virtual DateTime CreatedOn
        {
            get { return _createdOn; }
            protected set { _createdOn = value; }
        }

        public virtual DateTime ModifiedOn
        {
            get { return _modifiedOn; }
            set { _modifiedOn = value; }
        }

        public IList<StoredLanguageLabel> Labels { get { return _storedLabels; } set { _storedLabels = value; } }

        /// <summary>
        /// Relies on the configuration field being set, which happens only in the internal
        /// constructor. It is true unless this instance compares equal, through !=, to the
        /// configured default language.
        /// </summary>
        private bool CanBeDeleted
        {
            get { return this != _identityModuleConfiguration.DefaultLanguage; }
        }

        /// <summary>
        /// Gets the embedded labels.
        /// </summary>
        /// <returns></returns>
        public static IList<UniqueLabel> GetEmbeddedLabels()
        {
            IList<UniqueLabel> outputList = new List<UniqueLabel>();

            //This needs reflection code which gets all types annoted with LabelContainer
            foreach (Type type in LanguageService.GetAllLabelContainerTypes())
            {
                // Every public field of each container type is read with a null target and cast to
                // UniqueLabel. Each such field must therefore be static and hold a UniqueLabel, or
                // the read or the cast throws.
                foreach (FieldInfo item in type.GetFields())
                {
                    outputList.Add((UniqueLabel)item.GetValue(null));
                }
            }
            return outputList;
        }

        /// <summary>
        /// Gets the stored label value.
        /// </summary>
        /// <param name="guid">The label identifier.</param>
        /// <returns></returns>
        public string Load(string guid)
        {
            // A null from the repository means no value is stored for this language and
            // identifier, and it is returned as null.
            StoredLanguageLabel storedLanguageLabel = _storedLanguageLabelRepository.GetLabel(this, guid);

            if (storedLanguageLabel != null)
                return storedLanguageLabel.Value;
            else
                return null;
        }

        /// <summary>
        /// Processes the unique elements.
        /// </summary>w
        public void ProcessUniqueElements()
        {
        }

        public IList<StoredLanguageLabel> GetLabels()
        {
            // Resolves the repository from the container on each call instead of using the
            // injected field, so this also works when that field is null.
            StoredLanguageLabelRepository storedLanguageLabelRepository = IoC.Container.Resolve<StoredLanguageLabelRepository>();
            return storedLanguageLabelRepository.GetLabels(this).Cast<StoredLanguageLabel>().ToList();
        }

        private void _InitializeEntityConstrains()
        {
            // Each constraint delegate reads the entity's state when validation runs, not when it
            // is registered. For example, setting Deleted to true on the default language yields a
            // violation at the next validation.
            EntityConstraints.Add(new EntityConstraint(delegate()
            {
                if (!CanBeDeleted && Deleted)
                {
                    return new ConstraintViolation(LanguageValidationLabels.DefaultLanguageCannotBeDeleted);
                }

                return ConstraintViolation.NotViolated;
            }));

            EntityConstraints.Add(new EntityConstraint(delegate()
            {
                if (!string.IsNullOrEmpty(Name))
                    return ConstraintViolation.NotViolated;
                else
                    return new ConstraintViolation(LanguageValidationLabels.LanguageNameIsRequired);
            }));

            EntityConstraints.Add(new PropertyConstraint<string>(
                               
                                delegate
                                {
                                    return Name;
                                },
                                new MaxStringLengthSpecification(255),
                                new ConstraintViolation(CommonValidationLabels.PropertyMustNotExceed, "Language name", 255)));

            EntityConstraints.Add(new EntityConstraint(delegate
            {
                // Only unsaved languages, with ID 0, are checked. Any existing language with the
                // same name then has a nonzero ID and triggers the violation. Persisted languages
                // skip the check.
                if (ID == 0)
                {
                    LanguageRepository repository = IoC.Container.Resolve<LanguageRepository>();
                    Language language = repository.GetByName(this.Name) as Language;
                    if (language != null && language.ID != this.ID)
                    {
                        return new ConstraintViolation(LanguageValidationLabels.LanguageWithSameNameAlreadyExists);
                    }
                }
                return ConstraintViolation.NotViolated;
            }));
        }
    }
}
