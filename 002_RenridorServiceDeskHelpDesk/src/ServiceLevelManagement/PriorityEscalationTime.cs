using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement
{
    /// <summary>
    /// Holds information about time before priority has to be escalated.
    /// </summary>
    [Component]
    public class PriorityEscalationTime : EntityBase
    {
        private UserToNotify? _userToNotify = null;

        private Priority _priority;
        /// <summary>
        /// Priority to escalate to.
        /// </summary>
        public Priority Priority
        {
            get { return _priority; }
            set { _priority = value; }
        }

        private ServiceLevel _serviceLevel;
        /// <summary>
        /// Service level that defines this PriorityEscalationTime.
        /// </summary>
        public ServiceLevel ServiceLevel
        {
            get { return _serviceLevel; }
            set { _serviceLevel = value; }
        }
    

        /// <summary>
        /// Hours and Minutes both default to 0 and are not range-checked. As shorts they are
        /// limited to 32767, and Minutes may exceed 59.
        /// </summary>
        private short _hours = 0;
        /// <summary>
        /// Hours before escalation.
        /// </summary>
        public short Hours
        {
            get { return _hours; }
            set { _hours = value; }
        }

        private short _minutes = 0;
        /// <summary>
        /// Minutes before escalation.
        /// </summary>
        public short Minutes
        {
            get { return _minutes; }
            set { _minutes = value; }
        }
    }
}
