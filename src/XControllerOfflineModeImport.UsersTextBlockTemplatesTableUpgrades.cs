/*
 * Steps of an offline import that copy data from a laptop database (the reading context, opened as
 * a SQL Server Compact connection where raw SQL is used) into the central database (the writing
 * context). The steps share static id maps from laptop id to central id, such as UserMapping,
 * ProjectMapping, TaskItemMapping and ReportItemMapping. Import_LaptopMode_Users fills
 * UserMapping, and Import_LaptopMode_TextBlockTemplates fills TextBlockTemplateMapping. Other
 * steps only read maps, so those maps must be filled before the steps that read them run, or ids
 * pass through unchanged. Every non-empty step logs "Started", and on any exception logs an error
 * and rethrows it.
 */
using Gartetix.GartetixX.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.Entity;
using Gartetix.GartetixX.Log;
using Gartetix.GartetixX.Localization;
using System.Data.SqlServerCe;
using System.Data.Common;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        /// <summary>
        /// Deletes rows from the central TableUpgrades that no longer exist on the laptop. It only
        /// looks at GartetixX upgrades that either have no EntityId or belong to a locked project.
        /// Rows are matched on EntityId and TableUpgradeKey, and no rows are added. Example:
        /// central holds (5, A) and (null, B), and the laptop holds only (5, A). Then (null, B) is
        /// removed, and (5, A) is kept.
        /// </summary>
        private static void Import_LaptopMode_TableUpgrades(CurrentUserEnvironment aEnvironment, Entities aReadingContext, IEnumerable<int> lAllProjectsWithLaptopLocks, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.INFORMATION, "GartetixXExport.Import_LaptopMode_TableUpgrades", "Started");

                // The laptop list is read once into memory, so the Any test inside the loop runs
                // against a list rather than a new query for each central row.
                var AllTableUpgrades = aReadingContext.TableUpgrades.AsNoTracking().Where(x => x.IsGartetixXUpgrade).ToList();

                // lLockedProjectNumbers holds ProjectNumber values, and TableUpgrades.EntityId is
                // compared against these below.
                var lLockedProjectNumbers = aWritingContext.Projects.Include(s => s.UserRightsProject).AsNoTracking().Where(s => lAllProjectsWithLaptopLocks.Contains(s.ProjectID)).Select(p => p.ProjectNumber).ToList();

                // Rows with no EntityId are checked whatever the locks are. ToList finishes
                // reading the query before any Remove is called on the same set.
                foreach (var lCurrentTableUpgrade in aWritingContext.TableUpgrades.Where(x => x.IsGartetixXUpgrade && (!x.EntityId.HasValue || lLockedProjectNumbers.Contains(x.EntityId.Value))).ToList())
                {
                    // EntityId is nullable, so == treats two nulls as equal. A central row without
                    // EntityId is therefore kept when the laptop has a row without EntityId and
                    // the same key.
                    if (AllTableUpgrades.Any(s => (s.IsGartetixXUpgrade && s.EntityId == lCurrentTableUpgrade.EntityId && s.TableUpgradeKey == lCurrentTableUpgrade.TableUpgradeKey)) == false)
                        aWritingContext.TableUpgrades.Remove(lCurrentTableUpgrade);
                }

                // The removals are only sent to the database here, so a failure earlier in the
                // method leaves the central table untouched.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.ERROR, "XControllerLaptopImport.Import_LaptopMode_TableUpgrades", "Error while importing TableUpgrades.");
                throw;
            }
        }

        /// <summary>
        /// Copies text block templates created offline as new central rows, and those changed (but
        /// not created) offline as updates. Before writing, it remaps ProjectID and the three user
        /// ids through ProjectMapping and UserMapping. Afterwards it records laptop id to central
        /// id for each new template in TextBlockTemplateMapping, so ProjectMapping and UserMapping
        /// must be filled first.
        /// </summary>
        private static void Import_LaptopMode_TextBlockTemplates(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.INFORMATION, "GartetixXExport.Import_LaptopMode_TextBlockTemplates", "Started");

                var AllTextBlockTemplatesCreatedInLaptopMode = aReadingContext.TextBlockTemplates.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
                // Excluding CreatedInLaptopMode keeps a template that was both created and changed
                // offline in the insert list only, so it is not also sent as an update.
                var AllTextBlockTemplatesChangedInLaptopMode = aReadingContext.TextBlockTemplates.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();
                // These ids must be taken before SaveChanges, because the same objects hold their
                // central ids afterwards.
                int[] lOldIds = AllTextBlockTemplatesCreatedInLaptopMode.Select(x => x.TextBlockTemplateID).ToArray();

                foreach (var lCurrentTextBlockTemplate in AllTextBlockTemplatesCreatedInLaptopMode)
                {
                    // ContainsKey alone decides whether the id is remapped. An id that is not in
                    // the map, or an empty map, leaves ProjectID as it came from the laptop.
                    if (ProjectMapping.Any() && ProjectMapping.ContainsKey(lCurrentTextBlockTemplate.ProjectID))
                        lCurrentTextBlockTemplate.ProjectID = ProjectMapping[lCurrentTextBlockTemplate.ProjectID];

                    // The cast is only reached when the id is not null, so a template without a
                    // creator keeps null.
                    if (lCurrentTextBlockTemplate.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lCurrentTextBlockTemplate.CreatedByID))
                            lCurrentTextBlockTemplate.CreatedByID = UserMapping[(int)lCurrentTextBlockTemplate.CreatedByID];
                    }

                    if (lCurrentTextBlockTemplate.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lCurrentTextBlockTemplate.LastModifiedByID))
                            lCurrentTextBlockTemplate.LastModifiedByID = UserMapping[(int)lCurrentTextBlockTemplate.LastModifiedByID];
                    }

                    if (lCurrentTextBlockTemplate.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lCurrentTextBlockTemplate.DeletedByID))
                            lCurrentTextBlockTemplate.DeletedByID = UserMapping[(int)lCurrentTextBlockTemplate.DeletedByID];
                    }

                    aWritingContext.TextBlockTemplates.Add(lCurrentTextBlockTemplate);
                    // Marking the entity Added makes SaveChanges insert it as a new row, not look
                    // for an existing one.
                    aWritingContext.Entry(lCurrentTextBlockTemplate).State = System.Data.Entity.EntityState.Added;
                }

                foreach (var lCurrentTextBlockTemplate in AllTextBlockTemplatesChangedInLaptopMode)
                {
                    if (ProjectMapping.Any() && ProjectMapping.ContainsKey(lCurrentTextBlockTemplate.ProjectID))
                        lCurrentTextBlockTemplate.ProjectID = ProjectMapping[lCurrentTextBlockTemplate.ProjectID];

                    if (lCurrentTextBlockTemplate.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lCurrentTextBlockTemplate.CreatedByID))
                            lCurrentTextBlockTemplate.CreatedByID = UserMapping[(int)lCurrentTextBlockTemplate.CreatedByID];
                    }

                    if (lCurrentTextBlockTemplate.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lCurrentTextBlockTemplate.LastModifiedByID))
                            lCurrentTextBlockTemplate.LastModifiedByID = UserMapping[(int)lCurrentTextBlockTemplate.LastModifiedByID];
                    }

                    if (lCurrentTextBlockTemplate.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lCurrentTextBlockTemplate.DeletedByID))
                            lCurrentTextBlockTemplate.DeletedByID = UserMapping[(int)lCurrentTextBlockTemplate.DeletedByID];
                    }

                    aWritingContext.TextBlockTemplates.Attach(lCurrentTextBlockTemplate);
                    // Attaching the entity and setting it to Modified makes SaveChanges update the
                    // central row with the laptop's TextBlockTemplateID. All the laptop's column
                    // values overwrite the central ones, not just the columns changed offline.
                    aWritingContext.Entry(lCurrentTextBlockTemplate).State = System.Data.Entity.EntityState.Modified;
                }

                aWritingContext.SaveChanges();
                // Reading the keys back only after SaveChanges is what builds the map: for each
                // template added in the earlier loop, SaveChanges writes the database-generated
                // TextBlockTemplateID back into the same object. lOldIds was taken before the
                // save, so index i in both arrays refers to the same template, e.g. laptop ids [3,
                // 7] paired with central ids [120, 121] gives 3→120 and 7→121.
                int[] lNewIds = AllTextBlockTemplatesCreatedInLaptopMode.Select(x => x.TextBlockTemplateID).ToArray();
                // Both arrays come from the same list in the same order, so their lengths match.
                // Each pair is one template before and after the save.
                for (int i = 0; i < lOldIds.Length && i < lNewIds.Length; i++)
                {
                    // Dictionary.Add throws if the map already holds that laptop id, and the catch
                    // below logs and rethrows that error.
                    TextBlockTemplateMapping.Add(lOldIds[i], lNewIds[i]);
                }

            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.ERROR, "XControllerLaptopImport.Import_LaptopMode_TextBlockTemplates", "Error while importing TextBlockTemplates.");
                throw;
            }
        }

        /// <summary>
        /// Inserts every email diagnostic found on the laptop as a new central row, not only those
        /// marked as created offline. Each one is written together with its recipients and document
        /// attachments. Report, agenda, user, attachment document and recipient ids are remapped
        /// through their maps, and ids not found in a map are kept.
        /// </summary>
        private static void Import_LaptopMode_EmailDiagnostic(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.INFORMATION, "GartetixXExport.Import_LaptopMode_EmailDiagnostic", "Started");
                // The Include calls load the recipients and attachments together with each
                // diagnostic, so the children are present for remapping and are added along with
                // their parent.
                var lAllEmailDiagnostics = aReadingContext.EmailDiagnostics.AsNoTracking().Include(s => s.EmailDiagnosticRecipients).Include(s => s.EmailDiagnosticDocumentAttachment).ToList();
                foreach (var lCurrentEmailDiagnostic in lAllEmailDiagnostics)
                {
                    if (ReportMapping.Any())
                    {
                        // ReportID is nullable, and a null stays null. The cast is only reached
                        // after the null check.
                        if (lCurrentEmailDiagnostic.ReportID is not null)
                        {
                            if (ReportMapping.ContainsKey((int)lCurrentEmailDiagnostic.ReportID))
                                lCurrentEmailDiagnostic.ReportID = ReportMapping[(int)lCurrentEmailDiagnostic.ReportID];
                        }
                    }

                    if (AgendaMapping.Any())
                    {
                        if (lCurrentEmailDiagnostic.AgendaID is not null)
                        {
                            if (AgendaMapping.ContainsKey((int)lCurrentEmailDiagnostic.AgendaID))
                                lCurrentEmailDiagnostic.AgendaID = AgendaMapping[(int)lCurrentEmailDiagnostic.AgendaID];
                        }
                    }

                    
                    // UserID is read without a null check or cast, unlike ReportID and AgendaID.
                    if (UserMapping.Any() && UserMapping.ContainsKey(lCurrentEmailDiagnostic.UserID))
                    {
                        lCurrentEmailDiagnostic.UserID = UserMapping[lCurrentEmailDiagnostic.UserID];
                    }

                    if(ReportItemDocumentMapping.Any())
                    {
                        // Only attachments that have a ReportItemDocumentID present in the map are
                        // rewritten. The Where clause filters out null ids before the cast.
                        foreach(var lCurrentEmailDiagnosticDocumentAttachement in lCurrentEmailDiagnostic.EmailDiagnosticDocumentAttachment.Where(s => s.ReportItemDocumentID is not null && ReportItemDocumentMapping.ContainsKey((int)s.ReportItemDocumentID)))
                        {
                            lCurrentEmailDiagnosticDocumentAttachement.ReportItemDocumentID = ReportItemDocumentMapping[(int)lCurrentEmailDiagnosticDocumentAttachement.ReportItemDocumentID];
                        }
                    }

                    if(EmployeeProjectDataMapping.Any())
                    {
                        // The same filter applies here to recipients: null or unmapped
                        // EmployeeProjectDataIDs stay as they are.
                        foreach(var lCurrentEmailDiagnosticRecipient in lCurrentEmailDiagnostic.EmailDiagnosticRecipients.Where(s => s.EmployeeProjectDataID is not null && EmployeeProjectDataMapping.ContainsKey((int)s.EmployeeProjectDataID)))
                        {
                            lCurrentEmailDiagnosticRecipient.EmployeeProjectDataID = EmployeeProjectDataMapping[(int)lCurrentEmailDiagnosticRecipient.EmployeeProjectDataID];
                        }
                    }

                    // Adding the parent also brings its loaded recipients and attachments into the
                    // writing context as new entities, so SaveChanges inserts the whole group.
                    aWritingContext.EmailDiagnostics.Add(lCurrentEmailDiagnostic);
                    aWritingContext.Entry(lCurrentEmailDiagnostic).State = System.Data.Entity.EntityState.Added;
                }

                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.ERROR, "XControllerLaptopImport.Import_LaptopMode_ReportInvitationTextblocks", "Error while importing ReportInvitationTextblocks.");
                throw;
            }
        }

        /// <summary>
        /// Has an empty body, so calling it changes nothing, and it takes no writing context.
        /// </summary>
        private static void Import_LaptopMode_UserRoles(CurrentUserEnvironment aEnvironment, Entities aReadingContext)
        {
        }

        /// <summary>
        /// Replaces the central user assignments of every task item the laptop created or changed
        /// with the laptop's assignments. The join table is read from the laptop with raw SQL, and
        /// the central rows are deleted and inserted with raw SQL. Task item and user ids are
        /// remapped through TaskItemMapping and UserMapping, so both maps must be filled first.
        /// </summary>
        private static void Import_LaptopMode_TaskItemUsers(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            SqlCeCommand lCommand = null;
            try
            {
                aEnvironment.Log(ErrorLogLevel.INFORMATION, "GartetixXImport.Import_LaptopMode_TaskItemUsers", "Started");
                // These laptop TaskItemIDs drive both the deletes and the filter on the rows that
                // get inserted.
                var lAllAddedOrChangedTaskItems = aReadingContext.TaskItems.AsNoTracking()
                                    .Where(x => x.CreatedInLaptopMode || x.ChangedInLaptopMode).Select(x => x.TaskItemID).ToList();

                // The command below runs on the reading context's own connection, which is opened
                // here if it is closed.
                var lConnection = (SqlCeConnection)aReadingContext.Database.Connection;
                if (lConnection.State != ConnectionState.Open)
                    lConnection.Open();

                DataTable lTaskItemUsersTable = new DataTable();
                lCommand = new SqlCeCommand("", lConnection);
                // The subquery uses the same CreatedInLaptopMode/ChangedInLaptopMode condition as
                // the list above, so the rows loaded belong to the touched task items.
                lCommand.CommandText = $"SELECT User_UserID, TaskItem_TaskItemID FROM TaskItemUsers where TaskItem_TaskItemID in (select TaskItemID from TaskItems where CreatedInLaptopMode=1 or ChangedInLaptopMode=1)";
                // DataTable.Load keeps the SELECT column order, so lRow[0] is the user id and
                // lRow[1] is the task item id.
                lTaskItemUsersTable.Load(lCommand.ExecuteReader());

                // The deletes also run when the laptop holds no TaskItemUsers rows for touched
                // task items, so assignments removed offline go centrally too.
                if (lTaskItemUsersTable.Rows.Count > 0 || lAllAddedOrChangedTaskItems.Any())
                {
                    foreach (int lTaskItemID in lAllAddedOrChangedTaskItems)
                    {
                        // Every central assignment of a task item the laptop touched is deleted
                        // before the laptop's rows are inserted, so the laptop's list replaces the
                        // central one rather than merging with it. A task item created offline
                        // is deleted by its mapped central TaskItemID.
                        string lDeleteSql = "DELETE FROM TaskItemUsers WHERE TaskItem_TaskItemID = {0}";
                        // The {0} placeholder is passed as a parameter. Example: laptop task 12
                        // mapped to 340 deletes the central rows for 340, and an unmapped task 15
                        // deletes the rows for 15.
                        aWritingContext.Database.ExecuteSqlCommand(lDeleteSql, TaskItemMapping.ContainsKey(lTaskItemID) ? TaskItemMapping[lTaskItemID] : lTaskItemID);
                    }

                    foreach (DataRow lRow in lTaskItemUsersTable.AsEnumerable())
                    {
                        // The Contains test must run on the laptop task id before lRow[1] is
                        // overwritten with the mapped id below.
                        if (lRow != null && lAllAddedOrChangedTaskItems.Contains((int)lRow[1]))
                        {
                            // Example: row (user 4, task 12) with UserMapping 4→9 and
                            // TaskItemMapping 12→340 is inserted as (9, 340).
                            if (UserMapping.Any() && UserMapping.ContainsKey((int)lRow[0]))
                                lRow[0] = UserMapping[(int)lRow[0]];

                            if (TaskItemMapping.Any() && TaskItemMapping.ContainsKey((int)lRow[1]))
                                lRow[1] = TaskItemMapping[(int)lRow[1]];

                            string lInsertSql = "INSERT INTO TaskItemUsers (User_UserID, TaskItem_TaskItemID) VALUES ({0}, {1})";
                            aWritingContext.Database.ExecuteSqlCommand(lInsertSql, lRow[0], lRow[1]);
                        }
                    }

                    // The raw SQL statements above take effect when they run, not at this call.
                    aWritingContext.SaveChanges();
                }

                // The command is disposed here on the success path, and in the catch on failure.
                lCommand.Dispose();
            }
            catch (Exception)
            {
                // The SQL text is included in the log message only when the command was created.
                aEnvironment.Log(ErrorLogLevel.ERROR, "GartetixXExport.Import_LaptopMode_TaskItemUsers", lCommand != null ? "Error while inserting CompanyDepartment into Database. SQL: " + lCommand.CommandText : "Could not create command");
                if (lCommand != null) lCommand.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Follows the same steps as Import_LaptopMode_TaskItemUsers, for report items. Assignments
        /// of report items created or changed offline replace the central ones, with ids remapped
        /// through ReportItemMapping and UserMapping.
        /// </summary>
        private static void Import_LaptopMode_ReportItemUsers(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            SqlCeCommand lCommand = null;
            try
            {
                aEnvironment.Log(ErrorLogLevel.INFORMATION, "GartetixXImport.Import_LaptopMode_ReportItemUsers", "Started");
                var lAllAddedOrChangedReportItems = aReadingContext.ReportItems.AsNoTracking()
                                    .Where(x => x.CreatedInLaptopMode || x.ChangedInLaptopMode).Select(x => x.ReportItemID).ToList();

                var lConnection = (SqlCeConnection)aReadingContext.Database.Connection;
                if (lConnection.State != ConnectionState.Open)
                    lConnection.Open();

                DataTable lReportItemUsersTable = new DataTable();
                lCommand = new SqlCeCommand("", lConnection);
                // The columns are selected in this order so that lRow[0] is the user id and
                // lRow[1] is the report item id.
                lCommand.CommandText = $"SELECT User_UserID, ReportItem_ReportItemID FROM ReportItemUsers where ReportItem_ReportItemID in (select ReportItemID from ReportItems where CreatedInLaptopMode=1 or ChangedInLaptopMode=1)";
                lReportItemUsersTable.Load(lCommand.ExecuteReader());

                if (lReportItemUsersTable.Rows.Count > 0 || lAllAddedOrChangedReportItems.Any())
                {
                    foreach (int lReportItemID in lAllAddedOrChangedReportItems)
                    {
                        // Same replace-not-merge rule as for TaskItemUsers: central assignments of
                        // each touched report item are removed first, keyed by the central
                        // ReportItemID, the mapped one for an item created offline.
                        string lDeleteSql = "DELETE FROM ReportItemUsers WHERE ReportItem_ReportItemID = {0}";
                        aWritingContext.Database.ExecuteSqlCommand(lDeleteSql, ReportItemMapping.ContainsKey(lReportItemID) ? ReportItemMapping[lReportItemID] : lReportItemID);
                    }

                    foreach (DataRow lRow in lReportItemUsersTable.AsEnumerable())
                    {
                        // The laptop ReportItemID is checked here, before the mapping below
                        // replaces it with the central one.
                        if (lRow != null && lAllAddedOrChangedReportItems.Contains((int)lRow[1]))
                        {
                            if (UserMapping.Any() && UserMapping.ContainsKey((int)lRow[0]))
                                lRow[0] = UserMapping[(int)lRow[0]];

                            if (ReportItemMapping.Any() && ReportItemMapping.ContainsKey((int)lRow[1]))
                                lRow[1] = ReportItemMapping[(int)lRow[1]];

                            string lInsertSql = "INSERT INTO ReportItemUsers (User_UserID, ReportItem_ReportItemID) VALUES ({0}, {1})";
                            // Each row is inserted after its remapping, so a laptop user with no
                            // mapping keeps the laptop UserID.
                            aWritingContext.Database.ExecuteSqlCommand(lInsertSql, lRow[0], lRow[1]);
                        }
                    }

                    aWritingContext.SaveChanges();
                }

                lCommand.Dispose();
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.ERROR, "GartetixXExport.Import_LaptopMode_ReportItemUsers", lCommand != null ? "Error while inserting CompanyDepartment into Database. SQL: " + lCommand.CommandText : "Could not create command");
                if (lCommand != null) lCommand.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Builds UserMapping without writing any users. Each laptop user is matched to a central
        /// user by UserName, and users with no match are mapped to the UserID of the user running
        /// the import. Example: laptop UserID 4 whose name exists centrally as UserID 9 maps 4→9,
        /// and a laptop user with an unknown name maps to the current user's UserID.
        /// </summary>
        private static void Import_LaptopMode_Users(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.INFORMATION, "GartetixXExport.Import_LaptopMode_Users", "Started");
                var lAllUsers = aReadingContext.Users.AsNoTracking().ToList();

                foreach (var laptopUser in lAllUsers)
                {
                    // This runs one central query per laptop user. If several central users share
                    // the name, no ordering decides which one is returned.
                    var lExistingUser = aWritingContext.Users.FirstOrDefault(s => s.UserName == laptopUser.UserName);
                    if (lExistingUser != null)
                    {
                        // Add throws if UserMapping already holds this laptop UserID.
                        UserMapping.Add(laptopUser.UserID, lExistingUser.UserID);
                    }
                    else
                    {
                        UserMapping.Add(laptopUser.UserID, aEnvironment.CurrentUser.UserID);
                    }
                }

                // This method changes no entities, so the call sends nothing that the method
                // itself produced.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.ERROR, "XControllerLaptopImport.Import_LaptopMode_Users", "Error while importing Users.");
                throw;
            }
        }
    }
}
