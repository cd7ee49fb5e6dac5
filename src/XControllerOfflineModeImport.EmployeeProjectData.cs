/*
 * Copies rows marked as created or changed in laptop mode from a reading context into a writing
 * context, for three entity sets: employee project data groups, employee project data, and
 * employee project data mail addresses. Each method splits the source rows into new and changed,
 * rewrites their foreign keys through the class's static ID mapping dictionaries, inserts the new
 * rows, updates the changed ones, and then saves once. The group and employee project data methods
 * also record how each laptop ID maps to the ID the row has after saving, in
 * EmployeeProjectDataGroupMapping and EmployeeProjectDataMapping. The mail address method reads
 * EmployeeProjectDataMapping, so its references are only rewritten if
 * Import_LaptopMode_EmployeeProjectData has run before it.
 */
using Gartetix.GartetixX.Log;
using Gartetix.GartetixX.Data;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Entities = Gartetix.GartetixX.Data.Entities;
using Environment = Gartetix.GartetixX.Data.CurrentUserEnvironment;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        #region EmployeeProjectDataGroups

        /// <summary>
        /// Imports employee project data groups and adds laptop-ID to saved-ID pairs to
        /// EmployeeProjectDataGroupMapping. It reads ProjectMapping, ReportMapping and UserMapping,
        /// so only IDs those maps already hold when it runs get rewritten.
        /// </summary>
        private static void Import_LaptopMode_EmployeeProjectDataGroups(
            Environment aEnvironment,
            Entities aReadingContext,
            Entities aWritingContext)
            {
            try
                {
                aEnvironment.Log(ErrorLogLevel.Info, "GartetixXExport.Import_LaptopMode_EmployeeProjectDataGroups", "Started");
                // AsNoTracking keeps the loaded objects out of the reading context's change
                // tracker. That lets the same instances be added or attached to the writing
                // context below, because Entity Framework rejects an object that is tracked by two
                // contexts at once.
                List<EmployeeProjectDataGroup> newItems =
                                    aReadingContext.EmployeeProjectDataGroups.AsNoTracking()
                                        .Where(x => x.CreatedInLaptopMode)
                                        .ToList();

                // A row that was both created and changed offline counts only as new. The
                // !CreatedInLaptopMode filter stops such a row from being inserted and also
                // updated in the same run.
                List<EmployeeProjectDataGroup> changedItems =
                                    aReadingContext.EmployeeProjectDataGroups.AsNoTracking()
                                        .Where(x => (x.ChangedInLaptopMode && (!x.CreatedInLaptopMode)))
                                        .ToList();

                // Captured before SaveChanges, while the objects still hold their laptop keys. If
                // the key is store-generated, saving writes the new value back into these same
                // objects, so reading them again afterwards yields the new IDs in the same order.
                int[] oldIds = newItems.Select(x => x.EmployeeProjectDataGroupID).ToArray();

                // Each nullable reference is rewritten only when it is set and its current value
                // is a key in the map. An ID with no entry is left as it is. For example, if
                // UserMapping holds 3→57, a CreatedByID of 3 becomes 57, while a CreatedByID of 12
                // stays 12.
                foreach (EmployeeProjectDataGroup item in newItems)
                    {
                    //item.ProjectID 
                    if ((item.ProjectID != null) && ProjectMapping.Any())
                        {
                        // The cast to int relies on the null check above. The Any() test only
                        // skips the lookup when the map is empty, and ContainsKey would reach the
                        // same result on its own.
                        if (ProjectMapping.ContainsKey((int)item.ProjectID))
                            {
                            item.ProjectID = ProjectMapping[(int)item.ProjectID];
                            }
                        }

                    //item.ReportID 
                    if ((item.ReportID != null) && ReportMapping.Any())
                        {
                        if (ReportMapping.ContainsKey((int)item.ReportID))
                            {
                            item.ReportID = ReportMapping[(int)item.ReportID];
                            }
                        }

                    //item.CreatedByID 
                    if ((item.CreatedByID != null) && UserMapping.Any())
                        {
                        if (UserMapping.ContainsKey((int)item.CreatedByID))
                            {
                            item.CreatedByID = UserMapping[(int)item.CreatedByID];
                            }
                        }

                    //item.LastModifiedByID 
                    if ((item.LastModifiedByID != null) && UserMapping.Any())
                        {
                        if (UserMapping.ContainsKey((int)item.LastModifiedByID))
                            {
                            item.LastModifiedByID = UserMapping[(int)item.LastModifiedByID];
                            }
                        }

                    //item.DeletedByID 
                    if ((item.DeletedByID != null) && UserMapping.Any())
                        {
                        if (UserMapping.ContainsKey((int)item.DeletedByID))
                            {
                            item.DeletedByID = UserMapping[(int)item.DeletedByID];
                            }
                        }

                    // Attach item
                    aWritingContext.EmployeeProjectDataGroups.Add(item);
                    // Add already puts the entity in the Added state, and the explicit assignment
                    // keeps it there, so SaveChanges issues an insert for it with its remapped
                    // references.
                    aWritingContext.Entry(item).State = System.Data.Entity.EntityState.Added;
                    }

                // Changed rows keep their own keys, so they add nothing to the mapping. Their
                // references are still rewritten, because they may point at rows that were given
                // new IDs when other imports saved.
                foreach (EmployeeProjectDataGroup item in changedItems)
                    {
                    //item.ProjectID 
                    if ((item.ProjectID != null) && ProjectMapping.Any())
                        {
                        if (ProjectMapping.ContainsKey((int)item.ProjectID))
                            {
                            item.ProjectID = ProjectMapping[(int)item.ProjectID];
                            }
                        }

                    //item.ReportID 
                    if ((item.ReportID != null) && ReportMapping.Any())
                        {
                        if (ReportMapping.ContainsKey((int)item.ReportID))
                            {
                            item.ReportID = ReportMapping[(int)item.ReportID];
                            }
                        }

                    //item.CreatedByID 
                    if ((item.CreatedByID != null) && UserMapping.Any())
                        {
                        if (UserMapping.ContainsKey((int)item.CreatedByID))
                            {
                            item.CreatedByID = UserMapping[(int)item.CreatedByID];
                            }
                        }

                    //item.LastModifiedByID 
                    if ((item.LastModifiedByID != null) && UserMapping.Any())
                        {
                        if (UserMapping.ContainsKey((int)item.LastModifiedByID))
                            {
                            item.LastModifiedByID = UserMapping[(int)item.LastModifiedByID];
                            }
                        }

                    //item.DeletedByID 
                    if ((item.DeletedByID != null) && UserMapping.Any())
                        {
                        if (UserMapping.ContainsKey((int)item.DeletedByID))
                            {
                            item.DeletedByID = UserMapping[(int)item.DeletedByID];
                            }
                        }

                    // Attach item  
                    aWritingContext.EmployeeProjectDataGroups.Attach(item);
                    // Attaching and then setting Modified marks every scalar property as changed.
                    // SaveChanges therefore updates the whole row by its key, not just the fields
                    // that were edited offline.
                    aWritingContext.Entry(item).State = EntityState.Modified;
                    }

                // A single SaveChanges commits the inserts and updates together. If it throws, the
                // mapping loop below never runs, so the map gains no pairs for rows that were not
                // saved.
                aWritingContext.SaveChanges();
                // Read from the same list in the same order as oldIds, so index i in both arrays
                // refers to the same row.
                int[] newIds = newItems.Select(x => x.EmployeeProjectDataGroupID).ToArray();

                // Both arrays come from newItems, so their lengths match and the double bound only
                // guards the index. For example, oldIds [5, 7] and newIds [120, 121] produce the
                // entries 5→120 and 7→121.
                for (int i = 0; (i < oldIds.Length) && (i < newIds.Length); ++i)
                    {
                    // The map is a member of a static class, so its entries outlive this call and
                    // remain for any later lookup by laptop group ID.
                    EmployeeProjectDataGroupMapping.Add(oldIds[i], newIds[i]);
                    }
                }
            catch (Exception)
                {
                // The error is logged, then a bare throw rethrows it with its original stack
                // trace. Nothing here undoes state already added to the writing context or the
                // mapping.
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_EmployeeProjectDataGroups", "Error handling EmployeeProjectDataGroups_2.");
                throw;
                }
            }

        #endregion EmployeeProjectDataGroups

        #region EmployeeProjectDataMailAddresss

        /// <summary>
        /// Imports employee project data mail addresses. It records no mapping of its own, and its
        /// EmployeeProjectDataID rewrite depends on entries that
        /// Import_LaptopMode_EmployeeProjectData adds to EmployeeProjectDataMapping.
        /// </summary>
        private static void Import_LaptopMode_EmployeeProjectDataMailAddresses(
            Environment aEnvironment,
            Entities aReadingContext,
            Entities aWritingContext)
            {
            try
                {
                aEnvironment.Log(ErrorLogLevel.Info, "GartetixXExport.Import_LaptopMode_EmployeeProjectDataMailAddresses", "Started");
                List<EmployeeProjectDataMailAddress> newItems =
                                    aReadingContext.EmployeeProjectDataMailAddresses.AsNoTracking()
                                        .Where(x => x.CreatedInLaptopMode)
                                        .ToList();

                List<EmployeeProjectDataMailAddress> changedItems =
                                    aReadingContext.EmployeeProjectDataMailAddresses.AsNoTracking()
                                        .Where(x => (x.ChangedInLaptopMode && (!x.CreatedInLaptopMode)))
                                        .ToList();


                // Unlike the user references, EmployeeProjectDataID is looked up without a null
                // check or cast. Example: with EmployeeProjectDataMapping holding 2→41, an address
                // created offline for row 2 is inserted pointing at 41.
                foreach (EmployeeProjectDataMailAddress item in newItems)
                    {
                    //item.EmployeeProjectDataID
                    if (EmployeeProjectDataMapping.Any() && EmployeeProjectDataMapping.ContainsKey(item.EmployeeProjectDataID))
                        {
                        item.EmployeeProjectDataID = EmployeeProjectDataMapping[item.EmployeeProjectDataID];
                        }

                    //item.CreatedByID 
                    if ((item.CreatedByID != null) && UserMapping.Any())
                        {
                        if (UserMapping.ContainsKey((int)item.CreatedByID))
                            {
                            item.CreatedByID = UserMapping[(int)item.CreatedByID];
                            }
                        }

                    //item.LastModifiedByID 
                    if ((item.LastModifiedByID != null) && UserMapping.Any())
                        {
                        if (UserMapping.ContainsKey((int)item.LastModifiedByID))
                            {
                            item.LastModifiedByID = UserMapping[(int)item.LastModifiedByID];
                            }
                        }

                    //item.DeletedByID 
                    if ((item.DeletedByID != null) && UserMapping.Any())
                        {
                        if (UserMapping.ContainsKey((int)item.DeletedByID))
                            {
                            item.DeletedByID = UserMapping[(int)item.DeletedByID];
                            }
                        }

                    // Attach item
                    aWritingContext.EmployeeProjectDataMailAddresses.Add(item);
                    aWritingContext.Entry(item).State = System.Data.Entity.EntityState.Added;
                    }

                // Changed addresses are remapped by the same rules, so an existing address edited
                // offline can be re-pointed at an employee project data row that was inserted with
                // a new ID.
                foreach (EmployeeProjectDataMailAddress item in changedItems)
                    {
                    //item.EmployeeProjectDataID
                    if (EmployeeProjectDataMapping.Any() && EmployeeProjectDataMapping.ContainsKey(item.EmployeeProjectDataID))
                        {
                        item.EmployeeProjectDataID = EmployeeProjectDataMapping[item.EmployeeProjectDataID];
                        }

                    //item.CreatedByID 
                    if ((item.CreatedByID != null) && UserMapping.Any())
                        {
                        if (UserMapping.ContainsKey((int)item.CreatedByID))
                            {
                            item.CreatedByID = UserMapping[(int)item.CreatedByID];
                            }
                        }

                    //item.LastModifiedByID 
                    if ((item.LastModifiedByID != null) && UserMapping.Any())
                        {
                        if (UserMapping.ContainsKey((int)item.LastModifiedByID))
                            {
                            item.LastModifiedByID = UserMapping[(int)item.LastModifiedByID];
                            }
                        }

                    //item.DeletedByID 
                    if ((item.DeletedByID != null) && UserMapping.Any())
                        {
                        if (UserMapping.ContainsKey((int)item.DeletedByID))
                            {
                            item.DeletedByID = UserMapping[(int)item.DeletedByID];
                            }
                        }

                    // Attach item  
                    aWritingContext.EmployeeProjectDataMailAddresses.Attach(item);
                    aWritingContext.Entry(item).State = EntityState.Modified;
                    }

                // No IDs are captured around this save, because no mapping of mail address IDs is
                // kept.
                aWritingContext.SaveChanges();
                }
            catch (Exception)
                {
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_EmployeeProjectDataMailAddresses", "Error handling EmployeeProjectDataMailAddresses.");
                throw;
                }
            }

        #endregion EmployeeProjectDataMailAddresss

        #region EmployeeProjectDatas

        /// <summary>
        /// Imports employee project data and fills EmployeeProjectDataMapping, which the mail
        /// address import reads. It relies on CompanyProjectDataMapping, DepartmentMapping,
        /// EmployeeMapping, ProjectMapping, BinaryImageMapping and UserMapping having been filled
        /// before it runs.
        /// </summary>
        private static void Import_LaptopMode_EmployeeProjectData(
            Environment aEnvironment,
            Entities aReadingContext,
            Entities aWritingContext)
            {
            try
                {
                aEnvironment.Log(ErrorLogLevel.Info, "GartetixXExport.Import_LaptopMode_EmployeeProjectData", "Started");
                List<EmployeeProjectData> newItems =
                                    aReadingContext.EmployeeProjectData.AsNoTracking()
                                        .Where(x => x.CreatedInLaptopMode)
                                        .ToList();

                List<EmployeeProjectData> changedItems =
                                    aReadingContext.EmployeeProjectData.AsNoTracking()
                                        .Where(x => (x.ChangedInLaptopMode && (!x.CreatedInLaptopMode)))
                                        .ToList();

                // Laptop keys are taken before saving; they are paired with the saved keys after
                // SaveChanges below.
                int[] oldIds = newItems.Select(x => x.EmployeeProjectDataID).ToArray();

                // CompanyProjectDataID, DepartmentID and ProjectID are used without null checks
                // here, unlike the group's ProjectID. EmployeeID, BinaryImageID and the user
                // references follow the nullable pattern, which checks for a value, then the map,
                // then casts.
                foreach (EmployeeProjectData item in newItems)
                    {
                    //item.CompanyProjectDataID
                    if (CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(item.CompanyProjectDataID))
                        {
                        item.CompanyProjectDataID = CompanyProjectDataMapping[item.CompanyProjectDataID];
                        }

                    //item.DepartmentID
                    if (DepartmentMapping.Any() && DepartmentMapping.ContainsKey(item.DepartmentID))
                        {
                        item.DepartmentID = DepartmentMapping[item.DepartmentID];
                        }

                    //item.EmployeeID 
                    if ((item.EmployeeID != null) && EmployeeMapping.Any())
                        {
                        if (EmployeeMapping.ContainsKey((int)item.EmployeeID))
                            {
                            item.EmployeeID = EmployeeMapping[(int)item.EmployeeID];
                            }
                        }

                    //item.ProjectID
                    if ((ProjectMapping.Any() && ProjectMapping.ContainsKey(item.ProjectID)))
                        {
                        item.ProjectID = ProjectMapping[item.ProjectID];
                        }

                    //item.BinaryImageID 
                    if ((item.BinaryImageID != null) && BinaryImageMapping.Any())
                        {
                        if (BinaryImageMapping.ContainsKey((int)item.BinaryImageID))
                            {
                            item.BinaryImageID = BinaryImageMapping[(int)item.BinaryImageID];
                            }
                        }

                    //item.CreatedByID 
                    if ((item.CreatedByID != null) && UserMapping.Any())
                        {
                        if (UserMapping.ContainsKey((int)item.CreatedByID))
                            {
                            item.CreatedByID = UserMapping[(int)item.CreatedByID];
                            }
                        }

                    //item.LastModifiedByID 
                    if ((item.LastModifiedByID != null) && UserMapping.Any())
                        {
                        if (UserMapping.ContainsKey((int)item.LastModifiedByID))
                            {
                            item.LastModifiedByID = UserMapping[(int)item.LastModifiedByID];
                            }
                        }

                    //item.DeletedByID 
                    if ((item.DeletedByID != null) && UserMapping.Any())
                        {
                        if (UserMapping.ContainsKey((int)item.DeletedByID))
                            {
                            item.DeletedByID = UserMapping[(int)item.DeletedByID];
                            }
                        }

                    // Attach item
                    aWritingContext.EmployeeProjectData.Add(item);
                    aWritingContext.Entry(item).State = System.Data.Entity.EntityState.Added;
                    }

                // Existing rows edited offline are remapped in the same way, so an update can
                // point at a related company project data, department, employee, project or image
                // row that was created offline.
                foreach (EmployeeProjectData item in changedItems)
                    {
                    //item.CompanyProjectDataID
                    if (CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(item.CompanyProjectDataID))
                        {
                        item.CompanyProjectDataID = CompanyProjectDataMapping[item.CompanyProjectDataID];
                        }

                    //item.DepartmentID
                    if (DepartmentMapping.Any() && DepartmentMapping.ContainsKey(item.DepartmentID))
                        {
                        item.DepartmentID = DepartmentMapping[item.DepartmentID];
                        }

                    //item.EmployeeID 
                    if ((item.EmployeeID != null) && EmployeeMapping.Any())
                        {
                        if (EmployeeMapping.ContainsKey((int)item.EmployeeID))
                            {
                            item.EmployeeID = EmployeeMapping[(int)item.EmployeeID];
                            }
                        }

                    //item.ProjectID
                    if ((ProjectMapping.Any() && ProjectMapping.ContainsKey(item.ProjectID)))
                        {
                        item.ProjectID = ProjectMapping[item.ProjectID];
                        }

                    //item.BinaryImageID 
                    if ((item.BinaryImageID != null) && BinaryImageMapping.Any())
                        {
                        if (BinaryImageMapping.ContainsKey((int)item.BinaryImageID))
                            {
                            item.BinaryImageID = BinaryImageMapping[(int)item.BinaryImageID];
                            }
                        }

                    //item.CreatedByID 
                    if ((item.CreatedByID != null) && UserMapping.Any())
                        {
                        if (UserMapping.ContainsKey((int)item.CreatedByID))
                            {
                            item.CreatedByID = UserMapping[(int)item.CreatedByID];
                            }
                        }

                    //item.LastModifiedByID 
                    if ((item.LastModifiedByID != null) && UserMapping.Any())
                        {
                        if (UserMapping.ContainsKey((int)item.LastModifiedByID))
                            {
                            item.LastModifiedByID = UserMapping[(int)item.LastModifiedByID];
                            }
                        }

                    //item.DeletedByID 
                    if ((item.DeletedByID != null) && UserMapping.Any())
                        {
                        if (UserMapping.ContainsKey((int)item.DeletedByID))
                            {
                            item.DeletedByID = UserMapping[(int)item.DeletedByID];
                            }
                        }

                    // Attach item  
                    aWritingContext.EmployeeProjectData.Attach(item);
                    aWritingContext.Entry(item).State = EntityState.Modified;
                    }

                // Inserts and updates go through one save. Once it completes, the inserted objects
                // carry the keys read on the next line.
                aWritingContext.SaveChanges();
                int[] newIds = newItems.Select(x => x.EmployeeProjectDataID).ToArray();

                // Example: three rows created offline as 1, 2 and 3 and saved as 40, 41 and 42
                // give the entries 1→40, 2→41 and 3→42. The mail address import then turns an
                // EmployeeProjectDataID of 2 into 41.
                for (int i = 0; (i < oldIds.Length) && (i < newIds.Length); ++i)
                    {
                    EmployeeProjectDataMapping.Add(oldIds[i], newIds[i]);
                    }
                }
            catch (Exception)
                {
                // As in the other methods, the failure is logged under this method's name and then
                // rethrown unchanged to the caller.
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_EmployeeProjectData", "Error handling EmployeeProjectData.");
                throw;
                }
            }


        #endregion EmployeeProjectDatas


    }

}
