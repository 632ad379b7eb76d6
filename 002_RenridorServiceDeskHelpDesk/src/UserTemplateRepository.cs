/*
 * Builds filtered, name-ordered searches over user templates that are not deleted, and lists
 * templates by their deleted flag with plain HQL. GetFiltered starts one full-text query, and each
 * optional request parameter adds its own restriction: tag, account and team business units,
 * categories, an email query and a free-text query over many contact fields. Business-unit filters
 * are worked out in memory over templates loaded from a repository resolved from the container,
 * and are then passed to the query as a list of IDs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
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
    public class UserTemplateRepository : RepositoryBase<UserTemplate>
    {
        
        #region Constructors
        public UserTemplateRepository(IDataRepository dataRepository) : base(dataRepository) { }
        #endregion

        /// <summary>
        /// Hands the UserTemplate type to the shared indexer, together with the caller's progress
        /// tracker and the time by which indexing is meant to stop.
        /// </summary>
        public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
        {
            FullTextSearchIndexer.IndexEntity<UserTemplate>(DataRepository, progress, finishAt);
        }



        /// <summary>
        /// Gets Users not deleted Templates
        /// </summary>
        public virtual IList GetAllNotDeletedTemplates()
        {
            return DataRepository.Find(new HqlQuery("FROM UserTemplate ut WHERE ut.Deleted=false"));
        }

        public virtual IEnumerable GetAllDeletedTemplates()
        {
            return DataRepository.Find(new HqlQuery("FROM UserTemplate ut WHERE ut.Deleted = true"));
        }

        /// <summary>
        /// Every parameter is optional, and an absent or empty one adds nothing. Whatever is
        /// chosen, deleted templates are excluded and results are ordered by Name ascending.
        /// </summary>
        public IQueryResult GetFiltered(NameValueCollection parameters)
        {
            //moramo prvo da incijaliziramo parametre za filter
            FullTextQuery luceneQuery = FullTextQuery.For<UserTemplate>();
            
            #region tags
            
            string tag = parameters.Get("tag");
            // A tag made only of whitespace counts as absent. The signed-in user's ID is passed
            // along with the tag.
            if (tag != null && tag.Trim() != string.Empty)
            {
                IdentityContext identity = IoC.Container.Resolve<IdentityContext>();
                AddTagToQuery(luceneQuery, identity.AuthenticatedUser.ID, (int)EntityType.UserTemplate, tag);
            }
            #endregion
  
            // All templates are loaded here, even when neither account nor team is given, and both
            // business-unit filters below share them.
            UserTemplateRepository userTemplateRepository = IoC.Container.Resolve<UserTemplateRepository>();

            var templates = userTemplateRepository.GetAll();

            #region business units
            // The parameter name also serves as the lowercase business-unit type it must match.
            // For example, "account" keeps templates that have a business unit of type Account
            // whose ID equals the parameter value.
            HelperFunctionForBusinessUnitId(luceneQuery, templates, parameters, "account");
            HelperFunctionForBusinessUnitId(luceneQuery, templates, parameters, "team");
            #endregion


            #region Category
            
            AddDisjointedArrayParameterToQuery(luceneQuery, parameters, IncidentsQueryVariables.Category.ToString(), "Data.Categories");
            #endregion

            #region email
            
            string luceneEmailQuery = parameters.Get(IncidentsQueryVariables.Email.ToString());
            if (!string.IsNullOrEmpty(luceneEmailQuery))
            {
                // The email query is parsed against the single field Data.Email with AND as the
                // default operator, so "smith corp" needs both terms.
                var analyzer = new WhitespaceAndAtSymbolAnalyzer();
               
                var queryParser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new[] {"Data.Email"}, analyzer);
                queryParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
                Query query = queryParser.Parse(ProcessLuceneQuerySyntax(luceneEmailQuery)); 
                
                luceneQuery.Criteria.Add(
                    new LuceneQueryExpression(query)
                );
            }
            #endregion

            #region textsearch
            
            // With AND as the default operator, each term must match in at least one listed field.
            // For example, "Anna Berlin" needs one field holding Anna and one holding Berlin.
            string luceneQueryText = parameters.Get("textsearch");
            if (!string.IsNullOrEmpty(luceneQueryText))
            {
                var analyzer = new WhitespaceAndAtSymbolAnalyzer();
                var queryParser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new[] {"ID", "Name", "UserName", "Data.FirstName", "Data.LastName", 
                "Data.Description", "Data.TelephoneNumber", "Data.Office", "Data.Email", "Data.WebPage", "Data.Street", "Data.PoBox", "Data.City",
                "Data.StateProvince", "Data.ZipPostalCode", "Data.TelephoneHome", "Data.TelephonePage", "Data.TelephoneMobile", "Data.TelephoneFax", "Data.Title",
                "Data.Notes"}, analyzer);
                queryParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
                Query query = queryParser.Parse(ProcessLuceneQuerySyntax(luceneQueryText)); // Construct query

                luceneQuery.Criteria.Add(
                    new LuceneQueryExpression(query)
                );
            }
            #endregion
            luceneQuery.Criteria.Add(Restrictions.Eq("Deleted", false));
            luceneQuery.Criteria.AddOrder(NHibernate.Criterion.Order.Asc("Name"));
            return DataRepository.Find(luceneQuery);
        }

        /// <summary>
        /// Adds an ID restriction only when the named parameter is present, reading
        /// Data.BusinessUnits of every template passed in.
        /// </summary>
        public void HelperFunctionForBusinessUnitId(FullTextQuery query, IList userTemplates, NameValueCollection parameters, string businessUnitParameter)
        {
           
            if (parameters[businessUnitParameter] != null)
            {
                long businessUnitId;
                // A value that Convert.ToInt64 rejects, such as "abc", an empty string or a number
                // out of the long range, is logged and rethrown as an Exception that names the
                // parameter and the value.
                try
                {
                    businessUnitId = Convert.ToInt64(parameters[businessUnitParameter]);
                }
                catch (Exception err)
                {
                    Logger.Error(this, err, "Cannot parse to long for parametar [{0}] with value [{1}]", businessUnitParameter, parameters[businessUnitParameter]);
                    throw new Exception(string.Format("Invalid value for parameter {0}, \"{1}\" !", businessUnitParameter, parameters[businessUnitParameter]));
                }
                List<long> finalResults = new List<long>();
                foreach (UserTemplate template in userTemplates)
                {
                    foreach (BusinessUnit business in template.Data.BusinessUnits)
                    {
                        // The enum name is lowercased, so this only matches when
                        // businessUnitParameter is lowercase. The break adds each template's ID at
                        // most once, even when several of its units match.
                        if (business.ID == businessUnitId && business.BusinessUnitType.ToString().ToLower() == businessUnitParameter)
                        {
                            finalResults.Add(template.ID);
                            break;
                        }
                    }
                }
                query.Criteria.Add(
                    NHibernate.Criterion.Restrictions.In("ID", finalResults)
                );
            }
        }
    }
}
