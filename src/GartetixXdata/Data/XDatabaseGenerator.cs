using System.Data.SqlServerCe;
using System.IO;

namespace Gartetix.GartetixX.Data
{
    public static class XDatabaseGenerator
    {
        /// <summary>
        /// Opens the database file at aPath with aPassword. The caller owns the returned context.
        /// Returns null when no database can be opened there.
        /// </summary>
        public static Entities Get_Entities(string aPath, string aPassword)
        {
            if (!File.Exists(aPath))
                return null;
            Entities lContext = new Entities(new SqlCeConnection(new SqlCeConnectionStringBuilder { DataSource = aPath, Password = aPassword }.ConnectionString), true);
            try
            {
                lContext.Database.Connection.Open();
                lContext.Database.Connection.Close();
                return lContext;
            }
            catch (System.Exception)
            {
                lContext.Dispose();
                return null;
            }
        }
    }

    public static class DataStore
    {
        /// <summary>
        /// Password of the program's own database files, the stationary and the laptop database.
        /// </summary>
        public static readonly string GartetixXDatabasePasswordForSdf = "GartetixX.sdf";
    }

    public static class SqlConstants
    {
        /// <summary>
        /// Password of export files.
        /// </summary>
        public static readonly string ExportPassword = "GartetixX.export";
    }

    public static class CurrentState
    {
        /// <summary>
        /// A new context on the stationary database named in the settings
        /// (Database/Storing/StationaryDatabasePath). The caller owns it. With aCreateIfMissing an
        /// empty database is created when the file does not exist yet.
        /// </summary>
        public static Entities GetDefaultEntities(bool aCreateIfMissing)
        {
            string lPath = SettingsManager.GetSettingsValueAsString("Database", "Storing", "StationaryDatabasePath", "");
            Entities lContext = new Entities(new SqlCeConnection(new SqlCeConnectionStringBuilder { DataSource = lPath, Password = DataStore.GartetixXDatabasePasswordForSdf }.ConnectionString), true);
            if (aCreateIfMissing && !File.Exists(lPath))
                lContext.Database.Create();
            return lContext;
        }
    }
}
