/*
 * Copies report item images from the reading context into the writing context, then removes images
 * that the reading side no longer has. It first loads the images created in laptop mode and those
 * changed in laptop mode but not created there. For both groups it rewrites the report item,
 * binary image and user foreign keys through the class's static mapping dictionaries, then queues
 * the created images as inserts and the changed ones as updates. Next it collects the affected
 * report item IDs and deletes writing-side images for those items that are missing from the
 * reading context. One final SaveChanges call writes all of this.
 */
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Security;
using System.Runtime.CompilerServices;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        private static void Import_LaptopMode_ReportItemImages(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Event, "GartetixXExport.Import_LaptopMode_ReportItemImages", "Started");

                // AsNoTracking leaves these entities untracked by the reading context, so the
                // writing context can take them over by Add or Attach.
                List<ReportItemImage> laptopItemImages = aReadingContext.ReportItemImages.AsNoTracking()
                .Where(x => x.CreatedInLaptopMode == true).ToList(); ;

                List<ReportItemImage> laptopChangedItemImages = aReadingContext.ReportItemImages.AsNoTracking()
               .Where(x => x.ChangedInLaptopMode == true && (x.CreatedInLaptopMode == false)).ToList(); ;

                foreach (ReportItemImage lRII in laptopItemImages)
                {
                    // The key is remapped only when the mapping has an entry for it. For example,
                    // if report item 5 maps to 120, the image now points at 120. IDs with no entry
                    // are kept unchanged.
                    if ((ReportItemMapping.Any()) && (ReportItemMapping.ContainsKey(lRII.ReportItemID)))
                    {
                        lRII.ReportItemID = ReportItemMapping[lRII.ReportItemID];
                    }
                    // The nullable IDs are cast to Int32 only after the null check, so images
                    // without a binary image or user reference skip the lookup.
                    if (lRII.BinaryImageID != null)
                    {
                        if ((BinaryImageMapping.Any()))
                            if ((BinaryImageMapping.ContainsKey((Int32)lRII.BinaryImageID)))
                            {
                                lRII.BinaryImageID = BinaryImageMapping[(Int32)lRII.BinaryImageID];
                            }
                    }
                    if ((lRII.CreatedByID != null))
                        if ((UserMapping.Any()))
                            if ((UserMapping.ContainsKey((Int32)lRII.CreatedByID)))
                            {
                                lRII.CreatedByID = UserMapping[(Int32)lRII.CreatedByID];
                            }
                    if ((lRII.LastModifiedByID != null))
                        if ((UserMapping.Any()))
                            if ((UserMapping.ContainsKey((Int32)lRII.LastModifiedByID)))
                            {
                                lRII.LastModifiedByID = UserMapping[(Int32)lRII.LastModifiedByID];
                            }
                    if ((lRII.DeletedByID != null))
                        if ((UserMapping.Any()))
                            if ((UserMapping.ContainsKey((Int32)lRII.DeletedByID)))
                            {
                                lRII.DeletedByID = UserMapping[(Int32)lRII.DeletedByID];
                            }

                    // Setting the state to Added makes SaveChanges insert these rows, including
                    // the remapped keys.
                    aWritingContext.ReportItemImages.Add(lRII);
                    aWritingContext.Entry(lRII).State = EntityState.Added;
                }
                foreach (ReportItemImage lRII in laptopChangedItemImages)
                {
                    if ((ReportItemMapping.Any()) && (ReportItemMapping.ContainsKey(lRII.ReportItemID)))
                    {
                        lRII.ReportItemID = ReportItemMapping[lRII.ReportItemID];
                    }
                    if (lRII.BinaryImageID != null)
                    {
                        if ((BinaryImageMapping.Any()))
                            if ((BinaryImageMapping.ContainsKey((Int32)lRII.BinaryImageID)))
                            {
                                lRII.BinaryImageID = BinaryImageMapping[(Int32)lRII.BinaryImageID];
                            }
                    }
                    if ((lRII.CreatedByID != null))
                        if ((UserMapping.Any()))
                            if ((UserMapping.ContainsKey((Int32)lRII.CreatedByID)))
                            {
                                lRII.CreatedByID = UserMapping[(Int32)lRII.CreatedByID];
                            }
                    if ((lRII.LastModifiedByID != null))
                        if ((UserMapping.Any()))
                            if ((UserMapping.ContainsKey((Int32)lRII.LastModifiedByID)))
                            {
                                lRII.LastModifiedByID = UserMapping[(Int32)lRII.LastModifiedByID];
                            }
                    if ((lRII.DeletedByID != null))
                        if ((UserMapping.Any()))
                            if ((UserMapping.ContainsKey((Int32)lRII.DeletedByID)))
                            {
                                lRII.DeletedByID = UserMapping[(Int32)lRII.DeletedByID];
                            }

                    // Attach followed by Modified makes SaveChanges issue an update for the row
                    // with this key, without first loading it from the writing database.
                    aWritingContext.ReportItemImages.Attach(lRII);
                    aWritingContext.Entry(lRII).State = EntityState.Modified;
                }

                // These IDs come from the reading side, so they must go through ReportItemMapping
                // before they can match rows on the writing side.
                List<int> laptopModeItems = aReadingContext.ReportItems
                    .Where(s => s.CreatedInLaptopMode == true)
                    .Select(ri => ri.ReportItemID)
                    .ToList();

                // Changed items keep their IDs. Mapped IDs of created items are appended below.
                // For example, created item 5 mapped to 120 adds 120, while a created item with no
                // mapping is left out.
                List<int> laptopModeItemList = aReadingContext.ReportItems
                    .Where(x => x.ChangedInLaptopMode == true && (x.CreatedInLaptopMode == false))
                    .Select(ri => ri.ReportItemID)
                    .ToList();

                foreach (int lCurrentReportItemID in laptopModeItems)
                {
                    if ((ReportItemMapping.Any()) && (ReportItemMapping.ContainsKey(lCurrentReportItemID)))
                    {
                        laptopModeItemList.Add(ReportItemMapping[lCurrentReportItemID]);
                    }
                }

                Guid lGuid = Guid.NewGuid();
                // The IDs are stored as SearchValues rows tagged with a fresh Guid, so the filter
                // below can match against a table instead of an in-memory list. The rows go
                // through the writing context's connection and transaction, so that query can see
                // them.
                SearchValue.InsertData(lGuid, laptopModeItemList, aWritingContext.Database.Connection, aWritingContext.Database.CurrentTransaction);

                // This query is deferred. It runs only inside the ToList below, which must happen
                // before DeleteData removes the tagged rows.
                IQueryable<int> lSearchvalues = aWritingContext.SearchValues.Where(sv => sv.Guid == lGuid).Select(sv => sv.IntValue);

                List<int> lReportItemImageIDs = new List<int>();

                // The query reads the database, so images added above but not yet saved are not in
                // this list.
                lReportItemImageIDs = aWritingContext.ReportItemImages
                    .Where(ri => lSearchvalues.Contains(ri.ReportItemID))
                    .Select(ri => ri.ReportItemImageID).ToList();

                SearchValue.DeleteData(lGuid, aWritingContext.Database.Connection, aWritingContext.Database.CurrentTransaction);

                foreach (int lCurrentReportItemImageID in lReportItemImageIDs)
                {
                    // A writing-side image is deleted when the reading context has no image with
                    // the same ID.
                    if (!aReadingContext.ReportItemImages.Any(ri => ri.ReportItemImageID == lCurrentReportItemImageID))
                    {
                        ReportItemImage lDeleteRII = aWritingContext.ReportItemImages.Where(ri => ri.ReportItemImageID == lCurrentReportItemImageID).FirstOrDefault();
                        if ((lDeleteRII) != null)
                        {
                            XControllerDelete.DeleteEntity(aEnvironment, lDeleteRII, aWritingContext, true, true, false);
                        }
                    }
                }
                // Inserts, updates and deletions are all written in this single call.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                // The error is logged and then rethrown unchanged. If the failure comes before
                // SaveChanges, the tracked changes are not written.
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_ReportItemImages", "Error while importing ReportItemImages.");
                throw;
            }
        }
    }
}
