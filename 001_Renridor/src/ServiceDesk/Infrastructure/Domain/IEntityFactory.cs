/*
 * Creates an entity of the type named by the type argument, which must implement IEntity.
 */
using Renridor.ServiceDesk.Infrastructure.DataAccess;

namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    public interface IEntityFactory
    {
        TEntityType CreateEntity<TEntityType>() where TEntityType : IEntity;
    }
}
