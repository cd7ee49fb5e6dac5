/*
 * Copies a source project's company records into a target project, along with their images, mail
 * addresses and telephones. Import_Project_CompanyProjectData reads the source rows without
 * tracking, imports their images first, and then writes the companies in rounds so that parents
 * are saved before their subsidiaries. Each company is either added as a copy or, when addresses
 * are replaced and the short name matches, used to update an existing target company. Every saved
 * round fills the shared CompanyProjectDataMapping from source ID to target ID. The departments,
 * mail addresses, telephones, attributes, functions and employees imported afterwards all read
 * that mapping, so they must run after the loop.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX.DataIO
{
    /// <summary>
    /// Provides static methods for project import.
    /// </summary>
    public static partial class XControllerProjectImport
    {
        /// <summary>
        /// Copies the source project's company records into the target project. When
        /// aReplaceAddresses is false, every record is added as a new copy with a unique short
        /// name. When it is true, a record whose short name matches a target company updates that
        /// company instead of adding a new one. The dependent imports are then called with the
        /// source company IDs.
        /// </summary>
        public static void Import_Project_CompanyProjectData(CurrentUserEnvironment aEnvironment, string aImportSourcePath, int aSourceProjectID, int aTargetProjectID,
                                                             bool aReplaceAddresses, Entities aReadingContext, Entities aWritingContext)
        {
            // Each round is saved on its own, so rounds saved before a failure stay written. The
            // catch only logs the error and rethrows it.
            try
            {
                aEnvironment.Log(ErrorLogLevel.Debug, nameof(XControllerProjectImport), $"Importing CompanyProjectData.");

                // Holds every source company ID. The round selection uses it to tell whether a
                // parent lies inside the source set, and the dependent imports use it to find
                // their child rows by source company ID.
                List<int> lSourceCompanyProjectDataIDs = new List<int>();

                //Get source CompanyProjectData
                List<CompanyProjectData> lSourceCompanyProjectDataList = aReadingContext.CompanyProjectData
                                                                      .AsNoTracking()
                                                                      .Where(x => x.ProjectID == aSourceProjectID).ToList();
                // The rows are loaded with AsNoTracking, so they are detached objects that the
                // writing context can later take in as new entities.
                lSourceCompanyProjectDataIDs.AddRange(lSourceCompanyProjectDataList.Select(c => c.CompanyProjectDataID));
                // Only companies that have an image contribute an ID. If two companies share one
                // image, that ID appears twice.
                IEnumerable<int> lBinaryImageIDs = lSourceCompanyProjectDataList.Where(c => c.BinaryImageID.HasValue).Select(c => c.BinaryImageID.Value);
                // The images are imported before any company is written, so their target IDs are
                // ready when the companies are re-pointed below.
                Import_Project_BinaryImages(aEnvironment, aImportSourcePath, lBinaryImageIDs, aReadingContext, aWritingContext);

                //Create CompanyProjectData copies in target project
                List<int> lAlreadyAddedCompanyProjectDataIDs = new List<int>();
                // Both branches of the inner loop remove each processed record from this list, and
                // every round holds at least one record, so the list shrinks every round and the
                // loop ends.
                while (lSourceCompanyProjectDataList.Any())
                {
                    // Picks the records for this round: top-level companies, or subsidiaries whose
                    // parent's source ID was saved in an earlier round or is not among the source
                    // companies, skipping any source ID already handled. Parents therefore get
                    // their target ID before any subsidiary needs it. For example, A has no parent
                    // and B has parent A: round one takes A, round two takes B.
                    List<CompanyProjectData> lCurrentCompanyProjectDataList = lSourceCompanyProjectDataList.Where(c => (!c.MotherCompanyID.HasValue || c.MotherCompanyID.HasValue && (lAlreadyAddedCompanyProjectDataIDs.Contains(c.MotherCompanyID.Value) || !lSourceCompanyProjectDataIDs.Contains(c.MotherCompanyID.Value))) && !lAlreadyAddedCompanyProjectDataIDs.Contains(c.CompanyProjectDataID)).ToList();
                    // Companies that name each other as parent never qualify; the first of them is
                    // then taken alone, which breaks the circle.
                    if (!lCurrentCompanyProjectDataList.Any())
                    {
                        // The fallback record's parent is not yet in the mapping. On the add
                        // branch its MotherCompanyID therefore becomes null.
                        lCurrentCompanyProjectDataList.Add(lSourceCompanyProjectDataList.First());
                    }

                    //save current source id's in local variable, because ef will change the id's after writing the data to the db
                    int[] lOldCompanyProjectDataIDs = lCurrentCompanyProjectDataList.Select(x => x.CompanyProjectDataID).ToArray();

                    // The loop runs over the round's own list, so removing records from
                    // lSourceCompanyProjectDataList inside it does not disturb the enumeration.
                    foreach (CompanyProjectData createdCompanyProjectData in lCurrentCompanyProjectDataList)
                    {
                        // The detached source object becomes the target record by taking the
                        // target project ID and the current user as its author.
                        createdCompanyProjectData.ProjectID = aTargetProjectID;
                        createdCompanyProjectData.CreatedByID = aEnvironment.CurrentUser.UserID;
                        createdCompanyProjectData.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                        // A record that was deleted in the source stays deleted, but the deletion
                        // is now recorded under the current user.
                        if (createdCompanyProjectData.DeletedByID != null)
                        {
                            createdCompanyProjectData.DeletedByID = aEnvironment.CurrentUser.UserID;
                        }

                        // The add branch runs when addresses are not being replaced, or when no
                        // target company matches the short name. A match is the company's own
                        // CompanyShort when UseStandardCompanyShort is false, or its linked
                        // Company's short when it is true. For example, with replace on and a
                        // target company whose own short is "ABC", a source "ABC" takes the update
                        // branch.
                        if (!aReplaceAddresses || !aWritingContext.CompanyProjectData.Any(x => x.ProjectID == aTargetProjectID && ((x.UseStandardCompanyShort == false && x.CompanyShort == createdCompanyProjectData.CompanyShort) ||
                                                                                                                                  (x.UseStandardCompanyShort == true && x.Company.CompanyShort == createdCompanyProjectData.CompanyShort))))
                        {
                            //generate new company short
                            int lValue = 1;
                            // The base name is kept so suffixes do not pile up. "ABC" becomes
                            // "ABC_(1)", then "ABC_(2)", never "ABC_(1)_(2)".
                            string lBase = createdCompanyProjectData.CompanyShort;
                            // This check queries the target project's stored CompanyShort column
                            // only, not the short names of linked standard companies.
                            while (aWritingContext.CompanyProjectData.Any(f => f.ProjectID == aTargetProjectID && f.CompanyShort == createdCompanyProjectData.CompanyShort))
                            {
                                createdCompanyProjectData.CompanyShort = lBase + "_(" + lValue + ")";
                                lValue++;
                            }

                            //set new ids
                            if (createdCompanyProjectData.MotherCompanyID != null && CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(createdCompanyProjectData.MotherCompanyID.Value))
                            {
                                // The mapping holds the target ID of a parent that was saved or
                                // matched in an earlier round.
                                createdCompanyProjectData.MotherCompanyID = CompanyProjectDataMapping[createdCompanyProjectData.MotherCompanyID.Value];
                            }
                            else
                            {
                                // A parent without a copy would leave the source ID pointing at an
                                // unrelated company of the target.
                                createdCompanyProjectData.MotherCompanyID = null;
                            }

                            // The Any() check is redundant with ContainsKey but short-circuits
                            // when the mapping is empty.
                            if (createdCompanyProjectData.BinaryImageID != null && BinaryImageMapping.Any() && BinaryImageMapping.ContainsKey(createdCompanyProjectData.BinaryImageID.Value))
                            {
                                // BinaryImageMapping is filled by the image import above. An
                                // image ID with no mapping keeps its source value.
                                createdCompanyProjectData.BinaryImageID = BinaryImageMapping[createdCompanyProjectData.BinaryImageID.Value];
                            }

                            // The copy is given no link to a company record.
                            createdCompanyProjectData.CompanyID = null;

                            // Once saved, the generated key is written back into
                            // CompanyProjectDataID, and the mapping after SaveChanges reads it
                            // from there.
                            aWritingContext.CompanyProjectData.Add(createdCompanyProjectData);

                            //customer added, remove it from the list
                            lSourceCompanyProjectDataList.Remove(createdCompanyProjectData);
                        }
                        else
                        {
                            // This repeats the match of the if above, so a record is always found on
                            // this branch.
                            CompanyProjectData lOriginalCompanyProjectData = aWritingContext.CompanyProjectData.FirstOrDefault(x => x.ProjectID == aTargetProjectID && ((x.UseStandardCompanyShort == false && x.CompanyShort == createdCompanyProjectData.CompanyShort) || 
                                                                                                                                                                       (x.UseStandardCompanyShort == true && x.Company.CompanyShort == createdCompanyProjectData.CompanyShort)));

                            //set new ids
                            if (createdCompanyProjectData.MotherCompanyID != null && CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(createdCompanyProjectData.MotherCompanyID.Value))
                            {
                                // Unlike the add branch, an unmapped parent leaves the existing
                                // target record's MotherCompanyID unchanged.
                                lOriginalCompanyProjectData.MotherCompanyID = CompanyProjectDataMapping[createdCompanyProjectData.MotherCompanyID.Value];
                            }

                            if (createdCompanyProjectData.BinaryImageID != null && BinaryImageMapping.Any() && BinaryImageMapping.ContainsKey(createdCompanyProjectData.BinaryImageID.Value))
                            {
                                // An unmapped image likewise leaves the target record's own image
                                // in place.
                                lOriginalCompanyProjectData.BinaryImageID = BinaryImageMapping[createdCompanyProjectData.BinaryImageID.Value];
                            }

                            //update
                            lOriginalCompanyProjectData.CompanyLong = createdCompanyProjectData.CompanyLong;
                            // CompanyShort is not copied, since it is the value the match was made
                            // on.
                            lOriginalCompanyProjectData.CompanyAddress = createdCompanyProjectData.CompanyAddress;
                            lOriginalCompanyProjectData.CompanyCountry = createdCompanyProjectData.CompanyCountry;
                            lOriginalCompanyProjectData.CompanyCity = createdCompanyProjectData.CompanyCity;
                            lOriginalCompanyProjectData.CompanyPostBoxPostalCode = createdCompanyProjectData.CompanyPostBoxPostalCode;
                            lOriginalCompanyProjectData.CompanyPostBoxNumber = createdCompanyProjectData.CompanyPostBoxNumber;
                            lOriginalCompanyProjectData.CompanyPostalCode = createdCompanyProjectData.CompanyPostalCode;
                            lOriginalCompanyProjectData.CompanyState = createdCompanyProjectData.CompanyState;
                            lOriginalCompanyProjectData.CompanyHomepage = createdCompanyProjectData.CompanyHomepage;
                            lOriginalCompanyProjectData.CompanyUID = createdCompanyProjectData.CompanyUID;
                            lOriginalCompanyProjectData.CompanyIsDisabled = createdCompanyProjectData.CompanyIsDisabled;
                            // The UseStandard flags are copied only when the target record is
                            // linked to a company. Without that link, every flag is set to false.
                            if (lOriginalCompanyProjectData.Company != null)
                            {
                                lOriginalCompanyProjectData.UseStandardCompanyShort = createdCompanyProjectData.UseStandardCompanyShort;
                                lOriginalCompanyProjectData.UseStandardCompanyLong = createdCompanyProjectData.UseStandardCompanyLong;
                                lOriginalCompanyProjectData.UseStandardCompanyAddress = createdCompanyProjectData.UseStandardCompanyAddress;
                                lOriginalCompanyProjectData.UseStandardCompanyCountry = createdCompanyProjectData.UseStandardCompanyCountry;
                                lOriginalCompanyProjectData.UseStandardCompanyCity = createdCompanyProjectData.UseStandardCompanyCity;
                                lOriginalCompanyProjectData.UseStandardCompanyPostBoxPostalCode = createdCompanyProjectData.UseStandardCompanyPostBoxPostalCode;
                                lOriginalCompanyProjectData.UseStandardCompanyPostBoxNumber = createdCompanyProjectData.UseStandardCompanyPostBoxNumber;
                                lOriginalCompanyProjectData.UseStandardCompanyPostalCode = createdCompanyProjectData.UseStandardCompanyPostalCode;
                                lOriginalCompanyProjectData.UseStandardCompanyState = createdCompanyProjectData.UseStandardCompanyState;
                                lOriginalCompanyProjectData.UseStandardCompanyHomepage = createdCompanyProjectData.UseStandardCompanyHomepage;
                                lOriginalCompanyProjectData.UseStandardCompanyUID = createdCompanyProjectData.UseStandardCompanyUID;
                                lOriginalCompanyProjectData.UseStandardCompanyImage = createdCompanyProjectData.UseStandardCompanyImage;
                                lOriginalCompanyProjectData.UseStandardCompanyMailAddresses = createdCompanyProjectData.UseStandardCompanyMailAddresses;
                                lOriginalCompanyProjectData.UseStandardCompanyTelephones = createdCompanyProjectData.UseStandardCompanyTelephones;
                                lOriginalCompanyProjectData.UseStandardCompanyDepartments = createdCompanyProjectData.UseStandardCompanyDepartments;
                                lOriginalCompanyProjectData.UseStandardCompanyFunctions = createdCompanyProjectData.UseStandardCompanyFunctions;
                            }
                            else
                            {
                                lOriginalCompanyProjectData.UseStandardCompanyShort = false;
                                lOriginalCompanyProjectData.UseStandardCompanyLong = false;
                                lOriginalCompanyProjectData.UseStandardCompanyAddress = false;
                                lOriginalCompanyProjectData.UseStandardCompanyCountry = false;
                                lOriginalCompanyProjectData.UseStandardCompanyCity = false;
                                lOriginalCompanyProjectData.UseStandardCompanyPostBoxPostalCode = false;
                                lOriginalCompanyProjectData.UseStandardCompanyPostBoxNumber = false;
                                lOriginalCompanyProjectData.UseStandardCompanyPostalCode = false;
                                lOriginalCompanyProjectData.UseStandardCompanyState = false;
                                lOriginalCompanyProjectData.UseStandardCompanyHomepage = false;
                                lOriginalCompanyProjectData.UseStandardCompanyUID = false;
                                lOriginalCompanyProjectData.UseStandardCompanyImage = false;
                                lOriginalCompanyProjectData.UseStandardCompanyMailAddresses = false;
                                lOriginalCompanyProjectData.UseStandardCompanyTelephones = false;
                                lOriginalCompanyProjectData.UseStandardCompanyDepartments = false;
                                lOriginalCompanyProjectData.UseStandardCompanyFunctions = false;
                            }
                            // Marking the whole entity as Modified makes the save write all of its
                            // columns, not only the changed ones.
                            aWritingContext.Entry(lOriginalCompanyProjectData).State = EntityState.Modified;

                            //customer successfully updated
                            lSourceCompanyProjectDataList.Remove(createdCompanyProjectData);

                            // The updated record's target ID is copied onto the source object.
                            // The mapping after the save reads it, so it points the source ID to the
                            // existing target record instead of a new one.
                            createdCompanyProjectData.CompanyProjectDataID = lOriginalCompanyProjectData.CompanyProjectDataID;
                        }
                    }

                    // Brings the tracked state up to date with the property edits before saving.
                    aWritingContext.ChangeTracker.DetectChanges();
                    // Saving each round gives the added records their generated IDs, which the
                    // next round's subsidiaries then look up through the mapping.
                    aWritingContext.SaveChanges();
                    // Stores source IDs, not target IDs, because the round selection compares
                    // MotherCompanyID values that still hold source IDs.
                    lAlreadyAddedCompanyProjectDataIDs.AddRange(lOldCompanyProjectDataIDs);

                    //save into mapping list
                    int[] lNewCompanyProjectDataIDs = lCurrentCompanyProjectDataList.Select(x => x.CompanyProjectDataID).ToArray();
                    // Both arrays come from the same list in the same order, so position i pairs
                    // the old and new ID of one record. For example, old [5,7] and new [101,102]
                    // map 5 to 101 and 7 to 102. An updated record maps to the existing target ID
                    // it was given.
                    for (int lCounter = 0; lCounter < lOldCompanyProjectDataIDs.Length && lCounter < lNewCompanyProjectDataIDs.Length; lCounter++)
                    {
                        // Dictionary.Add throws on a key that is already present. The round
                        // selection skips IDs already handled, so within this loop each source ID
                        // is added once.
                        CompanyProjectDataMapping.Add(lOldCompanyProjectDataIDs[lCounter], lNewCompanyProjectDataIDs[lCounter]);
                    }
                }

                //save all
                aWritingContext.ChangeTracker.DetectChanges();
                // Every round has already been saved, so this call writes only changes made after
                // the last round.
                aWritingContext.SaveChanges();

                //free writing context
                aWritingContext.DetachAll(true);

                //free reading context
                aReadingContext.DetachAll(true);

                //Do the related CompanyProjectData data part
                Import_Project_Departments(aEnvironment, aImportSourcePath, lSourceCompanyProjectDataIDs, aReplaceAddresses, aReadingContext, aWritingContext);

                // Each dependent import receives source company IDs and re-points its own rows
                // through CompanyProjectDataMapping, so all of them must run after the loop has
                // filled it.
                Import_Project_CompanyProjectDataMailAddresses(aEnvironment, aImportSourcePath, lSourceCompanyProjectDataIDs, aReplaceAddresses, aReadingContext, aWritingContext);

                Import_Project_CompanyProjectDataTelephones(aEnvironment, aImportSourcePath, lSourceCompanyProjectDataIDs, aReplaceAddresses, aReadingContext, aWritingContext);

                Import_Project_CompanyAttributeValues(aEnvironment, aImportSourcePath, lSourceCompanyProjectDataIDs, aReplaceAddresses, aReadingContext, aWritingContext);

                Import_Project_CompanyFunctions(aEnvironment, aImportSourcePath, lSourceCompanyProjectDataIDs, aReplaceAddresses, aReadingContext, aWritingContext);

                // The employee import also receives both project IDs, besides the source company
                // IDs.
                Import_Project_EmployeeProjectData(aEnvironment, aImportSourcePath, lSourceCompanyProjectDataIDs, aSourceProjectID, aTargetProjectID, aReplaceAddresses, aReadingContext, aWritingContext);
            }
            catch (Exception)
            {
                // The bare throw rethrows the original exception with its stack trace, after the
                // error has been logged.
                aEnvironment.Log(ErrorLogLevel.Error, $"{nameof(XControllerProjectImport)}.Import_Project_CompanyProjectData", "Error while importing CompanyProjectData.");
                throw;
            }
        }

        /// <summary>
        /// Copies the mail addresses of the given source companies onto their target companies
        /// through CompanyProjectDataMapping, so the company import must have filled the mapping
        /// first. When aReplaceAddresses is true, the existing addresses of every target company in
        /// the mapping are first marked deleted, including those of updated companies, so that the
        /// source addresses replace them.
        /// </summary>
        public static void Import_Project_CompanyProjectDataMailAddresses(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceCompanyProjectDataIDs, bool aReplaceAddresses, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Debug, nameof(XControllerProjectImport), $"Importing CompanyProjectData MailAddresses.");

                //Get source CompanyProjectData data
                List<CompanyProjectDataMailAddress> lSourceCompanyProjectDataMailAddressList = aReadingContext.CompanyProjectDataMailAddresses
                                                                                               .AsNoTracking()
                                                                                               .Where(x => aSourceCompanyProjectDataIDs.Contains(x.CompanyProjectDataID)).ToList();

                //delete old project data in target project
                if (aReplaceAddresses)
                {
                    // The mapping values are copied into a List so that the Contains call below
                    // can be translated into the database query.
                    List<int> lIDList = CompanyProjectDataMapping.Values.ToList();
                    // Sets IsDeleted instead of removing rows, and the change is saved together
                    // with the additions below.
                    aWritingContext.CompanyProjectDataMailAddresses.Where(x => lIDList.Contains(x.CompanyProjectDataID)).ToList().ForEach(x => { x.IsDeleted = true; });
                }

                //create CompanyProjectDataMailAddress in target project referencing new CompanyProjectData
                foreach (CompanyProjectDataMailAddress createdCompanyProjectDataMailAddress in lSourceCompanyProjectDataMailAddressList)
                {
                    //set new ids
                    if (CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(createdCompanyProjectDataMailAddress.CompanyProjectDataID))
                    {
                        // A row whose company has no mapping keeps its source
                        // CompanyProjectDataID.
                        createdCompanyProjectDataMailAddress.CompanyProjectDataID = CompanyProjectDataMapping[createdCompanyProjectDataMailAddress.CompanyProjectDataID];
                    }

                    // Each copied address is attributed to the current user, in the same way as
                    // the companies.
                    createdCompanyProjectDataMailAddress.CreatedByID = aEnvironment.CurrentUser.UserID;
                    createdCompanyProjectDataMailAddress.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (createdCompanyProjectDataMailAddress.DeletedByID != null)
                    {
                        createdCompanyProjectDataMailAddress.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }

                    // The detached source object is added as a new row, so the database assigns it
                    // a new key.
                    aWritingContext.CompanyProjectDataMailAddresses.Add(createdCompanyProjectDataMailAddress);
                }

                //save all
                aWritingContext.ChangeTracker.DetectChanges();
                // The soft deletes and the new rows are written in this single SaveChanges call.
                aWritingContext.SaveChanges();

                //free writing context
                aWritingContext.DetachAll(true);
                // Releasing the list lets the copied rows be freed once the contexts are detached.
                lSourceCompanyProjectDataMailAddressList = null;

                //free reading context
                aReadingContext.DetachAll(true);
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, $"{nameof(XControllerProjectImport)}.Import_Project_CompanyProjectDataMailAddresses", "Error while importing CompanyProjectData-MailAddresses.");
                throw;
            }
        }

        /// <summary>
        /// Works the same way as the mail address import, but for telephone numbers. It also relies
        /// on CompanyProjectDataMapping and marks old rows deleted when aReplaceAddresses is true.
        /// </summary>
        public static void Import_Project_CompanyProjectDataTelephones(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceCompanyProjectDataIDs, bool aReplaceAddresses, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Debug, nameof(XControllerProjectImport), $"Importing CompanyProjectData TelephoneNumbers.");

                //Get source CompanyProjectData data
                List<CompanyProjectDataTelephone> lSourceCompanyProjectDataTelephoneList = aReadingContext.CompanyProjectDataTelephones
                                                                                           .AsNoTracking()
                                                                                           .Where(x => aSourceCompanyProjectDataIDs.Contains(x.CompanyProjectDataID)).ToList();

                //delete old project data in target project
                if (aReplaceAddresses)
                {
                    List<int> lIDList = CompanyProjectDataMapping.Values.ToList();
                    // Target telephones are marked IsDeleted rather than removed, and the change
                    // is saved together with the new rows.
                    aWritingContext.CompanyProjectDataTelephones.Where(x => lIDList.Contains(x.CompanyProjectDataID)).ToList().ForEach(x => { x.IsDeleted = true; });
                }

                //create CompanyProjectDataTelephone in target project referencing new CompanyProjectData
                foreach (CompanyProjectDataTelephone createdCompanyProjectDataTelephone in lSourceCompanyProjectDataTelephoneList)
                {
                    //set new ids
                    if (CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(createdCompanyProjectDataTelephone.CompanyProjectDataID))
                    {
                        // A row whose company has no mapping keeps its source
                        // CompanyProjectDataID.
                        createdCompanyProjectDataTelephone.CompanyProjectDataID = CompanyProjectDataMapping[createdCompanyProjectDataTelephone.CompanyProjectDataID];
                    }

                    createdCompanyProjectDataTelephone.CreatedByID = aEnvironment.CurrentUser.UserID;
                    createdCompanyProjectDataTelephone.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (createdCompanyProjectDataTelephone.DeletedByID != null)
                    {
                        createdCompanyProjectDataTelephone.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }

                    aWritingContext.CompanyProjectDataTelephones.Add(createdCompanyProjectDataTelephone);
                }

                //save all
                aWritingContext.ChangeTracker.DetectChanges();
                // The soft deletes and the added telephones are written in one save.
                aWritingContext.SaveChanges();

                //free writing context
                aWritingContext.DetachAll(true);
                lSourceCompanyProjectDataTelephoneList = null;

                //free reading context
                aReadingContext.DetachAll(true);
            }
            catch (Exception)
            {
                // After logging the error, the bare throw passes the original exception on to the
                // caller.
                aEnvironment.Log(ErrorLogLevel.Error, $"{nameof(XControllerProjectImport)}.Import_Project_CompanyProjectDataTelephones", "Error while importing CompanyProjectData-Telephones.");
                throw;
            }
        }
    }
}
