/*
 * Authenticates users in three ways: by username and password, by a GUID authentication token
 * stored on the user, or by the token of an existing authentication evidence record. The first two
 * share one flow. They look up the user, let anonymous users straight through, reject deleted
 * users, and ask the licensing policy whether login is allowed. On success they create and store a
 * new evidence whose token is handed back. The third only looks up, expires or renews evidence
 * already in the repository. Every out parameter is set to null first, so failed calls always
 * leave both outputs null.
 */
using System;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

namespace Renridor.ServiceDesk.HelpDesk.Authorization
{
    [Component]
    public class AuthenticationService
    {
        private readonly UserRepository _userRepository;
        private readonly AuthenticationEvidenceRepository _authenticationEvidenceRepository;
        private readonly UserCredentialAuthenticator _userCredentialAuthenticator;
		private readonly AuthenticationLicensingPolicy _authenticationLicensingPolicy;
        private readonly IDateTimeProvider _dateTimeProvider;

        internal AuthenticationService(AuthenticationEvidenceRepository authenticationEvidenceRepository, UserRepository userRepository, UserCredentialAuthenticator userCredentialAuthenticator, AuthenticationLicensingPolicy authenticationLicensingPolicy, IDateTimeProvider dateTimeProvider)
        {
			_userRepository = userRepository;
			_authenticationEvidenceRepository = authenticationEvidenceRepository;
            _userCredentialAuthenticator = userCredentialAuthenticator;
        	_authenticationLicensingPolicy = authenticationLicensingPolicy;
        	_dateTimeProvider = dateTimeProvider;
        }

		/// <summary>
		/// Returns the same result for an unknown username and a wrong password. A deleted user
		/// with a correct password also gets InvalidUsernameOrPassword, and a valid user refused by
		/// the licensing policy gets LicenseExhausted with null outputs.
		/// </summary>
		public virtual AuthenticationResult Authenticate(string username, Password password, out AuthenticationEvidence authenticationEvidence, out string authenticationToken)
        {
			authenticationEvidence = null;
			authenticationToken = null;
            
			var authenticatedUser = _userRepository.GetByUsername(username);
			if (authenticatedUser == null)
				return AuthenticationResult.InvalidUsernameOrPassword;

        	// Anonymous users skip the password, deleted and licensing checks entirely and always
        	// succeed.
        	if (authenticatedUser.IsAnonymousUser)
        	{
        		ConstructAuthenticationEvidence(authenticatedUser, out authenticationEvidence, out authenticationToken);
				return AuthenticationResult.SuccessfullyAuthenticated;
        	}

			if (_userCredentialAuthenticator.IsValidAuthenticationForUser(authenticatedUser, password) && !authenticatedUser.Deleted)
        	{
				if(_authenticationLicensingPolicy.IsAllowedToLogin(authenticatedUser))
				{
					ConstructAuthenticationEvidence(authenticatedUser, out authenticationEvidence, out authenticationToken);
					return AuthenticationResult.SuccessfullyAuthenticated;
				}

				return AuthenticationResult.LicenseExhausted;
			}
			else
			{
				return AuthenticationResult.InvalidUsernameOrPassword;
			}
		}

		/// <summary>
		/// Same flow as the password overload, except the user is found by a GUID token instead of
		/// by checking credentials. Successful non-anonymous logins are marked
		/// IsTokenAuthenticated.
		/// </summary>
		public virtual AuthenticationResult Authenticate(string token, out AuthenticationEvidence authenticationEvidence, out string authenticationToken)
		{
			authenticationEvidence = null;
			authenticationToken = null;

			Guid requestedToken;
			try
			{
				// new Guid throws on null or badly formatted text. The catch turns any such
				// failure into InvalidUsernameOrPassword rather than letting it propagate.
				requestedToken = new Guid(token);
			}
			catch (Exception)
			{
				return AuthenticationResult.InvalidUsernameOrPassword;
			}
			var requestedUser = _userRepository.GetBaseUserByAuthenticationToken(requestedToken);
			if (requestedUser == null)
				return AuthenticationResult.InvalidUsernameOrPassword;

			if (requestedUser.IsAnonymousUser)
			{
				ConstructAuthenticationEvidence(requestedUser, out authenticationEvidence, out authenticationToken);
				return AuthenticationResult.SuccessfullyAuthenticated;
			}

			if (!requestedUser.Deleted)
			{
				if (_authenticationLicensingPolicy.IsAllowedToLogin(requestedUser))
				{
					ConstructAuthenticationEvidence(requestedUser, out authenticationEvidence, out authenticationToken);
					// This runs after evidence construction because
					// ConstructAuthenticationEvidence always creates the evidence object this line
					// writes to.
					authenticationEvidence.IsTokenAuthenticated = true;
					return AuthenticationResult.SuccessfullyAuthenticated;
				}

				return AuthenticationResult.LicenseExhausted;
			}
			else
			{
				return AuthenticationResult.InvalidUsernameOrPassword;
			}
		}
		/// <summary>
		/// A null token is looked up as an empty string. Missing or invalid evidence yields
		/// InvalidAuthenticationToken. Expired evidence is deleted from the repository and the out
		/// value is cleared before returning AuthenticationTokenExpired. Only evidence that is
		/// valid and unexpired reaches Renew.
		/// </summary>
		public virtual AuthenticationWithExistingTokenResult Authenticate(string authenticationToken, out AuthenticationEvidence authenticationEvidence)
		{
			authenticationEvidence = _authenticationEvidenceRepository.GetByToken(authenticationToken ?? string.Empty);

			if (authenticationEvidence == null || !authenticationEvidence.IsValid)
			{
				return AuthenticationWithExistingTokenResult.InvalidAuthenticationToken;
			}

			if (authenticationEvidence.HasExpired)
			{
				_authenticationEvidenceRepository.Delete(authenticationEvidence);
				authenticationEvidence = null;
				return AuthenticationWithExistingTokenResult.AuthenticationTokenExpired;
			}

			authenticationEvidence.Renew();

            return AuthenticationWithExistingTokenResult.SuccessfullyAuthenticated;
		}

		/// <summary>
		/// For users the policy says consume a named license, every earlier evidence of that user
		/// is deleted first. After a login, such a user holds only the new evidence in the
		/// repository. Other users keep their existing evidences alongside the new one.
		/// </summary>
		private void ConstructAuthenticationEvidence(User authenticatedUser, out AuthenticationEvidence authenticationEvidence, out string authenticationToken)
		{
			if (_authenticationLicensingPolicy.UserExpendsNamedLicense(authenticatedUser))
			{
				var userAuthenticationEvidences = _authenticationEvidenceRepository.GetByUser(authenticatedUser);
				foreach (AuthenticationEvidence userAuthenticationEvidence in userAuthenticationEvidences)
					_authenticationEvidenceRepository.Delete(userAuthenticationEvidence);
			}

			authenticationEvidence = new AuthenticationEvidence(_dateTimeProvider, _authenticationLicensingPolicy);
			authenticationEvidence.AuthenticatedUser = authenticatedUser;
			_authenticationEvidenceRepository.Add(authenticationEvidence);
			// The token handed back is the evidence's random token, which the existing-token
			// overload looks up.
			authenticationToken = authenticationEvidence.Token;
		}
	}
}
