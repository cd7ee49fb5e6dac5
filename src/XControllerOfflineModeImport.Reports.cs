/*
 * Copies reports that were created or edited offline from the reading context into the writing
 * context, rewriting each foreign key through the static mapping dictionaries shared with the
 * other import steps. New reports go in over several passes, so a report is inserted only once its
 * root and predecessor exist on the target side. After each pass is saved, the code reads the
 * store-assigned IDs and records each old-to-new pair in ReportMapping for later passes and for
 * the changed-report step. Reports that already existed are then remapped and written back as
 * full-row updates in one final save. The employee, company, task item, report collection, user
 * and status mappings are read here and must be filled beforehand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        /// <summary>
        /// Any exception is logged and rethrown. Rows already written by an earlier SaveChanges in
        /// this method are not undone here; what happens to them is left to the caller and the
        /// writing context's current transaction.
        /// </summary>
        private static void Import_LaptopMode_Reports(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.NotSet, "GartetixXExport.Import_LaptopMode_Reports", "Started");
                // AsNoTracking loads detached copies, which the code below then adds to or
                // attaches to the writing context. Both lists are fully materialised before any
                // write happens.
                List<Report> lCreatedReports = aReadingContext.Reports.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
                // Reports that were both created and changed offline appear only in the first
                // list, so they are inserted and never take the update path.
                List<Report> lChangedAlreadyExistingReports = aReadingContext.Reports.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();
                Guid lGuid = Guid.NewGuid();
                // The changed report IDs are staged in the search-value table under a fresh Guid,
                // on the writing context's connection and current transaction. The next query can
                // then filter on them through a subquery on that table.
                SearchValue.InsertData(lGuid, lChangedAlreadyExistingReports.Select(s => s.ReportID), aWritingContext.Database.Connection, aWritingContext.Database.CurrentTransaction);
                IQueryable<Int32> lSearchValues = aWritingContext.SearchValues.Where(s => s.Guid == lGuid).Select(s => s.IntValue);
                // ToDictionary runs the query immediately against the writing side and captures
                // each changed report's current server TaskItemID. It must finish before
                // DeleteData removes the staged rows. Reports that have no TaskItemID on the
                // server are left out of the dictionary.
                Dictionary<int, int> lReportIDTaskItemID = aWritingContext.Reports.AsNoTracking().Where(x => x.TaskItemID.HasValue && lSearchValues.Contains(x.ReportID)).ToDictionary(x => x.ReportID, x => x.TaskItemID.Value);

                SearchValue.DeleteData(lGuid, aWritingContext.Database.Connection, aWritingContext.Database.CurrentTransaction);

                // Holds the reading-side IDs of reports inserted so far. The filter compares
                // against these because a candidate's RootID and PredecessorID are still unmapped
                // when they are checked.
                List<Int32> lAlreadyAddedReportIDs = new List<int>();
                //copy the new reports
                while (lCreatedReports.Any())
                {
                    //select all the reports which root report either
                    //is not existing
                    //or is existing already on the server
                    //or has already been added
                    List<Report> liReportsToBeAdded = lCreatedReports.Where(c =>
                    {
                        if (c.RootID == null || (c.RootID != null && lAlreadyAddedReportIDs.Contains((Int32)c.RootID) || (c.RootID != null && !aReadingContext.Reports.Any(ec => ec.ReportID == (Int32)c.RootID && ec.CreatedInLaptopMode) && aWritingContext.Reports.Any(ec => ec.ReportID == (Int32)c.RootID))))
                        {
                            if (c.PredecessorID == null || lAlreadyAddedReportIDs.Contains((Int32)c.PredecessorID) || (!aReadingContext.Reports.Any(ec => ec.ReportID == (Int32)c.PredecessorID && ec.CreatedInLaptopMode) && aWritingContext.Reports.Any(ec => ec.ReportID == (Int32)c.PredecessorID)))
                            {
                                return true;
                            }
                            return false;
                        }
                        return false;
                    }).ToList();

                    Int32[] liAddedReportIDs = new Int32[liReportsToBeAdded.Count()];
                    Int32 i = 0;
                    
                    // If no remaining report qualifies, the leftovers reference something that
                    // never becomes available, for instance a root found nowhere or a cycle.
                    // Without this throw the while loop would never end; the exception message
                    // lists the leftover IDs.
                    if (liReportsToBeAdded.Any() == false)
                    {
                        throw new InvalidOperationException($"{ErrorLogger.ErrorCode(ErrorCodes.GartetixXExport_Import_LaptopMode_Reports_CreatedReportsStillFileledButNoValidReportFoundtoBeAdded)}Invalid state: tempReportsToAdd empty, createdReports still containing following items: " + String.Join(",", lCreatedReports.Select(s => s.ReportID)));
                    }

                    foreach (Report lReport in liReportsToBeAdded)
                    {
                        // The ID is recorded before SaveChanges, while it still holds the
                        // reading-side value. After the save, the same property carries the new
                        // key.
                        liAddedReportIDs[i] = lReport.ReportID;
                        i++;

                        //update all references to project data(values are value types but it doesn't make a difference performance wise)
                        if (lReport.MeetingLeaderID != null)
                        {
                            // Each reference is replaced only when its mapping contains the key;
                            // otherwise the value is kept as it is. The same pattern repeats for
                            // every foreign key below.
                            if (EmployeeProjectDataMapping.Any() && EmployeeProjectDataMapping.ContainsKey(lReport.MeetingLeaderID.Value))
                            {
                                lReport.MeetingLeaderID = EmployeeProjectDataMapping[lReport.MeetingLeaderID.Value];
                            }
                        }
                        if (lReport.AuthorID != null)
                        {
                            if (EmployeeProjectDataMapping.Any() && EmployeeProjectDataMapping.ContainsKey(lReport.AuthorID.Value))
                            {
                                lReport.AuthorID = EmployeeProjectDataMapping[lReport.AuthorID.Value];
                            }
                        }
                        if (lReport.ITAuthorID != null)
                        {
                            if (EmployeeProjectDataMapping.Any() && EmployeeProjectDataMapping.ContainsKey(lReport.ITAuthorID.Value))
                            {
                                lReport.ITAuthorID = EmployeeProjectDataMapping[lReport.ITAuthorID.Value];
                            }
                        }
                        if (lReport.ITReleasedByID != null)
                        {
                            if (EmployeeProjectDataMapping.Any() && EmployeeProjectDataMapping.ContainsKey(lReport.ITReleasedByID.Value))
                            {
                                lReport.ITReleasedByID = EmployeeProjectDataMapping[lReport.ITReleasedByID.Value];
                            }
                        }
                        if (lReport.ITSentByID != null)
                        {
                            if (EmployeeProjectDataMapping.Any() && EmployeeProjectDataMapping.ContainsKey(lReport.ITSentByID.Value))
                            {
                                lReport.ITSentByID = EmployeeProjectDataMapping[lReport.ITSentByID.Value];
                            }
                        }
                        if (lReport.TaskItemID != null)
                        {
                            if (TaskItemMapping.Any() && TaskItemMapping.ContainsKey(lReport.TaskItemID.Value))
                            {
                                lReport.TaskItemID = TaskItemMapping[lReport.TaskItemID.Value];
                            }
                        }
                        if (lReport.RootID != null)
                        {
                            // RootID and PredecessorID become the target IDs recorded by earlier
                            // passes, which is why the parent had to be inserted first. A root
                            // that already existed on the writing side and is not a key in
                            // ReportMapping keeps its value.
                            if (ReportMapping.Any() && ReportMapping.ContainsKey(lReport.RootID.Value))
                            {
                                lReport.RootID = ReportMapping[lReport.RootID.Value];
                            }
                        }
                        if (lReport.PredecessorID != null)
                        {
                            if (ReportMapping.Any() && ReportMapping.ContainsKey(lReport.PredecessorID.Value))
                            {
                                lReport.PredecessorID = ReportMapping[lReport.PredecessorID.Value];
                            }
                        }
                        if (lReport.CompanyID != null)
                        {
                            if (CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(lReport.CompanyID.Value))
                            {
                                lReport.CompanyID = CompanyProjectDataMapping[lReport.CompanyID.Value];
                            }
                        }
                        if (lReport.FollowUpMeetingCompanyID != null)
                        {
                            if (CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(lReport.FollowUpMeetingCompanyID.Value))
                            {
                                lReport.FollowUpMeetingCompanyID = CompanyProjectDataMapping[lReport.FollowUpMeetingCompanyID.Value];
                            }
                        }
                        // ReportCollectionID is not nullable, so it is looked up without a null
                        // check.
                        if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(lReport.ReportCollectionID))
                        {
                            lReport.ReportCollectionID = ReportCollectionMapping[lReport.ReportCollectionID];
                        }
                        //update all references to user data
                        if (lReport.CreatedByID != null)
                        {
                            if (UserMapping.Any() && UserMapping.ContainsKey(lReport.CreatedByID.Value))
                            {
                                lReport.CreatedByID = UserMapping[lReport.CreatedByID.Value];
                            }
                        }
                        if (lReport.LastModifiedByID != null)
                        {
                            if (UserMapping.Any() && UserMapping.ContainsKey(lReport.LastModifiedByID.Value))
                            {
                                lReport.LastModifiedByID = UserMapping[lReport.LastModifiedByID.Value];
                            }
                        }
                        if (lReport.DeletedByID != null)
                        {
                            if (UserMapping.Any() && UserMapping.ContainsKey(lReport.DeletedByID.Value))
                            {
                                lReport.DeletedByID = UserMapping[lReport.DeletedByID.Value];
                            }
                        }
                        //update report status
                        if (lReport.ReportStatusID != null)
                        {
                            if (_reportStatusMapping.Any() && _reportStatusMapping.ContainsKey(lReport.ReportStatusID.Value))
                            {
                                lReport.ReportStatusID = _reportStatusMapping[lReport.ReportStatusID.Value];
                            }
                        }

                        aWritingContext.Reports.Add(lReport);
                        aWritingContext.Entry(lReport).State = System.Data.Entity.EntityState.Added;

                        // Removing inside the foreach works because the loop iterates
                        // liReportsToBeAdded, a separate list. Shrinking lCreatedReports is what
                        // eventually ends the while loop.
                        lCreatedReports.Remove(lReport);
                    }
                    // One save per pass. After it, the store-generated keys are in the added
                    // entities, which the mapping step below reads.
                    aWritingContext.SaveChanges();
                    
                    lAlreadyAddedReportIDs.AddRange(liAddedReportIDs);

                    //add the new reports to the dictionary
                    Int32[] liAddedReportNewIDs = liReportsToBeAdded.Select(x => x.ReportID).ToArray();
                    i = 0;
                    // Both arrays come from the same list in the same order, so position i pairs
                    // an old ID with its new one; for example, old 5 saved as 120 gives
                    // ReportMapping[5] = 120. Dictionary.Add throws if an old ID is already a key
                    // in ReportMapping.
                    for (; i < liAddedReportIDs.Length && i < liAddedReportNewIDs.Length; i++)
                    {
                        ReportMapping.Add(liAddedReportIDs[i], liAddedReportNewIDs[i]);
                    }
                }

                //update the changed reports
                foreach (Report lChangedChangedAlreadyExistingReport in lChangedAlreadyExistingReports)
                {
                    //update all references to project data(values are value types but it doesn't make a difference performance wise)
                    if (lChangedChangedAlreadyExistingReport.MeetingLeaderID != null)
                    {
                        // Existing reports get the same remapping as new ones but are never
                        // inserted. By this point ReportMapping covers every offline report
                        // inserted above, so roots and predecessors that point to them resolve.
                        if (EmployeeProjectDataMapping.Any() && EmployeeProjectDataMapping.ContainsKey(lChangedChangedAlreadyExistingReport.MeetingLeaderID.Value))
                        {
                            lChangedChangedAlreadyExistingReport.MeetingLeaderID = EmployeeProjectDataMapping[lChangedChangedAlreadyExistingReport.MeetingLeaderID.Value];
                        }
                    }
                    if (lChangedChangedAlreadyExistingReport.AuthorID != null)
                    {
                        if (EmployeeProjectDataMapping.Any() && EmployeeProjectDataMapping.ContainsKey(lChangedChangedAlreadyExistingReport.AuthorID.Value))
                        {
                            lChangedChangedAlreadyExistingReport.AuthorID = EmployeeProjectDataMapping[lChangedChangedAlreadyExistingReport.AuthorID.Value];
                        }
                    }
                    if (lChangedChangedAlreadyExistingReport.ITAuthorID != null)
                    {
                        if (EmployeeProjectDataMapping.Any() && EmployeeProjectDataMapping.ContainsKey(lChangedChangedAlreadyExistingReport.ITAuthorID.Value))
                        {
                            lChangedChangedAlreadyExistingReport.ITAuthorID = EmployeeProjectDataMapping[lChangedChangedAlreadyExistingReport.ITAuthorID.Value];
                        }
                    }
                    if (lChangedChangedAlreadyExistingReport.ITReleasedByID != null)
                    {
                        if (EmployeeProjectDataMapping.Any() && EmployeeProjectDataMapping.ContainsKey(lChangedChangedAlreadyExistingReport.ITReleasedByID.Value))
                        {
                            lChangedChangedAlreadyExistingReport.ITReleasedByID = EmployeeProjectDataMapping[lChangedChangedAlreadyExistingReport.ITReleasedByID.Value];
                        }
                    }
                    if (lChangedChangedAlreadyExistingReport.ITSentByID != null)
                    {
                        if (EmployeeProjectDataMapping.Any() && EmployeeProjectDataMapping.ContainsKey(lChangedChangedAlreadyExistingReport.ITSentByID.Value))
                        {
                            lChangedChangedAlreadyExistingReport.ITSentByID = EmployeeProjectDataMapping[lChangedChangedAlreadyExistingReport.ITSentByID.Value];
                        }
                    }
                    if (lChangedChangedAlreadyExistingReport.TaskItemID != null)
                    {
                        // If the offline task item is not in TaskItemMapping, the code falls back
                        // to the server's current TaskItemID for this report from
                        // lReportIDTaskItemID. This applies only when the offline value is
                        // non-null, and the value stays unchanged when the server has no task
                        // item.
                        if (TaskItemMapping.Any() && TaskItemMapping.ContainsKey(lChangedChangedAlreadyExistingReport.TaskItemID.Value))
                        {
                            lChangedChangedAlreadyExistingReport.TaskItemID = TaskItemMapping[lChangedChangedAlreadyExistingReport.TaskItemID.Value];
                        }
                        else if (lReportIDTaskItemID.Any() && lReportIDTaskItemID.ContainsKey(lChangedChangedAlreadyExistingReport.ReportID))
                        {
                            lChangedChangedAlreadyExistingReport.TaskItemID = lReportIDTaskItemID[lChangedChangedAlreadyExistingReport.ReportID];
                        }
                    }
                    if (lChangedChangedAlreadyExistingReport.RootID != null)
                    {
                        if (ReportMapping.Any() && ReportMapping.ContainsKey(lChangedChangedAlreadyExistingReport.RootID.Value))
                        {
                            lChangedChangedAlreadyExistingReport.RootID = ReportMapping[lChangedChangedAlreadyExistingReport.RootID.Value];
                        }
                    }
                    if (lChangedChangedAlreadyExistingReport.PredecessorID != null)
                    {
                        if (ReportMapping.Any() && ReportMapping.ContainsKey(lChangedChangedAlreadyExistingReport.PredecessorID.Value))
                        {
                            lChangedChangedAlreadyExistingReport.PredecessorID = ReportMapping[lChangedChangedAlreadyExistingReport.PredecessorID.Value];
                        }
                    }
                    if (lChangedChangedAlreadyExistingReport.CompanyID != null)
                    {
                        if (CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(lChangedChangedAlreadyExistingReport.CompanyID.Value))
                        {
                            lChangedChangedAlreadyExistingReport.CompanyID = CompanyProjectDataMapping[lChangedChangedAlreadyExistingReport.CompanyID.Value];
                        }
                    }
                    if (lChangedChangedAlreadyExistingReport.FollowUpMeetingCompanyID != null)
                    {
                        if (CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(lChangedChangedAlreadyExistingReport.FollowUpMeetingCompanyID.Value))
                        {
                            lChangedChangedAlreadyExistingReport.FollowUpMeetingCompanyID = CompanyProjectDataMapping[lChangedChangedAlreadyExistingReport.FollowUpMeetingCompanyID.Value];
                        }
                    }
                    if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(lChangedChangedAlreadyExistingReport.ReportCollectionID))
                    {
                        lChangedChangedAlreadyExistingReport.ReportCollectionID = ReportCollectionMapping[lChangedChangedAlreadyExistingReport.ReportCollectionID];
                    }
                    //update all references to user data
                    if (lChangedChangedAlreadyExistingReport.CreatedByID != null)
                    {
                        if (UserMapping.Any() && UserMapping.ContainsKey(lChangedChangedAlreadyExistingReport.CreatedByID.Value))
                        {
                            lChangedChangedAlreadyExistingReport.CreatedByID = UserMapping[lChangedChangedAlreadyExistingReport.CreatedByID.Value];
                        }
                    }
                    if (lChangedChangedAlreadyExistingReport.LastModifiedByID != null)
                    {
                        if (UserMapping.Any() && UserMapping.ContainsKey(lChangedChangedAlreadyExistingReport.LastModifiedByID.Value))
                        {
                            lChangedChangedAlreadyExistingReport.LastModifiedByID = UserMapping[lChangedChangedAlreadyExistingReport.LastModifiedByID.Value];
                        }
                    }
                    if (lChangedChangedAlreadyExistingReport.DeletedByID != null)
                    {
                        if (UserMapping.Any() && UserMapping.ContainsKey(lChangedChangedAlreadyExistingReport.DeletedByID.Value))
                        {
                            lChangedChangedAlreadyExistingReport.DeletedByID = UserMapping[lChangedChangedAlreadyExistingReport.DeletedByID.Value];
                        }
                    }
                    if (lChangedChangedAlreadyExistingReport.ReportStatusID != null)
                    {
                        if (_reportStatusMapping.Any() && _reportStatusMapping.ContainsKey(lChangedChangedAlreadyExistingReport.ReportStatusID.Value))
                        {
                            lChangedChangedAlreadyExistingReport.ReportStatusID = _reportStatusMapping[lChangedChangedAlreadyExistingReport.ReportStatusID.Value];
                        }
                    }

                    // Attach followed by Modified marks every column as changed, so the whole
                    // server row is overwritten with the remapped offline values, not only the
                    // fields that were edited.
                    aWritingContext.Reports.Attach(lChangedChangedAlreadyExistingReport);
                    aWritingContext.Entry(lChangedChangedAlreadyExistingReport).State = System.Data.Entity.EntityState.Modified;
                }
                // All updates are sent in a single save after every insert pass has finished.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_Reports", "Error while importing Reports.");
                // throw; rethrows the original exception with its stack trace, after the error has
                // been logged.
                throw;
            }
        }
    }
}
