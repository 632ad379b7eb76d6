/*
 * Unit of work that stores nothing. Start and Restart do nothing, and BeginTransaction throws
 * NotSupportedException.
 */
using System;

namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
    public class FakeUnitOfWork : IUnitOfWork
    {
        #region Properites
       
        private bool _finished;

        #endregion

        public ITransaction BeginTransaction()
        {
            throw new NotSupportedException();
        }

        public virtual void Start()
        {
        }

        public virtual void Restart()
        {
        }

        public virtual void Finish()
        {
            // Nothing clears this flag, not even Restart, so once set Finished stays true for the
            // life of the instance.
            _finished = true;
        }
  
        public virtual bool Finished
        {
            get { return _finished; }
        }
    }
}
