/*
 * Turns candidate and search-area attribute data into Excel workbooks, and gathers the fields of a
 * site inspection report into a data object. Three SQL batches held as constants each first
 * rewrite numeric attribute values into option references and then select labelled rows. The table
 * builders run them on the database connection underneath the Entity Framework context and load
 * the result into a DataTable, which ExportToExcel writes cell by cell into a new workbook.
 * GetSELRAZOSiteInspectionData works through the entity model instead: it picks the newest report
 * of a collection and fills each output field from the first report item tagged with the matching
 * milestone.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using Gartetix.GartetixX.Data;
using Attribute = Gartetix.GartetixX.Data.Attribute;


namespace Gartetix.GartetixX.DataIO {
    /// <summary>
    /// Every member is static and the class keeps no state between calls. The export methods depend
    /// on the private table builders, which run the SQL constants below.
    /// </summary>
    public class SELRAZO_Reporting {

        #region Export to EXCEL
        #region SQL Pivot Tables
#pragma warning disable format
#pragma warning disable IDE0055  // Formatting rule
        /// <summary>
        /// Builds the label/value sheet for one candidate collection; string.Format fills {0} with
        /// the collection ID. After the leading UPDATE, 21 UNION branches each yield at most one
        /// row of ordinal, label and value. A branch whose filter finds nothing leaves its ordinal
        /// out, so the sheet simply lacks that line. The final order by 1 sorts by ordinal, which
        /// puts the header row (1), the only branch without FROM, first. In branches 13 to 19 and
        /// 21 the rest of the line after '' is an SQL comment, so the value is empty and any
        /// attribute value of the collection satisfies the branch.
        /// </summary>
        private const string        KandidatTableSQL    = "update ReportItemAttributeValues set AttributeOptionID = [Value] where Attributeid in (select AttributeID from attributes where attributedatatype in (0, 1, 9)) and IsNumeric([Value]+ '.e0')=1 and [Value] in (select AttributeOptionID from AttributeOptions);" +
@"
select 1," + "'Bezeichnung','Angaben'" +@"
union
select top(1) 2," + "'Suchkreis ID' , Projects.ProjectShort" + @"
from reportitemattributevalues 
left join Attributes on reportitemattributevalues.AttributeID = Attributes.AttributeID 
left join AttributeOptions on reportitemattributevalues.AttributeOptionID = AttributeOptions.AttributeOptionID 
left join ReportItems on reportitemattributevalues.ReportItemID = ReportItems.ReportItemID 
left join ReportItemStatus on ReportItems.ItemStatusID = ReportItemStatus.ItemStatusID 
left join Reports on ReportItems.ReportID = Reports.ReportID 
left join ReportCollections on ReportCollections.ReportCollectionID = Reports.ReportCollectionID 
left join Folders on ReportCollections.FolderID = Folders.FolderID 
left join Projects on Projects.ProjectID = Folders.ProjectID 
where ReportCollections.ReportCollectionID = {0}
union
select top(1) 3," + "'Suchkreis Name', Projects.ProjectLong" + @"
from reportitemattributevalues 
left join Attributes on reportitemattributevalues.AttributeID = Attributes.AttributeID 
left join AttributeOptions on reportitemattributevalues.AttributeOptionID = AttributeOptions.AttributeOptionID 
left join ReportItems on reportitemattributevalues.ReportItemID = ReportItems.ReportItemID 
left join ReportItemStatus on ReportItems.ItemStatusID = ReportItemStatus.ItemStatusID 
left join Reports on ReportItems.ReportID = Reports.ReportID 
left join ReportCollections on ReportCollections.ReportCollectionID = Reports.ReportCollectionID 
left join Folders on ReportCollections.FolderID = Folders.FolderID 
left join Projects on Projects.ProjectID = Folders.ProjectID 
where ReportCollections.ReportCollectionID = {0}
union
select top(1) 4," + "'ehem. Kennung – Vln_zone', reportitemattributevalues.[Value]" + @"
from reportitemattributevalues 
left join Attributes on reportitemattributevalues.AttributeID = Attributes.AttributeID 
left join AttributeOptions on reportitemattributevalues.AttributeOptionID = AttributeOptions.AttributeOptionID 
left join ReportItems on reportitemattributevalues.ReportItemID = ReportItems.ReportItemID 
left join ReportItemStatus on ReportItems.ItemStatusID = ReportItemStatus.ItemStatusID 
left join Reports on ReportItems.ReportID = Reports.ReportID 
left join ReportCollections on ReportCollections.ReportCollectionID = Reports.ReportCollectionID 
left join Folders on ReportCollections.FolderID = Folders.FolderID 
left join Projects on Projects.ProjectID = Folders.ProjectID 
where ReportCollections.ReportCollectionID = {0}
and AttributeShort = 'Vln_zone'
union
select top(1) 5," + "'Bearbeiter', EmployeeProjectDatas.EmployeeShort" + @"
from reportitemattributevalues 
left join Attributes on reportitemattributevalues.AttributeID = Attributes.AttributeID 
left join AttributeOptions on reportitemattributevalues.AttributeOptionID = AttributeOptions.AttributeOptionID 
left join ReportItems on reportitemattributevalues.ReportItemID = ReportItems.ReportItemID 
left join ReportItemStatus on ReportItems.ItemStatusID = ReportItemStatus.ItemStatusID 
left join Reports on ReportItems.ReportID = Reports.ReportID 
left join ReportCollections on ReportCollections.ReportCollectionID = Reports.ReportCollectionID 
left join Folders on ReportCollections.FolderID = Folders.FolderID 
left join Projects on Projects.ProjectID = Folders.ProjectID 
left join InvolvedEntities on ReportItems.ReportItemID = InvolvedEntities.ReportItemID
left join EmployeeProjectDatas on EmployeeProjectDatas.EmployeeProjectDataID = InvolvedEntities.EmployeeProjectDataID
left join CompanyProjectDatas on EmployeeProjectDatas.CompanyProjectDataID = CompanyProjectDatas.CompanyProjectDataID
where ReportCollections.ReportCollectionID = {0}
and EmployeeProjectDatas.EmployeeShort is not null
union
select top(1) 6," + "'Datum', reportitemattributevalues.[Value]" + @"
from reportitemattributevalues 
left join Attributes on reportitemattributevalues.AttributeID = Attributes.AttributeID 
left join AttributeOptions on reportitemattributevalues.AttributeOptionID = AttributeOptions.AttributeOptionID 
left join ReportItems on reportitemattributevalues.ReportItemID = ReportItems.ReportItemID 
left join ReportItemStatus on ReportItems.ItemStatusID = ReportItemStatus.ItemStatusID 
left join Reports on ReportItems.ReportID = Reports.ReportID 
left join ReportCollections on ReportCollections.ReportCollectionID = Reports.ReportCollectionID 
left join Folders on ReportCollections.FolderID = Folders.FolderID 
left join Projects on Projects.ProjectID = Folders.ProjectID 
where ReportCollections.ReportCollectionID = {0}
and AttributeShort = 'SK Übergabe - Startpunkt'
union
select top(1) 7," + "'Kandidat Bezeichnung', ReportCollections.CollectionShort" + @"
from reportitemattributevalues 
left join Attributes on reportitemattributevalues.AttributeID = Attributes.AttributeID 
left join AttributeOptions on reportitemattributevalues.AttributeOptionID = AttributeOptions.AttributeOptionID 
left join ReportItems on reportitemattributevalues.ReportItemID = ReportItems.ReportItemID 
left join ReportItemStatus on ReportItems.ItemStatusID = ReportItemStatus.ItemStatusID 
left join Reports on ReportItems.ReportID = Reports.ReportID 
left join ReportCollections on ReportCollections.ReportCollectionID = Reports.ReportCollectionID 
where ReportCollections.ReportCollectionID = {0}
union
select top(1) 8," + "'Kand. Koordinaten Dezimalgrad (N)', reportitemattributevalues.[Value]" + @"
from reportitemattributevalues 
left join Attributes on reportitemattributevalues.AttributeID = Attributes.AttributeID 
left join AttributeOptions on reportitemattributevalues.AttributeOptionID = AttributeOptions.AttributeOptionID 
left join ReportItems on reportitemattributevalues.ReportItemID = ReportItems.ReportItemID 
left join ReportItemStatus on ReportItems.ItemStatusID = ReportItemStatus.ItemStatusID 
left join Reports on ReportItems.ReportID = Reports.ReportID 
left join ReportCollections on ReportCollections.ReportCollectionID = Reports.ReportCollectionID 
left join Folders on ReportCollections.FolderID = Folders.FolderID 
left join Projects on Projects.ProjectID = Folders.ProjectID 
where ReportCollections.ReportCollectionID = {0}
and AttributeShort = 'Latitude'
union
select top(1) 9," + "'Kand. Koordinaten Dezimalgrad (E)', reportitemattributevalues.[Value]" + @"
from reportitemattributevalues 
left join Attributes on reportitemattributevalues.AttributeID = Attributes.AttributeID 
left join AttributeOptions on reportitemattributevalues.AttributeOptionID = AttributeOptions.AttributeOptionID 
left join ReportItems on reportitemattributevalues.ReportItemID = ReportItems.ReportItemID 
left join ReportItemStatus on ReportItems.ItemStatusID = ReportItemStatus.ItemStatusID 
left join Reports on ReportItems.ReportID = Reports.ReportID 
left join ReportCollections on ReportCollections.ReportCollectionID = Reports.ReportCollectionID 
left join Folders on ReportCollections.FolderID = Folders.FolderID 
left join Projects on Projects.ProjectID = Folders.ProjectID 
where ReportCollections.ReportCollectionID = {0}
and AttributeShort = 'Longitude'
union
select top(1) 10," + "'Höhe Funkmast (in m)', reportitemattributevalues.[Value]" + @"
from reportitemattributevalues 
left join Attributes on reportitemattributevalues.AttributeID = Attributes.AttributeID 
left join AttributeOptions on reportitemattributevalues.AttributeOptionID = AttributeOptions.AttributeOptionID 
left join ReportItems on reportitemattributevalues.ReportItemID = ReportItems.ReportItemID 
left join ReportItemStatus on ReportItems.ItemStatusID = ReportItemStatus.ItemStatusID 
left join Reports on ReportItems.ReportID = Reports.ReportID 
left join ReportCollections on ReportCollections.ReportCollectionID = Reports.ReportCollectionID 
left join Folders on ReportCollections.FolderID = Folders.FolderID 
left join Projects on Projects.ProjectID = Folders.ProjectID 
where ReportCollections.ReportCollectionID = {0}
and AttributeShort = 'Höhe Funkmast (in m)'
union
select top(1) 11," + "'Bundesland', reportitemattributevalues.[Value]" + @"
from reportitemattributevalues 
left join Attributes on reportitemattributevalues.AttributeID = Attributes.AttributeID 
left join AttributeOptions on reportitemattributevalues.AttributeOptionID = AttributeOptions.AttributeOptionID 
left join ReportItems on reportitemattributevalues.ReportItemID = ReportItems.ReportItemID 
left join ReportItemStatus on ReportItems.ItemStatusID = ReportItemStatus.ItemStatusID 
left join Reports on ReportItems.ReportID = Reports.ReportID 
left join ReportCollections on ReportCollections.ReportCollectionID = Reports.ReportCollectionID 
left join Folders on ReportCollections.FolderID = Folders.FolderID 
left join Projects on Projects.ProjectID = Folders.ProjectID 
where ReportCollections.ReportCollectionID = {0}
and AttributeShort = 'Bundesland'
union
select top(1) 12," + "'Gemeinde', reportitemattributevalues.[Value]" + @"
from reportitemattributevalues 
left join Attributes on reportitemattributevalues.AttributeID = Attributes.AttributeID 
left join AttributeOptions on reportitemattributevalues.AttributeOptionID = AttributeOptions.AttributeOptionID 
left join ReportItems on reportitemattributevalues.ReportItemID = ReportItems.ReportItemID 
left join ReportItemStatus on ReportItems.ItemStatusID = ReportItemStatus.ItemStatusID 
left join Reports on ReportItems.ReportID = Reports.ReportID 
left join ReportCollections on ReportCollections.ReportCollectionID = Reports.ReportCollectionID 
left join Folders on ReportCollections.FolderID = Folders.FolderID 
left join Projects on Projects.ProjectID = Folders.ProjectID 
where ReportCollections.ReportCollectionID = {0}
and AttributeShort = 'Gemeinden'
union
select top(1) 13," + "'Gemarkung', ''--reportitemattributevalues.[Value]" + @"
from reportitemattributevalues 
left join Attributes on reportitemattributevalues.AttributeID = Attributes.AttributeID 
left join AttributeOptions on reportitemattributevalues.AttributeOptionID = AttributeOptions.AttributeOptionID 
left join ReportItems on reportitemattributevalues.ReportItemID = ReportItems.ReportItemID 
left join ReportItemStatus on ReportItems.ItemStatusID = ReportItemStatus.ItemStatusID 
left join Reports on ReportItems.ReportID = Reports.ReportID 
left join ReportCollections on ReportCollections.ReportCollectionID = Reports.ReportCollectionID 
left join Folders on ReportCollections.FolderID = Folders.FolderID 
left join Projects on Projects.ProjectID = Folders.ProjectID 
where ReportCollections.ReportCollectionID = {0}
--and AttributeShort = 'Gemarkung'
union
select top(1) 14," + "'Flur', ''--reportitemattributevalues.[Value]" + @"
from reportitemattributevalues 
left join Attributes on reportitemattributevalues.AttributeID = Attributes.AttributeID 
left join AttributeOptions on reportitemattributevalues.AttributeOptionID = AttributeOptions.AttributeOptionID 
left join ReportItems on reportitemattributevalues.ReportItemID = ReportItems.ReportItemID 
left join ReportItemStatus on ReportItems.ItemStatusID = ReportItemStatus.ItemStatusID 
left join Reports on ReportItems.ReportID = Reports.ReportID 
left join ReportCollections on ReportCollections.ReportCollectionID = Reports.ReportCollectionID 
left join Folders on ReportCollections.FolderID = Folders.FolderID 
left join Projects on Projects.ProjectID = Folders.ProjectID 
where ReportCollections.ReportCollectionID = {0}
--and AttributeShort = 'Flur'
union
select top(1) 15," + "'Flurstück', ''--reportitemattributevalues.[Value]" + @"
from reportitemattributevalues 
left join Attributes on reportitemattributevalues.AttributeID = Attributes.AttributeID 
left join AttributeOptions on reportitemattributevalues.AttributeOptionID = AttributeOptions.AttributeOptionID 
left join ReportItems on reportitemattributevalues.ReportItemID = ReportItems.ReportItemID 
left join ReportItemStatus on ReportItems.ItemStatusID = ReportItemStatus.ItemStatusID 
left join Reports on ReportItems.ReportID = Reports.ReportID 
left join ReportCollections on ReportCollections.ReportCollectionID = Reports.ReportCollectionID 
left join Folders on ReportCollections.FolderID = Folders.FolderID 
left join Projects on Projects.ProjectID = Folders.ProjectID 
where ReportCollections.ReportCollectionID = {0}
--and AttributeShort = 'Flurstück'
union
select top(1) 16," + "'Anschlusspunkt Strom Koordinaten (N)', ''--reportitemattributevalues.[Value]" + @"
from reportitemattributevalues 
left join Attributes on reportitemattributevalues.AttributeID = Attributes.AttributeID 
left join AttributeOptions on reportitemattributevalues.AttributeOptionID = AttributeOptions.AttributeOptionID 
left join ReportItems on reportitemattributevalues.ReportItemID = ReportItems.ReportItemID 
left join ReportItemStatus on ReportItems.ItemStatusID = ReportItemStatus.ItemStatusID 
left join Reports on ReportItems.ReportID = Reports.ReportID 
left join ReportCollections on ReportCollections.ReportCollectionID = Reports.ReportCollectionID 
left join Folders on ReportCollections.FolderID = Folders.FolderID 
left join Projects on Projects.ProjectID = Folders.ProjectID 
where ReportCollections.ReportCollectionID = {0}
--and AttributeShort = 'Anschlusspunkt Strom Koordinaten (N)'
union
select top(1) 17," + "'Anschlusspunkt Strom Koordinaten (E)', ''--reportitemattributevalues.[Value]" + @"
from reportitemattributevalues 
left join Attributes on reportitemattributevalues.AttributeID = Attributes.AttributeID 
left join AttributeOptions on reportitemattributevalues.AttributeOptionID = AttributeOptions.AttributeOptionID 
left join ReportItems on reportitemattributevalues.ReportItemID = ReportItems.ReportItemID 
left join ReportItemStatus on ReportItems.ItemStatusID = ReportItemStatus.ItemStatusID 
left join Reports on ReportItems.ReportID = Reports.ReportID 
left join ReportCollections on ReportCollections.ReportCollectionID = Reports.ReportCollectionID 
left join Folders on ReportCollections.FolderID = Folders.FolderID 
left join Projects on Projects.ProjectID = Folders.ProjectID 
where ReportCollections.ReportCollectionID = {0}
--and AttributeShort = 'Anschlusspunkt Strom Koordinaten (E)'
union
select top(1) 18," + "'Anschlusspunkt Glasfaser Koordinaten (N)', ''--reportitemattributevalues.[Value]" + @"
from reportitemattributevalues 
left join Attributes on reportitemattributevalues.AttributeID = Attributes.AttributeID 
left join AttributeOptions on reportitemattributevalues.AttributeOptionID = AttributeOptions.AttributeOptionID 
left join ReportItems on reportitemattributevalues.ReportItemID = ReportItems.ReportItemID 
left join ReportItemStatus on ReportItems.ItemStatusID = ReportItemStatus.ItemStatusID 
left join Reports on ReportItems.ReportID = Reports.ReportID 
left join ReportCollections on ReportCollections.ReportCollectionID = Reports.ReportCollectionID 
left join Folders on ReportCollections.FolderID = Folders.FolderID 
left join Projects on Projects.ProjectID = Folders.ProjectID 
where ReportCollections.ReportCollectionID = {0}
--and AttributeShort = 'Anschlusspunkt Glasfaser Koordinaten (N)'
union
select top(1) 19," + "'Anschlusspunkt Glasfaser Koordinaten (E)', ''--reportitemattributevalues.[Value]" + @"
from reportitemattributevalues 
left join Attributes on reportitemattributevalues.AttributeID = Attributes.AttributeID 
left join AttributeOptions on reportitemattributevalues.AttributeOptionID = AttributeOptions.AttributeOptionID 
left join ReportItems on reportitemattributevalues.ReportItemID = ReportItems.ReportItemID 
left join ReportItemStatus on ReportItems.ItemStatusID = ReportItemStatus.ItemStatusID 
left join Reports on ReportItems.ReportID = Reports.ReportID 
left join ReportCollections on ReportCollections.ReportCollectionID = Reports.ReportCollectionID 
left join Folders on ReportCollections.FolderID = Folders.FolderID 
left join Projects on Projects.ProjectID = Folders.ProjectID 
where ReportCollections.ReportCollectionID = {0}
--and AttributeShort = 'Anschlusspunkt Glasfaser Koordinaten (E)'
union
select top(1) 20," + "'Eigentümer (ET)', reportitemattributevalues.[Value]" + @"
from reportitemattributevalues 
left join Attributes on reportitemattributevalues.AttributeID = Attributes.AttributeID 
left join AttributeOptions on reportitemattributevalues.AttributeOptionID = AttributeOptions.AttributeOptionID 
left join ReportItems on reportitemattributevalues.ReportItemID = ReportItems.ReportItemID 
left join ReportItemStatus on ReportItems.ItemStatusID = ReportItemStatus.ItemStatusID 
left join Reports on ReportItems.ReportID = Reports.ReportID 
left join ReportCollections on ReportCollections.ReportCollectionID = Reports.ReportCollectionID 
left join Folders on ReportCollections.FolderID = Folders.FolderID 
left join Projects on Projects.ProjectID = Folders.ProjectID 
where (ReportCollections.ReportCollectionID = {0} and AttributeShort = 'Grundstück Eigentümer')
union
select top(1) 21," + "'ET Anschrift', ''--reportitemattributevalues.[Value]" + @"
from reportitemattributevalues 
left join Attributes on reportitemattributevalues.AttributeID = Attributes.AttributeID 
left join AttributeOptions on reportitemattributevalues.AttributeOptionID = AttributeOptions.AttributeOptionID 
left join ReportItems on reportitemattributevalues.ReportItemID = ReportItems.ReportItemID 
left join ReportItemStatus on ReportItems.ItemStatusID = ReportItemStatus.ItemStatusID 
left join Reports on ReportItems.ReportID = Reports.ReportID 
left join ReportCollections on ReportCollections.ReportCollectionID = Reports.ReportCollectionID 
left join Folders on ReportCollections.FolderID = Folders.FolderID 
left join Projects on Projects.ProjectID = Folders.ProjectID 
where ReportCollections.ReportCollectionID = {0}
--and AttributeShort = 'ET Anschrift'
order by 1";
        /// <summary>
        /// Builds one row per candidate collection: its name contains Kandidat, its project name
        /// does not contain Vorlage, and neither item nor collection is deleted. A literal header
        /// row is joined by UNION, so every header literal must keep the position of its data
        /// expression. Each candidate value row is paired with the values of the search-area
        /// overview collection in the same folder, and NOT IN drops pairs that have no overview
        /// attribute. HAVING keeps only the candidate's report with the highest ReportCode. Five
        /// chained PIVOTs spread out own values, overview values, both sets of change dates and,
        /// keyed by the overview's Meilenstein, its due dates.
        /// </summary>
        private const string        KandidatenRohdatenTableSQL  = "update ReportItemAttributeValues set AttributeOptionID = [Value] where Attributeid in (select AttributeID from attributes where attributedatatype in (0, 1, 9)) and IsNumeric([Value]+ '.e0')=1 and [Value] in (select AttributeOptionID from AttributeOptions);" +
@"
--rohdaten suchkreise mit kandidat
Select 'CollectionLong', 'CollectionShort', 'FolderShort', 'FolderLong', 'ProjectShort', 'ProjectLong'," +
"'Zuständiger', " +
@"
" + "'MEG_status'," + " 'MEG_status Date'," +
" " + "'Longitude'," + " 'Longitude Grad', 'Longitude Minuten', 'Longitude Sekunden'," + " 'Longitude Date'," +
" " + "'Latitude'," + " 'Latitude Grad', 'Latitude Minuten', 'Latitude Sekunden'," + " 'Latitude Date'," +
" " + "'Ort'," + " 'Ort Date'," +
" " + "'Priorisierung Sto-P'," + " 'Priorisierung Sto-P Date'," +
" " + "'Forecast Kandidat'," + " 'Forecast Kandidat Date'," +
@"
" + "'MEG_ID'," + " 'MEG_ID Date'," +
" " + "'SK Übergabe - Startpunkt'," + " 'SK Übergabe - Startpunkt Date'," +
" " + "'Vln_zone'," + " 'Vln_zone Date'," +
" " + "'Bundesland'," + " 'Bundesland Date'," +
" " + "'Kreise / Landkreis'," + " 'Kreise / Landkreis Date'," +
@"
" + "'MEV_status'," + "'MEV_status Date'," +
" " + "'Gemeinden'," + "'Gemeinden Date'," + " " + "'MNB - Bewertung'," + "'MNB - Bewertung Date'," +
" " + "'MNB Bew. DT'," + "'MNB Bew. DT Date'," +
" " + "'MNB Bew. TEF'," + "'MNB Bew. TEF Date'," +
" " + "'MNB Bew. VF'," + "'MNB Bew. VF Date'," +
" " + "'MNB Status'," + "'MNB Status Date'," +
" " + "'SK_Angelegt'," + "'SK_Angelegt Date'," +
" " + "'Anzahl Haushalte [n]', 'Anzahl Haushalte [n] Date'," +
" " + "'davon unversorgt [km²]', 'davon unversorgt [km²] Date'," +
" " + "'davon unversorgt [n]', 'davon unversorgt [n] Date'," +
"" + "\r\n'Forecast VVA', 'Forecast VVA Date'," +
" " + "'Glasfaser-Betreiber',"+"'Glasfaser-Betreiber Date'," +
" " + "'Gründe_für_den_Abbruch'," + " 'Gründe_für_den_Abbruch Date'," +
" " + "'Grundstück Eigentümer'," + " 'Grundstück Eigentümer Date'," +
" " + "'Höhe Funkmast (in m)'," + " 'Höhe Funkmast (in m) Date'," +
"" + "\r\n'MEG Fläche [km²]', 'MEG Fläche [km²] Date'," +
" " + "'PLZ'," + " 'PLZ Date'," +
" " + "'Strom-Netzbetreiber'," + " 'Strom-Netzbetreiber Date'," +
@"
" + "'Erste_Kontakt_ET/Gemeinde Soll-Datum'," +
" " + "'Liegenschaft Soll-Datum'," +
" " + "'Planung_Gesamt Soll-Datum'," +
" " + "'STO-Begehung_Einladung_versendet Soll-Datum'," +
" " + "'Standortbegehung Soll-Datum'," +
@"
" + "'Kandidaten_an_FuPl_zur_Überprüfung_versendet_als_Punkt-Aufgabe Soll-Datum'," +
" " + "'RL_FuPl_Eignung Soll-Datum'," +
" " + "'STO-Planung_für_Mietvertrag_mit_ET Soll-Datum'," +
" " + "'UL_an_FM_als_Punkt Soll-Datum'," +
" " + "'STO-Planung_für_Vorvertrag_mit_MNB Soll-Datum'," +
@"
" + "'STO-Planung_für_den_Förderaufruf Soll-Datum'," +
" " + "'RL_Erste_Kontakt_ET/Gemeinde Soll-Datum'" +
@"
union
SELECT CollectionLong, CollectionShort,  FolderShort, FolderLong, ProjectShort, ProjectLong, MAX(EmployeeName)
, MAX([MEG_status]), CONVERT(VARCHAR,MAX([MEG_status Date]), 104)
, MAX([Longitude])
, CONVERT(VARCHAR, MAX(floor(cast(replace([Longitude], ',', '.') as decimal(38, 10)))))
, CONVERT(VARCHAR, MAX(floor(((cast(replace([Longitude], ',', '.') as decimal(38, 10)))%1.0)*60)))
, CONVERT(VARCHAR, MAX(floor(((((cast(replace([Longitude], ',', '.') as decimal(38, 10)))%1.0)*60)%1.0)*60)))
, CONVERT(VARCHAR, MAX([Longitude Date]), 104)
, MAX([Latitude])
, CONVERT(VARCHAR, MAX(floor(cast(replace([Latitude], ',', '.') as decimal(38, 10)))))
, CONVERT(VARCHAR, MAX(floor(((cast(replace([Latitude], ',', '.') as decimal(38, 10)))%1.0)*60)))
, CONVERT(VARCHAR, MAX(floor(((((cast(replace([Latitude], ',', '.') as decimal(38, 10)))%1.0)*60)%1.0)*60)))
, CONVERT(VARCHAR, MAX([Latitude Date]), 104)
, MAX([Ort]), CONVERT(VARCHAR,MAX([Ort Date]), 104)
, MAX([Priorisierung Sto-P]), CONVERT(VARCHAR,MAX([Priorisierung Sto-P Date]), 104)
, MAX([Forecast Kandidat]), CONVERT(VARCHAR,MAX([Forecast Kandidat Date]), 104)
, MAX([MEG_ID]), CONVERT(VARCHAR,MAX([MEG_ID Date]), 104)
, CONVERT(VARCHAR,MAX(cast([SK Übergabe - Startpunkt] as datetime)), 104), CONVERT(VARCHAR,MAX([SK Übergabe - Startpunkt Date]), 104)
, MAX([Vln_zone]), CONVERT(VARCHAR,MAX([Vln_zone Date]), 104)
, MAX([Bundesland]),CONVERT(VARCHAR, MAX([Bundesland Date]), 104)
, MAX([Kreise / Landkreis]), CONVERT(VARCHAR,MAX([Kreise / Landkreis Date]), 104)
, MAX([MEV_status]), CONVERT(VARCHAR,MAX([MEV_status Date]), 104), MAX([Gemeinden]), CONVERT(VARCHAR,MAX([Gemeinden Date]), 104)
, MAX([MNB - Bewertung]), CONVERT(VARCHAR,MAX([MNB - Bewertung Date]), 104)
, MAX([MNB Bew. DT]),CONVERT(VARCHAR, MAX([MNB Bew. DT Date]), 104)
, MAX([MNB Bew. TEF]), CONVERT(VARCHAR,MAX([MNB Bew. TEF Date]), 104)
, MAX([MNB Bew. VF]), CONVERT(VARCHAR,MAX([MNB Bew. VF Date]), 104)
, MAX([MNB Status]), CONVERT(VARCHAR,MAX([MNB Status Date]), 104)
, MAX([SK_Angelegt]), CONVERT(VARCHAR, MAX([SK_Angelegt Date]), 104)
, MAX([Anzahl Haushalte [n]]]), CONVERT(VARCHAR, MAX([Anzahl Haushalte [n]] Date]), 104)
, MAX([davon unversorgt [km²]]]), CONVERT(VARCHAR, MAX([davon unversorgt [km²]] Date]), 104)
, MAX([davon unversorgt [n]]]), CONVERT(VARCHAR, MAX([davon unversorgt [n]] Date]), 104)
, MAX([Forecast VVA]), CONVERT(VARCHAR, MAX([Forecast VVA Date]), 104)
, MAX([Glasfaser-Betreiber]), CONVERT(VARCHAR, MAX([Glasfaser-Betreiber Date]), 104)
, MAX([Gründe_für_den_Abbruch]), CONVERT(VARCHAR, MAX([Gründe_für_den_Abbruch Date]), 104)
, MAX([Grundstück Eigentümer]), CONVERT(VARCHAR, MAX([Grundstück Eigentümer Date]), 104)
, MAX([Höhe Funkmast (in m)]), CONVERT(VARCHAR, MAX([Höhe Funkmast (in m) Date]), 104)
, MAX([MEG Fläche [km²]]]), CONVERT(VARCHAR, MAX([MEG Fläche [km²]] Date]), 104)
, MAX([PLZ]), CONVERT(VARCHAR, MAX([PLZ Date]), 104)
, MAX([Strom-Netzbetreiber]), CONVERT(VARCHAR, MAX([Strom-Netzbetreiber Date]), 104)
,CONVERT(VARCHAR, MAX([Erste_Kontakt_ET/Gemeinde]), 104)
,CONVERT(VARCHAR, MAX([Liegenschaft]), 104)
,CONVERT(VARCHAR, MAX([Planung_Gesamt]), 104)
,CONVERT(VARCHAR, MAX([STO-Begehung_Einladung_versendet]), 104)
,CONVERT(VARCHAR, MAX([Standortbegehung]), 104)
,CONVERT(VARCHAR, MAX([Kandidaten_an_FuPl_zur_Überprüfung_versendet_als_Punkt-Aufgabe]), 104)
,CONVERT(VARCHAR, MAX([RL_FuPl_Eignung]), 104)
,CONVERT(VARCHAR, MAX([STO-Planung_für_Mietvertrag_mit_ET]), 104)
,CONVERT(VARCHAR, MAX([UL_an_FM_als_Punkt]), 104)
,CONVERT(VARCHAR, MAX([STO-Planung_für_Vorvertrag_mit_MNB]), 104)
,CONVERT(VARCHAR, MAX([STO-Planung_für_den_Förderaufruf]), 104)
,CONVERT(VARCHAR, MAX([RL_Erste_Kontakt_ET/Gemeinde]), 104)
FROM
(select ReportCollections.CollectionLong, ReportCollections.CollectionShort, FolderShort, FolderLong, ProjectShort, ProjectLong, Attributes.AttributeShort, (case when AttributeOptions.AttributeOptionShort is NULL then reportitemattributevalues.[Value] else AttributeOptions.AttributeOptionShort end) as AttributeValue,
	skria.AttributeShort" + " as AttributeShort2" + @", (case when skriao.AttributeOptionShort is NULL then skriav.[Value] else skriao.AttributeOptionShort end) as AttributeValue2, InvolvedEntities.DueDateIsToBe as DueDateIsToBe2, skriie.DueDateIsToBe, (EmployeeProjectDatas.EmployeeFirstName + ' ' + EmployeeProjectDatas.EmployeeLastName) as EmployeeName2, (skriepd.EmployeeFirstName + ' ' + skriepd.EmployeeLastName) as EmployeeName,
	skria.AttributeShort+' Date'" + " as AttributeShort4" + @", Attributes.AttributeShort+' Date'" + " as AttributeShort3" + @", ReportItemAttributeValues.LastModifiedDatePublic, skriav.LastModifiedDatePublic as LastModifiedDatePublic4
from reportitemattributevalues
left join Attributes on reportitemattributevalues.AttributeID = Attributes.AttributeID 
left join AttributeOptions on reportitemattributevalues.AttributeOptionID = AttributeOptions.AttributeOptionID 
left join ReportItems on reportitemattributevalues.ReportItemID = ReportItems.ReportItemID 
left join Reports on ReportItems.ReportID = Reports.ReportID 
left join ReportCollections on ReportCollections.ReportCollectionID = Reports.ReportCollectionID 
left join Folders on ReportCollections.FolderID = Folders.FolderID 
left join Projects on Projects.ProjectID = Folders.ProjectID 
left join InvolvedEntities on ReportItems.ReportItemID = InvolvedEntities.ReportItemID
left join EmployeeProjectDatas on EmployeeProjectDatas.EmployeeProjectDataID = InvolvedEntities.EmployeeProjectDataID
left join CompanyProjectDatas on EmployeeProjectDatas.CompanyProjectDataID = CompanyProjectDatas.CompanyProjectDataID

left join (select * from ReportCollections where CollectionLong like 'Suchkreis Übersichtsbericht%' and CollectionLong not like '%Kandidat%') as sk on sk.FolderID = ReportCollections.FolderID
left join Reports as skr on sk.ReportCollectionID = skr.ReportCollectionID 
left join ReportItems as skri on skr.ReportID = skri.ReportID
left join ReportItemAttributeValues as skriav on skri.ReportItemID = skriav.ReportItemID
left join Attributes as skria on skriav.AttributeID = skria.AttributeID 
left join AttributeOptions as skriao on skriav.AttributeOptionID = skriao.AttributeOptionID
left join InvolvedEntities as skriie on skri.ReportItemID = skriie.ReportItemID
left join EmployeeProjectDatas as skriepd on skriepd.EmployeeProjectDataID = skriie.EmployeeProjectDataID
left join CompanyProjectDatas  as skricpd on skriepd.CompanyProjectDataID = skricpd.CompanyProjectDataID

where 
ReportItems.IsDeleted =0
and ReportCollections.IsDeleted =0
and skria.AttributeShort not in ('MEG_status','Longitude', 
'Latitude', 'Ort', 'Priorisierung Sto-P', 'Forecast Kandidat', 'MEG_ID', 'SK Übergabe - Startpunkt', 'Vln_zone', 'Bundesland', 'Kreise / Landkreis', 'MEV_status', 'Gemeinden')
and ReportCollections.CollectionLong like '%Kandidat%'
and Projects.ProjectLong not like '%Vorlage%'
Group by ReportCollections.CollectionLong, ReportCollections.CollectionShort, FolderShort, FolderLong, ProjectShort, ProjectLong, Attributes.AttributeShort, reportitemattributevalues.[Value], AttributeOptions.AttributeOptionShort,
skri.StatusText, skria.AttributeShort, skriav.[Value], skriao.AttributeOptionShort, InvolvedEntities.DueDateIsToBe, skriie.DueDateIsToBe, (EmployeeProjectDatas.EmployeeFirstName + ' ' + EmployeeProjectDatas.EmployeeLastName), (skriepd.EmployeeFirstName + ' ' + skriepd.EmployeeLastName), reportitemattributevalues.LastModifiedDatePublic, skriav.LastModifiedDatePublic, Reports.ReportCode
having Reports.ReportCode = (select max(r.ReportCode) from Reports as r where r.ReportCollectionID = max(Reports.ReportCollectionID))
) as Kandidaten 
 PIVOT
(MAX(AttributeValue) FOR AttributeShort IN ([MEG_status],[Longitude], [Latitude], [Ort], [Priorisierung Sto-P], [Forecast Kandidat], [MEG_ID], [SK Übergabe - Startpunkt], [Vln_zone], [Bundesland], [Kreise / Landkreis], [MEV_status], [Gemeinden])) AS Pivot1
 PIVOT
(MAX(AttributeValue2) FOR AttributeShort2 IN ([Meilenstein], [MNB - Bewertung],[MNB Bew. DT], [MNB Bew. TEF], [MNB Bew. VF], [MNB Status], [SK_Angelegt], [Anzahl Haushalte [n]]], 
[davon unversorgt [km²]]], [davon unversorgt [n]]], [Forecast VVA], [Glasfaser-Betreiber], [Gründe_für_den_Abbruch], [Grundstück Eigentümer], [Höhe Funkmast (in m)], 
[MEG Fläche [km²]]], [PLZ], [Strom-Netzbetreiber])) AS Pivot2
PIVOT
(MAX(LastModifiedDatePublic) FOR AttributeShort3 IN ([MEG_status Date], [Longitude Date], [Latitude Date], [Ort Date], [Priorisierung Sto-P Date], [Forecast Kandidat Date], [MEG_ID Date], [SK Übergabe - Startpunkt Date], [Vln_zone Date], [Bundesland Date], [Kreise / Landkreis Date], [MEV_status Date], [Gemeinden Date])) AS Pivot4
PIVOT
(MAX(LastModifiedDatePublic4) FOR AttributeShort4 IN ([MNB - Bewertung Date],[MNB Bew. DT Date], [MNB Bew. TEF Date], [MNB Bew. VF Date], [MNB Status Date], [SK_Angelegt Date], [Anzahl Haushalte [n]] Date],
[davon unversorgt [km²]] Date], [davon unversorgt [n]] Date], [Forecast VVA Date], [Glasfaser-Betreiber Date], [Gründe_für_den_Abbruch Date], [Grundstück Eigentümer Date], [Höhe Funkmast (in m) Date], 
[MEG Fläche [km²]] Date], [PLZ Date], [Strom-Netzbetreiber Date])) AS Pivot5
PIVOT
(MAX(DueDateIsToBe) FOR [Meilenstein] IN ([Erste_Kontakt_ET/Gemeinde], [Liegenschaft], [Planung_Gesamt], [STO-Begehung_Einladung_versendet], [Standortbegehung], 
[Kandidaten_an_FuPl_zur_Überprüfung_versendet_als_Punkt-Aufgabe], [RL_FuPl_Eignung], [STO-Planung_für_Mietvertrag_mit_ET], [UL_an_FM_als_Punkt], [STO-Planung_für_Vorvertrag_mit_MNB], 
[STO-Planung_für_den_Förderaufruf], [RL_Erste_Kontakt_ET/Gemeinde])) AS Pivot7
group by CollectionLong, CollectionShort, FolderShort, FolderLong, ProjectShort, ProjectLong
";
        /// <summary>
        /// Same column layout for search-area overview collections whose folder holds no candidate
        /// collection. All values come from the collection itself, so one PIVOT spreads the values,
        /// one the change dates and one the due dates by Meilenstein. The leading UPDATE, shared by
        /// all three batches, sets AttributeOptionID from [Value] for attributes with datatype 0, 1
        /// or 9 whose value is an integer string naming an existing option. Appending '.e0' makes
        /// '42' pass IsNumeric as '42.e0', while '4.2' becomes '4.2.e0' and fails.
        /// </summary>
        private const string        SuchkreiseRohdatenTableSQL  = "update ReportItemAttributeValues set AttributeOptionID = [Value] where Attributeid in (select AttributeID from attributes where attributedatatype in (0, 1, 9)) and IsNumeric([Value]+ '.e0')=1 and [Value] in (select AttributeOptionID from AttributeOptions);" +
@"
--rohdaten suchkreise ohne kandidat
Select 'CollectionLong', 'CollectionShort', 'FolderShort', 'FolderLong', 'ProjectShort', 'ProjectLong'," +
"'Zuständiger'," +
@"
" + "'MEG_status'," + " 'MEG_status Date'," +
" " + "'Longitude'," + " 'Longitude Grad', 'Longitude Minuten', 'Longitude Sekunden'," + " 'Longitude Date'," +
" " + "'Latitude'," + " 'Latitude Grad', 'Latitude Minuten', 'Latitude Sekunden'," + " 'Latitude Date'," +
" " + "'Ort'," + " 'Ort Date'," +
" " + "'Priorisierung Sto-P'," + " 'Priorisierung Sto-P Date'," +
" " + "'Forecast Kandidat'," + " 'Forecast Kandidat Date'," +
@"
" + "'MEG_ID'," + " 'MEG_ID Date'," +
" " + "'SK Übergabe - Startpunkt'," + " 'SK Übergabe - Startpunkt Date'," +
" " + "'Vln_zone'," + " 'Vln_zone Date'," +
" " + "'Bundesland'," + " 'Bundesland Date'," +
" " + "'Kreise / Landkreis'," + " 'Kreise / Landkreis Date'," +
@"
" + "'MEV_status'," + "'MEV_status Date'," +
" " + "'Gemeinden'," + "'Gemeinden Date'," +
" " + "'MNB - Bewertung'," + "'MNB - Bewertung Date'," +
" " + "'MNB Bew. DT'," + "'MNB Bew. DT Date'," +
" " + "'MNB Bew. TEF'," + "'MNB Bew. TEF Date'," +
" " + "'MNB Bew. VF'," + "'MNB Bew. VF Date'," +
" " + "'MNB Status'," + "'MNB Status Date'," +
" " + "'SK_Angelegt'," + "'SK_Angelegt Date'," +
" " + "'Anzahl Haushalte [n]', 'Anzahl Haushalte [n] Date'," +
" " + "'davon unversorgt [km²]', 'davon unversorgt [km²] Date'," +
" " + "'davon unversorgt [n]', 'davon unversorgt [n] Date'," +
"" + "\r\n'Forecast VVA', 'Forecast VVA Date'," +
" " + "'Glasfaser-Betreiber',"+"'Glasfaser-Betreiber Date'," +
" " + "'Gründe_für_den_Abbruch'," + " 'Gründe_für_den_Abbruch Date'," +
" " + "'Grundstück Eigentümer'," + " 'Grundstück Eigentümer Date'," +
" " + "'Höhe Funkmast (in m)'," + " 'Höhe Funkmast (in m) Date'," +
"" + "\r\n'MEG Fläche [km²]', 'MEG Fläche [km²] Date'," +
" " + "'PLZ'," + " 'PLZ Date'," +
" " + "'Strom-Netzbetreiber'," + " 'Strom-Netzbetreiber Date'," +
@"
" + "'Erste_Kontakt_ET/Gemeinde Soll-Datum'," +
" " + "'Liegenschaft Soll-Datum'," +
" " + "'Planung_Gesamt Soll-Datum'," +
" " + "'STO-Begehung_Einladung_versendet Soll-Datum'," +
" " + "'Standortbegehung Soll-Datum'," +
@"
" + "'Kandidaten_an_FuPl_zur_Überprüfung_versendet_als_Punkt-Aufgabe Soll-Datum'," +
" " + "'RL_FuPl_Eignung Soll-Datum'," +
" " + "'STO-Planung_für_Mietvertrag_mit_ET Soll-Datum'," +
" " + "'UL_an_FM_als_Punkt Soll-Datum'," +
" " + "'STO-Planung_für_Vorvertrag_mit_MNB Soll-Datum'," +
@"
" + "'STO-Planung_für_den_Förderaufruf Soll-Datum'," +
" " + "'RL_Erste_Kontakt_ET/Gemeinde Soll-Datum'" +
@"
union
SELECT CollectionLong, CollectionShort,  FolderShort, FolderLong, ProjectShort, ProjectLong, MAX(EmployeeName)
, MAX([MEG_status]), CONVERT(VARCHAR,MAX([MEG_status Date]), 104)
, MAX([Longitude])
, CONVERT(VARCHAR, MAX(floor(cast(replace([Longitude], ',', '.') as decimal(38, 10)))))
, CONVERT(VARCHAR, MAX(floor(((cast(replace([Longitude], ',', '.') as decimal(38, 10)))%1.0)*60)))
, CONVERT(VARCHAR, MAX(floor(((((cast(replace([Longitude], ',', '.') as decimal(38, 10)))%1.0)*60)%1.0)*60)))
, CONVERT(VARCHAR, MAX([Longitude Date]), 104)
, MAX([Latitude])
, CONVERT(VARCHAR, MAX(floor(cast(replace([Latitude], ',', '.') as decimal(38, 10)))))
, CONVERT(VARCHAR, MAX(floor(((cast(replace([Latitude], ',', '.') as decimal(38, 10)))%1.0)*60)))
, CONVERT(VARCHAR, MAX(floor(((((cast(replace([Latitude], ',', '.') as decimal(38, 10)))%1.0)*60)%1.0)*60)))
, CONVERT(VARCHAR, MAX([Latitude Date]), 104)
, MAX([Ort]), CONVERT(VARCHAR,MAX([Ort Date]), 104)
, MAX([Priorisierung Sto-P]), CONVERT(VARCHAR,MAX([Priorisierung Sto-P Date]), 104)
, MAX([Forecast Kandidat]), CONVERT(VARCHAR,MAX([Forecast Kandidat Date]), 104)
, MAX([MEG_ID]), CONVERT(VARCHAR,MAX([MEG_ID Date]), 104)
, CONVERT(VARCHAR,MAX(cast([SK Übergabe - Startpunkt] as datetime)), 104), CONVERT(VARCHAR,MAX([SK Übergabe - Startpunkt Date]), 104)
, MAX([Vln_zone]), CONVERT(VARCHAR,MAX([Vln_zone Date]), 104)
, MAX([Bundesland]),CONVERT(VARCHAR, MAX([Bundesland Date]), 104)
, MAX([Kreise / Landkreis]), CONVERT(VARCHAR,MAX([Kreise / Landkreis Date]), 104)
, MAX([MEV_status]), CONVERT(VARCHAR,MAX([MEV_status Date]), 104), MAX([Gemeinden]), CONVERT(VARCHAR,MAX([Gemeinden Date]), 104)
, MAX([MNB - Bewertung]), CONVERT(VARCHAR,MAX([MNB - Bewertung Date]), 104)
, MAX([MNB Bew. DT]),CONVERT(VARCHAR, MAX([MNB Bew. DT Date]), 104)
, MAX([MNB Bew. TEF]), CONVERT(VARCHAR,MAX([MNB Bew. TEF Date]), 104)
, MAX([MNB Bew. VF]), CONVERT(VARCHAR,MAX([MNB Bew. VF Date]), 104)
, MAX([MNB Status]), CONVERT(VARCHAR,MAX([MNB Status Date]), 104)
, MAX([SK_Angelegt]), CONVERT(VARCHAR, MAX([SK_Angelegt Date]), 104)
, MAX([Anzahl Haushalte [n]]]), CONVERT(VARCHAR, MAX([Anzahl Haushalte [n]] Date]), 104)
, MAX([davon unversorgt [km²]]]), CONVERT(VARCHAR, MAX([davon unversorgt [km²]] Date]), 104)
, MAX([davon unversorgt [n]]]), CONVERT(VARCHAR, MAX([davon unversorgt [n]] Date]), 104)
, MAX([Forecast VVA]), CONVERT(VARCHAR, MAX([Forecast VVA Date]), 104)
, MAX([Glasfaser-Betreiber]), CONVERT(VARCHAR, MAX([Glasfaser-Betreiber Date]), 104)
, MAX([Gründe_für_den_Abbruch]), CONVERT(VARCHAR, MAX([Gründe_für_den_Abbruch Date]), 104)
, MAX([Grundstück Eigentümer]), CONVERT(VARCHAR, MAX([Grundstück Eigentümer Date]), 104)
, MAX([Höhe Funkmast (in m)]), CONVERT(VARCHAR, MAX([Höhe Funkmast (in m) Date]), 104)
, MAX([MEG Fläche [km²]]]), CONVERT(VARCHAR, MAX([MEG Fläche [km²]] Date]), 104)
, MAX([PLZ]), CONVERT(VARCHAR, MAX([PLZ Date]), 104)
, MAX([Strom-Netzbetreiber]), CONVERT(VARCHAR, MAX([Strom-Netzbetreiber Date]), 104)
,CONVERT(VARCHAR, MAX([Erste_Kontakt_ET/Gemeinde]), 104)
,CONVERT(VARCHAR, MAX([Liegenschaft]), 104)
,CONVERT(VARCHAR, MAX([Planung_Gesamt]), 104)
,CONVERT(VARCHAR, MAX([STO-Begehung_Einladung_versendet]), 104)
,CONVERT(VARCHAR, MAX([Standortbegehung]), 104)
,CONVERT(VARCHAR, MAX([Kandidaten_an_FuPl_zur_Überprüfung_versendet_als_Punkt-Aufgabe]), 104)
,CONVERT(VARCHAR, MAX([RL_FuPl_Eignung]), 104)
,CONVERT(VARCHAR, MAX([STO-Planung_für_Mietvertrag_mit_ET]), 104)
,CONVERT(VARCHAR, MAX([UL_an_FM_als_Punkt]), 104)
,CONVERT(VARCHAR, MAX([STO-Planung_für_Vorvertrag_mit_MNB]), 104)
,CONVERT(VARCHAR, MAX([STO-Planung_für_den_Förderaufruf]), 104)
,CONVERT(VARCHAR, MAX([RL_Erste_Kontakt_ET/Gemeinde]), 104)
FROM 
(select ReportCollections.CollectionLong, ReportCollections.CollectionShort, FolderShort, FolderLong, ProjectShort, ProjectLong, InvolvedEntities.DueDateIsToBe, Attributes.AttributeShort as AttributeShort, Attributes.AttributeShort+' Date'" + " as AttributeShort2" + @", 
(case when AttributeOptions.AttributeOptionShort is NULL then reportitemattributevalues.[Value] else AttributeOptions.AttributeOptionShort end) as AttributeValue,
 (EmployeeProjectDatas.EmployeeFirstName + ' ' + EmployeeProjectDatas.EmployeeLastName) as EmployeeName, LastModifiedDatePublic
from reportitemattributevalues
left join Attributes on reportitemattributevalues.AttributeID = Attributes.AttributeID 
left join AttributeOptions on reportitemattributevalues.AttributeOptionID = AttributeOptions.AttributeOptionID 
left join ReportItems on reportitemattributevalues.ReportItemID = ReportItems.ReportItemID 
left join Reports on ReportItems.ReportID = Reports.ReportID 
left join ReportCollections on ReportCollections.ReportCollectionID = Reports.ReportCollectionID 
left join Folders on ReportCollections.FolderID = Folders.FolderID 
left join Projects on Projects.ProjectID = Folders.ProjectID 
left join InvolvedEntities on ReportItems.ReportItemID = InvolvedEntities.ReportItemID
left join EmployeeProjectDatas on EmployeeProjectDatas.EmployeeProjectDataID = InvolvedEntities.EmployeeProjectDataID
left join CompanyProjectDatas on EmployeeProjectDatas.CompanyProjectDataID = CompanyProjectDatas.CompanyProjectDataID
where 
ReportItems.IsDeleted =0
and ReportCollections.IsDeleted =0
and ReportCollections.CollectionLong like 'Suchkreis Übersichtsbericht%' 
and ReportCollections.CollectionLong not like '%Kandidat%'
and Projects.ProjectLong not like '%Vorlage%'
and not exists(select * from ReportCollections as kand where kand.FolderID = ReportCollections.FolderID and kand.CollectionLong like '%Kandidat%' )
Group by ReportCollections.CollectionLong, ReportCollections.CollectionShort, FolderShort, FolderLong, ProjectShort, ProjectLong, InvolvedEntities.DueDateIsToBe, Attributes.AttributeShort, reportitemattributevalues.[Value], 
AttributeOptions.AttributeOptionShort, (EmployeeProjectDatas.EmployeeFirstName + ' ' + EmployeeProjectDatas.EmployeeLastName), reportitemattributevalues.LastModifiedDatePublic, Reports.ReportCode
having Reports.ReportCode = (select max(r.ReportCode) from Reports as r where r.ReportCollectionID = max(Reports.ReportCollectionID))
) as Kandidaten 
PIVOT
(MAX(AttributeValue) FOR AttributeShort IN 
([Meilenstein], [MNB - Bewertung], [MNB Bew. DT], [MNB Bew. TEF], [MNB Bew. VF], [MNB Status], [SK_Angelegt], [MEG_status],[Longitude], [Latitude], [Ort], [Priorisierung Sto-P], 
[Forecast Kandidat], [MEG_ID], [SK Übergabe - Startpunkt], [Vln_zone], [Bundesland], [Kreise / Landkreis], [MEV_status], [Gemeinden], [Anzahl Haushalte [n]]], 
[davon unversorgt [km²]]], [davon unversorgt [n]]], [Forecast VVA], [Glasfaser-Betreiber], [Gründe_für_den_Abbruch], [Grundstück Eigentümer], [Höhe Funkmast (in m)], 
[MEG Fläche [km²]]], [PLZ], [Strom-Netzbetreiber])) AS Pivot1
PIVOT
(MAX(LastModifiedDatePublic) FOR AttributeShort2 IN 
([MNB - Bewertung Date], [MNB Bew. DT Date], [MNB Bew. TEF Date], [MNB Bew. VF Date], [MNB Status Date], [SK_Angelegt Date], [MEG_status Date], [Longitude Date], [Latitude Date], [Ort Date], [Priorisierung Sto-P Date], 
[Forecast Kandidat Date], [MEG_ID Date], [SK Übergabe - Startpunkt Date], [Vln_zone Date], [Bundesland Date], [Kreise / Landkreis Date], [MEV_status Date], [Gemeinden Date], [Anzahl Haushalte [n]] Date],
[davon unversorgt [km²]] Date], [davon unversorgt [n]] Date], [Forecast VVA Date], [Glasfaser-Betreiber Date], [Gründe_für_den_Abbruch Date], [Grundstück Eigentümer Date], [Höhe Funkmast (in m) Date], 
[MEG Fläche [km²]] Date], [PLZ Date], [Strom-Netzbetreiber Date])) AS Pivot2
PIVOT
(MAX(DueDateIsToBe) FOR [Meilenstein] IN ([Erste_Kontakt_ET/Gemeinde], [Liegenschaft], [Planung_Gesamt], [STO-Begehung_Einladung_versendet], [Standortbegehung], 
[Kandidaten_an_FuPl_zur_Überprüfung_versendet_als_Punkt-Aufgabe], [RL_FuPl_Eignung], [STO-Planung_für_Mietvertrag_mit_ET], [UL_an_FM_als_Punkt], [STO-Planung_für_Vorvertrag_mit_MNB], 
[STO-Planung_für_den_Förderaufruf], [RL_Erste_Kontakt_ET/Gemeinde])) AS Pivot3
group by CollectionLong, CollectionShort, FolderShort, FolderLong, ProjectShort, ProjectLong";
#pragma warning restore IDE0055 // Remove unnecessary formatting
#pragma warning restore format
        #endregion SQL Pivot Tables

        /// <summary>
        /// Erstellt Sheets auf Basis von content und schreibt die Sheets in eine Exceldatei.
        /// </summary>
        /// <param name="aDataTable">Zu speichernde Daten.</param>
        public static bool ExportToExcel(DataTable aDataTable, string aFilenameWithPath) {
            // Writes every cell of the table into the first sheet of a new workbook and saves it
            // at the given path. Any failure, including a null table or an unwritable path, is
            // caught and returned as false instead of being thrown.
            try {
                // Starts a new Excel application through COM interop for this one export; Quit at
                // the end of the try block closes it again.
                Excel.Application application      = new Excel.ApplicationClass();
                // The window stays visible while the cells are filled and is hidden again before
                // the workbook is saved.
                application.Visible                 = true;
                // Workbooks.Add creates a fresh workbook, and its active sheet receives all the
                // data.
                Excel.Workbook    workbook          = application.Workbooks.Add ("");
                Excel.Worksheet   worksheet         = (Excel.Worksheet)workbook.ActiveSheet;

                // Excel interop counts rows and columns from 1, so DataTable row i lands in sheet
                // row i + 1 and column j in sheet column j + 1.
                int row                             = 1;

                // Only row data is written, never the DataTable column names. The SQL batches
                // supply their labels as a result row of their own, which arrives here as ordinary
                // data.
                foreach (DataRow myRow in aDataTable.Rows) {
                    int cell                        = 1;
                    foreach (DataColumn myColumn in aDataTable.Columns) {
                        // Each assignment is a separate COM call, so a table of 21 rows by 2
                        // columns costs 42 calls. The row's value object is handed to the cell as
                        // it is, DBNull included.
                        worksheet.Cells[row, cell]  = myRow[myColumn];
                        cell++;
                    }
                    row++;
                }
                // Hides the window and clears UserControl before the workbook is saved, closed and
                // the application quit.
                application.Visible                 = false;
                application.UserControl             = false;
                // Saves in the Open XML workbook format (.xlsx), not read-only recommended and
                // without a backup copy. A path Excel cannot write to makes SaveAs throw, and the
                // catch turns that into false.
                workbook.SaveAs (   aFilenameWithPath,
                                    Microsoft.Office.Interop.Excel.XlFileFormat.xlOpenXMLWorkbook,
                                    Type.Missing,   Type.Missing,   false,
                                    false,          Excel.XlSaveAsAccessMode.xlNoChange,
                                    Type.Missing,   Type.Missing,   Type.Missing,
                                    Type.Missing,   Type.Missing);
                // The workbook has just been saved, so Close gets no SaveChanges argument, and
                // Quit then closes the Excel application.
                workbook.Close  (   Type.Missing,   Type.Missing,   Type.Missing);
                application.Quit();
                // true is returned only after the file has been saved and the workbook closed.
                return true;
            } catch ( Exception ) {
                // Every COM, file or null-table exception collapses into false; the exception
                // itself is neither logged nor passed on.
                return false;
            }
        }

        #region Kandidat

        /// <summary>
        /// Erstellt Sheets zu den Kandidatendaten
        /// </summary>
        public static bool ExportKandidat(int aReportCollectionID, string aFilenameWithPath, Entities aEntities) {
            // GenerateKandidatTable returns null on any database error; ExportToExcel then fails
            // inside its try block, and this method returns false.
            return ExportToExcel(GenerateKandidatTable(aReportCollectionID, aEntities), aFilenameWithPath);
        }
        /// <summary>
        /// Runs KandidatTableSQL for one collection on the context's own connection. It returns a
        /// two-column label/value table, or null on any error.
        /// </summary>
        private static DataTable GenerateKandidatTable(int aReportCollectionID, Entities aEntities) {
            DataTable dt = new DataTable();
            // Uses the connection underneath the Entity Framework context directly, so the raw SQL
            // runs on that connection instead of on a new one.
            DbConnection conn = aEntities.Database.Connection;
            // The state is read first so that an already open connection is not opened a second
            // time, because Open on an open connection throws.
            ConnectionState originalState = conn.State;
            try {
                // Open connection if we need to
                if (originalState != ConnectionState.Open) conn.Open();
                using (DbCommand cmd = conn.CreateCommand()) {
                    // The ID is an int, so every {0} becomes plain digits; for example, 57 turns
                    // each filter into ReportCollectionID = 57. Any literal brace added to the SQL
                    // text must be doubled, or string.Format throws a FormatException and the
                    // method returns null.
                    cmd.CommandText = string.Format(KandidatTableSQL,aReportCollectionID);
                    // ExecuteReader runs the whole batch, UPDATE included, so every export also
                    // rewrites matching attribute values in the database before the rows are read.
                    using (DbDataReader rdr = cmd.ExecuteReader()) {
                        // Load takes the column names and types from the reader. The ordinal
                        // column produced by the SQL becomes column 0, the label column 1 and the
                        // value column 2.
                        dt.Load(rdr);
                    }
                } // Dispose cmd
                // The row labelled 'Datum' (ordinal 6) has its value normalised to dd.MM.yyyy. It
                // is found by its label, so a missing earlier row does not shift it.
                DataRow row     = dt.Rows.Cast<DataRow>().FirstOrDefault(r => r[1].ToString() == "Datum");
                // No Datum row means the branch found no 'SK Übergabe - Startpunkt' value, and the
                // table is returned without that line.
                if (row != null) {
                    // The value arrives as the stored attribute text, so its format depends on how
                    // the date was entered.
                    string value = row[2].ToString();
                    DateTime dtDate = DateTime.Now;
                    // TryParse reads the text with the current culture. If it fails, the stored
                    // text stays in the cell unchanged; DateTime.Now is only an initial value that
                    // the out parameter overwrites.
                    if (DateTime.TryParse (value,out dtDate)) {
                        // Keeps only day, month and year, so any time part of the stored value is
                        // dropped.
                        row[2] = dtDate.ToString ("dd.MM.yyyy");
                    }
                }
                // Drops the ordinal column only after the Datum lookup, because r[1] and r[2]
                // above rely on it still being column 0. The sheet then shows the label in column
                // A and the value in column B.
                dt.Columns.Remove(dt.Columns[0]);
                return dt;
            } catch (Exception ) {
                // Any failure, from opening the connection to the UPDATE, the SELECT or the date
                // fix-up, ends here with null.
                return null;
            }
        }
        #endregion Kandidat

        #region Rohdaten

        /// <summary> export_rohdaten</summary>
        public static bool ExportRohdaten(Entities aEntities) {
            #pragma warning disable
            // Loads the stored settings for the current user environment. Of the out values, the
            // export paths decide the targets: Item1 receives the candidate raw data and Item2 the
            // search-area raw data.
            XControllerDataLoad.LoadSelrazoSettings(RightsManager.UserEnvironment,
                                                aEntities,
                                                out Tuple<string, string> lCurrentRightsTuple,
                                                out Tuple<string, string> lCurrentEmployeeInfoTuple,
                                                out Tuple<string, string> lCurrentClaimTuple,
                                                out int lSilent,
                                                out int lAdmin,
                                                out int lWarnings,
                                                out DateTime lLastAccessTime,
                                                out Tuple<string, string, string> lExportPfade);
            // The candidate export runs first. The search-area export runs only if it succeeded,
            // so a failure in the first file also skips the second.
            if (ExportToExcel(GenerateRohdatenTable(aEntities,false),lExportPfade.Item1)) {
                // true selects SuchkreiseRohdatenTableSQL, which runs its own copy of the leading
                // UPDATE once more.
                DataTable dt = GenerateRohdatenTable(aEntities,true);
                // The search-area sheet loses its first column, CollectionLong, header included.
                // The ?. skips the whole call, argument too, when the query failed and dt is null;
                // ExportToExcel then returns false for that null table.
                dt?.Columns.Remove(dt.Columns[0]);
                // The result of the second export is the result of the method, so true means both
                // files were written.
                return ExportToExcel(dt,lExportPfade.Item2);
            }

            // Reached only when the candidate export failed; the search-area file is then not
            // attempted.
            return false;
        }
        /// <summary>
        /// aSuchkreise picks the batch: true runs SuchkreiseRohdatenTableSQL and false runs
        /// KandidatenRohdatenTableSQL. Neither takes parameters, so the text is used as it is.
        /// </summary>
        private static DataTable GenerateRohdatenTable(Entities aEntities, bool aSuchkreise) {
            DataTable dt = new DataTable();
            DbConnection conn = aEntities.Database.Connection;
            ConnectionState originalState = conn.State;
            try {
                // Open connection if we need to
                if (originalState != ConnectionState.Open) conn.Open();
                using (DbCommand cmd = conn.CreateCommand()) {
                    cmd.CommandText = aSuchkreise ? SuchkreiseRohdatenTableSQL : KandidatenRohdatenTableSQL;
                    // The UPDATE at the head of either batch runs here too, before the pivot rows
                    // are read.
                    using (DbDataReader rdr = cmd.ExecuteReader()) {
                        dt.Load(rdr);
                    }
                } // Dispose cmd
                // Values arrive as text: dates are formatted by CONVERT style 104 as dd.mm.yyyy,
                // and in the bracketed names ]] stands for one ], so [Anzahl Haushalte [n]]] names
                // 'Anzahl Haushalte [n]'. The literal header row is one of the rows.
                return dt;
            } catch (Exception ) {
                // Any SQL error, such as an 'SK Übergabe - Startpunkt' value that does not cast to
                // datetime, ends here with null.
                return null;
            }
        }

        #endregion Rohdaten
        #endregion Excel EXPORT
        #region Site Inspection Report

        /// <summary>
        /// Gets the required Data from the DB for the Site Inspection Report
        /// </summary>
        public static GartetixXdata.DataInterface.MIG.MIGSiteInspectionData GetSELRAZOSiteInspectionData(CurrentUserEnvironment aEnvironment, Entities aContext, int aReportCollectionId) {
            // Fields that no matching report item supplies stay at whatever default
            // MIGSiteInspectionData gives them.
            GartetixXdata.DataInterface.MIG.MIGSiteInspectionData lReturn = new GartetixXdata.DataInterface.MIG.MIGSiteInspectionData();
            // Loads the candidate collection, takes its report with the highest ReportCode and
            // walks that report's items. An item's Meilenstein value decides which group of fields
            // it may fill, and each field takes the first non-blank result in item order. A
            // missing collection or report, like any other error, is logged as critical and
            // rethrown.
            try {
                // Include brings the collection's Reports and Folder.Project in the same query,
                // which the ProjectShort and ReportCode reads below rely on.
                ReportCollection lKandidat  = aContext.ReportCollections
                                                        .Include(s => s.Reports)
                                                        .Include(s => s.Folder.Project)
                                                        .FirstOrDefault(s => s.ReportCollectionID == aReportCollectionId);

                // An unknown ID leads to the exception in the final else branch.
                if (lKandidat != null) {
                    // A collection without a folder or project makes this line throw, and the
                    // catch logs and rethrows that exception.
                    lReturn.Name_Suchkreis  = lKandidat.Folder.Project.ProjectShort;
                    // For example, CollectionShort 'K2' gives the title 'Kandidat K2'.
                    lReturn.IST_Koordinaten_Standortbegehung_Title  = "Kandidat " + lKandidat.CollectionShort;

                    Report lReport = null;
                    // The newest report is the one with the largest ReportCode: with codes 1, 2
                    // and 3, the report coded 3 is taken. This is the same rule the HAVING clauses
                    // apply in the raw-data SQL.
                    lReport = lKandidat.Reports.FirstOrDefault(s => s.ReportCode == lKandidat.Reports.Max(a => a.ReportCode));
                    // With no reports the predicate above never runs, so Max is never called on an
                    // empty set and lReport is simply null, which leads to the exception in the
                    // else branch.
                    if (lReport != null) {
                        // Loads the items of the chosen report together with their attribute
                        // values in one query.
                        List<ReportItem>    lReportItemsList    = aContext.ReportItems
                                                                    .Include(s => s.ReportItemAttributeValues)
                                                                    .Where(s => s.ReportID == lReport.ReportID).ToList();
                        
                        // Each tuple holds the Meilenstein AttributeID and the option ID of one
                        // milestone. A tuple stays null when the attribute or its option is
                        // missing, and a null tuple switches off every field that depends on it.
                        Tuple<int, int>     lMeilenstein_Mev_Status             = null;
                        Tuple<int, int>     lMeilenstein_Grunddaten_Kandidat    = null;
                        Tuple<int, int>     lMeilenstein_Kandidat_Status        = null;
                        Tuple<int, int>     lMeilenstein_Anfrage_Anbindung_Strom= null;

                        // Both the short and the long name must read 'meilenstein' ignoring case,
                        // but only the short name is trimmed. Without such an attribute all four
                        // tuples stay null, and the result holds only the name and title set
                        // above.
                        Attribute           lMeilensteinAttribute               = aContext.Attributes
                                                                                        .Include(s => s.AttributeOptions)
                                                                                        .FirstOrDefault(s => s.AttributeShort.Trim().ToLower() == "meilenstein" && s.AttributeLong.ToLower() == "meilenstein");
                        if (lMeilensteinAttribute != null) {
                            // Options match by trimmed, lower-cased short name, so ' MEV_Status '
                            // matches 'mev_status'.
                            AttributeOption     lMev_Status             = lMeilensteinAttribute.AttributeOptions.FirstOrDefault(s => s.AttributeOptionShort.Trim().ToLower() == "mev_status");
                            if (lMev_Status != null) {
                                lMeilenstein_Mev_Status             = new Tuple<int, int>(lMeilensteinAttribute.AttributeID, lMev_Status.AttributeOptionID);
                            }
                            AttributeOption     lGrunddaten_Kandidat    = lMeilensteinAttribute.AttributeOptions.FirstOrDefault(s => s.AttributeOptionShort.Trim().ToLower() == "grunddaten_kandidat");
                            if (lGrunddaten_Kandidat != null) {
                                lMeilenstein_Grunddaten_Kandidat    = new Tuple<int, int>(lMeilensteinAttribute.AttributeID, lGrunddaten_Kandidat.AttributeOptionID);
                            }
                            AttributeOption     lKandidat_Status        = lMeilensteinAttribute.AttributeOptions.FirstOrDefault(s => s.AttributeOptionShort.Trim().ToLower() == "kandidat_status");
                            if (lKandidat_Status != null) {
                                lMeilenstein_Kandidat_Status        = new Tuple<int, int>(lKandidat_Status.AttributeID, lKandidat_Status.AttributeOptionID);
                            }
                            // The key includes the parentheses, so the option's short name must
                            // read 'Anfrage_Anbindung_(Strom)' in any case, apart from surrounding
                            // spaces.
                            AttributeOption     lAnfrage_Anbindung_Strom = lMeilensteinAttribute.AttributeOptions.FirstOrDefault(s => s.AttributeOptionShort.Trim().ToLower() == "anfrage_anbindung_(strom)");
                            if (lAnfrage_Anbindung_Strom != null) {
                                lMeilenstein_Anfrage_Anbindung_Strom = new Tuple<int, int>(lAnfrage_Anbindung_Strom.AttributeID, lAnfrage_Anbindung_Strom.AttributeOptionID);
                            }
                        }
                        // Items are visited in the order this navigation collection yields them,
                        // and that order decides which item wins every first-wins field below.
                        foreach (ReportItem lReportItem in lReport.ReportItems) {
                            // Items without attribute values cannot carry a milestone and are
                            // skipped.
                            if (lReportItem.ReportItemAttributeValues.Any()) {
                                foreach (AttributeValue lValue in lReportItem.ReportItemAttributeValues) {
                                    // Explicitly loads each value's Attribute so the name checks
                                    // below can read AttributeShort. Values whose Attribute is
                                    // still null are skipped by the s.Attribute != null guards.
                                    aContext.Entry(lValue).Reference(s => s.Attribute).Load();
                                }
                                if (lMeilenstein_Mev_Status != null) {
                                    // An item belongs to a milestone when any of its values has
                                    // the Meilenstein AttributeID and names the option either
                                    // through AttributeOptionID or as text in Value. For example,
                                    // option 17 matches AttributeOptionID 17 or Value "17".
                                    if (lReportItem.ReportItemAttributeValues.Any(s => s.AttributeID == lMeilenstein_Mev_Status.Item1
                                                                                    && (s.AttributeOptionID == lMeilenstein_Mev_Status.Item2 || s.Value == lMeilenstein_Mev_Status.Item2.ToString()))) {
                                        #region MEV_Name ("MEG_ID")
                                        // Filled only while blank. An item without a MEG_ID sets
                                        // an empty string, which still counts as blank, so a later
                                        // MEV item can fill the field. Once it holds text, every
                                        // further MEV item logs a warning and the first value is
                                        // kept.
                                        if (string.IsNullOrWhiteSpace(lReturn.MEV_Name)) {
                                            // Names are compared lower-cased but not trimmed, so
                                            // 'MEG_ID' matches and 'MEG_ID ' does not.
                                            AttributeValue  lMEG_ID     = lReportItem.ReportItemAttributeValues.FirstOrDefault(s => s.Attribute != null && s.Attribute.AttributeShort.ToLower() == "meg_id");
                                            // The stored text is used as it is, with no option
                                            // lookup.
                                            lReturn.MEV_Name            = lMEG_ID != null ? lMEG_ID.Value : string.Empty;
                                        } else {
                                            // The duplicate goes to the environment's log as a
                                            // warning; processing continues with the next field.
                                            aEnvironment.Log(   Log.ErrorLogLevel.Warning, 
                                                                "SELRAZO_Reporting.GetSELRAZOSiteInspectionData",
                                                                "MEG_ID Item already found, duplicate discovered");
                                        }
                                        #endregion MEV_Name ("MEG_ID")
                                        #region Bundesland ("Bundesland")
                                        if (string.IsNullOrWhiteSpace(lReturn.Bundesland)) {
                                            AttributeValue      lBundesland         = lReportItem.ReportItemAttributeValues.FirstOrDefault(s => s.Attribute != null && s.Attribute.AttributeShort.ToLower() == "bundesland");
                                            int                 lOptionId           = 0;
                                            AttributeOption     lBundesland_Option  = null;
                                            if (lBundesland   != null) {
                                                // The option ID comes from AttributeOptionID when
                                                // set, otherwise from parsing Value. A failed parse
                                                // leaves 0.
                                                if (lBundesland.AttributeOptionID.HasValue) {
                                                    lOptionId                       = lBundesland.AttributeOptionID.Value;
                                                } else if (!string.IsNullOrWhiteSpace(lBundesland.Value)) {
                                                    Int32.TryParse(lBundesland.Value, out lOptionId);
                                                }
                                                // Only positive IDs are looked up. A 0 from a failed
                                                // parse, or a negative number, gives no option and
                                                // so an empty Bundesland.
                                                if (lOptionId > 0) {
                                                    // One database query per lookup, run only while the
                                                    // field is still blank.
                                                    lBundesland_Option          = aContext.AttributeOptions.FirstOrDefault(s => s.AttributeOptionID == lOptionId);
                                                }
                                            }
                                            // Bundesland shows the option's long text. For
                                            // example, Value "12" with no AttributeOptionID reads
                                            // option 12 and takes its AttributeOptionLong.
                                            lReturn.Bundesland       = (lBundesland_Option != null 
                                                                        ? lBundesland_Option.AttributeOptionLong
                                                                        : string.Empty);
                                        } else {
                                            aEnvironment.Log(   Log.ErrorLogLevel.Warning, 
                                                                "SELRAZO_Reporting.GetSELRAZOSiteInspectionData",
                                                                "Bundesland Item already found, duplicate discovered");
                                        }
                                        #endregion Bundesland ("Bundesland")
                                    }
                                    // The milestone checks are independent, so an item tagged with
                                    // several milestones can fill the fields of each of them.
                                    if (lMeilenstein_Grunddaten_Kandidat != null) {
                                        // Items of the Grunddaten_Kandidat milestone supply
                                        // district, municipality, parcel, coordinates, mast and
                                        // connection-point data.
                                        if (lReportItem.ReportItemAttributeValues.Any(s => s.AttributeID == lMeilenstein_Grunddaten_Kandidat.Item1
                                                                                        && (s.AttributeOptionID == lMeilenstein_Grunddaten_Kandidat.Item2 || s.Value == lMeilenstein_Grunddaten_Kandidat.Item2.ToString()))) {
                                            #region Landkreis ("Kreise / Landkreis")
                                            // Resolved exactly like Bundesland: the option ID
                                            // comes from AttributeOptionID or from parsed Value,
                                            // and an ID of 0 or less gives an empty string.
                                            if (string.IsNullOrWhiteSpace(lReturn.Landkreis)) {
                                                AttributeValue      lLandkreis          = lReportItem.ReportItemAttributeValues.FirstOrDefault(s => s.Attribute != null && s.Attribute.AttributeShort.ToLower() == "kreise / landkreis");
                                                int                 lOptionId           = 0;
                                                AttributeOption     lLandkreis_Option   = null;
                                                if (lLandkreis   != null) {
                                                    if (lLandkreis.AttributeOptionID.HasValue) {
                                                        lOptionId                       = lLandkreis.AttributeOptionID.Value;
                                                    } else if (!string.IsNullOrWhiteSpace(lLandkreis.Value)) {
                                                        Int32.TryParse(lLandkreis.Value, out lOptionId);
                                                    }
                                                    if (lOptionId > 0) {
                                                        lLandkreis_Option           = aContext.AttributeOptions.FirstOrDefault(s => s.AttributeOptionID == lOptionId);
                                                    }
                                                }
                                                // Landkreis takes the option's short text, whereas
                                                // Bundesland above uses the long text.
                                                lReturn.Landkreis        = (lLandkreis_Option   != null 
                                                                            ? lLandkreis_Option.AttributeOptionShort
                                                                            : string.Empty);
                                            } else {
                                                aEnvironment.Log(   Log.ErrorLogLevel.Warning, 
                                                                    "SELRAZO_Reporting.GetSELRAZOSiteInspectionData",
                                                                    "Kreise / Landkreis Item already found, duplicate discovered");
                                            }
                                            #endregion Landkreis ("Kreise / Landkreis")
                                            #region Gemeinde ("Gemeinden")
                                            if (string.IsNullOrWhiteSpace(lReturn.Gemeinde)) {
                                                // Gemeinde takes Value as stored, without an option
                                                // lookup.
                                                AttributeValue      lGemeinde           = lReportItem.ReportItemAttributeValues.FirstOrDefault(s => s.Attribute != null && s.Attribute.AttributeShort.ToLower() == "gemeinden");
                                                lReturn.Gemeinde        = (lGemeinde   != null 
                                                                            ? lGemeinde.Value
                                                                            : string.Empty);
                                            } else {
                                                aEnvironment.Log(   Log.ErrorLogLevel.Warning, 
                                                                    "SELRAZO_Reporting.GetSELRAZOSiteInspectionData",
                                                                    "Gemeinden Item already found, duplicate discovered");
                                            }
                                            #endregion Gemeinde ("Gemeinden")
                                            #region Gemarkung ("Gemarkung")
                                            if (string.IsNullOrWhiteSpace(lReturn.Gemarkung)) {
                                                // Taken as stored; a missing 'gemarkung' value
                                                // yields an empty string, which keeps the field open
                                                // for later items.
                                                AttributeValue      lGemarkung          = lReportItem.ReportItemAttributeValues.FirstOrDefault(s => s.Attribute != null && s.Attribute.AttributeShort.ToLower() == "gemarkung");
                                            lReturn.Gemarkung       = (lGemarkung   != null 
                                                                        ? lGemarkung.Value
                                                                        : string.Empty);
                                            } else {
                                                aEnvironment.Log(   Log.ErrorLogLevel.Warning, 
                                                                    "SELRAZO_Reporting.GetSELRAZOSiteInspectionData",
                                                                    "Gemarkung Item already found, duplicate discovered");
                                            }
                                            #endregion Gemarkung ("Gemarkung")
                                            #region Flur_Flurstuecks_Nr ("Flur", "Flurstück")
                                            if (string.IsNullOrWhiteSpace(lReturn.Flur_Flurstuecks_Nr)) {
                                                // Flur and Flurstück are looked up independently;
                                                // either may be missing.
                                                AttributeValue      lFlur               = lReportItem.ReportItemAttributeValues.FirstOrDefault(s => s.Attribute != null && s.Attribute.AttributeShort.ToLower() == "flur");
                                                AttributeValue      lFlurstueck         = lReportItem.ReportItemAttributeValues.FirstOrDefault(s => s.Attribute != null && s.Attribute.AttributeShort.ToLower() == "flurstück");
                                                // Joins the two parts with one space only when both
                                                // exist. Flur "3" and Flurstück "125/2" give "3
                                                // 125/2", only one of them gives that part alone,
                                                // and neither gives "", which stays blank for later
                                                // items.
                                                lReturn.Flur_Flurstuecks_Nr         = string.Format("{0}{1}{2}",
                                                                                                    (lFlur       != null ? lFlur.Value       : string.Empty),
                                                                                                    (lFlur       != null && lFlurstueck != null ? " " : string.Empty),
                                                                                                    (lFlurstueck != null ? lFlurstueck.Value : string.Empty));
                                            } else {
                                                aEnvironment.Log(   Log.ErrorLogLevel.Warning, 
                                                                    "SELRAZO_Reporting.GetSELRAZOSiteInspectionData",
                                                                    "Flur_Flurstücks_Nr Item already found, duplicate discovered");
                                            }
                                            #endregion Flur_Flurstuecks_Nr ("Flur", "Flurstück")
                                            #region IST_Koordinaten_Standortbegehung_Formattted ("Latitude", "Longitude")
                                            // Runs only while the formatted coordinate property is
                                            // blank, and sets the two raw coordinate strings.
                                            if (string.IsNullOrWhiteSpace (lReturn.IST_Koordinaten_Standortbegehung_Formattted)) {
                                                AttributeValue      lLatitude                               = lReportItem.ReportItemAttributeValues.FirstOrDefault(s => s.Attribute != null && s.Attribute.AttributeShort.ToLower() == "latitude");
                                                AttributeValue      lLongitude                              = lReportItem.ReportItemAttributeValues.FirstOrDefault(s => s.Attribute != null && s.Attribute.AttributeShort.ToLower() == "longitude");
                                                // Copied as the raw stored strings, without the
                                                // degree split the raw-data SQL applies. That SQL
                                                // turns 9,7525 into 9, 45 (from 0.7525 × 60 = 45.15)
                                                // and 9 (from 0.15 × 60).
                                                lReturn.IST_Koordinaten_Standortbegehung_Latitude           = (lLatitude    != null ? lLatitude.Value   : string.Empty);
                                                lReturn.IST_Koordinaten_Standortbegehung_Longitude          = (lLongitude   != null ? lLongitude.Value  : string.Empty);
                                            } else {
                                                aEnvironment.Log(   Log.ErrorLogLevel.Warning, 
                                                                    "SELRAZO_Reporting.GetSELRAZOSiteInspectionData",
                                                                    "IST_Koordinaten_Standortbegehung_Formattted Item already found, duplicate discovered");
                                            }
                                            #endregion IST_Koordinaten_Standortbegehung_Formattted ("Latitude", "Longitude")
                                            #region Allgemeine_Mastangaben ("Höhe Funkmast (in m)")
                                            if (string.IsNullOrWhiteSpace(lReturn.Allgemeine_Mastangaben)) {
                                                // The stored name is lower-cased before comparison,
                                                // so the key is written in lower case with its
                                                // umlaut.
                                                AttributeValue      lHoehe          = lReportItem.ReportItemAttributeValues.FirstOrDefault(s => s.Attribute != null && s.Attribute.AttributeShort.ToLower() == "höhe funkmast (in m)");
                                                lReturn.Allgemeine_Mastangaben      = (lHoehe       != null ? lHoehe.Value      : string.Empty);
                                            } else {
                                                aEnvironment.Log(   Log.ErrorLogLevel.Warning, 
                                                                    "SELRAZO_Reporting.GetSELRAZOSiteInspectionData",
                                                                    "Allgemeine_Mastangaben Item already found, duplicate discovered");
                                            }
                                            #endregion Allgemeine_Mastangaben ("Höhe Funkmast (in m)")
                                            #region Geographische_Daten_AP_Strom ("Anschlusspunkt Strom Koordinaten (N)", "Anschlusspunkt Strom Koordinaten (E))
                                            // Runs only while the formatted Strom property is
                                            // blank, and sets the north and east values
                                            // separately; either may end up empty.
                                            if (string.IsNullOrWhiteSpace (lReturn.Geographische_Daten_AP_Strom_Formatted)) {
                                                AttributeValue      lStrom_N                                = lReportItem.ReportItemAttributeValues.FirstOrDefault(s => s.Attribute != null && s.Attribute.AttributeShort.ToLower() == "anschlusspunkt strom koordinaten (n)");
                                                AttributeValue      lStrom_E                                = lReportItem.ReportItemAttributeValues.FirstOrDefault(s => s.Attribute != null && s.Attribute.AttributeShort.ToLower() == "anschlusspunkt strom koordinaten (e)");
                                                lReturn.Geographische_Daten_AP_Strom_N                      = (lStrom_N != null ? lStrom_N.Value    : string.Empty);
                                                lReturn.Geographische_Daten_AP_Strom_E                      = (lStrom_E != null ? lStrom_E.Value    : string.Empty);
                                            } else {
                                                aEnvironment.Log(   Log.ErrorLogLevel.Warning, 
                                                                    "SELRAZO_Reporting.GetSELRAZOSiteInspectionData",
                                                                    "Geographische_Daten_AP_Strom_Formatted Item already found, duplicate discovered");
                                            }
                                            #endregion Geographische_Daten_AP_Strom ("Anschlusspunkt Strom Koordinaten (N)", "Anschlusspunkt Strom Koordinaten (E))
                                            #region Geographische_Daten_AP_Breitband_Formatted ("Anschlusspunkt Glasfaser Koordinaten (N)", "Anschlusspunkt Glasfaser Koordinaten (E))
                                            // Same pattern for the fibre connection point: the
                                            // guard reads the formatted property, and the branch
                                            // sets N and E from their own attributes.
                                            if (string.IsNullOrWhiteSpace(lReturn.Geographische_Daten_AP_Breitband_Formatted)) {
                                                AttributeValue      lBreitband_N                                = lReportItem.ReportItemAttributeValues.FirstOrDefault(s => s.Attribute != null && s.Attribute.AttributeShort.ToLower() == "anschlusspunkt glasfaser koordinaten (n)");
                                                AttributeValue      lBreitband_E                                = lReportItem.ReportItemAttributeValues.FirstOrDefault(s => s.Attribute != null && s.Attribute.AttributeShort.ToLower() == "anschlusspunkt glasfaser koordinaten (e)");
                                                lReturn.Geographische_Daten_AP_Breitband_N                      = (lBreitband_N != null ? lBreitband_N.Value    : string.Empty);
                                                lReturn.Geographische_Daten_AP_Breitband_E                      = (lBreitband_E != null ? lBreitband_E.Value    : string.Empty);
                                            } else {
                                                aEnvironment.Log(   Log.ErrorLogLevel.Warning, 
                                                                    "SELRAZO_Reporting.GetSELRAZOSiteInspectionData",
                                                                    "Geographische_Daten_AP_Breitband_Formatted Item already found, duplicate discovered");
                                            }
                                            #endregion Geographische_Daten_AP_Breitband_Formatted ("Anschlusspunkt Glasfaser Koordinaten (N)", "Anschlusspunkt Glasfaser Koordinaten (E))
                                        }
                                    }
                                    // Items of the Kandidat_Status milestone supply the owner and
                                    // the contact person.
                                    if (lMeilenstein_Kandidat_Status != null) {
                                        if (lReportItem.ReportItemAttributeValues.Any(s => s.AttributeID == lMeilenstein_Kandidat_Status.Item1
                                                                                        && (s.AttributeOptionID == lMeilenstein_Kandidat_Status.Item2 || s.Value == lMeilenstein_Kandidat_Status.Item2.ToString()))) {
                                            #region Eigentuemer ("Eigentümer (ET)", "ET Anschrift")
                                            if (string.IsNullOrWhiteSpace(lReturn.Eigentuemer)) {
                                                AttributeValue  lET             = lReportItem.ReportItemAttributeValues.FirstOrDefault(s => s.Attribute != null && s.Attribute.AttributeShort.ToLower() == "eigentümer (et)");
                                                AttributeValue  lET_Anschrift   = lReportItem.ReportItemAttributeValues.FirstOrDefault(s => s.Attribute != null && s.Attribute.AttributeShort.ToLower() == "et anschrift");
                                                // Separates owner and address with a line break only
                                                // when both exist. Owner "A" and address "B" give
                                                // "A\nB", only one of them gives that one alone, and
                                                // neither gives "".
                                                lReturn.Eigentuemer     = string.Format("{0}{1}{2}",
                                                                                        (lET            != null ? lET.Value         : string.Empty),
                                                                                        (lET            != null && lET_Anschrift != null ? "\n" : string.Empty),
                                                                                        (lET_Anschrift  != null ? lET_Anschrift.Value : string.Empty));
                                            } else {
                                                aEnvironment.Log(   Log.ErrorLogLevel.Warning, 
                                                                    "SELRAZO_Reporting.GetSELRAZOSiteInspectionData",
                                                                    "Eigentuemer Item already found, duplicate discovered");
                                            }
                                            #endregion Eigentuemer ("Eigentümer (ET)", "ET Anschrift")
                                            #region Ansprechpartner_MIG ("Bearbeiter")
                                            // Takes the first involved entity linked to this item,
                                            // with company, employee phones and mail addresses
                                            // included. If there is none, the field stays blank
                                            // and a later Kandidat_Status item may fill it.
                                            if (string.IsNullOrWhiteSpace(lReturn.Ansprechpartner_MIG)) {
                                                InvolvedEntity  lInvolvedEntity     =  aContext.InvolvedEntities
                                                                                            .Include(s => s.EmployeeProjectData.CompanyProjectData.Company)
                                                                                            .Include(s => s.EmployeeProjectData.EmployeeProjectDataTelephones)
                                                                                            .Include(s => s.EmployeeProjectData.EmployeeProjectDataMailAddresses)
                                                                                            .Include(s => s.EmployeeProjectData.Employee.EmployeeTelephones)
                                                                                            .Include(s => s.EmployeeProjectData.Employee.EmployeeMailAddresses)
                                                                                            .FirstOrDefault(s => s.ReportItemID == lReportItem.ReportItemID);
                                                if (lInvolvedEntity != null) {
                                                    // Puts company, name, mail and phone on separate
                                                    // lines, inserting "\n" only between non-blank
                                                    // parts. Company "A", blank name, mail "m" and phone
                                                    // "p" give "A\nm\np"; a blank name and mail with
                                                    // company "A" and phone "p" give "A\np".
                                                    lReturn.Ansprechpartner_MIG = string.Format("{0}{1}{2}{3}{4}{5}{6}",
                                                        lInvolvedEntity.InvolvedCompanyLong,
                                                        (!string.IsNullOrWhiteSpace(lInvolvedEntity.InvolvedCompanyLong) && 
                                                            (!string.IsNullOrWhiteSpace(lInvolvedEntity.InvolvedLongName) || 
                                                                !string.IsNullOrWhiteSpace(lInvolvedEntity.InvolvedMail) || 
                                                                !string.IsNullOrWhiteSpace(lInvolvedEntity.InvolvedPhone)) ? "\n" : string.Empty),
                                                        lInvolvedEntity.InvolvedLongName,
                                                        (!string.IsNullOrWhiteSpace(lInvolvedEntity.InvolvedLongName) && 
                                                            (!string.IsNullOrWhiteSpace(lInvolvedEntity.InvolvedMail) || 
                                                                !string.IsNullOrWhiteSpace(lInvolvedEntity.InvolvedPhone)) ? "\n" : string.Empty),
                                                        lInvolvedEntity.InvolvedMail,
                                                        (!string.IsNullOrWhiteSpace(lInvolvedEntity.InvolvedMail) && 
                                                            !string.IsNullOrWhiteSpace(lInvolvedEntity.InvolvedPhone) ? "\n" : string.Empty),
                                                        lInvolvedEntity.InvolvedPhone
                                                    );
                                                }
                                            } else {
                                                aEnvironment.Log(   Log.ErrorLogLevel.Warning, 
                                                                    "SELRAZO_Reporting.GetSELRAZOSiteInspectionData",
                                                                    "Ansprechpartner_SELRAZO Item already found, duplicate discovered");
                                            }
                                            #endregion Ansprechpartner_MIG ("Bearbeiter")
                                        }
                                    }
                                    // Items of the Anfrage_Anbindung_(Strom) milestone supply the
                                    // network operator.
                                    if (lMeilenstein_Anfrage_Anbindung_Strom != null) {
                                        if (lReportItem.ReportItemAttributeValues.Any(s => s.AttributeID == lMeilenstein_Anfrage_Anbindung_Strom.Item1
                                                                                        && (s.AttributeOptionID == lMeilenstein_Anfrage_Anbindung_Strom.Item2 || s.Value == lMeilenstein_Anfrage_Anbindung_Strom.Item2.ToString()))) {
                                            #region Netzbetreiber ("Strom-Netzbetreiber")
                                            if (string.IsNullOrWhiteSpace(lReturn.Netzbetreiber)) {
                                                // The attribute is named 'Strom-Netzbetreiber', as in
                                                // the raw-data SQL.
                                                AttributeValue  lStromNetzbetreiber = lReportItem.ReportItemAttributeValues.FirstOrDefault(s => s.Attribute != null && s.Attribute.AttributeShort.ToLower() == "strom-netzbetreiber");
                                                // Taken as stored. If the item has no such value the
                                                // field stays empty, which leaves it open for a
                                                // later item.
                                                lReturn.Netzbetreiber   = (lStromNetzbetreiber != null ? lStromNetzbetreiber.Value  : string.Empty);
                                            } else {
                                                aEnvironment.Log(   Log.ErrorLogLevel.Warning, 
                                                                    "SELRAZO_Reporting.GetSELRAZOSiteInspectionData",
                                                                    "Netzbetreiber Item already found, duplicate discovered");
                                            }
                                            #endregion Netzbetreiber ("Strom-Netzbetreiber")
                                        }
                                    }
                                }
                            }
                        }
                    } else {
                        // The collection exists but has no reports. The exception is caught just
                        // below, logged and rethrown.
                        throw new Exception("No Kandidat/ReportCollection with ID: "+aReportCollectionId.ToString()+" has no Reports");
                    }
                } else {
                    // No collection has the given ID; the catch below logs and rethrows this as
                    // well.
                    throw new Exception("No Kandidat/ReportCollection with ID: "+aReportCollectionId.ToString()+" found");
                }

            } catch (Exception ) {
                // Every exception, including the two thrown above, is logged as Critical with a
                // fixed message; the exception's own text is not part of the entry.
                aEnvironment.Log(   Log.ErrorLogLevel.Critical,
                                    "SELRAZO_Reporting.GetSELRAZOSiteInspectionData",
                                    "Error retrieving Data for Site Inspection Report.");
                // throw; rethrows with the original stack trace, so callers get the exception and
                // never a partly filled result.
                throw;
            }
            // Reached only on success. Each field holds the first non-blank result from the newest
            // report's items, in item order.
            return lReturn;
        }

        #endregion Site Inspection Report
    }
}
