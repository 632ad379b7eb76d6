using NHibernate.Dialect;

namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
    /// <summary>
    /// PostgreSQL compares text case-sensitively, so sorted paging orders text by its lower-cased
    /// value.
    /// </summary>
    public class PostgreSqlDialect : PostgreSQL83Dialect, ICaseSensitiveDatabaseDialect
    {
    }
}
