/*
 * Declares an empty class with only a public parameterless constructor and no state or behaviour.
 */
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.Propagation
{
    public class ServiceLevelEscalation
    {
        public ServiceLevelEscalation() {}
    }
}
