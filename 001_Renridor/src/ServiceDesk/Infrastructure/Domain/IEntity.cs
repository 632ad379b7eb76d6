/*
 * An identifiable object that reports whether it is deleted, new and editable.
 */
namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    public interface IEntity : IIdentifiable
    {
        bool IsDeleted { get; }
        bool IsNew { get; }
        bool IsEditable { get; }
    }
}
