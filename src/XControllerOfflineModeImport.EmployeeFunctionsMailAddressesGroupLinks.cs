/*
 * Copies records created or changed in laptop mode from the reading context, whose connection is
 * SQL Server CE, into the writing context: employee functions, employee mail addresses and the
 * links between employee project data and their groups. Each method reads the flagged rows without
 * tracking. It rewrites their foreign keys through shared static lookups that map reading-store
 * keys to writing-store keys, then queues inserts for created rows and updates for changed rows
 * before one SaveChanges call. Only keys present in the lookups are rewritten, so the lookups must
 * be filled before these methods run; any other key is written unchanged. The link table has no
 * entity type, so it is handled with raw SQL: server links touching changed records or groups are
 * deleted, then the matching laptop links are inserted again.
 */
using Gartetix.GartetixX.Data;
using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SqlServerCe;
using System.Linq;
using System.Transactions;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        /// <summary>
        /// Imports employee functions: created rows become inserts and changed rows become updates,
        /// with employee, project data, function and user keys remapped first.
        /// </summary>
        private static void Import_LaptopMode_EmployeeFunctions(
            CurrentUserEnvironment aEnvironment,
            Entities aReadingContext,
            Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(
                    Log.ErrorLogLevel.Trace,
                    "GartetixXExport.Import_LaptopMode_EmployeeFunctions",
                    "Started",
                    null
                );

                // AsNoTracking leaves these objects unowned by the reading context, so they can be
                // added to or attached to the writing context; Entity Framework refuses an entity
                // that another context still tracks.
                var createdEmployeeFunctions = aReadingContext.EmployeeFunctions
                        .AsNoTracking()
                        .Where(x => x.CreatedInLaptopMode)
                        .ToList();

                // The extra !CreatedInLaptopMode test keeps a row that was both created and
                // changed out of this list, so it gets one insert and no update.
                var changedEmployeeFunctions = aReadingContext.EmployeeFunctions
                        .AsNoTracking()
                        .Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode)
                        .ToList();

                foreach (EmployeeFunction item in createdEmployeeFunctions)
                {
                    // Remapping only replaces a key found in the lookup; for example EmployeeID 12
                    // with an entry 12→480 becomes 480, while 13 with no entry stays 13, and a
                    // null EmployeeID is left null.
                    if (item.EmployeeID.HasValue && EmployeeMapping.Any())
                    {
                        if (EmployeeMapping.ContainsKey(item.EmployeeID.Value))
                        {
                            item.EmployeeID = EmployeeMapping[item.EmployeeID.Value];
                        }
                    }

                    if (item.EmployeeProjectDataID.HasValue && EmployeeProjectDataMapping.Any())
                    {
                        if (EmployeeProjectDataMapping.ContainsKey(item.EmployeeProjectDataID.Value))
                        {
                            item.EmployeeProjectDataID = EmployeeProjectDataMapping[item.EmployeeProjectDataID.Value];
                        }
                    }

                    // FunctionID is not nullable, so it is looked up without a HasValue check.
                    if (FunctionMapping.Any() && FunctionMapping.ContainsKey(item.FunctionID))
                    {
                        item.FunctionID = FunctionMapping[item.FunctionID];
                    }

                    // All three user columns go through the same UserMapping lookup, each only
                    // when it holds a value.
                    if (item.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(item.CreatedByID.Value))
                        {
                            item.CreatedByID = UserMapping[item.CreatedByID.Value];
                        }
                    }

                    if (item.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(item.LastModifiedByID.Value))
                        {
                            item.LastModifiedByID = UserMapping[item.LastModifiedByID.Value];
                        }
                    }

                    if (item.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(item.DeletedByID.Value))
                        {
                            item.DeletedByID = UserMapping[item.DeletedByID.Value];
                        }
                    }

                    // Adding and setting Added only queues an INSERT; nothing reaches the writing
                    // store until SaveChanges below.
                    aWritingContext.EmployeeFunctions.Add(item);
                    aWritingContext.Entry(item).State = EntityState.Added;
                }

                // The remapping here must match the created loop, so that updated rows point at
                // the same writing-store keys as inserted ones.
                foreach (EmployeeFunction item in changedEmployeeFunctions)
                {
                    if (item.EmployeeID.HasValue && EmployeeMapping.Any())
                    {
                        if (EmployeeMapping.ContainsKey(item.EmployeeID.Value))
                        {
                            item.EmployeeID = EmployeeMapping[item.EmployeeID.Value];
                        }
                    }

                    if (item.EmployeeProjectDataID.HasValue && EmployeeProjectDataMapping.Any())
                    {
                        if (EmployeeProjectDataMapping.ContainsKey(item.EmployeeProjectDataID.Value))
                        {
                            item.EmployeeProjectDataID = EmployeeProjectDataMapping[item.EmployeeProjectDataID.Value];
                        }
                    }

                    if (FunctionMapping.Any() && FunctionMapping.ContainsKey(item.FunctionID))
                    {
                        item.FunctionID = FunctionMapping[item.FunctionID];
                    }

                    if (item.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(item.CreatedByID.Value))
                        {
                            item.CreatedByID = UserMapping[item.CreatedByID.Value];
                        }
                    }

                    if (item.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(item.LastModifiedByID.Value))
                        {
                            item.LastModifiedByID = UserMapping[item.LastModifiedByID.Value];
                        }
                    }

                    if (item.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(item.DeletedByID.Value))
                        {
                            item.DeletedByID = UserMapping[item.DeletedByID.Value];
                        }
                    }

                    // Attach plus Modified marks every property as changed, so SaveChanges issues
                    // an UPDATE of all columns for the row whose primary key equals the key read
                    // from the laptop; that primary key itself is never remapped.
                    aWritingContext.EmployeeFunctions.Attach(item);
                    aWritingContext.Entry(item).State = EntityState.Modified;
                }

                // Inserts and updates from both lists are sent in this single call, so if it
                // throws, neither list has been written by this method.
                aWritingContext.SaveChanges();
            }
            catch (Exception aException)
            {
                // Logs and rethrows with throw; so the caller receives the original exception and
                // stack trace.
                aEnvironment.Log(
                    Log.ErrorLogLevel.Error,
                    "XControllerLaptopImport.Import_LaptopMode_EmployeeFunctions",
                    "Error handling EmployeeFunctions.",
                    null);
                throw;
            }
        }

        /// <summary>
        /// Imports employee mail addresses with the same created/changed split and key remapping as
        /// the employee function import.
        /// </summary>
        private static void Import_LaptopMode_EmployeeMailAddresses(
            CurrentUserEnvironment aEnvironment,
            Entities aReadingContext,
            Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(
                    Log.ErrorLogLevel.Trace,
                    "GartetixXExport.Import_LaptopMode_EmployeeMailAddresses",
                    "Started",
                    null
                );

                var createdEmployeeMailAddresses = aReadingContext.EmployeeMailAddresses
                        .AsNoTracking()
                        .Where(x => x.CreatedInLaptopMode)
                        .ToList();

                var changedEmployeeMailAddresses = aReadingContext.EmployeeMailAddresses
                        .AsNoTracking()
                        .Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode)
                        .ToList();

                foreach (EmployeeMailAddress item in createdEmployeeMailAddresses)
                {
                    // EmployeeID is not nullable here, so it is remapped whenever the lookup
                    // contains it.
                    if (EmployeeMapping.Any() && EmployeeMapping.ContainsKey(item.EmployeeID))
                    {
                        item.EmployeeID = EmployeeMapping[item.EmployeeID];
                    }

                    if (item.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(item.CreatedByID.Value))
                        {
                            item.CreatedByID = UserMapping[item.CreatedByID.Value];
                        }
                    }

                    if (item.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(item.LastModifiedByID.Value))
                        {
                            item.LastModifiedByID = UserMapping[item.LastModifiedByID.Value];
                        }
                    }

                    if (item.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(item.DeletedByID.Value))
                        {
                            item.DeletedByID = UserMapping[item.DeletedByID.Value];
                        }
                    }

                    // Queued as an insert; written only by the SaveChanges call after both loops.
                    aWritingContext.EmployeeMailAddresses.Add(item);
                    aWritingContext.Entry(item).State = EntityState.Added;
                }

                foreach (EmployeeMailAddress item in changedEmployeeMailAddresses)
                {
                    if (EmployeeMapping.Any() && EmployeeMapping.ContainsKey(item.EmployeeID))
                    {
                        item.EmployeeID = EmployeeMapping[item.EmployeeID];
                    }

                    if (item.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(item.CreatedByID.Value))
                        {
                            item.CreatedByID = UserMapping[item.CreatedByID.Value];
                        }
                    }

                    if (item.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(item.LastModifiedByID.Value))
                        {
                            item.LastModifiedByID = UserMapping[item.LastModifiedByID.Value];
                        }
                    }

                    if (item.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(item.DeletedByID.Value))
                        {
                            item.DeletedByID = UserMapping[item.DeletedByID.Value];
                        }
                    }

                    // Updated by primary key as read from the laptop, with all columns
                    // overwritten.
                    aWritingContext.EmployeeMailAddresses.Attach(item);
                    aWritingContext.Entry(item).State = EntityState.Modified;
                }

                // Saves inserts and updates together.
                aWritingContext.SaveChanges();
            }
            catch (Exception aException)
            {
                // Logs and rethrows unchanged.
                aEnvironment.Log(
                    Log.ErrorLogLevel.Error,
                    "XControllerLaptopImport.Import_LaptopMode_EmployeeMailAddresses",
                    "Error handling EmployeeMailAddresses.",
                    null);
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the many-to-many links between employee project data and their groups. It reads
        /// every laptop link and deletes the writing store's links for each changed record and
        /// group. Then it inserts again only the laptop links that touch one of them, with both
        /// keys remapped.
        /// </summary>
        private static void Import_LaptopMode_EmployeeProjectDataEmployeeProjectDataGroups(
            CurrentUserEnvironment aEnvironment,
            Entities aReadingContext,
            Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(
                    Log.ErrorLogLevel.Trace,
                    "GartetixXExport.Import_LaptopMode_EmployeeProjectDataEmployeeProjectDataGroups",
                    "Started",
                    null
                );

                // Declared outside the inner try so that its catch can log CommandText and dispose
                // the command.
                SqlCeCommand command = null;
                try
                {
                    // Holds laptop IDs, not mapped server IDs; the delete below maps those of
                    // records created offline to their server IDs.
                    int[] createdOrChangedEmployeeProjectDatas = aReadingContext.EmployeeProjectData
                            .AsNoTracking()
                            .Where(x => x.CreatedInLaptopMode || x.ChangedInLaptopMode)
                            .Select(x => x.EmployeeProjectDataID)
                            .ToArray();

                    // The group IDs are the laptop keys of groups created or changed offline; they
                    // feed the delete loop and pick the links to re-insert.
                    int[] createdOrChangedEmployeeProjectDataGroups = aReadingContext.EmployeeProjectDataGroups
                            .AsNoTracking()
                            .Where(x => x.CreatedInLaptopMode || x.ChangedInLaptopMode)
                            .Select(x => x.EmployeeProjectDataGroupID)
                            .ToArray();

                    // Reads use the reading context's own connection, opened here if needed; the
                    // cast below requires it to be a SqlCeConnection.
                    var connection = aReadingContext.Database.Connection;
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }

                    var dataTable = new DataTable();

                    command = new SqlCeCommand("", (SqlCeConnection)connection);
                    command.CommandText = "SELECT EmployeeProjectData_EmployeeProjectDataID," +
                                         " EmployeeProjectDataGroup_EmployeeProjectDataGroupID" +
                                         " FROM EmployeeProjectDataEmployeeProjectDataGroups";
                    // The whole link table is read into memory before any delete runs; only the
                    // links of records or groups created or changed offline are re-inserted below.
                    dataTable.Load(command.ExecuteReader());
                    // Closed right after the read, even if it was already open on entry; all later
                    // statements go through the writing context.
                    connection.Close();

                    // With no link rows on the laptop the server links of the changed records and
                    // groups are still deleted, as the laptop holds none of them.
                    if (dataTable.Rows.Count > 0 || createdOrChangedEmployeeProjectDatas.Length > 0 || createdOrChangedEmployeeProjectDataGroups.Length > 0)
                    {
                        // Walks both ID arrays in step up to the longer length; for example with
                        // data IDs [5, 7] and group IDs [2], step 0 deletes links with data map(5)
                        // or group map(2), and step 1 deletes links with data map(7) or group 0.
                        for (int i = 0; i < Math.Max(createdOrChangedEmployeeProjectDatas.Length, createdOrChangedEmployeeProjectDataGroups.Length); i++)
                        {
                            string deleteSql =
                                "DELETE FROM EmployeeProjectDataEmployeeProjectDataGroups WHERE EmployeeProjectData_EmployeeProjectDataID={0} OR EmployeeProjectDataGroup_EmployeeProjectDataGroupID={1}";
                            // Each ID is replaced by its lookup value when present, otherwise sent
                            // as read; ExecuteSqlCommand turns the {0} and {1} values into
                            // parameters and runs the DELETE immediately.
                            aWritingContext.Database.ExecuteSqlCommand(
                                deleteSql,
                                i < createdOrChangedEmployeeProjectDatas.Length ? (EmployeeProjectDataMapping.ContainsKey(createdOrChangedEmployeeProjectDatas[i]) ? EmployeeProjectDataMapping[createdOrChangedEmployeeProjectDatas[i]] : createdOrChangedEmployeeProjectDatas[i]) : 0,
                                i < createdOrChangedEmployeeProjectDataGroups.Length ? (EmployeeProjectDataGroupMapping.ContainsKey(createdOrChangedEmployeeProjectDataGroups[i]) ? EmployeeProjectDataGroupMapping[createdOrChangedEmployeeProjectDataGroups[i]] : createdOrChangedEmployeeProjectDataGroups[i]) : 0
                            );
                        }

                        // The membership test compares the row's raw laptop keys with the laptop
                        // ID arrays, so it must run before the row is remapped; a link touching
                        // both a changed record and a changed group is still inserted only once.
                        foreach (var row in dataTable.AsEnumerable())
                        {
                            // Rows from DataTable.AsEnumerable are not null in practice; the check
                            // guards the indexing that follows. Links of untouched rows stay as they are.
                            if (row != null && (createdOrChangedEmployeeProjectDatas.Contains((int)row[0]) || createdOrChangedEmployeeProjectDataGroups.Contains((int)row[1])))
                            {
                                // Writing the server key back into the DataRow changes only the
                                // in-memory table, not the laptop database.
                                if (EmployeeProjectDataMapping.Any() && EmployeeProjectDataMapping.ContainsKey((int)row[0]))
                                {
                                    row[0] = EmployeeProjectDataMapping[(int)row[0]];
                                }
                                if (EmployeeProjectDataGroupMapping.Any() && EmployeeProjectDataGroupMapping.ContainsKey((int)row[1]))
                                {
                                    row[1] = EmployeeProjectDataGroupMapping[(int)row[1]];
                                }

                                string sql =
                                    "INSERT INTO EmployeeProjectDataEmployeeProjectDataGroups" +
                                    " (EmployeeProjectData_EmployeeProjectDataID, EmployeeProjectDataGroup_EmployeeProjectDataGroupID)" +
                                    " VALUES ({0}, {1})";
                                // Runs after all deletes, so a link that still exists on the
                                // laptop ends up once on the server instead of being inserted next
                                // to its old copy.
                                aWritingContext.Database.ExecuteSqlCommand(sql, row[0], row[1]);
                            }
                        }

                        // The raw DELETE and INSERT statements have already run; this call flushes
                        // only changes the writing context is tracking.
                        aWritingContext.SaveChanges();
                    }
                    else
                    {
                        // Logs an empty trace entry when the laptop has no link rows and nothing
                        // was changed offline.
                        aEnvironment.Log(Log.ErrorLogLevel.Trace,
                            "GartetixXExport.Import_LaptopMode_EmployeeProjectDataEmployeeProjectDataGroups",
                            "", null);
                    }

                    // Only reached on success; on an exception the catch below disposes the command.
                    command.Dispose();
                }
                catch (Exception aException)
                {
                    // The command only ever holds the SELECT, so that is the SQL logged even when
                    // a DELETE or INSERT failed.
                    aEnvironment.Log(
                        Log.ErrorLogLevel.Error,
                        "GartetixXExport.Import_LaptopMode_EmployeeProjectDataEmployeeProjectDataGroups",
                        "Error while inserting EmployeeProjectDataEmployeeProjectDataGroup into Database."
                        + " SQL: " + (command != null ? command.CommandText : "Could not create command"),
                        null);
                    // Disposes the command here because the success-path Dispose is skipped, then
                    // rethrows to the outer handler.
                    if (command != null) command.Dispose();
                    throw;
                }
            }
            catch (Exception aException)
            {
                // A failure inside the inner try reaches here too, so it produces two error log
                // entries before it propagates to the caller.
                aEnvironment.Log(
                    Log.ErrorLogLevel.Error,
                    "XControllerLaptopImport.Import_LaptopMode_EmployeeProjectDataEmployeeProjectDataGroups",
                    "Error handling EmployeeProjectDataGroups_1.",
                    null);
                throw;
            }
        }

    }
}
