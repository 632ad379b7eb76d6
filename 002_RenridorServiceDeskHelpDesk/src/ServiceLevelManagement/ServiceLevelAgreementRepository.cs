/*
 * Data access for service level agreements. HQL lookups by service, by business unit, or by both
 * skip deleted agreements. Filtered full-text queries are built from a name/value parameter
 * collection. ConstructFilteredQuery combines ID filters, an optional business-unit join, an
 * optional Lucene text search over ID, Name and Description, ordering by name and an optional row
 * limit. The two public Find methods then add the deleted flag.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using Lucene.Net.Analysis;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using NHibernate.Criterion;
using NHibernate.Search;
using NHibernate.SqlCommand;
using Renridor.ServiceDesk.HelpDesk.Search;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement {
	
	[Serializable]
	[
		Component
	]
	public class ServiceLevelAgreementRepository : RepositoryBase<ServiceLevelAgreement> {

		public ServiceLevelAgreementRepository(IDataRepository dataRepository) : base(dataRepository) {}

		// NOTE: Only to be called by IndexService
		public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt) {
			FullTextSearchIndexer.IndexEntity<ServiceLevelAgreement>(DataRepository, progress, finishAt);
		}

		public IList GetBy(Service service) {
			var query = new HqlQuery("FROM ServiceLevelAgreement sla WHERE sla.Service = :service AND sla.Deleted=false",
			                         "service", service);
			return DataRepository.Find(query);
		}

		public ServiceLevelAgreement GetBy(Service service, BusinessUnit businessUnit) {
			// If either argument is null, the method returns null without running a query.
			if (service == null || businessUnit == null) {
				return null;
			}
			var query = new HqlQuery("FROM ServiceLevelAgreement sla WHERE (sla.Service = :service) AND (:businessUnit IN elements(sla.BusinessUnits)) AND sla.Deleted=false",
			                         "service", service, "businessUnit", businessUnit);
			// The cast yields null when the query returns nothing.
			return DataRepository.FindUniqueResult(query) as ServiceLevelAgreement;
		}

		public IList GetBy(BusinessUnit businessUnit) {
			var query = new HqlQuery(
				"FROM ServiceLevelAgreement sla WHERE (:businessUnit IN elements(sla.BusinessUnits)) AND sla.Deleted=false", "businessUnit",
				businessUnit);
			return DataRepository.Find(query);
		}

		public IQueryResult FindByFilter(NameValueCollection parameters) {
			var query = ConstructFilteredQuery(parameters);
			query.Criteria.Add(Restrictions.Eq("Deleted", false));
			return DataRepository.Find(query);
		}

		public IEnumerable FindDeletedByFilter(NameValueCollection parameters) {
			var query = ConstructFilteredQuery(parameters);
			query.Criteria.Add(Restrictions.Eq("Deleted", true));
			return DataRepository.Find(query);
		}

		private FullTextQuery ConstructFilteredQuery(NameValueCollection parameters) {
			var query = FullTextQuery.For<ServiceLevelAgreement>();
			// Parameter keys are lowercase; for example service=7 filters on Service.ID.
			AddParameterToQuery(query, parameters, "service", "Service.ID");
			AddParameterToQuery(query, parameters, "servicelevel", "ServiceLevel.ID");

			string account = parameters.Get("account");
			if (!string.IsNullOrEmpty(account)) {
				try {
					// The inner join drops agreements with no business units. DistinctRootEntity
					// removes the repeated agreement rows the join produces when one agreement has
					// several units.
					query.Criteria.CreateAlias("BusinessUnits", "bu", JoinType.InnerJoin);
					query.Criteria.SetResultTransformer(CriteriaSpecification.DistinctRootEntity);

					// A non-numeric account such as "abc" throws here. The catch logs the value
					// and throws a generic exception in its place.
					query.Criteria.Add(Restrictions.Eq("bu.ID", long.Parse(account)));
				} catch (Exception exception) {
					Logger.Error(this, exception, "Cannot parse to long for \"Account ID\" with value [{0}]", account);
					throw new Exception("Invalid value for parameter Account !");
				}
			}

			string textSearch = parameters.Get("textsearch");
			if (!string.IsNullOrEmpty(textSearch)) {
				Analyzer analyzer = new WhitespaceAndAtSymbolAnalyzer();
				// Each term is searched across ID, Name and Description. AND makes every term
				// required, so "gold support" needs both words.
				var parser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new[] { "ID", "Name", "Description" }, analyzer);
				parser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
				// The input goes through ProcessLuceneQuerySyntax before parsing. Text the parser
				// still rejects throws from Parse, outside any catch.
				Query parsedQuery = parser.Parse(ProcessLuceneQuerySyntax(textSearch));
				query.Criteria.Add(new LuceneQueryExpression(parsedQuery));
			}

			query.Criteria.AddOrder(Order.Asc("Name"));

			string maxResults = parameters.Get("maxresults");
			if (!string.IsNullOrEmpty(maxResults)) {
				// maxresults must be an integer. A value like "ten" throws a FormatException that
				// this method does not catch.
				query.Criteria.SetMaxResults(int.Parse(maxResults));
			}

			return query;
		}
	}
}
