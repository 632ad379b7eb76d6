/*
 * Represents one authentication session: a random token, a validity flag, an expiration time and a
 * licence accountability time, with both times measured from the injected clock. Setting the
 * authenticated user asks the licensing policy whether that user uses a concurrent licence. Renew
 * moves both times forward from the current time. HasExpired, Renew and the AuthenticatedUser
 * setter need the clock and policy that only the internal constructor supplies.
 */
using System;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Environment;


namespace Renridor.ServiceDesk.HelpDesk.Authorization {

    [Component]
    public class AuthenticationEvidence : EntityBase {

        readonly IDateTimeProvider _dateTimeProvider;
        readonly AuthenticationLicensingPolicy _authenticationLicensingPolicy;

        /// <summary>
        /// The evidence expires 15 days after creation or the last renewal.
        /// </summary>
        readonly TimeSpan _evidenceExpirationPeriod = TimeSpan.FromDays(15);
        /// <summary>
        /// The accountability window is much shorter than the expiry, so it lapses long before the
        /// evidence expires unless Renew is called.
        /// </summary>
        readonly TimeSpan _licenceAccountabilityPeriod = TimeSpan.FromMinutes(20);
        
        DateTime _expirationTime;

        bool _isValid;
        
        User _authenticatedUser;
        bool _expendsConcurentLicense;
        DateTime _licenceAccountabilityTime;
        string _token;

        internal AuthenticationEvidence(IDateTimeProvider dateTimeProvider,
                                        AuthenticationLicensingPolicy authenticationLicensingPolicy) {
            _dateTimeProvider = dateTimeProvider;
            _expirationTime = _dateTimeProvider.CurrentTime + _evidenceExpirationPeriod;
            _isValid = true;
            _authenticationLicensingPolicy = authenticationLicensingPolicy;
            _expendsConcurentLicense = false;
            _licenceAccountabilityTime = _dateTimeProvider.CurrentTime + _licenceAccountabilityPeriod;
            // The session token is random, so one session's token cannot be guessed from another's.
            var tokenBytes = new byte[32];
            using (var random = System.Security.Cryptography.RandomNumberGenerator.Create())
                random.GetBytes(tokenBytes);
            // BitConverter gives uppercase hex pairs joined by hyphens, such as "3F-A0-…".
            // Removing the hyphens turns the 32 bytes into a 64-character token.
            _token = BitConverter.ToString(tokenBytes).Replace("-", string.Empty);
        }

        protected AuthenticationEvidence() {
            
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
            
        }

        public virtual User AuthenticatedUser {
            get { return _authenticatedUser; }
            set {
                _authenticatedUser = value;
                // The flag is worked out again on every assignment, so changing the user also
                // updates ExpendsConcurentLicense. A null user is passed straight to the policy.
                _expendsConcurentLicense = _authenticationLicensingPolicy.UserExpendsConcurentLicense(_authenticatedUser);
            }
        }

        public virtual bool IsTokenAuthenticated { get; set; }

        public virtual string Token {
            get { return _token; }
            set { _token = value; }
        }

        /// <summary>
        /// The comparison is strict, so the evidence still counts as unexpired at the exact
        /// expiration instant.
        /// </summary>
        public virtual bool HasExpired { get { return _expirationTime < _dateTimeProvider.CurrentTime; } }

        public virtual bool IsValid { 
            get { return _isValid; }
            set { _isValid = value; }
        }

        public virtual DateTime ExpirationTime {
            get { return _expirationTime; }
            set { _expirationTime = value; }
        }

        public virtual bool ExpendsConcurentLicense {
            get { return _expendsConcurentLicense; } 
            protected set { _expendsConcurentLicense = value; }
        }

        public virtual DateTime LicenceAccountabilityTime {
            get { return _licenceAccountabilityTime; } 
            set { _licenceAccountabilityTime = value; } 
        }

        /// <summary>
        /// Both times restart from now. For example, renewing at 10:00 gives an expiry 15 days
        /// later at 10:00 and a licence accountability time of 10:20 that day.
        /// </summary>
        public virtual void Renew() {
            _expirationTime = _dateTimeProvider.CurrentTime + _evidenceExpirationPeriod;
            _licenceAccountabilityTime = _dateTimeProvider.CurrentTime + _licenceAccountabilityPeriod;
        }
    }
}
