/*
 * Builds an incident query from a free-text search box, with results ordered newest-modified
 * first. The trimmed text matches any title containing it, ignoring case. If the text parses as a
 * whole number, it also matches that incident ID.
 */
using System;
using NHibernate.Criterion;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

namespace Renridor.ServiceDesk.HelpDesk {
	[Component]
	public class IncidentSpecification : AbstractIncidentSpecification {
		private string _simpleSearch;
		public virtual string SimpleSearch {
			get {
				return _simpleSearch;
			}
			set {
				_simpleSearch = value;
			}
		}

		public override IDataQuery SpecificationQuery {
			get {
				if (_simpleSearch != null) {
					// Trimming writes back to the field, so after the query is read, SimpleSearch
					// returns the trimmed text.
					_simpleSearch = _simpleSearch.Trim();
				}
				var query = CriteriaQuery.For<Incident>();
				ICriterion criteria = AddSearchStringCriteria(_simpleSearch);
				if (criteria != null) {
					query.AddAnd(criteria);
				}

				query.AddOrderBy("ModifiedOn", OrderDirection.Desc);
				return query;
			}
		}

		private ICriterion AddSearchStringCriteria(string searchString) {
			// Null, empty, or all-space input adds no filter, so every incident is returned.
			if(string.IsNullOrEmpty(searchString))
			{
				return null;
			}

			var criteria = Restrictions.Disjunction();

			long candidateIncidentId;
			// For "42" the disjunction becomes ID = 42 OR title contains "42". For "printer" only
			// the title test is added.
			if (long.TryParse(searchString, out candidateIncidentId)) {
				criteria.Add(Restrictions.Eq("ID", candidateIncidentId));
			}
			criteria.Add(Restrictions.Like("Data.Title", searchString, MatchMode.Anywhere).IgnoreCase());

			return criteria;
		}
	}
}
