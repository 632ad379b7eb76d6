/*
 * Repository for WorkingHour entities, registered as a named component, that adds a lookup by
 * service level.
 */
using System;
using System.Collections;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement
{
    [Serializable, Component(Name = "HelpDesk.WorkingHourRepository")]
    public class WorkingHourRepository : RepositoryBase<WorkingHour>
    {
        public WorkingHourRepository(IDataRepository dataRepository)
            : base(dataRepository)
        { }

        /// <summary>
        /// Runs an HQL query with the service level bound as a named parameter and returns every
        /// matching WorkingHour as a non-generic list.
        /// </summary>
        public IList GetBy(ServiceLevel serviceLevel)
        {
            var query = new HqlQuery("FROM WorkingHour workingHours WHERE workingHours.ServiceLevel = :serviceLevel",
                                     "serviceLevel", serviceLevel);

            return DataRepository.Find(query);
        }
    }
}
