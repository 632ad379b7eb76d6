/*
 * Adds TreatAllEntitiesAsDirtyYYY and ClearFirstLevelCacheYYY to the IDataRepository contract.
 */
namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
    public interface IInstrumentableDataRepository : IDataRepository
    {
        bool TreatAllEntitiesAsDirtyYYY { get; set; }

        void ClearFirstLevelCacheYYY();
    }
}
