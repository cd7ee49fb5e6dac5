/*
 * Merges a laptop database file back into the stationary database after offline work, but only
 * while the stationary database still holds that laptop's locks. Import_OfflineMode_Start opens
 * the laptop file, reads its project, folder and report collection lock IDs from JSON settings,
 * and compares them with the lock rows the server stores for the laptop's lock GUID. On a match it
 * runs ApplyProjectFixesAndUpdates on both databases. It then calls a long, fixed chain of
 * Import_LaptopMode_* steps inside one transaction on the stationary context, ending with
 * RemoveLocks_FromStationaryDB and the licence call. The steps share static ID mapping
 * dictionaries of this partial class, which the finally block resets together with the
 * ImportInProgress flag. The caller gets a result code plus the IDs of laptop projects that were
 * not created offline.
 */
using EntityFramework.DynamicFilters;
using Newtonsoft.Json;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        /// <summary> Es wird die HeimatDB_Server.sdf durchgegangen und nach vorhandenen laptop-Sperren ueberprüft
        /// Wenn keine Sperren dort existieren wird in der HeimatDB_Server.sdf nach neuen Daten gesucht, die von der LaptopDB kommen
        /// Diese werden eingelesen</summary>
        /// <param name="aDatabasePathAndName">Pfad zur LaptopDB</param>
        /// <returns>OfflineModeImportReturnValue</returns>
        public static Tuple<OfflineModeImportReturnValue, int[]> Import_OfflineMode_Start(CurrentUserEnvironment aEnvironment, string aDatabasePathAndName)
        {
            // Declared outside the try so the catch block can still dispose the laptop context
            // when any later step throws.
            Entities lEntitiesLaptop = null;
            try
            {
                // Set as the first statement inside the try, so the finally block clears it on
                // every exit path: a normal return, the LocksNotFound return, or an exception
                // thrown while the laptop file is being opened.
                ImportInProgress = true;

                // A set, because the same project ID can arrive several times: once from a project
                // lock and again through a locked folder or a locked report collection in that
                // project.
                HashSet<Int32> lAllProjectsWithLaptopLocks = new HashSet<Int32>();
                // Stays empty unless the full import path runs. When the laptop holds no locks at
                // all, the method still returns Imported, but with an empty array.
                List<Int32> lImportedProjects = new List<Int32>();

                // A null result is the only case that leads to NoLaptopDatabaseFound. In that case
                // nothing is deleted and no lock check is made.
                lEntitiesLaptop = XDatabaseGenerator.Get_Entities(aDatabasePathAndName, DataStore.GartetixXDatabasePasswordForSdf);

                //Wenn Sdf Datei vorhanden
                if (lEntitiesLaptop != null)
                {
                    // With automatic change detection off, EF6 does not scan tracked entities on
                    // each Add or query against the laptop context. This keeps the many import
                    // steps from paying that cost repeatedly.
                    lEntitiesLaptop.Configuration.AutoDetectChangesEnabled = false;
                    // Turns off every EntityFramework.DynamicFilters filter on the laptop context,
                    // so its queries see all stored rows rather than a filtered subset.
                    lEntitiesLaptop.DisableAllFilters();

                    // These three arrays hold the laptop's own lock IDs. They start empty so that
                    // a missing setting simply means the laptop holds no lock of that kind.
                    Int32[] lProjectLockIdsToCheck = new Int32[0];

                    Int32[] lFolderLockIdsToCheck = new Int32[0];
                    Int32[] lReportCollectionLockIdsToCheck = new Int32[0];
                    // These three arrays hold the matching lock IDs found in the stationary
                    // database. They are filled only when the laptop reports at least one lock.
                    Int32[] lLaptopProjectLockIds = new Int32[0];
                    Int32[] lLaptopFolderLockIds = new Int32[0];
                    Int32[] lLaptopReportCollectionLockIds = new Int32[0];

                    //Setting aus der Laptopdb lesen
                    Setting lSettingLaptopProjectLockIds = Lock.GetProjectLocks(lEntitiesLaptop, false);
                    // Each kind of lock lives in its own setting on the laptop, and any of them
                    // may be absent independently of the others.
                    Setting lSettingLaptopFolderLockIds = Lock.GetFolderLocks(lEntitiesLaptop, false);
                    // Unlike the project and folder variants, this lookup is called with only the
                    // context argument.
                    Setting lSettingLaptopReportCollectionLockIds = Lock.GetReportCollectionLocks(lEntitiesLaptop);
                    // The owner GUID the laptop used for its locks. Server lock rows are matched
                    // against it below.
                    Guid lLaptopGuid = Lock.GetMyLocksGuid(lEntitiesLaptop);

                    //Wenn Setting besteht
                    if (lSettingLaptopProjectLockIds != null)
                        lProjectLockIdsToCheck = JsonConvert.DeserializeObject<Int32[]>(lSettingLaptopProjectLockIds.Value);

                    // A missing folder setting leaves the array empty, so folder locks play no
                    // part in either the match test or the project set.
                    if (lSettingLaptopFolderLockIds != null)
                        lFolderLockIdsToCheck = JsonConvert.DeserializeObject<Int32[]>(lSettingLaptopFolderLockIds.Value);

                    // A missing report collection setting leaves the array empty in the same way.
                    if (lSettingLaptopReportCollectionLockIds != null)
                        lReportCollectionLockIdsToCheck = JsonConvert.DeserializeObject<Int32[]>(lSettingLaptopReportCollectionLockIds.Value);

                    // With no locks of any kind there is nothing to import. Control skips straight
                    // to disposing the laptop context and deleting the laptop files, and
                    // Lock.ClearLocks is not called on this path.
                    if (lProjectLockIdsToCheck.Length > 0 || lFolderLockIdsToCheck.Length > 0 || lReportCollectionLockIdsToCheck.Length > 0)
                    {
                        // The using block disposes the stationary context on every exit, including
                        // the early LocksNotFound return inside it.
                        using (Entities lEntitiesDefault = CurrentState.GetDefaultEntities(false))
                        {
                            //In der DB selber nach allen ProjektLocks und FolderLocks fragen
                            lLaptopProjectLockIds = lEntitiesDefault.ProjectLocks.Where(s => s.Guid == lLaptopGuid || s.Guid == Guid.Empty).Select(p => p.LockID).ToArray();

                            // Folder locks are collected by the same owner rule: this laptop's
                            // GUID or Guid.Empty.
                            lLaptopFolderLockIds = lEntitiesDefault.FolderLocks.Where(s => s.Guid == lLaptopGuid || s.Guid == Guid.Empty).Select(p => p.LockID).ToArray();

                            // Report collection locks are collected by the same owner rule as
                            // well.
                            lLaptopReportCollectionLockIds = lEntitiesDefault.ReportCollectionLocks.Where(s => s.Guid == lLaptopGuid || s.Guid == Guid.Empty).Select(p => p.LockID).ToArray();


                            // For a laptop with a real GUID, one server lock of any kind is enough
                            // for a match. For example, if the laptop holds project lock {4} but
                            // the server only still has folder lock 12 for that GUID, the result
                            // is true and the import proceeds.
                            bool lAllProjectsAMatch = lLaptopReportCollectionLockIds.Any() || lLaptopFolderLockIds.Any() || lLaptopProjectLockIds.Any();

                            // A laptop Guid of Guid.Empty means the laptop carries no lock owner,
                            // so the check switches from "any lock exists for this owner" to "the
                            // laptop's lock IDs are a subset of the server's". All three subset
                            // tests must pass; for example project IDs {4,7} against server
                            // {4,7,9} fail if a folder lock is gone.
                            if (lLaptopGuid == Guid.Empty)
                                lAllProjectsAMatch = !lReportCollectionLockIdsToCheck.Except(lLaptopReportCollectionLockIds).Any() && 
                                                     !lFolderLockIdsToCheck.Except(lLaptopFolderLockIds).Any() && 
                                                    !lProjectLockIdsToCheck.Except(lLaptopProjectLockIds).Any();

                            // If the locks do not match, the laptop data is discarded rather than
                            // imported. The stationary database is left untouched, and the finally
                            // block still resets the mappings and the in-progress flag.
                            if (!lAllProjectsAMatch)
                            {
                                // The laptop context is closed and released before
                                // Import_LaptopMode_DeleteOldLaptopFiles runs, in the same order
                                // as on the success path, so the file is not held open while it is
                                // deleted.
                                if (lEntitiesLaptop != null)
                                {
                                    // Close is called only when the connection is not already
                                    // closed. Dispose then follows regardless.
                                    if (lEntitiesLaptop.Database.Connection.State != System.Data.ConnectionState.Closed)
                                        lEntitiesLaptop.Database.Connection.Close();
                                    lEntitiesLaptop.Dispose();
                                    lEntitiesLaptop = null;
                                }

                                // The laptop files are deleted even though nothing was imported,
                                // so a rejected laptop database is not offered for import again.
                                Import_LaptopMode_DeleteOldLaptopFiles(aEnvironment, aDatabasePathAndName);

                                // A null ID array marks this outcome. Callers must check the
                                // result code before reading the second item.
                                return new Tuple<OfflineModeImportReturnValue, int[]>(OfflineModeImportReturnValue.LocksNotFound, null);
                            }

                            // The project set combines project lock IDs with the projects of
                            // locked folders and of folders holding locked report collections. For
                            // example, project locks {4}, folder lock 20 in project 7, and report
                            // collection 31 in folder 25 of project 9 give {4, 7, 9}.
                            lAllProjectsWithLaptopLocks.UnionWith(lProjectLockIdsToCheck);
                            // This query is not run on its own. It is composed as a subquery into
                            // the folder query below and executes on the laptop database when
                            // UnionWith enumerates that query.
                            IQueryable<Int32> lFolderIdsFromReportCollectionLocks = lEntitiesLaptop.ReportCollections.Where(s => lReportCollectionLockIdsToCheck.Contains(s.ReportCollectionID)).Select(s => s.FolderID);
                            // Contains on the local arrays and on the composed subquery is
                            // translated by EF into the SQL query, so the folder-to-project lookup
                            // runs as a single query.
                            lAllProjectsWithLaptopLocks.UnionWith(lEntitiesLaptop.Folders.Where(s => lFolderLockIdsToCheck.Contains(s.FolderID) || lFolderIdsFromReportCollectionLocks.Contains(s.FolderID)).Select(s => s.ProjectID));

                            // Passed by ref to every ApplyProjectFixesAndUpdates call below, so
                            // all of them add to one shared list of error codes.
                            List<ErrorCodes> lMessageBoxContainer = new List<ErrorCodes>();
                            // UserRightsProject is eager-loaded, and ToList materializes the
                            // projects first, so the loop body can issue commands on the same
                            // laptop context without a query still being enumerated.
                            foreach (Project lProject in lEntitiesLaptop.Projects.Include(s => s.UserRightsProject).Where(s => lAllProjectsWithLaptopLocks.Contains(s.ProjectID)).ToList())
                            {
                                // The same call with the same flags runs for each locked project,
                                // first against the laptop context and then against the stationary
                                // one, so both sides are brought to the same state before their
                                // data is compared and copied.
                                XControllerFixes.ApplyProjectFixesAndUpdates(lProject.ProjectNumber, lProject.ProjectID, lEntitiesLaptop, false, ref lMessageBoxContainer, true, true, false, false);
                                // These calls run before the transaction below is opened, so any
                                // writes they make on the stationary context fall outside the
                                // import transaction and are not rolled back if a later step
                                // fails.
                                XControllerFixes.ApplyProjectFixesAndUpdates(lProject.ProjectNumber, lProject.ProjectID, lEntitiesDefault, false, ref lMessageBoxContainer, true, true, false, false);
                            }

                            //Reihenfolge der Abarbeitung beachten!

                            using (DbContextTransaction lTransaction = lEntitiesDefault.Database.BeginTransaction())
                            {
                                //Check for ReportItemImages that are deleted from the laptop and need special treatment when compared against stationairy file pointers
                                List<Int32> lLaptopAffectedReportItemImagesPictures = lEntitiesLaptop.ReportItemImages.Where(s => s.ChangedInLaptopMode && !s.CreatedInLaptopMode && s.IsDeleted).Select(s => s.ReportItemImageID).ToList();
                                // A fresh GUID keys this import's rows in SearchValues. The IDs
                                // can then be selected and deleted without touching rows that
                                // other sessions have written to the same table.
                                System.Guid lSessionID = System.Guid.NewGuid();
                                // The insert is passed the stationary connection and its current
                                // transaction, so it takes part in the import transaction rather
                                // than being committed on its own.
                                SearchValue.InsertData(lSessionID, lLaptopAffectedReportItemImagesPictures, lEntitiesDefault.Database.Connection, lEntitiesDefault.Database.CurrentTransaction);
                                IEnumerable<int> lLaptopAffectedReportItemImages = lEntitiesDefault.SearchValues.Where(sv => sv.Guid == lSessionID).Select(sv => sv.IntValue);
                                // The session's rows are removed again inside the same
                                // transaction, so none of them remain after commit.
                                SearchValue.DeleteData(lSessionID, lEntitiesDefault.Database.Connection, lEntitiesDefault.Database.CurrentTransaction);

                                // Every import step in the chain is preceded by the same
                                // DetachAll(true) pair on both contexts. A step added to the chain
                                // should keep that pair and its place relative to the steps whose
                                // data it refers to.
                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // The steps run parents before children: users, binaries and
                                // contacts first, then projects, folders, report collections,
                                // images and plans, then task tracker and report data. Later steps
                                // read the ID mappings filled by earlier ones, so a child moved
                                // above its parent would find no mapped ID.
                                Import_LaptopMode_Users(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_BinaryDocuments(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_BinaryImages(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // Companies are imported here, after the binary documents and
                                // images and before their mail addresses, telephones and
                                // departments.
                                Import_LaptopMode_Companies(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_CompanyMailAddresses(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_CompanyTelephones(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // Departments come before CompanyDepartments, so that step follows
                                // both Companies and Departments in the chain.
                                Import_LaptopMode_Departments(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_CompanyDepartments(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // Employees follow the company and department steps and precede
                                // their own mail addresses and telephones.
                                Import_LaptopMode_Employees(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_EmployeeMailAddresses(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_EmployeeTelephones(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // Projects are imported after every user, binary and contact step.
                                // All project-level steps below run after it.
                                Import_LaptopMode_Projects(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_TextBlockTemplates(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_ProjectHeaderFooterImages(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // Attributes come before AttributeOptions, and both come before
                                // the first attribute value step for projects.
                                Import_LaptopMode_Attributes(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_AttributeOptions(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_ProjectAttributeValues(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_Functions(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // The per-project contact data for companies starts here. Its
                                // addresses, telephones and departments follow directly, in the
                                // same order as for the base company records.
                                Import_LaptopMode_CompanyProjectData(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_CompanyProjectDataMailAddresses(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_CompanyProjectDataTelephones(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_CompanyProjectDataDepartments(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_CompanyAttributeValues(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_CompanyFunctions(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // The per-project employee data runs after the company project
                                // data, with its addresses, telephones, attribute values and
                                // functions following.
                                Import_LaptopMode_EmployeeProjectData(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_EmployeeProjectDataMailAddresses(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_EmployeeProjectDataTelephones(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_EmployeeAttributeValues(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_EmployeeFunctions(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // Folders come after projects and employees. Report collections,
                                // image collections and plan collections all come after Folders.
                                Import_LaptopMode_Folders(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_FolderAttributeValues(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_ReportCollections(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_ReportCollectionAttributeValues(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_ReportCollectionHeaderFooterImages(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_ReportCollectionSettings(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_ReportCollectionDefaultTextblocks(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_ReportCollectionDefaultMailTextblocks(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // Image collections precede images. Both precede the attribute
                                // value steps that name them.
                                Import_LaptopMode_ImageCollections(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_ImageCollectionAttributeValues(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_Images(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_ImageAttributeValues(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_PlanCollections(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_PlanCollectionAttributeValues(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // Plans precede PlanVersions, and the default plan version
                                // correction runs only after both are in.
                                Import_LaptopMode_Plans(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_PlanVersions(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // Placed between PlanVersions and PlanAttributeValues, so it sees
                                // all imported plans and plan versions.
                                Import_LaptopMode_CorrectDefaultPlanVersionIDs(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_PlanAttributeValues(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // Links between image collections and plans run after both the
                                // image and plan steps have finished.
                                Import_LaptopMode_ImageCollectionPlans(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // QR codes and markers are imported after plans, with the
                                // attribute values of each following its own step.
                                Import_LaptopMode_QRCodes(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_QRCodeAttributeValues(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_Markers(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_MarkerAttributeValues(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                //Tasktracker
                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // The task tracker block starts with chapters, priorities, status
                                // and types, so TaskItems comes after all four lookup steps.
                                Import_LaptopMode_Chapters(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_TaskItemPriorities(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // The name is used as it stands; status here is imported between
                                // priorities and types.
                                Import_LaptopMode_TaskItemStatus(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_TaskItemTypes(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // Task items precede their logs, comments, documents and images.
                                Import_LaptopMode_TaskItems(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_TaskItemLogs(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_TaskItemComments(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_TaskItemDocuments(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_TaskItemImages(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                //Report
                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // The report block imports report item status and report status
                                // before the reports themselves.
                                Import_LaptopMode_ReportItemStatus(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_ReportStatus(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // Reports are imported before EmployeeProjectDataGroups and before
                                // every report item step.
                                Import_LaptopMode_Reports(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_EmployeeProjectDataGroups(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                // The links and the task involved entries run after the groups,
                                // so those made offline are mapped.
                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_EmployeeProjectDataEmployeeProjectDataGroups(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_TaskItemInvolveds(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // Report attribute values and text blocks come after the reports
                                // and groups they belong to.
                                Import_LaptopMode_ReportAttributeValues(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_ReportTextBlocks(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_ReportCollectionDefaultAgendaTextblocks(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // Agenda entries precede their project data and text blocks.
                                Import_LaptopMode_Agenda(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_AgendaProjectDatas(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_AgendaTextBlocks(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // Report items follow agendas. Their attribute values, logs,
                                // documents and images follow them.
                                Import_LaptopMode_ReportItems(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_ReportItemAttributeValues(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_ReportItemLogs(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_ReportItemDocuments(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_ReportItemImages(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // InvolvedEntities runs after the report items and task items have
                                // both been imported.
                                Import_LaptopMode_InvolvedEntities(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_ParticipantMailingItems(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_DocumentTags(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_TaskWatchItems(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_EmailDiagnostic(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // Separate from the Projects step above and placed after every
                                // project-level step, so it runs once all data belonging to the
                                // projects is in place.
                                Import_LaptopMode_Projects_DependantData(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // User settings, task item users and report item users run near
                                // the end, after users, task items and report items.
                                Import_LaptopMode_UserSettings(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_TaskItemUsers(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                Import_LaptopMode_ReportItemUsers(aEnvironment, lEntitiesLaptop, lEntitiesDefault);
                                
                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // The only step that receives the locked-project set, so its work
                                // is limited to the projects derived from the laptop's locks
                                // above.
                                Import_LaptopMode_TableUpgrades(aEnvironment, lEntitiesLaptop, lAllProjectsWithLaptopLocks, lEntitiesDefault);
                                
                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // Runs inside the transaction on the stationary context, so lock
                                // removal is committed or rolled back together with the imported
                                // data. The returned ID is passed on to the licence call.
                                Int32 lActualProjectID = RemoveLocks_FromStationaryDB(aEnvironment, lEntitiesLaptop, lEntitiesDefault);

                                lEntitiesLaptop.DetachAll(true);
                                lEntitiesDefault.DetachAll(true);
                                // Also runs on the context that owns the transaction, after the
                                // locks are removed and before commit.
                                LicenceX.LicenceStaticTools.ChangeLicenceBackFromLaptopMode(lEntitiesDefault, lActualProjectID, false);

                                // The import steps from Users through the licence call are
                                // completed here as one unit, using the transaction begun above. A
                                // throw before this line leaves none of them in place.
                                lEntitiesDefault.CommitAndDispose(lTransaction);
                            }

                            // These are laptop-side IDs of every laptop project not created
                            // offline, not only the locked ones. AsNoTracking reads them without
                            // adding entities to the laptop context.
                            lImportedProjects = lEntitiesLaptop.Projects.AsNoTracking().Where(x => !x.CreatedInLaptopMode).Select(s => s.ProjectID).ToList();
                            // Deleting the ProjectNormalizationCompleted marker for these projects
                            // lets that normalization run again on the imported data. This runs
                            // after commit and is not part of the import transaction. The markers
                            // are keyed by ProjectNumber.
                            List<Int32> lImportedProjectNumbers = lEntitiesLaptop.Projects.AsNoTracking().Where(x => !x.CreatedInLaptopMode).Select(s => s.ProjectNumber).ToList();
                            // Contains over the local list becomes an IN clause. Rows whose
                            // EntityId is null never match. For example, numbers {1001, 1002}
                            // select only the rows with this key and EntityId 1001 or 1002.
                            IQueryable<TableUpgrade> lProjectCleanup = lEntitiesDefault.TableUpgrades.Where(s => s.TableUpgradeKey == "ProjectNormalizationCompleted" && s.EntityId.HasValue && lImportedProjectNumbers.Contains(s.EntityId.Value));
                            // RemoveRange enumerates the query, loading the matching rows, and
                            // marks each one deleted. SaveChanges then issues the deletes.
                            lEntitiesDefault.TableUpgrades.RemoveRange(lProjectCleanup);
                            lEntitiesDefault.SaveChanges();

                            // The laptop context is released here, inside the using block, so the
                            // check after the block finds null on this path and does nothing.
                            if (lEntitiesLaptop != null)
                            {
                                if (lEntitiesLaptop.Database.Connection.State != System.Data.ConnectionState.Closed)
                                    lEntitiesLaptop.Database.Connection.Close();
                                lEntitiesLaptop.Dispose();
                                lEntitiesLaptop = null;
                            }
                        }

                        // Reached only after a full import. The mismatch path returned earlier,
                        // and the no-lock path skips this block.
                        Lock.ClearLocks();
                    }

                    // On the no-lock path the laptop context is still open at this point. This
                    // block releases it before its files are deleted.
                    if (lEntitiesLaptop != null)
                    {
                        if (lEntitiesLaptop.Database.Connection.State != System.Data.ConnectionState.Closed)
                            lEntitiesLaptop.Database.Connection.Close();
                        lEntitiesLaptop.Dispose();
                        lEntitiesLaptop = null;
                    }

                    // Runs for both the completed import and the no-lock case. In both cases the
                    // laptop context is already disposed.
                    Import_LaptopMode_DeleteOldLaptopFiles(aEnvironment, aDatabasePathAndName);

                    return new Tuple<OfflineModeImportReturnValue, int[]>(OfflineModeImportReturnValue.Imported, lImportedProjects.ToArray());
                }
                else
                {
                    // Returned when the laptop context could not be created. Unlike the other
                    // outcomes, no laptop files are deleted on this path.
                    return new Tuple<OfflineModeImportReturnValue, int[]>(OfflineModeImportReturnValue.NoLaptopDatabaseFound, null);
                }
            }
            catch (Exception)
            {
                // The exception is rethrown after logging. Since all steps ran inside one
                // transaction that was not committed, the stationary database keeps its previous
                // state. The laptop context is disposed so the sdf is not held open.
                lEntitiesLaptop?.Dispose();
                // The log entry carries only a fixed message, with null passed as the last
                // argument.
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_Start", "Error Laptopmode.", null);
                // A bare throw keeps the original exception and its stack trace for the caller.
                throw;
            }
            finally
            {
                // The mapping dictionaries and lists are static, so they would otherwise carry one
                // import's ID pairs into the next. Assigning new empty instances on every exit,
                // including an exception, gives each run a clean start.
                ReportCollectionIDs = new Dictionary<int, int>();
                AttributeMapping = new Dictionary<int, int>();
                AttributeOptionMapping = new Dictionary<int, int>();
                BinaryDocumentMapping = new Dictionary<int, int>();
                BinaryImageMapping = new Dictionary<int, int>();
                ChapterMapping = new Dictionary<int, int>();
                CompanyMapping = new Dictionary<int, int>();
                CompanyProjectDataMapping = new Dictionary<int, int>();
                DepartmentMapping = new Dictionary<int, int>();
                EmployeeProjectDataGroupMapping = new Dictionary<int, int>();
                EmployeeProjectDataMapping = new Dictionary<int, int>();
                EmployeeMapping = new Dictionary<int, int>();
                FolderMapping = new Dictionary<int, int>();
                FunctionMapping = new Dictionary<int, int>();
                ImageCollectionMapping = new Dictionary<int, int>();
                ImageMapping = new Dictionary<int, int>();
                MarkerMapping = new Dictionary<int, int>();
                PlanCollectionMapping = new Dictionary<int, int>();
                PlanMapping = new Dictionary<int, int>();
                PlanVersionMapping = new Dictionary<int, int>();
                ProjectHeaderFooterImageMapping = new Dictionary<int, int>();
                ProjectMapping = new Dictionary<int, int>();
                QRCodeMapping = new Dictionary<int, int>();
                ReportCollectionMapping = new Dictionary<int, int>();
                ReportItemMapping = new Dictionary<int, int>();
                ReportItemStatusMapping = new Dictionary<int, int>();
                ReportMapping = new Dictionary<int, int>();
                RoleMapping = new Dictionary<int, int>();
                TextBlockTemplateMapping = new Dictionary<int, int>();
                UserMapping = new Dictionary<int, int>();
                ReportItemDocumentMapping = new Dictionary<int, int>();
                AgendaMapping = new Dictionary<int, int>();
                // This mapping is reset through its backing field rather than through a property
                // like the others.
                _reportStatusMapping = new Dictionary<int, int>();
                TaskItemPriorityMapping = new Dictionary<int, int>();
                TaskItemStatusMapping = new Dictionary<int, int>();
                TaskItemTypeMapping = new Dictionary<int, int>();
                TaskItemMapping = new Dictionary<int, int>();
                TaskCommentMapping = new Dictionary<int, int>();
                InvolvedMapping = new Dictionary<int, int>();
                // A list rather than a dictionary, reset in the same way so that IDs from a
                // previous run are not seen again.
                CreatedReportItemIDsWithCrossedInvolved = new List<int>();
                // Cleared last, after every mapping is reset, so the flag turns false only once
                // the shared state is empty again.
                ImportInProgress = false;
            }

        }
    }
}
