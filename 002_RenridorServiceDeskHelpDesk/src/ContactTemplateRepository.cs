/*
 * Loads contact templates and builds filtered full-text searches over them. GetFiltered reads
 * optional request parameters (tag, account business unit, email, free text) and adds one
 * criterion for each one that is supplied. It then restricts the results to non-deleted templates,
 * orders them by name, and passes the query to the data repository. The business-unit filter is
 * resolved in memory: every template is loaded and scanned, and the matching IDs become an ID
 * restriction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using NHibernate.Criterion;
using Renridor.ServiceDesk.HelpDesk.Search;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using QueryParsers = Lucene.Net.QueryParsers.Classic;

namespace Renridor.ServiceDesk.HelpDesk
{
	[Serializable]
	[Component]
	public class ContactTemplateRepository : RepositoryBase<ContactTemplate> 
	{
		public ContactTemplateRepository(IDataRepository dataRepository) : base(dataRepository) { }

		/// <summary>
		/// Rebuilds the full-text index entries for contact templates, passing the progress tracker
		/// and deadline through to the shared indexer.
		/// </summary>
		public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
		{
			FullTextSearchIndexer.IndexEntity<ContactTemplate>(DataRepository, progress, finishAt);
		}

		public virtual IList GetAllNotDeletedTemplates()
		{
		    // Uses HQL rather than the full-text index, so results come straight from the
		    // database.
		    return DataRepository.Find(new HqlQuery("FROM ContactTemplate t WHERE t.Deleted=false"));
		}

		public virtual IEnumerable GetAllDeletedTemplates()
		{ 
			return DataRepository.Find(new HqlQuery("FROM ContactTemplate t WHERE t.Deleted = true"));
		}

		public IQueryResult GetFiltered(NameValueCollection parameters)
		{
			FullTextQuery query = FullTextQuery.For<ContactTemplate>();
			var tagsSelected = parameters.Get("tag");
			
			// The tag filter applies only when "tag" has non-whitespace content, and it is scoped
			// to the authenticated user's ID.
			if (tagsSelected != null && tagsSelected.Trim() != string.Empty)
			{
				var identityContext = IoC.Container.Resolve<IdentityContext>();
				AddTagToQuery(query, identityContext.AuthenticatedUser.ID, (int)EntityType.Incident, tagsSelected);
			}

			// Loads every contact template, deleted ones included, so the business-unit helper can
			// inspect each template's Data.BusinessUnits in memory.
			var contactTemplateRepo = IoC.Container.Resolve<ContactTemplateRepository>();
			var contactTemplates = contactTemplateRepo.GetAll();

			// "account" is both the request parameter name and the lowercase business unit type
			// the helper matches against.
			HelperFunctionForBusinessUnitId(query, contactTemplates, parameters, "account");

			var email = parameters.Get(IncidentsQueryVariables.Email.ToString());
			
			if (!string.IsNullOrEmpty(email))
			{
				var analyzer = new WhitespaceAndAtSymbolAnalyzer();
				// Only Data.Email is searched, and with AND as the default operator every term
				// must match, so "ann smith" requires both terms.
				var parser = new QueryParsers.MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new[] { "Data.Email" }, analyzer);
				parser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
				var luceneQuery = parser.Parse(ProcessLuceneQuerySyntax(email));
				query.Criteria.Add(new NHibernate.Search.LuceneQueryExpression(luceneQuery));
			}
			var textSearch = parameters.Get("textsearch");
			if (!string.IsNullOrEmpty(textSearch))
			{
				var analyzer = new WhitespaceAndAtSymbolAnalyzer();
				// With AND as the default operator, each term must match in at least one of these
				// fields.
				var parser = new QueryParsers.MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new[] { "ID", "Name", "UserName",
				                                                            "Data.FirstName", "Data.LastName", "Data.Description", 
				                                                            "Data.TelephoneNumber", "Data.Office", "Data.Email", 
				                                                            "Data.WebPage", "Data.Street", "Data.PoBox", "Data.City", 
				                                                            "Data.StateProvince", "Data.ZipPostalCode",
				                                                            "Data.TelephoneHome", "Data.TelephonePage", 
				                                                            "Data.TelephoneMobile", "Data.TelephoneFax", 
				                                                            "Data.Title", "Data.Notes" }, analyzer);
				parser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
				var luceneQuery = parser.Parse(ProcessLuceneQuerySyntax(textSearch));
				query.Criteria.Add(new NHibernate.Search.LuceneQueryExpression(luceneQuery));
			}

			// Added whatever the parameters are, so deleted templates are excluded even when other
			// criteria match them.
			query.Criteria.Add(Restrictions.Eq("Deleted", false));

			query.Criteria.AddOrder(Order.Asc("Name"));

			return DataRepository.Find(query);
		}

		/// <summary>
		/// Does nothing when the parameter is absent. Otherwise it parses the value as a long and
		/// collects the IDs of templates that have a business unit with that ID whose type text,
		/// lowercased, equals the parameter name. For example, account=42 matches a template
		/// holding unit 42 whose type prints as "Account".
		/// </summary>
		public void HelperFunctionForBusinessUnitId(FullTextQuery query, IList contactTemplates, NameValueCollection parameters, string businessUnitParameter)
		{
			if (parameters[businessUnitParameter] != null)
			{
				long businessUnitId;
				try
				{
					businessUnitId = Convert.ToInt64(parameters[businessUnitParameter]);
				}
				catch (Exception exception)
				{
					Logger.Error(this, exception, "Cannot parse to long for parametar [{0}] with value [{1}]",
					             businessUnitParameter, parameters[businessUnitParameter]);
					
					// The parse failure is logged with the raw value, then replaced by a general
					// Exception that names the parameter and its value.
					throw new Exception(string.Format(
			@"Invalid value for parameter {0}, ""{1}"" !", businessUnitParameter, parameters[businessUnitParameter]));
				}
				
				List<long> ids = new List<long>();
				
				foreach (ContactTemplate ct in contactTemplates)
					foreach (BusinessUnit bu in ct.Data.BusinessUnits)
					{
						if (bu.ID == businessUnitId && bu.BusinessUnitType.ToString().ToLower() == businessUnitParameter)
						{
							ids.Add(ct.ID);
							// Leaves the inner loop after the first matching unit, so each
							// template ID is added at most once.
							break;
						}
					}

				// Added whenever the parameter is present, so the query is limited to the
				// collected set even when it is empty.
				query.Criteria.Add(Restrictions.In("ID", ids));
			}
		}
	}
}
