using System;
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.Reports
{
    /// <summary>
    /// An ReportHistoryEntry entity a history of a modified report.
    /// </summary>
    [Component(Name = "Report.ReportHistoryEntry")]
    public class ReportHistoryEntry : EntityBase
    {
        /// <summary>
        /// Data starts as an empty ReportData, so a new entry never has a null Data.
        /// </summary>
        private ReportData _data = new ReportData();
        private User _historyEntryCreatedBy;
        private Report _report;
        private DateTime _reportCreatedOn;
        private DateTime _historyEntryCreatedOn;
        
        /// <summary>
        /// Gets or sets report data object
        /// </summary>
        /// <value>
        /// The Data of the <see cref="ReportHistoryEntry"/>.
        /// </value>
        public virtual ReportData Data
        {
            get { return _data; }
            set { _data = value; }
        }

        /// <summary>
        /// Gets or sets user that created report history entry creation
        /// </summary>
        /// <value>
        /// The HistoryEntryCreatedBy of the <see cref="ReportHistoryEntry"/>.
        /// </value>
        public virtual User HistoryEntryCreatedBy
        {
            get { return _historyEntryCreatedBy; }
            set { _historyEntryCreatedBy = value; }
        }

        /// <summary>
        /// Gets or sets report object
        /// </summary>
        /// <value>
        /// The Report of the <see cref="ReportHistoryEntry"/>.
        /// </value>
        public virtual Report Report
        {
            get { return _report; }
            set { _report = value; }
        }

        /// <summary>
        /// Gets or sets report creation date
        /// </summary>
        /// <value>
        /// The ReportCreatedOn of the <see cref="ReportHistoryEntry"/>.
        /// </value>
        public virtual DateTime ReportCreatedOn
        {
            get { return _reportCreatedOn; }
            set { _reportCreatedOn = value; }
        }

        /// <summary>
        /// Gets or sets history entry creation date
        /// </summary>
        /// <value>
        /// The ModifiedOn of the <see cref="ReportHistoryEntry"/>.
        /// </value>
        public virtual DateTime ModifiedOn
        {
            // ModifiedOn maps to the time the history entry was created, not to a later edit.
            get { return _historyEntryCreatedOn; }
            set { _historyEntryCreatedOn = value; }
        }

        public virtual bool IsMadeByAutomaticSystemModification
        {
            // Throws if HistoryEntryCreatedBy is not set.
            get { return HistoryEntryCreatedBy.IsSystemUser; }
        }
    }
}
