/*
 * Loads and searches business unit templates through the injected data repository. Index passes
 * the whole entity type to the full-text indexer with a progress sink and a deadline. The two HQL
 * methods fetch non-deleted templates, optionally of one type. The filtered methods build a
 * full-text query from request-style name/value parameters. GetFiltered and GetDeletedAndFiltered
 * share ConstructFilteredQuery and differ only in the Deleted restriction they add afterwards.
 * Member and role filters are resolved in memory against GetAllByType and turned into ID lists,
 * while email and free-text filters become Lucene queries added to the same criteria.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using Lucene.Net.Analysis;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using NHibernate.Criterion;
using NHibernate.Search;
using Renridor.ServiceDesk.HelpDesk.Search;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk
{
    [ Serializable ]
    [ Component ]
    public class BusinessUnitTemplateRepository : RepositoryBase< BusinessUnitTemplate >
    {
        public BusinessUnitTemplateRepository( IDataRepository dataRepository ) : base( dataRepository ) { }

        public void Index( FullTextSearchIndexerProgress progress, DateTime finishAt )
        {
            FullTextSearchIndexer.IndexEntity< BusinessUnitTemplate >( DataRepository, progress, finishAt );
        }

        public virtual IList GetAllNotDeleted()
        {
            return DataRepository.Find( new HqlQuery("FROM BusinessUnitTemplate but WHERE but.Deleted=false") );
        }

        public virtual IList GetAllByType( BusinessUnitType type )
        {
            // The enum is cast to long and concatenated as a numeric literal, so a type whose
            // value is 2 ends the query with "but.BusinessUnitType=2".
            return DataRepository.Find( new HqlQuery("FROM BusinessUnitTemplate but WHERE but.Deleted=false AND but.BusinessUnitType="+((long) type) ));
        }

        public IQueryResult GetFiltered( BusinessUnitType businessUnitType,
                                         NameValueCollection parameters )
        {
            FullTextQuery query = ConstructFilteredQuery( businessUnitType, parameters);
            // The Deleted restriction is added after construction, so the same query builder
            // serves both the deleted and the non-deleted listings.
            query.Criteria.Add(Restrictions.Eq("Deleted", false));

            return DataRepository.Find(query);
        }

        public IEnumerable GetDeletedAndFiltered( BusinessUnitType businessUnitType,
                                                  NameValueCollection parameters )
        {
            FullTextQuery query = ConstructFilteredQuery(businessUnitType, parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", true));

            return DataRepository.Find(query);
        }

        public FullTextQuery ConstructFilteredQuery( BusinessUnitType businessUnitType,
                                                     NameValueCollection parameters )
        {
            FullTextQuery query = FullTextQuery.For< BusinessUnitTemplate >();
            // The query is limited to the requested unit type before any optional parameter is
            // applied.
            query.Criteria.Add(Restrictions.Eq("BusinessUnitType", businessUnitType));

            string tag = parameters.Get("tag");
            // A missing or whitespace-only tag skips tag filtering. Otherwise the tag's entity
            // type is AccountTemplate for accounts and TeamTemplate for every other unit type, and
            // it is scoped to the authenticated user's ID.
            if (tag != null && tag.Trim() != string.Empty)
            {
                EntityType entityType;
                if (businessUnitType == BusinessUnitType.Account)
                {
                    entityType = EntityType.AccountTemplate;
                }
                else
                {
                    entityType = EntityType.TeamTemplate;
                }
                IdentityContext identityContext = IoC.Container.Resolve<IdentityContext>();
                AddTagToQuery(query, identityContext.AuthenticatedUser.ID, (int)entityType, tag);
            }


            // Only non-deleted templates of this type, fetched through GetAllByType on a
            // container-resolved repository, are candidates for the member and role filters below.
            // This list is loaded even when neither parameter is present.
            BusinessUnitTemplateRepository businessUnitTemplateRepository = IoC.Container.Resolve<BusinessUnitTemplateRepository>();
            IList businessUnitTemplates = businessUnitTemplateRepository.GetAllByType( businessUnitType );

            if(parameters["member"] != null)
            {
                long memberUserId;
                try
                {
                    // A non-numeric or out-of-range value is logged with its raw text and then
                    // replaced by a generic exception, so the caller sees only the message and not
                    // the original exception.
                    memberUserId = Convert.ToInt64(parameters["member"]);
                }
                catch (Exception exc)
                {
                    Logger.Error( this, exc, "Exception while parsing long for parameter \"member\" with value [{0}]", parameters[ "member" ] );
                    throw new Exception( "Invalid value for parameter member !"  );
                }

                // Collects each template that has the user among its Members. The break stops at
                // the first match, so each template ID is added at most once. For example,
                // member=7 with template 1 (members 3 and 7) and template 2 (member 5) yields [1].
                List< long > filteredBuTemplateIds = new List< long >();
                foreach (BusinessUnitTemplate businessUnitTemplate in businessUnitTemplates)
                {
                    foreach (User user in businessUnitTemplate.Members)
                    {
                        if (user.ID == memberUserId)
                        {
                            filteredBuTemplateIds.Add( businessUnitTemplate.ID );
                            break;
                        }
                    }
                }

                // When both member and role are given, each adds its own ID restriction to the
                // same criteria.
                query.Criteria.Add(Restrictions.In( "ID", filteredBuTemplateIds ));
            }

            if (parameters["role"] != null)
            {
                long roleId;
                try
                {
                    roleId = Convert.ToInt64(parameters["role"]);
                }
                catch (Exception exc)
                {
                    Logger.Error( this, exc, "Exception while parsing long for parameter \"role\" with value [{0}]", parameters[ "role" ] );
                    throw new Exception( "Invalid value for parameter role !"  );
                }

                // This is the same in-memory scan as the member filter, but it matches on role ID
                // among each template's Roles.
                List< long > filteredBuTemplateIds = new List< long >();
                foreach (BusinessUnitTemplate businessUnitTemplate in businessUnitTemplates)
                {
                    foreach (Role role in businessUnitTemplate.Roles)
                    {
                        if (role.ID == roleId)
                        {
                            filteredBuTemplateIds.Add( businessUnitTemplate.ID );
                            break;
                        }
                    }
                }

                query.Criteria.Add(Restrictions.In( "ID", filteredBuTemplateIds ));
            }

            // The category parameter is read under the name of IncidentsQueryVariables.Category
            // and applied to the Categories property.
            AddDisjointedArrayParameterToQuery(query, parameters,
                IncidentsQueryVariables.Category.ToString(),
                "Categories");

            string email = parameters.Get("email");
            if ( !string.IsNullOrEmpty( email ) )
            {
                // Email is parsed with the whitespace-and-@ analyzer against the Email field only.
                // AND as the default operator means every term in the input must match.
                Analyzer analyzer = new WhitespaceAndAtSymbolAnalyzer();
                MultiFieldQueryParser queryParser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, 
                    new[]{ "Email" },
                    analyzer);

                queryParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
                Lucene.Net.Search.Query queryLuc = queryParser.Parse( ProcessLuceneQuerySyntax( email ) );
                query.Criteria.Add( new LuceneQueryExpression( queryLuc ) );
            }

            string textSearch = parameters.Get("textsearch");
            // Free text is searched across all the listed fields at once. With AND as the default
            // operator, each term must appear in at least one field, so "north 5551" needs both
            // terms matched somewhere.
            if ( !string.IsNullOrEmpty( textSearch ) )
            {
                Analyzer analyzer = new WhitespaceAndAtSymbolAnalyzer();
                MultiFieldQueryParser queryParser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, 
                    new[]{
                        "ID",
                        "Name",
                        "BusinessUnitName",
                        "Division",
                        "WebSiteUrl",
                        "MainPhone",
                        "OtherPhone",
                        "Fax",
                        "Email",
                        "Street",
                        "City",
                        "StateProvince",
                        "PostalCode",
                        "Note",
                    },
                    analyzer);

                queryParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
                Lucene.Net.Search.Query queryLuc = queryParser.Parse( ProcessLuceneQuerySyntax( textSearch ) );
                query.Criteria.Add( new LuceneQueryExpression( queryLuc ) );
            }

            // Results are ordered by Name ascending, whatever the parameters are.
            query.Criteria.AddOrder(Order.Asc("Name"));

            string maxResults = parameters.Get("maxresults");
            if ( !string.IsNullOrEmpty( maxResults ))
            {
                // int.Parse throws on a non-numeric value, and unlike member and role, that
                // exception is not caught here.
                query.Criteria.SetMaxResults(int.Parse(maxResults));
            }

            return query;
        }

    }

}
