/*
 * A named entity registered in the container as Identity.Item that adds only a Name to the base
 * entity.
 */
namespace Renridor.ServiceDesk.HelpDesk
{
    using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
    using Renridor.ServiceDesk.Infrastructure.Domain;

    [Component(Name = "Identity.Item")]
    public class Item : EntityBase, INamedEntity
    {
        private string _name;
        
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
    }
}
