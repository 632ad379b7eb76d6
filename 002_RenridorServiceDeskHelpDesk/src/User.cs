/*
 * Models a service desk user as a persisted, search-indexed entity whose subclasses decide whether
 * it is a system, anonymous or administrator user. Profile fields live in the embedded UserData,
 * and Name, the team and account membership checks and the deleted-children check all read from
 * it. Initialize registers every entity constraint, including uniqueness checks that query
 * repositories resolved from the IoC container. After a flush, PostFlush sends any notification
 * queued in InternalSendNotification.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.HelpDesk.Authorization;
using Renridor.ServiceDesk.HelpDesk.Emails;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.Localization;


namespace Renridor.ServiceDesk.HelpDesk
{
    public abstract class User : EntityBase,INamedEntity,IPersistenceAwareEntity,IInitializable,IUseDeletionFilter
    {
        /// <summary>
        /// Injected by the internal constructor; UniqueUsernameChecker queries it for both live and
        /// deleted users.
        /// </summary>
        private readonly UserRepository _userRepository;
        private readonly RoleRepository _roleRepository;

        /// <summary>
        /// Builds a new user whose creation and modification stamps both come from
        /// dateTimeProvider.CurrentTime and the authenticated user; ReceiveEmails starts on, and
        /// the role repository comes from the container while the user repository is injected.
        /// </summary>
        internal User(IDateTimeProvider dateTimeProvider,IdentityContext identityContext,UserRepository userRepository)
        {
            _roleRepository = IoC.Container.Resolve<RoleRepository>();
            _userRepository = userRepository;
            CreatedOn = dateTimeProvider.CurrentTime;
            ModifiedOn = dateTimeProvider.CurrentTime;
            CreatedBy = identityContext.AuthenticatedUser;
            ModifiedBy = identityContext.AuthenticatedUser;
            _data.ReceiveEmails = true;
        }

        /// <summary>
        /// This parameterless path only calls
        /// ExecutionPolicy.AssertNotRunningInProductionEnvironment; stamps and ReceiveEmails are
        /// not set here.
        /// </summary>
        protected User()
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();    
        }


        /// <summary>
        /// NHibernate Search uses ID as the index document key and stores it untokenized, so
        /// lookups match the whole value.
        /// </summary>
        [DocumentId][Field(Index.UnTokenized)]
        public override long ID { get { return base.ID; } protected set { base.ID = value; } }

        private IList<Incident> _incidents = new List<Incident>();

        public virtual IList<Incident> Incidents
        {
            get { return _incidents; }
            protected set { _incidents = value; }
        }

        /// <summary>
        /// Base users are never account users; subclasses may override this virtual property.
        /// </summary>
        public virtual bool IsAccountUser
        {
            get { return false; }
        }

        public abstract bool IsSystemUser { get; }
        public abstract bool IsAnonymousUser { get; }
        public abstract bool IsAdministratorUser { get; }
        private string _username;

        /// <summary>
        /// Indexed untokenized so searches match the whole username; the setter trims, so " bob "
        /// is stored as "bob" and null stays null.
        /// </summary>
        [Field(Index.UnTokenized)]
        public virtual string Username
        {
            get { return _username; }
            set { _username = value != null ? value.Trim() : null; }
        }

        public virtual User CreatedBy { get; set; }

        public virtual User ModifiedBy { get; set; }

        public virtual DateTime CreatedOn { get; set; }

        public virtual DateTime ModifiedOn { get; set; }

        private UserData _data = new UserData();

        /// <summary>
        /// IndexedEmbedded folds the indexed fields of UserData into this user's search document.
        /// </summary>
        [IndexedEmbedded]
        public virtual UserData Data
        {
            get { return _data; }
            protected set { _data = value; }
        }

        public virtual Guid Guid { get; set; }

        public virtual Guid ResetPasswordGUID { get; set; }

        public virtual Guid AuthenticationToken { get; set; }

        /// <summary>
        /// Starts as Password.Empty rather than null, and ValidateForCheckin calls into it.
        /// </summary>
        private Password _password = Password.Empty;

        public virtual Password Password
        {
            get { return _password; }
            set { _password = value; }
        }

        private string _personPreference;

        public virtual string PersonPreference
        {
            get { return _personPreference; }
            set { _personPreference = value != null ? value.Trim() : null; }
        }

        /// <summary>
        /// Pending notification kind; PostFlush sends it and resets it to null after the send
        /// returns, so it is not sent again on the next flush.
        /// </summary>
        public SendUserNotificationType? InternalSendNotification { get; set; }

        /// <summary>
        /// Joins first and last name with one space, falling back to whichever is non-empty and
        /// then to Username; FirstName "Ann" with an empty LastName gives "Ann".
        /// </summary>
        public string Name
        {
            get
            {
                if (String.IsNullOrEmpty(Data.FirstName))
                {
                    if (String.IsNullOrEmpty(Data.LastName))
                    {
                        return Username;
                    }
                    return Data.LastName;
                }

                if (String.IsNullOrEmpty(Data.LastName))
                {
                    return Data.FirstName;
                }

                return Data.FirstName + " " + Data.LastName;
            }
        }

        public bool Deleted { get; set; }

        private long _version;

        protected long Version
        {
            get { return _version; }
            set { _version = value; }
        }

        /// <summary>
        /// Registers this user's constraints; a user on which Initialize never ran has none of the
        /// checks below in EntityConstraints.
        /// </summary>
        public virtual void Initialize()
        {
            InitializeEntityConstraints();
        }

        /// <summary>
        /// Only the Deleted flags of the user's business units and categories are checked; the
        /// first deleted one returns true, and empty collections give false.
        /// </summary>
        public bool IsAnyChildDeletedOrInacitve()
        {
            foreach (var businessUnit in Data.BusinessUnits)
            {
                if (businessUnit.Deleted)
                {
                    return true;
                }
            }

            foreach (var category in Data.Categories)
            {
                if (category.Deleted)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scans licenses in repository order: the first license that fails Validate ends the scan
        /// with false, a valid trial license gives true for any user, and otherwise the result is
        /// true only if this user's ID is among that license's NamedUsers.
        /// </summary>
        public bool IsUsingNamedLicence()
        {
            foreach (License license in IoC.Container.Resolve<LicenseRepository>().GetAllOrDefault())
            {
                //validate license first
                if (license.Validate() != LicenseValidationResult.LicenseOK)
                {
                    return false;
                }

                //check trial version
                if (license.Data.TrialVersion)
                {
                    return true;
                }

                //if not trial - check license type
                foreach (var user in license.NamedUsers)
                {
                    if (ID == user.ID)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True as soon as one business unit is of type Team; IsUserInAccount below does the same
        /// for Account.
        /// </summary>
        public bool IsUserInTeam()
        {
            foreach (var businessUnit in Data.BusinessUnits)
            {
                if (businessUnit.BusinessUnitType == BusinessUnitType.Team)
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsUserInAccount()
        {
            foreach (var businessUnit in Data.BusinessUnits)
            {
                if (businessUnit.BusinessUnitType == BusinessUnitType.Account)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts how many requested team IDs match a Team business unit of this user, stopping at
        /// the first match per ID. For {3, 7} with membership only in team 3, the count is 1
        /// against a length of 2, so the result is false; an empty array gives true.
        /// </summary>
        public bool IsUserInTeams(long[] teams)
        {
            long count = 0;
            foreach (long team in teams)
            {
                foreach (var businessUnit in Data.BusinessUnits)
                {
                    if (businessUnit.BusinessUnitType == BusinessUnitType.Team && businessUnit.ID == team)
                    {
                        count++;
                        break;
                    }
                }
            }
            return count == teams.Length;
        }

        /// <summary>
        /// Same all-must-match rule as IsUserInTeams, restricted to Account business units.
        /// </summary>
        public bool IsUserInAccounts(long[] accounts)
        {
            long count = 0;
            foreach (long account in accounts)
            {
                foreach (var businessUnit in Data.BusinessUnits)
                {
                    if (businessUnit.BusinessUnitType == BusinessUnitType.Account && businessUnit.ID == account)
                    {
                        count++;
                        break;
                    }
                }
            }
            return count == accounts.Length;
        }

        /// <summary>
        /// Appends any password validation errors to the base result, so one result reports both
        /// entity and password problems.
        /// </summary>
        public override ValidationResult ValidateForCheckin()
        {
            var validationResult = base.ValidateForCheckin();

            var passwordValidation = _password.ValidateForCheckin();

            if (!passwordValidation.IsValid)
            {
                foreach (var error in passwordValidation.Errors)
                {
                    validationResult.Errors.Add(error);
                }
            }
            return validationResult;
        }

        /// <summary>
        /// Replaces Username, and Email when present, with the value DeleatableHelper.Rename
        /// returns for this user.
        /// </summary>
        public void ProcessUniqueElements()
        {
            Username = DeleatableHelper.Rename(Username, this);

            if (Data.Email != null)
                Data.Email = DeleatableHelper.Rename(Data.Email, this);

        }

        /// <summary>
        /// Any failure is logged and swallowed, so the flush caller never sees it. Because
        /// InternalSendNotification is cleared only after the send returns, a failed send leaves it
        /// set.
        /// </summary>
        public void PostFlush()
        {
            try
            {
                if (InternalSendNotification != null)
                {
                    var emailNotificationService = IoC.Container.Resolve<EmailNotificationService>();
                    emailNotificationService.SendUserNotification(this, InternalSendNotification);
                    InternalSendNotification = null;
                }
            }
            catch (Exception e)
            {
                Logger.Error(typeof(User), e, "Unable to sent notification email for user [{0}]", ID);
            }
        }

        /// <summary>
        /// Explicit no-op: nothing is prepared before persistence.
        /// </summary>
        void IPersistenceAwareEntity.AboutToBePersisted() { }

        #region Validation

        /// <summary>
        /// Constraints are added in order: username validity, email format, unique email, unique
        /// username, field length limits, deleted children and finally the Deleted flag.
        /// </summary>
        private void InitializeEntityConstraints()
        {
            EntityConstraints.Add(new PropertyNameMustBeValid(() => { return Username; }));

            EntityConstraints.Add(new PropertyConstraint<string>(

                (() => Data.Email),

                new ValidEmailSpecification(true),

                new ConstraintViolation(CommonValidationLabels.EMailIsNotValid)
                ));

            EntityConstraints.Add(new EntityConstraint(UniqueEmailChecker));
            EntityConstraints.Add(new EntityConstraint(UniqueUsernameChecker));

            // Each entry pairs a UserData accessor with its display name and maximum length,
            // ranging from 100 for phone and postal fields to 500 for WebPage and Street.
            var fields = new[] {
                new Field(() => Data.FirstName, "First name", 255),
                new Field(() => Data.Email, "Email", 255),
                new Field(() => Data.LastName, "Last name", 255),
                new Field(() => Data.Title, "Title", 255),
                new Field(() => Data.Office, "Office", 255),
                new Field(() => Data.WebPage, "WebPage", 500),
                new Field(() => Data.Street, "Street", 500),
                new Field(() => Data.PoBox, "PoBox", 255),
                new Field(() => Data.City, "City", 255),
                new Field(() => Data.StateProvince,"State/Province" , 255),
                new Field(() => Data.ZipPostalCode, "Zip/PostalCode", 100),
                new Field(() => Data.TelephoneNumber, "Business telephone number", 100),
                new Field(() => Data.TelephoneHome, "Home telephone number", 100),
                new Field(() => Data.TelephoneMobile, "Mobile telephone number", 100),
                new Field(() => Data.TelephonePage, "Pager number", 100),
                new Field(() => Data.TelephoneFax, "Fax Number", 100)
            };

                        // Adds one max-length constraint per field; its violation message carries
                        // the field name and limit, for example "Street" and 500.
                        foreach (var field in fields)
                        {
                            EntityConstraints.Add(new PropertyConstraint<string>(

                                field.Delegate,

                                new MaxStringLengthSpecification(field.MaxLength),

                                new ConstraintViolation(CommonValidationLabels.PropertyMustNotExceed, field.FieldName, field.MaxLength)

                                ));
                        }
            
            EntityConstraints.Add(new EntityConstraint(CheckEntityConstraints));

            // A user already flagged Deleted fails this constraint, whatever its other fields
            // hold.
            EntityConstraints.Add(new EntityConstraint(() =>
            {
                return !Deleted
                           ? ConstraintViolation.NotViolated
                           : new ConstraintViolation(CommonValidationLabels.CannotSaveOrDeleteDeletedEntity);
            }));
        }

        private ConstraintViolation CheckEntityConstraints()
        {
            if (IsAnyChildDeletedOrInacitve())
            {
                return new ConstraintViolation(UserValidationLabels.ChildEntitiesWereDeleted);
            }
            return ConstraintViolation.NotViolated;
        }

        /// <summary>
        /// Fails unless Data.Language is among all the languages the repository returns;
        /// CountryChecker below applies the same test to Data.CountryRegion.
        /// </summary>
        private ConstraintViolation LanguageChecker()
        {
            var repository = IoC.Container.Resolve<LanguageRepository>();

            if (!repository.GetAll().Contains(Data.Language))
            {
                return new ConstraintViolation(CommonValidationLabels.InvalidLanguage);
            }
            return ConstraintViolation.NotViolated;
        }


        private ConstraintViolation CountryChecker()
        {
            var repository = IoC.Container.Resolve<CountryRegionRepository>();

            if (!repository.GetAll().Contains(Data.CountryRegion))
            {
                return new ConstraintViolation(CommonValidationLabels.InvalidCountryRegion);
            }
            return ConstraintViolation.NotViolated;
        }

        /// <summary>
        /// A null or empty email passes. Otherwise the first conflict wins, checking users, then
        /// contacts, then email accounts by sender address and finally by POP username.
        /// </summary>
        private ConstraintViolation UniqueEmailChecker()
        {
            var userRepository = IoC.Container.Resolve<UserRepository>();
            var contactRepository = IoC.Container.Resolve<ContactRepository>();
            var emailAccountRepository = IoC.Container.Resolve<Emails.EmailAccountRepository>();

            if (!string.IsNullOrEmpty(Data.Email))
            {
                //check if there is user with same email
                var existingUser = userRepository.GetByEmail(Data.Email, false);
                // Finding this same user by its email is not a conflict, so an existing user can
                // be saved with its email unchanged.
                if (existingUser != null && existingUser.ID != ID)
                {
                    return new ConstraintViolation(UserValidationLabels.UserMustHaveUniqueEmail);
                }

                //check if there is contact with same email
                var existingContact = contactRepository.GetByEmail(Data.Email, false);
                if (existingContact != null && existingContact.ID != ID)
                {
                    return new ConstraintViolation(UserValidationLabels.UserMustHaveUniqueEmail);
                }

                //check if there is email account with same email
                if (emailAccountRepository.GetBySenderEmailAddress(Data.Email).Count != 0)
                {
                    return new ConstraintViolation(UserValidationLabels.EmailAccountMustHaveUniqueEmail);
                }

                if (emailAccountRepository.GetByPopUsername(Data.Email).Count != 0)
                {
                    return new ConstraintViolation(UserValidationLabels.EmailAccountMustHaveUniqueEmail);
                }
            }
            return ConstraintViolation.NotViolated;
        }

        /// <summary>
        /// Deleted users are searched first, so a username stays taken after its owner is deleted;
        /// each result is compared exactly against _username before it counts.
        /// </summary>
        private ConstraintViolation UniqueUsernameChecker()
        {
            if (!string.IsNullOrEmpty(_username))
            {
                //check if there are deleted users with same name
                var nameValues = new NameValueCollection();
                nameValues["UserName"] = _username;
                foreach (User user in _userRepository.FindDeletedUsers(nameValues))
                {
                    if (user.Username == _username)
                        return new ConstraintViolation(UserValidationLabels.UserMustHaveUniqueUsername);
                }

                //check for users
                var existingUser = _userRepository.GetByUsername(_username);
                // Another user returned for the same username is a conflict; getting this user
                // back is not.
                if (existingUser != null && existingUser != this)
                {
                    return new ConstraintViolation(UserValidationLabels.UserMustHaveUniqueUsername);
                }
            }
            return ConstraintViolation.NotViolated;
        }

        #endregion
    }
}
