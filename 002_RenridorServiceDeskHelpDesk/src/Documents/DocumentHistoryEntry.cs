/*
 * Records one history entry for a Document: a DocumentData snapshot plus who created and last
 * modified the entry and when, with a flag derived from the creator.
 */
using System;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
namespace Renridor.ServiceDesk.HelpDesk.Documents
{
    [Component]
    public class DocumentHistoryEntry : EntityBase
    {
        #region [Constructor]

        public DocumentHistoryEntry()
        {
        }
        #endregion 
        #region [Properties]
                
        /// <summary>
        /// Starts as an empty DocumentData, so a new entry has data to fill unless a caller sets
        /// null.
        /// </summary>
        private DocumentData _data = new DocumentData();
        public virtual DocumentData Data
        {
            get { return _data; }
            set { _data = value; }
        }

        private Document _document;
        public virtual Document Document
        {
            get { return _document; }
            set { _document = value; }
        }

        public virtual User CreatedBy { get; set; }
        public virtual User ModifiedBy { get; set; }

        public virtual DateTime CreatedOn { get; set; }
        public virtual DateTime ModifiedOn { get; set; }
        public virtual bool IsMadeByAutomaticSystemModification
        {
            // Needs CreatedBy to be set; with a null creator this read throws a
            // NullReferenceException.
            get { return CreatedBy.IsSystemUser; }
        }
        #endregion
    }
}
