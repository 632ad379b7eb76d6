/*
 * Finds history entries for a document or for a namespace. Each method resolves DocumentRepository
 * from the container, fetches the target Document, and builds a criteria query that keeps only
 * entries whose Document.ID equals that document's ID. Document lookups go through
 * FindByNamespaceAndDocumentOrReturnDefault, and namespace lookups go through FindNamespaceByID.
 * The filtered variants also read a textsearch value from the request variables and split it on
 * spaces. They add one condition per word, so every word must occur in the title or the body.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using NHibernate.Criterion;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.Documents
{
    [Component]
    [Serializable]
    public class DocumentHistoryEntryRepository : RepositoryBase<DocumentHistoryEntry>
    {
        public DocumentHistoryEntryRepository(IDataRepository dataRepository) : base(dataRepository){}
        
        public IList FindDocumentHistory(long namespaceID, long documentID)
        {
            DocumentRepository documentRepository = IoC.Container.Resolve <DocumentRepository>();
            // The query filters on the returned document's ID, so if a default document comes
            // back, its history is what gets listed.
            Document document = documentRepository.FindByNamespaceAndDocumentOrReturnDefault(namespaceID, documentID);

            CriteriaQuery query = CriteriaQuery.For<DocumentHistoryEntry>();
            query.AddAnd(Restrictions.Eq("Document.ID", document.ID));
            
            return DataRepository.Find(query);

        }

        public IList FindFilteredDocumentHistory(long namespaceID, long documentID, NameValueCollection queryValueVariables)
        {
            DocumentRepository documentRepository = IoC.Container.Resolve<DocumentRepository>();
            Document document = documentRepository.FindByNamespaceAndDocumentOrReturnDefault(namespaceID, documentID);

            CriteriaQuery query = CriteriaQuery.For<DocumentHistoryEntry>();
            query.AddAnd(Restrictions.Eq("Document.ID", document.ID));

            // Get returns null when there is no textsearch key, and null or empty text leaves only
            // the document restriction.
            string textConstraint = queryValueVariables.Get("textsearch");
            if (!(String.IsNullOrEmpty(textConstraint)))
            {
                // Example: "printer jam" yields two words, giving (title like %printer% or body
                // like %printer%) and (title like %jam% or body like %jam%).
                var splitContentParts = textConstraint.Split(' ');
                foreach (string contentPart in splitContentParts)
                {
                    // Only the title side uses InsensitiveLike; the body side uses plain Like, so
                    // its case handling is left to the database.
                    ICriterion orCriteria = Restrictions.InsensitiveLike("Data.Title", contentPart, MatchMode.Anywhere);
                    orCriteria=Restrictions.Or(orCriteria, Restrictions.Like("Data.Body", contentPart, MatchMode.Anywhere));
                    query.AddAnd(orCriteria);
                }

            }

            return DataRepository.Find(query);
        }



        public IList FindNamespaceHistory(long namespaceID)
        {
            DocumentRepository documentRepository = IoC.Container.Resolve<DocumentRepository>();
            // The namespace is itself loaded as a Document and its own ID is the filter, so the
            // entries listed are those recorded against the namespace document.
            Document document = documentRepository.FindNamespaceByID(namespaceID);

            CriteriaQuery namespaceQuery = CriteriaQuery.For<DocumentHistoryEntry>();
            namespaceQuery.AddAnd(Restrictions.Eq("Document.ID", document.ID));

            return DataRepository.Find(namespaceQuery);
        }

        public IList FindFilteredNamespaceHistory(long namespaceID, NameValueCollection queryValueVariables)
        {
            DocumentRepository documentRepository = IoC.Container.Resolve<DocumentRepository>();
            Document document = documentRepository.FindNamespaceByID(namespaceID);


            CriteriaQuery namespaceQuery = CriteriaQuery.For<DocumentHistoryEntry>();
            namespaceQuery.AddAnd(Restrictions.Eq("Document.ID", document.ID));

            
            string textConstraint = queryValueVariables.Get("textsearch");
            if (!(String.IsNullOrEmpty(textConstraint)))
            {
                var splitContentParts = textConstraint.Split(' ');
                foreach (string contentPart in splitContentParts)
                {
                    ICriterion orCriteria = Restrictions.InsensitiveLike("Data.Title", contentPart, MatchMode.Anywhere);
                    orCriteria = Restrictions.Or(orCriteria, Restrictions.Like("Data.Body", contentPart, MatchMode.Anywhere));
                    namespaceQuery.AddAnd(orCriteria);
                }
            }
            return DataRepository.Find(namespaceQuery);
        }

        
    }
}
