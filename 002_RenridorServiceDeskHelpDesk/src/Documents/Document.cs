/*
 * Domain entity for a full-text indexed document, typed by DocumentType (e.g. Article or
 * Namespace), whose content lives in DocumentData. The public constructor fills defaults from the
 * time provider and the authenticated user. Initialize registers the validation rules as entity
 * constraints, and several of them query DocumentRepository through the IoC container. Each time
 * the entity is about to be persisted it appends a history entry that copies its current data, and
 * ContainsHistoryEntries and LastHistoryEntry read that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.Localization;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Renridor.ServiceDesk.Infrastructure.DataAccess;

namespace Renridor.ServiceDesk.HelpDesk.Documents {
	[Indexed]
	[Component]
	public class Document: EntityBase, INamedEntity, IInitializable, IPersistenceAwareEntity, IUseDeletionFilter {
		private readonly IDateTimeProvider _dateTimeProvider;
		private readonly IdentityContext _identityContext;
		private readonly IEntityFactory _entityFactory;
		private DocumentData _data = new DocumentData();
		private IList<DocumentHistoryEntry> _historyEntries = new List<DocumentHistoryEntry>();
		private string _note;

		public DocumentTemplate DocumentTemplate {
			get; set;
		}

		/// <summary>
		/// New documents start as approved articles, with schedule, review and expiry dates all set
		/// to the current time and the current user as creator and modifier.
		/// </summary>
		public Document(IDateTimeProvider dateTimeProvider, IdentityContext identityContext, IEntityFactory entityFactory, DocumentStatusRepository documentStatusRepository) {
			_dateTimeProvider = dateTimeProvider;
			_identityContext = identityContext;
			_entityFactory = entityFactory;
			_data.ScheduledOn = dateTimeProvider.CurrentTime;
			_data.ReviewOn = dateTimeProvider.CurrentTime;
			_data.ExpiresOn = dateTimeProvider.CurrentTime;
			CreatedOn = dateTimeProvider.CurrentTime;
			ModifiedOn = dateTimeProvider.CurrentTime;
			CreatedBy = identityContext.AuthenticatedUser;
			ModifiedBy = identityContext.AuthenticatedUser;
			_data.DocumentType = DocumentType.Article;
			_data.Status = documentStatusRepository.Approved;
		}

		protected Document() {
			ExecutionPolicy.AssertNotRunningInProductionEnvironment();			
		}

		[DocumentId]
		public override long ID {
			get { return base.ID; }
			protected set { base.ID = value; }
		}

		public virtual bool Deleted { get; set; }

		/// <summary>
		/// IndexedEmbedded puts DocumentData's indexed fields into this document's full-text index
		/// entry.
		/// </summary>
		[IndexedEmbedded]
		public virtual DocumentData Data {
			get { return _data; }
			set { _data = value; }
		}

		public virtual User CreatedBy { get; set; }

		public virtual User ModifiedBy { get; set; }

		public virtual DateTime CreatedOn { get; set; }

		public virtual DateTime ModifiedOn { get; set; }

		public virtual IList<DocumentHistoryEntry> HistoryEntries {
			get { return _historyEntries; }
			set { _historyEntries = value; }
		}

		/// <summary>
		/// Name is the title, so the name rules below check Data.Title.
		/// </summary>
		public virtual string Name { get { return Data.Title; } }

		/// <summary>
		/// Needs at least two entries because the newest entry mirrors the current data; only then
		/// does LastHistoryEntry have an earlier version to return.
		/// </summary>
		public bool ContainsHistoryEntries {
			get {
				return (1 < HistoryEntries.Count);
			}
		}

		/// <summary>
		/// Returns the second-to-last entry, the state before the latest save; with fewer than two
		/// entries the index is out of range, so check ContainsHistoryEntries first.
		/// </summary>
		public DocumentHistoryEntry LastHistoryEntry {
			get {
				return HistoryEntries[HistoryEntries.Count - 2]; 
			}
		}

		/// <summary>
		/// Compact age from CreatedOn: under an hour gives minutes (e.g. 42 mins), then hours, then
		/// days with hours up to 30 days (e.g. 2 days, 5 hours), and beyond 30 days the short
		/// creation date.
		/// </summary>
		public virtual string Age {
			get {
				var age = string.Empty;
				var timespan = _dateTimeProvider.CurrentTime - CreatedOn;
				if (timespan.Days == 0 && timespan.Hours == 0) {
					age = timespan.Minutes + " mins";
				}
				else if (timespan.Days == 0 && timespan.Hours == 1) {
					age = timespan.Hours + " hour";
				}
				else if (timespan.Days == 0 && timespan.Hours > 1) {
					age = timespan.Hours + " hours";
				}
				else if (timespan.Days == 1 && timespan.Hours == 0) {
					age = timespan.Days + " day";
				}
				else if (timespan.Days == 1 && timespan.Hours == 1) {
					age = timespan.Days + " day, " + timespan.Hours + " hour";
				}
				else if (timespan.Days == 1 && timespan.Hours >= 1) {
					age = timespan.Days + " day, " + timespan.Hours + " hours";
				}
				else if (timespan.Days <= 30 && timespan.Days > 1 && timespan.Hours == 0) {
					age = timespan.Days + " days";
				}
				else if (timespan.Days <= 30 && timespan.Days > 1 && timespan.Hours == 1) {
					age = timespan.Days + " days, " + timespan.Hours + " hour";
				}
				else if (timespan.Days <= 30 && timespan.Days > 1 && timespan.Hours >= 1) {
					age = timespan.Days + " days, " + timespan.Hours + " hours";
				}
				else if (timespan.Days > 30) {
					age = CreatedOn.ToShortDateString();
				}
				return age;
			}
		}

		/// <summary>
		/// Tokenized so the words of the note are searchable; the setter trims surrounding
		/// whitespace and keeps null as null.
		/// </summary>
		[Field(Index=NHibernate.Search.Attributes.Index.Tokenized)]
		public virtual string Note {
			get { return _note; }
			set { _note = value != null ? value.Trim() : null; }
		}

		public virtual void Initialize() {
			InitializeEntityConstraints();
		}

		private void InitializeEntityConstraints() {
			EntityConstraints.Add(new PropertyMustBeValidString(() => Data.Title, "Title", 255));
			EntityConstraints.Add(new EntityConstraint(RestrictedTitleCharacters));
			EntityConstraints.Add(new EntityConstraint(DocumentMustHaveNamespace));
			EntityConstraints.Add(new EntityConstraint(DocumentNameMustBeUnique));
			// Saving any document whose Deleted flag is set fails this rule.
			EntityConstraints.Add(new EntityConstraint(() => Deleted ? new ConstraintViolation(CommonValidationLabels.CannotSaveOrDeleteDeletedEntity) : ConstraintViolation.NotViolated));
			EntityConstraints.Add(new EntityConstraint(CheckEntityConstraints));
			EntityConstraints.Add(new EntityConstraint(DocumentNameMustHaveUrlEncodableCharsOnly));

		}

		private ConstraintViolation DocumentNameMustHaveUrlEncodableCharsOnly() {
			// A dot or question mark in the name fails, so a title such as Setup v1.2 is rejected.
			if (Name.IndexOf('.') != -1 || Name.IndexOf('?') != -1) {
				return new ConstraintViolation(DocumentValidationLabels.NameConnotContainCharactersThatCannotBeEncoded);
			}

			return ConstraintViolation.NotViolated;
		}

		/// <summary>
		/// Articles must have a unique title within their parent namespace; other types are
		/// compared by name against all namespaces. Excluding its own ID lets an already saved
		/// document be saved again.
		/// </summary>
		private ConstraintViolation DocumentNameMustBeUnique() {
			var repository = IoC.Container.Resolve<DocumentRepository>();
			if (Data.DocumentType == DocumentType.Article) { //check for article name
				var document = repository.FindByNamespaceAndDocumentName(Data.Parent, Data.Title);
				if (document != null && document.ID != ID) {
					return new ConstraintViolation(DocumentValidationLabels.DocumentNameMustBeUnique);
				}
			}
			else {
				var document = repository.GetAllNamespaces().Cast<Document>().FirstOrDefault(d => d.Name == Name && d.ID != ID);
				if (document != null && document.ID != ID) {
					return new ConstraintViolation(DocumentValidationLabels.DocumentNameMustBeUnique);
				}
			}

			return ConstraintViolation.NotViolated;
		}

		/// <summary>
		/// Reports only one restricted character: the first one in Path.GetInvalidFileNameChars
		/// order that appears in the title, not every offending one.
		/// </summary>
		private ConstraintViolation RestrictedTitleCharacters() {
			var invalidFileNameChars = System.IO.Path.GetInvalidFileNameChars();
			var restrictedCharactersFound = false;
			var restrictedChars = string.Empty;
			foreach (var invalidChar in invalidFileNameChars) {
				foreach (var titleChar in Data.Title.ToCharArray()) {
					if (invalidChar == titleChar) {
						restrictedChars = restrictedChars + invalidChar;
						restrictedCharactersFound = true;
						break;
					}
				}
				if (restrictedCharactersFound) {
					break;
				}
			}
			if (restrictedCharactersFound) {
				return new ConstraintViolation(DocumentValidationLabels.RestrictedTitleCharacters, restrictedChars);
			}
			return ConstraintViolation.NotViolated;
		}

		private ConstraintViolation NamespaceWithDocumentsCannotBeDeleted() {
			if (IsDeleted) {
				var repository = 
					IoC.Container.Resolve<DocumentRepository>();
				var childDocuments = repository.FindByParent(ID);
				if (childDocuments != null) {
					if (childDocuments.Count == 0) {
						return ConstraintViolation.NotViolated;
					}
				}
				return new ConstraintViolation(DocumentValidationLabels.NamespaceDocumentCannotBeDeleted);
			}
			return ConstraintViolation.NotViolated;
		}		

		/// <summary>
		/// Only namespaces may have no parent.
		/// </summary>
		private ConstraintViolation DocumentMustHaveNamespace() {
			if(Data.DocumentType != DocumentType.Namespace &&  Data.Parent == null) {
				return new ConstraintViolation(DocumentValidationLabels.DocumentMustHaveNamespace);
			}
			return ConstraintViolation.NotViolated;
		}

		private ConstraintViolation CheckEntityConstraints() {
			if (IsAnyChildDeletedOrInacitve()) {
				return new ConstraintViolation(IncidentValidationLabels.ChildEntitiesWereDeleted);
			}
			return ConstraintViolation.NotViolated;
		}

		/// <summary>
		/// True when any assigned category is flagged Deleted; CheckEntityConstraints turns this
		/// into a violation.
		/// </summary>
		public bool IsAnyChildDeletedOrInacitve() {
			foreach (var category in Data.Categories) {
				if (category.Deleted) {
					return true;
				}
			}
			return false;
		}		

		public void PostFlush() {
		}

		public void ProcessUniqueElements() {
		}

		/// <summary>
		/// Each save appends a snapshot of the current data with the current time and user.
		/// CreatedBy is reset from the first entry so the original author stays the creator.
		/// </summary>
		void IPersistenceAwareEntity.AboutToBePersisted() {
			var documentHistoryEntry = _entityFactory.CreateEntity<DocumentHistoryEntry>();
			documentHistoryEntry.ModifiedOn = _dateTimeProvider.CurrentTime;
			documentHistoryEntry.CreatedOn = CreatedOn;
			documentHistoryEntry.CreatedBy = CreatedBy;
			documentHistoryEntry.ModifiedBy = _identityContext.AuthenticatedUser;
			documentHistoryEntry.Document = this;
			documentHistoryEntry.Data.CopyFrom(Data);
			_historyEntries.Add(documentHistoryEntry);
			CreatedBy = _historyEntries[0].CreatedBy;
			ModifiedBy = _identityContext.AuthenticatedUser;
		}
	}
}
