/*
 * Holds the state of a project import as static members of the partial XControllerProjectImport: a
 * progress flag, the target and source project, the report collections created, and one dictionary
 * per kind of record that turns a source row's ID into the ID of its copy. Being static, each
 * member has a single copy for the whole process, so all import steps of the class read and write
 * the same maps, and a lookup finds a source ID only after the step that fills that map has run.
 * The public properties have private setters, so other code can read the import's state but not
 * change it. These members are separate from the like-named ones of XControllerOfflineModeImport,
 * and an entry added in one class is not seen by the other.
 */
using System.Collections.Generic;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerProjectImport
    {
        /// <summary>
        /// True while Import_Project_Start runs.
        /// </summary>
        public static bool ImportInProgress { get; private set; }

        /// <summary>
        /// ID of the target project of the running import.
        /// </summary>
        public static int ProjectID { get; private set; }

        /// <summary>
        /// ProjectNumber of the source project of the running import.
        /// </summary>
        public static int OldSourceProjectId { get; private set; }

        /// <summary>
        /// IDs of the report collections created by the last import.
        /// </summary>
        public static List<int> ReportCollectionIDs { get; private set; } = new List<int>();

        // Source ID (key) to target ID (value), filled by the import steps.
        private static Dictionary<int, int> AgendaMapping = new Dictionary<int, int>();
        /// <summary>
        /// Each source ID maps to one target ID. Dictionary.Add throws ArgumentException for a key
        /// that is already present, while the indexer replaces the old value.
        /// </summary>
        private static Dictionary<int, int> BinaryDocumentMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> BinaryImageMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> ChapterMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> DepartmentMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> EmployeeProjectDataGroupMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> FolderMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> FunctionMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> ImageCollectionMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> ImageMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> InvolvedMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> MarkerMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> ParticipantMailingItemMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> PlanCollectionMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> PlanMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> PlanVersionMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> QRCodeMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> ReportItemImageMapping = new Dictionary<int, int>();
        /// <summary>
        /// For example, a source report item 12 that is copied as target row 57 is held as the
        /// entry 12 to 57, so a later lookup of 12 gives 57.
        /// </summary>
        private static Dictionary<int, int> ReportItemMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> ReportItemStatusMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> TaskCommentMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> TaskItemPriorityMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> TaskItemStatusMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> TaskItemTypeMapping = new Dictionary<int, int>();

        // Read by the template fallback of report collection settings; no step fills them.
        private static Dictionary<int, int> TemplateChapterMapping = new Dictionary<int, int>();
        /// <summary>
        /// Like TemplateChapterMapping above, these start empty, so ContainsKey and TryGetValue
        /// find no entry and a read through the indexer throws KeyNotFoundException.
        /// </summary>
        private static Dictionary<int, int> TemplateHeaderFooterMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> TemplateParticipantsMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> TemplateReportCoreDataMapping = new Dictionary<int, int>();
        private static Dictionary<int, int> TemplateReportItemChainsMapping = new Dictionary<int, int>();
    }
}
