/*
 * Imports rows flagged as created or changed in laptop mode from a reading context into a writing
 * context, and moves the laptop database file aside as a dated backup. Each import method loads an
 * insert set and an update set without tracking, rewrites foreign keys through the shared mapping
 * dictionaries, adds or attaches the rows, saves once, and then records laptop-to-server key pairs
 * in its own mapping. AttributeOptions only remaps attribute keys that Attributes has already
 * recorded, so running Attributes first is what lets new options point at new attributes.
 * UserMapping and ProjectMapping must already hold entries when these methods run; otherwise the
 * keys are kept unchanged.
 */
using System;
using System.Linq;
using System.Data.Entity.Migrations;
using System.Data.Entity;
using System.IO;
using Gartetix.GartetixX.Log;
using Gartetix.GartetixX.Data;
using System.Data.SqlServerCe;

#pragma warning disable 1591

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        #region LaptopMode
        /// <summary>
        /// First delete all existing files
        /// </summary>
        static void Import_LaptopMode_DeleteOldLaptopFiles(CurrentUserEnvironment aEnvironment, String aDatabasePathAndName)
        {
            // Any failure in the cleanup, numbering or move is logged and rethrown, so the caller
            // never continues with a half-moved database.
            try
            {
                // Backups and the files to delete are all looked up in the folder that holds the
                // database file.
                String ImportFilesPath = Path.GetDirectoryName(aDatabasePathAndName);
                // Every file in that folder whose name starts with this prefix is removed,
                // whatever its extension.
                foreach (String s in Directory.EnumerateFiles(ImportFilesPath, "PM0" + "*.*"))
                {
                    File.Delete(s);
                }
                // Month and day are not zero-padded, so the fifth of March 2024 gives "2024_3_5".
                String DateToday = DateTime.Today.Year.ToString() + "_" + DateTime.Today.Month.ToString() + "_" + DateTime.Today.Day.ToString();
                // This name is the default when no backup exists yet for today, or when the last
                // one's number cannot be read.
                String TargetFileName = $"GartetixX_{DateToday}(01).pmxbak";
                String[] ExistingTargetFiles = Directory.GetFiles(ImportFilesPath, $"GartetixX_{DateToday}" + "*.pmxbak");
                if (ExistingTargetFiles != null && ExistingTargetFiles.Any())
                {
                    // Sorting by name puts the highest number last, because the number is always
                    // written with two digits.
                    ExistingTargetFiles = ExistingTargetFiles.OrderBy<String, String>(s => s).ToArray();
                    String LastFileName = Path.GetFileName(ExistingTargetFiles.Last());
                    // Takes the two characters after the first '(' in the file name, so a '(' in
                    // the folder path does not matter.
                    String IndexString = LastFileName.Substring(LastFileName.IndexOf('(') + 1, 2);
                    Int32 Index = 0;
                    // If the two characters are not a number, TargetFileName keeps the "(01)"
                    // default.
                    if (Int32.TryParse(IndexString, out Index))
                    {
                        Index++;
                        // For example, a last file "GartetixX_2024_3_5(02).pmxbak" gives Index 3
                        // and the name "GartetixX_2024_3_5(03).pmxbak".
                        TargetFileName = $"GartetixX_{DateToday}({Index.ToString("d2")}).pmxbak";
                    }
                }
                // Only an exact count of three backups triggers a deletion of the oldest, so one new
                // backup brings the count to three again. With more than three files nothing is removed.
                if (Directory.GetFiles(ImportFilesPath, "*.pmxbak").Length == 3)
                {
                    //1. existierende Datei löschen
                    File.Delete(new DirectoryInfo(ImportFilesPath)
                      .GetFileSystemInfos().Where(s => s.FullName.Contains(@".pmxbak"))
                      .OrderBy(fi => fi.CreationTime).First().FullName);
                }
                // The target sits in the same folder as the database, next to the older backups.
                String destFile = $"{ImportFilesPath}\\{TargetFileName}";
                // Moving rather than copying means no file remains at aDatabasePathAndName after
                // this call.
                File.Move(aDatabasePathAndName, destFile);
            }
            catch (Exception)
            {
                // The log entry does not carry the exception; the rethrow keeps its details for
                // the caller.
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_DeleteOldLaptopFiles", "Error while deleteing or moving files");
                throw;
            }
        }

        /// <summary>
        /// Copies laptop-mode attribute options into the writing context and records their new keys
        /// in AttributeOptionMapping.
        /// </summary>
        static void Import_LaptopMode_AttributeOptions(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Info, "GartetixXExport.Import_LaptopMode_AttributeOptions", "Started");
                // AsNoTracking keeps these objects out of the reading context, so they can be
                // attached to the writing context without conflict.
                var Insert = aReadingContext.AttributeOptions.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
                // Rows that were both created and changed are excluded here, so each such row is
                // inserted once and never also updated.
                var Update = aReadingContext.AttributeOptions.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();
                // The laptop-side keys are captured before saving, because saving can overwrite
                // the same properties with new keys.
                Int32[] ExportedIDs = Insert.Select(x=>x.AttributeOptionID).ToArray();
                foreach (var e in Insert)
                {
                    // An attribute key with no mapping entry is kept, which is the case for
                    // attributes that already existed on the server.
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(e.AttributeID))
                        e.AttributeID = AttributeMapping[e.AttributeID];

                    // Each user key is only replaced when the mapping has an entry for it; a null
                    // key or an unknown user stays as it is.
                    if (e.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(e.CreatedByID.Value))
                            e.CreatedByID = UserMapping[e.CreatedByID.Value];
                    }
                    if (e.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(e.LastModifiedByID.Value))
                            e.LastModifiedByID = UserMapping[e.LastModifiedByID.Value];
                    }
                    if (e.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(e.DeletedByID.Value))
                            e.DeletedByID = UserMapping[e.DeletedByID.Value];
                    }

                    // The entity is added and its state is then set to Added explicitly, so it is
                    // inserted as a new row.
                    aWritingContext.AttributeOptions.Add(e);
                    aWritingContext.Entry(e).State = EntityState.Added;
                }
                foreach (var e in Update)
                {
                    // Updated options may point at an attribute created in laptop mode, so their
                    // attribute key needs the same remapping.
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(e.AttributeID))
                        e.AttributeID = AttributeMapping[e.AttributeID];
                    if (e.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(e.CreatedByID.Value))
                            e.CreatedByID = UserMapping[e.CreatedByID.Value];
                    }
                    if (e.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(e.LastModifiedByID.Value))
                            e.LastModifiedByID = UserMapping[e.LastModifiedByID.Value];
                    }
                    if (e.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(e.DeletedByID.Value))
                            e.DeletedByID = UserMapping[e.DeletedByID.Value];
                    }
                    // Attaching with state Modified makes the save update every column of the row,
                    // not only the changed ones.
                    aWritingContext.AttributeOptions.Attach(e);
                    aWritingContext.Entry(e).State = EntityState.Modified;
                }
                // Inserts and updates are written in a single save; if it fails, the catch logs
                // and rethrows and no mapping entries are added.
                aWritingContext.SaveChanges();
                // If the key is store-generated, the save writes the new value back into the same
                // objects. For example, laptop IDs 5 and 6 saved as 120 and 121 give mappings
                // 5→120 and 6→121.
                Int32[] ImportIds = Insert.Select(x => x.AttributeOptionID).ToArray();
                // Both arrays come from the same list in the same order, so index i pairs a laptop
                // key with its new key.
                for (int i=0;i < ExportedIDs.Length && i<ImportIds.Length; i++)
                {
                    AttributeOptionMapping.Add(ExportedIDs[i], ImportIds[i]);
                }
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_AttributeOptions", "Error handling AttributesOptions.");
                throw;
            }
        }

        /// <summary>
        /// Copies laptop-mode attributes into the writing context, remapping project and user keys,
        /// and fills AttributeMapping for the option import.
        /// </summary>
        static void Import_LaptopMode_Attributes(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Info, "GartetixXExport.Import_LaptopMode_Attributes", "Started");
                var Insert = aReadingContext.Attributes.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
                var Update = aReadingContext.Attributes.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();
                Int32[] ExportedIDs = Insert.Select(x => x.AttributeID).ToArray();
                foreach (var e in Insert)
                {
                    // A project key is only replaced when ProjectMapping has an entry for it; a
                    // null or unmapped project stays unchanged.
                    if (e.ProjectID.HasValue && ProjectMapping.Any())
                    {
                        if (ProjectMapping.ContainsKey(e.ProjectID.Value))
                            e.ProjectID = ProjectMapping[e.ProjectID.Value];
                    }
                    if (e.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(e.CreatedByID.Value))
                            e.CreatedByID = UserMapping[e.CreatedByID.Value];
                    }
                    if (e.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(e.LastModifiedByID.Value))
                            e.LastModifiedByID = UserMapping[e.LastModifiedByID.Value];
                    }
                    if (e.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(e.DeletedByID.Value))
                            e.DeletedByID = UserMapping[e.DeletedByID.Value];
                    }
                    // As with options, new attributes are inserted, and changed ones are attached
                    // below as full-row updates.
                    aWritingContext.Attributes.Add(e);
                    aWritingContext.Entry(e).State = EntityState.Added;
                }
                foreach (var e in Update)
                {
                    // Updated attributes get the same project and user remapping as new ones
                    // before they are attached.
                    if (e.ProjectID.HasValue && ProjectMapping.Any())
                    {
                        if (ProjectMapping.ContainsKey(e.ProjectID.Value))
                            e.ProjectID = ProjectMapping[e.ProjectID.Value];
                    }
                    if (e.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(e.CreatedByID.Value))
                            e.CreatedByID = UserMapping[e.CreatedByID.Value];
                    }
                    if (e.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(e.LastModifiedByID.Value))
                            e.LastModifiedByID = UserMapping[e.LastModifiedByID.Value];
                    }
                    if (e.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(e.DeletedByID.Value))
                            e.DeletedByID = UserMapping[e.DeletedByID.Value];
                    }
                    aWritingContext.Attributes.Attach(e);
                    aWritingContext.Entry(e).State = EntityState.Modified;
                }
                // One save covers both sets; keys of new attributes are read back only after it
                // succeeds.
                aWritingContext.SaveChanges();
                // These post-save keys are the values that attribute options must use once they
                // are remapped.
                Int32[] ImportIds = Insert.Select(x => x.AttributeID).ToArray();
                for (int i = 0; i < ExportedIDs.Length && i < ImportIds.Length; i++)
                {
                    // These entries are what Import_LaptopMode_AttributeOptions looks up when it
                    // rewrites AttributeID.
                    AttributeMapping.Add(ExportedIDs[i], ImportIds[i]);
                }
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_Attributes", "Error handling Attributes");
                throw;
            }
        }


        /// <summary>
        /// Copies laptop-mode binary documents into the writing context, remapping only their user
        /// keys, and fills BinaryDocumentMapping.
        /// </summary>
        static void Import_LaptopMode_BinaryDocuments(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Info, "GartetixXExport.Import_LaptopMode_BinaryDocuments", "Started");
                // Only the CreatedInLaptopMode flag selects rows for insertion; rows not flagged
                // either way are ignored.
                var Insert = aReadingContext.BinaryDocuments.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
                var Update = aReadingContext.BinaryDocuments.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();
                Int32[] ExportedIDs = Insert.Select(x => x.BinaryDocumentID).ToArray();
                foreach (var e in Insert)
                {
                    // Binary documents carry no attribute or project key here, so only the three
                    // user references are rewritten.
                    if (e.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(e.CreatedByID.Value))
                            e.CreatedByID = UserMapping[e.CreatedByID.Value];
                    }
                    if (e.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(e.LastModifiedByID.Value))
                            e.LastModifiedByID = UserMapping[e.LastModifiedByID.Value];
                    }
                    if (e.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(e.DeletedByID.Value))
                            e.DeletedByID = UserMapping[e.DeletedByID.Value];
                    }
                    // Add plus the explicit Added state makes the save insert these rows as new.
                    aWritingContext.BinaryDocuments.Add(e);
                    aWritingContext.Entry(e).State = EntityState.Added;
                }
                foreach (var e in Update)
                {
                    if (e.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(e.CreatedByID.Value))
                            e.CreatedByID = UserMapping[e.CreatedByID.Value];
                    }
                    if (e.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(e.LastModifiedByID.Value))
                            e.LastModifiedByID = UserMapping[e.LastModifiedByID.Value];
                    }
                    if (e.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(e.DeletedByID.Value))
                            e.DeletedByID = UserMapping[e.DeletedByID.Value];
                    }
                    // Changed documents are attached as Modified, so every stored column is
                    // overwritten with the laptop values.
                    aWritingContext.BinaryDocuments.Attach(e);
                    aWritingContext.Entry(e).State = EntityState.Modified;
                }
                // A failing save leaves BinaryDocumentMapping untouched, because the mapping loop
                // below is never reached.
                aWritingContext.SaveChanges();
                Int32[] ImportIds = Insert.Select(x => x.BinaryDocumentID).ToArray();
                for (int i = 0; i < ExportedIDs.Length && i < ImportIds.Length; i++)
                {
                    // Each laptop document key is paired with its new key, in the same way as the
                    // attribute and option mappings.
                    BinaryDocumentMapping.Add(ExportedIDs[i], ImportIds[i]);
                }
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_BinaryDocuments", "Error handling BinaryDocuments");
                throw;
            }
        }
        #endregion
    }
}
