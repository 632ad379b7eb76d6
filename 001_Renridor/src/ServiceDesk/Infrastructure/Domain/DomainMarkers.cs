namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    /// <summary>
    /// An entity with a name, looked up through INamedEntityRepository.
    /// </summary>
    public interface INamedEntity : IEntity, INamed
    {
    }

    /// <summary>
    /// Marks an entity of which exactly one instance is stored.
    /// </summary>
    public interface ISingletonEntity
    {
    }

    /// <summary>
    /// Marks an object shown in look-up lists.
    /// </summary>
    public interface ILookupObject
    {
    }

    public interface INamedEntityRepository<T> : INamedEntityRepository, IObjectCollectionRepository<T> where T : INamedEntity
    {
    }
}
