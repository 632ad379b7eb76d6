/*
 * Declares a conditional import that runs against an instance data directory.
 */
namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    public interface IRequestLanguageImport
    {
        void ImportIfNeeded(string instanceDataDirectory);
    }
}
