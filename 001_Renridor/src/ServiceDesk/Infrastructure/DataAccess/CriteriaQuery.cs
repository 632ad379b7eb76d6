/*
 * Wraps a pair of NHibernate detached criteria for one entity type, so that a filtered query can
 * be both listed and counted. AddAnd and the alias and sub-criteria methods apply each change to
 * both copies. Ordering goes only to the primary copy, so the second copy keeps the filters
 * without any order. ExecuteQuery hands both copies and a session to QueryResult. QueryResult uses
 * the primary copy for listing and paging. It uses the second copy for row counts and for sorting
 * by a property path.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using Renridor.ServiceDesk.Infrastructure.Core;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Dialect;
using NHibernate.Engine;
using NHibernate.Metadata;
using NHibernate.SqlCommand;
using NHibernate.Type;
using NHibernate.Util;
using Order = NHibernate.Criterion.Order;

namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
	public class CriteriaQuery : IDataQuery
	{
		private readonly DetachedCriteria _detachedCriteria;
		/// <summary>
		/// Receives the same criteria and aliases as _detachedCriteria, but never the orders added
		/// through AddOrderBy.
		/// </summary>
		private readonly DetachedCriteria _detachedCriteriaDouble;
		private readonly Type _entityType;

		protected CriteriaQuery(DetachedCriteria detachedCriteria, DetachedCriteria criteriaDouble, Type entityType)
		{
			_detachedCriteria = detachedCriteria;
			_detachedCriteriaDouble = criteriaDouble;
			_entityType = entityType;
		}

		public Type EntityType
		{
			get { return _entityType; }
		}

		public DetachedCriteria Criteria
		{
			get { return _detachedCriteria; }
		}

		public static CriteriaQuery For<T>()
		{
			return For(typeof(T));
		}

		public static CriteriaQuery For(Type entityType)
		{
			return new CriteriaQuery( DetachedCriteria.For(entityType), DetachedCriteria.For(entityType), entityType );
		}
		
		/// <summary>
		/// A null criterion is ignored, so callers can pass optional filters straight through.
		/// </summary>
		public CriteriaQuery AddAnd(ICriterion criterion)
		{
			if (criterion != null)
			{
				_detachedCriteria.Add(criterion);
				_detachedCriteriaDouble.Add(criterion);
			}
			return this;
		}

		/// <summary>
		/// Returns a new query over whatever both CreateAlias calls return, keeping the entity type
		/// of the root query.
		/// </summary>
		public CriteriaQuery CreateAlias(string associationPath, string alias)
		{
			return new CriteriaQuery(_detachedCriteria.CreateAlias(associationPath, alias),
			                         _detachedCriteriaDouble.CreateAlias(associationPath, alias),
			                         _entityType);
		}

		public CriteriaQuery AddOrderBy(Order order)
		{
			_detachedCriteria.AddOrder(order);
			return this;
		}

		public CriteriaQuery AddOrderBy(string property, OrderDirection orderDirection)
		{
			Order order = ( orderDirection == OrderDirection.Asc ) ? Order.Asc(property) : Order.Desc(property);
			_detachedCriteria.AddOrder(order);
			return this;
		}

      /// <summary>
      /// The returned query wraps the sub-criteria for the association, so later AddAnd calls
      /// filter on that association's properties.
      /// </summary>
      public CriteriaQuery CreateCriteria(string associationPath)
      {
         return new CriteriaQuery(_detachedCriteria.CreateCriteria(associationPath), _detachedCriteriaDouble.CreateCriteria(associationPath), _entityType);
      }

		object IDataQuery.ExecuteUniqueResult(ISession nhibernateSession)
		{
			return _detachedCriteria.GetExecutableCriteria(nhibernateSession).UniqueResult();
		}

		IQueryResult IDataQuery.ExecuteQuery(ISession nhibernateSession)
		{
			return new QueryResult(_detachedCriteria, _detachedCriteriaDouble, nhibernateSession, _entityType);
		}
		/// <summary>
		/// Results are bound to the session passed to ExecuteQuery, which must stay open while the
		/// results are read.
		/// </summary>
		public class QueryResult : AbstractListWrapper, IQueryResult
		{
			private readonly DetachedCriteria _criteria;
			private readonly DetachedCriteria _criteriaDouble;//kludge to count result
			private readonly ISession _nhibernateSession;
			private readonly Type _entityType;
			/// <summary>
			/// Filled on the first read of WrappedList and reused afterwards; the GetItems
			/// overloads never fill it.
			/// </summary>
			private IList _wrappedFullResultList;

			public QueryResult( DetachedCriteria criteria, DetachedCriteria criteriaDouble, ISession nhibernateSession, Type entityType)
			{
				_criteria = criteria;
				_criteriaDouble = criteriaDouble;
				_nhibernateSession = nhibernateSession;
				_entityType = entityType;
			}

			public long TotalCount
			{
				get
				{
					// Once the full list is loaded, its count is returned without another database
					// call.
					if (_wrappedFullResultList != null)
						return _wrappedFullResultList.Count;

					object res = CriteriaTransformer.TransformToRowCount(_criteriaDouble).GetExecutableCriteria(_nhibernateSession).UniqueResult();
					return Convert.ToInt64(res);
				}
			}

			/// <summary>
			/// Lazily runs the primary criteria once, and then serves every list operation from
			/// that cached result.
			/// </summary>
			protected override IList WrappedList
			{
				get
				{
					if (_wrappedFullResultList == null)
						_wrappedFullResultList = _criteria.GetExecutableCriteria(_nhibernateSession).List();
					return _wrappedFullResultList;
				}
			}

			/// <summary>
			/// Each GetItems overload runs a fresh query and does not touch the cached list.
			/// </summary>
			public IEnumerable GetItems()
			{
				return _criteria.GetExecutableCriteria(_nhibernateSession).List();
			}

			public IEnumerable GetItems(int count)
			{
				return _criteria.GetExecutableCriteria(_nhibernateSession).SetMaxResults(count).List();
			}

			public IEnumerable GetItems(int first, int count)
			{
				return _criteria.GetExecutableCriteria(_nhibernateSession).SetFirstResult(first).SetMaxResults(count).List();
			}

			/// <summary>
			/// Builds a new query from a clone of the unordered copy, so orders added through
			/// AddOrderBy do not apply here.
			/// </summary>
			public IEnumerable GetItems(int first, int count, string orderProperty, OrderDirection orderDirection )
			{
				DetachedCriteria criteria = CriteriaTransformer.Clone(_criteriaDouble);
				DetachedCriteria doubleCriteria = criteria;

				IClassMetadata meta = _nhibernateSession.SessionFactory.GetClassMetadata(_entityType);

				// Walks the dotted path, with meta tracking the class that owns the current
				// segment. For "Owner.Name", where Owner is an association, the loop adds a
				// sub-criteria on Owner, switches meta to Owner's class, and sorts on Name. For a
				// component "Address.City", the segments are joined into "Address.City".
				string[] split = orderProperty.Split('.');
				string currentPropertyName = split[0];
				bool isStringOrder = false;
				for (int i = 1; i < split.Length; i++)
				{
					IType t = meta.GetPropertyType(currentPropertyName);
					if (t.IsAssociationType)
					{
						doubleCriteria = doubleCriteria.CreateCriteria(currentPropertyName);
						currentPropertyName = split[i];
						meta = _nhibernateSession.SessionFactory.GetClassMetadata(t.ReturnedClass);
					}
					else if (!t.IsComponentType && i != split.Length - 1)
					{
						// Thrown when a segment before the last one is neither an association nor
						// a component.
						throw new InvalidOperationException("Invalid sort property value");
					}
					else
					{
						currentPropertyName += '.' + split[i];
					}
				}
				// The identifier property is never treated as a string sort.
				isStringOrder = currentPropertyName != meta.IdentifierPropertyName && meta.GetPropertyType(currentPropertyName).ReturnedClass == typeof(string);

				ISessionImplementor sessionImplementor = _nhibernateSession.GetSessionImplementation();

            NHibernate.Dialect.Dialect dialect = sessionImplementor.Factory.Dialect;

				Order order;
				// Case-insensitive ordering is used only for string properties, and only under a
				// dialect that implements ICaseSensitiveDatabaseDialect.
				if (isStringOrder && dialect is ICaseSensitiveDatabaseDialect)
				{
					order = new CaseInsensitiveOrder(currentPropertyName, orderDirection == OrderDirection.Asc);
				}
				else
				{
					order = new Order(currentPropertyName, orderDirection == OrderDirection.Asc);
				}

				// The order goes on the innermost sub-criteria, but the root clone is executed, so
				// the joins and the order all take part in that query.
				doubleCriteria.AddOrder(order);

				return criteria.GetExecutableCriteria(_nhibernateSession).SetFirstResult(first).SetMaxResults(count).List();
			}
		}

		/// <summary>
		/// An Order that sorts on the lowercased values of the property's columns.
		/// </summary>
		public class CaseInsensitiveOrder : Order
		{
			public CaseInsensitiveOrder(string propertyName, bool ascending)
				: base(propertyName, ascending)
			{
			}

			public override SqlString ToSqlString(ICriteria criteria, ICriteriaQuery criteriaQuery)
			{
				string[] columns = criteriaQuery.GetColumnsUsingProjection(criteria, base.propertyName);
				StringBuilder fragment = new StringBuilder();
				ISessionFactoryImplementor factory = criteriaQuery.Factory;
				// For columns a and b, ascending, this builds "f(a) asc, f(b) asc", where f is the
				// dialect's lowercase function.
				for (int i = 0; i < columns.Length; i++)
				{
					fragment.Append(factory.Dialect.LowercaseFunction)
						.Append('(')
						.Append(columns[i])
						.Append(')')
						.Append(ascending ? " asc" : " desc");
					if (i < columns.Length - 1)
						fragment.Append(", ");
				}
				return new SqlString(fragment.ToString());
			}
		}
	}
}
