/*
 * A disposable transaction that the caller ends with Commit or Rollback.
 */
using System;

namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
    public interface ITransaction : IDisposable
    {
        void Commit();

        void Rollback();
    }
}
