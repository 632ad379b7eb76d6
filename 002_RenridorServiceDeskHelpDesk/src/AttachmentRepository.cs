/*
 * Looks up Attachment entities through the data repository supplied to the base class, and adds a
 * single lookup by GUID through a parameterised HQL query.
 */
using System;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.DataAccess;

namespace Renridor.ServiceDesk.HelpDesk
{
    [Serializable, Component]
    public class AttachmentRepository : RepositoryBase<Attachment>
    {
        /// <summary>
        /// The parameterless constructor only runs the check that the code is not running in the
        /// production environment, and it sets up no data repository.
        /// </summary>
        protected AttachmentRepository()
        {

            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
            
        }

        public AttachmentRepository(IDataRepository dataRepository) : base(dataRepository)
        {
           
        }

        public virtual Attachment GetByGuid(Guid guid)
        {
            // The "as" cast gives null when the query result is null or is not an Attachment.
            return DataRepository.FindUniqueResult(
                new HqlQuery("FROM Attachment a WHERE a.GUID = :guid", "guid", guid)) as Attachment;
        }
    }
}
