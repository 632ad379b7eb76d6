/*
 * Finds, filters and indexes user entities. Single-user lookups run HQL or criteria queries
 * through the injected data repository, by username, ID, token, GUID or email. The deleted-user,
 * deleted-contact and modified-order listings all pass a request's name/value parameters through
 * one shared builder. That builder adds category, date-range, ID, team and Lucene full-text
 * criteria to a FullTextQuery and sorts newest-modified first. It also caps the row count only
 * when no category or date bound was given. Some filters resolve other repositories from the IoC
 * container while the query is being built.
 */
using System;
using System.Collections.Generic;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.HelpDesk.Authorization;
using System.Collections.Specialized;
using Renridor.ServiceDesk.Infrastructure.Core;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Analysis;
using Lucene.Net.Search;
using NHibernate.Criterion;
using NHibernate.Search;
using System.Globalization;
using Renridor.ServiceDesk.HelpDesk.Search;
namespace Renridor.ServiceDesk.HelpDesk
{
    [Serializable]
    [Component]
    public class UserRepository : RepositoryBase<RegularUser>
    {
        /// <summary>
        /// Matches regular users when the lowercased "first last" name, username or email is LIKE
        /// :name_part and :role is among the user's roles. The columns are lowercased but the
        /// parameter is not, so callers must pass a lowercase pattern with its own wildcards, for
        /// example "%smi%".
        /// </summary>
        private const string _FindWithMatchingNameAndBelongingToRole =
            @"
            FROM 
                RegularUser user 
            WHERE 
                ((lower(user.Data.FirstName) + ' ' + lower(user.Data.LastName) LIKE :name_part) OR 
                 (lower(user.Username) LIKE :name_part) OR
                 (lower(user.Data.Email) LIKE :name_part)) AND
                (:role IN elements(user.Data.Roles))
            ";

        /// <summary>
        /// Uses the same lowercase name, username and email LIKE matching, restricted to users
        /// whose groups contain :group.
        /// </summary>
        private const string _RindWithMatchingNameAndBelongingToGroupQuery =
            @"
            FROM 
                RegularUser user 
            WHERE 
                ((lower(user.Data.FirstName) + ' ' + lower(user.Data.LastName) LIKE :name_part) OR 
                 (lower(user.Username) LIKE :name_part) OR
                 (lower(user.Data.Email) LIKE :name_part)) AND
                (:group IN elements(user.Data.Groups))
            ";

        /// <summary>
        /// Has the same text as the group query above: a name, username or email LIKE match limited
        /// to members of :group.
        /// </summary>
        private const string _FindWithMatchingNameAndBelongingToGroupQuery =
            @"
            FROM 
                RegularUser user 
            WHERE 
                ((lower(user.Data.FirstName) + ' ' + lower(user.Data.LastName) LIKE :name_part) OR 
                 (lower(user.Username) LIKE :name_part) OR
                 (lower(user.Data.Email) LIKE :name_part)) AND
                (:group IN elements(user.Data.Groups))
            ";

        /// <summary>
        /// size(...) = 0 keeps only users with no business unit at all; the name LIKE test is then
        /// applied to them.
        /// </summary>
        private const string _FindUsersWithNoBusinessUnitsQuery =
            @"
            FROM 
                RegularUser user 
            WHERE 
                (size(user.Data.BusinessUnits) = 0) AND  
                ((lower(user.Data.FirstName) + ' ' + lower(user.Data.LastName) LIKE :name_part) OR 
                 (lower(user.Username) LIKE :name_part) OR
                 (lower(user.Data.Email) LIKE :name_part))
            ";

        /// <summary>
        /// Keeps users who belong to :business_unit and whose lowercase name, username or email
        /// matches the :name_part pattern.
        /// </summary>
        private const string _FindFromBusinessUnitQuery =
            @"
            FROM 
                RegularUser user 
            WHERE 
                (:business_unit IN elements(user.Data.BusinessUnits)) AND
                ((lower(user.Data.FirstName) + ' ' + lower(user.Data.LastName) LIKE :name_part) OR 
                 (lower(user.Username) LIKE :name_part) OR
                 (lower(user.Data.Email) LIKE :name_part))
            ";

        /// <summary>
        /// Selects every SystemUser. GetSystemUser reads it as a unique result, so it expects
        /// exactly one such row.
        /// </summary>
        private const string _FindSystemUserQuery =
            @"FROM SystemUser";

        /// <summary>
        /// The full name side is lowercased, so :name must be lowercase to match on it, while
        /// Username is compared exactly as stored.
        /// </summary>
        private const string _FindByNameQuery =
            @"FROM RegularUser user WHERE ((lower(user.Data.FirstName) + ' ' + lower(user.Data.LastName) = :name) OR (user.Username = :name))";

        /// <summary>
        /// Takes a partial lowercase :name pattern and requires membership in :business_unit.
        /// </summary>
        private const string _FindByFirstOrLastOrUserNameOrEmailBelongingToBUQueryUsingPartialString =
            @"FROM
                RegularUser user 
              WHERE 
                (:business_unit IN elements(user.Data.BusinessUnits)) AND
                ((lower(user.Data.FirstName) + ' ' + lower(user.Data.LastName) LIKE :name) OR 
                (lower(user.Username) LIKE :name) OR (lower(user.Data.Email) LIKE :name))";

        /// <summary>
        /// Is the same partial match as the query above, without any business unit limit.
        /// </summary>
        private const string _FindByFirstOrLastOrUserNameOrEmailQueryUsingPartialString =
            @"FROM
                RegularUser user 
              WHERE 
                ((lower(user.Data.FirstName) + ' ' + lower(user.Data.LastName) LIKE :name) OR 
                (lower(user.Username) LIKE :name) OR (lower(user.Data.Email) LIKE :name))";

        /// <summary>
        /// FROM User covers User and its subclasses. The email must be equal exactly, including
        /// case, unlike the case-insensitive overload below.
        /// </summary>
        private const string _FindByEmailQuery =
            @"FROM User user WHERE (user.Data.Email = :email)";

        #region Constructors
        /// <summary>
        /// Passes typeof(RegularUser) to the base as the entity type this repository serves.
        /// </summary>
        public UserRepository(IDataRepository dataRepository)
            : base(dataRepository, typeof(RegularUser))
        {
        }

        /// <summary>
        /// Gives the base no data repository. The production-environment assertion runs first and
        /// limits where this constructor may be used.
        /// </summary>
        protected UserRepository()
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }
        #endregion

        #region Contacts
        /// <summary>
        /// Applies the shared filters to ContactUser rather than RegularUser, then adds Deleted =
        /// true. Ordering and the optional row cap come from the builder.
        /// </summary>
        public System.Collections.IEnumerable FindDeletedContacts(NameValueCollection parameters)
        {
            FullTextQuery query = FullTextQuery.For<ContactUser>();

            query = ConstructFilteredQuery(query, parameters, false);
            query.Criteria.Add(Restrictions.Eq("Deleted", true));
            
            return DataRepository.Find(query);
        }
        #endregion

        #region Users
        /// <summary>
        /// Builds the same query as FindDeletedContacts but for RegularUser entities.
        /// </summary>
        public System.Collections.IEnumerable FindDeletedUsers(NameValueCollection parameters)
        {
            FullTextQuery query = FullTextQuery.For<RegularUser>();

            query = ConstructFilteredQuery(query, parameters, false);
            query.Criteria.Add(Restrictions.Eq("Deleted", true));
            
            return DataRepository.Find(query);
        }
        #endregion

        #region Indexing
        /// <summary>
        /// Hands one indexing step for RegularUser to the shared indexer, which works until
        /// finishAt and records its position in progress.
        /// </summary>
        public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
        {
            FullTextSearchIndexer.IndexEntity<RegularUser>(DataRepository, progress, finishAt);
        }
        #endregion

        #region Filtering
        /// <summary>
        /// Adds Deleted = false before the shared filters. The sort on ModifiedOn, newest first, is
        /// added by ConstructFilteredQuery.
        /// </summary>
        public IQueryResult FindByFilterSortedByModifiedOn(NameValueCollection parameters)
        {
            FullTextQuery query = FullTextQuery.For<RegularUser>();
            query.Criteria.Add(Restrictions.Eq("Deleted", false));

            return this.DataRepository.Find(ConstructFilteredQuery(query, parameters, false));
        }
        #endregion

        #region Specific
        /// <summary>
        /// The direct cast throws InvalidCastException if the unique result is not a User.
        /// </summary>
        public virtual User GetSystemUser()
        {
            return (User)DataRepository.FindUniqueResult(new HqlQuery(
                _FindSystemUserQuery, new object[] { }));
        }

        /// <summary>
        /// HqlQuery takes its parameters as a flat array of alternating name and value, here
        /// "username" and then the value. The match is exact and covers every User subclass.
        /// </summary>
        public virtual User GetByUsername(string username)
        {
            return (User)DataRepository.FindUniqueResult(new HqlQuery(
                "FROM User user WHERE (user.Username = :username)", new object[] { "username", username }));
        }

        public virtual User GetBaseUserByID(long id)
        {
            return (User)DataRepository.FindUniqueResult(new HqlQuery(
                "FROM User user WHERE (user.ID = :id)", new object[] { "id", id }));
        }

        public virtual User GetBaseUserByAuthenticationToken(Guid token)
        {
            return (User)DataRepository.FindUniqueResult(new HqlQuery(
                "FROM User user WHERE (user.AuthenticationToken = :token)", new object[] { "token", token }));
        }

        /// <summary>
        /// Searches only RegularUser. The as cast returns null instead of throwing when nothing
        /// suitable is found.
        /// </summary>
        public virtual User GetByGuid(Guid guid)
        {
            return DataRepository.FindUniqueResult(new HqlQuery(
                "FROM RegularUser user WHERE (user.Guid = :guid)",  new object[] { "guid", guid })) as User;
        }

        /// <summary>
        /// Matches the stored reset-password GUID on any User subclass.
        /// </summary>
        public virtual User GetByResetPasswordGuid(Guid guid)
        {
            return DataRepository.FindUniqueResult(new HqlQuery(
                "FROM User user WHERE (user.ResetPasswordGUID = :guid)", new object[] { "guid", guid })) as User;
        }

        public virtual User GetByEmail(string email)
        {
            return (User)DataRepository.FindUniqueResult(new HqlQuery(
                _FindByEmailQuery, new object[] { "email", email }));
        }

        public virtual RegularUser GetByEmail(string email, bool includeDeletedContacts)
        {
            CriteriaQuery query = CriteriaQuery.For<RegularUser>();
            query.AddAnd(Restrictions.InsensitiveLike("Data.Email", email, MatchMode.Exact));

            if (includeDeletedContacts)
            {
                return DataRepository.FindUniqueResult(query) as RegularUser;
            }
            else
            {
                query.Criteria.Add(Restrictions.Eq("Deleted", false));
                return DataRepository.FindUniqueResult(query) as RegularUser;
            }
        }

        #endregion

        #region Private Helper Methods
        /// <summary>
        /// Adds criteria to the passed query and returns the same object. useChronologicalOrder
        /// becomes true when a category or any explicit date bound is given, and then maxresults is
        /// ignored. Bad date or team values are logged and rethrown as a plain Exception.
        /// </summary>
        private FullTextQuery ConstructFilteredQuery(FullTextQuery query, NameValueCollection parameters, bool supporters)
        {
            // Only the presence of a category switches off the row cap here; the category criteria
            // themselves are added by the shared array helper.
            bool useChronologicalOrder = false;
            string filteredCategory = parameters.Get("category");
            if (!string.IsNullOrEmpty(filteredCategory))
            {
                useChronologicalOrder = true;
            }

            //filter category
            AddDisjointedArrayParameterToQuery(
                query, parameters, IncidentsQueryVariables.Category.ToString(), "Data.Categories");

            // Reuses IncidentRepository's date-range logic by resolving it from the container. The
            // range named by the DataTimeRange parameter is applied to CreatedOn.
            IncidentRepository incidentRepository = IoC.Container.Resolve<IncidentRepository>();
            incidentRepository.AddDateTimeRangeFilterCriteria3(query, parameters.Get(IncidentsQueryVariables.DataTimeRange.ToString()), "CreatedOn");
            
            // These helpers read the "created" and "modified" range parameters and the "id" list.
            // They do not change useChronologicalOrder.
            AddDateTimeRangeFilterToQuery(query, parameters, "CreatedOn", "created");
            AddDateTimeRangeFilterToQuery(query, parameters, "ModifiedOn", "modified");
            AddArrayParameterToQuery(query, parameters, "id", "ID");

            // Values that are only whitespace are skipped. Parsing uses the invariant culture, so
            // day and month order does not depend on the server's culture. Ge makes the bound
            // inclusive.
            string modifiedge = parameters.Get("modifiedge");
            if (modifiedge != null && string.Empty != modifiedge.Trim())
            {
                try
                {
                    query.Criteria.Add(Restrictions.Ge(
                        "ModifiedOn", DateTime.Parse(modifiedge, CultureInfo.InvariantCulture)));
                    useChronologicalOrder = true;
                }
                catch (Exception ex)
                {
                    // The log text says long, but the value is parsed as a DateTime. The exception
                    // thrown next names startdate, not modifiedge.
                    Logger.Error(this, ex, "Cannot parse to long for parametar [modifiedge] with value [{0}]", modifiedge);
                    throw new Exception("Invalid value for parameter startdate.");
                }
            }

            // Sets an inclusive upper bound on ModifiedOn. A parse failure surfaces as the
            // "enddate" exception.
            string modifiedle = parameters.Get("modifiedle");
            if (modifiedle != null && string.Empty != modifiedle.Trim())
            {
                try
                {
                    query.Criteria.Add(Restrictions.Le(
                        "ModifiedOn", DateTime.Parse(modifiedle, CultureInfo.InvariantCulture)));
                    useChronologicalOrder = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(this, ex, "Cannot parse to long for parametar [modifiedle] with value [{0}]", modifiedle);
                    throw new Exception("Invalid value for parameter enddate.");
                }
            }

            // Sets an inclusive lower bound on CreatedOn, parsed the same way as the ModifiedOn
            // bounds.
            string createdge = parameters.Get("createdge");
            if (createdge != null && string.Empty != createdge.Trim())
            {
                try
                {
                    query.Criteria.Add(Restrictions.Ge(
                        "CreatedOn", DateTime.Parse(
                        createdge, CultureInfo.InvariantCulture)));
                    useChronologicalOrder = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(this, ex, "Cannot parse to long for parametar [createdge] with value [{0}]", createdge);
                    throw new Exception("Invalid value for parameter startdate.");
                }
            }

            // Sets an inclusive upper bound on CreatedOn.
            string createdle = parameters.Get("createdle");
            if (createdle != null && string.Empty != createdle.Trim())
            {
                try
                {
                    query.Criteria.Add(Restrictions.Le(
                        "CreatedOn", DateTime.Parse(
                        createdle, CultureInfo.InvariantCulture)));
                    useChronologicalOrder = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(this, ex, "Cannot parse to long for parametar [createdle] with value [{0}]", createdle);
                    throw new Exception("Invalid value for parameter enddate.");
                }
            }

            // The team value is not trimmed before parsing, and a team of 0 means no team filter.
            // Unlike the date bounds, a team filter leaves the row cap in place.
            string teamId = parameters.Get("team");
            if ((teamId != null) && (string.Empty != teamId))
            {
                long teamLongValue = 0;
                try
                {
                    teamLongValue = long.Parse(teamId);
                }
                catch (Exception ex)
                {
                    Logger.Error(this, ex, "Cannot parse to long for parametar [{0}] with value [{1}]", "team", teamId);
                    throw new Exception("Invalid value for parameter team");
                }

                // Only a business unit of type Team adds member IDs. For team 7 with members 3 and
                // 9, the filter becomes ID IN (3, 9).
                if (teamLongValue != 0)
                {
                    List<long> businessUnitUsersIds = new List<long>();
                    BusinessUnitRepository buRepository = IoC.Container.Resolve<BusinessUnitRepository>();
                    BusinessUnit bu = buRepository.GetByID(teamLongValue);

                    if (bu != null)
                    {
                        if (bu.BusinessUnitType == BusinessUnitType.Team)
                        {
                            foreach (User teamUser in bu.Data.Members)
                            {
                                businessUnitUsersIds.Add(teamUser.ID);
                            }
                        }
                    }
                    // The IN restriction is added even when the unit is missing or is not a team,
                    // in which case the ID list is empty.
                    query.Criteria.Add(Restrictions.In("ID", businessUnitUsersIds));
                }
            }

            // Searches only the indexed Data.Email field. The AND operator requires every term of
            // the processed input to match, and a Lucene parse failure is not caught here.
            string emailsearch = parameters.Get(IncidentsQueryVariables.Email.ToString());
            if (!string.IsNullOrEmpty(emailsearch))
            {
                Analyzer emailSearchAnalizer = new WhitespaceAndAtSymbolAnalyzer();
                MultiFieldQueryParser parser;

                parser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, 
                    new[] { "Data.Email" }, emailSearchAnalizer);
                parser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
                Query emailLuceneQuery = parser.Parse(ProcessLuceneQuerySyntax(emailsearch));
                query.Criteria.Add(new LuceneQueryExpression(emailLuceneQuery));
            }

            #region full text search users
            // MultiFieldQueryParser expands each term across all 20 fields listed below and, with
            // the AND operator, requires every term. "john london" therefore needs "john" in some
            // field and "london" in some field.
            string textsearch = parameters.Get("textsearch");
            if (!string.IsNullOrEmpty(textsearch))
            {

                Analyzer searchAnalizer = new WhitespaceAndAtSymbolAnalyzer();

                MultiFieldQueryParser parser;

                parser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new[] { 
                    "ID", 
                    "Username",
                    "Data.FirstName", 
                    "Data.LastName", 
                    "Data.Description", 
                    "Data.TelephoneNumber", 
                    "Data.Office", 
                    "Data.Email", 
                    "Data.WebPage", 
                    "Data.Street", 
                    "Data.PoBox", 
                    "Data.City", 
                    "Data.StateProvince", 
                    "Data.ZipPostalCode",
                    "Data.TelephoneHome", 
                    "Data.TelephonePage", 
                    "Data.TelephoneMobile",
                    "Data.TelephoneFax",
                    "Data.Title", 
                    "Data.Notes"
                }, searchAnalizer);

                parser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
                Query luceneQuery = parser.Parse(ProcessLuceneQuerySyntax(textsearch));
                query.Criteria.Add(new LuceneQueryExpression(luceneQuery));
            }
            #endregion
            
            // Results are always sorted newest ModifiedOn first, whichever filters were applied.
            query.Criteria.AddOrder(Order.Desc("ModifiedOn"));
            if (!useChronologicalOrder)
            {
                string maxResults = parameters.Get("maxresults");

                if (!string.IsNullOrEmpty(maxResults))
                {
                    // int.Parse throws on a non-numeric maxresults. Unlike the date errors, that
                    // failure is not logged or wrapped.
                    query.Criteria.SetMaxResults(int.Parse(maxResults));
                }
            }

            return query;
        }

        /// <summary>
        /// Splits the TextSearch parameter on single spaces and keeps trimmed words longer than one
        /// character, so "a  foo bar" gives ["foo", "bar"]. A missing or empty value gives an empty
        /// array.
        /// </summary>
        private string[] GetSearchQueries(NameValueCollection parameters)
        {
            List<string> words = new List<string>();

            string searchQuery =
                parameters.Get(IncidentsQueryVariables.TextSearch.ToString());
            if (!string.IsNullOrEmpty(searchQuery))
            {
                string[] searchWords = searchQuery.Split(' ');
                foreach (string s in searchWords)
                {
                    if (!string.IsNullOrEmpty(s) && 1 < s.Trim().Length)
                    {
                        words.Add(s.Trim());
                    }
                }
            }

            return words.ToArray();
        }

        #endregion
    }
}
