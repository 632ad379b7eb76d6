/*
 * Adds, deletes and looks up AuthenticationEvidence records through the injected IDataRepository.
 * Each lookup is an HQL query with named parameters: by user ID, by token, or a count of the
 * records that still hold a concurrent licence. That count compares against the time taken from
 * the IDateTimeProvider supplied at construction.
 */
#region Using Directives

using System;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.Core;

#endregion

namespace Renridor.ServiceDesk.HelpDesk.Authorization
{
    /// <summary>
    /// Repository for <see cref="AuthenticationEvidence"/>.
    /// </summary>
    [Component]
    [Serializable]
    internal class AuthenticationEvidenceRepository : RepositoryBase<AuthenticationEvidence>  
    {
        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthenticationEvidenceRepository"/> class.
        /// </summary>
        /// <param name="dataRepository"></param>
        /// <param name="dateTimeProvider"></param>
        public AuthenticationEvidenceRepository(IDataRepository dataRepository, IDateTimeProvider dateTimeProvider) : base(dataRepository)
        {
            // Only this constructor sets the time provider, and
            // GetActiveLicensedAuthenticationEvidenceCount reads it.
            _dateTimeProvider = dateTimeProvider;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthenticationEvidenceRepository"/> class.
        /// </summary>
        protected AuthenticationEvidenceRepository()
        {
            // Guards the parameterless constructor so it cannot be used in production; an instance
            // built this way has no data repository or time provider set here.
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }

        #endregion

        #region Add and remove methods

        /// <summary>
        /// Saves the specified authentication evidence.
        /// </summary>
        /// <param name="authenticationEvidence">The authentication evidence.</param>
        public virtual void Add(AuthenticationEvidence authenticationEvidence)
        {
            DataRepository.Add(authenticationEvidence);
        }

        /// <summary>
        /// Deletes the specified authentication evidence.
        /// </summary>
        /// <param name="authenticationEvidence">The authentication evidence.</param>
        public virtual void Delete(AuthenticationEvidence authenticationEvidence)
        {
            DataRepository.Delete(authenticationEvidence);
        }

        #endregion

        #region Query methods

        /// <summary>
        /// Returns every evidence record whose AuthenticatedUser has the given user's ID. The user
        /// is read before the query runs, so it must not be null.
        /// </summary>
        public virtual System.Collections.IList GetByUser(User user)
        {
            const string queryString
                = "FROM AuthenticationEvidence ae WHERE ae.AuthenticatedUser.ID = :id";

            // The user's ID is bound to the :id parameter, so the query matches on the ID value
            // rather than on the object reference.
            HqlQuery query = new HqlQuery(queryString, "id", user.ID);

            return DataRepository.Find(query);
        }

        /// <summary>
        /// Looks up the single evidence record carrying the given token. The reference cast passes
        /// a null result through unchanged.
        /// </summary>
        public virtual AuthenticationEvidence GetByToken(string token)
        {
            return (AuthenticationEvidence)DataRepository.FindUniqueResult(
                        new HqlQuery("FROM AuthenticationEvidence ae WHERE ae.Token = :token", "token", token));
        }

        /// <summary>
        /// Counts the records that are valid, use a concurrent licence, and have a
        /// LicenceAccountabilityTime later than now. For example, a record accountable until 10:30
        /// counts at 10:00 but not at exactly 10:30, because the comparison is strict.
        /// </summary>
        public virtual long GetActiveLicensedAuthenticationEvidenceCount()
        {
            // The cast unboxes the query result, so it only succeeds when the count comes back as
            // a long.
            return (long)DataRepository.FindUniqueResult( 
                        new HqlQuery( 
                            _activeLicensedEvidenceCountQuery
                            , "current_time", _dateTimeProvider.CurrentTime
                            )
                        );
        }

        #endregion

        #region Private methods and fields

        private readonly IDateTimeProvider _dateTimeProvider;

        private readonly string _activeLicensedEvidenceCountQuery = "\r\nSELECT COUNT(*) FROM AuthenticationEvidence evidence \r\n    WHERE (evidence.LicenceAccountabilityTime > :current_time) AND (evidence.ExpendsConcurentLicense = true) AND (evidence.IsValid = true)\r\n";
        #endregion
    }
}
