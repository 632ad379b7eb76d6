/*
 * An entity repository that also deletes a given IEntity.
 */
namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    public interface IDeleteableEntityRepository : IEntityRepository
    {
        void Delete(IEntity objectToDelete);
    }
}
