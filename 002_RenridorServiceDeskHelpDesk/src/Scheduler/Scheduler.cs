/*
 * Exposes scheduled-task execution as a container component that forwards every call to
 * SchedulerService.
 */
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Localization;
using Renridor.ServiceDesk.Infrastructure.Web;

namespace Renridor.ServiceDesk.HelpDesk.Scheduler
{
    [Component]
    public class Scheduler
    {
        private readonly SchedulerService _schedulerService;

        public Scheduler(SchedulerService schedulerService)
        {
            _schedulerService = schedulerService;
        }

        public virtual void ExecuteScheduledTasks(bool forced, bool runIndexingAllData, bool emailAutomatization, bool priorityEscalation, bool activeDirectorySyncronization)
        {
            // Passes all five flags through unchanged.
            _schedulerService.Execute(forced, runIndexingAllData, emailAutomatization, priorityEscalation, activeDirectorySyncronization);
        }

        public virtual void ExecuteScheduledTasks()
        {
            // Supplies only forced = false; the other flags take whatever defaults
            // SchedulerService.Execute declares.
            _schedulerService.Execute(false);
        }
    }
}
