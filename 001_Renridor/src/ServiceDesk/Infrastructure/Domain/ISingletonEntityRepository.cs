/*
 * Declares a repository that holds a single entity, read with GetEntity and reset with Revert. The
 * generic variant hides GetEntity with a typed return and adds a typed Revert overload alongside
 * the untyped one.
 */
namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    /// <summary>
    /// Summary description for ISingletonEntityRepository.
    /// </summary>
    public interface ISingletonEntityRepository
    {

        #region Accessor Methods

        ISingletonEntity GetEntity();

        void Revert(ISingletonEntity entity);

        #endregion
    }

    public interface ISingletonEntityRepository<TEntityType> : ISingletonEntityRepository where TEntityType : ISingletonEntity
    {

        #region Accessor Methods

        new TEntityType GetEntity();

        void Revert(TEntityType entity);

        #endregion
    }
}
