using System.Collections;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Search;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.DataAccess
{
    /// <summary>
    /// The data repository on the NHibernate session of the current unit of work. Queries run as
    /// their callers built them; the look-ups by type and ID leave out soft-deleted rows of
    /// IUseDeletionFilter entities unless they ask for deleted ones.
    /// </summary>
    [Component(Scope = ObjectScope.Request)]
    public class DataRepositorySession : IDataRepository
    {
        /// <summary>
        /// The unit of work of the current request, also when a longer-lived object holds this
        /// repository.
        /// </summary>
        private UnitOfWork CurrentUnitOfWork
        {
            get { return (UnitOfWork) IoC.Container.Resolve(typeof (UnitOfWork)); }
        }

        public ISession Session
        {
            get { return CurrentUnitOfWork.Session; }
        }

        public IFullTextSession HibernateSession
        {
            get { return NHibernate.Search.Search.CreateFullTextSession(Session); }
        }

        public IQueryResult Find(IDataQuery query)
        {
            return query.ExecuteQuery(Session);
        }

        public object FindUniqueResult(IDataQuery query)
        {
            return query.ExecuteUniqueResult(Session);
        }

        public IQueryResult GetAll(System.Type objectType)
        {
            return Find(WithDeletedFlag(objectType, false));
        }

        public IEnumerable GetDeletedAll(System.Type objectType)
        {
            if (!typeof (IUseDeletionFilter).IsAssignableFrom(objectType))
                return new ArrayList();
            return Find(WithDeletedFlag(objectType, true));
        }

        public IList GetManyByID(System.Type objectType, ICollection idCollection)
        {
            return Find(CriteriaQuery.For(objectType).AddAnd(Restrictions.In("ID", idCollection)));
        }

        public IEntity GetByID(System.Type objectType, long id)
        {
            return (IEntity) Session.Get(objectType, id);
        }

        public IEntity GetNotDeletedByID(System.Type objectType, long id)
        {
            IEntity entity = GetByID(objectType, id);
            IUseDeletionFilter deletable = entity as IUseDeletionFilter;
            return deletable != null && deletable.Deleted ? null : entity;
        }

        public IEntity GetDeletedByID(System.Type objectType, long id)
        {
            IEntity entity = GetByID(objectType, id);
            IUseDeletionFilter deletable = entity as IUseDeletionFilter;
            return deletable != null && deletable.Deleted ? entity : null;
        }

        /// <summary>
        /// Saves a new entity or the changes of a stored one and returns its ID. Outside a
        /// transaction the change is written at once.
        /// </summary>
        public long Add(IEntity entity)
        {
            IPersistenceAwareEntity persistenceAware = entity as IPersistenceAwareEntity;
            if (persistenceAware != null)
                persistenceAware.AboutToBePersisted();

            UnitOfWork unitOfWork = CurrentUnitOfWork;
            unitOfWork.Session.SaveOrUpdate(entity);

            if (persistenceAware != null)
                unitOfWork.AwaitFlush(persistenceAware);
            unitOfWork.FlushOutsideTransaction();
            return entity.ID;
        }

        /// <summary>
        /// An IUseDeletionFilter entity is marked deleted, frees its unique values and stays
        /// stored; any other entity is removed.
        /// </summary>
        public void Delete(IEntity entity)
        {
            IUseDeletionFilter deletable = entity as IUseDeletionFilter;
            if (deletable != null)
            {
                deletable.Deleted = true;
                deletable.ProcessUniqueElements();
                Session.SaveOrUpdate(entity);
            }
            else
            {
                Session.Delete(entity);
                IInstrumentableEntity instrumentable = entity as IInstrumentableEntity;
                if (instrumentable != null)
                    instrumentable.MarkDeleted();
            }

            CurrentUnitOfWork.FlushOutsideTransaction();
        }

        /// <summary>
        /// Puts back the stored state of the entity, dropping its unsaved changes.
        /// </summary>
        public void Revert(IEntity entity)
        {
            if (Session.Contains(entity))
                Session.Refresh(entity);
        }

        private static CriteriaQuery WithDeletedFlag(System.Type objectType, bool deleted)
        {
            CriteriaQuery query = CriteriaQuery.For(objectType);
            if (typeof (IUseDeletionFilter).IsAssignableFrom(objectType))
                query.AddAnd(Restrictions.Eq("Deleted", deleted));
            return query;
        }
    }
}
