/*
 * Repository over an NHibernate session. It finds entities by query, by type or by long id,
 * including the variants for deleted and not-deleted records, and it adds, deletes and reverts
 * entities. Add returns a long, the same type the id lookups take.
 */
using System.Collections;
using NHibernate;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
    public interface IDataRepository
    {
        ISession Session { get; }

        IQueryResult Find(IDataQuery query);

        object FindUniqueResult(IDataQuery query);

        IQueryResult GetAll(System.Type objectType);

        IEnumerable GetDeletedAll(System.Type objectType);

        IList GetManyByID(System.Type objectType, ICollection idCollection);

        IEntity GetByID(System.Type objectType, long id);

        IEntity GetNotDeletedByID(System.Type objectType, long id);

        IEntity GetDeletedByID(System.Type objectType, long id);
		
        long Add(IEntity entity);

        void Delete(IEntity entity);

        void Revert(IEntity entity);
    }
}
