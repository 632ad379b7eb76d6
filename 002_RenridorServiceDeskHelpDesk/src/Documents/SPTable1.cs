/*
 * Models a help-desk document that is either an article or a namespace, keeping its content in a
 * DocumentData object alongside dates, author fields, a parent link, attachments and a list of
 * history snapshots. The injected constructor stamps its dates from the time provider, records the
 * signed-in user, and defaults to an approved article. Initialize registers the validation rules,
 * some of which resolve DocumentRepository from the container to check for a parent and for
 * duplicate titles. Just before persistence the entity appends a snapshot of its data to its
 * history and refreshes its author fields from the current identity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Iesi.Collections.Generic;
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.Infrastructure.Config;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.Localization;
using Renridor.ServiceDesk.Infrastructure.Mail;
using Renridor.ServiceDesk.Infrastructure.Web;
using Renridor.ServiceDesk.Infrastructure.Extensions;


namespace Renridor.ServiceDesk.HelpDesk.Documents
{
	[Component]
	public class SPTable1 : EntityBase, INamedEntity, IInitializable, IPersistenceAwareEntity, IUseDeletionFilter
	{
		/// <summary>
		/// Kept so that Age and the persistence hook can read the current time later, not just at
		/// construction.
		/// </summary>
		private readonly IDateTimeProvider _dateTimeProvider;
        private readonly IdentityContext _identityContext;
        private readonly IEntityFactory _entityFactory;

        private User _createdBy;
	    private DateTime _createdOn;
	    private DateTime _modifiedOn;
        private DateTime? _scheduledOn;
        private DateTime? _reviewOn;
        private DateTime? _expiresOn;

        // Parent relationship
	    private Document _parent;

	    // Details Properties
	    private DocumentType _documentType;
	    /// <summary>
	    /// Created eagerly so Data.Title and Data.Status can be used straight away, including in
	    /// the constructor.
	    /// </summary>
	    private DocumentData _data = new DocumentData();

        // Attachments
        private ISet<Attachment> _attachments = new HashedSet<Attachment>();

        // History Properties
	    private IList<DocumentHistoryEntry> _historyEntries = new List<DocumentHistoryEntry>();

		public SPTable1(IDateTimeProvider dateTimeProvider, IdentityContext identityContext, IEntityFactory entityFactory, 
            DocumentStatusRepository documentStatusRepository)
		{
			_dateTimeProvider = dateTimeProvider;
		    _identityContext = identityContext;
		    _entityFactory = entityFactory;

		    // Creation, modification, schedule, review and expiry dates all start at the
		    // construction time; each is a separate read of CurrentTime.
		    _createdOn = dateTimeProvider.CurrentTime;
			_modifiedOn = dateTimeProvider.CurrentTime;
			_scheduledOn = dateTimeProvider.CurrentTime;
			_reviewOn = dateTimeProvider.CurrentTime;
			_expiresOn = dateTimeProvider.CurrentTime;
            _createdBy = identityContext.AuthenticatedUser;
            ModifiedBy = identityContext.AuthenticatedUser;
			// A new document starts as an approved article; it must be given a Parent before it
			// passes DocumentMustHaveNamespace.
			_documentType = Documents.DocumentType.Article;
            _data.Status = documentStatusRepository.Approved;
		}

		/// <summary>
		/// This parameterless path only runs the production check, so the injected services stay
		/// null and only the field initializers apply.
		/// </summary>
		protected SPTable1()
		{
			ExecutionPolicy.AssertNotRunningInProductionEnvironment();
		}

        /// <summary>
        /// The NHibernate.Search DocumentId attribute marks this identifier as the key of the
        /// document in the search index.
        /// </summary>
        [DocumentId]
        public override long ID
        {
            get { return base.ID; }
            protected set
            {
                base.ID = value;
            }
        }

        public virtual User ModifiedBy { get; set; }

		public virtual bool Deleted { get; set; }

		public virtual DocumentData Data
		{
			get { return _data; }
			set { _data = value; }
		}
		public virtual User CreatedBy
        {
            get { return _createdBy; }
            set { _createdBy = value; }
        }

        public virtual DocumentType DocumentType
        {
            get { return _documentType; }
            set { _documentType = value; }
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

        public virtual DateTime? ScheduledOn
        {
            get { return _scheduledOn; }
            set { _scheduledOn = value; }
        }

        public virtual DateTime? ReviewOn
        {
            get { return _reviewOn; }
            set { _reviewOn = value; }
        }

        public virtual DateTime? ExpiresOn
        {
            get { return _expiresOn; }
            set { _expiresOn = value; }
        }

		public virtual Document Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }


        public virtual IList<DocumentHistoryEntry> HistoryEntries
        {
            get { return _historyEntries; }
            set { _historyEntries = value; }
        }

        /// <summary>
        /// The entity name is the document title, so renaming means changing Data.Title.
        /// </summary>
        public virtual string Name
        {
            get { return this.Data.Title; }
        }

        public bool ContainsHistoryEntries
        {
            // True only with two or more entries, which is exactly when LastHistoryEntry can be
            // read without an index error.
            get { return (1 < this.HistoryEntries.Count); }
        }

        public DocumentHistoryEntry LastHistoryEntry
        {
            // Returns the entry before the newest, since each persist appends a new snapshot at
            // the end; with three entries this is index 1.
            get { return this.HistoryEntries[this.HistoryEntries.Count - 2]; }
        }
        
		public virtual ISet<Attachment> Attachments
		{ 
			get { return _attachments; }
			protected set { _attachments = value; }
		}

		public virtual string Age
		{
			get
			{
				string age = string.Empty;
                // The age is measured from CreatedOn, not ModifiedOn, using the injected clock.
                TimeSpan ts = _dateTimeProvider.CurrentTime - CreatedOn;
				// Below one hour only minutes are shown, for example 45 minutes gives "45 mins";
				// in the hour branches minutes are dropped, so 2h 50m gives "2 hours".
				if (ts.Days == 0 && ts.Hours == 0)
				{
					age = ts.Minutes + " mins";
				}
				else if (ts.Days == 0 && ts.Hours == 1)
				{
					age = ts.Hours + " hour";
				}
				else if (ts.Days == 0 && ts.Hours > 1)
				{
					age = ts.Hours + " hours";
				}
				else if (ts.Days == 1 && ts.Hours == 0)
				{
					age = ts.Days + " day";
				}
				else if (ts.Days == 1 && ts.Hours == 1)
				{
					age = ts.Days + " day, " + ts.Hours + " hour";
				}
				else if (ts.Days == 1 && ts.Hours >= 1)
				{
					age = ts.Days + " day, " + ts.Hours + " hours";
				}
				else if (ts.Days <= 30 && ts.Days > 1 && ts.Hours == 0)
				{
					age = ts.Days + " days";
				}
				else if (ts.Days <= 30 && ts.Days > 1 && ts.Hours == 1)
				{
					age = ts.Days + " days, " + ts.Hours + " hour";
				}
				else if (ts.Days <= 30 && ts.Days > 1 && ts.Hours >= 1)
				{
					age = ts.Days + " days, " + ts.Hours + " hours";
				}
				else if (ts.Days > 30)
				{
					age = CreatedOn.ToShortDateString();
				}
				return age;
			}
		}

		public void AddAttachment(Attachment attachments)
		{
			// The Contains check leaves the set unchanged for an attachment it already holds, by
			// the set's equality rules.
			if (!_attachments.Contains(attachments))
			{
				_attachments.Add(attachments);
			}
		}

		public void SetAttachments(IEnumerable attachments)
		{
			ClearAttachments();
			// Items come from a non-generic sequence and are cast to Attachment by foreach, so an
			// item of another type throws InvalidCastException after the old attachments have
			// already been cleared.
			foreach (Attachment attachment in attachments)
			{
				AddAttachment(attachment);
			}
		}

		public virtual void Initialize()
        {
            // Constraints are only registered here, so validation depends on Initialize having
            // been called.
            InitializeEntityConstraints();
        }

        public void PostFlush()
        {

            
        }

        public void ProcessUniqueElements()
        {
            
        }

        void IPersistenceAwareEntity.AboutToBePersisted()
        {
            // Every persist adds a fresh snapshot, so the history grows by one on each save,
            // insert or update.
            DocumentHistoryEntry e = _entityFactory.CreateEntity<DocumentHistoryEntry>();
            e.ModifiedOn = _dateTimeProvider.CurrentTime;
            e.CreatedBy = _identityContext.AuthenticatedUser;
            e.CreatedOn = this.CreatedOn;
            // The snapshot copies the current content, so later edits to Data do not alter this
            // entry.
            e.Data.CopyFrom(Data);
            _historyEntries.Add(e);
            // CreatedBy is reset from the oldest snapshot's author, keeping the first saver as the
            // creator whatever was assigned in between.
            CreatedBy = _historyEntries[0].CreatedBy;
            ModifiedBy = _identityContext.AuthenticatedUser;
            
        }

        private void InitializeEntityConstraints()
        {
            // The title is read through a delegate, so the value checked is the one present at
            // validation time, not at registration, with the argument 255.
            EntityConstraints.Add(new PropertyMustBeValidString(delegate { return this.Data.Title; }, "Title", 255));
            EntityConstraints.Add(new EntityConstraint(RestrictedTitleCharacters));
            EntityConstraints.Add(new EntityConstraint(DocumentMustHaveNamespace));
            EntityConstraints.Add(new EntityConstraint(DocumentNameMustBeUnique));
            // A document flagged Deleted fails validation with CannotSaveOrDeleteDeletedEntity.
            EntityConstraints.Add(new EntityConstraint(delegate
                                                           {
															   return !this.Deleted
                                                                          ? ConstraintViolation.NotViolated
                                                                          : new ConstraintViolation(
                                                                                CommonValidationLabels.
                                                                                    CannotSaveOrDeleteDeletedEntity);
                                                           }));
        }

        private ConstraintViolation DocumentNameMustBeUnique()
        {
            DocumentRepository dr = IoC.Container.Resolve<DocumentRepository>();
            // Articles must be unique within their parent namespace; every other type is compared
            // against all namespaces.
            if (DocumentType == HelpDesk.Documents.DocumentType.Article)
            {
                Document d = dr.FindByNamespaceAndDocumentName(Parent, Data.Title);
                // The ID comparison lets a document that is updated without changing its title
                // match itself without a violation.
                if (d != null && d.ID != ID)
                    return new ConstraintViolation(DocumentValidationLabels.DocumentNameMustBeUnique);
            }
            else
            {
                // Another namespace with the same title is a duplicate.
                Document d = dr.GetAllNamespaces().Cast<Document>().FirstOrDefault(n => n.Name == Data.Title && n.ID != ID);
                if (d != null && d.ID != ID)
                    return new ConstraintViolation(DocumentValidationLabels.DocumentNameMustBeUnique);
            }
            return ConstraintViolation.NotViolated;
        }

        private ConstraintViolation RestrictedTitleCharacters()
        {
            bool valuteFound = false;
            string badValues = string.Empty;

            // The scan stops at the first invalid character found, so badValues holds at most one
            // character, chosen in the order GetInvalidFileNameChars returns, not the order of the
            // title.
            foreach (char invalidChar in System.IO.Path.GetInvalidFileNameChars())
            {
                foreach (char titleChar in Data.Title.ToCharArray())
                {
                    if (invalidChar == titleChar)
                    {
                        badValues += invalidChar.ToString();
                        valuteFound = true;
                        break;
                    }
                }

                if (valuteFound)
                    break;
            }

            if (valuteFound)
                return new ConstraintViolation(DocumentValidationLabels.RestrictedTitleCharacters, badValues);

            return ConstraintViolation.NotViolated;
        }

		private ConstraintViolation NamespaceWithDocumentsCannotBeDeleted()
		{
			if (this.IsDeleted)
			{
				DocumentRepository dr = IoC.Container.Resolve<DocumentRepository>();
				IQueryResult qr = dr.FindByParent(ID);
				if (qr != null && qr.Count == 0)
					return ConstraintViolation.NotViolated;
				return new ConstraintViolation(DocumentValidationLabels.NamespaceDocumentCannotBeDeleted);
			}
			return ConstraintViolation.NotViolated;
		}

		private ConstraintViolation DocumentMustHaveNamespace()
        {
			// Only namespaces may have no parent; any other type with a null Parent is rejected.
			if (this.DocumentType != HelpDesk.Documents.DocumentType.Namespace)
			{
				if (this.Parent == null)
				{
					return new ConstraintViolation(DocumentValidationLabels.DocumentMustHaveNamespace);
				}
			}
			return ConstraintViolation.NotViolated;
        }

		private void ClearAttachments()
		{
			// Clears the set in place rather than replacing it, so the same collection instance is
			// kept.
			_attachments.Clear();
		}
	}
}
