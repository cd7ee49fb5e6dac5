/*
 * Copies folders and their report collections from a source project into a target project using
 * two Entity Framework contexts. Rows are read without tracking from the reading context, changed
 * in memory, and written through the writing context. Import_Project_NewFolders always inserts
 * copies and gives a clashing short name a numbered suffix, while Import_Project_InExistingFolders
 * merges into a target folder with the same short name. Both then fill FolderMapping with
 * source-to-target folder IDs and call the attribute value and report collection imports. Those
 * imports translate IDs through FolderMapping and the shared AttributeMapping,
 * AttributeOptionMapping and TextBlockTemplateMapping. Each step saves its own batch before the
 * next step starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gartetix.GartetixX.Data;
using System.Data.Entity;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerProjectImport
    {
        /// <summary> 
        /// ////////////////////////////////////
        /// 
        /// IMPORT DOMAIN PROJECT
        /// 
        /// ///////////////////////////////////
        /// </summary>
        /// 
        /// 
        /// 



        /// <summary>
        /// NEWFOLDER Methoden
        /// </summary>
        /// <param name="aEnvironment"></param>
        /// <param name="aImportSourcePath"></param>
        /// <param name="aSourceProjectID"></param>
        /// <param name="aTargetProjectID"></param>
        /// <param name="aProjectImportType"></param>
        /// <param name="aSourceFolderIds"></param>
        /// <param name="aSourceReportCollectionIds"></param>
        /// <param name="aSourceImageCollectionIDs"></param>
        /// <param name="aReadingContext"></param>
        /// <param name="aWritingContext"></param>
        public static void Import_Project_NewFolders(CurrentUserEnvironment aEnvironment, String aImportSourcePath, Int32 aSourceProjectID, Int32 aTargetProjectID, ProjectImport_Type aProjectImportType, List<Int32> aSourceFolderIds, List<Int32> aSourceReportCollectionIds, IEnumerable<Int32> aSourceImageCollectionIDs, GartetixX.Data.Entities aReadingContext, GartetixX.Data.Entities aWritingContext)
        {
            // Any exception is logged with a fixed message and rethrown, so the caller sees the
            // original error; folders saved before the failure are not removed here.
            try
            {
                // Source folders are loaded without tracking, so these same objects can be edited
                // and then added to the writing context as new rows. Folders outside
                // aSourceProjectID or missing from aSourceFolderIds are skipped, and an empty ID
                // list produces no folders and no mappings.
                aEnvironment.Log(ErrorLogLevel.INFO, "GartetixXProjectImport", $"Creating new Folders for import.");
                // Create new Folder for Import.
                List<Folder> createdFolders = aReadingContext.Folders.AsNoTracking()                    
                    .Where(x => x.ProjectID == aSourceProjectID && aSourceFolderIds.Contains(x.FolderID))                    
                    .ToList();

                // Source IDs are captured before the save because, after SaveChanges, the same
                // objects carry the keys written to the target. The two arrays are later paired by
                // position.
                Int32[] folderIDS = createdFolders.Select(x => x.FolderID).ToArray();

               
                // Create new Folder.
                foreach (Folder createdFolder in createdFolders)
                {
                    // The suffix counter restarts at 1 for every folder.
                    Int32 i = 1;
                    // The original short name is kept so that each new suffix replaces the
                    // previous one instead of stacking, e.g. "A_(2)" rather than "A_(1)_(2)".
                    String folderShort = createdFolder.FolderShort;
                    // Example: source short name "A", with "A" and "A_(1)" already in the target
                    // project, becomes "A_(1)" on the first pass and "A_(2)" on the second, where
                    // the loop stops.
                    while (aWritingContext.Folders.Any(f => f.ProjectID == aTargetProjectID && f.FolderShort == createdFolder.FolderShort))
                    {
                        createdFolder.FolderShort = folderShort + "_(" + i + ")";
                        i++;
                    }
                    // The copy is moved to the target project and stamped with the importing user
                    // as creator and last modifier.
                    createdFolder.ProjectID = aTargetProjectID;
                    createdFolder.CreatedByID = aEnvironment.CurrentUser.UserID;
                    createdFolder.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    // A deleted source folder keeps its deleted state, but the importing user is
                    // recorded as the deleter; a null DeletedByID stays null.
                    if (createdFolder.DeletedByID != null) createdFolder.DeletedByID = aEnvironment.CurrentUser.UserID;
                    // Any lock carried over from the source is cleared, so the copy starts
                    // unlocked.
                    createdFolder.Lock = null;
                    aWritingContext.Folders.Add(createdFolder);
                }
                // DetectChanges is called explicitly before the single SaveChanges that writes all
                // the folders at once.
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();

                // This is read after the save, so these are the target IDs, in the same order as
                // folderIDS.
                Int32[] newFolderIDS = createdFolders.Select(x => x.FolderID).ToArray();
                // Example: folderIDS [5, 9] and newFolderIDS [120, 121] add the pairs 5 to 120 and
                // 9 to 121 to FolderMapping. The loop stops at the shorter array.
                for (int i = 0; i < folderIDS.Length && i < newFolderIDS.Length; i++)
                {                   
                    FolderMapping.Add(folderIDS[i], newFolderIDS[i]);
                }              
              
                createdFolders = null;
                // The later imports receive the source folder IDs, not the new ones. The attribute
                // value and report collection imports below translate them through FolderMapping,
                // so the mapping must be filled before they run.
                aReadingContext.DetachAll();

                // Create new Folder Attributes.
                Import_Project_FolderAttributeValues(aEnvironment, aImportSourcePath, folderIDS, aReadingContext, aWritingContext);

                // Create new ReportCollections
                Import_Project_NewReportCollections(aEnvironment, aImportSourcePath, folderIDS, aProjectImportType, aSourceReportCollectionIds, aSourceProjectID, aTargetProjectID, aReadingContext, aWritingContext);

                // Create new ImageCollections.
                Import_Project_NewImageCollections(aEnvironment, aImportSourcePath, folderIDS, aProjectImportType, aReadingContext, aWritingContext);

                // Create new PlanCollections.
                Import_Project_NewPlanCollections(aEnvironment, aImportSourcePath, folderIDS, aProjectImportType, aSourceImageCollectionIDs, aReadingContext, aWritingContext);
            }
            catch (Exception e)
            {
                // Only a fixed message is logged; throw without an argument rethrows the original
                // exception with its stack trace.
                aEnvironment.Log(ErrorLogLevel.ERROR, "GartetixXProjectImport.Import_Project_NewFolders", "Error while creating new Folders for import.");
                throw;
            }
        }

        /// <summary>
        /// EXISTING FOLDER Methods
        /// </summary>
        /// <param name="aEnvironment"></param>
        /// <param name="aImportSourcePath"></param>
        /// <param name="aSourceProjectID"></param>
        /// <param name="aTargetProjectID"></param>
        /// <param name="aProjectImportType"></param>
        /// <param name="aSourceFolderIds"></param>
        /// <param name="aSourceReportCollectionIds"></param>
        /// <param name="aSourceImageCollectionIDs"></param>
        /// <param name="aReadingContext"></param>
        /// <param name="aWritingContext"></param>
        public static void Import_Project_InExistingFolders(CurrentUserEnvironment aEnvironment, String aImportSourcePath, Int32 aSourceProjectID, Int32 aTargetProjectID, ProjectImport_Type aProjectImportType, List<Int32> aSourceFolderIds, List<Int32> aSourceReportCollectionIds, IEnumerable<Int32> aSourceImageCollectionIDs, GartetixX.Data.Entities aReadingContext, GartetixX.Data.Entities aWritingContext)
        {
            try
            {
                // Unlike the new-folder path, source folders are not renamed. A target folder with
                // the same short name receives the source values; the other source folders are
                // inserted.
                aEnvironment.Log(ErrorLogLevel.INFO, "GartetixXProjectImport", $"Importing into existing Folder.");

                List<Folder> createdFolders = aReadingContext.Folders.AsNoTracking()
                    .Where(x => x.ProjectID == aSourceProjectID && aSourceFolderIds.Contains(x.FolderID))
                    .ToList();

                // Source IDs are kept before any change, as in the new-folder path, so they can be
                // paired by position after the save.
                Int32[] folderIDS = createdFolders.Select(x => x.FolderID).ToArray();

                foreach (Folder createdFolder in createdFolders)
                {
                    // The match rule is the same FolderShort within the target project. Any and
                    // FirstOrDefault each run their own query, so every matched folder costs two
                    // reads.
                    if (aWritingContext.Folders.Any(x => x.FolderShort == createdFolder.FolderShort && x.ProjectID == aTargetProjectID))
                    {

                        Folder updateFolder = aWritingContext.Folders.FirstOrDefault(x => x.FolderShort == createdFolder.FolderShort && x.ProjectID == aTargetProjectID);

                        // Only the long name, number, last modifier, deleter and lock are
                        // overwritten. The target folder keeps its own ID, project, short name and
                        // creator.
                        updateFolder.FolderLong = createdFolder.FolderLong;
                        updateFolder.FolderNumber = createdFolder.FolderNumber;
                        updateFolder.FolderNumber = createdFolder.FolderNumber;
                        updateFolder.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                        if (createdFolder.DeletedByID != null) updateFolder.DeletedByID = aEnvironment.CurrentUser.UserID;
                        updateFolder.Lock = null;

                        // The entity is marked Modified explicitly so that the save writes the
                        // updated row.
                        aWritingContext.Entry<Folder>(updateFolder).State = EntityState.Modified;
                        // The detached source object takes the target folder's ID, so the mapping
                        // built after the save points this source folder to the existing folder.
                        // Example: source folder 5 matched to target folder 37 gives the pair 5 to
                        // 37.
                        createdFolder.FolderID = updateFolder.FolderID;

                    }
                    else
                    {
                        // No match was found, so the folder is inserted under its original short
                        // name, with the same stamping as in Import_Project_NewFolders.
                        createdFolder.ProjectID = aTargetProjectID;
                        createdFolder.CreatedByID = aEnvironment.CurrentUser.UserID;
                        createdFolder.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                        if (createdFolder.DeletedByID != null) createdFolder.DeletedByID = aEnvironment.CurrentUser.UserID;
                        createdFolder.Lock = null;

                        aWritingContext.Folders.Add(createdFolder);
                    }
                }
                // One save writes both the updates to matched folders and the inserts of new ones.
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();

                // This holds the existing target ID for matched folders and the newly assigned key
                // for inserted ones, in source order.
                Int32[] newFolderIDS = createdFolders.Select(x => x.FolderID).ToArray();
                for (int i = 0; i < folderIDS.Length && i < newFolderIDS.Length; i++)
                {
                    FolderMapping.Add(folderIDS[i], newFolderIDS[i]);
                }

                createdFolders = null;
                aReadingContext.DetachAll();

                // Create new Folder Attributes.
                Import_Project_FolderAttributeValues(aEnvironment, aImportSourcePath, folderIDS, aReadingContext, aWritingContext);

                // Create new ReportCollections
                Import_Project_NewReportCollections(aEnvironment, aImportSourcePath, folderIDS, aProjectImportType, aSourceReportCollectionIds, aSourceProjectID, aTargetProjectID, aReadingContext, aWritingContext);

                // Create new ImageCollections.
                Import_Project_NewImageCollections(aEnvironment, aImportSourcePath, folderIDS, aProjectImportType, aReadingContext, aWritingContext);

                // Create new PlanCollections.
                Import_Project_NewPlanCollections(aEnvironment, aImportSourcePath, folderIDS, aProjectImportType, aSourceImageCollectionIDs, aReadingContext, aWritingContext);
            }
            catch (Exception e)
            {
                aEnvironment.Log(ErrorLogLevel.ERROR, "GartetixXProjectImport.Import_Project_InExistingFolders", "Error while importing into existing Folders.");
                throw;
            }
        }

        /// <summary>
        /// Import the the FolderAttributeValues for the imported Project with the aImportSourcePath, aSourceFolderIDs
        /// </summary>
        /// <param name="aEnvironment"></param>
        /// <param name="aImportSourcePath">the path that we have to use to read the import files</param>
        /// <param name="aSourceFolderIDs">the folderIDs of the imported Project</param>
        /// <param name="aReadingContext"></param>
        /// <param name="aWritingContext"></param>
        public static void Import_Project_FolderAttributeValues(CurrentUserEnvironment aEnvironment, String aImportSourcePath, IEnumerable<Int32> aSourceFolderIDs, GartetixX.Data.Entities aReadingContext, GartetixX.Data.Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.INFO, "GartetixXProjectImport", $"Importing FolderAttributeValues.");

                // Change detection is switched off on the reading context and is not switched back
                // on in this method.
                aReadingContext.Configuration.AutoDetectChangesEnabled = false;

                // Attribute is loaded with each value because its data type decides the option
                // remapping below. Calculated fields are excluded and never copied.
                // aSourceFolderIDs are source IDs, so this query has to run before the values'
                // FolderIDs are translated.
                List<FolderAttributeValue> values = aReadingContext.FolderAttributeValues.AsNoTracking()
                                .Include(s => s.Attribute)
                                .Where(x => aSourceFolderIDs.Contains(x.FolderID) && x.Attribute.AttributeDataType != AttributeDataType.CalculatedField)
                                .ToList();

                foreach (FolderAttributeValue createdFolderAttributeValue in values)
                {
                    #region AttributeOption Valuation                   

                    // Because && binds tighter than ||, the AttributeOptionMapping check applies
                    // only to MultilineText. Dropdown and checkbox values always enter this
                    // branch; multiline text enters it only when option mappings exist.
                    if (createdFolderAttributeValue.Attribute.AttributeDataType == AttributeDataType.DropDown
                        || createdFolderAttributeValue.Attribute.AttributeDataType == AttributeDataType.CheckBox
                        || (createdFolderAttributeValue.Attribute.AttributeDataType == AttributeDataType.MultilineText
                        && AttributeOptionMapping.Any()))
                    {
                        Int32 sourceAttributeOptionID = 0;
                        // The stored text is read as a source option ID. Example: Value "17", with
                        // 17 mapped to 42, becomes Value "42" and AttributeOptionID 42.
                        if (Int32.TryParse(createdFolderAttributeValue.Value, out sourceAttributeOptionID) && AttributeOptionMapping.ContainsKey(sourceAttributeOptionID))
                        {
                            createdFolderAttributeValue.Value = AttributeOptionMapping[sourceAttributeOptionID].ToString();
                            createdFolderAttributeValue.AttributeOptionID = AttributeOptionMapping[sourceAttributeOptionID];
                        }
                        else
                        {
                            // Text that is not a number, or an option with no mapping, keeps its
                            // text but loses its option link.
                            createdFolderAttributeValue.AttributeOptionID = null;
                        }
                    }
                    #endregion AttributeOption Valuation

                    // if the attributeID contains(is in the Dictionary) a newly created attributeID ( because of an import of missing/ different attributes )
                    createdFolderAttributeValue.Attribute = null;
                    // Attribute was set to null on the previous line so that adding the value does
                    // not also add the loaded source Attribute to the writing context. Attribute
                    // IDs missing from AttributeMapping are kept as they are.
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(createdFolderAttributeValue.AttributeID))
                    {
                        createdFolderAttributeValue.AttributeID = AttributeMapping[createdFolderAttributeValue.AttributeID];
                    }

                    // if the folderID contains(is in the Dictionary) a newly created folderID ( because of an import of new folders )
                    if (FolderMapping.Any() && FolderMapping.ContainsKey(createdFolderAttributeValue.FolderID))
                    {
                        // Folder IDs missing from FolderMapping also stay unchanged.
                        createdFolderAttributeValue.FolderID = FolderMapping[createdFolderAttributeValue.FolderID];
                    }

                    // This is an upsert keyed on the pair AttributeID and FolderID in the target:
                    // a pair not yet present is inserted as a new row, and an existing one is
                    // overwritten.
                    if (!aWritingContext.FolderAttributeValues.Any(s => s.AttributeID == createdFolderAttributeValue.AttributeID && s.FolderID == createdFolderAttributeValue.FolderID))
                    {
                        // A new row is stamped with the importing user as creator and modifier; a
                        // deleted source value keeps its deleted state, with the importing user as
                        // deleter.
                        createdFolderAttributeValue.CreatedByID = aEnvironment.CurrentUser.UserID;
                        createdFolderAttributeValue.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                        if (createdFolderAttributeValue.DeletedByID != null) createdFolderAttributeValue.DeletedByID = aEnvironment.CurrentUser.UserID;
                        aWritingContext.FolderAttributeValues.Add(createdFolderAttributeValue);

                    }
                    else
                    {
                        // The value, the option link and the deleted flag are copied onto the
                        // existing row, which keeps its own creator.
                        FolderAttributeValue updateFolderAttributeValue = aWritingContext.FolderAttributeValues.FirstOrDefault(s => s.AttributeID == createdFolderAttributeValue.AttributeID && s.FolderID == createdFolderAttributeValue.FolderID);
                        updateFolderAttributeValue.Value = createdFolderAttributeValue.Value;
                        updateFolderAttributeValue.AttributeOptionID = createdFolderAttributeValue.AttributeOptionID;

                        updateFolderAttributeValue.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                        updateFolderAttributeValue.IsDeleted = createdFolderAttributeValue.IsDeleted;
                        if (createdFolderAttributeValue.DeletedByID != null) updateFolderAttributeValue.DeletedByID = aEnvironment.CurrentUser.UserID;
                        aWritingContext.Entry<FolderAttributeValue>(updateFolderAttributeValue).State = EntityState.Modified;
                        createdFolderAttributeValue.FolderID = updateFolderAttributeValue.FolderID;



                    }
                }
                // All values for all folders are written in one batch.
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();
                aReadingContext.DetachAll();
            }
            catch (Exception exc)
            {
                // The error is logged under this method's name and rethrown; values already saved
                // are not undone here.
                aEnvironment.Log(ErrorLogLevel.ERROR, "GartetixXProjectImport.Import_Project_FolderAttributeValues", "Error while importing FolderAttributeValues.");
                throw;
            }
        }

        /// <summary>
        /// Import the Project_ReportCollection for the Import Process
        /// </summary>
        /// <param name="aEnvironment">UserEnvironment of the current User</param>
        /// <param name="aImportSourcePath">SourcePath for the Import</param>
        /// <param name="aSourceFolderIDs">the folderIDs of the imported project</param>
        /// <param name="aSourceReportCollectionIds">the list of the reportCollectionIDs of the source project</param>
        /// <param name="aSourceProjectID">the source projectID from the imported project</param>

        public static void Import_Project_NewReportCollections(CurrentUserEnvironment aEnvironment, String aImportSourcePath, IEnumerable<Int32> aSourceFolderIDs, ProjectImport_Type aProjectImportType, List<Int32> aSourceReportCollectionIds, Int32 aSourceProjectID, Int32 aTargetProjectID, GartetixX.Data.Entities aReadingContext, GartetixX.Data.Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.INFO, "GartetixXProjectImport", $"Creating new ReportCollections for Import.");

                // Collections are first selected by source folder and then narrowed in memory to
                // aSourceReportCollectionIds. A listed collection whose folder is not in
                // aSourceFolderIDs is not imported.
                List<ReportCollection> createdReportCollections = aReadingContext.ReportCollections.AsNoTracking()
                    .Where(x => aSourceFolderIDs.Contains(x.FolderID)).ToList();
                createdReportCollections.RemoveAll(x => !aSourceReportCollectionIds.Contains(x.ReportCollectionID));

                // These source IDs are kept before the save, both for pairing with the new keys
                // and for the follow-up imports below.
                Int32[] reportCollectionIDS = createdReportCollections.Select(x => x.ReportCollectionID).ToArray();

                foreach (ReportCollection createdReportCollection in createdReportCollections)
                {
                    // This moves the collection under its target folder. With the existing-folder
                    // import, that can be a folder that was already in the target project.
                    if (FolderMapping.Any() && FolderMapping.ContainsKey(createdReportCollection.FolderID))
                    {
                        createdReportCollection.FolderID = FolderMapping[createdReportCollection.FolderID];
                    }

                    // Text block references are translated only when a mapping exists. An unmapped
                    // ID is left unchanged and a null reference stays null.
                    if (createdReportCollection.ReportItemTextblockForRootID != null && TextBlockTemplateMapping.Any())
                    { 
                        if (TextBlockTemplateMapping.ContainsKey((Int32)createdReportCollection.ReportItemTextblockForRootID))
                        {
                            createdReportCollection.ReportItemTextblockForRootID = TextBlockTemplateMapping[(Int32)createdReportCollection.ReportItemTextblockForRootID];
                        }
                    }

                    // The same rule applies to the text block used for items that are not the
                    // root.
                    if (createdReportCollection.ReportItemTextblockForItemsThatAreNotRootID != null && TextBlockTemplateMapping.Any())
                    {
                        if (TextBlockTemplateMapping.ContainsKey((Int32)createdReportCollection.ReportItemTextblockForItemsThatAreNotRootID))
                        {
                            createdReportCollection.ReportItemTextblockForItemsThatAreNotRootID = TextBlockTemplateMapping[(Int32)createdReportCollection.ReportItemTextblockForItemsThatAreNotRootID];
                        }
                    }

                    // Remove the original ProjectImport_Type.ReportCollections Template.
                    if (aProjectImportType == ProjectImport_Type.ReplaceAllData)
                    {

                        // With ReplaceAllData, a collection with the same short name in the same
                        // target folder is soft-deleted before the copy is added. The deletion is
                        // saved at once, so the name check below no longer sees it and the copy
                        // takes the original name.
                        ReportCollection deleteReportCollection = aWritingContext.ReportCollections.FirstOrDefault(f => f.FolderID == createdReportCollection.FolderID && f.CollectionShort == createdReportCollection.CollectionShort && !f.IsDeleted);

                        if (deleteReportCollection != null)
                        {
                            XControllerDelete.DeleteEntity(aEnvironment, deleteReportCollection, aWritingContext, softdelete: true, ignoreCascadeDeleteBehavior: true, true);
                            deleteReportCollection = null;
                        }
                    }

                    // Renaming checks the whole target project, not just the folder, and ignores
                    // soft-deleted collections. Example with ReplaceAllData: importing "Daily"
                    // into folder A deletes the "Daily" already in A, but if folder B of the
                    // target also has "Daily", the copy becomes "Daily_(1)".
                    Int32 i = 1;
                    String reportShort = createdReportCollection.CollectionShort;
                    while (aWritingContext.ReportCollections.Any(f => f.Folder.ProjectID == aTargetProjectID && f.CollectionShort == createdReportCollection.CollectionShort && !f.IsDeleted))
                    {
                        createdReportCollection.CollectionShort = reportShort + "_(" + i + ")";
                        i++;
                    }
                    // The copy is stamped like the folders: the importing user is creator and
                    // modifier, a deleted source keeps its deleted state, and the lock is cleared.
                    createdReportCollection.CreatedByID = aEnvironment.CurrentUser.UserID;
                    createdReportCollection.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (createdReportCollection.DeletedByID != null) createdReportCollection.DeletedByID = aEnvironment.CurrentUser.UserID;
                    createdReportCollection.Lock = null;
                    aWritingContext.ReportCollections.Add(createdReportCollection);
                }

                aWritingContext.ChangeTracker.DetectChanges();
                // The collections are inserted in this save; with ReplaceAllData, each deletion
                // above has already saved those added before it. The exception is rethrown.
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();

                // These are the new keys in source order, paired with reportCollectionIDS in the
                // same way as the folders.
                Int32[] newReportCollectionIDS = createdReportCollections.Select(x => x.ReportCollectionID).ToArray();

                for (int i = 0; i < reportCollectionIDS.Length && i < newReportCollectionIDS.Length; i++)
                {
                    ReportCollectionMapping.Add(reportCollectionIDS[i], newReportCollectionIDS[i]);
                }

                // ReportCollectionIDs is replaced, not appended to, so it holds only the target
                // IDs from this call.
                ReportCollectionIDs = createdReportCollections.Select(f => f.ReportCollectionID).ToList();
                createdReportCollections = null;

                // The follow-up imports run only after the collections are saved and mapped, so
                // ReportCollectionMapping holds every pair before the first of them starts. Each
                // of them receives the source collection IDs.
                aReadingContext.DetachAll();


                // Create new ReportCollection Attributes.
                Import_Project_ReportCollectionAttributeValues(aEnvironment, aImportSourcePath, reportCollectionIDS, aReadingContext, aWritingContext);

                // Create ReportCollectionHeaderFooterImages Images
                Import_Project_ReportCollectionHeaderFooterImages(aEnvironment, aImportSourcePath, reportCollectionIDS, aReadingContext, aWritingContext);

                // Create new ReportCollection settings.
                Import_Project_ReportCollectionSettings(aEnvironment, aImportSourcePath, reportCollectionIDS, aReadingContext, aWritingContext);

                // Create new ReportCollectionDefaultTextblocks.
                Import_Project_ReportCollectionDefaultTextblocks(aEnvironment, aImportSourcePath, reportCollectionIDS, aReadingContext, aWritingContext);

                // Create new AgendaDefaultTextblocks.
                Import_Project_AgendaDefaultTextblocks(aEnvironment, aImportSourcePath, reportCollectionIDS, aReadingContext, aWritingContext);

                // Create new ReportCollectionDefaultMailTextblocks.
                Import_Project_ReportCollectionDefaultMailTextblocks(aEnvironment, aImportSourcePath, reportCollectionIDS, aReadingContext, aWritingContext);

                // Create new Chapters.
                Import_Project_Chapters(aEnvironment, aImportSourcePath, reportCollectionIDS, aReadingContext, aWritingContext);

                // Create new ReportItemStatus.
                Import_Project_ReportItemStatus(aEnvironment, aImportSourcePath, reportCollectionIDS, aReadingContext, aWritingContext);

                // Create new ReportStatus.
                Import_Project_ReportStatus(aEnvironment, aImportSourcePath, reportCollectionIDS, aReadingContext, aWritingContext);

                // Create new Reports.
                Import_Project_Reports(aEnvironment, aImportSourcePath, reportCollectionIDS, aSourceProjectID, aTargetProjectID, aReadingContext, aWritingContext);

                // Create new Agendas.
                Import_Project_Agendas(aEnvironment, aImportSourcePath, reportCollectionIDS, aReadingContext, aWritingContext);

                // Create new Document Tags.
                Import_Project_DocumentTags(aEnvironment, aImportSourcePath, reportCollectionIDS, aReadingContext, aWritingContext);
            }
            catch (Exception e)
            {
                // The error is logged under this method's name and rethrown; collections saved
                // above are not undone here.
                aEnvironment.Log(ErrorLogLevel.ERROR, "GartetixXProjectImport.Import_Project_NewReportCollections", "Error while creating new ReportCollections for import.");
                throw;
            }
        }
    }
}
