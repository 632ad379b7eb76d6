using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk
{
    /// <summary>
    /// Objects representing country or a region.
    /// </summary>
    [Component]
    public class CountryRegion : EntityBase, INamedEntity
    {
        private string _name;

        /// <summary>
        /// Country or region name.
        /// </summary>
        public virtual string Name
        {
            get { return _name; }
            set { _name = value; }
        }
    }
}
