using System;
using System.Collections;
using System.Collections.Specialized;
using Lucene.Net.Analysis;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using NHibernate.Criterion;
using NHibernate.Search;
using Renridor.ServiceDesk.HelpDesk.Search;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.Emails
{
    /// <summary>
    /// Repository to use with the <see cref="Email"/> domain object
    /// </summary>
    [Serializable]
    [Component]
    public class EmailRepository : RepositoryBase<Email>
    {
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dataRepository"></param>
        public EmailRepository(IDataRepository dataRepository)
            : base(dataRepository)
        {
        }

		protected EmailRepository()
        {
            // Do not instantiate repositories in your object constructors.
            // Overcome this by setting a local repository variable to this instance
            // in your repository constructor.
        }
        #endregion

        #region Public methods

		/// <summary>
		/// Runs the full-text indexer over emails until finishAt, and reports its progress through
		/// progress.
		/// </summary>
		public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
		{
			FullTextSearchIndexer.IndexEntity<Email>(DataRepository, progress, finishAt);
		}

        /// <summary>
        /// Gets the Active Emails based upon the querystring
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public IQueryResult FindByQueryFilter2(NameValueCollection parameters)
        {
            // The caller's query then gets a filter that keeps only emails not marked as deleted.
            var query = ConstructFilteredQuery(parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", false));
            return DataRepository.Find(query);
        }
        
        /// <summary>
        /// Gets the Deleted Emails based upon the querystring
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public IEnumerable GetDeletedByFilter(NameValueCollection parameters)
        {
            var query = ConstructFilteredQuery(parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", true));
            return DataRepository.Find(query);
        }

        /// <summary>
        /// Creates the Query based upon the querystring params
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public FullTextQuery ConstructFilteredQuery(NameValueCollection parameters)
        {
            var query = FullTextQuery.For<Email>();

            var textsearch = parameters.Get("textsearch");

            if (!string.IsNullOrEmpty(textsearch))
            {
                Analyzer analyzer = new WhitespaceAndAtSymbolAnalyzer();
                // A bare term can match any of these fields. Because AND is the default operator,
                // every term has to match somewhere.
                var parser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new[] { "ID", "FromName", "FromEmail", "Subject", "RawEmail" }, analyzer);
                parser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
                // The search text is passed through ProcessLuceneQuerySyntax before parsing.
                // Lucene syntax that still cannot be parsed raises a ParseException.
                var luceneQuery = parser.Parse(ProcessLuceneQuerySyntax(textsearch));
                query.Criteria.Add(new LuceneQueryExpression(luceneQuery));
            }

            // Newest received email first.
            query.Criteria.AddOrder(Order.Desc("ReceivedOn"));

            var maxResults = parameters.Get("maxresults");
            if (!string.IsNullOrEmpty(maxResults))
            {
                // A maxresults value that is not an integer throws a FormatException.
                query.Criteria.SetMaxResults(int.Parse(maxResults));
            }

            return query;
        }

		/// <summary>
		/// Returns the first email with this MessageID, or null when there is none.
		/// </summary>
		public Email GetByMessageID (string messageId)
		{
			var result = DataRepository.Find(CriteriaQuery.For<Email>()
				.AddAnd(Restrictions.Eq("MessageID", messageId)));

			foreach (var item in result)
			{
				return item as Email;
			}
			return null;
		}

		///<summary>
		/// Adds the email to the DataRepository.
		///</summary>
		///<param name="email">Email to add to the DataRepository.</param>
		public void Add(Email email)
		{
			DataRepository.Add(email);
		}
		#endregion
    }
}
