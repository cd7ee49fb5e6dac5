/*
 * Imports report item status and report status rows made or changed in laptop mode by copying them
 * from a reading context into a writing context. Both methods follow the same path. They load
 * untracked rows and split them into new rows and rows that were only changed. They then rewrite
 * collection and user keys through the shared ReportCollectionMapping and UserMapping lookups,
 * insert or update the rows, and save. Finally they record each new row's old ID against its saved
 * ID. Only keys already present in those lookups are rewritten, so the lookups need filling before
 * these methods run. Failures are logged and rethrown.
 */
using System;
using System.Linq;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;
using System.Data.Entity;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        #region Methods
        /// <summary>
        /// Imports ReportItemStatus rows and adds an old-to-new ItemStatusID pair to
        /// ReportItemStatusMapping for each inserted row.
        /// </summary>
        private static void Import_LaptopMode_ReportItemStatus(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try 
            {
                aEnvironment.Log(ErrorLogLevel.Information, "GartetixXExport.Import_LaptopMode_ReportItemStatus", "Started");

                // AsNoTracking keeps the reading context from tracking these objects, which are
                // then handed to the writing context.
                var newReportItemStatus = (from x in aReadingContext.ReportItemStatus.AsNoTracking()
                                           where x.CreatedInLaptopMode
                                           select x).ToList();

                // Rows flagged both created and changed are left out here because the first list
                // already inserts them; otherwise the same row would be both added and updated.
                var updatedReportItemStatus = (from x in aReadingContext.ReportItemStatus.AsNoTracking()
                                               where x.ChangedInLaptopMode
                                               && !x.CreatedInLaptopMode
                                               select x).ToList();

                // These IDs are copied out before SaveChanges. If the key is database-generated,
                // the save writes the new key back into these same objects. For example, a local
                // ID of 5 might become 1042 after saving.
                var originalIDs = (from x in newReportItemStatus
                                   select x.ItemStatusID).ToArray();

                foreach (var newReportItemStatusEntity in newReportItemStatus)
                {
                    // A collection ID that is missing from the lookup is kept unchanged. An empty
                    // lookup skips the check entirely.
                    if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(newReportItemStatusEntity.ReportCollectionID))
                    {
                        newReportItemStatusEntity.ReportCollectionID = ReportCollectionMapping[newReportItemStatusEntity.ReportCollectionID];
                    }

                    // A null CreatedByID is left null, and a user ID not found in UserMapping
                    // keeps its laptop value.
                    if (newReportItemStatusEntity.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(newReportItemStatusEntity.CreatedByID.Value))
                        {
                            newReportItemStatusEntity.CreatedByID = UserMapping[newReportItemStatusEntity.CreatedByID.Value];
                        }
                    }

                    if (newReportItemStatusEntity.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(newReportItemStatusEntity.LastModifiedByID.Value))
                        {
                            newReportItemStatusEntity.LastModifiedByID = UserMapping[newReportItemStatusEntity.LastModifiedByID.Value];
                        }
                    }

                    if (newReportItemStatusEntity.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(newReportItemStatusEntity.DeletedByID.Value))
                        {
                            newReportItemStatusEntity.DeletedByID = UserMapping[newReportItemStatusEntity.DeletedByID.Value];
                        }
                    }

                    // Queued for insertion. Nothing reaches the database until SaveChanges is
                    // called below.
                    aWritingContext.ReportItemStatus.Add(newReportItemStatusEntity);
                    aWritingContext.Entry(newReportItemStatusEntity).State = EntityState.Added;
                }

                foreach (var updatedReportItemStatusEntity in updatedReportItemStatus)
                {
                    if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(updatedReportItemStatusEntity.ReportCollectionID))
                    {
                        updatedReportItemStatusEntity.ReportCollectionID = ReportCollectionMapping[updatedReportItemStatusEntity.ReportCollectionID];
                    }
                    
                    if (updatedReportItemStatusEntity.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(updatedReportItemStatusEntity.CreatedByID.Value))
                        {
                            updatedReportItemStatusEntity.CreatedByID = UserMapping[updatedReportItemStatusEntity.CreatedByID.Value];
                        }
                    }

                    if (updatedReportItemStatusEntity.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(updatedReportItemStatusEntity.LastModifiedByID.Value))
                        {
                            updatedReportItemStatusEntity.LastModifiedByID = UserMapping[updatedReportItemStatusEntity.LastModifiedByID.Value];
                        }
                    }

                    if (updatedReportItemStatusEntity.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(updatedReportItemStatusEntity.DeletedByID.Value))
                        {
                            updatedReportItemStatusEntity.DeletedByID = UserMapping[updatedReportItemStatusEntity.DeletedByID.Value];
                        }
                    }

                    // Attaching with state Modified makes SaveChanges issue an update of all
                    // columns, keyed on the existing ItemStatusID. If no target row matches that
                    // key, Entity Framework reports a concurrency failure when saving.
                    aWritingContext.ReportItemStatus.Attach(updatedReportItemStatusEntity);
                    aWritingContext.Entry(updatedReportItemStatusEntity).State = EntityState.Modified;
                }

                // A single save writes both the inserts and the updates. If it throws, the catch
                // logs and rethrows before any mapping entry is added.
                aWritingContext.SaveChanges();
                
                // The IDs are read from the same list and in the same order as originalIDs, so
                // index i pairs a row's laptop ID with its saved ID. In the example above, that
                // pair is 5 to 1042.
                var newIDs = (from x in newReportItemStatus
                              select x.ItemStatusID).ToArray();

                // Both arrays come from the same list, so their lengths match. The double bound
                // only guards the indexing.
                for (int i = 0; i < originalIDs.Length && i < newIDs.Length; i++)
                {
                    ReportItemStatusMapping.Add(originalIDs[i], newIDs[i]);
                }
            }
            catch (Exception)
            {
                // The log entry holds a fixed message, not the exception itself. A bare throw
                // passes the original exception and its stack trace on to the caller.
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_ReportItemStatus", "Error while importing ReportItemStatus.");
                throw;
            }
        }

        /// <summary>
        /// Does the same work as the ReportItemStatus import for ReportStatus rows, storing the
        /// old-to-new ReportStatusID pairs in _reportStatusMapping.
        /// </summary>
        private static void Import_LaptopMode_ReportStatus(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try 
            {
                aEnvironment.Log(ErrorLogLevel.Information, "GartetixXExport.Import_LaptopMode_ReportStatus", "Started");

                // Like the item status import, these are loaded untracked so the objects can be
                // added or attached to the writing context.
                var newReportStatus = (from x in aReadingContext.ReportStatus.AsNoTracking()
                                       where x.CreatedInLaptopMode
                                       select x).ToList();

                // Rows that were both created and changed are excluded, so each new row is
                // inserted once and never also sent as an update.
                var updatedReportStatus = (from x in aReadingContext.ReportStatus.AsNoTracking()
                                           where x.ChangedInLaptopMode
                                           && !x.CreatedInLaptopMode
                                           select x).ToList();

                // Captured before saving, because a database-generated ReportStatusID replaces
                // these values on the same objects during SaveChanges.
                var originalIDs = (from x in newReportStatus
                                   select x.ReportStatusID).ToArray();

                foreach (var newReportStatusEntity in newReportStatus)
                {
                    // Remaps the collection key only when the lookup holds it; otherwise the
                    // laptop collection ID stays.
                    if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(newReportStatusEntity.ReportCollectionID))
                    {
                        newReportStatusEntity.ReportCollectionID = ReportCollectionMapping[newReportStatusEntity.ReportCollectionID];
                    }

                    // Each of the three user keys is remapped on its own. A null key is skipped,
                    // and an unknown key keeps its laptop value.
                    if (newReportStatusEntity.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(newReportStatusEntity.CreatedByID.Value))
                        {
                            newReportStatusEntity.CreatedByID = UserMapping[newReportStatusEntity.CreatedByID.Value];
                        }
                    }

                    if (newReportStatusEntity.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(newReportStatusEntity.LastModifiedByID.Value))
                        {
                            newReportStatusEntity.LastModifiedByID = UserMapping[newReportStatusEntity.LastModifiedByID.Value];
                        }
                    }

                    if (newReportStatusEntity.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(newReportStatusEntity.DeletedByID.Value))
                        {
                            newReportStatusEntity.DeletedByID = UserMapping[newReportStatusEntity.DeletedByID.Value];
                        }
                    }

                    // Queued as an insert for the SaveChanges call below.
                    aWritingContext.ReportStatus.Add(newReportStatusEntity);
                    aWritingContext.Entry(newReportStatusEntity).State = EntityState.Added;
                }

                foreach (var updatedReportStatusEntity in updatedReportStatus)
                {
                    if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(updatedReportStatusEntity.ReportCollectionID))
                    {
                        updatedReportStatusEntity.ReportCollectionID = ReportCollectionMapping[updatedReportStatusEntity.ReportCollectionID];
                    }

                    if (updatedReportStatusEntity.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(updatedReportStatusEntity.CreatedByID.Value))
                        {
                            updatedReportStatusEntity.CreatedByID = UserMapping[updatedReportStatusEntity.CreatedByID.Value];
                        }
                    }

                    if (updatedReportStatusEntity.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(updatedReportStatusEntity.LastModifiedByID.Value))
                        {
                            updatedReportStatusEntity.LastModifiedByID = UserMapping[updatedReportStatusEntity.LastModifiedByID.Value];
                        }
                    }

                    if (updatedReportStatusEntity.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(updatedReportStatusEntity.DeletedByID.Value))
                        {
                            updatedReportStatusEntity.DeletedByID = UserMapping[updatedReportStatusEntity.DeletedByID.Value];
                        }
                    }

                    // The whole entity is marked Modified, so every column is overwritten with the
                    // laptop values for the row whose ReportStatusID matches.
                    aWritingContext.ReportStatus.Attach(updatedReportStatusEntity);
                    aWritingContext.Entry(updatedReportStatusEntity).State = EntityState.Modified;
                }

                // Inserts and updates are saved together. On failure no _reportStatusMapping
                // entries are written.
                aWritingContext.SaveChanges();
                
                var newIDs = (from x in newReportStatus
                              select x.ReportStatusID).ToArray();
                
                // Pairs the IDs by position, which holds because both arrays are projected from
                // newReportStatus in the same order.
                for (int i = 0; i < originalIDs.Length && i < newIDs.Length; i++)
                {
                    _reportStatusMapping.Add(originalIDs[i], newIDs[i]);
                }
            }
            catch (Exception)
            {
                // Logs a fixed error message and rethrows the unchanged exception, so the calling
                // import sees the failure.
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_ReportStatus", "Error while importing ReportStatus.");
                throw;
            }
        }    
        #endregion Methods
    }
}
