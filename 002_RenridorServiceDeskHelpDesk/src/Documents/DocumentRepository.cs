/*
 * Builds NHibernate criteria and Lucene full-text queries over Document entities, which serve both
 * as articles and as namespaces (DocumentType Namespace) that other documents point to through
 * Data.Parent. Request-style filters arrive as a NameValueCollection; ConstructFilteredQuery turns
 * them into one FullTextQuery, and the public filter methods then add a Deleted condition and run
 * it through the inherited DataRepository. Most namespace-scoped lookups first resolve the
 * namespace with FindNamespaceByID, which matches only non-deleted namespace documents, and return
 * null or an empty list when it is absent. The status repository passed to the constructor is read
 * only by FindRecentDocuments.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Search;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.HelpDesk.Configuration;
using Renridor.ServiceDesk.HelpDesk.Search;
using Lucene.Net.Analysis;
using System.Globalization;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;

namespace Renridor.ServiceDesk.HelpDesk.Documents
{
    [Serializable]
    [Component]
    public class DocumentRepository : NamedEntityRepositoryBase<Document>
    {
        /// <summary>
        /// Read only by FindRecentDocuments to obtain the Approved status; it stays null when the
        /// protected constructor is used.
        /// </summary>
        private DocumentStatusRepository _documentStatusRepository;

        public DocumentRepository(IDataRepository dataRepository, DocumentStatusRepository documentStatusRepository)
            : base(dataRepository, "Name")
        {
            _documentStatusRepository = documentStatusRepository;
        }

        /// <summary>
        /// Runs the production-environment assertion before anything else and sets no fields, so
        /// the status repository stays unset on instances built this way.
        /// </summary>
        protected DocumentRepository()
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }

        public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
        {
            // Passes progress and finishAt through unchanged to the shared indexer for the
            // Document type.
            FullTextSearchIndexer.IndexEntity<Document>(DataRepository, progress, finishAt);
        }

        public IEnumerable GetDeletedDocumentsByFilter(NameValueCollection parameters)
        {
            FullTextQuery query = ConstructFilteredQuery(parameters);

            // Same filter set as GetDocumentsByFilter, but it keeps only documents flagged as
            // deleted.
            query.Criteria.Add(Restrictions.Eq("Deleted", true));

            return DataRepository.Find(query);
        }

        public IQueryResult GetDocumentsByFilter(NameValueCollection parameters)
        {
            FullTextQuery query = ConstructFilteredQuery(parameters);

            query.Criteria.Add(Restrictions.Eq("Deleted", false));

            return DataRepository.Find(query);
        }

        public IQueryResult GetDocumentsByFilter(long namespaceID, NameValueCollection parameters)
        {
            // Add appends rather than replaces and changes the caller's collection; if "namespace"
            // is already present, Get later returns both values comma-joined, for example "5,7",
            // which does not parse as a long.
            parameters.Add("namespace", namespaceID.ToString());

            FullTextQuery query = ConstructFilteredQuery(parameters);

            query.Criteria.Add(Restrictions.Eq("Deleted", false));

            return DataRepository.Find(query);
        }

        public IEnumerable GetDeletedDocumentsByFilter(long namespaceID, NameValueCollection parameters)
        {
            // Here the namespace filter is applied directly and not through the "namespace"
            // parameter. A namespace that does not exist or is deleted holds no documents here.
            FullTextQuery query = ConstructFilteredQuery(parameters);

            // The namespace is resolved after the query is built, so a bad date parameter throws
            // before a missing namespace can produce the empty list.
            Document ns = FindNamespaceByID(namespaceID);
            if (ns == null)
            {
                return new ArrayList();
            }

            query.Criteria.Add(Restrictions.Eq("Deleted", true));
            // Compares the parent's ID instead of the parent entity, which keeps the lookup to a
            // plain key match.
            query.Criteria.Add(Restrictions.Eq("Data.Parent.ID", ns.ID));

            return DataRepository.Find(query);
        }

        /// <summary>
        /// Each recognised parameter adds one restriction, and an absent or empty value adds
        /// nothing. Bad date values throw, while bad ID values are skipped. The result is always
        /// limited to Article documents and sorted by ModifiedOn, newest first.
        /// </summary>
        public FullTextQuery ConstructFilteredQuery(NameValueCollection parameters)
        {
            FullTextQuery query = FullTextQuery.For<Document>();            

            AddDateTimeRangeFilterToQuery(query, parameters, "CreatedOn", "created");
            AddDateTimeRangeFilterToQuery(query, parameters, "ModifiedOn", "modified");
            AddDisjointedArrayParameterToQuery(query,
               parameters,
               IncidentsQueryVariables.Category.ToString(),
               "Data.Categories"
               );

            AddArrayParameterToQuery(query, parameters, "id", "ID");

            // When set, the maxresults cap is not applied. For example, with maxresults=20 and
            // createdge present, every matching row is returned.
            bool advancedSearch = false;
            //for full text search indexing, ignore search criteria (this only applies to astute searches using the category combo)
            string categoryid = parameters.Get("category");
            // Only the presence of a category value matters here; the category restriction itself
            // is added by the disjointed-array call above.
            if (!string.IsNullOrEmpty(categoryid))
            {
                advancedSearch = true;
            }

            string startdate = parameters.Get("modifiedge");
            // A value made only of whitespace counts as absent.
            if (startdate != null && string.Empty != startdate.Trim())
            {
                try
                {
                    // Parsing uses the invariant culture, so the accepted day and month order does
                    // not depend on the server's locale.
                    query.Criteria.Add(Restrictions.Ge("ModifiedOn", DateTime.Parse(startdate, CultureInfo.InvariantCulture)));
                    advancedSearch = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(this, ex, "Cannot parse to long for parametar [modifiedge] with value [{0}]", startdate);
                    // The new exception replaces the parse error for the caller, and the original
                    // exception appears only in the log entry.
                    throw new Exception("Invalid value for parameter startdate.");
                }
            }
            string enddate = parameters.Get("modifiedle");
            if (enddate != null && string.Empty != enddate.Trim())
            {
                try
                {
                    query.Criteria.Add(Restrictions.Le("ModifiedOn", DateTime.Parse(enddate, CultureInfo.InvariantCulture)));
                    advancedSearch = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(this, ex, "Cannot parse to long for parametar [modifiedle] with value [{0}]", enddate);
                    throw new Exception("Invalid value for parameter enddate.");
                }
            }

            string startdatecreated = parameters.Get("createdge");
            if (startdatecreated != null && string.Empty != startdatecreated.Trim())
            {
                try
                {
                    query.Criteria.Add(Restrictions.Ge("CreatedOn", DateTime.Parse(startdatecreated, CultureInfo.InvariantCulture)));
                    advancedSearch = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(this, ex, "Cannot parse to long for parametar [createdge] with value [{0}]", startdatecreated);
                    throw new Exception("Invalid value for parameter startdate.");
                }
            }

            string enddatecreated = parameters.Get("createdle");
            if (enddatecreated != null && string.Empty != enddatecreated.Trim())
            {
                try
                {
                    query.Criteria.Add(Restrictions.Le("CreatedOn", DateTime.Parse(enddatecreated, CultureInfo.InvariantCulture)));
                    advancedSearch = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(this, ex, "Cannot parse to long for parametar [createdle] with value [{0}]", enddatecreated);
                    throw new Exception("Invalid value for parameter enddate.");
                }
            }

            string ns = parameters.Get("namespace");
            if (!string.IsNullOrEmpty(ns))
            {
                try
                {
                    // FindNamespaceByID matches only a non-deleted namespace. If the value does
                    // not parse as a long, the empty catch drops the namespace filter entirely.
                    query.Criteria.Add(Restrictions.Eq("Data.Parent", FindNamespaceByID(long.Parse(ns))));                                        
                }
                catch { }
            }

            string createdby = parameters.Get("createdby");
            if (!string.IsNullOrEmpty(createdby))
            {
                try
                {
                    // Matches the document's creator, while the next block matches only the user
                    // who modified it most recently.
                    query.Criteria.Add(Restrictions.Eq("CreatedBy.ID", long.Parse(createdby)));
                }
                catch { }
            }

            string lastmodifiedby = parameters.Get("lastmodifiedby");
            if (!string.IsNullOrEmpty(lastmodifiedby))
            {
                try
                {
                    query.Criteria.Add(Restrictions.Eq("ModifiedBy.ID", long.Parse(lastmodifiedby)));
                }
                catch { }
            }

            string modifiedby = parameters.Get("modifiedby");
            if (!string.IsNullOrEmpty(modifiedby))
            {
                // The inner join yields one row per matching history entry, and DistinctRootEntity
                // folds these back to one document each. The join is added before the ID is
                // parsed, so even with an unparseable ID only documents that have at least one
                // history entry remain.
                query.Criteria.CreateAlias("HistoryEntries", "he", JoinType.InnerJoin);
                query.Criteria.SetResultTransformer(CriteriaSpecification.DistinctRootEntity);
                try
                {
                    query.Criteria.Add(Restrictions.Eq("he.ModifiedBy.ID", long.Parse(modifiedby)));
                }
                catch { }
            }

            //////////////////////////////////add wildcard lucene query filters
            string documentName = parameters.Get("name");
            if (!string.IsNullOrEmpty(documentName))
            {
                // The name filter searches only ID and title. With AND as the default operator,
                // every term must match, so "printer setup" needs both words. A query the parser
                // cannot read throws its ParseException out of this method.
                Analyzer analyzer = new WhitespaceAndAtSymbolAnalyzer();
                MultiFieldQueryParser queryParser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new string[] { "ID", "Data.Title" }, analyzer);
                queryParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;

                Query luceneQuery = queryParser.Parse(ProcessLuceneQuerySyntax(documentName));

                query.Criteria.Add(new LuceneQueryExpression(luceneQuery));
            }

            string textsearch = parameters.Get("textsearch");
            // Searches body, keywords and note as well as ID and title. If name is also given,
            // both Lucene expressions are added and a document must satisfy both.
            if (!string.IsNullOrEmpty(textsearch))
            {
                Analyzer analyzer = new WhitespaceAndAtSymbolAnalyzer();
                MultiFieldQueryParser queryParser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, 
                    new string[] { 
                        "ID",
                        "Data.Title", 
                        "Data.Body", 
                        "Data.Keywords", 
                        "Data.Note"
                    }, analyzer);
                queryParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;

                Query luceneQuery = queryParser.Parse(ProcessLuceneQuerySyntax(textsearch));

                query.Criteria.Add(new LuceneQueryExpression(luceneQuery));
            }

            if (!advancedSearch)
            {
                // Int32.Parse throws on a non-numeric value, and a zero or negative value is
                // passed to SetMaxResults unchanged.
                string pageSize = parameters.Get("maxresults");
                if (!string.IsNullOrEmpty(pageSize))
                {
                    query.Criteria.SetMaxResults(Int32.Parse(pageSize));
                }
            }

            // Added last and without any condition, so these filters never return namespace
            // documents.
            query.Criteria.Add(Restrictions.Eq("Data.DocumentType", DocumentType.Article));
            query.Criteria.AddOrder(Order.Desc("ModifiedOn"));

            return query;
        }

        /// <summary>
        /// Finds a document in the specified namespace (not including namespace documents)
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="documentName"></param>
        /// <returns></returns>
        public Document FindByNamespaceAndDocumentName(Document parent, string documentName)
        {
            // The title must match exactly and the parent is compared as an entity. A null result
            // from the cast means no live match was found.
            CriteriaQuery query = CriteriaQuery.For<Document>();

            query.AddAnd(
                Restrictions.And(
                    Restrictions.Eq("Data.Parent", parent),
                    Restrictions.Eq("Data.Title", documentName)));
            query.AddAnd(Restrictions.Eq("Deleted", false));

            return DataRepository.FindUniqueResult(query) as Document;
        }

        /// <summary>
        /// Finds a document in the specified namespace (not including namespace documents)
        /// </summary>
        /// <param name="namespaceID"></param>
        /// <param name="documentID"></param>
        /// <returns></returns>
        public Document FindByNamespaceAndDocument(long namespaceID, long documentID)
        {
            // A missing or deleted namespace returns null without running the document query.
            Document ns = FindNamespaceByID(namespaceID);

            if (ns == null)
            {
                return null;
            }

            CriteriaQuery query = CriteriaQuery.For<Document>();

            query.AddAnd(
                Restrictions.And(
                    Restrictions.Eq("Data.Parent.ID", ns.ID),
                    Restrictions.Eq("ID", documentID)));
            query.AddAnd(Restrictions.Eq("Deleted", false));

            return DataRepository.FindUniqueResult(query) as Document;
        }

        /// <summary>
        /// Finds a deleted document in the specified namespace (not including namespace documents)
        /// </summary>
        /// <param name="namespaceID"></param>
        /// <param name="documentID"></param>
        /// <returns></returns>
        public Document FindDeletedByNamespaceAndDocument(long namespaceID, long documentID)
        {
            // Only the document has to be deleted; the namespace must still be live, because
            // FindNamespaceByID excludes deleted namespaces.
            Document ns = FindNamespaceByID(namespaceID);

            if (ns == null)
            {
                return null;
            }

            CriteriaQuery query = CriteriaQuery.For<Document>();

            query.AddAnd(Restrictions.Eq("Deleted", true));
            query.AddAnd(
                Restrictions.And(
                    Restrictions.Eq("Data.Parent.ID", ns.ID),
                    Restrictions.Eq("ID", documentID)));

            return DataRepository.FindUniqueResult(query) as Document;
        }

        /// <summary>
        /// Falls back in two steps. If the namespace is not a live namespace, the method returns
        /// the default namespace document configured in OptionsService. If the namespace is valid
        /// but holds no live article with that ID, it returns the namespace itself. For example, if
        /// namespace 5 exists and document 9 is not in it, the result is namespace 5.
        /// </summary>
        public Document FindByNamespaceAndDocumentOrReturnDefault(long namespaceID, long documentID)
        {
            CriteriaQuery namespaceQuery = CriteriaQuery.For<Document>();

            namespaceQuery.AddAnd(Restrictions.Eq("ID", namespaceID));
            namespaceQuery.AddAnd(Restrictions.Eq("Data.DocumentType", DocumentType.Namespace));
            namespaceQuery.AddAnd(Restrictions.Eq("Deleted", false));

            Document ns = DataRepository.FindUniqueResult(namespaceQuery) as Document;

            if (ns == null)
            {
                // The options service is resolved from the container on each call, not injected.
                OptionsService opts = IoC.Container.Resolve<OptionsService>();

                return GetByID(opts.DefaultNamespace);
            }

            CriteriaQuery query = CriteriaQuery.For<Document>();

            query.AddAnd(Restrictions.Eq("ID", documentID));
            query.AddAnd(Restrictions.Eq("Data.DocumentType", DocumentType.Article));
            // Limits the match to articles directly under this namespace, so an ID taken from
            // another namespace falls back to ns.
            query.AddAnd(Restrictions.Eq("Data.Parent", ns));
            query.AddAnd(Restrictions.Eq("Deleted", false));

            Document document = DataRepository.FindUniqueResult(query) as Document;

            if (document == null)
            {
                return ns;
            }

            return document;
        }

        /// <summary>
        /// No document type is checked, so the result includes every live child of that parent,
        /// namespace documents included.
        /// </summary>
        public IQueryResult FindByParent(long id)
        {
            CriteriaQuery query = CriteriaQuery.For<Document>();

            query.AddAnd(Restrictions.Eq("Data.Parent.ID", id));
            query.AddAnd(Restrictions.Eq("Deleted", false));
            return DataRepository.Find(query);
        }

        public IQueryResult FindRecentDocuments()
        {
            CriteriaQuery query = CriteriaQuery.For<Document>();

            // No row limit is set, so every approved live document is returned, newest
            // modification first.
            query.AddAnd(Restrictions.Eq("Data.Status", _documentStatusRepository.Approved));
            query.AddAnd(Restrictions.Eq("Deleted", false));
            query.AddOrderBy("ModifiedOn", OrderDirection.Desc);

            return DataRepository.Find(query);
        }


        public IList GetAllNamespaces()
        {
            CriteriaQuery query = CriteriaQuery.For<Document>();

            query.AddAnd(Restrictions.Eq("Data.DocumentType", DocumentType.Namespace));
            query.AddAnd(Restrictions.Eq("Deleted", false));
            // Descending order lists titles from Z to A.
            query.AddOrderBy("Data.Title", OrderDirection.Desc);

            return DataRepository.Find(query);
        }

        /// <summary>
        /// Uses only textsearch from the parameters; dates, maxresults and other keys are ignored
        /// here. The Lucene setup matches the textsearch branch of ConstructFilteredQuery.
        /// </summary>
        public IList GetFilteredNamespaces(NameValueCollection parameters)
        {
            FullTextQuery query = FullTextQuery.For<Document>();

            query.Criteria.Add(Restrictions.Eq("Data.DocumentType", DocumentType.Namespace));
            query.Criteria.Add(Restrictions.Eq("Deleted", false));

            string textsearch = parameters.Get("textsearch");
            if (!string.IsNullOrEmpty(textsearch))
            {
                Analyzer analyzer = new WhitespaceAndAtSymbolAnalyzer();
                MultiFieldQueryParser queryParser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, 
                    new string[] { 
                        "ID", 
                        "Data.Title", 
                        "Data.Body", 
                        "Data.Keywords", 
                        "Data.Note" 
                    }, analyzer);
                queryParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;

                Query luceneQuery = queryParser.Parse(ProcessLuceneQuerySyntax(textsearch));

                query.Criteria.Add(new LuceneQueryExpression(luceneQuery));
            }

            query.Criteria.AddOrder(Order.Desc("Data.Title"));

            return DataRepository.Find(query);
        }

        /// <summary>
        /// Gets the namespaces that are marked for deleted.
        /// </summary>
        /// <returns></returns>
        public IEnumerable GetAllDeletedNamespaces()
        {
            // Unlike GetAllNamespaces, this returns namespaces that are flagged as deleted, still
            // sorted by title descending.
            CriteriaQuery query = CriteriaQuery.For<Document>();

            query.AddAnd(Restrictions.Eq("Deleted", true));
            query.AddAnd(Restrictions.Eq("Data.DocumentType", DocumentType.Namespace));
            query.AddOrderBy("Data.Title", OrderDirection.Desc);

            return DataRepository.Find(query);
        }

        /// <summary>
        /// Finds a document of the DocumentType 'Namespace' with the specified ID.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public Document FindNamespaceByID(long id)
        {
            // ID alone is not enough: the document must also be of type Namespace and not deleted,
            // otherwise the result is null.
            CriteriaQuery query = CriteriaQuery.For<Document>();

            query.AddAnd(
                Restrictions.And(
                    Restrictions.Eq("Data.DocumentType", DocumentType.Namespace),
                    Restrictions.Eq("ID", id)));
            query.AddAnd(Restrictions.Eq("Deleted", false));

            return DataRepository.FindUniqueResult(query) as Document;
        }

        /// <summary>
        /// The deleted counterpart of FindNamespaceByID: a live namespace with this ID gives null
        /// here.
        /// </summary>
        public Document FindDeletedNamespaceByID(long id)
        {
            CriteriaQuery query = CriteriaQuery.For<Document>();

            query.AddAnd(Restrictions.Eq("Deleted", true));
            query.AddAnd(
                Restrictions.And(
                    Restrictions.Eq("Data.DocumentType", DocumentType.Namespace),
                    Restrictions.Eq("ID", id)));

            return DataRepository.FindUniqueResult(query) as Document;
        }
    }
}
