/*
 * Copies projects that were created or changed in laptop mode from the reading context into the
 * writing context in two passes. The first pass inserts new projects and overwrites changed ones,
 * remapping user ids through UserMapping and clearing the client, author, address and lock
 * references, then records each laptop project id and its new id in ProjectMapping. The second
 * pass reloads the same two sets and writes the client, author and address references back,
 * remapped through CompanyProjectDataMapping. The second pass reads ProjectMapping, so it must run
 * after the first, and it needs CompanyProjectDataMapping to be filled before it starts.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.OleDb;
using System.Drawing.Printing;
using System.Linq;
using System.Threading;

using Microsoft.Office.Interop.Excel;

using Gartetix.GartetixX.Data;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        #region Private
        /// <summary>
        /// Imports the laptop projects.
        /// </summary>
        /// <param name="aEnvironment">The environment.</param>
        /// <param name="aReadingContext">The reading context.</param>
        /// <param name="aWritingContext">The writing context.</param>
        private static void Import_LaptopMode_Projects(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext) {
			try {
                aEnvironment.Log(Log.ErrorLogLevel.Debug, "GartetixXExport.Import_LaptopMode_Projects", "Started");

                // AsNoTracking leaves these objects untracked by the reading context, so they can
                // be handed straight to the writing context; the Include loads each project's
                // UserRightsProject along with it.
                List<Project> CreatedProjects = aReadingContext.Projects
                                                               .Include(s => s.UserRightsProject)
                                                               .AsNoTracking()
                                                               .Where(x => x.CreatedInLaptopMode == true)
                                                               .ToList();

                // A project flagged as both created and changed is imported once, as created,
                // because this query excludes created projects.
                List<Project> ChangedProjects = aReadingContext.Projects
                                                               .Include(s => s.UserRightsProject)
                                                               .AsNoTracking()
                                                               .Where(x => x.ChangedInLaptopMode == true && x.CreatedInLaptopMode == false)
                                                               .ToList();

                // These are the laptop ids, captured before SaveChanges; if the key is
                // store-generated, saving writes the new ids back into these same objects.
                int[] ProjectIDsBeforeExport = CreatedProjects.Select(x => x.ProjectID).ToArray();

                foreach (Project createdProject in CreatedProjects) {
                    // A user id is replaced only when UserMapping has an entry for it; otherwise
                    // the laptop value, or null, is kept as it is.
                    if ((createdProject.CreatedByID != null) && UserMapping.Any() && UserMapping.ContainsKey(createdProject.CreatedByID.Value))
                        createdProject.CreatedByID = UserMapping[createdProject.CreatedByID.Value];

                    if ((createdProject.LastModifiedByID != null) && UserMapping.Any() && UserMapping.ContainsKey(createdProject.LastModifiedByID.Value))
                        createdProject.LastModifiedByID = UserMapping[createdProject.LastModifiedByID.Value];

                    if ((createdProject.DeletedByID != null) && UserMapping.Any() && UserMapping.ContainsKey(createdProject.DeletedByID.Value))
                        createdProject.DeletedByID = UserMapping[createdProject.DeletedByID.Value];

                    createdProject.Lock = null;
                    // These references are cleared for now;
                    // Import_LaptopMode_Projects_DependantData sets them afterwards from the
                    // laptop values and CompanyProjectDataMapping.
                    createdProject.ClientID = null;
                    createdProject.ProjectAuthorID = null;
                    createdProject.ProjectAddressID = null;

                    // Add also marks the included UserRightsProject entities as added, so they are
                    // inserted together with the project.
                    aWritingContext.Projects.Add(createdProject);
                    aWritingContext.Entry(createdProject).State = EntityState.Added;
                }

                foreach (Project changedProject in ChangedProjects) {
                    Project ExistingProject = aWritingContext.Projects
                                                              .Include(s => s.UserRightsProject)
                                                              .AsNoTracking()
                                                              .FirstOrDefault(s => s.ProjectID == changedProject.ProjectID);

                    if ((changedProject.CreatedByID != null) && UserMapping.Any() && UserMapping.ContainsKey(changedProject.CreatedByID.Value))
                        changedProject.CreatedByID = UserMapping[changedProject.CreatedByID.Value];

                    if ((changedProject.LastModifiedByID != null) && UserMapping.Any() && UserMapping.ContainsKey(changedProject.LastModifiedByID.Value))
                        changedProject.LastModifiedByID = UserMapping[changedProject.LastModifiedByID.Value];

                    if ((changedProject.DeletedByID != null) && UserMapping.Any() && UserMapping.ContainsKey(changedProject.DeletedByID.Value))
                        changedProject.DeletedByID = UserMapping[changedProject.DeletedByID.Value];

                    changedProject.ClientID = null;
                    changedProject.ProjectAuthorID = null;
                    changedProject.ProjectAddressID = null;
                    changedProject.Lock = null;

                    // Attach brings the graph in as unchanged, and only the project itself is then
                    // marked modified, so every scalar column of its row is overwritten with the
                    // laptop values.
                    aWritingContext.Projects.Attach(changedProject);
                    aWritingContext.Entry(changedProject).State = EntityState.Modified;
                }

                // All inserts and updates from both loops go to the store in one SaveChanges call.
                aWritingContext.SaveChanges();

                // The same list is read again after the save, so position i in both arrays refers
                // to the same project; for example, laptop ids [5, 7] saved as [120, 121] map 5 to
                // 120 and 7 to 121.
                int[] ProjectIDsAfterExport = CreatedProjects.Select(x => x.ProjectID).ToArray();

                // The loop stops at the shorter array, although both arrays come from the same
                // list and have the same length.
                for (int i = 0; i < ProjectIDsBeforeExport.Length && i < ProjectIDsAfterExport.Length; i++) {
                    ProjectMapping.Add(ProjectIDsBeforeExport[i], ProjectIDsAfterExport[i]);
                }

            }
            catch (Exception) {
                // The error is logged and rethrown with throw;, which keeps the original stack
                // trace, so the caller decides how to stop or roll back the import.
                aEnvironment.Log(Log.ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_Projects", "Error while importing Projects.");
                throw;
            }
		}

        /// <summary>
        /// Imports the dependant data of the laptop projects.
        /// </summary>
        /// <param name="aEnvironment">The environment.</param>
        /// <param name="aReadingContext">The reading context.</param>
        /// <param name="aWritingContext">The writing context.</param>
        private static void Import_LaptopMode_Projects_DependantData(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext) {
            // This pass runs as a second step so the three company references are only set once
            // CompanyProjectDataMapping holds their central ids.
            try {
                aEnvironment.Log(Log.ErrorLogLevel.Debug, "GartetixXExport.Import_LaptopMode_Projects", "Started");

                // These are the same two queries as in the first pass; they still return the
                // laptop values of ClientID, ProjectAuthorID and ProjectAddressID, which the first
                // pass cleared only in the writing context.
                List<Project> CreatedProjects = aReadingContext.Projects
                                                               .Include(s => s.UserRightsProject)
                                                               .AsNoTracking()
                                                               .Where(x => x.CreatedInLaptopMode == true)
                                                               .ToList();

                List<Project> ChangedProjects = aReadingContext.Projects
                                                               .Include(s => s.UserRightsProject)
                                                               .AsNoTracking()
                                                               .Where(x => x.ChangedInLaptopMode == true && x.CreatedInLaptopMode == false)
                                                               .ToList();

                foreach (Project createdProject in CreatedProjects) {
                    // The indexer expects an entry for every created project, which the first pass
                    // adds; it looks up the central id under which that project was inserted.
                    int lCentralProjectID = ProjectMapping[createdProject.ProjectID];
                    // Unlike the first pass, this query is tracked, so the writing context already
                    // follows the returned project when the references are changed on it.
                    Project lCentralProject = aWritingContext.Projects
                                                    .Include(s => s.UserRightsProject)
                                                    .FirstOrDefault(s => s.ProjectID == lCentralProjectID);

                    // A non-null id with an entry in the mapping gets the mapped value; otherwise
                    // the laptop value is copied unchanged. For example, ClientID 9 with the entry
                    // 9→42 becomes 42, an unmapped 9 stays 9, and null stays null.
                    if ((createdProject.ClientID != null) && CompanyProjectDataMapping.Any()) {
                        if (CompanyProjectDataMapping.ContainsKey(createdProject.ClientID.Value))
                            lCentralProject.ClientID = CompanyProjectDataMapping[createdProject.ClientID.Value];
                        else
                            lCentralProject.ClientID = createdProject.ClientID;
                    } else
                        lCentralProject.ClientID = createdProject.ClientID;

                    // The author reference follows the same map-or-copy rule as the client
                    // reference.
                    if ((createdProject.ProjectAuthorID != null) && CompanyProjectDataMapping.Any()) {
                        if (CompanyProjectDataMapping.ContainsKey(createdProject.ProjectAuthorID.Value))
                            lCentralProject.ProjectAuthorID = CompanyProjectDataMapping[createdProject.ProjectAuthorID.Value];
                        else
                            lCentralProject.ProjectAuthorID = createdProject.ProjectAuthorID;
                    } else
                        lCentralProject.ProjectAuthorID = createdProject.ProjectAuthorID;

                    // The address reference follows the same map-or-copy rule.
                    if ((createdProject.ProjectAddressID != null) && CompanyProjectDataMapping.Any()) {
                        if (CompanyProjectDataMapping.ContainsKey(createdProject.ProjectAddressID.Value))
                            lCentralProject.ProjectAddressID = CompanyProjectDataMapping[createdProject.ProjectAddressID.Value];
                        else
                            lCentralProject.ProjectAddressID = createdProject.ProjectAddressID;
                    } else
                        lCentralProject.ProjectAddressID = createdProject.ProjectAddressID;

                    // Marking the entity modified makes SaveChanges write all of its columns, not
                    // just the three references changed here.
                    aWritingContext.Entry(lCentralProject).State = EntityState.Modified;
                }

                foreach (Project changedProject in ChangedProjects) {
                    // A changed project keeps its id between laptop and central store, so it is
                    // looked up directly by ProjectID instead of through ProjectMapping.
                    Project ExistingProject = aWritingContext.Projects
                                                              .Include(s => s.UserRightsProject)
                                                              .FirstOrDefault(s => s.ProjectID == changedProject.ProjectID);

                    // The references cleared by the first pass are restored here with the same
                    // map-or-copy rule used for created projects.
                    if ((changedProject.ClientID != null) && CompanyProjectDataMapping.Any()) {
                        if (CompanyProjectDataMapping.ContainsKey(changedProject.ClientID.Value))
                            ExistingProject.ClientID = CompanyProjectDataMapping[changedProject.ClientID.Value];
                        else
                            ExistingProject.ClientID = changedProject.ClientID;
                    } else
                        ExistingProject.ClientID = changedProject.ClientID;

                    if ((changedProject.ProjectAuthorID != null) && CompanyProjectDataMapping.Any()) {
                        if (CompanyProjectDataMapping.ContainsKey(changedProject.ProjectAuthorID.Value))
                            ExistingProject.ProjectAuthorID = CompanyProjectDataMapping[changedProject.ProjectAuthorID.Value];
                        else
                            ExistingProject.ProjectAuthorID = changedProject.ProjectAuthorID;
                    } else
                        ExistingProject.ProjectAuthorID = changedProject.ProjectAuthorID;

                    if ((changedProject.ProjectAddressID != null) && CompanyProjectDataMapping.Any()) {
                        if (CompanyProjectDataMapping.ContainsKey(changedProject.ProjectAddressID.Value))
                            ExistingProject.ProjectAddressID = CompanyProjectDataMapping[changedProject.ProjectAddressID.Value];
                        else
                            ExistingProject.ProjectAddressID = changedProject.ProjectAddressID;
                    } else
                        ExistingProject.ProjectAddressID = changedProject.ProjectAddressID;

                    aWritingContext.Entry(ExistingProject).State = EntityState.Modified;
                }

                // Saving once writes the restored references for created and changed projects
                // together.
                aWritingContext.SaveChanges();
            }
            catch (Exception) {
                // The error is logged and then rethrown unchanged, just as in the first pass.
                aEnvironment.Log(Log.ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_Projects", "Error while importing Projects.");
                throw;
            }
        }
        #endregion
    }
}
