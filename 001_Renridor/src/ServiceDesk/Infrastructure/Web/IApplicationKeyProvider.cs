/*
 * Declares a source of an application key, typed as a plain object.
 */
namespace Renridor.ServiceDesk.Infrastructure.Web
{
    using System.Web;

    public interface IApplicationKeyProvider
    {
        object GetApplicationKey();
    }
}
