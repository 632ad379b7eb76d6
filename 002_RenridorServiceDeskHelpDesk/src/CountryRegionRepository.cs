/*
 * Looks up CountryRegion entities by name through the injected IDataRepository. It runs a single
 * HQL query and returns the first match, or null when nothing matches.
 */
using System;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk
{
    /// <summary>
    /// A <see cref="CountryRegion"/> repository.
    /// </summary>
    [Component(Name = "Identity.CountryRegionRepository")]
    [Serializable]
    public class CountryRegionRepository : RepositoryBase<CountryRegion>
    {
        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="CountryRegionRepository"/> class.
        /// </summary>
        /// <param name="dataRepository">The data repository.</param>
        public CountryRegionRepository(IDataRepository dataRepository)
            : base(dataRepository)
        {
        }

        #endregion

        #region Query methods

        public virtual CountryRegion GetByName(string name)
        {
            IQueryResult queryResult
                = DataRepository.Find(
                    new HqlQuery( 
                        _findByNameQuery
                        , "name", name
                        ));

            // When several regions share the name, only the first row returned is used. The as
            // cast yields null if that row is not a CountryRegion.
            if (queryResult.Count != 0)
                return queryResult[0] as CountryRegion;
            else
                return null;
        }

        #endregion

        #region Private members

        /// <summary>
        /// Matches the name exactly as given, with no trimming or wildcard.
        /// </summary>
        private const string _findByNameQuery = 
            "FROM CountryRegion AS cr WHERE cr.Name = :name" ;

        #endregion
    }
}
