/*
 * Copies report item documents recorded in an offline laptop database into the target database. It
 * then removes target documents that belong to affected report items but are gone from the laptop
 * copy, and records old-to-new document IDs. Rows are read without tracking from the reading
 * context and added or attached to the writing context. Foreign keys are translated through
 * ReportItemMapping, BinaryDocumentMapping and UserMapping, and any ID not found in a mapping is
 * kept unchanged. ReportItemDocumentMapping is filled only after the single SaveChanges succeeds.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX.DataIO;
#nullable disable

public static partial class XControllerOfflineModeImport {
    /// <summary>
    /// Statements run on the writing context's connection and current transaction, so all changes
    /// belong to that transaction.
    /// </summary>
    private static void Import_LaptopMode_ReportItemDocuments(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext) {
      try {
        aEnvironment.Log(ErrorLogLevel.Trace, "GartetixXExport." + nameof (Import_LaptopMode_ReportItemDocuments), "Started");

        // No tracking lets these same objects be attached to the writing context without also
        // being tracked by the reading context.
        List<ReportItemDocument> documentstocreate = aReadingContext.ReportItemDocuments.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
        List<ReportItemDocument> documentstochange = aReadingContext.ReportItemDocuments.AsNoTracking().Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();

        // Laptop IDs are captured before SaveChanges, because a database-generated key would be
        // written back into these same objects after insertion.
        int[] lCurrentReportItemDocumentIDs = documentstocreate.Select(x => x.ReportItemDocumentID).ToArray();

        // New rows get their report item, binary document and user references rewritten to target
        // IDs before insertion.
        foreach (ReportItemDocument lReportItemDocument in documentstocreate) {
          if (ReportItemMapping.Any() && ReportItemMapping.ContainsKey(lReportItemDocument.ReportItemID)) {
            lReportItemDocument.ReportItemID = ReportItemMapping[lReportItemDocument.ReportItemID];
          }
          if (lReportItemDocument.BinaryDocumentID.HasValue && BinaryDocumentMapping.Any() && BinaryDocumentMapping.ContainsKey(lReportItemDocument.BinaryDocumentID.Value)) {
            lReportItemDocument.BinaryDocumentID = BinaryDocumentMapping[lReportItemDocument.BinaryDocumentID.Value];
          }
          if (lReportItemDocument.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportItemDocument.CreatedByID.Value)) {
            lReportItemDocument.CreatedByID = UserMapping[lReportItemDocument.CreatedByID.Value];
          }
          if (lReportItemDocument.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportItemDocument.LastModifiedByID.Value)) {
            lReportItemDocument.LastModifiedByID = UserMapping[lReportItemDocument.LastModifiedByID.Value];
          }
          if (lReportItemDocument.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportItemDocument.DeletedByID.Value)) {
            lReportItemDocument.DeletedByID = UserMapping[lReportItemDocument.DeletedByID.Value];
          }
          aWritingContext.ReportItemDocuments.Add(lReportItemDocument);
          aWritingContext.Entry(lReportItemDocument).State = EntityState.Added;
        }
        // Changed rows keep their own ID, since they already exist in the target, and only their
        // references are remapped.
        foreach (ReportItemDocument lReportItemDocument in documentstochange) {
          if (ReportItemMapping.Any() && ReportItemMapping.ContainsKey(lReportItemDocument.ReportItemID)) {
            lReportItemDocument.ReportItemID = ReportItemMapping[lReportItemDocument.ReportItemID];
          }
          if (lReportItemDocument.BinaryDocumentID.HasValue && BinaryDocumentMapping.Any() && BinaryDocumentMapping.ContainsKey(lReportItemDocument.BinaryDocumentID.Value)) {
            lReportItemDocument.BinaryDocumentID = BinaryDocumentMapping[lReportItemDocument.BinaryDocumentID.Value];
          }
          if (lReportItemDocument.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportItemDocument.CreatedByID.Value)) {
            lReportItemDocument.CreatedByID = UserMapping[lReportItemDocument.CreatedByID.Value];
          }
          if (lReportItemDocument.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportItemDocument.LastModifiedByID.Value)) {
            lReportItemDocument.LastModifiedByID = UserMapping[lReportItemDocument.LastModifiedByID.Value];
          }
          if (lReportItemDocument.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lReportItemDocument.DeletedByID.Value)) {
            lReportItemDocument.DeletedByID = UserMapping[lReportItemDocument.DeletedByID.Value];
          }
          aWritingContext.ReportItemDocuments.Attach(lReportItemDocument);
          // Modified state makes SaveChanges update every column from the laptop copy.
          aWritingContext.Entry(lReportItemDocument).State = EntityState.Modified;
        }

        // The affected report items are expressed in target IDs. Changed items keep their IDs,
        // while created items are translated, and those without a mapping entry are dropped.
        List<int> lCreatedReportItemIDs = aReadingContext.ReportItems.Where(s => s.CreatedInLaptopMode).Select(ri => ri.ReportItemID).ToList();
        List<int> lAffectedReportItemIDs = aReadingContext.ReportItems.Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).Select(ri => ri.ReportItemID).ToList();
        foreach (int lReportItemID in lCreatedReportItemIDs) {
          if (ReportItemMapping.Any() && ReportItemMapping.ContainsKey(lReportItemID)) {
            lAffectedReportItemIDs.Add(ReportItemMapping[lReportItemID]);
          }
        }

        // The ID list goes into the SearchValues table under a fresh Guid, so one query can filter
        // by many IDs without mixing with other sessions' rows.
        Guid SessionID = Guid.NewGuid();
        SearchValue.InsertData(SessionID, lAffectedReportItemIDs, aWritingContext.Database.Connection, aWritingContext.Database.CurrentTransaction);
        IQueryable<int> searchvalues = aWritingContext.SearchValues.Where(sv => sv.Guid == SessionID).Select(sv => sv.IntValue);
        // ToList runs the query before the search rows are deleted. Documents added above are not
        // yet saved, so only rows already in the target are returned.
        List<int> lReportItemDocumentIDs = aWritingContext.ReportItemDocuments.Where(ri => searchvalues.Contains(ri.ReportItemID)).Select(ri => ri.ReportItemDocumentID).ToList();
        SearchValue.DeleteData(SessionID, aWritingContext.Database.Connection, aWritingContext.Database.CurrentTransaction);

        foreach (int lCurrentReportItemDocumentID in lReportItemDocumentIDs) {
          // A target document that is missing from the laptop database is treated as deleted
          // offline.
          if (!aReadingContext.ReportItemDocuments.Any(ri => ri.ReportItemDocumentID == lCurrentReportItemDocumentID)) {
            ReportItemDocument lReportItemDocument = aWritingContext.ReportItemDocuments.FirstOrDefault(ri => ri.ReportItemDocumentID == lCurrentReportItemDocumentID);
            if (lReportItemDocument != null) {
              XControllerDelete.DeleteEntity(aEnvironment, lReportItemDocument, aWritingContext, true, true, false);
            }
            // Attachments pointing at the removed document get a null reference instead, so none
            // refer to a deleted row.
            foreach (EmailDiagnosticDocumentAttachment emailDiagnosticDocumentAttachment in aWritingContext.EmailDiagnosticDocumentAttachments.Where(s => s.ReportItemDocumentID == lCurrentReportItemDocumentID).ToList()) {
              emailDiagnosticDocumentAttachment.ReportItemDocumentID = new int?();
              aWritingContext.Entry(emailDiagnosticDocumentAttachment).State = EntityState.Modified;
            }
          }
        }
        // Inserts, updates, deletions and attachment changes are all written in this one call.
        aWritingContext.SaveChanges();
        int[] newIDs = documentstocreate.Select(x => x.ReportItemDocumentID).ToArray();
        // Old and new IDs are paired by position, because documentstocreate keeps its order.
        // Example: laptop IDs 5 and 6 stored as 120 and 121 give 5→120 and 6→121. Dictionary Add
        // throws on a repeated key.
        for (int i = 0; i < lCurrentReportItemDocumentIDs.Length && i < newIDs.Length; i++) {
          ReportItemDocumentMapping.Add(lCurrentReportItemDocumentIDs[i], newIDs[i]);
        }
      }
      catch (Exception) {
        // The error is logged and rethrown unchanged, so callers still see the original exception.
        aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport." + nameof (Import_LaptopMode_ReportItemDocuments), "Error while importing ReportItemDocuments.");
        throw;
      }
    }
  }
