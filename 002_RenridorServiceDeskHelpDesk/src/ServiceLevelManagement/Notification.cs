/*
 * A named notification entity registered as HelpDesk.Notification. It holds a name, description,
 * body text, an active flag and a flag for including the incident, and it only stores these values
 * without validation.
 */
namespace Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement
{
    using Renridor.ServiceDesk.Infrastructure.Domain;
    using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
    using Renridor.ServiceDesk.Infrastructure.Localization;

    [Component(Name = "HelpDesk.Notification")]
    public class Notification : EntityBase, INamedEntity
    {
        /// <summary>
        /// New notifications start active, while IncludesIncident starts false and the strings
        /// start null.
        /// </summary>
        private bool _active = true;
        private string _description;
        private string _body;
        private string _name;
        private bool _includesIncident;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public bool Active
        {
            get { return _active; }
            set { _active = value; }
        }

        public string Body
        {
            get { return _body; }
            set { _body = value; }
        }

        public bool IncludesIncident
        {
            get { return _includesIncident; }
            set { _includesIncident = value; }
        }
    }
}
