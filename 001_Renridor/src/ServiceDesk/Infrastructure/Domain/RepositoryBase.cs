using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Text.RegularExpressions;
using NHibernate.Criterion;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;

namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    /// <summary>
    /// Base of the entity repositories: look-ups through the data repository, for the entity type
    /// T or the exact type given, and the helpers that turn list parameters into query filters.
    /// </summary>
    public abstract class RepositoryBase<T> : IEntityRepository<T> where T : IEntity
    {
        private readonly IDataRepository _dataRepository;
        private readonly Type _entityType = typeof (T);

        protected RepositoryBase(IDataRepository dataRepository)
        {
            _dataRepository = dataRepository;
        }

        protected RepositoryBase(IDataRepository dataRepository, Type exactEntityType)
        {
            _dataRepository = dataRepository;
            _entityType = exactEntityType;
        }

        protected RepositoryBase()
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }

        protected IDataRepository DataRepository
        {
            get { return _dataRepository; }
        }

        public virtual T GetByID(long id)
        {
            return (T) _dataRepository.GetByID(_entityType, id);
        }

        public virtual T GetNotDeletedByID(long id)
        {
            return (T) _dataRepository.GetNotDeletedByID(_entityType, id);
        }

        public virtual T GetDeletedByID(long id)
        {
            return (T) _dataRepository.GetDeletedByID(_entityType, id);
        }

        public virtual List<T> GetAll()
        {
            List<T> all = new List<T>();
            foreach (T entity in _dataRepository.GetAll(_entityType))
                all.Add(entity);
            return all;
        }

        public virtual IList GetDeletedAll()
        {
            ArrayList deleted = new ArrayList();
            foreach (object entity in _dataRepository.GetDeletedAll(_entityType))
                deleted.Add(entity);
            return deleted;
        }

        public virtual IList GetManyByID(ICollection idCollection)
        {
            return _dataRepository.GetManyByID(_entityType, idCollection);
        }

        public virtual object FindLatestEntityID()
        {
            CriteriaQuery query = CriteriaQuery.For(_entityType);
            query.Criteria.SetProjection(Projections.Max("ID"));
            return _dataRepository.FindUniqueResult(query);
        }

        public virtual void Revert(T entity)
        {
            _dataRepository.Revert(entity);
        }

        void IEntityRepository.Revert(IEntity entity)
        {
            _dataRepository.Revert(entity);
        }

        IIdentifiable IObjectCollectionRepository.GetByID(long id)
        {
            return GetByID(id);
        }

        IList IObjectCollectionRepository.GetAll()
        {
            return GetAll();
        }

        /// <summary>
        /// Adds "*" to each plain word of the user's text, so a word also finds the words it
        /// starts; quoted phrases, operators, words with query syntax and words the analyzer splits
        /// (at "@" or "-", as e-mail addresses) are left as written.
        /// </summary>
        protected string ProcessLuceneQuerySyntax(string text)
        {
            return Regex.Replace(text, "(?<=^|\\s)(\"[^\"]*\"|[^\\s\"]+)", delegate(Match match)
                {
                    string word = match.Value;
                    bool isPlainWord = Regex.IsMatch(word, "^[\\p{L}\\p{N}_.]+$") && word != "AND" && word != "OR" && word != "NOT";
                    return isPlainWord ? word + "*" : word;
                });
        }

        /// <summary>
        /// The parameter's value must equal the property: a number or a text.
        /// </summary>
        protected void AddParameterToQuery(FullTextQuery query, NameValueCollection parameters, string parameterName, string propertyPath)
        {
            string value = parameters.Get(parameterName);
            if (string.IsNullOrEmpty(value) || value.Trim() == string.Empty)
                return;

            long number;
            object typedValue = long.TryParse(value.Trim(), out number) ? (object) number : value.Trim();
            query.Criteria.Add(Restrictions.Eq(Projections.Property(propertyPath), typedValue));
        }

        /// <summary>
        /// The parameter holds IDs separated by commas; the property must hold one of them.
        /// </summary>
        protected void AddArrayParameterToQuery(FullTextQuery query, NameValueCollection parameters, string parameterName, string propertyPath)
        {
            long[] ids = GetIDs(parameters, parameterName);
            if (ids.Length > 0)
                query.Criteria.Add(Restrictions.In(propertyPath, ids));
        }

        /// <summary>
        /// The parameter holds IDs separated by commas; the collection at the path must hold at
        /// least one of them.
        /// </summary>
        protected void AddDisjointedArrayParameterToQuery(FullTextQuery query, NameValueCollection parameters, string parameterName, string collectionPath)
        {
            long[] ids = GetIDs(parameters, parameterName);
            if (ids.Length == 0)
                return;

            DetachedCriteria matching = DetachedCriteria.For(query.EntityType, "matching")
                .CreateAlias("matching." + collectionPath, "element")
                .Add(Restrictions.In("element.ID", ids))
                .SetProjection(Projections.Id());
            query.Criteria.Add(Subqueries.PropertyIn("ID", matching));
        }

        /// <summary>
        /// The parameter is a day ("2020-03-01") or a range of two dates separated by a comma
        /// ("2020-03-01,2020-03-31", either side may be left empty); dates are local times.
        /// </summary>
        protected void AddDateTimeRangeFilterToQuery(FullTextQuery query, NameValueCollection parameters, string propertyPath, string parameterName)
        {
            string value = parameters.Get(parameterName);
            if (string.IsNullOrEmpty(value) || value.Trim() == string.Empty)
                return;

            string[] bounds = value.Split(',');
            string from = bounds[0].Trim();
            string to = bounds.Length > 1 ? bounds[1].Trim() : null;

            if (from != string.Empty)
                query.Criteria.Add(Restrictions.Ge(propertyPath, DateTime.Parse(from, CultureInfo.InvariantCulture).ToUniversalTime()));
            if (to == null)
                query.Criteria.Add(Restrictions.Lt(propertyPath, DateTime.Parse(from, CultureInfo.InvariantCulture).AddDays(1).ToUniversalTime()));
            else if (to != string.Empty)
                query.Criteria.Add(Restrictions.Le(propertyPath, DateTime.Parse(to, CultureInfo.InvariantCulture).ToUniversalTime()));
        }

        /// <summary>
        /// Keeps the entities that the user has tagged with the tag: the rows of the "Tag" entity
        /// (user, entity type, entity ID, tag name).
        /// </summary>
        protected void AddTagToQuery(FullTextQuery query, long userId, long entityType, string tag)
        {
            DetachedCriteria tagged = DetachedCriteria.ForEntityName("Tag")
                .Add(Restrictions.Eq("UserID", userId))
                .Add(Restrictions.Eq("EntityType", entityType))
                .Add(Restrictions.Eq("Name", tag.Trim()))
                .SetProjection(Projections.Property("EntityID"));
            query.Criteria.Add(Subqueries.PropertyIn("ID", tagged));
        }

        private static long[] GetIDs(NameValueCollection parameters, string parameterName)
        {
            List<long> ids = new List<long>();
            string value = parameters.Get(parameterName);
            if (value != null)
            {
                foreach (string id in value.Split(','))
                {
                    if (id.Trim() != string.Empty)
                        ids.Add(long.Parse(id.Trim(), CultureInfo.InvariantCulture));
                }
            }
            return ids.ToArray();
        }
    }

    /// <summary>
    /// The repository of an entity of which one instance is stored: GetEntity loads it, or
    /// creates and stores it when there is none yet.
    /// </summary>
    public abstract class SingletonEntityRepositoryBase<T> : ISingletonEntityRepository<T> where T : class, ISingletonEntity, IEntity
    {
        private readonly IDataRepository _dataRepository;

        protected SingletonEntityRepositoryBase()
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }

        protected SingletonEntityRepositoryBase(IDataRepository dataRepository)
        {
            _dataRepository = dataRepository;
        }

        protected IDataRepository DataRepository
        {
            get { return _dataRepository; }
        }

        public virtual T GetEntity()
        {
            foreach (T entity in _dataRepository.GetAll(typeof (T)))
                return entity;

            T created = (T) DependencyInjection.IoC.Container.Resolve(typeof (T));
            _dataRepository.Add(created);
            return created;
        }

        public virtual void Revert(T entity)
        {
            _dataRepository.Revert(entity);
        }

        ISingletonEntity ISingletonEntityRepository.GetEntity()
        {
            return GetEntity();
        }

        void ISingletonEntityRepository.Revert(ISingletonEntity entity)
        {
            _dataRepository.Revert((IEntity) entity);
        }
    }
}
