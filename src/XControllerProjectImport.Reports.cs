/*
 * Copies the reports of the chosen report collections from a reading context into a writing
 * context, along with their attribute values and text blocks. Foreign keys are rewritten through
 * static dictionaries that map source IDs to target IDs. Import_Project_Reports saves the reports
 * once so they get new IDs and records each source-to-new pair in ReportMapping. It then restores
 * predecessor and root links in a second save and only after that calls the child import steps,
 * which rely on ReportMapping being complete. Each step ends by detaching everything from both
 * contexts, so the next step starts with empty change trackers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gartetix.GartetixX.Data;
using System.Data.Entity;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerProjectImport
    {
        /// <summary>
        /// These static maps from source IDs to target IDs are shared by every method of the class
        /// and last across calls. This code only reads them, except ReportMapping. An empty map, or
        /// a missing key, leaves the matching ID at its source value.
        /// </summary>
        private static Dictionary<int, int> AttributeMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> AttributeOptionMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> CompanyProjectDataMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> EmployeeProjectDataMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> ReportCollectionMapping = new Dictionary<int, int>();
        /// <summary>
        /// Import_Project_Reports fills this with Add, pairing each source ReportID with the newly
        /// generated one. A source ID already present from an earlier call makes that Add throw.
        /// </summary>
        private static Dictionary<int, int> ReportMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> TextBlockTemplateMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> TaskItemMapping = new Dictionary<int, int>();
        /// <summary>
        /// Maps source report status IDs to target ones; a status without an entry keeps its source
        /// ID.
        /// </summary>
        private static Dictionary<int, int> _reportStatusMapping = new Dictionary<int, int>();

        public static void Import_Project_Reports(
            CurrentUserEnvironment aEnvironment,
            string aImportSourcePath,
            IEnumerable<int> aSourceReportCollectionIDs,
            int aSourceProjectID,
            int aTargetProjectID,
            Entities aReadingContext,
            Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(GartetixX.Log.ErrorLogLevel.DEBUG, "GartetixXProjectImport",
                                String.Format("Importing Reports."));
                var _Reports = new List<Report>();
                List<int> _SourceReportIDs = new List<int>();
                // The whole Reports table is loaded and then filtered in memory. These entities
                // are tracked by the reading context, unlike the child steps, which load with
                // AsNoTracking.
                _Reports = aReadingContext.Reports.ToList();
                //Restrict targets to be imported
                _Reports.RemoveAll(x => !aSourceReportCollectionIDs.Contains(x.ReportCollectionID));

                // The two arrays are indexed in the order of _Reports. The loop after the first
                // SaveChanges walks the same list in the same order, so index i pairs a saved
                // report with its source values. For example, if _Reports[0] had ReportID 15 and
                // PredecessorID 12, then predecessorKeys[0] is 15 and predecessorValues[0] is 12.
                int[] predecessorKeys = new int[_Reports.Count];
                int?[] predecessorValues = new int?[_Reports.Count];
                int i = 0;

                foreach (var _Report in _Reports)
                {
                    // The reports will only get new IDs when they are saved. We store a backup of all the predecessor ids so we can restore them when creating them
                    predecessorKeys[i] = _Report.ReportID;
                    predecessorValues[i] = _Report.PredecessorID;
                    _SourceReportIDs.Add(_Report.ReportID);
                    i++;

                    // Each employee reference is swapped only when the map has an entry for it;
                    // otherwise the source employee ID is kept.
                    if (_Report.MeetingLeaderID.HasValue && EmployeeProjectDataMapping.Any())
                    {
                        if (EmployeeProjectDataMapping.ContainsKey(_Report.MeetingLeaderID.Value))
                        {
                            _Report.MeetingLeaderID = EmployeeProjectDataMapping[_Report.MeetingLeaderID.Value];
                        }
                    }

                    if (_Report.AuthorID.HasValue && EmployeeProjectDataMapping.Any())
                    {
                        if (EmployeeProjectDataMapping.ContainsKey(_Report.AuthorID.Value))
                        {
                            _Report.AuthorID = EmployeeProjectDataMapping[_Report.AuthorID.Value];
                        }
                    }

                    if (_Report.ITAuthorID.HasValue && EmployeeProjectDataMapping.Any())
                    {
                        if (EmployeeProjectDataMapping.ContainsKey(_Report.ITAuthorID.Value))
                        {
                            _Report.ITAuthorID = EmployeeProjectDataMapping[_Report.ITAuthorID.Value];
                        }
                    }

                    if (_Report.ITReleasedByID.HasValue && EmployeeProjectDataMapping.Any())
                    {
                        if (EmployeeProjectDataMapping.ContainsKey(_Report.ITReleasedByID.Value))
                        {
                            _Report.ITReleasedByID = EmployeeProjectDataMapping[_Report.ITReleasedByID.Value];
                        }
                    }

                    if (_Report.ITSentByID.HasValue && EmployeeProjectDataMapping.Any())
                    {
                        if (EmployeeProjectDataMapping.ContainsKey(_Report.ITSentByID.Value))
                        {
                            _Report.ITSentByID = EmployeeProjectDataMapping[_Report.ITSentByID.Value];
                        }
                    }
                    // Unlike the other references, an unmapped task item, including when
                    // TaskItemMapping is empty, is set to null instead of keeping the source ID.
                    if (_Report.TaskItemID.HasValue)
                    {
                        if (TaskItemMapping.Any() && TaskItemMapping.ContainsKey(_Report.TaskItemID.Value))
                        {
                            _Report.TaskItemID = TaskItemMapping[_Report.TaskItemID.Value];
                        }
                        else
                        {
                            _Report.TaskItemID = null;
                        }
                    }

                    // The predecessor points at a source report that has no target ID until the
                    // first save, so the link is cleared here. It is rebuilt later from
                    // predecessorValues.
                    _Report.PredecessorID = null;
                    _Report.Predecessor = null;

                    if (_Report.CompanyID.HasValue && CompanyProjectDataMapping.Any())
                    {
                        if (CompanyProjectDataMapping.ContainsKey(_Report.CompanyID.Value))
                        {
                            _Report.CompanyID = CompanyProjectDataMapping[_Report.CompanyID.Value];
                        }
                    }

                    if (_Report.FollowUpMeetingCompanyID.HasValue && CompanyProjectDataMapping.Any())
                    {
                        if (CompanyProjectDataMapping.ContainsKey(_Report.FollowUpMeetingCompanyID.Value))
                        {
                            _Report.FollowUpMeetingCompanyID = CompanyProjectDataMapping[_Report.FollowUpMeetingCompanyID.Value];
                        }
                    }

                    // ReportCollectionID is not nullable, so it is remapped when an entry exists
                    // and otherwise keeps its source value.
                    if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(_Report.ReportCollectionID))
                    {
                        _Report.ReportCollectionID = ReportCollectionMapping[_Report.ReportCollectionID];
                    }

                    // The audit fields are set to the importing user. DeletedByID is replaced only
                    // when it was set, so a deleted report stays marked deleted.
                    _Report.CreatedByID = aEnvironment.CurrentUser.UserID;
                    _Report.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (_Report.DeletedByID != null)
                    {
                        _Report.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }

                    if (_Report.ReportStatusID.HasValue && _reportStatusMapping.Any())
                    {
                        if (_reportStatusMapping.ContainsKey(_Report.ReportStatusID.Value))
                        {
                            _Report.ReportStatusID = _reportStatusMapping[_Report.ReportStatusID.Value];
                        }
                    }
                }

                // Save once to write and generate new ReportIDs
                aWritingContext.Reports.AddRange(_Reports);
                // This first save gives every object in _Reports its new ReportID. Those IDs are
                // then available to read in the loop below.
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();

                // Match old report IDs to imported Ids
                var _SourcePredecessorIDs = new Dictionary<Report, int?>();
                // i is reset so the index lines up again with the arrays filled in the first loop.
                i = 0;
                foreach (var _Report in _Reports)
                {
                    // GetValue returns object, so the value is cast back. If source report 15 was
                    // saved as 803, this adds ReportMapping[15] = 803.
                    ReportMapping.Add(
                        (int)predecessorKeys.GetValue(i),
                        _Report.ReportID);

                    // Keyed by the Report instance itself, since its ReportID now holds the new
                    // value and no longer identifies the source row.
                    _SourcePredecessorIDs.Add(_Report, (int?)predecessorValues.GetValue(i));

                    i++;
                }

                foreach (var _Report in _Reports)
                {
                    var tempPredecessorId = _SourcePredecessorIDs[_Report];
                    // Example: a report whose source predecessor was 15 gets PredecessorID 803. A
                    // null or non-positive predecessor leaves the link null.
                    if (tempPredecessorId != null && tempPredecessorId > 0 && ReportMapping.ContainsKey((int)tempPredecessorId))
                    {
                        // A predecessor outside the imported reports has no copy, so its link
                        // stays cleared; a root outside them is cleared below.
                        _Report.PredecessorID = ReportMapping[(int)tempPredecessorId];
                    }
                    // RootID was not cleared before the first save and is translated here; for
                    // instance, 15 becomes 803. A null, zero or negative RootID is left unchanged.
                    if (_Report.RootID != null && _Report.RootID > 0)
                        _Report.RootID = ReportMapping.ContainsKey((int)_Report.RootID) ? ReportMapping[(int)_Report.RootID] : (int?)null;
                }

                // This second save writes the restored predecessor and root links. Detaching both
                // contexts afterwards leaves no tracked reports for the child steps.
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll(true);
                _Reports = null;
                aReadingContext.DetachAll(true);

                // _SourceReportIDs holds the source report IDs. Each child step filters by those IDs
                // and then maps them through ReportMapping.
                Import_Project_ReportAttributeValues(
                    aEnvironment,
                    aImportSourcePath,
                    _SourceReportIDs,
                    aReadingContext,
                    aWritingContext);

                Import_Project_ReportTextBlocks(
                    aEnvironment,
                    aImportSourcePath,
                    _SourceReportIDs,
                    aReadingContext,
                    aWritingContext);

                // Unlike the other child steps, the two employee-group steps also receive the
                // source and target project IDs.
                Import_Project_EmployeeProjectDataGroups(
                    aEnvironment,
                    aImportSourcePath,
                    aSourceProjectID,
                    aTargetProjectID,
                    _SourceReportIDs,
                    aReadingContext,
                    aWritingContext);

                Import_Project_EmployeeProjectDataEmployeeProjectDataGroups(
                    aEnvironment,
                    aImportSourcePath,
                    aSourceProjectID,
                    aTargetProjectID,
                    _SourceReportIDs,
                    aReadingContext,
                    aWritingContext);

                Import_Project_ParticipantMailingItems(
                    aEnvironment,
                    aImportSourcePath,
                    _SourceReportIDs,
                    aReadingContext,
                    aWritingContext);

                Import_Project_ReportItems(
                    aEnvironment,
                    aImportSourcePath,
                    _SourceReportIDs,
                    aReadingContext,
                    aWritingContext);
            }
            catch (Exception e)
            {
                // The generic message is logged and the exception is rethrown with its original
                // stack. Any reports already written by the saves above are not rolled back by
                // this block.
                aEnvironment.Log(GartetixX.Log.ErrorLogLevel.ERROR, "GartetixXProjectImport.Import_Project_Reports",
                                "Error while importing Reports.");
                throw;
            }
        }

        public static void Import_Project_ReportAttributeValues(
            CurrentUserEnvironment aEnvironment,
            string aImportSourcePath,
            IEnumerable<int> aSourceReportIDs,
            Entities aReadingContext,
            Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(GartetixX.Log.ErrorLogLevel.DEBUG, "GartetixXProjectImport",
                                String.Format("Importing ReportAttributeValues."));
                var _ReportAttributeValues = new List<ReportAttributeValue>();
                // Loaded without tracking and with Attribute included, so its data type can be
                // checked. Files-type values are excluded in the query, while the report filter
                // runs in memory.
                _ReportAttributeValues = aReadingContext.ReportAttributeValues.AsNoTracking().Include(s => s.Attribute).Where(x => x.Attribute.AttributeDataType != AttributeDataType.Files).ToList();
                //Restrict targets to be imported
                _ReportAttributeValues.RemoveAll(x => !aSourceReportIDs.Contains(x.ReportID));

                foreach (var _ReportAttributeValue in _ReportAttributeValues)
                {
                    // Only values of imported reports remain after the filter above. So after
                    // Import_Project_Reports has run, each ReportID here is normally found in
                    // ReportMapping.
                    if (ReportMapping.Any() && ReportMapping.ContainsKey(_ReportAttributeValue.ReportID))
                    {
                        _ReportAttributeValue.ReportID = ReportMapping[_ReportAttributeValue.ReportID];
                    }

                    // Because && binds tighter than ||, the AttributeOptionMapping.Any() test only
                    // gates MultiOptions. Options and List values enter this branch even when the
                    // map is empty, and then take the else branch.
                    if (_ReportAttributeValue.Attribute.AttributeDataType == AttributeDataType.Options ||
                        _ReportAttributeValue.Attribute.AttributeDataType == AttributeDataType.List ||
                        _ReportAttributeValue.Attribute.AttributeDataType == AttributeDataType.MultiOptions &&
                        AttributeOptionMapping.Any())
                    {
                        int tempAttributeValue = 0;
                        // Value holds an option ID as text. Value "42" with a map entry 42 → 97
                        // becomes Value "97" and AttributeOptionID 97. A non-numeric or unmapped
                        // value keeps its text but loses AttributeOptionID.
                        if (int.TryParse(_ReportAttributeValue.Value, out tempAttributeValue) &&
                            AttributeOptionMapping.ContainsKey(tempAttributeValue))
                        {
                            _ReportAttributeValue.Value = AttributeOptionMapping[tempAttributeValue].ToString();
                            _ReportAttributeValue.AttributeOptionID = AttributeOptionMapping[tempAttributeValue];
                        }
                        else
                        {
                            _ReportAttributeValue.AttributeOptionID = null;
                        }
                    }


                    _ReportAttributeValue.CreatedByID = aEnvironment.CurrentUser.UserID;
                    _ReportAttributeValue.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (_ReportAttributeValue.DeletedByID != null)
                    {
                        _ReportAttributeValue.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }
                    // The included Attribute is dropped before Add, because Add would otherwise
                    // put that attribute into the writing context as a new row. AttributeID alone
                    // carries the link.
                    _ReportAttributeValue.Attribute = null;

                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(_ReportAttributeValue.AttributeID))
                    {
                        _ReportAttributeValue.AttributeID = AttributeMapping[_ReportAttributeValue.AttributeID];
                    }

                    aWritingContext.ReportAttributeValues.Add(_ReportAttributeValue);
                }

                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                // Detaching both contexts keeps the next step from seeing these rows as tracked
                // entities.
                aWritingContext.DetachAll(true);
                aReadingContext.DetachAll(true);

            }
            catch (Exception e)
            {
                // Same log-and-rethrow handling as in Import_Project_Reports; values saved before
                // the failure stay saved.
                aEnvironment.Log(GartetixX.Log.ErrorLogLevel.ERROR, "GartetixXProjectImport.Import_Project_ReportAttributeValues",
                                "Error while importing ReportAttributeValues.");
                throw;
            }
        }

        public static void Import_Project_ReportTextBlocks(
            CurrentUserEnvironment aEnvironment,
            string aImportSourcePath,
            IEnumerable<int> aSourceReportIDs,
            Entities aReadingContext,
            Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(GartetixX.Log.ErrorLogLevel.DEBUG, "GartetixXProjectImport",
                                String.Format("Importing ReportTextBlocks."));
                var _ReportTextBlocks = new List<ReportTextBlock>();
                // All text blocks are read without tracking, then narrowed to the imported source
                // reports in memory.
                _ReportTextBlocks = aReadingContext.ReportTextBlocks.AsNoTracking().ToList();
                //Restrict targets to be imported
                _ReportTextBlocks.RemoveAll(x => !aSourceReportIDs.Contains(x.ReportID));

                foreach (var _ReportTextBlock in _ReportTextBlocks)
                {
                    // A template without an entry keeps its source TextBlockTemplateID.
                    if (TextBlockTemplateMapping.Any() && TextBlockTemplateMapping.ContainsKey(_ReportTextBlock.TextBlockTemplateID))
                    {
                        _ReportTextBlock.TextBlockTemplateID = TextBlockTemplateMapping[_ReportTextBlock.TextBlockTemplateID];
                    }

                    if (ReportMapping.Any() && ReportMapping.ContainsKey(_ReportTextBlock.ReportID))
                    {
                        _ReportTextBlock.ReportID = ReportMapping[_ReportTextBlock.ReportID];
                    }

                    _ReportTextBlock.CreatedByID = aEnvironment.CurrentUser.UserID;
                    _ReportTextBlock.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (_ReportTextBlock.DeletedByID != null)
                    {
                        _ReportTextBlock.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }
                    // The rows are added one by one and written together by the single SaveChanges
                    // after the loop.
                    aWritingContext.ReportTextBlocks.Add(_ReportTextBlock);
                }

                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll(true);
                aReadingContext.DetachAll(true);

            }
            catch (Exception e)
            {
                // The failure is logged under this method's name and rethrown unchanged to the
                // caller.
                aEnvironment.Log(GartetixX.Log.ErrorLogLevel.ERROR, "GartetixXProjectImport.Import_Project_ReportTextBlocks",
                                "Error while importing ReportTextBlocks.");
                throw;
            }
        }
    }
}
