// Stand-in for SQL Server Compact 4.0's ADO.NET provider (System.Data.SqlServerCe): runs on SQLite
// through Microsoft.Data.Sqlite; keeps no encryption (the password is dropped) and returns Int32 for
// int columns as SQL Server Compact does.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.SqlServerCompact;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection : SqliteConnection
    {
        public SqlCeConnection()
        {
        }

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        // Takes a SQL Server Compact connection string (Data Source, Password, ...) and keeps only the
        // file: Pooling is off so that a deleted and re-created file is never served by an old handle.
        public override string ConnectionString
        {
            get => base.ConnectionString;
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    base.ConnectionString = value;
                    return;
                }
                var ce = new DbConnectionStringBuilder { ConnectionString = value };
                object dataSource;
                if (!ce.TryGetValue("Data Source", out dataSource))
                    ce.TryGetValue("DataSource", out dataSource);
                base.ConnectionString = new SqliteConnectionStringBuilder
                {
                    DataSource = Convert.ToString(dataSource, CultureInfo.InvariantCulture),
                    Pooling = false
                }.ConnectionString;
            }
        }

        protected override DbProviderFactory DbProviderFactory => SqlCeProviderFactory.Instance;

        // Functions that System.Data.SQLite's EF6 SQL uses and plain SQLite lacks: generated keys are read
        // back "WHERE last_rows_affected() > 0"; string Contains/StartsWith/IndexOf become CHARINDEX and
        // EndsWith REVERSE. CHARINDEX ignores case, as SQL Server Compact's default collation does.
        public override void Open()
        {
            base.Open();
            CreateFunction("last_rows_affected", () => (long)SQLitePCL.raw.sqlite3_changes(Handle));
            CreateFunction("charindex", (string find, string text) =>
                find == null || text == null ? (long?)null : text.IndexOf(find, StringComparison.OrdinalIgnoreCase) + 1);
            CreateFunction("reverse", (string text) => text == null ? null : new string(text.Reverse().ToArray()));
        }

        // Commands made by the connection (EF's ExecuteSqlCommand, SqlQuery) are SqlCeCommands too.
        public override SqliteCommand CreateCommand()
        {
            var plain = base.CreateCommand();
            return new SqlCeCommand
            {
                Connection = this,
                CommandTimeout = plain.CommandTimeout,
                Transaction = plain.Transaction
            };
        }
    }

    public class SqlCeCommand : SqliteCommand
    {
        internal string[] ResultStoreTypes; // store type of each result column, when EF knows them

        public SqlCeCommand()
        {
        }

        public SqlCeCommand(string commandText, SqlCeConnection connection) : base(commandText, connection)
        {
        }

        public new DbDataReader ExecuteReader() => ExecuteDbDataReader(CommandBehavior.Default);

        public new DbDataReader ExecuteReader(CommandBehavior behavior) => ExecuteDbDataReader(behavior);

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            BindGuidsAsBlobs();
            BitLiteralsAsNumbers();
            return new SqlCeDataReader(base.ExecuteReader(behavior), ResultStoreTypes);
        }

        public override int ExecuteNonQuery()
        {
            BindGuidsAsBlobs();
            BitLiteralsAsNumbers();
            return base.ExecuteNonQuery();
        }

        // Guid literals in the generated SQL are blobs (X'...'), so Guid parameters are bound as blobs too.
        void BindGuidsAsBlobs()
        {
            foreach (SqliteParameter p in Parameters)
                if (p.Value is Guid)
                    p.SqliteType = SqliteType.Blob;
        }

        // SQL Server Compact converts 'TRUE'/'FALSE' compared with a bit column to 1/0, SQLite compares
        // them as text and matches nothing: such comparisons with a bit column of a table the SQL names
        // become comparisons with 1/0.
        void BitLiteralsAsNumbers()
        {
            if (Connection == null || !Regex.IsMatch(CommandText ?? "", "'(TRUE|FALSE)'", RegexOptions.IgnoreCase))
                return;
            var bitColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var query = new SqliteCommand("SELECT m.name, p.name FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table' AND lower(p.type) = 'bit'", Connection, Transaction))
            using (var reader = query.ExecuteReader())
                while (reader.Read())
                    if (Regex.IsMatch(CommandText, @"\b" + Regex.Escape(reader.GetString(0)) + @"\b", RegexOptions.IgnoreCase))
                        bitColumns.Add(reader.GetString(1));
            CommandText = Regex.Replace(CommandText, @"([\w\[\]"".]+)(\s*(?:=|<>|!=)\s*)'(TRUE|FALSE)'", m =>
                bitColumns.Contains(m.Groups[1].Value.Split('.').Last().Trim('[', ']', '"'))
                    ? m.Groups[1].Value + m.Groups[2].Value + (m.Groups[3].Value.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ? "1" : "0")
                    : m.Value, RegexOptions.IgnoreCase);
        }
    }

    public class SqlCeConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string DataSource
        {
            get => TryGetValue("Data Source", out var v) ? (string)v : "";
            set => this["Data Source"] = value;
        }

        public string Password
        {
            get => TryGetValue("Password", out var v) ? (string)v : "";
            set => this["Password"] = value;
        }
    }

    public class SqlCeProviderFactory : DbProviderFactory, IServiceProvider
    {
        public static readonly SqlCeProviderFactory Instance = new SqlCeProviderFactory();

        public override DbConnection CreateConnection() => new SqlCeConnection();
        public override DbCommand CreateCommand() => new SqlCeCommand();
        public override DbParameter CreateParameter() => new SqliteParameter();
        public override DbConnectionStringBuilder CreateConnectionStringBuilder() => new SqlCeConnectionStringBuilder();

        public object GetService(Type serviceType) =>
            serviceType == typeof(DbProviderServices) ? SqlCeProviderServices.Instance : null;
    }

    // Wraps SQLite's reader so that values and field types follow the column's SQL Server Compact type
    // (int -> Int32, bit -> Boolean, real -> Single, datetime -> DateTime, uniqueidentifier -> Guid, ...)
    // instead of SQLite's storage classes. The type name is EF's store type for the column when known,
    // else the declared column type, else SQLite's name for the value ("INTEGER" for a computed integer,
    // which becomes Int32 like COUNT(*) in SQL Server Compact).
    sealed class SqlCeDataReader : DbDataReader
    {
        readonly SqliteDataReader inner;
        string[] storeTypes;

        public SqlCeDataReader(SqliteDataReader inner, string[] storeTypes)
        {
            this.inner = inner;
            this.storeTypes = storeTypes;
        }

        // "INTEGER" (upper case) is what the DDL writes for an int identity key and what SQLite reports
        // for a computed integer; Int64 columns are written as "bigint" (or "integer" for a long identity).
        internal static Type ClrTypeOf(string typeName)
        {
            if (typeName == "INTEGER") return typeof(int);
            switch ((typeName ?? "").ToLowerInvariant())
            {
                case "int": return typeof(int);
                case "integer":
                case "bigint": return typeof(long);
                case "smallint": return typeof(short);
                case "tinyint": return typeof(byte);
                case "bit": return typeof(bool);
                case "real": return typeof(float);
                case "float": return typeof(double);
                case "decimal":
                case "numeric": return typeof(decimal);
                case "datetime": return typeof(DateTime);
                case "uniqueidentifier": return typeof(Guid);
                default: return null;
            }
        }

        Type Target(int i)
        {
            var name = storeTypes != null && i < storeTypes.Length ? storeTypes[i] : inner.GetDataTypeName(i);
            return ClrTypeOf(name);
        }

        public override object GetValue(int i)
        {
            var v = inner.GetValue(i);
            var t = Target(i);
            if (v is DBNull || t == null || t == v.GetType()) return v;
            if (t == typeof(DateTime)) return inner.GetDateTime(i);
            if (t == typeof(Guid)) return inner.GetGuid(i);
            if (t == typeof(decimal)) return inner.GetDecimal(i);
            if (t == typeof(int) && v is long l && (l < int.MinValue || l > int.MaxValue)) return v;
            return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }

        public override int GetValues(object[] values)
        {
            var n = Math.Min(values.Length, FieldCount);
            for (var i = 0; i < n; i++) values[i] = GetValue(i);
            return n;
        }

        public override Type GetFieldType(int i) => Target(i) ?? inner.GetFieldType(i);

        public override DataTable GetSchemaTable()
        {
            var table = inner.GetSchemaTable();
            if (table != null && table.Columns.Contains("DataType"))
            {
                table.Columns["DataType"].ReadOnly = false;
                for (var i = 0; i < table.Rows.Count && i < FieldCount; i++)
                    table.Rows[i]["DataType"] = GetFieldType(i);
            }
            return table;
        }

        public override bool NextResult()
        {
            storeTypes = null;
            return inner.NextResult();
        }

        public override bool Read() => inner.Read();
        public override void Close() => inner.Close();
        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }

        public override int Depth => inner.Depth;
        public override int FieldCount => inner.FieldCount;
        public override bool HasRows => inner.HasRows;
        public override bool IsClosed => inner.IsClosed;
        public override int RecordsAffected => inner.RecordsAffected;
        public override object this[int i] => GetValue(i);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override string GetName(int i) => inner.GetName(i);
        public override int GetOrdinal(string name) => inner.GetOrdinal(name);
        public override string GetDataTypeName(int i) => inner.GetDataTypeName(i);
        public override bool IsDBNull(int i) => inner.IsDBNull(i);
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);

        public override bool GetBoolean(int i) => Convert.ToBoolean(GetValue(i));
        public override byte GetByte(int i) => Convert.ToByte(GetValue(i));
        public override char GetChar(int i) => inner.GetChar(i);
        public override short GetInt16(int i) => Convert.ToInt16(GetValue(i));
        public override int GetInt32(int i) => Convert.ToInt32(GetValue(i));
        public override long GetInt64(int i) => Convert.ToInt64(GetValue(i));
        public override float GetFloat(int i) => Convert.ToSingle(GetValue(i));
        public override double GetDouble(int i) => Convert.ToDouble(GetValue(i));
        public override decimal GetDecimal(int i) => inner.GetDecimal(i);
        public override DateTime GetDateTime(int i) => inner.GetDateTime(i);
        public override Guid GetGuid(int i) => inner.GetGuid(i);
        public override string GetString(int i) => inner.GetString(i);
        public override long GetBytes(int i, long offset, byte[] buffer, int bufferOffset, int length) =>
            inner.GetBytes(i, offset, buffer, bufferOffset, length);
        public override long GetChars(int i, long offset, char[] buffer, int bufferOffset, int length) =>
            inner.GetChars(i, offset, buffer, bufferOffset, length);
    }
}
