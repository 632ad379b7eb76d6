/*
 * Base for incident specifications. It holds a settable display name and leaves each subclass to
 * build the data query that selects its incidents through SpecificationQuery.
 */
using NHibernate.Criterion;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk {
	public abstract class AbstractIncidentSpecification : EntityBase, IEntitySpecification {

		private string _name;
		#region IEntitySpecification Members

		public abstract IDataQuery SpecificationQuery { get; }

		public string Name {
			get { return _name; }
			set { _name = value; }
		}

		#endregion
	}
}
