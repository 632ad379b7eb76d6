/*
 * Reads IncidentHistoryEntry records through the injected data repository, using NHibernate
 * criteria, HQL and Lucene-backed full-text queries, and rebuilds their search index. The filter
 * methods share ConstructFilteredQuery, which turns a NameValueCollection of request parameters
 * into restrictions, an optional text search, newest-modified-first ordering and an optional row
 * cap. ConstructFilteredQueryByTeams adds a team OR on top of that. Each caller then inner-joins
 * the owning Incident and keeps only entries whose incident is, or is not, deleted. The id lookups
 * limited to teams build the same team OR by hand and combine it with the id through AND.
 */
#region Usings

using System;
using System.Collections;
using System.Collections.Specialized;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.HelpDesk.Search;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Lucene.Net.Analysis;
using Lucene.Net.QueryParsers.Classic;
using NHibernate.Criterion;

#endregion Usings

namespace Renridor.ServiceDesk.HelpDesk
{
   [Serializable]
   [Component()]
   public class IncidentHistoryEntryRepository : RepositoryBase<IncidentHistoryEntry>
   {
      #region Constructors

      /// <summary>
      /// The IDataRepository is handed to the base class and is used below through DataRepository
      /// for every query.
      /// </summary>
      public IncidentHistoryEntryRepository( IDataRepository dataRepository ) : base( dataRepository ) { }

      #endregion Constructors

      #region Methods

         /// <summary>
         /// Rebuilds the full-text index for this entity type by passing the data repository, the
         /// progress object and the finishAt time to FullTextSearchIndexer.IndexEntity.
         /// </summary>
         public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
       {
           FullTextSearchIndexer.IndexEntity<IncidentHistoryEntry>(DataRepository, progress, finishAt); 
       }      

      public IList GetByFilter( NameValueCollection parameters )
      {
         FullTextQuery filteredQuery = ConstructFilteredQuery(parameters);
         // The inner join under alias i lets the next line test the incident's Deleted flag. It
         // also leaves out any entry that has no incident.
         filteredQuery.Criteria.
            CreateAlias("Incident", "i", NHibernate.SqlCommand.JoinType.InnerJoin);
         filteredQuery.Criteria.Add(Restrictions.Eq("i.Deleted", false));
         return DataRepository.Find( filteredQuery );
      }

        /// <summary>
        /// Same as GetByFilter, except that it keeps entries whose incident is deleted.
        /// </summary>
        public virtual IEnumerable GetDeletedByFilter( NameValueCollection parameters )
        {            
                FullTextQuery filteredQuery = ConstructFilteredQuery(parameters);
            filteredQuery.Criteria.
               CreateAlias( "Incident", "i", NHibernate.SqlCommand.JoinType.InnerJoin );
            filteredQuery.Criteria.Add( Restrictions.Eq("i.Deleted", true) );
               return DataRepository.Find( filteredQuery );            
        }

        /// <summary>
        /// Team restrictions are joined with OR, then combined with AND on the incident id. An
        /// empty teams array matches no team, so nothing is returned.
        /// </summary>
        public virtual IEnumerable GetDeletedByIdByTeam( long id, long[] teams ) 
        {
            CriteriaQuery query = CriteriaQuery.For<IncidentHistoryEntry>( );
            ICriterion incidentCriterion = Restrictions.Eq( "Incident.ID", id );            
            ICriterion teamCriterion = null;
            foreach ( long team in teams )
            {
                if ( teamCriterion == null) {
                teamCriterion = Restrictions.Eq( "Data.Team.ID", team ); }
                else
                {
                    teamCriterion = Restrictions.Or(teamCriterion, Restrictions.Eq( "Data.Team.ID", team ));
                }
            }
            // With teams {3, 7} this gives Incident.ID = id AND (Data.Team.ID = 3 OR Data.Team.ID
            // = 7). The empty Disjunction stands in when no team was added.
            query.AddAnd( Restrictions.And( incidentCriterion, teamCriterion ?? Restrictions.Disjunction() ) );
            // The deleted test is on the joined incident, not on the entry's own Deleted property.
            query.Criteria.CreateAlias( "Incident", "ihe", NHibernate.SqlCommand.JoinType.InnerJoin );
            query.AddAnd(Restrictions.Eq("ihe.Deleted", true) );
            return DataRepository.Find( query );
         }

         /// <summary>
         /// Applies the full parameter filter plus the team OR, then keeps entries whose incident
         /// is deleted.
         /// </summary>
         public virtual IEnumerable GetDeletedByTeamByFilter(long[] teams, NameValueCollection parameters )
         {
            FullTextQuery filteredQuery = ConstructFilteredQueryByTeams(teams, parameters);
            filteredQuery.Criteria.
                CreateAlias("Incident", "ihe", NHibernate.SqlCommand.JoinType.InnerJoin);
            filteredQuery.Criteria.Add(Restrictions.Eq("ihe.Deleted", true));
            return DataRepository.Find( filteredQuery );
         }

            /// <summary>
            /// Finds one entry by its own ID, but only if it belongs to one of the given teams and
            /// the entry itself is not marked deleted. Unlike the filter methods, no join to
            /// Incident is made.
            /// </summary>
            public virtual IQueryResult GetByIdByTeam( long id, long[] teams )
            {
                CriteriaQuery query = CriteriaQuery.For<IncidentHistoryEntry> ( );
                ICriterion entryCriterion = Restrictions.Eq( "ID", id );
                ICriterion teamCriterion = null;
                foreach( long team in teams )
                {
                    if( teamCriterion == null ) {
                        teamCriterion = Restrictions.Eq( "Data.Team.ID", team );
                    }
                    else
                    {
                        teamCriterion = Restrictions.Or( teamCriterion , Restrictions.Eq( "Data.Team.ID", team ) );
                    }
                }
                query.AddAnd( Restrictions.And( entryCriterion, teamCriterion ?? Restrictions.Disjunction() ) );
                query.AddAnd( Restrictions.Eq("Deleted", false) );
                return( DataRepository.Find( query ) );
            }

        /// <summary>
        /// Returns every entry of the given incident once that incident is deleted, with no team
        /// limit. The id is bound as the named HQL parameter :id rather than spliced into the query
        /// text.
        /// </summary>
        public virtual IEnumerable GetDeletedById( long id )
        {
            return DataRepository.Find( new HqlQuery( "FROM IncidentHistoryEntry ihe WHERE ihe.Incident.ID = :id AND ihe.Incident.Deleted = true" , "id" , id ) );
        }

        /// <summary>
        /// Lists the entries of one incident that belong to any of the given teams, checking the
        /// entry's own Deleted flag. An empty teams array yields no rows.
        /// </summary>
        public virtual IList GetByIncidentIdByTeam(long id, long[] teams)
        {
           CriteriaQuery query = CriteriaQuery.For<IncidentHistoryEntry>( );
            ICriterion incidentCriterion = Restrictions.Eq( "Incident.ID", id );
            ICriterion teamCriterion = null;
            foreach( long team in teams )
            {
                if( teamCriterion == null ) {
                    teamCriterion = Restrictions.Eq( "Data.Team.ID", team );
                }
                else
                {
                    teamCriterion = Restrictions.Or( teamCriterion , Restrictions.Eq( "Data.Team.ID", team ) );
                }
            }
            query.AddAnd( Restrictions.And( incidentCriterion, teamCriterion ?? Restrictions.Disjunction() ) );
            query.AddAnd( Restrictions.Eq("Deleted", false) );
            return DataRepository.Find( query );
        }

         /// <summary>
         /// Counterpart of GetDeletedByTeamByFilter for incidents that are not deleted.
         /// </summary>
         public virtual IList GetByTeamByFilter(long[] teams, NameValueCollection parameters )
         {
            FullTextQuery filteredQuery = ConstructFilteredQueryByTeams(teams, parameters);
            filteredQuery.Criteria.
                CreateAlias("Incident", "ihe", NHibernate.SqlCommand.JoinType.InnerJoin);
            filteredQuery.Criteria.Add(Restrictions.Eq("ihe.Deleted", false));
            return DataRepository.Find( filteredQuery );
         }

            /// <summary>
            /// Builds the shared full-text query from the request parameters. Each Add...ToQuery
            /// call takes the parameter key first and the property path second. Explicit date
            /// bounds that fail DateTime.Parse are logged and rethrown as a plain Exception, which
            /// ends the build. The result is always ordered by ModifiedOn descending, and callers
            /// may still add restrictions to its Criteria before running it.
            /// </summary>
            protected FullTextQuery ConstructFilteredQuery( NameValueCollection parameters )
            {
                FullTextQuery filteredQuery = FullTextQuery.For<IncidentHistoryEntry>( );

                // The Incident.ID key is used verbatim, while most other keys come from
                // IncidentsQueryVariables names.
                AddArrayParameterToQuery( filteredQuery, parameters, "Incident.ID", "Incident.ID" );

                AddArrayParameterToQuery( filteredQuery, parameters, IncidentsQueryVariables.Status.ToString() , "Data.Status" );
                AddArrayParameterToQuery( filteredQuery, parameters, IncidentsQueryVariables.Priority.ToString() , "Data.Priority" );

                AddDateTimeRangeFilterToQuery( filteredQuery, parameters, "CreatedOn" , IncidentsQueryVariables.Created.ToString() );
                AddDateTimeRangeFilterToQuery( filteredQuery, parameters, "EndedOn" , IncidentsQueryVariables.Ended.ToString() );

                int priority;
                // When the Priority value is a single integer, it is also added as an exact match
                // cast to the Priority enum. For example, "2" adds Data.Priority = (Priority)2,
                // while a value that int.TryParse rejects adds nothing here.
                if ( int.TryParse( parameters.Get( IncidentsQueryVariables.Priority.ToString() ) , out priority  ) )
                {
                    filteredQuery.Criteria.Add ( Restrictions.Eq( "Data.Priority", (Priority)priority ));
                }
                // The same three date properties are also read under the literal keys created,
                // modified and ended, besides the enum-named keys above.
                AddDateTimeRangeFilterToQuery( filteredQuery, parameters, "CreatedOn" , "created" );
                AddDateTimeRangeFilterToQuery( filteredQuery, parameters, "ModifiedOn" , "modified" );
                AddDateTimeRangeFilterToQuery( filteredQuery, parameters, "EndedOn", "ended" );

                // The ge and le keys give inclusive bounds: ge adds property >= value and le adds
                // property <= value. A missing or whitespace-only value is skipped. Parsing uses
                // the invariant culture, so the accepted format does not depend on the server's
                // locale.
                string startdate = parameters.Get( "createdge" );
                if ( startdate != null && string.Empty != startdate.Trim() )
                {
                    try
                    {
                        filteredQuery.Criteria.Add( Restrictions.Ge( "CreatedOn" , DateTime.Parse( startdate, System.Globalization.CultureInfo.InvariantCulture ) ) );
                    }
                    catch ( Exception ex )
                    {
                        Logger.Error( this, ex, "Cannot parse to long for parametar [reatedge] with value [{0}]", startdate );
                        throw new Exception( "Invalid value for parameter startdate." );
                    }
                }

                string enddate = parameters.Get("createdle" );
                if ( enddate != null && string.Empty != enddate.Trim() )
                {
                    try
                    {
                        filteredQuery.Criteria.Add( Restrictions.Le( "CreatedOn", DateTime.Parse( enddate, System.Globalization.CultureInfo.InvariantCulture ) ) );
                    }
                    catch ( Exception ex )
                    {
                        Logger.Error( this, ex, "Cannot parse to long for parametar [createdle] with value [{0}]" , enddate );
                        throw new Exception( "Invalid value for parameter enddate." );
                    }
                }

                startdate = parameters.Get( "modifiedge" );
                if ( startdate != null && string.Empty != startdate.Trim() )
                {
                    try
                    {
                        filteredQuery.Criteria.Add( Restrictions.Ge( "ModifiedOn" , DateTime.Parse( startdate, System.Globalization.CultureInfo.InvariantCulture ) ) );
                    }
                    catch ( Exception ex )
                    {
                        Logger.Error( this, ex, "Cannot parse to long for parametar [modifiedge] with value [{0}]" , startdate );
                        throw new Exception( "Invalid value for parameter startdate." );
                    }
                }

                // The ModifiedLe, EndedGe and EndedLe bounds take their keys from
                // IncidentsQueryVariables instead of literal strings, but are handled the same
                // way.
                enddate = parameters.Get( IncidentsQueryVariables.ModifiedLe.ToString() );
                if ( enddate != null && string.Empty != enddate.Trim() )
                {
                    try
                    {
                        filteredQuery.Criteria.Add( Restrictions.Le( "ModifiedOn" , DateTime.Parse( enddate, System.Globalization.CultureInfo.InvariantCulture ) ) );
                    }
                    catch ( Exception ex )
                    {
                        Logger.Error( this, ex, "Cannot parse to long for parametar [modifiedle] with value [{0}]" , enddate );
                        throw new Exception( "Invalid value for parameter enddate." );
                    }
                }

                startdate = parameters.Get( IncidentsQueryVariables.EndedGe.ToString() );
                if ( startdate != null && string.Empty != startdate.Trim() )
                {
                    try
                    {
                        filteredQuery.Criteria.Add( Restrictions.Ge( "EndedOn" , DateTime.Parse( startdate, System.Globalization.CultureInfo.InvariantCulture ) ) );
                    }
                    catch ( Exception ex )
                    {
                        Logger.Error( this, ex, "Cannot parse to long for parametar [endedge] with value [{0}]" , startdate );
                        throw new Exception( "Invalid value for parameter startdate." );
                    }
                }

                enddate = parameters.Get( IncidentsQueryVariables.EndedLe.ToString() );
                if ( enddate != null && string.Empty != enddate.Trim() )
                {
                    try
                    {
                        filteredQuery.Criteria.Add( Restrictions.Le( "EndedOn" , DateTime.Parse( enddate, System.Globalization.CultureInfo.InvariantCulture ) ) );
                    }
                    catch ( Exception ex )
                    {
                        Logger.Error( this, ex, "Cannot parse to long for parametar [endedle] with value [{0}]", enddate );

                        throw new Exception( "Invalid value for parameter enddate." );
                    }

                }

                // Id lists for contact, user, team, account, creator and service are matched
                // against the related entity's ID. Categories go through
                // AddDisjointedArrayParameterToQuery against Data.Categories itself instead.
                AddArrayParameterToQuery( filteredQuery, parameters, IncidentsQueryVariables.Contact.ToString() , "Data.Contact.ID" );
                AddArrayParameterToQuery( filteredQuery, parameters, IncidentsQueryVariables.User.ToString() , "Data.User.ID" );
                AddArrayParameterToQuery( filteredQuery, parameters, IncidentsQueryVariables.Team.ToString() , "Data.Team.ID" );
                AddArrayParameterToQuery( filteredQuery, parameters, IncidentsQueryVariables.Account.ToString() , "Data.Account.ID" );
                AddDisjointedArrayParameterToQuery( filteredQuery, parameters, IncidentsQueryVariables.Category.ToString() , "Data.Categories" );
                AddArrayParameterToQuery( filteredQuery, parameters, IncidentsQueryVariables.CreatedBy.ToString(), "CreatedBy.ID" );
                AddArrayParameterToQuery( filteredQuery, parameters, IncidentsQueryVariables.Service.ToString() , "Data.Service.ID" );

                // Free text is run through ProcessLuceneQuerySyntax, parsed by Lucene across ID,
                // Data.Title, Data.Conversation and Data.Note, and attached to the criteria as a
                // Lucene expression. An empty or missing value adds no text condition.
                string textSearch = parameters.Get ( IncidentsQueryVariables.TextSearch.ToString() );
                if ( !string.IsNullOrEmpty( textSearch ) )
                {
                    Analyzer analyzer = new WhitespaceAndAtSymbolAnalyzer();
                    var parser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new[] { "ID", "Data.Title", "Data.Conversation", "Data.Note" }, analyzer);
                    // With AND as the default operator, every term the analyzer produces must
                    // match in at least one of the four fields. For example, printer offline
                    // becomes (any field has printer) AND (any field has offline).
                    parser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
                    var query = parser.Parse( this.ProcessLuceneQuerySyntax( textSearch ) );
                    filteredQuery.Criteria.Add(new NHibernate.Search.LuceneQueryExpression( query ) );
                }

                // Dodavanje order by ModifiedOn
                filteredQuery.Criteria.AddOrder( Order.Desc( "ModifiedOn" ) );


                // A non-empty value caps the number of rows. int.Parse throws on a non-numeric
                // value, and this call is not wrapped the way the date parsing above is.
                string maxResults = parameters.Get( IncidentsQueryVariables.MaxResults.ToString() );
                if ( !string.IsNullOrEmpty( maxResults ) )
                {
                    filteredQuery.Criteria.SetMaxResults( int.Parse((maxResults) ));
                }


                return ( filteredQuery );
            }


         /// <summary>
         /// Runs the full parameter filter, then adds an OR over the given teams. An empty array
         /// matches no team.
         /// </summary>
         private FullTextQuery ConstructFilteredQueryByTeams(long[] teams, NameValueCollection parameters)
         {
            // Criteria.Add joins restrictions with AND, so the team OR narrows whatever
            // ConstructFilteredQuery has already added.
            FullTextQuery filteredQuery = ConstructFilteredQuery(parameters);
            ICriterion teamCriterion = null;
            foreach (long team in teams)
            {
                if (teamCriterion == null)
                {
                    teamCriterion = Restrictions.Eq("Data.Team.ID", team);
                }
                else
                {
                    teamCriterion = Restrictions.Or(teamCriterion, Restrictions.Eq("Data.Team.ID", team));
                }
            }
            // Teams {3} gives just Data.Team.ID = 3. An empty array leaves teamCriterion null, and
            // the empty Disjunction is added instead.
            filteredQuery.Criteria.Add(teamCriterion ?? Restrictions.Disjunction());
            return filteredQuery;
         }

         private FullTextQuery ConstructFilteredQueryByAccounts( long[] accounts, NameValueCollection parameters)
         {
            FullTextQuery filteredQuery = ConstructFilteredQuery(parameters);
            ICriterion accountCriterion = null;
            foreach(long account in accounts)
            {
                if (accountCriterion == null)
                {
                    accountCriterion = Restrictions.Eq("Data.Account.ID", account);
                }
                else
                {
                    accountCriterion = Restrictions.Or(accountCriterion, Restrictions.Eq("Data.Account.ID", account));
                }
            }
            filteredQuery.Criteria.Add(accountCriterion ?? Restrictions.Disjunction());
            return filteredQuery;
         }

      #endregion Methods
   }
}
