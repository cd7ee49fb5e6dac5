/*
 * Copies task watch items, user settings and settings that were created or changed in laptop mode
 * from a reading context into a writing context. Each import method loads two separate untracked
 * lists, one for new rows and one for changed rows. It then rewrites the foreign-key ids through
 * the class-wide mapping dictionaries (UserMapping, ProjectMapping and the others), queues the new
 * rows as Added and the changed rows as Modified, and saves once. The mappings are only read here,
 * so they must already be filled when these methods run, because any id without an entry is
 * written unchanged. Failures are logged and rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        /// <summary>
        /// Imports task watch items: rewrites every mapped reference (users, attribute, attribute
        /// option, company, project data, employee, project) on each row, then inserts the new rows
        /// and updates the changed rows in the writing context with one SaveChanges call.
        /// </summary>
        private static void Import_LaptopMode_TaskWatchItems(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            // Any exception, from the queries, the remapping or SaveChanges, is logged under the
            // method's name and rethrown, so the caller decides whether the rest of the import
            // goes on.
            try
            {
                aEnvironment.Log(ErrorLogLevel.Trace, "GartetixXExport.Import_LaptopMode_TaskWatchItems", "Started");

                // AsNoTracking leaves these objects unattached to the reading context, so the same
                // instances can be handed to the writing context and their id fields can be
                // rewritten without the reading context seeing any changes.
                List<TaskWatchItem> tInsertedItems = aReadingContext.TaskWatchItems.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
                // The extra !CreatedInLaptopMode test keeps the two lists disjoint. A row that was
                // created offline and then edited has both flags set, so it lands only in the
                // insert list and is never attached as an update of a row the target does not
                // have.
                List<TaskWatchItem> tUpdatedItems = aReadingContext.TaskWatchItems.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();

                // Every id field below is rewritten in place on the loaded object before it is
                // added, so the insert carries the target database's ids.
                foreach (var transfered in tInsertedItems)
                {
                    #region MapUserID

                    // Each id is remapped the same way: a null id is skipped, an empty mapping is
                    // skipped, and an id missing from the mapping is left as it is. For example,
                    // with UserMapping {5→12}, CreatedByID 5 becomes 12, while CreatedByID 7 stays
                    // 7.
                    if (transfered.CreatedByID.HasValue)
                        if (UserMapping.Any())
                            if (UserMapping.ContainsKey(transfered.CreatedByID.Value))
                                transfered.CreatedByID = UserMapping[transfered.CreatedByID.Value];
                    if (transfered.LastModifiedByID.HasValue)
                        if (UserMapping.Any())
                            if (UserMapping.ContainsKey(transfered.LastModifiedByID.Value))
                                transfered.LastModifiedByID = UserMapping[transfered.LastModifiedByID.Value];
                    if (transfered.DeletedByID.HasValue)
                        if (UserMapping.Any())
                            if (UserMapping.ContainsKey(transfered.DeletedByID.Value))
                                transfered.DeletedByID = UserMapping[transfered.DeletedByID.Value];

                    #endregion

                    #region Attribute

                    // The attribute, attribute option, company and project data references follow
                    // the same pattern, each through its own mapping.
                    if (transfered.AttributeID.HasValue)
                        if (AttributeMapping.Any())
                            if (AttributeMapping.ContainsKey(transfered.AttributeID.Value))
                                transfered.AttributeID = AttributeMapping[transfered.AttributeID.Value];

                    #endregion Attribute

                    #region AttributeOption

                    if (transfered.AttributeOptionID.HasValue)
                        if (AttributeOptionMapping.Any())
                            if (AttributeOptionMapping.ContainsKey(transfered.AttributeOptionID.Value))
                                transfered.AttributeOptionID = AttributeOptionMapping[transfered.AttributeOptionID.Value];

                    #endregion AttributeOption

                    #region Company

                    if (transfered.CompanyID.HasValue)
                        if (CompanyMapping.Any())
                            if (CompanyMapping.ContainsKey(transfered.CompanyID.Value))
                                transfered.CompanyID = CompanyMapping[transfered.CompanyID.Value];

                    #endregion Company

                    #region CompanyProjectData

                    if (transfered.CompanyProjectDataID.HasValue)
                        if (CompanyProjectDataMapping.Any())
                            if (CompanyProjectDataMapping.ContainsKey(transfered.CompanyProjectDataID.Value))
                                transfered.CompanyProjectDataID = CompanyProjectDataMapping[transfered.CompanyProjectDataID.Value];

                    #endregion CompanyProjectData

                    #region Employee

                    // The employee and employee project data ids use their own mappings, so an
                    // employee id is never looked up in the user mapping.
                    if (transfered.EmployeeID.HasValue)
                        if (EmployeeMapping.Any())
                            if (EmployeeMapping.ContainsKey(transfered.EmployeeID.Value))
                                transfered.EmployeeID = EmployeeMapping[transfered.EmployeeID.Value];

                    #endregion Employee

                    #region EmployeeProjectData

                    if (transfered.EmployeeProjectDataID.HasValue)
                        if (EmployeeProjectDataMapping.Any())
                            if (EmployeeProjectDataMapping.ContainsKey(transfered.EmployeeProjectDataID.Value))
                                transfered.EmployeeProjectDataID = EmployeeProjectDataMapping[transfered.EmployeeProjectDataID.Value];

                    #endregion EmployeeProjectData

                    #region User

                    // UserID is not nullable here, so there is no HasValue test. It is remapped
                    // whenever the mapping holds its value.
                    if (UserMapping.Any())
                        if (UserMapping.ContainsKey(transfered.UserID))
                            transfered.UserID = UserMapping[transfered.UserID];

                    #endregion User


                    #region Project

                    // ProjectID is remapped last. The order of these blocks does not matter,
                    // because each one reads and writes only its own field.
                    if (transfered.ProjectID.HasValue)
                        if (ProjectMapping.Any())
                            if (ProjectMapping.ContainsKey(transfered.ProjectID.Value))
                                transfered.ProjectID = ProjectMapping[transfered.ProjectID.Value];

                    #endregion Project

                    //set inserted record final changes
                    aWritingContext.TaskWatchItems.Add(transfered);

                    // Add already puts the entity in the Added state, and this line sets the same
                    // state explicitly. Nothing is written until SaveChanges runs after both
                    // loops.
                    aWritingContext.Entry(transfered).State = EntityState.Added;
                }

                // Changed rows get exactly the same remapping as new rows, so an updated row never
                // keeps ids from the reading side where an inserted row would have mapped them.
                foreach (var transfered in tUpdatedItems)
                {
                    #region MapUserID

                    if (transfered.CreatedByID.HasValue)
                        if (UserMapping.Any())
                            if (UserMapping.ContainsKey(transfered.CreatedByID.Value))
                                transfered.CreatedByID = UserMapping[transfered.CreatedByID.Value];
                    if (transfered.LastModifiedByID.HasValue)
                        if (UserMapping.Any())
                            if (UserMapping.ContainsKey(transfered.LastModifiedByID.Value))
                                transfered.LastModifiedByID = UserMapping[transfered.LastModifiedByID.Value];
                    if (transfered.DeletedByID.HasValue)
                        if (UserMapping.Any())
                            if (UserMapping.ContainsKey(transfered.DeletedByID.Value))
                                transfered.DeletedByID = UserMapping[transfered.DeletedByID.Value];

                    #endregion

                    #region Attribute

                    if (transfered.AttributeID.HasValue)
                        if (AttributeMapping.Any())
                            if (AttributeMapping.ContainsKey(transfered.AttributeID.Value))
                                transfered.AttributeID = AttributeMapping[transfered.AttributeID.Value];

                    #endregion Attribute

                    #region AttributeOption

                    if (transfered.AttributeOptionID.HasValue)
                        if (AttributeOptionMapping.Any())
                            if (AttributeOptionMapping.ContainsKey(transfered.AttributeOptionID.Value))
                                transfered.AttributeOptionID = AttributeOptionMapping[transfered.AttributeOptionID.Value];

                    #endregion AttributeOption

                    #region Company

                    if (transfered.CompanyID.HasValue)
                        if (CompanyMapping.Any())
                            if (CompanyMapping.ContainsKey(transfered.CompanyID.Value))
                                transfered.CompanyID = CompanyMapping[transfered.CompanyID.Value];

                    #endregion Company

                    #region CompanyProjectData

                    if (transfered.CompanyProjectDataID.HasValue)
                        if (CompanyProjectDataMapping.Any())
                            if (CompanyProjectDataMapping.ContainsKey(transfered.CompanyProjectDataID.Value))
                                transfered.CompanyProjectDataID = CompanyProjectDataMapping[transfered.CompanyProjectDataID.Value];

                    #endregion CompanyProjectData

                    #region Employee

                    if (transfered.EmployeeID.HasValue)
                        if (EmployeeMapping.Any())
                            if (EmployeeMapping.ContainsKey(transfered.EmployeeID.Value))
                                transfered.EmployeeID = EmployeeMapping[transfered.EmployeeID.Value];

                    #endregion Employee

                    #region EmployeeProjectData

                    if (transfered.EmployeeProjectDataID.HasValue)
                        if (EmployeeProjectDataMapping.Any())
                            if (EmployeeProjectDataMapping.ContainsKey(transfered.EmployeeProjectDataID.Value))
                                transfered.EmployeeProjectDataID = EmployeeProjectDataMapping[transfered.EmployeeProjectDataID.Value];

                    #endregion EmployeeProjectData

                    #region User

                    if (UserMapping.Any())
                        if (UserMapping.ContainsKey(transfered.UserID))
                            transfered.UserID = UserMapping[transfered.UserID];

                    #endregion User


                    #region Project

                    if (transfered.ProjectID.HasValue)
                        if (ProjectMapping.Any())
                            if (ProjectMapping.ContainsKey(transfered.ProjectID.Value))
                                transfered.ProjectID = ProjectMapping[transfered.ProjectID.Value];

                    #endregion Project

                    // Attach followed by Modified makes EF send an UPDATE of all mapped columns,
                    // matched by primary key, without first loading the target row. If no row with
                    // that key exists in the target, SaveChanges reports zero affected rows and
                    // throws.
                    aWritingContext.TaskWatchItems.Attach(transfered);
                    
                    aWritingContext.Entry(transfered).State = EntityState.Modified;
                }

                // A single SaveChanges writes all inserts and updates for this entity set
                // together. If it fails, the exception is logged and rethrown below, and the added
                // and attached entries stay in the writing context.
                aWritingContext.SaveChanges();

            }
            catch (Exception ex)
            {
                // Only a fixed message is logged here. The bare throw then rethrows the original
                // exception with its stack trace intact.
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_TaskWatchItems", "Error while importing TaskWatchItems.");
                throw;
            }
        }


        /// <summary>
        /// Imports user settings the same way as task watch items, but only the user ids are
        /// remapped: the three audit ids and the owning UserID.
        /// </summary>
        private static void Import_LaptopMode_UserSettings(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Trace, "GartetixXExport.Import_LaptopMode_UserSettings", "Started");

                // The rows are untracked, so they can be attached to the writing context below.
                List<UserSetting> tInsertedItems = aReadingContext.UserSettings.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
                // Rows that were both created and changed offline are left out here, so each row
                // is handled once, as an insert.
                List<UserSetting> tUpdatedItems = aReadingContext.UserSettings.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();

                foreach (var transfered in tInsertedItems)
                {
                    #region MapUserID

                    // Null audit ids are skipped, and ids with no UserMapping entry keep their
                    // original value.
                    if (transfered.CreatedByID.HasValue)
                        if (UserMapping.Any())
                            if (UserMapping.ContainsKey(transfered.CreatedByID.Value))
                                transfered.CreatedByID = UserMapping[transfered.CreatedByID.Value];
                    if (transfered.LastModifiedByID.HasValue)
                        if (UserMapping.Any())
                            if (UserMapping.ContainsKey(transfered.LastModifiedByID.Value))
                                transfered.LastModifiedByID = UserMapping[transfered.LastModifiedByID.Value];
                    if (transfered.DeletedByID.HasValue)
                        if (UserMapping.Any())
                            if (UserMapping.ContainsKey(transfered.DeletedByID.Value))
                                transfered.DeletedByID = UserMapping[transfered.DeletedByID.Value];

                    #endregion MapUserID


                    #region User

                    // The owning UserID goes through the same mapping as the audit ids. An
                    // unmapped value is kept.
                    if (UserMapping.Any())
                        if (UserMapping.ContainsKey(transfered.UserID))
                            transfered.UserID = UserMapping[transfered.UserID];

                    #endregion User


                    //set inserted record final changes
                    aWritingContext.UserSettings.Add(transfered);

                    // The entity is queued for insert. It is written by the SaveChanges call after
                    // the update loop.
                    aWritingContext.Entry(transfered).State = EntityState.Added;
                }

                // Changed user settings are remapped the same way before they are attached as
                // updates.
                foreach (var transfered in tUpdatedItems)
                {
                    #region MapUserID

                    if (transfered.CreatedByID.HasValue)
                        if (UserMapping.Any())
                            if (UserMapping.ContainsKey(transfered.CreatedByID.Value))
                                transfered.CreatedByID = UserMapping[transfered.CreatedByID.Value];
                    if (transfered.LastModifiedByID.HasValue)
                        if (UserMapping.Any())
                            if (UserMapping.ContainsKey(transfered.LastModifiedByID.Value))
                                transfered.LastModifiedByID = UserMapping[transfered.LastModifiedByID.Value];
                    if (transfered.DeletedByID.HasValue)
                        if (UserMapping.Any())
                            if (UserMapping.ContainsKey(transfered.DeletedByID.Value))
                                transfered.DeletedByID = UserMapping[transfered.DeletedByID.Value];

                    #endregion MapUserID


                    #region User

                    if (UserMapping.Any())
                        if (UserMapping.ContainsKey(transfered.UserID))
                            transfered.UserID = UserMapping[transfered.UserID];

                    #endregion User


                    // The entity is attached and marked Modified, so the UPDATE is matched by key.
                    // A key that is missing from the target makes SaveChanges throw.
                    aWritingContext.UserSettings.Attach(transfered);
                    
                    aWritingContext.Entry(transfered).State = EntityState.Modified;
                }

                // All user setting inserts and updates are saved in one call.
                aWritingContext.SaveChanges();

            }
            catch (Exception ex)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_UserSettings", "Error while importing UserSettings.");
                throw;
            }
        }

        /// <summary>
        /// Imports settings. Only the three audit user ids are remapped, because settings carry no
        /// other mapped reference. After a successful save, the locks are cleared through
        /// Lock.RemoveAllFromMyLocks. No trace entry marks the start of this method.
        /// </summary>
        private static void Import_LaptopMode_Settings(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                // The new rows are selected by CreatedInLaptopMode alone, so they include rows
                // that were changed afterwards as well.
                List<Setting> tInsertedItems = aReadingContext.Settings.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
                // The !CreatedInLaptopMode test keeps this list disjoint from the insert list.
                List<Setting> tUpdatedItems = aReadingContext.Settings.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();

                foreach (var transfered in tInsertedItems)
                {
                    #region MapUserID

                    // Audit ids are remapped with the same null, empty and missing-key rules as
                    // the other imports.
                    if (transfered.CreatedByID.HasValue)
                        if (UserMapping.Any())
                            if (UserMapping.ContainsKey(transfered.CreatedByID.Value))
                                transfered.CreatedByID = UserMapping[transfered.CreatedByID.Value];
                    if (transfered.LastModifiedByID.HasValue)
                        if (UserMapping.Any())
                            if (UserMapping.ContainsKey(transfered.LastModifiedByID.Value))
                                transfered.LastModifiedByID = UserMapping[transfered.LastModifiedByID.Value];
                    if (transfered.DeletedByID.HasValue)
                        if (UserMapping.Any())
                            if (UserMapping.ContainsKey(transfered.DeletedByID.Value))
                                transfered.DeletedByID = UserMapping[transfered.DeletedByID.Value];

                    #endregion MapUserID

                    //set inserted record final changes
                    aWritingContext.Settings.Add(transfered);
                    
                    aWritingContext.Entry(transfered).State = EntityState.Added;
                }

                foreach (var transfered in tUpdatedItems)
                {
                    #region MapUserID

                    if (transfered.CreatedByID.HasValue)
                        if (UserMapping.Any())
                            if (UserMapping.ContainsKey(transfered.CreatedByID.Value))
                                transfered.CreatedByID = UserMapping[transfered.CreatedByID.Value];
                    if (transfered.LastModifiedByID.HasValue)
                        if (UserMapping.Any())
                            if (UserMapping.ContainsKey(transfered.LastModifiedByID.Value))
                                transfered.LastModifiedByID = UserMapping[transfered.LastModifiedByID.Value];
                    if (transfered.DeletedByID.HasValue)
                        if (UserMapping.Any())
                            if (UserMapping.ContainsKey(transfered.DeletedByID.Value))
                                transfered.DeletedByID = UserMapping[transfered.DeletedByID.Value];

                    #endregion MapUserID

                    // The entity is attached and marked Modified, so the UPDATE matches the
                    // existing settings row by key.
                    aWritingContext.Settings.Attach(transfered);
                    
                    aWritingContext.Entry(transfered).State = EntityState.Modified;
                }

                // Inserts and updates are saved before the lock call below, so that call only runs
                // once the save has succeeded.
                aWritingContext.SaveChanges();

                // This call is reached only when SaveChanges succeeded. On any exception, control
                // jumps to the catch block and the locks stay as they are.
                Lock.RemoveAllFromMyLocks(aWritingContext);

            }
            catch (Exception ex)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_Settings", "Error while importing Settings.");
                throw;
            }
        }

    }
}
