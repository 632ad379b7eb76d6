/*
 * Maps values to one database column for NHibernate. SingleColumnType holds the IUserType
 * plumbing: it turns a non-null column value into an object through FromColumn, writes an object
 * through ToColumn, and compares and hashes by column value. FixedObjectType stores anything
 * IIdentifiable as its 64-bit ID, and the two status types turn that ID back into the repository's
 * object. PasswordType stores a password's serialized string.
 */
using System;
using System.Data.Common;
using NHibernate.Engine;
using NHibernate.SqlTypes;
using NHibernate.UserTypes;
using Renridor.ServiceDesk.HelpDesk.Documents;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.Mappings
{
    /// <summary>
    /// Stores a value in one column as the text or number ToColumn gives, and reads it back
    /// through FromColumn. The values are immutable.
    /// </summary>
    public abstract class SingleColumnType<T> : IUserType where T : class
    {
        private readonly SqlType _sqlType;

        protected SingleColumnType(SqlType sqlType)
        {
            _sqlType = sqlType;
        }

        public SqlType[] SqlTypes
        {
            // Builds a new one-element array on each call, so a caller that changes the array
            // cannot alter _sqlType.
            get { return new[] { _sqlType }; }
        }

        public Type ReturnedType
        {
            get { return typeof (T); }
        }

        /// <summary>
        /// Because the values count as immutable, DeepCopy, Replace, Assemble and Disassemble can
        /// all return the value they are given.
        /// </summary>
        public bool IsMutable
        {
            get { return false; }
        }

        protected abstract T FromColumn(object value);

        protected abstract object ToColumn(object value);

        /// <summary>
        /// Two values are equal when they give the same column value, so two distinct Password
        /// objects with the same serialization are equal. A null and a non-null value never are.
        /// The explicit object.Equals calls the static framework method, not this one.
        /// </summary>
        public new bool Equals(object x, object y)
        {
            return ReferenceEquals(x, y) || (x != null && y != null && object.Equals(ToColumn(x), ToColumn(y)));
        }

        public int GetHashCode(object x)
        {
            // Hashes the column value, so that values which are equal here get the same hash.
            return ToColumn(x).GetHashCode();
        }

        public object NullSafeGet(DbDataReader rs, string[] names, ISessionImplementor session, object owner)
        {
            // Reads only the first name, since SqlTypes declares a single column. A database NULL
            // gives null without calling FromColumn.
            object value = rs[names[0]];
            return value == DBNull.Value ? null : FromColumn(value);
        }

        public void NullSafeSet(DbCommand cmd, object value, int index, ISessionImplementor session)
        {
            cmd.Parameters[index].Value = value == null ? DBNull.Value : ToColumn(value);
        }

        public object DeepCopy(object value)
        {
            return value;
        }

        public object Replace(object original, object target, object owner)
        {
            return original;
        }

        public object Assemble(object cached, object owner)
        {
            return cached;
        }

        public object Disassemble(object value)
        {
            return value;
        }
    }

    /// <summary>
    /// One of a repository's fixed objects, stored as its ID. A query may also give the ID itself.
    /// </summary>
    public abstract class FixedObjectType<T> : SingleColumnType<T> where T : class, IIdentifiable
    {
        protected FixedObjectType() : base(SqlTypeFactory.Int64)
        {
        }

        protected override object ToColumn(object value)
        {
            IIdentifiable identifiable = value as IIdentifiable;
            // A query may pass the raw ID: 3 or "3" both become 3L through Convert.ToInt64.
            return identifiable != null ? identifiable.ID : Convert.ToInt64(value);
        }
    }

    public class WorkOrderStatusType : FixedObjectType<WorkOrderStatus>
    {
        protected override WorkOrderStatus FromColumn(object value)
        {
            // Each read looks up the repository through the container and returns whatever it
            // gives for that ID.
            return IoC.Container.Resolve<WorkOrderStatusRepository>().GetByID(Convert.ToInt64(value));
        }
    }

    public class DocumentStatusType : FixedObjectType<DocumentStatus>
    {
        protected override DocumentStatus FromColumn(object value)
        {
            return IoC.Container.Resolve<DocumentStatusRepository>().GetByID(Convert.ToInt64(value));
        }
    }

    /// <summary>
    /// A password, stored as its serialization string ("hash:…" or "text:…").
    /// </summary>
    public class PasswordType : SingleColumnType<Password>
    {
        /// <summary>
        /// The column is a string of at most 255 characters, which the serialized password has to
        /// fit.
        /// </summary>
        public PasswordType() : base(SqlTypeFactory.GetString(255))
        {
        }

        protected override Password FromColumn(object value)
        {
            return Password.DeserializeFromString((string) value);
        }

        protected override object ToColumn(object value)
        {
            return ((Password) value).SerializeToString();
        }
    }
}
