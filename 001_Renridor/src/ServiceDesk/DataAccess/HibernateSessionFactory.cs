using System.Collections.Generic;
using NHibernate;
using NHibernate.Metadata;
using NHibernate.Type;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

namespace Renridor.ServiceDesk.DataAccess
{
    /// <summary>
    /// Opens the sessions of the units of work on the session factory that the start-up code
    /// built. The entities a session loads are created by the container, so they get their
    /// collaborators and are initialised before NHibernate fills them in. The session also notes the
    /// entities it saves for the first time, so that a rollback can unsave them.
    /// </summary>
    [Component(Scope = ObjectScope.Application)]
    public class HibernateSessionFactory
    {
        public ISessionFactory SessionFactory { get; set; }

        public ISession OpenSession()
        {
            return SessionFactory.WithOptions().Interceptor(new ContainerInterceptor()).OpenSession();
        }

        internal class ContainerInterceptor : EmptyInterceptor
        {
            private ISession _session;
            internal readonly List<object> Saved = new List<object>();

            public override void SetSession(ISession session)
            {
                _session = session;
            }

            public override object Instantiate(string clazz, object id)
            {
                IClassMetadata metadata = _session.SessionFactory.GetClassMetadata(clazz);
                object entity = IoC.Container.Resolve(metadata.MappedClass);
                metadata.SetIdentifier(entity, id);
                return entity;
            }

            public override bool OnSave(object entity, object id, object[] state, string[] propertyNames, IType[] types)
            {
                Saved.Add(entity);
                return false;
            }
        }
    }
}
