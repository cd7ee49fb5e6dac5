/*
 * Copies a project's employee-specific data from a source database context into a target project,
 * then copies the mail addresses and telephones attached to those rows. The main import either
 * adds each source row as a new row or, when aReplaceAddresses is set and a matching row exists,
 * overwrites that row. It fills EmployeeProjectDataMapping from source IDs to target IDs, and the
 * child imports read that mapping to re-parent their rows, so the main import must save before
 * they run. CompanyProjectDataMapping, DepartmentMapping and BinaryImageMapping are expected to
 * hold source-to-target IDs already when the main import reads them.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX.DataIO;

public static partial class XControllerProjectImport
{
    #region Import Project EmployeeProjectData

    /// <summary>
    ///     Imports EmployeeProjectData from PXCP file into GartetixX database.
    /// </summary>
    /// <param name="aEnvironment"></param>
    /// <param name="aImportSourcePath"></param>
    /// <param name="aSourceCompanyProjectDataIDs"></param>
    /// <param name="aSourceProjectID"></param>
    /// <param name="aTargetProjectID"></param>
    /// <param name="aReplaceAddresses"></param>
    /// <param name="aReadingContext"></param>
    /// <param name="aWritingContext"></param>
    public static void Import_Project_EmployeeProjectData(
        CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceCompanyProjectDataIDs,
        int aSourceProjectID, int aTargetProjectID, bool aReplaceAddresses,
        Entities aReadingContext, Entities aWritingContext)
    {
        try
        {
            aEnvironment.Log(ErrorLogLevel.Information, "GartetixXProjectImport",
                $"Importing EmployeeProjectData.");

            // AsNoTracking keeps the loaded entities out of the reading context, so they can be
            // added to the writing context later, since EF6 refuses an entity tracked by another
            // context. Contains on the ID list becomes an SQL IN filter.
            var lSourceEmployeeProjectDatas = aReadingContext.EmployeeProjectData.AsNoTracking()
                .Where(x => aSourceCompanyProjectDataIDs.Contains(x.CompanyProjectDataID) &&
                            x.ProjectID == aSourceProjectID)
                .ToList();

            // This query is lazy and only runs when Import_Project_BinaryImages enumerates it. It
            // must run before the loop below rewrites BinaryImageID to target values, or it would
            // list the wrong IDs.
            var lBinaryImageIDs = lSourceEmployeeProjectDatas.Where(c => c.BinaryImageID != null)
                .Select(c => c.BinaryImageID.Value);

            // Runs before the loop, which reads BinaryImageMapping to turn each row's source image
            // ID into its target image ID.
            Import_Project_BinaryImages(aEnvironment, aImportSourcePath, lBinaryImageIDs, aReadingContext,
                aWritingContext);

            // Keeps the source keys in list order before the loop overwrites
            // EmployeeProjectDataID. The mapping step after saving pairs them with target keys by
            // position.
            var lSourceEmployeeDataIDs = lSourceEmployeeProjectDatas.Select(x => x.EmployeeProjectDataID).ToArray();

            foreach (var createdEmployeeProjectData in lSourceEmployeeProjectDatas)
            {
                // The company-data ID is remapped first, because both the match test and the
                // suffix loop below compare against the target CompanyProjectDataID.
                if (CompanyProjectDataMapping.Any() &&
                    CompanyProjectDataMapping.ContainsKey(createdEmployeeProjectData.CompanyProjectDataID))
                {
                    createdEmployeeProjectData.CompanyProjectDataID =
                        CompanyProjectDataMapping[createdEmployeeProjectData.CompanyProjectDataID];
                }

                // The row is added as new unless replacing is on and the target project already
                // holds a row for the same company data whose effective short name matches. That
                // name is the row's own EmployeeShort when UseStandardEmployeeShort is false, or
                // the linked Employee's short when it is true. Example: with replacing on, a
                // source short "AB" and an existing row with its own short "AB" go to the update
                // branch.
                if (aReplaceAddresses == false ||
                    aWritingContext.EmployeeProjectData.Any(x => x.ProjectID == aTargetProjectID && (
                        x.CompanyProjectDataID == createdEmployeeProjectData.CompanyProjectDataID &&
                        x.UseStandardEmployeeShort == false &&
                        x.EmployeeShort == createdEmployeeProjectData.EmployeeShort ||
                        x.CompanyProjectDataID == createdEmployeeProjectData.CompanyProjectDataID
                        && x.UseStandardEmployeeShort &&
                        x.Employee.EmployeeShort == createdEmployeeProjectData.EmployeeShort)) == false)
                {
                    var lSuffixNumber = 1;

                    // tempShort keeps the original short name, so each suffix is built from it
                    // rather than stacked on an earlier suffix.
                    var tempShort = createdEmployeeProjectData.EmployeeShort;
                    // This compares only the stored EmployeeShort column, whatever
                    // UseStandardEmployeeShort says, and it queries the database on every pass.
                    // Example: if "AB" and "AB_(1)" exist, the first pass sets "AB_(1)" and the
                    // second sets "AB_(2)", which is free, so the loop stops.
                    while (aWritingContext.EmployeeProjectData.Any(f => f.ProjectID == aTargetProjectID
                                                                        && f.CompanyProjectDataID ==
                                                                        createdEmployeeProjectData.CompanyProjectDataID
                                                                        && f.EmployeeShort ==
                                                                        createdEmployeeProjectData.EmployeeShort))
                    {
                        createdEmployeeProjectData.EmployeeShort = tempShort + "_(" + lSuffixNumber + ")";
                        lSuffixNumber++;
                    }

                    if (DepartmentMapping.Any() &&
                        DepartmentMapping.ContainsKey(createdEmployeeProjectData.DepartmentID))
                    {
                        createdEmployeeProjectData.DepartmentID =
                            DepartmentMapping[createdEmployeeProjectData.DepartmentID];
                    }

                    // The new row is moved to the target project after the suffix search, which
                    // filters on aTargetProjectID explicitly.
                    createdEmployeeProjectData.ProjectID = aTargetProjectID;
                    if (createdEmployeeProjectData.BinaryImageID != null && BinaryImageMapping.Any() &&
                        BinaryImageMapping.ContainsKey((int)createdEmployeeProjectData.BinaryImageID))
                    {
                        createdEmployeeProjectData.BinaryImageID =
                            BinaryImageMapping[(int)createdEmployeeProjectData.BinaryImageID];
                    }

                    // The audit fields are stamped with the importing user. DeletedByID is changed
                    // only when it is already set, so a row deleted in the source stays deleted
                    // and is credited to the importer.
                    createdEmployeeProjectData.CreatedByID = aEnvironment.CurrentUser.UserID;
                    createdEmployeeProjectData.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (createdEmployeeProjectData.DeletedByID != null)
                    {
                        createdEmployeeProjectData.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }

                    // The added row is linked to no Employee record.
                    createdEmployeeProjectData.EmployeeID = null;
                    aWritingContext.EmployeeProjectData.Add(createdEmployeeProjectData);
                }
                else
                {
                    // Context has to be Writing-Context, because Ids must be mapped
                    var lDataset = aWritingContext.EmployeeProjectData.FirstOrDefault(x => x.ProjectID == aTargetProjectID
                        && (x.CompanyProjectDataID == createdEmployeeProjectData.CompanyProjectDataID &&
                            x.UseStandardEmployeeShort ==
                            false &&
                            x.EmployeeShort == createdEmployeeProjectData.EmployeeShort ||
                            x.CompanyProjectDataID == createdEmployeeProjectData.CompanyProjectDataID
                            && x.UseStandardEmployeeShort &&
                            x.Employee.EmployeeShort == createdEmployeeProjectData.EmployeeShort));

                    if (DepartmentMapping.Any() &&
                        DepartmentMapping.ContainsKey(createdEmployeeProjectData.DepartmentID))
                    {
                        lDataset.DepartmentID = DepartmentMapping[createdEmployeeProjectData.DepartmentID];
                    }

                    if (createdEmployeeProjectData.BinaryImageID != null && BinaryImageMapping.Any() &&
                        BinaryImageMapping.ContainsKey((int)createdEmployeeProjectData.BinaryImageID))
                    {
                        lDataset.BinaryImageID = BinaryImageMapping[(int)createdEmployeeProjectData.BinaryImageID];
                    }

                    // These scalar values are copied from the source over the target row. Fields
                    // not listed here, such as EmployeeShort, CompanyProjectDataID and EmployeeID,
                    // keep the target's values.
                    lDataset.EmployeeFirstName = createdEmployeeProjectData.EmployeeFirstName;
                    lDataset.EmployeeLastName = createdEmployeeProjectData.EmployeeLastName;
                    lDataset.EmployeeAbbreviation = createdEmployeeProjectData.EmployeeAbbreviation;
                    lDataset.EmployeeGender = createdEmployeeProjectData.EmployeeGender;
                    lDataset.EmployeeTitle = createdEmployeeProjectData.EmployeeTitle;
                    lDataset.EmployeeTitleIntern = createdEmployeeProjectData.EmployeeTitleIntern;
                    lDataset.EmployeeFirstName = createdEmployeeProjectData.EmployeeFirstName;
                    lDataset.EmployeeIsDisabled = createdEmployeeProjectData.EmployeeIsDisabled;
                    lDataset.SortingNumber = createdEmployeeProjectData.SortingNumber;
                    lDataset.IsDeleted = createdEmployeeProjectData.IsDeleted;
                    lDataset.EmployeePostTitle = createdEmployeeProjectData.EmployeePostTitle;
                    lDataset.EmployeeDisplayFormat = createdEmployeeProjectData.EmployeeDisplayFormat;
                    lDataset.EmployeeFirstName = createdEmployeeProjectData.EmployeeFirstName;

                    lDataset.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (createdEmployeeProjectData.DeletedByID != null)
                    {
                        lDataset.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }

                    // The source UseStandard flags are taken over only when the target row has a
                    // linked Employee. Without one, every flag is cleared, so the row shows its
                    // own stored values.
                    if (lDataset.Employee != null)
                    {
                        lDataset.UseStandardEmployeeShort = createdEmployeeProjectData.UseStandardEmployeeShort;
                        lDataset.UseStandardEmployeeFirstName =
                            createdEmployeeProjectData.UseStandardEmployeeFirstName;
                        lDataset.UseStandardEmployeeLastName = createdEmployeeProjectData.UseStandardEmployeeLastName;
                        lDataset.UseStandardEmployeeAbbreviation =
                            createdEmployeeProjectData.UseStandardEmployeeAbbreviation;
                        lDataset.UseStandardEmployeeGender = createdEmployeeProjectData.UseStandardEmployeeGender;
                        lDataset.UseStandardEmployeeTitle = createdEmployeeProjectData.UseStandardEmployeeTitle;
                        lDataset.UseStandardEmployeeTitleIntern =
                            createdEmployeeProjectData.UseStandardEmployeeTitleIntern;
                        lDataset.UseStandardEmployeeImage = createdEmployeeProjectData.UseStandardEmployeeImage;
                        lDataset.UseStandardCompanyDepartment =
                            createdEmployeeProjectData.UseStandardCompanyDepartment;
                        lDataset.UseStandardEmployeeMailAddresses =
                            createdEmployeeProjectData.UseStandardEmployeeMailAddresses;
                        lDataset.UseStandardEmployeeFunctions = createdEmployeeProjectData.UseStandardEmployeeFunctions;
                    }
                    else
                    {
                        lDataset.UseStandardEmployeeShort = false;
                        lDataset.UseStandardEmployeeFirstName = false;
                        lDataset.UseStandardEmployeeLastName = false;
                        lDataset.UseStandardEmployeeAbbreviation = false;
                        lDataset.UseStandardEmployeeGender = false;
                        lDataset.UseStandardEmployeeTitle = false;
                        lDataset.UseStandardEmployeeTitleIntern = false;
                        lDataset.UseStandardEmployeeImage = false;
                        lDataset.UseStandardCompanyDepartment = false;
                        lDataset.UseStandardEmployeeMailAddresses = false;
                        lDataset.UseStandardEmployeeFunctions = false;
                    }

                    // Setting the state to Modified makes SaveChanges write this row even if
                    // change detection would not flag it.
                    aWritingContext.Entry(lDataset).State = EntityState.Modified;

                    // Target-ID for child mapping
                    createdEmployeeProjectData.EmployeeProjectDataID = lDataset.EmployeeProjectDataID;
                }
            }

            // All additions and updates from the loop are saved in one SaveChanges call. EF then
            // fills the generated keys of the added rows into the same objects held in
            // lSourceEmployeeProjectDatas.
            aWritingContext.ChangeTracker.DetectChanges();
            aWritingContext.SaveChanges();
            aWritingContext.DetachAll(true);

            // After saving, each object carries its target key: the generated one for added rows,
            // or the copied one for updated rows. The list order is the same as
            // lSourceEmployeeDataIDs.
            var lTargetEmployeeDataIDs =
                lSourceEmployeeProjectDatas.Select(x => x.EmployeeProjectDataID).ToArray();

            // Position i in both arrays refers to the same object, so source ID i maps to target
            // ID i. Example: source IDs [10, 11] and target IDs [57, 42] give 10→57 and 11→42.
            for (var i = 0; i < lSourceEmployeeDataIDs.Length && i < lTargetEmployeeDataIDs.Length; i++)
            {
                EmployeeProjectDataMapping.Add(lSourceEmployeeDataIDs[i], lTargetEmployeeDataIDs[i]);
            }


            // Recall all employee dependent tables Import
            lSourceEmployeeProjectDatas = null;
            // The child imports below are given the source IDs, not the target IDs. Each of them
            // translates parent IDs through EmployeeProjectDataMapping, which is now filled.
            aReadingContext.DetachAll(true);
            Import_Project_EmployeeProjectDataMailAddresses(aEnvironment, aImportSourcePath, lSourceEmployeeDataIDs,
                aReplaceAddresses, aReadingContext, aWritingContext);
            Import_Project_EmployeeProjectDataTelephones(aEnvironment, aImportSourcePath, lSourceEmployeeDataIDs,
                aReplaceAddresses, aReadingContext, aWritingContext);
            Import_Project_EmployeeAttributeValues(aEnvironment, aImportSourcePath, lSourceEmployeeDataIDs,
                aReplaceAddresses, aReadingContext, aWritingContext);
            Import_Project_EmployeeFunctions(aEnvironment, aImportSourcePath, lSourceEmployeeDataIDs, aReplaceAddresses,
                aReadingContext, aWritingContext);
        }
        catch (Exception)
        {
            // Logs a fixed message without the exception details. The bare throw then rethrows the
            // exception with its original stack trace, so the caller still gets the failure.
            aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_EmployeeProjectData",
                "Error while importing EmployeeProjectData.");
            throw;
        }
    }

    /// <summary>
    ///     Imports EmployeeProjectDataMailAddresses from PXCP-File into GartetixX-Database.
    /// </summary>
    /// <param name="aEnvironment"></param>
    /// <param name="aImportSourcePath"></param>
    /// <param name="aSourceEmployeeProjectDataIDs"></param>
    /// <param name="aReplaceAddresses"></param>
    /// <param name="aReadingContext"></param>
    /// <param name="aWritingContext"></param>
    public static void Import_Project_EmployeeProjectDataMailAddresses(CurrentUserEnvironment aEnvironment,
        string aImportSourcePath, IEnumerable<int> aSourceEmployeeProjectDataIDs, bool aReplaceAddresses,
        Entities aReadingContext, Entities aWritingContext)
    {
        try
        {
            aEnvironment.Log(ErrorLogLevel.Information, "GartetixXProjectImport",
                $"Importing EmployeeProjectData MailAddresses.");

            // Loads every mail address of the given source employee rows without tracking, so
            // these objects can be added to the writing context as new rows.
            var lSourceProjectDataMailAddresses = aReadingContext.EmployeeProjectDataMailAddresses.AsNoTracking()
                .Where(x => aSourceEmployeeProjectDataIDs.Contains(x.EmployeeProjectDataID)).ToList();

            // When replacing, the existing mail addresses of every target row listed in
            // EmployeeProjectDataMapping are only flagged IsDeleted, not removed. The list also
            // holds targets from earlier calls, not only this import's rows.
            if (aReplaceAddresses)
            {
                var lIDList = EmployeeProjectDataMapping.Values.ToList();
                // ToList loads these rows into the writing context, so their IsDeleted change is
                // picked up by DetectChanges and saved in the same SaveChanges as the additions
                // below.
                aWritingContext.EmployeeProjectDataMailAddresses.Where(x => lIDList.Contains(x.EmployeeProjectDataID))
                    .ToList().ForEach(x => { x.IsDeleted = true; });
            }


            foreach (var createdProjectDataMailAddress in lSourceProjectDataMailAddresses)
            {
                // The parent ID is switched from the source employee row to its target row through
                // the mapping that the main import filled.
                if (EmployeeProjectDataMapping.Any() &&
                    EmployeeProjectDataMapping.ContainsKey(createdProjectDataMailAddress.EmployeeProjectDataID))
                {
                    createdProjectDataMailAddress.EmployeeProjectDataID =
                        EmployeeProjectDataMapping[createdProjectDataMailAddress.EmployeeProjectDataID];
                }

                createdProjectDataMailAddress.CreatedByID = aEnvironment.CurrentUser.UserID;
                createdProjectDataMailAddress.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                // Like the parent rows, DeletedByID is restamped only when the source address was
                // already marked deleted.
                if (createdProjectDataMailAddress.DeletedByID != null)
                {
                    createdProjectDataMailAddress.DeletedByID = aEnvironment.CurrentUser.UserID;
                }

                // Each source address is added as a new row. Its key is left as loaded and does
                // not go into any mapping.
                aWritingContext.EmployeeProjectDataMailAddresses.Add(createdProjectDataMailAddress);
            }


            // One save writes both the soft deletions and the new addresses. Detaching afterwards
            // leaves both contexts empty for the next import step.
            aWritingContext.ChangeTracker.DetectChanges();
            aWritingContext.SaveChanges();
            aWritingContext.DetachAll(true);
            lSourceProjectDataMailAddresses = null;
            aReadingContext.DetachAll(true);
        }
        catch (Exception)
        {
            aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_EmployeeProjectDataMailAddresses",
                "Error while importing EmployeeProjectData-MailAddresses.");
            throw;
        }
    }

    /// <summary>
    ///     Imports EmployeeProjectDataTelephones from PXCP-File into GartetixX-Database.
    /// </summary>
    /// <param name="aEnvironment"></param>
    /// <param name="aImportSourcePath"></param>
    /// <param name="aSourceEmployeeProjectDataIDs"></param>
    /// <param name="aReplaceAddresses"></param>
    /// <param name="aReadingContext"></param>
    /// <param name="aWritingContext"></param>
    public static void Import_Project_EmployeeProjectDataTelephones(CurrentUserEnvironment aEnvironment,
        string aImportSourcePath, IEnumerable<int> aSourceEmployeeProjectDataIDs, bool aReplaceAddresses,
        Entities aReadingContext, Entities aWritingContext)
    {
        try
        {
            aEnvironment.Log(ErrorLogLevel.Information, "GartetixXProjectImport",
                $"Importing EmployeeProjectData Telephones.");

            // Works like the mail-address import: untracked source telephones are loaded for the
            // given source employee rows, soft-deletion of target rows is optional, parent IDs are
            // remapped and each telephone is added as new.
            var lSourceProjectDataTelephones = aReadingContext.EmployeeProjectDataTelephones.AsNoTracking()
                .Where(x => aSourceEmployeeProjectDataIDs.Contains(x.EmployeeProjectDataID)).ToList();

            // Replacing flags the telephones of every mapped target employee row as deleted before
            // the source telephones are added, and both changes are saved together.
            if (aReplaceAddresses)
            {
                var lIDList = EmployeeProjectDataMapping.Values.ToList();
                aWritingContext.EmployeeProjectDataTelephones.Where(x => lIDList.Contains(x.EmployeeProjectDataID))
                    .ToList().ForEach(x => { x.IsDeleted = true; });
            }


            foreach (var createdProjectDataTelephone in lSourceProjectDataTelephones)
            {
                // The telephone's parent ID becomes the target employee row's ID when the mapping
                // has an entry for its source ID.
                if (EmployeeProjectDataMapping.Any() && EmployeeProjectDataMapping.ContainsKey(createdProjectDataTelephone
                        .EmployeeProjectDataID))
                {
                    createdProjectDataTelephone.EmployeeProjectDataID =
                        EmployeeProjectDataMapping[createdProjectDataTelephone.EmployeeProjectDataID];
                }

                createdProjectDataTelephone.CreatedByID = aEnvironment.CurrentUser.UserID;
                createdProjectDataTelephone.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                if (createdProjectDataTelephone.DeletedByID != null)
                {
                    createdProjectDataTelephone.DeletedByID = aEnvironment.CurrentUser.UserID;
                }

                // The telephone is added to the writing context as a new row, with its audit
                // fields set to the importing user.
                aWritingContext.EmployeeProjectDataTelephones.Add(createdProjectDataTelephone);
            }


            // Change detection picks up the IsDeleted flags on the loaded target telephones, and
            // one SaveChanges stores them with the new telephones.
            aWritingContext.ChangeTracker.DetectChanges();
            aWritingContext.SaveChanges();
            aWritingContext.DetachAll(true);
            lSourceProjectDataTelephones = null;
            aReadingContext.DetachAll(true);
        }
        catch (Exception)
        {
            // Logs the failure under this method's name and rethrows, so the caller of the main
            // import sees the failure.
            aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_EmployeeProjectDataTelephones",
                "Error while importing EmployeeProjectData-Telephones.");
            throw;
        }
    }

    #endregion
}
