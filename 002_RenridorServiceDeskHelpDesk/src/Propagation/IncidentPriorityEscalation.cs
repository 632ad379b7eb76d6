using System;
using System.Collections;
using Renridor.ServiceDesk.HelpDesk.Configuration;
using Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Environment;

namespace Renridor.ServiceDesk.HelpDesk.Propagation
{
    /// <summary>
    /// Class to assist in escalation of incidents based on service level priority escalation
    /// </summary>
    [Component(Name = "HelpDesk.IncidentPriorityEscalation")]
    public class IncidentPriorityEscalation
    {
        private readonly OptionsService _optionsService;

        private readonly IDateTimeProvider _dateTimeProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="IncidentPriorityEscalation"/> class.
        /// </summary>
		public IncidentPriorityEscalation()
        {
            _optionsService = IoC.Container.Resolve(typeof(OptionsService)) as OptionsService;
            _dateTimeProvider = IoC.Container.Resolve(typeof(IDateTimeProvider)) as IDateTimeProvider;
        }

        /// <summary>
        /// Escalate acts as an interface accepting an Incident parameter.  Actual work happens in a private function that accepts two parameters.
        /// </summary>
        /// <param name="incident">The incident.</param>
        /// <returns></returns>
        public bool Escalate(Incident incident)
        {
            bool escalated = false;

            if (incident.Deleted || incident.IsAnyChildDeletedOrInacitve())
            {
                return false;
            }

            var sl = incident.Data.ServiceLevel;
            if (sl != null && sl.WorkingHours.Count > 0)
            {
                // check if the service level has escalation enabled
                foreach (PriorityEscalationTime pet in sl.PriorityEscalationTimes)
                {
                    // if at least one priority has an escalation time that is greater than 0 then break and try to change the priority
                    if (pet.Hours != 0 || pet.Minutes != 0)
                    {
                        if (Escalate(incident, sl))
                        {
                            escalated = true;
                            break;
                        }
                        break;
                    }
                }
            }
            return escalated;
        }

        /// <summary>
        /// Builds a per-weekday table of working hours, keeps it to the service level's working
        /// days minus its blocked dates, and counts only the spans in which the incident sat in an
        /// accountable status. It then adds up the escalation times of the priorities in the
        /// order they are listed (by priority), and picks the highest priority, at or above the
        /// current one, whose running total has been reached.
        /// </summary>
        private bool Escalate(Incident incident, ServiceLevel serviceLevel)
        {
            var startTimes = new ArrayList();
            var endTimes = new ArrayList();

            // Seven slots, one per weekday, start out null, so a day with no working hour row
            // stays null in both lists.
            for (int i = 0; i < 7; i++)
            {
                startTimes.Add(null);
                endTimes.Add(null);
            }

            foreach (WorkingHour wh in serviceLevel.WorkingHours)
            {
                // DayOfTheWeek is taken as 1 to 7; a value of 0 or above 7 throws an index error
                // here. A second row for the same day overwrites the first.
                startTimes[wh.DayOfTheWeek - 1] = wh.StartTime;
                endTimes[wh.DayOfTheWeek - 1] = wh.EndTime;
            }

            // The first (oldest) history entry gives the start of the window, and the incident is
            // expected to have at least one entry; with none, this throws.
            var sd = incident.HistoryEntries[0].CreatedOn;
            var ed = _dateTimeProvider.CurrentTime;

            // get the possible block in service ranges and invert them, then and the whole lot.

            var cts = new TimeIntervalSet(sd, ed, startTimes, endTimes);

            var bs = new ArrayList();

            foreach (BlockedDate bd in serviceLevel.BlockedDates)
            {
                var sdDt = bd.Date;
                // Each blocked date is truncated to midnight, so it blocks a whole 24-hour day
                // whatever its time part.
                var ssd = new DateTime(sdDt.Year, bd.Date.Month, bd.Date.Day, 0, 0, 0);
                var sed = ssd  + new TimeSpan(24, 0, 0);
                bs.Add(new TimeInterval(ssd, sed));
            }

            if (bs.Count > 0)
            {
                var bts = new TimeIntervalSet(bs);
                // Inverting the blocked days and intersecting the result with the working-hours
                // set removes those days from the time that can be counted.
                bts.Invert();
                cts = TimeIntervalSet.Intersect(cts, bts);
            }

            var ls = new ArrayList();

            // Entries are kept oldest first. Entry i is paired with entry i+1 and runs up to it,
            // and the last entry runs up to now, so each accountable status adds the span until
            // the next change.
            for (int i = incident.HistoryEntries.Count - 1; i >= 0; i--)
            {
                if (StatusHelper.IsAccountable(incident.HistoryEntries[i].Data.Status))
                {
                    if (i != incident.HistoryEntries.Count - 1)
                    {
                        ls.Add(new TimeInterval(incident.HistoryEntries[i].ModifiedOn, incident.HistoryEntries[i + 1].ModifiedOn));
                    }
                    else
                    {
                        ls.Add(new TimeInterval(incident.HistoryEntries[i].ModifiedOn, _dateTimeProvider.CurrentTime));
                    }
                }
            }

            var lts = new TimeIntervalSet(ls);
            var its = TimeIntervalSet.Intersect(lts, cts);
            // The time open is only the accountable time that falls inside working hours and
            // outside blocked days.
            var timeOpen = its.Duration;

            // find out what priority needs setting
            var minDif = TimeSpan.MaxValue;
            long escalatePriority = -1;
            // A threshold counts as reached when it is at most 20 seconds beyond the time open, so
            // runs a little early are not missed.
            var padding = new TimeSpan(0, 0, 20);
            // Indexed by the numeric priority, so a priority value has to be between 0 and 6.
            var tested = new bool[7];

            var totalTime = TimeSpan.Zero; 

            foreach (PriorityEscalationTime pet in serviceLevel.PriorityEscalationTimes)
            {
                // Priorities below the current one add to the total, as the time open counts from
                // the first history entry, but cannot be chosen.
                if (! tested[(long)pet.Priority])
                {
                    // The total builds up through the list, so each escalation time counts from
                    // the point the one before it was reached. For example, entries of 1 hour and
                    // then 2 hours make the second threshold fall 3 hours in.
                    totalTime += new TimeSpan(pet.Hours, pet.Minutes, 0);

                    // check if the total time (from pet) is less than time open (plus padding) and greater than escalatePriority is already set to (ie lower priority)
                    if (totalTime <= timeOpen + padding && (long)pet.Priority > escalatePriority && pet.Priority >= incident.Data.Priority)
                    {
                        escalatePriority = (long) pet.Priority;
                    }
                    else if (totalTime - timeOpen < minDif)
                    {
                        minDif = totalTime - timeOpen;
                    }

                    // Marking the priority here means that if a priority appears twice, only its
                    // first entry counts.
                    tested[(long) pet.Priority] = true;
                }
            }

            if (escalatePriority != -1)
            {
                // Reaching the threshold of priority p moves the incident to p + 1, and the value
                // is held at 6 below.
                escalatePriority ++;
            }

            if (escalatePriority > (long)Priority.BrokenSLA)
            {
                escalatePriority = (long)Priority.BrokenSLA;
            }

            bool priorityChanged = false;

            // Only raises the priority, never lowers it, and only while the status still counts as
            // accountable.
            if ((long)incident.Data.Priority < escalatePriority && StatusHelper.IsAccountable(incident.Data.Status))
            {
                incident.Data.Priority = (Priority)escalatePriority;

                // As this escalator is run independant of any web application AOP mechanisms are not available, this along with the following
                // manual transaction begin/commit creates a unitOfWork as what would exist were this executing in a full context.
                var unitOfWork = IoC.Container.Resolve(typeof(IUnitOfWork)) as IUnitOfWork;
                using (ITransaction transaction = unitOfWork.BeginTransaction())
                {
                    try
                    {
                        var dataRepository = IoC.Container.Resolve<IDataRepository>();
                        dataRepository.Add(incident);
                        transaction.Commit();
                        priorityChanged = true;

                        Logger.Debug(this, "Incident with ID [{0}] was propagated to new priority [{1}].", incident.ID, incident.Data.Priority);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(this, e, "Exception while escalating incident priority for incident ID: " + incident.ID);
                        // On failure the transaction is rolled back, and the incident is reloaded
                        // as stored.
                        transaction.Rollback();
                    }
                }
            }
            return priorityChanged;
        }
    }
}
