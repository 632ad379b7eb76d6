/*
 * Answers whether the scheduler should run by reading the SchedulerEnabled option from the options
 * service on every call, without keeping its own copy of the value.
 */
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

using Renridor.ServiceDesk.HelpDesk.Authorization;
using Renridor.ServiceDesk.HelpDesk.Configuration;

namespace Renridor.ServiceDesk.HelpDesk.Scheduler
{
    [Component]
    public class SchedulerExecutionPolicy
    {
        private readonly OptionsService _optionsService;

        private readonly LicenseRepository _licenseRepository;

        /// <summary>
        /// The protected constructor leaves both services unset, so the inherited ShouldExecute
        /// cannot work on such an instance. It first asserts that the process is not running in
        /// production.
        /// </summary>
        protected SchedulerExecutionPolicy()
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }

        public SchedulerExecutionPolicy(OptionsService optionsService, LicenseRepository licenseRepository)
        {
            _optionsService = optionsService;
            _licenseRepository = licenseRepository;
        }

        public virtual bool ShouldExecute()
        {
            return _optionsService.SchedulerEnabled;
        }
    }
}
