/*
 * Builds and runs full-text queries over service entities, following the same pattern as the
 * incident repository. ConstructFilteredQuery turns the tag, textsearch and maxresults parameters
 * into one query ordered by Name. The public filter methods then add the Deleted flag and run it
 * through DataRepository.Find. The identity context is resolved from the IoC container on demand,
 * and only when a tag is given.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using Lucene.Net.Analysis;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using NHibernate.Criterion;
using NHibernate.Search;
using Renridor.ServiceDesk.HelpDesk.Search;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement
{
    [Serializable]
    [Component]
    public class ServiceRepository : RepositoryBase<Service>
    {
        public ServiceRepository(IDataRepository dataRepository) : base(dataRepository)
        {
        }

        public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
        {
            // Delegates indexing of Service entities to FullTextSearchIndexer, passing the
            // progress tracker and deadline through unchanged.
            FullTextSearchIndexer.IndexEntity<Service>(DataRepository, progress, finishAt);
        }

        /// <summary>
        /// Return all the matching application entities for data access and indexin
        /// </summary>
        public IQueryResult FindByFilter(NameValueCollection parameters)
        {
            var query = ConstructFilteredQuery(parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", false));
            return DataRepository.Find(query);
        }

        public IEnumerable GetDeletedServicesByFilter(NameValueCollection parameters)
        {
            var query = ConstructFilteredQuery(parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", true));
            return DataRepository.Find(query);
        }

        /// <summary>
        /// Returns all the services that are not deleted, sorted ascending by name.
        /// </summary>
        public IEnumerable GetOrderedByName()
        {
            // Takes no parameters, so there is no tag, text search or result cap; it returns every
            // non-deleted service by name.
            var query = FullTextQuery.For<Service>();
            query.Criteria.AddOrder(Order.Asc("Name"));
            query.Criteria.Add(Restrictions.Eq("Deleted", false));
            return DataRepository.Find(query);
        }

        /// <summary>
        /// Returns the default service
        /// </summary>
        public Service GetDefaultService()
        {
            // Returns the first entity from GetAll, with no ordering and no Deleted check, so the
            // result depends on the order the data repository returns.
            return (Service)DataRepository.GetAll(typeof(Service))[0];
        }

        /// <summary>
        /// Constructs a query based upon the specified parameters
        /// </summary>
        private FullTextQuery ConstructFilteredQuery(NameValueCollection parameters)
        {
            var query = FullTextQuery.For<Service>();
            var tag = parameters.Get("tag");
            if (tag != null && tag.Trim() != string.Empty)
            {
                // Resolved from the container on each call instead of being injected, so the
                // authenticated user is read at query time.
                var identityContext = IoC.Container.Resolve<IdentityContext>();
                AddTagToQuery(query, identityContext.AuthenticatedUser.ID, (long)EntityType.Service, tag);
            }

            var textSearchParameter = parameters.Get("textsearch");
            if (!string.IsNullOrEmpty(textSearchParameter))
            {
                Lucene.Net.Analysis.Analyzer analyzer = new WhitespaceAndAtSymbolAnalyzer();

                // Text search covers ID, Name and Description. The AND default means every term
                // must match somewhere across those three fields.
                var queryParser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new[] { "ID", "Name", "Description" }, analyzer);
                queryParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;

                Lucene.Net.Search.Query lquery = queryParser.Parse(ProcessLuceneQuerySyntax(textSearchParameter));

                query.Criteria.Add(new LuceneQueryExpression(lquery));
            }

            query.Criteria.AddOrder(Order.Asc("Name"));

            // Unlike the incident query, the cap is applied whenever maxresults is present.
            // Int32.Parse throws on a non-numeric value.
            var maxResults = parameters.Get("maxresults");
            if (!String.IsNullOrEmpty(maxResults))
                query.Criteria.SetMaxResults(Int32.Parse(maxResults));

            return query;
        }
    }
}
