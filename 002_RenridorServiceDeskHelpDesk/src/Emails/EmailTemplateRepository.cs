/*
 * Builds and runs full-text queries over email templates. ConstructFilteredQuery turns request
 * parameters into a query that is sorted by name: an optional tag for the current user, an
 * optional Lucene text search across seven fields, and an optional row limit. GetByFilter and
 * GetDeletedByFilter then add a restriction on the Deleted flag and run the query through
 * DataRepository.Find. Index rebuilds the index entries for the type through
 * FullTextSearchIndexer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Search;
using NHibernate.Transform;
using Renridor.ServiceDesk.HelpDesk.Search;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Lucene.Net.Analysis;
using Lucene.Net.Search;
using Lucene.Net.QueryParsers.Classic;

namespace Renridor.ServiceDesk.HelpDesk.Emails
{
    /// <summary>
    /// Repository that provides access to <see cref="EmailTemplate"/> objects.
    /// </summary>
    [Serializable]
    [Component]
    public class EmailTemplateRepository : RepositoryBase<EmailTemplate>
    {
        /// <summary>
        /// Initializes a new instance of the EmailTemplateRepository class.
        /// </summary>
        /// <param name="dataRepository"><see cref="IDataRepository"/> implementation, that should be used in this <see cref="EmailTemplateRepository"/> instance.</param>
        public EmailTemplateRepository(IDataRepository dataRepository)
            : base(dataRepository)
        {
        }

        public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
        {
            // Passes the progress tracker and the finishAt deadline through unchanged.
            FullTextSearchIndexer.IndexEntity<EmailTemplate>(DataRepository, progress, finishAt);
        }

        #region Filter EmailTemplates
        public IQueryResult GetByFilter(NameValueCollection parameters)
        {
            var query = ConstructFilteredQuery(parameters);

            // Added after the query is built, so the name ordering and the row limit still apply
            // while only non-deleted templates are returned.
            query.Criteria.Add(Restrictions.Eq("Deleted", false));

            return DataRepository.Find(query);
        }

        public IEnumerable GetDeletedByFilter(NameValueCollection parameters)
        {
            var query = ConstructFilteredQuery(parameters);

            query.Criteria.Add(Restrictions.Eq("Deleted", true));

            return DataRepository.Find(query);
        }

        /// <summary>
        /// Public, so callers can add further criteria before running the query themselves.
        /// </summary>
        public FullTextQuery ConstructFilteredQuery(NameValueCollection parameters)
        {
            FullTextQuery query = FullTextQuery.For<EmailTemplate>();

            string tag = parameters.Get("tag");
            // A tag made only of whitespace is ignored.
            if (tag != null && tag.Trim() != String.Empty)
            {
                var identityContext = IoC.Container.Resolve<IdentityContext>();
                // Tag matching is scoped to the authenticated user's ID and the EmailTemplate
                // entity type.
                AddTagToQuery(query, identityContext.AuthenticatedUser.ID, (int)EntityType.EmailTemplate, tag);
            }

            string textsearch = parameters.Get("textsearch");
            // A whitespace-only search string is not skipped here, unlike the tag check above; it
            // still goes to the parser.
            if (!String.IsNullOrEmpty(textsearch))
            {
                Analyzer analyzer = new WhitespaceAndAtSymbolAnalyzer();
                // A term can match in any of these fields, including ID.
                MultiFieldQueryParser parser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new [] {"ID", "Name", "Subject", "Body", "Bcc", "Cc", "To"}, analyzer);
                // With AND as the default operator, "printer urgent" matches only templates that
                // contain both terms, each of which may appear in any listed field.
                parser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
                Query luceneQuery = parser.Parse(ProcessLuceneQuerySyntax(textsearch));
                query.Criteria.Add(new LuceneQueryExpression(luceneQuery));
            }

            query.Criteria.AddOrder(Order.Asc("Name"));

            string maxResults = parameters.Get("maxresults");
            if (!String.IsNullOrEmpty(maxResults))
            {
                // int.Parse throws FormatException on a non-numeric value, so a bad maxresults
                // value fails the whole call.
                query.Criteria.SetMaxResults(int.Parse(maxResults));
            }

            return query;
        }
        #endregion Filter EmailTemplates
    }
}
