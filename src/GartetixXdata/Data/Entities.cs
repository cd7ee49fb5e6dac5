/*
 * Sets up Entity Framework 6 for SQL Server Compact and defines the context every database of the
 * program is opened with. The DbConfigurationType attribute makes Entity Framework use
 * EntitiesConfiguration for this context, which registers the provider and turns off any database
 * initializer. The context takes a connection from its caller and exposes one DbSet per entity
 * type. OnModelCreating adds the mappings the conventions can't infer: shared-key lock rows, self
 * references, named link tables and three table names. Two helpers are meant for long runs:
 * DetachAll empties the change tracker, and CommitAndDispose saves and commits an open transaction
 * in one call.
 */
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.SqlServerCompact;
using System.Data.SqlServerCe;
using System.Linq;

namespace Gartetix.GartetixX.Data
{
    /// <summary>
    /// Registers the SQL Server Compact provider under its invariant name, as the program does.
    /// No database is created or migrated on open.
    /// </summary>
    public class EntitiesConfiguration : DbConfiguration
    {
        public EntitiesConfiguration()
        {
            // The factory and the services are registered under the same invariant name, so
            // connections and the provider services resolve through SQL Server Compact 4.0.
            SetProviderFactory("System.Data.SqlServerCe.4.0", SqlCeProviderFactory.Instance);
            SetProviderServices("System.Data.SqlServerCe.4.0", SqlCeProviderServices.Instance);
            // With no initializer, Entity Framework doesn't compare the model with the database. A
            // schema that differs from the classes only shows up as a failing SQL command when a
            // query or save touches the difference.
            SetDatabaseInitializer<Entities>(null);
        }
    }

    /// <summary>
    /// The program's data model. The stationary database, the laptop database and the export
    /// file all use it.
    /// </summary>
    [DbConfigurationType(typeof(EntitiesConfiguration))]
    public partial class Entities : DbContext
    {
        /// <summary>
        /// When aContextOwnsConnection is true, disposing the context also disposes the connection.
        /// When it is false, the caller keeps the connection and must close it itself.
        /// </summary>
        public Entities(DbConnection aConnection, bool aContextOwnsConnection)
            : base(aConnection, aContextOwnsConnection)
        {
        }

        /// <summary>
        /// Queries go through these property names. Table names come from the entity types by
        /// convention, unless OnModelCreating sets them, as it does for CompanyProjectData,
        /// EmployeeProjectData and ReportItemStatus.
        /// </summary>
        public DbSet<AgendaProjectData> AgendaProjectDatas { get; set; }
        public DbSet<AgendaTextBlock> AgendaTextBlocks { get; set; }
        public DbSet<Agenda> Agendas { get; set; }
        public DbSet<AttributeOption> AttributeOptions { get; set; }
        public DbSet<Attribute> Attributes { get; set; }
        public DbSet<BinaryDocument> BinaryDocuments { get; set; }
        public DbSet<BinaryImage> BinaryImages { get; set; }
        public DbSet<Chapter> Chapters { get; set; }
        public DbSet<Company> Companies { get; set; }
        public DbSet<CompanyAttributeValue> CompanyAttributeValues { get; set; }
        public DbSet<CompanyFunction> CompanyFunctions { get; set; }
        public DbSet<CompanyMailAddress> CompanyMailAddresses { get; set; }
        public DbSet<CompanyProjectData> CompanyProjectData { get; set; }
        public DbSet<CompanyProjectDataMailAddress> CompanyProjectDataMailAddresses { get; set; }
        public DbSet<CompanyProjectDataTelephone> CompanyProjectDataTelephones { get; set; }
        public DbSet<CompanyTelephone> CompanyTelephones { get; set; }
        public DbSet<Department> Departments { get; set; }
        public DbSet<DocumentTag> DocumentTags { get; set; }
        public DbSet<EmailDiagnosticDocumentAttachment> EmailDiagnosticDocumentAttachments { get; set; }
        public DbSet<EmailDiagnostic> EmailDiagnostics { get; set; }
        public DbSet<EmployeeAttributeValue> EmployeeAttributeValues { get; set; }
        public DbSet<EmployeeFunction> EmployeeFunctions { get; set; }
        public DbSet<EmployeeMailAddress> EmployeeMailAddresses { get; set; }
        public DbSet<EmployeeProjectData> EmployeeProjectData { get; set; }
        public DbSet<EmployeeProjectDataGroup> EmployeeProjectDataGroups { get; set; }
        public DbSet<EmployeeProjectDataMailAddress> EmployeeProjectDataMailAddresses { get; set; }
        public DbSet<EmployeeProjectDataTelephone> EmployeeProjectDataTelephones { get; set; }
        public DbSet<EmployeeTelephone> EmployeeTelephones { get; set; }
        public DbSet<Employee> Employees { get; set; }
        public DbSet<FolderAttributeValue> FolderAttributeValues { get; set; }
        public DbSet<FolderLock> FolderLocks { get; set; }
        public DbSet<Folder> Folders { get; set; }
        public DbSet<Function> Functions { get; set; }
        public DbSet<ImageAttributeValue> ImageAttributeValues { get; set; }
        public DbSet<ImageCollectionAttributeValue> ImageCollectionAttributeValues { get; set; }
        public DbSet<ImageCollection> ImageCollections { get; set; }
        public DbSet<Image> Images { get; set; }
        public DbSet<InvolvedEntity> InvolvedEntities { get; set; }
        public DbSet<MarkerAttributeValue> MarkerAttributeValues { get; set; }
        public DbSet<Marker> Markers { get; set; }
        public DbSet<ParticipantMailingItem> ParticipantMailingItems { get; set; }
        public DbSet<PlanAttributeValue> PlanAttributeValues { get; set; }
        public DbSet<PlanCollectionAttributeValue> PlanCollectionAttributeValues { get; set; }
        public DbSet<PlanCollection> PlanCollections { get; set; }
        public DbSet<PlanVersion> PlanVersions { get; set; }
        public DbSet<Plan> Plans { get; set; }
        public DbSet<ProjectAttributeValue> ProjectAttributeValues { get; set; }
        public DbSet<ProjectHeaderFooterImage> ProjectHeaderFooterImages { get; set; }
        public DbSet<ProjectLock> ProjectLocks { get; set; }
        public DbSet<Project> Projects { get; set; }
        public DbSet<QRCodeAttributeValue> QRCodeAttributeValues { get; set; }
        public DbSet<QRCode> QRCodes { get; set; }
        public DbSet<ReportAttributeValue> ReportAttributeValues { get; set; }
        public DbSet<ReportCollectionAttributeValue> ReportCollectionAttributeValues { get; set; }
        public DbSet<ReportCollectionDefaultAgendaTextblock> ReportCollectionDefaultAgendaTextblocks { get; set; }
        public DbSet<ReportCollectionDefaultMailTextblock> ReportCollectionDefaultMailTextblocks { get; set; }
        public DbSet<ReportCollectionDefaultTextblock> ReportCollectionDefaultTextblocks { get; set; }
        public DbSet<ReportCollectionHeaderFooterImage> ReportCollectionHeaderFooterImages { get; set; }
        public DbSet<ReportCollectionLock> ReportCollectionLocks { get; set; }
        public DbSet<ReportCollectionSetting> ReportCollectionSettings { get; set; }
        public DbSet<ReportCollection> ReportCollections { get; set; }
        public DbSet<ReportItemAttributeValue> ReportItemAttributeValues { get; set; }
        public DbSet<ReportItemComment> ReportItemComments { get; set; }
        public DbSet<ReportItemDocument> ReportItemDocuments { get; set; }
        public DbSet<ReportItemImage> ReportItemImages { get; set; }
        public DbSet<ReportItemLog> ReportItemLogs { get; set; }
        public DbSet<ReportItemStatus> ReportItemStatus { get; set; }
        public DbSet<ReportItem> ReportItems { get; set; }
        public DbSet<ReportStatus> ReportStatus { get; set; }
        public DbSet<ReportTextBlock> ReportTextBlocks { get; set; }
        public DbSet<Report> Reports { get; set; }
        public DbSet<SearchValue> SearchValues { get; set; }
        public DbSet<Setting> Settings { get; set; }
        public DbSet<TableUpgrade> TableUpgrades { get; set; }
        /// <summary>
        /// The task sets use shorter names than their types; TaskComments, for example, holds
        /// TaskItemComment rows.
        /// </summary>
        public DbSet<TaskItemComment> TaskComments { get; set; }
        public DbSet<TaskItemDocument> TaskDocuments { get; set; }
        public DbSet<TaskItemImage> TaskImages { get; set; }
        public DbSet<TaskItemInvolved> TaskInvolveds { get; set; }
        public DbSet<TaskItemPriority> TaskItemPriorities { get; set; }
        public DbSet<TaskItemStatus> TaskItemStatus { get; set; }
        public DbSet<TaskItemType> TaskItemTypes { get; set; }
        public DbSet<TaskItem> TaskItems { get; set; }
        public DbSet<TaskItemLog> TaskLogs { get; set; }
        public DbSet<TaskWatchItem> TaskWatchItems { get; set; }
        public DbSet<TemplateChapter> TemplateChapters { get; set; }
        public DbSet<TemplateHeaderFooter> TemplateHeaderFooter { get; set; }
        public DbSet<TemplateParticipant> TemplateParticipants { get; set; }
        public DbSet<TemplateReportCoreData> TemplateReportCoreData { get; set; }
        public DbSet<TemplateReportItemChain> TemplateReportItemChains { get; set; }
        public DbSet<TextBlockTemplate> TextBlockTemplates { get; set; }
        public DbSet<UserRightsSet> UserRightsSets { get; set; }
        public DbSet<UserSetting> UserSettings { get; set; }
        public DbSet<User> Users { get; set; }

        /// <summary>
        /// Entity Framework runs this once when it builds the model for the context type and then
        /// reuses the result, so a change here affects every Entities instance.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder aModelBuilder)
        {
            // A lock row is keyed by the ID of the record it locks.
            aModelBuilder.Entity<Project>().HasOptional(s => s.Lock).WithRequired();
            // WithRequired on the lock side makes the lock the dependent, sharing its key with the
            // folder. A folder therefore has at most one lock row, and that row can't exist
            // without the folder.
            aModelBuilder.Entity<Folder>().HasOptional(s => s.Lock).WithRequired();
            aModelBuilder.Entity<ReportCollection>().HasOptional(s => s.Lock).WithRequired();

            // WithMany() with no argument gives no navigation back. Several reports may name the
            // same predecessor, and a null PredecessorID means the report has none.
            aModelBuilder.Entity<Report>().HasOptional(s => s.Predecessor).WithMany().HasForeignKey(s => s.PredecessorID);
            // Report items follow the same rule as reports: PredecessorID is optional, there is no
            // navigation back, and many items may share one predecessor.
            aModelBuilder.Entity<ReportItem>().HasOptional(s => s.Predecessor).WithMany().HasForeignKey(s => s.PredecessorID);
            // Chapters form a tree: a null ParentChapterID marks a top-level chapter, and
            // ChildChapters is filled from the children's ParentChapterID.
            aModelBuilder.Entity<Chapter>().HasOptional(s => s.ParentChapter).WithMany(s => s.ChildChapters).HasForeignKey(s => s.ParentChapterID);

            // Link tables, named as the import SQL names them.
            aModelBuilder.Entity<Company>().HasMany(s => s.Departments).WithMany()
                .Map(m => m.ToTable("CompanyDepartments").MapLeftKey("Company_CompanyID").MapRightKey("Department_DepartmentID"));
            // The left key column points at the entity on which HasMany is called, here
            // Department, and the right key column at the collection's type. Swapping MapLeftKey
            // and MapRightKey would make each column refer to the other table.
            aModelBuilder.Entity<Department>().HasMany(s => s.CompanyProjectData).WithMany()
                .Map(m => m.ToTable("CompanyProjectDataDepartments").MapLeftKey("Department_DepartmentID").MapRightKey("CompanyProjectData_CompanyProjectDataID"));
            // Only EmployeeProjectData has a navigation for this link, so a group can't list its
            // members through the model.
            aModelBuilder.Entity<EmployeeProjectData>().HasMany(s => s.EmployeeProjectDataGroups).WithMany()
                .Map(m => m.ToTable("EmployeeProjectDataEmployeeProjectDataGroups").MapLeftKey("EmployeeProjectData_EmployeeProjectDataID").MapRightKey("EmployeeProjectDataGroup_EmployeeProjectDataGroupID"));
            // Plans of an image collection are linked only from the ImageCollection side; Plan has
            // no navigation back.
            aModelBuilder.Entity<ImageCollection>().HasMany(s => s.Plans).WithMany()
                .Map(m => m.ToTable("ImageCollectionPlans").MapLeftKey("ImageCollection_ImageCollectionID").MapRightKey("Plan_PlanID"));
            // TaskItem.Users is a many-to-many link with no navigation on User, so the tasks of a
            // user can only be found through a query that starts from TaskItems.
            aModelBuilder.Entity<TaskItem>().HasMany(s => s.Users).WithMany()
                .Map(m => m.ToTable("TaskItemUsers").MapLeftKey("TaskItem_TaskItemID").MapRightKey("User_UserID"));
            // Report items link to users the same way, in their own table.
            aModelBuilder.Entity<ReportItem>().HasMany(s => s.Users).WithMany()
                .Map(m => m.ToTable("ReportItemUsers").MapLeftKey("ReportItem_ReportItemID").MapRightKey("User_UserID"));

            // These explicit names replace the names Entity Framework would derive from the type
            // names.
            aModelBuilder.Entity<CompanyProjectData>().ToTable("CompanyProjectDatas");
            aModelBuilder.Entity<EmployeeProjectData>().ToTable("EmployeeProjectDatas");
            aModelBuilder.Entity<ReportItemStatus>().ToTable("ReportItemStatus");
        }

        /// <summary>
        /// Detaches every tracked entity. The objects keep their key values. With
        /// aCollectGarbage the memory they held is collected right away.
        /// </summary>
        public void DetachAll(bool aCollectGarbage = false)
        {
            // The entries are copied with ToList first because setting State changes the tracker
            // while its entries are being read. Detaching also drops any unsaved change: a
            // detached Added entity is never inserted.
            foreach (var lEntry in ChangeTracker.Entries().ToList())
                lEntry.State = EntityState.Detached;
            // GC.Collect only frees objects nothing else still references, such as detached
            // entities the caller has dropped.
            if (aCollectGarbage)
                GC.Collect();
        }

        /// <summary>
        /// Saves pending changes, commits the transaction and disposes it. The context stays open.
        /// </summary>
        public void CommitAndDispose(DbContextTransaction aTransaction)
        {
            // SaveChanges detects changes by itself only when automatic detection is on. The
            // explicit call makes changes to tracked entities count either way.
            ChangeTracker.DetectChanges();
            // If SaveChanges throws, neither the Commit nor the Dispose below runs, and the
            // transaction stays with the caller.
            SaveChanges();
            aTransaction.Commit();
            aTransaction.Dispose();
        }
    }
}
