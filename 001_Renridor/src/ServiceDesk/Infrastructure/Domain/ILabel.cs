/*
 * Declares a label contract whose only member redeclares string conversion.
 */
namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    public interface ILabel
    {
        string ToString();
    }
}
