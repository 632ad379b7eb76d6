// Stand-in for the IMAP sequence-set and fetch-item types of the LumiSoft.Net mail library (not
// served by any registry), written from its callers. IMAP_Client hands the fetches on to MailKit.
using System;
using System.Collections.Generic;

namespace LumiSoft.Net.IMAP
{
    /// <summary>What to fetch for each message.</summary>
    [Flags]
    public enum IMAP_FetchItem_Flags
    {
        /// <summary>The message's unique id.</summary>
        UID = 1,

        /// <summary>The whole raw message.</summary>
        Message = 2,

        /// <summary>The date the server received the message (INTERNALDATE).</summary>
        InternalDate = 4
    }

    /// <summary>
    /// An IMAP sequence set such as "1:*", "5" or "1,3:7": message numbers or UIDs, where "*"
    /// stands for the highest one in the folder.
    /// </summary>
    public class IMAP_SequenceSet
    {
        // The value "*" stands for in the ranges.
        private const long Last = long.MaxValue;

        private readonly List<long[]> _ranges = new List<long[]>();

        /// <summary>Reads a set; throws FormatException on anything else.</summary>
        public void Parse(string sequenceSet)
        {
            if (sequenceSet == null)
            {
                throw new ArgumentNullException("sequenceSet");
            }
            List<long[]> ranges = new List<long[]>();
            foreach (string item in sequenceSet.Split(','))
            {
                string[] ends = item.Trim().Split(':');
                if (ends.Length > 2)
                {
                    throw new FormatException("Invalid IMAP sequence set: " + sequenceSet);
                }
                long start = ParseNumber(ends[0], sequenceSet);
                long end = ends.Length == 2 ? ParseNumber(ends[1], sequenceSet) : start;
                ranges.Add(start <= end ? new long[] { start, end } : new long[] { end, start });
            }
            _ranges.Clear();
            _ranges.AddRange(ranges);
        }

        // The ranges read, each as { first, last } with first <= last, long.MaxValue standing for "*".
        internal IList<long[]> Ranges
        {
            get { return _ranges.AsReadOnly(); }
        }

        private static long ParseNumber(string value, string sequenceSet)
        {
            if (value.Trim() == "*")
            {
                return Last;
            }
            long number;
            if (!long.TryParse(value.Trim(), out number) || number < 1)
            {
                throw new FormatException("Invalid IMAP sequence set: " + sequenceSet);
            }
            return number;
        }
    }
}
