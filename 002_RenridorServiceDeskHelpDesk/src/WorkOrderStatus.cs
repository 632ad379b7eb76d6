/*
 * Defines a work-order status as an immutable ID, status category and label. Equality, hashing and
 * the == and != operators all look only at the ID, so two instances with the same ID but different
 * labels compare equal. Name and ToString read the label's text on each call.
 */
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk
{
    /// <summary>
    /// One of the fixed work-order statuses of WorkOrderStatusRepository. Statuses with the same ID
    /// are the same status.
    /// </summary>
    public class WorkOrderStatus : IIdentifiable, INamed
    {
        private readonly long _id;
        private readonly StatusCategory _statusCategory;
        private readonly ILabel _label;

        public WorkOrderStatus(long id, StatusCategory statusCategory, ILabel label)
        {
            _id = id;
            _statusCategory = statusCategory;
            _label = label;
        }

        public long ID
        {
            get { return _id; }
        }

        public StatusCategory StatusCategory
        {
            get { return _statusCategory; }
        }

        public string Name
        {
            get { return _label.ToString(); }
        }

        public override bool Equals(object obj)
        {
            WorkOrderStatus other = obj as WorkOrderStatus;
            return other != null && other._id == _id;
        }

        public override int GetHashCode()
        {
            return _id.GetHashCode();
        }

        public static bool operator ==(WorkOrderStatus first, WorkOrderStatus second)
        {
            // This resolves to the static object.Equals, which returns true for two nulls and
            // false for one null before calling the overridden Equals. Writing == here would call
            // this operator again.
            return Equals(first, second);
        }

        public static bool operator !=(WorkOrderStatus first, WorkOrderStatus second)
        {
            return !Equals(first, second);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
