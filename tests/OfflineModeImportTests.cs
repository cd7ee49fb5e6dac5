/*
 * Tests the offline import, which merges a laptop copy of the stationary database back into it.
 * PrepareLaptop builds the shared starting state, copies the file and stores the laptop's lock
 * settings. It then lets the test edit the laptop with rows flagged CreatedInLaptopMode or
 * ChangedInLaptopMode, and adds rows centrally so the laptop's new IDs name other rows on the
 * server. Each test calls Import_OfflineMode_Start, which returns a status and the imported
 * project IDs, then reads the stationary database to check that references moved to central IDs,
 * locks were released and the laptop file was replaced by a dated backup. The failure cases cover
 * a missing file and locks the server no longer holds.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gartetix.GartetixX.Data;
using Xunit;
using Attribute = Gartetix.GartetixX.Data.Attribute;

namespace Gartetix.GartetixX.DataIO.Tests
{
    public class OfflineModeImportTests
    {
        /// <summary>
        /// One Guid is written both as owner of the server's project lock and as the laptop's
        /// LocksGuid setting, so the two sides match unless a test passes its own aGuid.
        /// </summary>
        private static readonly Guid LaptopGuid = new Guid("6f1a3c52-7d0e-4a5b-9c1d-2e8f4b7a9d10");

        /// <summary>
        /// A stationary database with one project holding a folder, a report collection, a report
        /// and an item, locked by the laptop, and what aCentral adds; the laptop file is a copy of
        /// it carrying the lock lists. aOnLaptop then works offline, and aOnStationary adds rows
        /// centrally meanwhile, so the laptop's new rows get other IDs centrally.
        /// </summary>
        private static string PrepareLaptop(TestDatabase aDb, Action<Entities, Project> aOnLaptop, Action<Entities> aOnStationary = null, string aFolderLocks = null, Guid? aGuid = null, Action<Entities, Project> aCentral = null)
        {
            // Created outside the context so that the callbacks and the ProjectLocks setting can
            // still read its ProjectID after the seeding context is disposed.
            Project lProject = new Project { ProjectShort = "P", ProjectNumber = 10 };
            using (Entities lContext = aDb.Stationary())
            {
                lContext.Projects.Add(lProject);
                // Each SaveChanges in this chain fills the generated key that the next row uses as
                // its foreign key: project, folder, collection, report, then item.
                lContext.SaveChanges();
                Folder lFolder = new Folder { ProjectID = lProject.ProjectID, FolderShort = "F" };
                lContext.Folders.Add(lFolder);
                lContext.SaveChanges();
                ReportCollection lCollection = new ReportCollection { FolderID = lFolder.FolderID, CollectionShort = "RC" };
                lContext.ReportCollections.Add(lCollection);
                lContext.SaveChanges();
                Report lReport = new Report { ReportCollectionID = lCollection.ReportCollectionID };
                lContext.Reports.Add(lReport);
                lContext.SaveChanges();
                lContext.ReportItems.Add(new ReportItem { ReportID = lReport.ReportID, IsRoot = true, ReportItemShort = "I" });
                // This is the server's lock row: LockID is the project's ID and Guid is its owner.
                // A successful import is expected to remove it, and a test that deletes it
                // centrally gets LocksNotFound.
                lContext.ProjectLocks.Add(new ProjectLock { LockID = lProject.ProjectID, Guid = aGuid ?? LaptopGuid });
                lContext.SaveChanges();
                // aCentral runs before the file is copied, so whatever it adds exists under the
                // same IDs in both databases and counts as shared, untouched state.
                aCentral?.Invoke(lContext, lProject);
            }

            // The laptop file sits in its own subfolder, and the import is expected to leave the
            // dated backup beside it in that folder.
            string lLaptopPath = Path.Combine(aDb.Folder, "laptop", "GartetixX.sdf");
            Directory.CreateDirectory(Path.GetDirectoryName(lLaptopPath));
            // A byte copy keeps every ID, so until aOnLaptop runs both databases hold the same
            // rows under the same keys. File.Copy without overwrite throws if the target already
            // exists.
            File.Copy(aDb.StationaryPath, lLaptopPath);
            // The copy comes from the stationary file, so opening it with this password relies on
            // that file having been created with the same one.
            using (Entities lLaptop = XDatabaseGenerator.Get_Entities(lLaptopPath, DataStore.GartetixXDatabasePasswordForSdf))
            {
                // The locked project IDs are stored as a bracketed list, for example "[1]" when
                // the project got ID 1.
                lLaptop.Settings.Add(new Setting { SettingKey = "ProjectLocks", Value = $"[{lProject.ProjectID}]" });
                // Folder locks are written only when a test supplies the list, in the same
                // bracketed form.
                if (aFolderLocks != null)
                    lLaptop.Settings.Add(new Setting { SettingKey = "FolderLocks", Value = aFolderLocks });
                // Stored as text on the laptop; it is the same Guid the server's lock row was
                // written with.
                lLaptop.Settings.Add(new Setting { SettingKey = "LocksGuid", Value = (aGuid ?? LaptopGuid).ToString() });
                lLaptop.SaveChanges();
                // Runs on the laptop context after the lock settings are saved. The callback saves
                // its own changes, and its new rows take the next free IDs of the laptop's tables.
                aOnLaptop(lLaptop, lProject);
            }

            // Rows added centrally after the copy take the same next IDs as the laptop's first new
            // rows in each table. For example, with folder 1 on both sides, the laptop's new
            // folder and the central folder here both get ID 2. The import therefore has to give
            // laptop rows new IDs and move every reference to them.
            using (Entities lContext = aDb.Stationary())
            {
                Folder lOther = new Folder { ProjectID = lProject.ProjectID, FolderShort = "central" };
                lContext.Folders.Add(lOther);
                // The folder is saved first so its FolderID exists for the collection below; the
                // attribute is likewise saved before its option.
                lContext.SaveChanges();
                lContext.ReportCollections.Add(new ReportCollection { FolderID = lOther.FolderID, CollectionShort = "central" });
                lContext.Companies.Add(new Company { CompanyShort = "central" });
                lContext.InvolvedEntities.Add(new InvolvedEntity { InvolvedLongName = "central" });
                Attribute lAttribute = new Attribute { AttributeShort = "central", IsProject = true };
                lContext.Attributes.Add(lAttribute);
                lContext.SaveChanges();
                lContext.AttributeOptions.Add(new AttributeOption { AttributeID = lAttribute.AttributeID, AttributeOptionShort = "central" });
                lContext.SaveChanges();
                // aOnStationary runs last, so its rows take IDs after the ones added here.
                aOnStationary?.Invoke(lContext);
            }
            return lLaptopPath;
        }

        [Fact]
        public void ImportCopiesLaptopRecordsWithNewIdsReleasesLocksAndBacksUpTheFile()
        {
            using (TestDatabase lDb = new TestDatabase())
            {
                // Builds a chain of rows created offline, saving in stages so that each child
                // stores the laptop ID of its parent: folder, collection, report, item and
                // involved entity. It also adds a company, an option attribute, and their project
                // data and value.
                string lLaptopPath = PrepareLaptop(lDb, (lLaptop, lProject) =>
                {
                    Folder lFolder = new Folder { ProjectID = lProject.ProjectID, FolderShort = "F2", CreatedInLaptopMode = true };
                    lLaptop.Folders.Add(lFolder);
                    Company lCompany = new Company { CompanyShort = "C2", CreatedInLaptopMode = true };
                    lLaptop.Companies.Add(lCompany);
                    // An Option attribute, so the project value's Value text carries an option ID.
                    Attribute lAttribute = new Attribute { AttributeShort = "A2", AttributeDataType = AttributeDataType.Option, IsProject = true, CreatedInLaptopMode = true };
                    lLaptop.Attributes.Add(lAttribute);
                    lLaptop.SaveChanges();
                    AttributeOption lOption = new AttributeOption { AttributeID = lAttribute.AttributeID, AttributeOptionShort = "O2", CreatedInLaptopMode = true };
                    lLaptop.AttributeOptions.Add(lOption);
                    ReportCollection lCollection = new ReportCollection { FolderID = lFolder.FolderID, CollectionShort = "RC2", CreatedInLaptopMode = true };
                    lLaptop.ReportCollections.Add(lCollection);
                    // Links the new company to the project by its laptop CompanyID, which the
                    // import has to replace with the central one.
                    lLaptop.CompanyProjectData.Add(new CompanyProjectData { CompanyID = lCompany.CompanyID, ProjectID = lProject.ProjectID, CompanyShort = "C2", CreatedInLaptopMode = true });
                    lLaptop.SaveChanges();
                    // Both AttributeOptionID and the Value text name the option by its laptop ID.
                    // After the import both are expected to show the central option ID, so a
                    // laptop 2 stored as "2" must become the central ID in both fields.
                    lLaptop.ProjectAttributeValues.Add(new ProjectAttributeValue { ProjectID = lProject.ProjectID, AttributeID = lAttribute.AttributeID, AttributeOptionID = lOption.AttributeOptionID, Value = lOption.AttributeOptionID.ToString(), CreatedInLaptopMode = true });
                    Report lReport = new Report { ReportCollectionID = lCollection.ReportCollectionID, CreatedInLaptopMode = true };
                    lLaptop.Reports.Add(lReport);
                    lLaptop.SaveChanges();
                    ReportItem lItem = new ReportItem { ReportID = lReport.ReportID, IsRoot = true, ReportItemShort = "I2", CreatedInLaptopMode = true };
                    lLaptop.ReportItems.Add(lItem);
                    lLaptop.SaveChanges();
                    InvolvedEntity lInvolved = new InvolvedEntity { ReportItemID = lItem.ReportItemID, InvolvedLongName = "crossed", CreatedInLaptopMode = true };
                    lLaptop.InvolvedEntities.Add(lInvolved);
                    lLaptop.SaveChanges();
                    // Set after the save gave lInvolved its ID. This set stores InvolvedEntity IDs
                    // inside the item, so the import is expected to translate the laptop ID it
                    // holds as well.
                    lItem.HistoricInvolvedIdsToBeCrossedThroughDateTime = new HashSet<int> { lInvolved.InvolvedEntityID };
                    // This item existed before the copy and is changed and flagged
                    // ChangedInLaptopMode. Exactly one item with the new text is expected
                    // afterwards, so it is updated in place rather than copied.
                    ReportItem lChanged = lLaptop.ReportItems.Single(s => s.ReportItemShort == "I");
                    lChanged.ReportItemShort = "I changed";
                    lChanged.ChangedInLaptopMode = true;
                    // An item and a report without a task centrally are linked to the existing task.
                    int lTaskID = lLaptop.TaskItems.Single().TaskItemID;
                    // The only task is the one aCentral made. Of the reports older than the copy,
                    // the seeded one already has that task and the other has none. Both are linked
                    // and flagged changed, and two reports with the task are expected afterwards.
                    foreach (Report lLinked in lLaptop.Reports.Where(s => !s.CreatedInLaptopMode).ToList())
                    {
                        lLinked.TaskItemID = lTaskID;
                        lLinked.ChangedInLaptopMode = true;
                    }
                    // I3 was added by aCentral without a task and gets it here; the import should
                    // carry that over.
                    ReportItem lLinkedItem = lLaptop.ReportItems.Single(s => s.ReportItemShort == "I3");
                    lLinkedItem.TaskItemID = lTaskID;
                    lLinkedItem.ChangedInLaptopMode = true;
                    lLaptop.SaveChanges();
                }, lContext =>
                {
                    // Another project whose number is the imported project's ID.
                    lContext.Projects.Add(new Project { ProjectShort = "Q", ProjectNumber = 1 });
                    // A normalization marker keyed by EntityId; the check after the import
                    // compares which EntityIds remain.
                    lContext.TableUpgrades.Add(new TableUpgrade { TableUpgradeKey = XControllerFixes.ProjectNormalizationCompleted, EntityId = 1, IsGartetixXUpgrade = true });
                    lContext.SaveChanges();
                }, aCentral: (lContext, lProject) =>
                {
                    // The item and the report have a task; another item and report have none.
                    TaskItem lTask = new TaskItem { ProjectID = lProject.ProjectID, Subject = "T" };
                    // Saved before the assignments below so that its TaskItemID is known.
                    lContext.TaskItems.Add(lTask);
                    lContext.SaveChanges();
                    Report lReport = lContext.Reports.Single();
                    // At this point the seeded report and item are the only ones, so Single finds
                    // them, and the chained assignment gives both the same task ID.
                    lReport.TaskItemID = lContext.ReportItems.Single().TaskItemID = lTask.TaskItemID;
                    // A second report and the item I3 start without a task; both are in the laptop
                    // copy too.
                    lContext.Reports.Add(new Report { ReportCollectionID = lReport.ReportCollectionID });
                    lContext.ReportItems.Add(new ReportItem { ReportID = lReport.ReportID, ReportItemShort = "I3" });
                    lContext.SaveChanges();
                });

                // Item1 is the status and Item2 the IDs of the projects taken over.
                Tuple<OfflineModeImportReturnValue, int[]> lResult = XControllerOfflineModeImport.Import_OfflineMode_Start(lDb.Environment, lLaptopPath);

                using (Entities lContext = lDb.Stationary())
                {
                    // Looked up by name because project Q also exists centrally.
                    Project lProject = lContext.Projects.Single(s => s.ProjectShort == "P");
                    Assert.Equal(OfflineModeImportReturnValue.Imported, lResult.Item1);
                    Assert.Equal(new[] { lProject.ProjectID }, lResult.Item2);

                    // The rows made offline are found by their short names and must now point at
                    // each other through central IDs, not the laptop IDs they were saved with.
                    Folder lFolder = lContext.Folders.Single(s => s.FolderShort == "F2");
                    ReportCollection lCollection = lContext.ReportCollections.Single(s => s.CollectionShort == "RC2");
                    Report lReport = lContext.Reports.Single(s => s.ReportCollectionID == lCollection.ReportCollectionID);
                    Assert.Equal(lProject.ProjectID, lFolder.ProjectID);
                    Assert.Equal(lFolder.FolderID, lCollection.FolderID);
                    ReportItem lItem = lContext.ReportItems.Single(s => s.ReportID == lReport.ReportID);
                    Assert.Equal("I2", lItem.ReportItemShort);
                    InvolvedEntity lInvolved = lContext.InvolvedEntities.Single(s => s.InvolvedLongName == "crossed");
                    Assert.Equal(lItem.ReportItemID, lInvolved.ReportItemID);
                    Assert.Equal(new[] { lInvolved.InvolvedEntityID }, lItem.HistoricInvolvedIdsToBeCrossedThroughDateTime);
                    Assert.Equal(1, lContext.ReportItems.Count(s => s.ReportItemShort == "I changed"));
                    int lTaskID = lContext.TaskItems.Single().TaskItemID;
                    Assert.Equal(lTaskID, lContext.ReportItems.Single(s => s.ReportItemShort == "I3").TaskItemID);
                    Assert.Equal(2, lContext.Reports.Count(s => s.TaskItemID == lTaskID));

                    // The project data row must name the central ID of the new company.
                    Company lCompany = lContext.Companies.Single(s => s.CompanyShort == "C2");
                    Assert.Equal(lCompany.CompanyID, lContext.CompanyProjectData.Single(s => s.CompanyShort == "C2").CompanyID);

                    Attribute lAttribute = lContext.Attributes.Single(s => s.AttributeShort == "A2");
                    AttributeOption lOption = lContext.AttributeOptions.Single(s => s.AttributeOptionShort == "O2");
                    ProjectAttributeValue lValue = lContext.ProjectAttributeValues.Single();
                    Assert.Equal(lAttribute.AttributeID, lOption.AttributeID);
                    Assert.Equal(lAttribute.AttributeID, lValue.AttributeID);
                    Assert.Equal(lOption.AttributeOptionID, lValue.AttributeOptionID);
                    Assert.Equal(lOption.AttributeOptionID.ToString(), lValue.Value);

                    // The project lock the laptop held is released by the import.
                    Assert.Empty(lContext.ProjectLocks);
                    // The normalization marker is dropped for the imported project only.
                    Assert.Equal(new int?[] { 1 }, lContext.TableUpgrades.Select(s => s.EntityId).ToArray());
                }
                // The laptop file is removed and a backup takes its place in the same folder. Its
                // name holds year, month and day without leading zeros and a two-digit counter
                // starting at (01).
                Assert.False(File.Exists(lLaptopPath));
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(lLaptopPath), $"GartetixX_{DateTime.Today.Year}_{DateTime.Today.Month}_{DateTime.Today.Day}(01).pmxbak")));
            }
        }

        [Fact]
        public void ContactsAndLinksCreatedOfflineKeepTheirReferences()
        {
            using (TestDatabase lDb = new TestDatabase())
            {
                // Offline edits that reference each other, central rows, and rows that collide by
                // ID. The second callback adds central rows that take the IDs these new rows got
                // on the laptop.
                string lLaptopPath = PrepareLaptop(lDb, (lLaptop, lProject) =>
                {
                    // A child of the central company data, an employee with project data, a new
                    // option chosen in a central employee value, and a collection linked to two plans;
                    // a branch and a child company data under new mothers whose laptop IDs name other
                    // rows centrally, the new company data in a department.
                    CompanyProjectData lMother = lLaptop.CompanyProjectData.Single();
                    // lMother is the single company project data C that aCentral added, and the
                    // new company below becomes the mother of a branch.
                    Company lHuber = new Company { CompanyShort = "Huber", CreatedInLaptopMode = true };
                    lLaptop.Companies.Add(lHuber);
                    CompanyProjectData lNewMother = new CompanyProjectData { CompanyID = lMother.CompanyID, ProjectID = lProject.ProjectID, CompanyShort = "new mother", CreatedInLaptopMode = true };
                    // Adding through the department's navigation collection both saves the new
                    // mother and links it to department D; afterwards D is expected to hold only
                    // this one.
                    lLaptop.Departments.Single().CompanyProjectData.Add(lNewMother);
                    // The child names its mother by CompanyProjectDataID, an ID that already
                    // exists centrally, so it must stay unchanged.
                    lLaptop.CompanyProjectData.Add(new CompanyProjectData { CompanyID = lMother.CompanyID, ProjectID = lProject.ProjectID, MotherCompanyID = lMother.CompanyProjectDataID, CompanyShort = "child", CreatedInLaptopMode = true });
                    // CompanyID is nullable on the project data, hence Value; it is set for C.
                    Employee lEmployee = new Employee { CompanyID = lMother.CompanyID.Value, EmployeeShort = "E2", CreatedInLaptopMode = true };
                    lLaptop.Employees.Add(lEmployee);
                    // AE is the only attribute on the laptop, because the central attribute is
                    // added after the copy.
                    AttributeOption lOption = new AttributeOption { AttributeID = lLaptop.Attributes.Single().AttributeID, AttributeOptionShort = "O2", CreatedInLaptopMode = true };
                    lLaptop.AttributeOptions.Add(lOption);
                    // F is the only folder on the laptop; the central folder comes after the copy.
                    PlanCollection lPlans = new PlanCollection { FolderID = lLaptop.Folders.Single().FolderID, CollectionShort = "PC", CreatedInLaptopMode = true };
                    lLaptop.PlanCollections.Add(lPlans);
                    // The new group is not added directly; it is saved when the employee data
                    // below lists it.
                    EmployeeProjectDataGroup lGroup = new EmployeeProjectDataGroup { ProjectID = lProject.ProjectID, CreatedInLaptopMode = true };
                    // A user unknown centrally, whose user ID names another user there.
                    User lLisa = new User { UserName = "lisa" };
                    // This save gives the new user, company and mother their laptop IDs, which the
                    // following rows use.
                    lLaptop.Users.Add(lLisa);
                    lLaptop.SaveChanges();
                    // The image and the document name the new user by laptop ID, and the test
                    // expects both to name the importing user afterwards.
                    lLaptop.BinaryImages.Add(new BinaryImage { CreatedByID = lLisa.UserID, CreatedInLaptopMode = true });
                    lLaptop.BinaryDocuments.Add(new BinaryDocument { CreatedByID = lLisa.UserID, CreatedInLaptopMode = true });
                    // A branch company whose mother is the new company, referenced by its laptop
                    // CompanyID.
                    lLaptop.Companies.Add(new Company { CompanyShort = "branch", MotherCompanyID = lHuber.CompanyID, CreatedInLaptopMode = true });
                    // Its mother is the new mother by laptop ID, an ID that the second callback's
                    // company project data rows also take centrally.
                    lLaptop.CompanyProjectData.Add(new CompanyProjectData { CompanyID = lMother.CompanyID, ProjectID = lProject.ProjectID, MotherCompanyID = lNewMother.CompanyProjectDataID, CompanyShort = "new child", CreatedInLaptopMode = true });
                    // A company and a company data under a mother found nowhere, a new project whose
                    // client is the new company data, and a new chapter with a sub chapter.
                    lLaptop.Companies.Add(new Company { CompanyShort = "orphan", MotherCompanyID = 99, CreatedInLaptopMode = true });
                    // ID 99 names no row anywhere, and the test expects it to be kept as is and
                    // the import to finish.
                    lLaptop.CompanyProjectData.Add(new CompanyProjectData { CompanyID = lMother.CompanyID, ProjectID = lProject.ProjectID, MotherCompanyID = 99, CompanyShort = "orphan", CreatedInLaptopMode = true });
                    // The new project's client is the new mother's laptop CompanyProjectDataID.
                    lLaptop.Projects.Add(new Project { ProjectShort = "new", ProjectNumber = 11, ClientID = lNewMother.CompanyProjectDataID, CreatedInLaptopMode = true });
                    int lCollectionID = lLaptop.ReportCollections.Single().ReportCollectionID;
                    // The sub chapter is nested through ChildChapters, so its ParentChapterID is
                    // the new chapter's laptop ID.
                    lLaptop.Chapters.Add(new Chapter { ReportCollectionID = lCollectionID, ChapterShort = "chapter", CreatedInLaptopMode = true, ChildChapters = { new Chapter { ReportCollectionID = lCollectionID, ChapterShort = "sub", CreatedInLaptopMode = true } } });
                    // The new employee data belongs to the existing group and to the new one, so
                    // both links must survive, the second under the new group's central ID.
                    lLaptop.EmployeeProjectData.Add(new EmployeeProjectData { EmployeeID = lEmployee.EmployeeID, CompanyProjectDataID = lMother.CompanyProjectDataID, ProjectID = lProject.ProjectID, EmployeeShort = "E2", CreatedInLaptopMode = true, EmployeeProjectDataGroups = { lLaptop.EmployeeProjectDataGroups.Single(), lGroup } });
                    // The only employee value, empty from aCentral, now chooses the option made
                    // offline, in both the text and the ID.
                    EmployeeAttributeValue lValue = lLaptop.EmployeeAttributeValues.Single();
                    lValue.Value = lOption.AttributeOptionID.ToString();
                    lValue.AttributeOptionID = lOption.AttributeOptionID;
                    lValue.ChangedInLaptopMode = true;
                    // An image collection made offline holds two plans of a new plan collection,
                    // and both plan links are expected afterwards.
                    lLaptop.ImageCollections.Add(new ImageCollection
                    {
                        FolderID = lPlans.FolderID, CollectionShort = "IC", CreatedInLaptopMode = true,
                        Plans = { new Plan { PlanCollectionID = lPlans.PlanCollectionID, CreatedInLaptopMode = true }, new Plan { PlanCollectionID = lPlans.PlanCollectionID, CreatedInLaptopMode = true } },
                    });
                    lLaptop.SaveChanges();
                    // Names the new group, now saved, by its laptop ID.
                    lLaptop.TaskInvolveds.Add(new TaskItemInvolved { TaskItemID = lLaptop.TaskItems.Single().TaskItemID, EmployeeProjectDataGroupID = lGroup.EmployeeProjectDataGroupID, CreatedInLaptopMode = true });
                    // A task item and a report item assigned to the user, whose laptop IDs name other items centrally.
                    User lTester = lLaptop.Users.Single(s => s.UserName == "tester");
                    // These items are new offline and carry the user assignment; the second
                    // callback puts central items, assigned to another user, under the same IDs.
                    lLaptop.TaskItems.Add(new TaskItem { ProjectID = lProject.ProjectID, Subject = "T2", CreatedInLaptopMode = true, Users = { lTester } });
                    lLaptop.ReportItems.Add(new ReportItem { ReportID = lLaptop.Reports.Single().ReportID, ReportItemShort = "I2", CreatedInLaptopMode = true, Users = { lTester } });
                    lLaptop.SaveChanges();
                }, lContext =>
                {
                    // Each row here takes an ID that a row made on the laptop already has: an
                    // employee, an option, and two company project data matching the first two new
                    // ones.
                    lContext.Employees.Add(new Employee { EmployeeShort = "central" });
                    lContext.AttributeOptions.Add(new AttributeOption { AttributeID = lContext.Attributes.First().AttributeID, AttributeOptionShort = "central 2" });
                    lContext.CompanyProjectData.Add(new CompanyProjectData { CompanyShort = "central" });
                    lContext.CompanyProjectData.Add(new CompanyProjectData { CompanyShort = "central" });
                    // Linked rows under the laptop IDs of the new employee data and collection, a group under the new group's.
                    lContext.EmployeeProjectData.Add(new EmployeeProjectData { CompanyProjectDataID = lContext.CompanyProjectData.First().CompanyProjectDataID, EmployeeShort = "central", EmployeeProjectDataGroups = { lContext.EmployeeProjectDataGroups.Single() } });
                    // Takes the single plan, the one in aCentral's untouched collection, into a
                    // central collection as well.
                    lContext.ImageCollections.Add(new ImageCollection { CollectionShort = "central", Plans = { lContext.Plans.Single() } });
                    // Group 1 came from aCentral and the laptop's new group got 2. This central
                    // group also gets 2, so the laptop group lands centrally as 3.
                    lContext.EmployeeProjectDataGroups.Add(new EmployeeProjectDataGroup());
                    User lOtto = new User { UserName = "otto" };
                    lContext.Users.Add(lOtto);
                    // A task item and a report item under the laptop IDs of the new ones, assigned to otto.
                    lContext.TaskItems.Add(new TaskItem { Subject = "central", Users = { lOtto } });
                    lContext.ReportItems.Add(new ReportItem { ReportID = lContext.Reports.Single().ReportID, ReportItemShort = "central", Users = { lOtto } });
                    // A chapter taking the ID that the laptop's new chapter got.
                    lContext.Chapters.Add(new Chapter { ReportCollectionID = lContext.ReportCollections.First().ReportCollectionID, ChapterShort = "central" });
                    lContext.SaveChanges();
                }, aCentral: (lContext, lProject) =>
                {
                    // Company IDs differ from company data IDs, so a mother found by CompanyID
                    // would be missed.
                    lContext.Companies.Add(new Company { CompanyShort = "X" });
                    Company lCompany = new Company { CompanyShort = "C" };
                    lContext.Companies.Add(lCompany);
                    // An IntegerPicklist employee attribute, whose value the laptop switches to a
                    // new option.
                    Attribute lAttribute = new Attribute { AttributeShort = "AE", AttributeDataType = AttributeDataType.IntegerPicklist, IsEmployee = true };
                    lContext.Attributes.Add(lAttribute);
                    lContext.SaveChanges();
                    // X was saved before C, so C's CompanyID and its project data's ID are not the
                    // same number.
                    CompanyProjectData lMother = new CompanyProjectData { CompanyID = lCompany.CompanyID, ProjectID = lProject.ProjectID, CompanyShort = "C" };
                    lContext.CompanyProjectData.Add(lMother);
                    Employee lEmployee = new Employee { CompanyID = lCompany.CompanyID, EmployeeShort = "E" };
                    lContext.Employees.Add(lEmployee);
                    lContext.SaveChanges();
                    lContext.EmployeeAttributeValues.Add(new EmployeeAttributeValue { EmployeeID = lEmployee.EmployeeID, AttributeID = lAttribute.AttributeID, Value = "" });
                    // Links the laptop holds untouched.
                    lContext.EmployeeProjectData.Add(new EmployeeProjectData { EmployeeID = lEmployee.EmployeeID, CompanyProjectDataID = lMother.CompanyProjectDataID, ProjectID = lProject.ProjectID, EmployeeShort = "E", EmployeeProjectDataGroups = { new EmployeeProjectDataGroup { ProjectID = lProject.ProjectID } } });
                    // A collection with one plan that stays untouched offline, so its link must
                    // remain.
                    lContext.ImageCollections.Add(new ImageCollection { FolderID = lContext.Folders.Single().FolderID, CollectionShort = "untouched", Plans = { new Plan() } });
                    // Department D has no company project data yet; the laptop adds the new mother
                    // to it.
                    lContext.Departments.Add(new Department { DepartmentShort = "D" });
                    // The only task, both centrally and on the laptop; it gets the involved entry
                    // offline.
                    lContext.TaskItems.Add(new TaskItem { ProjectID = lProject.ProjectID, Subject = "T" });
                    lContext.SaveChanges();
                });

                // A mother that is never found would keep the import waiting forever.
                Task<Tuple<OfflineModeImportReturnValue, int[]>> lImport = Task.Run(() => XControllerOfflineModeImport.Import_OfflineMode_Start(lDb.Environment, lLaptopPath));
                // Runs on a worker so that a hang fails the test after two minutes instead of
                // blocking it; Wait returns false on timeout.
                Assert.True(lImport.Wait(TimeSpan.FromMinutes(2)));
                Assert.Equal(OfflineModeImportReturnValue.Imported, lImport.Result.Item1);

                using (Entities lContext = lDb.Stationary())
                {
                    // The child's mother existed centrally, so the child keeps the ID of C's
                    // project data.
                    Assert.Equal(lContext.CompanyProjectData.Single(s => s.CompanyShort == "C").CompanyProjectDataID, lContext.CompanyProjectData.Single(s => s.CompanyShort == "child").MotherCompanyID);
                    Assert.Equal(lContext.Companies.Single(s => s.CompanyShort == "Huber").CompanyID, lContext.Companies.Single(s => s.CompanyShort == "branch").MotherCompanyID);
                    CompanyProjectData lNewMother = lContext.CompanyProjectData.Single(s => s.CompanyShort == "new mother");
                    Assert.Equal(lNewMother.CompanyProjectDataID, lContext.CompanyProjectData.Single(s => s.CompanyShort == "new child").MotherCompanyID);
                    Assert.Equal(new[] { lNewMother.CompanyProjectDataID }, lContext.Departments.SelectMany(s => s.CompanyProjectData).Select(s => s.CompanyProjectDataID).ToArray());
                    Assert.Equal(lContext.Employees.Single(s => s.EmployeeShort == "E2").EmployeeID, lContext.EmployeeProjectData.Single(s => s.EmployeeShort == "E2").EmployeeID);
                    AttributeOption lOption = lContext.AttributeOptions.Single(s => s.AttributeOptionShort == "O2");
                    EmployeeAttributeValue lValue = lContext.EmployeeAttributeValues.Single();
                    Assert.Equal(lOption.AttributeOptionID.ToString(), lValue.Value);
                    Assert.Equal(lOption.AttributeOptionID, lValue.AttributeOptionID);
                    // Each link once, the new ones on the central IDs, the central ones of colliding IDs kept.
                    Assert.Equal(new[] { "central", "E", "E2", "E2" }, lContext.EmployeeProjectData.SelectMany(s => s.EmployeeProjectDataGroups, (d, g) => d.EmployeeShort).OrderBy(s => s).ToArray());
                    // The group made offline (3) gets its member, not the central group 2 of its laptop ID.
                    Assert.Equal(new[] { 1, 3 }, lContext.EmployeeProjectData.Where(s => s.EmployeeShort == "E2").SelectMany(s => s.EmployeeProjectDataGroups).Select(g => g.EmployeeProjectDataGroupID).OrderBy(i => i).ToArray());
                    // So does the task's involved entry naming it; what lisa made offline names the importer, not otto.
                    Assert.Equal(3, lContext.TaskInvolveds.Single().EmployeeProjectDataGroupID);
                    // Images are read first with ToList and documents appended after, so the order
                    // is image, then document.
                    Assert.Equal(new int?[] { lDb.User.UserID, lDb.User.UserID }, lContext.BinaryImages.Select(s => s.CreatedByID).ToList().Concat(lContext.BinaryDocuments.Select(s => s.CreatedByID)).ToArray());
                    // Plans per collection: one each for central and untouched, two for IC.
                    Assert.Equal(new[] { "central", "IC", "IC", "untouched" }, lContext.ImageCollections.SelectMany(s => s.Plans, (c, p) => c.CollectionShort).OrderBy(s => s).ToArray());
                    // Mothers that were never found keep their old IDs.
                    Assert.Equal(99, lContext.Companies.Single(s => s.CompanyShort == "orphan").MotherCompanyID);
                    Assert.Equal(99, lContext.CompanyProjectData.Single(s => s.CompanyShort == "orphan").MotherCompanyID);
                    Assert.Equal(lNewMother.CompanyProjectDataID, lContext.Projects.Single(s => s.ProjectShort == "new").ClientID);
                    Assert.Equal(lContext.Chapters.Single(s => s.ChapterShort == "chapter").ChapterID, lContext.Chapters.Single(s => s.ChapterShort == "sub").ParentChapterID);
                    // The new task item and report item get the user, the central ones of their laptop IDs keep otto.
                    Assert.Equal(new[] { "T2 tester", "central otto" }, lContext.TaskItems.SelectMany(s => s.Users, (t, u) => t.Subject + " " + u.UserName).OrderBy(s => s).ToArray());
                    // Report items follow the same rule as task items.
                    Assert.Equal(new[] { "I2 tester", "central otto" }, lContext.ReportItems.SelectMany(s => s.Users, (r, u) => r.ReportItemShort + " " + u.UserName).OrderBy(s => s).ToArray());
                }
            }
        }

        [Fact]
        public void ValuesChoosingCentralOptionsKeepTheirOptionLinks()
        {
            using (TestDatabase lDb = new TestDatabase())
            {
                string lLaptopPath = PrepareLaptop(lDb, (lLaptop, lProject) =>
                {
                    // No option is made offline: a new value and a changed one choose options that
                    // existed centrally before.
                    AttributeOption lOption = lLaptop.AttributeOptions.Single(s => s.AttributeOptionShort == "S1");
                    // No option was created offline, so option IDs are the same on both sides and
                    // must not be remapped, even though the central option added after the copy
                    // takes the next ID.
                    AttributeOption lOther = lLaptop.AttributeOptions.Single(s => s.AttributeOptionShort == "S2");
                    // The single folder value came from aCentral and chose S1; here it switches to
                    // S2.
                    FolderAttributeValue lChanged = lLaptop.FolderAttributeValues.Single();
                    lChanged.Value = lOther.AttributeOptionID.ToString();
                    lChanged.AttributeOptionID = lOther.AttributeOptionID;
                    lChanged.ChangedInLaptopMode = true;
                    // A new value that chooses S1.
                    lLaptop.FolderAttributeValues.Add(new FolderAttributeValue { FolderID = lChanged.FolderID, AttributeID = lOption.AttributeID, Value = lOption.AttributeOptionID.ToString(), AttributeOptionID = lOption.AttributeOptionID, CreatedInLaptopMode = true });
                    lLaptop.SaveChanges();
                }, aCentral: (lContext, lProject) =>
                {
                    // A Single-type attribute for folders.
                    Attribute lAttribute = new Attribute { AttributeShort = "AF", AttributeDataType = AttributeDataType.Single, IsFolder = true };
                    lContext.Attributes.Add(lAttribute);
                    lContext.SaveChanges();
                    AttributeOption lOption = new AttributeOption { AttributeID = lAttribute.AttributeID, AttributeOptionShort = "S1" };
                    lContext.AttributeOptions.Add(lOption);
                    lContext.AttributeOptions.Add(new AttributeOption { AttributeID = lAttribute.AttributeID, AttributeOptionShort = "S2" });
                    lContext.SaveChanges();
                    // Saved after the options, so the value can carry S1's ID both as its link and
                    // as its text.
                    lContext.FolderAttributeValues.Add(new FolderAttributeValue { FolderID = lContext.Folders.Single().FolderID, AttributeID = lAttribute.AttributeID, Value = lOption.AttributeOptionID.ToString(), AttributeOptionID = lOption.AttributeOptionID });
                    lContext.SaveChanges();
                });

                Assert.Equal(OfflineModeImportReturnValue.Imported, XControllerOfflineModeImport.Import_OfflineMode_Start(lDb.Environment, lLaptopPath).Item1);

                using (Entities lContext = lDb.Stationary())
                {
                    int lOption = lContext.AttributeOptions.Single(s => s.AttributeOptionShort == "S1").AttributeOptionID;
                    int lOther = lContext.AttributeOptions.Single(s => s.AttributeOptionShort == "S2").AttributeOptionID;
                    // Ordered by ID, the changed central value comes first and the new one second,
                    // so S2 comes before S1 in both the link and the text.
                    Assert.Equal(new int?[] { lOther, lOption }, lContext.FolderAttributeValues.OrderBy(s => s.FolderAttributeValueID).Select(s => s.AttributeOptionID).ToArray());
                    Assert.Equal(new[] { lOther.ToString(), lOption.ToString() }, lContext.FolderAttributeValues.OrderBy(s => s.FolderAttributeValueID).Select(s => s.Value).ToArray());
                }
            }
        }

        [Fact]
        public void LinksRemovedOfflineAreRemovedCentrally()
        {
            using (TestDatabase lDb = new TestDatabase())
            {
                // Changed records whose links were all removed offline, so the laptop holds no link rows.
                string lLaptopPath = PrepareLaptop(lDb, (lLaptop, lProject) =>
                {
                    // Include loads the department links, so clearing the collection marks each
                    // link row for removal on save.
                    Company lCompany = lLaptop.Companies.Include(s => s.Departments).Single();
                    lCompany.Departments.Clear();
                    lCompany.ChangedInLaptopMode = true;
                    CompanyProjectData lData = lLaptop.CompanyProjectData.Single();
                    // These links hang off the department, and only the project data is flagged
                    // changed; the test still expects them gone centrally.
                    lLaptop.Departments.Include(s => s.CompanyProjectData).Single().CompanyProjectData.Clear();
                    lData.ChangedInLaptopMode = true;
                    TaskItem lTask = lLaptop.TaskItems.Include(s => s.Users).Single();
                    lTask.Users.Clear();
                    lTask.ChangedInLaptopMode = true;
                    ReportItem lItem = lLaptop.ReportItems.Include(s => s.Users).Single();
                    lItem.Users.Clear();
                    lItem.ChangedInLaptopMode = true;
                    EmployeeProjectData lEmployeeData = lLaptop.EmployeeProjectData.Include(s => s.EmployeeProjectDataGroups).Single();
                    lEmployeeData.EmployeeProjectDataGroups.Clear();
                    lEmployeeData.ChangedInLaptopMode = true;
                    ImageCollection lImages = lLaptop.ImageCollections.Include(s => s.Plans).Single();
                    lImages.Plans.Clear();
                    lImages.ChangedInLaptopMode = true;
                    lLaptop.SaveChanges();
                }, aCentral: (lContext, lProject) =>
                {
                    // The one user in the database at this point.
                    User lUser = lContext.Users.Single();
                    // The department is created with project data inside it and the company with
                    // the department, so both link tables get a row.
                    Department lDepartment = new Department { DepartmentShort = "D", CompanyProjectData = { new CompanyProjectData { ProjectID = lProject.ProjectID, CompanyShort = "C" } } };
                    lContext.Companies.Add(new Company { CompanyShort = "C", Departments = { lDepartment } });
                    lContext.TaskItems.Add(new TaskItem { ProjectID = lProject.ProjectID, Subject = "T", Users = { lUser } });
                    // The seeded item gets the user.
                    lContext.ReportItems.Single().Users.Add(lUser);
                    // Employee data in a new group, so the group link table gets a row.
                    lContext.EmployeeProjectData.Add(new EmployeeProjectData { ProjectID = lProject.ProjectID, EmployeeShort = "E", EmployeeProjectDataGroups = { new EmployeeProjectDataGroup { ProjectID = lProject.ProjectID } } });
                    lContext.ImageCollections.Add(new ImageCollection { FolderID = lContext.Folders.Single().FolderID, CollectionShort = "IC", Plans = { new Plan() } });
                    lContext.SaveChanges();
                });

                Assert.Equal(OfflineModeImportReturnValue.Imported, XControllerOfflineModeImport.Import_OfflineMode_Start(lDb.Environment, lLaptopPath).Item1);

                // Every link table emptied in the laptop callback must also be empty after the
                // import.
                using (Entities lContext = lDb.Stationary())
                {
                    // Department links of the company and of its project data, users of the task
                    // item and of the report item, groups of the employee data, plans of the collection.
                    Assert.Equal(new[] { 0, 0, 0, 0, 0, 0 }, new[]
                    {
                        lContext.Companies.SelectMany(s => s.Departments).Count(),
                        lContext.Departments.SelectMany(s => s.CompanyProjectData).Count(),
                        lContext.TaskItems.SelectMany(s => s.Users).Count(),
                        lContext.ReportItems.SelectMany(s => s.Users).Count(),
                        lContext.EmployeeProjectData.SelectMany(s => s.EmployeeProjectDataGroups).Count(),
                        lContext.ImageCollections.SelectMany(s => s.Plans).Count(),
                    });
                }
            }
        }

        [Fact]
        public void LaptopWithoutLocksIsOnlyBackedUpAndTheOldestOfThreeBackupsGoes()
        {
            using (TestDatabase lDb = new TestDatabase())
            {
                // A bare database with no lock settings, so nothing is imported.
                string lLaptopPath = lDb.CreateDatabase("GartetixX.sdf", DataStore.GartetixXDatabasePasswordForSdf);
                // Written in name order with a short pause between, so the write times follow the
                // same order as the names.
                foreach (string lName in new[] { "GartetixX_2020_1_1(01).pmxbak", "GartetixX_2020_1_2(01).pmxbak", "GartetixX_2020_1_3(01).pmxbak" })
                {
                    File.WriteAllText(Path.Combine(lDb.Folder, lName), "");
                    Thread.Sleep(50);
                }

                Tuple<OfflineModeImportReturnValue, int[]> lResult = XControllerOfflineModeImport.Import_OfflineMode_Start(lDb.Environment, lLaptopPath);

                Assert.Equal(OfflineModeImportReturnValue.Imported, lResult.Item1);
                // No project was imported: Item2 is an empty array, not null as when the file is
                // missing.
                Assert.Empty(lResult.Item2);
                Assert.False(File.Exists(lLaptopPath));
                // The oldest of the three is removed, the newest is kept, and today's backup is
                // added.
                Assert.False(File.Exists(Path.Combine(lDb.Folder, "GartetixX_2020_1_1(01).pmxbak")));
                Assert.True(File.Exists(Path.Combine(lDb.Folder, "GartetixX_2020_1_3(01).pmxbak")));
                Assert.True(File.Exists(Path.Combine(lDb.Folder, $"GartetixX_{DateTime.Today.Year}_{DateTime.Today.Month}_{DateTime.Today.Day}(01).pmxbak")));

                // Two imports of the day from a folder whose name holds a '('.
                Directory.CreateDirectory(Path.Combine(lDb.Folder, "Laptop (Hilde)"));
                // The first import of the day gets (01) and the second (02) in the same folder;
                // the '(' in the folder name must not be read as the start of the counter.
                foreach (string lIndex in new[] { "01", "02" })
                {
                    // Recreated on each pass because the import removes the file.
                    lLaptopPath = lDb.CreateDatabase(Path.Combine("Laptop (Hilde)", "GartetixX.sdf"), DataStore.GartetixXDatabasePasswordForSdf);
                    Assert.Equal(OfflineModeImportReturnValue.Imported, XControllerOfflineModeImport.Import_OfflineMode_Start(lDb.Environment, lLaptopPath).Item1);
                    Assert.True(File.Exists(Path.Combine(lDb.Folder, "Laptop (Hilde)", $"GartetixX_{DateTime.Today.Year}_{DateTime.Today.Month}_{DateTime.Today.Day}({lIndex}).pmxbak")));
                }
            }
        }

        [Fact]
        public void MissingLaptopFileIsReportedWithoutImporting()
        {
            using (TestDatabase lDb = new TestDatabase())
            {
                // No file was ever created at this path.
                Tuple<OfflineModeImportReturnValue, int[]> lResult = XControllerOfflineModeImport.Import_OfflineMode_Start(lDb.Environment, Path.Combine(lDb.Folder, "laptop.sdf"));
                Assert.Equal(OfflineModeImportReturnValue.NoLaptopDatabaseFound, lResult.Item1);
                // Item2 is null here.
                Assert.Null(lResult.Item2);
            }
        }

        [Fact]
        public void LocksTheServerNoLongerHoldsStopTheImport()
        {
            // The server released the lock held under the laptop's Guid.
            using (TestDatabase lDb = new TestDatabase())
            {
                // Adds a folder offline, while the second callback deletes every lock row
                // centrally.
                string lLaptopPath = PrepareLaptop(lDb, (lLaptop, lProject) =>
                {
                    lLaptop.Folders.Add(new Folder { ProjectID = lProject.ProjectID, FolderShort = "F2", CreatedInLaptopMode = true });
                    lLaptop.SaveChanges();
                }, lContext => { lContext.ProjectLocks.RemoveRange(lContext.ProjectLocks); lContext.SaveChanges(); });

                // The import stops, so the new folder does not arrive, yet the laptop file is
                // still gone.
                Assert.Equal(OfflineModeImportReturnValue.LocksNotFound, XControllerOfflineModeImport.Import_OfflineMode_Start(lDb.Environment, lLaptopPath).Item1);
                using (Entities lContext = lDb.Stationary())
                    Assert.False(lContext.Folders.Any(s => s.FolderShort == "F2"));
                Assert.False(File.Exists(lLaptopPath));
            }

            // Without an owner Guid every locked ID must still be locked on the server: the project
            // lock is, the folder lock is not.
            using (TestDatabase lDb = new TestDatabase())
            {
                // The lock row and the LocksGuid setting share aGuid, so the only missing lock is
                // folder 1, which no server row holds.
                string lLaptopPath = PrepareLaptop(lDb, (lLaptop, lProject) => { }, aFolderLocks: "[1]", aGuid: Guid.Empty);
                Assert.Equal(OfflineModeImportReturnValue.LocksNotFound, XControllerOfflineModeImport.Import_OfflineMode_Start(lDb.Environment, lLaptopPath).Item1);
            }
        }
    }
}
