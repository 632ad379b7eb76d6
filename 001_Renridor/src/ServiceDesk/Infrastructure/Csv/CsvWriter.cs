using System.Data;
using System.IO;
using System;

namespace Renridor.ServiceDesk.Infrastructure.Csv
{
	/// <summary>
	/// Utility class for writing CSV files
	/// </summary>
	public class CsvWriter
	{
		#region Public Methods

		/// <summary>
		/// Writes the specified DataTable to a CSV string.
		/// </summary>
		/// <param name="table">The table to save</param>
		/// <param name="header">Do you want the first line to contain column names?</param>
		/// <param name="quoteall">Do you want quotes around all cells, even if they aren't necessary?</param>
		/// <returns>A CSV string containing the values of the table</returns>
		public static string WriteToString(DataTable table, bool header, bool quoteall)
		{
			// The whole table is built in memory before it is returned; WriteToStream does the
			// work.
			StringWriter stream = new StringWriter();
			WriteToStream(stream, table, header, quoteall);
			return stream.ToString();
		}

		/// <summary>
		/// Writes the specified DataTable as CSV to the given writer.
		/// </summary>
		/// <param name="stream">A writer to write to</param>
		/// <param name="table">The table to save</param>
		/// <param name="header">Do you want the first line to contain column names?</param>
		/// <param name="quoteall">Do you want quotes around all cells, even if they aren't necessary?</param>
		public static void WriteToStream(TextWriter stream, DataTable table, bool header, bool quoteall)
		{
			// if they have specified to output column Captions as the first
			// line of the CSV file, do that now.
			if (header)
			{
				// The header row uses column Captions, not ColumnNames.
				for (int c = 0; c < table.Columns.Count; c++)
				{
					WriteItem(stream, table.Columns[c].Caption, quoteall);
					// Cells are separated by a comma, and the last cell ends the line with a bare
					// '\n', never "\r\n".
					if (c < table.Columns.Count - 1)
					{
						stream.Write(',');
					}
					else
					{
						stream.Write('\n');
					}
				}
			}
			// loop through all Rows in the DataTable
			foreach (DataRow row in table.Rows)
			{
				// output each item in this Row
				for (int c = 0; c < table.Columns.Count; c++)
				{
					WriteItem(stream, row[c], quoteall);

					// if this is not the last Item in this Row, write out the
					// CSV delimiter.
					if (c < table.Columns.Count - 1)
					{
						stream.Write(',');
					}
					else
					{
						stream.Write('\n');
					}
				}
			}
		}

		#endregion

		#region Private Methods

		private static void WriteItem(TextWriter stream, object item, bool quoteall)
		{
			// A null item leaves an empty cell, but its comma is still written, so the columns
			// stay aligned.
			if (item == null) return;
			string s = item.ToString();
			// A cell is quoted when it holds a quote, comma, CR or LF, so none of these can split
			// the cell.
			if (quoteall || s.IndexOfAny("\",\n\r".ToCharArray()) > -1)
			{
				// Embedded quotes are doubled: a"b is written as "a""b".
				stream.Write("\"" + s.Replace("\"", "\"\"") + "\"");
			}
			else
			{
				stream.Write(s);
			}
		}

		#endregion
	}
}
