using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

namespace Renridor.ServiceDesk.HelpDesk.Authorization
{
    /// <summary>
    /// Checks the password given at log-in against the user's stored one.
    /// </summary>
    [Component]
    public class UserCredentialAuthenticator
    {
        /// <summary>
        /// A password marked as already authenticated has been checked elsewhere; any other must
        /// have the hash of the user's password.
        /// </summary>
        public virtual bool IsValidAuthenticationForUser(User user, Password password)
        {
            return password.IsAlreadyAuthenticated || (user.Password != null && user.Password.Equals(password));
        }
    }
}
