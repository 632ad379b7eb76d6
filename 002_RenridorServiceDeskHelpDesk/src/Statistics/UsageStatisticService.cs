/*
 * Records daily usage figures: the total incident count, the time of the update, and when the
 * latest incident was created. Update keeps one UsageStatistic for each calendar day. It reuses
 * the first record from GetByDate when that record was modified today, and otherwise creates a new
 * one. It then fills in the figures and saves the record inside a single transaction. The incident
 * repository and clock arrive through the constructor, while the data repository, unit of work,
 * factory and statistic repository are resolved from the container on each call.
 */
using System;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Environment;

namespace Renridor.ServiceDesk.HelpDesk.Statistics
{
    [Component(Name = "HelpDesk.UsageStatisticService")]
    public class UsageStatisticService
    {
        private readonly IDateTimeProvider _dateTimeProvider;
        private readonly IncidentRepository _incidentRepository;

        internal UsageStatisticService(IDateTimeProvider dateTimeProvider, IncidentRepository incidentRepository)
        {
            _dateTimeProvider = dateTimeProvider;
            _incidentRepository = incidentRepository;
        }
        /// <summary>
        /// This constructor only asserts that the code is not running in production and leaves both
        /// fields unassigned.
        /// </summary>
        protected UsageStatisticService()
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }

        public void Update()
        {
            var repository = (IDataRepository)IoC.Container.Resolve(typeof(IDataRepository));
            var unitOfWork = (IUnitOfWork) IoC.Container.Resolve(typeof (IUnitOfWork));

            // All reads and the save share one transaction. On any exception, Update logs it,
            // rolls back and rethrows, so the caller still sees the failure.
            using (ITransaction transaction = unitOfWork.BeginTransaction())
            {
                try
                {
                    UsageStatistic statistic;
                    var factory = (IEntityFactory)IoC.Container.Resolve(typeof(IEntityFactory));

                    IQueryResult results = GetByDate();
                    if (results.Count != 0)
                    {
                        // Only the first result is considered, so which record counts as the
                        // latest depends on the ordering inside
                        // UsageStatisticRepository.GetByDate.
                        statistic = results[0] as UsageStatistic;

                        // Both the year and the day of year must match. Day 45 of one year and day
                        // 45 of the next differ in Year, so the later call starts a new record.
                        if (statistic.ModifiedOn.Year != _dateTimeProvider.CurrentTime.Year
                            || statistic.ModifiedOn.DayOfYear != _dateTimeProvider.CurrentTime.DayOfYear)
                        {
                            statistic = factory.CreateEntity<UsageStatistic>();
                        }
                    }
                    else
                    {
                        statistic = factory.CreateEntity<UsageStatistic>();
                    }

                    statistic.IncidentCount = GetIncidentCount();
                    statistic.ModifiedOn = _dateTimeProvider.CurrentTime;
                    statistic.LastIncidentCreatedOn = GetLastIncidentCreatedOn();

                    // Add is called both for a reused record and for a new one.
                    repository.Add(statistic);

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    Logger.Error(this, ex, "Exception while updateing usage statistics");
                    transaction.Rollback();
                    throw;
                }
            }
        }

        public IQueryResult GetByDate()
        {
            UsageStatisticRepository repository = IoC.Container.Resolve<UsageStatisticRepository>();
            return repository.GetByDate();
        }

        public long GetIncidentCount()
        {
            return _incidentRepository.FindTotalIncidentCount().Count;
        }

        public DateTime? GetLastIncidentCreatedOn()
        {
            Incident incident = _incidentRepository.FindLatestIncidents();
            // Returns null when FindLatestIncidents gives no incident.
            return incident != null ? incident.CreatedOn: (DateTime?)null;
        }
    }
}
