/*
 * Tests the Excel reading, report-item import and upload helpers against a throwaway TestDatabase,
 * and builds their .xlsx inputs with the OpenXML SDK. WriteWorkbook writes each workbook into the
 * database's folder. One test reads a sheet back into a DataTable. One seeds a project with two
 * report collections, runs the import twice and checks the stored rows after each run through a
 * fresh context. The last checks the false results and messages of UploadBinaryToWeb.
 */
using System.Data;
using System.Data.Entity;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Localization;
using Xunit;

namespace Gartetix.GartetixX.DataIO.Tests
{
    public class ReportItemExcelImportTests
    {
        /// <summary>
        /// An .xlsx file with one sheet of text cells; the first row is the header.
        /// </summary>
        private static string WriteWorkbook(string aFolder, string aName, string aSheet, params string[][] aRows)
        {
            string lPath = Path.Combine(aFolder, aName);
            // Disposing the document at the end of the using block writes the package to disk, so
            // the path is returned only once the file is complete.
            using (SpreadsheetDocument lDocument = SpreadsheetDocument.Create(lPath, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart lWorkbook = lDocument.AddWorkbookPart();
                WorksheetPart lSheet = lWorkbook.AddNewPart<WorksheetPart>();
                // Every value becomes an inline-string cell with no cell reference, so position
                // comes only from order. An empty string still yields a cell, which keeps the
                // later columns in place, and numbers such as "10" are stored as text.
                lSheet.Worksheet = new Worksheet(new SheetData(aRows.Select(r => new Row(r.Select(v => new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(v)) })))));
                // The single sheet entry is tied to the worksheet part by its relationship id;
                // aSheet is the name that the code under test looks up.
                lWorkbook.Workbook = new Workbook(new Sheets(new Sheet { Id = lWorkbook.GetIdOfPart(lSheet), SheetId = 1, Name = aSheet }));
            }
            return lPath;
        }

        [Fact]
        public void ExcelToDataTableReadsTheSheetWithItsHeadersAndGivesNullForAMissingSheet()
        {
            using (TestDatabase lDb = new TestDatabase())
            {
                // The header "Nr." contains a period. The assertion below expects it back as
                // "Nr#", while "Titel" stays unchanged.
                string lPath = WriteWorkbook(lDb.Folder, "items.xlsx", "Protokoll", new[] { "Nr.", "Titel" }, new[] { "", "Erstes" }, new[] { "", "Zweites" });

                DataTable lTable = GartetixXWebTools.ExcelToDataTable(lPath, "Protokoll");

                Assert.Equal(new[] { "Nr#", "Titel" }, lTable.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                // Only the two data rows become table rows; the header row supplies the column
                // names and is not counted as data.
                Assert.Equal(new[] { "Erstes", "Zweites" }, lTable.AsEnumerable().Select(r => r["Titel"]));
                // A sheet name that the workbook lacks yields null, not an exception or an empty
                // table.
                Assert.Null(GartetixXWebTools.ExcelToDataTable(lPath, "Tabelle9"));
            }
        }

        [Fact]
        public void ImportCreatesReportsStatusesChaptersItemsInIdListOrderAndATaskForASharedIdAndReusesThemWhenRunAgain()
        {
            using (TestDatabase lDb = new TestDatabase())
            {
                // The IDs are copied out so that the later contexts can query by them after this
                // context is disposed.
                int lProjectId, lAbId, lCdId, lOldReportId;
                using (Entities lContext = lDb.Stationary())
                {
                    Project lProject = new Project { ProjectShort = "P" };
                    lContext.Projects.Add(lProject);
                    lContext.SaveChanges();
                    Folder lFolder = new Folder { ProjectID = lProject.ProjectID };
                    lContext.Folders.Add(lFolder);
                    lContext.SaveChanges();
                    // The short names "AB" and "CD" match the prefixes of the "erfasst in" values
                    // in the item sheet below.
                    ReportCollection lAb = lContext.ReportCollections.Add(new ReportCollection { FolderID = lFolder.FolderID, CollectionShort = "AB" });
                    ReportCollection lCd = lContext.ReportCollections.Add(new ReportCollection { FolderID = lFolder.FolderID, CollectionShort = "CD" });
                    lContext.SaveChanges();
                    // Each setting shares its collection's key. The font and the three-digit code
                    // width feed later assertions: codes "001"/"002", and RTF with Arial at \fs20,
                    // since 10 pt times 2 half-points is 20.
                    foreach (ReportCollection lCollection in new[] { lAb, lCd })
                        lContext.ReportCollectionSettings.Add(new ReportCollectionSetting { ReportCollectionSettingID = lCollection.ReportCollectionID, Font_TextAndHeader_FontName = "Arial", Font_TextAndHeader_Size = 10, NumberOfDigitsForReportItemCode = 3 });
                    // An existing AB report; the new AB report is expected to name it as
                    // PredecessorID.
                    Report lOld = lContext.Reports.Add(new Report { ReportCollectionID = lAb.ReportCollectionID });
                    // Default priority, type and status rows are seeded before the import, which
                    // is expected to create a task item.
                    lContext.TaskItemPriorities.Add(new TaskItemPriority { IsDefault = true });
                    lContext.TaskItemTypes.Add(new TaskItemType { IsDefault = true });
                    lContext.TaskItemStatus.Add(new TaskItemStatus { IsDefault = true });
                    lContext.SaveChanges();
                    (lProjectId, lAbId, lCdId, lOldReportId) = (lProject.ProjectID, lAb.ReportCollectionID, lCd.ReportCollectionID, lOld.ReportID);
                }
                // The first two rows have no "erfasst in" value and carry only TEILSYS and chapter
                // columns. They are expected to yield chapters "1" and "1.1" in each collection.
                // The XY row names no collection, and the total of three items shows it yields no
                // item.
                string lItems = WriteWorkbook(lDb.Folder, "Import02.xlsx", "Protokoll_temp",
                    new[] { "erfasst in", "Nr.", "ID", "Titel", "Beschreibung", "Status", "unterk long", "Unterk short" },
                    new[] { "", "", "1", "", "", "TEILSYS", "Technik", "1" },
                    new[] { "", "", "2", "", "", "TEILSYS", "Heizung", "1.1" },
                    new[] { "AB 2024", "", "20", "Zweites", " Text zwei ", "AUF", "", "1.1" },
                    new[] { "AB 2024", "", "10", "Erstes", "Text eins", "PEN_erledigt", "", "1" },
                    new[] { "CD 2024", "", "10", "Gleiche ID", "Text drei", "HIN", "", "" },
                    new[] { "XY 2024", "", "30", "Unbekannt", "Text vier", "AUF", "", "" });
                // One ID column per collection. AB lists 10 before 20, while the item sheet has 20
                // first, so codes "001" for ID 10 and "002" for ID 20 follow this list. ID 10
                // appears in both columns and is expected to yield one task that links both items.
                string lIdList = WriteWorkbook(lDb.Folder, "ID Liste.xlsx", "Tabelle1", new[] { "AB Liste", "CD Liste" }, new[] { "10", "10" }, new[] { "20", "" });

                CustomReportItemImportFromExcel lImport = new CustomReportItemImportFromExcel();
                Assert.True(lImport.PerformReportItemImport(lDb.Environment, lProjectId, lItems, "Protokoll_temp", lIdList, "Tabelle1"));
                // Each run uses its own instance, disposed once the run is finished.
                lImport.Dispose();

                using (Entities lContext = lDb.Stationary())
                {
                    Report lAbReport = lContext.Reports.Single(s => s.ReportCollectionID == lAbId && s.ReportID != lOldReportId);
                    Assert.Equal(lOldReportId, lAbReport.PredecessorID);
                    Report lCdReport = lContext.Reports.Single(s => s.ReportCollectionID == lCdId);
                    Assert.Equal(8, lContext.ReportItemStatus.Count(s => s.ReportCollectionID == lAbId));
                    Assert.Equal(8, lContext.ReportItemStatus.Count(s => s.ReportCollectionID == lCdId));

                    Chapter lParent = lContext.Chapters.Single(s => s.ReportCollectionID == lAbId && s.ChapterShort == "1");
                    Chapter lChild = lContext.Chapters.Single(s => s.ReportCollectionID == lAbId && s.ChapterShort == "1.1");
                    Assert.Equal(lParent.ChapterID, lChild.ParentChapterID);
                    // The child chapter "1.1" is expected to get sorting number 2.
                    Assert.Equal(2, lChild.SortingNumber);
                    Assert.Equal(2, lContext.Chapters.Count(s => s.ReportCollectionID == lCdId));

                    ReportItem[] lAbItems = lContext.ReportItems.Include(s => s.ReportItemAttributeValues).Where(s => s.ReportID == lAbReport.ReportID).OrderBy(s => s.ReportItemCode).ToArray();
                    Assert.Equal(new[] { "001", "002" }, lAbItems.Select(s => s.ReportItemCode));
                    Assert.Equal(new[] { "10", "20" }, lAbItems.Select(s => s.ReportItemAttributeValues.Single().Value));
                    // The status "PEN_erledigt" is expected as "Erledigt", while "AUF" passes
                    // through unchanged.
                    Assert.Equal(new[] { "Erledigt", "AUF" }, lAbItems.Select(s => s.StatusText));
                    Assert.Equal(new int?[] { lParent.ChapterID, lChild.ChapterID }, lAbItems.Select(s => s.ChapterID));
                    // The surrounding spaces of " Text zwei " are expected to be trimmed from the
                    // content text.
                    Assert.Equal("Text zwei", lAbItems[1].ReportItemContentText);
                    // The RTF is passed as the failure message, so a failing run shows the whole
                    // document.
                    Assert.True(lAbItems[1].ReportItemContentRTF.Contains(@"{\f1 Arial;}") && lAbItems[1].ReportItemContentRTF.Contains(@"{\f1\fs20 Text zwei}"), lAbItems[1].ReportItemContentRTF);
                    Assert.Equal("001", lContext.ReportItems.Single(s => s.ReportID == lCdReport.ReportID).ReportItemCode);
                    // Three items: AB ID 10, AB ID 20 and CD ID 10.
                    Assert.Equal(3, lContext.ReportItems.Count());

                    TaskItem lTask = lContext.TaskItems.Include(s => s.ReportItems).Single();
                    // Sorting the titles makes the check independent of link order.
                    Assert.Equal(new[] { "Erstes", "Gleiche ID" }, lTask.ReportItems.Select(s => s.ReportItemShort).OrderBy(s => s));
                }

                // A second run reuses the statuses, the chapters and the task of ID 10, which now
                // holds four items; ID 20, now shared too, gets a task of its own.
                lImport = new CustomReportItemImportFromExcel();
                Assert.True(lImport.PerformReportItemImport(lDb.Environment, lProjectId, lItems, "Protokoll_temp", lIdList, "Tabelle1"));
                lImport.Dispose();
                using (Entities lContext = lDb.Stationary())
                {
                    // 16 is the 8 + 8 from the first run, so no status was added.
                    Assert.Equal(16, lContext.ReportItemStatus.Count());
                    // 4 is the two chapters per collection from the first run.
                    Assert.Equal(4, lContext.Chapters.Count());
                    // Ordering by TaskItemID puts the first run's ID-10 task before the ID-20 task
                    // created by the second run.
                    Assert.Equal(new[] { 4, 2 }, lContext.TaskItems.OrderBy(s => s.TaskItemID).Select(s => s.ReportItems.Count).ToArray());
                }
            }
        }

        [Fact]
        public void UploadRefusesADocumentNotInTheDatabaseAndReportsAFailedSaveForAStoredOne()
        {
            using (TestDatabase lDb = new TestDatabase())
            {
                // A document that is not stored in the database gives false and the localized
                // not-stored message.
                Assert.False(GartetixXWebTools.UploadBinaryToWeb(new ReportItemDocument { DocumentNameWithExtension = "a.pdf" }, out string lMessage));
                Assert.NotNull(lMessage);
                Assert.Equal(ProLocalization.resMan.GetString("DocumentNotStoredInDatabaseNoUpload"), lMessage);

                ReportItemDocument lStored = new ReportItemDocument { DocumentNameWithExtension = "a.pdf", StoredInDatabase = true, BinaryDocument = new BinaryDocument { OriginalDocument = new byte[] { 1 } } };
                // Even a stored document with one byte of content ends in false here, with the
                // could-not-save error text.
                Assert.False(GartetixXWebTools.UploadBinaryToWeb(lStored, out lMessage));
                Assert.NotNull(lMessage);
                Assert.Equal(ProLocalization.resManError.GetString("CouldNotSaveToWeb"), lMessage);
            }
        }
    }
}
