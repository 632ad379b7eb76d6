/*
 * Declares a factory that returns the typed repository for any identifiable type.
 */
namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    public interface IRepositoryFactory
    {
        IObjectCollectionRepository<T> RepositoryOf<T>() where T : IIdentifiable;
    }
}
