/*
 * Declares a holder for one readable and writable string of labels.
 */
namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    public interface IResourceLabels
    {
        string SSLabels { get; set; }
    }
}
