/*
 * Incident is a persisted help-desk ticket whose editable fields live in an IncidentData object,
 * while the entity itself carries audit stamps, a version, flags and a list of history snapshots.
 * Before each save, AboutToBePersisted closes the newest snapshot, appends a fresh copy of the
 * current data and rebuilds the JSON conversation log from all snapshots. After a flush, PostFlush
 * sends an update email. Change checks such as StatusHasChanged compare the current data with the
 * snapshot taken before the latest one. Initialize registers the validation rules, and several of
 * those rules query business-unit membership through a repository resolved from the container.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.HelpDesk.Emails;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.HelpDesk
{
	[Component]
	[Indexed]
	public class Incident : EntityBase, IPersistenceAwareEntity, INamedEntity, IInitializable, IUseDeletionFilter
	{
		/// <summary>
		/// Supplies the audit and snapshot times, both in the constructor and in
		/// AboutToBePersisted.
		/// </summary>
		private readonly IDateTimeProvider _dateTimeProvider;
		private readonly IdentityContext _identityContext;
        private readonly IEntityFactory _entityFactory;
        private long _version;

        /// <summary>
        /// Starts as an empty IncidentData, so Data and Name can be used on a new incident before
        /// any field is set.
        /// </summary>
        private IncidentData _data = new IncidentData();

        /// <summary>
        /// Ordered snapshots whose last element is expected to mirror the current data, so the
        /// previous state sits at Count - 2.
        /// </summary>
        private IList<IncidentHistoryEntry> _historyEntries = new List<IncidentHistoryEntry>();
        
        private bool _hiddenIncident;
	    private int _spam;

        /// <summary>
        /// Stamps creation and modification with the provider's current time and the authenticated
        /// user. CurrentTime is read once for each property.
        /// </summary>
        public Incident(IDateTimeProvider dateTimeProvider, IdentityContext identityContext, IEntityFactory entityFactory)
        {
            _dateTimeProvider = dateTimeProvider;
            _identityContext = identityContext;
            _entityFactory = entityFactory;
            
            CreatedOn = dateTimeProvider.CurrentTime;
            ModifiedOn = dateTimeProvider.CurrentTime;
            CreatedBy = identityContext.AuthenticatedUser;
            ModifiedBy = identityContext.AuthenticatedUser;            
        }

        /// <summary>
        /// The injected date provider, identity context and entity factory stay unset here, so
        /// AboutToBePersisted needs an instance built by the other constructor.
        /// </summary>
        protected Incident()
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }

        /// <summary>
        /// These limits match the ends of the chain that EscalatePriority walks: Planning is the
        /// lowest step and BrokenSLA the highest.
        /// </summary>
        public static Priority EscalationUpperLimit
	    {
            get { return Priority.BrokenSLA; }
        }
	    public static Priority EscalationLowerLimit
	    {
            get { return Priority.Planning; }
	    }

        /// <summary>
        /// Stored untokenized and used as the search document id, so index lookups match the whole
        /// number.
        /// </summary>
        [Field(Index.UnTokenized)]
        [DocumentId]
        public override long ID
        {
            get { return base.ID; }
            protected set { base.ID = value; }
        }

	    public IncidentTemplate IncidentTemplate { get; set; }

        /// <summary>
        /// IndexedEmbedded pulls the fields marked on IncidentData, such as Title and Conversation,
        /// into this incident's search document.
        /// </summary>
        [IndexedEmbedded]
        public virtual IncidentData Data
		{
			get { return _data; }
			set { _data = value; }
		}


        public virtual long Version
        {
            get { return _version; }
            protected set { _version = value; }
        }

        public virtual bool HiddenIncident
        {
            get { return _hiddenIncident; }
            set { _hiddenIncident = value; }
        }

        public virtual int Spam
        {
            get { return _spam; }
            set { _spam = value; }
        }

		public virtual User CreatedBy { get; set; }

        public virtual User ModifiedBy { get; set; }

        public virtual DateTime CreatedOn { get; set; }

        public virtual DateTime ModifiedOn { get; set; }

        public virtual IList<IncidentHistoryEntry> HistoryEntries
        {
            get { return _historyEntries; }
            protected set { _historyEntries = value; }
        }

        /// <summary>
        /// Returns the title, so it is null until a title is set.
        /// </summary>
        public virtual string Name
        {
            get { return Data.Title; }
        }

        /// <summary>
        /// The last entry mirrors the current data, so a previous state exists only with two or
        /// more entries. With a single entry this is false.
        /// </summary>
        public bool ContainsHistoryEntries
        {
            get { return 1 < HistoryEntries.Count; }
        }

        public IncidentHistoryEntry LastHistoryEntry
        {
            get
            {
                //The last entry in the history entries list is always the data of the incident right now.
                //We need to get the last historyh entry 

                if(HistoryEntries.Count == 1)
                {
                    return null;
                }

                // Example: with entries [A, B, C], C mirrors the current data and B is returned.
                return HistoryEntries[HistoryEntries.Count - 2];
            }
        }

        /// <summary>
        /// True only when a previous snapshot exists and its priority differs from the current one.
        /// A new incident with one entry reports no change.
        /// </summary>
        public bool PriorityHasChanged
        {
            get
            {
                if (ContainsHistoryEntries)
                {
                    if (Data.Priority == LastHistoryEntry.Data.Priority)
                    {
                        return false;
                    }

                    return true;
                }

                return false;
            }
        }

		public bool Deleted { get; set; }

        /// <summary>
        /// Same pattern as PriorityHasChanged, applied to Status.
        /// </summary>
        public bool StatusHasChanged
        {
            get
            {
                if (ContainsHistoryEntries)
                {
                    if (Data.Status == LastHistoryEntry.Data.Status)
                    {
                        return false;
                    }

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Compares the current team with the one in the snapshot before the latest, using ==.
        /// </summary>
        public bool TeamHasChanged
        {
            get
            {
                if ( ContainsHistoryEntries )
                {
                    if (Data.Team == LastHistoryEntry.Data.Team)
                    {
                        return false;
                    }

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Compares the current user with the one in the snapshot before the latest, using ==.
        /// </summary>
        public bool UserHasChanged
        {
            get
            {
                if (ContainsHistoryEntries )
                {
                    if (Data.User == LastHistoryEntry.Data.User)
                    {
                        return false;
                    }

                    return true;
                }

                return false;
            }
        }

		/// <summary>
		/// Only registers the entity constraints; no rule is evaluated here.
		/// </summary>
		public virtual void Initialize()
		{
			InitializeEntityConstraints();
		}

        /// <summary>
        /// Checks each referenced entity in a fixed order and returns true at the first one marked
        /// Deleted. Null references are skipped, and every category in the set is checked. The
        /// CheckEntityConstraints rule relies on this.
        /// </summary>
        public bool IsAnyChildDeletedOrInacitve()
        {
            if (Data.Contact != null && Data.Contact.Deleted)
            {
                return true;
            }

            if (Data.Team != null && Data.Team.Deleted)
            {
                return true;
            }

            if (Data.User != null && Data.User.Deleted)
            {
                return true;
            }

            if (Data.Account != null && Data.Account.Deleted)
            {
                return true;
            }

            if (Data.ClosureClassification != null && Data.ClosureClassification.Deleted)
            {
                return true;
            }

            foreach(var category in Data.Categories)
            {
                if (category.Deleted)
                {
                    return true;
                }
            }

            if (Data.Origin != null && Data.Origin.Deleted)
            {
                return true;
            }

            if (Data.Service != null && Data.Service.Deleted)
            {
                return true;
            }

            return false;
        }

	    /// <summary>
	    /// True when the assigned business unit is of type Team and its ID appears in the array. An
	    /// empty array gives false. Example: team ID 7 with teams {3, 7} gives true.
	    /// </summary>
	    public bool IsIncidentAssignedToTeams(long[] teams)
        {
            bool result = false;
            foreach(var team in teams)
            {
                if (Data.Team.BusinessUnitType == BusinessUnitType.Team && Data.Team.ID == team)
                {
                    result = true;
                    break;
                }
            }
            
            return result;
        }

        /// <summary>
        /// Runs before the incident is persisted and appends a snapshot of the current state with
        /// EndedOn set to DateTime.MaxValue, marking it as the open entry.
        /// </summary>
        void IPersistenceAwareEntity.AboutToBePersisted()
        {
            var newHistoryEntry = _entityFactory.CreateEntity<IncidentHistoryEntry>();

            newHistoryEntry.ModifiedOn = _dateTimeProvider.CurrentTime;
            newHistoryEntry.CreatedOn = CreatedOn;
            newHistoryEntry.CreatedBy = CreatedBy;
            newHistoryEntry.ModifiedBy = ModifiedBy;
            newHistoryEntry.Deleted = Deleted;
            newHistoryEntry.Incident = this;
            newHistoryEntry.EndedOn = DateTime.MaxValue;

            // The data is taken before the conversation is rebuilt, which is why Conversation is
            // assigned to the snapshot separately at the end.
            newHistoryEntry.Data.CopyFrom(Data);
            
            //We have to end the last history entry.
            if (_historyEntries.Count > 0)
            {
                // The newest entry by ModifiedOn, not by list position, is closed with the current
                // time and passed to the repository's Add. This runs before the new snapshot is
                // appended, so the new snapshot is never the one closed.
                var lastHistoryEntry = _historyEntries.OrderByDescending(o => o.ModifiedOn).First();
		    	lastHistoryEntry.EndedOn = _dateTimeProvider.CurrentTime;
                
                var repository = IoC.Container.Resolve<IDataRepository>();
                repository.Add(lastHistoryEntry);
            }

            // Appended last, so it becomes the element that mirrors current data, as
            // LastHistoryEntry expects. It is also included in the conversation rebuilt next.
            _historyEntries.Add(newHistoryEntry);

            // The conversation is rebuilt from every snapshot, including the one just added, and
            // stored on Data as JSON.
            var conversationHistory = IncidentConversationHistory.CreateFrom(this);
            if (conversationHistory != null)
            {
                Data.Conversation = Newtonsoft.Json.JsonConvert.SerializeObject(conversationHistory);
            }
            // The snapshot's data was copied before the conversation changed, so the new JSON is
            // copied onto it here.
            newHistoryEntry.Data.Conversation = Data.Conversation;
        }

	    /// <summary>
	    /// Same check as IsIncidentAssignedToTeams, applied to the assigned account with type
	    /// Account.
	    /// </summary>
	    public bool IsIncidentAssignedToAccounts(long[] accounts)
        {
            bool result = false;
            foreach (var account in accounts)
            {
                if (Data.Account.BusinessUnitType == BusinessUnitType.Account && Data.Account.ID == account)
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Moves Priority one step along Planning, Low, Medium, High, Critical, BrokenSLA and
        /// returns the resulting value. Example: Medium becomes High. BrokenSLA, or any value
        /// outside the chain, is left unchanged and returned as is.
        /// </summary>
        public virtual Priority EscalatePriority()
        {
            Priority priority = Data.Priority;
            switch (priority)
            {
                case Priority.Planning:
                    {
                        Data.Priority = Priority.Low;
                        break;
                    }
                case Priority.Low:
                    {
                        Data.Priority = Priority.Medium;
                        break;
                    }
                case Priority.Medium:
                    {
                        Data.Priority = Priority.High;
                        break;
                    }
                case Priority.High:
                    {
                        Data.Priority = Priority.Critical;
                        break;
                    }
                case Priority.Critical:
                    {
                        Data.Priority = Priority.BrokenSLA;
                        break;
                    }
            }

            return Data.Priority;
        }

        /// <summary>
        /// Resolves the notification service and sends the update email. Any exception is logged
        /// with the incident ID and not rethrown, so a mail failure does not reach the caller.
        /// </summary>
        public void PostFlush()
        {
            try
            {
                var notifier = IoC.Container.Resolve<EmailNotificationService>();
                notifier.SendIncidentUpdateNotification(this);
            }
                
            catch (Exception exception)
            {
                Logger.Error(typeof(Incident), exception, "Unable to sent notification email for incident [{0}]", ID);
            }
            
        }

        /// <summary>
        /// Trims the title before running the base validation, so the title rule sees the trimmed
        /// value.
        /// </summary>
        public override ValidationResult ValidateForCheckin()
        {
            Data.Title = Data.Title == null ? null : Data.Title.Trim();
            return base.ValidateForCheckin();
        }

        public void ProcessUniqueElements()
        {
        }

        /// <summary>
        /// Registers the rules in this order: the title must be a valid string of at most 255
        /// characters, then team, account and service, then deleted children, contact-in-account
        /// and user-in-team, and finally the incident itself must not be marked Deleted.
        /// </summary>
        private void InitializeEntityConstraints()
        {
            EntityConstraints.Add(new PropertyMustBeValidString(() => Data.Title, "Title", 255));

			EntityConstraints.Add(new EntityConstraint(TeamIsSet));
            EntityConstraints.Add(new EntityConstraint(AccountIsSet));
            EntityConstraints.Add(new EntityConstraint(ServiceIsSet));
            EntityConstraints.Add(new EntityConstraint(CheckEntityConstraints));
            
            EntityConstraints.Add(new EntityConstraint(ContactIsInAccount));
            EntityConstraints.Add(new EntityConstraint(UserIsInTeam));
            EntityConstraints.Add(new EntityConstraint(() => !Deleted ? ConstraintViolation.NotViolated : new ConstraintViolation(CommonValidationLabels.CannotSaveOrDeleteDeletedEntity)));
       }

        private ConstraintViolation CheckEntityConstraints()
        {
            if (IsAnyChildDeletedOrInacitve())
            {
                return new ConstraintViolation(IncidentValidationLabels.ChildEntitiesWereDeleted);
            }

            return ConstraintViolation.NotViolated;
        }

        private ConstraintViolation ContactIsSet()
        {
            if (Data.Contact == null)
            {
                return new ConstraintViolation(IncidentValidationLabels.ServiceUserMustBeValid);
            }
            else if (Data.Contact.IsUserInTeam())
            {
                return new ConstraintViolation(IncidentValidationLabels.ServiceUserMustBeContact);
            }

            return ConstraintViolation.NotViolated;
        }

        private ConstraintViolation ServiceIsSet()
        {
            if (Data.Service == null)
            {
                return new ConstraintViolation(IncidentValidationLabels.ServiceMustBeValid);
            }

            return ConstraintViolation.NotViolated;
        }

        /// <summary>
        /// A team is required, and its data must mark it as assignable.
        /// </summary>
        private ConstraintViolation TeamIsSet()
        {
            if (Data.Team == null)
            {
                return new ConstraintViolation(IncidentValidationLabels.TeamMustBeAssigned);
            }
            else if (!Data.Team.Data.AssignableTeam)
            {
                return new ConstraintViolation(IncidentValidationLabels.TeamMustBeAssignable);
            }

            return ConstraintViolation.NotViolated;
        }

        private ConstraintViolation AccountIsSet()
        {
            return ConstraintViolation.NotViolated;
        }

        /// <summary>
        /// Runs only when both an account and a contact are set. It loads the business units the
        /// contact belongs to and requires one of type Account with the incident's account ID. If
        /// either reference is null the rule passes, though the repository is still resolved.
        /// </summary>
        private ConstraintViolation ContactIsInAccount()
        {
            var repository = IoC.Container.Resolve<BusinessUnitRepository>();

            if (Data.Account != null && Data.Contact != null)
            {
                bool result = false;

                var accounts = repository.GetAccountByMember(Data.Contact.ID);
                foreach (BusinessUnit account in accounts)
                {
                    if (account.BusinessUnitType == BusinessUnitType.Account && account.ID == Data.Account.ID)
                    {
                        result = true;
                        break;
                    }
                }

                if (!result)
                {
                    return new ConstraintViolation(IncidentValidationLabels.ContactMustBeMemberOfAccount);
                }
            }

            return ConstraintViolation.NotViolated;
        }

        /// <summary>
        /// Same pattern as ContactIsInAccount, applied to the assigned user and team, using
        /// GetByMember and type Team.
        /// </summary>
        private ConstraintViolation UserIsInTeam()
        {
            var repository = IoC.Container.Resolve<BusinessUnitRepository>();

            if (Data.Team != null && Data.User != null)
            {
                bool result = false;

                var businessUnits = repository.GetByMember(Data.User.ID);
                foreach (BusinessUnit businessUnit in businessUnits)
                {
                    if (businessUnit.BusinessUnitType == BusinessUnitType.Team && businessUnit.ID == Data.Team.ID)
                    {
                        result = true;
                        break;
                    }
                }

                if (!result)
                {
                    return new ConstraintViolation(IncidentValidationLabels.UserMustBeMemberOfTeam);
                }
            }

            return ConstraintViolation.NotViolated;
        }
	}
}
