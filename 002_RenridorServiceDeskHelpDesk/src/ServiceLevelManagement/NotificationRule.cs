using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement
{
    /// <summary>
    /// Holds information about objects that fire notifications.
    /// </summary>
    [Component]
    public class NotificationRule : EntityBase, INamedEntity
    {
        private string _name;
        /// <summary>
        /// Name of the rule.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        private Notification _notification;
        /// <summary>
        /// Notification that handles delivery.
        /// </summary>
        public Notification Notification
        {
            get { return _notification; }
            set { _notification = value; }
        }


        /// <summary>
        /// New rules are active unless they are switched off.
        /// </summary>
        private bool _active = true;
        /// <summary>
        /// Is notification active.
        /// </summary>
        public bool Active
        {
            get { return _active; }
            set { _active = value; }
        }

    }
}
