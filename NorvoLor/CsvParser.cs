/*
 * Parses CSV text into a header and its data rows. ParseHeadAndTail collects records from
 * ReadRecord until it returns null, then splits off the first record as the header. ReadRecord
 * walks a line character by character, keeping a quoted flag and a count of pending spaces. When a
 * quoted field reaches the end of a line, it pulls in the next line joined by '\n'.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NorvoLor
{
    /// <summary>
    /// Reads CSV text: the first record is the header, the rest are the rows. A quoted field may
    /// hold the separator, line breaks and doubled quotes, and keeps its spaces.
    /// </summary>
    public static class CsvParser
    {
        public static Tuple<IList<string>, IEnumerable<IList<string>>> ParseHeadAndTail(TextReader reader, char separator, char quote)
        {
            var records = new List<IList<string>>();
            IList<string> record;
            // Blank lines are skipped inside ReadRecord, so they never become empty records.
            while ((record = ReadRecord(reader, separator, quote)) != null)
            {
                records.Add(record);
            }
            IList<string> header = records.Count > 0 ? records[0] : new List<string>();
            // With 3 records, GetRange(1, 2) gives the last two as rows; with none, GetRange(0, 0)
            // gives an empty tail instead of throwing.
            return Tuple.Create(header, (IEnumerable<IList<string>>)records.GetRange(Math.Min(1, records.Count), Math.Max(0, records.Count - 1)));
        }

        static IList<string> ReadRecord(TextReader reader, char separator, char quote)
        {
            string line = reader.ReadLine();
            // Only zero-length lines are skipped; a line of spaces reads as one record holding a
            // single empty field.
            while (line != null && line.Length == 0)
            {
                line = reader.ReadLine();
            }
            if (line == null)
            {
                return null;
            }

            var fields = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            int spaces = 0;
            int i = 0;
            while (true)
            {
                if (i == line.Length)
                {
                    // A line that ends inside quotes carries the field onto the next line; if the
                    // reader is at its end, the field closes as it stands.
                    if (quoted && (line = reader.ReadLine()) != null)
                    {
                        field.Append('\n');
                        i = 0;
                        continue;
                    }
                    fields.Add(field.ToString());
                    return fields;
                }
                char c = line[i++];
                if (quoted)
                {
                    if (c != quote)
                        field.Append(c);
                    else if (i < line.Length && line[i] == quote)
                    {
                        field.Append(quote);
                        i++;
                    }
                    else
                        quoted = false;
                }
                else if (c == separator)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                    spaces = 0;
                }
                else if (c == ' ')
                    spaces++;
                else
                {
                    // Spaces around an unquoted field (the app writes ", " between fields) are not
                    // part of it; spaces between its characters are.
                    field.Append(' ', field.Length > 0 ? spaces : 0);
                    spaces = 0;
                    // A quote can open in the middle of a field: x"y,z" reads as the one field
                    // xy,z.
                    if (c == quote)
                        quoted = true;
                    else
                        field.Append(c);
                }
            }
        }
    }
}
