/*
 * Declares a delegate that builds an entity from an integer type ID, and an interface to set IDs,
 * mark deletion and list constraints.
 */
namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    using System.Collections;
    using System.Collections.Generic;

    public delegate IEntity EntityCreateDelegate(int entityCreateTypeID); 

    public interface IInstrumentableEntity
    {
        void SetID(long id);
        void MarkDeleted();
        IList<IEntityConstraint> GetConstraints();
    }
}
