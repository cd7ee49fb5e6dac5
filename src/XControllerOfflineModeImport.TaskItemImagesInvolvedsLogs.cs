/*
 * Copies task images, task participants and task log entries recorded in laptop mode from one
 * database context into another. Each of the three methods loads the flagged rows from the reading
 * context without tracking and rewrites their foreign keys through the class's static ID mappings.
 * It then queues new rows as inserts and changed rows as updates in the writing context, and saves
 * once. The mappings are shared state that is read here but not filled here, so their entries must
 * exist before these methods run for any ID to be translated. Any failure is logged and rethrown
 * to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        #region TaskItemImage

        /// <summary>
        /// Imports laptop-made TaskItemImage rows into the writing context. Its foreign keys point
        /// at users, task items, binary images and task comments, so those four mappings decide
        /// which rows the imported image ends up linked to.
        /// </summary>
        private static void Import_LaptopMode_TaskItemImages(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.NOTIFY_NEVER, "GartetixXExport.Import_LaptopMode_TaskItemImages", "Started");

                // AsNoTracking returns objects the reading context does not track. The foreign-key
                // rewrites below therefore stay out of the reading context, and the same objects
                // can be handed to the writing context.
                List<TaskItemImage> SourceDataCreated = aReadingContext.TaskImages.AsNoTracking().Where(x => x.CreatedInLaptopMode == true).ToList();
                // The != true test also matches a null flag. Together with the query above it
                // splits the rows, so one that was created and later changed offline lands only in
                // the insert list, never in both.
                List<TaskItemImage> SourceDataChanged = aReadingContext.TaskImages.AsNoTracking().Where(x => x.ChangedInLaptopMode == true & x.CreatedInLaptopMode != true).ToList();

                #region Insert

                // Insert pass: each new image keeps its loaded values except for the foreign keys
                // rewritten below.
                foreach (TaskItemImage Image in SourceDataCreated)
                {
                    // Mapping vornehmen

                    if (Image.CreatedByID != null && UserMapping.Any())
                    {
                        // The null check above must come first because casting a null int? to int
                        // throws. Example: with UserMapping holding 5 -> 42, CreatedByID 5 becomes
                        // 42, while 7, which is not a key, stays 7 and is written unchanged.
                        if (UserMapping.ContainsKey((int)Image.CreatedByID)) { Image.CreatedByID = UserMapping[(int)Image.CreatedByID]; }
                    }

                    if (Image.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)Image.LastModifiedByID)) { Image.LastModifiedByID = UserMapping[(int)Image.LastModifiedByID]; }
                    }

                    if (Image.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)Image.DeletedByID)) { Image.DeletedByID = UserMapping[(int)Image.DeletedByID]; }
                    }

                    // TaskItemID is used as a key with no cast or null test, so it is read as a
                    // plain value. An empty mapping or an unknown key leaves it as loaded.
                    if (TaskItemMapping.Any() && TaskItemMapping.ContainsKey(Image.TaskItemID)) { Image.TaskItemID = TaskItemMapping[Image.TaskItemID]; }

                    // BinaryImageID and TaskItemCommentID are optional: when null they stay null,
                    // so an image without a stored binary or comment is inserted without one.
                    if (Image.BinaryImageID != null && BinaryImageMapping.Any())
                    {
                        if (BinaryImageMapping.ContainsKey((int)Image.BinaryImageID)) { Image.BinaryImageID = BinaryImageMapping[(int)Image.BinaryImageID]; }
                    }

                    if (Image.TaskItemCommentID != null && TaskCommentMapping.Any())
                    {
                        if (TaskCommentMapping.ContainsKey((int)Image.TaskItemCommentID)) { Image.TaskItemCommentID = TaskCommentMapping[(int)Image.TaskItemCommentID]; }
                    }

                    // Marks the image as Added, so SaveChanges issues an insert for it.
                    aWritingContext.TaskImages.Add(Image);
                    aWritingContext.Entry(Image).State = System.Data.Entity.EntityState.Added;
                }

                #endregion Insert

                #region Update

                // Update pass: rows flagged as changed but not created offline. The same
                // foreign-key rewrite runs, but the record's own key is not remapped, so the
                // update targets the row whose key the laptop copy carries.
                foreach (TaskItemImage Image in SourceDataChanged)
                {
                    // Mapping vornehmen

                    if (Image.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)Image.CreatedByID)) { Image.CreatedByID = UserMapping[(int)Image.CreatedByID]; }
                    }

                    if (Image.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)Image.LastModifiedByID)) { Image.LastModifiedByID = UserMapping[(int)Image.LastModifiedByID]; }
                    }

                    if (Image.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)Image.DeletedByID)) { Image.DeletedByID = UserMapping[(int)Image.DeletedByID]; }
                    }

                    if (TaskItemMapping.Any() && TaskItemMapping.ContainsKey(Image.TaskItemID)) { Image.TaskItemID = TaskItemMapping[Image.TaskItemID]; }

                    if (Image.BinaryImageID != null && BinaryImageMapping.Any())
                    {
                        if (BinaryImageMapping.ContainsKey((int)Image.BinaryImageID)) { Image.BinaryImageID = BinaryImageMapping[(int)Image.BinaryImageID]; }
                    }

                    if (Image.TaskItemCommentID != null && TaskCommentMapping.Any())
                    {
                        if (TaskCommentMapping.ContainsKey((int)Image.TaskItemCommentID)) { Image.TaskItemCommentID = TaskCommentMapping[(int)Image.TaskItemCommentID]; }
                    }

                    // Once the state is set to Modified below, every mapped column is written. The
                    // stored row is overwritten with the laptop values, not merged field by field.
                    aWritingContext.TaskImages.Attach(Image); // Entity is attached but not marked as dirty!
                    aWritingContext.Entry(Image).State = System.Data.Entity.EntityState.Modified; // Mark entity as dirty by explicitly setting state
                }

                #endregion Update

                // One SaveChanges commits all inserts and updates of this entity type together. If
                // it throws, the catch below logs the error and the exception reaches the caller.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                // The log source names XControllerLaptopImport, while the start message uses
                // GartetixXExport. Search for both when tracing one run.
                aEnvironment.Log(ErrorLogLevel.ERROR, "XControllerLaptopImport.Import_LaptopMode_TaskItemImages", "Error while importing TaskItemImages.", null);
                // A bare throw rethrows the original exception with its stack trace, so the caller
                // sees the real failure and it is not swallowed here.
                throw;
            }
        }

        #endregion TaskItemImage

        #region TaskItemInvolved

        /// <summary>
        /// Imports TaskItemInvolved rows the same way. Besides the task and user references, it
        /// rewrites up to three project-data references, each only when it is set and present in
        /// its mapping.
        /// </summary>
        private static void Import_LaptopMode_TaskItemInvolveds(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.NOTIFY_NEVER, "GartetixXExport.Import_LaptopMode_TaskItemInvolveds", "Started");

                // Same split as for images: new rows come from this query, and rows only edited
                // offline come from the next.
                List<TaskItemInvolved> SourceDataCreated = aReadingContext.TaskInvolveds.AsNoTracking().Where(x => x.CreatedInLaptopMode == true).ToList();
                List<TaskItemInvolved> SourceDataChanged = aReadingContext.TaskInvolveds.AsNoTracking().Where(x => x.ChangedInLaptopMode == true & x.CreatedInLaptopMode != true).ToList();

                #region Insert

                foreach (TaskItemInvolved Involved in SourceDataCreated)
                {
                    // Mapping vornehmen

                    if (TaskItemMapping.Any() && TaskItemMapping.ContainsKey(Involved.TaskItemID)) { Involved.TaskItemID = TaskItemMapping[Involved.TaskItemID]; }
                    // Example: EmployeeProjectDataGroupID 3 with a mapping of 3 -> 17 becomes 17.
                    // A null ID skips the lookup, so a participant with no group stays without
                    // one.
                    if (Involved.EmployeeProjectDataGroupID != null && EmployeeProjectDataGroupMapping.Any())
                    {
                        if (EmployeeProjectDataGroupMapping.ContainsKey((int)Involved.EmployeeProjectDataGroupID)) { Involved.EmployeeProjectDataGroupID = EmployeeProjectDataGroupMapping[(int)Involved.EmployeeProjectDataGroupID]; }
                    }

                    if (Involved.EmployeeProjectDataID != null && EmployeeProjectDataMapping.Any())
                    {
                        if (EmployeeProjectDataMapping.ContainsKey((int)Involved.EmployeeProjectDataID)) { Involved.EmployeeProjectDataID = EmployeeProjectDataMapping[(int)Involved.EmployeeProjectDataID]; }
                    }

                    if (Involved.CompanyProjectDataID != null && CompanyProjectDataMapping.Any())
                    {
                        if (CompanyProjectDataMapping.ContainsKey((int)Involved.CompanyProjectDataID)) { Involved.CompanyProjectDataID = CompanyProjectDataMapping[(int)Involved.CompanyProjectDataID]; }
                    }

                    if (Involved.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)Involved.CreatedByID)) { Involved.CreatedByID = UserMapping[(int)Involved.CreatedByID]; }
                    }

                    if (Involved.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)Involved.LastModifiedByID)) { Involved.LastModifiedByID = UserMapping[(int)Involved.LastModifiedByID]; }
                    }

                    if (Involved.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)Involved.DeletedByID)) { Involved.DeletedByID = UserMapping[(int)Involved.DeletedByID]; }
                    }

                    // Queued as an insert; nothing reaches the database until SaveChanges below.
                    aWritingContext.TaskInvolveds.Add(Involved);
                    aWritingContext.Entry(Involved).State = System.Data.Entity.EntityState.Added;
                }

                #endregion Insert

                #region Update

                // The update pass is mapped exactly like the insert pass, so an edited participant
                // points at the same target rows a newly created one would.
                foreach (TaskItemInvolved Involved in SourceDataChanged)
                {
                    // Mapping vornehmen

                    if (TaskItemMapping.Any() && TaskItemMapping.ContainsKey(Involved.TaskItemID)) { Involved.TaskItemID = TaskItemMapping[Involved.TaskItemID]; }
                    if (Involved.EmployeeProjectDataGroupID != null && EmployeeProjectDataGroupMapping.Any())
                    {
                        if (EmployeeProjectDataGroupMapping.ContainsKey((int)Involved.EmployeeProjectDataGroupID)) { Involved.EmployeeProjectDataGroupID = EmployeeProjectDataGroupMapping[(int)Involved.EmployeeProjectDataGroupID]; }
                    }

                    if (Involved.EmployeeProjectDataID != null && EmployeeProjectDataMapping.Any())
                    {
                        if (EmployeeProjectDataMapping.ContainsKey((int)Involved.EmployeeProjectDataID)) { Involved.EmployeeProjectDataID = EmployeeProjectDataMapping[(int)Involved.EmployeeProjectDataID]; }
                    }

                    if (Involved.CompanyProjectDataID != null && CompanyProjectDataMapping.Any())
                    {
                        if (CompanyProjectDataMapping.ContainsKey((int)Involved.CompanyProjectDataID)) { Involved.CompanyProjectDataID = CompanyProjectDataMapping[(int)Involved.CompanyProjectDataID]; }
                    }

                    if (Involved.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)Involved.CreatedByID)) { Involved.CreatedByID = UserMapping[(int)Involved.CreatedByID]; }
                    }

                    if (Involved.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)Involved.LastModifiedByID)) { Involved.LastModifiedByID = UserMapping[(int)Involved.LastModifiedByID]; }
                    }

                    if (Involved.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)Involved.DeletedByID)) { Involved.DeletedByID = UserMapping[(int)Involved.DeletedByID]; }
                    }

                    // Attach throws if the writing context already tracks a different object with
                    // the same key. Each changed row therefore has to appear once in this list.
                    aWritingContext.TaskInvolveds.Attach(Involved); // Entity is attached but not marked as dirty!
                    aWritingContext.Entry(Involved).State = System.Data.Entity.EntityState.Modified; // Mark entity as dirty by explicitly setting state
                }

                #endregion Update

                // Saves this entity type's changes in one call, separate from the image and log
                // imports, so each type is committed by its own SaveChanges.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.ERROR, "XControllerLaptopImport.Import_LaptopMode_TaskItemInvolveds", "Error while correcting TaskItemInvolveds.", null);
                // Logged and rethrown, like the other two methods.
                throw;
            }
        }

        #endregion TaskItemInvolved

        #region TaskItemLog

        /// <summary>
        /// Imports TaskItemLog rows. Only the user references and the task reference are rewritten,
        /// so a log entry follows its task to that task's mapped ID.
        /// </summary>
        private static void Import_LaptopMode_TaskItemLogs(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.NOTIFY_NEVER, "GartetixXExport.Import_LaptopMode_TaskItemLogs", "Started");

                // Loaded untracked, like the images, so the objects can move to the writing
                // context after their IDs are rewritten.
                List<TaskItemLog> SourceDataCreated = aReadingContext.TaskLogs.AsNoTracking().Where(x => x.CreatedInLaptopMode == true).ToList();
                List<TaskItemLog> SourceDataChanged = aReadingContext.TaskLogs.AsNoTracking().Where(x => x.ChangedInLaptopMode == true & x.CreatedInLaptopMode != true).ToList();

                #region Insert

                foreach (TaskItemLog Log in SourceDataCreated)
                {
                    // Mapping vornehmen

                    if (Log.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)Log.CreatedByID)) { Log.CreatedByID = UserMapping[(int)Log.CreatedByID]; }
                    }

                    if (Log.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)Log.LastModifiedByID)) { Log.LastModifiedByID = UserMapping[(int)Log.LastModifiedByID]; }
                    }

                    if (Log.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)Log.DeletedByID)) { Log.DeletedByID = UserMapping[(int)Log.DeletedByID]; }
                    }

                    // Example: a log written offline for task 8, with TaskItemMapping holding 8 ->
                    // 120, is inserted with TaskItemID 120. Without that entry it keeps 8.
                    if (TaskItemMapping.Any() && TaskItemMapping.ContainsKey(Log.TaskItemID)) { Log.TaskItemID = TaskItemMapping[Log.TaskItemID]; }

                    aWritingContext.TaskLogs.Add(Log);
                    aWritingContext.Entry(Log).State = System.Data.Entity.EntityState.Added;
                }

                #endregion Insert

                #region Update

                // Changed log entries that were not created offline get the same ID rewrite and
                // are then written back as full-row updates.
                foreach (TaskItemLog Log in SourceDataChanged)
                {
                    // Mapping vornehmen

                    if (Log.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)Log.CreatedByID)) { Log.CreatedByID = UserMapping[(int)Log.CreatedByID]; }
                    }

                    if (Log.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)Log.LastModifiedByID)) { Log.LastModifiedByID = UserMapping[(int)Log.LastModifiedByID]; }
                    }

                    if (Log.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)Log.DeletedByID)) { Log.DeletedByID = UserMapping[(int)Log.DeletedByID]; }
                    }

                    if (TaskItemMapping.Any() && TaskItemMapping.ContainsKey(Log.TaskItemID)) { Log.TaskItemID = TaskItemMapping[Log.TaskItemID]; }

                    // As with the other types, the Modified state set below makes the save send
                    // every column of the log entry, not only the ones edited offline.
                    aWritingContext.TaskLogs.Attach(Log); // Entity is attached but not marked as dirty!
                    aWritingContext.Entry(Log).State = System.Data.Entity.EntityState.Modified; // Mark entity as dirty by explicitly setting state
                }

                #endregion Update

                // Commits the log inserts and updates in one call. A failure here leaves the
                // rethrown exception to the caller.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.ERROR, "XControllerLaptopImport.Import_LaptopMode_TaskItemLogs", "Error while importing TaskItemLogs.", null);
                throw;
            }
        }

        #endregion TaskItemLog
    }
}
