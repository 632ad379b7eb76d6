/*
 * Defines a report entity whose title lives in an embedded ReportData and which keeps a list of
 * history snapshots. A new report takes its creation and modification stamps from the injected
 * clock and identity context. Each time it is about to be persisted with HistoryToSave set,
 * AboutToBePersisted appends a history entry holding a copy of the current data and refreshes the
 * modified-by and modified-on values. Initialize registers constraints for a unique title, a title
 * free of file-name-invalid characters, and no saving once deleted. Age renders the time since
 * creation as text.
 */
namespace Renridor.ServiceDesk.HelpDesk.Reports
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Renridor.ServiceDesk.Infrastructure.Core;
    using Renridor.ServiceDesk.Infrastructure.DataAccess;
    using Renridor.ServiceDesk.Infrastructure.Domain;
    using Renridor.ServiceDesk.Infrastructure.Environment;
    using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
    using Renridor.ServiceDesk.Infrastructure.Localization;
    using NHibernate.Search.Attributes;

    [Component]
    [Indexed]
    public class Report : EntityBase, INamedEntity, IInitializable, IPersistenceAwareEntity, IUseDeletionFilter 
    {
        private readonly IDateTimeProvider _dateTimeProvider;
        private readonly IdentityContext _identityContext;
        private readonly IEntityFactory _entityFactory;
        private User _createdBy;
        private DateTime _createdOn;
        private DateTime _modifiedOn;
        /// <summary>
        /// Starts empty. The first entry added in AboutToBePersisted later decides CreatedBy.
        /// </summary>
        private IList<ReportHistoryEntry> _historyEntries = new List<ReportHistoryEntry>();
        private ReportData _data = new ReportData();
        private bool _historyToSave;

        public Report(IDateTimeProvider dateTimeProvider, IdentityContext identityContext, IEntityFactory entityFactory)
        {
            _dateTimeProvider = dateTimeProvider;
            _identityContext = identityContext;
            _entityFactory = entityFactory;

            _createdOn = dateTimeProvider.CurrentTime;
            _modifiedOn = dateTimeProvider.CurrentTime;
            _createdBy = identityContext.AuthenticatedUser;
            ModifiedBy = identityContext.AuthenticatedUser;
            // History recording is on by default, so the first persist of a new report creates its
            // first history entry.
            HistoryToSave = true;
        }

        /// <summary>
        /// For use by NHibernate's Memento pattern only.
        /// </summary>
        protected Report() 
        {
            // Only the public constructor assigns the clock, identity context and entity factory.
            // An instance built here has none of them.
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }

        public virtual User ModifiedBy { get; set; }
        public virtual bool Deleted { get; set; }
        [IndexedEmbedded]
        public virtual ReportData Data
        {
            get { return _data; }
            set { _data = value; }
        }
        /// <summary>
        /// Read-only and derived from Data.Title, so renaming a report means changing its data.
        /// </summary>
        public virtual string Name
        {
            get { return Data.Title; }
        }
        
        public virtual User CreatedBy
        {
            get { return _createdBy; }
            set { _createdBy = value; }
        }

        public virtual DateTime CreatedOn
        {
            get { return _createdOn; }
            protected set { _createdOn = value; }
        }

        public virtual DateTime ModifiedOn
        {
            get { return _modifiedOn; }
            protected set { _modifiedOn = value; }
        }

        public virtual IList<ReportHistoryEntry> HistoryEntries
        {
            get { return _historyEntries; }
            set { _historyEntries = value; }
        }
        /// <summary>
        /// True only with at least two entries. The newest entry holds the data as of the latest
        /// save, so an earlier version exists only from the second save on.
        /// </summary>
        public bool ContainsHistoryEntries
        {
            get { return 1 < HistoryEntries.Count; }
        }
        public ReportHistoryEntry LastHistoryEntry
        {
            // Returns the entry before the newest. Check ContainsHistoryEntries first: with one
            // entry the index is -1, and with none it is -2.
            get { return HistoryEntries[HistoryEntries.Count - 2]; }
        }

        /// <summary>
        /// Uses the Days and Hours components of the elapsed TimeSpan and falls back to the
        /// creation date past 30 days.
        /// </summary>
        public virtual string Age
        {
            get
            {
                string strAge = string.Empty;
                TimeSpan tsAge = _dateTimeProvider.CurrentTime.Subtract(CreatedOn);

                // Examples: 45 minutes gives "45 mins", 1 hour 10 minutes gives "1 hour", 1 day 3
                // hours gives "1 day, 3 hours", 12 days 0 hours gives "12 days", and 31 days gives
                // CreatedOn as a short date. Minutes are shown only while less than an hour has
                // passed.
                if (tsAge.Days == 0 && tsAge.Hours == 0)
                {
                    strAge = tsAge.Minutes + " mins";
                }
                else if (tsAge.Days == 0 && tsAge.Hours == 1)
                {
                    strAge = tsAge.Hours + " hour";
                }
                else if (tsAge.Days == 0 && tsAge.Hours > 1)
                {
                    strAge = tsAge.Hours + " hours";
                }
                else if (tsAge.Days == 1 && tsAge.Hours == 0)
                {
                    strAge = tsAge.Days + " day";
                }
                else if (tsAge.Days == 1 && tsAge.Hours == 1)
                {
                    strAge = tsAge.Days + " day, " + tsAge.Hours + " hour";
                }
                else if (tsAge.Days == 1 && tsAge.Hours >= 1)
                {
                    strAge = tsAge.Days + " day, " + tsAge.Hours + " hours";
                }
                else if (tsAge.Days <= 30 && tsAge.Days > 1 && tsAge.Hours == 0)
                {
                    strAge = tsAge.Days + " days";
                }
                else if (tsAge.Days <= 30 && tsAge.Days > 1 && tsAge.Hours == 1)
                {
                    strAge = tsAge.Days + " days, " + tsAge.Hours + " hour";
                }
                else if (tsAge.Days <= 30 && tsAge.Days > 1 && tsAge.Hours >= 1)
                {
                    strAge = tsAge.Days + " days, " + tsAge.Hours + " hours";
                }
                else if (tsAge.Days > 30)
                {
                    strAge = CreatedOn.ToShortDateString();
                }

                return strAge;
            }
        }

        /// <summary>
        /// Set false to persist without adding a history entry or touching the modified stamps.
        /// </summary>
        public bool HistoryToSave
        {
            get { return _historyToSave; }
            set { _historyToSave = value; }
        }

        public virtual void Initialize()
        {
            InitializeEntityConstraints();
        }

        public void PostFlush()
        {} 

        public void ProcessUniqueElements()
        {}

        /// <summary>
        /// The entry records the current time and user, and Data.CopyFrom moves the report's
        /// current data into the entry's own Data object before the entry is added to the list.
        /// </summary>
        void IPersistenceAwareEntity.AboutToBePersisted()
        {
            if(HistoryToSave)
            {
                var historyEntry = _entityFactory.CreateEntity<ReportHistoryEntry>();
                historyEntry.ModifiedOn = _dateTimeProvider.CurrentTime;
                historyEntry.HistoryEntryCreatedBy = _identityContext.AuthenticatedUser;
                historyEntry.ReportCreatedOn = CreatedOn;

                historyEntry.Report = this;
                historyEntry.Data.CopyFrom(Data);
                _historyEntries.Add(historyEntry);

                // CreatedBy is reassigned on every save to the creator of the first history entry,
                // so the oldest entry decides it. ModifiedOn takes the entry's exact timestamp so
                // the two match.
                CreatedBy = _historyEntries[0].HistoryEntryCreatedBy;
                ModifiedBy = _identityContext.AuthenticatedUser;
                ModifiedOn = historyEntry.ModifiedOn;
            }
        }

        private void InitializeEntityConstraints()
        {
            EntityConstraints.Add(new EntityConstraint(ReportURIMustBeUnique));
            EntityConstraints.Add(new EntityConstraint(RestrictedTitleCharacters));
            EntityConstraints.Add(new EntityConstraint(delegate
            {
                return Deleted
                    ? new ConstraintViolation(CommonValidationLabels.CannotSaveOrDeleteDeletedEntity)
                    : ConstraintViolation.NotViolated;
            }));
        }

        /// <summary>
        /// Looks up a report by title. A match with a different ID is a violation, while a match
        /// with the same ID is the report itself.
        /// </summary>
        private ConstraintViolation ReportURIMustBeUnique()
        {
            ReportRepository repository = IoC.Container.Resolve<ReportRepository>();

            Report r = repository.FindByReportName(Data.Title);

            if (r != null && r.ID != ID)
            {
                return new ConstraintViolation(ReportValidationLabels.ReportNameMustBeUnique);
            }
            else
                return ConstraintViolation.NotViolated;
        }

        /// <summary>
        /// Stops at the first hit and puts that one character into the {0} of the message. The
        /// outer loop walks Path.GetInvalidFileNameChars, so it reports the first character in that
        /// array that occurs in the title, which need not be the title's first bad character. For
        /// example, the title "Q1/Q2" reports "/".
        /// </summary>
        private ConstraintViolation RestrictedTitleCharacters()
        {
            char[] restrictedTitleCharacters = Path.GetInvalidFileNameChars();
            bool isInvalidTitle = false;
            string invalidTitleCharacter = string.Empty;

            foreach (char restrictedChar in restrictedTitleCharacters)
            {
                foreach (char titleChar in Data.Title.ToCharArray())
                {
                    // Check if title contains one of the restricted characters
                    if (restrictedChar == titleChar)
                    {
                        invalidTitleCharacter += restrictedChar;
                        isInvalidTitle = true;
                        break;
                    }
                }

                // Break if one invalid character found
                if (isInvalidTitle)
                    break;
            }

            if (isInvalidTitle)
                return new ConstraintViolation(ReportValidationLabels.RestrictedTitleCharacters, invalidTitleCharacter);
            else
                return ConstraintViolation.NotViolated;
        }
    }
}
