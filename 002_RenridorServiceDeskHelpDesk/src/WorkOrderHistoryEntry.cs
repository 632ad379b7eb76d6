/*
 * Indexed entity holding one history record of a work order: a WorkOrderData snapshot, the owning
 * work order and audit fields.
 */
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
 
using System;

namespace Renridor.ServiceDesk.HelpDesk
{
    [Component]
    [Indexed]
    public class WorkOrderHistoryEntry : EntityBase
    {
        private WorkOrder _workOrder;

        [DocumentId]
        [Field(Index.UnTokenized)]
        public override long ID
        {
            get { return base.ID; }
            protected set { base.ID = value; }
        }

        /// <summary>
        /// Starts as an empty WorkOrderData, so Data is not null on a new entry.
        /// </summary>
        private WorkOrderData _data = new WorkOrderData();

        /// <summary>
        /// IndexedEmbedded puts Data's indexed fields into this entry's search document.
        /// </summary>
        [IndexedEmbedded]
        public virtual WorkOrderData Data { get { return _data; } set { _data = value; }}

        public virtual WorkOrder WorkOrder
        {
            get { return _workOrder; }
            set { _workOrder = value; }
        }

        
        public virtual User CreatedBy { get; set; }

        public virtual User ModifiedBy { get; set; }

        public virtual DateTime CreatedOn { get; set; }

        public virtual DateTime ModifiedOn { get; set; }

        /// <summary>
        /// Delegates to ModifiedBy, so ModifiedBy must be set before this is read.
        /// </summary>
        public virtual bool IsMadeByAutomaticSystemModification {
            get { return ModifiedBy.IsSystemUser; } 
        }
    }
}
