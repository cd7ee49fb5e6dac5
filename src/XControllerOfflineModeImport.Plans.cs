/*
 * Copies plan collections, plans and plan versions that were created or changed in laptop mode
 * from the reading context into the writing context. Each import method loads the flagged rows
 * untracked and rewrites their foreign keys through the shared static mapping dictionaries, where
 * a key with no entry keeps its value. New rows are inserted and changed rows are overwritten,
 * then the old-to-new IDs of the inserted rows are recorded for later steps. Plans and plan
 * versions point at each other, so Import_LaptopMode_CorrectDefaultPlanVersionIDs repairs plan
 * default versions once both PlanMapping and PlanVersionMapping are filled.
 */
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        /// <summary>
        /// Imports laptop plan collections and fills PlanCollectionMapping, which
        /// Import_LaptopMode_Plans reads to re-point plans at their collections. It reads
        /// FolderMapping and UserMapping, so those must already hold the folder and user IDs
        /// created during this import.
        /// </summary>
        private static void Import_LaptopMode_PlanCollections(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXExport.Import_LaptopMode_PlanCollections", "Started");
                // AsNoTracking leaves these objects unattached to aReadingContext, so they can be
                // added to or attached in aWritingContext.
                List<PlanCollection> newItems = aReadingContext.PlanCollections.AsNoTracking().Where((PlanCollection x) => x.CreatedInLaptopMode).ToList();
                // The !CreatedInLaptopMode test keeps a row that is both created and changed out
                // of this list, so each row goes into only one of the two lists and is written
                // once.
                List<PlanCollection> changedItems = aReadingContext.PlanCollections.AsNoTracking().Where((PlanCollection x) => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();
                // This snapshot of the laptop-side IDs must be taken before SaveChanges, because
                // the inserted objects are the same instances whose keys the save may overwrite.
                int[] InsertedIds = newItems.Select((PlanCollection x) => x.PlanCollectionID).ToArray();
                foreach (PlanCollection item in newItems)
                {
                    // A folder ID with no entry is kept as it is, for example a folder that
                    // already existed on the server before laptop mode.
                    if (FolderMapping.Any() && FolderMapping.ContainsKey(item.FolderID))
                    {
                        item.FolderID = FolderMapping[item.FolderID];
                    }

                    if (item.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(item.CreatedByID.Value))
                    {
                        item.CreatedByID = UserMapping[item.CreatedByID.Value];
                    }

                    if (item.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(item.LastModifiedByID.Value))
                    {
                        item.LastModifiedByID = UserMapping[item.LastModifiedByID.Value];
                    }

                    if (item.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(item.DeletedByID.Value))
                    {
                        item.DeletedByID = UserMapping[item.DeletedByID.Value];
                    }


                    // New rows are inserted with their remapped foreign keys. Their key values
                    // come from the laptop database.
                    aWritingContext.PlanCollections.Add(item);
                    aWritingContext.Entry(item).State = EntityState.Added;
                }

                foreach (PlanCollection item in changedItems)
                {
                    if (FolderMapping.Any() && FolderMapping.ContainsKey(item.FolderID))
                    {
                        item.FolderID = FolderMapping[item.FolderID];
                    }

                    if (item.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(item.CreatedByID.Value))
                    {
                        item.CreatedByID = UserMapping[item.CreatedByID.Value];
                    }

                    if (item.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(item.LastModifiedByID.Value))
                    {
                        item.LastModifiedByID = UserMapping[item.LastModifiedByID.Value];
                    }

                    if (item.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(item.DeletedByID.Value))
                    {
                        item.DeletedByID = UserMapping[item.DeletedByID.Value];
                    }


                    // A changed row already exists under the same ID in the target, so it is
                    // attached as Modified and every column is written from the laptop copy, not
                    // only the columns that changed.
                    aWritingContext.PlanCollections.Attach(item);
                    aWritingContext.Entry(item).State = EntityState.Modified;
                }

                // One save commits both the inserts and the updates. If the key is
                // store-generated, Entity Framework writes each new key back into the added
                // objects in newItems.
                aWritingContext.SaveChanges();
                int[] newIds = (from x in newItems
                               select x.PlanCollectionID).ToArray();
                // Index i pairs the same object before and after the save, because newItems keeps
                // its order. For example, if laptop collection 5 is saved as 120, the mapping
                // gains 5 → 120.
                for (int i = 0; i < InsertedIds.Length && i < newIds.Length; i++)
                {
                    PlanCollectionMapping.Add(InsertedIds[i], newIds[i]);
                }
            }
            catch (Exception)
            {
                // The error is logged and then rethrown, so the caller's import stops. Rows
                // committed by earlier SaveChanges calls stay in the target.
                aEnvironment.Log(ErrorLogLevel.Critical, "XControllerLaptopImport.Import_LaptopMode_PlanCollections", "Error while correcting PlanCollections.");
                throw;
            }
        }

        /// <summary>
        /// Imports laptop plans and fills PlanMapping. Collection IDs come from
        /// PlanCollectionMapping, so Import_LaptopMode_PlanCollections must run first.
        /// </summary>
        private static void Import_LaptopMode_Plans(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXExport.Import_LaptopMode_Plans", "Started");
                List<Plan> newItems = aReadingContext.Plans.AsNoTracking().Where((Plan x) => x.CreatedInLaptopMode).ToList();
                List<Plan> changedItems = aReadingContext.Plans.AsNoTracking().Where((Plan x) => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();
                int[] InsertedIds = newItems.Select((Plan x) => x.PlanID).ToArray();
                foreach (Plan item in newItems)
                {
                    if (PlanCollectionMapping.Any() && PlanCollectionMapping.ContainsKey(item.PlanCollectionID))
                    {
                        item.PlanCollectionID = PlanCollectionMapping[item.PlanCollectionID];
                    }
                    // If PlanVersionMapping does not yet hold the default version, the laptop
                    // version ID is kept here, and Import_LaptopMode_CorrectDefaultPlanVersionIDs
                    // replaces it later.
                    if (PlanVersionMapping.Any() && PlanVersionMapping.ContainsKey(item.DefaultPlanVersionID))
                    {
                        item.DefaultPlanVersionID = PlanVersionMapping[item.DefaultPlanVersionID];
                    }

                    if (item.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(item.CreatedByID.Value))
                    {
                        item.CreatedByID = UserMapping[item.CreatedByID.Value];
                    }

                    if (item.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(item.LastModifiedByID.Value))
                    {
                        item.LastModifiedByID = UserMapping[item.LastModifiedByID.Value];
                    }

                    if (item.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(item.DeletedByID.Value))
                    {
                        item.DeletedByID = UserMapping[item.DeletedByID.Value];
                    }


                    aWritingContext.Plans.Add(item);
                    aWritingContext.Entry(item).State = EntityState.Added;
                }


                foreach (Plan item in changedItems)
                {
                    if (PlanCollectionMapping.Any() && PlanCollectionMapping.ContainsKey(item.PlanCollectionID))
                    {
                        item.PlanCollectionID = PlanCollectionMapping[item.PlanCollectionID];
                    }
                    if (PlanVersionMapping.Any() && PlanVersionMapping.ContainsKey(item.DefaultPlanVersionID))
                    {
                        item.DefaultPlanVersionID = PlanVersionMapping[item.DefaultPlanVersionID];
                    }

                    if (item.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(item.CreatedByID.Value))
                    {
                        item.CreatedByID = UserMapping[item.CreatedByID.Value];
                    }

                    if (item.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(item.LastModifiedByID.Value))
                    {
                        item.LastModifiedByID = UserMapping[item.LastModifiedByID.Value];
                    }

                    if (item.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(item.DeletedByID.Value))
                    {
                        item.DeletedByID = UserMapping[item.DeletedByID.Value];
                    }

                    // A changed plan keeps its server ID, and all of its columns, including the
                    // remapped keys, overwrite the stored row.
                    aWritingContext.Plans.Attach(item);
                    aWritingContext.Entry(item).State = EntityState.Modified;
                }

                aWritingContext.SaveChanges();
                int[] newIds = (from x in newItems
                               select x.PlanID).ToArray();
                // Pairs laptop plan IDs with their saved IDs by position.
                // Import_LaptopMode_PlanVersions and
                // Import_LaptopMode_CorrectDefaultPlanVersionIDs read these pairs.
                for (int i = 0; i < InsertedIds.Length && i < newIds.Length; i++)
                {
                    PlanMapping.Add(InsertedIds[i], newIds[i]);
                }
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Critical, "XControllerLaptopImport.Import_LaptopMode_Plans", "Error while correcting Plans.");
                throw;
            }
        }

        /// <summary>
        /// Sets each imported plan's DefaultPlanVersionID to the version's new ID. To do this it
        /// needs PlanVersionMapping filled by Import_LaptopMode_PlanVersions and PlanMapping filled
        /// by Import_LaptopMode_Plans.
        /// </summary>
        private static void Import_LaptopMode_CorrectDefaultPlanVersionIDs(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXExport.Import_LaptopMode_CorrectDefaultPlanVersionIDs", "Started");
                // These rows are read from the reading context, so they still carry laptop-side
                // plan IDs and laptop-side default version IDs.
                Plan[] laptopPlans = aReadingContext.Plans.AsNoTracking().Where((Plan x) => x.CreatedInLaptopMode || x.ChangedInLaptopMode).ToList().ToArray();
                foreach (Plan laptopPlan in laptopPlans)
                {
                    // Plans whose default version was not created during this import are skipped,
                    // because their stored value needs no change.
                    if (PlanVersionMapping.Any() && PlanVersionMapping.ContainsKey(laptopPlan.DefaultPlanVersionID))
                    {
                        int newDefaultPlanVersionId = PlanVersionMapping[laptopPlan.DefaultPlanVersionID];
                        int newPlanId = laptopPlan.PlanID;
                        // Only plans created in laptop mode got new IDs, so only their IDs are
                        // looked up. A changed plan keeps the ID it already has in the target. For
                        // example, plan 7 mapped to 55 with default version 30 mapped to 210 makes
                        // plan 55 point at 210.
                        if (laptopPlan.CreatedInLaptopMode && PlanMapping.Any() && PlanMapping.ContainsKey(laptopPlan.PlanID))
                        {
                            newPlanId = PlanMapping[laptopPlan.PlanID];
                        }
                        // The plan loaded here is tracked by aWritingContext, so setting the
                        // property is enough for the SaveChanges below to write it. A plan that is
                        // not found is skipped.
                        Plan plan = aWritingContext.Plans.FirstOrDefault((Plan p) => p.PlanID == newPlanId);
                        if (plan != null)
                        {
                            plan.DefaultPlanVersionID = newDefaultPlanVersionId;
                        }
                    }
                }
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Critical, "XControllerLaptopImport.Import_LaptopMode_CorrectDefaultPlanVersionIDs", "Error while correcting DefaultPlanVersionIDs.");
                throw;
            }
        }

        /// <summary>
        /// Imports laptop plan versions and fills PlanVersionMapping. Plan IDs come from
        /// PlanMapping and image IDs come from BinaryImageMapping, so plans and binary images must
        /// be imported before this runs.
        /// </summary>
        private static void Import_LaptopMode_PlanVersions(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXExport.Import_LaptopMode_PlanVersions", "Started");
                List<PlanVersion> newItems = aReadingContext.PlanVersions.AsNoTracking().Where((PlanVersion x) => x.CreatedInLaptopMode).ToList();
                List<PlanVersion> changedItems = aReadingContext.PlanVersions.AsNoTracking().Where((PlanVersion x) => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();
                int[] InsertedIds = newItems.Select((PlanVersion x) => x.PlanVersionID).ToArray();
                foreach (PlanVersion item in newItems)
                {
                    // A version of a plan that already existed on the server finds no entry and
                    // keeps its plan ID.
                    if (PlanMapping.Any() && PlanMapping.ContainsKey(item.PlanID))
                    {
                        item.PlanID = PlanMapping[item.PlanID];
                    }
                    // BinaryImageID is nullable. A version without an image, or with an image that
                    // was not remapped, keeps its value.
                    if (item.BinaryImageID.HasValue && BinaryImageMapping.Any() && BinaryImageMapping.ContainsKey(item.BinaryImageID.Value))
                    {
                        item.BinaryImageID = BinaryImageMapping[item.BinaryImageID.Value];
                    }

                    if (item.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(item.CreatedByID.Value))
                    {
                        item.CreatedByID = UserMapping[item.CreatedByID.Value];
                    }

                    if (item.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(item.LastModifiedByID.Value))
                    {
                        item.LastModifiedByID = UserMapping[item.LastModifiedByID.Value];
                    }

                    if (item.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(item.DeletedByID.Value))
                    {
                        item.DeletedByID = UserMapping[item.DeletedByID.Value];
                    }


                    aWritingContext.PlanVersions.Add(item);
                    aWritingContext.Entry(item).State = EntityState.Added;
                }

                foreach (PlanVersion item in changedItems)
                {
                    if (PlanMapping.Any() && PlanMapping.ContainsKey(item.PlanID))
                    {
                        item.PlanID = PlanMapping[item.PlanID];
                    }

                    if (item.BinaryImageID.HasValue && BinaryImageMapping.Any() && BinaryImageMapping.ContainsKey(item.BinaryImageID.Value))
                    {
                        item.BinaryImageID = BinaryImageMapping[item.BinaryImageID.Value];
                    }

                    if (item.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(item.CreatedByID.Value))
                    {
                        item.CreatedByID = UserMapping[item.CreatedByID.Value];
                    }

                    if (item.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(item.LastModifiedByID.Value))
                    {
                        item.LastModifiedByID = UserMapping[item.LastModifiedByID.Value];
                    }

                    if (item.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(item.DeletedByID.Value))
                    {
                        item.DeletedByID = UserMapping[item.DeletedByID.Value];
                    }

                    // Attached as Modified, so the stored version is overwritten in full under its
                    // existing ID.
                    aWritingContext.PlanVersions.Attach(item);
                    aWritingContext.Entry(item).State = EntityState.Modified;
                }

                aWritingContext.SaveChanges();
                int[] newIds = (from x in newItems
                               select x.PlanVersionID).ToArray();
                // These old-to-new version ID pairs are what the default version correction reads
                // after this import.
                for (int i = 0; i < InsertedIds.Length && i < newIds.Length; i++)
                {
                    PlanVersionMapping.Add(InsertedIds[i], newIds[i]);
                }
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Critical, "XControllerLaptopImport.Import_LaptopMode_PlanVersions", "Error while importing PlanVersions.");
                throw;
            }
        }
    }
}
