/*
 * Declares repository lookups over identifiable objects: by one ID, by a collection of IDs, all at
 * once, and the latest entity ID. The generic variant hides GetByID with a typed return.
 */
using System.Collections;

namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    /// <summary>
    /// Summary description for IObjectCollectionRepository.
    /// </summary>
    public interface IObjectCollectionRepository
    {

        #region Accessor Methods

        IIdentifiable GetByID(long id);

        IList GetAll();

	    IList GetManyByID(ICollection idCollection);

        object FindLatestEntityID();

        #endregion
    }


    public interface IObjectCollectionRepository<T> : IObjectCollectionRepository where T : IIdentifiable
    {
        new T GetByID(long id);   
    }
}
