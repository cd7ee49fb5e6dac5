/*
 * Copies project markers, marker attribute values, chapters, report item statuses and report
 * statuses from a reading Entity Framework context into a writing context, rewriting foreign keys
 * through shared static ID mappings. Each import loads a whole table and keeps only rows whose
 * parent key is in the given source ID set. It then remaps parent keys, stamps the current user as
 * creator, modifier and, for soft-deleted rows, deleter, and saves. Primary keys are captured
 * before and after SaveChanges and paired by list position to fill a mapping that later imports
 * read, so parents must be imported before their children. The marker import calls the attribute
 * value import itself once MarkerMapping is filled.
 */
using Microsoft.Data.SqlClient;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;

namespace Gartetix.GartetixX.DataIO
{
    /// <summary>
    /// Static class which implements the database operations to import project data
    /// </summary>
    public static partial class XControllerProjectImport
    {
        /// <summary>
        /// Imports the Marker.
        /// </summary>
        /// <param name="aEnvironment"> The current user environment.</param>
        /// <param name="aImportSourcePath"> The Marker file path.</param>
        /// <param name="aSourcePlanVersionIDs"> The source plan version primary key.</param>
        /// <param name="aReadingContext"> The entity framework context used for reading from the local database.</param>
        /// <param name="aWritingContext"> The entity framework context used for commiting changes to the local database.</param>
        public static void Import_Project_Markers(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourcePlanVersionIDs, Entities aReadingContext, Entities aWritingContext)
        {
            // Any failure is logged with this method's name and rethrown with throw;, which keeps
            // the original stack trace, so the caller still sees the exception and decides whether
            // the import stops.
            try
            {
                aEnvironment.Log(ErrorLogLevel.Always, "GartetixXProjectImport", string.Format("Importing Markers."));

                // AsNoTracking returns entities the reading context does not track, so the same
                // objects can be handed to the writing context with Add and inserted there as new
                // rows.
                List<Marker> vMarkers = aReadingContext.Markers.AsNoTracking().ToList();

                // Filtering happens in memory after the whole table is loaded, so only markers
                // whose plan version is in the requested source set remain.
                vMarkers.RemoveAll(x => !aSourcePlanVersionIDs.Contains(x.PlanVersionID));

                // Source keys are copied before saving because, for a store-generated key,
                // SaveChanges writes the new target key into MarkerID. The list is not reordered
                // afterwards, so position i in both arrays refers to the same marker.
                int[] vSourceMarkerIDs = (from x in vMarkers
                                          select x.MarkerID).ToArray();

                foreach (Marker vMarker in vMarkers)
                {
                    // A plan version with no mapping entry keeps its source ID.
                    if (PlanVersionMapping.Any() && PlanVersionMapping.ContainsKey(vMarker.PlanVersionID))
                    {
                        vMarker.PlanVersionID = PlanVersionMapping[vMarker.PlanVersionID];
                    }
                    // Audit columns are attributed to the importing user rather than kept from the
                    // source.
                    vMarker.CreatedByID = aEnvironment.CurrentUser.UserID;
                    vMarker.LastModifiedByID = aEnvironment.CurrentUser.UserID;

                    // Only rows that were soft-deleted in the source get a deleter; the null check
                    // leaves live rows live.
                    if (vMarker.DeletedByID != null)
                    {
                        vMarker.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }
                    aWritingContext.Markers.Add(vMarker);
                }
                // Forces change detection before saving, which matters if automatic change
                // detection is switched off on the writing context.
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                // The generated keys stay on the objects in vMarkers after the writing context is
                // detached, so they can still be read below.
                aWritingContext.DetachAll();

                int[] vTargetMarkerIDs = (from x in vMarkers
                                          select x.MarkerID).ToArray();

                // Both arrays come from the same list and so have equal length. For example,
                // source IDs {7, 9} saved as {101, 102} give MarkerMapping entries 7→101 and
                // 9→102.
                for (int i = 0; i < vSourceMarkerIDs.Length && i < vTargetMarkerIDs.Length; i++)
                {
                    MarkerMapping.Add(vSourceMarkerIDs[i], vTargetMarkerIDs[i]);
                }
                vMarkers = null;

                aReadingContext.DetachAll();

                // Attribute values are selected by source marker IDs because in the reading
                // context they still reference those; MarkerMapping, filled just above, translates
                // them, so this call must follow the mapping loop.
                Import_Project_MarkerAttributeValues(aEnvironment, aImportSourcePath, vSourceMarkerIDs, aReadingContext, aWritingContext);
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_Markers", "Error while importing Markers.");
                throw;
            }
        }

        /// <summary>
        /// Imports the Marker Attribute Values.
        /// </summary>
        /// <param name="aEnvironment"> The current user environment.</param>
        /// <param name="aImportSourcePath"> The Marker Attribute Value file path.</param>
        /// <param name="aSourceMarkerIDs"> The source Marker IDs.</param>
        /// <param name="aReadingContext"> The entity framework context used for reading from the local database.</param>
        /// <param name="aWritingContext"> The entity framework context used for commiting changes to the local database.</param>
        public static void Import_Project_MarkerAttributeValues(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceMarkerIDs, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {

                aEnvironment.Log(ErrorLogLevel.Always, "GartetixXProjectImport", string.Format("Importing MarkerAttributeValues."));

                // Attribute is included because the loop reads its data type. Values of
                // DocumentManager attributes are excluded in the query and are not imported here.
                List<MarkerAttributeValue> vMarkerAttributeValues = aReadingContext.MarkerAttributeValues.AsNoTracking().Include(s => s.Attribute).Where(x => x.Attribute.AttributeDataType != AttributeDataType.DocumentManager).ToList();

                vMarkerAttributeValues.RemoveAll(x => !aSourceMarkerIDs.Contains(x.MarkerID));

                foreach (MarkerAttributeValue vMarkerAttributeValue in vMarkerAttributeValues)
                {
                    // A marker ID with no mapping entry keeps its source value.
                    if (MarkerMapping.Any() && MarkerMapping.ContainsKey(vMarkerAttributeValue.MarkerID))
                    {
                        vMarkerAttributeValue.MarkerID = MarkerMapping[vMarkerAttributeValue.MarkerID];
                    }

                    // Single-choice and filter-choice values always go through option remapping;
                    // multi-choice values do so only when the option mapping has entries.
                    if (vMarkerAttributeValue.Attribute.AttributeDataType == AttributeDataType.DropDownSingle || vMarkerAttributeValue.Attribute.AttributeDataType == AttributeDataType.FilterChoice ||
                        (vMarkerAttributeValue.Attribute.AttributeDataType == AttributeDataType.DropDownMulti && AttributeOptionMapping.Any()))
                    {
                        int vSourceAttributeValue = 0;
                        // Value is expected to hold one option ID as text. For example, Value "17"
                        // with option mapping 17→42 becomes Value "42" and AttributeOptionID 42. A
                        // value that does not parse as an integer, such as a comma-separated list,
                        // or an unmapped option leaves Value unchanged and clears
                        // AttributeOptionID.
                        if (int.TryParse(vMarkerAttributeValue.Value, out vSourceAttributeValue) && AttributeOptionMapping.ContainsKey(vSourceAttributeValue))
                        {
                            vMarkerAttributeValue.Value = AttributeOptionMapping[vSourceAttributeValue].ToString();
                            vMarkerAttributeValue.AttributeOptionID = AttributeOptionMapping[vSourceAttributeValue];
                        }
                        else
                        {
                            vMarkerAttributeValue.AttributeOptionID = null;
                        }
                    }

                    vMarkerAttributeValue.CreatedByID = aEnvironment.CurrentUser.UserID;
                    vMarkerAttributeValue.LastModifiedByID = aEnvironment.CurrentUser.UserID;

                    if (vMarkerAttributeValue.DeletedByID != null)
                    {
                        vMarkerAttributeValue.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }

                    // Clearing the navigation property before Add stops Entity Framework from
                    // adding the loaded Attribute to the writing context as a new row along with
                    // the value, leaving AttributeID as the only link.
                    vMarkerAttributeValue.Attribute = null;

                    // The attribute ID is remapped after the navigation is cleared, so only this
                    // foreign key decides which target attribute the value points to.
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(vMarkerAttributeValue.AttributeID))
                    {
                        vMarkerAttributeValue.AttributeID = AttributeMapping[vMarkerAttributeValue.AttributeID];
                    }
                    aWritingContext.MarkerAttributeValues.Add(vMarkerAttributeValue);
                }
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();

                aReadingContext.DetachAll();
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_MarkerAttributeValues", "Error while importing MarkerAttributeValues.");
                throw;
            }
        }


        /// <summary>
        /// Imports the Chapter.
        /// </summary>
        /// <param name="aEnvironment"> The current user environment.</param>
        /// <param name="aImportSourcePath"> The Chapter file path.</param>
        /// <param name="aSourceReportCollectionIDs"> The source Report Collection ID.</param>
        /// <param name="aReadingContext"> The entity framework context used for reading from the local database.</param>
        /// <param name="aWritingContext"> The entity framework context used for commiting changes to the local database.</param>
        public static void Import_Project_Chapters(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceReportCollectionIDs, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Always, "GartetixXProjectImport", string.Format("Importing Chapters."));

                List<Chapter> vChapters = new List<Chapter>();

                // Unlike the other imports, chapters are loaded with tracking and with
                // ParentChapter, so parent and child objects in the list reference each other. Add
                // also adds entities reachable through navigation properties, so a chapter's
                // parent link travels with the object graph instead of a source key.
                vChapters = aReadingContext.Chapters.Include(c => c.ParentChapter).ToList();                

                vChapters.RemoveAll(x => !aSourceReportCollectionIDs.Contains(x.ReportCollectionID));

                foreach (Chapter vChapter in vChapters)
                {
                    // Report collections are remapped in a separate pass before the chapter keys
                    // are captured. The captured ChapterID values are unaffected because only
                    // ReportCollectionID changes here.
                    if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(vChapter.ReportCollectionID))
                    {
                        vChapter.ReportCollectionID = ReportCollectionMapping[vChapter.ReportCollectionID];
                    }
                }

                int[] vSourceChapterIDs = (from x in vChapters
                                           select x.ChapterID).ToArray();

                foreach (Chapter vChapter in vChapters)
                {
                    vChapter.CreatedByID = aEnvironment.CurrentUser.UserID;
                    vChapter.LastModifiedByID = aEnvironment.CurrentUser.UserID;

                    if (vChapter.DeletedByID != null)
                    {
                        vChapter.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }
                    aWritingContext.Chapters.Add(vChapter);
                }
                aWritingContext.ChangeTracker.DetectChanges();

                aWritingContext.SaveChanges();

                // These keys are read after SaveChanges and before the writing context is
                // detached. Pairing them by position with vSourceChapterIDs relies on vChapters
                // keeping its order.
                int[] vTargetChapterIDs = (from x in vChapters
                                           select x.ChapterID).ToArray();

                for (int i = 0; i < vSourceChapterIDs.Length && i < vTargetChapterIDs.Length; i++)
                {
                    ChapterMapping.Add(vSourceChapterIDs[i], vTargetChapterIDs[i]);
                }

                aWritingContext.DetachAll();
                vChapters = null;

                aReadingContext.DetachAll();
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_Chapters", "Error while importing Chapters.");
                throw;
            }
        }

        /// <summary>
        /// Imports the Report Item Status.
        /// </summary>
        /// <param name="aEnvironment"> The current user environment.</param>
        /// <param name="aImportSourcePath"> The Report Item Status file path.</param>
        /// <param name="aSourceReportCollectionIDs"> The source Report Collection IDs.</param>
        /// <param name="aReadingContext"> The entity framework context used for reading from the local database.</param>
        /// <param name="aWritingContext"> The entity framework context used for commiting changes to the local database.</param>
        public static void Import_Project_ReportItemStatus(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceReportCollectionIDs, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Always, "GartetixXProjectImport", string.Format("Importing ReportItemStatus."));

                List<ReportItemStatus> vReportItemStatus = new List<ReportItemStatus>();

                vReportItemStatus = aReadingContext.ReportItemStatus.AsNoTracking().ToList();

                vReportItemStatus.RemoveAll(x => !aSourceReportCollectionIDs.Contains(x.ReportCollectionID));

                // Item status keys are captured before saving so they can be paired by position
                // with the keys generated by SaveChanges.
                int[] vSourceItemStatusIDs = (from x in vReportItemStatus
                                              select x.ItemStatusID).ToArray();

                foreach (ReportItemStatus vReportItemStatu in vReportItemStatus)
                {
                    // A report collection without a mapping entry keeps its source ID.
                    if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(vReportItemStatu.ReportCollectionID))
                    {
                        vReportItemStatu.ReportCollectionID = ReportCollectionMapping[vReportItemStatu.ReportCollectionID];
                    }
                    vReportItemStatu.CreatedByID = aEnvironment.CurrentUser.UserID;
                    vReportItemStatu.LastModifiedByID = aEnvironment.CurrentUser.UserID;

                    // As with markers, only source rows that were soft-deleted get the importing
                    // user as deleter.
                    if (vReportItemStatu.DeletedByID != null)
                    {
                        vReportItemStatu.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }
                    aWritingContext.ReportItemStatus.Add(vReportItemStatu);
                }
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();

                int[] vTargetItemStatusIDs = (from x in vReportItemStatus
                                              select x.ItemStatusID).ToArray();

                for (int i = 0; i < vSourceItemStatusIDs.Length && i < vTargetItemStatusIDs.Length; i++)
                {
                    // ReportItemStatusMapping is filled here for imports that run later and
                    // reference item statuses by their source IDs.
                    ReportItemStatusMapping.Add(vSourceItemStatusIDs[i], vTargetItemStatusIDs[i]);
                }
                vReportItemStatus = null;

                aReadingContext.DetachAll();
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_ReportItemStatus", "Error while importing ReportItemStatus.");
                throw;
            }
        }

        /// <summary>
        /// Imports the Project Report Status.
        /// </summary>
        /// <param name="aEnvironment"> The current user environment.</param>
        /// <param name="aImportSourcePath"> The Project Report Status file path.</param>
        /// <param name="aSourceReportCollectionIDs"> The source Report Collection IDs.</param>
        /// <param name="aReadingContext"> The entity framework context used for reading from the local database.</param>
        /// <param name="aWritingContext"> The entity framework context used for commiting changes to the local database.</param>
        public static void Import_Project_ReportStatus(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceReportCollectionIDs, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Always, "GartetixXProjectImport", string.Format("Importing ReportStatus."));

                List<ReportStatus> vReportStatuses = new List<ReportStatus>();

                // AsNoTracking lets these objects be added to the writing context as new rows
                // without first being detached from the reading context.
                vReportStatuses = aReadingContext.ReportStatus.AsNoTracking().ToList();

                vReportStatuses.RemoveAll(x => !aSourceReportCollectionIDs.Contains(x.ReportCollectionID));

                // Keys are taken before SaveChanges because afterwards ReportStatusID holds the
                // target key.
                int[] vSourceReportStatusIDs = (from x in vReportStatuses
                                                select x.ReportStatusID).ToArray();

                foreach (ReportStatus vReportStatus in vReportStatuses)
                {
                    if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(vReportStatus.ReportCollectionID))
                    {
                        vReportStatus.ReportCollectionID = ReportCollectionMapping[vReportStatus.ReportCollectionID];
                    }
                    vReportStatus.CreatedByID = aEnvironment.CurrentUser.UserID;
                    vReportStatus.LastModifiedByID = aEnvironment.CurrentUser.UserID;

                    if (vReportStatus.DeletedByID != null)
                    {
                        vReportStatus.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }
                    aWritingContext.ReportStatus.Add(vReportStatus);
                }
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();

                int[] vTargetReportStatusIDs = (from x in vReportStatuses
                                                select x.ReportStatusID).ToArray();

                // Fills _reportStatusMapping by position. For example, source IDs {3, 4} saved as
                // {55, 56} map 3→55 and 4→56.
                for (int i = 0; i < vSourceReportStatusIDs.Length && i < vTargetReportStatusIDs.Length; i++)
                {
                    _reportStatusMapping.Add(vSourceReportStatusIDs[i], vTargetReportStatusIDs[i]);
                }
                vReportStatuses = null;

                aReadingContext.DetachAll();
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_ReportStatus", "Error while importing ReportStatus.");
                throw;
            }
        }

    }
}
