/*
 * Models a help-desk work order that audits itself, validates itself and is indexed for full-text
 * search with its embedded data. The public constructor stamps creation and modification data from
 * the injected clock and identity, then registers the validation constraints. Each time the entity
 * is about to be persisted, it appends a snapshot of its current data to its history. The
 * change-detection properties compare current data with the snapshot before the newest one. Age
 * turns elapsed time into a short text, and EscalatePriority raises priority one step at a time up
 * to Critical.
 */
using System;
using System.Collections.Generic;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.Localization;
using NHibernate.Search.Attributes;

namespace Renridor.ServiceDesk.HelpDesk
{
    [Component]
    [Indexed]
    public class WorkOrder : EntityBase, IPersistenceAwareEntity, INamedEntity, IInitializable, IUseDeletionFilter
    {
        #region Constructors
        
        /// <summary>
        /// The three services are kept beyond construction: Age reads the clock, and
        /// AboutToBePersisted uses all three to build history entries.
        /// </summary>
        private readonly IDateTimeProvider _dateTimeProvider;
        private readonly IdentityContext _identityContext;
        private readonly IEntityFactory _entityFactory;


        public WorkOrder(IDateTimeProvider dateTimeProvider, IdentityContext identityContext, IEntityFactory entityFactory)
        {
            _dateTimeProvider = dateTimeProvider;
            _identityContext = identityContext;
            _entityFactory = entityFactory;
            // CreatedOn and ModifiedOn come from two separate reads of the clock, so they can
            // differ slightly.
            CreatedOn = dateTimeProvider.CurrentTime;
            ModifiedOn = dateTimeProvider.CurrentTime;
            CreatedBy = identityContext.AuthenticatedUser;
            ModifiedBy = identityContext.AuthenticatedUser;

            // Registers the constraints; until this runs, the work order carries no validation
            // rules.
            Initialize();
        }

        /// <summary>
        /// Leaves the services null and registers no constraints. An instance made this way can't
        /// compute Age or record history, and outside production it only runs the environment
        /// check.
        /// </summary>
        protected WorkOrder()
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        } 
        #endregion

        #region WorkOrder needed Fields
        /// <summary>
        /// Starts as an empty data object, so Data and Name never see a null before something
        /// replaces Data.
        /// </summary>
        private WorkOrderData _data = new WorkOrderData();
        private WorkOrderTemplate _workOrderTemplate;
        /// <summary>
        /// Filled only by AboutToBePersisted, one snapshot per persistence.
        /// </summary>
        private IList<WorkOrderHistoryEntry> _historyEntries = new List<WorkOrderHistoryEntry>();
        private bool _deleted;
        #endregion

        #region WorkOrder Required Constraint Priority Fields
        /// <summary>
        /// These two limits match the ends of the range EscalatePriority walks, Planning up to
        /// Critical.
        /// </summary>
        public static Priority EscalationUpperLimit 
        {
            get { return Priority.Critical; }
        }
        public static Priority EscalationLowerLimit 
        {
            get { return Priority.Planning; }
        }
        #endregion

        #region WorkOrder Needed Properties
        [DocumentId]
        public override long ID
        {
            get { return base.ID; }
            protected set { base.ID = value; }
        }

        /// <summary>
        /// Data's fields are indexed as part of this work order's search document.
        /// </summary>
        [IndexedEmbedded]
        public virtual WorkOrderData Data
        {
            get { return _data; }
            set { _data = value; }
        }

        public virtual User CreatedBy { get; set; }

        public virtual User ModifiedBy { get; set; }

        public virtual DateTime CreatedOn { get; set; }

        public virtual DateTime ModifiedOn { get; set; }

        public virtual WorkOrderTemplate WorkOrderTemplate
        {
            get { return _workOrderTemplate; }
            internal set { _workOrderTemplate = value; }
        }

        public virtual IList<WorkOrderHistoryEntry> HistoryEntries
        {
            get { return _historyEntries; }
            protected set { _historyEntries = value; }
        }

        /// <summary>
        /// The work order's display name is its data title, so renaming means changing Data.Title.
        /// </summary>
        public virtual string Name
        {
            get { return Data.Title; }
        }

        public virtual string Age
        {
            get 
            {
                string age = string.Empty;
                // Elapsed time since creation by the injected clock. Whole days and the hour
                // within the day choose the wording, and minutes are shown only under one hour.
                TimeSpan span = _dateTimeProvider.CurrentTime - CreatedOn;
                // Under one hour the result is minutes, for example "12 mins". This first if
                // stands alone, and none of the branches below match when Days and Hours are both
                // zero.
                if (span.Days == 0 && span.Hours == 0)
                {
                    age = span.Minutes + " mins";

                }
                if (span.Days == 0 && span.Hours == 1)
                {
                    age = span.Hours + " hour";
                }
                else if (span.Days == 0 && span.Hours > 1)
                { 
                    age = span.Hours + " hours";
                }
                else if (span.Days == 1 && span.Hours == 0)
                {
                    age = span.Days + " day";
                }
                else if (span.Days == 1 && span.Hours == 1)
                {
                    age = span.Days + " day, " + span.Hours + " hour";
                }
                else if (span.Days == 1 && span.Hours >= 1)
                {
                    age = span.Days + " day, " + span.Hours + " hours";
                }
                else if (span.Days <= 30 && span.Days > 1 && span.Hours == 0)
                {
                    age = span.Days + " days";
                }
                else if (span.Days <= 30 && span.Days > 1 && span.Hours == 1)
                {
                    age = span.Days + " days, " + span.Hours + " hour";
                }
                else if (span.Days <= 30 && span.Days > 1 && span.Hours >= 1)
                {
                    age = span.Days + " days, " + span.Hours + " hours";
                }
                else if (span.Days > 30)
                {
                    age = CreatedOn.ToShortDateString();
                }
                return age;
            }
        }

        #endregion

        #region WorkOrder Needed Intelligent Properties
        public bool PriorityHasChanged
        {
            get {
                // False until there are at least two snapshots. Otherwise the current priority is
                // compared with the one in the snapshot before the newest.
                if (ContainsHistoryEntries)
                {
                    if (Data.Priority == LastHistoryEntry.Data.Priority)
                        return false;
                    else return true;
                }
                else return false;
            }
        }
        public bool StatusHasChanged
        {
            get
            {
                if (ContainsHistoryEntries)
                {
                    if (Data.Status == LastHistoryEntry.Data.Status)
                        return false;
                    else return true;
                }
                else return false;
            }
        }
        public bool TeamHasChanged
        {
            get
            {
                if (ContainsHistoryEntries)
                {
                    if (Data.Team == LastHistoryEntry.Data.Team)
                        return false;
                    else return true;
                }
                else return false;
            }
        }
        public bool AssigneeHasChanged
        {
            get
            {
                if (ContainsHistoryEntries)
                {
                    if (Data.User == LastHistoryEntry.Data.User)
                        return false;
                    else return true;
                }
                else return false;
            }
        }

        /// <summary>
        /// The newest entry is the snapshot of the current data added on the last persist. Reading
        /// the one before it gives the state from the previous save: after two saves, the count is
        /// 2 and index 0 is returned.
        /// </summary>
        public WorkOrderHistoryEntry LastHistoryEntry
        {
            get {
                return HistoryEntries[HistoryEntries.Count - 2]; 
            }
        }
        public bool ContainsHistoryEntries
        {
            // Needing more than one entry keeps the index in LastHistoryEntry at zero or above.
            get { return HistoryEntries.Count > 1; }
        }

        #endregion

        #region WorkOrder Needed Methods
        public bool Deleted
        {
            get { return _deleted; }
            set { _deleted = value; }
        }
        /// <summary>
        /// Calls made through IInitializable arrive here and do nothing. Constraints are registered
        /// only by the public Initialize.
        /// </summary>
        void IInitializable.Initialize()
        {
        }

        /// <summary>
        /// Returns true when the template, contact, team, user, account, attached incident or any
        /// category is marked deleted. Each reference is checked for null first, and
        /// Data.Categories itself is enumerated without a check.
        /// </summary>
        public bool IsAnyChildDeletedOrInacitve()
        {
            if (this.WorkOrderTemplate != null && this.WorkOrderTemplate.Deleted) return true;
            if (Data.Contact != null && Data.Contact.Deleted) return true;
            if (Data.Team != null && Data.Team.Deleted) return true;
            if (Data.User != null && Data.User.Deleted) return true;
            if (Data.Account != null && Data.Account.Deleted) return true;
            if (Data.AttachedToIncident != null && Data.AttachedToIncident.Deleted) return true;

            foreach (Category category in Data.Categories)
            {
                if (category.Deleted) return true;
            }
            return false;
        }
        /// <summary>
        /// Reads Data.Team.ID directly, so Team must be set before calling.
        /// </summary>
        public bool IsInTeam(long teamId)
        {
            return (Data.Team.ID == teamId);
        }
    
        public bool IsInAccount(long teamId)
        {
            return true;
        }
        public void PostFlush()
        {
        }
        #endregion

        #region Id Generation

        public virtual void Initialize()
        {
            InitializeEntityConstraints();
        }

        public void ProcessUniqueElements()
        {
        }

        #region IPersistenceAwareEntity Members
        /// <summary>
        /// Appends a snapshot of the work order just before it is persisted. The entry keeps the
        /// work order's own creation stamp, is stamped now as modified by the signed-in user, and
        /// links back to this work order.
        /// </summary>
        void IPersistenceAwareEntity.AboutToBePersisted()
        {
            WorkOrderHistoryEntry historyEntry = _entityFactory.CreateEntity<WorkOrderHistoryEntry>();
            historyEntry.ModifiedOn = _dateTimeProvider.CurrentTime;
            historyEntry.CreatedOn = CreatedOn;
            historyEntry.CreatedBy = CreatedBy;
            historyEntry.ModifiedBy = _identityContext.AuthenticatedUser;
            historyEntry.WorkOrder = this;

            // Copies the data into the entry's own Data object, so the entry's values can be
            // compared later with the live Data.
            historyEntry.Data.CopyFrom(Data);

            _historyEntries.Add(historyEntry);
        }
        #endregion
        #endregion

        #region WorkOrder Escalation
        /// <summary>
        /// Moves a priority between Planning and High one step up, for example Medium to High.
        /// Critical, and any value outside that range by integer value, is returned unchanged. This
        /// relies on the enum's integer order running from Planning up to High.
        /// </summary>
        public virtual Priority EscalatePriority()
        {
            Priority currentPriority = Data.Priority;
            if ((int)currentPriority <= (int)Priority.High && (int)currentPriority >= (int)Priority.Planning)
            {
                switch (currentPriority)
                {
                    case Priority.Planning:
                        Data.Priority = Priority.Low;
                        break;
                    case Priority.Low:
                        Data.Priority = Priority.Medium;
                        break;
                    case Priority.Medium:
                        Data.Priority = Priority.High;
                        break;
                    case Priority.High:
                        Data.Priority = Priority.Critical;
                        break;
                    default:
                        break;
                }
            }

            return Data.Priority;
        }
        
        #endregion

        #region Invariant Conditions

        private void InitializeEntityConstraints()
        {
            // Title must pass the string check under the name "Title", with 255 as the limit.
            EntityConstraints.Add(new PropertyMustBeValidString(() => Data.Title, "Title", 255));

            EntityConstraints.Add(new EntityConstraint(IncidentMatchChecker));

            // A work order is invalid without a team.
            EntityConstraints.Add(new EntityConstraint(delegate
                                                       {
                                                           return (Data.Team != null
                                                                       ? ConstraintViolation.NotViolated
                                                                       : new ConstraintViolation(
                                                                             WorkOrderValidationLabels.TeamMustBeAssigned));
                                                       }));

            EntityConstraints.Add(new EntityConstraint(CheckEntityConstraints));

            // Once Deleted is set, this constraint fails, so a deleted work order can't pass
            // validation again.
            EntityConstraints.Add(new EntityConstraint(delegate
                                                       {
                                                           return
                                                               (!Deleted
                                                                    ? ConstraintViolation.NotViolated
                                                                    : new ConstraintViolation(
                                                                          CommonValidationLabels.
                                                                              CannotSaveOrDeleteDeletedEntity));
                                                       }));
            // When both user and team are set, the user must belong to that team. If either is
            // missing, this check passes.
            EntityConstraints.Add(new EntityConstraint(delegate
                                                       {
                                                           if (Data.User != null && Data.Team != null)
                                                           {
                                                               if (!Data.User.IsUserInTeams(new[] { Data.Team.ID }))
                                                               {
                                                                   return
                                                                       new ConstraintViolation(
                                                                          WorkOrderValidationLabels.
                                                                             UserMustBeInTeam);
                                                               }
                                                           }
                                                           return ConstraintViolation.NotViolated;
                                                       })
            );
        }
        
        private ConstraintViolation IncidentMatchChecker()
        {
            // Only an attached incident that is saved (non-zero ID) and not deleted is compared.
            if (Data.AttachedToIncident != null && Data.AttachedToIncident.ID != 0 && !Data.AttachedToIncident.Deleted)
            {
                // Contact or account IDs must agree when both sides have one. A null on either
                // side skips that pair: contact 5 against an incident contact 7 fails, while a
                // work order without a contact passes.
                if ((Data.Contact != null && Data.AttachedToIncident.Data.Contact != null &&
                     Data.Contact.ID != Data.AttachedToIncident.Data.Contact.ID) ||
                    (Data.Account != null && Data.AttachedToIncident.Data.Account != null &&
                     Data.Account.ID != Data.AttachedToIncident.Data.Account.ID))
                {
                    return
                        new ConstraintViolation(
                              WorkOrderValidationLabels.IncidentDataDoesntMatch);
                }
            }
            return ConstraintViolation.NotViolated;
        }

        private ConstraintViolation CheckEntityConstraints()
        {
            if (IsAnyChildDeletedOrInacitve())
            {
                return
                    new ConstraintViolation(
                        WorkOrderValidationLabels.ChildEntitiesWereDeleted);
            }
            return ConstraintViolation.NotViolated;           
        }

        #endregion
    }
}
