/*
 * Looks up, lists and searches work orders through the injected data repository, using three kinds
 * of query: ID lookups filtered by team, NHibernate criteria queries for fixed lists, and
 * full-text queries built from request parameters. ConstructFilteredQuery is the shared path for
 * the parameter-driven finders. It gathers team, incident, status, priority, date, ID, user and
 * Lucene text restrictions, and the public caller then adds the Deleted flag and runs the query.
 * Relative date windows are worked out from the injected date-time provider. Status sets are
 * fetched from WorkOrderStatusRepository through the IoC container each time they are needed.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;


using NHibernate.Criterion;
using NHibernate.Search;

using Lucene.Net.Analysis;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using System.Collections.Generic;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Core;
using System.Linq;
using Renridor.ServiceDesk.HelpDesk.Search;

namespace Renridor.ServiceDesk.HelpDesk
{
    /// <summary>
    /// Repository for WorkOrder entities. Most finders add an explicit Deleted restriction, so
    /// soft-deleted rows only come back from the methods that ask for Deleted = true or that skip
    /// the flag, such as FindLatestWorkOrders.
    /// </summary>
    [Component]
    [Serializable]
    public class WorkOrderRepository : RepositoryBase<WorkOrder>
    {
        /// <summary>
        /// Supplies "now" for both temporal helpers, so every relative window (today, last 7 days,
        /// last month) is computed from this provider.
        /// </summary>
        private readonly IDateTimeProvider _dateTimeProvider;
        private readonly IdentityContext _identityContext;

        /// <summary>
        /// The data repository goes to the base class, which exposes it as DataRepository; every
        /// query in this class runs through it.
        /// </summary>
        public WorkOrderRepository(IDataRepository dataRepository, IDateTimeProvider dateTimeProvider, IdentityContext identityContext)
            : base(dataRepository)
        {
            _dateTimeProvider = dateTimeProvider;
            _identityContext = identityContext;
        }


        /// <summary>
        /// Returns null both when the ID is missing or deleted and when the work order belongs to
        /// another team, so callers cannot tell the two cases apart.
        /// </summary>
        public WorkOrder GetNotDeletedByIDAndTeamID(long id, long teamId)
        {
            WorkOrder workOrder = GetNotDeletedByID(id);
            if (workOrder != null && workOrder.IsInTeam(teamId))
            {
                return workOrder;
            }
            // Team does not match
            return null;
        }

        /// <summary>
        /// Mirror of GetNotDeletedByIDAndTeamID for soft-deleted rows; it returns null unless the
        /// deleted work order is in the given team.
        /// </summary>
        public WorkOrder GetDeletedByIDAndTeamID(long id, long teamId)
        {
            WorkOrder workOrder = GetDeletedByID(id);
            if (workOrder != null && workOrder.IsInTeam(teamId))
            {
                return workOrder;
            }
            // Team does not match
            return null;
        }

        /// <summary>
        /// Passes the data repository, the progress object and the finishAt value through to the
        /// shared full-text indexer for the WorkOrder type.
        /// </summary>
        public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
        {
            FullTextSearchIndexer.IndexEntity<WorkOrder>(DataRepository, progress, finishAt);
        }


        /// <summary>
        /// Team-scoped parameter search over non-deleted work orders. It returns the raw result of
        /// Find, unlike the deleted variants, which copy into a typed list.
        /// </summary>
        public IList FindWorkOrdersByTeams(long[] teams, NameValueCollection parameters)
        {
            FullTextQuery query = this.ConstructFilteredQuery(teams, parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", false));
            return DataRepository.Find(query);
        }

        /// <summary>
        /// Same filter as FindWorkOrdersByTeams with Deleted = true. Results are copied into a
        /// List&lt;WorkOrder&gt;, and Cast throws if any row is not a WorkOrder.
        /// </summary>
        public IList FindDeletedWorkOrdersByTeams(long[] teams, NameValueCollection parameters)
        {
            Renridor.ServiceDesk.Infrastructure.DataAccess.FullTextQuery query = this.ConstructFilteredQuery(teams, parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", true));
            return new List<WorkOrder>(DataRepository.Find(query).Cast<WorkOrder>());
        }

        /// <summary>
        /// Passing null for teams skips the team restriction entirely, so this returns deleted work
        /// orders from every team that match the parameters.
        /// </summary>
        public IList GetDeletedWorkOrders(NameValueCollection parameters)
        {
            FullTextQuery query = this.ConstructFilteredQuery(null, parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", true));
            return new List<WorkOrder>(DataRepository.Find(query).Cast<WorkOrder>());
        }


        /// <summary>
        /// The ModifiedOn ordering in the name comes from ConstructFilteredQuery, which always
        /// appends a descending ModifiedOn order; teams is null here, so no team scoping applies.
        /// </summary>
        public IQueryResult FindByFilterSortedByModifiedOn(NameValueCollection parameters)
        {
            FullTextQuery query = ConstructFilteredQuery(null, parameters);
            query.Criteria.Add(Restrictions.Eq("Deleted", false));
            return DataRepository.Find(query);
        }

        /// <summary>
        /// Matches dateTimeRange case-insensitively against IncidentTemporalFilter names and adds
        /// an inclusive ModifiedOn window. For example, "last7days" matches Last7Days and adds
        /// ModifiedOn &gt;= now minus 7 days and ModifiedOn &lt;= now, truncated to the second. A
        /// null, unknown or "AllTime" value adds nothing.
        /// </summary>
        public void AddDateTimeRangeFilterCriteria(FullTextQuery query, string dateTimeRange)
        {

            foreach (IncidentTemporalFilter incidentTemporalFilter in Enum.GetValues(typeof(IncidentTemporalFilter)))
            {
                if (string.Compare(incidentTemporalFilter.ToString(), dateTimeRange, true) == 0 &&
                    incidentTemporalFilter != IncidentTemporalFilter.AllTime)
                {
                    DateTime startDateTime, endDateTime;

                    // Every enum value other than AllTime that can match here must have a case in
                    // GetTimeOfFirstIncidentToView, or that method throws ArgumentException.
                    GetTimeOfFirstIncidentToView(incidentTemporalFilter, out startDateTime, out endDateTime);

                    ICriterion criterion = Restrictions.Ge("ModifiedOn", startDateTime);
                    query.Criteria.Add(criterion);


                    criterion = Restrictions.Le("ModifiedOn", endDateTime);
                    query.Criteria.Add(criterion);


                    // Stops after the first match, so at most one pair of bounds is added per
                    // call.
                    return;
                }
            }
        }


        /// <summary>
        /// Finds all workorders not deleted that belong to the teams of the user.
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public IQueryResult FindByTeam(User user)
        {

            // Returns non-deleted work orders whose team is any of the user's business units,
            // newest modification first.
            CriteriaQuery criteria = CriteriaQuery.For<WorkOrder>();

            List<BusinessUnit> teamFilters = new List<BusinessUnit>();

            foreach (BusinessUnit team in user.Data.BusinessUnits)
            {
                teamFilters.Add(team);
            }

            // Compares Data.Team against the BusinessUnit entities themselves, not against their
            // IDs.
            criteria.AddAnd(Restrictions.In("Data.Team", teamFilters.ToArray()));
            criteria.AddAnd(Restrictions.Eq("Deleted", false));
            criteria.AddOrderBy("ModifiedOn", OrderDirection.Desc);

            return DataRepository.Find(criteria);
        }

        public IQueryResult FindByAssigneeUser(User user)
        {
            CriteriaQuery criteria = CriteriaQuery.For<WorkOrder>();

            // The assignee is stored in Data.User; FindByServiceUser uses Data.Contact instead.
            criteria.AddAnd(Restrictions.Eq("Data.User", user));
            criteria.AddAnd(Restrictions.Eq("Deleted", false));
            criteria.AddOrderBy("ModifiedOn", OrderDirection.Desc);

            return DataRepository.Find(criteria);
        }

        public IQueryResult FindByServiceUser(User user)
        {
            CriteriaQuery criteria = CriteriaQuery.For<WorkOrder>();

            criteria.AddAnd(Restrictions.Eq("Data.Contact", user));
            criteria.AddAnd(Restrictions.Eq("Deleted", false));
            criteria.AddOrderBy("ModifiedOn", OrderDirection.Desc);
            
            return DataRepository.Find(criteria);
        }

        /// <summary>
        /// An unsaved incident returns null rather than an empty result, so callers must
        /// null-check. A saved incident is matched by entity on Data.AttachedToIncident.
        /// </summary>
        public IQueryResult FindWorkOrdersByIncident(Incident incident)
        {
            if (!incident.IsNew)
            {
                var criteria = CriteriaQuery.For<WorkOrder>();

                ICriterion searchCriterion = Restrictions.Eq("Data.AttachedToIncident", incident);

                criteria.AddAnd(searchCriterion);
                criteria.AddAnd(Restrictions.Eq("Deleted", false));
                criteria.AddOrderBy("ModifiedOn", OrderDirection.Desc);

                return DataRepository.Find(criteria);
            }

            return null;
        }

        /// <summary>
        /// Also returns null for a new template. A saved template is compared against the same
        /// Data.AttachedToIncident property used for incidents.
        /// </summary>
        public IQueryResult FindWorkOrdersByIncidentTemplate(IncidentTemplate incident)
        {
            if (!incident.IsNew)
            {
                CriteriaQuery criteria = CriteriaQuery.For<WorkOrder>();

                ICriterion searchCriterion = Restrictions.Eq("Data.AttachedToIncident", incident);

                criteria.AddAnd(searchCriterion);
                criteria.AddAnd(Restrictions.Eq("Deleted", false));
                criteria.AddOrderBy("ModifiedOn", OrderDirection.Desc);

                return DataRepository.Find(criteria);
            }

            return null;
        }

        /// <summary>
        /// Find all workorders with an active status such as select, hold, new
        /// </summary>
        /// <returns></returns>
        public IQueryResult FindAllActiveWorkOrders()
        {
            // "Active" means the status falls in the Active or Accountable category; no ordering
            // is applied here.
            CriteriaQuery criteria = CriteriaQuery.For<WorkOrder>();

            criteria.AddAnd(AddActiveWorkOrdersCriteria(null));
            criteria.AddAnd(Restrictions.Eq("Deleted", false));

            return DataRepository.Find(criteria);
        }

        /// <summary>
        /// Find all workorders with an active status whose priority is below the escalation upper limit
        /// </summary>
        /// <returns></returns>
        public IQueryResult FindAllEscalatableWorkOrders()
        {
            CriteriaQuery criteria = CriteriaQuery.For<WorkOrder>();

            ICriterion searchCriterion = this.AddActiveWorkOrdersCriteria(null);

            // Excludes only work orders whose priority equals WorkOrder.EscalationUpperLimit;
            // every other priority value stays in the result.
            searchCriterion = Restrictions.And(searchCriterion, Restrictions.Not(Restrictions.Eq("Data.Priority", WorkOrder.EscalationUpperLimit)));
            criteria.AddAnd(searchCriterion);
            criteria.AddAnd(Restrictions.Eq("Deleted", false));    // added to ensure we don't pull Deleted incidents in search, while adding disjunction.

            return DataRepository.Find(criteria);
        }

        /// <summary>
        /// Builds the criteria in a fixed order. The temporal criterion comes first, because
        /// AddTemporalFilterCriteria replaces its input, and the search-string disjunction is ANDed
        /// onto it. With AllTime and an empty string the criterion stays null, and only the Deleted
        /// filter applies.
        /// </summary>
        public IQueryResult FindMyWorkOrdersByPartialStringAndTime(string searchString, WorkOrderTemporalFilter temporalFilter)
        {
            // Trim whitespace
            if (searchString != null)
            {
                searchString = searchString.Trim();
            }

            CriteriaQuery criteria = CriteriaQuery.For<WorkOrder>();

            // AllTime returns null here; any other value returns a ModifiedOn lower bound.
            ICriterion searchCriterion = this.AddTemporalFilterCriteria(null, temporalFilter);

            searchCriterion = this.AddSearchStringCriteria(searchCriterion, searchString);

            if (searchCriterion != null)
            {
                criteria.AddAnd(searchCriterion);
            }

            criteria.AddAnd(Restrictions.Eq("Deleted", false));    // added to ensure we don't pull Deleted incidents in search, while adding disjunction.
            criteria.AddOrderBy("ModifiedOn", OrderDirection.Desc);                   // added to have most recent incidents first.

            return DataRepository.Find(criteria);
        }

        /// <summary>
        /// Finds all workorders matching the partial string criteria in title describing the workorder.
        /// </summary>
        /// <param name="searchString"></param>
        /// <returns></returns>
        public IQueryResult FindWorkOrdersByPartialStringAndTime(string searchString, WorkOrderTemporalFilter temporalFilter, WorkOrderStatusFilter statusFilter)
        {
            // Trim whitespace
            if (searchString != null)
            {
                searchString = searchString.Trim();
            }

            CriteriaQuery criteria = CriteriaQuery.For<WorkOrder>();

            // Temporal, text and status criteria are chained in that order; the status part is
            // combined separately below because it can also be null.
            ICriterion searchCriterion = this.AddTemporalFilterCriteria(null, temporalFilter);
            searchCriterion = this.AddSearchStringCriteria(searchCriterion, searchString);

            // Add status filter criteria
            WorkOrderStatusRepository statusRepository = IoC.Container.Resolve<WorkOrderStatusRepository>();
            ICriterion statusFilterCriterion = null;

            // Active selects statuses in the Active or Accountable categories, and Inactive those
            // in Closed or NotAccountable; All adds no status restriction.
            switch (statusFilter)
            {
                case WorkOrderStatusFilter.Active:
                    statusFilterCriterion = Restrictions.In("Data.Status", statusRepository.GetByStatusCategories(StatusCategory.Active, StatusCategory.Accountable));
                    break;
                case WorkOrderStatusFilter.Inactive:
                    statusFilterCriterion = Restrictions.In("Data.Status", statusRepository.GetByStatusCategories(StatusCategory.Closed, StatusCategory.NotAccountable));
                    break;
                case WorkOrderStatusFilter.All:
                default:
                    break;
            }

            // Combines the parts with null handling. If there is no temporal or text part, the
            // status criterion stands alone (it may itself be null for All); otherwise the two are
            // ANDed.
            if (searchCriterion == null)
                searchCriterion = statusFilterCriterion;
            else if (statusFilterCriterion != null)
                searchCriterion = Restrictions.And(searchCriterion, statusFilterCriterion);

            if (searchCriterion != null)
            {
                criteria.AddAnd(searchCriterion);
            }

            criteria.AddAnd(Restrictions.Eq("Deleted", false));    // added to ensure we don't pull Deleted incidents in search, while adding disjunction.
            criteria.AddOrderBy("ModifiedOn", OrderDirection.Desc);                   // added to have most recent incidents first.

            return DataRepository.Find(criteria);
        }

        /// <summary>
        /// Returns the work order with the latest CreatedOn, or null when the table is empty. This
        /// HQL has no Deleted filter, so soft-deleted rows count.
        /// </summary>
        public WorkOrder FindLatestWorkOrders()
        {
            HqlQuery query = new HqlQuery("from WorkOrder order by CreatedOn desc");

            if (DataRepository.Find(query).Count == 0)
            {
                return null;
            }

            return DataRepository.Find(query)[0] as WorkOrder;
        }


        /// <summary>
        /// Turns request parameters into a full-text query. Each recognised parameter adds one
        /// restriction, and restrictions are implicitly ANDed. Parameters that are absent or fail
        /// TryParse are skipped silently, but malformed explicit date bounds and a malformed
        /// maxresults throw. The result always has a descending ModifiedOn order, and the Deleted
        /// flag is left for the caller to add.
        /// </summary>
        private FullTextQuery ConstructFilteredQuery(long[] teams, NameValueCollection parameters)
        {
            FullTextQuery fullTextQuery = FullTextQuery.For<WorkOrder>();

            // A null teams array means no team scoping. An empty array still adds a restriction,
            // an empty disjunction, instead of being skipped.
            if (teams != null)
            {
                ICriterion teamRestriction = null;

                // Only show workorders for teams we are member of
                foreach (long teamId in teams)
                {
                    if (teamRestriction == null)
                    {
                        teamRestriction = Restrictions.Eq("Data.Team.ID", teamId);
                    }
                    else
                    {
                        // Builds a left-nested OR chain; teams {3, 7} gives Team.ID = 3 OR Team.ID
                        // = 7.
                        teamRestriction = Restrictions.Or(teamRestriction, Restrictions.Eq("Data.Team.ID", teamId));
                    }
                }

                fullTextQuery.Criteria.Add(teamRestriction ?? Restrictions.Disjunction());
            }
            long attachedToIncidentId = 0;
            // "0" selects work orders with no attached incident, a non-zero value selects that
            // incident's ID, and a missing or non-numeric value adds no filter.
            if (long.TryParse(parameters.Get("attachedtoincident"), out attachedToIncidentId))
            {
                if (0 == attachedToIncidentId)
                {
                    fullTextQuery.Criteria.Add(Restrictions.IsNull("Data.AttachedToIncident"));
                }
                else
                {
                    fullTextQuery.Criteria.Add(Restrictions.Eq("Data.AttachedToIncident.ID", attachedToIncidentId));
                }
            }
            // category
            AddDisjointedArrayParameterToQuery(fullTextQuery, parameters, IncidentsQueryVariables.Category.ToString(), "Data.Categories");


            // status
            WorkOrderStatusRepository workOrderStatusRepository = IoC.Container.Resolve<WorkOrderStatusRepository>();

            int statusId;

            // A parsed status ID that GetByID does not resolve is ignored, not treated as "no
            // results".
            if (int.TryParse(parameters.Get(WorkOrdersQueryVariables.Status.ToString()), out statusId))
            {
                WorkOrderStatus workOrderStatus = workOrderStatusRepository.GetByID(statusId);

                if (workOrderStatus != null)
                {
                    fullTextQuery.Criteria.Add(Restrictions.Eq("Data.Status", workOrderStatus));
                }
            }
            int priority;
            // priority
            if (int.TryParse(parameters.Get(IncidentsQueryVariables.Priority.ToString()), out priority))
            {
                // The integer is cast straight to Priority without a range check, so it must match
                // the enum's underlying values to mean anything.
                Priority workorderPriority = (Priority)priority;

                fullTextQuery.Criteria.Add(Restrictions.Eq("Data.Priority", workorderPriority));

            }
            // data time range
            AddDateTimeRangeFilterCriteria(fullTextQuery, parameters.Get(WorkOrdersQueryVariables.DataTimeRange.ToString()));

            // created date range
            AddDateTimeRangeFilterToQuery(fullTextQuery, parameters, "CreatedOn", "created");

            // modified date range
            AddDateTimeRangeFilterToQuery(fullTextQuery, parameters, "ModifiedOn", "modified");

            // ID
            AddArrayParameterToQuery(fullTextQuery, parameters, "id", "ID");

            // check if one of the "Lucene" targeted parameters has been passed in...
            bool advancedParametersSet = false;

            if (!String.IsNullOrEmpty(parameters.Get("category")))
            {
                advancedParametersSet = true;
            }

            // Explicit bounds are parsed with the invariant culture. A parse failure is logged and
            // replaced by a generic Exception whose message names startdate or enddate: the ge
            // parameters map to startdate and the le parameters to enddate.
            if (parameters.Get("modifiedge") != null &&
                parameters.Get("modifiedge").Trim() != String.Empty)
            {
                try
                {
                    fullTextQuery.Criteria.Add(Restrictions.Ge("ModifiedOn",
                        DateTime.Parse(parameters.Get("modifiedge"), CultureInfo.InvariantCulture)));
                    advancedParametersSet = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(this, ex, "Cannot parse to long for parametar [modifiedge] with value [{0}]", parameters.Get("modifiedge"));
                    throw new Exception("Invalid value for parameter startdate.");
                }
            }

            if (parameters.Get("modifiedle") != null &&
                parameters.Get("modifiedle").Trim() != String.Empty)
            {
                try
                {
                    fullTextQuery.Criteria.Add(Restrictions.Le("ModifiedOn",
                                            DateTime.Parse(parameters.Get("modifiedle"), CultureInfo.InvariantCulture)));
                    advancedParametersSet = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(this, ex, "Cannot parse to long for parametar [modifiedle] with value [{0}]", parameters.Get("modifiedle"));
                    throw new Exception("Invalid value for parameter enddate.");
                }
            }

            if (parameters.Get("createdge") != null &&
                parameters.Get("createdge").Trim() != String.Empty)
            {
                try
                {
                    fullTextQuery.Criteria.Add(Restrictions.Ge("CreatedOn",
                        DateTime.Parse(parameters.Get("createdge"), CultureInfo.InvariantCulture)));
                    advancedParametersSet = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(this, ex, "Cannot parse to long for parametar [createdge] with value [{0}]", parameters.Get("createdge"));
                    throw new Exception("Invalid value for parameter startdate.");
                }
            }

            if (parameters.Get("createdle") != null &&
                parameters.Get("createdle").Trim() != String.Empty)
            {
                try
                {
                    fullTextQuery.Criteria.Add(Restrictions.Le("CreatedOn",
                        DateTime.Parse(parameters.Get("createdle"), CultureInfo.InvariantCulture)));
                    advancedParametersSet = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(this, ex, "Cannot parse to long for parametar [createdle] with value [{0}]", parameters.Get("createdle"));
                    throw new Exception("Invalid value for parameter enddate.");
                }
            }



            // Each of these maps one request parameter to an entity ID path: the assignee, team,
            // contact, account and creator.
            AddParameterToQuery(fullTextQuery, parameters, WorkOrdersQueryVariables.User.ToString(), "Data.User.ID");

            AddParameterToQuery(fullTextQuery, parameters, WorkOrdersQueryVariables.Team.ToString(), "Data.Team.ID");

            AddParameterToQuery(fullTextQuery, parameters, WorkOrdersQueryVariables.Contact.ToString(), "Data.Contact.ID");

            AddParameterToQuery(fullTextQuery, parameters, WorkOrdersQueryVariables.Account.ToString(), "Data.Account.ID");

            AddParameterToQuery(fullTextQuery, parameters, WorkOrdersQueryVariables.CreatedBy.ToString(), "CreatedBy.ID");

            string searchParameter = parameters.Get("textsearch");

            if (!string.IsNullOrEmpty(searchParameter))
            {
                // The text search spans ID, title, description and note through the project's
                // whitespace-and-@ analyzer. With AND as the default operator, "disk error"
                // requires both terms, each of which may appear in any of the four fields.
                Analyzer analyzer = new WhitespaceAndAtSymbolAnalyzer();
                MultiFieldQueryParser queryParser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new string[] { "ID", "Data.Title", "Data.Description", "Data.Note" }, analyzer);
                queryParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;

                // The raw text first goes through ProcessLuceneQuerySyntax; malformed Lucene
                // syntax makes Parse throw a ParseException out of this method.
                Lucene.Net.Search.Query lquery = queryParser.Parse(ProcessLuceneQuerySyntax(searchParameter));

                fullTextQuery.Criteria.Add(new LuceneQueryExpression(lquery));
            }

            // Always appended, so every caller gets the most recently modified work orders first.
            fullTextQuery.Criteria.AddOrder(Order.Desc("ModifiedOn"));

            if (!advancedParametersSet)
            {
                string maxResultsCount = parameters.Get("maxresults");
                if (!String.IsNullOrEmpty(maxResultsCount))
                {
                    // int.Parse throws on a non-numeric maxresults; the limit is applied only when
                    // no advanced parameter was set.
                    fullTextQuery.Criteria.SetMaxResults(int.Parse(maxResultsCount));
                }
            }

            return fullTextQuery;
        }

        /// <summary>
        /// Splits the "TextSearch" value on single spaces and keeps trimmed tokens longer than one
        /// character; "a  bc def" yields ["bc", "def"], and null or empty input yields an empty
        /// array.
        /// </summary>
        private string[] GetSearchQueries(NameValueCollection parameters)
        {
            List<string> searchTokens = new List<string>();
            string textSearch = parameters.Get("TextSearch");

            if (!string.IsNullOrEmpty(textSearch))
            {
                string[] queryStrings = textSearch.Split(' ');

                foreach (string searchString in queryStrings)
                {
                    // Trim whitespace
                    if (!string.IsNullOrEmpty(searchString) && 1 < searchString.Trim().Length)
                    {
                        searchTokens.Add(searchString.Trim());
                    }
                }
            }

            return searchTokens.ToArray();
        }

        /// <summary>
        /// Computes an inclusive [start, end] window for an incident filter. Windows ending "now"
        /// truncate to whole seconds. Yesterday and LastMonth end at midnight or at the first of
        /// the current month, and because both bounds are inclusive an item at exactly midnight
        /// falls in both Yesterday and Today. AllTime and any other value throw ArgumentException.
        /// </summary>
        private void GetTimeOfFirstIncidentToView(IncidentTemporalFilter temporalFilter, out DateTime startDateTime, out DateTime endDateTime)
        {
            DateTime curTime = _dateTimeProvider.CurrentTime;

            switch (temporalFilter)
            {
                case IncidentTemporalFilter.Today:
                    endDateTime = new DateTime(curTime.Year, curTime.Month, curTime.Day, curTime.Hour, curTime.Minute, curTime.Second);
                    startDateTime = new DateTime(curTime.Year, curTime.Month, curTime.Day);
                    break;
                case IncidentTemporalFilter.Yesterday:

                    // Yesterday runs from midnight of the previous day to midnight of today.
                    endDateTime = new DateTime(curTime.Year, curTime.Month, curTime.Day);
                    startDateTime = endDateTime - TimeSpan.FromDays(1);
                    break;
                case IncidentTemporalFilter.Last2Days:
                    endDateTime = new DateTime(curTime.Year, curTime.Month, curTime.Day, curTime.Hour, curTime.Minute, curTime.Second);
                    startDateTime = endDateTime - TimeSpan.FromDays(2);
                    break;
                case IncidentTemporalFilter.Last7Days:
                    endDateTime = new DateTime(curTime.Year, curTime.Month, curTime.Day, curTime.Hour, curTime.Minute, curTime.Second);
                    startDateTime = endDateTime - TimeSpan.FromDays(7);
                    break;
                case IncidentTemporalFilter.ThisMonth:
                    endDateTime = new DateTime(curTime.Year, curTime.Month, curTime.Day, curTime.Hour, curTime.Minute, curTime.Second);
                    // ThisMonth starts at midnight on the 1st of the current month.
                    startDateTime = new DateTime(curTime.Year, curTime.Month, 1);
                    break;
                case IncidentTemporalFilter.Last30Days:
                    endDateTime = new DateTime(curTime.Year, curTime.Month, curTime.Day, curTime.Hour, curTime.Minute, curTime.Second);
                    startDateTime = endDateTime - TimeSpan.FromDays(30);
                    break;
                case IncidentTemporalFilter.LastMonth:
                    endDateTime = new DateTime(curTime.Year, curTime.Month, 1);
                    // In month 1 the previous month is month 12 of the previous year, because
                    // month - 1 would be 0 and make the DateTime constructor throw.
                    if (curTime.Month == 1)
                    {
                        startDateTime = new DateTime(curTime.Year - 1, 12, 1);
                    }
                    else
                    {
                        startDateTime = new DateTime(curTime.Year, curTime.Month - 1, 1);
                    }
                    break;
                case IncidentTemporalFilter.Last3Month:
                    endDateTime = new DateTime(curTime.Year, curTime.Month, curTime.Day, curTime.Hour, curTime.Minute, curTime.Second);
                    // The "month" filters use fixed day counts (90, 180 and 365 days), not
                    // calendar months.
                    startDateTime = endDateTime - TimeSpan.FromDays(90);
                    break;
                case IncidentTemporalFilter.Last6Month:
                    endDateTime = new DateTime(curTime.Year, curTime.Month, curTime.Day, curTime.Hour, curTime.Minute, curTime.Second);
                    startDateTime = endDateTime - TimeSpan.FromDays(180);
                    break;
                case IncidentTemporalFilter.Last12Month:
                    endDateTime = new DateTime(curTime.Year, curTime.Month, curTime.Day, curTime.Hour, curTime.Minute, curTime.Second);
                    startDateTime = endDateTime - TimeSpan.FromDays(365);
                    break;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Returns the input unchanged for AllTime. Any other filter replaces the input with a
        /// ModifiedOn lower bound rather than ANDing with it, so this must be the first step in a
        /// criteria chain.
        /// </summary>
        private ICriterion AddTemporalFilterCriteria(ICriterion searchCriterion, WorkOrderTemporalFilter temporalFilter)
        {
            if (temporalFilter != WorkOrderTemporalFilter.AllTime)
            {
                DateTime timeOfFirstWorkOrderToView = GetTimeOfFirstWorkOrderToView(temporalFilter);

                searchCriterion = Restrictions.Ge("ModifiedOn", timeOfFirstWorkOrderToView);
            }

            return searchCriterion;
        }

        /// <summary>
        /// ANDs the Active/Accountable status restriction onto the given criterion, or returns that
        /// restriction alone when the input is null.
        /// </summary>
        private ICriterion AddActiveWorkOrdersCriteria(ICriterion searchCriterion)
        {
            WorkOrderStatusRepository statusRepository = IoC.Container.Resolve<WorkOrderStatusRepository>();

            if (searchCriterion == null)
            {
                searchCriterion = Restrictions.In("Data.Status", statusRepository.GetByStatusCategories(StatusCategory.Active, StatusCategory.Accountable));
            }
            else
            {
                searchCriterion = Restrictions.And(searchCriterion, Restrictions.In("Data.Status", statusRepository.GetByStatusCategories(StatusCategory.Active, StatusCategory.Accountable)));
            }

            return searchCriterion;
        }
        /// <summary>
        /// A numeric string matches either the exact ID or a title containing it, so "11" gives ID
        /// = 11 OR title like %11%. Non-numeric text only does the case-insensitive title match.
        /// Empty or null text returns the input unchanged.
        /// </summary>
        private ICriterion AddSearchStringCriteria(ICriterion searchCriterion, string searchString)
        {
            if (!string.IsNullOrEmpty(searchString))
            {
                // Creates disjunction to use in both cases with and without temporal filter.
                // This is done in both cases to ensure identifier is matching idetifier and not part of some value (ex. number 1 as number 11)
                Disjunction searchStringDisjunction = Restrictions.Disjunction();
                long id;
                if (long.TryParse(searchString, out id))
                {
                    searchStringDisjunction.Add(Restrictions.Eq("ID", id));
                }

                searchStringDisjunction.Add(Restrictions.Like("Data.Title", searchString, MatchMode.Anywhere).IgnoreCase());

                if (searchCriterion == null)
                {
                    searchCriterion = searchStringDisjunction;
                }
                else
                {
                    searchCriterion = Restrictions.And(searchCriterion, searchStringDisjunction);
                }
            }

            return searchCriterion;
        }

        /// <summary>
        /// Today starts at midnight. The other windows subtract whole days from the full-precision
        /// current time, without truncating to seconds as the incident version does. AllTime is
        /// filtered out by the caller, and any other unlisted value throws ArgumentException.
        /// </summary>
        private DateTime GetTimeOfFirstWorkOrderToView(WorkOrderTemporalFilter temporalFilter)
        {
            DateTime timeOfFirstWorkOrderToView;
            DateTime curTime = _dateTimeProvider.CurrentTime;

            switch (temporalFilter)
            {
                case WorkOrderTemporalFilter.Today:
                    timeOfFirstWorkOrderToView = new DateTime(curTime.Year, curTime.Month, curTime.Day);
                    break;
                case WorkOrderTemporalFilter.Last2Days:
                    timeOfFirstWorkOrderToView = curTime - TimeSpan.FromDays(2);
                    break;
                case WorkOrderTemporalFilter.Last7Days:
                    timeOfFirstWorkOrderToView = curTime - TimeSpan.FromDays(7);
                    break;
                case WorkOrderTemporalFilter.Last30Days:
                    timeOfFirstWorkOrderToView = curTime - TimeSpan.FromDays(30);
                    break;
                default:
                    throw new ArgumentException();
            }

            return timeOfFirstWorkOrderToView;
        }

    }
}
