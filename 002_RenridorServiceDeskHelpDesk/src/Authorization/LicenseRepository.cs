/*
 * Reads License records through the shared data repository. GetAllOrDefault returns every stored
 * license. When nothing comes back, it instead returns a one-item list holding a license newly
 * created by the container's entity factory. GetByKey looks up a single license by its key with an
 * HQL query.
 */
using System.Collections;
using System.Collections.Generic;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.Authorization
{
	[Component]
	public class LicenseRepository : RepositoryBase<License>
	{
        public LicenseRepository(IDataRepository dataRepository) : base(dataRepository) { }

        public IList GetAllOrDefault()
        {
            IList results = GetAll();
            // The DB should always have a default license
            if (results == null || results.Count == 0)
            {
                results = new List<License>();
                results.Add(IoC.Container.Resolve<IEntityFactory>().CreateEntity<License>());
            }
            return results;
        }

        public License GetByKey(string key)
        {
            // The key is bound as the named parameter :key rather than written into the query
            // text.
            return (License) DataRepository.FindUniqueResult(
                    new HqlQuery("FROM License l WHERE (l.LicenseKey = :key)",
                                 "key", key
                ));
        }
    }
}
