/*
 * Copies one project's report item images, involved entities, participant mailing items, document
 * tags, task items and task item comments from a reading context into a writing context. Each
 * method loads rows without tracking and keeps only those that belong to the given source parent
 * IDs. It then rewrites foreign keys through the class's shared static mapping tables, stamps the
 * current user into the audit fields, adds the rows and saves. Some methods then record old-to-new
 * keys in their own mapping table for later steps to read, so a parent's import must run before
 * its children's. Import_Project_TaskItems follows this order itself: it fills TaskItemMapping
 * before calling the task item child imports. Any failure is logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerProjectImport
    {
        public static void Import_Project_ReportItemImages(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceReportItemIDs, Entities aReadingContext, Entities aWritingContext)
        {
            // data
            try
            {
                aEnvironment.Log(ErrorLogLevel.Info3, "GartetixXProjectImport", string.Format("Importing ReportItemImages."));

                // The whole ReportItemImages table is read into memory untracked. The filter on
                // the next line runs in memory, not in the query.
                List<ReportItemImage> lReportItemImages = aReadingContext.ReportItemImages.AsNoTracking().ToList();
                // Keeps only images whose ReportItemID is one of the source report item IDs. For
                // example, with source IDs {3, 7}, rows with ReportItemID 3 or 7 stay and all
                // others are dropped.
                _ = lReportItemImages.RemoveAll(x => !aSourceReportItemIDs.Contains(x.ReportItemID));

                // This is a deferred query over the list. Rows without a BinaryImageID have no
                // binary image to import.
                IEnumerable<int> lSourceBinaryImageIDs = from c in lReportItemImages where c.BinaryImageID.HasValue select c.BinaryImageID!.Value;
                // Binary images are imported before the loop below because the loop reads
                // BinaryImageMapping to point each image at its new binary image. The deferred
                // query is enumerated inside this call, while the list still holds source values.
                Import_Project_BinaryImages(aEnvironment, aImportSourcePath, lSourceBinaryImageIDs, aReadingContext, aWritingContext);

                // Source keys are copied out before saving. The loop after SaveChanges pairs them
                // by position with the keys the same entity objects hold after the save.
                int[] lSourceReportItemImageIDs = new int[lReportItemImages.Count];
                int lCounter = 0;
                foreach (ReportItemImage lReportItemImage in lReportItemImages)
                {
                    lSourceReportItemImageIDs[lCounter] = lReportItemImage.ReportItemImageID;
                    lCounter++;
                    
                    // A ReportItemID with no entry in ReportItemMapping keeps its source value.
                    // The Any() check only short-circuits the lookup when the mapping is empty.
                    if (ReportItemMapping.Any() && ReportItemMapping.ContainsKey(lReportItemImage.ReportItemID))
                    {
                        lReportItemImage.ReportItemID = ReportItemMapping[lReportItemImage.ReportItemID];
                    }

                    // Only images that reference a binary image are remapped. A null BinaryImageID
                    // stays null.
                    if (lReportItemImage.BinaryImageID.HasValue && BinaryImageMapping.Any())
                    {
                        if (BinaryImageMapping.ContainsKey(lReportItemImage.BinaryImageID!.Value))
                        {
                            lReportItemImage.BinaryImageID = BinaryImageMapping[lReportItemImage.BinaryImageID!.Value];
                        }
                    }

                    // All audit fields are reassigned to the importing user. DeletedByID is
                    // replaced only when it is already set, so rows not marked as deleted stay
                    // unmarked and deleted rows stay marked.
                    lReportItemImage.CreatedByID = aEnvironment.CurrentUser.UserID;
                    lReportItemImage.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (lReportItemImage.DeletedByID.HasValue) 
                        lReportItemImage.DeletedByID = aEnvironment.CurrentUser.UserID;

                    // The untracked entity is added as a new row in the writing context. Its
                    // source key is the value recorded in lSourceReportItemImageIDs.
                    aWritingContext.ReportItemImages.Add(lReportItemImage);
                }

                aWritingContext.ChangeTracker.DetectChanges();
                // A single save inserts every filtered image. An empty filtered list saves
                // nothing, and both mapping loops then do no work.
                _ = aWritingContext.SaveChanges();

                aWritingContext.DetachAll();

                // The counter is reused so that position i in the list lines up with position i in
                // lSourceReportItemImageIDs. For example, source keys [5, 9] that hold 101 and 102
                // after the save give the mappings 5→101 and 9→102.
                lCounter = 0;
                foreach (ReportItemImage lReportItemImage in lReportItemImages)
                {
                    // There is no ContainsKey check here, unlike the InvolvedMapping step. Source
                    // keys are added without first checking whether they are already present.
                    ReportItemImageMapping.Add(lSourceReportItemImageIDs[lCounter], lReportItemImage.ReportItemImageID);
                    lCounter++;
                }

                lReportItemImages = null;

                aReadingContext.DetachAll();
            }
            catch (Exception)
            {
                // Only a fixed message is logged. The exception itself is rethrown unchanged to
                // the caller.
                aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_ReportItemImages", "Error while importing ReportItemImages.");
                throw;
            }
        }

        public static void Import_Project_InvolvedEntities(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceReportItemIDs, Entities aReadingContext, Entities aWritingContext)
        {
            // data
            try
            {
                aEnvironment.Log(ErrorLogLevel.Info3, "GartetixXProjectImport", string.Format("Importing InvolvedEntities."));

                List<InvolvedEntity> lInvolvedEntities = new List<InvolvedEntity>();

                // The whole InvolvedEntities table is loaded untracked and then filtered in memory
                // to the given source report item IDs.
                lInvolvedEntities = aReadingContext.InvolvedEntities.AsNoTracking().ToList();
                _ = lInvolvedEntities.RemoveAll(x => !aSourceReportItemIDs.Contains(x.ReportItemID));

                // Source keys are captured in list order before the save, which reads the same
                // entities' keys in the same order.
                int[] lSourceInvolvedEntityIDs = (from x in lInvolvedEntities select x.InvolvedEntityID).ToArray();
                

                foreach (InvolvedEntity lInvolvedEntity in lInvolvedEntities)
                {
                    // ReportItemID is not nullable, so it is checked only against the mapping. The
                    // three nullable links that follow are remapped only when they hold a value
                    // and the mapping has that key, and otherwise keep their source value or null.
                    if(ReportItemMapping.Any() && ReportItemMapping.ContainsKey(lInvolvedEntity.ReportItemID))
                    {
                        lInvolvedEntity.ReportItemID = ReportItemMapping[lInvolvedEntity.ReportItemID];
                    }

                    if (lInvolvedEntity.EmployeeProjectDataGroupID.HasValue && EmployeeProjectDataGroupMapping.Any())
                    {
                        if (EmployeeProjectDataGroupMapping.ContainsKey(lInvolvedEntity.EmployeeProjectDataGroupID.Value))
                        {
                            lInvolvedEntity.EmployeeProjectDataGroupID = EmployeeProjectDataGroupMapping[lInvolvedEntity.EmployeeProjectDataGroupID.Value];
                        }
                    }
                    
                    if (lInvolvedEntity.CompanyProjectDataID.HasValue && CompanyProjectDataMapping.Any())
                    {
                        if (CompanyProjectDataMapping.ContainsKey(lInvolvedEntity.CompanyProjectDataID.Value))
                        {
                            lInvolvedEntity.CompanyProjectDataID = CompanyProjectDataMapping[lInvolvedEntity.CompanyProjectDataID.Value];
                        }
                    }

                    if (lInvolvedEntity.EmployeeProjectDataID.HasValue && EmployeeProjectDataMapping.Any())
                    {
                        if (EmployeeProjectDataMapping.ContainsKey(lInvolvedEntity.EmployeeProjectDataID.Value))
                        {
                            lInvolvedEntity.EmployeeProjectDataID = EmployeeProjectDataMapping[lInvolvedEntity.EmployeeProjectDataID.Value];
                        }
                    }
                    

                    // The current user becomes creator and last modifier. A set DeletedByID is
                    // also replaced, while a null one is left as is.
                    lInvolvedEntity.CreatedByID = aEnvironment.CurrentUser.UserID;
                    lInvolvedEntity.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (lInvolvedEntity.DeletedByID.HasValue) 
                        lInvolvedEntity.DeletedByID = aEnvironment.CurrentUser.UserID;

                    aWritingContext.InvolvedEntities.Add(lInvolvedEntity);
                }

                aWritingContext.ChangeTracker.DetectChanges();
                _ = aWritingContext.SaveChanges();

                // Keys are read again after SaveChanges, so this array holds the values the
                // entities carry after saving. Both arrays come from one list and have the same
                // length.
                int[] lTargetInvolvedEntityIDs = (from x in lInvolvedEntities select x.InvolvedEntityID).ToArray();

                // The loop stops at the shorter array, which pairs the i-th source key with the
                // i-th target key.
                for (int i = 0; i < lSourceInvolvedEntityIDs.Length && i < lTargetInvolvedEntityIDs.Length; i++)
                {
                    // A source key that is already mapped is skipped, so the first target recorded
                    // for that key is kept.
                    if(!InvolvedMapping.ContainsKey(lSourceInvolvedEntityIDs[i]))
                        InvolvedMapping.Add(lSourceInvolvedEntityIDs[i], lTargetInvolvedEntityIDs[i]);
                }

                // Unlike the report item image import, the writing context is detached only after
                // the target keys have been read.
                aWritingContext.DetachAll();

                lInvolvedEntities = null;

                aReadingContext.DetachAll();
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_InvolvedEntities", "Error while importing InvolvedEntities.");
                throw;
            }
        }

        public static void Import_Project_ParticipantMailingItems(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceReportIDs, Entities aReadingContext, Entities aWritingContext)
        {
            // data
            try
            {
                aEnvironment.Log(ErrorLogLevel.Info3, "GartetixXProjectImport", string.Format("Importing ParticipantMailingItems."));

                // Mailing items are selected by ReportID rather than by report item. No key
                // mapping is recorded for them, so later steps cannot look up their new keys.
                List<ParticipantMailingItem> lParticipantMailingItems = aReadingContext.ParticipantMailingItems.AsNoTracking().ToList();
                _ = lParticipantMailingItems.RemoveAll(x => !aSourceReportIDs.Contains(x.ReportID));

                foreach (ParticipantMailingItem lParticipantMailingItem in lParticipantMailingItems)
                {
                    // EmployeeProjectDataID is not nullable and is remapped whenever a mapping
                    // entry exists. For example, with 12→40 in EmployeeProjectDataMapping, an item
                    // with employee 12 and substitute 12 ends up with both set to 40, while a null
                    // substitute stays null.
                    if(EmployeeProjectDataMapping.Any() && EmployeeProjectDataMapping.ContainsKey(lParticipantMailingItem.EmployeeProjectDataID))
                    {
                        lParticipantMailingItem.EmployeeProjectDataID = EmployeeProjectDataMapping[lParticipantMailingItem.EmployeeProjectDataID];
                    }

                    // ReportID is remapped through ReportMapping. Without a mapping entry it keeps
                    // its source value.
                    if (ReportMapping.Any() && ReportMapping.ContainsKey(lParticipantMailingItem.ReportID))
                    {
                        lParticipantMailingItem.ReportID = ReportMapping[lParticipantMailingItem.ReportID];
                    }

                    if (lParticipantMailingItem.SubstituteEmployeeProjectDataID.HasValue && EmployeeProjectDataMapping.Any())
                    {
                        if (EmployeeProjectDataMapping.ContainsKey(lParticipantMailingItem.SubstituteEmployeeProjectDataID.Value))
                        {
                            lParticipantMailingItem.SubstituteEmployeeProjectDataID = EmployeeProjectDataMapping[lParticipantMailingItem.SubstituteEmployeeProjectDataID.Value];
                        }
                    }

                    lParticipantMailingItem.CreatedByID = aEnvironment.CurrentUser.UserID;
                    lParticipantMailingItem.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (lParticipantMailingItem.DeletedByID.HasValue) 
                        lParticipantMailingItem.DeletedByID = aEnvironment.CurrentUser.UserID;

                    aWritingContext.ParticipantMailingItems.Add(lParticipantMailingItem);
                }

                aWritingContext.ChangeTracker.DetectChanges();
                _ = aWritingContext.SaveChanges();

                aWritingContext.DetachAll();

                aReadingContext.DetachAll();
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_ParticipantMailingItems", "Error while importing ParticipantMailingItems.");
                throw;
            }
        }

        private static void Import_Project_DocumentTags(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceReportCollectionIDs, Entities aReadingContext, Entities aWritingContext)
        {
            // data
            try
            {
                aEnvironment.Log(ErrorLogLevel.Info3, "GartetixXExport.Import_Project_DocumentTags", "Started");

                // Document tags are filtered by ReportCollectionID. Each tag may also carry an
                // optional ReportID, and both are remapped below.
                List<DocumentTag> lReportCollectionDocumentTags = aReadingContext.DocumentTags.AsNoTracking().ToList();
                _ = lReportCollectionDocumentTags.RemoveAll(x => !aSourceReportCollectionIDs.Contains(x.ReportCollectionID));

                foreach (DocumentTag lReportCollectionDocumentTag in lReportCollectionDocumentTags)
                {
                    // A tag's ReportID is rewritten only when the mapping is not empty, the
                    // ReportID has a value and the mapping has an entry for it. Otherwise the
                    // source value or null is kept.
                    if (ReportMapping.Any())
                    {
                        if (lReportCollectionDocumentTag.ReportID.HasValue)
                        {
                            if (ReportMapping.ContainsKey(lReportCollectionDocumentTag.ReportID.Value))
                            {
                                lReportCollectionDocumentTag.ReportID = ReportMapping[lReportCollectionDocumentTag.ReportID.Value];
                            }
                        }
                    }
                    
                    // ReportCollectionID is always present and is remapped through
                    // ReportCollectionMapping when an entry exists.
                    if(ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(lReportCollectionDocumentTag.ReportCollectionID))
                    {
                        lReportCollectionDocumentTag.ReportCollectionID = ReportCollectionMapping[lReportCollectionDocumentTag.ReportCollectionID];
                    }

                    lReportCollectionDocumentTag.CreatedByID = aEnvironment.CurrentUser.UserID;
                    lReportCollectionDocumentTag.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (lReportCollectionDocumentTag.DeletedByID.HasValue) 
                        lReportCollectionDocumentTag.DeletedByID = aEnvironment.CurrentUser.UserID;

                    aWritingContext.DocumentTags.Add(lReportCollectionDocumentTag);
                }

                aWritingContext.ChangeTracker.DetectChanges();
                _ = aWritingContext.SaveChanges();

                aWritingContext.DetachAll();

                aReadingContext.DetachAll();
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_Project_DocumentTags", "Error while importing DocumentTags.");
                throw;
            }
        }
        

        private static void Import_Project_TaskItems(CurrentUserEnvironment aEnvironment, string aImportSourcePath, int aSourceProjectID, int aTargetProjectID, Entities aReadingContext, Entities aWritingContext)
        {
            // data
            try
            {
                aEnvironment.Log(ErrorLogLevel.Info3, "GartetixXExport.Import_Project_TaskItems", "Started");

                // Unlike the other imports, the project filter is part of the query, so only the
                // source project's task items are loaded.
                List<TaskItem> lTaskItems = aReadingContext.TaskItems.AsNoTracking().Where(x => x.ProjectID == aSourceProjectID).ToList();

                int[] lSourceTaskItemIDs = (from x in lTaskItems select x.TaskItemID).ToArray();

                foreach (TaskItem lTaskItem in lTaskItems)
                {
                    // Every task item is moved to the target project unconditionally. Its
                    // priority, status and type are remapped only when their mappings hold an
                    // entry.
                    lTaskItem.ProjectID = aTargetProjectID;
                    if (TaskItemPriorityMapping.Any() && TaskItemPriorityMapping.ContainsKey(lTaskItem.TaskItemPriorityID))
                    {
                        lTaskItem.TaskItemPriorityID = TaskItemPriorityMapping[lTaskItem.TaskItemPriorityID];
                    }

                    if (TaskItemStatusMapping.Any() && TaskItemStatusMapping.ContainsKey(lTaskItem.TaskItemStatusID))
                    {
                        lTaskItem.TaskItemStatusID = TaskItemStatusMapping[lTaskItem.TaskItemStatusID];
                    }

                    if (TaskItemTypeMapping.Any() && TaskItemTypeMapping.ContainsKey(lTaskItem.TaskItemTypeID))
                    {
                        lTaskItem.TaskItemTypeID = TaskItemTypeMapping[lTaskItem.TaskItemTypeID];
                    }

                    // The audit fields follow the same rule as the other imports: creator and
                    // modifier are set to the current user, and DeletedByID is replaced only when
                    // it is already set.
                    lTaskItem.CreatedByID = aEnvironment.CurrentUser.UserID;
                    lTaskItem.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (lTaskItem.DeletedByID.HasValue) 
                        lTaskItem.DeletedByID = aEnvironment.CurrentUser.UserID;

                    aWritingContext.TaskItems.Add(lTaskItem);
                }

                aWritingContext.ChangeTracker.DetectChanges();
                _ = aWritingContext.SaveChanges();

                aWritingContext.DetachAll();

                // Target keys are read from the saved entity objects after DetachAll and paired by
                // position with lSourceTaskItemIDs.
                int[] lTargetTaskItemIDs = (from x in lTaskItems select x.TaskItemID).ToArray();

                for (int i = 0; i < lSourceTaskItemIDs.Length && i < lTargetTaskItemIDs.Length; i++)
                {
                    // TaskItemMapping must be filled before the child imports below, because the
                    // comment import rewrites each comment's TaskItemID through this mapping.
                    TaskItemMapping.Add(lSourceTaskItemIDs[i], lTargetTaskItemIDs[i]);
                }

                lTaskItems = null;

                aReadingContext.DetachAll();

                // The child imports receive the source task item keys, because they filter the
                // reading context's rows by their original TaskItemID. They run one after another
                // in the order written.
                Import_Project_TaskItemComments(aEnvironment, aImportSourcePath, lSourceTaskItemIDs, aReadingContext, aWritingContext);
                
                Import_Project_TaskItemLogs(aEnvironment, aImportSourcePath, lSourceTaskItemIDs, aReadingContext, aWritingContext);
                
                Import_Project_TaskItemDocuments(aEnvironment, aImportSourcePath, lSourceTaskItemIDs, aReadingContext, aWritingContext);
                
                Import_Project_TaskItemImages(aEnvironment, aImportSourcePath, lSourceTaskItemIDs, aReadingContext, aWritingContext);
                
                Import_Project_TaskItemInvolveds(aEnvironment, aImportSourcePath, lSourceTaskItemIDs, aReadingContext, aWritingContext);
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_Project_TaskItems", "Error while importing TaskItems.");
                throw;
            }
        }

        private static void Import_Project_TaskItemComments(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceTaskItemIDs, Entities aReadingContext, Entities aWritingContext)
        {
            // data
            try
            {
                aEnvironment.Log(ErrorLogLevel.Info3, "GartetixXExport.Import_Project_TaskItemComments", "Started");

                // Comments are read from the TaskComments set and kept only when their TaskItemID
                // is one of the source task items passed in by Import_Project_TaskItems.
                List<TaskItemComment> lTaskItemComments = aReadingContext.TaskComments.AsNoTracking().ToList();
                _ = lTaskItemComments.RemoveAll(x => !aSourceTaskItemIDs.Contains(x.TaskItemID));

                int[] lSourceTaskCommentItemIDs = (from x in lTaskItemComments select x.TaskItemCommentID).ToArray();

                foreach (TaskItemComment lTaskItemComment in lTaskItemComments)
                {
                    // A comment whose TaskItemID has no entry in TaskItemMapping keeps its source
                    // value.
                    if(TaskItemMapping.Any() && TaskItemMapping.ContainsKey(lTaskItemComment.TaskItemID))
                    {
                        lTaskItemComment.TaskItemID = TaskItemMapping[lTaskItemComment.TaskItemID];
                    }

                    lTaskItemComment.CreatedByID = aEnvironment.CurrentUser.UserID;
                    lTaskItemComment.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (lTaskItemComment.DeletedByID.HasValue) 
                        lTaskItemComment.DeletedByID = aEnvironment.CurrentUser.UserID;

                    aWritingContext.TaskComments.Add(lTaskItemComment);
                }

                aWritingContext.ChangeTracker.DetectChanges();
                _ = aWritingContext.SaveChanges();

                aWritingContext.DetachAll();

                // Target comment keys are read after the save and detach, in the same list order
                // as the source keys captured before the loop.
                int[] lTargetTaskCommentItemIDs = (from x in lTaskItemComments select x.TaskItemCommentID).ToArray();

                for (int i = 0; i < lSourceTaskCommentItemIDs.Length && i < lTargetTaskCommentItemIDs.Length; i++)
                {
                    // TaskCommentMapping is filled without a duplicate check, pairing each source
                    // comment key with the key its entity holds after saving.
                    TaskCommentMapping.Add(lSourceTaskCommentItemIDs[i], lTargetTaskCommentItemIDs[i]);
                }

                lTaskItemComments = null;

                aReadingContext.DetachAll();
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_Project_TaskItemComments", "Error while importing TaskItemComments.");
                throw;
            }
        }
    }
}
