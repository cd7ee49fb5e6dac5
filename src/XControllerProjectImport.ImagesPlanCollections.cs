/*
 * Copies image-collection attribute values, images with their attribute values, and plan
 * collections with their attribute values from a reading context into a writing context as new
 * rows. Each method loads source rows without tracking and keeps only those whose parent ID is in
 * the given source list. It then rewrites foreign keys through class-level old-to-new ID lookups,
 * stamps the current user into the audit fields, and adds and saves the rows before calling
 * DetachAll on both contexts. Images and plan collections record their own old-to-new pairs in
 * ImageMapping and PlanCollectionMapping after saving. They then call the importers for their
 * children with the old IDs, so those children can be remapped. Every exception is logged under
 * the method's name and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;
using Attribute = Gartetix.GartetixX.Data.Attribute;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerProjectImport
    {
        #region ImageCollection

        /// <summary>
        /// Re-adds the attribute values of the image collections in aSourceImageCollectionIDs to
        /// the writing context, translating collection, attribute and option IDs through the
        /// class-level lookups. aImportSourcePath is not read here. An ID with no key in its lookup
        /// keeps its source value.
        /// </summary>
        public static void Import_Project_ImageCollectionAttributeValues(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceImageCollectionIDs, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXProjectImport", string.Format("Importing ImageCollectionAttributes."));

                // FlagIcon attributes are excluded in the query itself. Include loads each value's
                // Attribute because its data type decides the option handling below.
                List<ImageCollectionAttributeValue> ImageCollectionAttributeValues = aReadingContext.ImageCollectionAttributeValues
                    .AsNoTracking().Include(s => s.Attribute).Where(x => x.Attribute.AttributeDataType != AttributeDataType.FlagIcon).ToList();

                // The collection filter runs in memory after the whole FlagIcon-free table has
                // been loaded. An empty aSourceImageCollectionIDs leaves nothing to add.
                ImageCollectionAttributeValues.RemoveAll(x => !aSourceImageCollectionIDs.Contains(x.ImageCollectionID));

                foreach (ImageCollectionAttributeValue _entity in ImageCollectionAttributeValues)
                {
                    if (ImageCollectionMapping.Any() && ImageCollectionMapping.ContainsKey(_entity.ImageCollectionID))
                    {
                        _entity.ImageCollectionID = ImageCollectionMapping[_entity.ImageCollectionID];
                    }

                    // Int and Double values always enter this lookup, but Selection values enter
                    // it only when AttributeOptionMapping has entries. Example: Value "42" with an
                    // entry 42→317 becomes Value "317" and AttributeOptionID 317. A Value of
                    // "abc", or a number with no entry, keeps its text and gets AttributeOptionID
                    // null.
                    if (_entity.Attribute.AttributeDataType == AttributeDataType.Int || _entity.Attribute.AttributeDataType == AttributeDataType.Double || (_entity.Attribute.AttributeDataType == AttributeDataType.Selection && AttributeOptionMapping.Any()))
                    {
                        int typedValue = 0;
                        if (int.TryParse(_entity.Value, out typedValue) && AttributeOptionMapping.ContainsKey(typedValue))
                        {
                            _entity.Value = AttributeOptionMapping[typedValue].ToString();
                            _entity.AttributeOptionID = AttributeOptionMapping[typedValue];
                        }
                        else
                        {
                            _entity.AttributeOptionID = null;
                        }
                    }

                    // Audit fields are reassigned to the importing user. DeletedByID is
                    // overwritten only when the source row carries one, so rows marked deleted
                    // stay marked and unmarked rows stay unmarked.
                    _entity.CreatedByID = aEnvironment.CurrentUser.UserID;
                    _entity.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (_entity.DeletedByID != null)
                        _entity.DeletedByID = aEnvironment.CurrentUser.UserID;

                    // The navigation property is cleared because Add marks the whole object graph
                    // as new, so a set Attribute would be inserted as a fresh row. After this the
                    // link rests only on AttributeID, which the next step translates.
                    _entity.Attribute = null;

                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(_entity.AttributeID))
                    {
                        _entity.AttributeID = AttributeMapping[_entity.AttributeID];
                    }

                    aWritingContext.ImageCollectionAttributeValues.Add(_entity);
                }

                // One SaveChanges writes the whole batch. If any row fails, the exception reaches
                // the catch below instead of being handled per row.
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();
                aReadingContext.DetachAll();
            }
            catch (Exception)
            {
                // The bare throw rethrows the original exception with its stack trace after the
                // log entry is written.
                aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_ImageCollectionAttributeValues", "Error while importing ImageCollectionAttributeValues.");
                throw;
            }
        }
        #endregion

        #region Image

        /// <summary>
        /// Imports the images of the selected collections, starting with their binary images. It
        /// remaps binary-image and collection IDs, saves, records old-to-new image IDs in
        /// ImageMapping, and finally imports the images' attribute values. ImageCollectionMapping
        /// needs entries for these collections before the call, or their IDs stay unchanged.
        /// </summary>
        public static void Import_Project_Images(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceImageCollectionIDs, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXProjectImport", string.Format("Importing Images."));

                List<Image> images = aReadingContext.Images.AsNoTracking().ToList();

                images.RemoveAll(x => !aSourceImageCollectionIDs.Contains(x.ImageCollectionID));

                // Nachziehen BinaryImages
                IEnumerable<int> binaryImageIDs = images.Where(c => c.BinaryImageID != null).Select(c => (int)c.BinaryImageID);
                // Runs before the loop below, which reads BinaryImageMapping for each image's
                // BinaryImageID. aImportSourcePath is only passed on here.
                Import_Project_BinaryImages(aEnvironment, aImportSourcePath, binaryImageIDs, aReadingContext, aWritingContext);

                // The old IDs are copied into an array now, before SaveChanges writes new keys
                // into ImageID on these same objects.
                int[] sourceImageIDs = images.Select(x => x.ImageID).ToArray();

                foreach (Image _entity in images)
                {
                    // Images without a binary image keep a null BinaryImageID. The int cast is
                    // reached only after the null check has passed.
                    if (_entity.BinaryImageID != null && BinaryImageMapping.Any() && BinaryImageMapping.ContainsKey((int)_entity.BinaryImageID))
                    {
                        _entity.BinaryImageID = BinaryImageMapping[(int)_entity.BinaryImageID];
                    }

                    if (ImageCollectionMapping.Any() && ImageCollectionMapping.ContainsKey(_entity.ImageCollectionID))
                    {
                        _entity.ImageCollectionID = ImageCollectionMapping[_entity.ImageCollectionID];
                    }

                    _entity.CreatedByID = aEnvironment.CurrentUser.UserID;
                    _entity.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (_entity.DeletedByID != null)
                        _entity.DeletedByID = aEnvironment.CurrentUser.UserID;

                    aWritingContext.Images.Add(_entity);
                }

                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();

                // After SaveChanges the same entity objects hold their new database keys, so index
                // i of newImageIDs is the new ID of the record whose old ID is sourceImageIDs[i].
                // This pairing holds only because sourceImageIDs was captured before the save and
                // both arrays read the same list in the same order.
                int[] newImageIDs = images.Select(x => x.ImageID).ToArray();

                // The bound on both lengths stops at the shorter array, though both are read from
                // the same list.
                for (int i = 0; i < sourceImageIDs.Length && i < newImageIDs.Length; i++)
                {
                    ImageMapping.Add(sourceImageIDs[i], newImageIDs[i]);
                }

                images = null;

                aReadingContext.DetachAll();

                // Passes the old image IDs because the attribute values in the reading context
                // still reference them. It must follow the ImageMapping fill above, since it
                // translates ImageID through that lookup.
                Import_Project_ImageAttributeValues(aEnvironment, aImportSourcePath, sourceImageIDs, aReadingContext, aWritingContext);
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_Images", "Error while importing Images.");
                throw;
            }
        }

        /// <summary>
        /// Same flow as the image-collection attribute import, but keyed by image. Values of images
        /// in aSourceImageIDs are copied, with ImageID translated through ImageMapping and
        /// attribute and option IDs through the shared lookups.
        /// </summary>
        public static void Import_Project_ImageAttributeValues(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceImageIDs, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXProjectImport", string.Format("Importing ImageAttributeValues."));

                List<ImageAttributeValue> ImageAttributeValues = aReadingContext.ImageAttributeValues.AsNoTracking()
                    .Include(s => s.Attribute).Where(x => x.Attribute.AttributeDataType != AttributeDataType.FlagIcon).ToList();

                ImageAttributeValues.RemoveAll(x => !aSourceImageIDs.Contains(x.ImageID));

                foreach (ImageAttributeValue _entity in ImageAttributeValues)
                {
                    if (ImageMapping.Any() && ImageMapping.ContainsKey(_entity.ImageID))
                    {
                        _entity.ImageID = ImageMapping[_entity.ImageID];
                    }

                    // Same option rule as for collection values. A numeric Value found in
                    // AttributeOptionMapping is replaced by the new option ID and also stored in
                    // AttributeOptionID; otherwise AttributeOptionID is cleared and Value is kept.
                    if (_entity.Attribute.AttributeDataType == AttributeDataType.Int || _entity.Attribute.AttributeDataType == AttributeDataType.Double || (_entity.Attribute.AttributeDataType == AttributeDataType.Selection && AttributeOptionMapping.Any()))
                    {
                        int typedValue = 0;
                        if (int.TryParse(_entity.Value, out typedValue) && AttributeOptionMapping.ContainsKey(typedValue))
                        {
                            _entity.Value = AttributeOptionMapping[typedValue].ToString();
                            _entity.AttributeOptionID = AttributeOptionMapping[typedValue];
                        }
                        else
                        {
                            _entity.AttributeOptionID = null;
                        }
                    }

                    _entity.CreatedByID = aEnvironment.CurrentUser.UserID;
                    _entity.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (_entity.DeletedByID != null)
                        _entity.DeletedByID = aEnvironment.CurrentUser.UserID;

                    // Cleared so that Add does not insert the loaded Attribute as a new row.
                    // AttributeID alone carries the link from here on.
                    _entity.Attribute = null;

                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(_entity.AttributeID))
                    {
                        _entity.AttributeID = AttributeMapping[_entity.AttributeID];
                    }

                    aWritingContext.ImageAttributeValues.Add(_entity);
                }

                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();
                aReadingContext.DetachAll();
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_ImageAttributeValues", "Error while importing ImageAttributeValues.");
                throw;
            }
        }
        #endregion

        #region PlanCollection

        /// <summary>
        /// Copies the plan collections of the source folders into their mapped folders and resolves
        /// name clashes by aProjectImportType. Update deletes the matching existing collection,
        /// while any other type renames the new one. After saving, it fills PlanCollectionMapping
        /// and imports the collections' attribute values and plans. aSourceImageCollectionIDs is
        /// only handed on to the plan import.
        /// </summary>
        public static void Import_Project_NewPlanCollections(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceFolderIDs, ProjectImport_Type aProjectImportType, 
            IEnumerable<int> aSourceImageCollectionIDs, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXProjectImport", string.Format("Creating new PlanCollections for import."));

                List<PlanCollection> PlanCollections = aReadingContext.PlanCollections.AsNoTracking().ToList();

                PlanCollections.RemoveAll(x => !aSourceFolderIDs.Contains(x.FolderID));

                // Captured before the save, because SaveChanges writes new keys into
                // PlanCollectionID on these same objects.
                int[] sourcePlanCollectionIDs = PlanCollections.Select(x => x.PlanCollectionID).ToArray();

                foreach (PlanCollection createdPlanCollection in PlanCollections)
                {
                    // FolderID is remapped first because both the clash lookup and the rename loop
                    // compare against the target folder.
                    if (FolderMapping.Any() && FolderMapping.ContainsKey(createdPlanCollection.FolderID))
                    {
                        createdPlanCollection.FolderID = FolderMapping[createdPlanCollection.FolderID];
                    }

                    if (aProjectImportType == ProjectImport_Type.Update) // Alle PlanCollections entsprechend der Vorlage löschen und neu anlegen
                    {
                        // A clash is a row in the writing context's set with the same target
                        // folder and CollectionShort. FirstOrDefault means only the first such row
                        // is deleted.
                        PlanCollection existingPlanCollection = aWritingContext.PlanCollections.FirstOrDefault(f => f.FolderID == createdPlanCollection.FolderID && f.CollectionShort == createdPlanCollection.CollectionShort);
                        if (existingPlanCollection != null)
                        {
                            XControllerDelete.DeleteEntity(aEnvironment, existingPlanCollection, aWritingContext, true, true, false);
                            existingPlanCollection = null;
                        }
                    }
                    else
                    {
                        // Example: if "A" already exists in the folder, the loop tries "A_(1)",
                        // then "A_(2)", and so on until no matching row is found. Each suffix is
                        // appended to the saved original rather than to the previous attempt.
                        int i = 1;
                        string tmpCollectionShort = createdPlanCollection.CollectionShort;
                        while (aWritingContext.PlanCollections.Any(f => f.FolderID == createdPlanCollection.FolderID && f.CollectionShort == createdPlanCollection.CollectionShort))
                        {
                            createdPlanCollection.CollectionShort = tmpCollectionShort + "_(" + i.ToString() + ")";
                            i++;
                        }
                    }

                    createdPlanCollection.CreatedByID = aEnvironment.CurrentUser.UserID;
                    createdPlanCollection.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (createdPlanCollection.DeletedByID != null)
                        createdPlanCollection.DeletedByID = aEnvironment.CurrentUser.UserID;

                    aWritingContext.PlanCollections.Add(createdPlanCollection);
                }

                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();

                // SaveChanges has written the generated keys back into these objects, so
                // newPlanCollectionIDs lines up with sourcePlanCollectionIDs by position. For
                // example, old IDs [7, 9] paired with new IDs [120, 121] map 7→120 and 9→121.
                int[] newPlanCollectionIDs = PlanCollections.Select(x => x.PlanCollectionID).ToArray();

                for (int i = 0; i < sourcePlanCollectionIDs.Length && i < newPlanCollectionIDs.Length; i++)
                {
                    PlanCollectionMapping.Add(sourcePlanCollectionIDs[i], newPlanCollectionIDs[i]);
                }

                PlanCollections = null;

                aReadingContext.DetachAll();

                // Both follow-ups receive the old IDs, which their source rows still reference,
                // and run only after PlanCollectionMapping holds the new ones. Attribute values
                // are imported before plans.
                Import_Project_PlanCollectionAttributeValues(aEnvironment, aImportSourcePath, sourcePlanCollectionIDs, aReadingContext, aWritingContext);
                Import_Project_Plans(aEnvironment, aImportSourcePath, sourcePlanCollectionIDs, aSourceImageCollectionIDs, aReadingContext, aWritingContext);
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_NewPlanCollections", "Error while creating new PlanCollections for import.");
                throw;
            }
        }

        /// <summary>
        /// Copies the attribute values of the plan collections in aSourcePlanCollectionIDs,
        /// translating PlanCollectionID through PlanCollectionMapping and attribute and option IDs
        /// through the shared lookups. It applies the same FlagIcon exclusion, audit stamping and
        /// option rule as the image importers.
        /// </summary>
        public static void Import_Project_PlanCollectionAttributeValues(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourcePlanCollectionIDs, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXProjectImport", string.Format("Importing PlanCollectionAttributeValues."));

                List<PlanCollectionAttributeValue> PlanCollectionAttributeValues = aReadingContext.PlanCollectionAttributeValues.AsNoTracking()
                    .Include(s => s.Attribute).Where(x => x.Attribute.AttributeDataType != AttributeDataType.FlagIcon).ToList();

                PlanCollectionAttributeValues.RemoveAll(x => !aSourcePlanCollectionIDs.Contains(x.PlanCollectionID));

                foreach (PlanCollectionAttributeValue _entity in PlanCollectionAttributeValues)
                {
                    if (PlanCollectionMapping.Any() && PlanCollectionMapping.ContainsKey(_entity.PlanCollectionID))
                    {
                        _entity.PlanCollectionID = PlanCollectionMapping[_entity.PlanCollectionID];
                    }

                    // Same option rule: a numeric Value found in AttributeOptionMapping becomes
                    // the new option ID; otherwise AttributeOptionID is cleared.
                    if (_entity.Attribute.AttributeDataType == AttributeDataType.Int || _entity.Attribute.AttributeDataType == AttributeDataType.Double || (_entity.Attribute.AttributeDataType == AttributeDataType.Selection && AttributeOptionMapping.Any()))
                    {
                        int typedValue = 0;
                        if (int.TryParse(_entity.Value, out typedValue) && AttributeOptionMapping.ContainsKey(typedValue))
                        {
                            _entity.Value = AttributeOptionMapping[typedValue].ToString();
                            _entity.AttributeOptionID = AttributeOptionMapping[typedValue];
                        }
                        else
                        {
                            _entity.AttributeOptionID = null;
                        }
                    }

                    _entity.CreatedByID = aEnvironment.CurrentUser.UserID;
                    _entity.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (_entity.DeletedByID != null)
                        _entity.DeletedByID = aEnvironment.CurrentUser.UserID;

                    // Cleared before Add so the loaded Attribute is not inserted as a new row.
                    _entity.Attribute = null;

                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(_entity.AttributeID))
                    {
                        _entity.AttributeID = AttributeMapping[_entity.AttributeID];
                    }

                    aWritingContext.PlanCollectionAttributeValues.Add(_entity);
                }

                // A single save covers all plan-collection attribute values gathered above.
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();
                aReadingContext.DetachAll();
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_PlanCollectionAttributeValues", "Error while importing PlanCollectionAttributeValues.");
                throw;
            }
        }
        #endregion
    }
}
