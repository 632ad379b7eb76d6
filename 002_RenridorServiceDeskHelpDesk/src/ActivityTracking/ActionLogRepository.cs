/*
 * Stores and queries ActionLog entities through the injected DataRepository. It can start
 * full-text indexing of logs, list a user's logs newest first, or filter logs from request-style
 * name/value parameters. GetByFilter hands the parameters to ConstructFilteredQuery. That method
 * adds a CreatedOn range from the "created" key, an HttpStatus match from "httpstatus" and an
 * optional Lucene text clause. It always orders by CreatedOn descending and may cap the row count.
 */
using System;
using System.Collections.Specialized;
using Renridor.ServiceDesk.HelpDesk.Search;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.ActivityTracking
{
    [Component]
    public class ActionLogRepository : RepositoryBase<ActionLog>
    {
        public ActionLogRepository(IDataRepository dataRepository)
            : base(dataRepository)
        {
        }

        /// <summary>
        /// Delegates to FullTextSearchIndexer for ActionLog, passing the progress object and the
        /// finishAt deadline through unchanged.
        /// </summary>
        public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
        {
            FullTextSearchIndexer.IndexEntity<ActionLog>(DataRepository, progress, finishAt);
        }

        public IQueryResult GetByFilter(NameValueCollection parameters)
        {
            FullTextQuery query = ConstructFilteredQuery(parameters);
            return DataRepository.Find(query);
        }

        /// <summary>
        /// Matches the User association by equality and sorts newest first; no row limit is set, so
        /// every log of that user is returned.
        /// </summary>
        public virtual IQueryResult GetLatestLogs(User user)
        {
            CriteriaQuery query = CriteriaQuery.For(typeof(ActionLog));
            NHibernate.Criterion.ICriterion userCriteria = NHibernate.Criterion.Restrictions.Eq("User", user);
            query.AddAnd(userCriteria);
            query.AddOrderBy("CreatedOn", OrderDirection.Desc);
            return DataRepository.Find(query);
        }

        private FullTextQuery ConstructFilteredQuery(NameValueCollection parameters)
        {
            FullTextQuery query = FullTextQuery.For<ActionLog>();

            AddDateTimeRangeFilterToQuery(query, parameters, "CreatedOn", "created");
            AddParameterToQuery(query, parameters, "httpstatus", "HttpStatus");

            string textSearch = parameters.Get("textsearch");
            if (!string.IsNullOrEmpty(textSearch))
            {
                // The seven fields are parsed with AND as default operator, so each term must
                // match in at least one field; "GET 404" needs both terms to match somewhere.
                Lucene.Net.Analysis.Analyzer analyzer = new Infrastructure.DataAccess.WhitespaceAndAtSymbolAnalyzer();
                Lucene.Net.QueryParsers.Classic.MultiFieldQueryParser multiFieldQueryParser = 
                    new Lucene.Net.QueryParsers.Classic.MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, 
                    new[] { "ID", "Url", "IP", "ReferrerUrl", "HttpMethod", "RelativeUrl", "HttpStatus" }, analyzer);
                multiFieldQueryParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;

                // Parse raises a Lucene ParseException on malformed syntax, and nothing here
                // catches it.
                Lucene.Net.Search.Query luceneQuery = multiFieldQueryParser.Parse(ProcessLuceneQuerySyntax(textSearch));
                query.Criteria.Add(new NHibernate.Search.LuceneQueryExpression(luceneQuery));
            }

            query.Criteria.AddOrder(NHibernate.Criterion.Order.Desc("CreatedOn"));

            // int.Parse throws on a non-numeric "maxresults" value; an absent or empty value
            // leaves the result count unlimited.
            string maxResults = parameters.Get("maxresults");
            if (!string.IsNullOrEmpty(maxResults))
                query.Criteria.SetMaxResults(int.Parse(maxResults));
            
            return query;
        }
    }
}
