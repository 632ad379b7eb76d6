/*
 * Extends SimpleTimeZone with an integer index and a display name. It passes every offset, name,
 * abbreviation and daylight-change argument unchanged to the matching base constructor. Its own
 * code only stores those two values and exposes them through read-only properties and ToString.
 */
using System;

using JalnoFen.Globalization;

namespace JalnoFen.Win32
{
    [Serializable]
    public class Win32TimeZone : SimpleTimeZone
    {
        private string _displayName;
        private int _index;

        /// <summary>
        /// Builds a zone with no daylight rule, since no daylight arguments reach the base. Index
        /// and display name are stored exactly as given, null included.
        /// </summary>
        public Win32TimeZone(int index, string displayName, TimeSpan standardOffset, string standardName, string standardAbbreviation) : base(standardOffset, standardName, standardAbbreviation)
        {
            _index = index;
            _displayName = displayName;
        }

        public Win32TimeZone(int index, string displayName, TimeSpan standardOffset, string standardName, string standardAbbreviation,
            TimeSpan daylightDelta, string daylightName, string daylightAbbreviation, DaylightTimeChange daylightTimeChangeStart,
            DaylightTimeChange daylightTimeChangeEnd) 
            : base(standardOffset, standardName, standardAbbreviation, daylightDelta, daylightName, daylightAbbreviation, daylightTimeChangeStart, daylightTimeChangeEnd) 
        {
            _index = index;
            _displayName = displayName;
        }

        /// <summary>
        /// Returns the display name instead of any base text, so a zone built with a null display
        /// name gives null here.
        /// </summary>
        public override string ToString()
        {
            return _displayName;
        }

        public string DisplayName
        {
            get { return _displayName; }
        }

        public int Index
        {
            get { return _index; }
        }
    }
}
