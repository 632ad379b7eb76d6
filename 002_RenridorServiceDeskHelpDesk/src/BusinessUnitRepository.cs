/*
 * Builds and runs NHibernate queries for business units. ConstructFilteredQuery turns request
 * parameters into one FullTextQuery that mixes criteria restrictions with Lucene expressions, and
 * GetByFilter or GetDeletedByFilter then add the Deleted flag and run it. The member and role
 * filters first collect matching unit IDs through lookup methods on a repository taken from the
 * IoC container, then limit the query to those IDs. The HQL lookups skip deleted units, except
 * GetByIDWithoutDeletedFilter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using Lucene.Net.Analysis;
using Lucene.Net.QueryParsers.Classic;
using NHibernate.Criterion;
using Renridor.ServiceDesk.HelpDesk.Search;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk {
	[Serializable]
	[Component]
	public class BusinessUnitRepository : NamedEntityRepositoryBase<BusinessUnit> {
		public BusinessUnitRepository(IDataRepository dataRepository)
			: base(dataRepository, "Data.Name") {
		}

		/// <summary>
		/// FullTextSearchIndexer does the indexing for BusinessUnit; progress and the finishAt
		/// deadline are passed through unchanged.
		/// </summary>
		public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt) {
			FullTextSearchIndexer.IndexEntity<BusinessUnit>(DataRepository, progress, finishAt);
		}

		/// <summary>
		/// The Deleted restriction goes on after ConstructFilteredQuery, so it combines with every
		/// parameter filter in the same criteria.
		/// </summary>
		public IQueryResult GetByFilter(BusinessUnitType businessUnitType, NameValueCollection parameters) {
			FullTextQuery query = ConstructFilteredQuery(businessUnitType, parameters);
			query.Criteria.Add(Restrictions.Eq("Deleted", false));
			return DataRepository.Find(query);
		}

		public IEnumerable GetDeletedByFilter(BusinessUnitType businessUnitType, NameValueCollection parameters) {
			FullTextQuery query = ConstructFilteredQuery(businessUnitType, parameters);
			query.Criteria.Add(Restrictions.Eq("Deleted", true));
			return DataRepository.Find(query);
		}

		public FullTextQuery ConstructFilteredQuery(BusinessUnitType businessUnitType, NameValueCollection parameters) {
			var query = FullTextQuery.For<BusinessUnit>();
			// Set when a category filter is requested; it later switches off maxresults, so
			// category searches return every match.
			bool hasDisjointedParameters = false;

			if (!string.IsNullOrEmpty(parameters.Get("category"))) {
				hasDisjointedParameters = true;
			}

			if (!string.IsNullOrEmpty(parameters.Get("assignableteam"))) {
				// bool.Parse accepts true or false in any letter case; a value such as yes or 1 is
				// logged and rethrown as a plain Exception that names the parameter.
				try {
					query.Criteria.Add(Restrictions.Eq("Data.AssignableTeam", bool.Parse(parameters.Get("assignableteam"))));
				}
				catch (Exception ex) {
					Logger.Error(this, ex, "Exception while parsing bool for parameter \"assignableteam\" with value [{0}]", parameters["assignableteam"]);
					throw new Exception("Invalid value for parameter assignableteam!");
				}
			}

			query.Criteria.Add(Restrictions.Eq("BusinessUnitType", businessUnitType));
			// The member filter narrows to units containing that user; if none match, it finds
			// none.
			if (parameters["member"] != null) {
				// Only a missing key skips this branch: an empty member value still reaches
				// Convert.ToInt64 and is rejected as invalid.
				long memberID;
				try {
					memberID = Convert.ToInt64(parameters["member"]);
				}
				catch (Exception ex) {
					Logger.Error(this, ex, "Exception while parsing long for parameter \"member\" with value [{0}]", parameters["member"]);
					throw new Exception("Invalid value for parameter member!");
				}
				BusinessUnitRepository businessUnitRepository = IoC.Container.Resolve<BusinessUnitRepository>();
				List<long> ids = new List<long>();
				IList result;
				// For accounts the member ID is looked up as a ContactUser (GetAccountByMember);
				// for other types it is looked up as a User (GetByMember).
				if (businessUnitType == BusinessUnitType.Account) {
					result = businessUnitRepository.GetAccountByMember(memberID);
				} else {
					result = businessUnitRepository.GetByMember(memberID);
				}
				// Membership queries return units of every type, so only the requested type is
				// kept; e.g. a member of unit 5 (Account) and unit 9 (another type) gives [5] when
				// filtering accounts.
				foreach (BusinessUnit item in result) {
					if (item.BusinessUnitType == businessUnitType) {
						ids.Add(item.ID);
					}
				}
				query.Criteria.Add(Restrictions.In("ID", ids));
			}
			// Same as member: an unmatched role finds none. When both filters apply, the two ID
			// lists are combined with AND.
			if (parameters["role"] != null) {
				long RoleId;
				try {
					RoleId = Convert.ToInt64(parameters["role"]);
				}
				catch (Exception ex) {
					Logger.Error(this, ex, "Exception while parsing long for parameter \"role\" with value [{0}]", parameters["role"]);
					throw new Exception("Invalid value for parameter role !");
				}
				BusinessUnitRepository businessUnitRepository = IoC.Container.Resolve<BusinessUnitRepository>();
				List<long> ids = new List<long>();
				// Matching runs in memory: every non-deleted unit of this type is loaded and its
				// Data.Roles scanned, and the break stops at the first matching role so each
				// unit's ID is added once.
				foreach (BusinessUnit item in businessUnitRepository.GetAll(businessUnitType)) {
					foreach (Role role in item.Data.Roles) {
						if (role.ID == RoleId) {
							ids.Add(item.ID);
							break;
						}
					}
				}
				query.Criteria.Add(Restrictions.In("ID", ids));
			}
			// Each call pairs a request key with the property path it is matched against.
			AddParameterToQuery(query, parameters, "countryregion", "Data.CountryRegion.ID");
			AddParameterToQuery(query, parameters, "language", "Data.Language.ID");
			AddParameterToQuery(query, parameters, "parentbusinessunit", "Data.ParentBusinessUnit.ID");
			AddDisjointedArrayParameterToQuery(query, parameters, IncidentsQueryVariables.Category.ToString(), "Data.Categories");
			string email = parameters.Get("email");
			if (!string.IsNullOrEmpty(email)) {
				Analyzer analyzer = new WhitespaceAndAtSymbolAnalyzer();
				MultiFieldQueryParser parser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new[] { "Data.Email" }, analyzer);
				// With AND as the default operator every term must match, e.g. two words both have
				// to occur in Data.Email.
				parser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
				query.Criteria.Add(new NHibernate.Search.LuceneQueryExpression(parser.Parse(ProcessLuceneQuerySyntax(email))));
			}
			string queryString = parameters.Get("textsearch");
			if (!string.IsNullOrEmpty(queryString)) {
				Analyzer analyzer = new WhitespaceAndAtSymbolAnalyzer();
				// A term may match in any of these fields, but with AND every term must match
				// somewhere, e.g. two words can be found one in City and the other in Name.
				MultiFieldQueryParser parser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new[] { "ID", "Name", "Data.Name", "Data.Division", "Data.WebSiteUrl", "Data.MainPhone", "Data.OtherPhone", "Data.Fax", "Data.Email", "Data.Street", "Data.City", "Data.StateProvince", "Data.PostalCode", "Data.Note" }, analyzer);
				parser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
				query.Criteria.Add(new NHibernate.Search.LuceneQueryExpression(parser.Parse(ProcessLuceneQuerySyntax(queryString))));
			}
			// Newest-modified first, so maxresults keeps the most recently changed units.
			query.Criteria.AddOrder(Order.Desc("ModifiedOn"));
			// maxresults goes through int.Parse, so a non-numeric value throws here without the
			// logging the other parameters get.
			if (!hasDisjointedParameters) {
				string maxResults = parameters.Get("maxresults");
				if (!string.IsNullOrEmpty(maxResults)) {
					query.Criteria.SetMaxResults(int.Parse(maxResults));
				}
			}
			return query;
		}

		/// <summary>
		/// When GetByName yields no value, no type restriction is added, so non-deleted units of
		/// every type are returned.
		/// </summary>
		public virtual IList GetAll(NameValueCollection parameters) {
			var query = CriteriaQuery.For<BusinessUnit>();
			var businessUnitType = BusinessUnitTypeLabels.GetByName(parameters.Get(("BusinessUnitType")));
			if (businessUnitType.HasValue) {
				query.AddAnd(Restrictions.Eq("BusinessUnitType", businessUnitType.Value));
			}
			query.Criteria.Add(Restrictions.Eq("Deleted", false));
			return DataRepository.Find(query);
		}

		public virtual IList GetAll(BusinessUnitType businessUnitType) {
			return DataRepository.Find(new HqlQuery(@"FROM BusinessUnit bu WHERE bu.BusinessUnitType = :businessUnitType AND bu.Deleted = false", "businessUnitType", businessUnitType));
		}

		/// <summary>
		/// Finds non-deleted units of any type whose Data.Members collection contains the given
		/// user.
		/// </summary>
		public virtual IList GetByMember(User user) {
			return DataRepository.Find(new HqlQuery(@"FROM BusinessUnit bu WHERE (:user IN elements(bu.Data.Members)) AND bu.Deleted = false", "user", user));
		}

		/// <summary>
		/// Only direct children: units whose parent ID equals id; grandchildren are not included.
		/// </summary>
		public virtual IList GetByParent(long id) {
			return DataRepository.Find(new HqlQuery(@"FROM BusinessUnit bu WHERE bu.Data.ParentBusinessUnit.ID = :id AND bu.Deleted = false", "id", id));
		}

		/// <summary>
		/// Loads the user through UserRepository, then runs the same membership query as
		/// GetByMember(User).
		/// </summary>
		public virtual IList GetByMember(long id) {
			UserRepository myUserRepository = IoC.Container.Resolve<UserRepository>();
			return DataRepository.Find(new HqlQuery(@"FROM BusinessUnit bu WHERE (:user IN elements(bu.Data.Members)) AND bu.Deleted = false", "user", myUserRepository.GetByID(id)));
		}

		/// <summary>
		/// Looks the member up as a ContactUser through the data repository, then runs the same
		/// membership query.
		/// </summary>
		public virtual IList GetAccountByMember(long id) {
			IDataRepository dataRepository = IoC.Container.Resolve<IDataRepository>();
			return DataRepository.Find(new HqlQuery(@"FROM BusinessUnit bu WHERE (:user IN elements(bu.Data.Members)) AND bu.Deleted = false", "user", dataRepository.GetByID(typeof(ContactUser), id)));
		}

		/// <summary>
		/// Type and ID must both match and the unit must not be deleted; the as cast gives null for
		/// a result that is not a BusinessUnit.
		/// </summary>
		public virtual BusinessUnit GetByID(long id, BusinessUnitType businessUnitType) {
			return DataRepository.FindUniqueResult(
				new HqlQuery
					(@"FROM BusinessUnit bu WHERE (bu.BusinessUnitType = :businessUnitType) AND (bu.ID = :id) AND bu.Deleted = false",
					 "businessUnitType", businessUnitType, "id", id)) as BusinessUnit;
		}

		/// <summary>
		/// Same as GetByID but also returns units flagged Deleted.
		/// </summary>
		public virtual BusinessUnit GetByIDWithoutDeletedFilter(long id, BusinessUnitType businessUnitType) {
			return DataRepository.FindUniqueResult(
				new HqlQuery
					(@"FROM BusinessUnit bu WHERE (bu.BusinessUnitType = :businessUnitType) AND (bu.ID = :id)",
					 "businessUnitType", businessUnitType, "id", id)) as BusinessUnit;
		}
	}
}
