using NHibernate;

namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
    /// <summary>
    /// An HQL query with named parameters, given as name/value pairs like SqlQuery's. For
    /// TotalCount the text must start at its FROM clause.
    /// </summary>
    public class HqlQuery : SqlQuery
    {
        public HqlQuery(string query, params object[] parameters) : base(query, parameters)
        {
        }

        protected override IQuery CreateQuery(ISession nhibernateSession, string query)
        {
            return nhibernateSession.CreateQuery(query);
        }
    }
}
