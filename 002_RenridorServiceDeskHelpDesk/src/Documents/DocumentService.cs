/*
 * Declares a DocumentService class whose only member is an empty parameterless constructor, so
 * instances carry no state.
 */
using System.Resources;
using NHibernate;
using Renridor.ServiceDesk.HelpDesk.Search;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Core;

namespace Renridor.ServiceDesk.HelpDesk.Documents
{
    public class DocumentService
    {
        public DocumentService()
        {
        }
    }
}
