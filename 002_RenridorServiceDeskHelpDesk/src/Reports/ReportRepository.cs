/*
 * Stores and queries Report entities; the base class is given "Name" as the naming property, and a
 * Deleted flag separates live reports from deleted ones. Title lookups match Data.Title exactly
 * within either set. The filtered lists share ConstructFilteredQuery and add the Deleted
 * restriction afterwards. The builder reads createdby, lastmodifiedby, modifiedby, name and
 * textsearch keys and orders by ModifiedOn descending.
 */
namespace Renridor.ServiceDesk.HelpDesk.Reports
{
    using System;
    using System.Collections.Specialized;
    using System.Collections;

    using NHibernate.Criterion;
    using NHibernate.SqlCommand;

    using Search;
    using Lucene.Net.Analysis;
    using NHibernate.Search;
    using NHibernate.Transform;
    
    using Infrastructure.Domain;
    using Infrastructure.DataAccess;
    using Infrastructure.DependencyInjection;
    using Infrastructure.Core;

    using Lucene.Net.QueryParsers.Classic;
    using Lucene.Net.Search;

    [Serializable]
    [Component]
    public class ReportRepository : NamedEntityRepositoryBase<Report>
    {
        public ReportRepository(IDataRepository dataRepository)
            : base(dataRepository, "Name")
        {

        }

        /// <summary>
        /// Parameterless construction first asserts, through ExecutionPolicy, that the code is not
        /// running in production.
        /// </summary>
        protected ReportRepository()
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }

        /// <summary>
        /// The "as" cast yields null when the unique result is not a Report.
        /// </summary>
        public Report FindByReportName(string reportName)
        {
            CriteriaQuery query = CriteriaQuery.For<Report>();
            query.AddAnd(Restrictions.Eq("Data.Title", reportName));
            query.AddAnd(Restrictions.Eq("Deleted", false));
            return DataRepository.FindUniqueResult(query) as Report;
        }

        public Report FindDeletedByReportName(string reportName)
        {
            CriteriaQuery query = CriteriaQuery.For<Report>();
            query.AddAnd(Restrictions.Eq("Deleted", true));
            query.AddAnd(Restrictions.Eq("Data.Title", reportName));
            return DataRepository.FindUniqueResult(query) as Report;
        }

        /// <summary>
        /// Same filter as GetReportsByFilter but restricted to deleted reports, typed as
        /// IEnumerable.
        /// </summary>
        public IEnumerable GetDeletedReportsByFilter(
            NameValueCollection parameters)
        {
            FullTextQuery query = ConstructFilteredQuery(parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", true));

            return DataRepository.Find(query);
        }

       

        public IQueryResult GetReportsByFilter(NameValueCollection parameters)
        {
            FullTextQuery query = ConstructFilteredQuery(parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", false));
            return DataRepository.Find(query);
        }

        /// <summary>
        /// Despite the name, returns every non-deleted Report, ordered by Data.Title descending.
        /// </summary>
        public IList GetAllNamespaces()
        {
            CriteriaQuery query = CriteriaQuery.For<Report>();
            query.AddAnd(Restrictions.Eq("Deleted", false));
            query.AddOrderBy("Data.Title", OrderDirection.Desc);

            return DataRepository.Find(query);
        }

        /// <summary>
        /// Public, so callers can add criteria such as the Deleted restriction before running the
        /// query.
        /// </summary>
        public FullTextQuery ConstructFilteredQuery(
            NameValueCollection parameters)
        {
            FullTextQuery query = FullTextQuery.For<Report>();

            string createdBy = parameters.Get("createdby");
            if (!string.IsNullOrEmpty(createdBy))
            {
                // A non-numeric ID is swallowed by the empty catch, so "createdby=abc" adds no
                // restriction at all.
                try
                {
                    query.Criteria.Add(
                        Restrictions.Eq("CreatedBy.ID", Int64.Parse(createdBy)));
                }
                catch
                {
                }
            }

            // Matches the report's current ModifiedBy, while "modifiedby" below matches the author
            // of any history entry.
            string lastModifiedBy = parameters.Get("lastmodifiedby");
            if (!string.IsNullOrEmpty(lastModifiedBy))
            {
                try
                {
                    query.Criteria.Add(
                        Restrictions.Eq("ModifiedBy.ID", Int64.Parse(lastModifiedBy)));
                }
                catch
                {
                }
            }

            string modifiedBy = parameters.Get("modifiedby");
            if (!string.IsNullOrEmpty(modifiedBy))
            {
                // The inner join returns one row per history entry, so DistinctRootEntity
                // collapses the duplicates. Both are added even if the ID fails to parse, which
                // still drops reports with no history entries.
                query.Criteria.CreateAlias("HistoryEntries", "he", JoinType.InnerJoin);
                query.Criteria.SetResultTransformer(CriteriaSpecification.DistinctRootEntity); 
                try
                {
                    query.Criteria.Add(
                        Restrictions.Eq("he.HistoryEntryCreatedBy.ID", Int64.Parse(modifiedBy)));
                }
                catch
                {
                }
            }

            string reportName = parameters.Get("name");
            // The name search covers only ID and Data.Title; textsearch also covers Data.Data,
            // Keywords and Note. When both are given, both clauses apply.
            if (!string.IsNullOrEmpty(reportName))
            {
                Analyzer analyzer = new Infrastructure.DataAccess.WhitespaceAndAtSymbolAnalyzer();
                MultiFieldQueryParser multiFieldQueryParser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new[] { "ID", "Data.Title" }, analyzer);
                multiFieldQueryParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;

                Query luceneQuery = multiFieldQueryParser.Parse(ProcessLuceneQuerySyntax(reportName));
                query.Criteria.Add(new LuceneQueryExpression(luceneQuery));
            }

            string text = parameters.Get("textsearch");
            if (!string.IsNullOrEmpty(text))
            {
                Analyzer analyzer = new Infrastructure.DataAccess.WhitespaceAndAtSymbolAnalyzer();
                MultiFieldQueryParser multiFieldQueryParser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new[] { "ID", "Data.Title", "Data.Data", "Data.Keywords", "Data.Note" }, analyzer);
                multiFieldQueryParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;

                Query luceneQuery = multiFieldQueryParser.Parse(ProcessLuceneQuerySyntax(text));
                query.Criteria.Add(new LuceneQueryExpression(luceneQuery));
            }

            query.Criteria.AddOrder(Order.Desc("ModifiedOn"));

            return query;
        }

    } // end class ReportRepository
} // end namespace Renridor.ServiceDesk.HelpDesk.Reports
