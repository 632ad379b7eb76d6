/*
 * Defines a reusable set of preset values for creating business units and copies them into each
 * new BusinessUnit. The public constructor fills in defaults and then calls Initialize, which
 * registers the validation rules in EntityConstraints. The defaults are the Account type, an
 * assignable team, and creation and modification stamps from the injected time and identity
 * providers. String setters trim their input, and the member, role and category hash sets are
 * maintained by the Add and Set methods. PopulateTemplatedEntityData writes these values onto a
 * fresh entity: the template link and type go on the entity itself, and everything else goes on
 * its Data part.
 */
using System;
using System.Collections.Generic;
using System.Collections;


using NHibernate.Search.Attributes;

using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.HelpDesk.Emails;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.Localization;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk
{
    /// <summary>
    /// Component registers the class for dependency injection. Indexed makes NHibernate Search
    /// write the [Field] properties below into the Lucene index, with ID as the document key.
    /// </summary>
    [Component]
    [Indexed]
    public class BusinessUnitTemplate : EntityTemplateBase<BusinessUnit>,
        INamedEntity, IUseDeletionFilter
    {
        #region Constructors

        /// <summary>
        /// The two timestamps are read from the provider separately. The creator and the modifier
        /// both start as the authenticated user, so a new template appears created and last
        /// modified by the same person.
        /// </summary>
        public BusinessUnitTemplate(IDateTimeProvider dateTimeProvider, IdentityContext identityContext, IEntityFactory entityFactory)
            : base(entityFactory)
        {
            BusinessUnitType = BusinessUnitType.Account;
            AssignableTeam = true;

            CreatedOn = dateTimeProvider.CurrentTime;
            ModifiedOn = dateTimeProvider.CurrentTime;

            CreatedBy = identityContext.AuthenticatedUser;
            ModifiedBy = identityContext.AuthenticatedUser;

            // Initialize gives the template its validation rules. The protected constructor below
            // skips it, so an instance built that way has none of this class's constraints until
            // Initialize is called.
            Initialize();
        }

        /// <summary>
        /// Sets no defaults; it only runs ExecutionPolicy's check that the code is not executing in
        /// the production environment.
        /// </summary>
        protected BusinessUnitTemplate()
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }

        #endregion

        #region Properties

        public virtual string Data { get; set; }
        public virtual string CustomData { get; set; }

        /// <summary>
        /// UnTokenized keeps the whole ID as one index term, so full-text lookups on ID match only
        /// the exact value.
        /// </summary>
        [Field(Index.UnTokenized)]
        [DocumentId]
        public override long ID
        {
            get { return base.ID; }
            protected set { base.ID = value; }
        }

        public virtual BusinessUnitType BusinessUnitType { get; set; }

        public virtual EmailNotification EmailNotification { get; set; }

        public virtual EmailAccount EmailAccount { get; set; }

        public virtual bool AssignableTeam { get; set; }

        public virtual User CreatedBy { get; set; }

        public virtual User ModifiedBy { get; set; }

        public virtual DateTime CreatedOn { get; set; }

        public virtual DateTime ModifiedOn { get; set; }
        
        private string _name;

        /// <summary>
        /// This value, not Name, becomes the new entity's Name in PopulateTemplatedEntityData.
        /// </summary>
        [Field(Index.Tokenized)]
        public string BusinessUnitName
        {
            get { return _businessUnitName; }
            // Trimming example: "  Sales  " is stored as "Sales", a value made only of spaces
            // becomes an empty string, and null stays null. The other trimmed string properties
            // below behave the same way.
            set { _businessUnitName = value != null ?  value.Trim() : null; }
        }

        private string _businessUnitName;
        /// <summary>
        /// When true, the last constraint in InitializeEntityConstraints reports that a deleted
        /// entity cannot be saved or deleted.
        /// </summary>
        public bool Deleted { get; set; }

        /// <summary>
        /// Name is the value checked by PropertyNameMustBeValid in InitializeEntityConstraints.
        /// </summary>
        [Field(Index.Tokenized)]
		public virtual string Name
		{
			get { return _name; }
			set { _name = value != null ? value.Trim() : null; }
		}

        [Field(Index.Tokenized)]
        public virtual string Division
        {
            get { return _division; }
            set { _division = value != null ? value.Trim() : null; }
        }

        [Field(Index.Tokenized)]
        public virtual string WebSiteUrl
        {
            get { return _webSiteUrl; }
            set { _webSiteUrl = value != null ? value.Trim() : null; }
        }

        [Field(Index.Tokenized)]
        public virtual string MainPhone
        {
            get { return _mainPhone; }
            set { _mainPhone = value != null ? value.Trim() : null; }
        }

        [Field(Index.Tokenized)]
        public virtual string OtherPhone
        {
            get { return _otherPhone; }
            set { _otherPhone = value != null ? value.Trim() : null; }
        }

        [Field(Index.Tokenized)]
        public virtual string Fax
        {
            get { return _fax; }
            set { _fax = value != null ? value.Trim() : null; }
        }

        [Field(Index.Tokenized)]
        public virtual string Email
        {
            get { return _email; }
            set { _email = value != null ? value.Trim() : null; }
        }

        [Field(Index.Tokenized)]
        public virtual string Street
        {
            get { return _street; }
            set { _street = value != null ? value.Trim() : null; }
        }

        [Field(Index.Tokenized)]
        public virtual string City
        {
            get { return _city; }
            set { _city = value != null ? value.Trim() : null; }
        }

        [Field(Index.Tokenized)]
        public virtual string StateProvince
        {
            get { return _stateProvince; }
            set { _stateProvince = value != null ? value.Trim() : null; }
        }

        /// <summary>
        /// Backed by _zipPostalCode and limited to 100 characters, unlike the 255 allowed for the
        /// other address fields.
        /// </summary>
        [Field(Index.Tokenized)]
        public virtual string PostalCode
        {
            get { return _zipPostalCode; }
            set { _zipPostalCode = value != null ? value.Trim() : null; }
        }

        /// <summary>
        /// Not trimmed or length-checked; it is handed to the new entity as the same reference.
        /// </summary>
        public virtual CountryRegion CountryRegion
        {
            get { return _countryRegion; }
            set { _countryRegion = value; }
        }

        [Field(Index.Tokenized)]
        public virtual string Note
        {
            get { return _note; }
            set { _note = value != null ? value.Trim() : null; }
        }

        public virtual Language Language { get; set; }

        public virtual BusinessUnit ParentBusinessUnit
        {
            get { return _parentBusinessUnit; }
            set { _parentBusinessUnit = value; }
        }

        /// <summary>
        /// The protected setter means callers change the contents through AddMember and SetMembers
        /// instead of replacing the set.
        /// </summary>
        public virtual ISet<User> Members
        {
            get { return _members; }
            protected set { _members = value; }
        }

        public virtual ISet<Role> Roles
        {
            get { return _roles; }
            protected set { _roles = value; }
        }

        /// <summary>
        /// Unlike Members and Roles, this setter is public, so assigning it replaces the set that
        /// AddCategory, SetCategories and ClearCategories then work on.
        /// </summary>
        public virtual ISet<Category> Categories
        {
            get { return _categories; }
            set { _categories = value; }
        }

        #endregion
        #region Optional Attributes
        private string _division;
        private string _webSiteUrl;
        private string _mainPhone;
        private string _otherPhone;
        private string _fax;
        private string _email;
        private string _street;
        private string _city;
        private string _stateProvince;
        private string _zipPostalCode;
        private CountryRegion _countryRegion;
        private string _note;
        #endregion

        private BusinessUnit _parentBusinessUnit;
        /// <summary>
        /// The sets start empty rather than null, so the loops in IsAnyChildDeletedOrInacitve and
        /// PopulateTemplatedEntityData can run without a null check unless a setter later assigns
        /// null.
        /// </summary>
        private ISet<User> _members = new HashSet<User>();
        private ISet<Role> _roles = new HashSet<Role>();

        private ISet<Category> _categories = new HashSet<Category>();

        /// <summary>
        /// A new constraint object is built on each read, but its delegate reads ParentBusinessUnit
        /// and BusinessUnitType only when evaluated, so later changes are seen. It passes when
        /// there is no parent or the parent has the same type. For example, an Account template
        /// under an Account parent passes, and under a parent of another type it fails.
        /// </summary>
        private IEntityConstraint ParentBusinessUnitIsSameType
        {
            get { return new EntityConstraint(delegate
                { return (ParentBusinessUnit == null) || (ParentBusinessUnit.BusinessUnitType == BusinessUnitType)
                  ? ConstraintViolation.NotViolated
                  : new ConstraintViolation(BusinessUnitValidationLabels.ParentBusinessUnitMustBeSameType); }); }
        }

        /// <summary>
        /// The Contains check leaves the set unchanged for a duplicate, as ISet.Add would also do.
        /// What counts as a duplicate depends on Category's equality.
        /// </summary>
        public void AddCategory(Category categories)
        {
            if (!_categories.Contains(categories))
            {
                _categories.Add(categories);
            }
        }

        /// <summary>
        /// Clearing first makes the result equal the given items minus duplicates. Each element is
        /// cast to Category, so an element of another type throws InvalidCastException after the
        /// clear, leaving only the items added before it. A null argument also throws after the set
        /// has been cleared.
        /// </summary>
        public void SetCategories(IEnumerable categories)
        {
            ClearCategories();
            foreach (Category category in categories)
            {
                AddCategory(category);
            }
        }

        public void ClearCategories()
        {
            _categories.Clear();
        }

        public void Initialize()
        {
            InitializeEntityConstraints();
        }

        /// <summary>
        /// Adds nothing to the base check; this class's own rules are the entries that
        /// InitializeEntityConstraints places in EntityConstraints.
        /// </summary>
        public override ValidationResult ValidateForCheckin()
        {
            return base.ValidateForCheckin();
        }

        public virtual void AddMember(User item)
        {
            if (!_members.Contains(item))
            {
                _members.Add(item);
            }
        }

        /// <summary>
        /// Adds straight to the set instead of through AddMember, with the same result because the
        /// set drops duplicates. As in SetCategories, a non-User element throws after the set was
        /// cleared.
        /// </summary>
        public virtual void SetMembers(IEnumerable users)
        {
            _members.Clear();

            foreach (User user in users)
            {
                _members.Add(user);
            }
        }

        /// <summary>
        /// Adds a role to the team template.
        /// </summary>
        public void AddRole(Role role)
        {
            if (!_roles.Contains(role))
            {
                _roles.Add(role);
            }
        }

        /// <summary>
        /// Same replace-all pattern as SetCategories, going through AddRole for each item.
        /// </summary>
        public void SetRoles(IEnumerable roles)
        {
            _roles.Clear();

            foreach (Role role in roles)
            {
                this.AddRole(role);
            }
        }

        public void ProcessUniqueElements()
        {

        }

        /// <summary>
        /// Returns true at the first deleted reference, checking the parent first, then categories,
        /// members and roles in that order. A null parent and empty sets count as not deleted. Only
        /// the Deleted flag of each item is read.
        /// </summary>
        public bool IsAnyChildDeletedOrInacitve()
        {
            if (ParentBusinessUnit != null && ParentBusinessUnit.Deleted == true)
            {
                return true;
            }

            foreach(Category category in Categories)
            {
                if(category.Deleted == true)
                {
                    return true;
                }
            }
            
            foreach(User member in Members)
            {
                if(member.Deleted == true)
                {
                    return true;
                }
            }

            foreach(Role role in Roles)
            {
                if (role.Deleted == true)
                {
                    return true;
                }
            }

            return false;
        }

        #region Template Methods

        /// <summary>
        /// Scalar values are assigned directly. Members, roles and categories are added one at a
        /// time through the Data part's own Add methods rather than by handing over the template's
        /// set objects.
        /// </summary>
        protected override void PopulateTemplatedEntityData(BusinessUnit freshEntity)
        {
            // The template link and type go on the entity itself, and Name is taken from
            // BusinessUnitName. All other values go on freshEntity.Data, which is dereferenced
            // here and so must not be null.
            freshEntity.BusinessUnitTemplate = this;
            freshEntity.BusinessUnitType     = BusinessUnitType;

            freshEntity.Data.City            = City;
            freshEntity.Data.CountryRegion   = CountryRegion;
            freshEntity.Data.Division        = Division;
            freshEntity.Data.Email           = Email;
            freshEntity.Data.Fax             = Fax;
            freshEntity.Data.Language        = Language;
            freshEntity.Data.MainPhone       = MainPhone;
            freshEntity.Name                 = BusinessUnitName;
            freshEntity.Data.Note            = Note;
            freshEntity.Data.OtherPhone      = OtherPhone;
            freshEntity.Data.PostalCode      = PostalCode;
            freshEntity.Data.StateProvince   = StateProvince;
            freshEntity.Data.Street          = Street;
            freshEntity.Data.WebSiteUrl      = WebSiteUrl;
            freshEntity.Data.AssignableTeam = AssignableTeam;
            freshEntity.Data.Data = Data;
            freshEntity.Data.CustomData = CustomData;

            foreach (User user in Members)
            {
                freshEntity.Data.AddMember(user);
            }

            foreach (Role role in _roles)
            {
                freshEntity.Data.AddRole(role);
            }

            foreach(Category category in _categories)
            {
                freshEntity.Data.AddCategory(category);
            }

            // The parent is passed as is, including null when the template has none.
            freshEntity.Data.SetParentBusinessUnit(this.ParentBusinessUnit);
        }

        #endregion

        /// <summary>
        /// Constraints are added once, but each reads its property through a delegate, so
        /// validation sees current values. Each length rule pairs a MaxStringLengthSpecification
        /// with a violation message that receives the same limit, for example 255 for City and 100
        /// for PostalCode.
        /// </summary>
        private void InitializeEntityConstraints()
        {
            EntityConstraints.Add(new PropertyNameMustBeValid(delegate { return this.Name; }));

            // BusinessUnitName

            EntityConstraints.Add(new PropertyConstraint<string>(
                    delegate
                    { return this.BusinessUnitName; },
                    new MaxStringLengthSpecification(255),new ConstraintViolation(
                                BusinessUnitValidationLabels.AccountOrTeamNameMustNotExceed, 255)));



            EntityConstraints.Add(new PropertyConstraint<string>(
                    delegate
                    { return this.Division; },
                    new MaxStringLengthSpecification(255), new ConstraintViolation(
                                BusinessUnitValidationLabels.DivisionMustNotExceed, 255)));

            EntityConstraints.Add(new PropertyConstraint<string>(
                    delegate
                    { return this.MainPhone; },
                    new MaxStringLengthSpecification(255), new ConstraintViolation(
                                BusinessUnitValidationLabels.MainPhoneIsNotValid, 255)));

            EntityConstraints.Add(new PropertyConstraint<string>(
                    delegate
                    { return this.WebSiteUrl; },
                    new MaxStringLengthSpecification(255), new ConstraintViolation(
                                BusinessUnitValidationLabels.WebSiteAddressTooLong, 255)));

            EntityConstraints.Add(new PropertyConstraint<string>(
                    delegate
                    { return this.Fax; },
                    new MaxStringLengthSpecification(255), new ConstraintViolation(
                                BusinessUnitValidationLabels.FaxIsNotValid, 255)));

            EntityConstraints.Add(new PropertyConstraint<string>(
                    delegate
                    { return this.OtherPhone; },
                    new MaxStringLengthSpecification(255), new ConstraintViolation(
                                BusinessUnitValidationLabels.OtherPhoneIsNotValid, 255)));
            
            EntityConstraints.Add(new PropertyConstraint<string>(
                    delegate
                    { return this.Street; },
                    new MaxStringLengthSpecification(255), new ConstraintViolation(
                                BusinessUnitValidationLabels.StreetIsNotValid, 255)));
            
            EntityConstraints.Add(new PropertyConstraint<string>(
                    delegate
                    { return this.City; },
                    new MaxStringLengthSpecification(255), new ConstraintViolation(
                                BusinessUnitValidationLabels.CityIsNotValid, 255)));
            
            EntityConstraints.Add(new PropertyConstraint<string>(
                    delegate
                    { return this.StateProvince; },
                    new MaxStringLengthSpecification(255), new ConstraintViolation(
                                BusinessUnitValidationLabels.StateProvinceIsNotValid, 255)));
            
            EntityConstraints.Add(new PropertyConstraint<string>(
                    delegate
                    { return this.PostalCode; },
                    new MaxStringLengthSpecification(100), new ConstraintViolation(
                                BusinessUnitValidationLabels.PostalCodeIsNotValid, 100)));

            EntityConstraints.Add(new PropertyConstraint<string>(
                    delegate
                    { return this.Email; },
                    new MaxStringLengthSpecification(255), new ConstraintViolation(
                                EmailValidationLabels.EmailMustNotExceed, 255)));

            // Rejects a parent business unit whose type differs from this template's type.
            EntityConstraints.Add(ParentBusinessUnitIsSameType);

            // Rejects the template when any referenced parent, category, member or role is marked
            // deleted.
            EntityConstraints.Add(new EntityConstraint(CheckEntityConstraints));

            // Rejects validation of a template that is itself marked deleted.
            EntityConstraints.Add(
               new EntityConstraint(delegate
                                    { return Deleted ?
                                            new ConstraintViolation(
                                                CommonValidationLabels.CannotSaveOrDeleteDeletedEntity)
                                            : ConstraintViolation.NotViolated; }
                                    ));
        }

        /// <summary>
        /// Turns the result of IsAnyChildDeletedOrInacitve into a violation carrying the incident
        /// label for deleted child entities, or into NotViolated.
        /// </summary>
        private ConstraintViolation CheckEntityConstraints()
        {
            if (IsAnyChildDeletedOrInacitve())
            {
                return new ConstraintViolation(
                    IncidentValidationLabels.ChildEntitiesWereDeleted);
            }
            else
            {
                return ConstraintViolation.NotViolated;
            }
        }
    }
}
