/*
 * Runs priority escalation against a database-backed test container. OpenIncident builds a service
 * level that works every hour of every day, with optional blocked dates and escalation hours per
 * priority. It links that level to a new service through an agreement for the incident's account,
 * saves the incident and backdates its opening history entry. Escalate resolves the escalation
 * service and applies it. The tests check how working time, blocked dates, current priority,
 * status and the scheduler's enable option decide whether the priority rises.
 */
using System;
using NUnit.Framework;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.HelpDesk.Configuration;
using Renridor.ServiceDesk.HelpDesk.Propagation;
using Renridor.ServiceDesk.HelpDesk.Scheduler;
using Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Tests.HelpDesk;

// These tests touch the process-wide ASP.NET cache (the scheduler clears it). Under Mono, the first use of
// HttpRuntime in a test host swaps in the web configuration system, after which the test assembly's own
// configuration sections can no longer be read; their namespace therefore sorts after the other tests.
namespace Renridor.ServiceDesk.Tests.Scheduling
{
    [TestFixture]
    public class EscalationTests : DatabaseTest
    {
        /// <summary>
        /// An incident opened the given hours ago, under a new service level that works round the
        /// clock every day and escalates Planning, Low and so on after the given working hours each.
        /// </summary>
        private Incident OpenIncident(double hoursAgo, short[] escalateAfterHours, params DateTime[] blockedDates)
        {
            ServiceLevel level = Container.CreateEntity<ServiceLevel>();
            level.Name = Unique("Round the clock");
            // Each of the seven days gets a window that covers the whole day, so elapsed time
            // counts as working time except on blocked dates.
            for (byte day = 1; day <= 7; day++)
            {
                WorkingHour hour = Container.CreateEntity<WorkingHour>();
                hour.DayOfTheWeek = day;
                hour.StartTime = new DateTime(2000, 1, 1, 0, 0, 0);
                hour.EndTime = new DateTime(2000, 1, 1, 23, 59, 59);
                hour.ServiceLevel = level;
                level.AddWorkingHour(hour);
            }
            foreach (DateTime date in blockedDates)
            {
                BlockedDate blocked = Container.CreateEntity<BlockedDate>();
                blocked.Date = date;
                blocked.ServiceLevel = level;
                level.AddBlockedDate(blocked);
            }
            for (int i = 0; i < escalateAfterHours.Length; i++)
            {
                PriorityEscalationTime time = Container.CreateEntity<PriorityEscalationTime>();
                // Index i of escalateAfterHours belongs to the priority i steps above Planning:
                // index 0 is Planning, index 1 is Low.
                time.Priority = Priority.Planning + i;
                time.Hours = escalateAfterHours[i];
                time.ServiceLevel = level;
                level.AddPriorityEscalationTime(time);
            }
            Save(level);

            Incident incident = NewIncident("Server down");
            incident.Data.Description = "The disk is full";
            incident.Data.Resolution = "Old logs removed";
            Service service = Container.CreateEntity<Service>();
            service.Name = Unique("Hosting");
            incident.Data.Service = Save(service);
            ServiceLevelAgreement agreement = Container.CreateEntity<ServiceLevelAgreement>();
            agreement.Name = Unique("Hosting SLA");
            agreement.Service = service;
            agreement.ServiceLevel = level;
            // The agreement covers the incident's account and the new service, which ties this
            // service level to the incident.
            agreement.SetBusinessUnits(new[] { incident.Data.Account });
            Save(agreement);
            Save(incident);

            // Backdating the opening history entry by hoursAgo makes the incident look that old to
            // the escalation.
            IncidentHistoryEntry opened = incident.HistoryEntries[0];
            opened.CreatedOn = opened.ModifiedOn = DateTime.UtcNow.AddHours(-hoursAgo);
            Save(opened);
            return incident;
        }

        private bool Escalate(Incident incident)
        {
            return Container.Resolve<IncidentPriorityEscalation>().Escalate(incident);
        }

        [Test]
        public void PriorityRisesAfterTheWorkingTimeButNotOverBlockedDates()
        {
            // 60 hours open against a 40-hour limit for Planning raises the priority one step, to
            // Low.
            Incident due = OpenIncident(60, new short[] { 40 });
            Assert.IsTrue(Escalate(due));
            Assert.AreEqual(Priority.Low, due.Data.Priority);
            // The incident is reloaded after a restart to show that description and resolution
            // survived the escalation.
            UnitOfWork.Restart();
            IncidentData stored = Container.Resolve<IncidentRepository>().GetByID(due.ID).Data;
            Assert.AreEqual(new[] { "The disk is full", "Old logs removed" }, new[] { stored.Description, stored.Resolution });

            // Blocking yesterday takes a whole day out of the 60 hours, which leaves about 36
            // counted hours, below 40, so nothing changes.
            Incident blocked = OpenIncident(60, new short[] { 40 }, DateTime.UtcNow.Date.AddDays(-1));
            Assert.IsFalse(Escalate(blocked));
            Assert.AreEqual(Priority.Planning, blocked.Data.Priority);
        }

        [Test]
        public void ARunWithNoMoreTimePassedLeavesThePriorityWhereTheLastRunPutIt()
        {
            // Limits of 2, 2, 3 and 5 hours: five hours reach Medium in one run, since the first
            // two limits add up to 4, within 5, while adding the Medium limit makes 7.
            Incident incident = OpenIncident(5, new short[] { 2, 2, 3, 5 });
            Assert.IsTrue(Escalate(incident));
            Assert.AreEqual(Priority.Medium, incident.Data.Priority);

            // With no further time counted, a second run returns false and the priority stays put.
            Assert.IsFalse(Escalate(incident));
            Assert.AreEqual(Priority.Medium, incident.Data.Priority);
        }

        [Test]
        public void EscalationNeverLowersAndSkipsStatusesThatDoNotCount()
        {
            Incident urgent = OpenIncident(60, new short[] { 40 });
            // Critical is already above what the limits give, so escalation leaves it and returns
            // false rather than lowering it.
            urgent.Data.Priority = Priority.Critical;
            Assert.IsFalse(Escalate(urgent));
            Assert.AreEqual(Priority.Critical, urgent.Data.Priority);

            Incident waiting = OpenIncident(60, new short[] { 40 });
            // The opening entry and the current data are both set to Waiting, so no time counts
            // and the priority stays at Planning.
            waiting.HistoryEntries[0].Data.Status = Status.Waiting;
            waiting.Data.Status = Status.Waiting;
            Assert.IsFalse(Escalate(waiting));
            Assert.AreEqual(Priority.Planning, waiting.Data.Priority);
        }

        [Test]
        public void ForcedSchedulerRunEscalatesAndPolicyOffSkipsTheRun()
        {
            Incident incident = OpenIncident(60, new short[] { 40 });
            OptionsService options = Container.Resolve<OptionsService>();
            // With the scheduler option off, a run whose first argument is false leaves the
            // priority alone, while the same run with true escalates anyway.
            options.SchedulerEnabled = false;
            try
            {
                Container.Resolve<Scheduler>().ExecuteScheduledTasks(false, false, false, true, false);
                // Restarting the unit of work makes the reload read the stored priority, not the
                // in-memory incident.
                UnitOfWork.Restart();
                Assert.AreEqual(Priority.Planning, Container.Resolve<IncidentRepository>().GetByID(incident.ID).Data.Priority);

                Container.Resolve<Scheduler>().ExecuteScheduledTasks(true, false, false, true, false);
                UnitOfWork.Restart();
                Assert.AreEqual(Priority.Low, Container.Resolve<IncidentRepository>().GetByID(incident.ID).Data.Priority);
            }
            finally
            {
                // The option is turned back on even if an assertion fails, so later tests see the
                // scheduler enabled.
                options.SchedulerEnabled = true;
            }
        }
    }
}
