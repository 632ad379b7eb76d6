/*
 * Unit of work with Start, Finish and Restart steps that can open an ITransaction.
 */
namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
    public interface IUnitOfWork
    {
        ITransaction BeginTransaction();

        void Start();

        void Finish();

        void Restart();
    }
}
