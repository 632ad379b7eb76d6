/*
 * Reads the change history of one report, looked up by name. Each method resolves ReportRepository
 * from the container to turn the name into a report, and then restricts entries to that report's
 * ID. FindReportHistory returns every entry, newest first. FindFilteredReportHistory adds one text
 * condition for each word of the search string and applies no ordering.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Search;
using NHibernate.Transform;
using NHibernate.Util;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.Reports
{
    /// <summary>
    /// Repository that provides access to <see cref="ReportHistoryEntry"/> objects.
    /// </summary>
    [Serializable]
    [Component(Name = "Report.ReportHistoryEntryRepository")]
    public class ReportHistoryEntryRepository : RepositoryBase<ReportHistoryEntry>
    {
        /// <summary>
        /// Initializes a new instance of the ReportHistoryEntryRepository class.
        /// </summary>
        /// <param name="dataRepository"><see cref="IDataRepository"/> implementation, that should be used in this <see cref="ReportHistoryEntryRepository"/> instance.</param>
        public ReportHistoryEntryRepository(IDataRepository dataRepository) : base(dataRepository)
        {
        }

        public IList FindReportHistory(string reportName)
        {
            var repository = IoC.Container.Resolve<ReportRepository>();
            var report = repository.FindByReportName(reportName);

            var query = CriteriaQuery.For<ReportHistoryEntry>();
            query.AddAnd(Restrictions.Eq("Report.ID", report.ID));
            // Orders by descending ModifiedOn, so the most recent modification comes first.
            query.Criteria.AddOrder(Order.Desc("ModifiedOn"));

            return DataRepository.Find(query);
        }

        public IList FindFilteredReportHistory(string reportName, NameValueCollection queryValueVariables)
        {
            var repository = IoC.Container.Resolve<ReportRepository>();
            var report = repository.FindByReportName(reportName);

            // Unlike FindReportHistory, no ordering is added here, so the row order is left to the
            // database.
            var query = CriteriaQuery.For<ReportHistoryEntry>();
            query.AddAnd(Restrictions.Eq("Report.ID", report.ID));

            string text = queryValueVariables.Get("textsearch");
            if (!string.IsNullOrEmpty(text))
            {
                // Splits on single spaces, and every word must match because each one is added
                // with AND. Two consecutive spaces produce an empty word, which with Anywhere
                // matching places no limit on that step.
                foreach (var part in text.Split(' '))
                {
                    ICriterion crit = Restrictions.InsensitiveLike("Data.Title", part, MatchMode.Anywhere);
                    // The title is compared case-insensitively, while the stored data uses a plain
                    // Like, whose case handling depends on the database.
                    crit = Restrictions.Or(crit, Restrictions.Like("Data.Data", part, MatchMode.Anywhere));

                    query.AddAnd(crit);
                }
            }

            return DataRepository.Find(query);
        }
    }
}
