using System.Collections;

namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
    /// <summary>
    /// A result set read in pages. GetItems can take no bounds, a count, a first index with a
    /// count, or those plus an order property and direction. TotalCount is a long.
    /// </summary>
    public interface IPagedResult
    {
        IEnumerable GetItems();

        IEnumerable GetItems(int count);

        IEnumerable GetItems(int first, int count);

        IEnumerable GetItems(int first, int count, string orderProperty, OrderDirection orderDirection);

        long TotalCount { get; }
    }
}
