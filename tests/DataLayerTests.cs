/*
 * Checks the data layer against a real database file. A Project, Folder and ReportCollection chain
 * is saved through one Entities context and read back through a second. Get_Entities is expected
 * to return null for a path with no file, and the MIG site inspection data is expected to label
 * coordinates and drop blank ones.
 */
using System.Data.Entity;
using System.IO;
using System.Linq;
using Gartetix.GartetixX.Data;
using GartetixXdata.DataInterface.MIG;
using Xunit;

namespace Gartetix.GartetixX.DataIO.Tests
{
    public class DataLayerTests
    {
        [Fact]
        public void CreatedDatabaseStoresAGraphThatGetEntitiesReadsBack()
        {
            using (TestDatabase lDb = new TestDatabase())
            {
                string lPath = lDb.CreateDatabase("export.sdf", SqlConstants.ExportPassword);
                using (Entities lContext = XDatabaseGenerator.Get_Entities(lPath, SqlConstants.ExportPassword))
                {
                    Project lProject = new Project { ProjectShort = "P", ProjectNumber = 7 };
                    lContext.Projects.Add(lProject);
                    // Saving here fills the generated ProjectID, which the folder needs as its
                    // foreign key; FolderID is filled the same way before the collection is added.
                    lContext.SaveChanges();
                    Folder lFolder = new Folder { ProjectID = lProject.ProjectID, FolderShort = "F" };
                    lContext.Folders.Add(lFolder);
                    lContext.SaveChanges();
                    lContext.ReportCollections.Add(new ReportCollection { FolderID = lFolder.FolderID, CollectionShort = "RC" });
                    lContext.SaveChanges();
                }

                // A second context reads from the file rather than from objects the first one
                // tracked, so the asserts prove the rows were stored.
                using (Entities lContext = XDatabaseGenerator.Get_Entities(lPath, SqlConstants.ExportPassword))
                {
                    // Include loads the folder and its project in the same query; Single also
                    // checks that exactly one collection was stored.
                    ReportCollection lCollection = lContext.ReportCollections.Include(s => s.Folder.Project).Single();
                    Assert.Equal("F", lCollection.Folder.FolderShort);
                    Assert.Equal(7, lCollection.Folder.Project.ProjectNumber);
                }
            }
        }

        [Fact]
        public void GetEntitiesGivesNullForAMissingFile()
        {
            // A fresh Guid in the name makes sure no such file exists.
            Assert.Null(XDatabaseGenerator.Get_Entities(Path.Combine(Path.GetTempPath(), "missing-" + System.Guid.NewGuid() + ".sdf"), SqlConstants.ExportPassword));
        }

        [Fact]
        public void SiteInspectionCoordinatesAreLabelledAndBlanksDropped()
        {
            // Breitband is a single space, so whitespace counts as blank; Strom sets only its east
            // value.
            MIGSiteInspectionData lData = new MIGSiteInspectionData { IST_Koordinaten_Standortbegehung_Latitude = "52.52", IST_Koordinaten_Standortbegehung_Longitude = "13.40", Geographische_Daten_AP_Strom_E = "8.1", Geographische_Daten_AP_Breitband_N = " " };
            Assert.Equal("Nord: 52.52 Ost: 13.40", lData.IST_Koordinaten_Standortbegehung_Formattted);
            Assert.Equal("Ost: 8.1", lData.Geographische_Daten_AP_Strom_Formatted);
            Assert.Equal("", lData.Geographische_Daten_AP_Breitband_Formatted);
        }
    }
}
