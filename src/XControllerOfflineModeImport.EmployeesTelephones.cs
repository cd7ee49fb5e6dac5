/*
 * Copies records created or edited offline from a reading context into a writing context, for
 * employee project data telephones, employees and employee telephones. Each import method loads
 * the flagged rows untracked and rewrites their foreign keys through the static id mappings shared
 * across the partial class. It then queues created rows as inserts and changed rows as updates,
 * and saves once. The employee import also pairs each laptop employee id with the id assigned on
 * save in EmployeeMapping, which the employee telephone import reads, so employees must be
 * imported before their telephones. Any failure is logged and rethrown to the caller.
 */
using System;
using System.Data.Entity;
using System.Linq;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX.DataIO
{
    /// <summary>
    /// Offline mode (laptop synchronisation software) Import
    /// </summary>
    public static partial class XControllerOfflineModeImport
    {
        /// <summary>
        /// Imports telephone rows of employee project data, translating EmployeeProjectDataID
        /// through EmployeeProjectDataMapping and the user references through UserMapping before
        /// saving.
        /// </summary>
        private static void Import_LaptopMode_EmployeeProjectDataTelephones(CurrentUserEnvironment aEnvironment, 
            Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Detail, "GartetixXExport.Import_LaptopMode_EmployeeProjectDataTelephones", "Started");

                // AsNoTracking keeps the reading context from tracking these objects, so the same
                // instances can be added to or attached in the writing context.
                var lCreatedInLaptopMode = aReadingContext.EmployeeProjectDataTelephones.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
                // Rows created offline are excluded here even if they are also flagged changed, so
                // a row with both flags set lands only in the created list and is never both
                // inserted and updated.
                var lChangedInLaptopMode = aReadingContext.EmployeeProjectDataTelephones.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();
                foreach (EmployeeProjectDataTelephone xEntity in lCreatedInLaptopMode)
                {
                    // Only ids that have an entry in the mapping are replaced; any other id, and
                    // every id when the mapping is empty, stays as read from the reading context.
                    if (EmployeeProjectDataMapping.Any() && EmployeeProjectDataMapping.ContainsKey(xEntity.EmployeeProjectDataID))
                    {
                        xEntity.EmployeeProjectDataID = EmployeeProjectDataMapping[xEntity.EmployeeProjectDataID];
                    }
                    // Each nullable user reference is remapped only when it has a value and
                    // UserMapping holds it; a null CreatedByID stays null and an unknown one is
                    // kept unchanged.
                    if (xEntity.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(xEntity.CreatedByID.Value))
                        {
                            xEntity.CreatedByID = UserMapping[xEntity.CreatedByID.Value];
                        }
                    }
                    if (xEntity.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(xEntity.LastModifiedByID.Value))
                        {
                            xEntity.LastModifiedByID = UserMapping[xEntity.LastModifiedByID.Value];
                        }
                    }
                    if (xEntity.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(xEntity.DeletedByID.Value))
                        {
                            xEntity.DeletedByID = UserMapping[xEntity.DeletedByID.Value];
                        }
                    }
                    // Queued as an insert with the remapped values; nothing reaches the database
                    // until SaveChanges below.
                    aWritingContext.EmployeeProjectDataTelephones.Add(xEntity);
                    aWritingContext.Entry(xEntity).State = EntityState.Added;
                }

                // Rows not created offline but edited there are written back as updates; each
                // keeps its own primary key, which names the row the save updates.
                foreach (EmployeeProjectDataTelephone xEntity in lChangedInLaptopMode)
                {
                    if (EmployeeProjectDataMapping.Any() && EmployeeProjectDataMapping.ContainsKey(xEntity.EmployeeProjectDataID))
                    {
                        xEntity.EmployeeProjectDataID = EmployeeProjectDataMapping[xEntity.EmployeeProjectDataID];
                    }
                    if (xEntity.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(xEntity.CreatedByID.Value))
                        {
                            xEntity.CreatedByID = UserMapping[xEntity.CreatedByID.Value];
                        }
                    }
                    if (xEntity.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(xEntity.LastModifiedByID.Value))
                        {
                            xEntity.LastModifiedByID = UserMapping[xEntity.LastModifiedByID.Value];
                        }
                    }
                    if (xEntity.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(xEntity.DeletedByID.Value))
                        {
                            xEntity.DeletedByID = UserMapping[xEntity.DeletedByID.Value];
                        }
                    }
                    // Attach followed by the Modified state makes the save write every mapped
                    // column of the row, not only the columns that differ from the database.
                    aWritingContext.EmployeeProjectDataTelephones.Attach(xEntity);
                    aWritingContext.Entry(xEntity).State = EntityState.Modified;
                }
                // One SaveChanges covers the inserts and updates of this table together, and
                // Entity Framework runs it in a single transaction by default, so a failure leaves
                // none of these queued rows written.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_EmployeeProjectDataTelephones",
                    "Error handling EmployeeProjectDataTelephones.");
                // A bare throw passes the original exception and its stack trace on to the caller
                // after logging.
                throw;
            }
        }

        /// <summary>
        /// Imports employees, remapping department, company, image and user references, then
        /// records the laptop-to-new id pairs in EmployeeMapping for the imports that follow.
        /// </summary>
        private static void Import_LaptopMode_Employees(CurrentUserEnvironment aEnvironment, 
            Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Detail, "GartetixXExport.Import_LaptopMode_Employees", "Started");

                var lCreatedInLaptopMode = aReadingContext.Employees.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
                var lChangedInLaptopMode = aReadingContext.Employees.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();
                // The laptop ids are read before SaveChanges replaces them with the new ones.
                int[] lOldIDs = lCreatedInLaptopMode.Select(x => x.EmployeeID).ToArray();
                // Department, company, image and user ids with an entry in their mapping are
                // replaced; the rest are left as read.
                foreach (Employee xEntity in lCreatedInLaptopMode)
                {
                    if (DepartmentMapping.Any() && DepartmentMapping.ContainsKey(xEntity.DepartmentID))
                    {
                        xEntity.DepartmentID = DepartmentMapping[xEntity.DepartmentID];
                    }
                    if (CompanyMapping.Any() && CompanyMapping.ContainsKey(xEntity.CompanyID))
                    {
                        xEntity.CompanyID = CompanyMapping[xEntity.CompanyID];
                    }
                    // The image reference is optional: a null EmployeeImageID skips the lookup and
                    // stays null.
                    if (xEntity.EmployeeImageID.HasValue && BinaryImageMapping.Any())
                    {
                        if (BinaryImageMapping.ContainsKey(xEntity.EmployeeImageID.Value))
                        {
                            xEntity.EmployeeImageID = BinaryImageMapping[xEntity.EmployeeImageID.Value];
                        }
                    }
                    if (xEntity.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(xEntity.CreatedByID.Value))
                        {
                            xEntity.CreatedByID = UserMapping[xEntity.CreatedByID.Value];
                        }
                    }
                    if (xEntity.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(xEntity.LastModifiedByID.Value))
                        {
                            xEntity.LastModifiedByID = UserMapping[xEntity.LastModifiedByID.Value];
                        }
                    }
                    if (xEntity.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(xEntity.DeletedByID.Value))
                        {
                            xEntity.DeletedByID = UserMapping[xEntity.DeletedByID.Value];
                        }
                    }
                    // This same object is the one whose EmployeeID is read after the save to build
                    // the mapping, so it must not be replaced by a copy.
                    aWritingContext.Employees.Add(xEntity);
                    aWritingContext.Entry(xEntity).State = EntityState.Added;
                }

                // Edited employees get the same reference remapping, while their own EmployeeID is
                // left alone because it identifies the row to update.
                foreach (Employee xEntity in lChangedInLaptopMode)
                {
                    if (DepartmentMapping.Any() && DepartmentMapping.ContainsKey(xEntity.DepartmentID))
                    {
                        xEntity.DepartmentID = DepartmentMapping[xEntity.DepartmentID];
                    }
                    if (CompanyMapping.Any() && CompanyMapping.ContainsKey(xEntity.CompanyID))
                    {
                        xEntity.CompanyID = CompanyMapping[xEntity.CompanyID];
                    }
                    if (xEntity.EmployeeImageID.HasValue && BinaryImageMapping.Any())
                    {
                        if (BinaryImageMapping.ContainsKey(xEntity.EmployeeImageID.Value))
                        {
                            xEntity.EmployeeImageID = BinaryImageMapping[xEntity.EmployeeImageID.Value];
                        }
                    }
                    if (xEntity.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(xEntity.CreatedByID.Value))
                        {
                            xEntity.CreatedByID = UserMapping[xEntity.CreatedByID.Value];
                        }
                    }
                    if (xEntity.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(xEntity.LastModifiedByID.Value))
                        {
                            xEntity.LastModifiedByID = UserMapping[xEntity.LastModifiedByID.Value];
                        }
                    }
                    if (xEntity.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(xEntity.DeletedByID.Value))
                        {
                            xEntity.DeletedByID = UserMapping[xEntity.DeletedByID.Value];
                        }
                    }
                    aWritingContext.Employees.Attach(xEntity);
                    aWritingContext.Entry(xEntity).State = EntityState.Modified;
                }
                // EmployeeMapping is filled only after this call succeeds, so a failed save adds
                // no pairs.
                aWritingContext.SaveChanges();
                // lOldIDs was built from lCreatedInLaptopMode in the same order, so index i pairs
                // one employee's laptop id with its own new id; for example, laptop id 5 saved as
                // 1203 adds the pair 5 to 1203.
                for (int i = 0; i < lOldIDs.Length; i++)
                {
                    // EmployeeMapping is static, so the pairs added here stay visible to
                    // Import_LaptopMode_EmployeeTelephones after this method returns.
                    EmployeeMapping.Add(lOldIDs[i], lCreatedInLaptopMode[i].EmployeeID);
                }
            }
            catch (Exception)
            {
                // Logs the error and rethrows; pairs already in EmployeeMapping from earlier calls
                // are kept.
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_Employees",
                    "Error handling Employees.");
                throw;
            }
        }

        /// <summary>
        /// Imports employee telephones; their EmployeeID is translated through EmployeeMapping,
        /// which in this file is filled only by Import_LaptopMode_Employees, so calling this
        /// earlier leaves laptop employee ids in place.
        /// </summary>
        private static void Import_LaptopMode_EmployeeTelephones(CurrentUserEnvironment aEnvironment, 
            Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Detail, "GartetixXExport.Import_LaptopMode_EmployeeTelephones", "Started");

                var lCreatedInLaptopMode = aReadingContext.EmployeeTelephones.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
                var lChangedInLaptopMode = aReadingContext.EmployeeTelephones.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();
                foreach (EmployeeTelephone xEntity in lCreatedInLaptopMode)
                {
                    // With the example pair 5 to 1203, a telephone created offline for employee 5
                    // is inserted with EmployeeID 1203, while an EmployeeID absent from the
                    // mapping is kept as it is.
                    if (EmployeeMapping.Any() && EmployeeMapping.ContainsKey(xEntity.EmployeeID))
                    {
                        xEntity.EmployeeID = EmployeeMapping[xEntity.EmployeeID];
                    }
                    if (xEntity.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(xEntity.CreatedByID.Value))
                        {
                            xEntity.CreatedByID = UserMapping[xEntity.CreatedByID.Value];
                        }
                    }
                    if (xEntity.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(xEntity.LastModifiedByID.Value))
                        {
                            xEntity.LastModifiedByID = UserMapping[xEntity.LastModifiedByID.Value];
                        }
                    }
                    if (xEntity.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(xEntity.DeletedByID.Value))
                        {
                            xEntity.DeletedByID = UserMapping[xEntity.DeletedByID.Value];
                        }
                    }
                    aWritingContext.EmployeeTelephones.Add(xEntity);
                    aWritingContext.Entry(xEntity).State = EntityState.Added;
                }

                // Edited telephones get the same employee and user remapping before being attached
                // as updates keyed by their own id.
                foreach (EmployeeTelephone xEntity in lChangedInLaptopMode)
                {
                    if (EmployeeMapping.Any() && EmployeeMapping.ContainsKey(xEntity.EmployeeID))
                    {
                        xEntity.EmployeeID = EmployeeMapping[xEntity.EmployeeID];
                    }
                    if (xEntity.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(xEntity.CreatedByID.Value))
                        {
                            xEntity.CreatedByID = UserMapping[xEntity.CreatedByID.Value];
                        }
                    }
                    if (xEntity.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(xEntity.LastModifiedByID.Value))
                        {
                            xEntity.LastModifiedByID = UserMapping[xEntity.LastModifiedByID.Value];
                        }
                    }
                    if (xEntity.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(xEntity.DeletedByID.Value))
                        {
                            xEntity.DeletedByID = UserMapping[xEntity.DeletedByID.Value];
                        }
                    }
                    aWritingContext.EmployeeTelephones.Attach(xEntity);
                    aWritingContext.Entry(xEntity).State = EntityState.Modified;
                }
                // One save for both lists, as in the other imports; a failure leaves none of these
                // telephone rows written.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                // Logs the error and rethrows so the caller sees the original exception.
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_EmployeeTelephones",
                    "Error handling EmployeeTelephones.");
                throw;
            }
        }
    }
}
