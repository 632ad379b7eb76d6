/*
 * Finds document templates for listing and search. ConstructFilteredQuery turns name/value
 * parameters into a full-text query ordered by name and optionally capped in size. GetByFilter and
 * GetDeletedByFilter add a Deleted restriction to that query and run it through the data
 * repository. Index hands DocumentTemplate indexing to FullTextSearchIndexer with a progress
 * reporter and a finish time.
 */
using System;
using System.Collections;
using System.Collections.Specialized;

using NHibernate.Criterion;
using NHibernate.Search;

using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.HelpDesk.Search;
using Lucene.Net.Util;
using System.Collections.Generic;

namespace Renridor.ServiceDesk.HelpDesk.Documents
{
	[Serializable, Component]
	public class DocumentTemplateRepository : RepositoryBase<DocumentTemplate>
	{
		public DocumentTemplateRepository(IDataRepository dataRepository)
			: base(dataRepository)
		{ }

		public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
		{
			FullTextSearchIndexer.IndexEntity<DocumentTemplate>(DataRepository, progress, finishAt);
		}

		public IQueryResult GetByFilter(NameValueCollection parameters)
		{
			FullTextQuery query = ConstructFilteredQuery(parameters);
			query.Criteria.Add(Restrictions.Eq("Deleted", false));

			return DataRepository.Find(query);
		}

		public virtual IEnumerable GetDeletedByFilter(NameValueCollection parameters)
		{
			FullTextQuery query = ConstructFilteredQuery(parameters);
			query.Criteria.Add(Restrictions.Eq("Deleted", true));

			return DataRepository.Find(query);
		}

		protected FullTextQuery ConstructFilteredQuery(NameValueCollection parameters)
		{
			FullTextQuery query = FullTextQuery.For<DocumentTemplate>();
			string textSearchParameter = parameters.Get("textsearch");
			if (!String.IsNullOrEmpty(textSearchParameter))
			{
				WhitespaceAndAtSymbolAnalyzer analyzer = new WhitespaceAndAtSymbolAnalyzer();
				// The search text is matched against ID, Name and Data.Title. With AND as the
				// default operator every term must match, so "network printer" needs both words.
				Lucene.Net.QueryParsers.Classic.MultiFieldQueryParser fullTextParser = new Lucene.Net.QueryParsers.Classic.MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new string[] { "ID", "Name", "Data.Title" }, analyzer);
				fullTextParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
				Lucene.Net.Search.Query documentTemplateQuery = fullTextParser.Parse(ProcessLuceneQuerySyntax(textSearchParameter));
				query.Criteria.Add(new LuceneQueryExpression(documentTemplateQuery));
			}
			query.Criteria.AddOrder(Order.Asc("Name"));

			string maxResultsParameter = parameters.Get("maxresults");
			if (!String.IsNullOrEmpty(maxResultsParameter))
			{
				// int.Parse throws on a non-numeric maxresults value such as "ten". An absent or
				// empty value sets no cap.
				query.Criteria.SetMaxResults(int.Parse(maxResultsParameter));
			}

			return query;
		}

	}
}
