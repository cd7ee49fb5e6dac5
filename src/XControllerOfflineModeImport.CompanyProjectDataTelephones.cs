/*
 * Copies company project data records, and the telephone records of company project data and of
 * companies, from a reading context into a writing context. Rows created in laptop mode become
 * inserts and rows only changed in laptop mode become updates. Before a row is written, its
 * foreign keys are rewritten through dictionaries the class holds, such as CompanyMapping,
 * ProjectMapping, BinaryImageMapping and UserMapping, and a key not found there keeps its value.
 * Import_LaptopMode_CompanyProjectData fills CompanyProjectDataMapping with old-to-new keys and
 * Import_LaptopMode_CompanyProjectDataTelephones reads it, so the first must run before the
 * second. Each method logs its start, logs a fatal entry on any exception and rethrows it.
 */
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.IO.Compression;
using System.Linq;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        #region Private Methods

        /// <summary>
        /// Inserts laptop-created records in dependency waves, recording each old key against the
        /// key it has after saving, and then writes laptop-changed records as updates. The mother
        /// key of a changed record is mapped through CompanyProjectDataMapping, so the inserts must
        /// finish first for a changed record that points at a laptop-created mother to get that
        /// mother's new key.
        /// </summary>
        private static void Import_LaptopMode_CompanyProjectData(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Info, "GartetixXExport.Import_LaptopMode_CompanyProjectData", "Started", null);

                // AsNoTracking returns entities the reading context does not track, so the same
                // objects can be added to or attached to the writing context.
                List<CompanyProjectData> lCompanyProjectData = aReadingContext.CompanyProjectData.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();

                // A record both created and changed on the laptop lands only in the insert list,
                // which already carries its latest values, so no record is written twice.
                List<CompanyProjectData> lChangedData = aReadingContext.CompanyProjectData.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();

                // Holds the old keys of records inserted in earlier waves, and the wave filter
                // checks it to decide whether a child's mother is already written.
                List<int> lAlreadyAddedCompanyProjectDataIDs = new List<int>();

                // Each pass removes its wave from the list, so the loop ends once every
                // laptop-created record is inserted. For example, a root A with child B and
                // grandchild C takes three passes: A first, then B, then C.
                while (lCompanyProjectData.Any())
                {
                    // Records are inserted in waves so a parent always exists before its children.
                    // A record qualifies when it has no mother, or its mother was inserted in an
                    // earlier wave, or its mother was not created on the laptop: such a mother is
                    // kept as it is, whether or not the target still holds it.
                    // Records whose mother is still pending wait for a later wave.
                    List<CompanyProjectData> lWave = lCompanyProjectData.Where(c => (c.MotherCompanyID == null || (c.MotherCompanyID != null && lAlreadyAddedCompanyProjectDataIDs.Contains(c.MotherCompanyID.Value)) || (c.MotherCompanyID != null && !aReadingContext.CompanyProjectData.Any(rc => rc.CompanyProjectDataID == c.MotherCompanyID.Value && rc.CreatedInLaptopMode)))).ToList();

                    // These are the keys as the laptop stored them, captured before SaveChanges
                    // because the keys are read again from the same objects afterwards.
                    int[] lOldIDs = lWave.Select(x => x.CompanyProjectDataID).ToArray();

                    foreach (CompanyProjectData lCompanyProjectItem in lWave)
                    {
                        // Each foreign key is rewritten only when its dictionary holds the current
                        // value. A null key, or a value with no entry, stays as the laptop had it.
                        if ((lCompanyProjectItem.CompanyID != null) && CompanyMapping.Any())
                        {
                            if (CompanyMapping.ContainsKey(lCompanyProjectItem.CompanyID.Value))
                            {
                                lCompanyProjectItem.CompanyID = CompanyMapping[lCompanyProjectItem.CompanyID.Value];
                            }
                        }
                        // Wave order puts a laptop-created mother into CompanyProjectDataMapping
                        // before any of its children is handled, so this lookup finds the mother's
                        // new key. A mother not created on the laptop has no entry and keeps its
                        // key.
                        if ((lCompanyProjectItem.MotherCompanyID != null) && CompanyProjectDataMapping.Any())
                        { 
                            if (CompanyProjectDataMapping.ContainsKey(lCompanyProjectItem.MotherCompanyID.Value))
                            {
                                lCompanyProjectItem.MotherCompanyID = CompanyProjectDataMapping[lCompanyProjectItem.MotherCompanyID.Value];
                            }
                        }
                        // ProjectID is not nullable, so only the dictionary lookup guards this
                        // rewrite.
                        if (ProjectMapping.Any() && ProjectMapping.ContainsKey(lCompanyProjectItem.ProjectID))
                        {
                            lCompanyProjectItem.ProjectID = ProjectMapping[lCompanyProjectItem.ProjectID];
                        }
                        if ((lCompanyProjectItem.BinaryImageID != null) && BinaryImageMapping.Any())
                        {

                            if (BinaryImageMapping.ContainsKey(lCompanyProjectItem.BinaryImageID.Value))
                            { 
                                lCompanyProjectItem.BinaryImageID = BinaryImageMapping[lCompanyProjectItem.BinaryImageID.Value];
                            }
                        }
                        // The three user references are mapped independently, and each one that is
                        // null or has no entry in UserMapping stays unchanged.
                        if ((lCompanyProjectItem.CreatedByID != null) && UserMapping.Any())
                        {
                            if (UserMapping.ContainsKey(lCompanyProjectItem.CreatedByID.Value))
                            {
                                lCompanyProjectItem.CreatedByID = UserMapping[lCompanyProjectItem.CreatedByID.Value];
                            }
                        }
                        if ((lCompanyProjectItem.LastModifiedByID != null) && UserMapping.Any())
                        {
                            if (UserMapping.ContainsKey(lCompanyProjectItem.LastModifiedByID.Value))
                            {
                                lCompanyProjectItem.LastModifiedByID = UserMapping[lCompanyProjectItem.LastModifiedByID.Value];
                            }
                        }
                        if ((lCompanyProjectItem.DeletedByID != null) && UserMapping.Any())
                        {
                            if (UserMapping.ContainsKey(lCompanyProjectItem.DeletedByID.Value))
                            {
                                lCompanyProjectItem.DeletedByID = UserMapping[lCompanyProjectItem.DeletedByID.Value];
                            }
                        }


                        // Add together with the explicit Added state makes the writing context
                        // insert the detached object as a new row.
                        aWritingContext.CompanyProjectData.Add(lCompanyProjectItem);
                        aWritingContext.Entry(lCompanyProjectItem).State = System.Data.Entity.EntityState.Added;
                        // Removing the item from the source list is what shrinks the while loop's
                        // input. Iterating over lWave, a separate list, keeps the removal from
                        // disturbing this foreach.
                        lCompanyProjectData.Remove(lCompanyProjectItem);
                    }
                    // Saving after each wave is what lets the next wave's children find their
                    // mother's new key in CompanyProjectDataMapping. If a later save throws, the
                    // waves saved before it are not undone by this method.
                    aWritingContext.SaveChanges();

                    // Old keys go into this list, not new ones, because records still pending have
                    // not been remapped yet and their mother keys are still the laptop's.
                    lAlreadyAddedCompanyProjectDataIDs.AddRange(lOldIDs);

                    // Read after SaveChanges, these are the keys the same objects now carry in the
                    // writing context.
                    int[] lNewIDs = lWave.Select(x => x.CompanyProjectDataID).ToArray();

                    // Old and new keys are paired by position, since both arrays come from lWave
                    // in the same order. If old keys 5 and 7 read back as 120 and 121, the mapping
                    // gains 5→120 and 7→121. Dictionary.Add throws when an old key is already
                    // mapped, and that exception goes through the catch block below.
                    for (int i = 0; i < lOldIDs.Length && i < lNewIDs.Length; i++)
                    {
                        CompanyProjectDataMapping.Add(lOldIDs[i], lNewIDs[i]);
                    }
                }
                // Changed records get the same key rewrites as inserted ones, including mother
                // keys that were mapped during the waves above.
                foreach (CompanyProjectData lChangedCompanyProjectItem in lChangedData)
                {
                    if ((lChangedCompanyProjectItem.CompanyID != null) && CompanyMapping.Any())
                    {
                        if (CompanyMapping.ContainsKey(lChangedCompanyProjectItem.CompanyID.Value))
                        {
                            lChangedCompanyProjectItem.CompanyID = CompanyMapping[lChangedCompanyProjectItem.CompanyID.Value];
                        }
                    }
                    // A changed record whose mother was created on the laptop gets the new key
                    // assigned during the waves. Any other mother keeps its key.
                    if ((lChangedCompanyProjectItem.MotherCompanyID != null) && CompanyProjectDataMapping.Any())
                    {
                        if (CompanyProjectDataMapping.ContainsKey(lChangedCompanyProjectItem.MotherCompanyID.Value))
                        {
                            lChangedCompanyProjectItem.MotherCompanyID = CompanyProjectDataMapping[lChangedCompanyProjectItem.MotherCompanyID.Value];
                        }
                    }
                    if (ProjectMapping.Any() && ProjectMapping.ContainsKey(lChangedCompanyProjectItem.ProjectID))
                    {
                        lChangedCompanyProjectItem.ProjectID = ProjectMapping[lChangedCompanyProjectItem.ProjectID];
                    }
                    if ((lChangedCompanyProjectItem.BinaryImageID != null) && BinaryImageMapping.Any())
                    {

                        if (BinaryImageMapping.ContainsKey(lChangedCompanyProjectItem.BinaryImageID.Value))
                        {
                            lChangedCompanyProjectItem.BinaryImageID = BinaryImageMapping[lChangedCompanyProjectItem.BinaryImageID.Value];
                        }
                    }
                    if ((lChangedCompanyProjectItem.CreatedByID != null) && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(lChangedCompanyProjectItem.CreatedByID.Value))
                        {
                            lChangedCompanyProjectItem.CreatedByID = UserMapping[lChangedCompanyProjectItem.CreatedByID.Value];
                        }
                    }
                    if ((lChangedCompanyProjectItem.LastModifiedByID != null) && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(lChangedCompanyProjectItem.LastModifiedByID.Value))
                        {
                            lChangedCompanyProjectItem.LastModifiedByID = UserMapping[lChangedCompanyProjectItem.LastModifiedByID.Value];
                        }
                    }
                    if ((lChangedCompanyProjectItem.DeletedByID != null) && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(lChangedCompanyProjectItem.DeletedByID.Value))
                        {
                            lChangedCompanyProjectItem.DeletedByID = UserMapping[lChangedCompanyProjectItem.DeletedByID.Value];
                        }
                    }
                    // Attaching the object and marking it Modified makes the update write every
                    // column from the laptop's values. The record's own ID is not mapped, because
                    // records in this list were not created on the laptop.
                    aWritingContext.CompanyProjectData.Attach(lChangedCompanyProjectItem);
                    aWritingContext.Entry(lChangedCompanyProjectItem).State = System.Data.Entity.EntityState.Modified;
                }
                // All updates for changed records go out in this one save, after the loop.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                // Logs a fatal entry, and throw then rethrows the original exception with its
                // stack trace to the caller.
                aEnvironment.Log(ErrorLogLevel.Fatal, "XControllerLaptopImport.Import_LaptopMode_CompanyProjectData", "Error handling CompanyProjectData.", null);
                throw;
            }
        }

        /// <summary>
        /// Imports the telephone rows of company project data, with inserts and updates sent
        /// together in a single save. The parent key is mapped through CompanyProjectDataMapping,
        /// so this must run after Import_LaptopMode_CompanyProjectData has filled it. No wave
        /// ordering is needed here, because these rows are not keyed to one another.
        /// </summary>
        private static void Import_LaptopMode_CompanyProjectDataTelephones(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Info, "GartetixXExport.Import_LaptopMode_CompanyProjectDataTelephones", "Started", null);

                // As with the parent records, a row both created and changed appears only among
                // the inserts.
                List<CompanyProjectDataTelephone> lCompanyProjectDataTelephone = aReadingContext.CompanyProjectDataTelephones.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
                List<CompanyProjectDataTelephone> lChangedDataTelephones = aReadingContext.CompanyProjectDataTelephones.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();
                foreach (CompanyProjectDataTelephone XCompanyProjectDataTelephone in lCompanyProjectDataTelephone)
                {
                    // A telephone whose parent was created on the laptop gets the parent's new key
                    // here. A telephone whose parent key has no entry keeps that key.
                    if (CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(XCompanyProjectDataTelephone.CompanyProjectDataID))
                    {
                        XCompanyProjectDataTelephone.CompanyProjectDataID = CompanyProjectDataMapping[XCompanyProjectDataTelephone.CompanyProjectDataID];
                    }
                    if ((XCompanyProjectDataTelephone.CreatedByID != null) && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(XCompanyProjectDataTelephone.CreatedByID.Value))
                        {
                            XCompanyProjectDataTelephone.CreatedByID = UserMapping[XCompanyProjectDataTelephone.CreatedByID.Value];
                        }
                    }
                    if ((XCompanyProjectDataTelephone.LastModifiedByID != null) && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(XCompanyProjectDataTelephone.LastModifiedByID.Value))
                        {
                            XCompanyProjectDataTelephone.LastModifiedByID = UserMapping[XCompanyProjectDataTelephone.LastModifiedByID.Value];
                        }
                    }
                    if ((XCompanyProjectDataTelephone.DeletedByID != null) && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(XCompanyProjectDataTelephone.DeletedByID.Value))
                        {
                            XCompanyProjectDataTelephone.DeletedByID = UserMapping[XCompanyProjectDataTelephone.DeletedByID.Value];
                        }
                    }
                    // Inserts are only queued here, and the SaveChanges at the end sends them
                    // together with the updates.
                    aWritingContext.CompanyProjectDataTelephones.Add(XCompanyProjectDataTelephone);
                    aWritingContext.Entry(XCompanyProjectDataTelephone).State = System.Data.Entity.EntityState.Added;
                }
                // Changed telephones get the same key rewrites as new ones, while their own IDs
                // stay as they are.
                foreach (CompanyProjectDataTelephone XCompanyProjectDataTelephone in lChangedDataTelephones)
                {
                    if (CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(XCompanyProjectDataTelephone.CompanyProjectDataID))
                    {
                        XCompanyProjectDataTelephone.CompanyProjectDataID = CompanyProjectDataMapping[XCompanyProjectDataTelephone.CompanyProjectDataID];
                    }
                    if ((XCompanyProjectDataTelephone.CreatedByID != null) && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(XCompanyProjectDataTelephone.CreatedByID.Value))
                        {
                            XCompanyProjectDataTelephone.CreatedByID = UserMapping[XCompanyProjectDataTelephone.CreatedByID.Value];
                        }
                    }
                    if ((XCompanyProjectDataTelephone.LastModifiedByID != null) && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(XCompanyProjectDataTelephone.LastModifiedByID.Value))
                        {
                            XCompanyProjectDataTelephone.LastModifiedByID = UserMapping[XCompanyProjectDataTelephone.LastModifiedByID.Value];
                        }
                    }
                    if ((XCompanyProjectDataTelephone.DeletedByID != null) && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(XCompanyProjectDataTelephone.DeletedByID.Value))
                        {
                            XCompanyProjectDataTelephone.DeletedByID = UserMapping[XCompanyProjectDataTelephone.DeletedByID.Value];
                        }
                    }
                    // Marking the row Modified makes the save overwrite every column of the
                    // existing row with the laptop's values.
                    aWritingContext.CompanyProjectDataTelephones.Attach(XCompanyProjectDataTelephone);
                    aWritingContext.Entry(XCompanyProjectDataTelephone).State = System.Data.Entity.EntityState.Modified;
                }
                // Inserts and updates go out in one SaveChanges, so if it throws, this call saves
                // none of the telephone rows handled by this method.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Fatal, "XControllerLaptopImport.Import_LaptopMode_CompanyProjectDataTelephones", "Error handling CompanyProjectDataTelephones.", null);
                throw;
            }
        }

        /// <summary>
        /// Imports company telephone rows in the same two steps, mapping CompanyID through
        /// CompanyMapping, which must already hold the new keys of companies created on the laptop.
        /// </summary>
        private static void Import_LaptopMode_CompanyTelephones(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Info, "GartetixXExport.Import_LaptopMode_CompanyTelephones", "Started", null);

                // Uses the same created versus changed split as the other imports, so each row is
                // written at most once.
                List<CompanyTelephone> lCompanyTelephone = aReadingContext.CompanyTelephones.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();

                List<CompanyTelephone> lChangedTelephones = aReadingContext.CompanyTelephones.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();

                foreach (CompanyTelephone XCompanyTelephone in lCompanyTelephone)
                {
                    // CompanyID is not nullable here, so the rewrite needs only the dictionary
                    // check.
                    if (CompanyMapping.Any() && CompanyMapping.ContainsKey(XCompanyTelephone.CompanyID))
                    {
                        XCompanyTelephone.CompanyID = CompanyMapping[XCompanyTelephone.CompanyID];
                    }
                    if ((XCompanyTelephone.CreatedByID != null) && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(XCompanyTelephone.CreatedByID.Value))
                        {
                            XCompanyTelephone.CreatedByID = UserMapping[XCompanyTelephone.CreatedByID.Value];
                        }
                    }
                    if ((XCompanyTelephone.LastModifiedByID != null) && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(XCompanyTelephone.LastModifiedByID.Value))
                        {
                            XCompanyTelephone.LastModifiedByID = UserMapping[XCompanyTelephone.LastModifiedByID.Value];
                        }
                    }
                    if ((XCompanyTelephone.DeletedByID != null) && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(XCompanyTelephone.DeletedByID.Value))
                        {
                            XCompanyTelephone.DeletedByID = UserMapping[XCompanyTelephone.DeletedByID.Value];
                        }
                    }
                    aWritingContext.CompanyTelephones.Add(XCompanyTelephone);
                    aWritingContext.Entry(XCompanyTelephone).State = System.Data.Entity.EntityState.Added;
                }
                // Changed company telephones keep their own IDs, and only their reference keys are
                // mapped.
                foreach (CompanyTelephone lChangedCompanyTelephone in lChangedTelephones)
                {
                    if (CompanyMapping.Any() && CompanyMapping.ContainsKey(lChangedCompanyTelephone.CompanyID))
                    {
                        lChangedCompanyTelephone.CompanyID = CompanyMapping[lChangedCompanyTelephone.CompanyID];
                    }
                    if ((lChangedCompanyTelephone.CreatedByID != null) && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(lChangedCompanyTelephone.CreatedByID.Value))
                        {
                            lChangedCompanyTelephone.CreatedByID = UserMapping[lChangedCompanyTelephone.CreatedByID.Value];
                        }
                    }
                    if ((lChangedCompanyTelephone.LastModifiedByID != null) && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(lChangedCompanyTelephone.LastModifiedByID.Value))
                        {
                            lChangedCompanyTelephone.LastModifiedByID = UserMapping[lChangedCompanyTelephone.LastModifiedByID.Value];
                        }
                    }
                    if ((lChangedCompanyTelephone.DeletedByID != null) && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(lChangedCompanyTelephone.DeletedByID.Value))
                        {
                            lChangedCompanyTelephone.DeletedByID = UserMapping[lChangedCompanyTelephone.DeletedByID.Value];
                        }
                    }
                    // Once attached and marked Modified, the whole existing row is updated from
                    // the laptop's values.
                    aWritingContext.CompanyTelephones.Attach(lChangedCompanyTelephone);
                    aWritingContext.Entry(lChangedCompanyTelephone).State = System.Data.Entity.EntityState.Modified;
                }
                // The inserts and updates queued by both loops are sent together here.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                // Logs a fatal entry and rethrows, so the caller decides whether the import goes
                // on.
                aEnvironment.Log(ErrorLogLevel.Fatal, "XControllerLaptopImport.Import_LaptopMode_CompanyTelephones", "Error handling CompanyTelephones.", null);
                throw;
            }
        }

        #endregion Private Methods
    }
}
