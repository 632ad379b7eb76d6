/*
 * Declares an Instance entity holding two string properties, Url and Shadow, and a repository for
 * it whose constructor only passes the given IDataRepository on to RepositoryBase; both classes
 * carry the Component attribute.
 */
using System;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.Configuration
{
    [Component]
    public class Instance : EntityBase
    {
        public virtual string Url { get; set; }

        public virtual string Shadow { get; set; }
    }

    [Serializable]
    [Component]
    public class InstanceRepository : RepositoryBase<Instance>
    {
        public InstanceRepository(IDataRepository dataRepository)
            : base(dataRepository)
        {
        }
    }
}
