/*
 * Read-only details of a database instance: connection string, name, data folder and version.
 */
namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
    public interface IGatherInstanceInfo
    {
        string ConnectionString { get; }
        string DatabaseName { get; }
        string DataFolder { get; }
        string DatabaseVersion { get; }
    }
}
