/*
 * Repository for incident specifications. Besides the base members it offers an Add that takes the
 * concrete IncidentSpecification type and returns the long value produced by the data repository's
 * Add.
 */
namespace Renridor.ServiceDesk.HelpDesk
{
    using System;
    using Renridor.ServiceDesk.Infrastructure.DataAccess;
    using Renridor.ServiceDesk.Infrastructure.Domain;
    using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

    [Serializable]
    [Component]
    public class IncidentSpecificationRepository : RepositoryBase<AbstractIncidentSpecification>
    {
        public IncidentSpecificationRepository(IDataRepository dataRepository)
            : base(dataRepository)
        {}

        public long Add(IncidentSpecification entity)
        {
            return DataRepository.Add(entity);
        }
    }
}
