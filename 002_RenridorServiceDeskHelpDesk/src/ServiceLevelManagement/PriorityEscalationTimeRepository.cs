/*
 * Looks up the PriorityEscalationTime rows that belong to one ServiceLevel through an HQL query
 * run on the shared data repository.
 */
using System;
using System.Collections;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
namespace Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement
{
	[Component(Name = "HelpDesk.PriorityEscalationTimeRepository")]
	[Serializable]
	public class PriorityEscalationTimeRepository : RepositoryBase<PriorityEscalationTime>
	{
		#region Constructors

		#region PriorityEscalationTimeRepository()
		/// <summary>
		/// Create new instance of PriorityEscalationTimeRepository
		/// </summary>
		/// <param name="dataRepository"></param>
		public PriorityEscalationTimeRepository(IDataRepository dataRepository)
			: base(dataRepository)
		{
		}
		#endregion

		#endregion

		#region GetBy(ServiceLevel serviceLevel)
		/// <summary>
		/// Find PriorityEscalationTime for the ServiceLevel
		/// </summary>
		/// <param name="serviceLevel"></param>
		/// <returns></returns>
		public IList GetBy(ServiceLevel serviceLevel)
		{
			// The service level is bound as a named parameter instead of being concatenated into
			// the HQL, so it is compared as a mapped entity.
			string hql = "FROM PriorityEscalationTime data WHERE data.ServiceLevel = :serviceLevel";
			// The object array holds the parameter name followed by its value.
			HqlQuery query = new HqlQuery(hql, new object[] { "serviceLevel", serviceLevel });
			return DataRepository.Find(query);
		}
		#endregion
	}
}
