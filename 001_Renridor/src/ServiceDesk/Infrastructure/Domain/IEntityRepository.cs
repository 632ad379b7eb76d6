/*
 * Non-generic and generic repository contracts that add Revert; the generic one adds an overload
 * typed to T.
 */
namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    public interface IEntityRepository : IObjectCollectionRepository
    {
        void Revert(IEntity entity);
    }

    public interface IEntityRepository<T> : IObjectCollectionRepository<T>, IEntityRepository
        where T : IEntity
    {
        void Revert(T entity);
    }
}
