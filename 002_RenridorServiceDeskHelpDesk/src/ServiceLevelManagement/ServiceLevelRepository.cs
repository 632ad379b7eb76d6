/*
 * Queries and indexes ServiceLevel entities. FindByFilter and FindDeletedByFilter share one query
 * builder that reads the optional tag, textsearch and maxresults parameters. The two differ only
 * in the Deleted flag they require, and their results come back ordered by name.
 */
using System;
using System.Collections.Specialized;
using NHibernate.Criterion;
using NHibernate.Search;
using Renridor.ServiceDesk.HelpDesk.Configuration;
using Renridor.ServiceDesk.HelpDesk.Search;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Analysis;

namespace Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement
{
    [Serializable]
    [Component]
	public class ServiceLevelRepository : NamedEntityRepositoryBase<ServiceLevel>
	{
		public ServiceLevelRepository(IDataRepository dataRepository): base(dataRepository, "Name")
		{
		}
        
		/// <summary>
		/// Hands indexing to FullTextSearchIndexer with the caller's progress object and the time
		/// by which it should finish.
		/// </summary>
		public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
		{
			FullTextSearchIndexer.IndexEntity<ServiceLevel>(DataRepository, progress, finishAt);
		}
        
        /// <summary>
        /// Looks the default up by the ID stored in the options, resolving OptionsService afresh on
        /// each call.
        /// </summary>
        public virtual ServiceLevel GetDefaultServiceLevel()
        {
            OptionsService options = IoC.Container.Resolve<OptionsService>();
            return GetByID(options.DefaultServiceLevel);
        }
        
        public IQueryResult FindByFilter(NameValueCollection parameters)
        {
        	FullTextQuery query = ConstructFilteredQuery(parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", false));
            return DataRepository.Find(query);
        }
        
        public System.Collections.IEnumerable FindDeletedByFilter(NameValueCollection parameters)
        {
            FullTextQuery query = ConstructFilteredQuery(parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", true));
            return DataRepository.Find(query);
        }
        
        private FullTextQuery ConstructFilteredQuery(NameValueCollection parameters)
        {
            FullTextQuery query = FullTextQuery.For<ServiceLevel>();
            string tagID = parameters.Get("tag");
            // A tag made only of whitespace is ignored. Otherwise the signed-in user's ID and the
            // work order entity type are passed to AddTagToQuery.
            if (tagID != null && tagID.Trim() != String.Empty)
            {
                IdentityContext ctx = IoC.Container.Resolve<IdentityContext>();
                AddTagToQuery(query, ctx.AuthenticatedUser.ID, (long)EntityType.Workorder, tagID);
            }
            
            string textSearch = parameters.Get("textsearch");
            if (!String.IsNullOrEmpty(textSearch))
            {
                Analyzer analyzer = new WhitespaceAndAtSymbolAnalyzer();
                var queryParser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new[] { "ID", "Name", "Description" }, analyzer);
                // With AND as the default operator, a textsearch of "gold phone" matches only
                // service levels where both terms are found in ID, Name or Description.
                queryParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
                var indexerQuery = queryParser.Parse(ProcessLuceneQuerySyntax(textSearch));
                query.Criteria.Add(new LuceneQueryExpression(indexerQuery));
            }

            query.Criteria.AddOrder(Order.Asc("Name"));
            
            string maxResults = parameters.Get("maxresults");
            if (!String.IsNullOrEmpty(maxResults))
            {
                // int.Parse throws FormatException for a non-numeric value, so a bad maxresults
                // makes the whole query fail.
                query.Criteria.SetMaxResults(int.Parse(maxResults));
            }
            return query;
        }
	}
}
