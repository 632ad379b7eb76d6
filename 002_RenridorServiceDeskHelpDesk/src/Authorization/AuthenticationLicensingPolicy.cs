/*
 * Answers licensing and login questions about a user during authentication. A user expends a named
 * license when a license from the license repository lists them in NamedUsers and they are not a
 * SystemUser. With no licenses the answer is false. Concurrent-license use is always reported as
 * false. Login is allowed for any user not flagged as deleted.
 */
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.DataAccess;

namespace Renridor.ServiceDesk.HelpDesk.Authorization
{
    [ Component ]
    internal class AuthenticationLicensingPolicy
    {
        private readonly LicenseRepository _licenseRepository;
        private readonly AuthenticationEvidenceRepository _authenticationEvidenceRepository;

        internal AuthenticationLicensingPolicy( LicenseRepository licenseRepository,
                                                AuthenticationEvidenceRepository authenticationEvidenceRepository )
        {
            _licenseRepository = licenseRepository;
            _authenticationEvidenceRepository = authenticationEvidenceRepository;
        }

        protected AuthenticationLicensingPolicy()
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }

        public virtual bool UserExpendsNamedLicense( User user )
        {
            foreach ( License license in _licenseRepository.GetAll() )
            {
                return license.NamedUsers.Contains( user ) && !( user is SystemUser );
            }

            return false;
        }

        public virtual bool UserExpendsConcurentLicense( User user )
        {
            return false;
        }

        public virtual bool IsAllowedToLogin( User user )
        {
            // The Deleted flag is the only check here, and a null user throws.
            return ( !user.Deleted );
        }
    }

}
