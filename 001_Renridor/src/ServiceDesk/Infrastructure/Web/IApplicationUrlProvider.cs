/*
 * Declares providers of the application URL and a guid-specific password-reset URL.
 */
namespace Renridor.ServiceDesk.Infrastructure.Web
{
    public interface IApplicationUrlProvider
    {
        string GetApplicationUrl();
        string GetResetPasswordUrl(string guid);
        
    }
}
