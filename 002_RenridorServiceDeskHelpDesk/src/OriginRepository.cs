/*
 * Builds NHibernate Search full-text queries over Origin and runs them through the data
 * repository. ConstructFilteredQuery turns request parameters into one query. The query can filter
 * by the current user's tags, by Lucene text over ID and Name, and by a row limit, and it is
 * always ordered by Name. GetByFilter and GetDeletedByFilter then narrow that query to active or
 * soft-deleted origins. Index rebuilds the Origin search index until a given deadline.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using NHibernate.Criterion;
using Renridor.ServiceDesk.HelpDesk.Search;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk
{
	[Component]
	[Serializable]
	public class OriginRepository : RepositoryBase<Origin>
	{
		#region Constructors

		#region OriginRepository()
		/// <summary>
		/// Create new instance of OriginRepository
		/// </summary>
		public OriginRepository(IDataRepository dataRepository)
			: base(dataRepository)
		{
		}
		#endregion

		#endregion

		#region Methods

		#region Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
		public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
		{
			// Passes the deadline to the indexer unchanged, so how much gets indexed before
			// finishAt depends on the indexer.
			FullTextSearchIndexer.IndexEntity<Origin>(DataRepository, progress, finishAt);
		}
		#endregion

		#region GetByFilter(NameValueCollection parameters)
		public IQueryResult GetByFilter(NameValueCollection parameters)
		{
			FullTextQuery fullTextQuery = ConstructFilteredQuery(parameters);
			// Only origins with Deleted false are returned. The criterion is added after the
			// filter's ordering and limit and combines with them.
			fullTextQuery.Criteria.Add(Restrictions.Eq("Deleted",false));

			return DataRepository.Find(fullTextQuery);
		}
		#endregion

		#region GetDeletedByFilter(NameValueCollection parameters)
		public IEnumerable GetDeletedByFilter(NameValueCollection parameters)
		{
			FullTextQuery fullTextQuery = ConstructFilteredQuery(parameters);
			// The mirror of GetByFilter: only origins with Deleted true are returned.
			fullTextQuery.Criteria.Add(Restrictions.Eq("Deleted", true));

			return DataRepository.Find(fullTextQuery);
		}
		#endregion

		#region GetOrderedByName
		/// <summary>
		/// Returns all non deleted origins ordered by name
		/// </summary>
		/// <returns></returns>
		public IEnumerable GetOrderedByName()
		{
			// Ignores all filter parameters and returns every non-deleted origin, sorted by name.
			FullTextQuery query = FullTextQuery.For<Origin>();
			query.Criteria.AddOrder(Order.Asc("Name"));
			query.Criteria.Add(Restrictions.Eq("Deleted", false));
			return DataRepository.Find(query);
		}
		#endregion

		#region ConstructFilteredQuery(NameValueCollection parameters)
		public FullTextQuery ConstructFilteredQuery(NameValueCollection parameters)
		{
			FullTextQuery fullTextQuery = FullTextQuery.For<Origin>();

			//search by tag.
			string tags = parameters.Get("tag");
			// A tag value that is empty or only whitespace is ignored. Otherwise an authenticated
			// user is needed, because tags are looked up by that user's ID.
			if (tags != null && tags.Trim() != string.Empty)
			{
				IdentityContext identityContext = IoC.Container.Resolve<IdentityContext>();
				AddTagToQuery(fullTextQuery, identityContext.AuthenticatedUser.ID, (long)EntityType.Origin, tags);
			}

			string textsearch = parameters.Get("textsearch");

			if (!string.IsNullOrEmpty(textsearch))
			{
				WhitespaceAndAtSymbolAnalyzer analyzer = new WhitespaceAndAtSymbolAnalyzer();
				// Free text is matched against the ID and Name fields, the two fields Origin marks
				// for indexing.
				Lucene.Net.QueryParsers.Classic.MultiFieldQueryParser multiFieldQueryParser
					= new Lucene.Net.QueryParsers.Classic.MultiFieldQueryParser
						  (
							  Lucene.Net.Util.LuceneVersion.LUCENE_48, new[]
									{
										"ID",
										"Name",
									}, analyzer);
				// With AND, every term must match. For example, "net ops" finds only origins whose
				// indexed fields contain both terms.
				multiFieldQueryParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
				Lucene.Net.Search.Query search = multiFieldQueryParser.
					Parse(ProcessLuceneQuerySyntax(textsearch));
				fullTextQuery.Criteria.Add(new NHibernate.Search.LuceneQueryExpression(search));
			}

			fullTextQuery.Criteria.AddOrder(Order.Asc("Name"));
			// max results

			string maxresults = parameters.Get("maxresults");
			if (!String.IsNullOrEmpty(maxresults))
			{
				// int.Parse throws FormatException for a non-numeric maxresults value such as
				// "ten". An empty value means no limit.
				fullTextQuery.Criteria.SetMaxResults(int.Parse(maxresults));
			}

			return fullTextQuery;
		}
		#endregion

		#endregion
	}
}
