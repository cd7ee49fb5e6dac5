/*
 * Entities for report collections, reports, report items, statuses, chapters, involved parties,
 * agendas, email diagnostics and templates. Report.CreateSuccessor queries the database for the
 * newest non-deleted report of a collection and adds a new report chained to it. The caller's
 * SaveChanges then writes that report. ReportItem keeps three sets of IDs in comma-separated
 * string columns and exposes each one as an unmapped HashSet that parses and rewrites the string.
 * ReportItemStatus keeps its colours as ARGB integers behind unmapped Color properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing;
using System.Linq;
using DevExpress.XtraRichEdit.API.Native;

namespace Gartetix.GartetixX.Data
{
    public class ReportCollection : EntityBase
    {
        public int ReportCollectionID { get; set; }

        /// <summary>
        /// Only reads ReportCollectionID. It has no setter and holds no value of its own.
        /// </summary>
        public int CollectionID => ReportCollectionID;

        public string CollectionLong { get; set; }

        public string CollectionShort { get; set; }

        public int FolderID { get; set; }

        public int? ReportItemTextblockForItemsThatAreNotRootID { get; set; }

        public int? ReportItemTextblockForRootID { get; set; }

        public virtual Folder Folder { get; set; }

        public virtual ReportCollectionLock Lock { get; set; }

        public virtual ICollection<Report> Reports { get; set; } = new List<Report>();
    }

    /// <summary>
    /// Its key is not generated by the database, so the code must set it to the collection's ID
    /// before the row is added. This allows one settings row at most per collection.
    /// </summary>
    public class ReportCollectionSetting : EntityBase
    {
        /// <summary>
        /// The ID of the report collection the settings belong to.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int ReportCollectionSettingID { get; set; }

        public string Font_TextAndHeader_FontName { get; set; }

        public float Font_TextAndHeader_Size { get; set; }

        public int NumberOfDigitsForReportItemCode { get; set; }

        public int? TemplateChapterID { get; set; }

        public int? TemplateHeaderFooterID { get; set; }

        public int? TemplateParticipantsID { get; set; }

        public int? TemplateReportCoreDataID { get; set; }

        public int? TemplateReportItemChainsID { get; set; }
    }

    public class ReportCollectionDefaultTextblock : EntityBase
    {
        public int ReportCollectionDefaultTextblockID { get; set; }

        public int ReportCollectionID { get; set; }

        public int TextBlockTemplateID { get; set; }
    }

    public class ReportCollectionDefaultMailTextblock : EntityBase
    {
        public int ReportCollectionDefaultMailTextblockID { get; set; }

        public int ReportCollectionID { get; set; }

        public int TextBlockTemplateID { get; set; }
    }

    public class ReportCollectionDefaultAgendaTextblock : EntityBase
    {
        public int ReportCollectionDefaultAgendaTextblockID { get; set; }

        public int ReportCollectionID { get; set; }

        public int TextBlockTemplateID { get; set; }
    }

    public class ReportCollectionHeaderFooterImage : EntityBase
    {
        public int ReportCollectionHeaderFooterImageID { get; set; }

        public int? BinaryImageID { get; set; }

        public int ReportCollectionID { get; set; }
    }

    public class Report : EntityBase
    {
        public int ReportID { get; set; }

        public int? AuthorID { get; set; }

        public int? CompanyID { get; set; }

        public int? FollowUpMeetingCompanyID { get; set; }

        public int? ITAuthorID { get; set; }

        public int? ITReleasedByID { get; set; }

        public int? ITSentByID { get; set; }

        public int? MeetingLeaderID { get; set; }

        public int? PredecessorID { get; set; }

        public string ReportCode { get; set; }

        public int ReportCollectionID { get; set; }

        public int? ReportStatusID { get; set; }

        public int? RootID { get; set; }

        public int? TaskItemID { get; set; }

        // Not virtual here, in ReportItem and in Chapter: project import adds these entities to the
        // main database while the export file's context tracks them, which a proxy would refuse.
        public Report Predecessor { get; set; }

        /// <summary>
        /// Not virtual, so Entity Framework does not lazy-load it. Unless the items are loaded with
        /// the report, this stays the empty list set here.
        /// </summary>
        public ICollection<ReportItem> ReportItems { get; set; } = new List<ReportItem>();

        /// <summary>
        /// Adds the next report of the collection to the context, as the successor of its latest
        /// report; the first report of a collection has no predecessor. The new report gets its ID
        /// on the next SaveChanges. Returns false when the collection does not exist. No report
        /// text is copied here, so aPosition is null.
        /// </summary>
        public static bool CreateSuccessor(CurrentUserEnvironment aEnvironment, int aReportCollectionID, Entities aContext, out Report aReport, out DocumentPosition aPosition)
        {
            // Both out values are set first because every return path must assign them, so a false
            // result leaves the caller with nulls.
            aReport = null;
            aPosition = null;
            // This check does not filter on IsDeleted, so a collection marked as deleted still
            // counts as existing.
            if (!aContext.ReportCollections.Any(s => s.ReportCollectionID == aReportCollectionID))
                return false;

            // The latest report is the one with the highest ReportID among those not marked
            // deleted. For example, with reports 10, 11 and a deleted 12, it is 11. This is null
            // when the collection has no such report.
            Report lLatest = aContext.Reports.Where(s => s.ReportCollectionID == aReportCollectionID && !s.IsDeleted).OrderByDescending(s => s.ReportID).FirstOrDefault();
            // RootID is the latest report's RootID, or the latest report's own ID when it has
            // none. For example, a first report 10 with no root gives a successor with
            // PredecessorID 10 and RootID 10. The next successor gets PredecessorID 11 and still
            // RootID 10. With no latest report, both stay null.
            aReport = new Report
            {
                ReportCollectionID = aReportCollectionID,
                PredecessorID = lLatest?.ReportID,
                RootID = lLatest?.RootID ?? lLatest?.ReportID,
                CreatedByID = aEnvironment.CurrentUserId,
                LastModifiedByID = aEnvironment.CurrentUserId,
                CreationDate = DateTime.Now,
                LastModifiedDate = DateTime.Now,
            };
            // The latest report is looked up in the database, not among tracked entities. Save
            // before creating another successor in the same collection, or both new reports get
            // the same predecessor.
            aContext.Reports.Add(aReport);
            return true;
        }
    }

    public class ReportStatus : EntityBase
    {
        public int ReportStatusID { get; set; }

        public int ReportCollectionID { get; set; }
    }

    public class ReportTextBlock : EntityBase
    {
        public int ReportTextBlockID { get; set; }

        public int ReportID { get; set; }

        public int TextBlockTemplateID { get; set; }
    }

    public class ReportItem : EntityBase
    {
        public int ReportItemID { get; set; }

        public int? ChapterID { get; set; }

        /// <summary>
        /// The getter parses the string column each time and returns a new set. Changing the
        /// returned set does not change the item, so assign the set back. For example, assigning
        /// {3, 7} stores "3,7" and an empty set stores "". Assigning null throws
        /// ArgumentNullException from string.Join.
        /// </summary>
        [NotMapped]
        public HashSet<int> HistoricInvolvedIdsToBeCrossedThroughDateTime
        {
            get => ToIdSet(HistoricInvolvedIdsToBeCrossedThroughDateTimeAsString);
            set => HistoricInvolvedIdsToBeCrossedThroughDateTimeAsString = string.Join(",", value);
        }

        /// <summary>
        /// Backing column for the set above, holding IDs as comma-separated text.
        /// </summary>
        public string HistoricInvolvedIdsToBeCrossedThroughDateTimeAsString { get; set; }

        /// <summary>
        /// Same string-backed scheme as above. Note that its column name differs in word order from
        /// the property name.
        /// </summary>
        [NotMapped]
        public HashSet<int> HistoricItemIdsNotToBePrinted
        {
            get => ToIdSet(HistoricItemIdsToNotBePrintedAsString);
            set => HistoricItemIdsToNotBePrintedAsString = string.Join(",", value);
        }

        public string HistoricItemIdsToNotBePrintedAsString { get; set; }

        /// <summary>
        /// Same string-backed scheme, stored in HistoricItemIdsToNotPrintImagesAsString.
        /// </summary>
        [NotMapped]
        public HashSet<int> HistoricItemIdsToNotPrintImages
        {
            get => ToIdSet(HistoricItemIdsToNotPrintImagesAsString);
            set => HistoricItemIdsToNotPrintImagesAsString = string.Join(",", value);
        }

        public string HistoricItemIdsToNotPrintImagesAsString { get; set; }

        public bool IsHistoryCompleted { get; set; }

        public bool IsRoot { get; set; }

        public int? ItemStatusID { get; set; }

        public int? ParentReportItemID { get; set; }

        public int? PredecessorID { get; set; }

        public int ReportID { get; set; }

        public string ReportItemCode { get; set; }

        public string ReportItemContentRTF { get; set; }

        public string ReportItemContentText { get; set; }

        public string ReportItemShort { get; set; }

        public int? RootID { get; set; }

        public string StatusText { get; set; }

        public int? TaskItemID { get; set; }

        public bool UseDayFormat { get; set; }

        public ReportItem Predecessor { get; set; }

        public ICollection<ReportItemAttributeValue> ReportItemAttributeValues { get; set; } = new List<ReportItemAttributeValue>();

        public ICollection<User> Users { get; set; } = new List<User>();

        /// <summary>
        /// Reads a comma-separated list of IDs as stored in the ...AsString columns.
        /// </summary>
        private static HashSet<int> ToIdSet(string aIds)
        {
            // Null reads as an empty set, and RemoveEmptyEntries skips blanks, so "" or ",," also
            // give an empty set. Duplicates collapse: "5,,5,8" gives {5, 8}. An entry that is not
            // an integer makes int.Parse throw FormatException.
            return new HashSet<int>((aIds ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse));
        }
    }

    public class ReportItemStatus : EntityBase
    {
        /// <summary>
        /// Needed because ItemStatusID does not follow the ReportItemStatusID or ID naming that
        /// Entity Framework would find as a key on its own.
        /// </summary>
        [Key]
        public int ItemStatusID { get; set; }

        public Alignment Alignment { get; set; }

        /// <summary>
        /// The colour is stored as a signed ARGB integer. For example, opaque red 0xFFFF0000 is
        /// stored as -65536.
        /// </summary>
        public int FontBackColorArgb { get; set; }

        [NotMapped]
        public Color FontBackColor
        {
            // FromArgb returns an unnamed colour, so it does not compare Equal to a named colour
            // like Color.Red even when the channels match. Compare ToArgb values instead.
            get => Color.FromArgb(FontBackColorArgb);
            set => FontBackColorArgb = value.ToArgb();
        }

        public int FontForeColorArgb { get; set; }

        [NotMapped]
        public Color FontForeColor
        {
            get => Color.FromArgb(FontForeColorArgb);
            set => FontForeColorArgb = value.ToArgb();
        }

        public string FontName { get; set; }

        public float FontSize { get; set; }

        public bool IsDefaultType { get; set; }

        public string ItemStatusDisplayName { get; set; }

        public string ItemStatusName { get; set; }

        /// <summary>
        /// Returns the display name unchanged; this property does no lookup of its own.
        /// </summary>
        public string LocalizedItemStatusName => ItemStatusDisplayName;

        public int ReportCollectionID { get; set; }

        public ReportItemStatusType StatusType { get; set; }
    }

    public class ReportItemComment : EntityBase
    {
        public int ReportItemCommentID { get; set; }

        public int ReportItemID { get; set; }
    }

    public class ReportItemDocument : DocumentBase
    {
        public int ReportItemDocumentID { get; set; }

        public int ReportItemID { get; set; }

        /// <summary>
        /// Supplies the key that DocumentBase code reads through ID.
        /// </summary>
        public override int ID => ReportItemDocumentID;
    }

    public class ReportItemImage : EntityBase
    {
        public int ReportItemImageID { get; set; }

        public int? BinaryImageID { get; set; }

        public int ReportItemID { get; set; }
    }

    public class ReportItemLog : EntityBase
    {
        public int ReportItemLogID { get; set; }

        public int ReportID { get; set; }

        public int ReportItemID { get; set; }
    }

    public class Chapter : EntityBase
    {
        public int ChapterID { get; set; }

        public string ChapterLong { get; set; }

        public string ChapterShort { get; set; }

        public int? ParentChapterID { get; set; }

        public int ReportCollectionID { get; set; }

        public int SortingNumber { get; set; }

        /// <summary>
        /// Starts empty and is filled only when the child chapters are loaded together with this
        /// chapter.
        /// </summary>
        public ICollection<Chapter> ChildChapters { get; set; } = new List<Chapter>();

        public Chapter ParentChapter { get; set; }
    }

    public class InvolvedEntity : EntityBase
    {
        public int InvolvedEntityID { get; set; }

        public int? CompanyProjectDataID { get; set; }

        public DateTime? DueDateIsToBe { get; set; }

        public int? EmployeeProjectDataGroupID { get; set; }

        public int? EmployeeProjectDataID { get; set; }

        public string InvolvedCompanyLong { get; set; }

        public string InvolvedLongName { get; set; }

        public string InvolvedMail { get; set; }

        public string InvolvedPhone { get; set; }

        public int ReportItemID { get; set; }

        public virtual EmployeeProjectData EmployeeProjectData { get; set; }
    }

    public class DocumentTag : EntityBase
    {
        public int DocumentTagID { get; set; }

        public int ReportCollectionID { get; set; }

        public int? ReportID { get; set; }
    }

    public class ParticipantMailingItem : EntityBase
    {
        public int ParticipantMailingItemID { get; set; }

        public int EmployeeProjectDataID { get; set; }

        public int ReportID { get; set; }

        public int? SubstituteEmployeeProjectDataID { get; set; }
    }

    public class Agenda : EntityBase
    {
        public int AgendaID { get; set; }

        public int? AgendaCompanyID { get; set; }

        public int ReportCollectionID { get; set; }

        public int? ReportID { get; set; }
    }

    public class AgendaProjectData : EntityBase
    {
        public int AgendaProjectDataID { get; set; }

        public int AgendaID { get; set; }

        public int EmployeeProjectDataID { get; set; }
    }

    public class AgendaTextBlock : EntityBase
    {
        public int AgendaTextBlockID { get; set; }

        public int AgendaID { get; set; }

        public int TextBlockTemplateID { get; set; }
    }

    /// <summary>
    /// Not an EntityBase, so diagnostic rows carry no audit or deletion columns.
    /// </summary>
    public class EmailDiagnostic
    {
        public int EmailDiagnosticID { get; set; }

        public int? AgendaID { get; set; }

        public int? ReportID { get; set; }

        public int UserID { get; set; }

        /// <summary>
        /// Starts as an empty list, so attachments can be added before the diagnostic is saved.
        /// </summary>
        public virtual ICollection<EmailDiagnosticDocumentAttachment> EmailDiagnosticDocumentAttachment { get; set; } = new List<EmailDiagnosticDocumentAttachment>();

        public virtual ICollection<EmailDiagnosticRecipient> EmailDiagnosticRecipients { get; set; } = new List<EmailDiagnosticRecipient>();
    }

    public class EmailDiagnosticDocumentAttachment
    {
        public int EmailDiagnosticDocumentAttachmentID { get; set; }

        public int? ReportItemDocumentID { get; set; }
    }

    public class EmailDiagnosticRecipient
    {
        public int EmailDiagnosticRecipientID { get; set; }

        public int? EmployeeProjectDataID { get; set; }
    }

    public class TemplateChapter
    {
        public int TemplateChapterID { get; set; }

        public bool DefaultTemplate { get; set; }
    }

    public class TemplateHeaderFooter
    {
        public int TemplateHeaderFooterID { get; set; }

        public bool DefaultTemplate { get; set; }
    }

    public class TemplateParticipant
    {
        public int TemplateParticipantID { get; set; }

        public bool DefaultTemplate { get; set; }
    }

    public class TemplateReportCoreData
    {
        public int TemplateReportCoreDataID { get; set; }

        public bool DefaultTemplate { get; set; }
    }

    public class TemplateReportItemChain
    {
        public int TemplateReportItemChainID { get; set; }

        public bool DefaultTemplate { get; set; }
    }
}
