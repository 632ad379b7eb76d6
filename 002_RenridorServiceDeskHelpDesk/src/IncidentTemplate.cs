/*
 * Defines a reusable, search-indexed template for incidents. It records who created and modified
 * it and when, trims its name and title, and refuses to save while deleted or while it references
 * any deleted related entity. When the base template creates an incident,
 * PopulateTemplatedEntityData copies the template's IncidentData into it and links the incident
 * back to this template.
 */
using System;
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.HelpDesk
{
    [Indexed]
    [Component]
    public class IncidentTemplate : EntityTemplateBase<Incident>, INamedEntity
    {
        private string _name;
		private string _customPrintHeader;
		private string _customPrintFooter;
        private IncidentData _incidentData = new IncidentData();
        private Emails.EmailAccount _emailAccount;

        /// <summary>
        /// Both timestamps come from a single clock read per property, and both user fields are set
        /// to the authenticated user from the identity context. Constraints are registered last.
        /// </summary>
        internal IncidentTemplate(IDateTimeProvider dateTimeProvider, IEntityFactory entityFactory, IdentityContext identityContext)
            : base(entityFactory)
        {
            CreatedOn = dateTimeProvider.CurrentTime;
            ModifiedOn = dateTimeProvider.CurrentTime;

            CreatedBy = identityContext.AuthenticatedUser;
            ModifiedBy = identityContext.AuthenticatedUser;

            InitializeEntityConstraints();
        }
        /// <summary>
        /// Any call to this constructor throws, so usable instances come only from the internal
        /// constructor.
        /// </summary>
        protected IncidentTemplate()
        {
            throw new Exception();
        }

        /// <summary>
        /// Overrides ID solely to mark it as the search document id, indexed untokenized.
        /// </summary>
        [DocumentId]
        [Field(Index.UnTokenized)]
        public override long ID
        {
            get { return base.ID; }
            protected set { base.ID = value; }
        }
		
        public virtual User CreatedBy { get; set; }
        public virtual User ModifiedBy { get; set; }
        public virtual DateTime CreatedOn { get; set; }
        public virtual DateTime ModifiedOn { get; set; }
        public bool Deleted { get; set; }        

		[Field(Index.Tokenized)]
		public virtual string Name
		{
			get { return _name; }
			// A null name stays null; anything else is stored trimmed.
			set { _name = value != null ? value.Trim() : null; }
		}

		public virtual string CustomPrintHeader
		{
			get { return _customPrintHeader; }
			set { _customPrintHeader = value; }
		}

		public virtual string CustomPrintFooter
		{
			get { return _customPrintFooter; }
			set { _customPrintFooter = value; }
		}

        [IndexedEmbedded]
        public virtual IncidentData Data
        {
            get { return _incidentData; }
            set { _incidentData = value; }
        }

        /// <summary>
        /// Returns true at the first referenced entity whose Deleted flag is set. Null single
        /// references are skipped, but Data.Categories is enumerated directly, so it must not be
        /// null.
        /// </summary>
        public bool IsAnyChildDeletedOrInacitve()
        {
            if (Data.Contact != null && Data.Contact.Deleted)
                return true;
            if (Data.Team != null && Data.Team.Deleted)
                return true;
            if (Data.User != null && Data.User.Deleted)
                return true;
            if (Data.Account != null && Data.Account.Deleted)
                return true;
            if (Data.ClosureClassification != null && Data.ClosureClassification.Deleted)
                return true;
            foreach (Category category in Data.Categories)
            {
                if (category.Deleted)
                    return true;
            }
            if (Data.Origin != null && Data.Origin.Deleted)
                return true;
            if (Data.Service != null && Data.Service.Deleted)
                return true;
            
            return false;
        }

        /// <summary>
        /// Trims Title and Name before the base check-in validation runs, so length and name
        /// constraints see trimmed values.
        /// </summary>
        public override ValidationResult ValidateForCheckin()
        {
            if(Data.Title != null)
                Data.Title = Data.Title.Trim();
			
			if(Name != null)
                Name = Name.Trim();

            return base.ValidateForCheckin();
        }

        public void ProcessUniqueElements()
        {
        }

        /// <summary>
        /// Overwrites the fresh incident's data from this template's Data and points the incident's
        /// IncidentTemplate at this instance.
        /// </summary>
        protected override void PopulateTemplatedEntityData(Incident freshEntity)
        {
            freshEntity.Data.CopyFrom(Data);
            freshEntity.IncidentTemplate = this;
        }

        /// <summary>
        /// Registers four checks: a valid name, a title of at most 255 characters (a 256-character
        /// title fails), no deleted related entities, and a ban on saving a template that is itself
        /// deleted.
        /// </summary>
        private void InitializeEntityConstraints()
        {
            EntityConstraints.Add(new PropertyNameMustBeValid(delegate { return Name; }));
            EntityConstraints.Add(new PropertyConstraint<string>(delegate { return Data.Title; }, new MaxStringLengthSpecification(255), new ConstraintViolation(IncidentTemplateValidationLabels.TitleMustNotExceed, 255)));
            EntityConstraints.Add(new EntityConstraint(CheckEntityConstraints));
            EntityConstraints.Add(new EntityConstraint(delegate
                                                           {
                                                               if (Deleted)
                                                                   return new ConstraintViolation(CommonValidationLabels.CannotSaveOrDeleteDeletedEntity);
                                                               return ConstraintViolation.NotViolated;
                                                           }));
        }

        private ConstraintViolation CheckEntityConstraints()
        {
            ConstraintViolation constraintViolation = ConstraintViolation.NotViolated;
            if (IsAnyChildDeletedOrInacitve())
                return new ConstraintViolation(IncidentValidationLabels.ChildEntitiesWereDeleted);
            return constraintViolation;
        }

        
    }
}
