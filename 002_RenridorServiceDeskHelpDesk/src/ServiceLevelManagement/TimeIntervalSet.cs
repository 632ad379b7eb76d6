using System;
using System.Collections;
using System.Collections.Generic;

namespace Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement
{
    /// <summary>
    /// A span of time from Start to End.
    /// </summary>
    public class TimeInterval
    {
        public TimeInterval(DateTime start, DateTime end)
        {
            Start = start;
            End = end;
        }

        public DateTime Start { get; private set; }

        public DateTime End { get; private set; }
    }

    /// <summary>
    /// A set of time spans kept sorted and without overlaps, for counting working time.
    /// </summary>
    public class TimeIntervalSet
    {
        private List<TimeInterval> _intervals;

        /// <summary>
        /// The working time from start to end: on each day, from that weekday's start time to its
        /// end time (the time of day counts). The lists have one entry per weekday, Monday first
        /// (a working hour's DayOfTheWeek 1 to 7, less one); a null entry is a day off.
        /// </summary>
        public TimeIntervalSet(DateTime start, DateTime end, ArrayList startTimesPerWeekday, ArrayList endTimesPerWeekday)
        {
            ArrayList intervals = new ArrayList();
            for (DateTime day = start.Date; day <= end; day = day.AddDays(1))
            {
                int weekday = ((int) day.DayOfWeek + 6) % 7;
                object dayStart = startTimesPerWeekday[weekday];
                object dayEnd = endTimesPerWeekday[weekday];
                if (dayStart == null || dayEnd == null)
                    continue;

                DateTime from = Max(day + ((DateTime) dayStart).TimeOfDay, start);
                DateTime to = Min(day + ((DateTime) dayEnd).TimeOfDay, end);
                intervals.Add(new TimeInterval(from, to));
            }
            _intervals = Normalize(intervals);
        }

        public TimeIntervalSet(ArrayList intervals)
        {
            _intervals = Normalize(intervals);
        }

        public TimeSpan Duration
        {
            get
            {
                TimeSpan duration = TimeSpan.Zero;
                foreach (TimeInterval interval in _intervals)
                    duration += interval.End - interval.Start;
                return duration;
            }
        }

        /// <summary>
        /// Turns the set into all the time outside it.
        /// </summary>
        public void Invert()
        {
            ArrayList gaps = new ArrayList();
            DateTime from = DateTime.MinValue;
            foreach (TimeInterval interval in _intervals)
            {
                gaps.Add(new TimeInterval(from, interval.Start));
                from = interval.End;
            }
            gaps.Add(new TimeInterval(from, DateTime.MaxValue));
            _intervals = Normalize(gaps);
        }

        /// <summary>
        /// The time that lies in both sets.
        /// </summary>
        public static TimeIntervalSet Intersect(TimeIntervalSet first, TimeIntervalSet second)
        {
            ArrayList common = new ArrayList();
            foreach (TimeInterval a in first._intervals)
            {
                foreach (TimeInterval b in second._intervals)
                    common.Add(new TimeInterval(Max(a.Start, b.Start), Min(a.End, b.End)));
            }
            return new TimeIntervalSet(common);
        }

        /// <summary>
        /// Drops empty spans, sorts the rest and merges the ones that overlap or touch.
        /// </summary>
        private static List<TimeInterval> Normalize(IEnumerable intervals)
        {
            List<TimeInterval> sorted = new List<TimeInterval>();
            foreach (TimeInterval interval in intervals)
            {
                if (interval.End > interval.Start)
                    sorted.Add(interval);
            }
            sorted.Sort((a, b) => a.Start.CompareTo(b.Start));

            List<TimeInterval> merged = new List<TimeInterval>();
            foreach (TimeInterval interval in sorted)
            {
                TimeInterval last = merged.Count > 0 ? merged[merged.Count - 1] : null;
                if (last != null && interval.Start <= last.End)
                    merged[merged.Count - 1] = new TimeInterval(last.Start, Max(last.End, interval.End));
                else
                    merged.Add(interval);
            }
            return merged;
        }

        private static DateTime Max(DateTime a, DateTime b)
        {
            return a > b ? a : b;
        }

        private static DateTime Min(DateTime a, DateTime b)
        {
            return a < b ? a : b;
        }
    }
}
