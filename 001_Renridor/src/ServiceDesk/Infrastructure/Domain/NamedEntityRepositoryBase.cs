using System.Collections;
using System.Linq;
using NHibernate.Criterion;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;

namespace Renridor.ServiceDesk.Infrastructure.Domain
{
	/// <summary>
	/// Base class for named entity repositories. Adds support for finding entities by name.
	/// </summary>
	/// <typeparam name="TEntityType">Type of entity.</typeparam>
	[System.Serializable]
	public abstract class NamedEntityRepositoryBase<TEntityType> : RepositoryBase<TEntityType>, INamedEntityRepository<TEntityType>
		where TEntityType : class, INamedEntity
	{
		/// <summary>
		/// HQL path to the name property; it is stored here but FindByName and the related lookups
		/// filter on the literal "Name".
		/// </summary>
		private readonly string _namePropertyHqlExpression;

		public NamedEntityRepositoryBase(IDataRepository dataRepository, string namePropertyHqlExpression) : base(dataRepository)
		{
			_namePropertyHqlExpression = namePropertyHqlExpression;
		}

		public NamedEntityRepositoryBase(IDataRepository dataRepository, System.Type exactEntityType, string namePropertyHqlExpression) : base(dataRepository, exactEntityType)
		{
			_namePropertyHqlExpression = namePropertyHqlExpression;
		}

		/// <summary>
		/// Parameterless constructor for proxy or test use only; it refuses to run in production
		/// and leaves the data repository and name expression unset.
		/// </summary>
		protected NamedEntityRepositoryBase()
		{
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
		}

		/// <summary>
		/// Finds entities by their name
		/// </summary>
		/// <param name="name">Name of entities to find</param>
		/// <returns>Collection of entities that are found.</returns>
		public virtual IList FindByName(string name)
		{
			CriteriaQuery query = CriteriaQuery.For(typeof(TEntityType)).AddAnd(Restrictions.Eq("Name", name));

			// The deletion filter is applied only when the entity type itself implements
			// IUseDeletionFilter; other types return deleted and live rows alike.
			var interfaces = typeof (TEntityType).GetInterfaces();
			if(interfaces.Any(x=>x == typeof(IUseDeletionFilter)))
			{
				query.AddAnd(Restrictions.Eq("Deleted", false));
			}

			return DataRepository.Find(query);
		}

		/// <summary>
		/// Loads a single entity based on its name
		/// </summary>
		/// <param name="name">Name of entity to load</param>
		/// <returns>Loaded entity instance</returns>
		public virtual object GetByName(string name)
		{
			CriteriaQuery query = CriteriaQuery.For(typeof(TEntityType)).AddAnd(Restrictions.Eq("Name", name));

			var interfaces = typeof(TEntityType).GetInterfaces();
			if (interfaces.Any(x => x == typeof(IUseDeletionFilter)))
			{
				query.AddAnd(Restrictions.Eq("Deleted", false));
			}

			// FindUniqueResult expects at most one match, so a name shared by two live records
			// makes this call fail rather than pick one.
			return DataRepository.FindUniqueResult(query);
		}

        /// <summary>
        /// Loads a single entity based on its name and "not deleted" state
        /// </summary>
        /// <param name="name">Name of entity to load</param>
        /// <returns>Loaded entity instance</returns>
        public TEntityType GetNotDeletedByName(string name)
        {
            CriteriaQuery query = CriteriaQuery.For(typeof(TEntityType)).AddAnd(Restrictions.Eq("Name", name));

            var interfaces = typeof(TEntityType).GetInterfaces();
            if (interfaces.Any(x => x == typeof(IUseDeletionFilter)))
            {
                query.AddAnd(Restrictions.Eq("Deleted", false));
            }

            // SingleOrDefault returns null when nothing matches and throws when more than one live
            // record has the name.
            return DataRepository.Find(query).Cast<TEntityType>().SingleOrDefault();
        }

        /// <summary>
        /// Loads a single entity based on its name and "deleted" state
        /// </summary>
        /// <param name="name">Name of entity to load</param>
        /// <returns>Loaded entity instance</returns>
        public TEntityType GetDeletedByName(string name)
        {
            CriteriaQuery query = CriteriaQuery.For(typeof(TEntityType)).AddAnd(Restrictions.Eq("Name", name));

            var interfaces = typeof(TEntityType).GetInterfaces();
            if (interfaces.Any(x => x == typeof(IUseDeletionFilter)))
            {
                // For types without the deletion filter this adds no condition, so the method can
                // return a record that is not deleted at all.
                query.AddAnd(Restrictions.Eq("Deleted", true));
            }

            return DataRepository.Find(query).Cast<TEntityType>().SingleOrDefault();
        }
	}
}
