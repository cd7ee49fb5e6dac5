/*
 * Copies task-item priorities, statuses and types that were created or changed in laptop mode from
 * a reading context into a writing context. Each table has its own method, and all three follow
 * the same steps. Each method loads the flagged rows untracked and rewrites their creator,
 * modifier and deleter user IDs through the shared UserMapping. It then queues new rows as inserts
 * and the rest as full-row updates, and saves once. After the save, it pairs the IDs the new rows
 * had before saving with the IDs they carry afterwards and adds those pairs to its own mapping.
 * UserMapping is only read here, so it has to be filled before these methods run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using System.Data.Entity;

using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        #region Import priorities

        /// <summary>
        /// Imports laptop-mode TaskItemPriority rows. On any failure it logs and rethrows, and no
        /// priority mapping entries are added, because the mapping is filled only after the save.
        /// </summary>
        private static void Import_LaptopMode_TaskItemPriorities(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Information, "GartetixXExport.Import_LaptopMode_TaskItemPriorities", "Started");

                // Rows flagged CreatedInLaptopMode become inserts. AsNoTracking keeps these
                // objects out of the reading context's change tracker, so the same instances can
                // be handed to the writing context.
                List<TaskItemPriority> lAddEntries =
                    aReadingContext.TaskItemPriorities
                        .AsNoTracking()
                        .Where(x => x.CreatedInLaptopMode == true)
                        .ToList();

                // A row that was both created and changed offline is excluded here and handled
                // only as an insert. Only rows that existed before laptop mode become updates.
                List<TaskItemPriority> lUpdateEntries =
                    aReadingContext.TaskItemPriorities
                        .AsNoTracking()
                        .Where(x => x.ChangedInLaptopMode == true && x.CreatedInLaptopMode == false)
                        .ToList();

                // Snapshot of the IDs before saving. If the database generates the key,
                // SaveChanges writes the new value into these same objects, so the old values
                // would otherwise be lost.
                int[] lAddEntriesIDs = lAddEntries.Select(x => x.TaskItemPriorityID).ToArray();

                foreach (var lItem in lAddEntries)
                {
                    // Each user reference is replaced only when it is non-null and present in
                    // UserMapping. A missing entry or an empty mapping leaves the value as it was.
                    // For example, with UserMapping {3 → 17}, CreatedByID 3 becomes 17 while
                    // LastModifiedByID 8 stays 8. The null check also keeps the int cast from
                    // failing.
                    if (lItem.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lItem.CreatedByID))
                        {
                            lItem.CreatedByID = UserMapping[(int)lItem.CreatedByID];
                        }
                    }

                    if (lItem.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lItem.LastModifiedByID))
                        {
                            lItem.LastModifiedByID = UserMapping[(int)lItem.LastModifiedByID];
                        }
                    }

                    if (lItem.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lItem.DeletedByID))
                        {
                            lItem.DeletedByID = UserMapping[(int)lItem.DeletedByID];
                        }
                    }

                    // Tracked as Added in the writing context, so SaveChanges issues an insert for
                    // this row.
                    aWritingContext.TaskItemPriorities.Add(lItem);

                    aWritingContext.Entry(lItem).State = EntityState.Added;
                }

                foreach (var lItem in lUpdateEntries)
                {
                    if (lItem.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lItem.CreatedByID))
                        {
                            lItem.CreatedByID = UserMapping[(int)lItem.CreatedByID];
                        }
                    }

                    if (lItem.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lItem.LastModifiedByID))
                        {
                            lItem.LastModifiedByID = UserMapping[(int)lItem.LastModifiedByID];
                        }
                    }

                    if (lItem.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lItem.DeletedByID))
                        {
                            lItem.DeletedByID = UserMapping[(int)lItem.DeletedByID];
                        }
                    }

                    // Attaching and then setting Modified marks every property as changed. The
                    // update therefore writes all columns of the laptop row over the stored one,
                    // not just the fields edited offline.
                    aWritingContext.TaskItemPriorities.Attach(lItem);

                    aWritingContext.Entry(lItem).State = EntityState.Modified;
                }

                // A single save covers both the inserts and the updates for this table.
                aWritingContext.SaveChanges();

                // Read from the same list, in the same order, as the snapshot, so index i in both
                // arrays refers to the same row.
                int[] lAddNewIDs = lAddEntries.Select(x => x.TaskItemPriorityID).ToArray();

                // Both arrays have the length of lAddEntries, so with no new rows the loop does
                // nothing. Example: pre-save IDs [5, 9] and post-save IDs [101, 102] give the
                // pairs 5 → 101 and 9 → 102. Updated rows keep their IDs and get no entry.
                for (int i = 0; i < lAddEntriesIDs.Length && i < lAddNewIDs.Length; i++)
                {
                    TaskItemPriorityMapping.Add(lAddEntriesIDs[i], lAddNewIDs[i]);
                }
            }
            catch (Exception)
            {
                // Logged before rethrowing; the bare throw keeps the original exception and stack
                // trace for the caller.
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_TaskItemPriorities", "Error while importing TaskItemPriorities.");

                throw;
            }
        }

        #endregion Import priorities

        #region Import status

        /// <summary>
        /// Same steps as the priority import, applied to TaskItemStatus rows and filling
        /// TaskItemStatusMapping.
        /// </summary>
        private static void Import_LaptopMode_TaskItemStatus(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Information, "GartetixXExport.Import_LaptopMode_TaskItemStatus", "Started");

                List<TaskItemStatus> lAddEntries =
                    aReadingContext.TaskItemStatus
                        .AsNoTracking()
                        .Where(x => x.CreatedInLaptopMode == true)
                        .ToList();

                // As with priorities, a status created and then changed offline appears only in
                // lAddEntries.
                List<TaskItemStatus> lUpdateEntries =
                    aReadingContext.TaskItemStatus
                        .AsNoTracking()
                        .Where(x => x.ChangedInLaptopMode == true && x.CreatedInLaptopMode == false)
                        .ToList();

                // Pre-save IDs, kept for pairing by position with the IDs read after SaveChanges.
                int[] lAddEntriesIDs = lAddEntries.Select(x => x.TaskItemStatusID).ToArray();

                foreach (var lItem in lAddEntries)
                {
                    // Same user ID rewrite as for priorities: null or unmapped IDs stay unchanged.
                    if (lItem.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lItem.CreatedByID))
                        {
                            lItem.CreatedByID = UserMapping[(int)lItem.CreatedByID];
                        }
                    }

                    if (lItem.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lItem.LastModifiedByID))
                        {
                            lItem.LastModifiedByID = UserMapping[(int)lItem.LastModifiedByID];
                        }
                    }

                    if (lItem.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lItem.DeletedByID))
                        {
                            lItem.DeletedByID = UserMapping[(int)lItem.DeletedByID];
                        }
                    }

                    aWritingContext.TaskItemStatus.Add(lItem);

                    aWritingContext.Entry(lItem).State = EntityState.Added;
                }

                foreach (var lItem in lUpdateEntries)
                {
                    if (lItem.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lItem.CreatedByID))
                        {
                            lItem.CreatedByID = UserMapping[(int)lItem.CreatedByID];
                        }
                    }

                    if (lItem.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lItem.LastModifiedByID))
                        {
                            lItem.LastModifiedByID = UserMapping[(int)lItem.LastModifiedByID];
                        }
                    }

                    if (lItem.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lItem.DeletedByID))
                        {
                            lItem.DeletedByID = UserMapping[(int)lItem.DeletedByID];
                        }
                    }

                    // Full-row update as for priorities: every column of the laptop status
                    // overwrites the stored row.
                    aWritingContext.TaskItemStatus.Attach(lItem);

                    aWritingContext.Entry(lItem).State = EntityState.Modified;
                }

                // Inserts and updates for statuses are saved together, and mapping entries follow
                // only after this call succeeds.
                aWritingContext.SaveChanges();

                // Same list and order as the snapshot, so both arrays line up index by index.
                int[] lAddNewIDs = lAddEntries.Select(x => x.TaskItemStatusID).ToArray();

                for (int i = 0; i < lAddEntriesIDs.Length && i < lAddNewIDs.Length; i++)
                {
                    // Pairs each old status ID with its new one, in the same way as the priority
                    // example.
                    TaskItemStatusMapping.Add(lAddEntriesIDs[i], lAddNewIDs[i]);
                }
            }
            catch (Exception)
            {
                // Logged and rethrown, so a failed status import stops the caller without adding
                // status mappings.
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_TaskItemStatus", "Error while importing TaskItemStatus.");

                throw;
            }
        }

        #endregion Import status

        #region Import types

        /// <summary>
        /// Same steps again for TaskItemType rows, filling TaskItemTypeMapping.
        /// </summary>
        private static void Import_LaptopMode_TaskItemTypes(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Information, "GartetixXExport.Import_LaptopMode_TaskItemTypes", "Started");

                List<TaskItemType> lAddEntries =
                    aReadingContext.TaskItemTypes
                        .AsNoTracking()
                        .Where(x => x.CreatedInLaptopMode == true)
                        .ToList();

                // A type both created and changed offline appears only among the inserts, never
                // among the updates.
                List<TaskItemType> lUpdateEntries =
                    aReadingContext.TaskItemTypes
                        .AsNoTracking()
                        .Where(x => x.ChangedInLaptopMode == true && x.CreatedInLaptopMode == false)
                        .ToList();

                // Pre-save type IDs; the save can overwrite the key property on these same
                // objects.
                int[] lAddEntriesIDs = lAddEntries.Select(x => x.TaskItemTypeID).ToArray();

                foreach (var lItem in lAddEntries)
                {
                    // User IDs with no UserMapping entry are kept as they are rather than cleared.
                    if (lItem.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lItem.CreatedByID))
                        {
                            lItem.CreatedByID = UserMapping[(int)lItem.CreatedByID];
                        }
                    }

                    if (lItem.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lItem.LastModifiedByID))
                        {
                            lItem.LastModifiedByID = UserMapping[(int)lItem.LastModifiedByID];
                        }
                    }

                    if (lItem.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lItem.DeletedByID))
                        {
                            lItem.DeletedByID = UserMapping[(int)lItem.DeletedByID];
                        }
                    }

                    aWritingContext.TaskItemTypes.Add(lItem);

                    aWritingContext.Entry(lItem).State = EntityState.Added;
                }

                // Updated types keep their existing IDs, so they add nothing to
                // TaskItemTypeMapping.
                foreach (var lItem in lUpdateEntries)
                {
                    if (lItem.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lItem.CreatedByID))
                        {
                            lItem.CreatedByID = UserMapping[(int)lItem.CreatedByID];
                        }
                    }

                    if (lItem.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lItem.LastModifiedByID))
                        {
                            lItem.LastModifiedByID = UserMapping[(int)lItem.LastModifiedByID];
                        }
                    }

                    if (lItem.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lItem.DeletedByID))
                        {
                            lItem.DeletedByID = UserMapping[(int)lItem.DeletedByID];
                        }
                    }

                    // Attach plus Modified writes every column of the laptop row, not only the
                    // edited ones.
                    aWritingContext.TaskItemTypes.Attach(lItem);

                    aWritingContext.Entry(lItem).State = EntityState.Modified;
                }

                // Saves the inserted and updated types together before any mapping entries are
                // created.
                aWritingContext.SaveChanges();

                int[] lAddNewIDs = lAddEntries.Select(x => x.TaskItemTypeID).ToArray();

                // Indexes match because both arrays come from lAddEntries in the same order.
                for (int i = 0; i < lAddEntriesIDs.Length && i < lAddNewIDs.Length; i++)
                {
                    TaskItemTypeMapping.Add(lAddEntriesIDs[i], lAddNewIDs[i]);
                }
            }
            catch (Exception)
            {
                // Logged and rethrown with the original exception, leaving TaskItemTypeMapping
                // without entries for this failed import.
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_TaskItemTypes", "Error while importing TaskItemTypes.");

                throw;
            }
        }

        #endregion Import types
    }
}
