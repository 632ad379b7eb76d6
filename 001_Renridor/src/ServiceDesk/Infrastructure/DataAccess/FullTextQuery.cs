/*
 * Wraps an NHibernate DetachedCriteria together with the entity type it targets and runs it
 * against a session on demand. ExecuteUniqueResult binds the criteria to the given session and
 * returns a single result, while ExecuteQuery returns a nested QueryResult that holds the criteria
 * and session but runs nothing yet. That result acts both as a list, loading and caching the full
 * result the first time any list member is used, and as a paged source whose GetItems overloads
 * and uncached TotalCount query the database again on each call.
 */
using System;
using System.Collections;
using NHibernate;
using NHibernate.Criterion;
using Renridor.ServiceDesk.Infrastructure.Core;

namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
    public class FullTextQuery : IDataQuery
    {
        public FullTextQuery(DetachedCriteria criteria, Type entityType)
        {
            Criteria = criteria;
            EntityType = entityType;
        }

        /// <summary>
        /// The criteria for the search
        /// </summary>
        public DetachedCriteria Criteria { get; protected set; }
        public Type EntityType { get; protected set; }

        /// <summary>
        /// Builds the criteria from the type itself; the generic overload below just passes
        /// typeof(T) here, so both produce equivalent queries.
        /// </summary>
        public static FullTextQuery For(Type entityType)
        {
            return new FullTextQuery(DetachedCriteria.For(entityType), entityType);
        }

        public static FullTextQuery For<T>()
        {
            return For(typeof (T));
        }

        #region IDataQuery Members

        object IDataQuery.ExecuteUniqueResult(ISession session)
        {
            return Criteria.GetExecutableCriteria(session).UniqueResult();
        }

        /// <summary>
        /// No database work happens here; the result keeps the session, so that session must still
        /// be open when the result is enumerated or counted.
        /// </summary>
        IQueryResult IDataQuery.ExecuteQuery(ISession session)
        {
            return new QueryResult(Criteria, session, EntityType);
        }

        #endregion

        #region Nested type: QueryResult

        private class QueryResult : AbstractListWrapper, IQueryResult, IPagedResult
        {
            private readonly DetachedCriteria _criteria;
            private readonly ISession _session;
            private readonly Type _entityType;
            private IList _wrappedFullResultList;

            public QueryResult(DetachedCriteria criteria, ISession session, Type entityType)
            {
                _criteria = criteria;
                _session = session;
                _entityType = entityType;
            }

            #region IPagedSqlQuery Members

            /// <summary>
            /// Each overload binds a fresh executable criteria to the stored session and never
            /// reads or fills the cached full list, so repeated calls hit the database again.
            /// </summary>
            public IEnumerable GetItems()
            {
                return _criteria.GetExecutableCriteria(_session).List();
            }

            public IEnumerable GetItems(int count)
            {
                return _criteria.GetExecutableCriteria(_session).SetMaxResults(count).List();
            }

            /// <summary>
            /// first is a zero-based row offset: first 20 with count 10 returns rows 21 to 30 of
            /// the criteria's result.
            /// </summary>
            public IEnumerable GetItems(int first, int count)
            {
                return _criteria.GetExecutableCriteria(_session).SetFirstResult(first).SetMaxResults(count).List();
            }

            public IEnumerable GetItems(int first, int count, string orderProperty, OrderDirection orderDirection)
            {
                throw new NotImplementedException("Sorting for paged resuls is not implemented for raw SQL Queries");
            }

            public long TotalCount
            {
                get
                {
                    if (_wrappedFullResultList != null)
                    {
                        return _wrappedFullResultList.Count;
                    }

                    // Reached only while the full list has not been loaded; the criteria is turned
                    // into a row-count projection, and the single scalar it returns is widened to
                    // long.
                    var query = CriteriaTransformer.TransformToRowCount(_criteria);
                    object totalCount = query.GetExecutableCriteria(_session).UniqueResult();
                    return Convert.ToInt64(totalCount);
                }
            }

            #endregion

            protected override IList WrappedList
            {
                get
                {
                    if (_wrappedFullResultList == null)
                    {
                        // Loaded once per QueryResult; later list calls reuse this list, and
                        // TotalCount then reads its Count instead of querying.
                        _wrappedFullResultList = _criteria.GetExecutableCriteria(_session).List();
                    }

                    return _wrappedFullResultList;
                }
            }
        }

        #endregion
    }
}
