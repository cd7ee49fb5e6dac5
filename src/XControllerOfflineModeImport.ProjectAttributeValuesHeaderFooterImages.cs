/*
 * Copies project attribute values and project header/footer images that were created or changed in
 * laptop mode from a reading context into a writing context. Each method loads the flagged rows
 * untracked and rewrites their foreign keys through shared ID mapping dictionaries. It then queues
 * the created rows as Added and the changed rows as Modified, and saves once. A key with no entry
 * in its mapping, or any key while that mapping is empty, keeps its laptop value, so
 * ProjectMapping, UserMapping, AttributeMapping, AttributeOptionMapping and BinaryImageMapping
 * have to be filled before these methods run. The image import also stores the laptop-to-central
 * ID pair of each inserted image in ProjectHeaderFooterImageMapping, while the attribute value
 * import records no pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Entity;
using System.Transactions;

using Gartetix.GartetixX;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        #region Adding new entities from LaptopMode
        /// <summary>
        /// Imports laptop-mode attribute values by remapping project, option, user and attribute
        /// keys on the loaded objects themselves before handing them to the writing context.
        /// </summary>
        private static void Import_LaptopMode_ProjectAttributeValues(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Informational, "GartetixXExport.Import_LaptopMode_ProjectAttributeValues", "Started");
                // Both lists are read untracked so the objects can be edited here and taken over
                // by the writing context. Attribute is included only because the option remap
                // needs its data type. A row that was both created and changed falls only into the
                // created list, so no row is inserted and updated in the same pass.
                List<ProjectAttributeValue> CreatedIn_LaptopMode = aReadingContext.ProjectAttributeValues.AsNoTracking().Include(s => s.Attribute).Where(x => x.CreatedInLaptopMode).ToList();
                List<ProjectAttributeValue> ChangedIn_LaptopMode = aReadingContext.ProjectAttributeValues.AsNoTracking().Include(s => s.Attribute).Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();

                #region Insert new records from LaptopMode
                foreach (ProjectAttributeValue lItem in CreatedIn_LaptopMode)
                {
                    #region Remap ProjectID
                    // Any() is only a shortcut. A ProjectID missing from the mapping keeps its
                    // laptop value, which then has to be a valid central project ID already.
                    if ((ProjectMapping.Any()) && (ProjectMapping.ContainsKey(lItem.ProjectID)))
                    {
                        lItem.ProjectID = ProjectMapping[lItem.ProjectID];
                    }
                    #endregion Remap ProjectID

                    #region Remap AttributeOption, if there is one
                    // The data type is read from the Attribute included from the laptop database,
                    // so this check must run before Attribute is set to null further down. For
                    // Date and DecimalSingle, the value is treated as an option ID even when the
                    // mapping is empty. In that case the lookup misses and AttributeOptionID is
                    // kept, unless the value is not a number.
                    if (lItem.Attribute.AttributeDataType == AttributeDataType.Date ||
                        lItem.Attribute.AttributeDataType == AttributeDataType.DecimalSingle ||
                        (lItem.Attribute.AttributeDataType == AttributeDataType.DropDownList && (AttributeOptionMapping.Any())))
                    {
                        int lAttributeOptionId = 0;
                        // A Value that does not parse keeps its text unchanged but loses its option
                        // reference. An ID with no mapping already exists centrally and keeps it.
                        if (Int32.TryParse(lItem.Value, out lAttributeOptionId) &&
                            AttributeOptionMapping.ContainsKey(lAttributeOptionId))
                        {
                            // Example: Value "17" with a mapping 17 -> 342 becomes Value "342"
                            // with AttributeOptionID 342, so the text and the reference both hold
                            // the central option ID.
                            lItem.Value = AttributeOptionMapping[lAttributeOptionId].ToString();
                            lItem.AttributeOptionID = AttributeOptionMapping[lAttributeOptionId];
                        }
                        else if (!Int32.TryParse(lItem.Value, out lAttributeOptionId))
                        {
                            lItem.AttributeOptionID = null;
                        }
                    }
                    #endregion Remap AttributeOption, if there is one

                    #region Remap User keys
                    // A null audit ID is skipped, and a non-null ID without a mapping entry stays
                    // as it came from the laptop. The same rule holds for LastModifiedByID and
                    // DeletedByID below.
                    if ((lItem.CreatedByID != null) && (UserMapping.Any()))
                    {
                        if (UserMapping.ContainsKey((int)lItem.CreatedByID))
                        {
                            lItem.CreatedByID = UserMapping[(int)lItem.CreatedByID];
                        }
                    }
                    if ((lItem.LastModifiedByID != null) && (UserMapping.Any()))
                    {
                        if (UserMapping.ContainsKey((int)lItem.LastModifiedByID))
                        {
                            lItem.LastModifiedByID = UserMapping[(int)lItem.LastModifiedByID];
                        }
                    }
                    if ((lItem.DeletedByID != null) && (UserMapping.Any()))
                    {
                        if (UserMapping.ContainsKey((int)lItem.DeletedByID))
                        {
                            lItem.DeletedByID = UserMapping[(int)lItem.DeletedByID];
                        }
                    }
                    #endregion Remap User keys

                    #region Remap AttributeID
                    // Clearing the navigation property keeps Add from also inserting the laptop's
                    // Attribute object, since Add takes the whole reachable graph. The link is
                    // then carried only by the scalar AttributeID, remapped just below.
                    lItem.Attribute = null;
                    if ((AttributeMapping.Any()) && (AttributeMapping.ContainsKey(lItem.AttributeID)))
                    {
                        lItem.AttributeID = AttributeMapping[lItem.AttributeID];
                    }
                    #endregion Remap AttributeID

                    #region Add new entity
                    // The row is only queued here. Nothing is written until the single SaveChanges
                    // after both loops.
                    aWritingContext.ProjectAttributeValues.Add(lItem);
                    aWritingContext.Entry(lItem).State = EntityState.Added;
                    #endregion Add new entity
                }
                #endregion Insert new records from LaptopMode

                #region Update already imported records that were updated in LaptopMode
                // Changed rows keep their own primary key, which is never remapped, so each update
                // targets the central row with that same ID.
                foreach (ProjectAttributeValue lItem in ChangedIn_LaptopMode)
                {
                    #region Remap ProjectID
                    if ((ProjectMapping.Any()) && (ProjectMapping.ContainsKey(lItem.ProjectID)))
                    {
                        lItem.ProjectID = ProjectMapping[lItem.ProjectID];
                    }
                    #endregion Remap ProjectID

                    #region Remap AttributeOption, if there is one
                    // This is the same option remap as for new rows, and it has to run before
                    // Attribute is cleared further down in this loop body.
                    if (lItem.Attribute.AttributeDataType == AttributeDataType.Date ||
                        lItem.Attribute.AttributeDataType == AttributeDataType.DecimalSingle ||
                        (lItem.Attribute.AttributeDataType == AttributeDataType.DropDownList && (AttributeOptionMapping.Any())))
                    {
                        int lAttributeOptionId = 0;
                        if (Int32.TryParse(lItem.Value, out lAttributeOptionId) &&
                            AttributeOptionMapping.ContainsKey(lAttributeOptionId))
                        {
                            lItem.Value = AttributeOptionMapping[lAttributeOptionId].ToString();
                            lItem.AttributeOptionID = AttributeOptionMapping[lAttributeOptionId];
                        }
                        else if (!Int32.TryParse(lItem.Value, out lAttributeOptionId))
                        {
                            lItem.AttributeOptionID = null;
                        }
                    }
                    #endregion Remap AttributeOption, if there is one

                    #region Remap User keys
                    if ((lItem.CreatedByID != null) && (UserMapping.Any()))
                    {
                        if (UserMapping.ContainsKey((int)lItem.CreatedByID))
                        {
                            lItem.CreatedByID = UserMapping[(int)lItem.CreatedByID];
                        }
                    }
                    if ((lItem.LastModifiedByID != null) && (UserMapping.Any()))
                    {
                        if (UserMapping.ContainsKey((int)lItem.LastModifiedByID))
                        {
                            lItem.LastModifiedByID = UserMapping[(int)lItem.LastModifiedByID];
                        }
                    }
                    if ((lItem.DeletedByID != null) && (UserMapping.Any()))
                    {
                        if (UserMapping.ContainsKey((int)lItem.DeletedByID))
                        {
                            lItem.DeletedByID = UserMapping[(int)lItem.DeletedByID];
                        }
                    }
                    #endregion Remap User keys

                    #region Remap AttributeID
                    // Cleared for the same reason as on insert: Attach would otherwise pull the
                    // laptop's Attribute into the writing context as well.
                    lItem.Attribute = null;
                    if ((AttributeMapping.Any()) && (AttributeMapping.ContainsKey(lItem.AttributeID)))
                    {
                        lItem.AttributeID = AttributeMapping[lItem.AttributeID];
                    }
                    #endregion Remap AttributeID

                    #region Update entity
                    aWritingContext.ProjectAttributeValues.Attach(lItem);
                    // Modified marks every scalar property as changed, so the whole central row is
                    // overwritten with the laptop values, not only the fields edited on the
                    // laptop.
                    aWritingContext.Entry(lItem).State = EntityState.Modified;
                    #endregion Update entity
                }
                // One SaveChanges writes inserts and updates together inside one transaction. A
                // failure therefore leaves none of this method's rows saved and is logged and
                // rethrown below.
                aWritingContext.SaveChanges();
                #endregion Update already imported records that were updated in LaptopMode
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_ProjectAttributeValues", "Error while importing ProjectAttributeValues.", null);
                // The bare throw passes the original exception and stack trace to the caller after
                // the error has been logged.
                throw;
            }
        }

        /// <summary>
        /// Imports laptop-mode header/footer images the same way, remapping ProjectID,
        /// BinaryImageID and the audit user IDs, then records the central ID that each inserted
        /// image received.
        /// </summary>
        private static void Import_LaptopMode_ProjectHeaderFooterImages(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Informational, "GartetixXExport.Import_LaptopMode_ProjectHeaderFooterImages", "Started");
                List<ProjectHeaderFooterImage> CreatedIn_LaptopMode = aReadingContext.ProjectHeaderFooterImages.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
                List<ProjectHeaderFooterImage> ChangedIn_LaptopMode = aReadingContext.ProjectHeaderFooterImages.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();
                // SaveChanges can write database-assigned keys back into these same objects, so
                // the laptop IDs are copied out first, in list order.
                int[] lIDsToCreate = CreatedIn_LaptopMode.Select(x => x.ProjectHeaderFooterImageID).ToArray();

                #region Insert new records from LaptopMode
                foreach (ProjectHeaderFooterImage lItem in CreatedIn_LaptopMode)
                {
                    #region Remap ProjectID
                    if ((ProjectMapping.Any()) && (ProjectMapping.ContainsKey(lItem.ProjectID)))
                    {
                        lItem.ProjectID = ProjectMapping[lItem.ProjectID];
                    }
                    #endregion Remap ProjectID

                    #region Remap BinaryImageID
                    // A null BinaryImageID means the row has no image. An image ID missing from
                    // BinaryImageMapping is kept, so images created on the laptop only link
                    // correctly if that mapping was filled first.
                    if (lItem.BinaryImageID != null && BinaryImageMapping.Any())
                    {
                        if (BinaryImageMapping.ContainsKey((int)lItem.BinaryImageID))
                        {
                            lItem.BinaryImageID = BinaryImageMapping[(int)lItem.BinaryImageID];
                        }
                    }
                    #endregion Remap BinaryImageID

                    #region Remap User keys
                    if ((lItem.CreatedByID != null) && (UserMapping.Any()))
                    {
                        if (UserMapping.ContainsKey((int)lItem.CreatedByID))
                        {
                            lItem.CreatedByID = UserMapping[(int)lItem.CreatedByID];
                        }
                    }
                    if ((lItem.LastModifiedByID != null) && (UserMapping.Any()))
                    {
                        if (UserMapping.ContainsKey((int)lItem.LastModifiedByID))
                        {
                            lItem.LastModifiedByID = UserMapping[(int)lItem.LastModifiedByID];
                        }
                    }
                    if ((lItem.DeletedByID != null) && (UserMapping.Any()))
                    {
                        if (UserMapping.ContainsKey((int)lItem.DeletedByID))
                        {
                            lItem.DeletedByID = UserMapping[(int)lItem.DeletedByID];
                        }
                    }
                    #endregion Remap User keys

                    #region Add new entity
                    aWritingContext.ProjectHeaderFooterImages.Add(lItem);
                    aWritingContext.Entry(lItem).State = EntityState.Added;
                    #endregion Add new entity
                }
                #endregion Insert new records from LaptopMode

                #region Update already imported records that were updated in LaptopMode
                // Updated images keep their own key and get no entry in
                // ProjectHeaderFooterImageMapping.
                foreach (ProjectHeaderFooterImage lItem in ChangedIn_LaptopMode)
                {
                    #region Remap ProjectID
                    if ((ProjectMapping.Any()) && (ProjectMapping.ContainsKey(lItem.ProjectID)))
                    {
                        lItem.ProjectID = ProjectMapping[lItem.ProjectID];
                    }
                    #endregion Remap ProjectID

                    #region Remap BinaryImageID
                    if (lItem.BinaryImageID != null && BinaryImageMapping.Any())
                    {
                        if (BinaryImageMapping.ContainsKey((int)lItem.BinaryImageID))
                        {
                            lItem.BinaryImageID = BinaryImageMapping[(int)lItem.BinaryImageID];
                        }
                    }
                    #endregion Remap BinaryImageID

                    #region Remap User keys
                    if ((lItem.CreatedByID != null) && (UserMapping.Any()))
                    {
                        if (UserMapping.ContainsKey((int)lItem.CreatedByID))
                        {
                            lItem.CreatedByID = UserMapping[(int)lItem.CreatedByID];
                        }
                    }
                    if ((lItem.LastModifiedByID != null) && (UserMapping.Any()))
                    {
                        if (UserMapping.ContainsKey((int)lItem.LastModifiedByID))
                        {
                            lItem.LastModifiedByID = UserMapping[(int)lItem.LastModifiedByID];
                        }
                    }
                    if ((lItem.DeletedByID != null) && (UserMapping.Any()))
                    {
                        if (UserMapping.ContainsKey((int)lItem.DeletedByID))
                        {
                            lItem.DeletedByID = UserMapping[(int)lItem.DeletedByID];
                        }
                    }
                    #endregion Remap User keys

                    #region Update entity
                    aWritingContext.ProjectHeaderFooterImages.Attach(lItem);
                    aWritingContext.Entry(lItem).State = EntityState.Modified;
                    #endregion Update entity
                }
                aWritingContext.SaveChanges();
                #endregion Update already imported records that were updated in LaptopMode
                // These are read again from the same objects after saving, so position i in both
                // arrays belongs to the same image. Example: laptop IDs [5, 6] before saving and
                // [101, 102] afterwards give the pairs 5 -> 101 and 6 -> 102.
                int[] lIDsCreated = CreatedIn_LaptopMode.Select(x => x.ProjectHeaderFooterImageID).ToArray();
                // Both arrays come from the same list, so their lengths match and each inserted
                // image gets one pair. Pairs are added only after SaveChanges has returned, so a
                // failed save adds no entries from this call.
                for (int i = 0; (i < lIDsToCreate.Length && i < lIDsCreated.Length); i++)
                {
                    // The laptop ID is the key and the central ID is the value.
                    ProjectHeaderFooterImageMapping.Add(lIDsToCreate[i], lIDsCreated[i]);
                }
            }
            catch (Exception)
            {
                // The error entry carries no exception object. The exception itself still reaches
                // the caller through the rethrow.
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_ProjectHeaderFooterImages", "Error while importing ProjectHeaderFooterImages.", null);
                throw;
            }
        }
        #endregion Adding new entities from LaptopMode
    }
}
