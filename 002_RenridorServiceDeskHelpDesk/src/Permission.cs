/*
 * Defines a permission record that ties one role to one resource string with a separate allow flag
 * for each of the Get, Post, Put and Delete verbs. It also defines a repository that finds the
 * record matching a resource and role by combining two equality restrictions into one criteria
 * query.
 */
using System;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using NHibernate.Criterion;

namespace Renridor.ServiceDesk.HelpDesk {
    [ Component]
    public class Permission : EntityBase {
        public virtual Role Role { get; set; }
        public virtual string Resource { get; set; }
        public virtual bool Get { get; set; }
        public virtual bool Post { get; set; }
        public virtual bool Put { get; set; }
        public virtual bool Delete { get; set; }
    }


    [Serializable]
    [Component(Name = "Identity.PermissionRepository")]
    public class PermissionRepository : RepositoryBase<Permission> {
        public PermissionRepository(IDataRepository dataRepository) : base(dataRepository) {}

        /// <summary>
        /// Both the role and the resource must match exactly. The role is compared as an entity, so
        /// callers pass the Role object itself and not its ID.
        /// </summary>
        public Permission GetByResourceAndRole(string resource, Role role) {
            var query = CriteriaQuery.For<Permission>();
            var criterion = Restrictions.And(
                Restrictions.Eq("Role", role),
                Restrictions.Eq("Resource", resource)
            );
            query.AddAnd(criterion);

            // The as cast yields null instead of throwing when the returned object is not a
            // Permission, so callers must be ready for null.
            return DataRepository.FindUniqueResult(query) as Permission ;
        }
    } 
}
