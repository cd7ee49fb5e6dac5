/*
 * Copies one project and its modules from a reading context into a writing context, either as a
 * brand-new project or merged into an existing target project. The new-project path clones the
 * source project row untracked and makes its short name unique. It clears the client, author and
 * address ids, gives the current user Edit_Project, saves, and then runs the per-module imports in
 * a fixed order. Those ids are then translated through CompanyProjectDataMapping. The
 * existing-project path runs the same module imports and can overwrite the target's properties
 * from the source. The methods share static state (ProjectID, OldSourceProjectId,
 * CompanyProjectDataMapping, TextBlockTemplateMapping), and each logs any failure and rethrows it
 * unchanged.
 */
#region library

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;
using EntityFramework.DynamicFilters;
using Newtonsoft.Json;
using System.Data.Entity;
using Gartetix.GartetixX.Data;
using System.Data;

#endregion

#pragma warning disable CA1416

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerProjectImport
    {
        #region methods
        /// <summary>
        /// Creates the target project from the source project with id aSourceProjectID, then
        /// imports every project-level module into it and finally the selected folders;
        /// aNewProjectId returns the key generated for the new row.
        /// </summary>
        public static void Import_Project_NewProject(CurrentUserEnvironment aEnvironment, string aImportSourcePath, int aSourceProjectID, List<int> aSourceFolderIds, List<int> aSourceReportCollectionIds,
                                                     IEnumerable<int> aSourceImageCollectionIDs, ProjectImport_Type aProjectImportType, bool aReplaceAddresses, bool aImportIaskItems, Entities aReadingContext, Entities aWritingContext, out int aNewProjectId)
        {
            // Stays 0 when the source project is not found, because the whole import is then
            // skipped without an error.
            aNewProjectId = 0;
            try
            {
                aEnvironment.Log(Log.ErrorLogLevel.Info, "GartetixXProjectImport", "Creating new Project for import.");
                // create dummy
                int lTargetProjectID = 0;
                int? lSourceClientID = null;
                int? lSourceAuthorsID = null;
                int? lSourceAddressID = null;
                // Loaded without tracking, together with its rights sets, so the same object graph
                // can be added to the writing context as new rows.
                var lCreatedProject = aReadingContext.Projects.Include(s => s.UserRightsProject)
                                                    .AsNoTracking().FirstOrDefault(x => x.ProjectID == aSourceProjectID);



                if (lCreatedProject != null)
                {
                    // Static state shared with the other import steps of this class.
                    OldSourceProjectId = lCreatedProject.ProjectNumber;

                    var i = 1;
                    var projectShort = lCreatedProject.ProjectShort;
                    // Each pass queries the target database and builds on the original short name,
                    // so "Alpha" becomes "Alpha_(1)", then "Alpha_(2)", and never "Alpha_(1)_(1)".
                    while (aWritingContext.Projects.Any(p => p.ProjectShort == lCreatedProject.ProjectShort))
                    {
                        lCreatedProject.ProjectShort = $"{projectShort}_({i})";
                        i += 1;
                    }

                    //Remember clientID
                    lSourceClientID = lCreatedProject.ClientID;
                    // The source ids are kept here because they cannot be written yet; they are
                    // translated after the company data step has run.
                    lSourceAuthorsID = lCreatedProject.ProjectAuthorID;
                    lSourceAddressID = lCreatedProject.ProjectAddressID;

                    // Cleared so the first save does not carry ids taken from the source.
                    lCreatedProject.ClientID = null;
                    lCreatedProject.ProjectAuthorID = null;
                    lCreatedProject.ProjectAddressID = null;

                    // Added to the project's collection so it is inserted with the project, next
                    // to any rights sets loaded from the source by the Include.
                    var lAccessRights = new UserRightsSet { UserID = aEnvironment.CurrentUser.UserID, ReportCollectionID = null };
                    // ReSharper disable UseObjectOrCollectionInitializer
                    lAccessRights.SetRight(BasicProjectRight.Edit_Project);
                    // ReSharper restore UseObjectOrCollectionInitializer
                    lCreatedProject.UserRightsProject.Add(lAccessRights);

                    lCreatedProject.CreatedByID = aEnvironment.CurrentUser.UserID;
                    lCreatedProject.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    // Only a deleted project gets the current user as deleter; a null DeletedByID
                    // stays null.
                    if (lCreatedProject.DeletedByID != null)
                    {
                        lCreatedProject.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }
                    lCreatedProject.Lock = null;

                    aWritingContext.Projects.Add(lCreatedProject);
                    aWritingContext.ChangeTracker.DetectChanges();
                    aWritingContext.SaveChanges();

                    // Read after SaveChanges, so this is the key the target database assigned to
                    // the inserted row.
                    lTargetProjectID = lCreatedProject.ProjectID;
                    aWritingContext.DetachAll();

                    aNewProjectId = lTargetProjectID;

                    lCreatedProject = null;
                    // Later steps read this static value as the current target project.
                    ProjectID = lTargetProjectID;
                    aReadingContext.DetachAll();


                    #region Main Import of modules at the Project level

                    // The order matters: CompanyProjectData must run before the client, author and
                    // address remapping below. The task item priority, status and type steps take
                    // no project ids.
                    Import_Project_Functions(aEnvironment, aImportSourcePath, aSourceProjectID, lTargetProjectID, aReadingContext, aWritingContext);

                    Import_Project_TextBlockTemplates(aEnvironment, aImportSourcePath, aSourceProjectID, lTargetProjectID, aReadingContext, aWritingContext);

                    Import_Project_Attributes(aEnvironment, aImportSourcePath, aSourceProjectID, lTargetProjectID, aReadingContext, aWritingContext);

                    Import_Project_ProjectAttributeValues(aEnvironment, aImportSourcePath, aSourceProjectID, lTargetProjectID, aReadingContext, aWritingContext);

                    Import_Project_ProjectHeaderFooterImages(aEnvironment, aImportSourcePath, aSourceProjectID, lTargetProjectID, aReadingContext, aWritingContext);

                    Import_Project_CompanyProjectData(aEnvironment, aImportSourcePath, aSourceProjectID, lTargetProjectID, aReplaceAddresses, aReadingContext, aWritingContext);

                    Import_Project_TaskItemPriorities(aEnvironment, aReadingContext, aWritingContext);

                    Import_Project_TaskItemStatus(aEnvironment, aReadingContext, aWritingContext);

                    Import_Project_TaskItemTypes(aEnvironment, aReadingContext, aWritingContext);

                    // Set ClientID
                    if (lSourceClientID != null || lSourceAuthorsID != null || lSourceAddressID != null)
                    {
                        // Loaded again, tracked this time, because the earlier instance was
                        // detached and dropped after the first save.
                        lCreatedProject = aWritingContext.Projects.Include(s => s.UserRightsProject)
                                                        .FirstOrDefault(x => x.ProjectID == lTargetProjectID);

                        // If the mapping holds 7 → 42, source client 7 becomes client 42; an
                        // unmapped or null source id leaves the field null.
                        if ((lSourceClientID != null) && CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(lSourceClientID.Value))
                        { lCreatedProject.ClientID = CompanyProjectDataMapping[lSourceClientID.Value]; }
                        else { lCreatedProject.ClientID = null; }

                        if ((lSourceAuthorsID != null) && CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(lSourceAuthorsID.Value))
                        { lCreatedProject.ProjectAuthorID = CompanyProjectDataMapping[lSourceAuthorsID.Value]; }
                        else { lCreatedProject.ProjectAuthorID = null; }

                        if ((lSourceAddressID != null) && CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(lSourceAddressID.Value))
                        { lCreatedProject.ProjectAddressID = CompanyProjectDataMapping[lSourceAddressID.Value]; }
                        else { lCreatedProject.ProjectAddressID = null; }

                        // Saved and detached before the QR code and folder steps reuse the same
                        // writing context.
                        aWritingContext.ChangeTracker.DetectChanges();
                        aWritingContext.SaveChanges();
                        aWritingContext.DetachAll();
                    }

                    Import_Project_QRCodes(aEnvironment, aImportSourcePath, aSourceProjectID, lTargetProjectID, aReadingContext, aWritingContext);

                    // Task items are imported only on request; priorities, statuses and types
                    // above are imported either way.
                    if (aImportIaskItems)
                    {
                        Import_Project_TaskItems(aEnvironment, aImportSourcePath, aSourceProjectID, lTargetProjectID, aReadingContext, aWritingContext);
                    }

                    Import_Project_NewFolders(aEnvironment, aImportSourcePath, aSourceProjectID, lTargetProjectID, aProjectImportType, aSourceFolderIds, aSourceReportCollectionIds, aSourceImageCollectionIDs,
                                              aReadingContext, aWritingContext);

                    #endregion
                }
            }
            catch (Exception)
            {
                // Logs the failure and rethrows it with its original stack; rows already saved by
                // earlier steps are not undone here.
                aEnvironment.Log(Log.ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_NewProject", "Error while importing as New Project.");
                throw;
            }


        }

        /// <summary>
        /// Merges the source project's modules into the existing project aTargetProjectID, chooses
        /// new or existing folders by aProjectImportType, and overwrites the target's own
        /// properties only when aReplaceProjectProperties is set.
        /// </summary>
        public static void Import_Project_InExistingProject(CurrentUserEnvironment aEnvironment, string aImportSourcePath, int aSourceProjectID, int aTargetProjectID, List<int> aSourceFolderIds, List<int> aSourceReportCollectionIds,
                                                            IEnumerable<int> aSourceImageCollectionIDs, ProjectImport_Type aProjectImportType, bool aReplaceProjectProperties, bool aReplaceAddresses, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {

                aEnvironment.Log(Log.ErrorLogLevel.Info, "GartetixXProjectImport", $"Importing into existing Project.");
                // This is the source project, loaded untracked; if aReplaceProjectProperties is
                // set, it is later re-keyed and saved over the target row.
                var lExistingProject = aReadingContext.Projects.Include(s => s.UserRightsProject)
                                                                .AsNoTracking().FirstOrDefault(x => x.ProjectID == aSourceProjectID);


                // A missing source project skips the whole import without an error.
                if (lExistingProject != null)
                {
                    // Unlike the new-project path, header/footer images are imported only in the
                    // replace-properties branch, and task items and task item lookups are not
                    // imported here.
                    Import_Project_Functions(aEnvironment, aImportSourcePath, aSourceProjectID, aTargetProjectID, aReadingContext, aWritingContext);

                    Import_Project_TextBlockTemplates(aEnvironment, aImportSourcePath, aSourceProjectID, aTargetProjectID, aReadingContext, aWritingContext);

                    Import_Project_Attributes(aEnvironment, aImportSourcePath, aSourceProjectID, aTargetProjectID, aReadingContext, aWritingContext);

                    Import_Project_ProjectAttributeValues(aEnvironment, aImportSourcePath, aSourceProjectID, aTargetProjectID, aReadingContext, aWritingContext);

                    Import_Project_CompanyProjectData(aEnvironment, aImportSourcePath, aSourceProjectID, aTargetProjectID, aReplaceAddresses, aReadingContext, aWritingContext);
                    Import_Project_QRCodes(aEnvironment, aImportSourcePath, aSourceProjectID, aTargetProjectID, aReadingContext, aWritingContext);

                    // As_New_Folders creates fresh folders; every other import type merges into
                    // folders that already exist in the target.
                    if (aProjectImportType == ProjectImport_Type.As_New_Folders)
                    {
                        Import_Project_NewFolders(aEnvironment, aImportSourcePath, aSourceProjectID, aTargetProjectID, aProjectImportType, aSourceFolderIds, aSourceReportCollectionIds, aSourceImageCollectionIDs,
                                                  aReadingContext, aWritingContext);
                    }
                    else
                    {
                        Import_Project_InExistingFolders(aEnvironment, aImportSourcePath, aSourceProjectID, aTargetProjectID, aProjectImportType, aSourceFolderIds, aSourceReportCollectionIds,
                                                         aSourceImageCollectionIDs, aReadingContext, aWritingContext);
                    }

                    if (aReplaceProjectProperties)
                    {
                        // Delete HeaderFooterImages if Project Properties are replaced, so no conflicting images remain
                        List<ProjectHeaderFooterImage> lHeaderFooterImages = aWritingContext.ProjectHeaderFooterImages.Where(x => x.ProjectID == aTargetProjectID).ToList();
                        if (lHeaderFooterImages.Any())
                        {
                            // Run only when images exist, so an empty list never reaches the
                            // delete helper.
                            XControllerDelete.DeleteEntities(aEnvironment, lHeaderFooterImages, aWritingContext, true);
                        }
                        Import_Project_ProjectHeaderFooterImages(aEnvironment, aImportSourcePath, aSourceProjectID, aTargetProjectID, aReadingContext, aWritingContext);


                        // Assign identical ProjectID to target Project and use it to import rights from Card
                        // Copy Project Values from Project Card
                        var i = 1;
                        var projectShort = lExistingProject.ProjectShort;
                        // The target row itself is excluded, so a target that already uses this
                        // short name does not force a suffix.
                        while (aWritingContext.Projects.Any(p => p.ProjectShort == lExistingProject.ProjectShort && p.ProjectID != aTargetProjectID))
                        {
                            lExistingProject.ProjectShort = $"{projectShort}_({i})";
                            i += 1;
                        }
                        // Re-keying the untracked source entity to the target's id makes the
                        // Modified state below update the target row with the source's values.
                        lExistingProject.ProjectID = aTargetProjectID;


                        // Translated through the mapping filled during the company data step;
                        // unmapped or null ids become null, as on the new-project path.
                        if (lExistingProject.ClientID != null && CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(lExistingProject.ClientID.Value))
                        { lExistingProject.ClientID = CompanyProjectDataMapping[lExistingProject.ClientID.Value]; }
                        else { lExistingProject.ClientID = null; }

                        if (lExistingProject.ProjectAuthorID != null && CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(lExistingProject.ProjectAuthorID.Value))
                        { lExistingProject.ProjectAuthorID = CompanyProjectDataMapping[lExistingProject.ProjectAuthorID.Value]; }
                        else { lExistingProject.ProjectAuthorID = null; }

                        if (lExistingProject.ProjectAddressID != null && CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(lExistingProject.ProjectAddressID.Value))
                        { lExistingProject.ProjectAddressID = CompanyProjectDataMapping[lExistingProject.ProjectAddressID.Value]; }
                        else { lExistingProject.ProjectAddressID = null; }


                        // Searches the rights sets loaded with the source project for the current
                        // user's project-wide set, meaning the one with no ReportCollectionID.
                        UserRightsSet lAccessRights = lExistingProject.UserRightsProject.FirstOrDefault(s => s.UserID == aEnvironment.CurrentUser.UserID && s.ReportCollectionID == null);

                        if (lAccessRights != null)
                        {
                            lAccessRights.SetRight(BasicProjectRight.Edit_Project);
                        }
                        else
                        {
                            // ReSharper disable UseObjectOrCollectionInitializer
                            UserRightsSet lNewAccessRights = new UserRightsSet { UserID = aEnvironment.CurrentUser.UserID, ProjectID = lExistingProject.ProjectID, ReportCollectionID = null };
                            // ReSharper restore UseObjectOrCollectionInitializer
                            lNewAccessRights.SetRight(BasicProjectRight.Edit_Project);
                            aWritingContext.UserRightsSets.Add(lNewAccessRights);
                        }


                        lExistingProject.CreatedByID = aEnvironment.CurrentUser.UserID;
                        lExistingProject.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                        if (lExistingProject.DeletedByID != null)
                        {
                            lExistingProject.DeletedByID = aEnvironment.CurrentUser.UserID;
                        }
                        lExistingProject.Lock = null;

                        // Marking the whole entry as Modified writes every scalar column, so all
                        // of the target's properties take the source's values.
                        aWritingContext.Entry(lExistingProject).State = EntityState.Modified;
                        aWritingContext.ChangeTracker.DetectChanges();
                        aWritingContext.SaveChanges();
                    }

                    // Runs on both branches, so no entity stays tracked by the writing context
                    // after this step.
                    aWritingContext.DetachAll();

                    ProjectID = aTargetProjectID;
                    aReadingContext.DetachAll();
                }
            }
            catch (Exception)
            {
                aEnvironment.Log(Log.ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_InExistingProject", "Error while importing into existing Project.");
                throw;
            }



        }

        /// <summary>
        /// Copies the source project's text block templates into the target and records old-to-new
        /// template ids in TextBlockTemplateMapping for later steps.
        /// </summary>
        public static void Import_Project_TextBlockTemplates(CurrentUserEnvironment aEnvironment, string aImportSourcePath, int aSourceProjectID, int aTargetProjectID, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {

                aEnvironment.Log(Log.ErrorLogLevel.Info, "GartetixXProjectImport", $"Importing TextBlockTemplates.");
                // Loaded untracked so that objects without a match in the target can be added to
                // the writing context as new rows.
                var lSourceTextBlockTemplates = aReadingContext.TextBlockTemplates.AsNoTracking()
                                                                                  .Where(x => x.ProjectID == aSourceProjectID)
                                                                                  .ToList();
                // The source keys are captured before the loop, because the loop overwrites each
                // template's id with its target id.
                var lKeys = lSourceTextBlockTemplates.Select<TextBlockTemplate, int>((x) => x.TextBlockTemplateID).ToArray<int>();

                foreach (TextBlockTemplate createdTextBlockTemplate in lSourceTextBlockTemplates)
                {
                    // A match needs the same name and the same type, and must not be locked by a
                    // parent entity; locked templates are never overwritten.
                    if (aWritingContext.TextBlockTemplates.Any(x => x.ProjectID == aTargetProjectID && x.TextBlockTemplateName == createdTextBlockTemplate.TextBlockTemplateName && (int)x.TextBlockTemplateType == (int)createdTextBlockTemplate.TextBlockTemplateType && x.IsLockedByParentEntity == false))
                    {
                        // template with identical name and type exists in target -> overwrite existing TextBlockTemplate in target and take over its ID
                        TextBlockTemplate lExistingTextBlockTemplate = aWritingContext.TextBlockTemplates.FirstOrDefault(x => x.ProjectID == aTargetProjectID && x.TextBlockTemplateName == createdTextBlockTemplate.TextBlockTemplateName && (int)x.TextBlockTemplateType == (int)createdTextBlockTemplate.TextBlockTemplateType && x.IsLockedByParentEntity == false);

                        lExistingTextBlockTemplate.SortingNumber = createdTextBlockTemplate.SortingNumber;
                        lExistingTextBlockTemplate.ContentText = createdTextBlockTemplate.ContentText;
                        lExistingTextBlockTemplate.ContentRTF = createdTextBlockTemplate.ContentRTF;
                        lExistingTextBlockTemplate.IsDeleted = createdTextBlockTemplate.IsDeleted;

                        // Change LastModifiedByID
                        lExistingTextBlockTemplate.LastModifiedByID = aEnvironment.CurrentUser.UserID;

                        if (createdTextBlockTemplate.DeletedByID != null)
                        {
                            lExistingTextBlockTemplate.DeletedByID = aEnvironment.CurrentUser.UserID;
                        }
                        // Copying the target id onto the source object makes the second key list,
                        // read after the save, contain the target template's id.
                        createdTextBlockTemplate.TextBlockTemplateID = lExistingTextBlockTemplate.TextBlockTemplateID;

                    }
                    else
                    {
                        // check if target project contains textblock-templates with identical names
                        var i = 1;
                        String templateName = createdTextBlockTemplate.TextBlockTemplateName;
                        // This name check ignores type and the lock flag, so any existing name
                        // blocks reuse; "Intro" would become "Intro_(1)", then "Intro_(2)".
                        while (aWritingContext.TextBlockTemplates.Any(t => t.ProjectID == aTargetProjectID && t.TextBlockTemplateName == createdTextBlockTemplate.TextBlockTemplateName))
                        {
                            createdTextBlockTemplate.TextBlockTemplateName = $"{templateName}_({i})";
                            i += 1;
                        }

                        // Moving the source object to the target project turns it into the new
                        // row, and SaveChanges then replaces its id with the generated key.
                        createdTextBlockTemplate.ProjectID = aTargetProjectID;

                        // Reset Created & LastModifiedByID
                        createdTextBlockTemplate.CreatedByID = aEnvironment.CurrentUser.UserID;
                        createdTextBlockTemplate.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                        if (createdTextBlockTemplate.DeletedByID != null)
                        {
                            createdTextBlockTemplate.DeletedByID = aEnvironment.CurrentUser.UserID;
                        }

                        // no matching template in target -> add as new one
                        aWritingContext.TextBlockTemplates.Add(createdTextBlockTemplate);
                    }

                }


                aWritingContext.ChangeTracker.DetectChanges();
                // One save covers both the updated existing templates and the newly added ones.
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();

                // Read after the save, so each entry is either the matched target id or the newly
                // generated key, in the same order as lKeys.
                var lNewKeys = lSourceTextBlockTemplates.Select<TextBlockTemplate, int>((x) => x.TextBlockTemplateID).ToArray<int>();

                // The two arrays are paired by position because they come from the same list; the
                // double bound only stops an out-of-range read.
                for (int i = 0; (i < lKeys.Length) && (i < lNewKeys.Length); i++)
                {
                    TextBlockTemplateMapping.Add(lKeys[i], lNewKeys[i]);
                }

                lSourceTextBlockTemplates = null;
                aReadingContext.DetachAll();


            }
            catch (Exception)
            {
                aEnvironment.Log(Log.ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_TextBlockTemplates", "Error while importing TextBlockTemplates.");
                throw;
            }


        }
        #endregion

    }
}
