/*
 * Produces a new IEntity through ConstructEntity.
 */
namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    public interface IEntityTemplate
    {
        IEntity ConstructEntity();
    }
}
