/*
 * Copies agenda project data, agenda text blocks and document tags that were created or changed in
 * laptop (offline) mode from a reading context into a writing context. Each method loads two
 * no-tracking lists: rows created offline, and rows changed offline but not created offline, so no
 * row lands in both. Foreign keys are rewritten through the shared static mapping dictionaries,
 * which are only read here and must already hold entries for any key to change; unmapped IDs keep
 * their value. Created rows are added and changed rows attached as modified, then one SaveChanges
 * per method persists both. Any failure is logged at Fatal level and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using Gartetix.GartetixX.Log;

using Data = Gartetix.GartetixX.Data;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        #region Agenda

        /// <summary>
        /// Import GartetixX (LaptopMode) - Offline mode
        /// take entity AgendaProjectDatas, all entities that are in CurrentEnviroment.Laptop Mode
        /// </summary>
        private static void Import_LaptopMode_AgendaProjectDatas(Data.CurrentUserEnvironment aEnvironment, Data.Entities aReadingContext, Data.Entities aWritingContext)
        {
            // The try covers reading, remapping and SaveChanges, so a failure at any step is
            // logged once before it reaches the caller.
            try
            {
                aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXExport.Import_LaptopMode_AgendaProjectDatas", "Started");

                // AsNoTracking keeps these objects out of the reading context's change tracker, so
                // they can be handed to the writing context; ToList loads them all before any IDs
                // are changed.
                List<Data.AgendaProjectData> cCreatedLaptopModeAgendaProjectDatas = aReadingContext.AgendaProjectDatas.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
                // Excluding rows created offline keeps a row that was both created and then edited
                // offline from being inserted and also updated.
                List<Data.AgendaProjectData> cChangedLaptopModeAgendaProjectDatas = aReadingContext.AgendaProjectDatas.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();
                foreach (Data.AgendaProjectData cItem in cCreatedLaptopModeAgendaProjectDatas)
                {
                    // A foreign key is rewritten only when the mapping has its old ID: with an
                    // entry 17 → 42, EmployeeProjectDataID 17 becomes 42, while 18 with no entry
                    // stays 18.
                    if ((EmployeeProjectDataMapping.Any()) && (EmployeeProjectDataMapping.ContainsKey(cItem.EmployeeProjectDataID)))
                    {
                        cItem.EmployeeProjectDataID = EmployeeProjectDataMapping[cItem.EmployeeProjectDataID];
                    }

                    // The agenda reference is translated the same way, so it points at the
                    // agenda's ID in the writing store when that agenda was remapped.
                    if ((AgendaMapping.Any()) && (AgendaMapping.ContainsKey(cItem.AgendaID)))
                    {
                        cItem.AgendaID = AgendaMapping[cItem.AgendaID];
                    }

                    // User references are nullable; a null stays null and a user ID without a
                    // mapping entry is kept as it is.
                    if (cItem.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(cItem.CreatedByID.Value))
                        {
                            cItem.CreatedByID = UserMapping[cItem.CreatedByID.Value];
                        }
                    }

                    if (cItem.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(cItem.LastModifiedByID.Value))
                        {
                            cItem.LastModifiedByID = UserMapping[cItem.LastModifiedByID.Value];
                        }
                    }

                    // The deleting user is remapped as well, so rows already marked deleted still
                    // carry a valid user reference.
                    if (cItem.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(cItem.DeletedByID.Value))
                        {
                            cItem.DeletedByID = UserMapping[cItem.DeletedByID.Value];
                        }
                    }

                    // The entity keeps its own key as read; only the references above are changed
                    // before it is queued for insert.
                    aWritingContext.AgendaProjectDatas.Add(cItem);
                    // Setting the state explicitly makes sure SaveChanges issues an INSERT for
                    // this object.
                    aWritingContext.Entry(cItem).State = EntityState.Added;
                }

                // Changed rows get the same remapping as created rows, because their references
                // may point at objects that were themselves created offline.
                foreach (Data.AgendaProjectData cItem in cChangedLaptopModeAgendaProjectDatas)
                {
                    if ((EmployeeProjectDataMapping.Any()) && (EmployeeProjectDataMapping.ContainsKey(cItem.EmployeeProjectDataID)))
                    {
                        cItem.EmployeeProjectDataID = EmployeeProjectDataMapping[cItem.EmployeeProjectDataID];
                    }

                    if ((AgendaMapping.Any()) && (AgendaMapping.ContainsKey(cItem.AgendaID)))
                    {
                        cItem.AgendaID = AgendaMapping[cItem.AgendaID];
                    }

                    if (cItem.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(cItem.CreatedByID.Value))
                        {
                            cItem.CreatedByID = UserMapping[cItem.CreatedByID.Value];
                        }
                    }

                    if (cItem.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(cItem.LastModifiedByID.Value))
                        {
                            cItem.LastModifiedByID = UserMapping[cItem.LastModifiedByID.Value];
                        }
                    }

                    if (cItem.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(cItem.DeletedByID.Value))
                        {
                            cItem.DeletedByID = UserMapping[cItem.DeletedByID.Value];
                        }
                    }

                    // Attaching and then setting Modified marks every scalar property as changed,
                    // so the UPDATE writes all columns from the offline copy over the stored row;
                    // if no matching row exists in the writing store, SaveChanges fails.
                    aWritingContext.AgendaProjectDatas.Attach(cItem);
                    aWritingContext.Entry(cItem).State = EntityState.Modified;
                }

                // A single SaveChanges writes the inserts and updates of this entity type
                // together, so the whole batch either succeeds or fails as one.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                // Only a fixed message is logged here; the exception itself is not passed to the
                // log.
                aEnvironment.Log(ErrorLogLevel.Fatal, "XControllerLaptopImport.Import_LaptopMode_AgendaProjectDatas", "Error while importing AgendaProjectDatas.");
                // The bare throw keeps the original stack trace and lets the caller stop the
                // import.
                throw;
            }
        }
        /// <summary>
        /// Import GartetixX (LaptopMode) - Offline mode
        /// take entity AgendaTextBlocks, all entities that are in CurrentEnviroment.Laptop Mode
        /// </summary>
        private static void Import_LaptopMode_AgendaTextBlocks(Data.CurrentUserEnvironment aEnvironment, Data.Entities aReadingContext, Data.Entities aWritingContext)
        {
            try
            {
                // The debug message marks the start of this step, which helps locate where a
                // failed import stopped.
                aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXExport.Import_LaptopMode_AgendaTextBlocks", "Started");

                // Same split as for agenda project data: created-offline rows become inserts, rows
                // only changed offline become updates.
                List<Data.AgendaTextBlock> cCreatedLaptopModeAgendaTextBlocks = aReadingContext.AgendaTextBlocks.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
                List<Data.AgendaTextBlock> cChangedLaptopModeAgendaTextBlocks = aReadingContext.AgendaTextBlocks.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();
                foreach (Data.AgendaTextBlock cItem in cCreatedLaptopModeAgendaTextBlocks)
                {

                    // The text block template reference is remapped first, using the same
                    // keep-if-unmapped rule as the other keys.
                    if ((TextBlockTemplateMapping.Any()) && (TextBlockTemplateMapping.ContainsKey(cItem.TextBlockTemplateID)))
                    {
                        cItem.TextBlockTemplateID = TextBlockTemplateMapping[cItem.TextBlockTemplateID];
                    }

                    // The agenda reference uses the same AgendaMapping as agenda project data, so
                    // both entity types end up pointing at the same translated agenda IDs.
                    if ((AgendaMapping.Any()) && (AgendaMapping.ContainsKey(cItem.AgendaID)))
                    {
                        cItem.AgendaID = AgendaMapping[cItem.AgendaID];
                    }

                    if (cItem.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(cItem.CreatedByID.Value))
                        {
                            cItem.CreatedByID = UserMapping[cItem.CreatedByID.Value];
                        }
                    }

                    if (cItem.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(cItem.LastModifiedByID.Value))
                        {
                            cItem.LastModifiedByID = UserMapping[cItem.LastModifiedByID.Value];
                        }
                    }

                    // Each user reference is checked on its own, so a row can end up with some
                    // user IDs remapped and others left unchanged.
                    if (cItem.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(cItem.DeletedByID.Value))
                        {
                            cItem.DeletedByID = UserMapping[cItem.DeletedByID.Value];
                        }
                    }

                    aWritingContext.AgendaTextBlocks.Add(cItem);
                    aWritingContext.Entry(cItem).State = EntityState.Added;
                }

                // Updated text blocks go through the same remapping before being attached to the
                // writing context.
                foreach (Data.AgendaTextBlock cItem in cChangedLaptopModeAgendaTextBlocks)
                {

                    if ((TextBlockTemplateMapping.Any()) && (TextBlockTemplateMapping.ContainsKey(cItem.TextBlockTemplateID)))
                    {
                        cItem.TextBlockTemplateID = TextBlockTemplateMapping[cItem.TextBlockTemplateID];
                    }

                    if ((AgendaMapping.Any()) && (AgendaMapping.ContainsKey(cItem.AgendaID)))
                    {
                        cItem.AgendaID = AgendaMapping[cItem.AgendaID];
                    }

                    if (cItem.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(cItem.CreatedByID.Value))
                        {
                            cItem.CreatedByID = UserMapping[cItem.CreatedByID.Value];
                        }
                    }

                    if (cItem.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(cItem.LastModifiedByID.Value))
                        {
                            cItem.LastModifiedByID = UserMapping[cItem.LastModifiedByID.Value];
                        }
                    }

                    if (cItem.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(cItem.DeletedByID.Value))
                        {
                            cItem.DeletedByID = UserMapping[cItem.DeletedByID.Value];
                        }
                    }

                    // The Attach plus Modified pair overwrites every column of the stored text
                    // block with the offline values.
                    aWritingContext.AgendaTextBlocks.Attach(cItem);
                    aWritingContext.Entry(cItem).State = EntityState.Modified;
                }

                // Inserts and updates of text blocks are committed together in this one call.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                // The log entry names the step that failed; the exception then propagates
                // unchanged.
                aEnvironment.Log(ErrorLogLevel.Fatal, "XControllerLaptopImport.Import_LaptopMode_AgendaTextBlocks", "Error while importing AgendaTextBlocks.");
                throw;
            }
        }


        #endregion

        #region Data

        /// <summary>
        /// Import GartetixX (LaptopMode) - Offline mode
        /// take entity DocumentTags, all entities that are in CurrentEnviroment.Laptop Mode
        /// </summary>
        private static void Import_LaptopMode_DocumentTags(Data.CurrentUserEnvironment aEnvironment, Data.Entities aReadingContext, Data.Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXExport.Import_LaptopMode_DocumentTags", "Started");

                // Document tags follow the same created/changed split, with report and report
                // collection references to translate.
                List<Data.DocumentTag> cCreatedLaptopModeDocumentTags = aReadingContext.DocumentTags.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
                List<Data.DocumentTag> cChangedLaptopModeDocumentTags = aReadingContext.DocumentTags.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();
                foreach (Data.DocumentTag cItem in cCreatedLaptopModeDocumentTags)
                {


                    // ReportID is optional: a null ReportID skips the lookup and stays null, and a
                    // set ID without a mapping entry is kept.
                    if (ReportMapping.Any())
                    {
                        if (cItem.ReportID != null)
                        {
                            if (ReportMapping.ContainsKey(cItem.ReportID.Value))
                            {
                                cItem.ReportID = ReportMapping[cItem.ReportID.Value];
                            }
                        }
                    }

                    // The report collection reference is read without a null check and replaced
                    // only when ReportCollectionMapping has an entry for it.
                    if ((ReportCollectionMapping.Any()) && (ReportCollectionMapping.ContainsKey(cItem.ReportCollectionID)))
                    {
                        cItem.ReportCollectionID = ReportCollectionMapping[cItem.ReportCollectionID];
                    }


                    // User references on document tags are remapped by the same per-field rule
                    // used for the agenda entities.
                    if (cItem.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(cItem.CreatedByID.Value))
                        {
                            cItem.CreatedByID = UserMapping[cItem.CreatedByID.Value];
                        }
                    }

                    if (cItem.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(cItem.LastModifiedByID.Value))
                        {
                            cItem.LastModifiedByID = UserMapping[cItem.LastModifiedByID.Value];
                        }
                    }

                    if (cItem.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(cItem.DeletedByID.Value))
                        {
                            cItem.DeletedByID = UserMapping[cItem.DeletedByID.Value];
                        }
                    }

                    // New tags keep their own key and are queued for insert in the writing
                    // context.
                    aWritingContext.DocumentTags.Add(cItem);
                    aWritingContext.Entry(cItem).State = EntityState.Added;
                }

                // Changed tags are remapped exactly like new ones before being marked for update.
                foreach (Data.DocumentTag cItem in cChangedLaptopModeDocumentTags)
                {
                    if (ReportMapping.Any())
                    {
                        if (cItem.ReportID != null)
                        {
                            if (ReportMapping.ContainsKey(cItem.ReportID.Value))
                            {
                                cItem.ReportID = ReportMapping[cItem.ReportID.Value];
                            }
                        }
                    }


                    if ((ReportCollectionMapping.Any()) && (ReportCollectionMapping.ContainsKey(cItem.ReportCollectionID)))
                    {
                        cItem.ReportCollectionID = ReportCollectionMapping[cItem.ReportCollectionID];
                    }


                    if (cItem.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(cItem.CreatedByID.Value))
                        {
                            cItem.CreatedByID = UserMapping[cItem.CreatedByID.Value];
                        }
                    }

                    if (cItem.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(cItem.LastModifiedByID.Value))
                        {
                            cItem.LastModifiedByID = UserMapping[cItem.LastModifiedByID.Value];
                        }
                    }

                    if (cItem.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(cItem.DeletedByID.Value))
                        {
                            cItem.DeletedByID = UserMapping[cItem.DeletedByID.Value];
                        }
                    }

                    // Attach plus Modified writes every column of the tag from the offline copy,
                    // so values stored in the writing store since the export are replaced.
                    aWritingContext.DocumentTags.Attach(cItem);
                    aWritingContext.Entry(cItem).State = EntityState.Modified;
                }

                // One SaveChanges commits all tag inserts and updates of this step together.
                aWritingContext.SaveChanges();

            }
            catch (Exception)
            {
                // Fatal logging followed by a rethrow lets the caller decide whether the rest of
                // the import goes on.
                aEnvironment.Log(ErrorLogLevel.Fatal, "XControllerLaptopImport.Import_LaptopMode_DocumentTags", "Error while importing DocumentTags.");
                throw;
            }
        }

        #endregion

    }
}
