/*
 * Indexed entity pairing an Incident with an embedded IncidentData, plus creation, modification
 * and end times and the creating and modifying users. The ID is indexed untokenized as the
 * document id, and Data's fields are indexed as part of each entry.
 */
using System;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using NHibernate.Criterion;
using NHibernate.Search.Attributes;


namespace Renridor.ServiceDesk.HelpDesk
{
	[Component]
	[Indexed]
	public class IncidentHistoryEntry : EntityBase
	{
		public bool Deleted { get; set; }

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

		private IncidentData _data = new IncidentData();
		[IndexedEmbedded]
		public virtual IncidentData Data
		{
			get { return _data; }
			set { _data = value; }
		}


		private Incident _incident;
		public virtual Incident Incident
		{
			get { return _incident; }
			set { _incident = value; }
		}


		public virtual User CreatedBy { get; set; }
		public virtual User ModifiedBy { get; set; }
		public virtual DateTime CreatedOn { get; set; }
		public virtual DateTime ModifiedOn { get; set; }
		public virtual DateTime EndedOn { get; set; }

		/// <summary>
		/// Dereferences CreatedBy directly, so CreatedBy must be set before this is read.
		/// </summary>
		public virtual bool IsMadeByAutomaticSystemModification
		{
			get { return CreatedBy.IsSystemUser; }
		}
	}
}
