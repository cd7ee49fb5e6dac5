/*
 * Copies one project's attributes, attribute options, attribute values, header and footer images
 * and functions from a reading context into a writing context under a target project ID. Each step
 * loads source rows without tracking, looks for a match in the target by a natural key, then
 * either updates that match or adds the loaded object as a new row, saves once and calls DetachAll
 * on both contexts. Attributes, options and functions record source-to-target ID pairs in static
 * mapping dictionaries that later steps read. Import_Project_Attributes (which runs the option
 * import itself) must therefore run before Import_Project_ProjectAttributeValues. Each step saves
 * separately, so a failure in one leaves earlier steps committed.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Linq.Expressions;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX.DataIO {
  public static partial class XControllerProjectImport {
    /// <summary>
    /// Reads both AttributeMapping and AttributeOptionMapping, so it gives remapped IDs only after
    /// the attribute and option imports have filled them. Without them, values keep their source
    /// attribute IDs.
    /// </summary>
    public static void Import_Project_ProjectAttributeValues(Gartetix.GartetixX.Data.CurrentUserEnvironment aEnvironment, string aImportSourcePath, int aSourceProjectID, int aTargetProjectID, Gartetix.GartetixX.Data.Entities aReadingContext, Gartetix.GartetixX.Data.Entities aWritingContext) {
      try {
        aEnvironment.Log(ErrorLogLevel.INFORMATION, "GartetixXProjectImport", string.Format("Importing {0}.", "ProjectAttributeValues"), null);
        // The Attribute navigation is loaded so the data type can be checked per value; values of
        // FILE attributes are left out, matching the attribute import.
        List<Gartetix.GartetixX.Data.ProjectAttributeValue> list = aReadingContext.ProjectAttributeValues.AsNoTracking().Include<Gartetix.GartetixX.Data.ProjectAttributeValue, Gartetix.GartetixX.Data.Attribute>((Gartetix.GartetixX.Data.ProjectAttributeValue s) => s.Attribute).Where<Gartetix.GartetixX.Data.ProjectAttributeValue>((Gartetix.GartetixX.Data.ProjectAttributeValue x) => x.ProjectID == aSourceProjectID && x.Attribute.AttributeDataType != AttributeDataType.FILE).ToList<Gartetix.GartetixX.Data.ProjectAttributeValue>();
        foreach (Gartetix.GartetixX.Data.ProjectAttributeValue createdProjectAttributeValue in list) {
          int result;
          // For option-based types the stored Value is an option ID in text form. PIPE values are
          // remapped only when the option mapping has entries; otherwise a PIPE value keeps its
          // Value and AttributeOptionID as they are.
          if (createdProjectAttributeValue.Attribute.AttributeDataType == AttributeDataType.DROPDOWN || createdProjectAttributeValue.Attribute.AttributeDataType == AttributeDataType.CHECKBOX || (createdProjectAttributeValue.Attribute.AttributeDataType == AttributeDataType.PIPE && AttributeOptionMapping.Any<KeyValuePair<int, int>>())) {
            result = 0;
            // Example: Value "12" with mapping {12 → 340} becomes Value "340" and
            // AttributeOptionID 340. A value that does not parse, or an ID with no mapping, keeps
            // its text but loses its option link.
            if (int.TryParse(createdProjectAttributeValue.Value, out result) && AttributeOptionMapping.ContainsKey(result)) {
              createdProjectAttributeValue.Value = AttributeOptionMapping[result].ToString();
              createdProjectAttributeValue.AttributeOptionID = new int?(AttributeOptionMapping[result]);
            } else
              createdProjectAttributeValue.AttributeOptionID = new int?();
          }
          // The included Attribute is cleared before Add, because Add marks the whole reachable
          // object graph as Added and would otherwise insert a copy of the attribute.
          createdProjectAttributeValue.Attribute = null;
          // IDs with no mapping entry stay unchanged and so still point at the source attribute.
          if (AttributeMapping.Any<KeyValuePair<int, int>>() && AttributeMapping.ContainsKey(createdProjectAttributeValue.AttributeID))
            createdProjectAttributeValue.AttributeID = AttributeMapping[createdProjectAttributeValue.AttributeID];
          // This check queries the database and does not see rows added earlier in this loop. Two
          // source values that map to the same attribute are therefore both added.
          if (!aWritingContext.ProjectAttributeValues.Any<Gartetix.GartetixX.Data.ProjectAttributeValue>(x => x.AttributeID == createdProjectAttributeValue.AttributeID && x.ProjectID == aTargetProjectID)) {
            createdProjectAttributeValue.ProjectID = aTargetProjectID;
            createdProjectAttributeValue.CreatedByID = new int?(aEnvironment.CurrentUser.UserID);
            createdProjectAttributeValue.LastModifiedByID = new int?(aEnvironment.CurrentUser.UserID);
            // A deleted-by user is only carried over as the importing user; a null stays null.
            if (createdProjectAttributeValue.DeletedByID.HasValue)
              createdProjectAttributeValue.DeletedByID = new int?(aEnvironment.CurrentUser.UserID);
            aWritingContext.ProjectAttributeValues.Add(createdProjectAttributeValue);
          } else {
            // Second lookup with the same key as the check above; it returns the existing row so
            // its fields can be overwritten in place.
            Gartetix.GartetixX.Data.ProjectAttributeValue item = aWritingContext.ProjectAttributeValues.FirstOrDefault<Gartetix.GartetixX.Data.ProjectAttributeValue>(s => s.AttributeID == createdProjectAttributeValue.AttributeID && s.ProjectID == aTargetProjectID);
            item.Value = createdProjectAttributeValue.Value;
            item.AttributeOptionID = createdProjectAttributeValue.AttributeOptionID;
            item.LastModifiedByID = new int?(aEnvironment.CurrentUser.UserID);
            item.LastModifiedDate = DateTime.Now;
            item.IsDeleted = createdProjectAttributeValue.IsDeleted;
            item.DeletionDate = createdProjectAttributeValue.DeletionDate;
            if (createdProjectAttributeValue.DeletedByID.HasValue)
              item.DeletedByID = new int?(aEnvironment.CurrentUser.UserID);
            // Marking the whole entry Modified makes SaveChanges write every column of the row,
            // not only the changed ones.
            aWritingContext.Entry<Gartetix.GartetixX.Data.ProjectAttributeValue>(item).State = EntityState.Modified;
            createdProjectAttributeValue.ProjectAttributeValueID = item.ProjectAttributeValueID;
          }
        }
        // Pending changes are detected explicitly, so the adds and the field edits made to tracked
        // rows are all picked up by the single SaveChanges that follows.
        aWritingContext.ChangeTracker.DetectChanges();
        aWritingContext.SaveChanges();
        aWritingContext.DetachAll(true);
        aReadingContext.DetachAll(true);
      } catch (Exception ex) {
        // The exception itself is not passed to the log; the rethrow keeps the original exception
        // and stack for the caller.
        aEnvironment.Log(ErrorLogLevel.ERROR, "GartetixXProjectImport.Import_Project_ProjectAttributeValues", "Error while importing " + "ProjectAttributeValues" + ".", null);
        throw;
      }
    }

    /// <summary>
    /// Unlike the other steps, this one does no matching and builds no mapping of its own.
    /// </summary>
    public static void Import_Project_ProjectHeaderFooterImages(Gartetix.GartetixX.Data.CurrentUserEnvironment aEnvironment, string aImportSourcePath, int aSourceProjectID, int aTargetProjectID, Gartetix.GartetixX.Data.Entities aReadingContext, Gartetix.GartetixX.Data.Entities aWritingContext) {
      try {
        aEnvironment.Log(ErrorLogLevel.INFORMATION, "GartetixXProjectImport", string.Format("Importing {0}.", "ProjectHeaderFooterImages"), null);
        // The source project's header and footer images are read; every one is added to the
        // target project as a new row, so nothing is updated and repeated imports create
        // duplicates.
        List<Gartetix.GartetixX.Data.ProjectHeaderFooterImage> list = aReadingContext.ProjectHeaderFooterImages.AsNoTracking().Where(x => x.ProjectID == aSourceProjectID).ToList<Gartetix.GartetixX.Data.ProjectHeaderFooterImage>();
        // The query is deferred, so it is evaluated against list whenever it is enumerated. The
        // binary image import must consume it before the loop below rewrites BinaryImageID to
        // target IDs.
        IEnumerable<int> aSourceBinaryImageIDs = list.Where<Gartetix.GartetixX.Data.ProjectHeaderFooterImage>(c => c.BinaryImageID.HasValue).Select<Gartetix.GartetixX.Data.ProjectHeaderFooterImage, int>(c => c.BinaryImageID.Value);
        // The images are imported first so that BinaryImageMapping can be read while the header
        // and footer rows are rewritten.
        XControllerProjectImport.Import_Project_BinaryImages(aEnvironment, aImportSourcePath, aSourceBinaryImageIDs, aReadingContext, aWritingContext);
        foreach (Gartetix.GartetixX.Data.ProjectHeaderFooterImage projectHeaderFooterImage in list) {
          projectHeaderFooterImage.ProjectID = aTargetProjectID;
          projectHeaderFooterImage.CreatedByID = new int?(aEnvironment.CurrentUser.UserID);
          projectHeaderFooterImage.LastModifiedByID = new int?(aEnvironment.CurrentUser.UserID);
          if (projectHeaderFooterImage.DeletedByID.HasValue)
            projectHeaderFooterImage.DeletedByID = new int?(aEnvironment.CurrentUser.UserID);
          // Images without an ID or without a mapping entry keep their current BinaryImageID.
          if (projectHeaderFooterImage.BinaryImageID.HasValue && BinaryImageMapping.Any<KeyValuePair<int, int>>() && BinaryImageMapping.ContainsKey(projectHeaderFooterImage.BinaryImageID.Value))
            projectHeaderFooterImage.BinaryImageID = new int?(BinaryImageMapping[projectHeaderFooterImage.BinaryImageID.Value]);
          aWritingContext.ProjectHeaderFooterImages.Add(projectHeaderFooterImage);
        }
        aWritingContext.ChangeTracker.DetectChanges();
        aWritingContext.SaveChanges();
        aWritingContext.DetachAll(true);
        aReadingContext.DetachAll(true);
      } catch (Exception ex) {
        aEnvironment.Log(ErrorLogLevel.ERROR, "GartetixXProjectImport.Import_Project_ProjectHeaderFooterImages", "Error while importing " + "ProjectHeaderFooterImages" + ".", null);
        throw;
      }
    }

    /// <summary>
    /// Fills AttributeMapping and then imports the options of the same source attributes, so one
    /// call covers both.
    /// </summary>
    public static void Import_Project_Attributes(Gartetix.GartetixX.Data.CurrentUserEnvironment aEnvironment, string aImportSourcePath, int aSourceProjectID, int aTargetProjectID, Gartetix.GartetixX.Data.Entities aReadingContext, Gartetix.GartetixX.Data.Entities aWritingContext) {
      try {
        aEnvironment.Log(ErrorLogLevel.INFORMATION, "GartetixXProjectImport", string.Format("Importing {0}.", "Attributes"), null);
        List<Gartetix.GartetixX.Data.Attribute> list = aReadingContext.Attributes.AsNoTracking().Where<Gartetix.GartetixX.Data.Attribute>(x => x.ProjectID == aSourceProjectID && x.AttributeDataType != AttributeDataType.FILE).ToList<Gartetix.GartetixX.Data.Attribute>();
        // Source IDs are captured before the loop, because each object's AttributeID is
        // overwritten by the save or by the matched row's ID.
        int[] sourceAttributeIDs = list.Select<Gartetix.GartetixX.Data.Attribute, int>(x => x.AttributeID).ToArray<int>();
        foreach (Gartetix.GartetixX.Data.Attribute createdAttribute in list) {
          // A target attribute matches when its short name and data type are equal within the
          // target project. The check queries the database, so duplicates within this batch are
          // not merged.
          if (!aWritingContext.Attributes.Any<Gartetix.GartetixX.Data.Attribute>(x => x.AttributeShort == createdAttribute.AttributeShort && x.ProjectID == aTargetProjectID && x.AttributeDataType == createdAttribute.AttributeDataType)) {
            createdAttribute.ProjectID = new int?(aTargetProjectID);
            createdAttribute.CreatedByID = new int?(aEnvironment.CurrentUser.UserID);
            createdAttribute.LastModifiedByID = new int?(aEnvironment.CurrentUser.UserID);
            if (createdAttribute.DeletedByID.HasValue)
              createdAttribute.DeletedByID = new int?(aEnvironment.CurrentUser.UserID);
            aWritingContext.Attributes.Add(createdAttribute);
          } else {
            Gartetix.GartetixX.Data.Attribute item = aWritingContext.Attributes.FirstOrDefault<Gartetix.GartetixX.Data.Attribute>(x => x.AttributeShort == createdAttribute.AttributeShort && x.ProjectID == aTargetProjectID && x.AttributeDataType == createdAttribute.AttributeDataType);
            item.AttributeLong = createdAttribute.AttributeLong;
            item.IsArchived = createdAttribute.IsArchived;
            item.IsProject = createdAttribute.IsProject;
            item.IsFolder = createdAttribute.IsFolder;
            item.IsImageCollection = createdAttribute.IsImageCollection;
            item.IsImage = createdAttribute.IsImage;
            item.IsCompany = createdAttribute.IsCompany;
            item.IsEmployee = createdAttribute.IsEmployee;
            item.IsPlanCollection = createdAttribute.IsPlanCollection;
            item.IsPlan = createdAttribute.IsPlan;
            item.IsMandatory = createdAttribute.IsMandatory;
            item.IsReport = createdAttribute.IsReport;
            item.IsReportItem = createdAttribute.IsReportItem;
            item.PrintAttributeShort = createdAttribute.PrintAttributeShort;
            item.PrintAttributeLong = createdAttribute.PrintAttributeLong;
            item.PrintOptionShort = createdAttribute.PrintOptionShort;
            item.PrintOptionLong = createdAttribute.PrintOptionLong;
            item.SortingNumber = createdAttribute.SortingNumber;
            item.LastModifiedDate = DateTime.Now;
            item.LastModifiedByID = new int?(aEnvironment.CurrentUser.UserID);
            item.IsDeleted = createdAttribute.IsDeleted;
            item.DeletionDate = createdAttribute.DeletionDate;
            if (createdAttribute.DeletedByID.HasValue)
              item.DeletedByID = new int?(aEnvironment.CurrentUser.UserID);
            aWritingContext.Entry<Gartetix.GartetixX.Data.Attribute>(item).State = EntityState.Modified;
            // Copying the existing ID keeps the list object in line with the target row, so the
            // positional mapping below pairs the source ID with the matched row.
            createdAttribute.AttributeID = item.AttributeID;
          }
        }
        aWritingContext.ChangeTracker.DetectChanges();
        aWritingContext.SaveChanges();
        aWritingContext.DetachAll(true);
        // After SaveChanges, added objects carry their generated keys and matched ones carry the
        // copied ID. Position i therefore pairs source and target, e.g. source [5, 7] with 5 new
        // and saved as 101 and 7 matched to 42 gives {5 → 101, 7 → 42}.
        int[] targetAttributeIDs = list.Select<Gartetix.GartetixX.Data.Attribute, int>(x => x.AttributeID).ToArray<int>().ToArray<int>();
        // Dictionary.Add throws on a source ID already present, so running this step twice in one
        // run fails here. The catch logs that failure and rethrows it.
        for (int index = 0; index < sourceAttributeIDs.Length && index < targetAttributeIDs.Length; ++index)
          XControllerProjectImport.AttributeMapping.Add(sourceAttributeIDs[index], targetAttributeIDs[index]);
        list = null;
        aReadingContext.DetachAll(true);
        // This call comes after the mapping is filled, because the option import translates each
        // option's attribute ID through AttributeMapping.
        XControllerProjectImport.Import_Project_AttributeOptions(aEnvironment, aImportSourcePath, sourceAttributeIDs, aReadingContext, aWritingContext);
      } catch (Exception ex) {
        aEnvironment.Log(ErrorLogLevel.ERROR, "GartetixXProjectImport.Import_Project_Attributes", "Error while importing " + "Attributes" + ".", null);
        throw;
      }
    }

    public static void Import_Project_AttributeOptions(Gartetix.GartetixX.Data.CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceAttributeIDs, Gartetix.GartetixX.Data.Entities aReadingContext, Gartetix.GartetixX.Data.Entities aWritingContext) {
      try {
        aEnvironment.Log(ErrorLogLevel.INFORMATION, "GartetixXProjectImport", string.Format("Importing {0}.", "AttributeOptions"), null);
        // The options are selected by source attribute IDs, which Entity Framework turns into an
        // IN list in SQL.
        List<Gartetix.GartetixX.Data.AttributeOption> list = aReadingContext.AttributeOptions.AsNoTracking().Where(x => aSourceAttributeIDs.Contains(x.AttributeID)).ToList();
        int[] sourceAttributeOptionIDs = list.Select(x => x.AttributeOptionID).ToArray();
        foreach (Gartetix.GartetixX.Data.AttributeOption createdAttributeOption in list) {
          // Options whose attribute has no mapping entry are left unchanged and are neither added
          // nor updated.
          if (!AttributeMapping.Any() || !AttributeMapping.ContainsKey(createdAttributeOption.AttributeID))
            continue;
          createdAttributeOption.AttributeID = AttributeMapping[createdAttributeOption.AttributeID];
          // An option matches when its short name is equal under the same target attribute.
          if (!aWritingContext.AttributeOptions.Any(x => x.AttributeID == createdAttributeOption.AttributeID && x.AttributeOptionShort == createdAttributeOption.AttributeOptionShort)) {
            createdAttributeOption.CreatedByID = aEnvironment.CurrentUser.UserID;
            createdAttributeOption.LastModifiedByID = aEnvironment.CurrentUser.UserID;
            if (createdAttributeOption.DeletedByID.HasValue)
              createdAttributeOption.DeletedByID = aEnvironment.CurrentUser.UserID;
            aWritingContext.AttributeOptions.Add(createdAttributeOption);
          } else {
            Gartetix.GartetixX.Data.AttributeOption item = aWritingContext.AttributeOptions.FirstOrDefault(x => x.AttributeID == createdAttributeOption.AttributeID && x.AttributeOptionShort == createdAttributeOption.AttributeOptionShort);
            item.AttributeOptionLong = createdAttributeOption.AttributeOptionLong;
            item.SortingNumber = createdAttributeOption.SortingNumber;
            item.LastModifiedDate = DateTime.Now;
            item.LastModifiedByID = aEnvironment.CurrentUser.UserID;
            item.IsDeleted = createdAttributeOption.IsDeleted;
            item.DeletionDate = createdAttributeOption.DeletionDate;
            if (createdAttributeOption.DeletedByID.HasValue)
              item.DeletedByID = aEnvironment.CurrentUser.UserID;
            aWritingContext.Entry(item).State = EntityState.Modified;
            // The matched row's ID goes back into the list object so the positional mapping below
            // points at the existing option.
            createdAttributeOption.AttributeOptionID = item.AttributeOptionID;
          }
        }
        aWritingContext.ChangeTracker.DetectChanges();
        aWritingContext.SaveChanges();
        aWritingContext.DetachAll(true);
        // Paired by position with the IDs captured before the loop, as in the attribute import.
        // The resulting mapping is what the value import uses to remap option IDs.
        int[] targetAttributeOptionIDs = list.Select(x => x.AttributeOptionID).ToArray();
        for (int index = 0; index < sourceAttributeOptionIDs.Length && index < targetAttributeOptionIDs.Length; ++index)
          AttributeOptionMapping.Add(sourceAttributeOptionIDs[index], targetAttributeOptionIDs[index]);
        list = null;
        aReadingContext.DetachAll(true);
      } catch (Exception ex) {
        aEnvironment.Log(ErrorLogLevel.ERROR, "GartetixXProjectImport.Import_Project_AttributeOptions", "Error while importing AttributeOptions.", null);
        throw;
      }
    }

    public static void Import_Project_Functions(Gartetix.GartetixX.Data.CurrentUserEnvironment aEnvironment, string aImportSourcePath, int aSourceProjectID, int aTargetProjectID, Gartetix.GartetixX.Data.Entities aReadingContext, Gartetix.GartetixX.Data.Entities aWritingContext)
    {
      try
      {
        aEnvironment.Log( ErrorLogLevel.INFORMATION, "GartetixXProjectImport", $"Importing Functions.", null );
        // All functions of the source project are loaded, with no filter by type, archive or
        // deletion state.
        var list = aReadingContext.Functions.AsNoTracking()
          .Where(x => x.ProjectID == aSourceProjectID)
          .ToList();
        var sourceFunctionIDs = list.Select(x => x.FunctionID).ToArray();
        foreach( var createdFunction in list )
        {
          // The target project ID is set before the match check, so new and matched functions
          // alike belong to the target project.
          createdFunction.ProjectID = aTargetProjectID;
          // A function matches on its short name within the target project. The check queries the
          // database, so source functions sharing a short name are all added.
          if( !aWritingContext.Functions.Any( x => x.FunctionShort == createdFunction.FunctionShort && x.ProjectID == aTargetProjectID ) )
          {
            createdFunction.CreatedByID = aEnvironment.CurrentUser.UserID;
            createdFunction.LastModifiedByID = aEnvironment.CurrentUser.UserID;
            if( createdFunction.DeletedByID.HasValue )
              createdFunction.DeletedByID = aEnvironment.CurrentUser.UserID;
            aWritingContext.Functions.Add( createdFunction );
            // New functions skip the update code below and keep the ID the database assigns on
            // save.
            continue;
          }

          var itemFunctionUpdate = aWritingContext.Functions.FirstOrDefault( x => x.FunctionShort == createdFunction.FunctionShort && x.ProjectID == aTargetProjectID );
          itemFunctionUpdate.FunctionLong = createdFunction.FunctionLong;
          itemFunctionUpdate.FunctionType = createdFunction.FunctionType;
          itemFunctionUpdate.IsArchived = createdFunction.IsArchived;
          itemFunctionUpdate.DeletionDate = createdFunction.DeletionDate;
          itemFunctionUpdate.IsDeleted = createdFunction.IsDeleted;
          if( createdFunction.DeletedByID.HasValue )
            itemFunctionUpdate.DeletedByID = aEnvironment.CurrentUser.UserID;
          itemFunctionUpdate.LastModifiedDate = DateTime.Now;
          itemFunctionUpdate.LastModifiedByID = aEnvironment.CurrentUser.UserID;
          aWritingContext.Entry(itemFunctionUpdate).State = EntityState.Modified;
          // Setting the matched ID here makes the mapping below pair this source function with the
          // existing target function.
          createdFunction.FunctionID = itemFunctionUpdate.FunctionID;
        }

        aWritingContext.ChangeTracker.DetectChanges();
        aWritingContext.SaveChanges();
        aWritingContext.DetachAll(true);
        // Read after the save so added functions carry their generated keys. As with the other
        // mappings, a repeated source ID makes Add throw.
        var targetFunctionIDs = list.Select( x => x.FunctionID ).ToArray();
        //add mapping
        for( var i = 0; i < sourceFunctionIDs.Length && i < targetFunctionIDs.Length; i++ )
          FunctionMapping.Add( sourceFunctionIDs[i], targetFunctionIDs[i] );
        list = null;
        aReadingContext.DetachAll(true);
      }
      catch ( Exception ex )
      {
        aEnvironment.Log( ErrorLogLevel.ERROR, "GartetixXProjectImport.Import_Project_Functions", $"Error while importing Functions.", null );
        throw;
      }
    }
  }
}
