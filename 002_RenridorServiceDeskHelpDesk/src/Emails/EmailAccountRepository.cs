/*
 * Looks up EmailAccount records either through HQL queries that leave out rows flagged Deleted or
 * through a full-text query built from name/value parameters. ConstructFilteredQuery turns the
 * tag, template, textsearch and maxresults parameters into criteria ordered by Name, and the two
 * filter methods then add a Deleted restriction to list either active or deleted accounts.
 * EmailAccount's validation calls GetByPopUsername and GetDefaultEmailAccount.
 */
namespace Renridor.ServiceDesk.HelpDesk.Emails
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using DataAccess;
	using Infrastructure.Core;
	using Infrastructure.DataAccess;
	using Infrastructure.Domain;
	using Infrastructure.DependencyInjection;
	using Lucene.Net.QueryParsers.Classic;
	using NHibernate.Criterion;
	using NHibernate.Search;
	using Search;

	[Serializable]
	[Component]
	public class EmailAccountRepository : RepositoryBase<EmailAccount>
	{
		public EmailAccountRepository(IDataRepository dataRepository)
			: base(dataRepository)
		{
		}

		/// <summary>
		/// Same production assertion as the entity's protected constructor.
		/// </summary>
		protected EmailAccountRepository()
		{
			ExecutionPolicy.AssertNotRunningInProductionEnvironment();
		}

		/// <summary>
		/// Reindexing is handed to FullTextSearchIndexer, which gets the progress tracker and the
		/// finishAt time.
		/// </summary>
		public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
		{
			FullTextSearchIndexer.IndexEntity<EmailAccount>(DataRepository, progress, finishAt);
		}

		public IQueryResult GetByFilter(NameValueCollection parameters)
		{
			var query = ConstructFilteredQuery(parameters);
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
		/// Keeps non-deleted accounts whose download protocol value is not 1 or that have SMTP
		/// enabled; an account with value 1 and SMTP off is left out.
		/// </summary>
		public virtual IList GetEnabledAccounts()
		{
			return
				DataRepository.Find(
					new HqlQuery(
                        "FROM EmailAccount ea WHERE (ea.UseEmailDownloadProtocol!=1 OR ea.EnableSMTP=true) AND ea.Deleted = false"
                        ));
		}

		public virtual IList GetByPopUsername(string popUsername)
		{
			return DataRepository.Find(new HqlQuery("FROM EmailAccount ea WHERE ea.PopUsername=:popUsername AND ea.Deleted = false",
																							"popUsername", popUsername));
		}

		public virtual IList GetBySenderEmailAddress(string senderEmailAddress)
		{
			return DataRepository.Find(new HqlQuery("FROM EmailAccount ea WHERE ea.SenderEmailAddress=:senderEmailAddress AND ea.Deleted = false",
                "senderEmailAddress", senderEmailAddress));
		}

		/// <summary>
		/// The template entity is loaded first because the HQL parameter is compared against the
		/// entity, not the raw ID.
		/// </summary>
		public virtual IList GetByContactTemplateID(long contactTemplateID)
		{
			ContactTemplateRepository contactTemplateRepository = IoC.Container.Resolve<ContactTemplateRepository>();
			return DataRepository.Find(new HqlQuery("FROM EmailAccount ea WHERE ea.ContactTemplate=:contactTemplate AND ea.Deleted=false",
																							"contactTemplate", contactTemplateRepository.GetByID(contactTemplateID)));
		}

		/// <summary>
		/// The default account's ID comes from OptionsService; what happens for an unknown ID
		/// depends on GetByID.
		/// </summary>
		public virtual EmailAccount GetDefaultEmailAccount()
		{
			var optionsService = IoC.Container.Resolve<Renridor.ServiceDesk.HelpDesk.Configuration.OptionsService>();
			return GetByID(optionsService.DefaultEmailAccount);
		}

		private FullTextQuery ConstructFilteredQuery(NameValueCollection parameters)
		{
			FullTextQuery query = FullTextQuery.For<EmailAccount>();

			string tag = parameters.Get("tag");
			// A tag of only whitespace adds no criterion; a real tag is matched against tags of
			// the authenticated user.
			if (tag != null && tag.Trim() != string.Empty)
			{
				var identityContext = IoC.Container.Resolve<IdentityContext>();
				AddTagToQuery(query, identityContext.AuthenticatedUser.ID, (int)EntityType.EmailAccount, tag);
			}

			AddParameterToQuery(query, parameters, "incidenttemplate", "IncidentTemplate.ID");
			AddParameterToQuery(query, parameters, "contacttemplate", "ContactTemplate.ID");

			string textsearch = parameters.Get("textsearch");
			if (!String.IsNullOrEmpty(textsearch))
			{
				var analyzer = new Infrastructure.DataAccess.WhitespaceAndAtSymbolAnalyzer();
				// Free text searches these seven indexed fields with AND as the default operator,
				// so "smtp relay" needs both terms to match.
				var parser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new[] { "ID", "Name", "PopUsername", "PopServer", "SmtpServer", "SmtpUsername", "SenderEmailAddress" }, analyzer);
				parser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
				var luceneQuery = parser.Parse(ProcessLuceneQuerySyntax(textsearch));
				query.Criteria.Add(new LuceneQueryExpression(luceneQuery));
			}
			query.Criteria.AddOrder(Order.Asc("Name"));

			string maxResults = parameters.Get("maxresults");
			// The value is parsed with Int32.Parse, so "20" limits the result to 20 rows and a
			// non-numeric value throws FormatException.
			if (!String.IsNullOrEmpty(maxResults))
				query.Criteria.SetMaxResults(Int32.Parse(maxResults));

			return query;
		}
	}

}
