/*
 * Outcome codes for signing in with an existing token or with a username and password; each uses
 * zero for success.
 */
namespace Renridor.ServiceDesk.HelpDesk.Authorization
{
    public enum AuthenticationWithExistingTokenResult
    {
        SuccessfullyAuthenticated = 0,
        AuthenticationTokenExpired,
        InvalidAuthenticationToken
    }

    public enum AuthenticationResult
    {
        SuccessfullyAuthenticated = 0,
        InvalidUsernameOrPassword,
        LicenseExhausted,
        AccountNotActive
    }
}
