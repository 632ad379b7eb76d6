/*
 * Queries work order history entries, treating an entry as deleted or not according to its parent
 * work order, since entries carry no Deleted flag of their own. The filter methods build one
 * full-text criteria query from request parameters, and the callers then inner-join the work order
 * and pick deleted or non-deleted parents. The ID and team lookups instead load every entry
 * through GetAll, filter in memory by the work order's Deleted flag and team, and then pick by ID.
 * A criteria-based lookup by ID and a set of teams, plus an HQL lookup by work order, round out
 * the reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using NHibernate.Criterion;
using NHibernate.Search;
using NHibernate.SqlCommand;
using Renridor.ServiceDesk.HelpDesk.Search;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Query=Lucene.Net.Search.Query;

namespace Renridor.ServiceDesk.HelpDesk
{
    /// <summary>
    /// Is registered as a serializable component and reads WorkOrderHistoryEntry rows through the
    /// injected data repository.
    /// </summary>
    [Serializable, ComponentAttribute]
    public class WorkOrderHistoryEntryRepository : RepositoryBase<WorkOrderHistoryEntry>
    {
        public WorkOrderHistoryEntryRepository(IDataRepository dataRepository) : base(dataRepository) {}

        /// <summary>
        /// Indexes one step of IDs. For details see 
        /// <see cref="IncidentRepository.Index"/>
        /// </summary>
        /// <param name="progress">Object representing indexing progress state</param>
        /// <param name="finishAt">When to finish indexing</param>
        public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
        {
            FullTextSearchIndexer.IndexEntity<WorkOrderHistoryEntry>(DataRepository, progress, finishAt);
        }

        /// <summary>
        /// Finds the entry among those whose work order is deleted and returns it only when that
        /// work order IsInTeam(teamId). Otherwise the result is null.
        /// </summary>
        public WorkOrderHistoryEntry GetByIDAndTeamIDForDeletedWorkOrders(long id, long teamId)
        {
            WorkOrderHistoryEntry result = GetByIDForDeletedWorkOrder(id);
            if (result != null && result.WorkOrder.IsInTeam(teamId)) return result;
            return null;
        }

        /// <summary>
        /// Checks the team the same way, but searches among entries whose work order is not
        /// deleted.
        /// </summary>
        public WorkOrderHistoryEntry GetByIDAndTeamIDForNotDeletedWorkOrder(long id, long teamId)
        {
            WorkOrderHistoryEntry result = GetByIDForNotDeletedWorkOrder(id);
            if (result != null && result.WorkOrder.IsInTeam(teamId)) return result;
            return null;
        }

        /// <summary>
        /// Creates and commits full text search query for work order history entries
        /// of not deleted work orders based on received nvc.
        /// Avaliable parameters:
        /// attachedtoincident, category, status, priority, id,
        /// created and modified ranges, user, team, contact, account, createdby,
        /// textsearch, maxresults.
        /// </summary>
        public IQueryResult GetByFilter(NameValueCollection parameters)
        {
            FullTextQuery query = ConstructFilteredQuery(parameters);
            // The inner join drops any entry without a work order before the Deleted test on the
            // "wo" alias is applied.
            query.Criteria.CreateAlias("WorkOrder", "wo", JoinType.InnerJoin);
            query.Criteria.Add(Restrictions.Eq("wo.Deleted", false));
            return DataRepository.Find(query);
        }

        /// <summary>
        /// Builds the same query as GetByFilter but keeps entries whose work order is deleted.
        /// </summary>
        public IList GetDeletedByFilter(NameValueCollection parameters)
        {
            FullTextQuery query = ConstructFilteredQuery(parameters);
            query.Criteria.CreateAlias("WorkOrder", "wo", JoinType.InnerJoin);
            query.Criteria.Add(Restrictions.Eq("wo.Deleted", true));
            return DataRepository.Find(query);
        }

        /// <summary>
        /// Returns the query without any work order Deleted restriction, so the caller must add
        /// one. hasParameters switches off maxresults when a category or any date bound is present.
        /// </summary>
        public FullTextQuery ConstructFilteredQuery(NameValueCollection parameters)
        {
            FullTextQuery query = FullTextQuery.For<WorkOrderHistoryEntry>();

            #region Base filter values

            long id;
            // A missing or non-numeric value is ignored silently. An ID of 0 selects entries not
            // attached to any incident, and any other value selects that incident.
            if (Int64.TryParse(parameters.Get("attachedtoincident"), out id))
            {
                if (0 == id)
                {
                    query.Criteria.Add(Restrictions.IsNull("Data.AttachedToIncident"));
                }
                else
                {
                    query.Criteria.Add(Restrictions.Eq("Data.AttachedToIncident.ID", id));
                }
            }

            AddDisjointedArrayParameterToQuery(query, parameters, IncidentsQueryVariables.Category.ToString(), "Data.Categories");

            WorkOrderStatusRepository statusRepository = IoC.Container.Resolve<WorkOrderStatusRepository>();
            Int32 statusParameter;
            WorkOrderStatus status;
            // A status ID that parses but is not found in WorkOrderStatusRepository adds no
            // filter, rather than matching nothing.
            if (Int32.TryParse(parameters.Get(WorkOrdersQueryVariables.Status.ToString()), out statusParameter))
            {
                status = statusRepository.GetByID(statusParameter);
                if (status != null)
                {
                    query.Criteria.Add(Restrictions.Eq("Data.Status", status));
                }               
            }

            Int32 requestedPriority;
            Priority priority;
            if (Int32.TryParse(parameters.Get(IncidentsQueryVariables.Priority.ToString()), out requestedPriority))
            {
                // The integer is cast to Priority without checking that it is a defined value, so
                // 2 filters on (Priority)2.
                priority = (Priority)requestedPriority;
                query.Criteria.Add(Restrictions.Eq("Data.Priority", priority));
            }

            // The range helpers read the "created" and "modified" parameters, and the "id" list is
            // added as well. None of them sets hasParameters.
            AddDateTimeRangeFilterToQuery(query, parameters, "CreatedOn", "created");

            AddDateTimeRangeFilterToQuery(query, parameters, "ModifiedOn", "modified");

            AddArrayParameterToQuery(query, parameters, "id", "ID");
            #endregion

            bool hasParameters = false;

            #region Complex, select values

            string category = parameters.Get("category");
            if (!string.IsNullOrEmpty(category))
            {
                hasParameters = true;
            }

            #endregion

            #region Calendar search criteria

            // The explicit date bounds are inclusive and parsed with the invariant culture. A bad
            // value is logged and rethrown with a startdate or enddate message.
            string modifiedge = parameters.Get("modifiedge");
            string modifiedle = parameters.Get("modifiedle");

            if (modifiedge != null && String.Empty != modifiedge.Trim()) 
            {
                try
                {
                    query.Criteria.Add(Restrictions.Ge("ModifiedOn", DateTime.Parse(modifiedge, CultureInfo.InvariantCulture)));
                    hasParameters = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(this, ex, "Cannot parse to long for parametar [modifiedge] with value [{0}]", modifiedge);
                    throw new Exception("Invalid value for parameter startdate.");
                }
            }

            if (modifiedle != null && String.Empty != modifiedle.Trim())
            {
                try
                {
                    query.Criteria.Add(Restrictions.Le("ModifiedOn", DateTime.Parse(modifiedle, CultureInfo.InvariantCulture)));
                    hasParameters = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(this, ex, "Cannot parse to long for parametar [modifiedle] with value [{0}]", modifiedle);
                    throw new Exception("Invalid value for parameter enddate.");
                }
            }

            string createdge = parameters.Get("createdge");
            string createdle = parameters.Get("createdle");

            if (createdge != null && String.Empty != createdge.Trim())
            {
                try
                {
                    query.Criteria.Add(Restrictions.Ge("CreatedOn", DateTime.Parse(createdge, CultureInfo.InvariantCulture)));
                    hasParameters = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(this, ex, "Cannot parse to long for parametar [createdge] with value [{0}]", createdge);
                    throw new Exception("Invalid value for parameter startdate.");
                }
            }

            if (createdle != null && String.Empty != createdle.Trim())
            {
                try
                {
                    query.Criteria.Add(Restrictions.Le("CreatedOn", DateTime.Parse(createdle, CultureInfo.InvariantCulture)));
                    hasParameters = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(this, ex, "Cannot parse to long for parametar [createdle] with value [{0}]", createdle);
                    throw new Exception("Invalid value for parameter enddate.");
                }
            }

            #endregion

            #region User，Team，Contact，Account，CreatedBy

            // Each optional parameter is mapped to the ID path of the related user, team, contact,
            // account or creator.
            AddParameterToQuery(query, parameters, WorkOrderHistoriesQueryVariables.User.ToString(), "Data.User.ID");
            AddParameterToQuery(query, parameters, WorkOrderHistoriesQueryVariables.Team.ToString(), "Data.Team.ID");
            AddParameterToQuery(query, parameters, WorkOrderHistoriesQueryVariables.Contact.ToString(), "Data.Contact.ID");
            AddParameterToQuery(query, parameters, WorkOrderHistoriesQueryVariables.Account.ToString(), "Data.Account.ID");
            AddParameterToQuery(query, parameters, WorkOrdersQueryVariables.CreatedBy.ToString(), "CreatedBy.ID");

            #endregion

            #region Lucene Query

            string textSearch = parameters.Get("textsearch");
            if (!String.IsNullOrEmpty(textSearch))
            {
                // Every term in textsearch must appear in at least one of ID, Data.Title,
                // Data.Description or Data.Note.
                Analyzer analyzer = new WhitespaceAndAtSymbolAnalyzer();
                MultiFieldQueryParser parser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, 
                    new[] {
                        "ID",
                        "Data.Title",
                        "Data.Description",
                        "Data.Note"
                    },
                    analyzer);
                parser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
                Query q = parser.Parse(ProcessLuceneQuerySyntax(textSearch));
                query.Criteria.Add(new LuceneQueryExpression(q));
            }

            #endregion

            // Results are always sorted newest ModifiedOn first.
            query.Criteria.AddOrder(Order.Desc("ModifiedOn"));

            if (!hasParameters)
            {
                string maxresults = parameters.Get("maxresults");
                if (!String.IsNullOrEmpty(maxresults))
                {
                    // Int32.Parse throws on a non-numeric maxresults, and the failure is not
                    // wrapped.
                    query.Criteria.SetMaxResults(Int32.Parse(maxresults));
                }
            }

            return query;
        }

        #region MV

        /// <summary>
        /// Loads every entry through GetAll and filters in memory, so the cost grows with the whole
        /// table rather than a single-row lookup.
        /// </summary>
        public WorkOrderHistoryEntry GetByIDForDeletedWorkOrder(long id)
        {
            return _GetAllForFilteredWorkOrders(true, null).Cast<WorkOrderHistoryEntry>().FirstOrDefault(item => item.ID == id);
        }

        public WorkOrderHistoryEntry GetByIDForNotDeletedWorkOrder(long id)
        {
            return GetAllForNotDeletedWorkOrders().Cast<WorkOrderHistoryEntry>().FirstOrDefault(item => item.ID == id);
        }

        /// <summary>
        /// Always throws, because deletion can only be judged through the parent work order.
        /// </summary>
        public override IList GetDeletedAll()
        {
            throw new InvalidOperationException("Not working. WorkOrderHistoryEntry does not have Deleted flag in database.");
        }

        public IList GetAllForNotDeletedWorkOrders()
        {
            return _GetAllForFilteredWorkOrders(false, null);
        }

        /// <summary>
        /// A null team array means no team filter, while an empty array matches nothing.
        /// </summary>
        public IList GetAllByTeamForDeletedWorkOrders(long[] teams)
        {
            return _GetAllForFilteredWorkOrders(true, teams);
        }

        public IList GetAllByTeamForNotDeletedWorkOrders(long[] teams)
        {
            return _GetAllForFilteredWorkOrders(false, teams);
        }

        #endregion

        public virtual IList GetForWorkOrder(long id)
        {
            // HqlQuery takes the parameter name and value directly here and returns every entry of
            // the given work order.
            IDataQuery query = new HqlQuery("FROM WorkOrderHistoryEntry ihe WHERE ihe.WorkOrder.ID = :id", "id", id);
            return DataRepository.Find(query);
        }

        /// <summary>
        /// Matches the ID and any one of the given teams. An empty array matches no team, so
        /// nothing is found.
        /// </summary>
        public virtual WorkOrderHistoryEntry GetByIdAndTeam(long id, long[] teams)
        {
            CriteriaQuery query = CriteriaQuery.For<WorkOrderHistoryEntry>();
            ICriterion idCriteria = Restrictions.Eq("ID", id);
            ICriterion teamCriteria = null;
            // Chains one equality per team with OR, so teams {2, 5} give Team.ID = 2 OR Team.ID =
            // 5. A null array makes foreach throw NullReferenceException.
            foreach (long team in teams)
            {
                if (teamCriteria == null)
                {
                    teamCriteria = Restrictions.Eq("Data.Team.ID", team);
                }
                else
                {
                    teamCriteria = Restrictions.Or(teamCriteria, Restrictions.Eq("Data.Team.ID", team));
                }
            }
            query.AddAnd(Restrictions.And(idCriteria, teamCriteria ?? Restrictions.Disjunction()));
            return (DataRepository.FindUniqueResult(query) as WorkOrderHistoryEntry);
        }

        #region Helpers

        /// <summary>
        /// Missing or empty parameters are skipped. A value that does not parse as a long is logged
        /// under this type and rethrown as an Exception naming the parameter.
        /// </summary>
        private static void HelperForIDVariables(CriteriaQuery query, NameValueCollection parameters, String parameterName, String fieldName)
        {
            String idResult = parameters.Get(parameterName);
            if (!String.IsNullOrEmpty(idResult))
            {
                try
                {
                    query.AddAnd(Restrictions.Eq(fieldName, long.Parse(idResult)));
                }
                catch (Exception ex)
                {
                    Logger.Error(typeof(WorkOrderHistoryEntryRepository), ex, "Cannot parse to long for parametar [{0}] with value [{1}]", parameterName, idResult);
                    throw new Exception("Invalid value for parameter " + parameterName);
                }
            }
        }

        /// <summary>
        /// Filters all entries by their work order's Deleted flag and, when teams is not null, by
        /// whether the work order's team ID is in the array. The result is materialized with
        /// ToList.
        /// </summary>
        private IList _GetAllForFilteredWorkOrders(Boolean areWorkOrdersDeleted, long[] teams)
        {
            IEnumerable<WorkOrderHistoryEntry> historyEntries =
                GetAll().Where(historyEntry => historyEntry.WorkOrder.Deleted == areWorkOrdersDeleted);

            if (teams != null) historyEntries = historyEntries.Where(historyEntry => teams.Contains(historyEntry.WorkOrder.Data.Team.ID));

            return historyEntries.ToList();
        }

        #endregion
    }
}
