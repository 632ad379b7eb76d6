/*
 * Retrieves contact users through the data repository. Single lookups by username, email or GUID
 * use HQL or criteria queries. Filtered lists are built as full-text queries: each list method
 * starts a FullTextQuery for ContactUser and adds its deletion restriction. The account variants
 * also add an inner join to incidents. Each then hands the query to ConstructFilteredQuery, which
 * turns query-string style parameters into date ranges, ID lists, account membership and Lucene
 * text matches, orders by modification time and may cap the count. Incident and business unit
 * repositories are resolved from the IoC container on each call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using NHibernate.Criterion;
using Renridor.ServiceDesk.HelpDesk.Search;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk
{
    /// <summary>
    /// Provides data access logic for <see cref="ContactUser"/> entities.
    /// </summary>
    [Serializable]
    [Component]
    public class ContactRepository : RepositoryBase<ContactUser>
    {
        /// <summary>
        /// Binds this repository to the ContactUser entity type in the shared data repository.
        /// </summary>
        public ContactRepository(IDataRepository dataRepository)
            : base(dataRepository, typeof(ContactUser))
        {

        }

        /// <summary>
        /// Automatically used by CastleORM for performance reasons when contructing objects from data
        /// </summary>
        protected ContactRepository()
        {
            // The check makes this constructor fail in a production environment, so only the
            // injected constructor is usable there.
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }

        /// <summary>
        /// Gets an instance of <see cref="ContactUser"/> by username.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <returns>A user instance or null if no user found.</returns>
        public virtual ContactUser GetByUsername(string username)
        {
            // Deleted contacts are excluded. The as cast yields null when no ContactUser comes
            // back.
            return DataRepository
                .FindUniqueResult(new HqlQuery("FROM ContactUser user WHERE (user.Username = :username) AND user.Deleted=false",
                    "username", username)) as ContactUser;
        }

        /// <summary>
        /// Gets an instance of <see cref="ContactUser"/> by email.
        /// </summary>
        /// <param name="email">The email.</param>
        public virtual ContactUser GetByEmail(string email, bool includeDeletedContacts)
        {
            CriteriaQuery q = CriteriaQuery.For<ContactUser>();
            // The match is case-insensitive but exact, so addresses differing only in letter case
            // match, while a longer or shorter address does not.
            q.AddAnd(Restrictions.InsensitiveLike("Data.Email", email, MatchMode.Exact));
            // With includeDeletedContacts true, deleted contacts can also be returned; otherwise a
            // Deleted = false restriction is added before the lookup.
            if (includeDeletedContacts)
            {
                return DataRepository.FindUniqueResult(q) as ContactUser;
            }
            else
            {
                q.AddAnd(Restrictions.Eq("Deleted", false));
                return DataRepository.FindUniqueResult(q) as ContactUser;
            }
        }

        /// <summary>
        /// Tells Lucene indexer to examine current repository and index all instances
        /// of the T type. This method will check indexing impact on performance and stop indexing 
        /// once the estimated timeframe has passed.
        /// </summary>
        /// <param name="progress">Progress tracking container for the indexing process.</param>
        /// <param name="finishAt">Indexing threshold.</param>
        public void Index(FullTextSearchIndexerProgress progress, DateTime finishAt)
        {
            FullTextSearchIndexer.IndexEntity<ContactUser>(DataRepository, progress, finishAt);
        }

        /// <summary>
        /// Gets an instance of <see cref="User"/> by unique identifier.
        /// </summary>
        /// <param name="guid">The unique identifier.</param>
        /// <returns>A user instance or null if no user found.</returns>
        public virtual User GetByGuid(Guid guid)
        {
            // Queries User, not ContactUser, so the result is any non-deleted User with that GUID,
            // cast to User.
            return DataRepository
                .FindUniqueResult(new HqlQuery("FROM User user WHERE (user.Guid = :guid) AND user.Deleted=false",
                    "guid", guid)) as User;
        }

        /// <summary>
        /// Lists non-deleted contacts matching the filter parameters, with no account restriction.
        /// </summary>
        public IQueryResult GetContactsByFilter(NameValueCollection parameters)
        {
            FullTextQuery query = FullTextQuery.For<ContactUser>();
            query.Criteria.Add(Restrictions.Eq("Deleted", false));
            return DataRepository.Find(ConstructFilteredQuery(query, parameters));
        }

        /// <summary>
        /// Limits the list to contacts that have at least one incident whose account ID equals
        /// accountID.
        /// </summary>
        public IQueryResult GetContactsByFilter(long accountID, NameValueCollection parameters)
        {
            FullTextQuery query = FullTextQuery.For<ContactUser>();
            try
            {
                // The inner join drops contacts without incidents. DistinctRootEntity collapses
                // the duplicate rows the join produces, so a contact with three matching incidents
                // is returned once.
                query.Criteria.CreateAlias("Incidents", "i", NHibernate.SqlCommand.JoinType.InnerJoin);
                query.Criteria.SetResultTransformer(CriteriaSpecification.DistinctRootEntity);
                query.Criteria.Add(Restrictions.Eq("i.Data.Account.ID", accountID));
            }
            catch (Exception e)
            {
                // Errors while building the alias or restriction are logged with the ID and
                // rethrown as a plain Exception.
                Logger.Error(this, e, "Invalid Account ID provided: [{0}]", accountID);
                throw new Exception("Invalid Account ID provided: " + accountID);
            }
            query.Criteria.Add(Restrictions.Eq("Deleted", false));
            return DataRepository.Find(ConstructFilteredQuery(query, parameters));
        }

        /// <summary>
        /// Uses the same account join as above but keeps only deleted contacts, and returns the
        /// result as IEnumerable.
        /// </summary>
        public IEnumerable GetDeletedContactsByFilter(long accountID, NameValueCollection parameters)
        {
            FullTextQuery query = FullTextQuery.For<ContactUser>();
            try
            {
                query.Criteria.CreateAlias("Incidents", "i", NHibernate.SqlCommand.JoinType.InnerJoin);
                query.Criteria.SetResultTransformer(CriteriaSpecification.DistinctRootEntity);
                query.Criteria.Add(Restrictions.Eq("i.Data.Account.ID", accountID));
                query.Criteria.Add(Restrictions.Eq("Deleted", true));
            }
            catch (Exception e)
            {
                Logger.Error(this, e, "Invalid Account ID provided: [{0}]", accountID);
                throw new Exception("Invalid Account ID provided: " + accountID);
            }
            return DataRepository.Find(ConstructFilteredQuery(query, parameters));
        }

        public virtual AnonymousUser GetAnonymousUser()
        {
            // This is a direct cast, so a result of another type throws InvalidCastException,
            // while a null result stays null.
            return (AnonymousUser)DataRepository.FindUniqueResult(new HqlQuery("FROM AnonymousUser"));
        }

        /// <summary>
        /// Adds each recognised parameter as a restriction on the given query and returns that same
        /// instance. Absent or empty parameters add nothing. Only the category key and the four
        /// date bounds count as filters for the maxresults rule below; account, email and
        /// textsearch do not.
        /// </summary>
        private FullTextQuery ConstructFilteredQuery(FullTextQuery query, NameValueCollection parameters)
        {
            // Resolved per call so the incident repository's date-range helper can be reused on
            // the contact query's CreatedOn property.
            IncidentRepository incidentRepository = IoC.Container.Resolve<IncidentRepository>();
            incidentRepository.AddDateTimeRangeFilterCriteria3(query, parameters.Get(IncidentsQueryVariables.DataTimeRange.ToString()), "CreatedOn");

            // Base helpers apply the category list to Data.Categories and an id parameter to the
            // ID property.
            AddDisjointedArrayParameterToQuery(query, parameters, IncidentsQueryVariables.Category.ToString(), "Data.Categories");
            AddArrayParameterToQuery(query, parameters, "id", "ID");

            // Tracks whether a filter was given; it only decides whether maxresults is honoured.
            bool isFilterApplied = false;

            // The category value adds no restriction here; it only marks the query as filtered.
            var category = parameters.Get("category");
            if (!String.IsNullOrEmpty(category))
            {
                isFilterApplied = true;
            }



            // Each date bound is parsed with the invariant culture, so the text must follow
            // invariant formats whatever the server locale. Blank or whitespace-only values are
            // skipped.
            var modifiedGe = parameters.Get("modifiedge");
            if (modifiedGe != null && String.Empty != modifiedGe.Trim())
            {
                try
                {
                    query.Criteria.Add(
                        Restrictions.Ge("ModifiedOn",
                                        DateTime.Parse(modifiedGe,
                                                       System.Globalization.CultureInfo.InvariantCulture)));
                    isFilterApplied = true;
                }
                catch (Exception e)
                {
                    // On a parse failure the original error is logged, and the caller receives a
                    // plain Exception with a fixed message.
                    Logger.Error(this, e,
                                 "Cannot parse to long for parametar [modifiedge] with value [{0}]",
                                 modifiedGe);
                    throw new Exception("Invalid value for parameter startdate.");
                }
            }

            var modifiedLe = parameters.Get("modifiedle");
            if (modifiedLe != null && String.Empty != modifiedLe.Trim())
            {
                try
                {
                    query.Criteria.Add(
                        Restrictions.Le("ModifiedOn",
                                        DateTime.Parse(modifiedLe,
                                                       System.Globalization.CultureInfo.InvariantCulture)));
                    isFilterApplied = true;
                }
                catch (Exception e)
                {
                    Logger.Error(this, e,
                                 "Cannot parse to long for parametar [modifiedle] with value [{0}]",
                                 modifiedLe);
                    throw new Exception("Invalid value for parameter enddate.");
                }
            }

            var createdGe = parameters.Get("createdge");
            if (createdGe != null && String.Empty != createdGe.Trim())
            {
                try
                {
                    query.Criteria.Add(
                        Restrictions.Ge("CreatedOn",
                                        DateTime.Parse(createdGe,
                                                       System.Globalization.CultureInfo.InvariantCulture)));
                    isFilterApplied = true;
                }
                catch (Exception e)
                {
                    Logger.Error(this, e,
                                 "Cannot parse to long for parametar [createdge] with value [{0}]",
                                 createdGe);
                    throw new Exception("Invalid value for parameter startdate.");
                }
            }

            var createdLe = parameters.Get("createdle");
            if (createdLe != null && String.Empty != createdLe.Trim())
            {
                try
                {
                    query.Criteria.Add(
                        Restrictions.Le("CreatedOn",
                                        DateTime.Parse(createdLe,
                                                       System.Globalization.CultureInfo.InvariantCulture)));
                    isFilterApplied = true;
                }
                catch (Exception e)
                {
                    Logger.Error(this, e,
                                 "Cannot parse to long for parametar [createdge] with value [{0}]",
                                 createdLe);
                    throw new Exception("Invalid value for parameter enddate.");
                }
            }

            var account = parameters.Get("account");
            // The account value is checked for empty but not trimmed. A value of only spaces
            // reaches long.Parse and raises the invalid-value exception.
            if (account != null && string.Empty != account)
            {
                long accountId = 0;
                try
                {
                    accountId = long.Parse(account);
                }
                catch (Exception e)
                {
                    Logger.Error(this, e,
                                 "Cannot parse to long for parametar [{0}] with value [{1}]",
                                 "account", account);
                    throw new Exception("Invalid value for parameter account");
                }

                // Membership comes from the business unit's member list, not from incidents. For
                // an Account unit with members 5 and 9, the query gains ID IN (5, 9).
                List<long> accountContacts = new List<long>();
                BusinessUnitRepository businessUnitRepository = IoC.Container.Resolve<BusinessUnitRepository>();
                BusinessUnit bu = businessUnitRepository.GetByID(accountId);
                // When the ID matches no unit, or matches a unit that is not an Account, the list
                // stays empty and the IN restriction is still added with no IDs.
                if (bu != null && bu.BusinessUnitType == BusinessUnitType.Account)
                {
                    foreach (User user in bu.Data.Members)
                    {
                        accountContacts.Add(user.ID);
                    }
                }
                query.Criteria.Add(
                    Restrictions.In("ID", accountContacts));
            }

            // The email parameter is parsed as Lucene syntax against the Data.Email field only.
            var email = parameters.Get(IncidentsQueryVariables.Email.ToString());
            if (!String.IsNullOrEmpty(email))
            {
                Lucene.Net.Analysis.Analyzer analyzer = new Renridor.ServiceDesk.Infrastructure.DataAccess.WhitespaceAndAtSymbolAnalyzer();
                Lucene.Net.QueryParsers.Classic.MultiFieldQueryParser queryParser = new Lucene.Net.QueryParsers.Classic.MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new[] { "Data.Email" }, analyzer);
                // With AND as the default operator every term must match, so two words must both
                // occur in the field.
                queryParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
                // The text passes through the base ProcessLuceneQuerySyntax before parsing, and
                // the parsed query is attached to the criteria as a Lucene expression.
                Lucene.Net.Search.Query luceneQuery = queryParser.Parse(ProcessLuceneQuerySyntax(email));
                query.Criteria.Add(new NHibernate.Search.LuceneQueryExpression(luceneQuery));
            }

            var textSearch = parameters.Get("textsearch");
            if (!String.IsNullOrEmpty(textSearch))
            {
                Lucene.Net.Analysis.Analyzer analyzer = new Renridor.ServiceDesk.Infrastructure.DataAccess.WhitespaceAndAtSymbolAnalyzer();
                // Each textsearch term must appear in at least one of these contact fields. With
                // AND, "alpha 555" matches a contact with alpha in FirstName and 555 in a
                // telephone field.
                Lucene.Net.QueryParsers.Classic.MultiFieldQueryParser queryParser = new Lucene.Net.QueryParsers.Classic.MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, 
                    new[] { 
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
                                "Data.Title"}
                , analyzer);
                queryParser.DefaultOperator = Lucene.Net.QueryParsers.Classic.Operator.AND;
                Lucene.Net.Search.Query luceneQuery = queryParser.Parse(ProcessLuceneQuerySyntax(textSearch));
                query.Criteria.Add(new NHibernate.Search.LuceneQueryExpression(luceneQuery));
            }


            // Newest modifications come first, so a maxresults cap keeps the most recently
            // modified contacts.
            query.Criteria.AddOrder(Order.Desc("ModifiedOn"));

            string maxResults;
            // The cap is applied only when no category or date filter was given. With one of them
            // present, maxresults is ignored and all matches come back.
            if (!isFilterApplied)
            {
                maxResults = parameters.Get("maxresults");
                if (!String.IsNullOrEmpty(maxResults))
                {
                    int max;
                    // A non-integer such as "ten" throws, while a number like 50 limits the result
                    // to 50 rows.
                    if (!int.TryParse(maxResults, out max))
                        throw new Exception("Invalid value for parameter maxresults");
                    query.Criteria.SetMaxResults(max);
                }
            }

            return query;
        }

        /// <summary>
        /// Splits the TextSearch parameter on single spaces and keeps trimmed pieces longer than
        /// one character: "a bc  def" yields ["bc", "def"]. Null or empty input yields an empty
        /// array.
        /// </summary>
        private string[] GetSearchQueries(NameValueCollection parameters)
        {
            List<string> searchQueryList = new List<string>();
            var textSearch = parameters.Get(IncidentsQueryVariables.TextSearch.ToString());
            if (!String.IsNullOrEmpty(textSearch))
            {
                foreach (string sq in textSearch.Split(' '))
                {
                    if (!string.IsNullOrEmpty(sq)
                        && 1 < sq.Trim().Length)
                        searchQueryList.Add(sq.Trim());
                }
            }
            return searchQueryList.ToArray();
        }
    }
}
