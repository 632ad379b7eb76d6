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
  public class IncidentTemplateRepository : RepositoryBase<IncidentTemplate>
  {
    /// <summary>Constructor.</summary>
    /// <param name="dataRepository">The <see cref="IDataRepository"/> to be used.</param>
    public IncidentTemplateRepository(IDataRepository dataRepository) : base(dataRepository)
    {
    }

    /// <summary></summary>
    public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
    {
      // Indexes IncidentTemplate entities, stopping work at finishAt and reporting through
      // progress.
      FullTextSearchIndexer.IndexEntity<IncidentTemplate>(DataRepository, progress, finishAt);
    }


    #region Filtering

    /// <summary></summary>
    public IQueryResult GetByFilter(NameValueCollection parameters)
    {
      // Builds the shared filter, then restricts it to templates that are not deleted.
      FullTextQuery query = ConstructFilteredQuery(parameters);

      // add non-deleted condition
      query.Criteria.Add(Restrictions.Eq("Deleted", false));

      // get filtered items
      return DataRepository.Find(query);
    }

    /// <summary></summary>
    public virtual System.Collections.IEnumerable GetDeletedByFilter(NameValueCollection parameters)
    {
      // Same filter as GetByFilter but limited to deleted templates.
      FullTextQuery query = ConstructFilteredQuery(parameters);

      // add deleted condition
      query.Criteria.Add(Restrictions.Eq("Deleted", true));

      // get filtered items
      return DataRepository.Find(query);
    }

    /// <summary></summary>
    protected FullTextQuery ConstructFilteredQuery(NameValueCollection parameters)
    {
      // Each filter below is added only when its parameter is present, so an empty collection
      // returns every template sorted by name.
      FullTextQuery query = FullTextQuery.For<IncidentTemplate>();

      // filter by tag
      string tag = parameters.Get("tag");
      // A blank or whitespace-only tag is ignored rather than matching nothing.
      if (tag != null && tag.Trim() != String.Empty)
      {
        // Tags are looked up per authenticated user, so this needs a signed-in identity in the
        // container.
        IdentityContext identityContext = IoC.Container.Resolve<IdentityContext>();
        AddTagToQuery(query, identityContext.AuthenticatedUser.ID, (long)EntityType.IncidentTemplate, tag);
      }

      //filter by status from list of ids
      AddArrayParameterToQuery(query, parameters, IncidentsQueryVariables.Status.ToString(), "Data.Status");
      //filter by priority from list of ids
      AddArrayParameterToQuery(query, parameters, IncidentsQueryVariables.Priority.ToString(), "Data.Priority");
      //filter by contact from list of ids
      AddArrayParameterToQuery(query, parameters, IncidentTemplatesQueryVariables.Contact.ToString(), "Data.Contact.ID");
      //filter by user/agent from list of ids
      AddArrayParameterToQuery(query, parameters, IncidentTemplatesQueryVariables.User.ToString(), "Data.User.ID");
      //filter by team from list of ids
      AddArrayParameterToQuery(query, parameters, IncidentTemplatesQueryVariables.Team.ToString(), "Data.Team.ID");
      //filter by account from list of ids
      AddArrayParameterToQuery(query, parameters, IncidentTemplatesQueryVariables.Account.ToString(), "Data.Account.ID");
      //filter by category from list of ids
      AddDisjointedArrayParameterToQuery(query, parameters, IncidentsQueryVariables.Category.ToString(), "Data.Categories");
      //filter by service from list of ids
      AddArrayParameterToQuery(query, parameters, IncidentsQueryVariables.Service.ToString(), "Data.Service.ID");

      // full-text reserch
      string queryString = parameters.Get("textsearch");
      if (!string.IsNullOrEmpty(queryString))
      {
        // create analyzer and query parser
        Analyzer analyzer = new WhitespaceAndAtSymbolAnalyzer();
        // Free text is matched against ID, Name, Title, Description and Resolution.
        MultiFieldQueryParser queryParser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new string[] { "ID", "Name", "Data.Title", "Data.Description", "Data.Resolution" }, analyzer);
        // With AND as the default, every term must match: "printer jam" needs both words.
        queryParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;

        // parse query
        Lucene.Net.Search.Query luceneQuery = queryParser.Parse(ProcessLuceneQuerySyntax(queryString));

        // The Lucene query is combined with the criteria filters, so both must hold.
        query.Criteria.Add(new NHibernate.Search.LuceneQueryExpression(luceneQuery));
      }

      //sort by name
      query.Criteria.AddOrder(Order.Asc("Name"));

      // filter by maximum results
      string maxresults = parameters.Get("maxresults");
      if (!string.IsNullOrEmpty(maxresults))
      {
        // int.Parse throws on non-numeric text such as "ten"; the limit is applied after sorting
        // by name.
        query.Criteria.SetMaxResults(int.Parse(maxresults));
      }

      return query;
    }
    #endregion
  }
}
