/*
 * Persistent, full-text-indexed service entity with audit fields, a name, a description, a manager
 * and a type. The public constructor stamps creation and modification with the current time and
 * user, then registers constraints. These require a valid name and refuse entities marked Deleted.
 * Name and Description are trimmed on assignment.
 */
using System;
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement
{
    [Indexed]
    [Component]
    public class Service : EntityBase, INamedEntity, IUseDeletionFilter
    {
        private User _serviceManager;
        private string _name;
        private string _description;
        /// <summary>
        /// New services default to BusinessServices unless the type is set.
        /// </summary>
        private ServiceType _serviceType = ServiceType.BusinessServices;

        public Service(IDateTimeProvider dateTimeProvider, IdentityContext identityContext, IEntityFactory entityFactory)
        {
            CreatedOn = dateTimeProvider.CurrentTime;
            ModifiedOn = dateTimeProvider.CurrentTime;
            CreatedBy = identityContext.AuthenticatedUser;
            ModifiedBy = identityContext.AuthenticatedUser;

            // Only this constructor registers constraints. The protected one does not call
            // Initialize.
            Initialize();
        }

        protected Service()
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        } 

        /// <summary>
        /// ID is overridden only to attach the search attributes, storing it untokenized as the
        /// document key.
        /// </summary>
        [DocumentId]
        [Field(Index.UnTokenized)]
        public override long ID
        {
            get
            {
                return base.ID;
            }
            protected set
            {
                base.ID = value;
            }
        }

        public virtual User CreatedBy { get; set; }

        public virtual User ModifiedBy { get; set; }

        public virtual DateTime CreatedOn { get; set; }

        public virtual DateTime ModifiedOn { get; set; }

        [Field(Index.Tokenized)]
        public string Name
        {
            get { return _name; }
            // Surrounding whitespace is removed, for example " Email " becomes "Email", while null
            // stays null.
            set { _name = value != null ? value.Trim() : null; }
        }

        [Field(Index.Tokenized)]
        public string Description
        {
            get { return _description; }
            set { _description = value != null ? value.Trim() : null; }
        }

        public User ServiceManager
        {
            get { return _serviceManager; }
            set { _serviceManager = value; }
        }

        public ServiceType ServiceType
        {
            get { return _serviceType; }
            set { _serviceType = value; }
        }

        /// <summary>
        /// Always false here; being virtual, a subclass can override it.
        /// </summary>
        public virtual bool IsDefaultService
        {
            get { return false; }
        }

        public bool Deleted { get; set; }

        public virtual void Initialize()
        {
            InitializeEntityConstraints();
        }

        public override ValidationResult ValidateForCheckin()
        {
            return base.ValidateForCheckin();
        }

        public void ProcessUniqueElements()
        {}

        private void InitializeEntityConstraints()
        {
            EntityConstraints.Add(new PropertyNameMustBeValid(() => Name));
            // Fails whenever Deleted is true, so a service flagged deleted cannot be saved or
            // deleted again.
            EntityConstraints.Add(new EntityConstraint(() => !Deleted ? ConstraintViolation.NotViolated : 
                new ConstraintViolation(CommonValidationLabels.CannotSaveOrDeleteDeletedEntity)));
        }
    }   
}
