// Stand-in for the Jet OLE DB provider (System.Data.OleDb), which exists only on Windows. It reads
// the Access file named by the connection string's Data source by handing on to mdb-export from
// Debian's mdbtools package, and has only the members that the library calls.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
    public class OleDbConnection : IDisposable
    {
        private string _dataSource;

        public string ConnectionString { get; set; }

        internal string DataSource { get { return _dataSource; } }

        /// <summary>
        /// Takes \ as the path separator, as the library builds its paths.
        /// </summary>
        public void Open()
        {
            string dataSource = null;
            foreach (string part in ConnectionString.Split(';'))
            {
                int equals = part.IndexOf('=');
                if (equals > 0 && part.Substring(0, equals).Trim().Equals("Data source", StringComparison.OrdinalIgnoreCase))
                {
                    dataSource = part.Substring(equals + 1).Trim().Replace('\\', Path.DirectorySeparatorChar);
                }
            }
            // Only Data source is read. In this stub a Provider keyword is neither needed nor
            // checked, whereas the real OleDbConnection throws when the connection string names no
            // provider. A missing file also gives FileNotFoundException here, where the real
            // provider reports an OleDbException.
            if (dataSource == null || !File.Exists(dataSource))
            {
                throw new FileNotFoundException("Could not find the database file.", dataSource);
            }
            _dataSource = dataSource;
        }

        public void Close()
        {
            _dataSource = null;
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class OleDbCommand
    {
        private string _commandText;
        private OleDbConnection _connection;

        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            _commandText = commandText;
            _connection = connection;
        }

        /// <summary>
        /// Runs "select * from table" through mdb-export.
        /// </summary>
        public OleDbDataReader ExecuteReader()
        {
            Match select = Regex.Match(_commandText, @"^\s*select\s+\*\s+from\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!select.Success)
            {
                throw new NotSupportedException("Only \"select * from table\" is supported: " + _commandText);
            }
            ProcessStartInfo info = new ProcessStartInfo("mdb-export", "-H \"" + _connection.DataSource + "\" " + select.Groups[1].Value);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.StandardOutputEncoding = Encoding.UTF8;
            using (Process export = Process.Start(info))
            {
                string output = export.StandardOutput.ReadToEnd();
                string error = export.StandardError.ReadToEnd();
                export.WaitForExit();
                if (export.ExitCode != 0)
                {
                    throw new InvalidOperationException("mdb-export failed: " + error);
                }
                return new OleDbDataReader(ParseCsv(output));
            }
        }

        /// <summary>
        /// mdb-export's CSV: quoted cells with doubled quotes inside; an empty cell is DBNull.
        /// </summary>
        private static List<object[]> ParseCsv(string text)
        {
            List<object[]> rows = new List<object[]>();
            List<object> row = new List<object>();
            StringBuilder cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c != '"')
                    {
                        cell.Append(c);
                    }
                    else if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        cell.Append(c);
                        i++;
                    }
                    else
                    {
                        quoted = false;
                    }
                }
                else if (c == '"')
                {
                    quoted = true;
                }
                else if (c == ',' || c == '\n')
                {
                    // Every nonempty cell comes back as a string, whereas the real reader returns
                    // values of the column's own type, such as Int32 or DateTime.
                    row.Add(cell.Length == 0 ? (object)DBNull.Value : cell.ToString());
                    cell.Length = 0;
                    if (c == '\n')
                    {
                        rows.Add(row.ToArray());
                        row.Clear();
                    }
                }
                else if (c != '\r')
                {
                    cell.Append(c);
                }
            }
            return rows;
        }
    }

    public class OleDbDataReader
    {
        private List<object[]> _rows;
        private int _current = -1;

        internal OleDbDataReader(List<object[]> rows)
        {
            _rows = rows;
        }

        public bool Read()
        {
            _current++;
            return _current < _rows.Count;
        }

        /// <summary>
        /// A column past the end of the row throws IndexOutOfRangeException.
        /// </summary>
        public object GetValue(int ordinal)
        {
            // Called before the first Read, this throws ArgumentOutOfRangeException (the row index
            // is -1), where the real reader throws InvalidOperationException.
            return _rows[_current][ordinal];
        }
    }
}
