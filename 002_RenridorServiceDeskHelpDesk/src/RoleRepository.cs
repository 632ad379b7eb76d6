using System;
using System.Collections;
using System.Collections.Specialized;
using Lucene.Net.Analysis;
using Lucene.Net.QueryParsers.Classic;
using NHibernate.Criterion;
using NHibernate.Search;
using Renridor.ServiceDesk.HelpDesk.Search;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk
{
    /// <summary>
    /// Repository to use with the <see cref="Role"/> domain object
    /// </summary>
    [Serializable]
    [Component]
	public class RoleRepository : NamedEntityRepositoryBase<Role>
    {
        #region Consts

        /// <summary>
        /// Roles with ID 1 or lower are left out of the editable set.
        /// </summary>
        private const string _FindEditableRolesQuery = "FROM Role role WHERE role.ID > 1";

        #endregion //Consts

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the RoleRepository class
        /// </summary>
        /// <param name="dataRepository">IDataRepository needed to perform IDataQueries</param>
        public RoleRepository(IDataRepository dataRepository)
            : base(dataRepository, "Name")
        {
        }

        protected RoleRepository()
        {
            // The parameterless constructor asserts through ExecutionPolicy that it is not running
            // in production, so only the constructor that takes a data repository is meant for
            // real use.
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }
        #endregion

        #region Public methods
		public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
		{
			FullTextSearchIndexer.IndexEntity<Role>(DataRepository, progress, finishAt);
		}

		/// <summary>
		/// Gets the Active Roles based upon the querystring
		/// </summary>
		/// <param name="queryValueVariables"></param>
		/// <returns></returns>
		public IQueryResult GetByFilter(NameValueCollection queryValueVariables)
		{
			var query = ConstructFilteredQuery(queryValueVariables);
			// Same query as for deleted roles, with only the Deleted flag reversed.
			query.Criteria.Add(Restrictions.Eq("Deleted", false));
			return DataRepository.Find(query);
		}

		/// <summary>
		/// Gets the Deleted Role based upon the querystring
		/// </summary>
		/// <param name="queryValueVariables"></param>
		/// <returns></returns>
		public IEnumerable GetDeletedByFilter(NameValueCollection queryValueVariables)
		{
			var query = ConstructFilteredQuery(queryValueVariables);
			query.Criteria.Add(Restrictions.Eq("Deleted", true));
			return DataRepository.Find(query);
		}

		/// <summary>
		/// Creates the Query based upon the querystring params
		/// </summary>
		/// <param name="parameters"></param>
		/// <returns></returns>
		private FullTextQuery ConstructFilteredQuery(NameValueCollection parameters)
		{
			var query = FullTextQuery.For<Role>();

			var textsearch = parameters.Get("textsearch");
			if (!string.IsNullOrEmpty(textsearch))
			{
				Analyzer analyzer = new WhitespaceAndAtSymbolAnalyzer();
				// The search text is matched against ID, Name and Description, and every term has
				// to match because AND is the default operator.
				var parser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new[] { "ID", "Name", "Description" }, analyzer);
				parser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
				var luceneQuery = parser.Parse(ProcessLuceneQuerySyntax(textsearch));
				query.Criteria.Add(new LuceneQueryExpression(luceneQuery));
			}

			// Results are sorted by name, A to Z.
			query.Criteria.AddOrder(Order.Asc("Name"));

			var maxResults = parameters.Get("maxresults");
			if (!string.IsNullOrEmpty(maxResults))
			{
				// A maxresults value that is not an integer throws a FormatException.
				query.Criteria.SetMaxResults(int.Parse(maxResults));
			}

			return query;
		}

        #endregion
    }
}
