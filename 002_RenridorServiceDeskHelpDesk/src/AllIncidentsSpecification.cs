/*
 * Specification that matches every incident, with no filter and no ordering, and reports itself as
 * not editable.
 */
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

namespace Renridor.ServiceDesk.HelpDesk{
	[Component]
	public class AllIncidentsSpecification : AbstractIncidentSpecification {

		public override IDataQuery SpecificationQuery{
			get
			{
				return CriteriaQuery.For<Incident>();
			}
		}

		public override bool IsEditable {
			get { return false; }
		}
	}
}
