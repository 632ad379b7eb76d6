/*
 * Exposes SpamFilterStatistics through the singleton-entity repository base. One constructor
 * passes an injected data repository to that base; the other takes no arguments.
 */
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;


namespace Renridor.ServiceDesk.HelpDesk.SpamFilter
{
    [Component]
    public class SpamFilterStatisticsRepository : SingletonEntityRepositoryBase<SpamFilterStatistics>
    {
        public SpamFilterStatisticsRepository()
            : base() { }

        public SpamFilterStatisticsRepository(IDataRepository dataRepository) :
            base (dataRepository)
        { }
    }
}
