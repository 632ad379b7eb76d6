/*
 * Builds and runs full-text queries over closure classifications. ConstructFilteredQuery turns
 * name/value request parameters (tag, textsearch, maxresults) into a query sorted by Name.
 * GetByFilter and GetDeletedByFilter then add a Deleted restriction and execute the query through
 * the shared DataRepository. GetOrderedByName ignores parameters and returns all non-deleted rows
 * sorted by name. Index hands index rebuilding to FullTextSearchIndexer.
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

namespace Renridor.ServiceDesk.HelpDesk
{

  /// <summary></summary>
  [Serializable]
  [Component]
  public class ClosureClassificationRepository : RepositoryBase<ClosureClassification>
  {
    /// <summary>Constructor.</summary>
    /// <param name="dataRepository">The <see cref="IDataRepository"/> to be used.</param>
    public ClosureClassificationRepository(IDataRepository dataRepository) : base(dataRepository)
    {
    }

    /// <summary></summary>
    public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
    {
      FullTextSearchIndexer.IndexEntity<ClosureClassification>(DataRepository, progress, finishAt);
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
      FullTextQuery query = ConstructFilteredQuery(parameters);

      // The Deleted restriction is added after construction, so one filter builder serves both the
      // active and the deleted listings.
      query.Criteria.Add(Restrictions.Eq("Deleted", true));

      // get filtered items
      return DataRepository.Find(query);
    }

    /// <summary></summary>
    public System.Collections.IEnumerable GetOrderedByName()
    {
      FullTextQuery query = FullTextQuery.For<ClosureClassification>();

      // Sorted by name ascending.
      query.Criteria.AddOrder(Order.Asc("Name"));
      query.Criteria.Add(Restrictions.Eq("Deleted", false));

      return DataRepository.Find(query);
    }

    /// <summary></summary>
    public FullTextQuery ConstructFilteredQuery(NameValueCollection parameters)
    {
      FullTextQuery query = FullTextQuery.For<ClosureClassification>();

      // filter by CC tag
      string tag = parameters.Get("tag");
      // A whitespace-only tag such as "  " is ignored. Otherwise tags are matched for the
      // authenticated user's ID and this entity type's code.
      if (tag != null && tag.Trim() != String.Empty)
      {
        IdentityContext identityContext = IoC.Container.Resolve<IdentityContext>();
        AddTagToQuery(query, identityContext.AuthenticatedUser.ID, (long)EntityType.ClosureClassification, tag);
      }

      // full-text reserch
      string queryString = parameters.Get("textsearch");
      // Unlike the tag check, a whitespace-only search string is not skipped here and still
      // reaches the parser.
      if (!string.IsNullOrEmpty(queryString))
      {
        // create analyzer and query parser
        Analyzer analyzer = new WhitespaceAndAtSymbolAnalyzer();
        // Terms are matched against both the ID and Name fields. With AND as the default operator,
        // "disk failure" matches only records where each term appears in at least one of those
        // fields.
        MultiFieldQueryParser queryParser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new string[] { "ID", "Name" }, analyzer);
        queryParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;

        // parse query
        Lucene.Net.Search.Query luceneQuery = queryParser.Parse(ProcessLuceneQuerySyntax(queryString));

        // Wraps the parsed Lucene query so it combines with the other criteria on the same query.
        query.Criteria.Add(new NHibernate.Search.LuceneQueryExpression(luceneQuery));
      }

      //sort by name
      query.Criteria.AddOrder(Order.Asc("Name"));

      // filter by maximum results
      string maxresults = parameters.Get("maxresults");
      if (!string.IsNullOrEmpty(maxresults))
      {
        // "20" caps the result at 20 rows. A non-numeric value such as "ten" makes int.Parse throw
        // a FormatException.
        query.Criteria.SetMaxResults(int.Parse(maxresults));
      }

      return query;
    }
    #endregion
  }
}
