using System.Collections.Generic;
using System.Linq;
using NHibernate;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using ITransaction = Renridor.ServiceDesk.Infrastructure.DataAccess.ITransaction;

namespace Renridor.ServiceDesk.DataAccess
{
    /// <summary>
    /// The NHibernate session of one request (or, outside a web request, of one thread until
    /// Finish), shared with the data repository of that request. Entities saved inside a
    /// transaction are written when it commits; their PostFlush hooks run after that.
    /// </summary>
    [Component(Scope = ObjectScope.Request)]
    public class UnitOfWork : IUnitOfWork
    {
        private readonly HibernateSessionFactory _sessionFactory;
        private readonly List<IPersistenceAwareEntity> _awaitingFlush = new List<IPersistenceAwareEntity>();
        private ISession _session;

        public UnitOfWork(HibernateSessionFactory sessionFactory)
        {
            _sessionFactory = sessionFactory;
        }

        public ISession Session
        {
            get
            {
                Start();
                return _session;
            }
        }

        public void Start()
        {
            if (_session == null)
                _session = _sessionFactory.OpenSession();
        }

        /// <summary>
        /// Writes what is pending and closes the session; the next request-scoped look-up starts a
        /// new unit of work.
        /// </summary>
        public void Finish()
        {
            if (_session != null)
            {
                if (_session.IsOpen)
                    Flush();
                _session.Dispose();
                _session = null;
            }
            ObjectScopeController scopeController = IoC.Container.ScopeController as ObjectScopeController;
            if (scopeController != null)
                scopeController.EndRequest();
        }

        /// <summary>
        /// Discards the session, with what it had pending, and opens a new one.
        /// </summary>
        public void Restart()
        {
            if (_session != null)
                _session.Dispose();
            _session = null;
            _awaitingFlush.Clear();
            Start();
        }

        public ITransaction BeginTransaction()
        {
            return new Transaction(this, Session.BeginTransaction());
        }

        /// <summary>
        /// Writes what is pending at once, unless an open transaction writes it when it commits.
        /// </summary>
        internal void FlushOutsideTransaction()
        {
            NHibernate.ITransaction transaction = Session.GetCurrentTransaction();
            if (transaction == null || !transaction.IsActive)
                Flush();
        }

        /// <summary>
        /// Remembers an entity whose PostFlush hook runs after the next flush.
        /// </summary>
        internal void AwaitFlush(IPersistenceAwareEntity entity)
        {
            if (!_awaitingFlush.Contains(entity))
                _awaitingFlush.Add(entity);
        }

        internal void Flush()
        {
            _session.Flush();
            AfterFlush();
        }

        private void AfterFlush()
        {
            List<IPersistenceAwareEntity> flushed = new List<IPersistenceAwareEntity>(_awaitingFlush);
            _awaitingFlush.Clear();
            foreach (IPersistenceAwareEntity entity in flushed)
                entity.PostFlush();
        }

        /// <summary>
        /// Commit writes and commits; disposing without a commit rolls back. A rollback also drops
        /// from the session what the transaction added and reloads what was loaded before it, so
        /// nothing of it is written by a later flush; the entities it saved for the first time are
        /// new again.
        /// </summary>
        private class Transaction : ITransaction
        {
            private readonly UnitOfWork _unitOfWork;
            private readonly NHibernate.ITransaction _transaction;
            private readonly List<object> _loadedBefore;
            private readonly List<object> _saved;

            public Transaction(UnitOfWork unitOfWork, NHibernate.ITransaction transaction)
            {
                _unitOfWork = unitOfWork;
                _transaction = transaction;
                _loadedBefore = new List<object>(Entities());
                _saved = ((HibernateSessionFactory.ContainerInterceptor) unitOfWork._session.GetSessionImplementation().Interceptor).Saved;
                _saved.Clear();
            }

            private IEnumerable<object> Entities()
            {
                return _unitOfWork._session.GetSessionImplementation().PersistenceContext.EntityEntries.Keys.Cast<object>();
            }

            public void Commit()
            {
                _unitOfWork._session.Flush();
                _transaction.Commit();
                _unitOfWork.AfterFlush();
            }

            public void Rollback()
            {
                if (_transaction.IsActive)
                    _transaction.Rollback();
                _unitOfWork._awaitingFlush.Clear();
                ((NHibernate.Event.IEventSource) _unitOfWork._session.GetSessionImplementation()).ActionQueue.Clear();
                foreach (object entity in Entities().Except(_loadedBefore).ToList())
                    _unitOfWork._session.Evict(entity);
                foreach (object entity in _loadedBefore)
                    _unitOfWork._session.Refresh(entity);
                foreach (IInstrumentableEntity entity in _saved.OfType<IInstrumentableEntity>())
                    entity.SetID(0);
            }

            public void Dispose()
            {
                if (_transaction.IsActive)
                    Rollback();
                _transaction.Dispose();
            }
        }
    }
}
