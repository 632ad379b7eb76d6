/*
 * Describes a selection of entities as an IDataQuery that a repository can run.
 */
using Renridor.ServiceDesk.Infrastructure.DataAccess;

namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    public interface IEntitySpecification
    {
        IDataQuery SpecificationQuery { get; }
    }
}
