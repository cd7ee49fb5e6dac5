/*
 * Copies plans, plan versions, their attribute values, image-collection links, and project QR
 * codes with their attribute values from an import database into the workspace database, using one
 * Entity Framework context to read and one to write. Each step reads source rows untracked,
 * rewrites foreign keys through the class's static source-to-new ID mappings, stamps the current
 * user into the audit fields, inserts and saves, then records the new IDs in its own mapping for
 * later steps. Order matters: plans are saved before their versions and attribute values, versions
 * before the default-version fix-up, and all of them before the image-collection links, because
 * each step reads mappings filled by the one before. Errors are logged and rethrown, and nothing
 * here undoes saves already made by earlier steps.
 */
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlServerCe;
using System.Linq;

namespace Gartetix.GartetixX.DataIO
{
    /// <summary>
    /// Object Imports related methods including Asset, Mapping, Plans and relevant controller
    /// for import process.
    /// </summary>
    public static partial class XControllerProjectImport
    {
        #region Import_Project_Plans -----------------------------------------------------------------

        /// <summary>
        /// Import related Plans/Maps from Import DB into the workspace DB
        /// </summary>
        public static void Import_Project_Plans(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourcePlanCollectionIDs, IEnumerable<int> aSourceImageCollectionIDs, Entities aReadingContext, Entities aWritingContext)
        {
            try {
                aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXProjectImport", "Importing Plans.");
                // All plans are loaded and then filtered in memory, so only plans whose
                // PlanCollectionID is in the requested set are copied; an empty set imports
                // nothing.
                List<Plan> ReferencingPlans = aReadingContext.Plans.AsNoTracking().ToList();
                ReferencingPlans.RemoveAll(x => !aSourcePlanCollectionIDs.Contains(x.PlanCollectionID));
                // Source keys are captured before saving because after SaveChanges the same
                // objects carry the store-generated keys of the workspace database; the two arrays
                // are later paired by position.
                int[] SourcePlanIDs = ReferencingPlans.Select(x => x.PlanID).ToArray();
                foreach (var Plan in ReferencingPlans) {
                    // If the collection has no mapping, the source PlanCollectionID is written
                    // unchanged.
                    if (PlanCollectionMapping.Any() && PlanCollectionMapping.ContainsKey(Plan.PlanCollectionID)) {
                        Plan.PlanCollectionID = PlanCollectionMapping[Plan.PlanCollectionID];
                    }
                    // Audit fields are reassigned to the importing user; DeletedByID is only
                    // overwritten when it is already set, so deleted plans stay deleted and live
                    // ones keep null.
                    Plan.CreatedByID =  aEnvironment.CurrentUser.UserID;
                    Plan.LastModifiedByID =  aEnvironment.CurrentUser.UserID;
                    if (Plan.DeletedByID != null) {
                        Plan.DeletedByID =  aEnvironment.CurrentUser.UserID;
                    }
                    aWritingContext.Plans.Add(Plan);
                }
                // A single save covers the whole batch; this is where the inserted objects receive
                // their new keys.
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();
                //Load the new Plans from Entities
                int[] NewPlanIDs = ReferencingPlans.Select(x => x.PlanID).ToArray();
                // Index i pairs a source key with the new key of the same object. For example,
                // source IDs [5, 9] saved as [101, 102] give 5→101 and 9→102.
                for (int i = 0; i < SourcePlanIDs.Length && i < NewPlanIDs.Length; i++) {
                    PlanMapping.Add(SourcePlanIDs[i], NewPlanIDs[i]);
                }
                ReferencingPlans = null;
                aReadingContext.DetachAll();
                // Versions and attribute values need PlanMapping, so they run only after it is
                // filled; both receive the source plan IDs because they filter rows of the import
                // database.
                Import_Project_PlanVersions(aEnvironment, aImportSourcePath, SourcePlanIDs, aReadingContext, aWritingContext);
                Import_Project_PlanAttributeValues(aEnvironment, aImportSourcePath, SourcePlanIDs, aReadingContext, aWritingContext);
                // The default version can only be remapped now, since PlanVersionMapping is filled
                // by the version import above; each plan is reloaded from the writing context and
                // saved one at a time.
                foreach (int existingPlanID in NewPlanIDs) {
                    var CurrentPlan = aWritingContext.Plans.FirstOrDefault(x => x.PlanID == existingPlanID);
                    // A default version without a mapping keeps its source ID.
                    if (PlanVersionMapping.Any() && PlanVersionMapping.ContainsKey(CurrentPlan.DefaultPlanVersionID)) {
                        CurrentPlan.DefaultPlanVersionID = PlanVersionMapping[CurrentPlan.DefaultPlanVersionID];
                    }
                    aWritingContext.ChangeTracker.DetectChanges();
                    aWritingContext.SaveChanges();
                }
                aWritingContext.DetachAll();
                // Image-collection links run last because they need PlanMapping and
                // ImageCollectionMapping; they read the import file directly rather than through
                // aReadingContext.
                Import_Project_ImageCollectionPlans(aEnvironment, aImportSourcePath, aSourceImageCollectionIDs, SourcePlanIDs, aWritingContext);
            }
            catch (Exception e) {
                aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_Plans", "Error while importing Plans.");
                // throw; rethrows the original exception with its stack trace, while the log entry
                // records only which step failed.
                throw;
            }
        }

        /// <summary>
        /// Import Project plan versions
        /// </summary>
        public static void Import_Project_PlanVersions(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourcePlanIDs, Entities aReadingContext, Entities aWritingContext)
        {
            try {
                aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXProjectImport", "Importing PlanVersions.");
                List<PlanVersion> ReferencingPlanVersions = aReadingContext.PlanVersions.AsNoTracking().ToList();
                // Only versions of the requested source plans are kept, filtered in memory after
                // all versions are loaded.
                ReferencingPlanVersions.RemoveAll(x => !aSourcePlanIDs.Contains(x.PlanID));
                // Versions without an image are dropped here, so the ?? 0 only satisfies the
                // nullable type and is never reached.
                IEnumerable<int> SourceBinaryImageIDs = ReferencingPlanVersions.Where(c => c.BinaryImageID != null).Select(c => c.BinaryImageID ?? 0);
                // Binary images are imported first so that BinaryImageMapping holds their new IDs
                // before the versions are rewritten below.
                Import_Project_BinaryImages(aEnvironment, aImportSourcePath, SourceBinaryImageIDs, aReadingContext, aWritingContext);
                int[] SourcePlanVersionIDs = ReferencingPlanVersions.Select(x => x.PlanVersionID).ToArray();
                foreach (var PlanVersion in ReferencingPlanVersions) {
                    // PlanID is remapped through the mapping that Import_Project_Plans filled just
                    // before calling this method.
                    if (PlanMapping.Any() && PlanMapping.ContainsKey(PlanVersion.PlanID)) {
                        PlanVersion.PlanID = PlanMapping[PlanVersion.PlanID];
                    }
                    // A version with no image, or with an image that has no mapping, keeps its
                    // BinaryImageID unchanged.
                    if (PlanVersion.BinaryImageID != null && BinaryImageMapping.Any() && BinaryImageMapping.ContainsKey((int)PlanVersion.BinaryImageID)) {
                        PlanVersion.BinaryImageID = BinaryImageMapping[(int)PlanVersion.BinaryImageID];
                    }
                    // The same audit rule as for plans applies: the creator and modifier become
                    // the importing user, and a deleter is replaced only if one is present.
                    PlanVersion.CreatedByID =  aEnvironment.CurrentUser.UserID;
                    PlanVersion.LastModifiedByID =  aEnvironment.CurrentUser.UserID;
                    if (PlanVersion.DeletedByID != null) {
                        PlanVersion.DeletedByID =  aEnvironment.CurrentUser.UserID;
                    }
                    aWritingContext.PlanVersions.Add(PlanVersion);
                }
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();
                //Load the new PlanVersions from Entities
                int[] NewPlanVersionIDs = ReferencingPlanVersions.Select(x => x.PlanVersionID).ToArray();
                // This uses the same positional pairing as for plans; the resulting
                // PlanVersionMapping is later used to fix each plan's DefaultPlanVersionID.
                for (int i = 0; i < SourcePlanVersionIDs.Length && i < NewPlanVersionIDs.Length; i++) {
                    PlanVersionMapping.Add(SourcePlanVersionIDs[i], NewPlanVersionIDs[i]);
                }
                ReferencingPlanVersions = null;
                aReadingContext.DetachAll();
                // Markers are imported with the source version IDs and can use PlanVersionMapping,
                // which is complete at this point.
                Import_Project_Markers(aEnvironment, aImportSourcePath, SourcePlanVersionIDs, aReadingContext, aWritingContext);
            }
            catch (Exception e) {
                aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_PlanVersions", "Error while importing PlanVersions.");
                throw;
            }
        }

        /// <summary>
        /// Import Plan's type attribute values with the new reference 
        /// </summary>
        public static void Import_Project_PlanAttributeValues(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourcePlanIDs, Entities aReadingContext, Entities aWritingContext)
        {
            try{
                aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXProjectImport", "Importing PlanAttributeValues.");
                // Values of Selection attributes are never copied; Attribute is included because
                // its data type decides how the value is rewritten below.
                List<PlanAttributeValue> ReferencingPlanAttributeValues = aReadingContext.PlanAttributeValues.AsNoTracking().Include(s => s.Attribute).Where(x => x.Attribute.AttributeDataType != AttributeDataType.Selection).ToList();  // Do not snclude selection
                // Filtering by source plan happens in memory after the query.
                ReferencingPlanAttributeValues.RemoveAll(x => !aSourcePlanIDs.Contains(x.PlanID));
                foreach (var PlanAttributeValue in ReferencingPlanAttributeValues) {
                    if (PlanMapping.Any() && PlanMapping.ContainsKey(PlanAttributeValue.PlanID)) {
                        PlanAttributeValue.PlanID = PlanMapping[PlanAttributeValue.PlanID];
                    }
                    // A value that parses as a mapped option ID is rewritten to the new option.
                    // For example, Value "17" with 17→42 in AttributeOptionMapping becomes "42"
                    // with AttributeOptionID 42. Any other value, such as plain text or a date,
                    // keeps its Value but has AttributeOptionID cleared. Option values skip this
                    // block when AttributeOptionMapping is empty and keep their source option ID.
                    if (PlanAttributeValue.Attribute.AttributeDataType == AttributeDataType.DateTime 
                        ||PlanAttributeValue.Attribute.AttributeDataType == AttributeDataType.Text
                        ||(PlanAttributeValue.Attribute.AttributeDataType == AttributeDataType.Option && AttributeOptionMapping.Any())) {
                        int SourceOptionID = 0;
                         if (int.TryParse(PlanAttributeValue.Value, out SourceOptionID) && AttributeOptionMapping.ContainsKey(SourceOptionID)) {
                            PlanAttributeValue.Value = AttributeOptionMapping[SourceOptionID].ToString();
                            PlanAttributeValue.AttributeOptionID = AttributeOptionMapping[SourceOptionID];
                        }
                        else {
                            PlanAttributeValue.AttributeOptionID = null;
                        }
                    }
                    PlanAttributeValue.CreatedByID =  aEnvironment.CurrentUser.UserID;
                    PlanAttributeValue.LastModifiedByID =  aEnvironment.CurrentUser.UserID;
                    if (PlanAttributeValue.DeletedByID != null) {
                        PlanAttributeValue.DeletedByID =  aEnvironment.CurrentUser.UserID;
                    }
                    // The data type checks above must run before this line, since they read the
                    // navigation that is cleared here.
                    PlanAttributeValue.Attribute = null; //Do not want this to get inserted again
                    // AttributeID is remapped only when a mapping exists; otherwise the source
                    // attribute ID is written.
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(PlanAttributeValue.AttributeID)) {
                        PlanAttributeValue.AttributeID = AttributeMapping[PlanAttributeValue.AttributeID];
                    }
                    aWritingContext.PlanAttributeValues.Add(PlanAttributeValue);
                }
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();
                aReadingContext.DetachAll();
            }
            catch (Exception e) {
                aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_PlanAttributeValues", "Error while importing PlanAttributeValues.");
                throw;
            }
        }

        /// <summary>
        /// Imports the plans in the imagecollectionplans
        /// </summary>
        public static void Import_Project_ImageCollectionPlans(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceImageCollectionIDs, IEnumerable<int> aSourcePlanIDs, Entities aWritingContext)
        {
            // Declared outside the try so that the catch can log its SQL text and dispose it.
            SqlCeCommand Command = null;
            try{
               aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXProjectImport", "Importing ImageCollection-Plans.");
                  // The import file is opened as a SQL Server Compact database with the export
                  // password, and the link table is read with plain ADO.NET instead of through an
                  // entity set.
                  var ImportConnectionString = new System.Data.SqlServerCe.SqlCeConnectionStringBuilder
                   {
                       Password = SqlConstants.ExportPassword,
                       DataSource = aImportSourcePath
                   };
                   using SqlCeConnection SourceConnection = new SqlCeConnection(ImportConnectionString.ConnectionString);
                   DataTable DataTable = new DataTable();
                   Command = new SqlCeCommand("", SourceConnection);
                   SourceConnection.Open();
                   Command.CommandText = "SELECT ImageCollection_ImageCollectionID, Plan_PlanID FROM ImageCollectionPlans";
                   // The whole table is copied into memory, so the connection can be closed before
                   // anything is inserted into the workspace database.
                   DataTable.Load(Command.ExecuteReader());
                   SourceConnection.Close();

                if (DataTable.Rows.Count > 0) {
                    foreach (DataRow DataRow in DataTable.AsEnumerable()) {
                        // Only links whose image collection and plan are both in the imported sets
                        // are copied; the casts assume both columns hold non-null integers.
                        if (DataRow != null && aSourceImageCollectionIDs.Contains((int)DataRow[0]) && aSourcePlanIDs.Contains((int)DataRow[1])) {
                            // IDs without a mapping are written as they appear in the source.
                            if (ImageCollectionMapping.Any() && ImageCollectionMapping.ContainsKey((int)DataRow[0])) {
                                DataRow[0] = ImageCollectionMapping[(int)DataRow[0]];
                            }
                            if (PlanMapping.Any() && PlanMapping.ContainsKey((int)DataRow[1])) {
                                DataRow[1] = PlanMapping[(int)DataRow[1]];
                            }
                            // ExecuteSqlCommand passes the {0} and {1} placeholders as parameters
                            // and runs the insert at once, outside the change tracker.
                            var Query = "INSERT INTO ImageCollectionPlans (ImageCollection_ImageCollectionID, Plan_PlanID) VALUES ({0}, {1})";
                            aWritingContext.Database.ExecuteSqlCommand(Query, DataRow[0], DataRow[1]);
                        }
                    }
                    // The inserts above have already been executed; this save only writes whatever
                    // the writing context still tracks.
                    aWritingContext.ChangeTracker.DetectChanges();
                    aWritingContext.SaveChanges();
                    aWritingContext.DetachAll();
                }
                else {
                    // An empty link table is logged with an empty message, and nothing is
                    // inserted.
                    aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXProjectImport.Import_Project_ImageCollectionPlans", "");
                }
              // The command is disposed both here and in the catch; the connection is disposed by
              // its using declaration when the try block ends.
              Command?.Dispose();
            }
            catch(Exception e) {
                aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_ImageCollectionPlans", "Error while inserting ImageCollectionPlan into Database. SQL: " + (Command != null ? Command.CommandText : "Could not create command"));
                Command?.Dispose();
                throw;
            }
        }

        #endregion

        #region Import_Project_QRCodes ----------------------------------------------------------------

        /// <summary>
        /// Import Project QRCodes
        /// </summary>
        public static void Import_Project_QRCodes(CurrentUserEnvironment aEnvironment, string aImportSourcePath, int aSourceProjectID, int aTargetProjectID, Entities aReadingContext, Entities aWritingContext)
        {
            try {
                aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXProjectImport", "Importing QRCodes.");
                // Unlike plans, QR codes are filtered by project in the query itself.
                List<QRCode> SourceQRCodes = aReadingContext.QRCodes.AsNoTracking().Where(x => x.ProjectID == aSourceProjectID).ToList();
                // Captured before saving, for positional pairing with the keys assigned by
                // SaveChanges.
                int[] SourceQRCodeIDs = SourceQRCodes.Select(x => x.QRCodeID).ToArray();
                foreach (var QRCode in SourceQRCodes) {
                    // Every copied code is moved to the target project.
                    QRCode.ProjectID = aTargetProjectID;
                    //Cleanup foreign keys
                    QRCode.CreatedByID = aEnvironment.CurrentUser.UserID;
                    QRCode.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    // Deleted QR codes stay deleted but are attributed to the importing user.
                    if (QRCode.DeletedByID != null) {
                        QRCode.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }
                    aWritingContext.QRCodes.Add(QRCode);
                }
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();
                //Load the new QRCodes from Entities
                int[] NewQRCodeIDs = SourceQRCodes.Select(x => x.QRCodeID).ToArray();
                // Keys are paired as for plans; QRCodeMapping is then used by the attribute value
                // import.
                for (int i = 0; i < SourceQRCodeIDs.Length && i < NewQRCodeIDs.Length; i++) {
                    QRCodeMapping.Add(SourceQRCodeIDs[i], NewQRCodeIDs[i]);
                }
                SourceQRCodes = null;
                aReadingContext.DetachAll();
                // Attribute values are filtered by source QR code IDs, so they must be given the
                // keys from before the save.
                Import_Project_QRCodeAttributeValues(aEnvironment, aImportSourcePath, SourceQRCodeIDs, aReadingContext, aWritingContext);
            }
            catch (Exception e) {
                aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_QRCodes", "Error while importing QRCodes.");
                throw;
            }
        }

        /// <summary>
        /// Import related QRCodeAttributeValues from Import DB into the workspace DB
        /// </summary>
        public static void Import_Project_QRCodeAttributeValues(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceQRCodeIDs, Entities aReadingContext, Entities aWritingContext)
        {
            try {
                aEnvironment.Log(ErrorLogLevel.Debug, "GartetixXProjectImport", "Importing QRCodeAttributeValues.");
                // This empty list is replaced by the query result on the next line.
                List<QRCodeAttributeValue> SourceQRCodeAttributeValues = new List<QRCodeAttributeValue>();
                // As for plan values, Selection attributes are excluded and Attribute is loaded
                // for its data type.
                SourceQRCodeAttributeValues = aReadingContext.QRCodeAttributeValues.AsNoTracking().Include(s => s.Attribute).Where(x => x.Attribute.AttributeDataType != AttributeDataType.Selection).ToList();  // Do not snclude selection
                // Filtering by source QR code happens in memory after the query.
                SourceQRCodeAttributeValues.RemoveAll(x => !aSourceQRCodeIDs.Contains(x.QRCodeID));
                foreach (var QRCodeAttributeValue in SourceQRCodeAttributeValues) {
                    if (QRCodeMapping.Any() && QRCodeMapping.ContainsKey(QRCodeAttributeValue.QRCodeID)) {
                        QRCodeAttributeValue.QRCodeID = QRCodeMapping[QRCodeAttributeValue.QRCodeID];
                    }
                    // This uses the same option rewriting as for plan attribute values: a Value
                    // that parses as a mapped option ID gets the new ID in both Value and
                    // AttributeOptionID, and anything else has AttributeOptionID cleared.
                    if (QRCodeAttributeValue.Attribute.AttributeDataType == AttributeDataType.DateTime
                        || QRCodeAttributeValue.Attribute.AttributeDataType == AttributeDataType.Text
                        || (QRCodeAttributeValue.Attribute.AttributeDataType == AttributeDataType.Option && AttributeOptionMapping.Any())) {
                        int SourceOptionID = 0;
                        if (int.TryParse(QRCodeAttributeValue.Value, out SourceOptionID) && AttributeOptionMapping.ContainsKey(SourceOptionID)) {
                            QRCodeAttributeValue.Value = AttributeOptionMapping[SourceOptionID].ToString();
                            QRCodeAttributeValue.AttributeOptionID = AttributeOptionMapping[SourceOptionID];
                        }
                        else {
                            QRCodeAttributeValue.AttributeOptionID = null;
                        }
                    }
                    QRCodeAttributeValue.CreatedByID = aEnvironment.CurrentUser.UserID;
                    QRCodeAttributeValue.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (QRCodeAttributeValue.DeletedByID != null) {
                        QRCodeAttributeValue.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }
                    // The data type checks above must run before this, since they read Attribute.
                    QRCodeAttributeValue.Attribute = null; //Do not want this to get inserted again
                    // AttributeID is remapped only when a mapping exists; otherwise the source
                    // attribute ID is kept.
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(QRCodeAttributeValue.AttributeID)) {
                        QRCodeAttributeValue.AttributeID = AttributeMapping[QRCodeAttributeValue.AttributeID];
                    }
                    aWritingContext.QRCodeAttributeValues.Add(QRCodeAttributeValue);
                }
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();
                aReadingContext.DetachAll();
            }
            catch (Exception e) {
                aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_QRCodeAttributeValues", "Error while importing QRCodeAttributeValues.");
                // The original exception is rethrown unchanged after logging.
                throw;
            }
        }

        #endregion
    }
}
