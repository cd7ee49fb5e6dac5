/*
 * Copies InvolvedEntities and MarkerAttributeValues that were created or changed in laptop mode
 * from a reading context into a writing context, translating their foreign keys from laptop ids to
 * server ids. Both methods read rows untracked and remap keys through mapping tables that are
 * static members of this partial class (report items, project data, users, markers, attributes,
 * attribute options). They then add created rows and attach changed rows as modified before a
 * single SaveChanges. The mappings are only read here, except InvolvedMapping, so they must hold
 * their entries before these methods run; any id without an entry keeps its laptop value. The
 * InvolvedEntities step fills InvolvedMapping from the keys assigned on save and uses it to
 * rewrite the crossed-through involved ids of the report items listed in
 * CreatedReportItemIDsWithCrossedInvolved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Transactions;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Localization;
using Gartetix.GartetixX.Log;
using Attribute = Gartetix.GartetixX.Data.Attribute;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        /// <summary>
        /// Post-processing (important for laptop mode):
        /// Re-links the InvolvedEntities created or changed in laptop mode to the ReportItems, project data and users that exist on the server.
        /// Pay attention! If in the future any new dependent objects are added for ReportItems and InvolvedForms, you must re-link them here as well (server side linking code).
        /// </summary>
        private static void Import_LaptopMode_InvolvedEntities(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Trace, "GartetixXExport.Import_LaptopMode_InvolvedEntities", "Started");
                // AsNoTracking keeps the reading context from tracking these objects, so the same
                // instances can be handed to the writing context below.
                var involvedEntities = aReadingContext.InvolvedEntities.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
                // A row that is both created and changed counts only as created, so each row falls
                // into exactly one of the two lists.
                var involvedEntitiesOnlyChanged = aReadingContext.InvolvedEntities.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();
                // The laptop keys are captured before SaveChanges. When the key is generated by
                // the database, the stored key is written back into these same objects on save,
                // and this array is then the only record of the old values.
                var laptopInvolvedIds = involvedEntities.Select(x => x.InvolvedEntityID).ToArray();

                foreach (var involvedEntity in involvedEntities)
                {
                    // ReportItemID is not nullable, so it is remapped whenever the mapping has it.
                    // With only 5 -> 120 mapped, 5 becomes 120 and 7 stays 7.
                    if (ReportItemMapping.Any() && ReportItemMapping.ContainsKey(involvedEntity.ReportItemID))
                    {
                        involvedEntity.ReportItemID = ReportItemMapping[involvedEntity.ReportItemID];
                    }

                    // Nullable keys are only translated when set; a null group id stays null.
                    if (involvedEntity.EmployeeProjectDataGroupID.HasValue && EmployeeProjectDataGroupMapping.Any())
                    {
                        if (EmployeeProjectDataGroupMapping.ContainsKey(involvedEntity.EmployeeProjectDataGroupID.Value))
                        {
                            involvedEntity.EmployeeProjectDataGroupID = EmployeeProjectDataGroupMapping[involvedEntity.EmployeeProjectDataGroupID.Value];
                        }
                    }

                    if (involvedEntity.EmployeeProjectDataID.HasValue && EmployeeProjectDataMapping.Any())
                    {
                        if (EmployeeProjectDataMapping.ContainsKey(involvedEntity.EmployeeProjectDataID.Value))
                        {
                            involvedEntity.EmployeeProjectDataID = EmployeeProjectDataMapping[involvedEntity.EmployeeProjectDataID.Value];
                        }
                    }

                    if (involvedEntity.CompanyProjectDataID.HasValue && CompanyProjectDataMapping.Any())
                    {
                        if (CompanyProjectDataMapping.ContainsKey(involvedEntity.CompanyProjectDataID.Value))
                        {
                            involvedEntity.CompanyProjectDataID = CompanyProjectDataMapping[involvedEntity.CompanyProjectDataID.Value];
                        }
                    }
                    
                    // The three user references are remapped independently, and a user id not in
                    // UserMapping keeps its laptop value.
                    if (involvedEntity.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(involvedEntity.CreatedByID.Value))
                        {
                            involvedEntity.CreatedByID = UserMapping[involvedEntity.CreatedByID.Value];
                        }
                    }

                    if (involvedEntity.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(involvedEntity.LastModifiedByID.Value))
                        {
                            involvedEntity.LastModifiedByID = UserMapping[involvedEntity.LastModifiedByID.Value];
                        }
                    }
                    
                    if (involvedEntity.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(involvedEntity.DeletedByID.Value))
                        {
                            involvedEntity.DeletedByID = UserMapping[involvedEntity.DeletedByID.Value];
                        }
                    }
                    
                    // Add with an explicit Added state queues an INSERT carrying the remapped
                    // foreign keys.
                    aWritingContext.InvolvedEntities.Add(involvedEntity);
                    aWritingContext.Entry(involvedEntity).State = EntityState.Added;
                }

                // Changed-only rows are remapped the same way, but their own InvolvedEntityID is
                // not remapped. The UPDATE therefore targets the server row with that same key.
                foreach (var involvedEntity in involvedEntitiesOnlyChanged)
                {
                    if (ReportItemMapping.Any() && ReportItemMapping.ContainsKey(involvedEntity.ReportItemID))
                    {
                        involvedEntity.ReportItemID = ReportItemMapping[involvedEntity.ReportItemID];
                    }

                    if (involvedEntity.EmployeeProjectDataGroupID.HasValue && EmployeeProjectDataGroupMapping.Any())
                    {
                        if (EmployeeProjectDataGroupMapping.ContainsKey(involvedEntity.EmployeeProjectDataGroupID.Value))
                        {
                            involvedEntity.EmployeeProjectDataGroupID = EmployeeProjectDataGroupMapping[involvedEntity.EmployeeProjectDataGroupID.Value];
                        }
                    }

                    if (involvedEntity.EmployeeProjectDataID.HasValue && EmployeeProjectDataMapping.Any())
                    {
                        if (EmployeeProjectDataMapping.ContainsKey(involvedEntity.EmployeeProjectDataID.Value))
                        {
                            involvedEntity.EmployeeProjectDataID = EmployeeProjectDataMapping[involvedEntity.EmployeeProjectDataID.Value];
                        }
                    }

                    if (involvedEntity.CompanyProjectDataID.HasValue && CompanyProjectDataMapping.Any())
                    {
                        if (CompanyProjectDataMapping.ContainsKey(involvedEntity.CompanyProjectDataID.Value))
                        {
                            involvedEntity.CompanyProjectDataID = CompanyProjectDataMapping[involvedEntity.CompanyProjectDataID.Value];
                        }
                    }
                    
                    if (involvedEntity.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(involvedEntity.CreatedByID.Value))
                        {
                            involvedEntity.CreatedByID = UserMapping[involvedEntity.CreatedByID.Value];
                        }
                    }

                    if (involvedEntity.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(involvedEntity.LastModifiedByID.Value))
                        {
                            involvedEntity.LastModifiedByID = UserMapping[involvedEntity.LastModifiedByID.Value];
                        }
                    }
                    
                    if (involvedEntity.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(involvedEntity.DeletedByID.Value))
                        {
                            involvedEntity.DeletedByID = UserMapping[involvedEntity.DeletedByID.Value];
                        }
                    }
                    
                    // Attach followed by the Modified state marks every property as changed, so
                    // the whole row is written back, not only the remapped columns.
                    aWritingContext.InvolvedEntities.Attach(involvedEntity);
                    aWritingContext.Entry(involvedEntity).State = EntityState.Modified;
                }

                // One SaveChanges writes all inserts and updates; afterwards the added entities
                // hold their stored keys.
                aWritingContext.SaveChanges();

                //Save the mapping between laptop and server objects, we will need this later to link other things.
                int[] serverInvolvedIds = involvedEntities.Select(x => x.InvolvedEntityID).ToArray();
                // serverInvolvedIds is read from the same list, in the same order, after the save,
                // so index i pairs one entity's laptop key with its server key. Laptop ids [11,
                // 12] and saved keys [870, 871] give 11 -> 870 and 12 -> 871. Changed-only rows
                // are never added to the mapping.
                for (int i = 0; i < laptopInvolvedIds.Length && i < serverInvolvedIds.Length; i++)
                {
                    InvolvedMapping.Add(laptopInvolvedIds[i], serverInvolvedIds[i]);
                }

                // With no newly created involved entities there is nothing to translate, so the
                // report items are left alone.
                if (InvolvedMapping.Any())
                {
                    var lGuid = Guid.NewGuid();
                    // The report item ids are written to SearchValues under a fresh Guid, on the
                    // writing context's own connection and transaction. The query below can then
                    // join against them in the database rather than receiving each id as a
                    // parameter.
                    SearchValue.InsertData(lGuid, CreatedReportItemIDsWithCrossedInvolved, aWritingContext.Database.Connection, aWritingContext.Database.CurrentTransaction);
                    // This is not executed on its own; it stays an IQueryable and becomes a
                    // subquery inside the Contains below.
                    var searchvalues = aWritingContext.SearchValues.Where(sv => sv.Guid == lGuid).Select(sv => sv.IntValue);
                    // These report items are loaded with tracking, so the SaveChanges at the end
                    // of this block writes their changes.
                    var reportItems = aWritingContext.ReportItems.Where(s => searchvalues.Contains(s.ReportItemID)).ToList();
                    foreach (var reportItem in reportItems)
                    {
                        var mappedInvolvedIDs = new List<int>();
                        // Each listed id is treated as a laptop involved id and looked up in
                        // InvolvedMapping.
                        foreach (var involvedID in reportItem.HistoricInvolvedIdsToBeCrossedThroughDateTime)
                        {
                            if (InvolvedMapping.ContainsKey(involvedID))
                            {
                                mappedInvolvedIDs.Add(InvolvedMapping[involvedID]);
                            }
                        }
                        // Ids with no mapping entry are dropped. {3, 9} with only 3 -> 55 mapped
                        // becomes {55}, and an item whose ids are all unmapped ends with an empty
                        // set.
                        reportItem.HistoricInvolvedIdsToBeCrossedThroughDateTime = new HashSet<int>(mappedInvolvedIDs);
                        // Setting Modified explicitly marks the report item as changed, even if
                        // change detection does not notice the replaced set.
                        aWritingContext.Entry(reportItem).State = EntityState.Modified;
                    }
                    aWritingContext.SaveChanges();
                }
            }
            catch (Exception)
            {
                // A failure after the first SaveChanges leaves those rows written unless an
                // enclosing transaction undoes them. The bare throw keeps the original exception
                // and stack trace.
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_InvolvedEntities", "Error while correcting InvolvedEntities.");
                throw;
            }
        }
        
        /// <summary>
        /// Moves marker attribute values created or changed in laptop mode into the writing
        /// context, remapping marker, attribute, option and user keys. The Attribute navigation is
        /// loaded only to read the data type and is cleared before the value is handed over.
        /// </summary>
        private static void Import_LaptopMode_MarkerAttributeValues(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Trace, "GartetixXExport.Import_LaptopMode_MarkerAttributeValues", "Started");
                // Include loads each value's Attribute so that AttributeDataType can be checked
                // below without a further query.
                var attributeValues = aReadingContext.MarkerAttributeValues.AsNoTracking().Include(s => s.Attribute).Where(x => x.CreatedInLaptopMode).ToList();
                var attributeValuesOnlyChanged = aReadingContext.MarkerAttributeValues.AsNoTracking().Include(s => s.Attribute).Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();
                
                foreach (var attributeValue in attributeValues)
                {
                    // MarkerID is not nullable; an unmapped marker id keeps its laptop value.
                    if (MarkerMapping.Any() && MarkerMapping.ContainsKey(attributeValue.MarkerID))
                    {
                        attributeValue.MarkerID = MarkerMapping[attributeValue.MarkerID];
                    }
                    
                    // Enumeration and multi-enumeration values are always examined, table values
                    // only when AttributeOptionMapping has entries. For the first two types, even
                    // an empty mapping still clears the option link of a non-numeric value.
                    if (attributeValue.Attribute.AttributeDataType == AttributeDataType.ENUMERATION ||
                        attributeValue.Attribute.AttributeDataType == AttributeDataType.MULTIENUMERATION ||
                        (attributeValue.Attribute.AttributeDataType == AttributeDataType.TABLE && AttributeOptionMapping.Any()))
                    {
                        int value = 0;

                        // Value holds an option id as text. With 42 -> 310 mapped, Value "42"
                        // becomes "310" and AttributeOptionID becomes 310, so both fields stay in
                        // step. Numeric text with no mapping entry leaves both untouched.
                        if (int.TryParse(attributeValue.Value, out value) && AttributeOptionMapping.ContainsKey(value))
                        {
                            attributeValue.Value = AttributeOptionMapping[value].ToString();
                            attributeValue.AttributeOptionID = AttributeOptionMapping[value];
                        }
                        else if (!int.TryParse(attributeValue.Value, out value))
                        {
                            // A value that is not a number loses its option link, but the Value
                            // text stays as it was. An option id with no mapping keeps its link.
                            attributeValue.AttributeOptionID = null;
                        }
                    }

                    // The user references are remapped independently; an unmapped user id keeps
                    // its laptop value.
                    if (attributeValue.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(attributeValue.CreatedByID.Value))
                        {
                            attributeValue.CreatedByID = UserMapping[attributeValue.CreatedByID.Value];
                        }
                    }

                    if (attributeValue.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(attributeValue.LastModifiedByID.Value))
                        {
                            attributeValue.LastModifiedByID = UserMapping[attributeValue.LastModifiedByID.Value];
                        }
                    }
                    
                    if (attributeValue.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(attributeValue.DeletedByID.Value))
                        {
                            attributeValue.DeletedByID = UserMapping[attributeValue.DeletedByID.Value];
                        }
                    }
                    
                    // Clearing the navigation before Add keeps the loaded Attribute object from
                    // being added as a new row along with the value's graph. AttributeID alone
                    // then sets the link, and the data type has already been read above.
                    attributeValue.Attribute = null;
                    // An attribute id with no mapping entry keeps its laptop value.
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(attributeValue.AttributeID))
                    {
                        attributeValue.AttributeID = AttributeMapping[attributeValue.AttributeID];
                    }

                    // The value is queued for INSERT with its remapped keys.
                    aWritingContext.MarkerAttributeValues.Add(attributeValue);
                    aWritingContext.Entry(attributeValue).State = EntityState.Added;
                }
                
                // Changed-only values are remapped with the same rules, but their own key is not
                // remapped, so the update targets the row with that same key.
                foreach (var attributeValue in attributeValuesOnlyChanged)
                {
                    if (MarkerMapping.Any() && MarkerMapping.ContainsKey(attributeValue.MarkerID))
                    {
                        attributeValue.MarkerID = MarkerMapping[attributeValue.MarkerID];
                    }
                    
                    if (attributeValue.Attribute.AttributeDataType == AttributeDataType.ENUMERATION ||
                        attributeValue.Attribute.AttributeDataType == AttributeDataType.MULTIENUMERATION ||
                        (attributeValue.Attribute.AttributeDataType == AttributeDataType.TABLE && AttributeOptionMapping.Any()))
                    {
                        int value = 0;

                        // Same translation as for created values: a mapped option id rewrites both
                        // Value and AttributeOptionID.
                        if (int.TryParse(attributeValue.Value, out value) && AttributeOptionMapping.ContainsKey(value))
                        {
                            attributeValue.Value = AttributeOptionMapping[value].ToString();
                            attributeValue.AttributeOptionID = AttributeOptionMapping[value];
                        }
                        else if (!int.TryParse(attributeValue.Value, out value))
                        {
                            attributeValue.AttributeOptionID = null;
                        }
                    }

                    if (attributeValue.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(attributeValue.CreatedByID.Value))
                        {
                            attributeValue.CreatedByID = UserMapping[attributeValue.CreatedByID.Value];
                        }
                    }

                    if (attributeValue.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(attributeValue.LastModifiedByID.Value))
                        {
                            attributeValue.LastModifiedByID = UserMapping[attributeValue.LastModifiedByID.Value];
                        }
                    }
                    
                    if (attributeValue.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(attributeValue.DeletedByID.Value))
                        {
                            attributeValue.DeletedByID = UserMapping[attributeValue.DeletedByID.Value];
                        }
                    }
                    
                    // Clearing Attribute here keeps Attach from also attaching the laptop
                    // Attribute object to the writing context as an unchanged entity.
                    attributeValue.Attribute = null;
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(attributeValue.AttributeID))
                    {
                        attributeValue.AttributeID = AttributeMapping[attributeValue.AttributeID];
                    }

                    // Attach plus Modified writes every column of the value row, not only the
                    // remapped ones.
                    aWritingContext.MarkerAttributeValues.Attach(attributeValue);
                    aWritingContext.Entry(attributeValue).State = EntityState.Modified;
                }

                // One SaveChanges writes both the inserts and the updates; no mapping is recorded
                // for marker attribute values.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                // The error is logged at Error level and rethrown unchanged, so the caller still
                // receives the original exception.
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_MarkerAttributeValues", "Error while correcting MarkerAttributeValues.");
                throw;
            }
        }
    }
}
