/*
 * Gives data access to Notification entities under its own component name, adding nothing to
 * RepositoryBase.
 */
using System;

using NHibernate.Criterion;
using NHibernate.Search;

using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.HelpDesk.Search;

namespace Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement
{
    [Serializable]
    [Component(Name = "HelpDesk.NotificationRepository")]
    public class NotificationRepository : RepositoryBase<Notification>
    {
        #region Constructor

        /// <summary>
        /// Only forwards the injected data repository to RepositoryBase.
        /// </summary>
        public NotificationRepository(IDataRepository dataRepository)
            : base(dataRepository)
        { }

        #endregion
    }

}
