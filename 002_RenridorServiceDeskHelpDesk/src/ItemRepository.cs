/*
 * Repository for Item, registered as Identity.ItemRepository. It passes the property name "Name"
 * to the named-entity base constructor and adds nothing else.
 */
namespace Renridor.ServiceDesk.HelpDesk
{
    using System;
    using Renridor.ServiceDesk.Infrastructure.DataAccess;
    using Renridor.ServiceDesk.Infrastructure.Domain;
    using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

    [Serializable]
    [Component(Name = "Identity.ItemRepository")]
    public class ItemRepository : NamedEntityRepositoryBase<Item>
    {
        public ItemRepository(IDataRepository dataRepository)
            : base(dataRepository, "Name")
        {}
    }
}
