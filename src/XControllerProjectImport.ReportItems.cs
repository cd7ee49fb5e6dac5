/*
 * Copies the report items of a chosen set of source reports from a reading context into a writing
 * context, along with the rows that hang off them: comments, logs, images, attribute values,
 * documents and involved entities. Foreign keys are translated through class-level mapping
 * dictionaries keyed by source ID, and the audit user fields are restamped with the importing
 * user. Report items are saved twice. The first save obtains their new keys, which are recorded in
 * ReportItemMapping. The second save re-points links between items. The child imports read
 * ReportItemMapping, so they run only after that second save. Each step saves on its own, and both
 * contexts are detached between steps.
 */
#region Imports

using Microsoft.Data.SqlClient;
using Microsoft.Data.SqlClient.Server;
using Microsoft.Office.Interop.Excel;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.DataIO;
using Gartetix.GartetixX.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;

#endregion


namespace Gartetix.GartetixX.DataIO
{
    /// <summary>
    /// class XControllerProjectImport
    /// provides the dataimport
    /// </summary>
    public static partial class XControllerProjectImport
    {
        /// <summary>
        /// Import the ReportItems
        /// </summary>
        /// <param name="aImportSourcePath"></param>
        /// <param name="aReadingContext"></param>
        /// <param name="aWritingContext"></param>
        public static void Import_Project_ReportItems(CurrentUserEnvironment aEnvironment, string aImportSourcePath,
   IEnumerable<int> aSourceReportIDs, Entities aReadingContext, Entities aWritingContext)
        {
            // Any exception is logged at Fatal level and then rethrown with throw;, which keeps
            // the original exception and its stack trace for the caller.
            try
            {
                aEnvironment.Log(ErrorLogLevel.Informational, "GartetixXProjectImport",
                    String.Format($"Importing ReportItems."), null);


                // Holds the last mapped ReportID that was logged, so the progress message appears
                // once for each run of consecutive items with the same report. For example, items
                // in reports 19, 19, 20, 19 log three times.
                int lLastAddedReport = 0;


                List<ReportItem> lReportItems = new List<ReportItem>();
                // These two lists collect the new keys of items that carry historic image or
                // involved ID lists. They are filled after the first save and used later to reload
                // only those items for remapping.
                List<int> lItemIDsWithImageIDs = new List<int>();
                List<int> lItemIDsWithInvolvedIDs = new List<int>();
                // Holds the source ReportItemIDs. The child imports receive it and keep only
                // source rows whose ReportItemID is in it, so it must hold pre-save IDs.
                List<int> lOldID = new List<int>();
                // The whole ReportItems table is loaded and then filtered in memory against
                // aSourceReportIDs, one Contains call per item.
                lReportItems = aReadingContext.ReportItems.ToList();
                lReportItems.RemoveAll((ReportItem x) => !aSourceReportIDs.Contains(x.ReportID));
                // These parallel arrays are indexed by list position. They capture each item's
                // source key and predecessor before the save overwrites ReportItemID and the loop
                // clears PredecessorID.
                int[] lOldIDs = new int[lReportItems.Count];
                int?[] lPredecessorID = new int?[lReportItems.Count];
                int i = 0;
                foreach (ReportItem xItem in lReportItems)
                {
                    lOldIDs[i] = xItem.ReportItemID;
                    lPredecessorID[i] = xItem.PredecessorID;
                    lOldID.Add(xItem.ReportItemID);
                    i++;
                    // A report with no entry in ReportMapping keeps its source ID. For example,
                    // with ReportMapping {4→19}, an item in report 4 moves to report 19.
                    if (ReportMapping.Any() && ReportMapping.ContainsKey(xItem.ReportID))
                    {
                        xItem.ReportID = ReportMapping[xItem.ReportID];
                    }
                    // A chapter with no mapping keeps its source ChapterID. This differs from
                    // TaskItemID below, which is cleared in that case.
                    if (xItem.ChapterID!=null && ChapterMapping.Any() && ChapterMapping.ContainsKey(xItem.ChapterID.Value))
                    {
                        xItem.ChapterID = ChapterMapping[xItem.ChapterID.Value];
                    }
                    // A task item link with no mapping is set to null rather than kept. For
                    // example, with TaskItemMapping {7→30}, TaskItemID 7 becomes 30 and TaskItemID
                    // 8 becomes null.
                    if (xItem.TaskItemID!=null)
                    {
                        if (TaskItemMapping.Any() && TaskItemMapping.ContainsKey(xItem.TaskItemID.Value))
                        {
                            xItem.TaskItemID = TaskItemMapping[xItem.TaskItemID.Value];
                        }
                        else
                        {
                            xItem.TaskItemID = null;
                        }
                    }
                    

                    // The comparison uses the ReportID after it has been mapped above, so the
                    // logged ID is the target report's ID.
                    if (lLastAddedReport != xItem.ReportID)
                    {
                        lLastAddedReport = xItem.ReportID;
                        aEnvironment.Log(ErrorLogLevel.Informational, "GartetixXProjectImport", $"Importing ReportItems for ReportID: {lLastAddedReport}", null);
                    }
                    

                    // An item status with no mapping keeps its source ID, and a null status stays
                    // null.
                    if (xItem.ItemStatusID != null && ReportItemStatusMapping.Any() &&
                        ReportItemStatusMapping.ContainsKey(xItem.ItemStatusID.Value))
                    {
                        xItem.ItemStatusID = ReportItemStatusMapping[xItem.ItemStatusID.Value];
                    }


                    // Clear the predecessor, both key and navigation, so the first insert does not
                    // carry source-database IDs. The old value is kept in lPredecessorID[i] and is
                    // translated after the save.
                    xItem.PredecessorID = null;
                    xItem.Predecessor = null;

                    // All three audit fields name the importing user. DeletedByID is overwritten
                    // only when it is already set, so a row that was not deleted stays undeleted.
                    xItem.CreatedByID = aEnvironment.CurrentUser.UserID;
                    xItem.LastModifiedByID = aEnvironment.CurrentUser.UserID;

                    if (xItem.DeletedByID.HasValue)
                    {
                        xItem.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }
                }
                // After SaveChanges, the database-generated keys are written back into each item's
                // ReportItemID, and the next loop reads them from there.
                aWritingContext.ReportItems.AddRange(lReportItems);
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();


                // Pairs each saved item with its source predecessor ID so the predecessor can be
                // translated once ReportItemMapping is complete.
                Dictionary<ReportItem, int?> lPreds = new Dictionary<ReportItem, int?>();
                i = 0;
                foreach (ReportItem xItem in lReportItems)
                {
                    // Map each source ReportItemID to the key the database assigned on the first
                    // SaveChanges. lOldIDs is filled in list order and the list is not reordered
                    // between the two loops, so index i pairs each new key with its old one; for
                    // example old 57 saved as new 812 gives ReportItemMapping[57] = 812. Adding an
                    // old ID that is already mapped throws.
                    ReportItemMapping.Add(lOldIDs[i], xItem.ReportItemID);
                    lPreds.Add(xItem, lPredecessorID[i]);
                    i++;
                    // Records the new keys of items whose stored string lists are non-blank. Their
                    // contents can only be remapped after the image and involved imports further
                    // down.
                    if (!string.IsNullOrWhiteSpace(xItem.HistoricItemIdsToNotPrintImagesAsString))
                    {
                        lItemIDsWithImageIDs.Add(xItem.ReportItemID);
                    }
                    if (!string.IsNullOrWhiteSpace(xItem.HistoricInvolvedIdsToBeCrossedThroughDateTimeAsString))
                    {
                        lItemIDsWithInvolvedIDs.Add(xItem.ReportItemID);
                    }
                }

                // Predecessors can only be resolved after every item in this batch has its new
                // key, which is why the links were cleared before the first save and are re-set
                // here for a second save. A predecessor, root or parent outside the imported
                // reports has no copy, so that link is left cleared.
                foreach (ReportItem xItem in lReportItems)
                {
                    // The predecessor is restored only when the source value is positive and was
                    // copied in this batch. For example, source predecessor 57 with mapping 57→812
                    // gives 812. Otherwise PredecessorID stays null from the first loop.
                    if (lPreds[xItem] != null && lPreds[xItem] > 0 && ReportItemMapping.ContainsKey(lPreds[xItem].Value))
                        xItem.PredecessorID = ReportItemMapping[lPreds[xItem].Value];
                    // RootID and ParentReportItemID keep their source values through the first
                    // save and are translated here. A positive ID without a mapping becomes null,
                    // and values of 0 or less are left as they are.
                    if (xItem.RootID != null && xItem.RootID > 0)
                        xItem.RootID = ReportItemMapping.ContainsKey(xItem.RootID.Value) ? ReportItemMapping[xItem.RootID.Value] : (int?)null;
                    if (xItem.ParentReportItemID != null && xItem.ParentReportItemID > 0)
                        xItem.ParentReportItemID = ReportItemMapping.ContainsKey(xItem.ParentReportItemID.Value) ? ReportItemMapping[xItem.ParentReportItemID.Value] : (int?)null;
                    // The string form is tested but the set form is rebuilt, using new keys and
                    // dropping IDs without a mapping. For example, {57, 60} with only 57→812
                    // mapped becomes {812}, and the HashSet also removes duplicates.
                    if (!string.IsNullOrWhiteSpace(xItem.HistoricItemIdsToNotBePrintedAsString) && ReportItemMapping.Any())
                        {
                        var lItemIds = new List<int>();
                        foreach (var xVal in xItem.HistoricItemIdsNotToBePrinted)
                        {
                            if (ReportItemMapping.ContainsKey(xVal))
                            {
                                lItemIds.Add(ReportItemMapping[xVal]);
                            }
                        }
                        xItem.HistoricItemIdsNotToBePrinted = new HashSet<int>(lItemIds);
                    }
                }

                // The second save writes the translated links. Both contexts are then detached
                // before the child imports read and write again.
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();
                aReadingContext.DetachAll();
                lReportItems = null;

                //insert histories


                Import_Project_ReportItemComments(aEnvironment, aImportSourcePath, lOldID, aReadingContext, aWritingContext);
                // Comments, logs and images are imported here. Each receives the source item IDs
                // and translates them through ReportItemMapping, which is why they run after both
                // saves.
                Import_Project_ReportItemLogs(aEnvironment, aImportSourcePath, lOldID, aReadingContext, aWritingContext);
                Import_Project_ReportItemImages(aEnvironment, aImportSourcePath, lOldID, aReadingContext, aWritingContext);
                // The image fixup runs only when ReportItemImageMapping has entries after the
                // images step. Otherwise the stored image ID lists are left holding source IDs.
                if (ReportItemImageMapping.Any())
                {
                    // A fresh Guid tags the search values written for this fixup, so the query
                    // below selects only rows inserted here.
                    Guid lGuid = Guid.NewGuid();

                    // The IDs are written as SearchValue rows on the writing context's own
                    // connection and current transaction. The ReportItems query then filters
                    // through a subquery over those rows instead of embedding every ID in the SQL.
                    SearchValue.InsertData(lGuid, lItemIDsWithImageIDs, aWritingContext.Database.Connection, aWritingContext.Database.CurrentTransaction);
                    var searchvalues = aWritingContext.SearchValues.Where(sv => sv.Guid == lGuid).Select(sv => sv.IntValue);
                    // The items are reloaded from the writing context, so they carry their new
                    // keys and are tracked for the update below.
                    lReportItems = aWritingContext.ReportItems.Where(s => searchvalues.Contains(s.ReportItemID)).ToList();

                    foreach (ReportItem xItem in lReportItems)
                    {
                        var lItemIds = new List<int>();
                        // Each stored image ID is replaced through ReportItemImageMapping, and IDs
                        // without a mapping are dropped. For example, {5, 6} with only 5→40 mapped
                        // becomes {40}.
                        foreach (var xVal in xItem.HistoricItemIdsToNotPrintImages)
                        {
                            if (ReportItemImageMapping.ContainsKey(xVal))
                            {
                                lItemIds.Add(ReportItemImageMapping[xVal]);
                            }
                        }
                        xItem.HistoricItemIdsToNotPrintImages = new HashSet<int>(lItemIds);
                        // Setting the state to Modified explicitly ensures the reassigned set is
                        // saved. This state marks every property of the entity as changed.
                        aWritingContext.Entry(xItem).State = EntityState.Modified;
                    }

                    // A single save covers all remapped items, and then both contexts are detached
                    // again.
                    aWritingContext.SaveChanges();
                    lReportItems = null;
                    aWritingContext.DetachAll();
                    aReadingContext.DetachAll();

                }

                // Attribute values, documents and involved entities are imported after the image
                // fixup, using the same source item ID list.
                Import_Project_ReportItemAttributeValues(aEnvironment, aImportSourcePath, lOldID, aReadingContext, aWritingContext);
                Import_Project_ReportItemDocuments(aEnvironment, aImportSourcePath, lOldID, aReadingContext, aWritingContext);
                Import_Project_InvolvedEntities(aEnvironment, aImportSourcePath, lOldID, aReadingContext, aWritingContext);
                // The same pattern as the image fixup, applied to the involved ID lists through
                // InvolvedMapping. It runs only when that mapping has entries after the involved
                // import.
                if (InvolvedMapping.Any())
                {
                    Guid lGuid = Guid.NewGuid();

                    SearchValue.InsertData(lGuid, lItemIDsWithInvolvedIDs, aWritingContext.Database.Connection, aWritingContext.Database.CurrentTransaction);
                    var searchvalues = aWritingContext.SearchValues.Where(sv => sv.Guid == lGuid).Select(sv => sv.IntValue);
                    lReportItems = aWritingContext.ReportItems.Where(s => searchvalues.Contains(s.ReportItemID)).ToList();

                    foreach (ReportItem xItem in lReportItems)
                    {
                        var lItemIds = new List<int>();
                        // Each stored involved ID is translated, and IDs without a mapping are
                        // dropped. For example, {11, 12} with only 12→90 mapped becomes {90}.
                        foreach (var xVal in xItem.HistoricInvolvedIdsToBeCrossedThroughDateTime)
                        {
                            if (InvolvedMapping.ContainsKey(xVal))
                            {
                                lItemIds.Add(InvolvedMapping[xVal]);
                            }
                        }
                        xItem.HistoricInvolvedIdsToBeCrossedThroughDateTime = new HashSet<int>(lItemIds);
                        aWritingContext.Entry(xItem).State = EntityState.Modified;
                    }

                    aWritingContext.SaveChanges();
                    lReportItems = null;
                    aWritingContext.DetachAll();
                    aReadingContext.DetachAll();

                }

            }
            catch (Exception ex)
            {
                // The exception is logged and then rethrown unchanged, so the caller decides how
                // to handle the failure.
                aEnvironment.Log(ErrorLogLevel.Fatal, "GartetixXProjectImport.Import_Project_ReportItems",
                            "Error while importing ReportItems.", null);
                throw;
            }
        }

        /// <summary>
        /// Copies the logs of the given source report items. It loads them untracked, filters them
        /// in memory, translates ReportItemID and ReportID, restamps the audit users and writes
        /// them in one save. The call must come after ReportItemMapping is filled.
        /// </summary>
        static void Import_Project_ReportItemLogs(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceReportItemIDs, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Informational, "GartetixXExport.Import_Project_ReportItemLogs",
                    "Started", null);

                // AsNoTracking leaves the loaded rows unattached to the reading context, so they
                // can be added to the writing context as new rows.
                List<ReportItemLog> lReportItemLogs = aReadingContext.ReportItemLogs.AsNoTracking().ToList();
                lReportItemLogs.RemoveAll((ReportItemLog x) => !aSourceReportItemIDs.Contains(x.ReportItemID));

                foreach (ReportItemLog xItem in lReportItemLogs)
                {
                    // A ReportItemID with no mapping keeps its source value.
                    if (ReportItemMapping.Any() && ReportItemMapping.ContainsKey(xItem.ReportItemID))
                    {
                        xItem.ReportItemID = ReportItemMapping[xItem.ReportItemID];
                    }

                    // Log rows carry their own ReportID, which is translated separately from the
                    // item through ReportMapping.
                    if (ReportMapping.Any() && ReportMapping.ContainsKey(xItem.ReportID))
                    {
                        xItem.ReportID = ReportMapping[xItem.ReportID];
                    }

                    xItem.CreatedByID = aEnvironment.CurrentUser.UserID;
                    xItem.LastModifiedByID = aEnvironment.CurrentUser.UserID;

                    if (xItem.DeletedByID.HasValue)
                    {
                        xItem.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }

                    aWritingContext.ReportItemLogs.Add(xItem);
                }

                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();
                aReadingContext.DetachAll();
            }
            catch (Exception ex)
            {
                aEnvironment.Log(ErrorLogLevel.Fatal, "XControllerLaptopImport.Import_Project_ReportItemLogs",
                            "Error while importing ReportItemLogs.", null);
                throw;
            }
        }

        /// <summary>
        /// Import the ReportItemComments
        /// </summary>
        /// <param name="aImportSourcePath"></param>
        /// <param name="aReadingContext"></param>
        /// <param name="aWritingContext"></param>
        public static void Import_Project_ReportItemComments(CurrentUserEnvironment aEnvironment, string aImportSourcePath,
   IEnumerable<int> aSourceReportItemIDs, Entities aReadingContext, Entities aWritingContext)
        {
            // Copies the comments of the given source report items in the same way as the logs,
            // but translates only ReportItemID before a single save.
            try
            {
                aEnvironment.Log(ErrorLogLevel.Informational, "GartetixXProjectImport",
                    String.Format($"Importing ReportItemComments."), null);

                List<ReportItemComment> lReportItemComments = new List<ReportItemComment>();
                // The whole comments table is read untracked and then narrowed to the given source
                // item IDs in memory.
                lReportItemComments = aReadingContext.ReportItemComments.AsNoTracking().ToList();
                lReportItemComments.RemoveAll((ReportItemComment x) => !aSourceReportItemIDs.Contains(x.ReportItemID));

                foreach (ReportItemComment xReportItemComment in lReportItemComments)
                {
                    // A comment whose item has no mapping keeps its source ReportItemID.
                    if (ReportItemMapping.Any() && ReportItemMapping.ContainsKey(xReportItemComment.ReportItemID))
                    {
                        xReportItemComment.ReportItemID = ReportItemMapping[xReportItemComment.ReportItemID];
                    }

                    xReportItemComment.CreatedByID = aEnvironment.CurrentUser.UserID;
                    xReportItemComment.LastModifiedByID = aEnvironment.CurrentUser.UserID;

                    if (xReportItemComment.DeletedByID.HasValue)
                    {
                        xReportItemComment.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }

                    aWritingContext.ReportItemComments.Add(xReportItemComment);
                }


                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();
                aReadingContext.DetachAll();
            }
            catch (Exception ex)
            {
                aEnvironment.Log(ErrorLogLevel.Fatal, "GartetixXProjectImport.Import_Project_ReportItemComments",
                            "Error while importing ReportItemComments.", null);
                throw;
            }
        }


        /// <summary>
        /// Import the ReportItemAttributeValues
        /// </summary>
        /// <param name="aImportSourcePath"></param>
        /// <param name="aReadingContext"></param>
        /// <param name="aWritingContext"></param>
        public static void Import_Project_ReportItemAttributeValues(CurrentUserEnvironment aEnvironment, string aImportSourcePath,
   IEnumerable<int> aSourceReportItemIDs, Entities aReadingContext, Entities aWritingContext)
        {
            // Copies the non-image attribute values of the given source report items. It
            // translates item, option and attribute IDs before a single save.
            try
            {
                aEnvironment.Log(ErrorLogLevel.Informational, "GartetixXProjectImport",
                    String.Format($"Importing ReportItemAttributeValues."), null);

                List<ReportItemAttributeValue> lReportItemAttributeValues = new List<ReportItemAttributeValue>();

                // The Attribute is included because its data type drives the option mapping below.
                // Values of Image-type attributes are excluded at query time.
                lReportItemAttributeValues =
                    aReadingContext.ReportItemAttributeValues.AsNoTracking()
                    .Include(s => s.Attribute).Where(x => x.Attribute.AttributeDataType != AttributeDataType.Image).ToList();
                lReportItemAttributeValues.RemoveAll((ReportItemAttributeValue x) => !aSourceReportItemIDs.Contains(x.ReportItemID));

                foreach (ReportItemAttributeValue xItem in lReportItemAttributeValues)
                {
                    if (ReportItemMapping.Any() && ReportItemMapping.ContainsKey(xItem.ReportItemID))
                    {
                        xItem.ReportItemID = ReportItemMapping[xItem.ReportItemID];
                    }

                    


                    // Select and CheckBox values are always checked here, and MultiSelect values
                    // only when AttributeOptionMapping has entries. For example, Value "12" with
                    // mapping 12→88 becomes Value "88" with AttributeOptionID 88. A value that is
                    // not a single integer or has no mapping keeps its text, but AttributeOptionID
                    // is cleared.
                    if (xItem.Attribute.AttributeDataType == AttributeDataType.Select || xItem.Attribute.AttributeDataType == AttributeDataType.CheckBox || (xItem.Attribute.AttributeDataType == AttributeDataType.MultiSelect && AttributeOptionMapping.Any()))
                    {
                        int lAttributeOptionID = 0;
                        if (int.TryParse(xItem.Value, out lAttributeOptionID) && AttributeOptionMapping.ContainsKey(lAttributeOptionID))
                        {
                            xItem.Value = AttributeOptionMapping[lAttributeOptionID].ToString();
                            xItem.AttributeOptionID = AttributeOptionMapping[lAttributeOptionID];
                        }
                        else
                        {
                            xItem.AttributeOptionID = null;
                        }
                    }

                    xItem.CreatedByID = aEnvironment.CurrentUser.UserID;
                    xItem.LastModifiedByID = aEnvironment.CurrentUser.UserID;

                    if (xItem.DeletedByID.HasValue)
                    {
                        xItem.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }
                    // The included Attribute is cleared after its type has been read. Otherwise
                    // adding the value would also add the source Attribute to the writing context.
                    xItem.Attribute = null;
                    // An attribute with no mapping keeps its source AttributeID.
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(xItem.AttributeID))
                    {
                        xItem.AttributeID = AttributeMapping[xItem.AttributeID];
                    }
                    aWritingContext.ReportItemAttributeValues.Add(xItem);
                }

                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();
                aReadingContext.DetachAll();
            }
            catch (Exception ex)
            {
                aEnvironment.Log(ErrorLogLevel.Fatal, "GartetixXProjectImport.Import_Project_ReportItemAttributeValues",
                            "Error while importing ReportItemAttributeValues.", null);
                throw;
            }
        }



        /// <summary>
        /// Import the ReportItemDocuments
        /// </summary>
        /// <param name="aImportSourcePath"></param>
        /// <param name="aReadingContext"></param>
        /// <param name="aWritingContext"></param>
        public static void Import_Project_ReportItemDocuments(CurrentUserEnvironment aEnvironment, string aImportSourcePath,
   IEnumerable<int> aSourceReportItemIDs, Entities aReadingContext, Entities aWritingContext)
    {
        // Binary documents are imported before the loop, and BinaryDocumentMapping is read only
        // after that call returns.
        try
        {
            aEnvironment.Log(ErrorLogLevel.Informational, "GartetixXProjectImport",
                String.Format($"Importing ReportItemDocuments."), null);

            List<ReportItemDocument> lReportItemDocuments = new List<ReportItemDocument>();

            lReportItemDocuments =
                aReadingContext.ReportItemDocuments.AsNoTracking().ToList();
                lReportItemDocuments.RemoveAll((ReportItemDocument x) => !aSourceReportItemIDs.Contains(x.ReportItemID));
                // This is a deferred query over the in-memory list. It yields source IDs only
                // while it is enumerated before the loop below rewrites BinaryDocumentID.
                var lBinaryDocuments = lReportItemDocuments.Where(x=>x.BinaryDocumentID.HasValue).Select(c=>c.BinaryDocumentID.Value);
                Import_Project_BinaryDocuments(aEnvironment, aImportSourcePath, lBinaryDocuments, aReadingContext, aWritingContext);

            foreach (ReportItemDocument xItem in lReportItemDocuments)
            {
                if (ReportItemMapping.Any() && ReportItemMapping.ContainsKey(xItem.ReportItemID))
                {
                    xItem.ReportItemID = ReportItemMapping[xItem.ReportItemID];
                }


                // A binary document ID with no mapping keeps its source value, and a null ID stays
                // null.
                if(xItem.BinaryDocumentID.HasValue && BinaryDocumentMapping.Any())
                {
                    if ( BinaryDocumentMapping.ContainsKey(xItem.BinaryDocumentID.Value))
                    {
                        xItem.BinaryDocumentID = BinaryDocumentMapping[xItem.BinaryDocumentID.Value];
                    }
                }

                xItem.CreatedByID = aEnvironment.CurrentUser.UserID;
                xItem.LastModifiedByID = aEnvironment.CurrentUser.UserID;

                if (xItem.DeletedByID.HasValue)
                {
                    xItem.DeletedByID = aEnvironment.CurrentUser.UserID;
                }

                aWritingContext.ReportItemDocuments.Add(xItem);
            }

            // All document rows are written in one save, and then both contexts are detached.
            aWritingContext.ChangeTracker.DetectChanges();
            aWritingContext.SaveChanges();
            aWritingContext.DetachAll();
            aReadingContext.DetachAll();
        }
        catch (Exception ex)
        {
            // The error is logged at Fatal level and then rethrown to the caller.
            aEnvironment.Log(ErrorLogLevel.Fatal, "GartetixXProjectImport.Import_Project_ReportItemDocuments",
                        "Error while importing ReportItemDocuments.", null);
            throw;
        }
    }
    }
}
