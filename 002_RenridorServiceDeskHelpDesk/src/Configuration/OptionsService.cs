/*
 * Reads and writes the help desk's application-wide settings, each stored through the base class
 * under a key from OptionGuids, and validates them as a whole before they are checked in. Every
 * getter passes a default to the base class's Retreive*Option helpers. Several getters build that
 * default from a repository or the URL provider, so each read can query the container and the
 * database. Most setters write only when the value differs from the current one, and log the
 * change. The constructor fills a list of constraints once, and ValidateForCheckin runs them
 * against the current stored values, which include checks that referenced records still exist and
 * are not deleted.
 */
namespace Renridor.ServiceDesk.HelpDesk.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    
    using log4net.Core;

    using Renridor.ServiceDesk.HelpDesk.Documents;
    using Renridor.ServiceDesk.HelpDesk.Emails;
    using Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement;
    using Renridor.ServiceDesk.Infrastructure.Core;
    using Renridor.ServiceDesk.Infrastructure.DataAccess;
    using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
    using Renridor.ServiceDesk.Infrastructure.Domain;
    using Renridor.ServiceDesk.Infrastructure.Localization;
    using Renridor.ServiceDesk.Infrastructure.Web;

    /// <summary>
    /// Registered with the container at application scope, so its options and its single constraint
    /// list are shared by every caller within that scope.
    /// </summary>
    [Component(Scope = ObjectScope.Application)]
    public class OptionsService : OptionsServiceBase, IValidatable, IOptionsInfo
    {
        #region Variables Declarations

        /// <summary>
        /// Holds the key for each option, and every getter and setter pair must use the same key.
        /// Creating it inline means the keys are ready before the constructor builds constraints
        /// that read the properties.
        /// </summary>
        private readonly OptionGuids _optionGuids = new OptionGuids();
        #endregion

        #region Members

        /// <summary>
        /// Built once by InitializeEntityConstraints and exposed to subclasses through
        /// EntityConstraints. ValidateForCheckin walks it in insertion order.
        /// </summary>
        private List<IEntityConstraint> _entityConstraints = new List<IEntityConstraint>();
        /// <summary>
        /// Written only by the HelpDeskUrl setter and read only by ValidHelpDeskUrl. It is never
        /// persisted with SetOption, so it starts empty on each new instance.
        /// </summary>
        private string _helpdeskUrl = string.Empty;

        #region Constructors

        public OptionsService(IDataRepository dataRepository)
            : base(dataRepository)
        {
            // The constraints hold lambdas and method groups rather than values, so each one reads
            // the property afresh when ValidateForCheckin runs, not at construction.
            this.InitializeEntityConstraints();
        }

        #endregion

        #region Properties

        /// <summary>
        /// The getter passes a fixed template ID as its default. The setter compares against the
        /// current value first, so an unchanged assignment causes no write and no log line.
        /// </summary>
        public virtual long CreateUserEmailTemplate
        {
            get
            {
                return this.RetreiveLongOption(this._optionGuids.CreateUserEmailTemplate, 4L);
            }

            set
            {
                // This getter call is itself a read through the base class. The comparison costs
                // one lookup but skips a redundant write and a misleading log entry.
                if (this.CreateUserEmailTemplate != value)
                {
                    this.SetOption(this._optionGuids.CreateUserEmailTemplate, value);
                    Logger.Info(this, "Application User changed Create User Email Template to one with ID [{0}]", value);
                }
            }
        }

        public virtual long UpdateUserEmailTemplate
        {
            get
            {
                return this.RetreiveLongOption(this._optionGuids.UpdateUserEmailTemplate, 5L);
            }

            set
            {
                if (this.UpdateUserEmailTemplate != value)
                {
                    this.SetOption(this._optionGuids.UpdateUserEmailTemplate, value);
                    Logger.Info(this, "Application User changed Update User Email Template to one with ID [{0}]", value);
                }
            }
        }

        public virtual long NewUserRegisteredEmailTemplate
        {
            get
            {
                // Uses the same fixed default ID as CreateUserEmailTemplate while keeping its own
                // key, so the two can differ once either is stored.
                return this.RetreiveLongOption(this._optionGuids.NewUserRegisteredEmailTemplate, 4L);
            }

            set
            {
                if (this.NewUserRegisteredEmailTemplate != value)
                {
                    this.SetOption(
                        this._optionGuids.NewUserRegisteredEmailTemplate,
                        value);

                    Logger.Info(this, "Application User changed User Registered Email Template to one with ID [{0}]", value);
                }
            }
        }

        public virtual long ResetPasswordEmailTemplate
        {
            get
            {
                // The default ID here differs from the ones used by the create, update and
                // registration templates.
                return this.RetreiveLongOption(
                    this._optionGuids.ResetPasswordEmailTemplate,
                    3L);
            }

            set
            {
                if (this.ResetPasswordEmailTemplate != value)
                {
                    this.SetOption(this._optionGuids.ResetPasswordEmailTemplate, value);
                    Logger.Info(this, "Application User changed Reset Password Email Template to one with ID [{0}]", value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the max upload attachment file size.
        /// </summary>
        /// <value>The max upload attachment file size.</value>
        public virtual int MaxUploadAttachmentFileSize
        {
            get
            {
                // The value comes back from the base class through RetreiveIntOption. The default
                // is 10, in whatever unit the upload code uses.
                return this.RetreiveIntOption(this._optionGuids.MaxUploadAttachmentFileSize, 10);
            }

            set
            {
                // Only a changed value is stored and logged. Repeating the same size is a no-op.
                if (this.MaxUploadAttachmentFileSize != value)
                {
                    this.SetOption(this._optionGuids.MaxUploadAttachmentFileSize, value);
                    Logger.Info(this, "Application User changed Max Upload Attachment File Size to [{0}]", value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the gmt zone index.
        /// </summary>
        /// <value>The gmt zone index.</value>
        public virtual int GmtZoneIndex
        {
            get
            {
                // Defaults to index 0 when nothing is stored. This value is stored separately from
                // the TimeZone string option, and neither setter touches the other.
                return this.RetreiveIntOption(this._optionGuids.GmtZoneIndex, 0);
            }

            set
            {
                if (this.GmtZoneIndex != value)
                {
                    this.SetOption(this._optionGuids.GmtZoneIndex, value);
                    Logger.Info(this, "Application User changed Gmt Zone Index to [{0}]", value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the time zone.
        /// </summary>
        /// <value>The time zone.</value>
        public virtual string TimeZone
        {
            get
            {
                // The default is the Id of the server's local time zone, so an unset option
                // follows whichever machine runs the application.
                return this.RetreiveStringOption(this._optionGuids.TimeZone, System.TimeZoneInfo.Local.Id);
            }

            set
            {
                if (this.TimeZone != value)
                {
                    this.SetOption(this._optionGuids.TimeZone, value);
                    Logger.Info(this, "Application User changed Time Zone to [{0}]", value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the register contact template.
        /// </summary>
        /// <value>The register contact template.</value>
        public virtual long RegisterContactTemplate
        {
            get
            {
                // The repository is resolved on every read. The lookup below runs even when a
                // value is already stored, because the default must be computed before the call.
                ContactTemplateRepository contactTemplateRepository = IoC.Container.Resolve<ContactTemplateRepository>();
                ContactTemplate contactTemplate = contactTemplateRepository.GetByID(2L); 

                if (contactTemplate != null)
                {
                    // When the record with ID 2 exists, its ID becomes the default; for example, a
                    // found template yields a default of 2.
                    return this.RetreiveLongOption(this._optionGuids.RegisterContactTemplate, contactTemplate.ID);
                }

                // When that record is missing, the default becomes 0. ValidContactTemplate then
                // reports a violation, unless a stored value points at an existing template.
                return this.RetreiveLongOption(this._optionGuids.RegisterContactTemplate, 0);
            }

            set
            {
                if (this.RegisterContactTemplate != value)
                {
                    this.SetOption(this._optionGuids.RegisterContactTemplate, value);
                    Logger.Info(this, "Application User changed Register Contact Template to one with ID [{0}]", value);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [enable register contact notification].
        /// </summary>
        /// <value><c>true</c> if [enable register contact notification]; otherwise, <c>false</c>.</value>
        public virtual bool EnableRegisterContactNotification
        {
            get
            {
                return this.RetreiveBooleanOption(this._optionGuids.EnableRegisterContactNotification, false);
            }

            set
            {
                // Unlike most setters, this one has no equality check, so every assignment writes
                // the option and logs, even when the value is unchanged.
                this.SetOption(this._optionGuids.EnableRegisterContactNotification, value);
                Logger.Info(this, "Application User changed Enable Register Contact Notification to [{0}]", value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [enable reset password email notification].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [enable reset password email notification]; otherwise, <c>false</c>.
        /// </value>
        public virtual bool EnableResetPasswordEmailNotification
        {
            get
            {
                // Defaults to true, unlike EnableRegisterContactNotification, which defaults to
                // false. This setter also writes and logs on every assignment.
                return this.RetreiveBooleanOption(this._optionGuids.EnableResetPasswordEmailNotification, true);
            }

            set
            {
                this.SetOption(this._optionGuids.EnableResetPasswordEmailNotification, value);
                Logger.Info(this, "Application User changed Enable Reset Password Email Notification to [{0}]", value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [enable new user registered email notification].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [enable new user registered email notification]; otherwise, <c>false</c>.
        /// </value>
        public virtual bool EnableNewUserRegisteredEmailNotification
        {
            get
            {
                return this.RetreiveBooleanOption(this._optionGuids.EnableNewUserRegisteredEmailNotification, true);
            }

            set
            {
                // Writes and logs unconditionally, just like the other two Enable notification
                // setters.
                this.SetOption(this._optionGuids.EnableNewUserRegisteredEmailNotification, value);
                Logger.Info(this, "Application User changed Enable New User Registered Email Notification to [{0}]", value);
            }
        }

        /// <summary>
        /// Gets or sets the default namespace.
        /// </summary>
        /// <value>The default namespace.</value>
        public virtual long DefaultNamespace
        {
            get
            {
                // The namespace is a Document ID. IsAnyChildDeletedOrInacitve and
                // ValidDefaultNamespaceNameProvided both look it up through DocumentRepository.
                return this.RetreiveLongOption(this._optionGuids.DefaultNamespace, 1L);
            }

            set
            {
                if (this.DefaultNamespace != value)
                {
                    this.SetOption(this._optionGuids.DefaultNamespace, value);
                    Logger.Info(this, "Application User changed DefaultNamespace to one with ID [{0}]", value);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [scheduler enabled].
        /// </summary>
        /// <value><c>true</c> if [scheduler enabled]; otherwise, <c>false</c>.</value>
        public virtual bool SchedulerEnabled
        {
            get
            {
                // When nothing is stored, the scheduler counts as enabled.
                return this.RetreiveBooleanOption(this._optionGuids.SchedulerEnabled, true);
            }

            set
            {
                if (this.SchedulerEnabled != value)
                {
                    this.SetOption(this._optionGuids.SchedulerEnabled, value);
                    Logger.Info(this, "Application User changed Scheduler Enabled to [{0}]", value);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [override date time format].
        /// </summary>
        /// <value><c>true</c> if [override date time format]; otherwise, <c>false</c>.</value>
        public virtual bool OverrideDateTimeFormat
        {
            get
            {
                return this.RetreiveBooleanOption(this._optionGuids.OverrideDateTimeFormat, true);
            }

            set
            {
                if (this.OverrideDateTimeFormat != value)
                {
                    this.SetOption(this._optionGuids.OverrideDateTimeFormat, value);
                    Logger.Info(this, "Application User changed Override Date Time Format to [{0}]", value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the default language.
        /// </summary>
        /// <value>The default language.</value>
        public virtual long DefaultLanguage
        {
            get
            {
                // Resolved and queried on every read, because the default depends on whether an
                // English language record exists.
                LanguageRepository languageRepository = IoC.Container.Resolve<LanguageRepository>();
                Language englishLanguage = languageRepository.GetEnglish();

                // If GetEnglish returns null, the fallback ID is 3. Otherwise the English record's
                // own ID is the default.
                return this.RetreiveLongOption(
                    this._optionGuids.DefaultLanguage, 
                    englishLanguage == null ? 3L : englishLanguage.ID);
            }

            set
            {
                if (this.DefaultLanguage != value)
                {
                    this.SetOption(this._optionGuids.DefaultLanguage, value);
                    Logger.Info(this, "Application User changed Default Language to one with ID [{0}]", value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the default email account.
        /// </summary>
        /// <value>The default email account.</value>
        public virtual long DefaultEmailAccount
        {
            get
            {
                // IsAnyChildDeletedOrInacitve reads this ID and flags the settings when the
                // matching account exists and is deleted.
                return this.RetreiveLongOption(this._optionGuids.DefaultEmailAccount, 1L);
            }

            set
            {
                if (this.DefaultEmailAccount != value)
                {
                    this.SetOption(this._optionGuids.DefaultEmailAccount, value);
                    Logger.Info(this, "Application User changed Default Email Account to one with ID [{0}]", value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the report user.
        /// </summary>
        /// <value>The report user.</value>
        public virtual long ReportUser
        {
            get
            {
                // Looks up the user named "report" on every read. If it exists, its ID is the
                // default.
                UserRepository userRepository = IoC.Container.Resolve<UserRepository>();
                User reportUser = userRepository.GetByUsername("report");

                if (reportUser != null)
                {
                    return this.RetreiveLongOption(this._optionGuids.ReportUser, reportUser.ID);
                }

                // When no such user exists, a fixed ID of 7 is passed as the default instead.
                return this.RetreiveLongOption(this._optionGuids.ReportUser, 7L);
            }

            set
            {
                if (this.ReportUser != value)
                {
                    this.SetOption(this._optionGuids.ReportUser, value);
                    Logger.Info(this, "Application User changed Report User to one with ID [{0}]", value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the help desk title.
        /// </summary>
        /// <value>The help desk title.</value>
        public virtual string HelpDeskTitle
        {
            get
            {
                // The title is limited to 255 characters by the first constraint built in
                // InitializeEntityConstraints.
                return this.RetreiveStringOption(this._optionGuids.HelpDeskTitle, "Polar Help Desk");
            }

            set
            {
                if (this.HelpDeskTitle != value)
                {
                    this.SetOption(this._optionGuids.HelpDeskTitle, value);
                    Logger.Info(this, "Application User changed Help Desk Title to [{0}]", value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the welcome message.
        /// </summary>
        /// <value>The welcome message.</value>
        public virtual string WelcomeMessage
        {
            get
            {
                // The provider is resolved on every read, because the default message embeds the
                // application URL.
                IApplicationUrlProvider urlProvider = IoC.Container.Resolve<IApplicationUrlProvider>();
                const string demoMessage = @"Login as: <a href=""{0}/login?username=admin"">Administrator</a>, <!--<a href=""{0}/login?username=manager"">Manager</a>, --><a href=""{0}/login?username=hardwaresupport"">Hardware Support</a>, <a href=""{0}/login?username=softwaresupport"">Software Support</a>, <a href=""{0}/login?username=contact"">Contact</a>, <a href=""{0}/login?username=anonymous"">Anonymous</a>";
                string message = string.Format(demoMessage, urlProvider.GetApplicationUrl().TrimEnd('/'));

                // A stored value replaces this generated default entirely. Whichever value results
                // is held to the 32000 character limit during validation.
                return this.RetreiveStringOption(this._optionGuids.WelcomeMessage, message);
            }

            set
            {
                if (this.WelcomeMessage != value)
                {
                    this.SetOption(this._optionGuids.WelcomeMessage, value);
                    Logger.Info(this, "Application User changed Welcome Message to [{0}]", value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the default service level.
        /// </summary>
        /// <value>The default service level.</value>
        public virtual long DefaultServiceLevel
        {
            get
            {
                return this.RetreiveLongOption(this._optionGuids.DefaultServiceLevel, 1L);
            }

            set
            {
                if (this.DefaultServiceLevel != value)
                {
                    this.SetOption(this._optionGuids.DefaultServiceLevel, value);
                    Logger.Info(this, "Application User changed Default Service Level to one with ID [{0}]", value);
                }
            }
        }


        /// <summary>
        /// Gets or sets the date time format.
        /// </summary>
        /// <value>The date time format.</value>
        public virtual string DateTimeFormat
        {
            get
            {
                // Defaults to a three-letter month, two-digit day, four-digit year and 24-hour
                // time, with dots after the day and year. Validation caps the stored format at 255
                // characters.
                return this.RetreiveStringOption(this._optionGuids.DateTimeFormat, "MMM dd. yyyy. HH:mm");
            }

            set
            {
                if (this.DateTimeFormat != value)
                {
                    this.SetOption(this._optionGuids.DateTimeFormat, value);
                    Logger.Info(this, "Application User changed Date Time Format to [{0}]", value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the help desk URL.
        /// </summary>
        /// <value>The help desk URL.</value>
        public virtual string HelpDeskUrl
        {
            get
            {
                // The getter always returns the provider's current URL and never reads
                // _helpdeskUrl or any stored option.
                IApplicationUrlProvider provider = IoC.Container.Resolve<IApplicationUrlProvider>();
                return provider.GetApplicationUrl();
            }

            set
            {
                // Only remembers the assigned value for ValidHelpDeskUrl. Nothing is written
                // through SetOption and nothing is logged.
                this._helpdeskUrl = value;
            }
        }

        public virtual string AcceptableAttachmentFileExtensions
        {
            get
            {
                // The default is a single string listing extensions separated by a comma and a
                // space.
                return this.RetreiveStringOption(this._optionGuids.AcceptableAttachmentFileExtensions, "zip, doc, xml, rar, jpg, bmp, pic, gif, pdf, txt, nfo, xls, mdb");
            }

            set
            {
                if (this.AcceptableAttachmentFileExtensions != value)
                {
                    this.SetOption(this._optionGuids.AcceptableAttachmentFileExtensions, value);
                    Logger.Info(this, "Application User changed Acceptable Attachment File Extensions to [{0}]", value);
                }
            }
        }

        public virtual long LogLevel
        {
            get
            {
                // The default is the integer Value of log4net's Error level, stored as a long.
                // ValidLogLevelProvided accepts only the Off, Error, Warn, Info and Debug values.
                return this.RetreiveLongOption(this._optionGuids.LogLevel, Level.Error.Value);
            }

            set
            {
                if (this.LogLevel != value)
                {
                    this.SetOption(this._optionGuids.LogLevel, value);

                    // When the new level is not Off, it is mapped back to a log4net Level for the
                    // message text.
                    if (value != Level.Off.Value)
                    {
                        Level level = Logger.GetLevelByValue(value);
                        // The logger is enabled before the Info call, so the message about the new
                        // level can be written.
                        IoC.Container.Resolve<Logger>().Enable();
                        Logger.Info(this, "Log level set to: [{0}]", level.ToString());
                    }
                    else
                    {
                        // The message is logged before Disable runs. Reversing these two lines
                        // would lose the record of switching logging off.
                        Logger.Info(this, "Log level set to: OFF");
                        IoC.Container.Resolve<Logger>().Disable();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the live list rather than a copy, so a subclass can append constraints that
        /// ValidateForCheckin then also runs.
        /// </summary>
        protected IList<IEntityConstraint> EntityConstraints
        {
            get
            {
                return this._entityConstraints;
            }
        }
        #endregion

        #endregion

        #region Methods

        #region Public

        /// <summary>
        /// Validates this instance for checkin.
        /// </summary>
        /// <returns>
        /// Instance of the <see cref="ValidationResult"/>.
        /// </returns>
        public ValidationResult ValidateForCheckin()
        {
            // An empty Errors collection means every constraint passed.
            ValidationResult result = new ValidationResult();
            foreach (IEntityConstraint entityConstraint in this.EntityConstraints)
            {
                // Each constraint reports one violation or NotViolated. All of them run, so one
                // call can collect several errors, including the repository-backed checks.
                ConstraintViolation violation = entityConstraint.GetViolation();

                if (violation != ConstraintViolation.NotViolated)
                {
                    result.Errors.Add(violation);
                }
            }

            return result;
        }

        /// <summary>
        /// Determines whether [is any child deleted or inacitve].
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if [is any child deleted or inacitve]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsAnyChildDeletedOrInacitve()
        {
            // Checks the referenced records in a fixed order and returns true at the first one
            // that exists and is marked deleted. A reference whose record is missing (null) is
            // skipped here rather than flagged.
            EmailAccountRepository emailAccountRepository = IoC.Container.Resolve<EmailAccountRepository>();
            EmailAccount defaultEmailAccount = emailAccountRepository.GetByID(this.DefaultEmailAccount);
            if (defaultEmailAccount != null && defaultEmailAccount.Deleted)
            {
                return true;
            }

            EmailTemplateRepository emailTemplateRepository = IoC.Container.Resolve<EmailTemplateRepository>();
            EmailTemplate createUserTemplate = emailTemplateRepository.GetByID(this.CreateUserEmailTemplate);
            if (createUserTemplate != null && createUserTemplate.Deleted)
            {
                return true;
            }

            EmailTemplate updateUserTemplate = emailTemplateRepository.GetByID(this.UpdateUserEmailTemplate);
            if (updateUserTemplate != null && updateUserTemplate.Deleted)
            {
                return true;
            }

            EmailTemplate newUserRegisteredEmailTemplate = emailTemplateRepository.GetByID(this.NewUserRegisteredEmailTemplate);
            if (newUserRegisteredEmailTemplate != null && newUserRegisteredEmailTemplate.Deleted)
            {
                return true;
            }

            DocumentRepository documentRepository = IoC.Container.Resolve<DocumentRepository>();
            Document namespaceDocument = documentRepository.GetByID(this.DefaultNamespace);
            // A namespace document is flagged if it is deleted or if its DocumentType is not
            // Namespace. For example, pointing DefaultNamespace at an ordinary document makes this
            // method return true.
            if (namespaceDocument != null)
            {
                if (namespaceDocument.Deleted || namespaceDocument.Data.DocumentType != DocumentType.Namespace)
                {
                    return true;
                }
            }
            
            LanguageRepository languageRepository = IoC.Container.Resolve<LanguageRepository>();
            Language language = languageRepository.GetByID(this.DefaultLanguage);
            if (language != null && language.Deleted)
            {
                return true;
            }

            ServiceLevelRepository serviceLevelRepository = IoC.Container.Resolve<ServiceLevelRepository>();
            ServiceLevel serviceLevel = serviceLevelRepository.GetByID(this.DefaultServiceLevel);
            if (serviceLevel != null && serviceLevel.Deleted)
            {
                return true;
            }

            ContactTemplateRepository contactTemplateRepository = IoC.Container.Resolve<ContactTemplateRepository>();
            ContactTemplate contactTemplate = contactTemplateRepository.GetByID(this.RegisterContactTemplate);
            if (contactTemplate != null && contactTemplate.Deleted)
            {
                return true;
            }

            // Reached only when every referenced record is either missing or present and not
            // deleted.
            return false; 
        }
        #endregion

        #region Protected

        #region Virtual

        /// <summary>
        /// Called once, from the constructor. The first three entries cap string lengths, and the
        /// rest wrap private check methods. The order here is the order of any resulting errors.
        /// </summary>
        private void InitializeEntityConstraints()
        {
            // Each PropertyConstraint pairs a getter lambda with a length rule and the violation
            // to report. The label arguments repeat the same limit, 255, for the message.
            EntityConstraints.Add(
                new PropertyConstraint<string>(
                    () => this.HelpDeskTitle, 
                    new MaxStringLengthSpecification(255), 
                    new ConstraintViolation(CommonValidationLabels.PropertyMustNotExceed, "HelpDesk Title", 255u)));

            EntityConstraints.Add(
                new PropertyConstraint<string>(
                    () => this.DateTimeFormat,
                    new MaxStringLengthSpecification(255),
                    new ConstraintViolation(CommonValidationLabels.PropertyMustNotExceed, "Date time format", 255u)));

            // The welcome message allows 32000 characters. This limit also covers the generated
            // default when nothing is stored.
            EntityConstraints.Add(
                new PropertyConstraint<string>(
                    () => this.WelcomeMessage, 
                    new MaxStringLengthSpecification(32000), 
                    new ConstraintViolation(CommonValidationLabels.PropertyMustNotExceed, "Welcome message", 32000u)));

            // Reports a missing contact template, which IsAnyChildDeletedOrInacitve skips because
            // it only flags existing, deleted records.
            EntityConstraints.Add(
                        new EntityConstraint(ValidContactTemplate));

            // Catches a missing or deleted namespace document; the wrong-type case is left to
            // CheckEntityConstraints.
            EntityConstraints.Add(
                        new EntityConstraint(ValidDefaultNamespaceNameProvided));

            EntityConstraints.Add(
                        new EntityConstraint(ValidHelpDeskUrl));

            // Wraps IsAnyChildDeletedOrInacitve. Any deleted reference produces one shared
            // violation, whichever record triggered it.
            EntityConstraints.Add(
                        new EntityConstraint(CheckEntityConstraints));

            EntityConstraints.Add(
                        new EntityConstraint(ValidLogLevelProvided));
        }
        #endregion

        #endregion

        #region Private
        /// <summary>
        /// Compares the stored level against the integer Values of five log4net levels. For
        /// example, log4net's Info level, 40000, passes. A value outside those five, such as
        /// Fatal's, returns InvalidLogLevel.
        /// </summary>
        private ConstraintViolation ValidLogLevelProvided()
        {
            // Each comparison reads LogLevel again through the getter, so this check can cause up
            // to five option lookups.
            if (this.LogLevel != Level.Off.Value &&
                this.LogLevel != Level.Error.Value &&
                this.LogLevel != Level.Warn.Value &&
                this.LogLevel != Level.Info.Value &&
                this.LogLevel != Level.Debug.Value)
            {
                return new ConstraintViolation(SettingsValidationLabels.InvalidLogLevel);
            }

            return ConstraintViolation.NotViolated;
        }

        /// <summary>
        /// Collapses the boolean from IsAnyChildDeletedOrInacitve into a single violation labelled
        /// ChildEntitiesWereDeleted.
        /// </summary>
        private ConstraintViolation CheckEntityConstraints()
        {
            if (this.IsAnyChildDeletedOrInacitve())
            {
                return new ConstraintViolation(IncidentValidationLabels.ChildEntitiesWereDeleted);
            }

            return ConstraintViolation.NotViolated;
        }
        
        private ConstraintViolation ValidHelpDeskUrl()
        {
            // The regex runs only when the value remembered by the setter differs from the
            // provider's URL. A value equal to the current URL passes without matching.
            if (this._helpdeskUrl != this.HelpDeskUrl)
            {
                Match urlMatch = Regex.Match(this._helpdeskUrl, @"(ftp|http|https):\/\/(\w+:{0,1}\w*@)?(\S+)(:[0-9]+)?(\/|\/([\w#!:.?+=&%@!\-\/]))?/");
                if (!urlMatch.Success)
                {
                    return new ConstraintViolation(SettingsValidationLabels.InvalidHelpDeskUri);
                }
            }

            return ConstraintViolation.NotViolated;
        }

        private ConstraintViolation ValidContactTemplate()
        {
            // Unlike IsAnyChildDeletedOrInacitve, this check fails only when no template is found
            // and does not inspect the Deleted flag.
            ContactTemplateRepository repository = IoC.Container.Resolve<ContactTemplateRepository>();
            ContactTemplate template = repository.GetByID(this.RegisterContactTemplate);
            if (template == null)
            {
                return new ConstraintViolation(SettingsValidationLabels.selectedContactTemplateDoesNotExist);
            }
            
            return ConstraintViolation.NotViolated;
        }

        private ConstraintViolation ValidDefaultNamespaceNameProvided()
        {
            DocumentRepository repository = IoC.Container.Resolve<DocumentRepository>();
            Document document = repository.GetByID(this.DefaultNamespace);
            // Both a missing document and a deleted one give the same
            // ProvidedNamespaceDoesNotExist violation.
            if (document == null || document.Deleted)
            {
                return new ConstraintViolation(SettingsValidationLabels.ProvidedNamespaceDoesNotExist);
            }

            return ConstraintViolation.NotViolated;
        }

        #endregion

        #endregion
    }
}
