/*
 * Queries knowledge-base documents and their namespace folders through a data repository, mixing
 * NHibernate criteria with Lucene full-text expressions. ConstructFilteredQuery is the shared
 * builder that turns request-style name/value parameters into a FullTextQuery. The filter methods
 * add a Deleted restriction to that query and run it through Find or FindDeleted. Lookup methods
 * find namespaces by title and documents by parent plus title, with variants that add Deleted =
 * true and go through FindUniqueResultDeleted. The status repository passed to the constructor is
 * read only by FindRecentDocuments.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using Iesi.Collections.Generic;
using Lucene.Net.QueryParsers;
using NHibernate.Criterion;
using NHibernate.Search;
using NHibernate.Search.Store;
using NHibernate.SqlCommand;
using Renridor.ServiceDesk.HelpDesk.Configuration;
using Renridor.ServiceDesk.HelpDesk.Search;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Analyzer = Lucene.Net.Analysis.Analyzer;
using Directory = Lucene.Net.Store.Directory;

namespace Renridor.ServiceDesk.HelpDesk.Documents
{
    [Serializable]
    [Component]
    public class SPTable1Repository : NamedEntityRepositoryBase<SPTable1>
    {
        /// <summary>
        /// Read only by FindRecentDocuments, to get the Approved status that recent documents must
        /// carry.
        /// </summary>
        private DocumentStatusRepository _documentStatusRepository;

        public SPTable1Repository(IDataRepository dataRepository, DocumentStatusRepository documentStatusRepository)
            : base(dataRepository, "Name")
        {
            _documentStatusRepository = documentStatusRepository;
        }

        /// <summary>
        /// Refuses to run in the production environment and sets no collaborators, so the status
        /// repository stays unset on instances built this way.
        /// </summary>
        protected SPTable1Repository() : base()
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }

        public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
        {
            // Hands the work to the shared indexer for the Document entity, passing the caller's
            // progress tracker and the finishAt deadline.
            FullTextSearchIndexer.IndexEntity<Document>(this.DataRepository, progress, finishAt);
        }

        public IEnumerable GetDeletedDocumentsByFilter(NameValueCollection parameters)
        {
            FullTextQuery query = ConstructFilteredQuery(parameters);
            // The shared builder never restricts Deleted itself, so each caller decides whether
            // deleted or live documents come back.
            query.Criteria.Add(Restrictions.Eq("Deleted", true));
            return DataRepository.FindDeleted(query);
        }

        public IQueryResult GetDocumentsByFilter(NameValueCollection parameters)
        {
            FullTextQuery query = ConstructFilteredQuery(parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", false));
            return DataRepository.Find(query);
        }

        public IQueryResult GetDocumentsByFilter(string namespaceName, NameValueCollection parameters)
        {
            // Routes the namespace through the shared builder's "namespace" key; this adds an
            // entry to the caller's own collection rather than to a copy.
            parameters.Add("namespace", namespaceName);
            FullTextQuery query = ConstructFilteredQuery(parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", false));
            return DataRepository.Find(query);
        }

        public IEnumerable GetDeletedDocumentsByFilter(string namespaceName, NameValueCollection parameters)
        {
            FullTextQuery query = ConstructFilteredQuery(parameters);
            // An unknown folder name holds no documents here.
            var spTable1 = FindNamespaceByName(namespaceName);
            // Returning an empty list keeps the result enumerable for callers when the folder
            // title matches no namespace.
            if (spTable1 == null)
                return new ArrayList();
            query.Criteria.Add(Restrictions.Eq("Deleted", true));
            // Filters by the parent's ID here; the builder's own "namespace" filter is applied
            // only if the caller's parameters also carry that key.
            query.Criteria.Add(Restrictions.Eq("Parent.ID", spTable1.ID));
            return DataRepository.FindDeleted(query);
        }


        public FullTextQuery ConstructFilteredQuery(NameValueCollection parameters)
        {
            FullTextQuery query = FullTextQuery.For<Document>();

            string tag = parameters.Get("tag");
            // A tag made only of whitespace is ignored; otherwise the tag filter is tied to the
            // authenticated user taken from the container.
            if (tag != null && tag.Trim() != string.Empty)
            {
                var context = IoC.Container.Resolve<IdentityContext>();

                AddTagToQuery(query, context.AuthenticatedUser.ID, 12, tag);
            }

            //First is namespace is requested to filter for, then for createdby, the lastmodifiedby, the modifiedby. Last is Name. 
            string namespaceName = parameters.Get("namespace");
            if (!string.IsNullOrEmpty(namespaceName))
            {
                try
                {
                    // If the namespace lookup throws, the empty catch drops this filter and the
                    // rest of the query is still built.
                    query.Criteria.Add(Restrictions.Eq("Parent", FindNamespaceByName(namespaceName)));
                }
                catch
                {
                }
            }

            string createdby = parameters.Get("createdby");
            if (!string.IsNullOrEmpty(createdby))
            {
                try
                {
                    // A createdby value that does not parse as a long throws inside the try, so
                    // the creator filter is left out instead of failing the query.
                    query.Criteria.Add(Restrictions.Eq("CreatedBy.ID", long.Parse(createdby)));
                }
                catch
                {
                }
            }

            string modifiedby = parameters.Get("lastmodifiedby");
            if (!string.IsNullOrEmpty(modifiedby))
            {
                try
                {
                    query.Criteria.Add(Restrictions.Eq("ModifiedBy.ID", long.Parse(modifiedby)));
                }
                catch
                {
                }
            }

            string anyMyModifiedBy = parameters.Get("modifiedby");
            if (!string.IsNullOrEmpty(anyMyModifiedBy))
            {
                // The inner join yields one row per matching history entry, so a document edited
                // three times by user 5 would come back three times; DistinctRootEntity collapses
                // that to one document.
                query.Criteria.CreateAlias("HistoryEntries", "he", JoinType.InnerJoin);
                query.Criteria.SetResultTransformer(CriteriaSpecification.DistinctRootEntity);
                try
                {
                    // Matches documents having any history entry created by this user ID, unlike
                    // lastmodifiedby, which checks only the current ModifiedBy.
                    query.Criteria.Add(Restrictions.Eq("he.HistoryEntryCreatedBy.ID", long.Parse(anyMyModifiedBy)));
                }
                catch
                {
                }
            }

            string name = parameters.Get("name");
            if (!String.IsNullOrEmpty(name))
            {
                Analyzer analyzer = new Lucene.Net.Analysis.Standard.StandardAnalyzer();
                var queryParser = new MultiFieldQueryParser(new[] {"ID", "Data.Title"}, analyzer);
                // With AND as the default operator, "printer jam" matches only documents where
                // both terms are found, each in the ID or the title.
                queryParser.SetDefaultOperator(QueryParser.AND_OPERATOR);
                var luceneQuery = queryParser.Parse(ProcessLuceneQuerySyntax(name));
                query.Criteria.Add(new LuceneQueryExpression(luceneQuery));
            }

            string textsearch = parameters.Get("textsearch");
            if (!String.IsNullOrEmpty(textsearch))
            {
                Analyzer analyzer = new Lucene.Net.Analysis.Standard.StandardAnalyzer();
                // Free-text search covers body, keywords and note as well as the ID and title
                // fields that the name filter uses.
                var queryParser = new MultiFieldQueryParser(new[] {"ID", "Data.Title", "Data.Body", "Data.Keywords", "Data.Note"}, analyzer);
                queryParser.SetDefaultOperator(QueryParser.AND_OPERATOR);
                var luceneQuery = queryParser.Parse(ProcessLuceneQuerySyntax(textsearch));
                query.Criteria.Add(new LuceneQueryExpression(luceneQuery));
            }

            // Applied to every query from this builder, so namespaces and any other document types
            // never appear in filtered results.
            query.Criteria.Add(Restrictions.Eq("DocumentType", DocumentType.Article));

            // Most recently modified documents come first.
            query.Criteria.AddOrder(Order.Desc("ModifiedOn"));
            return query;
        }


        public Document FindByNamespaceAndDocumentName(Document parent, string documentName)
        {
            CriteriaQuery criteria = CriteriaQuery.For<Document>();
            // Both the parent ID and the exact title must match; the unique-result lookup expects
            // at most one such document.
            criteria.AddAnd(Restrictions.And(Restrictions.Eq("Parent.ID", parent.ID), Restrictions.Eq("Data.Title", documentName)));
            return DataRepository.FindUniqueResult(criteria) as Document;
        }

        public Document FindByNamespaceNameAndDocumentName(string namespaceName, string documentName)
        {
            var parentFolder = FindNamespaceByName(namespaceName);
            // An unknown namespace title gives null rather than an error.
            if (parentFolder == null) return null;

            CriteriaQuery criteria = CriteriaQuery.For<Document>();
            criteria.AddAnd(Restrictions.And(Restrictions.Eq("Parent.ID", parentFolder.ID), Restrictions.Eq("Data.Title", documentName)));
            return DataRepository.FindUniqueResult(criteria) as Document;
        }

        public Document FindDeletedByNamespaceNameAndDocumentName(string namespaceName, string documentName)
        {
            var parentFolder = FindNamespaceByName(namespaceName);
            if (parentFolder == null) return null;

            CriteriaQuery criteria = CriteriaQuery.For<Document>();
            // Restricts to deleted records and then uses the deleted-aware unique lookup.
            criteria.AddAnd(Restrictions.Eq("Deleted", true));
            criteria.AddAnd(Restrictions.And(Restrictions.Eq("Parent.ID", parentFolder.ID), Restrictions.Eq("Data.Title", documentName)));
            return DataRepository.FindUniqueResultDeleted(criteria) as Document;
        }

        /// <summary>
        /// This method will find the parent and the subject.
        /// If the subject is not found, the parent will be returned.
        /// If nothing is found at all, the default namespace will be returned.
        /// </summary>
        /// <param name="namespaceName"></param>
        /// <param name="documentName"></param>
        /// <returns></returns>
        public SPTable1 FindByNamespaceNameAndDocumentNameOrReturnDefault(string namespaceName, string documentName)
        {
            CriteriaQuery criteria = CriteriaQuery.For<Document>();
            criteria.AddAnd(Restrictions.Eq("Data.Title", namespaceName));
            criteria.AddAnd(Restrictions.Eq("DocumentType", DocumentType.Namespace));
            // The "as" cast also yields null when the matched record is not an SPTable1, which
            // sends control to the default branch.
            var parent = DataRepository.FindUniqueResult(criteria) as SPTable1;
            if (parent == null)
            {
                //if not found, return default kb folder
                var options = IoC.Container.Resolve<OptionsService>();
                // The default folder is fetched by the ID held in the options service, so this
                // branch never looks at documentName.
                return GetByID(options.DefaultNamespace);
            }

            criteria = CriteriaQuery.For<SPTable1>();
            criteria.AddAnd(Restrictions.Eq("Data.Title", documentName));
            criteria.AddAnd(Restrictions.Eq("DocumentType", DocumentType.Article));
            // Matches the parent as an entity, not by ID, and only article-type documents qualify.
            criteria.AddAnd(Restrictions.Eq("Parent", parent));
            var subject = DataRepository.FindUniqueResult(criteria) as SPTable1;
            if (subject == null) return parent;
            return subject;
        }


        public IQueryResult FindByParent(long id)
        {
            CriteriaQuery criteria = CriteriaQuery.For<Document>();
            // Returns every child of the given parent, with no restriction on type or Deleted and
            // no ordering.
            criteria.AddAnd(Restrictions.Eq("Parent.ID", id));
            return DataRepository.Find(criteria);
        }

        public IQueryResult FindRecentDocuments()
        {
            CriteriaQuery criteria = CriteriaQuery.For<Document>();
            // Only approved documents are listed, newest modification first; document type is not
            // restricted here.
            criteria.AddAnd(Restrictions.Eq("Data.Status", _documentStatusRepository.Approved));
            criteria.AddOrderBy("ModifiedOn", OrderDirection.Descending);
            return DataRepository.Find(criteria);
        }

        public IList GetAllNamespaces()
        {
            CriteriaQuery criteria = CriteriaQuery.For<SPTable1>();
            criteria.AddAnd(Restrictions.Eq("Deleted", false));
            // Sorted by title in descending order, so "Zeta" comes before "Alpha".
            criteria.AddOrderBy("Data.Title", OrderDirection.Descending);
            return DataRepository.Find(criteria);
        }

        public IList GetFilteredNamespaces(NameValueCollection parameters)
        {
            FullTextQuery query = FullTextQuery.For<Document>();
            // Unlike ConstructFilteredQuery, this query is limited to namespaces and excludes
            // deleted ones; the text search uses the same five fields and AND rule.
            query.Criteria.Add(Restrictions.Eq("DocumentType", DocumentType.Namespace));
            query.Criteria.Add(Restrictions.Eq("Deleted", false));

            string textsearch = parameters.Get("textsearch");
            if (!String.IsNullOrEmpty(textsearch))
            {
                Analyzer analyzer = new Lucene.Net.Analysis.Standard.StandardAnalyzer();
                var queryParser = new MultiFieldQueryParser(new[] {"ID", "Data.Title", "Data.Body", "Data.Keywords", "Data.Note"}, analyzer);
                queryParser.SetDefaultOperator(QueryParser.AND_OPERATOR);
                var luceneQuery = queryParser.Parse(ProcessLuceneQuerySyntax(textsearch));
                query.Criteria.Add(new LuceneQueryExpression(luceneQuery));
            }

            query.Criteria.AddOrder(Order.Desc("Data.Title"));
            return DataRepository.Find(query);
        }

        public IEnumerable GetAllDeletedNamespaces()
        {
            CriteriaQuery criteria = CriteriaQuery.For<Document>();
            criteria.AddAnd(Restrictions.Eq("Deleted", true));
            criteria.AddAnd(Restrictions.Eq("DocumentType", DocumentType.Namespace));
            criteria.AddOrderBy("Data.Title", OrderDirection.Descending);
            // Goes through FindDeleted so deleted namespace records can be returned.
            return DataRepository.FindDeleted(criteria);
        }

        public Document FindNamespaceByName(string folderName)
        {
            CriteriaQuery criteria = CriteriaQuery.For<Document>();
            // Matches both the namespace type and the exact title; no Deleted restriction is added
            // here.
            criteria.AddAnd(Restrictions.And(Restrictions.Eq("DocumentType", DocumentType.Namespace), Restrictions.Eq("Data.Title", folderName)));
            return DataRepository.FindUniqueResult(criteria) as Document;
        }

        public Document FindDeletedNamespaceByName(string folderName)
        {
            CriteriaQuery criteria = CriteriaQuery.For<Document>();
            criteria.AddAnd(Restrictions.Eq("Deleted", true));
            criteria.AddAnd(Restrictions.And(Restrictions.Eq("DocumentType", DocumentType.Namespace), Restrictions.Eq("Data.Title", folderName)));
            // Adds Deleted = true on top of the namespace match, for use with the deleted-aware
            // unique lookup.
            return DataRepository.FindUniqueResultDeleted(criteria) as Document;
        }
    }
}
