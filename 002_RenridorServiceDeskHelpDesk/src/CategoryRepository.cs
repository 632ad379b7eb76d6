/*
 * Builds and runs full-text queries over categories. ConstructFilteredQuery turns request
 * parameters into a query ordered by name. GetByFilter and GetDeletedByFilter add a test on the
 * Deleted flag to return either live or soft-deleted categories. GetOrderedByName lists every live
 * category by name without filters, and Index hands category indexing to the shared indexer, which
 * works until the given finish time.
 */
namespace Renridor.ServiceDesk.HelpDesk
{
    using System;
    using System.Collections;
    using System.Collections.Specialized;
    using Renridor.ServiceDesk.HelpDesk.Search;
    using Renridor.ServiceDesk.Infrastructure.DataAccess;
    using Renridor.ServiceDesk.Infrastructure.Domain;
    using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
    using Lucene.Net.QueryParsers.Classic;
    using NHibernate.Search;
    using NHibernate.Criterion;

    [Serializable]
    [Component]
    public class CategoryRepository : RepositoryBase<Category>
    {
        public CategoryRepository(IDataRepository dataRepository) : base(dataRepository)
        {}

        public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
        {
            FullTextSearchIndexer.IndexEntity<Category>(DataRepository, progress, finishAt);
        }

        public IQueryResult GetByFilter(NameValueCollection parameters)
        {
            var query = ConstructFilteredQuery(parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", false));

            return DataRepository.Find(query);
        }

        public IEnumerable GetDeletedByFilter(NameValueCollection parameters)
        {
            var query = ConstructFilteredQuery(parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", true));

            return DataRepository.Find(query);
        }

        public IEnumerable GetOrderedByName()
        {
            var query = FullTextQuery.For<Category>();
            query.Criteria.AddOrder(Order.Asc("Name"));
            query.Criteria.Add(Restrictions.Eq("Deleted", false));

            return DataRepository.Find(query);
        }

        /// <summary>
        /// Every parameter is optional, and a missing or blank value adds no criterion. A tag
        /// filter needs the authenticated user from IdentityContext, because tags are matched per
        /// user ID together with the category entity type.
        /// </summary>
        public FullTextQuery ConstructFilteredQuery(NameValueCollection parameters)
        {
            var query = FullTextQuery.For<Category>();
            var tag = parameters.Get("tag");
            if (tag != null && tag.Trim() != string.Empty)
            {
                var context = IoC.Container.Resolve<IdentityContext>();
                AddTagToQuery(query, context.AuthenticatedUser.ID, (int)EntityType.Category, tag);
            }

            var textSearch = parameters.Get("textsearch");
            if (!string.IsNullOrEmpty(textSearch))
            {
                var analyzer = new WhitespaceAndAtSymbolAnalyzer();
                // Searches both ID and Name, and the text passes through ProcessLuceneQuerySyntax
                // before parsing. With AND as the default operator, "network printer" matches only
                // categories containing both terms.
                var parser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new string[] { "ID", "Name" }, analyzer);
                parser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
                var luceneQuery = parser.Parse(ProcessLuceneQuerySyntax(textSearch));
                query.Criteria.Add(new LuceneQueryExpression(luceneQuery));
            }

            query.Criteria.AddOrder(Order.Asc("Name"));
            var maxResults = parameters.Get("maxresults");
            // int.Parse throws on a non-numeric value such as "ten". A value of "20" caps the
            // result at 20 categories.
            if (!string.IsNullOrEmpty(maxResults))
                query.Criteria.SetMaxResults(int.Parse(maxResults));

            return query;
        }
    }
}
