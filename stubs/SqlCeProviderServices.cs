// Stand-in for SQL Server Compact 4.0's Entity Framework 6 provider (EntityFramework.SqlServerCompact):
// takes the provider manifest and the SQL text from System.Data.SQLite.EF6 (managed code only, no
// System.Data.SQLite connection is ever opened) and runs the SQL on SQLite through the SqlCe* stand-ins.
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace System.Data.Entity.SqlServerCompact
{
    public class SqlCeProviderServices : DbProviderServices
    {
        public static readonly SqlCeProviderServices Instance = new SqlCeProviderServices();

        // Dates as ISO 8601 text and Guids as 16-byte blobs: what Microsoft.Data.Sqlite writes for them.
        const string ManifestToken = "DateTimeFormat=ISO8601;BinaryGUID=True";

        static readonly DbProviderServices Sqlite = (DbProviderServices)((IServiceProvider)
            System.Data.SQLite.EF6.SQLiteProviderFactory.Instance).GetService(typeof(DbProviderServices));

        /// <summary>
        /// The manifest token is fixed here whatever the connection is; the real provider returns a
        /// SQL Server Compact version token instead.
        /// </summary>
        protected override string GetDbProviderManifestToken(DbConnection connection) => ManifestToken;

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken) =>
            Sqlite.GetProviderManifest(manifestToken);

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            var prototype = Sqlite.CreateCommandDefinition(providerManifest, commandTree).CreateCommand();
            return new SqlCeCommandDefinition(prototype, ResultStoreTypes(commandTree));
        }

        // Store type names of the result columns, in order, so the reader can return the CLR types EF expects.
        static string[] ResultStoreTypes(DbCommandTree tree)
        {
            TypeUsage type = null;
            if (tree is DbQueryCommandTree query)
                type = (query.Query.ResultType.EdmType as CollectionType)?.TypeUsage;
            else if (tree is DbInsertCommandTree insert && insert.Returning != null)
                type = insert.Returning.ResultType;
            else if (tree is DbUpdateCommandTree update && update.Returning != null)
                type = update.Returning.ResultType;
            return (type?.EdmType as RowType)?.Properties.Select(p => p.TypeUsage.EdmType.Name).ToArray();
        }

        protected override void SetDbParameterValue(DbParameter parameter, TypeUsage parameterType, object value)
        {
            parameter.Value = value ?? DBNull.Value;
        }

        /// <summary>
        /// This stub writes SQLite DDL (AUTOINCREMENT, COLLATE NOCASE, an integer rowid key),
        /// whereas the real provider's script is SQL Server Compact DDL with IDENTITY columns.
        /// </summary>
        protected override string DbCreateDatabaseScript(string providerManifestToken, StoreItemCollection storeItemCollection)
        {
            var script = new StringBuilder();
            foreach (var container in storeItemCollection.GetItems<EntityContainer>())
                foreach (var set in container.BaseEntitySets.OfType<EntitySet>())
                    script.Append(CreateTable(set)).Append(";\n");
            return script.ToString();
        }

        static string CreateTable(EntitySet set)
        {
            var keys = set.ElementType.KeyProperties;
            var identityKey = keys.Count == 1 && keys[0].StoreGeneratedPattern == StoreGeneratedPattern.Identity;
            var lines = new List<string>();
            foreach (var p in set.ElementType.Properties)
            {
                var type = p.TypeUsage.EdmType.Name;
                if (identityKey && p == keys[0])
                    // Only "INTEGER PRIMARY KEY" makes the rowid; upper case marks an int key to the reader.
                    lines.Add(Quote(p.Name) + (type == "int" ? " INTEGER" : " integer") + " PRIMARY KEY AUTOINCREMENT");
                else // text columns compare without case, like SQL Server Compact's default collation
                    lines.Add(Quote(p.Name) + " " + (type == "integer" ? "bigint" : type) + (p.Nullable ? " NULL" : " NOT NULL") +
                        (p.TypeUsage.EdmType is PrimitiveType t && t.PrimitiveTypeKind == PrimitiveTypeKind.String ? " COLLATE NOCASE" : ""));
            }
            if (!identityKey && keys.Count > 0)
                lines.Add("PRIMARY KEY (" + string.Join(", ", keys.Select(k => Quote(k.Name))) + ")");
            return "CREATE TABLE " + Quote(set.Table ?? set.Name) + " (\n  " + string.Join(",\n  ", lines) + "\n)";
        }

        static string Quote(string name) => "[" + name + "]";

        /// <summary>
        /// The real provider creates the database file through the SQL Server Compact engine before
        /// adding tables; this stub leaves the file to SQLite when the connection opens, and runs
        /// the whole script as one command.
        /// </summary>
        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            var script = DbCreateDatabaseScript(ManifestToken, storeItemCollection);
            var wasClosed = connection.State != ConnectionState.Open;
            if (wasClosed) connection.Open();
            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = script;
                    command.ExecuteNonQuery();
                }
            }
            finally
            {
                if (wasClosed) connection.Close();
            }
        }

        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection) =>
            File.Exists(FileOf(connection));

        // EF calls this one; the store model is not needed to look for the file.
        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, Lazy<StoreItemCollection> storeItemCollection) =>
            File.Exists(FileOf(connection));

        protected override void DbDeleteDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            if (connection.State != ConnectionState.Closed) connection.Close();
            SqliteConnection.ClearAllPools();
            File.Delete(FileOf(connection));
        }

        static string FileOf(DbConnection connection) =>
            new SqliteConnectionStringBuilder(connection.ConnectionString).DataSource;
    }

    // Holds the SQL and parameters that System.Data.SQLite.EF6 generated and builds SqlCeCommands from them.
    sealed class SqlCeCommandDefinition : DbCommandDefinition
    {
        readonly string commandText;
        readonly DbParameter[] parameters;
        readonly string[] resultStoreTypes;

        public SqlCeCommandDefinition(DbCommand prototype, string[] resultStoreTypes)
        {
            commandText = prototype.CommandText;
            parameters = prototype.Parameters.Cast<DbParameter>().ToArray();
            this.resultStoreTypes = resultStoreTypes;
        }

        public override DbCommand CreateCommand()
        {
            var command = new SqlCeCommand { CommandText = commandText, ResultStoreTypes = resultStoreTypes };
            foreach (var p in parameters)
            {
                var copy = new SqliteParameter
                {
                    ParameterName = p.ParameterName,
                    DbType = p.DbType,
                    Direction = p.Direction,
                    Value = p.Value ?? DBNull.Value
                };
                if (p.Size > 0) copy.Size = p.Size; // Microsoft.Data.Sqlite cuts values to Size, and 0 would empty them
                command.Parameters.Add(copy);
            }
            return command;
        }
    }
}
