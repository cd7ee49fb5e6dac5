using System.Collections.Generic;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        /// <summary>
        /// True while Import_OfflineMode_Start runs, so other parts of the program can tell that
        /// an offline import is in progress.
        /// </summary>
        public static bool ImportInProgress { get; private set; }

        /// <summary>
        /// Central report collection ID to its project ID, for the collections copied from the laptop.
        /// </summary>
        public static Dictionary<int, int> ReportCollectionIDs { get; private set; } = new Dictionary<int, int>();

        /// <summary>
        /// Central IDs of created report items whose crossed-through involved IDs are fixed up after
        /// the involved entities are imported.
        /// </summary>
        private static List<int> CreatedReportItemIDsWithCrossedInvolved = new List<int>();

        // Laptop-side ID (key) to central ID (value), filled by the import steps.
        private static Dictionary<int, int> AgendaMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> BinaryDocumentMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> BinaryImageMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> CompanyMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> CompanyProjectDataMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> DepartmentMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> EmployeeMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> EmployeeProjectDataGroupMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> EmployeeProjectDataMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> FolderMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> FunctionMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> ImageCollectionMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> ImageMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> InvolvedMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> MarkerMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> PlanCollectionMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> PlanMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> PlanVersionMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> ProjectHeaderFooterImageMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> ReportCollectionMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> ReportItemDocumentMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> RoleMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> TaskCommentMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> TaskItemPriorityMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> TaskItemStatusMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> TaskItemTypeMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> TextBlockTemplateMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> _reportStatusMapping = new Dictionary<int, int>();
    }
}
