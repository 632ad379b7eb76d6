/*
 * Defines the template from which new work orders are created: it holds a name, optional print
 * header and footer, and a WorkOrderData prototype, all marked for search indexing. The internal
 * constructor records the authenticated user and current time as both creator and modifier, then
 * registers the template's validation constraints. When a WorkOrder is filled from the template,
 * this template's Data is copied into the work order's Data and the work order is linked back to
 * the template. Validation covers name and text lengths, deleted related entities and the
 * template's own Deleted flag.
 */
using System;
using System.Linq;
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.HelpDesk
{
    [Infrastructure.DependencyInjection.Component]
    [Indexed]
    public class WorkOrderTemplate : EntityTemplateBase<WorkOrder>, INamedEntity, IUseDeletionFilter
    {
		private string _name;
		private string _customPrintHeader;
		private string _customPrintFooter;
		private WorkOrderData _workOrderData = new WorkOrderData();

        internal WorkOrderTemplate(IEntityFactory entityFactory, IdentityContext identityContext, IDateTimeProvider dateTimeProvider)
            : base(entityFactory)
        {
            CreatedBy = identityContext.AuthenticatedUser;
            ModifiedBy = identityContext.AuthenticatedUser;

            CreatedOn = dateTimeProvider.CurrentTime;
            ModifiedOn = dateTimeProvider.CurrentTime;

            // The constraints hold lambdas that read properties when validation runs, so they
            // check the values current at that moment, not those at construction.
            InitializeEntityConstraints();
        }
        /// <summary>
        /// Any call to this constructor throws, so code that runs it cannot get an instance this
        /// way.
        /// </summary>
        protected WorkOrderTemplate()
        {
            throw new Exception();
        }

        [Field(Index.UnTokenized), DocumentId]
        public override long ID { get { return base.ID; } protected set { base.ID = value; } }

        public virtual User CreatedBy { get; set; }
        public virtual User ModifiedBy { get; set; }
        public virtual DateTime CreatedOn { get; set; }
        public virtual DateTime ModifiedOn { get; set; }

        [Field(Index.Tokenized)]
        public virtual string Name
        { get { return _name; } set { _name = (value == null) ? string.Empty : value.Trim(); } }
        public virtual string CustomPrintHeader
        { get { return _customPrintHeader; } set { _customPrintHeader = (value == null) ? null : value.Trim(); } }
        public virtual string CustomPrintFooter
        { get { return _customPrintFooter; } set { _customPrintFooter = (value == null) ? null : value.Trim(); } }

        [IndexedEmbedded]
        public virtual WorkOrderData Data { get { return _workOrderData; } set { _workOrderData = value; } }			

        public bool Deleted { get; set; }
        public void ProcessUniqueElements()
        {
        }

        /// <summary>
        /// Returns true at the first related entity whose Deleted flag is set and skips null
        /// references. Categories is enumerated without a null check, so it must not be null.
        /// </summary>
        public bool IsAnyChildDeletedOrInacitve()
        {
            if(Data.Contact != null && Data.Contact.Deleted) return true;
            if(Data.Team != null && Data.Team.Deleted) return true;
            if(Data.User != null && Data.User.Deleted) return true;
            if (Data.Account != null && Data.Account.Deleted) return true;
            if (Data.AttachedToIncident != null && Data.AttachedToIncident.Deleted) return true;

            foreach(Category category in Data.Categories)
                    if (category.Deleted) return true;

            return false;
        }

        #region Populating entities from template

        /// <summary>
        /// The work order's existing Data is filled through CopyFrom rather than replaced, and the
        /// work order records this template as its source.
        /// </summary>
        protected override void PopulateTemplatedEntityData(WorkOrder freshEntity)
        {
            freshEntity.Data.CopyFrom(Data);
            freshEntity.WorkOrderTemplate = this;
        }
        #endregion

        #region Entire entity constraints

        private void InitializeEntityConstraints()
        {
            EntityConstraints.Add(
                new PropertyMustBeValidString(
                    () => Name,
                    "Name", 255u));

            // Title and Description lengths are checked through Data, so a null Data at validation
            // time would fail here.
            EntityConstraints.Add(
                new PropertyConstraint<string>(
                    () => Data.Title, new MaxStringLengthSpecification(255L),
                    new ConstraintViolation(WorkOrderTemplateValidationLabels.TitleMustNotExceed, 255u)));
            
            EntityConstraints.Add(
                new PropertyConstraint<string>(
                    () => Data.Description, new MaxStringLengthSpecification(32000L),
                    new ConstraintViolation(WorkOrderTemplateValidationLabels.DescriptionNotExceed, 32000u)));

            // Adds the check for deleted related entities. It reuses a message label from the
            // incident labels.
            EntityConstraints.Add(new EntityConstraint(CheckEntityConstraints));

            // A template whose Deleted flag is set fails validation, which blocks saving or
            // deleting it again.
            EntityConstraints.Add(
               new EntityConstraint(
                   () => Deleted ?
                       new ConstraintViolation(Renridor.ServiceDesk.Infrastructure.Localization.CommonValidationLabels.CannotSaveOrDeleteDeletedEntity) :
                       ConstraintViolation.NotViolated));

        }

        private ConstraintViolation CheckEntityConstraints()
        {
            if (IsAnyChildDeletedOrInacitve()) return new ConstraintViolation(IncidentValidationLabels.ChildEntitiesWereDeleted);
            
            return ConstraintViolation.NotViolated;
        }
        #endregion
    }
}
