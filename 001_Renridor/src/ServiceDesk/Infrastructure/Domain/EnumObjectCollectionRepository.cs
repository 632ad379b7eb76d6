namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// Represents an InMemory collection of the all the values defined in an Enumeration;
    /// </summary>
    /// <typeparam name="T">The enumeration value defining the collection of items</typeparam>
    public class EnumObjectCollectionRepository<T> : IObjectCollectionRepository
        where T : struct
    {
        /// <summary>
        /// Represents the collection of all loaded items
        /// </summary>
        private readonly List<EnumLookupObjectWrapper<T>> _values;

        /// <summary>
        /// Initializes a new instance of the <see cref="EnumObjectCollectionRepository&lt;T&gt;"/> class.
        /// </summary>
        public EnumObjectCollectionRepository()
        {
            _values = new List<EnumLookupObjectWrapper<T>>();

            // Enum.GetValues yields one entry per declared name, so names that share a value
            // produce separate wrappers.
            foreach (var enumValue in System.Enum.GetValues(typeof(T)))
            {
                _values.Add(new EnumLookupObjectWrapper<T>((T)enumValue));
            }
        }

        #region IObjectCollectionRepository Members

        public IList GetAll()
        {
            // This is a read-only view over the list, which is never modified after construction.
            return _values.AsReadOnly();
        }

        public IIdentifiable GetByID(long id)
        {
            // Returns the first match, or the list element type's default when no ID matches.
            return _values.Find(wrapper => wrapper.ID == id);
        }

        public IList GetManyByID(ICollection idCollection)
        {
            // Results keep enumeration order, not the order of idCollection. Repeated IDs do not
            // repeat entries, and an empty collection gives an empty list.
            return _values.FindAll
            (
                wrapper =>
                {
                    // Each element is unboxed as long. A boxed int or other type throws
                    // InvalidCastException.
                    foreach (long id in idCollection)
                    {
                        if (id == wrapper.ID)
                        {
                            return true;
                        }
                    }

                    return false;
                }
            );
        }

        public object FindLatestEntityID()
        {
            return null;
        }

        #endregion
    }
}
