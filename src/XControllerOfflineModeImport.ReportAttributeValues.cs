/*
 * Copies report attribute values and report collection attribute values that were created or
 * changed in laptop mode from a reading context into a writing context. Each method loads the
 * flagged rows untracked, together with their Attribute. It then rewrites report, collection,
 * attribute, option and user IDs through the static mapping dictionaries shared across this
 * partial class. New rows are queued as inserts and changed rows as updates, and each method saves
 * once at its end. An ID missing from a mapping passes through unchanged, so a mapping still empty
 * when these methods run leaves every ID it covers as it was. Failures are logged and rethrown.
 */
using System;
using System.Linq;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;
using System.Data.Entity;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        /// <summary>
        /// Runs the created pass, then the changed pass, and then one SaveChanges for both. The
        /// inserts and updates for ReportAttributeValues therefore reach the database in a single
        /// save, and an exception at any step leaves nothing from this method saved.
        /// </summary>
        private static void Import_LaptopMode_ReportAttributeValues(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.TraceOverview, "GartetixXExport.Import_LaptopMode_ReportAttributeValues", "Started");

                // AsNoTracking keeps the reading context from tracking these objects, so they can
                // be changed and handed to the writing context. Include loads Attribute, whose
                // AttributeDataType the option check below reads before anything else touches the
                // row.
                var aCreatedInLaptopMode = aReadingContext.ReportAttributeValues
                    .AsNoTracking()
                    .Include(s => s.Attribute)
                    .Where(x => x.CreatedInLaptopMode).ToList();
                // The !CreatedInLaptopMode filter keeps the two lists disjoint. A row flagged both
                // created and changed lands only in the created list, so it is inserted once and
                // not also updated.
                var aChangedInLaptopMode = aReadingContext.ReportAttributeValues
                    .AsNoTracking()
                    .Include(s => s.Attribute)
                    .Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();

                // Each ID is swapped only when its mapping has the key. With ReportMapping
                // {5→120}, ReportID 5 becomes 120 and ReportID 6 stays 6. User IDs follow the same
                // rule after a null check: with UserMapping {9→40}, CreatedByID 9 becomes 40 and a
                // null CreatedByID stays null.
                foreach (ReportAttributeValue lCreatedInLaptopMode in aCreatedInLaptopMode)
                {
                    //Replace with remapped ReportId
                    if (ReportMapping.Any() && ReportMapping.ContainsKey(lCreatedInLaptopMode.ReportID))
                        lCreatedInLaptopMode.ReportID = ReportMapping[lCreatedInLaptopMode.ReportID];

                    //Replace with remapped AttributeOptionId
                    if (lCreatedInLaptopMode.Attribute.AttributeDataType == AttributeDataType.Decimal || lCreatedInLaptopMode.Attribute.AttributeDataType == AttributeDataType.Int || lCreatedInLaptopMode.Attribute.AttributeDataType == AttributeDataType.AttributeOption && AttributeOptionMapping.Any())
                    {
                        // Because && binds tighter than ||, the Any() test applies only to the
                        // AttributeOption case. Decimal and Int attributes enter this block
                        // whatever the option mapping holds, and an empty mapping simply finds no
                        // key.
                        int lAttributeOptionID = 0;
                        // For these data types Value holds an option id as text. For example, with
                        // an option mapping of 17 to 342, a Value of "17" becomes "342" and
                        // AttributeOptionID becomes 342. If Value is not mapped, Value stays as it
                        // is, and the option link is cleared only when Value does not parse.
                        if (int.TryParse(lCreatedInLaptopMode.Value, out lAttributeOptionID) && AttributeOptionMapping.ContainsKey(lAttributeOptionID))
                        {
                            lCreatedInLaptopMode.Value = AttributeOptionMapping[lAttributeOptionID].ToString();
                            lCreatedInLaptopMode.AttributeOptionID = AttributeOptionMapping[lAttributeOptionID];
                        }
                        else if (!int.TryParse(lCreatedInLaptopMode.Value, out lAttributeOptionID))
                            lCreatedInLaptopMode.AttributeOptionID = null;
                    }

                    //Replace with remapped CreatedById
                    if (lCreatedInLaptopMode.CreatedByID != null && UserMapping.Any() && UserMapping.ContainsKey((int)lCreatedInLaptopMode.CreatedByID))
                        lCreatedInLaptopMode.CreatedByID = UserMapping[(int)lCreatedInLaptopMode.CreatedByID];

                    //Replace with remapped LastModifiedById
                    if (lCreatedInLaptopMode.LastModifiedByID != null && UserMapping.Any() && UserMapping.ContainsKey((int)lCreatedInLaptopMode.LastModifiedByID))
                        lCreatedInLaptopMode.LastModifiedByID = UserMapping[(int)lCreatedInLaptopMode.LastModifiedByID];

                    //Replace with remapped DeletedById
                    if (lCreatedInLaptopMode.DeletedByID != null && UserMapping.Any() && UserMapping.ContainsKey((int)lCreatedInLaptopMode.DeletedByID))
                        lCreatedInLaptopMode.DeletedByID = UserMapping[(int)lCreatedInLaptopMode.DeletedByID];

                    // Attribute has to stay set until the data type check above has read it.
                    // Clearing it here stops the untracked Attribute from joining the writing
                    // context with this row's object graph. That leaves AttributeID, remapped
                    // next, as the only thing that sets the link.
                    lCreatedInLaptopMode.Attribute = null;

                    //Replace with remapped AttributeId
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(lCreatedInLaptopMode.AttributeID))
                        lCreatedInLaptopMode.AttributeID = AttributeMapping[lCreatedInLaptopMode.AttributeID];

                    // Add queues the row, with its remapped IDs, for insertion at SaveChanges. The
                    // state line after it keeps the entry as Added.
                    aWritingContext.ReportAttributeValues.Add(lCreatedInLaptopMode);
                    aWritingContext.Entry(lCreatedInLaptopMode).State = EntityState.Added;
                }

                // Applies the same remapping steps as the created loop; only the way the row is
                // handed to the writing context differs.
                foreach (ReportAttributeValue lChangedInLaptopMode in aChangedInLaptopMode)
                {
                    //Replace with remapped ReportId
                    if (ReportMapping.Any() && ReportMapping.ContainsKey(lChangedInLaptopMode.ReportID))
                        lChangedInLaptopMode.ReportID = ReportMapping[lChangedInLaptopMode.ReportID];

                    //Replace with remapped AttributeOptionId
                    if (lChangedInLaptopMode.Attribute.AttributeDataType == AttributeDataType.Decimal || lChangedInLaptopMode.Attribute.AttributeDataType == AttributeDataType.Int || lChangedInLaptopMode.Attribute.AttributeDataType == AttributeDataType.AttributeOption && AttributeOptionMapping.Any())
                    {
                        // Worked case for a Decimal attribute: a Value of "3.5" fails
                        // int.TryParse, so Value keeps its text and AttributeOptionID becomes
                        // null. A null Value also fails the parse and clears the link the same
                        // way.
                        int lAttributeOptionID = 0;
                        if (int.TryParse(lChangedInLaptopMode.Value, out lAttributeOptionID) && AttributeOptionMapping.ContainsKey(lAttributeOptionID))
                        {
                            lChangedInLaptopMode.Value = AttributeOptionMapping[lAttributeOptionID].ToString();
                            lChangedInLaptopMode.AttributeOptionID = AttributeOptionMapping[lAttributeOptionID];
                        }
                        else if (!int.TryParse(lChangedInLaptopMode.Value, out lAttributeOptionID))
                            lChangedInLaptopMode.AttributeOptionID = null;
                    }

                    //Replace with remapped CreatedById
                    if (lChangedInLaptopMode.CreatedByID != null && UserMapping.Any() && UserMapping.ContainsKey((int)lChangedInLaptopMode.CreatedByID))
                        lChangedInLaptopMode.CreatedByID = UserMapping[(int)lChangedInLaptopMode.CreatedByID];

                    //Replace with remapped LastModifiedById
                    if (lChangedInLaptopMode.LastModifiedByID != null && UserMapping.Any() && UserMapping.ContainsKey((int)lChangedInLaptopMode.LastModifiedByID))
                        lChangedInLaptopMode.LastModifiedByID = UserMapping[(int)lChangedInLaptopMode.LastModifiedByID];

                    //Replace with remapped DeletedById
                    if (lChangedInLaptopMode.DeletedByID != null && UserMapping.Any() && UserMapping.ContainsKey((int)lChangedInLaptopMode.DeletedByID))
                        lChangedInLaptopMode.DeletedByID = UserMapping[(int)lChangedInLaptopMode.DeletedByID];

                    // Cleared after the data type check, as in the created loop, so that Attach
                    // brings along only this row and not its Attribute.
                    lChangedInLaptopMode.Attribute = null;

                    //Replace with remapped AttributeId
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(lChangedInLaptopMode.AttributeID))
                        lChangedInLaptopMode.AttributeID = AttributeMapping[lChangedInLaptopMode.AttributeID];

                    // Attach adds the row as Unchanged. Setting Modified then marks every scalar
                    // property as modified, so SaveChanges writes all of the row's columns, not
                    // just those edited in laptop mode.
                    aWritingContext.ReportAttributeValues.Attach(lChangedInLaptopMode);
                    aWritingContext.Entry(lChangedInLaptopMode).State = EntityState.Modified;
                }
                // Both loops only queue their work; nothing from this method reaches the database
                // before this call.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                // The exception itself is not passed to the log. throw; rethrows it with its
                // original stack trace, so the caller still receives the failure.
                aEnvironment.Log(ErrorLogLevel.BusinessRuleException, "XControllerLaptopImport.Import_LaptopMode_ReportAttributeValues", "Error while importing ReportAttributeValues.");
                throw;
            }
        }

        /// <summary>
        /// Follows the same flow as the ReportAttributeValues import, but for
        /// ReportCollectionAttributeValues. ReportCollectionMapping takes the place of
        /// ReportMapping, and the attribute, option and user mappings are shared.
        /// </summary>
        private static void Import_LaptopMode_ReportCollectionAttributeValues(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.TraceOverview, "GartetixXExport.Import_LaptopMode_ReportCollectionAttributeValues", "Started");

                // Loaded untracked with Attribute for the same reasons as the report values: the
                // attribute's data type decides whether Value is treated as an option id.
                var aCreatedInLaptopMode = aReadingContext.ReportCollectionAttributeValues
                    .AsNoTracking()
                    .Include(s => s.Attribute)
                    .Where(x => x.CreatedInLaptopMode).ToList();
                // The !CreatedInLaptopMode filter keeps this list apart from the created one, so
                // no row is both inserted and updated.
                var aChangedInLaptopMode = aReadingContext.ReportCollectionAttributeValues
                    .AsNoTracking()
                    .Include(s => s.Attribute)
                    .Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();

                // With ReportCollectionMapping {3→58}, ReportCollectionID 3 becomes 58, and an ID
                // without an entry is kept as it is.
                foreach (ReportCollectionAttributeValue lCreatedInLaptopMode in aCreatedInLaptopMode)
                {
                    //Replace with remapped ReportCollectionId
                    if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(lCreatedInLaptopMode.ReportCollectionID))
                        lCreatedInLaptopMode.ReportCollectionID = ReportCollectionMapping[lCreatedInLaptopMode.ReportCollectionID];

                    //Replace with remapped AttributeOptionId
                    if (lCreatedInLaptopMode.Attribute.AttributeDataType == AttributeDataType.Decimal || lCreatedInLaptopMode.Attribute.AttributeDataType == AttributeDataType.Int || lCreatedInLaptopMode.Attribute.AttributeDataType == AttributeDataType.AttributeOption && AttributeOptionMapping.Any())
                    {
                        // As in the report import, only the AttributeOption case depends on
                        // AttributeOptionMapping having entries; Decimal and Int attributes always
                        // enter this block.
                        int lAttributeOptionID = 0;
                        // Value is read as an option id. For example, with a mapping of 17 to 342,
                        // "17" becomes "342" and AttributeOptionID becomes 342. An unparsable Value
                        // keeps its text and clears the option link; an unmapped one keeps both.
                        if (int.TryParse(lCreatedInLaptopMode.Value, out lAttributeOptionID) && AttributeOptionMapping.ContainsKey(lAttributeOptionID))
                        {
                            lCreatedInLaptopMode.Value = AttributeOptionMapping[lAttributeOptionID].ToString();
                            lCreatedInLaptopMode.AttributeOptionID = AttributeOptionMapping[lAttributeOptionID];
                        }
                        else if (!int.TryParse(lCreatedInLaptopMode.Value, out lAttributeOptionID))
                            lCreatedInLaptopMode.AttributeOptionID = null;
                    }

                    //Replace with remapped CreatedById
                    if (lCreatedInLaptopMode.CreatedByID != null && UserMapping.Any() && UserMapping.ContainsKey((int)lCreatedInLaptopMode.CreatedByID))
                        lCreatedInLaptopMode.CreatedByID = UserMapping[(int)lCreatedInLaptopMode.CreatedByID];

                    //Replace with remapped LastModifiedById
                    if (lCreatedInLaptopMode.LastModifiedByID != null && UserMapping.Any() && UserMapping.ContainsKey((int)lCreatedInLaptopMode.LastModifiedByID))
                        lCreatedInLaptopMode.LastModifiedByID = UserMapping[(int)lCreatedInLaptopMode.LastModifiedByID];

                    //Replace with remapped DeletedById
                    if (lCreatedInLaptopMode.DeletedByID != null && UserMapping.Any() && UserMapping.ContainsKey((int)lCreatedInLaptopMode.DeletedByID))
                        lCreatedInLaptopMode.DeletedByID = UserMapping[(int)lCreatedInLaptopMode.DeletedByID];

                    // Cleared only after its data type has been read, so that Add inserts this row
                    // without pulling the untracked Attribute into the writing context.
                    lCreatedInLaptopMode.Attribute = null;

                    //Replace with remapped AttributeId
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(lCreatedInLaptopMode.AttributeID))
                        lCreatedInLaptopMode.AttributeID = AttributeMapping[lCreatedInLaptopMode.AttributeID];

                    // Queued for insertion with its remapped collection, attribute, option and
                    // user IDs; the save happens after both loops.
                    aWritingContext.ReportCollectionAttributeValues.Add(lCreatedInLaptopMode);
                    aWritingContext.Entry(lCreatedInLaptopMode).State = EntityState.Added;
                }

                // Same steps as the created loop, ending in an attach marked as modified instead
                // of an add.
                foreach (ReportCollectionAttributeValue lChangedInLaptopMode in aChangedInLaptopMode)
                {
                    //Replace with remapped ReportCollectionId
                    if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(lChangedInLaptopMode.ReportCollectionID))
                        lChangedInLaptopMode.ReportCollectionID = ReportCollectionMapping[lChangedInLaptopMode.ReportCollectionID];

                    //Replace with remapped AttributeOptionId
                    if (lChangedInLaptopMode.Attribute.AttributeDataType == AttributeDataType.Decimal || lChangedInLaptopMode.Attribute.AttributeDataType == AttributeDataType.Int || lChangedInLaptopMode.Attribute.AttributeDataType == AttributeDataType.AttributeOption && AttributeOptionMapping.Any())
                    {
                        // An unmapped numeric Value such as "25" keeps both its text and its
                        // AttributeOptionID. Only a Value that does not parse as an int, including
                        // null, clears the option link.
                        int lAttributeOptionID = 0;
                        if (int.TryParse(lChangedInLaptopMode.Value, out lAttributeOptionID) && AttributeOptionMapping.ContainsKey(lAttributeOptionID))
                        {
                            lChangedInLaptopMode.Value = AttributeOptionMapping[lAttributeOptionID].ToString();
                            lChangedInLaptopMode.AttributeOptionID = AttributeOptionMapping[lAttributeOptionID];
                        }
                        else if (!int.TryParse(lChangedInLaptopMode.Value, out lAttributeOptionID))
                            lChangedInLaptopMode.AttributeOptionID = null;
                    }

                    //Replace with remapped CreatedById
                    if (lChangedInLaptopMode.CreatedByID != null && UserMapping.Any() && UserMapping.ContainsKey((int)lChangedInLaptopMode.CreatedByID))
                        lChangedInLaptopMode.CreatedByID = UserMapping[(int)lChangedInLaptopMode.CreatedByID];

                    //Replace with remapped LastModifiedById
                    if (lChangedInLaptopMode.LastModifiedByID != null && UserMapping.Any() && UserMapping.ContainsKey((int)lChangedInLaptopMode.LastModifiedByID))
                        lChangedInLaptopMode.LastModifiedByID = UserMapping[(int)lChangedInLaptopMode.LastModifiedByID];

                    //Replace with remapped DeletedById
                    if (lChangedInLaptopMode.DeletedByID != null && UserMapping.Any() && UserMapping.ContainsKey((int)lChangedInLaptopMode.DeletedByID))
                        lChangedInLaptopMode.DeletedByID = UserMapping[(int)lChangedInLaptopMode.DeletedByID];

                    // Cleared after the data type check so that Attach brings only this row into
                    // the writing context.
                    lChangedInLaptopMode.Attribute = null;

                    //Replace with remapped AttributeId
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(lChangedInLaptopMode.AttributeID))
                        lChangedInLaptopMode.AttributeID = AttributeMapping[lChangedInLaptopMode.AttributeID];

                    // Attach followed by Modified makes SaveChanges update every scalar column of
                    // this row.
                    aWritingContext.ReportCollectionAttributeValues.Attach(lChangedInLaptopMode);
                    aWritingContext.Entry(lChangedInLaptopMode).State = EntityState.Modified;
                }
                // A single save covers both loops for ReportCollectionAttributeValues; an
                // exception here goes to the catch block like any earlier one.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                // Logs a fixed message without the exception's details, then rethrows the original
                // exception unchanged.
                aEnvironment.Log(ErrorLogLevel.BusinessRuleException, "XControllerLaptopImport.Import_LaptopMode_ReportCollectionAttributeValues", "Error while importing ReportCollectionAttributeValues.");
                throw;
            }
        }
    }
}
