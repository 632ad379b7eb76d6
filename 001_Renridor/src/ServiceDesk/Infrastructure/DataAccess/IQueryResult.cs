using System.Collections;

namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
    /// <summary>
    /// The lazy result of a query: a list that can also be paged and counted.
    /// </summary>
    public interface IQueryResult : IList, IPagedResult
    {
    }

    /// <summary>
    /// Marks a dialect whose string comparisons are case-sensitive, so sorted paging orders text
    /// by its lower-cased value.
    /// </summary>
    public interface ICaseSensitiveDatabaseDialect
    {
    }
}
