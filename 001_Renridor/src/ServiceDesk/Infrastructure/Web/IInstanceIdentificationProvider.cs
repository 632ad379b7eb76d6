/*
 * Declares one flag that tells whether the instance has been identified.
 */
namespace Renridor.ServiceDesk.Infrastructure.Web
{
    using System.Web;

    public interface IInstanceIdentificationProvider
    {
        bool IsIdentified { get; }
    }
}
