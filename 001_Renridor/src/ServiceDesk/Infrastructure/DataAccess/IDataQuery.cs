/*
 * A query built on an NHibernate DetachedCriteria. The caller supplies the session, and the query
 * returns either a result set or one unique object.
 */
using NHibernate;
using NHibernate.Criterion;

namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
    public interface IDataQuery
    {
        DetachedCriteria Criteria { get; }

        IQueryResult ExecuteQuery(ISession nhibernateSession);

        object ExecuteUniqueResult(ISession nhibernateSession);
    }
}
