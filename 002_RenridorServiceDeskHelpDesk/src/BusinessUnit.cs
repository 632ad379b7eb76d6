using System;   
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.HelpDesk
{
    /// <summary>
    /// Represents a way to logically group <see cref="User"/>s based on the <see cref="Category"/>
    /// and <see cref="Role"/>s that they are mapped to.
    /// <para>
    /// Also groups more static information together with the single role and category: date
    /// and user that created and last modified it, etc - which can be shown to the user 
    /// so she knows what was the last modification that occured to a business unit.
    /// </para>
    /// </summary>
    [Indexed]
    [Component]
    public class BusinessUnit : EntityBase, INamedEntity, IInitializable, IUseDeletionFilter
    {

        #region Private fields

        /// <summary>
        /// Kept for the unique-name constraint, which is built in Initialize and checks the name
        /// against the other stored business units.
        /// </summary>
        private readonly INamedEntityRepository<BusinessUnit> _businessUnitRepository;
        private BusinessUnitData _data;
        private string _name;

        #endregion
       
        /// <summary>
        /// Initializes a new instance of the <see cref="BusinessUnit"/> class.
        /// </summary>
        /// <param name="identityContext">The identity context.</param>
        /// <param name="dateTimeProvider">The date time provider.</param>
        /// <param name="businessUnitRepository">The business unit repository.</param>
        public BusinessUnit(IdentityContext identityContext, IDateTimeProvider dateTimeProvider, INamedEntityRepository<BusinessUnit> businessUnitRepository)
        {
            _businessUnitRepository = businessUnitRepository;
            // Data is created with a back reference to this unit, so the validation delegates that
            // read Data never see null on a new instance.
            _data = new BusinessUnitData(this);

            //Set the default value for BusinessUnitType
            BusinessUnitType = BusinessUnitType.Account;
            // Created and modified stamps come from the same provider, so a new unit starts with
            // both equal apart from the two separate reads of CurrentTime.
            CreatedOn = dateTimeProvider.CurrentTime;
            ModifiedOn = dateTimeProvider.CurrentTime;

            // The authenticated user at construction is taken as both creator and last modifier; a
            // null user leaves both fields null.
            CreatedBy = identityContext.AuthenticatedUser;
            ModifiedBy = identityContext.AuthenticatedUser;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BusinessUnit"/> class.
        /// </summary>
        protected BusinessUnit()
        {
            // Parameterless constructor for the persistence layer only; it skips all field setup
            // and asserts when called in production.
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }

        #region Public properties

        /// <summary>
        /// Gets or sets the unique identifier.
        /// </summary>
        /// <value>The unique identifier.</value>
        [DocumentId()]
        [Field(NHibernate.Search.Attributes.Index.UnTokenized)]
        public override long ID
        {
            // Overridden only so the search attributes can mark the ID as the untokenized document
            // key.
            get { return base.ID; }
            protected set { base.ID = value; }
        }

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>The data.</value>
        [IndexedEmbedded()]
        public virtual BusinessUnitData Data
        {
            get { return _data; }
            protected set { _data = value; }
        }

        /// <summary>
        /// Gets or sets the type of the business unit.
        /// </summary>
        /// <value>The type of the business unit.</value>
        public virtual BusinessUnitType BusinessUnitType { get; set; }
        /// <summary>
        /// An optional template for the custom field 
        /// values of the business unit.
        /// </summary>
        /// <value>The business unit template.</value>
        public virtual BusinessUnitTemplate BusinessUnitTemplate { get; set; }


        #region Auditable fields

        /// <summary>
        /// Gets or sets the user that created the entity.
        /// </summary>
        /// <value>The created by.</value>
        public virtual User CreatedBy { get; set; }
        /// <summary>
        /// Gets or sets the user that last modified the entity.
        /// </summary>
        /// <value>The modified by.</value>
        public virtual User ModifiedBy { get; set; }
        /// <summary>
        /// Gets or sets the date when the entity was created.
        /// </summary>
        /// <value>The created on.</value>
        public virtual DateTime CreatedOn { get; set; }
        /// <summary>
        /// Gets or sets the date when the entity was last modified.
        /// </summary>
        /// <value>The modified on.</value>
        public virtual DateTime ModifiedOn { get; set; }

        #endregion


        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        [Field(NHibernate.Search.Attributes.Index.Tokenized)]
        public virtual string Name
        {
            get { return _name; }
            // Trims on every assignment, so stored names never carry outer whitespace; null stays
            // null.
            set { _name = value != null ? value.Trim() : null; }
        }

        #endregion

        #region Superclass overrides

        /// <summary>
        /// Gets a value indicating whether this instance is the default business unit.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is default business unit; otherwise, <c>false</c>.
        /// </value>
        public virtual bool IsDefaultBusinessUnit
        {
            // Always false here, so a unit built from this class never counts as the default
            // business unit.
            get { return false; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the entity is deleted or not.
        /// </summary>
        /// <value><c>true</c> if deleted; otherwise, <c>false</c>.</value>
        public bool Deleted { get; set; }

        /// <summary>
        /// Gets the specific business rules for this entity
        /// which must be met before it can be saved to the data store.
        /// </summary>
        private IEntityConstraint BusinessUnitNotParentToItselfConstraint
        {
            get
            {
                // A new constraint object is built on every read of this property, and it runs
                // only when the child collection has been loaded.
                return new EntityConstraint(delegate
                                                {
                                                    // If ChildBusinessUnits are already initialized and there
                                                    // is a ChildBusinessUnit with ID the same as ours, 
                                                    // then we are parent to ourselves => violation
                                                    return (_data.ChildBusinessUnits != null
                                                            && FindBusinessUnitChild(this, this) == this)
                                                               ? new ConstraintViolation(
                                                                     BusinessUnitValidationLabels.CannotBeParentToItself)
                                                               : ConstraintViolation.NotViolated;
                                                });
            }
        }

        /// <summary>
        /// Initializes this instance by creating the appropriate 
        /// indexers that will be used to validate the object.
        /// </summary>
        public void Initialize()
        {
            InitializeEntityConstraints();
        }

        /// <summary>
        /// Validates this instance for checkin.
        /// Also changes the model in certain ways, such
        /// as trimming string properties.
        /// </summary>
        /// <returns></returns>
        public override ValidationResult ValidateForCheckin()
        {
            // A missing name is left for the name constraint to report.
            Name = Name == null ? null : Name.Trim();

            return base.ValidateForCheckin();
        }

        /// <summary>
        /// Processes the unique elements.
        /// </summary>
        public void ProcessUniqueElements() { }

        /// <summary>
        /// Determines whether the parent business unit or any of the child elements 
        /// (<see cref="Data.Roles"/> or <see cref="Data.Categories"/>) are deleted.
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if the parent business unit or any of the child elements 
        /// (<see cref="Data.Roles"/> or <see cref="Data.Categories"/>) are deleted; otherwise, <c>false</c>.
        /// </returns>
        public bool IsAnyChildDeletedOrInacitve()
        {
            // Deleted is checked on the parent and each child, and the first hit returns true;
            // Categories and Roles must not be null.
            if (Data.ParentBusinessUnit != null && Data.ParentBusinessUnit.Deleted)
                return true;

            foreach (Category category in Data.Categories)
                if (category.Deleted)
                    return true;

            foreach (Role role in Data.Roles)
                if (role.Deleted)
                    return true;

            return false;
        }

        #endregion

        #region Singleton entity constraints

        /// <summary>
        /// Initializes the entity constraints.
        /// </summary>
        private void InitializeEntityConstraints()
        {
            // Order decides the order violations are reported: name first, then field lengths,
            // uniqueness, the hierarchy, and lastly the deleted flag.
            EntityConstraints.Add(new PropertyNameMustBeValid(delegate { return Name; }));

            #region Property constraints

            // Each text field is checked with a 255 character limit, except PostalCode at 100; the
            // limit is also passed to the message.
            EntityConstraints.Add(new PropertyConstraint<string>(delegate { return Data.Division; }, new MaxStringLengthSpecification(255),
                                                                         new ConstraintViolation(BusinessUnitValidationLabels.DivisionMustNotExceed, (uint)255)));

            EntityConstraints.Add(new PropertyConstraint<string>(delegate { return Data.MainPhone; }, new MaxStringLengthSpecification(255),
                                                                         new ConstraintViolation(BusinessUnitValidationLabels.MainPhoneIsNotValid, (uint)255)));

            EntityConstraints.Add(new PropertyConstraint<string>(delegate { return Data.WebSiteUrl; }, new MaxStringLengthSpecification(255),
                                                                         new ConstraintViolation(BusinessUnitValidationLabels.WebSiteAddressTooLong, (uint)255)));

            EntityConstraints.Add(new PropertyConstraint<string>(delegate { return Data.Fax; }, new MaxStringLengthSpecification(255),
                                                                         new ConstraintViolation(BusinessUnitValidationLabels.FaxIsNotValid, (uint)255)));

            EntityConstraints.Add(new PropertyConstraint<string>(delegate { return Data.OtherPhone; }, new MaxStringLengthSpecification(255),
                                                                         new ConstraintViolation(BusinessUnitValidationLabels.OtherPhoneIsNotValid, (uint)255)));

            EntityConstraints.Add(new PropertyConstraint<string>(delegate { return Data.Street; }, new MaxStringLengthSpecification(255),
                                                                         new ConstraintViolation(BusinessUnitValidationLabels.StreetIsNotValid, (uint)255)));

            EntityConstraints.Add(new PropertyConstraint<string>(delegate { return Data.City; }, new MaxStringLengthSpecification(255),
                                                                         new ConstraintViolation(BusinessUnitValidationLabels.CityIsNotValid, (uint)255)));

            EntityConstraints.Add(new PropertyConstraint<string>(delegate { return Data.StateProvince; }, new MaxStringLengthSpecification(255),
                                                                         new ConstraintViolation(BusinessUnitValidationLabels.StateProvinceIsNotValid, (uint)255)));

            EntityConstraints.Add(new PropertyConstraint<string>(delegate { return Data.PostalCode; }, new MaxStringLengthSpecification(100),
                                                                         new ConstraintViolation(BusinessUnitValidationLabels.PostalCodeIsNotValid, (uint)100)));
            
            // Email gets two separate checks, format and length, so an address can break both
            // rules and give two violations.
            EntityConstraints.Add(new PropertyConstraint<string>(delegate { return Data.Email; }, new ValidEmailSpecification(true),
                                                                         new ConstraintViolation(BusinessUnitValidationLabels.EmailIsNotValid)));

            EntityConstraints.Add(new PropertyConstraint<string>(delegate { return Data.Email; }, new MaxStringLengthSpecification(255),
                                                                         new ConstraintViolation(EmailValidationLabels.EmailMustNotExceed, (uint)255)));

            #endregion

            // Uniqueness is checked against the repository given to the constructor, which is null
            // when the parameterless constructor was used.
            EntityConstraints.Add(new UniqueNameConstraint<BusinessUnit>(this, _businessUnitRepository));
            EntityConstraints.Add(BusinessUnitNotParentToItselfConstraint);
            // Fails when the parent, any category or any role is marked deleted, by way of
            // IsAnyChildDeletedOrInacitve.
            EntityConstraints.Add(new EntityConstraint(CheckEntityConstraints));

            #region Global constraint - deleted is not saved

            // A unit flagged Deleted fails validation, so it can be neither saved nor deleted
            // again.
            EntityConstraints.Add(new EntityConstraint(delegate
                                                           {
                                                               return !Deleted
                                                                          ? ConstraintViolation.NotViolated
                                                                          : new ConstraintViolation(
                                                                                CommonValidationLabels.
                                                                                    CannotSaveOrDeleteDeletedEntity);
                                                           }));

            #endregion
        }

        #endregion

        #region Check constraints methods.

        /// <summary>
        /// Checks the entity constraints.
        /// </summary>
        /// <returns></returns>
        private ConstraintViolation CheckEntityConstraints()
        {
            // Checking for deleted child elements
            if (IsAnyChildDeletedOrInacitve())
                return new ConstraintViolation(IncidentValidationLabels.ChildEntitiesWereDeleted);

            return ConstraintViolation.NotViolated;
        }

        /// <summary>
        /// Finds a business unit child.
        /// </summary>
        /// <param name="target">The target.</param>
        /// <param name="parent">The parent.</param>
        /// <returns></returns>
        private BusinessUnit FindBusinessUnitChild(BusinessUnit target, BusinessUnit parent)
        {
            // Depth-first search that compares IDs, not references; two unsaved units that share a
            // default ID would match each other.
            foreach (BusinessUnit child in parent.Data.ChildBusinessUnits)
            {
                if (child.ID == target.ID)
                    return child;

                // Recursion has no visited set, so a cycle that does not pass through the target
                // would never end.
                BusinessUnit found = FindBusinessUnitChild(target, child);
                if (found != null)
                    return found;
            }

            return null;
        }

        #endregion
    }
}
