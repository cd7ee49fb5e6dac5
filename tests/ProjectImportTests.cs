/*
 * Tests the project import by building a small export database with CreateExport, seeding the main
 * test database with rows of its own, and calling Import_Project_Start in Project_AsNew or
 * ReplaceAllData mode. After each call the test opens a fresh Stationary context and checks the
 * resulting rows by short names and relations rather than by IDs, since copies get new keys. The
 * IDs that CreateExport hands out are keys in the export file and are passed back to the import as
 * the selection of project, folders, report collections and image collections. Every test works in
 * its own TestDatabase, so no test sees another's rows.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Gartetix.GartetixX.Data;
using Xunit;

namespace Gartetix.GartetixX.DataIO.Tests
{
    /// <summary>
    /// Each fact repeats CreateExport, and some then add rows to that export file before importing.
    /// The setup therefore stays local to each test, and a change in one test cannot leak into
    /// another.
    /// </summary>
    public class ProjectImportTests
    {
        /// <summary>
        /// An export file holding one project P (number 5) with a folder F, a report collection RC
        /// with a report and an item and a second report whose item is chained to the first, an
        /// option attribute with values on the project, the item and the employee, a company with a
        /// department and an employee in a group with a default function F, an image collection
        /// with an image, a plan collection with a plan, a deleted text block template T, a task
        /// priority, a header/footer image and an upgrade entry; and a project Q (number 6) with a
        /// company with a department, a header/footer image and an upgrade entry.
        /// </summary>
        private static string CreateExport(TestDatabase aDb, out int aProjectId, out List<int> aFolderIds, out List<int> aCollectionIds, out List<int> aImageCollectionIds)
        {
            // The returned path is used twice: here to fill the export through a context, and
            // later as the source file passed to Import_Project_Start.
            string lPath = aDb.CreateDatabase("export.sdf", SqlConstants.ExportPassword);
            // The out parameters are set inside this using block before the context is disposed,
            // so the IDs read from the saved entities are their stored keys.
            using (Entities lContext = XDatabaseGenerator.Get_Entities(lPath, SqlConstants.ExportPassword))
            {
                // Add saves at once, so ProjectID is already generated when the folder on the next
                // line refers to it. The rest of this method relies on that for every foreign key.
                Project lProject = Add(lContext, new Project { ProjectShort = "P", ProjectNumber = 5 });
                Folder lFolder = Add(lContext, new Folder { ProjectID = lProject.ProjectID, FolderShort = "F" });
                ReportCollection lCollection = Add(lContext, new ReportCollection { FolderID = lFolder.FolderID, CollectionShort = "RC" });
                Report lReport = Add(lContext, new Report { ReportCollectionID = lCollection.ReportCollectionID });
                ReportItem lItem = Add(lContext, new ReportItem { ReportID = lReport.ReportID, ReportItemShort = "I" });
                // The second report in RC names the first as both predecessor and root. The first
                // test checks that a copy points these links at the copied first report, not at
                // the export's key.
                Report lNext = Add(lContext, new Report { ReportCollectionID = lCollection.ReportCollectionID, PredecessorID = lReport.ReportID, RootID = lReport.ReportID });
                Add(lContext, new ReportItem { ReportID = lNext.ReportID, ReportItemShort = "J", PredecessorID = lItem.ReportItemID, RootID = lItem.ReportItemID, ParentReportItemID = lItem.ReportItemID });
                // For a DROPDOWN attribute each value stores the option both as AttributeOptionID
                // and as its ID in text in Value. The tests check that both are rewritten to the
                // target's option IDs.
                Attribute lAttribute = Add(lContext, new Attribute { ProjectID = lProject.ProjectID, AttributeShort = "A", AttributeDataType = AttributeDataType.DROPDOWN });
                AttributeOption lOption1 = Add(lContext, new AttributeOption { AttributeID = lAttribute.AttributeID, AttributeOptionShort = "o1" });
                AttributeOption lOption2 = Add(lContext, new AttributeOption { AttributeID = lAttribute.AttributeID, AttributeOptionShort = "o2" });
                // The project value picks o2 while the item and employee values pick o1. If the
                // import swapped or mixed up the option mapping, the assertions would catch it.
                Add(lContext, new ProjectAttributeValue { ProjectID = lProject.ProjectID, AttributeID = lAttribute.AttributeID, AttributeOptionID = lOption2.AttributeOptionID, Value = lOption2.AttributeOptionID.ToString() });
                Add(lContext, new ReportItemAttributeValue { ReportItemID = lItem.ReportItemID, AttributeID = lAttribute.AttributeID, AttributeOptionID = lOption1.AttributeOptionID, Value = lOption1.AttributeOptionID.ToString() });
                // The third test later renames this department to O, which leaves the export with
                // no default department. The employee below sits here until that test moves them
                // to D.
                Department lDefault = Add(lContext, new Department { DepartmentShort = "", DepartmentLong = "" });
                CompanyProjectData lCompany = Add(lContext, new CompanyProjectData { ProjectID = lProject.ProjectID, CompanyShort = "C" });
                // D is linked to company C through the navigation collection rather than a key. In
                // the first test, ReplaceAllData meets a company that already has this department.
                Add(lContext, new Department { DepartmentShort = "D", CompanyProjectData = { lCompany } });
                EmployeeProjectDataGroup lGroup = Add(lContext, new EmployeeProjectDataGroup { ProjectID = lProject.ProjectID });
                // Employee E is a member of lGroup. That join row is the only group link the
                // second test expects the import to insert.
                EmployeeProjectData lEmployee = Add(lContext, new EmployeeProjectData { ProjectID = lProject.ProjectID, CompanyProjectDataID = lCompany.CompanyProjectDataID, DepartmentID = lDefault.DepartmentID, EmployeeShort = "E", EmployeeProjectDataGroups = { lGroup } });
                Add(lContext, new EmployeeAttributeValue { EmployeeProjectDataID = lEmployee.EmployeeProjectDataID, AttributeID = lAttribute.AttributeID, AttributeOptionID = lOption1.AttributeOptionID, Value = lOption1.AttributeOptionID.ToString() });
                Function lFunction = Add(lContext, new Function { ProjectID = lProject.ProjectID, FunctionShort = "F" });
                // F is E's default function. The first test later gives E another default function
                // and expects ReplaceAllData to bring back F.
                Add(lContext, new EmployeeFunction { EmployeeProjectDataID = lEmployee.EmployeeProjectDataID, FunctionID = lFunction.FunctionID, IsDefault = true });
                ImageCollection lImageCollection = Add(lContext, new ImageCollection { FolderID = lFolder.FolderID, CollectionShort = "IC" });
                // The nested Add saves the BinaryImage first, so its generated key exists when the
                // image row is created.
                Add(lContext, new Image { ImageCollectionID = lImageCollection.ImageCollectionID, BinaryImageID = Add(lContext, new BinaryImage()).BinaryImageID });
                PlanCollection lPlanCollection = Add(lContext, new PlanCollection { FolderID = lFolder.FolderID, CollectionShort = "PC" });
                Add(lContext, new PlanVersion { PlanID = Add(lContext, new Plan { PlanCollectionID = lPlanCollection.PlanCollectionID }).PlanID });
                // The template is stored as deleted with DeletedByID 99. In the second test, the
                // target's template of the same name takes the deletion but is credited to the
                // importing user instead.
                Add(lContext, new TextBlockTemplate { ProjectID = lProject.ProjectID, TextBlockTemplateName = "T", IsDeleted = true, DeletedByID = 99 });
                Add(lContext, new TaskItemPriority { Name = "high" });
                // EntityId 5 equals P's project number. The first test expects this entry to end
                // up under the copy's new number, 42.
                Add(lContext, new TableUpgrade { TableUpgradeKey = "SourceFix", EntityId = 5, IsGartetixXUpgrade = true });
                // Q is not part of the selection. Its company, header/footer image, group and
                // upgrade entry are data the tests expect the import to leave out or cut links to.
                Project lQ = Add(lContext, new Project { ProjectShort = "Q", ProjectNumber = 6 });
                Add(lContext, new Department { DepartmentShort = "QD", CompanyProjectData = { Add(lContext, new CompanyProjectData { ProjectID = lQ.ProjectID, CompanyShort = "QC" }) } });
                // Each of the two projects gets one header/footer image. The first test asserts
                // that exactly one ends up on the copy, so Q's image is not brought along.
                foreach (int lId in new[] { lProject.ProjectID, lQ.ProjectID })
                    Add(lContext, new ProjectHeaderFooterImage { ProjectID = lId, BinaryImageID = Add(lContext, new BinaryImage()).BinaryImageID });
                // This entry uses Q's number 6 and so does not belong to P. The first test finds
                // it under neither 41 nor 42.
                Add(lContext, new TableUpgrade { TableUpgradeKey = "QFix", EntityId = 6, IsGartetixXUpgrade = true });

                // Only the keys of P, F, RC and IC are returned. The tests pass exactly these
                // lists, so RC0 added later in the third test stays outside the selection.
                aProjectId = lProject.ProjectID;
                aFolderIds = new List<int> { lFolder.FolderID };
                aCollectionIds = new List<int> { lCollection.ReportCollectionID };
                aImageCollectionIds = new List<int> { lImageCollection.ImageCollectionID };
            }
            return lPath;
        }

        /// <summary>
        /// Adds one entity to its set and saves right away, so store-generated keys are filled in
        /// before the caller reads them. It costs one SaveChanges per row. It returns the same
        /// instance, which lets calls nest inside object initializers.
        /// </summary>
        private static T Add<T>(Entities aContext, T aEntity) where T : class
        {
            aContext.Set<T>().Add(aEntity);
            aContext.SaveChanges();
            return aEntity;
        }

        /// <summary>
        /// Runs a copy as a new project twice, then runs ReplaceAllData into the first copy. Each
        /// step checks numbering, renaming, ID remapping and that the other project's rows survive.
        /// </summary>
        [Fact]
        public void ImportAsNewProjectCopiesTheProjectUnderTheNextNumber()
        {
            using (TestDatabase lDb = new TestDatabase())
            {
                string lPath = CreateExport(lDb, out int lSourceId, out List<int> lFolderIds, out List<int> lCollectionIds, out List<int> lImageCollectionIds);
                // Kept so the final block can check that the other project's group member and its
                // group link still exist after ReplaceAllData.
                int lOtherMemberId;
                using (Entities lMain = lDb.Stationary())
                {
                    // Another project, number 41, with options that take the first option IDs,
                    // upgrade entries of its own and a member of a group that has the export
                    // group's ID.
                    Project lOther = Add(lMain, new Project { ProjectShort = "Other", ProjectNumber = 41 });
                    CompanyProjectData lOtherCompany = Add(lMain, new CompanyProjectData { ProjectID = lOther.ProjectID, CompanyShort = "OC" });
                    // Uses the main database's own default department, since the export's
                    // departments are not yet there.
                    lOtherMemberId = Add(lMain, new EmployeeProjectData { ProjectID = lOther.ProjectID, CompanyProjectDataID = lOtherCompany.CompanyProjectDataID, DepartmentID = Department.GetDefaultDepartment(lMain).DepartmentID,
                        EmployeeProjectDataGroups = { Add(lMain, new EmployeeProjectDataGroup { ProjectID = lOther.ProjectID }) } }).EmployeeProjectDataID;
                    Attribute lAttribute = Add(lMain, new Attribute { ProjectID = lOther.ProjectID, AttributeShort = "X" });
                    // Five options under X take up the first option IDs in the main database. If
                    // export option keys were reused as they are, values would point at X's
                    // options instead of the copied o1 and o2.
                    for (int i = 0; i < 5; i++)
                        Add(lMain, new AttributeOption { AttributeID = lAttribute.AttributeID, AttributeOptionShort = "x" + i });
                    Add(lMain, new TableUpgrade { TableUpgradeKey = "OtherFix", EntityId = 41, IsGartetixXUpgrade = true });
                    // Project 41 already carries ProjectNormalizationCompleted. The assertions
                    // below show the new number gets that key too, while 41's entries stay
                    // unchanged.
                    Add(lMain, new TableUpgrade { TableUpgradeKey = XControllerFixes.ProjectNormalizationCompleted, EntityId = 41, IsGartetixXUpgrade = true });
                }

                // No target project is passed, so the call runs in new-project mode. lHandled
                // receives the IDs of the projects written.
                Assert.True(XControllerProjectImport.Import_Project_Start(lDb.Environment, lSourceId, lFolderIds, lCollectionIds, lImageCollectionIds, lPath, ProjectImport_Type.Project_AsNew, out int[] lHandled));
                // The first handled ID is the copy; it becomes the target of the later
                // ReplaceAllData.
                int lCopyId = lHandled[0];

                using (Entities lMain = lDb.Stationary())
                {
                    // The first copy keeps the name P, because no project of that name exists yet
                    // in the main database.
                    Project lProject = lMain.Projects.Single(s => s.ProjectShort == "P");
                    Assert.Equal(new[] { lProject.ProjectID }, lHandled);
                    // The number is not the export's 5 but one past the highest existing number:
                    // 41 + 1 = 42. The second copy then gets 43.
                    Assert.Equal(42, lProject.ProjectNumber);
                    Folder lFolder = lMain.Folders.Single(s => s.ProjectID == lProject.ProjectID && s.FolderShort == "F");
                    ReportCollection lCollection = lMain.ReportCollections.Single(s => s.FolderID == lFolder.FolderID && s.CollectionShort == "RC");
                    // The first report of the copy is found by having no predecessor, which shows
                    // its chain starts inside the copied collection.
                    Report lReport = lMain.Reports.Single(s => s.ReportCollectionID == lCollection.ReportCollectionID && s.PredecessorID == null);
                    ReportItem lItem = lMain.ReportItems.Single(s => s.ReportID == lReport.ReportID && s.ReportItemShort == "I");

                    Attribute lAttribute = lMain.Attributes.Single(s => s.ProjectID == lProject.ProjectID && s.AttributeShort == "A");
                    AttributeOption lOption1 = lMain.AttributeOptions.Single(s => s.AttributeID == lAttribute.AttributeID && s.AttributeOptionShort == "o1");
                    AttributeOption lOption2 = lMain.AttributeOptions.Single(s => s.AttributeID == lAttribute.AttributeID && s.AttributeOptionShort == "o2");
                    ProjectAttributeValue lProjectValue = lMain.ProjectAttributeValues.Single(s => s.ProjectID == lProject.ProjectID);
                    Assert.Equal(lOption2.AttributeOptionID, lProjectValue.AttributeOptionID);
                    // Value must match the new option ID in text as well, not the export's option
                    // key.
                    Assert.Equal(lOption2.AttributeOptionID.ToString(), lProjectValue.Value);
                    ReportItemAttributeValue lItemValue = lMain.ReportItemAttributeValues.Single(s => s.ReportItemID == lItem.ReportItemID);
                    Assert.Equal(lAttribute.AttributeID, lItemValue.AttributeID);
                    Assert.Equal(lOption1.AttributeOptionID, lItemValue.AttributeOptionID);

                    CompanyProjectData lCompany = lMain.CompanyProjectData.Single(s => s.ProjectID == lProject.ProjectID && s.CompanyShort == "C");
                    Assert.True(lMain.EmployeeProjectData.Any(s => s.ProjectID == lProject.ProjectID && s.CompanyProjectDataID == lCompany.CompanyProjectDataID && s.EmployeeShort == "E"));
                    ImageCollection lImageCollection = lMain.ImageCollections.Single(s => s.FolderID == lFolder.FolderID);
                    Assert.NotNull(lMain.Images.Single(s => s.ImageCollectionID == lImageCollection.ImageCollectionID).BinaryImageID);
                    PlanCollection lPlanCollection = lMain.PlanCollections.Single(s => s.FolderID == lFolder.FolderID);
                    Assert.True(lMain.Plans.Any(s => s.PlanCollectionID == lPlanCollection.PlanCollectionID));
                    // Single shows Q's header/footer image was not attached to the copy.
                    Assert.Single(lMain.ProjectHeaderFooterImages.Where(s => s.ProjectID == lProject.ProjectID));

                    UserRightsSet lRights = lMain.UserRightsSets.Single(s => s.ProjectID == lProject.ProjectID && s.UserID == lDb.User.UserID);
                    // Masking Rights with Edit_Project keeps only that bit. Equality with the flag
                    // means the importing user, lDb.User, was given edit rights on the new
                    // project.
                    Assert.Equal((int)BasicProjectRight.Edit_Project, lRights.Rights & (int)BasicProjectRight.Edit_Project);

                    // The source's upgrade entries belong to the new number; those of project 41
                    // stay as they were.
                    Assert.Equal(new[] { XControllerFixes.ProjectNormalizationCompleted, "SourceFix" }, lMain.TableUpgrades.Where(s => s.EntityId == 42).Select(s => s.TableUpgradeKey).OrderBy(s => s).ToArray());
                    // Under 42 are the export's upgrade entry and ProjectNormalizationCompleted,
                    // which the export did not contain. Project 41's two entries are untouched.
                    // Sorting by key makes both checks independent of insertion order.
                    Assert.Equal(new[] { "OtherFix", XControllerFixes.ProjectNormalizationCompleted }, lMain.TableUpgrades.Where(s => s.EntityId == 41).Select(s => s.TableUpgradeKey).OrderBy(s => s).ToArray());
                }

                // A second import in the same process starts from empty mappings. Its copies get
                // other IDs than the export's, and their predecessor, root and parent links point
                // at the copies.
                Assert.True(XControllerProjectImport.Import_Project_Start(lDb.Environment, lSourceId, lFolderIds, lCollectionIds, lImageCollectionIds, lPath, ProjectImport_Type.Project_AsNew, out lHandled));
                using (Entities lMain = lDb.Stationary())
                {
                    // P already exists, so the second copy is named P_(1), with number 42 + 1 =
                    // 43.
                    Assert.Equal(43, lMain.Projects.Single(s => s.ProjectShort == "P_(1)").ProjectNumber);
                    // The report with the highest ID is taken as the second copy's chained report.
                    // This relies on IDs growing with insertion order.
                    Report lNext = lMain.Reports.OrderByDescending(s => s.ReportID).First();
                    // Requiring the same collection proves the predecessor is the report copied in
                    // this run, not the first copy's report or the export's key.
                    Report lFirst = lMain.Reports.Single(s => s.ReportID == lNext.PredecessorID && s.ReportCollectionID == lNext.ReportCollectionID);
                    Assert.Equal(lFirst.ReportID, lNext.RootID);
                    int lItemId = lMain.ReportItems.Single(s => s.ReportID == lFirst.ReportID).ReportItemID;
                    ReportItem lNextItem = lMain.ReportItems.Single(s => s.ReportID == lNext.ReportID);
                    // Predecessor, root and parent of the copied J must all equal the copied I's
                    // ID, matching how J was built in the export.
                    Assert.Equal(new int?[] { lItemId, lItemId, lItemId }, new[] { lNextItem.PredecessorID, lNextItem.RootID, lNextItem.ParentReportItemID });
                }

                // ReplaceAllData into the project made from the export, whose company already has
                // the department, replaces its collection. Its employee was meanwhile given option
                // o2 and another default function G; the import brings back o1 and F.
                int lEmployeeId;
                using (Entities lMain = lDb.Stationary())
                {
                    // E of the first copy, lCopyId. Its value and default function are changed
                    // here so that ReplaceAllData has something to restore.
                    lEmployeeId = lMain.EmployeeProjectData.Single(s => s.ProjectID == lCopyId && s.EmployeeShort == "E").EmployeeProjectDataID;
                    EmployeeAttributeValue lValue = lMain.EmployeeAttributeValues.Single(s => s.EmployeeProjectDataID == lEmployeeId);
                    // Points the value at the copy's own o2 and rewrites Value to match, as the
                    // export does for its values.
                    lValue.AttributeOptionID = lMain.AttributeOptions.Single(s => s.AttributeID == lValue.AttributeID && s.AttributeOptionShort == "o2").AttributeOptionID;
                    lValue.Value = lValue.AttributeOptionID.ToString();
                    // Moves E's only function link to a new function G of the copy. The link stays
                    // marked default, so G becomes the default function.
                    lMain.EmployeeFunctions.Single(s => s.EmployeeProjectDataID == lEmployeeId).FunctionID = Add(lMain, new Function { ProjectID = lCopyId, FunctionShort = "G" }).FunctionID;
                    lMain.SaveChanges();
                }
                // Passing lCopyId as the last argument makes ReplaceAllData import into that
                // project instead of creating a new one.
                Assert.True(XControllerProjectImport.Import_Project_Start(lDb.Environment, lSourceId, lFolderIds, lCollectionIds, lImageCollectionIds, lPath, ProjectImport_Type.ReplaceAllData, out lHandled, lCopyId));
                using (Entities lMain = lDb.Stationary())
                {
                    // Single shows the existing folder F is reused and no second folder is made.
                    Folder lFolder = lMain.Folders.Single(s => s.ProjectID == lCopyId);
                    // Ordered by ID, the older collection is soft-deleted and the one added by
                    // this import is live.
                    Assert.Equal(new[] { true, false }, lMain.ReportCollections.Where(s => s.FolderID == lFolder.FolderID).OrderBy(s => s.ReportCollectionID).Select(s => s.IsDeleted).ToArray());
                    ReportCollection lNew = lMain.ReportCollections.Single(s => s.FolderID == lFolder.FolderID && !s.IsDeleted);
                    Assert.Equal("RC", lNew.CollectionShort);
                    // The new collection gets both reports of the export's RC.
                    Assert.Equal(2, lMain.Reports.Count(s => s.ReportCollectionID == lNew.ReportCollectionID));

                    EmployeeAttributeValue lValue = lMain.EmployeeAttributeValues.Single(s => s.EmployeeProjectDataID == lEmployeeId);
                    int lOption1Id = lMain.AttributeOptions.Single(s => s.AttributeID == lValue.AttributeID && s.AttributeOptionShort == "o1").AttributeOptionID;
                    // E's value is back on o1 of the copy's attribute, in Value as well as in
                    // AttributeOptionID.
                    Assert.Equal(lOption1Id.ToString(), lValue.Value);
                    Assert.Equal(lOption1Id, lValue.AttributeOptionID);
                    int lFunctionId = lMain.Functions.Single(s => s.ProjectID == lCopyId && s.FunctionShort == "F").FunctionID;
                    // Only F is a default function of E afterwards, so the import replaced G
                    // rather than adding F beside it.
                    Assert.Equal(new[] { lFunctionId }, lMain.EmployeeFunctions.Where(s => s.EmployeeProjectDataID == lEmployeeId && s.IsDefault).Select(s => s.FunctionID).ToArray());

                    // The other project's group member is still there.
                    Assert.True(lMain.EmployeeProjectData.Any(s => s.EmployeeProjectDataID == lOtherMemberId && s.EmployeeProjectDataGroups.Any()));
                }
            }
        }

        /// <summary>
        /// Runs ReplaceAllData into a separate target that already has same-named rows, with tricky
        /// parent chains in the export, and then replaces a second time.
        /// </summary>
        [Fact]
        public void ImportWithReplaceAllDataSoftDeletesTheSameNamedCollection()
        {
            using (TestDatabase lDb = new TestDatabase())
            {
                string lPath = CreateExport(lDb, out int lSourceId, out List<int> lFolderIds, out List<int> lCollectionIds, out List<int> lImageCollectionIds);
                // The export file is opened again to add rows that only this test needs.
                using (Entities lContext = XDatabaseGenerator.Get_Entities(lPath, SqlConstants.ExportPassword))
                {
                    // In the export: values of A on F and C choosing o2, an item image without a
                    // binary image beside one with, a company X whose parent belongs to Q and its
                    // subsidiary W stored before it, companies Y and Z naming each other as parent,
                    // and a member of a group of Q.
                    Attribute lAttribute = lContext.Attributes.Single(s => s.AttributeShort == "A");
                    int lOption2 = lContext.AttributeOptions.Single(s => s.AttributeOptionShort == "o2").AttributeOptionID;
                    CompanyProjectData lCompany = lContext.CompanyProjectData.Single(s => s.CompanyShort == "C");
                    // The folder value and the company value pick the export's o2. They face
                    // target values on o1 below.
                    Add(lContext, new FolderAttributeValue { FolderID = lFolderIds[0], AttributeID = lAttribute.AttributeID, AttributeOptionID = lOption2, Value = lOption2.ToString() });
                    Add(lContext, new CompanyAttributeValue { CompanyProjectDataID = lCompany.CompanyProjectDataID, AttributeID = lAttribute.AttributeID, AttributeOptionID = lOption2, Value = lOption2.ToString() });
                    int lItemId = lContext.ReportItems.Single(s => s.ReportItemShort == "I").ReportItemID;
                    // One item image with a binary image and one without. The import is expected
                    // to copy both.
                    Add(lContext, new ReportItemImage { ReportItemID = lItemId, BinaryImageID = Add(lContext, new BinaryImage()).BinaryImageID });
                    Add(lContext, new ReportItemImage { ReportItemID = lItemId });
                    int lQId = lContext.Projects.Single(s => s.ProjectShort == "Q").ProjectID;
                    // A second company in Q, outside the selection, serves as X's parent.
                    CompanyProjectData lQCompany = Add(lContext, new CompanyProjectData { ProjectID = lQId, CompanyShort = "QC" });
                    // W is saved before X and only then given X as parent. In key order a child
                    // therefore precedes its parent.
                    CompanyProjectData lW = Add(lContext, new CompanyProjectData { ProjectID = lSourceId, CompanyShort = "W" });
                    lW.MotherCompanyID = Add(lContext, new CompanyProjectData { ProjectID = lSourceId, CompanyShort = "X", MotherCompanyID = lQCompany.CompanyProjectDataID }).CompanyProjectDataID;
                    CompanyProjectData lY = Add(lContext, new CompanyProjectData { ProjectID = lSourceId, CompanyShort = "Y" });
                    // Y and Z form a cycle: Y's parent is Z and Z's parent is Y. The SaveChanges
                    // below stores the parent links set after Add.
                    lY.MotherCompanyID = Add(lContext, new CompanyProjectData { ProjectID = lSourceId, CompanyShort = "Z", MotherCompanyID = lY.CompanyProjectDataID }).CompanyProjectDataID;
                    lContext.SaveChanges();
                    // A member of a group of Q, which is not selected. Its group link must not be
                    // inserted.
                    Add(lContext, new EmployeeProjectData { ProjectID = lQId, CompanyProjectDataID = lQCompany.CompanyProjectDataID, DepartmentID = lContext.Departments.First().DepartmentID, EmployeeShort = "QE",
                        EmployeeProjectDataGroups = { Add(lContext, new EmployeeProjectDataGroup { ProjectID = lQId }) } });
                }
                int lTargetId, lOldCollectionId, lTemplateId, lTargetOption2;
                using (Entities lMain = lDb.Stationary())
                {
                    // The target has its own number and its own folder F with a live collection RC
                    // of the same name as the export's.
                    Project lTarget = Add(lMain, new Project { ProjectShort = "Target", ProjectNumber = 3 });
                    Folder lFolder = Add(lMain, new Folder { ProjectID = lTarget.ProjectID, FolderShort = "F" });
                    lOldCollectionId = Add(lMain, new ReportCollection { FolderID = lFolder.FolderID, CollectionShort = "RC" }).ReportCollectionID;
                    // The target's template T is not deleted before the import.
                    lTemplateId = Add(lMain, new TextBlockTemplate { ProjectID = lTarget.ProjectID, TextBlockTemplateName = "T" }).TextBlockTemplateID;
                    lTargetId = lTarget.ProjectID;

                    // The target's own A with o1 and o2, chosen as o1 on the project, F and C.
                    Attribute lAttribute = Add(lMain, new Attribute { ProjectID = lTargetId, AttributeShort = "A", AttributeDataType = AttributeDataType.DROPDOWN });
                    int lOption1 = Add(lMain, new AttributeOption { AttributeID = lAttribute.AttributeID, AttributeOptionShort = "o1" }).AttributeOptionID;
                    lTargetOption2 = Add(lMain, new AttributeOption { AttributeID = lAttribute.AttributeID, AttributeOptionShort = "o2" }).AttributeOptionID;
                    int lCompanyId = Add(lMain, new CompanyProjectData { ProjectID = lTargetId, CompanyShort = "C" }).CompanyProjectDataID;
                    Add(lMain, new ProjectAttributeValue { ProjectID = lTargetId, AttributeID = lAttribute.AttributeID, AttributeOptionID = lOption1, Value = lOption1.ToString() });
                    Add(lMain, new FolderAttributeValue { FolderID = lFolder.FolderID, AttributeID = lAttribute.AttributeID, AttributeOptionID = lOption1, Value = lOption1.ToString() });
                    Add(lMain, new CompanyAttributeValue { CompanyProjectDataID = lCompanyId, AttributeID = lAttribute.AttributeID, AttributeOptionID = lOption1, Value = lOption1.ToString() });
                }

                // Companies whose parent never comes would keep the import waiting forever.
                int[] lHandled = null;
                // Runs on a worker thread so a hang can be detected by the timeout below instead
                // of blocking the test run. lHandled is assigned inside the lambda and read only
                // after Wait has succeeded.
                Task<bool> lImport = Task.Run(() => XControllerProjectImport.Import_Project_Start(lDb.Environment, lSourceId, lFolderIds, lCollectionIds, lImageCollectionIds, lPath, ProjectImport_Type.ReplaceAllData, out lHandled, lTargetId));
                // Wait returns false if two minutes pass. The assertion then fails and the test
                // does not hang.
                Assert.True(lImport.Wait(System.TimeSpan.FromMinutes(2)));
                Assert.True(lImport.Result);

                using (Entities lMain = lDb.Stationary())
                {
                    Assert.Equal(new[] { lTargetId }, lHandled);
                    ReportCollection lOld = lMain.ReportCollections.Single(s => s.ReportCollectionID == lOldCollectionId);
                    Assert.True(lOld.IsDeleted);
                    // DeletedByID on the old collection is the importing user.
                    Assert.Equal(lDb.User.UserID, lOld.DeletedByID);
                    ReportCollection lNew = lMain.ReportCollections.Single(s => s.FolderID == lOld.FolderID && !s.IsDeleted);
                    Assert.Equal("RC", lNew.CollectionShort);
                    Assert.True(lMain.Reports.Any(s => s.ReportCollectionID == lNew.ReportCollectionID));

                    // The existing template of the same name takes over the source's deletion,
                    // credited to the importing user.
                    TextBlockTemplate lTemplate = lMain.TextBlockTemplates.Single(s => s.TextBlockTemplateID == lTemplateId);
                    Assert.True(lTemplate.IsDeleted);
                    Assert.Equal(lDb.User.UserID, lTemplate.DeletedByID);

                    // The existing values take o2 as their option link too.
                    Assert.Equal(new int?[] { lTargetOption2, lTargetOption2, lTargetOption2 }, new[] { lMain.ProjectAttributeValues.Single().AttributeOptionID, lMain.FolderAttributeValues.Single().AttributeOptionID, lMain.CompanyAttributeValues.Single().AttributeOptionID });

                    // Both item images are copied, the one without a binary image as it is.
                    Assert.Equal(new[] { 1, 1 }, new[] { lMain.ReportItemImages.Count(s => s.BinaryImageID != null), lMain.ReportItemImages.Count(s => s.BinaryImageID == null) });

                    // X loses the parent that was not imported and stays W's parent; of Y and Z,
                    // Z keeps Y as parent.
                    CompanyProjectData lX = lMain.CompanyProjectData.Single(s => s.CompanyShort == "X");
                    // X's parent was Q's company, which was not imported, so the link is cleared.
                    Assert.Null(lX.MotherCompanyID);
                    // W still points at X even though W was stored before X.
                    Assert.Equal(lX.CompanyProjectDataID, lMain.CompanyProjectData.Single(s => s.CompanyShort == "W").MotherCompanyID);
                    // The Y–Z cycle is broken by keeping Z's link to Y, which lets the import
                    // finish within the timeout.
                    Assert.Equal(lMain.CompanyProjectData.Single(s => s.CompanyShort == "Y").CompanyProjectDataID, lMain.CompanyProjectData.Single(s => s.CompanyShort == "Z").MotherCompanyID);

                    // Only the link of the imported member is inserted, not the one of Q's group.
                    Assert.Equal(1L, lMain.Database.SqlQuery<long>("SELECT COUNT(*) FROM EmployeeProjectDataEmployeeProjectDataGroups").Single());
                }

                // A second replace deletes that copy in turn, and its copy again takes the name.
                Assert.True(XControllerProjectImport.Import_Project_Start(lDb.Environment, lSourceId, lFolderIds, lCollectionIds, lImageCollectionIds, lPath, ProjectImport_Type.ReplaceAllData, out lHandled, lTargetId));
                using (Entities lMain = lDb.Stationary())
                    Assert.Equal(new[] { "RC" }, lMain.ReportCollections.Where(s => s.Folder.ProjectID == lTargetId && !s.IsDeleted).Select(s => s.CollectionShort).ToArray());
            }
        }

        /// <summary>
        /// Builds an export whose report chain starts outside the selected collection and which has
        /// no default department, then copies it as a new project.
        /// </summary>
        [Fact]
        public void ImportAsNewProjectClearsLinksOutsideTheSelectionAndTakesAnExportWithoutDefaultDepartment()
        {
            using (TestDatabase lDb = new TestDatabase())
            {
                string lPath = CreateExport(lDb, out int lSourceId, out List<int> lFolderIds, out List<int> lCollectionIds, out List<int> lImageCollectionIds);
                // The first report of RC and its item continue a report of collection RC0, which
                // is not selected. The employee sits in department D, and the export has no
                // default department: the former one is O, of no company, and holds employee E2.
                using (Entities lExport = XControllerProjectImport.Get_Import_Enitites(lPath))
                {
                    // RC0 sits in the selected folder but is not in lCollectionIds, so the import
                    // does not bring it.
                    Report lEarlier = Add(lExport, new Report { ReportCollectionID = Add(lExport, new ReportCollection { FolderID = lFolderIds[0], CollectionShort = "RC0" }).ReportCollectionID });
                    ReportItem lEarlierItem = Add(lExport, new ReportItem { ReportID = lEarlier.ReportID, ReportItemShort = "I0" });
                    ReportItem lItem = lExport.ReportItems.Single(s => s.ReportItemShort == "I");
                    Report lReport = lExport.Reports.Single(s => s.ReportID == lItem.ReportID);
                    // The chained assignment sets both predecessor and root of I's report to the
                    // report in RC0.
                    lReport.PredecessorID = lReport.RootID = lEarlier.ReportID;
                    lItem.PredecessorID = lItem.RootID = lItem.ParentReportItemID = lEarlierItem.ReportItemID;
                    // Single holds because the export has only employee E at this point.
                    EmployeeProjectData lEmployee = lExport.EmployeeProjectData.Single();
                    Department lFormerDefault = lExport.Departments.Single(s => s.DepartmentShort == "");
                    // E2 is placed in the department that is renamed to O below, before the rename
                    // happens.
                    Add(lExport, new EmployeeProjectData { ProjectID = lSourceId, CompanyProjectDataID = lEmployee.CompanyProjectDataID, DepartmentID = lFormerDefault.DepartmentID, EmployeeShort = "E2" });
                    // E moves to D, so E2 is the only employee left in the former default
                    // department.
                    lEmployee.DepartmentID = lExport.Departments.Single(s => s.DepartmentShort == "D").DepartmentID;
                    lFormerDefault.DepartmentShort = "O";
                    lExport.SaveChanges();
                }

                // Despite links that leave the selection and the missing default department, the
                // import must still succeed.
                Assert.True(XControllerProjectImport.Import_Project_Start(lDb.Environment, lSourceId, lFolderIds, lCollectionIds, lImageCollectionIds, lPath, ProjectImport_Type.Project_AsNew, out int[] lHandled));

                using (Entities lMain = lDb.Stationary())
                {
                    ReportItem lItem = lMain.ReportItems.Single(s => s.ReportItemShort == "I");
                    Report lReport = lMain.Reports.Single(s => s.ReportID == lItem.ReportID);
                    // All five links pointed into RC0, which was not imported, so each is null in
                    // the copy.
                    Assert.Equal(new int?[] { null, null, null, null, null }, new[] { lReport.PredecessorID, lReport.RootID, lItem.PredecessorID, lItem.RootID, lItem.ParentReportItemID });
                    // O is not copied; E2 takes the target's default department.
                    Assert.Equal(new[] { lMain.Departments.Single(s => s.DepartmentShort == "D").DepartmentID, Department.GetDefaultDepartment(lMain).DepartmentID },
                        new[] { lMain.EmployeeProjectData.Single(s => s.EmployeeShort == "E").DepartmentID, lMain.EmployeeProjectData.Single(s => s.EmployeeShort == "E2").DepartmentID });
                    // O belongs to no company and is not copied. E2 falls back to the main
                    // database's default department.
                    Assert.False(lMain.Departments.Any(s => s.DepartmentShort == "O"));
                }
            }
        }

        /// <summary>
        /// Checks that the call returns false and writes nothing when the source file does not
        /// exist, or when ReplaceAllData gets no target project.
        /// </summary>
        [Fact]
        public void ImportWithoutSourceFileOrTargetProjectGivesFalse()
        {
            using (TestDatabase lDb = new TestDatabase())
            {
                string lPath = CreateExport(lDb, out int lSourceId, out List<int> lFolderIds, out List<int> lCollectionIds, out List<int> lImageCollectionIds);

                // A path with no file behind it returns false and leaves lHandled null.
                Assert.False(XControllerProjectImport.Import_Project_Start(lDb.Environment, lSourceId, lFolderIds, lCollectionIds, lImageCollectionIds, Path.Combine(lDb.Folder, "missing.sdf"), ProjectImport_Type.Project_AsNew, out int[] lHandled));
                Assert.Null(lHandled);
                // ReplaceAllData is called without the target project argument, and it also
                // returns false with lHandled null.
                Assert.False(XControllerProjectImport.Import_Project_Start(lDb.Environment, lSourceId, lFolderIds, lCollectionIds, lImageCollectionIds, lPath, ProjectImport_Type.ReplaceAllData, out lHandled));
                Assert.Null(lHandled);

                // CreateExport wrote only to the export file, so an empty main database shows
                // neither call wrote any project, folder or upgrade entry.
                using (Entities lMain = lDb.Stationary())
                    Assert.False(lMain.Projects.Any() || lMain.Folders.Any() || lMain.TableUpgrades.Any());
            }
        }
    }
}
