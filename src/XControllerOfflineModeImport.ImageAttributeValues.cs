/*
 * Copies image and image-collection attribute values that were created or changed in laptop mode
 * from a reading context into a writing context, rewriting their foreign keys on the way. Both
 * methods follow the same path: load flagged rows untracked with their Attribute, then translate
 * the image or collection, attribute option, user and attribute IDs through the class's shared
 * lookup maps. Created rows are then queued as inserts and changed rows as updates, and each
 * method saves once. An ID absent from a map keeps its value, so the maps must be filled before
 * these methods run for any translation to happen. Any failure is logged and rethrown to the
 * caller.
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
        /// Imports image attribute values. The created and modified lists never overlap because the
        /// modified query requires CreatedInLaptopMode to be false, so a row created and later
        /// changed in laptop mode is inserted once, not updated.
        /// </summary>
        static void Import_LaptopMode_ImageAttributeValues(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.DebugMode, "GartetixXExport.Import_LaptopMode_ImageAttributeValues",
                                 "Started", null);
                // AsNoTracking keeps the reading context from tracking these objects, so they can
                // be edited and handed to the writing context; Include loads Attribute because its
                // data type decides the option remapping below.
                List<ImageAttributeValue> CreatedImageAttributeValues = aReadingContext.ImageAttributeValues.AsNoTracking().Include(s => s.Attribute).Where(x => x.CreatedInLaptopMode== true).ToList();
                List<ImageAttributeValue> ModifiedImageAttributeValues = aReadingContext.ImageAttributeValues.AsNoTracking().Include(s => s.Attribute).Where(x => x.ChangedInLaptopMode==true && x.CreatedInLaptopMode==false).ToList();
                foreach (ImageAttributeValue lImageAttributeValue in CreatedImageAttributeValues)
                {
                    // ImageMapping translates an image ID from the reading side to the writing
                    // side; an ID with no entry is kept as is, for example image 7 with no key 7
                    // stays 7.
                    if (ImageMapping.Any() && ImageMapping.ContainsKey(lImageAttributeValue.ImageID))
                    {
                        lImageAttributeValue.ImageID = ImageMapping[lImageAttributeValue.ImageID];
                    }

                    // Because && binds tighter than ||, the emptiness test on
                    // AttributeOptionMapping applies only to Relationship, while ControlledList
                    // and Integer values enter this block whatever the map holds. Attribute must
                    // still be loaded here, since it is set to null further down.
                    if (lImageAttributeValue.Attribute.AttributeDataType == AttributeDataType.ControlledList || lImageAttributeValue.Attribute.AttributeDataType == AttributeDataType.Integer || lImageAttributeValue.Attribute.AttributeDataType == AttributeDataType.Relationship && AttributeOptionMapping.Any())
                    {
                        Int32 result = 0;
                        // For example, Value "12" with a mapping of 12 to 340 becomes Value "340"
                        // and AttributeOptionID 340. A value that does not parse keeps its text,
                        // but its option link is cleared; an unmapped ID keeps its link.
                        if (Int32.TryParse(lImageAttributeValue.Value, out result) && AttributeOptionMapping.ContainsKey(result))
                        {
                            lImageAttributeValue.Value = AttributeOptionMapping[result].ToString();
                            lImageAttributeValue.AttributeOptionID = AttributeOptionMapping[result];
                        }
                        else if (!Int32.TryParse(lImageAttributeValue.Value, out result))
                        {
                            lImageAttributeValue.AttributeOptionID = null;
                        }
                    }

                    // Each user reference is nullable and HasValue is checked before any lookup; a
                    // null ID, or one missing from UserMapping, stays unchanged, while CreatedByID
                    // 5 with a map of 5 to 21 becomes 21.
                    if (lImageAttributeValue.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lImageAttributeValue.CreatedByID.Value))
                    {
                        lImageAttributeValue.CreatedByID = UserMapping[lImageAttributeValue.CreatedByID.Value];
                    }
                    if (lImageAttributeValue.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lImageAttributeValue.LastModifiedByID.Value))
                    {
                        lImageAttributeValue.LastModifiedByID = UserMapping[lImageAttributeValue.LastModifiedByID.Value];
                    }
                    if (lImageAttributeValue.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lImageAttributeValue.DeletedByID.Value))
                    {
                        lImageAttributeValue.DeletedByID = UserMapping[lImageAttributeValue.DeletedByID.Value];
                    }
                    // Must come after the data type check above; dropping the navigation keeps Add
                    // from pulling the loaded Attribute into the writing context as a new entity,
                    // so only the AttributeID foreign key links the row.
                    lImageAttributeValue.Attribute = null;
                    // Set after the navigation is cleared, so the mapped AttributeID is the only
                    // source of the link when the row is saved.
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(lImageAttributeValue.AttributeID))
                    {
                        lImageAttributeValue.AttributeID = AttributeMapping[lImageAttributeValue.AttributeID];
                    }

                    // Created rows are only queued as inserts here; nothing reaches the database
                    // until SaveChanges below.
                    aWritingContext.ImageAttributeValues.Add(lImageAttributeValue);
                    aWritingContext.Entry(lImageAttributeValue).State = EntityState.Added;
                }
                // Changed rows get the same translation as created ones, but their own key is not
                // remapped, so each one updates the row with the same key in the writing database.
                foreach (ImageAttributeValue lImageAttributeValue in ModifiedImageAttributeValues)
                {
                    if (ImageMapping.Any() && ImageMapping.ContainsKey(lImageAttributeValue.ImageID))
                    {
                        lImageAttributeValue.ImageID = ImageMapping[lImageAttributeValue.ImageID];
                    }

                    // Same data type test and option remapping as for created rows: a value that
                    // parses and is mapped takes the new option ID, and one that does not parse
                    // loses its option link.
                    if (lImageAttributeValue.Attribute.AttributeDataType == AttributeDataType.ControlledList || lImageAttributeValue.Attribute.AttributeDataType == AttributeDataType.Integer || lImageAttributeValue.Attribute.AttributeDataType == AttributeDataType.Relationship && AttributeOptionMapping.Any())
                    {
                        Int32 result = 0;
                        if (Int32.TryParse(lImageAttributeValue.Value, out result) && AttributeOptionMapping.ContainsKey(result))
                        {
                            lImageAttributeValue.Value = AttributeOptionMapping[result].ToString();
                            lImageAttributeValue.AttributeOptionID = AttributeOptionMapping[result];
                        }
                        else if (!Int32.TryParse(lImageAttributeValue.Value, out result))
                        {
                            lImageAttributeValue.AttributeOptionID = null;
                        }
                    }

                    if (lImageAttributeValue.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lImageAttributeValue.CreatedByID.Value))
                    {
                        lImageAttributeValue.CreatedByID = UserMapping[lImageAttributeValue.CreatedByID.Value];
                    }
                    if (lImageAttributeValue.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lImageAttributeValue.LastModifiedByID.Value))
                    {
                        lImageAttributeValue.LastModifiedByID = UserMapping[lImageAttributeValue.LastModifiedByID.Value];
                    }
                    if (lImageAttributeValue.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lImageAttributeValue.DeletedByID.Value))
                    {
                        lImageAttributeValue.DeletedByID = UserMapping[lImageAttributeValue.DeletedByID.Value];
                    }
                    // As above, the navigation is cleared so Attach does not also attach the
                    // loaded Attribute to the writing context.
                    lImageAttributeValue.Attribute = null;
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(lImageAttributeValue.AttributeID))
                    {
                        lImageAttributeValue.AttributeID = AttributeMapping[lImageAttributeValue.AttributeID];
                    }

                    // Attach followed by the Modified state marks every property as changed, so
                    // the update writes all columns as read from the reading side, not just the
                    // ones altered in laptop mode.
                    aWritingContext.ImageAttributeValues.Attach(lImageAttributeValue);
                    aWritingContext.Entry(lImageAttributeValue).State = EntityState.Modified;
                }
                // One SaveChanges call sends all inserts and updates for image attribute values
                // together; an exception here, such as a key or foreign key conflict, reaches the
                // catch below.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                // Logs a fixed message, then throw; rethrows the original exception with its stack
                // trace intact, leaving recovery to the caller.
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_ImageAttributeValues",
                                 "Error handling ImageAttributeValues.", null);
                throw;
            }
        }

        /// <summary>
        /// Does for image-collection attribute values what the method above does for image
        /// attribute values, with the owner key translated through ImageCollectionMapping instead
        /// of ImageMapping; created and changed rows again form lists that never overlap.
        /// </summary>
        static void Import_LaptopMode_ImageCollectionAttributeValues(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.DebugMode, "GartetixXExport.Import_LaptopMode_ImageCollectionAttributeValues",
                                 "Started", null);
                // Loaded untracked with Attribute for the same reasons as image attribute values:
                // the objects move to another context, and the data type drives option remapping.
                List<ImageCollectionAttributeValue> CreatedImageCollectionAttributeValues = aReadingContext.ImageCollectionAttributeValues.AsNoTracking().Include(s => s.Attribute).Where(x => x.CreatedInLaptopMode== true).ToList();
                List<ImageCollectionAttributeValue> ModifiedImageCollectionAttributeValues = aReadingContext.ImageCollectionAttributeValues.AsNoTracking().Include(s => s.Attribute).Where(x => x.ChangedInLaptopMode==true && x.CreatedInLaptopMode==false).ToList();
                foreach (ImageCollectionAttributeValue lImageCollectionAttributeValue in CreatedImageCollectionAttributeValues)
                {
                    // A collection ID missing from ImageCollectionMapping, or an empty map, leaves
                    // ImageCollectionID unchanged.
                    if (ImageCollectionMapping.Any() && ImageCollectionMapping.ContainsKey(lImageCollectionAttributeValue.ImageCollectionID))
                    {
                        lImageCollectionAttributeValue.ImageCollectionID = ImageCollectionMapping[lImageCollectionAttributeValue.ImageCollectionID];
                    }

                    // Operator precedence again makes the AttributeOptionMapping check apply to
                    // Relationship only.
                    if (lImageCollectionAttributeValue.Attribute.AttributeDataType == AttributeDataType.ControlledList || lImageCollectionAttributeValue.Attribute.AttributeDataType == AttributeDataType.Integer || lImageCollectionAttributeValue.Attribute.AttributeDataType == AttributeDataType.Relationship && AttributeOptionMapping.Any())
                    {
                        Int32 result = 0;
                        // The mapped option ID replaces both Value and AttributeOptionID.
                        // Otherwise Value keeps its text, and the link is cleared only when
                        // Value does not parse.
                        if (Int32.TryParse(lImageCollectionAttributeValue.Value, out result) && AttributeOptionMapping.ContainsKey(result))
                        {
                            lImageCollectionAttributeValue.Value = AttributeOptionMapping[result].ToString();
                            lImageCollectionAttributeValue.AttributeOptionID = AttributeOptionMapping[result];
                        }
                        else if (!Int32.TryParse(lImageCollectionAttributeValue.Value, out result))
                        {
                            lImageCollectionAttributeValue.AttributeOptionID = null;
                        }
                    }

                    // User references are remapped exactly as for image attribute values, and null
                    // IDs are skipped before any lookup.
                    if (lImageCollectionAttributeValue.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lImageCollectionAttributeValue.CreatedByID.Value))
                    {
                        lImageCollectionAttributeValue.CreatedByID = UserMapping[lImageCollectionAttributeValue.CreatedByID.Value];
                    }
                    if (lImageCollectionAttributeValue.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lImageCollectionAttributeValue.LastModifiedByID.Value))
                    {
                        lImageCollectionAttributeValue.LastModifiedByID = UserMapping[lImageCollectionAttributeValue.LastModifiedByID.Value];
                    }
                    if (lImageCollectionAttributeValue.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lImageCollectionAttributeValue.DeletedByID.Value))
                    {
                        lImageCollectionAttributeValue.DeletedByID = UserMapping[lImageCollectionAttributeValue.DeletedByID.Value];
                    }
                    // Cleared after the data type was read and before Add, so the Attribute object
                    // loaded by Include is not inserted as a new entity.
                    lImageCollectionAttributeValue.Attribute = null;
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(lImageCollectionAttributeValue.AttributeID))
                    {
                        lImageCollectionAttributeValue.AttributeID = AttributeMapping[lImageCollectionAttributeValue.AttributeID];
                    }

                    // Queued as an insert carrying the translated collection, attribute, option
                    // and user IDs.
                    aWritingContext.ImageCollectionAttributeValues.Add(lImageCollectionAttributeValue);
                    aWritingContext.Entry(lImageCollectionAttributeValue).State = EntityState.Added;
                }
                // Changed collection attribute values keep their own key and are updated in place
                // after the same translation.
                foreach (ImageCollectionAttributeValue lImageCollectionAttributeValue in ModifiedImageCollectionAttributeValues)
                {
                    if (ImageCollectionMapping.Any() && ImageCollectionMapping.ContainsKey(lImageCollectionAttributeValue.ImageCollectionID))
                    {
                        lImageCollectionAttributeValue.ImageCollectionID = ImageCollectionMapping[lImageCollectionAttributeValue.ImageCollectionID];
                    }

                    // For example, a Relationship Value "9" with an empty AttributeOptionMapping
                    // skips this block altogether, so Value and AttributeOptionID stay as read.
                    if (lImageCollectionAttributeValue.Attribute.AttributeDataType == AttributeDataType.ControlledList || lImageCollectionAttributeValue.Attribute.AttributeDataType == AttributeDataType.Integer || lImageCollectionAttributeValue.Attribute.AttributeDataType == AttributeDataType.Relationship && AttributeOptionMapping.Any())
                    {
                        Int32 result = 0;
                        if (Int32.TryParse(lImageCollectionAttributeValue.Value, out result) && AttributeOptionMapping.ContainsKey(result))
                        {
                            lImageCollectionAttributeValue.Value = AttributeOptionMapping[result].ToString();
                            lImageCollectionAttributeValue.AttributeOptionID = AttributeOptionMapping[result];
                        }
                        else if (!Int32.TryParse(lImageCollectionAttributeValue.Value, out result))
                        {
                            lImageCollectionAttributeValue.AttributeOptionID = null;
                        }
                    }

                    if (lImageCollectionAttributeValue.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lImageCollectionAttributeValue.CreatedByID.Value))
                    {
                        lImageCollectionAttributeValue.CreatedByID = UserMapping[lImageCollectionAttributeValue.CreatedByID.Value];
                    }
                    if (lImageCollectionAttributeValue.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lImageCollectionAttributeValue.LastModifiedByID.Value))
                    {
                        lImageCollectionAttributeValue.LastModifiedByID = UserMapping[lImageCollectionAttributeValue.LastModifiedByID.Value];
                    }
                    if (lImageCollectionAttributeValue.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lImageCollectionAttributeValue.DeletedByID.Value))
                    {
                        lImageCollectionAttributeValue.DeletedByID = UserMapping[lImageCollectionAttributeValue.DeletedByID.Value];
                    }
                    // Cleared so Attach does not bring the loaded Attribute into the writing
                    // context.
                    lImageCollectionAttributeValue.Attribute = null;
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(lImageCollectionAttributeValue.AttributeID))
                    {
                        lImageCollectionAttributeValue.AttributeID = AttributeMapping[lImageCollectionAttributeValue.AttributeID];
                    }

                    // Attach with the Modified state issues an update of all columns for the row's
                    // existing key.
                    aWritingContext.ImageCollectionAttributeValues.Attach(lImageCollectionAttributeValue);
                    aWritingContext.Entry(lImageCollectionAttributeValue).State = EntityState.Modified;
                }
                // All inserts and updates for collection attribute values are sent in this single
                // call.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                // Logs and rethrows unchanged; entries already queued by Add or Attach stay in
                // aWritingContext after the rethrow.
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_ImageCollectionAttributeValues",
                                 "Error handling ImageCollectionAttributeValues.", null);
                throw;
            }
        }
    }
}
