/*
 * Sets up a per-test temporary folder, writes a settings file naming a stationary database inside
 * it, adds a signed-in user through the default context, and installs that user's environment for
 * rights checks. The settings path and rights environment are static, so test parallelization is
 * disabled for the assembly.
 */
using System;
using System.Data.SqlServerCe;
using System.IO;
using Gartetix.GartetixX.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Gartetix.GartetixX.DataIO.Tests
{
    /// <summary>
    /// A temporary folder with a settings file naming a stationary database in it, and the
    /// signed-in user, as the program sets them up at start.
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        public TestDatabase()
        {
            // The GUID in "N" format gives each instance its own folder, so tests do not share
            // files.
            Folder = Path.Combine(Path.GetTempPath(), "gartetix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            StationaryPath = Path.Combine(Folder, "HeimatDB_Server.sdf");
            SettingsManager.SettingsFilePath = Path.Combine(Folder, "GartetixX.settings.json");
            // Backslashes are doubled so Windows paths stay valid JSON string escapes.
            File.WriteAllText(SettingsManager.SettingsFilePath, "{ \"Database\": { \"Storing\": { \"StationaryDatabasePath\": \"" + StationaryPath.Replace("\\", "\\\\") + "\" } } }");
            using (Entities lContext = CurrentState.GetDefaultEntities(true))
            {
                User = new User { UserName = "tester" };
                lContext.Users.Add(User);
                lContext.SaveChanges();
            }
            Environment = new CurrentUserEnvironment(User);
            // This is a static assignment, so the most recently constructed instance's environment
            // applies.
            RightsManager.UserEnvironment = Environment;
        }

        public string Folder { get; }

        public string StationaryPath { get; }

        public User User { get; }

        public CurrentUserEnvironment Environment { get; }

        public Entities Stationary() => CurrentState.GetDefaultEntities(false);

        /// <summary>
        /// An empty database file with the program's schema.
        /// </summary>
        public string CreateDatabase(string aName, string aPassword)
        {
            string lPath = Path.Combine(Folder, aName);
            // The password goes into the connection string; Create writes the schema to a new file
            // at lPath.
            using (Entities lContext = new Entities(new SqlCeConnection(new SqlCeConnectionStringBuilder { DataSource = lPath, Password = aPassword }.ConnectionString), true))
                lContext.Database.Create();
            return lPath;
        }

        public void Dispose()
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(Folder, true);
        }
    }
}
