/*
 * Stores Active Directory import settings and runs the recurring import. Each schema holds an LDAP
 * path, a filter, credentials, a JSON attribute-to-property translation and a user template. Its
 * constraints require a valid name and a saved template. ImportExportService.Synchronise loads
 * every schema, runs ImportUsersFromActiveDirectory for enabled schemas not synchronised within
 * the last hour, and then stores the new synchronisation time.
 */
using System;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.Core;

namespace Renridor.ServiceDesk.HelpDesk.ImportExport
{
    public class ImportUsersFromActiveDirectorySchemaValidationLabels : LanguageLabelsContainer
    {
        /// <summary>
        /// Label text shown when the template constraint in CheckEntityConstraints fails. The Guid
        /// gives the label a fixed identity for localisation.
        /// </summary>
        public static readonly ILabel UserOrContactTemplateMustBeSelected = Label("User or Contact template must be selected.").WithGuid("{2776CF81-2B6E-4c41-963E-43D1959BB8DB}");
    }

    [Component]
    public class ImportUsersFromActiveDirectorySchema : EntityBase, IInitializable
    {
        private DateTime _createdOn;
        private DateTime _modifiedOn;
        private DateTime _synchronisedOn;
        private string _name;
        private string _path;
        private string _filter;
        private string _username;
        private string _password;
        private string _translation;

        /// <summary>
        /// All three timestamps start at the same moment. Because SynchronisedOn starts at creation
        /// time, Synchronise skips a new schema until an hour has passed.
        /// </summary>
        public ImportUsersFromActiveDirectorySchema (IDateTimeProvider dateTimeProvider)
        {
            _createdOn = dateTimeProvider.CurrentTime;
            _modifiedOn = dateTimeProvider.CurrentTime;
            _synchronisedOn = dateTimeProvider.CurrentTime;

            // Set default Synchronisation settings 
            Path = "LDAP://domain.com/cn=Users,dc=domain,dc=com";
            Filter = "(objectClass=user)";
            // Default mapping: sAMAccountname goes to UserName, with Method set to the running
            // process's domain name; mail goes to Email, givenname to FirstName and sn to
            // LastName.
            Translation = "{\"Translations\":[{\"From\":\"sAMAccountname\",\"Method\":\"" + System.Environment.UserDomainName + "\",\"To\":\"UserName\"},{\"From\":\"mail\",\"Method\":\"\",\"To\":\"Email\"},{\"From\":\"givenname\",\"Method\":\"\",\"To\":\"FirstName\"},{\"From\":\"sn\",\"Method\":\"\",\"To\":\"LastName\"}],\"Version\":1}";
        }

        /// <summary>
        /// Parameterless constructor; it sets no defaults and runs the ExecutionPolicy
        /// production-environment assertion.
        /// </summary>
        protected ImportUsersFromActiveDirectorySchema ()
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }

        public virtual string Name {
            get { return _name; }
            set { _name = value; }
        }

        public virtual string Path {
            get { return _path; }
            set { _path = value; }
        }

        public virtual string Filter {
            get { return _filter; }
            set { _filter = value; }
        }

        public virtual string Username
        {
            get { return _username; }
            set { _username = value; }
        }

        public virtual string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        public virtual string Translation
        {
            get { return _translation; }
            set { _translation = value; }
        }

        public virtual UserTemplateBase UserTemplateBase { get; set; }

        public virtual DateTime CreatedOn {
            get { return _createdOn; }
            set { _createdOn = value; }
        }

        public virtual DateTime ModifiedOn {
            get { return _modifiedOn; }
            set { _modifiedOn = value; }
        }

        public virtual DateTime SynchronisedOn {
            get { return _synchronisedOn; }
            set { _synchronisedOn = value; }
        }

        public virtual bool Enabled { get; set; }

        /// <summary>
        /// Registers the name rule and the template rule. Constraints exist only after this method
        /// runs.
        /// </summary>
        public void Initialize ()
        {
            EntityConstraints.Add(new PropertyNameMustBeValid(() => Name));
            EntityConstraints.Add(new EntityConstraint(CheckEntityConstraints));
        }

        /// <summary>
        /// A template with ID 0 counts as not selected, as does a null template, so the template
        /// must already be saved.
        /// </summary>
        private ConstraintViolation CheckEntityConstraints ()
        {
            if (UserTemplateBase != null && UserTemplateBase.ID != 0)
                return ConstraintViolation.NotViolated;
            return new ConstraintViolation(ImportUsersFromActiveDirectorySchemaValidationLabels.UserOrContactTemplateMustBeSelected);
        }
    }

    /// <summary>
    /// Repository logic for working with User Import Schema's 
    /// </summary>
    [Serializable()]
    [Component]
    public class ImportUsersFromActiveDirectorySchemaRepository : RepositoryBase<ImportUsersFromActiveDirectorySchema>
    {
        public ImportUsersFromActiveDirectorySchemaRepository (IDataRepository dataRepository)
            : base(dataRepository)
        {
        }

        protected ImportUsersFromActiveDirectorySchemaRepository ()
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }
    }

    [Component]
    public class ImportExportService
    {
        private readonly IDateTimeProvider _dateTimeProvider;

        public ImportExportService(IDateTimeProvider dateTimeProvider)
        {
            _dateTimeProvider = dateTimeProvider;
        }

        /// <summary>
        /// Run the synchronisation of the Active Directory and our database, for every Active Directory Import Schema 
        /// </summary>
        public void Synchronise()
        {
            Logger.Info(this, "Synchronizing Active Directory database with our database.");
            
            // Both the repository and, further down, IDataRepository are resolved from the
            // container on each call rather than injected.
            var schemaRepository = IoC.Container.Resolve<ImportUsersFromActiveDirectorySchemaRepository>();
            var schemas = schemaRepository.GetAll();
            
            foreach (ImportUsersFromActiveDirectorySchema schema in schemas) {
                // The comparison is strict. For example, a schema synchronised at 10:00 is skipped
                // at exactly 11:00 and runs at 11:01.
                if (schema.Enabled && schema.SynchronisedOn.AddHours(1) < _dateTimeProvider.CurrentTime) {
                    Logger.Debug(this, "Synchronizing database with Active Directory database using Active Directory Import Schema [{0}] with ID [{1}]", schema.Name, schema.ID);
                    
                    // Start importing
                    try {
                        // The import object is disposed even when Import throws.
                        using (var import = new ImportUsersFromActiveDirectory(schema.Path, schema.Username, schema.Password, schema.Filter, new UserPropertyTranslator(schema.Translation))) {
                            import.Import(schema.UserTemplateBase);
                        }
                        // The timestamp moves forward only after a successful import. A failed
                        // schema keeps its old time and is retried on the next call.
                        schema.SynchronisedOn = _dateTimeProvider.CurrentTime;
                        // Adds the schema back to the data repository so the updated
                        // SynchronisedOn is stored.
                        IoC.Container.Resolve<IDataRepository>().Add(schema);
                    }
                    catch (Exception ex) {
                        // The exception is logged and the loop goes on, so one failing schema does
                        // not stop the others.
                        Logger.Error(this, ex, "Exception while synchronising with Active Directory database, with Active Directory Import Schema [{0}] with ID [{1}]", schema.Name, schema.ID);
                    }

                }
                else {
                    // Reached both for disabled schemas and for enabled ones synchronised within
                    // the past hour.
                    Logger.Debug(this, "Skipped synchronization on Active Directory Import Schema [{0}] with ID [{1}]", schema.Name, schema.ID);
                }
            }
        }
    }
}
