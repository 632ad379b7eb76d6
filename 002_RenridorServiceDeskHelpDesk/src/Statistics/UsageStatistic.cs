/*
 * Holds usage figures: an incident count, the last login, the time the last incident was created,
 * and the creation and modification timestamps. The internal constructor sets both timestamps from
 * the injected clock. No code here updates ModifiedOn or the counters on its own, so callers must
 * set them through the properties.
 */
using System;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Core;

namespace Renridor.ServiceDesk.HelpDesk.Statistics
{
    [Component(Name = "HelpDesk.UsageStatistic")]
    public class UsageStatistic : EntityBase
    {
        private long _incidentCount;
        private DateTime _modifiedOn;
        private DateTime _createdOn;

        /// <summary>
        /// Both nullable times stay null until they are set, which tells "never happened" apart
        /// from a real time.
        /// </summary>
        private DateTime? _lastIncidentCreatedOn;
        private DateTime? _lastLogin;

        /// <summary>
        /// This constructor only runs the production-environment check, and it leaves both
        /// timestamps at DateTime.MinValue.
        /// </summary>
        protected UsageStatistic()
        {

            ExecutionPolicy.AssertNotRunningInProductionEnvironment();

        }

        internal UsageStatistic(IDateTimeProvider dateTimeProvider)
        {
            // CurrentTime is read twice, so the two timestamps match only if the provider returns
            // the same value both times.
            _createdOn = dateTimeProvider.CurrentTime;
            _modifiedOn = dateTimeProvider.CurrentTime;
        }

        public virtual long IncidentCount
        {
            get { return _incidentCount; }
            set { _incidentCount = value; }
        }

        public virtual DateTime? LastLogin
        {
            get { return _lastLogin; }
            set { _lastLogin = value; }
        }

        public virtual DateTime? LastIncidentCreatedOn
        {
            get { return _lastIncidentCreatedOn; }
            set { _lastIncidentCreatedOn = value; }
        }

        public virtual DateTime ModifiedOn
        {
            get { return _modifiedOn; }
            set { _modifiedOn = value; }
        }

        public virtual DateTime CreatedOn
        {
            get { return _createdOn; }
            set { _createdOn = value; }
        }
    }
}
