using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO.Compression;
using System.Linq;


using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Localization;
using Gartetix.GartetixX.Log;


namespace Gartetix.GartetixX.DataIO
{
    /// <summary>
    /// This class provides methods that import project data from a reading context to a database destination.
    /// 
    /// It also contains the mappings for some tables because some entities have to reference entities with specific ids
    /// in destination database that differ from the id in the data to be imported. 
    /// </summary>
    public static partial class XControllerProjectImport
    {
        /// <summary>
        /// Copies the documents attached to the selected source tasks. TaskItemMapping and
        /// TaskCommentMapping must already be filled by the task and comment imports, or the
        /// documents keep their source ids for those references.
        /// </summary>
        private static void Import_Project_TaskItemDocuments(
                CurrentUserEnvironment aEnvironment,
                String aImportSourcePath,
                IEnumerable<int> aSourceTaskItemIDs,
                Entities aReadingContext,
                Entities aWritingContext)
        {
            // Any failure is logged and rethrown, so the caller decides how to handle a partly
            // finished import.
            try
            {
                aEnvironment.Log(ErrorLogLevel.Informational, "GartetixXExport.Import_Project_TaskItemDocuments", "Started");

                // All documents are read without tracking and filtered in memory, so these
                // instances can be added to the writing context as new rows. If aSourceTaskItemIDs
                // is empty, nothing is added and the save below has no changes to write.
                List<TaskItemDocument> lTasksDocuments = aReadingContext.TaskDocuments
                        .AsNoTracking().ToList();

                // delete entities from import data that we dont want to import.
                lTasksDocuments.RemoveAll(x => !aSourceTaskItemIDs.Contains(x.TaskItemID));

                // import canonically referenced binary documents first since we need to know the ids of the imported binary
                // documents for the TaskItemDocument that are referencing them
                Import_Project_BinaryDocuments(
                        aEnvironment, aImportSourcePath,
                        from c in lTasksDocuments where c.BinaryDocumentID.HasValue select c.BinaryDocumentID.Value,
                        aReadingContext, aWritingContext);

                // correct tasks document references and save to database
                foreach (TaskItemDocument bDocument in lTasksDocuments)
                {
                    // Only ids found in the mapping are replaced. An id with no entry keeps its
                    // source value unchanged.
                    if (TaskItemMapping.Any() && TaskItemMapping.ContainsKey(bDocument.TaskItemID))
                    {
                        bDocument.TaskItemID = TaskItemMapping[bDocument.TaskItemID];
                    }

                    // This relies on Import_Project_BinaryDocuments above having filled
                    // BinaryDocumentMapping. A null BinaryDocumentID stays null.
                    if (bDocument.BinaryDocumentID.HasValue && BinaryDocumentMapping.Any() &&
                        BinaryDocumentMapping.ContainsKey(bDocument.BinaryDocumentID.Value))
                    {
                        bDocument.BinaryDocumentID = BinaryDocumentMapping[bDocument.BinaryDocumentID.Value];
                    }

                    // A document may have no comment. A null TaskItemCommentID is left null.
                    if (bDocument.TaskItemCommentID.HasValue && TaskCommentMapping.Any() &&
                        TaskCommentMapping.ContainsKey(bDocument.TaskItemCommentID.Value))
                    {
                        bDocument.TaskItemCommentID = TaskCommentMapping[bDocument.TaskItemCommentID.Value];
                    }

                    // Source user ids do not exist in the destination, so the importing user
                    // becomes creator and editor.
                    bDocument.CreatedByID = aEnvironment.CurrentUser.UserID;
                    bDocument.LastModifiedByID = aEnvironment.CurrentUser.UserID;

                    // Only documents that were marked deleted get the importing user as deleter. A
                    // null DeletedByID stays null, so the deleted state carries over.
                    if (bDocument.DeletedByID.HasValue)
                    {
                        bDocument.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }

                    aWritingContext.TaskDocuments.Add(bDocument);
                }


                // Entities read with AsNoTracking are added in bulk, so changes are detected once
                // here before saving.
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                // Both contexts are cleared so that entities tracked here do not clash with the
                // next import step that uses the same contexts.
                aWritingContext.DetachAll(true);
                aReadingContext.DetachAll(true);
            }
            catch (System.Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_Project_TaskItemDocuments", "Error while importing TaskItemDocuments.");
                throw;
            }
        }

        /// <summary>
        /// Copies the images attached to the selected source tasks, following the same rules as the
        /// document import. TaskItemMapping and TaskCommentMapping must already be filled.
        /// </summary>
        private static void Import_Project_TaskItemImages(
                CurrentUserEnvironment aEnvironment,
                String aImportSourcePath,
                IEnumerable<int> aSourceTaskItemIDs,
                Entities aReadingContext,
                Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Informational, "GartetixXExport.Import_Project_TaskItemImages", "Started");

                // Images are read untracked and filtered in memory. Only images whose TaskItemID
                // is in aSourceTaskItemIDs are kept.
                List<TaskItemImage> lTaskItemImages = aReadingContext.TaskImages
                        .AsNoTracking().ToList();

                // delete entities from import data that we dont want to import.
                lTaskItemImages.RemoveAll(x => !aSourceTaskItemIDs.Contains(x.TaskItemID));

                // import canonically referenced binary images first since we need to know the ids of the imported binary
                // images for the TaskItemImages that are referencing them
                Import_Project_BinaryImages(
                        aEnvironment, aImportSourcePath,
                        from c in lTaskItemImages where c.BinaryImageID.HasValue select c.BinaryImageID.Value,
                        aReadingContext, aWritingContext);

                // correct task image references and save to database
                foreach (TaskItemImage bImage in lTaskItemImages)
                {
                    // A task id without a mapping entry keeps its source value.
                    if (TaskItemMapping.Any() && TaskItemMapping.ContainsKey(bImage.TaskItemID))
                    {
                        bImage.TaskItemID = TaskItemMapping[bImage.TaskItemID];
                    }

                    // BinaryImageMapping is filled by Import_Project_BinaryImages above, so that
                    // call must run before this loop.
                    if (bImage.BinaryImageID.HasValue && BinaryImageMapping.Any() &&
                        BinaryImageMapping.ContainsKey(bImage.BinaryImageID.Value))
                    {
                        bImage.BinaryImageID = BinaryImageMapping[bImage.BinaryImageID.Value];
                    }

                    if (bImage.TaskItemCommentID.HasValue && TaskCommentMapping.Any() &&
                        TaskCommentMapping.ContainsKey(bImage.TaskItemCommentID.Value))
                    {
                        bImage.TaskItemCommentID = TaskCommentMapping[bImage.TaskItemCommentID.Value];
                    }

                    bImage.CreatedByID = aEnvironment.CurrentUser.UserID;
                    bImage.LastModifiedByID = aEnvironment.CurrentUser.UserID;

                    // Only images already marked deleted get the importing user as deleter. A null
                    // value stays null.
                    if (bImage.DeletedByID.HasValue)
                    {
                        bImage.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }

                    aWritingContext.TaskImages.Add(bImage);
                }

                // Changes are detected once for the whole batch, then both contexts are cleared
                // for the next step.
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll(true);
                aReadingContext.DetachAll(true);
            }
            catch (System.Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_Project_TaskItemImages", "Error while importing TaskItemImages.");
                throw;
            }
        }

        /// <summary>
        /// Copies the people and companies involved in the selected tasks. The employee, group and
        /// company mappings must be filled before this runs, or those references keep their source
        /// ids.
        /// </summary>
        private static void Import_Project_TaskItemInvolveds(
                CurrentUserEnvironment aEnvironment,
                String aImportSourcePath,
                IEnumerable<int> aSourceTaskItemIDs,
                Entities aReadingContext,
                Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Informational, "GartetixXExport.Import_Project_TaskItemInvolveds", "Started");

                // Entries are read untracked and filtered in memory against aSourceTaskItemIDs.
                List<TaskItemInvolved> lItemInvolveds = aReadingContext.TaskInvolveds
                        .AsNoTracking().ToList();

                // delete entities from import data that we dont want to import.
                lItemInvolveds.RemoveAll(x => !aSourceTaskItemIDs.Contains(x.TaskItemID));

                // correct task involved references and save to database
                foreach (TaskItemInvolved bInvolved in lItemInvolveds)
                {
                    if (TaskItemMapping.Any() && TaskItemMapping.ContainsKey(bInvolved.TaskItemID))
                    {
                        bInvolved.TaskItemID = TaskItemMapping[bInvolved.TaskItemID];
                    }

                    // Each of the optional references is remapped only when it is set and has a
                    // mapping entry. Null references stay null.
                    if (bInvolved.EmployeeProjectDataGroupID.HasValue && EmployeeProjectDataGroupMapping.Any() &&
                        EmployeeProjectDataGroupMapping.ContainsKey(bInvolved.EmployeeProjectDataGroupID.Value))
                    {
                        bInvolved.EmployeeProjectDataGroupID = EmployeeProjectDataGroupMapping[bInvolved.EmployeeProjectDataGroupID.Value];
                    }

                    if (bInvolved.EmployeeProjectDataID.HasValue && EmployeeProjectDataMapping.Any() &&
                        EmployeeProjectDataMapping.ContainsKey(bInvolved.EmployeeProjectDataID.Value))
                    {
                        bInvolved.EmployeeProjectDataID = EmployeeProjectDataMapping[bInvolved.EmployeeProjectDataID.Value];
                    }

                    if (bInvolved.CompanyProjectDataID.HasValue && CompanyProjectDataMapping.Any() &&
                        CompanyProjectDataMapping.ContainsKey(bInvolved.CompanyProjectDataID.Value))
                    {
                        bInvolved.CompanyProjectDataID = CompanyProjectDataMapping[bInvolved.CompanyProjectDataID.Value];
                    }

                    bInvolved.CreatedByID = aEnvironment.CurrentUser.UserID;
                    bInvolved.LastModifiedByID = aEnvironment.CurrentUser.UserID;

                    // Only entries marked deleted get a deleter. A null value stays null.
                    if (bInvolved.DeletedByID.HasValue)
                    {
                        bInvolved.DeletedByID = aEnvironment.CurrentUser.UserID; // correct broken delete references by importing user id
                    }

                    aWritingContext.TaskInvolveds.Add(bInvolved);
                }

                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll(true);
                aReadingContext.DetachAll(true);
            }
            catch (System.Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_Project_TaskItemInvolveds", "Error while correcting TaskItemInvolveds.");
                throw;
            }
        }

        /// <summary>
        /// Copies the log entries of the selected tasks. Only the task reference is remapped; no
        /// other reference of a log entry is changed.
        /// </summary>
        private static void Import_Project_TaskItemLogs(
                CurrentUserEnvironment aEnvironment,
                String aImportSourcePath,
                IEnumerable<int> aSourceTaskItemIDs,
                Entities aReadingContext,
                Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Informational, "GartetixXExport.Import_Project_TaskItemLogs", "Started");

                List<TaskItemLog> lItemLogs = aReadingContext.TaskLogs
                        .AsNoTracking().ToList();

                // delete entities from import data that we dont want to import.
                lItemLogs.RemoveAll(x => !aSourceTaskItemIDs.Contains(x.TaskItemID));

                // correct task log references and save to database
                foreach (TaskItemLog bItemLogs in lItemLogs)
                {
                    // A task id without a mapping entry keeps its source value.
                    if (TaskItemMapping.Any() && TaskItemMapping.ContainsKey(bItemLogs.TaskItemID))
                    {
                        bItemLogs.TaskItemID = TaskItemMapping[bItemLogs.TaskItemID];
                    }


                    bItemLogs.CreatedByID = aEnvironment.CurrentUser.UserID;
                    bItemLogs.LastModifiedByID = aEnvironment.CurrentUser.UserID;

                    // Only entries marked deleted get a deleter. A null value stays null.
                    if (bItemLogs.DeletedByID.HasValue)
                    {
                        bItemLogs.DeletedByID = aEnvironment.CurrentUser.UserID; // correct broken delete references by importing user id
                    }

                    aWritingContext.TaskLogs.Add(bItemLogs);
                }

                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll(true);
                aReadingContext.DetachAll(true);
            }
            catch (System.Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_Project_TaskItemLogs", "Error while importing TaskItemLogs.");
                throw;
            }
        }

        /// <summary>
        /// Imports all task priorities, not only those used by the selected tasks, and fills
        /// TaskItemPriorityMapping. Tasks that reference priorities need this to run first.
        /// </summary>
        private static void Import_Project_TaskItemPriorities(
                CurrentUserEnvironment aEnvironment,
                Entities aReadingContext,
                Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Informational, "GartetixXExport.Import_Project_TaskItemPriorities", "Started");

                // The list order must not change between here and building the mapping, because
                // old and new ids are paired by position.
                List<TaskItemPriority> lTaskItemPriorities = aReadingContext.TaskItemPriorities
                        .AsNoTracking().ToList();

                // we need to store the ids of the items in the original database to be able to create the mappings
                // after the exported items are added to the new database - because the db will add the models with new ids.
                int[] lOriginalIds = (from x in lTaskItemPriorities select x.TaskItemPriorityID).ToArray();

                // insert entities in correct mapping order
                foreach (TaskItemPriority bCreatedTaskItemPriority in lTaskItemPriorities)
                {

                    // if there is a deviating id in the source data overwrite it with the equal
                    // id of the item in our database - so that even data having deviating
                    // id's can be imported without breaking the references.
                    TaskItemPriority bAlreadyInsertedTaskItemPriority = aWritingContext.TaskItemPriorities.FirstOrDefault
                            (x => x.Name == bCreatedTaskItemPriority.Name);

                    // A priority whose name already exists in the destination is not inserted. It
                    // only takes the existing id, and its creator fields are left untouched. Each
                    // lookup queries the destination, so names inserted earlier in this loop are
                    // found only after the save.
                    if (bAlreadyInsertedTaskItemPriority != null)
                    {
                        bCreatedTaskItemPriority.TaskItemPriorityID = bAlreadyInsertedTaskItemPriority.TaskItemPriorityID;
                    }
                    else
                    {
                        bCreatedTaskItemPriority.CreatedByID = aEnvironment.CurrentUser.UserID;
                        bCreatedTaskItemPriority.LastModifiedByID = aEnvironment.CurrentUser.UserID;

                        if (bCreatedTaskItemPriority.DeletedByID.HasValue)
                        {
                            bCreatedTaskItemPriority.DeletedByID = aEnvironment.CurrentUser.UserID; // correct broken delete references by importing user id
                        }

                        // The added instance is the same object held in the list, so its key is
                        // updated by SaveChanges. That is what lets the id be read back below.
                        aWritingContext.TaskItemPriorities.Add(bCreatedTaskItemPriority);
                    }
                }

                // The priorities are saved before the mapping is built, because new ids are only
                // known after SaveChanges.
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll(true);
                
                // after the exported priorities are added to the database correctly we know their proper ids - create the old-new mapping
                // and add it to the TaskItemPriorityMapping
                int[] lNewIds = (from x in lTaskItemPriorities select x.TaskItemPriorityID).ToArray();

                // Ids are paired by index. For example, with source ids [3, 7], where 3 matches an
                // existing row with id 12 and 7 is inserted as 40, the mapping becomes 3→12 and
                // 7→40. Dictionary.Add throws if a source id is already in the mapping, for
                // example when this runs twice on the same mapping.
                for (int i = 0; i < lOriginalIds.Length && i < lNewIds.Length; i++)
                {
                    TaskItemPriorityMapping.Add(lOriginalIds[i], lNewIds[i]);
                }

                // free up memory
                lTaskItemPriorities = null;
                // The reading context is cleared so that later steps start with no tracked source
                // entities.
                aReadingContext.DetachAll(true);
            }
            catch (System.Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_Project_TaskItemPriorities", "Error while importing TaskItemPriorities.");
                throw;
            }
        }

        /// <summary>
        /// Imports all task statuses by name, using the same id matching and pairing as the
        /// priority import, and fills TaskItemStatusMapping.
        /// </summary>
        private static void Import_Project_TaskItemStatus(
                CurrentUserEnvironment aEnvironment,
                Entities aReadingContext,
                Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Informational, "GartetixXExport.Import_Project_TaskItemStatus", "Started");

                // Old and new ids are paired by list position, so this list must keep its order
                // until the mapping is built.
                List<TaskItemStatus> lTaskItemStatus = aReadingContext.TaskItemStatus
                        .AsNoTracking().ToList();

                // we need to store the ids of the items in the original database to be able to create the mappings
                // after the exported items are added to the new database - because the db will add the models with new ids.
                int[] lOriginalIds = (from x in lTaskItemStatus select x.TaskItemStatusID).ToArray();

                // insert entities in correct mapping order
                foreach (TaskItemStatus bCreatedTaskItemStat in lTaskItemStatus)
                {

                    // if there is a deviating id in the source data overwrite it with the equal
                    // id of the item in our database - so that even data having deviating
                    // id's can be imported without breaking the references.
                    TaskItemStatus bAlreadyInsertedTaskItemStat = aWritingContext.TaskItemStatus.FirstOrDefault
                            (x => x.Name == bCreatedTaskItemStat.Name);

                    // An existing status with the same name is reused by id and is not inserted or
                    // stamped.
                    if (bAlreadyInsertedTaskItemStat != null)
                    {
                        bCreatedTaskItemStat.TaskItemStatusID = bAlreadyInsertedTaskItemStat.TaskItemStatusID;
                    }
                    else
                    {
                        bCreatedTaskItemStat.CreatedByID = aEnvironment.CurrentUser.UserID;
                        bCreatedTaskItemStat.LastModifiedByID = aEnvironment.CurrentUser.UserID;

                        if (bCreatedTaskItemStat.DeletedByID.HasValue)
                        {
                            bCreatedTaskItemStat.DeletedByID = aEnvironment.CurrentUser.UserID; // correct broken delete references by importing user id
                        }

                        aWritingContext.TaskItemStatus.Add(bCreatedTaskItemStat);
                    }
                }


                // Saving first gives the inserted statuses their destination ids, which the
                // mapping is built from.
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll(true);

                // after the exported status are added to the database correctly we know their proper ids - create the old-new mapping
                // and add it to the TaskItemStatusMapping
                int[] lNewIds = (from x in lTaskItemStatus select x.TaskItemStatusID).ToArray();

                // The mapping pairs ids by index, for example source 5 to existing 2. A source id
                // that is already present makes Add throw.
                for (int i = 0; i < lOriginalIds.Length && i < lNewIds.Length; i++)
                {
                    TaskItemStatusMapping.Add(lOriginalIds[i], lNewIds[i]);
                }

                // free up memory
                lTaskItemStatus = null;
                aReadingContext.DetachAll(true);
            }
            catch (System.Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_Project_TaskItemStatus", "Error while importing TaskItemStatus.");
                throw;
            }

        }

        /// <summary>
        /// Imports all task types by name and fills TaskItemTypeMapping in the same way as
        /// priorities and statuses.
        /// </summary>
        private static void Import_Project_TaskItemTypes(
                CurrentUserEnvironment aEnvironment,
                Entities aReadingContext,
                Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Informational, "GartetixXExport.Import_Project_TaskItemTypes", "Started");

                List<TaskItemType> lItemTypes = aReadingContext.TaskItemTypes
                        .AsNoTracking().ToList();

                // we need to store the ids of the items in the original database to be able to create the mappings
                // after the exported items are added to the new database - because the db will add the models with new ids.
                int[] lOriginalIds = (from x in lItemTypes select x.TaskItemTypeID).ToArray();

                // insert entities in correct mapping order
                foreach (TaskItemType bCreatedTaskItemType in lItemTypes)
                {
             
                    // if there is a deviating id in the source data overwrite it with the equal
                    // id of the item in our database - so that even data having different
                    // id's can be imported without breaking the references.
                    TaskItemType bAlreadyInsertedTaskItemType = aWritingContext.TaskItemTypes.FirstOrDefault
                            (x => x.Name == bCreatedTaskItemType.Name);

                    // A type whose name exists in the destination takes that id instead of being
                    // inserted.
                    if (bAlreadyInsertedTaskItemType != null)
                    {
                        bCreatedTaskItemType.TaskItemTypeID = bAlreadyInsertedTaskItemType.TaskItemTypeID;
                    }
                    else
                    {
                        bCreatedTaskItemType.CreatedByID = aEnvironment.CurrentUser.UserID;
                        bCreatedTaskItemType.LastModifiedByID = aEnvironment.CurrentUser.UserID;

                        if (bCreatedTaskItemType.DeletedByID.HasValue)
                        {
                            bCreatedTaskItemType.DeletedByID =  aEnvironment.CurrentUser.UserID; // correct broken delete references by importing user id
                        }

                        aWritingContext.TaskItemTypes.Add(bCreatedTaskItemType);
                    }
                }


                // The types must be saved before their new ids can be read back into the mapping.
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll(true);

                // after the exported tasktypes are added to the database correctly we know their proper ids - create the old-new mapping
                // and add it to the TaskItemTypeMapping
                int[] lNewIds = (from x in lItemTypes select x.TaskItemTypeID).ToArray();

                // Ids are paired by index with the original list order. A source id already in the
                // mapping makes Add throw.
                for (int i = 0; i < lOriginalIds.Length && i < lNewIds.Length; i++)
                {
                    TaskItemTypeMapping.Add(lOriginalIds[i], lNewIds[i]);
                }

                // free up memory
                lItemTypes = null;
                aReadingContext.DetachAll(true);
            }
            catch (System.Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_Project_TaskItemTypes", "Error while importing TaskItemTypes.");
                throw;
            }

        }
    }
}
