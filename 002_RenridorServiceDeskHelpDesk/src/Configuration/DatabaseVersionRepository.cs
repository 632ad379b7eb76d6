/*
 * Reads the database version record by always fetching the fixed ID through the injected
 * IDataRepository.
 */
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.Configuration
{
  /// <summary></summary>
  [Component]
  public class DatabaseVersionRepository
  {
    /// <summary>
    /// The version is treated as a single row, and GetDatabaseVersion looks up only this ID.
    /// </summary>
    private const int _databaseVersionID = 1;

    private readonly IDataRepository _dataRepository;

    /// <summary></summary>
    public DatabaseVersionRepository(IDataRepository dataRepository)
    {
      _dataRepository = dataRepository;
    }

    /// <summary></summary>
    public virtual DatabaseVersion GetDatabaseVersion()
    {
      // The untyped result is cast to DatabaseVersion.
      return (DatabaseVersion)_dataRepository.GetByID(typeof(DatabaseVersion), _databaseVersionID);
    }
  }
}
