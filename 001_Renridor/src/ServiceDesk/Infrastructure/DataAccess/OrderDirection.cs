/*
 * Sort direction that IPagedResult.GetItems takes: ascending or descending.
 */
namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
    public enum OrderDirection
    {
        Asc,
        Desc
    }
}
