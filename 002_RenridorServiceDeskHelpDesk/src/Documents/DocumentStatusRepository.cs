/*
 * Serves the fixed set of document statuses from memory instead of the database: four statuses
 * with IDs 1 to 4, built on first use. Every public accessor calls Initialize first, so the list
 * is filled lazily. When the repository is serialized, it writes only a SerializationHelper
 * placeholder. On deserialization that helper resolves the repository from the IoC container
 * carried in the streaming context. The caller therefore gets the container's instance, with its
 * own status objects, rather than a restored copy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Renridor.ServiceDesk.HelpDesk.Documents;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.HelpDesk.Documents {
	[Serializable]
	[
		Component(Name = "Documents.DocumentStatusRepository")
	]
	public class DocumentStatusRepository : IObjectCollectionRepository<DocumentStatus>, IObjectCollectionRepository {

		private List<DocumentStatus> _documentStatuses = new List<DocumentStatus>();

		private DocumentStatus _draft;
		private DocumentStatus _approved;
		private DocumentStatus _unapproved;
		private DocumentStatus _withdrawn;

		#region IObjectCollectionRepository<DocumentStatus> Members

		#region GetObjectData

		public virtual void GetObjectData(SerializationInfo info, StreamingContext context) {
			// Nothing about the statuses is stored, only the helper type.
			info.SetType(typeof(SerializationHelper));
		}

		#endregion

		public DocumentStatus Draft {
			get {
				Initialize();
				return _draft;
			}
		}

		public DocumentStatus Approved {
			get {
				Initialize();
				return _approved;
			}
		}

		public DocumentStatus Unapproved {
			get {
				Initialize();
				return _unapproved;
			}
		}

		public DocumentStatus Withdrawn {
			get {
				Initialize();
				return _withdrawn;
			}
		}

		public IList GetAll() {
			Initialize();
			// The read-only wrapper stops callers from adding or removing statuses. The order is
			// Approved, Draft, Unapproved, Withdrawn, which is not ID order.
			return _documentStatuses.AsReadOnly();
		}

		public DocumentStatus GetByID(long id) {
			Initialize();
			// Returns null when no status has the ID, for example 5.
			return _documentStatuses.Find(delegate(DocumentStatus status) {
											  return status.ID == id;
											});
		}

		public IList GetManyByID(ICollection idCollection) {
			Initialize();
			// Scans every requested ID for each status. Unknown IDs are skipped, and an ID listed
			// twice still yields the status once.
			return _documentStatuses.FindAll(delegate(DocumentStatus status) {
												 foreach (long id in idCollection) {
													 if (id == status.ID) {
														 return true;
													 }
												 }
												 return false;
											 });
		}

		#endregion

		#region IObjectCollectionRepository Members

		IIdentifiable IObjectCollectionRepository.GetByID(long id) {
			return GetByID(id);
		}

		#endregion

		private void Initialize() {
			// A non-empty list means the statuses were already built.
			if (_documentStatuses.Count > 0) return;
			_draft = new DocumentStatus(1, new LiteralLabel("Draft"));
			_approved = new DocumentStatus(2, new LiteralLabel("Approved"));
			_unapproved = new DocumentStatus(3, new LiteralLabel("Unapproved"));
			_withdrawn = new DocumentStatus(4, new LiteralLabel("Withdrawn"));

			_documentStatuses.Clear();
			_documentStatuses.AddRange(new DocumentStatus[] {_approved, _draft, _unapproved, _withdrawn});
		}

		#region Nested type: SerializationHelper

		[Serializable]
		private class SerializationHelper : IObjectReference {
			#region IObjectReference Members

			public object GetRealObject(StreamingContext context) {
				// The streaming context must carry an IIoCContainer. The object handed back is the
				// container's repository, not a deserialized one.
				IIoCContainer container = context.Context as IIoCContainer;
				return container.Resolve(typeof (DocumentStatusRepository));
			}

			#endregion
		}

		#endregion

		public object FindLatestEntityID() {
			// Always returns null.
			return null;
		}
	}
}
