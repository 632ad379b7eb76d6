/*
 * Builds full-text searches over work order templates from request parameters, in one variant that
 * returns non-deleted templates and one that returns deleted ones. Both variants share one query
 * builder and differ only in the Deleted restriction they add afterwards. The builder adds one
 * restriction for each optional parameter present: tag, status, priority, user, team, contact,
 * account, category, attached incident and free text. It then orders results by Name ascending and
 * applies an optional result limit. Index passes the entity type to the shared indexer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.Localization;
using Lucene.Net.Analysis;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using NHibernate.Criterion;
using NHibernate.Search;
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.HelpDesk.Search;

namespace Renridor.ServiceDesk.HelpDesk
{
    [Serializable]
    [Component]
    public class WorkOrderTemplateRepository : RepositoryBase<WorkOrderTemplate>
    {
        public WorkOrderTemplateRepository(IDataRepository dataRepository) : base(dataRepository) { }
        protected WorkOrderTemplateRepository()
        {
        }

        public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
        {
            FullTextSearchIndexer.IndexEntity<WorkOrderTemplate>(DataRepository, progress, finishAt);
        }

        /// <summary>
        /// Gets not deleted WorkOrderTemplates matching the filter
        /// </summary>
        public IQueryResult GetByFilter(NameValueCollection parameters)
        {
            //moramo prvo da incijaliziramo parametre za filter
            FullTextQuery luceneQuery = ConstructFilteredQuery(parameters);
            luceneQuery.Criteria.Add(Restrictions.Eq("Deleted", false));
            return DataRepository.Find(luceneQuery);
        }

        /// <summary>
        /// Same filters as GetByFilter, but it keeps only templates marked deleted.
        /// </summary>
        public IEnumerable GetDeletedByFilter(NameValueCollection parameters)
        {
            //moramo prvo da incijaliziramo parametre za filter
            FullTextQuery luceneQuery = ConstructFilteredQuery(parameters);
            luceneQuery.Criteria.Add(Restrictions.Eq("Deleted", true));
            return DataRepository.Find(luceneQuery);
        }

        /// <summary>
        /// Builds the query without any Deleted restriction, so callers must add one. Parameters
        /// that are absent add nothing.
        /// </summary>
        private FullTextQuery ConstructFilteredQuery(NameValueCollection parameters)
        {
            FullTextQuery luceneQuery = FullTextQuery.For<WorkOrderTemplate>();
            
            #region tags

            string tag = parameters.Get("tag");
            // A tag made only of whitespace counts as absent, and the signed-in user's ID goes
            // with the tag.
            if (tag != null && tag.Trim() != string.Empty)
            {
                IdentityContext identity = IoC.Container.Resolve<IdentityContext>();
                AddTagToQuery(luceneQuery, identity.AuthenticatedUser.ID, (int)EntityType.WorkorderTemplate, tag);
            }
            #endregion

            #region simple parameters
            WorkOrderStatusRepository statusRepository = IoC.Container.Resolve<WorkOrderStatusRepository>();
            int statusID;
            // A status that is not a number, or an ID that GetByID doesn't find, is skipped
            // without error.
            if (int.TryParse(parameters.Get(WorkOrdersQueryVariables.Status.ToString()), out statusID))
            {
                WorkOrderStatus status = statusRepository.GetByID(statusID);
                if (status != null)
                {
                    luceneQuery.Criteria.Add(Restrictions.Eq("Data.Status", status));
                }
            }
            
            int priorityID;
            if (int.TryParse(parameters.Get(IncidentsQueryVariables.Priority.ToString()), out priorityID))
            {
                // Any integer is cast straight to Priority; no lookup checks it.
                Priority priority = (Priority)priorityID;
                luceneQuery.Criteria.Add(Restrictions.Eq("Data.Priority", priority));
            }
            
            AddParameterToQuery(luceneQuery, parameters, WorkOrderTemplatesQueryVariables.User.ToString(), "Data.User.ID");
            AddParameterToQuery(luceneQuery, parameters, WorkOrderTemplatesQueryVariables.Team.ToString(), "Data.Team.ID");
            AddParameterToQuery(luceneQuery, parameters, WorkOrdersQueryVariables.Contact.ToString(), "Data.Contact.ID");
            AddParameterToQuery(luceneQuery, parameters, WorkOrdersQueryVariables.Account.ToString(), "Data.Account.ID");
            AddDisjointedArrayParameterToQuery(luceneQuery, parameters, IncidentsQueryVariables.Category.ToString(), "Data.Categories");
            #endregion

            #region incident ID
            // The incident must parse as a long. A value like "abc" is logged and rethrown as an
            // Exception.
            if (parameters["incident"] != null)
            {
                long incidentId;
                try
                {
                    incidentId = Convert.ToInt64(parameters["incident"]);
                }
                catch (Exception err)
                {
                    Logger.Error(this, err, "Cannot parse to long for \"Incident ID\" with value [{0}]", parameters["incident"]);
                    throw new Exception("Invalid value for parameter incident!");
                }
                // Matches are found in memory by loading all templates and keeping those whose
                // attached incident has the given ID. The query is then restricted to those IDs.
                WorkOrderTemplateRepository templateRepository = IoC.Container.Resolve<WorkOrderTemplateRepository>();
                var templates = templateRepository.GetAll();
                List<long> finalResults = new List<long>();
                foreach (WorkOrderTemplate template in templates)
                {
                    if (template.Data.AttachedToIncident != null && template.Data.AttachedToIncident.ID == incidentId)
                    {
                        finalResults.Add(template.ID);
                    }
                }
                luceneQuery.Criteria.Add(
                    NHibernate.Criterion.Restrictions.In("ID", finalResults)
                );
            }
            #endregion

            #region Text Search
            string luceneQueryText = parameters.Get("textsearch");
            if (!string.IsNullOrEmpty(luceneQueryText))
            {
                var analyzer = new WhitespaceAndAtSymbolAnalyzer();  
                // Free text is searched in ID, Name and Data.Title with AND as the default
                // operator, so every term must match in one of those fields.
                var queryParser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new[] { "ID", "Name", "Data.Title" }, analyzer);
                queryParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
                Query query = queryParser.Parse(ProcessLuceneQuerySyntax(luceneQueryText)); // Construct query

                luceneQuery.Criteria.Add(
                    new LuceneQueryExpression(query)
                );
            }
            #endregion

            luceneQuery.Criteria.AddOrder(NHibernate.Criterion.Order.Asc("Name"));

            // A present maxresults value must parse as an int, or int.Parse throws. For example,
            // "20" caps the result at twenty rows.
            string maxResults = parameters.Get("maxresults");
            if (!string.IsNullOrEmpty(maxResults))
            {
                luceneQuery.Criteria.SetMaxResults(int.Parse(maxResults)); 
            }    

            return luceneQuery;
        }
    }
}
