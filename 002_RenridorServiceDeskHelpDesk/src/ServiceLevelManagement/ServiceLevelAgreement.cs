/*
 * Defines a service level agreement entity that ties a Service and a ServiceLevel to a set of
 * business units and is indexed for search on ID, Name and Description. The public constructor
 * stamps creation and modification time and user, then Initialize registers the validation
 * constraints in EntityConstraints. Those rules require a valid name, a service and a service
 * level, and an agreement not marked deleted. They also forbid a deleted Service, ServiceLevel or
 * business unit, and any other agreement already holding the same service with one of its business
 * units.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement
{
    [Component]
    [Indexed]
    public class ServiceLevelAgreement : EntityBase, INamedEntity, IUseDeletionFilter
    {
        #region [Constructors]
        /// <summary>
        /// CurrentTime is read twice, so CreatedOn and ModifiedOn can differ if the clock moves
        /// between the two reads.
        /// </summary>
        public ServiceLevelAgreement(IDateTimeProvider dateTimeProvider, IdentityContext identityContext, IEntityFactory entityFactory)
        {
            CreatedOn = dateTimeProvider.CurrentTime;
            ModifiedOn = dateTimeProvider.CurrentTime;
            CreatedBy = identityContext.AuthenticatedUser;
            ModifiedBy = identityContext.AuthenticatedUser;
            // The protected constructor below does not call this, so an instance built through it
            // has none of these constraints until Initialize runs.
            Initialize();

        }

        protected ServiceLevelAgreement()// NHibernate constructor intended for only NHibernate. Do not use.
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
            
        }
        #endregion
        #region [Properties]
        /// <summary>
        /// UnTokenized keeps the ID as one exact index term rather than splitting it.
        /// </summary>
        [Field(Index.UnTokenized)]
        [DocumentId] //Important. This indicates that ID will be used for identification in Lucene

        public override long ID
        {
            get { return base.ID; }
            protected set { base.ID = value; }

        }

        public virtual User CreatedBy { get; set; } //automatically assign
        public virtual User ModifiedBy { get; set; }
        //each time someone edit the entity
        public virtual DateTime CreatedOn { get; set; }
        public virtual DateTime ModifiedOn { get; set; }

        private string _name;

        [Field(Index.Tokenized)]
        public string Name
        {
            get { return _name; }
            // Trims on assignment: "  Gold  " is stored as "Gold", and null stays null.
            set { _name = (value != null) ? value.Trim() : null; }
        }

        private string _description;
        [Field(Index.Tokenized)]
        public string Description
        {
            get { return _description; }
            set { _description = (value != null) ? value.Trim() : null; }
        }
        private bool _default;
        public bool Default
        {
            get { return _default; }
            set { _default = value; }
        }
        private Service _service;
        public Service Service
        {
            get { return _service; }
            set { _service = value; }
        }
        private ServiceLevel _serviceLevel;
        public ServiceLevel ServiceLevel
        {
            get { return _serviceLevel; }
            set { _serviceLevel = value; }
        }
        /// <summary>
        /// Starts as an empty set, so a new agreement can take units and be validated without a
        /// null check.
        /// </summary>
        private ISet<BusinessUnit> _businessUnits = new HashSet<BusinessUnit>();
        public virtual ISet<BusinessUnit> BusinessUnits
        {
            get { return _businessUnits; }
            protected set { _businessUnits = value; }
        }

        public bool Deleted { get; set; }
        #endregion
        #region [Methods]
        public void AddBusinessUnit(BusinessUnit businessUnit)
        {
            if (!(_businessUnits.Contains(businessUnit)))
            {
                _businessUnits.Add(businessUnit);
            }
        }
        /// <summary>
        /// Clears first and then adds each unit, so the set ends up holding exactly the given units
        /// without duplicates. Passing the BusinessUnits set itself leaves it empty, because it is
        /// cleared before it is read.
        /// </summary>
        public void SetBusinessUnits(IEnumerable businessUnit)
        {
            ClearBusinessUnits();
            foreach (BusinessUnit unit in businessUnit)
                AddBusinessUnit(unit);
        }
        public virtual void Initialize()
        {
            InitializeEntityConstraints();
        }
        /// <summary>
        /// Checks Service, then ServiceLevel, then each business unit, and returns true at the
        /// first one with Deleted set. A null Service or ServiceLevel counts as not deleted, and
        /// only the Deleted flag is read.
        /// </summary>
        public bool IsAnyChildDeletedOrInacitve()
        {
            if (Service != null && Service.Deleted)
                return true;
            if (ServiceLevel != null && ServiceLevel.Deleted)
                return true;
            foreach (BusinessUnit unit in BusinessUnits)
                if (unit.Deleted)
                    return true;
            return false;
        }
        
        public override ValidationResult ValidateForCheckin()
        {
            return base.ValidateForCheckin();
        }
        
        public void ProcessUniqueElements() { 
        }

        #endregion
        #region[Private Methods and constrains for entity]
        private void ClearBusinessUnits()
        {
            _businessUnits.Clear();
        }
        private void InitializeEntityConstraints()
        {
            EntityConstraints.Add(new PropertyNameMustBeValid(()=>Name));
            EntityConstraints.Add(new EntityConstraint(BusinessUnitAndServiceCombinationMustBeUnique));
            EntityConstraints.Add(new PropertyNotEmptyConstraint(() => Service,new ConstraintViolation(ServiceLevelAgreementValidationLabels.ServiceMustBeSpecified)));
            EntityConstraints.Add(new PropertyNotEmptyConstraint(() => ServiceLevel, new ConstraintViolation(ServiceLevelAgreementValidationLabels.ServiceLevelMustBeSpecified)));
            EntityConstraints.Add(new EntityConstraint(CheckEntityConstraints));
            // Validation fails for any agreement with Deleted set, whatever the other rules say.
            EntityConstraints.Add(new EntityConstraint(() => (!Deleted) 
                                    ? ConstraintViolation.NotViolated
                                    : new ConstraintViolation(CommonValidationLabels.CannotSaveOrDeleteDeletedEntity)));
           
        }
        private ConstraintViolation CheckEntityConstraints()
        {
            if (IsAnyChildDeletedOrInacitve())
            {
                return new ConstraintViolation(IncidentValidationLabels.ChildEntitiesWereDeleted);
            }
            return ConstraintViolation.NotViolated;
        }

        /// <summary>
        /// Asks the repository for the agreement holding Service with each unit in turn, and
        /// reports the first one found whose ID differs. Example: agreement 7 already covers
        /// Service Email with unit Sales. Saving a different agreement with Email and Sales finds
        /// 7, which differs from its ID, so the violation names agreement 7 and Sales. A match with
        /// the same ID is this agreement itself and passes. With no Service nothing is checked
        /// here; that case is left to the Service constraint.
        /// </summary>
        private ConstraintViolation BusinessUnitAndServiceCombinationMustBeUnique()
        {
            if (Service != null)
            {
                ServiceLevelAgreementRepository repo = IoC.Container.Resolve<ServiceLevelAgreementRepository>();
                foreach (BusinessUnit bUnit in BusinessUnits)
                {
                    ServiceLevelAgreement sla = repo.GetBy(Service, bUnit);
                    if (sla != null && sla.ID != ID)
                    {
                        return new ConstraintViolation(ServiceLevelAgreementValidationLabels.BUAndServiceCombinationMustBeUnique,
                                                       sla.Name, bUnit.Name);
                    }
                }
            }
            return ConstraintViolation.NotViolated;
        }
        #endregion
    }
}
