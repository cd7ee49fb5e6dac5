/*
 * Copies departments and employee attribute values that were created or changed in laptop mode
 * from a reading context into a writing context. Each method loads rows without tracking and
 * splits them into new rows (CreatedInLaptopMode) and changed-only rows. Foreign keys are
 * rewritten through the class's shared ID mapping dictionaries, and then rows are marked Added or
 * Modified and saved in one SaveChanges call. The department import also fills DepartmentMapping
 * with old-to-new ID pairs, so later imports in the partial class can use it. The attribute value
 * import reads EmployeeMapping, EmployeeProjectDataMapping, AttributeOptionMapping and
 * AttributeMapping, which only take effect if they were filled before it runs.
 */
using System;
using System.Linq;
using System.Data.Entity;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        /// <summary>
        /// Inserts offline-created departments and updates offline-changed ones, then records how
        /// each offline department ID maps to its newly stored ID.
        /// </summary>
        static void Import_LaptopMode_Departments(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.StatusMessage, "GartetixXExport.Import_LaptopMode_Departments", "Started");
                // AsNoTracking keeps these entities detached from the reading context, so they can
                // be added to or attached in the writing context without an "already tracked by
                // another context" error.
                var newDepartments = aReadingContext.Departments.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
                // The !CreatedInLaptopMode filter keeps a row that was both created and changed
                // offline out of this list, so it is only inserted and never also updated.
                var changedDepartments = aReadingContext.Departments.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();
                // The offline IDs are captured before SaveChanges, because saving writes any
                // store-generated keys back into these same objects.
                int[] oldIDs = newDepartments.Select(x => x.DepartmentID).ToArray();
                foreach (var department in newDepartments)
                {
                    // A creator ID with no entry in UserMapping is left unchanged, as is every
                    // user ID when the mapping is empty. The same pattern applies to the other
                    // user fields below.
                    if (department.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(department.CreatedByID.Value))
                        {
                            department.CreatedByID = UserMapping[department.CreatedByID.Value];
                        }
                    }
                    if (department.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(department.LastModifiedByID.Value))
                        {
                            department.LastModifiedByID = UserMapping[department.LastModifiedByID.Value];
                        }
                    }
                    if (department.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(department.DeletedByID.Value))
                        {
                            department.DeletedByID = UserMapping[department.DeletedByID.Value];
                        }
                    }
                    // Add marks the department as new for the insert. Setting the state explicitly
                    // afterwards makes the intent clear but does not change the outcome.
                    aWritingContext.Departments.Add(department);
                    aWritingContext.Entry(department).State = System.Data.Entity.EntityState.Added;
                }
                foreach (var department in changedDepartments)
                {
                    if (department.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(department.CreatedByID.Value))
                        {
                            department.CreatedByID = UserMapping[department.CreatedByID.Value];
                        }
                    }
                    if (department.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(department.LastModifiedByID.Value))
                        {
                            department.LastModifiedByID = UserMapping[department.LastModifiedByID.Value];
                        }
                    }
                    if (department.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(department.DeletedByID.Value))
                        {
                            department.DeletedByID = UserMapping[department.DeletedByID.Value];
                        }
                    }
                    // Changed rows keep their own DepartmentID and are attached as Modified, so
                    // every column is written as an update to the existing central row.
                    aWritingContext.Departments.Attach(department);
                    aWritingContext.Entry(department).State = System.Data.Entity.EntityState.Modified;
                }
                aWritingContext.SaveChanges();
                // After the save, the same list objects hold their stored IDs, and the list order
                // still matches oldIDs.
                int[] newIDs = newDepartments.Select(x => x.DepartmentID).ToArray();
                // IDs are paired by position. For example, oldIDs [5, 6] and newIDs [101, 102] add
                // 5→101 and 6→102. The loop stops at the shorter array.
                for (int i = 0; i < oldIDs.Length && i < newIDs.Length; i++)
                {
                    DepartmentMapping.Add(oldIDs[i], newIDs[i]);
                }
            }
            catch (Exception)
            {
                // The error is logged and rethrown unchanged, so the caller still sees the
                // original exception and can abort the rest of the import.
                aEnvironment.Log(ErrorLogLevel.SystemError, "XControllerLaptopImport.Import_LaptopMode_Departments", "Error handling Departments.");
                throw;
            }
        }

        /// <summary>
        /// Inserts and updates offline attribute values, remapping employee, project data, option,
        /// attribute and user references to their central IDs.
        /// </summary>
        static void Import_LaptopMode_EmployeeAttributeValues(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.StatusMessage, "GartetixXExport.Import_LaptopMode_EmployeeAttributeValues", "Started");
                // Attribute is loaded eagerly because its AttributeDataType decides below whether
                // Value holds an option ID.
                var newItems = aReadingContext.EmployeeAttributeValues.AsNoTracking().Include(s => s.Attribute).Where(x => x.CreatedInLaptopMode).ToList();
                var changedItems = aReadingContext.EmployeeAttributeValues.AsNoTracking().Include(s => s.Attribute).Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();
                foreach (var item in newItems)
                {
                    // Employee and project data references are translated only when the offline ID
                    // appears in the mapping. Otherwise the ID is kept as stored.
                    if (item.EmployeeID != null && EmployeeMapping.Any())
                    {
                        if (EmployeeMapping.ContainsKey(item.EmployeeID.Value))
                        {
                            item.EmployeeID = EmployeeMapping[item.EmployeeID.Value];
                        }
                    }
                    if (item.EmployeeProjectDataID != null && EmployeeProjectDataMapping.Any())
                    {
                        if (EmployeeProjectDataMapping.ContainsKey(item.EmployeeProjectDataID.Value))
                        {
                            item.EmployeeProjectDataID = EmployeeProjectDataMapping[item.EmployeeProjectDataID.Value];
                        }
                    }
                    // Picklist types always go through option remapping. The Any type goes through
                    // it only when AttributeOptionMapping has entries.
                    if (item.Attribute.AttributeDataType == AttributeDataType.IntegerPicklist || item.Attribute.AttributeDataType == AttributeDataType.TextPicklist || (item.Attribute.AttributeDataType == AttributeDataType.Any && AttributeOptionMapping.Any()))
                    {
                        int tValue = 0;
                        // For example, a Value of "7" with the mapping 7→42 becomes "42", and
                        // AttributeOptionID becomes 42. A numeric value with no mapping entry is
                        // left as it is.
                        if (int.TryParse(item.Value, out tValue) && AttributeOptionMapping.ContainsKey(tValue))
                        {
                            item.Value = AttributeOptionMapping[tValue].ToString();
                            item.AttributeOptionID = AttributeOptionMapping[tValue];
                        }
                        else if (!int.TryParse(item.Value, out tValue))
                        {
                            // When the value is not an option ID, the option reference is
                            // dropped. An unmapped ID already exists centrally and is kept.
                            item.AttributeOptionID = null;
                        }
                    }
                    if (item.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(item.CreatedByID.Value))
                        {
                            item.CreatedByID = UserMapping[item.CreatedByID.Value];
                        }
                    }
                    if (item.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(item.LastModifiedByID.Value))
                        {
                            item.LastModifiedByID = UserMapping[item.LastModifiedByID.Value];
                        }
                    }
                    if (item.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(item.DeletedByID.Value))
                        {
                            item.DeletedByID = UserMapping[item.DeletedByID.Value];
                        }
                    }
                    // Clearing the navigation property keeps Add from also adding the Attribute
                    // object loaded from the reading context as a new row. Its data type has
                    // already been read above.
                    item.Attribute = null;
                    // AttributeID is remapped only after the Attribute reference is cleared, so
                    // the foreign key alone decides which attribute the value points to.
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(item.AttributeID))
                    {
                        item.AttributeID = AttributeMapping[item.AttributeID];
                    }
                    // Items enter the writing context as new rows. Their keys are not recorded in
                    // any mapping, unlike departments.
                    aWritingContext.EmployeeAttributeValues.Add(item);
                    aWritingContext.Entry(item).State = System.Data.Entity.EntityState.Added;
                }
                foreach (var item in changedItems)
                {
                    if (item.EmployeeID != null && EmployeeMapping.Any())
                    {
                        if (EmployeeMapping.ContainsKey(item.EmployeeID.Value))
                        {
                            item.EmployeeID = EmployeeMapping[item.EmployeeID.Value];
                        }
                    }
                    if (item.EmployeeProjectDataID != null && EmployeeProjectDataMapping.Any())
                    {
                        if (EmployeeProjectDataMapping.ContainsKey(item.EmployeeProjectDataID.Value))
                        {
                            item.EmployeeProjectDataID = EmployeeProjectDataMapping[item.EmployeeProjectDataID.Value];
                        }
                    }
                    // This follows the same picklist rule as for new items. However, a non-numeric
                    // Value here has no branch that clears AttributeOptionID, so the stored option
                    // reference stays as loaded.
                    if (item.Attribute.AttributeDataType == AttributeDataType.IntegerPicklist || item.Attribute.AttributeDataType == AttributeDataType.TextPicklist || (item.Attribute.AttributeDataType == AttributeDataType.Any && AttributeOptionMapping.Any()))
                    {
                        int tValue = 0;
                        // For changed rows, Value and AttributeOptionID are rewritten only when
                        // the parsed number has a mapping entry.
                        if (int.TryParse(item.Value, out tValue) && AttributeOptionMapping.ContainsKey(tValue))
                        {
                            item.Value = AttributeOptionMapping[tValue].ToString();
                            item.AttributeOptionID = AttributeOptionMapping[tValue];
                        }
                    }
                    if (item.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(item.CreatedByID.Value))
                        {
                            item.CreatedByID = UserMapping[item.CreatedByID.Value];
                        }
                    }
                    if (item.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(item.LastModifiedByID.Value))
                        {
                            item.LastModifiedByID = UserMapping[item.LastModifiedByID.Value];
                        }
                    }
                    if (item.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(item.DeletedByID.Value))
                        {
                            item.DeletedByID = UserMapping[item.DeletedByID.Value];
                        }
                    }
                    // Attach would otherwise pull the loaded Attribute into the writing context
                    // together with the value.
                    item.Attribute = null;
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(item.AttributeID))
                    {
                        item.AttributeID = AttributeMapping[item.AttributeID];
                    }
                    // Changed values keep their primary key and are marked Modified, so every
                    // column is sent as an update.
                    aWritingContext.EmployeeAttributeValues.Attach(item);
                    aWritingContext.Entry(item).State = System.Data.Entity.EntityState.Modified;
                }
                // New and changed items are written together in a single SaveChanges call after
                // both loops have finished.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                // Like the department import, the error is logged and rethrown so that the calling
                // import sequence stops on the failure.
                aEnvironment.Log(ErrorLogLevel.SystemError, "XControllerLaptopImport.Import_LaptopMode_EmployeeAttributeValues", "Error handling EmployeeAttributeValues.");
                throw;
            }
        }
    }
}
