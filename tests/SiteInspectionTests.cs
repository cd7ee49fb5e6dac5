/*
 * Tests Word field filling, the site-inspection macro list built from report items, and the Excel
 * export helpers, each inside its own TestDatabase. Field and Mark build complex fields the way
 * Word writes them, so FillWordFields is checked on fields split over runs, on a simple field and
 * on a field inside a table. The site-inspection test seeds attributes, options and several items,
 * mostly under one report code, then reads the macro values through a second context. The last two
 * tests check the cells written by ExportToExcel and the false results of the two SQL Server
 * exports.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ExcelDataReader;
using Gartetix.GartetixX.Data;
using Xunit;
using Attribute = Gartetix.GartetixX.Data.Attribute;

namespace Gartetix.GartetixX.DataIO.Tests
{
    public class SiteInspectionTests
    {
        /// <summary>
        /// Begin, separate and end field characters each sit in a run of their own, as Word writes
        /// them.
        /// </summary>
        private static Run Mark(FieldCharValues aType) => new Run(new FieldChar { FieldCharType = aType });

        // A complex field; with a result, as Word writes it: code, separator, result.
        private static Paragraph Field(string aLabel, string aCode, string aResult = null) => new Paragraph(new[] { new Run(new RunProperties(new Bold()), new Text(aLabel) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }), Mark(FieldCharValues.Begin), new Run(new FieldCode(aCode)), Mark(FieldCharValues.Separate), new Run(new Text(aResult ?? "")), Mark(FieldCharValues.End), new Run(new Text(".")) }.Where((r, i) => aResult != null || i < 3 || i > 4));

        [Fact]
        public void FillWordFieldsReplacesListedFieldsOnlyAndNeedsTheTemplate()
        {
            using (TestDatabase lDb = new TestDatabase())
            {
                string lTemplate = Path.Combine(lDb.Folder, "template.docx");
                string lNew = Path.Combine(lDb.Folder, "report.docx");
                using (WordprocessingDocument lWord = WordprocessingDocument.Create(lTemplate, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                {
                    // The template holds four cases: "$MEV_Name$" with an old result "alt"; a
                    // simple field "$Bundesland$"; a table cell whose "$Gemeinde$" has no result;
                    // and "$Other$", which the macro list lacks. Field drops indices 3 and 4, the
                    // separator and the result, when no result is given.
                    lWord.AddMainDocumentPart().Document = new Document(new Body(Field("Standort ", "$MEV_Name$", "alt"), new Paragraph(new SimpleField(new Run(new Text("alt"))) { Instruction = "$Bundesland$" }), new Table(new TableRow(new TableCell(Field("in ", "$Gemeinde$")))), Field("Frei ", "$Other$")));
                }
                // Each tuple pairs a field code with its replacement text; "$Other$" is left out
                // on purpose so that field must stay.
                List<Tuple<string, string>> lMakros = new List<Tuple<string, string>> { Tuple.Create("$MEV_Name$", "MEG-7"), Tuple.Create("$Gemeinde$", "Adorf"), Tuple.Create("$Bundesland$", "Bayern") };

                Assert.True(XControllerOfficeExport.FillWordFields(lTemplate, lMakros, lNew));

                using (WordprocessingDocument lWord = WordprocessingDocument.Open(lNew, false))
                {
                    Body lBody = lWord.MainDocumentPart.Document.Body;
                    // Replaced fields keep the bold label and the trailing ".". The simple field's
                    // paragraph becomes just "Bayern". The untouched field's code text counts in
                    // InnerText, which gives "Frei $Other$.".
                    Assert.Equal(new[] { "Standort MEG-7.", "Bayern", "in Adorf.", "Frei $Other$." }, lBody.Descendants<Paragraph>().Select(p => p.InnerText));
                    // Only the unlisted field keeps a FieldCode; the codes of the replaced fields
                    // are gone.
                    Assert.Equal("$Other$", lBody.Descendants<FieldCode>().Single().Text);
                    // The template's table and run formatting stay.
                    Assert.Equal("in Adorf.", lBody.Descendants<TableCell>().Single().InnerText);
                    // Bold sits in RunProperties inside the label run, so Parent.Parent is the run
                    // whose text is "Frei ".
                    Assert.True(lBody.Descendants<Bold>().Any(b => b.Parent.Parent.InnerText == "Frei "));
                }
                // A missing template gives false, and no output file is created.
                Assert.False(XControllerOfficeExport.FillWordFields(Path.Combine(lDb.Folder, "missing.docx"), lMakros, Path.Combine(lDb.Folder, "none.docx")));
                Assert.False(File.Exists(Path.Combine(lDb.Folder, "none.docx")));
            }
        }

        [Fact]
        public void SiteInspectionDataComesFromTheLatestReportsMilestoneItems()
        {
            using (TestDatabase lDb = new TestDatabase())
            using (Entities lContext = lDb.Stationary())
            {
                // Objects are saved in dependency order, so each SaveChanges supplies the ID the
                // next object needs.
                Project lProject = new Project { ProjectShort = "SK-12" };
                Folder lFolder = new Folder { FolderShort = "F" };
                ReportCollection lCollection = new ReportCollection { CollectionShort = "K1" };
                lContext.Projects.Add(lProject);
                lContext.SaveChanges();
                lFolder.ProjectID = lProject.ProjectID;
                lContext.Folders.Add(lFolder);
                lContext.SaveChanges();
                lCollection.FolderID = lFolder.FolderID;
                lContext.ReportCollections.Add(lCollection);
                lContext.SaveChanges();

                // The attributes are keyed by their short names, which lOption and lValue look up.
                Dictionary<string, Attribute> lAttributes = new[] { "Meilenstein", "MEG_ID", "Bundesland", "Kreise / Landkreis", "Gemeinden", "Flur", "Flurstück", "Latitude", "Longitude", "Strom-Netzbetreiber" }
                    .ToDictionary(s => s, s => lContext.Attributes.Add(new Attribute { AttributeShort = s, AttributeLong = s }));
                lContext.SaveChanges();
                // Every option's long name is its short name plus " lang". The expectations show
                // which name each field uses: "BY lang" for the state, and the short "LK Hof" for
                // the district.
                Func<string, string, AttributeOption> lOption = (aAttribute, aShort) => lContext.AttributeOptions.Add(new AttributeOption { AttributeID = lAttributes[aAttribute].AttributeID, AttributeOptionShort = aShort, AttributeOptionLong = aShort + " lang" });
                AttributeOption lMev = lOption("Meilenstein", "MEV_status"), lGrunddaten = lOption("Meilenstein", "Grunddaten_Kandidat"), lStatus = lOption("Meilenstein", "Kandidat_Status"), lStrom = lOption("Meilenstein", "Anfrage_Anbindung_(Strom)");
                AttributeOption lBayern = lOption("Bundesland", "BY"), lKreis = lOption("Kreise / Landkreis", "LK Hof");
                lContext.SaveChanges();

                // A report with the given code is taken from the tracked Local set or added, so
                // all "002" items share one report. Saving at once gives the report and the item
                // their IDs.
                Func<string, ReportItem> lItem = aCode =>
                {
                    Report lReport = lContext.Reports.Local.FirstOrDefault(s => s.ReportCode == aCode) ?? lContext.Reports.Add(new Report { ReportCollectionID = lCollection.ReportCollectionID, ReportCode = aCode });
                    lContext.SaveChanges();
                    ReportItem lNewItem = lContext.ReportItems.Add(new ReportItem { ReportID = lReport.ReportID });
                    lContext.SaveChanges();
                    return lNewItem;
                };
                // A value points either to an option through AttributeOptionID or holds plain text
                // in Value.
                Action<ReportItem, string, int?, string> lValue = (aItem, aAttribute, aOptionId, aText) => lContext.Set<ReportItemAttributeValue>().Add(new ReportItemAttributeValue { ReportItemID = aItem.ReportItemID, AttributeID = lAttributes[aAttribute].AttributeID, AttributeOptionID = aOptionId, Value = aText });

                // Report "001" holds an older MEV item whose MEG_ID is "alt". The expected "MEG-7"
                // comes from report "002".
                ReportItem lOld = lItem("001");
                lValue(lOld, "Meilenstein", lMev.AttributeOptionID, null);
                lValue(lOld, "MEG_ID", null, "alt");
                ReportItem lMevItem = lItem("002");
                lValue(lMevItem, "Meilenstein", lMev.AttributeOptionID, null);
                lValue(lMevItem, "MEG_ID", null, "MEG-7");
                lValue(lMevItem, "Bundesland", lBayern.AttributeOptionID, null);
                ReportItem lGrundItem = lItem("002");
                // The Grunddaten milestone and the district are given as option IDs written into
                // Value text, not through AttributeOptionID.
                lValue(lGrundItem, "Meilenstein", null, lGrunddaten.AttributeOptionID.ToString());
                lValue(lGrundItem, "Kreise / Landkreis", null, lKreis.AttributeOptionID.ToString());
                lValue(lGrundItem, "Gemeinden", null, "Adorf");
                lValue(lGrundItem, "Flur", null, "3");
                lValue(lGrundItem, "Flurstück", null, "120");
                lValue(lGrundItem, "Latitude", null, "50.3");
                lValue(lGrundItem, "Longitude", null, "11.9");
                ReportItem lStatusItem = lItem("002");
                lValue(lStatusItem, "Meilenstein", lStatus.AttributeOptionID, null);
                // A contact row on the Kandidat_Status item; its company, name and mail are
                // expected joined by "\n" in that order.
                lContext.InvolvedEntities.Add(new InvolvedEntity { ReportItemID = lStatusItem.ReportItemID, InvolvedCompanyLong = "Funk GmbH", InvolvedLongName = "Eva Berg", InvolvedMail = "eva@funk.example" });
                ReportItem lStromItem = lItem("002");
                lValue(lStromItem, "Meilenstein", lStrom.AttributeOptionID, null);
                lValue(lStromItem, "Strom-Netzbetreiber", null, "Netz Hof");
                lContext.SaveChanges();

                // A second context makes the values come from the database, not from entities
                // tracked by lContext.
                using (Entities lReading = lDb.Stationary())
                {
                    // MakroList's tuples become a dictionary from field code to value.
                    Dictionary<string, string> lFields = SELRAZO_Reporting.GetSELRAZOSiteInspectionData(lDb.Environment, lReading, lCollection.ReportCollectionID).MakroList.ToDictionary(s => s.Item1, s => s.Item2);
                    Assert.Equal("MEG-7", lFields["$MEV_Name$"]);
                    Assert.Equal("SK-12", lFields["$Name_Suchkreis$"]);
                    Assert.Equal("BY lang", lFields["$Bundesland$"]);
                    Assert.Equal("LK Hof", lFields["$Landkreis$"]);
                    Assert.Equal("Adorf", lFields["$Gemeinde$"]);
                    // Flur "3" and Flurstück "120" are expected joined by one space.
                    Assert.Equal("3 120", lFields["$Flur_Flurstuecks_Nr$"]);
                    // Latitude and longitude are expected with the prefixes "Nord: " and " Ost: ".
                    Assert.Equal("Nord: 50.3 Ost: 11.9", lFields["$IST_Koordinaten_Standortbegehung_Formattted$"]);
                    // The title joins "Kandidat " with the collection's short name "K1".
                    Assert.Equal("Kandidat K1", lFields["$IST_Koordinaten_Standortbegehung_Title$"]);
                    Assert.Equal("Funk GmbH\nEva Berg\neva@funk.example", lFields["$Ansprechpartner_MIG$"]);
                    Assert.Equal("Netz Hof", lFields["$Netzbetreiber$"]);

                    Action lUnknown = () => SELRAZO_Reporting.GetSELRAZOSiteInspectionData(lDb.Environment, lReading, 999);
                    // Assert.Throws matches the exact type, so an unknown collection ID must raise
                    // Exception itself, not a subclass.
                    Assert.Throws<Exception>(lUnknown);
                }
            }
        }

        [Fact]
        public void ExportToExcelWritesTheTableRowsAsCells()
        {
            using (TestDatabase lDb = new TestDatabase())
            {
                DataTable lTable = new DataTable();
                lTable.Columns.Add("Label");
                // An object column lets one column hold a string, an int and DBNull.
                lTable.Columns.Add("Value", typeof(object));
                lTable.Rows.Add("Bezeichnung", "Angaben");
                lTable.Rows.Add("Höhe Funkmast (in m)", 42);
                lTable.Rows.Add("Gemarkung", DBNull.Value);
                string lPath = Path.Combine(lDb.Folder, "kandidat.xlsx");

                Assert.True(SELRAZO_Reporting.ExportToExcel(lTable, lPath));

                using (FileStream lStream = File.OpenRead(lPath))
                using (IExcelDataReader lReader = ExcelReaderFactory.CreateReader(lStream))
                {
                    List<object[]> lRows = new List<object[]>();
                    while (lReader.Read())
                        lRows.Add(new[] { lReader.GetValue(0), lReader.GetValue(1) });
                    Assert.Equal(new[] { new object[] { "Bezeichnung", "Angaben" }, new object[] { "Höhe Funkmast (in m)", 42d }, new object[] { "Gemarkung", null } }, lRows);
                }
                // A null table gives false.
                Assert.False(SELRAZO_Reporting.ExportToExcel(null, Path.Combine(lDb.Folder, "none.xlsx")));
            }
        }

        [Fact]
        public void TheSqlServerExportsEndInFalseOnTheStationaryDatabase()
        {
            using (TestDatabase lDb = new TestDatabase())
            using (Entities lContext = lDb.Stationary())
            {
                string lPath = Path.Combine(lDb.Folder, "kandidat.xlsx");
                // On the Stationary database both exports return false, and no file appears at
                // lPath.
                Assert.False(SELRAZO_Reporting.ExportKandidat(1, lPath, lContext));
                Assert.False(SELRAZO_Reporting.ExportRohdaten(lContext));
                Assert.False(File.Exists(lPath));
            }
        }
    }
}
