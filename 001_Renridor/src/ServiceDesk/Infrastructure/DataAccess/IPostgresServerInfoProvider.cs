/*
 * PostgreSQL connection settings. PostgresDatabaseExplorer reads Server, Port, User, Password and
 * DefaultDatabase from here to build its connection strings.
 */
namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
    public interface IPostgresServerInfoProvider
    {
        bool PostgresServerEnabled { get; }
        string Server { get; }
        int Port { get; }
        string User { get; }
        string Password { get; }
        string DefaultDatabase { get; }
    }
}
