/*
 * Finds scheduled tasks for an incident with an HQL query that matches the task's EntityID to the
 * incident's ID.
 */
using System;
using System.Collections;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Core;

namespace Renridor.ServiceDesk.HelpDesk.Scheduler
{
    [Component]
    [Serializable]
    public class ScheduledTaskRepository : RepositoryBase<ScheduledTask>
    {
        private const string _findByIncidentPriorityEscalationTaskQuery = "FROM ScheduledTask task WHERE task.EntityID = :id"; 
        /// <summary>
        /// This parameterless constructor is guarded to fail in the production environment; the
        /// public constructor below supplies the data repository.
        /// </summary>
        protected ScheduledTaskRepository()
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }
        public ScheduledTaskRepository(IDataRepository dataRepository) : base(dataRepository){}
        public IList FindByIncidentPriorityEscalationTask(Incident incident)
        {
            
            // Only EntityID is compared, so any task stored with this ID is returned.
            return DataRepository.Find(new HqlQuery(_findByIncidentPriorityEscalationTaskQuery,"id",incident.ID));
        }
    }
}
