/*
 * Two entity hooks: AboutToBePersisted and PostFlush.
 */
namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
    public interface IPersistenceAwareEntity
    {
        void AboutToBePersisted();

        void PostFlush();
    }
}
