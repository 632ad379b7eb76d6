/*
 * Repository for usage statistics, registered in the container as
 * HelpDesk.UsageStatisticRepository.
 */
namespace Renridor.ServiceDesk.HelpDesk.Statistics
{
    using Renridor.ServiceDesk.Infrastructure.DataAccess;
    using Renridor.ServiceDesk.Infrastructure.Domain;
    using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

    [Component(Name = "HelpDesk.UsageStatisticRepository")]
    public class UsageStatisticRepository : RepositoryBase<UsageStatistic>
    {
        public UsageStatisticRepository(IDataRepository dataRepository) : base(dataRepository) {}

        /// <summary>
        /// Takes no date. Returns every usage statistic, newest ModifiedOn first, with no filter or
        /// limit.
        /// </summary>
        public IQueryResult GetByDate()
        {
            var query = CriteriaQuery.For<UsageStatistic>();
            query.AddOrderBy("ModifiedOn", OrderDirection.Desc);

            return DataRepository.Find(query);
        }
    }
}
