/*
 * Holds a raw SQL text and its named parameters and runs them through an NHibernate session as a
 * native SQL query. The constructor reads its params array as alternating name and value entries
 * into a dictionary, and ConstructSqlQuery binds every entry onto a new query each time one is
 * needed. ExecuteUniqueResult binds and runs at once, while ExecuteQuery returns a nested
 * QueryResult that shares the same text and dictionary. That result caches the full list on first
 * list access but rebuilds the query for each paged fetch and for an uncached TotalCount.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using Renridor.ServiceDesk.Infrastructure.Core;

namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
    public class SqlQuery : IDataQuery
    {
        private readonly string _query;
        private readonly Dictionary<string, object> _parameters = new Dictionary<string, object>();

        /// <summary>
        /// parameters must come in name, value pairs with each name a string: ("status", 2, "from",
        /// someDate) yields two entries, a repeated name keeps its last value, and an odd count
        /// throws IndexOutOfRangeException when the last name has no value.
        /// </summary>
        public SqlQuery(string query, params object[] parameters)
        {
            _query = query;

            for (int i = 0; i < parameters.Length; i += 2)
            {
                var paramName = (string)parameters[i];
                object paramValue = parameters[i + 1];

                _parameters[paramName] = paramValue;
            }
        }

        #region IDataQuery Members

        public DetachedCriteria Criteria { get; protected set; }

        object IDataQuery.ExecuteUniqueResult(ISession nhibernateSession)
        {
            return ConstructSqlQuery(_query, _parameters, nhibernateSession).UniqueResult();
        }

        IQueryResult IDataQuery.ExecuteQuery(ISession nhibernateSession)
        {
            return new QueryResult(this, _query, _parameters, nhibernateSession);
        }

        #endregion

        /// <summary>
        /// Virtual so a subclass can create the IQuery differently; every query built by this
        /// class, the count query included, is created here.
        /// </summary>
        protected virtual IQuery CreateQuery(ISession nhibernateSession, string query)
        {
            return nhibernateSession.CreateSQLQuery(query);
        }

        public override string ToString()
        {
            return _query;
        }

        /// <summary>
        /// DateTime values go through SetDateTime so they are bound with NHibernate's date-time
        /// type instead of a type inferred by SetParameter; every other value is bound by its name
        /// as is.
        /// </summary>
        private IQuery ConstructSqlQuery(string query, Dictionary<string, object> parameters, ISession nhibernateSession)
        {
            IQuery sqlQuery = CreateQuery(nhibernateSession, query);
            foreach (string paramName in parameters.Keys)
            {
                object paramValue = parameters[paramName];
                if (paramValue is DateTime)
                {
                    sqlQuery.SetDateTime(paramName, (DateTime)paramValue);
                }
                else
                {
                    sqlQuery.SetParameter(paramName, paramValue);
                }
            }
            return sqlQuery;
        }

        #region Nested type: QueryResult

        private class QueryResult : AbstractListWrapper, IQueryResult, IPagedResult
        {
            /// <summary>
            /// Kept so the nested result can call the owner's private ConstructSqlQuery and reach
            /// any overridden CreateQuery.
            /// </summary>
            private readonly SqlQuery _owner;
            private readonly string _query;
            /// <summary>
            /// ExecuteQuery passes the owner's own dictionary instance, so these entries are the
            /// same ones the owner binds.
            /// </summary>
            private readonly Dictionary<string, object> _parameters;
            private readonly ISession _nhibernateSession;
            private IList _wrappedFullResultList;

            public QueryResult(SqlQuery owner, string query, Dictionary<string, object> parameters, ISession nhibernateSession)
            {
                _owner = owner;
                _query = query;
                _parameters = parameters;
                _nhibernateSession = nhibernateSession;
            }

            #region IPagedSqlQuery Members

            public IEnumerable GetItems()
            {
                var sqlQuery = _owner.ConstructSqlQuery(_query, _parameters, _nhibernateSession);
                return sqlQuery.List();
            }

            public IEnumerable GetItems(int count)
            {
                var sqlQuery = _owner.ConstructSqlQuery(_query, _parameters, _nhibernateSession);
                return sqlQuery.SetMaxResults(count).List();
            }

            public IEnumerable GetItems(int first, int count)
            {
                var sqlQuery = _owner.ConstructSqlQuery(_query, _parameters, _nhibernateSession);
                // first is a zero-based offset handed to SetFirstResult: first 0 with count 25
                // returns the first 25 rows.
                return sqlQuery.SetFirstResult(first).SetMaxResults(count).List();
            }

            public IEnumerable GetItems(int first, int count, string orderProperty, OrderDirection orderDirection)
            {
                throw new System.NotImplementedException("Sorting for paged resuls is not implemented for raw SQL Queries");
            }

            public long TotalCount
            {
                get
                {
                    if (_wrappedFullResultList != null)
                    {
                        return _wrappedFullResultList.Count;
                    }
                    // A text that starts at its FROM clause is prefixed: "FROM Ticket WHERE x = :x"
                    // becomes "SELECT COUNT(*) FROM Ticket WHERE x = :x". A full SELECT query, as
                    // GetItems needs, is counted as a subquery.
                    string countQuery = _query.TrimStart().StartsWith("FROM", StringComparison.OrdinalIgnoreCase)
                        ? "SELECT COUNT(*) " + _query : "SELECT COUNT(*) FROM (" + _query + ") AS counted";
                    // The count text is bound with the same parameters, so every named parameter
                    // in the original text is still supplied; Convert.ToInt64 then accepts
                    // whichever numeric type the database returns for COUNT(*).
                    var sqlQuery = _owner.ConstructSqlQuery(countQuery, _parameters, _nhibernateSession);
                    object totalCount = sqlQuery.UniqueResult();
                    return System.Convert.ToInt64(totalCount);
                }
            }


            #endregion

            protected override IList WrappedList
            {
                get
                {
                    if (_wrappedFullResultList == null)
                    {
                        // Runs the full query once; afterwards list members reuse this list, and
                        // TotalCount returns its Count without running a count query.
                        var sqlQuery = _owner.ConstructSqlQuery(_query, _parameters, _nhibernateSession);
                        _wrappedFullResultList = sqlQuery.List();
                    }

                    return _wrappedFullResultList;
                }
            }
        }

        #endregion
    }
}
