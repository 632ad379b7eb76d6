/*
 * Serves a fixed, in-memory set of five work order statuses that is built on first use. Each
 * public accessor calls Initialize, which fills the list only while it is empty, so the status
 * objects are created once per repository instance and then shared. Lookups filter that list by
 * ID, by a collection of IDs, by status category or by name. For serialization, the repository
 * writes only a helper type whose GetRealObject resolves the repository from the IoC container in
 * the streaming context, so deserializing yields the container's instance rather than restored
 * fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk
{
  /// <summary>Repository for <see cref="WorkOrderStatus"/> objects. <see cref="WorkOrderStatus"/> objects are
  /// static/pre-defined set of possible statuses for a Work Order. This repository provides
  /// methods to iterate through this set and get specific <see cref="WorkOrderStatus"/>es by
  /// ID.</summary>
  [Serializable]
  [Component(Name = "HelpDesk.WorkOrderStatusRepository")]
  public class WorkOrderStatusRepository : IObjectCollectionRepository<WorkOrderStatus>
  {
    /// <summary>
    /// These fields stay null until Initialize runs, which is why each property getter calls
    /// Initialize first.
    /// </summary>
    private WorkOrderStatus _new;
    private WorkOrderStatus _toBeApproved;
    private WorkOrderStatus _open;
    private WorkOrderStatus _ready;
    private WorkOrderStatus _closed;
    private List<WorkOrderStatus> _statuses = new List<WorkOrderStatus>();

    /// <summary></summary>
    public virtual void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
    {
      // Only the helper type is recorded, and no field values are written.
      info.SetType(typeof(SerializationHelper));
    }

    [Serializable]
    private class SerializationHelper : IObjectReference
    {
      public object GetRealObject(StreamingContext context)
      {
        // The streaming context must carry an IIoCContainer. Otherwise the as-cast yields null and
        // the Resolve call throws.
        return (context.Context as IIoCContainer).Resolve(typeof(WorkOrderStatusRepository));
      }
    }

    /// <summary></summary>
    public WorkOrderStatus ToBeApproved
    {
      get { Initialize(); return _toBeApproved; }
    }

    /// <summary></summary>
    public WorkOrderStatus New
    {
      get { Initialize(); return _new; }
    }

    /// <summary></summary>
    public WorkOrderStatus Ready
    {
      get { Initialize(); return _ready; }
    }

    /// <summary></summary>
    public WorkOrderStatus Open
    {
      get { Initialize(); return _open; }
    }

    /// <summary></summary>
    public WorkOrderStatus Closed
    {
      get { Initialize(); return _closed; }
    }

    /// <summary></summary>
    public IList GetAll()
    {
      Initialize();

      // Wrapped as read-only, so callers cannot add or remove statuses, though they still get the
      // shared status objects.
      return _statuses.AsReadOnly();
    }

    /// <summary></summary>
    public WorkOrderStatus GetByID(long id)
    {
      Initialize();

      // Returns null when no status matches, for example GetByID(9).
      return _statuses.Find(delegate(WorkOrderStatus status) { return status.ID == id; });
    }

    /// <summary></summary>
    public IList GetManyByID(ICollection idCollection)
    {
      Initialize();

      return _statuses.FindAll(delegate(WorkOrderStatus status)
                                 {
                                   // Each status scans the whole ID collection. Items must be
                                   // boxed longs, because a boxed int fails the unboxing cast to
                                   // long.
                                   foreach (long id in idCollection)
                                   {
                                     if (id == status.ID) return true;
                                   }
                                   return false;
                                 });
    }

    /// <summary></summary>
    public IList GetByStatusCategories(params StatusCategory[] categories)
    {
      Initialize();

      return _statuses.FindAll(delegate(WorkOrderStatus status)
                                 {
                                   // For example, Accountable returns New, Ready and Closed in
                                   // list order. Passing no categories returns an empty list.
                                   return Array.IndexOf(categories, status.StatusCategory) != -1 ? true : false;
                                 });
    }

    /// <summary>
    /// The non-generic interface member forwards to the typed lookup.
    /// </summary>
    IIdentifiable IObjectCollectionRepository.GetByID(long id)
    {
      return this.GetByID(id);
    }

    private void Initialize()
    {
      // A non-empty list marks the set as already built, so the statuses are created only once.
      if (_statuses.Count > 0) return;

      // IDs run from 1 to 5, each paired with a status category and a literal label.
      _new = new WorkOrderStatus(1, StatusCategory.Accountable, new LiteralLabel("New"));
      _toBeApproved = new WorkOrderStatus(2, StatusCategory.Active, new LiteralLabel("To Be Approved"));
      _open = new WorkOrderStatus(3, StatusCategory.NotAccountable, new LiteralLabel("Open"));
      _ready = new WorkOrderStatus(4, StatusCategory.Accountable, new LiteralLabel("Ready"));
      _closed = new WorkOrderStatus(5, StatusCategory.Accountable, new LiteralLabel("Closed"));

      // List order differs from ID order: Ready (4) comes before Open (3), so GetAll and every
      // filter return New, To Be Approved, Ready, Open, Closed.
      _statuses.AddRange(new WorkOrderStatus[] { _new, _toBeApproved, _ready, _open, _closed });
    }

    public object FindLatestEntityID()
    {
      // Always returns null for this fixed set.
      return null;
    }

    /// <summary>Finds status by its name.</summary>
    /// <param name="status">The name of the status to find.</param>
    /// <returns>The status with the specified name or <c>null</c> if it was not found.</returns>
    public WorkOrderStatus GetByName(string status)
    {
      foreach (WorkOrderStatus s in GetAll())
      {
        // The comparison ignores case, so "open" matches "Open", and the first match in list order
        // is returned.
        if (String.Compare(s.Name, status, true) == 0) return s;
      }

      return null;
    }
  }
}
