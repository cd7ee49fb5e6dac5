/*
 * Copies plan attribute values and plan collection attribute values that were created or changed
 * in laptop mode from a reading context into a writing context, rewriting their foreign keys on
 * the way. Each of the two methods loads the flagged rows without tracking and remaps plan or plan
 * collection ids, attribute option ids, user ids and attribute ids through the class's shared
 * mapping dictionaries. It then queues created rows as inserts and changed rows as full updates,
 * and saves once. Any id with no entry in a mapping, including when a mapping is empty, is written
 * unchanged, so the mappings must be filled before these methods run for remapping to happen. A
 * failure is logged and rethrown to the caller.
 */
using Gartetix.GartetixX.Data;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace Gartetix.GartetixX.DataIO
{
    /// <summary>
    /// Import of projectmanagement data
    /// </summary>
    public static partial class XControllerOfflineModeImport
    {
        /// <summary>
        /// Correct Database after tablet import
        /// </summary>
        /// <param name="aEnvironment">Environment</param>
        /// <param name="aReadingContext">Reading context</param>
        /// <param name="aWritingContext">Writing context</param>
        private static void Import_LaptopMode_PlanAttributeValues(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            // Both lists come from aReadingContext with AsNoTracking, so their entities belong to
            // no context and can be added to or attached to aWritingContext. Include loads
            // Attribute because its data type decides whether the option remapping below runs.
            try
            {
                aEnvironment.Log(Log.ErrorLogLevel.Notice, "GartetixXExport.Import_LaptopMode_PlanAttributeValues", "Started");

                /* Plan attribute values */
                List<PlanAttributeValue> PlanAttributeValue_CreatedInLaptopMode = aReadingContext
                    .PlanAttributeValues
                    .AsNoTracking()
                    .Include(s => s.Attribute)
                    .Where(x => x.CreatedInLaptopMode)
                    .ToList();

                // A row flagged as both created and changed is left out here. It is only inserted
                // by the first loop and is never also attached as an update.
                List<PlanAttributeValue> PlanAttributeValues_ChangedInLaptopMode = aReadingContext
                    .PlanAttributeValues
                    .AsNoTracking()
                    .Include(s => s.Attribute)
                    .Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode)
                    .ToList();

                foreach (PlanAttributeValue Value in PlanAttributeValue_CreatedInLaptopMode)
                {
                    // PlanID is replaced only when the mapping has an entry for it. With a mapping
                    // of 7 to 42, a PlanID of 7 becomes 42, while a PlanID of 9 with no entry
                    // stays 9.
                    if (PlanMapping.Any() && PlanMapping.ContainsKey(Value.PlanID))
                    {
                        Value.PlanID = PlanMapping[Value.PlanID];
                    }

                    // Because && binds tighter than ||, AttributeOptionMapping.Any() only gates
                    // the Boolean case. Integer and SingleSelected values always enter this block,
                    // and they lose their AttributeOptionID when their text is not a number.
                    if (Value.Attribute.AttributeDataType == AttributeDataType.Integer ||
                        Value.Attribute.AttributeDataType == AttributeDataType.SingleSelected ||
                        Value.Attribute.AttributeDataType == AttributeDataType.Boolean && AttributeOptionMapping.Any())
                    {
                        int lAttributeOptionID = 0;
                        // The stored text is taken as a laptop option id. For example, a Value of
                        // "12" with a mapping of 12 to 305 becomes Value "305" and
                        // AttributeOptionID 305. Text that does not parse keeps its Value text and
                        // gets a null AttributeOptionID; a number not in the mapping keeps both.
                        if (int.TryParse(Value.Value, out lAttributeOptionID) && AttributeOptionMapping.ContainsKey(lAttributeOptionID))
                        {
                            Value.Value = AttributeOptionMapping[lAttributeOptionID].ToString();
                            Value.AttributeOptionID = AttributeOptionMapping[lAttributeOptionID];
                        }
                        else if (!int.TryParse(Value.Value, out lAttributeOptionID))
                        {
                            Value.AttributeOptionID = null;
                        }
                    }

                    // The three user references are remapped the same way. A null id stays null,
                    // and an id with no entry in UserMapping is kept as it is.
                    if (Value.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(Value.CreatedByID.Value))
                        {
                            Value.CreatedByID = UserMapping[Value.CreatedByID.Value];
                        }
                    }

                    if (Value.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(Value.LastModifiedByID.Value))
                        {
                            Value.LastModifiedByID = UserMapping[Value.LastModifiedByID.Value];
                        }
                    }

                    if (Value.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(Value.DeletedByID.Value))
                        {
                            Value.DeletedByID = UserMapping[Value.DeletedByID.Value];
                        }
                    }

                    // Inserting new value with an existing AttributeID only (and no navigation property) creates a new attribute
                    Value.Attribute = null;

                    // AttributeID is remapped after the Attribute navigation has been cleared. The
                    // option step above must stay before that clearing, because it reads
                    // Value.Attribute.AttributeDataType.
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(Value.AttributeID))
                    {
                        Value.AttributeID = AttributeMapping[Value.AttributeID];
                    }

                    // Setting the state to Added makes SaveChanges insert the row with its
                    // remapped keys. Nothing reaches the database until the single SaveChanges at
                    // the end of the method.
                    aWritingContext.PlanAttributeValues.Add(Value);
                    aWritingContext.Entry(Value).State = EntityState.Added;
                }

                // Changed rows go through the same remapping steps, in the same order, as created
                // rows. They differ only in how they are handed to the writing context.
                foreach (PlanAttributeValue Value in PlanAttributeValues_ChangedInLaptopMode)
                {
                    if (PlanMapping.Any() && PlanMapping.ContainsKey(Value.PlanID))
                    {
                        Value.PlanID = PlanMapping[Value.PlanID];
                    }

                    if (Value.Attribute.AttributeDataType == AttributeDataType.Integer ||
                        Value.Attribute.AttributeDataType == AttributeDataType.SingleSelected ||
                        Value.Attribute.AttributeDataType == AttributeDataType.Boolean && AttributeOptionMapping.Any())
                    {
                        int lAttributeOptionID = 0;
                        if (int.TryParse(Value.Value, out lAttributeOptionID) && AttributeOptionMapping.ContainsKey(lAttributeOptionID))
                        {
                            Value.Value = AttributeOptionMapping[lAttributeOptionID].ToString();
                            Value.AttributeOptionID = AttributeOptionMapping[lAttributeOptionID];
                        }
                        else if (!int.TryParse(Value.Value, out lAttributeOptionID))
                        {
                            Value.AttributeOptionID = null;
                        }
                    }

                    if (Value.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(Value.CreatedByID.Value))
                        {
                            Value.CreatedByID = UserMapping[Value.CreatedByID.Value];
                        }
                    }

                    if (Value.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(Value.LastModifiedByID.Value))
                        {
                            Value.LastModifiedByID = UserMapping[Value.LastModifiedByID.Value];
                        }
                    }

                    if (Value.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(Value.DeletedByID.Value))
                        {
                            Value.DeletedByID = UserMapping[Value.DeletedByID.Value];
                        }
                    }

                    // Inserting new value with an existing AttributeID only (and no navigation property) creates a new attribute
                    Value.Attribute = null;

                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(Value.AttributeID))
                    {
                        Value.AttributeID = AttributeMapping[Value.AttributeID];
                    }


                    // Attach followed by setting the state to Modified marks every scalar property
                    // as changed. SaveChanges then updates the whole row, matched by its key, with
                    // the laptop values, not only the fields that were edited on the laptop.
                    aWritingContext.PlanAttributeValues.Attach(Value);
                    aWritingContext.Entry(Value).State = EntityState.Modified;
                }

                // One SaveChanges writes all inserts and updates of this method. Entity Framework
                // wraps them in a single transaction, so if any row fails, none of them is stored.
                aWritingContext.SaveChanges();
            }
            catch (Exception ex)
            {
                // The bare throw rethrows the original exception with its stack trace after it is
                // logged. The caller therefore decides how a failed import is handled.
                aEnvironment.Log(Log.ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_PlanAttributeValues", "Error while correcting PlanAttributeValues.");
                throw;
            }
        }

        /// <summary>
        /// Correct Database after laptop import
        /// </summary>
        /// <param name="aEnvironment">Environment</param>
        /// <param name="aReadingContext">Reading context</param>
        /// <param name="aWritingContext">Writing context</param>
        private static void Import_LaptopMode_PlanCollectionAttributeValues(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            // Works like the plan attribute import, but for values keyed by PlanCollectionID. Both
            // lists are loaded untracked, with Attribute included, from aReadingContext for the
            // same reasons.
            try
            {
                aEnvironment.Log(Log.ErrorLogLevel.Notice, "GartetixXExport.Import_LaptopMode_PlanCollectionAttributeValues", "Started");

                /* PlanCollection attribute values */
                List<PlanCollectionAttributeValue> PlanCollectionAttributeValue_CreatedInLaptopMode = aReadingContext
                    .PlanCollectionAttributeValues
                    .AsNoTracking()
                    .Include(s => s.Attribute)
                    .Where(x => x.CreatedInLaptopMode)
                    .ToList();

                // Rows that were also created in laptop mode are excluded, so each flagged row is
                // handled by exactly one of the two loops.
                List<PlanCollectionAttributeValue> PlanCollectionAttributeValues_ChangedInLaptopMode = aReadingContext
                    .PlanCollectionAttributeValues
                    .AsNoTracking()
                    .Include(s => s.Attribute)
                    .Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode)
                    .ToList();

                foreach (PlanCollectionAttributeValue Value in PlanCollectionAttributeValue_CreatedInLaptopMode)
                {
                    // PlanCollectionID is remapped through PlanCollectionMapping, not PlanMapping.
                    // An id with no entry keeps its laptop value.
                    if (PlanCollectionMapping.Any() && PlanCollectionMapping.ContainsKey(Value.PlanCollectionID))
                    {
                        Value.PlanCollectionID = PlanCollectionMapping[Value.PlanCollectionID];
                    }

                    // The same operator precedence applies as in the plan method. Integer and
                    // SingleSelected values always enter, and Boolean values enter only when
                    // AttributeOptionMapping has entries.
                    if (Value.Attribute.AttributeDataType == AttributeDataType.Integer ||
                        Value.Attribute.AttributeDataType == AttributeDataType.SingleSelected ||
                        Value.Attribute.AttributeDataType == AttributeDataType.Boolean && AttributeOptionMapping.Any())
                    {
                        int lAttributeOptionID = 0;
                        if (int.TryParse(Value.Value, out lAttributeOptionID) && AttributeOptionMapping.ContainsKey(lAttributeOptionID))
                        {
                            Value.Value = AttributeOptionMapping[lAttributeOptionID].ToString();
                            Value.AttributeOptionID = AttributeOptionMapping[lAttributeOptionID];
                        }
                        else if (!int.TryParse(Value.Value, out lAttributeOptionID))
                        {
                            Value.AttributeOptionID = null;
                        }
                    }

                    // Created, last modified and deleted user ids are each remapped only when they
                    // are set and found in UserMapping.
                    if (Value.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(Value.CreatedByID.Value))
                        {
                            Value.CreatedByID = UserMapping[Value.CreatedByID.Value];
                        }
                    }

                    if (Value.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(Value.LastModifiedByID.Value))
                        {
                            Value.LastModifiedByID = UserMapping[Value.LastModifiedByID.Value];
                        }
                    }

                    if (Value.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(Value.DeletedByID.Value))
                        {
                            Value.DeletedByID = UserMapping[Value.DeletedByID.Value];
                        }
                    }

                    // Inserting new value with an existing AttributeID only (and no navigation property) creates a new attribute
                    Value.Attribute = null;

                    // AttributeID remapping runs after Attribute has been cleared, so the insert
                    // relies on the foreign key alone.
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(Value.AttributeID))
                    {
                        Value.AttributeID = AttributeMapping[Value.AttributeID];
                    }

                    // The Added state makes SaveChanges insert this row. The insert is deferred
                    // until the SaveChanges below.
                    aWritingContext.PlanCollectionAttributeValues.Add(Value);
                    aWritingContext.Entry(Value).State = EntityState.Added;
                }

                // Changed plan collection values use the same remapping steps as created ones and
                // are then written as updates instead of inserts.
                foreach (PlanCollectionAttributeValue Value in PlanCollectionAttributeValues_ChangedInLaptopMode)
                {
                    if (PlanCollectionMapping.Any() && PlanCollectionMapping.ContainsKey(Value.PlanCollectionID))
                    {
                        Value.PlanCollectionID = PlanCollectionMapping[Value.PlanCollectionID];
                    }

                    if (Value.Attribute.AttributeDataType == AttributeDataType.Integer ||
                        Value.Attribute.AttributeDataType == AttributeDataType.SingleSelected ||
                        Value.Attribute.AttributeDataType == AttributeDataType.Boolean && AttributeOptionMapping.Any())
                    {
                        int lAttributeOptionID = 0;
                        // A Value such as "12" with no entry for 12 in the mapping keeps both its
                        // text and its AttributeOptionID, because neither branch runs.
                        if (int.TryParse(Value.Value, out lAttributeOptionID) && AttributeOptionMapping.ContainsKey(lAttributeOptionID))
                        {
                            Value.Value = AttributeOptionMapping[lAttributeOptionID].ToString();
                            Value.AttributeOptionID = AttributeOptionMapping[lAttributeOptionID];
                        }
                        else if (!int.TryParse(Value.Value, out lAttributeOptionID))
                        {
                            Value.AttributeOptionID = null;
                        }
                    }

                    if (Value.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(Value.CreatedByID.Value))
                        {
                            Value.CreatedByID = UserMapping[Value.CreatedByID.Value];
                        }
                    }

                    if (Value.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(Value.LastModifiedByID.Value))
                        {
                            Value.LastModifiedByID = UserMapping[Value.LastModifiedByID.Value];
                        }
                    }

                    if (Value.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(Value.DeletedByID.Value))
                        {
                            Value.DeletedByID = UserMapping[Value.DeletedByID.Value];
                        }
                    }

                    // Inserting new value with an existing AttributeID only (and no navigation property) creates a new attribute
                    Value.Attribute = null;

                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(Value.AttributeID))
                    {
                        Value.AttributeID = AttributeMapping[Value.AttributeID];
                    }

                    // Attaching and then forcing Modified writes every scalar column of the row,
                    // overwriting the stored values with the remapped laptop values.
                    aWritingContext.PlanCollectionAttributeValues.Attach(Value);
                    aWritingContext.Entry(Value).State = EntityState.Modified;
                }

                // A single SaveChanges stores all plan collection inserts and updates together, so
                // a failing row leaves none of them saved.
                aWritingContext.SaveChanges();
            }
            catch (Exception ex)
            {
                // The log entry is written before the rethrow, so the error is recorded even if
                // the caller catches the exception silently.
                aEnvironment.Log(Log.ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_PlanCollectionAttributeValues", "Error while correcting PlanCollectionAttributeValues.");
                throw;
            }
        }
    }
}
