/*
 * Builds and runs full-text queries over email notifications. ConstructFilteredQuery reads
 * textsearch and maxresults from name/value parameters and always sorts by Name. GetByFilter and
 * GetDeletedByFilter add a Deleted restriction before executing through DataRepository.
 * GetByFilter returns an IQueryResult, while GetDeletedByFilter returns the same result typed as a
 * plain IEnumerable. There is no tag filter for this entity.
 */
using System;
using System.Collections.Specialized;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using NHibernate.Criterion;
using Renridor.ServiceDesk.HelpDesk.Search;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.Emails
{
  /// <summary></summary>
  [Serializable]
  [Component]
  public class EmailNotificationRepository : RepositoryBase<EmailNotification>
  {
    /// <summary>Constructor.</summary>
    /// <param name="dataRepository">The <see cref="IDataRepository"/> to be used.</param>
    public EmailNotificationRepository(IDataRepository dataRepository)
      : base(dataRepository)
    {
    }

    /// <summary></summary>
    public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
    {
      FullTextSearchIndexer.IndexEntity<EmailNotification>(DataRepository, progress, finishAt);
    }

    #region Filtering

    /// <summary></summary>
    public IQueryResult GetByFilter(NameValueCollection parameters)
    {
      FullTextQuery query = ConstructFilteredQuery(parameters);

      // add non-deleted condition
      query.Criteria.Add(Restrictions.Eq("Deleted", false));

      // get filtered items
      return DataRepository.Find(query);
    }

    /// <summary></summary>
    public System.Collections.IEnumerable GetDeletedByFilter(NameValueCollection parameters)
    {
      // Built from the same parameters as the active listing; only the Deleted restriction below
      // differs.
      FullTextQuery query = ConstructFilteredQuery(parameters);

      // add deleted condition
      query.Criteria.Add(Restrictions.Eq("Deleted", true));

      // get filtered items
      return DataRepository.Find(query);
    }

    /// <summary></summary>
    public FullTextQuery ConstructFilteredQuery(NameValueCollection parameters)
    {
      FullTextQuery query = FullTextQuery.For<EmailNotification>();

      // full-text reserch
      string queryString = parameters.Get("textsearch");
      // Only null or empty input is skipped, so a whitespace-only search string still reaches the
      // parser.
      if (!string.IsNullOrEmpty(queryString))
      {
        // create analyzer and query parser
        Analyzer analyzer = new WhitespaceAndAtSymbolAnalyzer();
        // Searches ID, Name and Description. With AND as the default operator, "weekly report"
        // requires both terms, each found in at least one of these fields.
        MultiFieldQueryParser queryParser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new string[] { "ID", "Name", "Description" }, analyzer);
        queryParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;

        // parse query
        Lucene.Net.Search.Query luceneQuery = queryParser.Parse(ProcessLuceneQuerySyntax(queryString));

        // Wraps the parsed Lucene query so it combines with the other criteria.
        query.Criteria.Add(new NHibernate.Search.LuceneQueryExpression(luceneQuery));
      }

      //sort by name
      query.Criteria.AddOrder(Order.Asc("Name"));

      // filter by maximum results
      string maxresults = parameters.Get("maxresults");
      if (!string.IsNullOrEmpty(maxresults))
      {
        // "50" limits the result to 50 rows. A non-numeric value makes int.Parse throw a
        // FormatException.
        query.Criteria.SetMaxResults(int.Parse(maxresults));
      }

      return query;
    }
    #endregion
  }
}
