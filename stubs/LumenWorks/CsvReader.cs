// Stand-in for the unserved library LumenWorks.Framework.IO.Csv (a CSV reader).
// It hands the parsing on to the NuGet package CsvHelper (CsvHelper.CsvParser) and keeps only
// the small record-by-record surface that the help desk's callers use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;

namespace LumenWorks.Framework.IO.Csv
{
    /// <summary>
    /// Reads comma-separated records one at a time from a <see cref="TextReader"/>.
    /// With headers, the first non-skipped record names the columns and fields are looked up by
    /// exact, case-sensitive header name. Disposing the reader disposes the wrapped TextReader.
    /// </summary>
    public class CsvReader : IDisposable
    {
        private readonly TextReader _textReader;
        private readonly bool _hasHeaders;

        private CsvParser _parser;
        private string[] _headers;
        private Dictionary<string, int> _headerIndex;
        private Exception _headerError;
        private string[] _record;
        private int _recordRow;
        private bool _endOfData;
        private bool _disposed;

        private bool _supportsMultiline = true;
        private bool _skipEmptyLines = true;

        public CsvReader(TextReader reader, bool hasHeaders)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");
            _textReader = reader;
            _hasHeaders = hasHeaders;
        }

        /// <summary>
        /// Whether a quoted field may hold line breaks (default true). When false, a record with
        /// a line break inside a quoted field makes the read throw a <see cref="FormatException"/>.
        /// Can only be set before the first read.
        /// </summary>
        public bool SupportsMultiline
        {
            get { return _supportsMultiline; }
            set
            {
                EnsureNotStarted("SupportsMultiline");
                _supportsMultiline = value;
            }
        }

        /// <summary>
        /// Whether empty lines are skipped (default true). When false, an empty line is read as a
        /// record with a single empty field. Can only be set before the first read.
        /// </summary>
        public bool SkipEmptyLines
        {
            get { return _skipEmptyLines; }
            set
            {
                EnsureNotStarted("SkipEmptyLines");
                _skipEmptyLines = value;
            }
        }

        /// <summary>
        /// Returns a copy of the header names, reading the header record first if needed.
        /// Returns an empty array when the reader has no headers or the input is empty.
        /// Throws a <see cref="FormatException"/> when a header name is empty or repeated.
        /// </summary>
        public string[] GetFieldHeaders()
        {
            EnsureHeaders();
            return (string[])_headers.Clone();
        }

        /// <summary>
        /// Advances to the next record. Returns false, and keeps returning false, at the end of
        /// the data.
        /// </summary>
        public bool ReadNextRecord()
        {
            EnsureHeaders();
            _record = null;
            if (_endOfData)
                return false;

            string[] record = ReadRawRecord();
            if (record == null)
                return false;

            _record = record;
            _recordRow = _parser.Row;
            return true;
        }

        /// <summary>
        /// The current record's field under the given header (exact, case-sensitive name).
        /// Throws an <see cref="ArgumentException"/> for a column the header does not name, an
        /// <see cref="InvalidOperationException"/> when there is no current record, and a
        /// <see cref="FormatException"/> when the current record is too short to hold the column.
        /// </summary>
        public string this[string field]
        {
            get
            {
                if (field == null)
                    throw new ArgumentNullException("field");
                EnsureHeaders();

                int index;
                if (!_headerIndex.TryGetValue(field, out index))
                    throw new ArgumentException(
                        string.Format(CultureInfo.InvariantCulture, "'{0}' is not a column of the CSV header.", field),
                        "field");
                if (_record == null)
                    throw new InvalidOperationException("There is no current CSV record; call ReadNextRecord first.");
                if (index >= _record.Length)
                    throw new FormatException(string.Format(CultureInfo.InvariantCulture,
                        "CSV record {0} of the file has {1} field(s); column '{2}' is field {3}.",
                        _recordRow, _record.Length, field, index + 1));
                return _record[index];
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _record = null;
            if (_parser != null)
                _parser.Dispose(); // also disposes the wrapped TextReader
            else
                _textReader.Dispose();
        }

        private void EnsureNotStarted(string property)
        {
            if (_parser != null)
                throw new InvalidOperationException(property + " cannot be changed once reading has started.");
        }

        private void EnsureParser()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().FullName);
            if (_parser != null)
                return;

            var configuration = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Delimiter = ",",
                Quote = '"',
                IgnoreBlankLines = _skipEmptyLines,
                TrimOptions = TrimOptions.None,
                // A stray quote inside an unquoted field is kept as text rather than failing the file.
                BadDataFound = null,
            };
            _parser = new CsvParser(_textReader, configuration, false);
        }

        private void EnsureHeaders()
        {
            EnsureParser();
            if (_headerError != null)
                throw new FormatException(_headerError.Message, _headerError);
            if (_headers != null)
                return;

            string[] headers = _hasHeaders ? ReadRawRecord() : null;
            if (headers == null)
                headers = new string[0];

            var index = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < headers.Length; i++)
            {
                string name = headers[i];
                if (string.IsNullOrWhiteSpace(name))
                {
                    _headerError = new FormatException(string.Format(CultureInfo.InvariantCulture,
                        "CSV header field {0} has an empty name; every header name must be non-empty.", i + 1));
                    throw _headerError;
                }
                if (index.ContainsKey(name))
                {
                    _headerError = new FormatException(string.Format(CultureInfo.InvariantCulture,
                        "CSV header name '{0}' appears more than once (fields {1} and {2}).", name, index[name] + 1, i + 1));
                    throw _headerError;
                }
                index.Add(name, i);
            }

            _headers = headers;
            _headerIndex = index;
        }

        private string[] ReadRawRecord()
        {
            if (_endOfData)
                return null;
            if (!_parser.Read())
            {
                _endOfData = true;
                return null;
            }

            string[] record = _parser.Record ?? new string[0];
            if (!_supportsMultiline)
            {
                for (int i = 0; i < record.Length; i++)
                {
                    string value = record[i];
                    if (value != null && value.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                        throw new FormatException(string.Format(CultureInfo.InvariantCulture,
                            "CSV field {0} of record {1} of the file spans several lines, but multi-line fields are not enabled.",
                            i + 1, _parser.Row));
                }
            }
            return record;
        }
    }
}
