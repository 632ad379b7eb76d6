using System.Collections.Specialized;
using System.Configuration;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
    /// <summary>
    /// Reads the PostgreSQL server from the configuration section "postgresServer" (keys Enabled,
    /// Server, Port, User, Password, DefaultDatabase), which AppConfigConfigurableNameValueSectionHandler
    /// reads so that a value can come from an environment variable.
    /// </summary>
    [Component(Scope = ObjectScope.Application)]
    public class PostgresServerInfoProvider : IPostgresServerInfoProvider
    {
        private readonly NameValueCollection _settings = (NameValueCollection) ConfigurationManager.GetSection("postgresServer") ?? new NameValueCollection();

        public bool PostgresServerEnabled
        {
            get { return _settings["Enabled"] != "false"; }
        }

        public string Server
        {
            get { return _settings["Server"]; }
        }

        public int Port
        {
            get { return int.Parse(_settings["Port"] ?? "5432"); }
        }

        public string User
        {
            get { return _settings["User"]; }
        }

        public string Password
        {
            get { return _settings["Password"]; }
        }

        public string DefaultDatabase
        {
            get { return _settings["DefaultDatabase"] ?? "postgres"; }
        }
    }
}
