/*
 * Copies report items from a laptop database into a target database, inserting the items created
 * offline and updating the items changed offline. Created items are inserted in passes. Each pass
 * takes the items whose root, predecessor and parent are already available, rewrites their
 * references through the static ID mappings and saves. It then records each laptop ID against the
 * target's ID in ReportItemMapping, so later passes can translate references. Changed items keep
 * their IDs, get the same translation, and are written back as full-row updates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        /// <summary>
        /// Laptop-to-target ID translations. Every lookup in this method leaves an ID unchanged
        /// when it has no entry. Being static, the entries outlast a single call.
        /// </summary>
        private static Dictionary<int, int> ChapterMapping = new Dictionary<int, int>();
        /// <summary>
        /// Filled below with one entry per inserted item, keyed by its laptop ID; Dictionary.Add
        /// throws ArgumentException on a key already present.
        /// </summary>
        private static Dictionary<int, int> ReportItemMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> ReportItemStatusMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> ReportMapping = new Dictionary<int, int>();

        /// <summary>
        /// Read for both created and changed items; for changed items an entry here takes
        /// precedence over the target's current task item.
        /// </summary>
        private static Dictionary<int, int> TaskItemMapping = new Dictionary<int, int>();

        private static void Import_LaptopMode_ReportItems(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXExport.Import_LaptopMode_ReportItems", "Started");

                // AsNoTracking leaves these entities untracked by the reading context, so they can
                // be added to or attached in the writing context. The two lists are disjoint: an
                // item both created and changed offline is only inserted.
                List<ReportItem> lReportItemsCreatedInLaptop = aReadingContext.ReportItems.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
                List<ReportItem> lReportItemsChangedInLaptop = aReadingContext.ReportItems.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();

                // Same list instance, not a copy: removing from lCreatedReportItems also empties
                // lReportItemsCreatedInLaptop.
                List<ReportItem> lCreatedReportItems = lReportItemsCreatedInLaptop;

                // Retrieve the task items of the changed report items in the target database using SearchValue.
                Guid guid = Guid.NewGuid();
                // Changed items are looked up under the same ReportItemID in the target. The IDs
                // are stored as SearchValue rows under a fresh Guid, on the writing context's
                // connection and transaction, so the query below can filter on them.
                SearchValue.InsertData(guid, lReportItemsChangedInLaptop.Select(s => s.ReportItemID), aWritingContext.Database.Connection, aWritingContext.Database.CurrentTransaction);
                var reportItemIDs = aWritingContext.SearchValues.Where(s => s.Guid == guid).Select(s => s.IntValue);
                // The reportItemIDs query only runs here, inside ToDictionary, which is why the
                // search rows may be deleted only afterwards. Target rows whose TaskItemID is null
                // get no entry.
                Dictionary<int, int> lChangedTaskItemMapping = aWritingContext.ReportItems.AsNoTracking().Where(x => x.TaskItemID != null && reportItemIDs.Contains(x.ReportItemID)).ToDictionary(x => x.ReportItemID, x => x.TaskItemID.Value);
                SearchValue.DeleteData(guid, aWritingContext.Database.Connection, aWritingContext.Database.CurrentTransaction);

                // Laptop IDs, not target IDs, of items inserted by earlier passes; the readiness
                // test compares laptop references against this list.
                List<int> lAlreadyAddedReportItemIDs = new List<int>();

                // Each pass inserts at least one item or throws, so the loop ends. Example: laptop
                // item 7 has RootID 3, and 3 was also created offline with no root. Pass one
                // inserts 3, which gets, say, 120 and the entry 3→120. Pass two inserts 7 with
                // RootID rewritten to 120.
                while (lCreatedReportItems.Any())
                {
                    // An item is ready when each of RootID, PredecessorID and ParentReportItemID
                    // meets one of three conditions. It is null, names an item inserted in an
                    // earlier pass, or names a target row that is not a pending laptop-created
                    // item. Each test may query both databases, per item and per pass.
                    List<ReportItem> lTempReportItemsToAdd = lCreatedReportItems.Where(c =>
                    {
                        if (c.RootID == null || (c.RootID != null && lAlreadyAddedReportItemIDs.Contains(c.RootID.Value) || (c.RootID != null && (!aReadingContext.ReportItems.Any(er => er.ReportItemID == c.RootID.Value && er.CreatedInLaptopMode) && aWritingContext.ReportItems.Any(er => er.ReportItemID == c.RootID.Value)))))
                        {
                            if (c.PredecessorID == null || (c.PredecessorID != null && lAlreadyAddedReportItemIDs.Contains(c.PredecessorID.Value) || (c.PredecessorID != null && (!aReadingContext.ReportItems.Any(er => er.ReportItemID == c.PredecessorID.Value && er.CreatedInLaptopMode) && aWritingContext.ReportItems.Any(er => er.ReportItemID == c.PredecessorID.Value)))))
                            {
                                if (c.ParentReportItemID != null)
                                {
                                    if (!c.ParentReportItemID.HasValue || !lAlreadyAddedReportItemIDs.Contains(c.ParentReportItemID.Value))
                                    {
                                        if (c.ParentReportItemID != null)
                                        {
                                            // Parent not inserted yet: the item is ready only if
                                            // the parent is an existing target row, not a
                                            // laptop-created one still waiting.
                                            return (!aReadingContext.ReportItems.Any(er => er.ReportItemID == c.ParentReportItemID.Value && er.CreatedInLaptopMode) && aWritingContext.ReportItems.Any(er => er.ReportItemID == c.ParentReportItemID.Value));
                                        }
                                    }
                                }
                                return true;
                            }
                        }
                        // Root or predecessor is not available yet; the item waits for a later
                        // pass.
                        return false;
                    }).ToList();

                    // Captured before SaveChanges, while ReportItemID still holds the laptop
                    // value.
                    int[] lTempReportItemToAddIds = lTempReportItemsToAdd.Select(x => x.ReportItemID).ToArray();

                    if (!lTempReportItemsToAdd.Any())
                    {
                        // No pending item is ready. Two items may refer to each other, or one may
                        // refer to an item that is neither inserted nor present in the target. The
                        // message lists the remaining laptop IDs.
                        throw new InvalidOperationException(ErrorLogger.ErrorCode(ErrorCodes.NonValidOperationException) + "Invalid state: tempReportItemsToAdd empty, createdReportItems still containing following items: " + string.Join(",", lCreatedReportItems.Select(s => s.ReportItemID)));
                    }
                    foreach (ReportItem lReportItem in lTempReportItemsToAdd)
                    {
                        // Each reference below is translated only when its dictionary has the key;
                        // otherwise the laptop value is kept.
                        if (ReportMapping.Any() && ReportMapping.ContainsKey(lReportItem.ReportID))
                        {
                            lReportItem.ReportID = ReportMapping[lReportItem.ReportID];
                        }
                        if (lReportItem.ChapterID.HasValue && ChapterMapping.Any())
                        {
                            if (ChapterMapping.ContainsKey(lReportItem.ChapterID.Value))
                            {
                                lReportItem.ChapterID = ChapterMapping[lReportItem.ChapterID.Value];
                            }
                        }
                        if (lReportItem.TaskItemID.HasValue && TaskItemMapping.Any())
                        {
                            if (TaskItemMapping.ContainsKey(lReportItem.TaskItemID.Value))
                            {
                                lReportItem.TaskItemID = TaskItemMapping[lReportItem.TaskItemID.Value];
                            }
                        }
                        if (lReportItem.ItemStatusID.HasValue && ReportItemStatusMapping.Any())
                        {
                            if (ReportItemStatusMapping.ContainsKey(lReportItem.ItemStatusID.Value))
                            {
                                lReportItem.ItemStatusID = ReportItemStatusMapping[lReportItem.ItemStatusID.Value];
                            }
                        }
                        // Readiness guaranteed these references are available. Only IDs already in
                        // ReportItemMapping (items inserted in earlier passes) are rewritten; IDs
                        // of pre-existing target rows pass through unchanged.
                        if (lReportItem.RootID.HasValue && ReportItemMapping.Any())
                        {
                            if (ReportItemMapping.ContainsKey(lReportItem.RootID.Value))
                            {
                                lReportItem.RootID = ReportItemMapping[lReportItem.RootID.Value];
                            }
                        }
                        if (lReportItem.ParentReportItemID.HasValue && ReportItemMapping.Any())
                        {
                            if (ReportItemMapping.ContainsKey(lReportItem.ParentReportItemID.Value))
                            {
                                lReportItem.ParentReportItemID = ReportItemMapping[lReportItem.ParentReportItemID.Value];
                            }
                        }
                        if (lReportItem.PredecessorID.HasValue && ReportItemMapping.Any())
                        {
                            if (ReportItemMapping.ContainsKey(lReportItem.PredecessorID.Value))
                            {
                                lReportItem.PredecessorID = ReportItemMapping[lReportItem.PredecessorID.Value];
                            }
                        }
                        // User references go through UserMapping, which this method only reads.
                        if (lReportItem.CreatedByID.HasValue && UserMapping.Any())
                        {
                            if (UserMapping.ContainsKey(lReportItem.CreatedByID.Value))
                            {
                                lReportItem.CreatedByID = UserMapping[lReportItem.CreatedByID.Value];
                            }
                        }
                        if (lReportItem.LastModifiedByID.HasValue && UserMapping.Any())
                        {
                            if (UserMapping.ContainsKey(lReportItem.LastModifiedByID.Value))
                            {
                                lReportItem.LastModifiedByID = UserMapping[lReportItem.LastModifiedByID.Value];
                            }
                        }
                        if (lReportItem.DeletedByID.HasValue && UserMapping.Any())
                        {
                            if (UserMapping.ContainsKey(lReportItem.DeletedByID.Value))
                            {
                                lReportItem.DeletedByID = UserMapping[lReportItem.DeletedByID.Value];
                            }
                        }

                        // The ID set is rebuilt: each ID found in ReportItemMapping is translated
                        // and every other ID is kept. Example: {5, 9} with the entry 5→130 becomes
                        // {130, 9}. The HashSet collapses IDs that end up equal.
                        if (!string.IsNullOrWhiteSpace(lReportItem.HistoricItemIdsToNotBePrintedAsString) && ReportItemMapping.Any())
                        {
                            List<int> lNewIds = new List<int>();
                            foreach (Int32 lReportItemId in lReportItem.HistoricItemIdsNotToBePrinted)
                            {
                                if (ReportItemMapping.ContainsKey(lReportItemId))
                                {
                                    lNewIds.Add(ReportItemMapping[lReportItemId]);
                                }
                                else
                                {
                                    lNewIds.Add(lReportItemId);
                                }
                            }
                            lReportItem.HistoricItemIdsNotToBePrinted = new HashSet<int>(lNewIds);
                        }

                        // Same translation for the set of items whose images are not printed.
                        if (!string.IsNullOrWhiteSpace(lReportItem.HistoricItemIdsToNotPrintImagesAsString) && ReportItemMapping.Any())
                        {
                            List<int> lNewIds = new List<int>();
                            foreach (Int32 lReportItemId in lReportItem.HistoricItemIdsToNotPrintImages)
                            {
                                if (ReportItemMapping.ContainsKey(lReportItemId))
                                {
                                    lNewIds.Add(ReportItemMapping[lReportItemId]);
                                }
                                else
                                {
                                    lNewIds.Add(lReportItemId);
                                }
                            }
                            lReportItem.HistoricItemIdsToNotPrintImages = new HashSet<int>(lNewIds);
                        }

                        aWritingContext.ReportItems.Add(lReportItem);
                        // The Added state makes SaveChanges insert the item as a new row.
                        aWritingContext.Entry(lReportItem).State = System.Data.Entity.EntityState.Added;
                        // Removes from the pending list, not from lTempReportItemsToAdd, which is
                        // being enumerated.
                        lCreatedReportItems.Remove(lReportItem);
                    }
                    // One save per pass. The next pass then sees these rows through
                    // aWritingContext.ReportItems.Any and can use their new IDs.
                    aWritingContext.SaveChanges();
                    // Laptop IDs, matching what the readiness test compares against.
                    lAlreadyAddedReportItemIDs.AddRange(lTempReportItemToAddIds);
                    // Read again after SaveChanges: where the target generates keys, ReportItemID
                    // now holds the target's ID. Pairing by index with the IDs captured before the
                    // save gives one mapping entry per inserted item.
                    int[] lNewReportItemIds = lTempReportItemsToAdd.Select(x => x.ReportItemID).ToArray();
                    for (int i = 0; i < lTempReportItemToAddIds.Length && i < lNewReportItemIds.Length; i++)
                    {
                        ReportItemMapping.Add(lTempReportItemToAddIds[i], lNewReportItemIds[i]);
                    }
                    // Their crossed-through involved IDs are mapped once the involved entities
                    // are imported.
                    CreatedReportItemIDsWithCrossedInvolved.AddRange(lTempReportItemsToAdd.Where(x => !string.IsNullOrWhiteSpace(x.HistoricInvolvedIdsToBeCrossedThroughDateTimeAsString)).Select(x => x.ReportItemID));
                }

                // Changed items already exist in the target under the same ReportItemID, so only
                // their references are translated.
                foreach (ReportItem lReportItem in lReportItemsChangedInLaptop)
                {
                    if (ReportMapping.Any() && ReportMapping.ContainsKey(lReportItem.ReportID))
                    {
                        lReportItem.ReportID = ReportMapping[lReportItem.ReportID];
                    }
                    if (lReportItem.ChapterID.HasValue && ChapterMapping.Any())
                    {
                        if (ChapterMapping.ContainsKey(lReportItem.ChapterID.Value))
                        {
                            lReportItem.ChapterID = ChapterMapping[lReportItem.ChapterID.Value];
                        }
                    }
                    // A mapped laptop task item wins. Otherwise the target's current TaskItemID
                    // for this report item is taken, or the laptop's when the target has none.
                    if (lReportItem.TaskItemID.HasValue && TaskItemMapping.Any() && TaskItemMapping.ContainsKey(lReportItem.TaskItemID.Value))
                    {
                        lReportItem.TaskItemID = TaskItemMapping[lReportItem.TaskItemID.Value];
                    }
                    else if (lReportItem.TaskItemID.HasValue && lChangedTaskItemMapping.Any() && lChangedTaskItemMapping.ContainsKey(lReportItem.ReportItemID))
                    {
                        // Takes the TaskItemID the target row currently holds, looked up by this
                        // item's own ReportItemID.
                        lReportItem.TaskItemID = lChangedTaskItemMapping[lReportItem.ReportItemID];
                    }
                    if (lReportItem.ItemStatusID.HasValue && ReportItemStatusMapping.Any())
                    {
                        if (ReportItemStatusMapping.ContainsKey(lReportItem.ItemStatusID.Value))
                        {
                            lReportItem.ItemStatusID = ReportItemStatusMapping[lReportItem.ItemStatusID.Value];
                        }
                    }
                    if (lReportItem.RootID.HasValue && ReportItemMapping.Any())
                    {
                        if (ReportItemMapping.ContainsKey(lReportItem.RootID.Value))
                        {
                            lReportItem.RootID = ReportItemMapping[lReportItem.RootID.Value];
                        }
                    }
                    if (lReportItem.ParentReportItemID.HasValue && ReportItemMapping.Any())
                    {
                        if (ReportItemMapping.ContainsKey(lReportItem.ParentReportItemID.Value))
                        {
                            lReportItem.ParentReportItemID = ReportItemMapping[lReportItem.ParentReportItemID.Value];
                        }
                    }
                    if (lReportItem.PredecessorID.HasValue && ReportItemMapping.Any())
                    {
                        if (ReportItemMapping.ContainsKey(lReportItem.PredecessorID.Value))
                        {
                            lReportItem.PredecessorID = ReportItemMapping[lReportItem.PredecessorID.Value];
                        }
                    }
                    if (lReportItem.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(lReportItem.CreatedByID.Value))
                        {
                            lReportItem.CreatedByID = UserMapping[lReportItem.CreatedByID.Value];
                        }
                    }
                    if (lReportItem.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(lReportItem.LastModifiedByID.Value))
                        {
                            lReportItem.LastModifiedByID = UserMapping[lReportItem.LastModifiedByID.Value];
                        }
                    }
                    if (lReportItem.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(lReportItem.DeletedByID.Value))
                        {
                            lReportItem.DeletedByID = UserMapping[lReportItem.DeletedByID.Value];
                        }
                    }

                    // Attach followed by Modified marks every property as changed. SaveChanges
                    // therefore overwrites all columns of the target row with the laptop values.
                    aWritingContext.ReportItems.Attach(lReportItem);
                    aWritingContext.Entry(lReportItem).State = System.Data.Entity.EntityState.Modified;
                }

                // A single save writes all changed items.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                // Logs and rethrows with throw; so the caller gets the original exception and
                // stack trace. Passes already saved are not undone here.
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_ReportItems", "Error while importing ReportItems.");
                throw;
            }
        }
    }
}
