/*
 * Finds the BlockedDate entities that belong to one ServiceLevel. It runs an HQL query through the
 * injected IDataRepository.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement
{
    /// <summary>
    /// A <see cref="BlockedDate"/> repository.
    /// </summary>
    [Component( Name = "HelpDesk.BlockedDateRepository" )]
    [Serializable]
    public class BlockedDateRepository : RepositoryBase<BlockedDate>
    {
        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="BlockedDateRepository"/> class.
        /// </summary>
        /// <param name="dataRepository"></param>
        public BlockedDateRepository( IDataRepository dataRepository ) : base( dataRepository ) {}

        #endregion

        #region Query methods

        /// <summary>
        /// Binds the service level entity itself to the :serviceLevel parameter. The query
        /// therefore compares the BlockedDate's ServiceLevel association with that entity.
        /// </summary>
        public IList GetBy( ServiceLevel serviceLevel )
        {
            HqlQuery hqlQuery
                = new HqlQuery( "FROM BlockedDate blockedDates WHERE blockedDates.ServiceLevel = :serviceLevel", "serviceLevel", serviceLevel );

            // Returns the repository's result list as it comes back, with no sorting or filtering
            // applied here.
            return DataRepository.Find( hqlQuery );
        }

        #endregion
    }
}
