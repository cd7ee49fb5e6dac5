/*
 * Imports report items from an Excel worksheet into the database for one project, inside a single
 * transaction on the shared context. First it makes sure an "ID" list attribute exists. It then
 * reads the main sheet and an ID list sheet, and gives each row a six-digit sort key taken from
 * the row's position in the ID list. After sorting, it creates a successor report and any missing
 * statuses for each report collection, builds chapters from TEILSYS rows, and adds one report item
 * per remaining row whose status is recognized. Items that share an ID value are then grouped
 * under task items; any exception rolls back, logs and makes the method return false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Drawing;
using System.Linq;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;
using Gartetix.GartetixX.Localization;

namespace Gartetix.GartetixX.DataIO
{
    /// <summary>
    /// Keeps the lookups built during one import run in its fields. The report and chapter mappings
    /// are never reset, so each instance serves a single call of PerformReportItemImport.
    /// </summary>
    public class CustomReportItemImportFromExcel
    {
        #region members

        /// <summary>
        /// Report collections whose folder belongs to the imported project. They are loaded at the
        /// start of the import and walked for report, status and chapter creation.
        /// </summary>
        private List<ReportCollection> _reportCollections = new List<ReportCollection>();

        /// <summary>
        /// Maps each collection's CollectionID to the successor report created for it in this run,
        /// so each imported item is attached to that new report.
        /// </summary>
        private Dictionary<int, Data.Report> _reportCollectionReportMapping = new Dictionary<int, Data.Report>();

        /// <summary>
        /// Key is (CollectionID, trimmed chapter short name). TryAdd keeps the first chapter seen
        /// for a key, and both the parent-linking pass and item creation look chapters up here.
        /// </summary>
        private Dictionary<Tuple<int, string>, Data.Chapter> _chapterMapping = new Dictionary<Tuple<int, string>, Data.Chapter>();

        /// <summary>
        /// Report items created by this run, added in sorted row order.
        /// </summary>
        private List<ReportItem> _reportItems = new List<ReportItem>();

        /// <summary>
        /// Task items created or extended by the grouping step, one entry per shared ID value.
        /// </summary>
        private List<TaskItem> _taskItems = new List<TaskItem>();

        /// <summary>
        /// First holds the values added during item creation; later it is replaced by all stored
        /// values of the ID attribute, reloaded from the database for grouping.
        /// </summary>
        private List<ReportItemAttributeValue> _attributeValues = new List<ReportItemAttributeValue>();

        /// <summary>
        /// Matching "ID" list attributes for the project or with no project. The import uses only
        /// the first one and ensures at least one exists.
        /// </summary>
        private List<Data.Attribute> _attributes = new List<Data.Attribute>();

        /// <summary>
        /// One context serves the whole run, so every SaveChanges below writes inside the
        /// transaction opened on it.
        /// </summary>
        private Entities _context = CurrentState.GetDefaultEntities(false);

        /// <summary>
        /// Reused document buffer for building each item's RTF. It is emptied before each item so
        /// no earlier text carries over.
        /// </summary>
        private RichEditControl _richEditControl = new RichEditControl();

        /// <summary>
        /// Column headers of the import worksheet are read by these exact names. A renamed header
        /// makes the row indexer throw, and the import then rolls back.
        /// </summary>
        private string _column_erfasst = "erfasst in";

        /// <summary>
        /// Sort key column, rewritten for most rows before the table is sorted on it.
        /// </summary>
        private string _column_nr = "Nr#";

        /// <summary>
        /// Also used as the short name of the list attribute that stores each item's ID.
        /// </summary>
        private string _column_id = "ID";

        private string _column_titel = "Titel";

        private string _column_beschreibung = "Beschreibung";

        private string _column_status = "Status";

        private string _column_unterkapitel_long = "unterk long";

        /// <summary>
        /// Chapter short name; a dot separates a child from its parent, as in "3.2" under "3".
        /// </summary>
        private string _column_unterkapitel_short = "Unterk short";

        /// <summary>
        /// Default workbook path used when the caller passes none; the ID list has its own default
        /// below.
        /// </summary>
        private string _path = $"{Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)}\\Import02.xlsx";

        private string _worksheetName = "Protokoll_temp";

        /// <summary>
        /// Default ID list workbook. Each of its columns lists IDs, in their wanted order, for one
        /// "erfasst in" prefix.
        /// </summary>
        private string _pathIDList = $"{Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)}\\ID Liste.xlsx";

        private string _worksheetNameIDList = "Tabelle1";

        #endregion

        #region methods

        /// <summary>
        /// Perfoms the import of report data based on an Excel file
        /// </summary>
        /// <param name="aEnvironment">the current user environment</param>
        /// <param name="aProjectId">the ID of the current project</param>
        /// <param name="aPath">the path to the Excel file to import</param>
        /// <param name="aWorksheetName">the name of the worksheet file to import</param>
        /// <param name="aPathIDList">the path to the ID list Excel file to import</param>
        /// <param name="aWorksheetNameIDList">the name of the ID list worksheet file to import</param>
        /// <returns>true if the import was successful, otherwise false</returns>
        public bool PerformReportItemImport(CurrentUserEnvironment aEnvironment, int aProjectId, string aPath = null, string aWorksheetName = null, string aPathIDList = null, string aWorksheetNameIDList = null)
        {
            // Stays true unless the catch block runs.
            bool success = true;

            // All writes of the run share this transaction, so the catch block can undo every
            // attribute, report, status, chapter, item and task added before a failure.
            using (var contextTransaction = _context.Database.BeginTransaction())
            {
                try
                {
                    #region attribute import

                    // Looks for a list-type report item attribute named like the ID column, either
                    // owned by the project or shared (null project).
                    _attributes = _context.Attributes.Where(s => (s.ProjectID == aProjectId || s.ProjectID == null) && s.AttributeShort == _column_id &&
                                                                 s.IsReportItem && s.AttributeDataType == AttributeDataType.List).ToList();

                    // Without a match, one project-owned attribute is created and saved at once,
                    // so its AttributeID exists for the attribute values written later.
                    if (!_attributes.Any())
                    {
                        var lAttribute = new Data.Attribute()
                                         {
                                             AttributeShort = _column_id,
                                             AttributeLong = string.Empty,
                                             AttributeDataType = AttributeDataType.List,
                                             ProjectID = aProjectId,
                                             IsReportItem = true
                                         };
                        lAttribute.CreatedByID = aEnvironment.CurrentUserId;
                        lAttribute.LastModifiedByID = aEnvironment.CurrentUserId;
                        lAttribute.CreationDate = DateTime.Now;
                        lAttribute.LastModifiedDate = DateTime.Now;
                        _context.Attributes.Add(lAttribute);
                        _context.SaveChanges();
                        _attributes.Add(lAttribute);
                    }

                    #endregion

                    #region load list of report collections related to project

                    // Only collections of this project take part; rows naming another collection
                    // short get no item later.
                    _reportCollections = _context.ReportCollections.Where(s => s.Folder.ProjectID == aProjectId).ToList();

                    #endregion

                    string lPath = aPath;
                    string lWorksheetName = aWorksheetName;

                    string lPathIDList = aPathIDList;
                    string lWorksheetNameIDList = aWorksheetNameIDList;

                    // overwrite the default values, if not filled
                    if (string.IsNullOrWhiteSpace(lPath))
                    {
                        lPath = _path;
                    }

                    if (string.IsNullOrWhiteSpace(lWorksheetName))
                    {
                        lWorksheetName = _worksheetName;
                    }

                    if (string.IsNullOrWhiteSpace(lPathIDList))
                    {
                        lPathIDList = _pathIDList;
                    }

                    if (string.IsNullOrWhiteSpace(lWorksheetNameIDList))
                    {
                        lWorksheetNameIDList = _worksheetNameIDList;
                    }

                    // Main worksheet rows become the DataTable that is keyed, sorted and imported.
                    var lTable = GartetixXWebTools.ExcelToDataTable(lPath, lWorksheetName);

                    // ID Liste parse die Parentships
                    var lIDListTable = GartetixXWebTools.ExcelToDataTable(lPathIDList, lWorksheetNameIDList);
                    // Select() with no filter returns every row of the ID list as an array, which
                    // is reused for each column below.
                    var lIDListTableRows = lIDListTable.Select();

                    // Maps a header prefix to that column's non-blank, trimmed cells in row order.
                    // The position of an ID in this array becomes its sort key.
                    Dictionary<string, string[]> lIDlist = new Dictionary<string, string[]>();

                    foreach (var lColumn in lIDListTable.Columns)
                    {
                        var lValues = lIDListTableRows.Where(row => !string.IsNullOrWhiteSpace(row[lColumn.ToString()].ToString()))
                                                      .Select(row => row[lColumn.ToString()].ToString().Trim())
                                                      .ToArray();

                        // Columns with no values are left out, so a lookup for them returns null
                        // and their rows keep the fallback key.
                        if (lValues.Any())
                        {
                            // Key is the header up to the first space, e.g. a header "K1 list"
                            // gives "K1". Two headers with the same first word make Add throw,
                            // which rolls the import back.
                            lIDlist.Add(lColumn.ToString().Split(' ')[0], lValues);
                        }
                    }

                    // check each row and write the "Nr" column for correct sorting and status
                    foreach (DataRow lRow in lTable.Rows)
                    {
                        // Only rows with an "erfasst in" value and a status not starting with
                        // TEILSYS are re-keyed. TEILSYS rows and rows without an "erfasst in"
                        // value keep the sheet's own Nr# value.
                        if (string.IsNullOrWhiteSpace(lRow[_column_erfasst].ToString()) is false &&
                            lRow[_column_status].ToString().StartsWith("TEILSYS") is false)
                        {
                            // Fallback key for rows whose ID is not found, placing them after all
                            // listed IDs once sorted.
                            lRow[_column_nr] = 999999;

                            // E.g. "K1 xyz" gives "K1", which is the ID list key and also the
                            // collection short matched later.
                            var lSearch = lRow[_column_erfasst].ToString().Split(' ')[0];

                            // GetValueOrDefault yields null when the ID list has no column for
                            // this prefix.
                            var lSearchList = lIDlist.GetValueOrDefault(lSearch);
                            if (lSearchList is not null && lSearchList.Any())
                            {
                                var itemRowIndex = Array.IndexOf(lSearchList, lRow[_column_id].ToString().Trim());
                                // IndexOf returns -1 when the ID is missing, which leaves the
                                // row at 999999.
                                if (itemRowIndex >= 0)
                                {
                                    // Index padded to six digits, e.g. index 3 becomes "000003",
                                    // so text ordering matches numeric ordering and stays below
                                    // the 999999 fallback.
                                    lRow[_column_nr] = itemRowIndex.ToString("d6");
                                }
                            }
                        }
                    }

                    // The ID list table is no longer needed once all keys are written.
                    lIDListTable.Dispose();

                    // sort the table
                    DataView lDataView = new DataView(lTable);
                    // Sorting on Nr# and copying the view into a new table fixes the row order
                    // that chapter and item creation follow.
                    lDataView.Sort = _column_nr;
                    lTable = lDataView.ToTable();

                    #region create new reports for all report collections

                    // Each collection of the project gets a new successor report, even if the
                    // sheet has no rows for it.
                    foreach (var lReportCollection in _reportCollections)
                    {
                        DocumentPosition lDocumentPosition;

                        Data.Report lReport;

                        // A collection whose successor report cannot be created stops the import,
                        // and the catch below rolls it back.
                        if (!Data.Report.CreateSuccessor(aEnvironment, lReportCollection.CollectionID, _context, out lReport,
                                                         out lDocumentPosition))
                            throw new Exception("No successor report for report collection " + lReportCollection.CollectionID);
                        // Add throws if the same CollectionID appears twice, for example on a
                        // second run with the same instance.
                        _reportCollectionReportMapping.Add(lReportCollection.CollectionID, lReport);

                        #region create necessary report item statuses

                        // Existing statuses of the collection are read once. Each of the eight
                        // required statuses is added only if no status with the same type and name
                        // exists.
                        var lReportItemStatusFind = _context.ReportItemStatus.Where(s => s.ReportCollectionID == lReportCollection.CollectionID).ToList();

                        if (!lReportItemStatusFind.Any(s => s.StatusType == ReportItemStatusType.Completed &&
                                                            s.ItemStatusName == "Erledigt"))
                        {
                            // Completed status that rows starting with AUF_erl or PEN_erl are
                            // mapped to.
                            _context.ReportItemStatus.Add(CreateStatus(lReportCollection.CollectionID, ReportItemStatusType.Completed, "Erledigt", aEnvironment));
                        }

                        if (!lReportItemStatusFind.Any(s => s.StatusType == ReportItemStatusType.Request &&
                                                            s.ItemStatusName == "AUF"))
                        {
                            // Request statuses match the open codes AUF and PEN exactly.
                            _context.ReportItemStatus.Add(CreateStatus(lReportCollection.CollectionID, ReportItemStatusType.Request, "AUF", aEnvironment));
                        }

                        if (!lReportItemStatusFind.Any(s => s.StatusType == ReportItemStatusType.Request &&
                                                            s.ItemStatusName == "PEN"))
                        {
                            _context.ReportItemStatus.Add(CreateStatus(lReportCollection.CollectionID, ReportItemStatusType.Request, "PEN", aEnvironment));
                        }

                        if (!lReportItemStatusFind.Any(s => s.StatusType == ReportItemStatusType.Overview &&
                                                            s.ItemStatusName == "ENT"))
                        {
                            // Overview statuses match the codes ENT, HIN, INF, PAR and STA
                            // exactly.
                            _context.ReportItemStatus.Add(CreateStatus(lReportCollection.CollectionID, ReportItemStatusType.Overview, "ENT", aEnvironment));
                        }

                        if (!lReportItemStatusFind.Any(s => s.StatusType == ReportItemStatusType.Overview &&
                                                            s.ItemStatusName == "HIN"))
                        {
                            _context.ReportItemStatus.Add(CreateStatus(lReportCollection.CollectionID, ReportItemStatusType.Overview, "HIN", aEnvironment));
                        }

                        if (!lReportItemStatusFind.Any(s => s.StatusType == ReportItemStatusType.Overview &&
                                                            s.ItemStatusName == "INF"))
                        {
                            _context.ReportItemStatus.Add(CreateStatus(lReportCollection.CollectionID, ReportItemStatusType.Overview, "INF", aEnvironment));
                        }

                        if (!lReportItemStatusFind.Any(s => s.StatusType == ReportItemStatusType.Overview &&
                                                            s.ItemStatusName == "PAR"))
                        {
                            _context.ReportItemStatus.Add(CreateStatus(lReportCollection.CollectionID, ReportItemStatusType.Overview, "PAR", aEnvironment));
                        }

                        if (!lReportItemStatusFind.Any(s => s.StatusType == ReportItemStatusType.Overview &&
                                                            s.ItemStatusName == "STA"))
                        {
                            _context.ReportItemStatus.Add(CreateStatus(lReportCollection.CollectionID, ReportItemStatusType.Overview, "STA", aEnvironment));
                        }

                        #endregion
                    }

                    // One save covers all successor reports and statuses, so they are stored
                    // before items query statuses per collection.
                    _context.SaveChanges();

                    #endregion

                    #region create chapter hierarchy

                    // Rows whose status starts with TEILSYS describe chapters, not items; null
                    // statuses are filtered out before StartsWith is called.
                    foreach (var lDataRow in lTable.AsEnumerable().Where(s => s.Field<string>(_column_status) is not null && s.Field<string>(_column_status).StartsWith("TEILSYS")).ToList())
                    {
                        // get the corresponding report collection
                        string lShort = lDataRow[_column_unterkapitel_short].ToString();
                        // Short and long names are trimmed where used, so padded cells still match
                        // stored chapters.
                        string lLong = lDataRow[_column_unterkapitel_long].ToString();

                        // The chapter is created in every collection of the project, not only in
                        // the one named by the row.
                        foreach (var lReportCollection in _reportCollections)
                        {
                            // Reuses a chapter already stored with the same trimmed short name, so
                            // a rerun does not duplicate it.
                            Data.Chapter lChapter = _context.Chapters.FirstOrDefault(c => c.ReportCollectionID == lReportCollection.ReportCollectionID &&
                                                                                          c.ChapterShort == lShort.Trim());

                            if (lChapter is null)
                            {
                                lChapter = new Data.Chapter();
                                lChapter.ChapterLong = lLong.Trim();
                                lChapter.ChapterShort = lShort.Trim();
                                // These audit values are assigned again from aEnvironment a few
                                // lines below, and those later values are the ones saved.
                                lChapter.CreatedByID = RightsManager.UserEnvironment.CurrentUser.UserID;
                                lChapter.LastModifiedByID = RightsManager.UserEnvironment.CurrentUser.UserID;
                                lChapter.CreationDate = DateTime.Now;
                                lChapter.ReportCollectionID = lReportCollection.ReportCollectionID;

                                lChapter.CreatedByID = aEnvironment.CurrentUserId;
                                lChapter.LastModifiedByID = aEnvironment.CurrentUserId;
                                lChapter.CreationDate = DateTime.Now;
                                lChapter.LastModifiedDate = DateTime.Now;

                                // Chapter order comes from the row's ID cell, which must parse as
                                // an integer; a non-numeric ID throws and rolls the import back.
                                lChapter.SortingNumber = Int32.Parse(lDataRow[_column_id].ToString());

                                _context.Chapters.Add(lChapter);
                                // Saved at once so the new ChapterID is set before parent links
                                // and items read it.
                                _context.SaveChanges();
                            }


                            // TryAdd ignores a later row with the same short name in the same
                            // collection and keeps the first chapter.
                            _chapterMapping.TryAdd(new Tuple<int, string>(lReportCollection.CollectionID, lShort.Trim()), lChapter);
                        }
                    }

                    foreach (var lKeyValuePair in _chapterMapping)
                    {

                        // Only the part before the first dot names the parent, so "3.2.1" links to
                        // "3", not to "3.2".
                        string[] lSplittedSections = lKeyValuePair.Key.Item2.Split(".");

                        if (lSplittedSections.Length > 1)
                        {
                            string lParentShort = lSplittedSections[0];

                            // The parent is looked up only within the same collection, and only
                            // among chapters named by TEILSYS rows.
                            var lParentChapter = _chapterMapping.Keys.FirstOrDefault(s => s.Item1 == lKeyValuePair.Key.Item1 && s.Item2 == lParentShort);

                            // A chapter whose parent short is not in the mapping keeps no parent.
                            if (lParentChapter is not null)
                            {
                                lKeyValuePair.Value.ParentChapterID = _chapterMapping[lParentChapter].ChapterID;
                            }
                        }
                    }

                    // Persists the parent links set on the tracked chapters.
                    _context.SaveChanges();

                    #endregion

                    #region create reports and items for all datarows

                    // Walks the sorted table, so items are added in Nr# order.
                    foreach (var lDataRow in lTable.AsEnumerable())
                    {
                        // Rows without an "erfasst in" value or status are skipped. TEILSYS rows
                        // pass this check but find no matching status below.
                        if (string.IsNullOrWhiteSpace(lDataRow[_column_erfasst].ToString()) is false && string.IsNullOrWhiteSpace(lDataRow[_column_status].ToString()) is false)
                        {
                            ReportItemStatus lReportItemStatus = null;
                            // 1) Isolate the reportcollection
                            string lReportCollectionShort = lDataRow[_column_erfasst].ToString().Split(' ')[0];
                            // Rows naming a collection outside the project get no item.
                            var lReportCollection = _reportCollections.FirstOrDefault(s => s.CollectionShort == lReportCollectionShort);

                            if (lReportCollection is not null)
                            {

                                int lReportCollectionId = lReportCollection.CollectionID;

                                #region Complete creation items without documentrange

                                // 2) Get the correct status for status translation import
                                string lStatusFromImport = lDataRow[_column_status].ToString();

                                // Queried per row from the database, which includes the statuses
                                // saved above.
                                List<ReportItemStatus> lReportItemStatuses = _context.ReportItemStatus.Where(s => s.ReportCollectionID == lReportCollectionId).ToList();

                                // Any status beginning with AUF_erl or PEN_erl counts as done,
                                // while the other codes must match exactly. For example, "AUF "
                                // with a trailing space finds no status and the row is skipped.
                                if (lStatusFromImport.StartsWith("AUF_erl") || lStatusFromImport.StartsWith("PEN_erl"))
                                {
                                    // Matched on the display name, which CreateStatus sets equal
                                    // to the name, so statuses created here are found.
                                    lReportItemStatus = lReportItemStatuses.FirstOrDefault(s => s.StatusType == ReportItemStatusType.Completed && s.ItemStatusDisplayName == "Erledigt");
                                }
                                else if (lStatusFromImport == "AUF")
                                {
                                    lReportItemStatus = lReportItemStatuses.FirstOrDefault(s => s.StatusType == ReportItemStatusType.Request && s.ItemStatusDisplayName == "AUF");
                                }
                                else if (lStatusFromImport == "PEN")
                                {
                                    lReportItemStatus = lReportItemStatuses.FirstOrDefault(s => s.StatusType == ReportItemStatusType.Request && s.ItemStatusDisplayName == "PEN");
                                }
                                else if (lStatusFromImport == "ENT")
                                {
                                    lReportItemStatus = lReportItemStatuses.FirstOrDefault(s => s.StatusType == ReportItemStatusType.Overview && s.ItemStatusDisplayName == "ENT");
                                }
                                else if (lStatusFromImport == "HIN")
                                {
                                    lReportItemStatus = lReportItemStatuses.FirstOrDefault(s => s.StatusType == ReportItemStatusType.Overview && s.ItemStatusDisplayName == "HIN");
                                }
                                else if (lStatusFromImport == "INF")
                                {
                                    lReportItemStatus = lReportItemStatuses.FirstOrDefault(s => s.StatusType == ReportItemStatusType.Overview && s.ItemStatusDisplayName == "INF");
                                }
                                else if (lStatusFromImport == "PAR")
                                {
                                    lReportItemStatus = lReportItemStatuses.FirstOrDefault(s => s.StatusType == ReportItemStatusType.Overview && s.ItemStatusDisplayName == "PAR");
                                }
                                else if (lStatusFromImport == "STA")
                                {
                                    lReportItemStatus = lReportItemStatuses.FirstOrDefault(s => s.StatusType == ReportItemStatusType.Overview && s.ItemStatusDisplayName == "STA");
                                }

                                // 3) If the import status matches a status, create the item, fill all texts and save everything

                                if (lReportItemStatus is not null)
                                {
                                    // Empties the shared document so only this row's text is
                                    // formatted and exported.
                                    _richEditControl.Document.Delete(_richEditControl.Document.CreateRange(0, _richEditControl.Document.Length));

                                    // The item goes into the successor report created for its
                                    // collection in this run.
                                    int lReportId = _reportCollectionReportMapping[lReportCollectionId].ReportID;

                                    // Reads the setting whose key equals the collection ID; if
                                    // none matches, the property access throws and the import
                                    // rolls back.
                                    int lItemCodeNumberOfDigits = _context.ReportCollectionSettings.FirstOrDefault(s => s.ReportCollectionSettingID == lReportCollectionId).
                                        NumberOfDigitsForReportItemCode;

                                    ReportItem lReportItem = new ReportItem();
                                    lReportItem.CreatedByID = aEnvironment.CurrentUserId;
                                    lReportItem.LastModifiedByID = aEnvironment.CurrentUserId;
                                    lReportItem.CreationDate = DateTime.Now;
                                    lReportItem.LastModifiedDate = DateTime.Now;
                                    lReportItem.IsRoot = true;

                                    lReportItem.ReportID = lReportId;
                                    lReportItem.IsHistoryCompleted = false;

                                    lReportItem.ReportItemShort = lDataRow[_column_titel].ToString();

                                    // The chapter is looked up with the row's trimmed short name
                                    // within the same collection; an item without a match gets no
                                    // chapter.
                                    var lChapter = _chapterMapping.Keys.FirstOrDefault(s => s.Item1 == lReportCollectionId && s.Item2 == lDataRow[_column_unterkapitel_short].ToString().Trim());

                                    if (lChapter is not null)
                                    {
                                        lReportItem.ChapterID = _chapterMapping[lChapter].ChapterID;
                                    }

                                    // The digit count is passed in and also received back through
                                    // the out parameter.
                                    lReportItem.ReportItemCode =
                                        ReportItemStaticMethods.GenerateItemCode(aEnvironment, lReportId, lReportCollectionId, _context, lItemCodeNumberOfDigits, out lItemCodeNumberOfDigits);

                                    // Font from the collection's settings, applied below to the
                                    // whole description text.
                                    string lFontName = _context.ReportCollectionSettings.Find(lReportCollectionId).Font_TextAndHeader_FontName;
                                    float lFontSize = _context.ReportCollectionSettings.Find(lReportCollectionId).Font_TextAndHeader_Size;

                                    // Insertion point at the start of the now empty document.
                                    DocumentPosition lDocumentPosition = _richEditControl.Document.CreatePosition(0);

                                    string lItemToStore = lDataRow[_column_beschreibung].ToString().Trim();

                                    _richEditControl.Document.InsertText(lDocumentPosition, lItemToStore);

                                    // A fresh position at 0 marks the start of the inserted text
                                    // for the range.
                                    lDocumentPosition = _richEditControl.Document.CreatePosition(0);

                                    // The range covers exactly the inserted description; a
                                    // 40-character text gives positions 0 to 40.
                                    DocumentRange lRange = _richEditControl.Document.CreateRange(lDocumentPosition, lItemToStore.Length);
                                    CharacterProperties lCharacterPropertiesFormat = _richEditControl.Document.BeginUpdateCharacters(lRange);
                                    lCharacterPropertiesFormat.FontName = lFontName;
                                    lCharacterPropertiesFormat.FontSize = lFontSize;

                                    // Font changes made between BeginUpdateCharacters and this
                                    // call are applied to the range here.
                                    _richEditControl.Document.EndUpdateCharacters(lCharacterPropertiesFormat);

                                    // The RTF carries the formatting, while the plain text field
                                    // keeps the trimmed description.
                                    lReportItem.ReportItemContentRTF = _richEditControl.RtfText;
                                    lReportItem.ReportItemContentText = lItemToStore;
                                    lReportItem.ItemStatusID = lReportItemStatus.ItemStatusID;
                                    lReportItem.StatusText = lReportItemStatus.LocalizedItemStatusName;
                                    lReportItem.UseDayFormat = true;

                                    // Stores the row's trimmed ID on the item; these values drive
                                    // the task grouping afterwards.
                                    ReportItemAttributeValue lAttributeValue = new ReportItemAttributeValue()
                                                                               {
                                                                                   AttributeID = _attributes.FirstOrDefault().AttributeID,
                                                                                   Value = lDataRow[_column_id].ToString().Trim()
                                                                               };
                                    lAttributeValue.CreatedByID = aEnvironment.CurrentUserId;
                                    lAttributeValue.LastModifiedByID = aEnvironment.CurrentUserId;
                                    lAttributeValue.CreationDate = DateTime.Now;
                                    lAttributeValue.LastModifiedDate = DateTime.Now;

                                    // Attached through the item's collection, so adding the item
                                    // to the context also adds the value.
                                    lReportItem.ReportItemAttributeValues.Add(lAttributeValue);

                                    _reportItems.Add(lReportItem);
                                    _attributeValues.Add(lAttributeValue);

                                    _context.ReportItems.Add(lReportItem);

                                    // Saved per row, so each item and its attribute value are
                                    // stored before the next row is handled.
                                    _context.SaveChanges();
                                }

                                #endregion
                            }
                        }
                    }

                    #endregion

                    // a) Generate tasks for all items of those ID's where more than one

                    int lAttributeID = _attributes.FirstOrDefault().AttributeID;

                    // Reloads every stored value of the ID attribute, not just those of this run,
                    // so items from earlier imports with the same ID join the same task.
                    _attributeValues = _context.ReportItemAttributeValues.Where(s => s.AttributeID == lAttributeID).ToList();

                    // Keeps values held by at least two different items, and Distinct leaves one
                    // entry per value. For example, items 10 and 11 both holding "A7" give "A7",
                    // while a value held only by item 12 is dropped.
                    List<string> lListOfValues = _attributeValues.Where(s => _attributeValues.Any(c => c.Value == s.Value && c.ReportItemID != s.ReportItemID))
                                                                 .ToList().Select(s => s.Value).Distinct().ToList();

                    #region Generate Tasks for all atributes with multiple values

                    if (lListOfValues.Any())
                    {
                        // New tasks reference a company entry named DEFAULT for the project. It is
                        // created here when missing and saved so its ID is available.
                        var lCompanyProjectData =
                            _context.CompanyProjectData.FirstOrDefault(c => c.ProjectID == aProjectId && c.CompanyShort == "DEFAULT");

                        if (lCompanyProjectData is null)
                        {
                            lCompanyProjectData = new CompanyProjectData();
                            lCompanyProjectData.CreatedByID = aEnvironment.CurrentUserId;
                            lCompanyProjectData.LastModifiedByID = aEnvironment.CurrentUserId;
                            lCompanyProjectData.CreationDate = DateTime.Now;
                            lCompanyProjectData.LastModifiedDate = DateTime.Now;

                            lCompanyProjectData.CompanyShort = "DEFAULT";
                            lCompanyProjectData.ProjectID = aProjectId;

                            _context.CompanyProjectData.Add(lCompanyProjectData);
                            _context.SaveChanges();
                        }

                        // Default priority, type and status for new tasks; the first match is
                        // taken when several are marked as default.
                        var lTaskItemPriority = _context.TaskItemPriorities.FirstOrDefault(s => s.IsDefault == true);
                        var lTaskItemType = _context.TaskItemTypes.FirstOrDefault(s => s.IsDefault == true);
                        var lTaskItemStatus = _context.TaskItemStatus.FirstOrDefault(s => s.IsDefault == true);

                        foreach (var lDistinctValue in lListOfValues)
                        {
                            // The items are those whose value equals the ID exactly, as in the
                            // grouping above, so '_' or '%' in an ID matches no other ID.
                            var lItemIds = _attributeValues.Where(c => c.Value == lDistinctValue).Select(c => c.ReportItemID).ToList();
                            // Deferred query, run again by each FirstOrDefault and ToList below.
                            var lReportItems = _context.ReportItems.Where(s => lItemIds.Contains(s.ReportItemID));

                            var lReportItemIds = lReportItems.Select(s => s.ReportItemID);

                            // Reuses any task already linked to one of these items, so a rerun
                            // extends the existing task instead of creating another.
                            var lTaskItem = _context.TaskItems.Include(s => s.ReportItems)
                                                    .FirstOrDefault(s => s.ReportItems.Any(s => lReportItemIds.Contains(s.ReportItemID)));

                            if (lTaskItem is null)
                            {
                                // The new task is titled with the short text of the first matching
                                // item and dated today. It has one involved entry for the DEFAULT
                                // company.
                                lTaskItem = new TaskItem()
                                            {
                                                ProjectID = aProjectId,
                                                Subject = lReportItems.FirstOrDefault()?.ReportItemShort,
                                                TaskItemPriorityID = lTaskItemPriority.TaskItemPriorityID,
                                                TaskItemTypeID = lTaskItemType.TaskItemTypeID,
                                                TaskItemStatusID = lTaskItemStatus.TaskItemStatusID,

                                                CreatedByID = aEnvironment.CurrentUserId,
                                                LastModifiedByID = aEnvironment.CurrentUserId,

                                                CreationDate = DateTime.Now,
                                                LastModifiedDate = DateTime.Now,

                                                StartDateTime = DateTime.Today,
                                                EndDateTime = DateTime.Today,

                                                TaskItemInvolvedEntities = new List<TaskItemInvolved>()
                                                                           {
                                                                               new()
                                                                               {
                                                                                   CreatedByID = aEnvironment.CurrentUserId,
                                                                                   LastModifiedByID = aEnvironment.CurrentUserId,
                                                                                   CreationDate = DateTime.Now,
                                                                                   LastModifiedDate = DateTime.Now,
                                                                                   CompanyProjectDataID = lCompanyProjectData.CompanyProjectDataID
                                                                               }
                                                                           }
                                            };
                                _context.TaskItems.Add(lTaskItem);
                            }

                            foreach (var lReportItem in lReportItems.ToList())
                            {
                                // Only items not yet linked are added, so no item is linked twice
                                // to the same task.
                                if (!lTaskItem.ReportItems.Any(s => s.ReportItemID == lReportItem.ReportItemID))
                                {
                                    lTaskItem.ReportItems.Add(lReportItem);
                                }
                            }

                            _taskItems.Add(lTaskItem);
                            // Saved per value, so a task created here is found by the lookup for
                            // any later value sharing its items.
                            _context.SaveChanges();
                        }
                    }

                    #endregion
                    _context.SaveChanges();

                    // Reached only after all saves succeed. An exception before this leaves the
                    // transaction uncommitted for the catch block.
                    _context.CommitAndDispose(contextTransaction);
                }
                catch (Exception exc)
                {
                    // Rollback runs only when the transaction still has an underlying transaction
                    // with a connection; otherwise only the logging below happens.
                    if (contextTransaction is not null)
                    {
                        if (contextTransaction.UnderlyingTransaction is not null)
                        {
                            if (contextTransaction.UnderlyingTransaction.Connection is not null)
                            {
                                contextTransaction.Rollback();
                                contextTransaction.Dispose();
                            }
                        }
                    }

                    // The exception is logged at MessageBoxError level, and the method reports
                    // failure instead of rethrowing.
                    aEnvironment.Log(ErrorLogLevel.MessageBoxError, "DataIO.PerformReportItemImport", "Critical error while adding new report.", exc);

                    success = false;
                }
            }

            return success;
        }

        /// <summary>
        /// Builds an unsaved status for one collection, using the same text as name and display
        /// name, which the item pass's lookups depend on. Styling is fixed to Calibri 12, black on
        /// transparent, right aligned, and flagged as a default type. The caller adds it to the
        /// context.
        /// </summary>
        private ReportItemStatus CreateStatus(int aReportCollectionId, ReportItemStatusType aStatusType, string aName, CurrentUserEnvironment aEnvironment)
        {
            ReportItemStatus lReportItemStatus = new ReportItemStatus();
            lReportItemStatus.ItemStatusName = aName;
            lReportItemStatus.ItemStatusDisplayName = aName;
            lReportItemStatus.StatusType = aStatusType;
            lReportItemStatus.FontName = "Calibri";
            lReportItemStatus.Alignment = Alignment.Right;
            lReportItemStatus.FontForeColor = Color.Black;
            lReportItemStatus.FontBackColor = Color.Transparent;
            lReportItemStatus.FontSize = 12;
            lReportItemStatus.IsDefaultType = true;
            lReportItemStatus.ReportCollectionID = aReportCollectionId;

            lReportItemStatus.CreatedByID = aEnvironment.CurrentUserId;
            lReportItemStatus.LastModifiedByID = aEnvironment.CurrentUserId;
            lReportItemStatus.CreationDate = DateTime.Now;
            lReportItemStatus.LastModifiedDate = DateTime.Now;

            return lReportItemStatus;
        }

        /// <summary>
        /// Releases the context and the edit control. Afterwards the collection fields are null, so
        /// the instance cannot run another import.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        private bool _disposed;

        /// <summary>
        /// Guarded by _disposed so a second call does nothing. The disposing flag is not checked,
        /// so both objects are released either way.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            // Clears and drops the lookup lists, so this instance no longer references their
            // entities.
            _reportCollections?.Clear();
            _reportCollections = null;

            _reportCollectionReportMapping?.Clear();
            _reportCollectionReportMapping = null;

            _chapterMapping?.Clear();
            _chapterMapping = null;

            _reportItems?.Clear();
            _reportItems = null;

            _taskItems?.Clear();
            _taskItems = null;

            _attributeValues?.Clear();
            _attributeValues = null;

            _attributes?.Clear();
            _attributes = null;

            // Disposing the context ends its tracking of the entities loaded and added during the
            // run.
            _context?.Dispose();
            _richEditControl?.Dispose();

            _disposed = true;
        }

        #endregion
    }
}
