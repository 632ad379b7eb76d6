/*
 * Builds and runs NHibernate criteria, HQL and Lucene full-text queries over incidents. Most
 * public Get/Find methods start from ConstructFilteredQuery, which turns request parameters into
 * criteria and may narrow them to teams or accounts. The caller then adds the Deleted and
 * HiddenIncident flags and passes the query to DataRepository.Find. Relative date ranges come from
 * the injected date-time provider through GetTimeOfFirstIncidentToView. Tag filters use the user
 * currently held in IdentityContext. ConstructFilteredQuery already sets the ModifiedOn-descending
 * order and any result cap, so callers only add restrictions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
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
using Renridor.ServiceDesk.Infrastructure.Environment;
using Analyzer = Lucene.Net.Analysis.Analyzer;

namespace Renridor.ServiceDesk.HelpDesk
{
    /// <summary>
    /// Tag, array and date-range helpers such as AddTagToQuery and AddArrayParameterToQuery are
    /// inherited from RepositoryBase. The query sites here only choose property paths and parameter
    /// names for them.
    /// </summary>
    [Serializable]
    [Component]
    public class IncidentRepository : RepositoryBase<Incident>
    {
        /// <summary>
        /// The clock for every relative date range. Using it instead of DateTime.Now keeps "today"
        /// or "last 7 days" consistent with the provider.
        /// </summary>
        private readonly IDateTimeProvider _dateTimeProvider;
        /// <summary>
        /// Read on each filtered query that carries a tag, so the tag lookup is scoped to whichever
        /// user is authenticated at that moment.
        /// </summary>
        private readonly IdentityContext _identityContext;

        public IncidentRepository(IDataRepository dataRepository, IDateTimeProvider dateTimeProvider, IdentityContext identityContext)
            : base(dataRepository)
        {
            _dateTimeProvider = dateTimeProvider;
            _identityContext = identityContext;
        }

        /// <summary>
        /// Matches incidents whose Data.Contact is the given user, leaves out deleted ones, and
        /// puts the most recently modified first.
        /// </summary>
        public IQueryResult FindIncidentsByServiceUser(User user)
        {
            var query = CriteriaQuery.For<Incident>();
            var searchCriterion = Restrictions.Eq("Data.Contact", user);
            query.AddAnd(searchCriterion);
            query.AddAnd(Restrictions.Eq("Deleted", false));
            query.AddOrderBy("ModifiedOn", OrderDirection.Desc);
            return DataRepository.Find(query);
        }

        /// <summary>
        /// Return all the matching application entities for data access and indexin
        /// </summary>
        public IQueryResult GetIncidentsByAccountByFilter(long[] accounts, NameValueCollection parameters)
        {
            // The Deleted flag is added after construction, so the deleted and live variants share
            // one builder and differ only in this restriction.
            var query = ConstructFilteredQueryByAccounts(accounts, parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", false));
            return DataRepository.Find(query);
        }

        public System.Collections.IEnumerable GetDeletedByAccountsByFilter(long[] accounts, NameValueCollection parameters)
        {
            var query = ConstructFilteredQueryByAccounts(accounts, parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", true));
            return DataRepository.Find(query);
        }

        public IQueryResult GetVisibleIncidentsByAccountByFilter(long[] accounts, NameValueCollection parameters)
        {
            // "Visible" means both not deleted and not flagged HiddenIncident. The two
            // restrictions are added as separate criteria, so both must hold.
            var query = ConstructFilteredQueryByAccounts(accounts, parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", false));
            query.Criteria.Add(Restrictions.Eq("HiddenIncident", false));
            return DataRepository.Find(query);
        }

        public IQueryResult GetByAssignedUser(User user)
        {
            // Matches on Data.User rather than Data.Contact and adds no Deleted restriction, so
            // deleted incidents assigned to the user are returned as well.
            var query = CriteriaQuery.For<Incident>();
            var searchCriterion = Restrictions.Eq("Data.User", user);
            query.AddAnd(searchCriterion);
            query.AddOrderBy("ModifiedOn", OrderDirection.Desc);
            return DataRepository.Find(query);
        }

        public IQueryResult GetByTeamsByFilter(long[] teams, NameValueCollection parameters)
        {
            var query = ConstructFilteredQueryByTeams(teams, parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", false));
            return DataRepository.Find(query);
        }

        public System.Collections.IEnumerable GetDeletedByTeamsByFilter(long[] teams, NameValueCollection parameters)
        {
            var query = ConstructFilteredQueryByTeams(teams, parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", true));
            return DataRepository.Find(query);
        }

        public System.Collections.IEnumerable FindDeletedIncidentsByAccounts(long[] accounts, NameValueCollection parameters)
        {
            // Builds the same query as GetDeletedByAccountsByFilter: the account-narrowed filter
            // limited to deleted incidents.
            var query = ConstructFilteredQueryByAccounts(accounts, parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", true));

            return DataRepository.Find(query);
        }

        public System.Collections.IEnumerable FindDeletedVisibleIncidentsByAccounts(long[] accounts, NameValueCollection parameters)
        {
            // Deleted incidents that are not hidden, limited to the given accounts.
            var query = ConstructFilteredQueryByAccounts(accounts, parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", true));
            query.Criteria.Add(Restrictions.Eq("HiddenIncident", false));

            return DataRepository.Find(query);
        }

        public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
        {
            // Passes the progress tracker and deadline straight through, so indexing work and
            // stopping are handled entirely by FullTextSearchIndexer.
            FullTextSearchIndexer.IndexEntity<Incident>(DataRepository, progress, finishAt);
        }

        /// <summary>
        /// Returns all the matching application entities based upon the parameters
        /// </summary>
        public IQueryResult GetByFilter(NameValueCollection parameters)
        {
            var query = ConstructFilteredQuery(parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", false));
            return DataRepository.Find(query);
        }

        public IQueryResult GetVisibleByFilter(NameValueCollection parameters)
        {
            // The parameter-filtered query, limited to incidents that are neither deleted nor
            // hidden.
            var query = ConstructFilteredQuery(parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", false));
            query.Criteria.Add(Restrictions.Eq("HiddenIncident", false));
            return DataRepository.Find(query);
        }

        public System.Collections.IEnumerable GetDeletedByFilter(NameValueCollection parameters)
        {
            var query = ConstructFilteredQuery(parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", true));
            return DataRepository.Find(query);
        }

        public System.Collections.IEnumerable GetDeletedVisibleByFilter(NameValueCollection parameters)
        {
            var query = ConstructFilteredQuery(parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", true));
            query.Criteria.Add(Restrictions.Eq("HiddenIncident", false));
            return DataRepository.Find(query);
        }

        /// <summary>
        /// Constructs a query based upon the specified parameters
        /// </summary>
        public FullTextQuery ConstructFilteredQuery(NameValueCollection parameters)
        {
            // A FullTextQuery is used so that the Lucene text-search expression added below can
            // sit in the same Criteria as the ordinary property restrictions.
            var query = FullTextQuery.For<Incident>();

            var tag = parameters.Get("tag");
            // A tag made only of whitespace is ignored rather than searched for.
            if(tag != null && tag.Trim() != string.Empty)
            {
                AddTagToQuery(query, _identityContext.AuthenticatedUser.ID, (long)EntityType.Incident, tag);
            }
            // Each array parameter maps a request key to a property path. Status and priority
            // compare the values directly, while ID filters the incident key.
            AddArrayParameterToQuery(query, parameters, IncidentsQueryVariables.Status.ToString(), "Data.Status");
            AddArrayParameterToQuery(query, parameters, IncidentsQueryVariables.Priority.ToString(), "Data.Priority");
            AddArrayParameterToQuery(query, parameters, IncidentsQueryVariables.Id.ToString(), "ID");
            // The named relative range (for example Last7Days) is resolved against the clock and
            // always filters on ModifiedOn. Created and Modified go through the base helper
            // instead.
            AddDateTimeRangeFilterCriteria(query, parameters.Get(IncidentsQueryVariables.DataTimeRange.ToString()));
            AddDateTimeRangeFilterToQuery(query, parameters, "CreatedOn", IncidentsQueryVariables.Created.ToString());
            AddDateTimeRangeFilterToQuery(query, parameters, "ModifiedOn", IncidentsQueryVariables.Modified.ToString());

            // Set when a category or any explicit created/modified bound is given. It stays false
            // for simple listings, and only then does MaxResults cap the result.
            var advancedQuery = false;

            var category = parameters.Get("category");
            if (!string.IsNullOrEmpty(category))
                advancedQuery = true;

            var modifiedGe = parameters.Get(IncidentsQueryVariables.ModifiedGe.ToString());
            if (modifiedGe != null && string.Empty != modifiedGe.Trim())
            {
                try
                {
                    // Parsed with the invariant culture and then converted to UTC. A value without
                    // an offset has an unspecified kind, so ToUniversalTime treats it as local
                    // time. If parsing fails, the caller gets a plain Exception and the parse
                    // error itself only reaches the log.
                    query.Criteria.Add(Restrictions.Ge("ModifiedOn", DateTime.Parse(modifiedGe, CultureInfo.InvariantCulture).ToUniversalTime()));
                    advancedQuery = true;
                }
                catch (Exception exception)
                {
                    Logger.Error(this, exception, "Cannot parse to long for parametar [modifiedge] with value [{0}]", modifiedGe);
                    throw new Exception("Invalid value for parameter startdate.");
                }
            }

            var modifiedLe = parameters.Get(IncidentsQueryVariables.ModifiedLe.ToString());
            if (modifiedLe != null && string.Empty != modifiedLe.Trim())
            {
                try
                {
                    // Upper bound on ModifiedOn. Le makes it inclusive, so together with
                    // modifiedge it forms a closed interval.
                    query.Criteria.Add(Restrictions.Le("ModifiedOn", DateTime.Parse(modifiedLe, CultureInfo.InvariantCulture).ToUniversalTime()));
                    advancedQuery = true;
                }
                catch (Exception exception)
                {
                    Logger.Error(this, exception, "Cannot parse to long for parametar [modifiedle] with value [{0}]", modifiedLe);
                    throw new Exception("Invalid value for parameter enddate.");
                }
            }

            var createdGe = parameters.Get(IncidentsQueryVariables.CreatedGe.ToString());
            if (createdGe != null && string.Empty != createdGe.Trim())
            {
                try
                {
                    // Same parsing and UTC conversion as the modified bounds, applied to CreatedOn
                    // as an inclusive lower bound.
                    query.Criteria.Add(Restrictions.Ge("CreatedOn", DateTime.Parse(createdGe, CultureInfo.InvariantCulture).ToUniversalTime()));
                    advancedQuery = true;
                }
                catch (Exception exception)
                {
                    Logger.Error(this, exception, "Cannot parse to long for parametar [createdge] with value [{0}]", createdGe);
                    throw new Exception("Invalid value for parameter startdate.");
                }
            }

            var createdLe = parameters.Get(IncidentsQueryVariables.CreatedLe.ToString());
            if (createdLe != null && string.Empty != createdLe.Trim())
            {
                try
                {
                    // Inclusive upper bound on CreatedOn. A failure here is logged and rethrown in
                    // the same way as the other three bounds.
                    query.Criteria.Add(Restrictions.Le("CreatedOn", DateTime.Parse(createdLe, CultureInfo.InvariantCulture).ToUniversalTime()));
                    advancedQuery = true;
                }
                catch (Exception exception)
                {
                    Logger.Error(this, exception, "Cannot parse to long for parametar [createdge] with value [{0}]", createdLe);
                    throw new Exception("Invalid value for parameter enddate.");
                }
            }

            // These filters act on the IDs of related entities. Category goes through a separate
            // helper (AddDisjointedArrayParameterToQuery), while all the others use
            // AddArrayParameterToQuery.
            AddArrayParameterToQuery(query, parameters, IncidentsQueryVariables.Contact.ToString(), "Data.Contact.ID");
            AddArrayParameterToQuery(query, parameters, IncidentsQueryVariables.User.ToString(), "Data.User.ID");
            AddArrayParameterToQuery(query, parameters, IncidentsQueryVariables.Team.ToString(), "Data.Team.ID");
            AddArrayParameterToQuery(query, parameters, IncidentsQueryVariables.Account.ToString(), "Data.Account.ID");
            AddDisjointedArrayParameterToQuery(query, parameters, IncidentsQueryVariables.Category.ToString(), "Data.Categories");
            AddArrayParameterToQuery(query, parameters, IncidentsQueryVariables.ClosureClassification.ToString(), "Data.ClosureClassification.ID");
            AddArrayParameterToQuery(query, parameters, IncidentsQueryVariables.Origin.ToString(), "Data.Origin.ID");
            AddArrayParameterToQuery(query, parameters, IncidentsQueryVariables.CreatedBy.ToString(), "CreatedBy.ID");
            AddArrayParameterToQuery(query, parameters, IncidentsQueryVariables.Service.ToString(), "Data.Service.ID");

            var textSearchParameter = parameters.Get(IncidentsQueryVariables.TextSearch.ToString());
            if (!string.IsNullOrEmpty(textSearchParameter))
            {
                // The analyzer's name indicates it splits on whitespace and the at symbol, so a
                // search for an e-mail-like string can match its parts.
                Analyzer analyzer = new WhitespaceAndAtSymbolAnalyzer();

                var queryParser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new[] { "ID", "Data.Title", "Data.Conversation", "Data.Note" }, analyzer);
                // AND as the default operator means every term must match somewhere in the four
                // fields. For example, "printer offline" needs both words, though not necessarily
                // in the same field.
                queryParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
                
                // The raw text is first passed through ProcessLuceneQuerySyntax. Syntax the Lucene
                // parser still rejects propagates as its parse exception.
                Lucene.Net.Search.Query lquery = queryParser.Parse(ProcessLuceneQuerySyntax(textSearchParameter));
                query.Criteria.Add(new LuceneQueryExpression(lquery));
            }
            // The ordering is fixed here, so every filtered incident list comes back
            // newest-modified first no matter which wrapper method runs it.
            query.Criteria.AddOrder(Order.Desc("ModifiedOn"));

            // if this is not an advanced query - we want to return only the most recent items
            if (!advancedQuery)
            {
                var maxResults = parameters.Get(IncidentsQueryVariables.MaxResults.ToString());
                // Int32.Parse throws on a non-numeric value. For example,
                // "status=New&maxresults=50" returns at most 50 rows, but adding a createdge bound
                // removes the cap.
                if (!String.IsNullOrEmpty(maxResults))
                    query.Criteria.SetMaxResults(Int32.Parse(maxResults));
            }
            return query;
        }

        /// <summary>
        /// Returns all the incidents that are escalatable. This means that they are neither deleted 
        /// nor have a highest priority. We only escalate active incidents.
        /// </summary>
        public IQueryResult FindAllEscalatableIncidents()
        {
            var query = CriteriaQuery.For<Incident>();

            // Passing null yields just the status set (New, Inprogress, Resolved). The priority
            // exclusion is then ANDed onto it.
            var searchCriterion = this.AddActiveIncidentsCriteria(null);
            searchCriterion = Restrictions.And(searchCriterion,
                                            Restrictions.Not(Restrictions.Eq("Data.Priority", Incident.EscalationUpperLimit)));
            query.AddAnd(searchCriterion);
            query.AddAnd(Restrictions.Eq("Deleted", false));

            return DataRepository.Find(query);
        }

        /// <summary>
        /// Finds all the incidents, including deleted ones.
        /// </summary>
        public IQueryResult FindTotalIncidentCount()
        {
            // Plain HQL with no Deleted restriction, so the result spans every incident row.
            // Callers count the returned result.
            var query = new HqlQuery("from Incident", new object[] { });
            return DataRepository.Find(query);
        }

        /// <summary>
        /// Finds the most recently created incident.
        /// </summary>
        public Incident FindLatestIncidents()
        {
            // Ordered by CreatedOn descending, so element 0 is the newest incident. Null is
            // returned when there are no incidents.
            var query = new HqlQuery("from Incident order by CreatedOn desc", new object[] { });
            return DataRepository.Find(query).Count != 0
                       ? DataRepository.Find(query)[0] as Incident
                       : null;
        }

        /// <summary>
        /// Adds the date time range filter to the query.
        /// </summary>
        /// <param name="query">The query to add the date time filter to.</param>
        /// <param name="dateTimeRange">The name of the date time range to filter by.</param>
        public void AddDateTimeRangeFilterCriteria(FullTextQuery query, string dateTimeRange)
        {
            // Finds the enum member whose name matches the given text without regard to case, so
            // "last7days" selects Last7Days. A null or unknown name matches nothing and adds no
            // criteria. AllTime matches but deliberately adds nothing, because
            // GetTimeOfFirstIncidentToView has no case for it and would throw. Both bounds are
            // inclusive.
            foreach (IncidentTemporalFilter temporalFilter in Enum.GetValues(typeof(IncidentTemporalFilter)))
            {
                if (string.Compare(temporalFilter.ToString(), dateTimeRange, true) == 0)
                {
                    if (temporalFilter != IncidentTemporalFilter.AllTime)
                    {
                        DateTime startDateTime;
                        DateTime endDateTime;

                        GetTimeOfFirstIncidentToView(temporalFilter, out startDateTime, out endDateTime);

                        var startCriterion = Restrictions.Ge("ModifiedOn", startDateTime);
                        query.Criteria.Add(startCriterion);

                        var endCriterion = Restrictions.Le("ModifiedOn", endDateTime);
                        query.Criteria.Add(endCriterion);
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Same lookup and range computation as AddDateTimeRangeFilterCriteria, except the bounds
        /// apply to the property whose name is passed in time instead of a fixed ModifiedOn.
        /// </summary>
        public void AddDateTimeRangeFilterCriteria3(FullTextQuery query, string dateTimeRange, string time)
        {
            foreach (IncidentTemporalFilter temporalFilter in Enum.GetValues(typeof(IncidentTemporalFilter)))
            {
                if (string.Compare(temporalFilter.ToString(), dateTimeRange, true) == 0)
                {
                    if (temporalFilter != IncidentTemporalFilter.AllTime)
                    {
                        DateTime startDateTime;
                        DateTime endDateTime;

                        GetTimeOfFirstIncidentToView(temporalFilter, out startDateTime, out endDateTime);

                        var startCriterion = Restrictions.Ge(time, startDateTime);
                        query.Criteria.Add(startCriterion);

                        var endCriterion = Restrictions.Le(time, endDateTime);
                        query.Criteria.Add(endCriterion);
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Returns the active-status restriction on its own when given null, or ANDed with the
        /// criterion passed in. The incoming criterion is never altered in place.
        /// </summary>
        private ICriterion AddActiveIncidentsCriteria(ICriterion searchCriterion)
        {
            if (searchCriterion == null)
            {
                searchCriterion = Restrictions.In("Data.Status", new[] { Status.New, Status.Inprogress, Status.Resolved });
            }

            else
            {
                searchCriterion = Restrictions.And(searchCriterion, Restrictions.In("Data.Status", new[] { Status.New, Status.Inprogress, Status.Resolved }));

            }

            return searchCriterion;
        }

        /// <summary>
        /// The team ids are ORed together, so an incident in any listed team matches, e.g. {3, 7}
        /// gives Team.ID = 3 OR Team.ID = 7. An empty array matches no team, so nothing is listed.
        /// </summary>
        private FullTextQuery ConstructFilteredQueryByTeams(long[] teams, NameValueCollection parameters)
        {
            var query = ConstructFilteredQuery(parameters);
            ICriterion searchCriterion = null;
            // Building the chain left to right yields a nested OR of one equality per id. A null
            // array throws on the foreach.
            foreach (var teamId in teams)
            {
                if (searchCriterion == null)
                {
                    searchCriterion = Restrictions.Eq("Data.Team.ID", teamId);
                }
                else
                {
                    searchCriterion = Restrictions.Or(searchCriterion, Restrictions.Eq("Data.Team.ID", teamId));
                }
            }
            // With no ids, searchCriterion stays null and an empty Disjunction is added in its
            // place.
            query.Criteria.Add(searchCriterion ?? Restrictions.Disjunction());
            return query;
        }

        /// <summary>
        /// Mirrors ConstructFilteredQueryByTeams on Data.Account.ID, including the empty
        /// Disjunction fallback when the array is empty.
        /// </summary>
        private FullTextQuery ConstructFilteredQueryByAccounts(long[] accounts, NameValueCollection parameters)
        {
            var query = ConstructFilteredQuery(parameters);
            {
                ICriterion searchCriterion = null;
                foreach (var accountId in accounts)
                {
                    if (searchCriterion == null)
                    {
                        searchCriterion = Restrictions.Eq("Data.Account.ID", accountId);
                    }
                    else
                    {
                        searchCriterion = Restrictions.Or(searchCriterion, Restrictions.Eq("Data.Account.ID", accountId));
                    }
                }
                query.Criteria.Add(searchCriterion ?? Restrictions.Disjunction());
                return query;
            }
        }

        /// <summary>
        /// Rolling windows end at the current time truncated to whole seconds. For example, at
        /// 15:30:12.7 the end is 15:30:12, and Last2Days starts at 15:30:12 two days earlier.
        /// Yesterday runs from midnight to midnight. LastMonth runs from the first of the previous
        /// month to the first of this month, and in January it rolls back to December of the prior
        /// year. Last3Month, Last6Month and Last12Month use fixed spans of 90, 180 and 365 days
        /// rather than calendar months.
        /// </summary>
        private void GetTimeOfFirstIncidentToView(IncidentTemporalFilter temporalFilter, out DateTime startDateTime, out DateTime endDateTime)
        {
            var now = _dateTimeProvider.CurrentTime;
            switch (temporalFilter)
            {
                case IncidentTemporalFilter.Today:
                    endDateTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                    startDateTime = new DateTime(now.Year, now.Month, now.Day);
                    break;

                case IncidentTemporalFilter.Yesterday:
                    endDateTime = new DateTime(now.Year, now.Month, now.Day);
                    startDateTime = endDateTime.Subtract(TimeSpan.FromDays(1));
                    break;

                case IncidentTemporalFilter.Last2Days:
                    endDateTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                    startDateTime = endDateTime.Subtract(TimeSpan.FromDays(2));
                    break;

                case IncidentTemporalFilter.Last7Days:
                    endDateTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                    startDateTime = endDateTime.Subtract(TimeSpan.FromDays(7));
                    break;

                case IncidentTemporalFilter.ThisMonth:
                    endDateTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                    startDateTime = new DateTime(now.Year, now.Month, 1);
                    break;

                case IncidentTemporalFilter.Last30Days:
                    endDateTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                    startDateTime = endDateTime.Subtract(TimeSpan.FromDays(30));
                    break;

                case IncidentTemporalFilter.LastMonth:
                    endDateTime = new DateTime(now.Year, now.Month, 1);
                    if (now.Month == 1)
                        startDateTime = new DateTime(now.Year - 1, 12, 1);
                    else
                        startDateTime = new DateTime(now.Year, now.Month - 1, 1);
                    break;

                case IncidentTemporalFilter.Last3Month:
                    endDateTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                    startDateTime = endDateTime.Subtract(TimeSpan.FromDays(90));
                    break;

                case IncidentTemporalFilter.Last6Month:
                    endDateTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                    startDateTime = endDateTime.Subtract(TimeSpan.FromDays(180));
                    break;

                case IncidentTemporalFilter.Last12Month:
                    endDateTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                    startDateTime = endDateTime.Subtract(TimeSpan.FromDays(365));
                    break;

                default:
                    // AllTime and any other unlisted member land here, which is why
                    // AddDateTimeRangeFilterCriteria skips AllTime before calling.
                    throw new ArgumentException();
            }
        }
    }
}
