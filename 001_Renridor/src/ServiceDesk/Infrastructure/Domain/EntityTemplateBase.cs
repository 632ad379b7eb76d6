namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    /// <summary>
    /// A stored template that constructs new entities of type T: the entity factory creates the
    /// entity and the template fills in its own values.
    /// </summary>
    public abstract class EntityTemplateBase<T> : EntityBase, IEntityTemplate<T> where T : IEntity
    {
        private readonly IEntityFactory _entityFactory;

        protected EntityTemplateBase(IEntityFactory entityFactory)
        {
            _entityFactory = entityFactory;
        }

        protected EntityTemplateBase()
        {
        }

        public virtual T ConstructEntity()
        {
            T entity = _entityFactory.CreateEntity<T>();
            PopulateTemplatedEntityData(entity);
            return entity;
        }

        IEntity IEntityTemplate.ConstructEntity()
        {
            return ConstructEntity();
        }

        protected abstract void PopulateTemplatedEntityData(T entity);
    }
}
