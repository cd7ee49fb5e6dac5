/*
 * Copies a project from an export database into the main database inside one transaction.
 * Import_Project_Start opens a writing context on the default database and a reading context on
 * the export file, runs project fixes on both projects, and hands both contexts to the new-project
 * or existing-project import. It then renumbers the resulting project and carries the source's
 * table-upgrade entries over to it. The entity routines copy one kind of row at a time and record
 * each source ID against its target ID in static mapping dictionaries; Import_Project_Departments
 * reads CompanyProjectDataMapping, so company data must be imported before departments. Every exit
 * from Import_Project_Start resets those dictionaries and the ProjectID, OldSourceProjectId and
 * ImportInProgress fields.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using EntityFramework.DynamicFilters;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Localization;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerProjectImport
    {
        #region "Main Import"

        /// <summary>
        /// Opens the export database at the given path with the export password, the same way
        /// Import_Project_Start opens its reading context.
        /// </summary>
        public static Entities Get_Import_Enitites(string aImportSourcePath)
        {
            return XDatabaseGenerator.Get_Entities(aImportSourcePath, SqlConstants.ExportPassword);
        }

        /// <summary>
        /// Returns true only when the whole import commits; on false, aHandledProjectIds stays
        /// null. aTargetProjectId is required unless the type is Project_AsNew. On success the
        /// array holds one ID: the new project's ID, or the target ID for an import into an
        /// existing project.
        /// </summary>
        public static bool Import_Project_Start(CurrentUserEnvironment aEnvironment, int aSourceProjectId, List<int> aSourceFolderIds, List<int> aSourceReportCollectionIds,
            IEnumerable<int> aSourceImageCollectionIDs, string aImportSourcePath, ProjectImport_Type aProjectImportType, out int[] aHandledProjectIds, int? aTargetProjectId = null,
            bool aReplaceProjectProperties = false, bool aReplaceAddresses = true, bool aImportIaskItems = false)
        {
            // The out value must be set before any early return, so it starts as null and is
            // filled only on the success path at the end.
            aHandledProjectIds = null;

            List<int> handledProjectIdsList = new List<int>();

            try
            {
                ImportInProgress = true;
                List<TableUpgrade> lTableUpgradesToCheck = new List<TableUpgrade>();

                using (Entities writingContext = CurrentState.GetDefaultEntities(false))
                {
                    List<ErrorCodes> errorList = new List<ErrorCodes>();

                    // With a null aTargetProjectId the filter matches no row, so an as-new import
                    // skips the target fixes.
                    var lTargetproject = writingContext.Projects.Include(s => s.UserRightsProject).FirstOrDefault(s => s.ProjectID == aTargetProjectId);
                    if (lTargetproject != null)
                    {
                        aEnvironment.Log(ErrorLogLevel.Info, "GartetixXProjectImport.Import_Project_Start", "Starting Fixes and Updates for TargetProject");
                        // Runs before the transaction begins, so whatever it writes is not covered
                        // by the rollback when the import later fails.
                        XControllerFixes.ApplyProjectFixesAndUpdates(lTargetproject.ProjectNumber, lTargetproject.ProjectID, writingContext, false, ref errorList, aSaveChanges: true, aRemoveUpgradeEntry: true);
                        aEnvironment.Log(ErrorLogLevel.Info, "GartetixXProjectImport.Import_Project_Start", "Finished Fixes and Updates for TargetProject");
                    }

                    // Automatic change detection is off for speed, so every save below is preceded
                    // by an explicit DetectChanges call; without it, entities changed after attach
                    // would not be written.
                    writingContext.Configuration.AutoDetectChangesEnabled = false;
                    var lNewProjectNumber = -1;
                    // Disposing this transaction without reaching CommitAndDispose, through an
                    // early return or an exception, rolls back every import write made through the
                    // writing context.
                    using (DbContextTransaction lTransToImport = writingContext.Database.BeginTransaction())
                    {
                        using (Entities readingContext = XDatabaseGenerator.Get_Entities(aImportSourcePath, SqlConstants.ExportPassword))
                        {
                            if (readingContext != null)
                            {
                                // A missing source project does not stop the import here; the
                                // fixes are skipped and the import routines still run with the
                                // given source ID.
                                var lSourceProject = readingContext.Projects.Include(s => s.UserRightsProject).FirstOrDefault(s => s.ProjectID == aSourceProjectId);
                                if (lSourceProject != null)
                                {
                                    aEnvironment.Log(ErrorLogLevel.Info, "GartetixXProjectImport.Import_Project_Start", "Starting Fixes and Updates for SourceProject");
                                    XControllerFixes.ApplyProjectFixesAndUpdates(lSourceProject.ProjectNumber, lSourceProject.ProjectID, readingContext, false, ref errorList, aSaveChanges: true, aRemoveUpgradeEntry: true);
                                    aEnvironment.Log(ErrorLogLevel.Info, "GartetixXProjectImport.Import_Project_Start", "Finished Fixes and Updates for SourceProject");
                                }

                                readingContext.Configuration.AutoDetectChangesEnabled = false;
                                // Turns off every DynamicFilters filter on the reading context, so
                                // source queries also return rows a global filter would hide and
                                // they get copied too.
                                readingContext.DisableAllFilters();
                                int lNewProjectId = 0;

                                if (aProjectImportType == ProjectImport_Type.Project_AsNew)
                                {
                                    aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXProjectImport", string.Format("Beginning ProjectImport as new Project. SourceProjectID:{0} | SourcePath: {1} | ProjectImportType: {2}", aSourceProjectId, aImportSourcePath, aProjectImportType));
                                    Import_Project_NewProject(
                                        aEnvironment, aImportSourcePath, aSourceProjectId, aSourceFolderIds, aSourceReportCollectionIds, aSourceImageCollectionIDs, aProjectImportType,
                                        aReplaceAddresses, aImportIaskItems, readingContext, writingContext, out lNewProjectId);
                                }
                                else
                                {
                                    // Leaving here disposes the open transaction uncommitted, and
                                    // the finally block still resets the shared state.
                                    if (aTargetProjectId == null)
                                        return false;

                                    aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXProjectImport", string.Format(
                                            "Beginning ProjectImport into ExistingProject. SourceProjectID:{0} | SourcePath: {1} | ProjectImportType: {2} | TargetProjectID: {3} | ReplaceProjectHeaderFooter: {4} | ReplaceAddresses: {5}",
                                            aSourceProjectId, aImportSourcePath, aProjectImportType, aTargetProjectId, aReplaceProjectProperties.ToString(), aReplaceAddresses.ToString()));
                                    Import_Project_InExistingProject(
                                        aEnvironment, aImportSourcePath, aSourceProjectId, aTargetProjectId.Value, aSourceFolderIds, aSourceReportCollectionIds, aSourceImageCollectionIDs, aProjectImportType, aReplaceProjectProperties, aReplaceAddresses, readingContext, writingContext);
                                    // An import into an existing project adds no new project, so
                                    // the target ID is reported as the handled project.
                                    lNewProjectId = aTargetProjectId.Value;
                                }

                                handledProjectIdsList.Add(lNewProjectId);

                                // Only the source project's upgrade entries are carried over.
                                // AsNoTracking lets the same objects be added to the writing
                                // context below.
                                lTableUpgradesToCheck = readingContext.TableUpgrades.AsNoTracking().Where(s => s.EntityId == lSourceProject.ProjectNumber).ToList();
                            }
                            else
                            {
                                return false;
                            }
                        }
                        // Looks up the project whose ID is held in the static ProjectID field,
                        // reading it before the finally block clears the field.
                        var lNewProject = writingContext.Projects.Include(s => s.UserRightsProject).FirstOrDefault(x => x.ProjectID == ProjectID);
                        // Gives the project the highest project number in the writing database
                        // plus one, even if it already had a number. For example, if the highest
                        // number is 41, the project becomes 42.
                        lNewProjectNumber = writingContext.Projects.Select(s => s.ProjectNumber).Max() + 1;
                        lNewProject.ProjectNumber = lNewProjectNumber;
                        writingContext.Entry(lNewProject).State = EntityState.Modified;

                        // Upgrade entries already filed under the new number are removed, except
                        // those whose key also appears among the source project's entries. For
                        // example, with source keys {A, B} and existing keys {A, C}, only C is
                        // deleted.
                        var lTableUpgradesToBeRemoved = writingContext.TableUpgrades.Where(s => s.EntityId == lNewProjectNumber).ToList();
                        lTableUpgradesToBeRemoved.RemoveAll(s => lTableUpgradesToCheck.Any(p => p.TableUpgradeKey == s.TableUpgradeKey));

                        foreach (var tableUpgrade in lTableUpgradesToBeRemoved)
                        {
                            writingContext.Entry(tableUpgrade).State = EntityState.Deleted;
                        }
                        writingContext.ChangeTracker.DetectChanges();
                        // This first save writes the renumbering and the deletions before the
                        // lookups below, which query the database for entries under the new
                        // number.
                        writingContext.SaveChanges();

                        foreach (var existingTableUpgrade in lTableUpgradesToCheck)
                        {
                            // An entry counts as present only if key, IsGartetixXUpgrade flag and
                            // project number all match. In the example above, A is kept, and B is
                            // added if no entry with the same flag exists.
                            var lNewUpgrade = writingContext.TableUpgrades.FirstOrDefault(s => s.TableUpgradeKey == existingTableUpgrade.TableUpgradeKey && s.IsGartetixXUpgrade == existingTableUpgrade.IsGartetixXUpgrade && s.EntityId == lNewProjectNumber);
                            if (lNewUpgrade == null)
                            {
                                // The untracked source object is renumbered and added as a new row
                                // in the target.
                                existingTableUpgrade.EntityId = lNewProjectNumber;
                                writingContext.TableUpgrades.Add(existingTableUpgrade);
                            }
                        }
                        writingContext.ChangeTracker.DetectChanges();
                        writingContext.SaveChanges();
                        writingContext.CommitAndDispose(lTransToImport);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception aborts the whole import; the transaction is rolled back on dispose
                // and false is returned, with the out array left null.
                aEnvironment.Log(ErrorLogLevel.Fatal, "GartetixXProjectImport.Import_Project_Start", "Error during project import.", ex);
                return false;
            }
            finally
            {
                // Runs on every exit, including the early false returns, so the next import starts
                // with empty ID mappings and a cleared project ID and in-progress flag.
                AttributeMapping = new Dictionary<int, int>();
                AttributeOptionMapping = new Dictionary<int, int>();
                BinaryDocumentMapping = new Dictionary<int, int>();
                BinaryImageMapping = new Dictionary<int, int>();
                ReportItemImageMapping = new Dictionary<int, int>();
                ChapterMapping = new Dictionary<int, int>();
                CompanyProjectDataMapping = new Dictionary<int, int>();
                DepartmentMapping = new Dictionary<int, int>();
                EmployeeProjectDataGroupMapping = new Dictionary<int, int>();
                EmployeeProjectDataMapping = new Dictionary<int, int>();
                FolderMapping = new Dictionary<int, int>();
                FunctionMapping = new Dictionary<int, int>();
                ImageCollectionMapping = new Dictionary<int, int>();
                ImageMapping = new Dictionary<int, int>();
                MarkerMapping = new Dictionary<int, int>();
                ParticipantMailingItemMapping = new Dictionary<int, int>();
                PlanCollectionMapping = new Dictionary<int, int>();
                PlanMapping = new Dictionary<int, int>();
                PlanVersionMapping = new Dictionary<int, int>();
                QRCodeMapping = new Dictionary<int, int>();
                ReportCollectionMapping = new Dictionary<int, int>();
                ReportItemMapping = new Dictionary<int, int>();
                ReportItemStatusMapping = new Dictionary<int, int>();
                ReportMapping = new Dictionary<int, int>();
                TextBlockTemplateMapping = new Dictionary<int, int>();
                AgendaMapping = new Dictionary<int, int>();
                _reportStatusMapping = new Dictionary<int, int>();
                InvolvedMapping = new Dictionary<int, int>();
                TaskItemMapping = new Dictionary<int, int>();
                TaskCommentMapping = new Dictionary<int, int>();
                TaskItemPriorityMapping = new Dictionary<int, int>();
                TaskItemStatusMapping = new Dictionary<int, int>();
                TaskItemTypeMapping = new Dictionary<int, int>();

                ProjectID = 0;
                OldSourceProjectId = 0;
                ImportInProgress = false;
            }

            aHandledProjectIds = handledProjectIdsList.ToArray();
            return true;
        }

        /// <summary>
        /// Copies each listed binary document from the source to the target and maps its source ID
        /// to its target ID. A duplicate ID in the list, or one already in BinaryDocumentMapping,
        /// makes Dictionary.Add throw.
        /// </summary>
        public static void Import_Project_BinaryDocuments(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aBinaryDocumentIDs,
            Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXProjectImport", string.Format("Importing BinaryDocuments."));
                var lBinaryDocumentIDs = aBinaryDocumentIDs.ToArray();

                GC.Collect();
                foreach (int aBinaryDocumentID in aBinaryDocumentIDs)
                {
                    // Read without tracking, so the same object can be added to the writing
                    // context as a new entity.
                    var lBinaryDocument = aReadingContext.BinaryDocuments.AsNoTracking().FirstOrDefault(x => x.BinaryDocumentID == aBinaryDocumentID);
                    // Audit user fields are rewritten to the importing user, because user IDs from
                    // the export do not belong to the target database. A deleted-by value is
                    // replaced only when one is set.
                    lBinaryDocument.CreatedByID = aEnvironment.CurrentUser.UserID;
                    lBinaryDocument.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (lBinaryDocument.DeletedByID != null)
                    {
                        lBinaryDocument.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }
                    aWritingContext.BinaryDocuments.Add(lBinaryDocument);

                    aWritingContext.ChangeTracker.DetectChanges();
                    // Saves once per document so that the object's ID, read on the next line, is
                    // the one the writing context stored for it.
                    aWritingContext.SaveChanges();
                    BinaryDocumentMapping.Add(aBinaryDocumentID, lBinaryDocument.BinaryDocumentID);

                    // Clearing the reading context after every document keeps the source binary
                    // data from piling up in memory.
                    aReadingContext.DetachAll();
                }

                aReadingContext.DetachAll();
                GC.Collect();
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown unchanged, so the caller decides about
                // rollback.
                aEnvironment.Log(ErrorLogLevel.Fatal, "GartetixXProjectImport.Import_Project_BinaryDocuments", "Error while importing BinaryDocuments.");
                throw;
            }
        }

        /// <summary>
        /// Same per-row copy as the binary documents, filling BinaryImageMapping; duplicate or
        /// already-mapped IDs make Dictionary.Add throw.
        /// </summary>
        public static void Import_Project_BinaryImages(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aBinaryImageIDs,
            Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXProjectImport", string.Format("Importing BinaryImages."));
                var lBinaryImageIDs = aBinaryImageIDs.ToArray();

                foreach (int aBinaryImageID in aBinaryImageIDs)
                {
                    // Untracked read so the object can be added to the writing context as a new
                    // row.
                    var lBinaryImage = aReadingContext.BinaryImages.AsNoTracking().FirstOrDefault(x => x.BinaryImageID == aBinaryImageID);

                    lBinaryImage.CreatedByID = aEnvironment.CurrentUser.UserID;
                    lBinaryImage.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (lBinaryImage.DeletedByID != null)
                    {
                        lBinaryImage.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }
                    aWritingContext.BinaryImages.Add(lBinaryImage);

                    aWritingContext.ChangeTracker.DetectChanges();
                    // One save per image so the ID used for the mapping comes from the writing
                    // context's save.
                    aWritingContext.SaveChanges();
                    BinaryImageMapping.Add(aBinaryImageID, lBinaryImage.BinaryImageID);

                    aReadingContext.DetachAll();
                }

                aReadingContext.DetachAll();
                GC.Collect();
            }
            catch (Exception ex)
            {
                aEnvironment.Log(ErrorLogLevel.Fatal, "GartetixXProjectImport.Import_Project_BinaryImages", "Error while importing BinaryImages.");
                throw;
            }
        }

        /// <summary>
        /// Needs CompanyProjectDataMapping filled for every company a department is linked to, or
        /// the lookup in the loop throws KeyNotFoundException. With aReplaceAddresses set, a
        /// department matching an existing one of the same target company and short name is updated
        /// instead of added.
        /// </summary>
        public static void Import_Project_Departments(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceCompanyProjectDataIDs,
            bool aReplaceAddresses, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXProjectImport", string.Format("Importing Departments. (ReplacingAddresses: {0})", aReplaceAddresses.ToString()));

                List<Department> lDepartments = new List<Department>();
                // The source's default department is the one whose long and short names are both
                // empty.
                var lDefaultDepartment = aReadingContext.Departments.AsNoTracking().FirstOrDefault(x => x.DepartmentLong == "" && x.DepartmentShort == "");
                // A source without a default department leaves out none. Departments of other
                // projects' companies in the file are not read, since they have no company
                // mapping; those of no company are.
                int lDefaultDepartmentID = lDefaultDepartment?.DepartmentID ?? 0;
                lDepartments = aReadingContext.Departments.AsNoTracking().Include(s => s.CompanyProjectData).Where(x => x.DepartmentID != lDefaultDepartmentID && (!x.CompanyProjectData.Any() || x.CompanyProjectData.Any(c => aSourceCompanyProjectDataIDs.Contains(c.CompanyProjectDataID)))).ToList();

                var lSourceDepartmentIDs = lDepartments.Select(x => x.DepartmentID).ToArray();
                var lDepartmentIDsWithoutCompany = lDepartments.Where(x => !x.CompanyProjectData.Any()).Select(x => x.DepartmentID).ToArray();
                // The source default department is mapped onto the target's default department,
                // not copied; the check avoids a duplicate key when this runs again within one
                // import.
                if (lDefaultDepartment != null && !DepartmentMapping.ContainsKey(lDefaultDepartment.DepartmentID))
                {
                    DepartmentMapping.Add(lDefaultDepartment.DepartmentID, Department.GetDefaultDepartment(aWritingContext).DepartmentID);
                }

                // Departments without any company data are neither added nor updated here. They
                // map onto the target's default department below.
                foreach (var createdDepartment in lDepartments.Where(c => c.CompanyProjectData.Any()))
                {
                    // Only the first company of a department decides its target company,
                    // translated through CompanyProjectDataMapping.
                    int newCompanyIdForDepartment = CompanyProjectDataMapping[createdDepartment.CompanyProjectData.FirstOrDefault().CompanyProjectDataID];
                    var lTargetCompanyProjectData = aWritingContext.CompanyProjectData.FirstOrDefault(s => s.CompanyProjectDataID == newCompanyIdForDepartment);

                    // Without address replacement, every department is added as new, even if the
                    // target company already has one with the same short name.
                    if (!aReplaceAddresses
                        || !aWritingContext.Departments.Include(s => s.CompanyProjectData).Any(x =>
                                x.CompanyProjectData.FirstOrDefault().CompanyProjectDataID == newCompanyIdForDepartment && x.DepartmentShort == createdDepartment.DepartmentShort)
                    )
                    {
                        createdDepartment.CreatedByID = aEnvironment.CurrentUser.UserID;
                        createdDepartment.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                        if (createdDepartment.DeletedByID != null)
                        {
                            createdDepartment.DeletedByID = aEnvironment.CurrentUser.UserID;
                        }


                        // The link to the source company is replaced by the tracked target
                        // company, so adding the department links it to that company instead of
                        // inserting a copy.
                        createdDepartment.CompanyProjectData = new List<CompanyProjectData>();
                        createdDepartment.CompanyProjectData.Add(lTargetCompanyProjectData);
                        aWritingContext.Departments.Add(createdDepartment);
                    }
                    else
                    {
                        // Matches the target department on its first company and the same short
                        // name, as the condition above did.
                        var lExistingDepartment = aWritingContext.Departments.Include(s => s.CompanyProjectData)
                            .FirstOrDefault(s => s.CompanyProjectData.Take(1).Any(c => c.CompanyProjectDataID == newCompanyIdForDepartment) && s.DepartmentShort == createdDepartment.DepartmentShort);

                        lExistingDepartment.DepartmentLong = createdDepartment.DepartmentLong;
                        lExistingDepartment.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                        lExistingDepartment.IsDeleted = createdDepartment.IsDeleted;
                        if (createdDepartment.DeletedByID != null)
                        {
                            lExistingDepartment.DeletedByID = aEnvironment.CurrentUser.UserID;
                        }

                        aWritingContext.Entry(lExistingDepartment).State = EntityState.Modified;
                        // The source object takes the existing department's ID, so the mapping
                        // below points to the updated row instead of a new one.
                        createdDepartment.DepartmentID = lExistingDepartment.DepartmentID;
                    }
                }

                aWritingContext.ChangeTracker.DetectChanges();
                // One save for all departments; afterwards each added department object holds the
                // ID the writing context stored for it.
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();

                // Both ID arrays come from the same list in the same order, so index i pairs a
                // source ID with its result. For example, sources [7, 9, 12], with 9 having no
                // company, 7 added as 101 and 12 matched to 55, give 7→101, 9→target default,
                // 12→55.
                var lNewDepartmentIDs = lDepartments.Select(x => x.DepartmentID).ToArray();
                for (int i = 0; i < lSourceDepartmentIDs.Length && i < lNewDepartmentIDs.Length; i++)
                {
                    // Departments without a company were never added, so their unchanged ID is not
                    // used and they map onto the target's default department.
                    DepartmentMapping.Add(lSourceDepartmentIDs[i], lDepartmentIDsWithoutCompany.Contains(lSourceDepartmentIDs[i]) ? Department.GetDefaultDepartment(aWritingContext).DepartmentID : lNewDepartmentIDs[i]);
                }

                lDepartments = null;
                aReadingContext.DetachAll();
            }
            catch (Exception ex)
            {
                aEnvironment.Log(ErrorLogLevel.Fatal, "GartetixXProjectImport.Import_Project_Departments", "Error while importing Departments.");
                throw;
            }
        }
        #endregion
    }
}
