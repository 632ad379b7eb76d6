/*
 * Declares a loader that returns label text for a given guid string.
 */
namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    public interface ILabelLoader
    {
        string Load(string guid) ;
    }

}
