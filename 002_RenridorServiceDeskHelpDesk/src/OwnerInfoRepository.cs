using System;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk
{
    /// <summary>
    /// Repository that provides access to <see cref="OwnerInfo"/> objects.
    /// </summary>
    [Serializable]
    [Component(Name = "Identity.OwnerInfoRepository")]
    public class OwnerInfoRepository : RepositoryBase<OwnerInfo>
    {
        /// <summary>
        /// Initializes a new instance of the OwnerInfoRepository class.
        /// </summary>
        /// <param name="dataRepository"><see cref="IDataRepository"/> implementation, that should be used in this <see cref="OwnerInfoRepository"/> instance.</param>
        public OwnerInfoRepository(IDataRepository dataRepository)  : base(dataRepository)
        {
        }
    }
}
