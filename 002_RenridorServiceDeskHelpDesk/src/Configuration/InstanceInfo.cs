using System.Data.Common;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

namespace Renridor.ServiceDesk.HelpDesk.Configuration
{
    /// <summary>
    /// The settings this help desk was started with: its database and its data folder (attachments
    /// and full-text indexes).
    /// </summary>
    [Component(Scope = ObjectScope.Application)]
    public class InstanceInfo : IGatherInstanceInfo
    {
        public string ConnectionString { get; set; }

        /// <summary>
        /// Ends with a path separator.
        /// </summary>
        public string DataFolder { get; set; }

        public string DatabaseName
        {
            get { return (string) new DbConnectionStringBuilder { ConnectionString = ConnectionString }["Database"]; }
        }

        public string DatabaseVersion
        {
            get
            {
                DatabaseVersion version = IoC.Container.Resolve<DatabaseVersionRepository>().GetDatabaseVersion();
                return version != null ? version.VersionNumber : null;
            }
        }
    }
}
