/*
 * An entity that pairs one date with a service level and is registered as HelpDesk.BlockedDate. It
 * only stores these two values and has no validation or behavior.
 */
using System;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

namespace Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement
{
    [Component(Name = "HelpDesk.BlockedDate")]
    public class BlockedDate : EntityBase
    {
        private DateTime _date;
        private ServiceLevel _serviceLevel;

        public DateTime Date
        {
            get { return _date; }
            set { _date = value; }
        }

        public ServiceLevel ServiceLevel
        {
            get { return _serviceLevel; }
            set { _serviceLevel = value; }
        }
    }
}
