/*
 * Implements the non-generic IList by forwarding every member to the list returned by the abstract
 * WrappedList property, so a subclass only has to supply that list. Because WrappedList is read
 * anew on each call, a subclass may build or load the list on first access, as the query result
 * classes do.
 */
using System;
using System.Collections;

namespace Renridor.ServiceDesk.Infrastructure.Core
{
    public abstract class AbstractListWrapper : IList
    {
        /// <summary>
        /// Read by every member below; if an implementation returns null, each forwarded call
        /// throws NullReferenceException.
        /// </summary>
        protected abstract IList WrappedList { get; }

        #region IList Members

        public virtual int Add (object value)
        {
            return WrappedList.Add (value);
        }

        public virtual bool Contains (object value)
        {
            return WrappedList.Contains (value);
        }

        public virtual void Clear ()
        {
            WrappedList.Clear ();
        }

        public virtual int IndexOf (object value)
        {
            return WrappedList.IndexOf (value);
        }

        public virtual void Insert (int index, object value)
        {
            WrappedList.Insert (index, value);
        }

        public virtual void Remove (object value)
        {
            WrappedList.Remove (value);
        }

        public virtual void RemoveAt (int index)
        {
            WrappedList.RemoveAt (index);
        }

        public virtual object this [int index]
        {
            get { return WrappedList[index]; }
            set { WrappedList[index] = value; }
        }

        public virtual bool IsReadOnly
        {
            get { return WrappedList.IsReadOnly; }
        }

        public virtual bool IsFixedSize
        {
            get { return WrappedList.IsFixedSize; }
        }

        public virtual void CopyTo (Array array, int index)
        {
            WrappedList.CopyTo (array, index);
        }

        public virtual int Count
        {
            get { return WrappedList.Count; } 
        }

        /// <summary>
        /// Handing out the inner list's SyncRoot means code that locks on this wrapper locks the
        /// same object as code using the wrapped list directly.
        /// </summary>
        public virtual object SyncRoot
        {
            get { return WrappedList.SyncRoot; } 
        }

        public virtual bool IsSynchronized
        {
            get { return WrappedList.IsSynchronized; } 
        }

        public virtual IEnumerator GetEnumerator ()
        {
            return WrappedList.GetEnumerator ();
        }

        #endregion
    }  
}
