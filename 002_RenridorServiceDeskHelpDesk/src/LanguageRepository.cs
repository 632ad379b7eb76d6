/*
 * Provides Language lookups and a filtered listing. ConstructFilteredQuery builds a full-text
 * query from an optional textsearch term and an optional maxresults cap, ordered by name.
 * GetByFilter or GetDeletedByFilter then add the deletion flag before running the query through
 * the data repository. Other members fetch all languages, fetch the English entry by its stored
 * name, add a language, or start full-text indexing of Language entities.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using NHibernate.Criterion;
using Renridor.ServiceDesk.HelpDesk.Search;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk
{
    [Serializable]
    [Component]
    public class LanguageRepository : NamedEntityRepositoryBase<Language>
    {
        /// <summary>
        /// Passes the property name "Name" to the named-entity base along with the data repository.
        /// </summary>
        public LanguageRepository(IDataRepository dataRepository)
            : base(dataRepository, "Name")
        {

        }

        /// <summary>
        /// Tells Lucene indexer to examine current repository and index all instances
        /// of the T type. This method will check indexing impact on performance and stop indexing 
        /// once the estimated timeframe has passed.
        /// </summary>
        /// <param name="progress">Progress tracking container for the indexing process.</param>
        /// <param name="finishAt">Indexing threshold.</param>
        public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
        {
            FullTextSearchIndexer.IndexEntity<Language>(DataRepository, progress, finishAt);
        }

        public IQueryResult GetByFilter(NameValueCollection parameters)
        {
            FullTextQuery query = this.ConstructFilteredQuery(parameters); 
            // The Deleted restriction is added after construction, so ConstructFilteredQuery alone
            // returns both deleted and live languages.
            query.Criteria.Add(Restrictions.Eq("Deleted", false));
            return DataRepository.Find(query);
        }

        public IEnumerable GetDeletedByFilter(NameValueCollection parameters)
        {
            FullTextQuery query = this.ConstructFilteredQuery(parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", true));
            return DataRepository.Find(query);
        }

        public virtual IList GetAllLanguages()
        {
            // No Deleted restriction is added here, unlike the filter methods.
            return this.DataRepository.GetAll(typeof(Language));
        }

        /// <summary>
        /// Returns the english language object from database.
        /// </summary>
        /// <returns>English <see cref="Language"/> or null if it doesn't exists.</returns>
        public virtual Language GetEnglish()
        {
            // Matches only the exact stored name "English (International)"; any other spelling
            // gives null.
            return (Language)this.DataRepository.FindUniqueResult(new HqlQuery("FROM Language lang WHERE lang.Name=:ln", "ln", "English (International)"));
        }

        public virtual void Add(Language lang)
        {
            this.DataRepository.Add(lang);
        }

        public FullTextQuery ConstructFilteredQuery(NameValueCollection parameters)
        {
            FullTextQuery query = FullTextQuery.For<Language>();

            var textSearch = parameters.Get("textsearch");
            if (!String.IsNullOrEmpty(textSearch))
            {
                Lucene.Net.Analysis.Analyzer analyzer = new Renridor.ServiceDesk.Infrastructure.DataAccess.WhitespaceAndAtSymbolAnalyzer();
                // Terms are searched in ID and Name. With AND as the default operator, each term
                // must match one of those fields, so two words must both be found.
                Lucene.Net.QueryParsers.Classic.MultiFieldQueryParser queryParser = new Lucene.Net.QueryParsers.Classic.MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new[] { "ID", "Name" }, analyzer);
                queryParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
                Lucene.Net.Search.Query luceneQuery = queryParser.Parse(ProcessLuceneQuerySyntax(textSearch));
                query.Criteria.Add(new NHibernate.Search.LuceneQueryExpression(luceneQuery));
            }

            // Sorting by name happens before any cap, so maxresults keeps the first names in
            // alphabetical order.
            query.Criteria.AddOrder(Order.Asc("Name"));

            string maxResults = parameters.Get("maxresults");
            if (!String.IsNullOrEmpty(maxResults))
            {
                // Unlike the contact filter, the cap always applies here, and int.Parse throws a
                // FormatException for non-numeric text.
                query.Criteria.SetMaxResults(int.Parse(maxResults));
            }


            return query;
        }
    }
}
