/*
 * Exposes a settable Deleted flag and a ProcessUniqueElements call.
 */
namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
    public interface IUseDeletionFilter
    {
        bool Deleted { get; set; }

        void ProcessUniqueElements();
    }
}
