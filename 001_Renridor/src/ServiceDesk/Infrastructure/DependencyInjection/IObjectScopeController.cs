/*
 * Stores and retrieves objects keyed by their registration name together with an ObjectScope.
 */
using Spring.Objects.Factory;

namespace Renridor.ServiceDesk.Infrastructure.DependencyInjection
{
    public interface IObjectScopeController
    {
        object RetreiveScopeControlledObject(string objectName, ObjectScope objectScope);

        void StoreScopeControlledObject(string objectName, ObjectScope objectScope, object objectToStore);
    }
}
