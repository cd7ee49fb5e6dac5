/*
 * Copies rows flagged as created or changed offline from a reading context into a writing context,
 * for report collection default text blocks, default mail text blocks and report item logs. Each
 * method loads its flagged rows untracked and rewrites their foreign keys through the class-level
 * mapping dictionaries, which must already hold old-to-new key pairs when the method runs. Created
 * rows are queued as inserts and changed rows as full updates, then one SaveChanges per method
 * commits them. A failure is logged as fatal and rethrown to the caller.
 */
using System;
using System.Linq;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        #region ReportCollectionDefaultTextBlocks

        /// <summary>
        /// Imports default text blocks of report collections. It remaps TextBlockTemplateID,
        /// ReportCollectionID and the three user ids, so it relies on the template, report
        /// collection and user mappings being filled before it is called.
        /// </summary>
        private static void Import_LaptopMode_ReportCollectionDefaultTextblocks(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                // The source name logged here differs from the one in the catch block, so
                // searching the log for one name will not find both entries.
                aEnvironment.Log(ErrorLogLevel.Notification, "GartetixXExport.Import_LaptopMode_ReportCollectionDefaultTextblocks", "Started");

                // AsNoTracking keeps the reading context from tracking these objects, so they can
                // be attached to the writing context below. EF does not allow one entity object to
                // be tracked by two contexts. ToList runs the query once, before any ids are
                // rewritten.
                var lCreatedReportCollectionDefaultTextblocks = aReadingContext.ReportCollectionDefaultTextblocks.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
                // A row that was both created and changed offline is excluded here, so it is
                // inserted once and never also updated. For example, CreatedInLaptopMode = true
                // with ChangedInLaptopMode = true lands only in the created list.
                var lChangedReportCollectionDefaultTextblocks = aReadingContext.ReportCollectionDefaultTextblocks.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();

                foreach (var lReportCollectionDefaultTextblock in lCreatedReportCollectionDefaultTextblocks)
                {
                    // An id is replaced only when the mapping has an entry for it. With template 7
                    // mapped to 42 the row gets 42, while id 3 with no entry, or any id against an
                    // empty mapping, keeps the value as read.
                    if (TextBlockTemplateMapping.Any() && TextBlockTemplateMapping.ContainsKey(lReportCollectionDefaultTextblock.TextBlockTemplateID))
                    {
                        lReportCollectionDefaultTextblock.TextBlockTemplateID = TextBlockTemplateMapping[lReportCollectionDefaultTextblock.TextBlockTemplateID];
                    }

                    if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(lReportCollectionDefaultTextblock.ReportCollectionID))
                    {
                        lReportCollectionDefaultTextblock.ReportCollectionID = ReportCollectionMapping[lReportCollectionDefaultTextblock.ReportCollectionID];
                    }

                    // The user ids are nullable. Null is left as null, and a user id with no
                    // mapping entry is kept as read.
                    if (lReportCollectionDefaultTextblock.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportCollectionDefaultTextblock.CreatedByID.Value))
                    {
                        lReportCollectionDefaultTextblock.CreatedByID = UserMapping[lReportCollectionDefaultTextblock.CreatedByID.Value];
                    }

                    if (lReportCollectionDefaultTextblock.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportCollectionDefaultTextblock.LastModifiedByID.Value))
                    {
                        lReportCollectionDefaultTextblock.LastModifiedByID = UserMapping[lReportCollectionDefaultTextblock.LastModifiedByID.Value];
                    }

                    if (lReportCollectionDefaultTextblock.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportCollectionDefaultTextblock.DeletedByID.Value))
                    {
                        lReportCollectionDefaultTextblock.DeletedByID = UserMapping[lReportCollectionDefaultTextblock.DeletedByID.Value];
                    }

                    // The object now carries the remapped keys. Adding it to the writing context
                    // queues an INSERT with those values on SaveChanges.
                    aWritingContext.ReportCollectionDefaultTextblocks.Add(lReportCollectionDefaultTextblock);
                    // Setting the entry state marks the row explicitly as new, matching the
                    // Modified marking in the loop for changed rows.
                    aWritingContext.Entry(lReportCollectionDefaultTextblock).State = System.Data.Entity.EntityState.Added;
                }

                // Changed rows go through the same remapping as created rows. They must still be
                // rewritten because their foreign keys may point at rows that were created offline
                // and received new keys.
                foreach (var lReportCollectionDefaultTextblock in lChangedReportCollectionDefaultTextblocks)
                {
                    if (TextBlockTemplateMapping.Any() && TextBlockTemplateMapping.ContainsKey(lReportCollectionDefaultTextblock.TextBlockTemplateID))
                    {
                        lReportCollectionDefaultTextblock.TextBlockTemplateID = TextBlockTemplateMapping[lReportCollectionDefaultTextblock.TextBlockTemplateID];
                    }

                    if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(lReportCollectionDefaultTextblock.ReportCollectionID))
                    {
                        lReportCollectionDefaultTextblock.ReportCollectionID = ReportCollectionMapping[lReportCollectionDefaultTextblock.ReportCollectionID];
                    }

                    if (lReportCollectionDefaultTextblock.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportCollectionDefaultTextblock.CreatedByID.Value))
                    {
                        lReportCollectionDefaultTextblock.CreatedByID = UserMapping[lReportCollectionDefaultTextblock.CreatedByID.Value];
                    }

                    if (lReportCollectionDefaultTextblock.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportCollectionDefaultTextblock.LastModifiedByID.Value))
                    {
                        lReportCollectionDefaultTextblock.LastModifiedByID = UserMapping[lReportCollectionDefaultTextblock.LastModifiedByID.Value];
                    }

                    if (lReportCollectionDefaultTextblock.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportCollectionDefaultTextblock.DeletedByID.Value))
                    {
                        lReportCollectionDefaultTextblock.DeletedByID = UserMapping[lReportCollectionDefaultTextblock.DeletedByID.Value];
                    }

                    // Attach starts tracking the object as Unchanged under its own key. That key
                    // has to match an existing row in the target database for the update to hit
                    // anything.
                    aWritingContext.ReportCollectionDefaultTextblocks.Attach(lReportCollectionDefaultTextblock);
                    // Marking the entry Modified flags every property, so the UPDATE writes all
                    // columns and the offline values overwrite the target row in full.
                    aWritingContext.Entry(lReportCollectionDefaultTextblock).State = System.Data.Entity.EntityState.Modified;
                }

                // One call commits the inserts and updates of this method together. EF wraps
                // SaveChanges in a transaction, so a failure on any row leaves none of this
                // method's rows written.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                // The exception itself is not passed to the log. The bare throw below rethrows it
                // with its original stack trace, so the caller's import stops at this entity set.
                aEnvironment.Log(ErrorLogLevel.Fatal, "XControllerLaptopImport.Import_LaptopMode_ReportCollectionDefaultTextblocks", "Error while importing ReportCollectionDefaultTextBlocks.", null);
                throw;
            }
        }

        #endregion

        #region ReportCollectionDefaultMailTextBlocks

        /// <summary>
        /// Imports default mail text blocks of report collections, following the same steps as the
        /// text block import. It uses the same template, report collection and user mappings, which
        /// must be filled before it runs.
        /// </summary>
        private static void Import_LaptopMode_ReportCollectionDefaultMailTextblocks(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Notification, "GartetixXExport.Import_LaptopMode_ReportCollectionDefaultMailTextblocks", "Started");

                // The rows are loaded untracked so they can be attached to the writing context
                // instead of the reading one.
                var lCreatedReportCollectionDefaultMailTextblocks = aReadingContext.ReportCollectionDefaultMailTextblocks.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
                // Rows created offline are left out here even if they were also changed, so each
                // row is either inserted or updated, never both.
                var lChangedReportCollectionDefaultMailTextblocks = aReadingContext.ReportCollectionDefaultMailTextblocks.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();

                foreach (var lReportCollectionDefaultMailTextblock in lCreatedReportCollectionDefaultMailTextblocks)
                {
                    // A template id without a mapping entry stays as read.
                    if (TextBlockTemplateMapping.Any() && TextBlockTemplateMapping.ContainsKey(lReportCollectionDefaultMailTextblock.TextBlockTemplateID))
                    {
                        lReportCollectionDefaultMailTextblock.TextBlockTemplateID = TextBlockTemplateMapping[lReportCollectionDefaultMailTextblock.TextBlockTemplateID];
                    }

                    if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(lReportCollectionDefaultMailTextblock.ReportCollectionID))
                    {
                        lReportCollectionDefaultMailTextblock.ReportCollectionID = ReportCollectionMapping[lReportCollectionDefaultMailTextblock.ReportCollectionID];
                    }

                    // CreatedByID, LastModifiedByID and DeletedByID are each remapped only when
                    // they have a value and the user mapping contains it.
                    if (lReportCollectionDefaultMailTextblock.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportCollectionDefaultMailTextblock.CreatedByID.Value))
                    {
                        lReportCollectionDefaultMailTextblock.CreatedByID = UserMapping[lReportCollectionDefaultMailTextblock.CreatedByID.Value];
                    }

                    if (lReportCollectionDefaultMailTextblock.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportCollectionDefaultMailTextblock.LastModifiedByID.Value))
                    {
                        lReportCollectionDefaultMailTextblock.LastModifiedByID = UserMapping[lReportCollectionDefaultMailTextblock.LastModifiedByID.Value];
                    }

                    if (lReportCollectionDefaultMailTextblock.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportCollectionDefaultMailTextblock.DeletedByID.Value))
                    {
                        lReportCollectionDefaultMailTextblock.DeletedByID = UserMapping[lReportCollectionDefaultMailTextblock.DeletedByID.Value];
                    }

                    // The row is queued for INSERT with its remapped keys.
                    aWritingContext.ReportCollectionDefaultMailTextblocks.Add(lReportCollectionDefaultMailTextblock);
                    aWritingContext.Entry(lReportCollectionDefaultMailTextblock).State = System.Data.Entity.EntityState.Added;
                }

                // Updated rows may reference templates or collections created offline, so their
                // foreign keys are remapped the same way as new rows.
                foreach (var lReportCollectionDefaultMailTextblock in lChangedReportCollectionDefaultMailTextblocks)
                {
                    if (TextBlockTemplateMapping.Any() && TextBlockTemplateMapping.ContainsKey(lReportCollectionDefaultMailTextblock.TextBlockTemplateID))
                    {
                        lReportCollectionDefaultMailTextblock.TextBlockTemplateID = TextBlockTemplateMapping[lReportCollectionDefaultMailTextblock.TextBlockTemplateID];
                    }

                    if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(lReportCollectionDefaultMailTextblock.ReportCollectionID))
                    {
                        lReportCollectionDefaultMailTextblock.ReportCollectionID = ReportCollectionMapping[lReportCollectionDefaultMailTextblock.ReportCollectionID];
                    }

                    if (lReportCollectionDefaultMailTextblock.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportCollectionDefaultMailTextblock.CreatedByID.Value))
                    {
                        lReportCollectionDefaultMailTextblock.CreatedByID = UserMapping[lReportCollectionDefaultMailTextblock.CreatedByID.Value];
                    }

                    if (lReportCollectionDefaultMailTextblock.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportCollectionDefaultMailTextblock.LastModifiedByID.Value))
                    {
                        lReportCollectionDefaultMailTextblock.LastModifiedByID = UserMapping[lReportCollectionDefaultMailTextblock.LastModifiedByID.Value];
                    }

                    if (lReportCollectionDefaultMailTextblock.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportCollectionDefaultMailTextblock.DeletedByID.Value))
                    {
                        lReportCollectionDefaultMailTextblock.DeletedByID = UserMapping[lReportCollectionDefaultMailTextblock.DeletedByID.Value];
                    }

                    // The key as read must identify an existing row in the target, because no key
                    // remapping is applied to the row itself.
                    aWritingContext.ReportCollectionDefaultMailTextblocks.Attach(lReportCollectionDefaultMailTextblock);
                    // Every column is written on update, not just the ones that changed offline.
                    aWritingContext.Entry(lReportCollectionDefaultMailTextblock).State = System.Data.Entity.EntityState.Modified;
                }

                // Inserts and updates for mail text blocks are committed in one transaction,
                // separately from the other entity sets.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Fatal, "XControllerLaptopImport.Import_LaptopMode_ReportCollectionDefaultMailTextblocks", "Error while importing ReportCollectionDefaultMailTextBlocks.", null);
                throw;
            }
        }

        #endregion

        #region ReportItemLogs

        /// <summary>
        /// Imports report item logs. Unlike the two text block imports, it remaps ReportItemID
        /// through the report item mapping and ReportID through the report mapping, so both must be
        /// filled by the time it runs.
        /// </summary>
        private static void Import_LaptopMode_ReportItemLogs(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Notification, "GartetixXExport.Import_LaptopMode_ReportItemLogs", "Started");

                // The logs are materialised untracked, for the same cross-context reason as the
                // text block queries.
                var lCreatedReportItemLogs = aReadingContext.ReportItemLogs.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
                // Logs that were created offline are excluded, so each log is written once, as an
                // insert.
                var lChangedReportItemLogs = aReadingContext.ReportItemLogs.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();

                foreach (var lReportItemLog in lCreatedReportItemLogs)
                {
                    // A report item created offline received a new key in the target, and this
                    // lookup points the log at that new key. Items with no entry keep their id.
                    if (ReportItemMapping.Any() && ReportItemMapping.ContainsKey(lReportItemLog.ReportItemID))
                    {
                        lReportItemLog.ReportItemID = ReportItemMapping[lReportItemLog.ReportItemID];
                    }

                    // The report id is remapped independently of the report item id, so the two
                    // mappings must agree for a log to end up pointing at a consistent item and
                    // report.
                    if (ReportMapping.Any() && ReportMapping.ContainsKey(lReportItemLog.ReportID))
                    {
                        lReportItemLog.ReportID = ReportMapping[lReportItemLog.ReportID];
                    }

                    // Null user ids stay null, and unmapped user ids pass through unchanged.
                    if (lReportItemLog.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportItemLog.CreatedByID.Value))
                    {
                        lReportItemLog.CreatedByID = UserMapping[lReportItemLog.CreatedByID.Value];
                    }

                    if (lReportItemLog.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportItemLog.LastModifiedByID.Value))
                    {
                        lReportItemLog.LastModifiedByID = UserMapping[lReportItemLog.LastModifiedByID.Value];
                    }

                    if (lReportItemLog.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportItemLog.DeletedByID.Value))
                    {
                        lReportItemLog.DeletedByID = UserMapping[lReportItemLog.DeletedByID.Value];
                    }

                    // The log is queued for INSERT with its rewritten keys.
                    aWritingContext.ReportItemLogs.Add(lReportItemLog);
                    aWritingContext.Entry(lReportItemLog).State = System.Data.Entity.EntityState.Added;
                }

                // Changed logs may reference items or reports created offline, so their keys are
                // remapped before the update is queued.
                foreach (var lReportItemLog in lChangedReportItemLogs)
                {
                    if (ReportItemMapping.Any() && ReportItemMapping.ContainsKey(lReportItemLog.ReportItemID))
                    {
                        lReportItemLog.ReportItemID = ReportItemMapping[lReportItemLog.ReportItemID];
                    }

                    if (ReportMapping.Any() && ReportMapping.ContainsKey(lReportItemLog.ReportID))
                    {
                        lReportItemLog.ReportID = ReportMapping[lReportItemLog.ReportID];
                    }

                    if (lReportItemLog.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportItemLog.CreatedByID.Value))
                    {
                        lReportItemLog.CreatedByID = UserMapping[lReportItemLog.CreatedByID.Value];
                    }

                    if (lReportItemLog.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportItemLog.LastModifiedByID.Value))
                    {
                        lReportItemLog.LastModifiedByID = UserMapping[lReportItemLog.LastModifiedByID.Value];
                    }

                    if (lReportItemLog.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportItemLog.DeletedByID.Value))
                    {
                        lReportItemLog.DeletedByID = UserMapping[lReportItemLog.DeletedByID.Value];
                    }

                    // The log is attached under its own key, which is used unchanged to find the
                    // target row.
                    aWritingContext.ReportItemLogs.Attach(lReportItemLog);
                    // A full-row UPDATE is queued, so the offline values replace every column of
                    // the target log.
                    aWritingContext.Entry(lReportItemLog).State = System.Data.Entity.EntityState.Modified;
                }

                // The log inserts and updates are committed together, so a failure leaves none of
                // this set written.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                // The fatal entry records only which set failed. The rethrow then aborts the
                // caller with the original exception.
                aEnvironment.Log(ErrorLogLevel.Fatal, "XControllerLaptopImport.Import_LaptopMode_ReportItemLogs", "Error while importing ReportItemLogs.", null);
                throw;
            }
        }

        #endregion
    }
}
