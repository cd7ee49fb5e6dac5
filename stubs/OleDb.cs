// Stand-in for OLE DB with the Jet (.xls) and ACE (.xlsx) Excel providers (System.Data.OleDb), which Mono
// does not implement: only the members the library calls. "SELECT * FROM [Sheet$]" reads that sheet with
// ExcelDataReader. Compiled into the library itself, so it wins over Mono's System.Data types (CS0436).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using ExcelDataReader;

namespace System.Data.OleDb
{
    /// <summary>A connection to an Excel file, named by "Data Source" in the connection string.</summary>
    public class OleDbConnection : IDisposable
    {
        /// <summary>
        /// Nothing here validates the connection string. The Provider key and any Extended
        /// Properties are ignored, whereas System.Data.OleDb rejects a connection string that names
        /// no Provider with an ArgumentException.
        /// </summary>
        public OleDbConnection(string connectionString)
        {
            ConnectionString = connectionString ?? "";
            DataSource = ReadDataSource(ConnectionString);
        }

        public string ConnectionString { get; private set; }

        internal string DataSource { get; private set; }

        /// <summary>Checks that the file exists; a missing file throws like the providers do.</summary>
        public void Open()
        {
            // No connection is opened and no state changes, so Open may be called twice. The real
            // OleDbConnection.Open throws InvalidOperationException when the connection is already
            // open.
            CheckFile();
        }

        /// <summary>
        /// Close does nothing in this stub, while the real Close releases the provider's
        /// connection.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose()
        {
            Close();
        }

        internal void CheckFile()
        {
            if (string.IsNullOrEmpty(DataSource))
            {
                throw new InvalidOperationException("The connection string names no Data Source.");
            }
            if (!File.Exists(DataSource))
            {
                throw new FileNotFoundException("Could not find file '" + DataSource + "'.", DataSource);
            }
        }

        // Reads the value of "Data Source" from "key=value;" pairs; a value may be quoted with ' or ".
        private static string ReadDataSource(string connectionString)
        {
            int i = 0;
            while (i < connectionString.Length)
            {
                int equals = connectionString.IndexOf('=', i);
                if (equals < 0)
                {
                    break;
                }
                string key = connectionString.Substring(i, equals - i).Trim().TrimStart(';').Trim();
                int j = equals + 1;
                while (j < connectionString.Length && char.IsWhiteSpace(connectionString[j]))
                {
                    j++;
                }
                string value;
                if (j < connectionString.Length && (connectionString[j] == '\'' || connectionString[j] == '"'))
                {
                    char quote = connectionString[j];
                    int close = connectionString.IndexOf(quote, j + 1);
                    if (close < 0)
                    {
                        close = connectionString.Length;
                    }
                    value = connectionString.Substring(j + 1, close - j - 1);
                    int semicolon = close < connectionString.Length ? connectionString.IndexOf(';', close) : -1;
                    i = semicolon < 0 ? connectionString.Length : semicolon + 1;
                }
                else
                {
                    int semicolon = connectionString.IndexOf(';', j);
                    value = (semicolon < 0 ? connectionString.Substring(j) : connectionString.Substring(j, semicolon - j)).Trim();
                    i = semicolon < 0 ? connectionString.Length : semicolon + 1;
                }
                if (string.Equals(key, "Data Source", StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }
            }
            return null;
        }
    }

    /// <summary>Runs "SELECT * FROM [Sheet$]" on an Excel connection and fills a DataTable.</summary>
    public class OleDbDataAdapter : IDisposable
    {
        // The providers guess a column's type from its first rows (TypeGuessRows, 8 by default).
        private const int TypeGuessRows = 8;

        private readonly string _selectCommandText;
        private readonly OleDbConnection _connection;

        public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
        {
            _selectCommandText = selectCommandText;
            _connection = selectConnection;
        }

        /// <summary>
        /// Reads the named sheet: the first row gives the column names ("." becomes "#", an empty name Fn),
        /// the other rows the data. A column's type is the most common type among its first 8 values
        /// (text when none); values of another type read as DBNull. Returns the number of rows added.
        /// </summary>
        public int Fill(DataTable dataTable)
        {
            if (dataTable == null)
            {
                throw new ArgumentNullException(nameof(dataTable));
            }
            if (_connection == null)
            {
                throw new InvalidOperationException("The adapter has no connection.");
            }
            // Only this one query form is understood here, while the real adapter hands any SQL
            // text to the provider.
            string sheetName = ReadSheetName(_selectCommandText);
            // The real Fill opens a closed connection itself and closes it again afterwards. This
            // stub only checks the file, so Open need not be called before Fill.
            _connection.CheckFile();

            List<object[]> rows = new List<object[]>();
            bool found = false;
            int fieldCount = 0;
            using (FileStream stream = new FileStream(_connection.DataSource, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
            {
                do
                {
                    if (!string.Equals(reader.Name, sheetName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    found = true;
                    while (reader.Read())
                    {
                        fieldCount = Math.Max(fieldCount, reader.FieldCount);
                        object[] values = new object[reader.FieldCount];
                        for (int c = 0; c < values.Length; c++)
                        {
                            values[c] = reader.GetValue(c);
                        }
                        rows.Add(values);
                    }
                    break;
                } while (reader.NextResult());
            }
            if (!found)
            {
                throw new InvalidOperationException("The sheet '" + sheetName + "' was not found in '" + _connection.DataSource + "'.");
            }

            // The first row is always taken as the header, because HDR=No in Extended Properties
            // is ignored here. The real providers would then read that row as data and name the
            // columns F1, F2 and so on.
            object[] header = rows.Count > 0 ? rows[0] : new object[0];
            List<object[]> data = rows.Skip(1).ToList();

            DataColumn[] columns = new DataColumn[fieldCount];
            List<string> names = new List<string>();
            for (int c = 0; c < fieldCount; c++)
            {
                object headerValue = c < header.Length ? header[c] : null;
                string name = IsEmpty(headerValue) ? "F" + (c + 1).ToString(CultureInfo.InvariantCulture) : Convert.ToString(headerValue, CultureInfo.CurrentCulture).Replace('.', '#');
                string unique = name;
                for (int n = 1; names.Contains(unique, StringComparer.OrdinalIgnoreCase); n++)
                {
                    unique = name + n.ToString(CultureInfo.InvariantCulture);
                }
                names.Add(unique);

                DataColumn column = dataTable.Columns.Contains(unique) ? dataTable.Columns[unique] : dataTable.Columns.Add(unique, GuessType(data, c));
                columns[c] = column;
            }

            int added = 0;
            dataTable.BeginLoadData();
            try
            {
                foreach (object[] values in data)
                {
                    DataRow row = dataTable.NewRow();
                    for (int c = 0; c < fieldCount; c++)
                    {
                        object value = c < values.Length ? values[c] : null;
                        row[columns[c]] = ToColumnType(value, columns[c].DataType);
                    }
                    dataTable.Rows.Add(row);
                    added++;
                }
            }
            finally
            {
                dataTable.EndLoadData();
            }
            return added;
        }

        /// <summary>
        /// Dispose does nothing in this stub.
        /// </summary>
        public void Dispose()
        {
        }

        // Reads the sheet from "SELECT * FROM [name$]", where a "]" in the name is written "]]".
        private static string ReadSheetName(string commandText)
        {
            string text = (commandText ?? "").Trim();
            const string prefix = "FROM";
            int select = text.IndexOf("SELECT", StringComparison.OrdinalIgnoreCase);
            int from = text.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            if (select != 0 || from < 0 || text.Substring(6, from - 6).Trim() != "*")
            {
                throw new NotSupportedException("Only \"SELECT * FROM [Sheet$]\" is handled by this stand-in: " + commandText);
            }
            string rest = text.Substring(from + prefix.Length).Trim();
            if (!rest.StartsWith("[", StringComparison.Ordinal))
            {
                throw new NotSupportedException("The sheet must be given in brackets: " + commandText);
            }
            System.Text.StringBuilder name = new System.Text.StringBuilder();
            int i = 1;
            bool closed = false;
            while (i < rest.Length)
            {
                if (rest[i] == ']')
                {
                    if (i + 1 < rest.Length && rest[i + 1] == ']')
                    {
                        name.Append(']');
                        i += 2;
                        continue;
                    }
                    closed = true;
                    i++;
                    break;
                }
                name.Append(rest[i]);
                i++;
            }
            if (!closed || rest.Substring(i).Trim().Length > 0)
            {
                throw new NotSupportedException("Only \"SELECT * FROM [Sheet$]\" is handled by this stand-in: " + commandText);
            }
            string table = name.ToString();
            if (!table.EndsWith("$", StringComparison.Ordinal))
            {
                throw new NotSupportedException("Only whole sheets (\"Sheet$\") are handled by this stand-in: " + commandText);
            }
            return table.Substring(0, table.Length - 1);
        }

        private static Type GuessType(List<object[]> data, int column)
        {
            Dictionary<Type, int> counts = new Dictionary<Type, int>();
            foreach (object[] values in data.Take(TypeGuessRows))
            {
                object value = column < values.Length ? values[column] : null;
                if (IsEmpty(value))
                {
                    continue;
                }
                Type type = ValueType(value);
                int count;
                counts.TryGetValue(type, out count);
                counts[type] = count + 1;
            }
            if (counts.Count == 0)
            {
                return typeof(string);
            }
            int most = counts.Values.Max();
            List<Type> best = counts.Where(p => p.Value == most).Select(p => p.Key).ToList();
            return best.Count == 1 ? best[0] : typeof(string);
        }

        private static Type ValueType(object value)
        {
            if (value is bool)
            {
                return typeof(bool);
            }
            if (value is DateTime)
            {
                return typeof(DateTime);
            }
            if (value is double || value is float || value is int || value is long || value is decimal || value is short)
            {
                return typeof(double);
            }
            return typeof(string);
        }

        private static object ToColumnType(object value, Type columnType)
        {
            if (IsEmpty(value))
            {
                return DBNull.Value;
            }
            Type type = ValueType(value);
            if (type != columnType && columnType != typeof(object))
            {
                return DBNull.Value;
            }
            if (type == typeof(double))
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            if (type == typeof(string))
            {
                return Convert.ToString(value, CultureInfo.CurrentCulture);
            }
            return value;
        }

        private static bool IsEmpty(object value)
        {
            return value == null || value is DBNull || (value is string s && s.Length == 0);
        }
    }
}
