using System.Resources;
using NHibernate;
using Renridor.ServiceDesk.HelpDesk.Search;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DataAccess.Search;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.DataAccess.Hierarchy;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.Core.Security;
using Renridor.ServiceDesk.Infrastructure.DataAccess.Finder;
using Renridor.ServiceDesk.Infrastructure.Cryptography;

namespace Renridor.ServiceDesk.HelpDesk.Documents
{
    /// <summary>
    /// Holds no state or behaviour.
    /// </summary>
    public class DocumentService
    {
        public DocumentService()
        {
        }
    }
}
