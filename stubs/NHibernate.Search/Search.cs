// Stand-in for the session side of NHibernate.Search (not served by any registry): a full-text
// session that indexes entities, and the criterion that restricts a criteria query to the
// entities a Lucene query finds in their indexes (FullTextIndex.cs).
using System;
using System.Collections.Generic;
using NHibernate.Criterion;
using NHibernate.Engine;
using NHibernate.SqlCommand;
using LuceneQuery = Lucene.Net.Search.Query;

namespace NHibernate.Search
{
    /// <summary>
    /// A session that also writes entities to their full-text index.
    /// </summary>
    public interface IFullTextSession
    {
        CacheMode CacheMode { get; set; }

        void Index(object entity);
    }

    public static class Search
    {
        public static IFullTextSession CreateFullTextSession(ISession session)
        {
            return new FullTextSession(session);
        }

        private class FullTextSession : IFullTextSession
        {
            private readonly ISession _session;

            public FullTextSession(ISession session)
            {
                _session = session;
            }

            public CacheMode CacheMode
            {
                get { return _session.CacheMode; }
                set { _session.CacheMode = value; }
            }

            public void Index(object entity)
            {
                FullTextIndex.Index(_session, entity, _session.GetIdentifier(entity));
            }
        }
    }

    /// <summary>
    /// Restricts a criteria query to the entities of its type that the Lucene query finds.
    /// </summary>
    public class LuceneQueryExpression : AbstractCriterion
    {
        private readonly LuceneQuery _query;

        public LuceneQueryExpression(LuceneQuery query)
        {
            _query = query;
        }

        public override SqlString ToSqlString(ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            return IdRestriction(criteria, criteriaQuery).ToSqlString(criteria, criteriaQuery);
        }

        public override TypedValue[] GetTypedValues(ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            return IdRestriction(criteria, criteriaQuery).GetTypedValues(criteria, criteriaQuery);
        }

        public override IProjection[] GetProjections()
        {
            return null;
        }

        public override string ToString()
        {
            return "lucene(" + _query + ")";
        }

        private AbstractCriterion IdRestriction(ICriteria criteria, ICriteriaQuery criteriaQuery)
        {
            System.Type entityType = criteriaQuery.Factory.GetEntityPersister(criteriaQuery.GetEntityName(criteria)).MappedClass;
            List<System.Type> types = new List<System.Type>();
            foreach (Metadata.IClassMetadata metadata in criteriaQuery.Factory.GetAllClassMetadata().Values)
            {
                if (metadata.MappedClass != null && entityType.IsAssignableFrom(metadata.MappedClass))
                    types.Add(metadata.MappedClass);
            }
            IList<long> ids = FullTextIndex.FindIds(types, _query);
            if (ids.Count == 0)
                return (AbstractCriterion) Expression.Sql("1=0");

            object[] values = new object[ids.Count];
            for (int i = 0; i < values.Length; i++)
                values[i] = ids[i];
            return (AbstractCriterion) Restrictions.In(Projections.Id(), values);
        }
    }
}
