using System;
using System.Linq;
using Newtonsoft.Json;

namespace Gartetix.GartetixX.Data
{
    /// <summary>
    /// The locks this client holds. A database lists them in its settings: the IDs of the locked
    /// projects, folders and report collections as JSON arrays, and the Guid under which the lock
    /// rows are stored. Reading a database's lists remembers them as "my locks" until ClearLocks.
    /// </summary>
    public static class Lock
    {
        private const string ProjectLocksKey = "ProjectLocks";
        private const string FolderLocksKey = "FolderLocks";
        private const string ReportCollectionLocksKey = "ReportCollectionLocks";
        private const string LocksGuidKey = "LocksGuid";

        private static Guid _myLocksGuid = Guid.Empty;
        private static int[] _myProjectLocks = new int[0];
        private static int[] _myFolderLocks = new int[0];
        private static int[] _myReportCollectionLocks = new int[0];

        /// <summary>
        /// The settings row listing the locked project IDs, or null when there is none. With
        /// aCreateIfMissing an empty list is added to the context instead.
        /// </summary>
        public static Setting GetProjectLocks(Entities aContext, bool aCreateIfMissing)
        {
            Setting lSetting = GetLockSetting(aContext, ProjectLocksKey, aCreateIfMissing);
            _myProjectLocks = ReadIds(lSetting);
            return lSetting;
        }

        /// <summary>
        /// The settings row listing the locked folder IDs; see GetProjectLocks.
        /// </summary>
        public static Setting GetFolderLocks(Entities aContext, bool aCreateIfMissing)
        {
            Setting lSetting = GetLockSetting(aContext, FolderLocksKey, aCreateIfMissing);
            _myFolderLocks = ReadIds(lSetting);
            return lSetting;
        }

        /// <summary>
        /// The settings row listing the locked report collection IDs, or null when there is none.
        /// </summary>
        public static Setting GetReportCollectionLocks(Entities aContext)
        {
            Setting lSetting = GetLockSetting(aContext, ReportCollectionLocksKey, false);
            _myReportCollectionLocks = ReadIds(lSetting);
            return lSetting;
        }

        /// <summary>
        /// The Guid under which the context's locks are stored; Guid.Empty when it names none.
        /// </summary>
        public static Guid GetMyLocksGuid(Entities aContext)
        {
            Setting lSetting = GetLockSetting(aContext, LocksGuidKey, false);
            if (lSetting == null || !Guid.TryParse(lSetting.Value, out _myLocksGuid))
                _myLocksGuid = Guid.Empty;
            return _myLocksGuid;
        }

        /// <summary>
        /// Deletes my lock rows from the context and saves. A row is mine when its ID is in my
        /// lists and it is stored under my Guid or under Guid.Empty.
        /// </summary>
        public static void RemoveAllFromMyLocks(Entities aContext)
        {
            Guid lGuid = _myLocksGuid;
            int[] lProjects = _myProjectLocks;
            int[] lFolders = _myFolderLocks;
            int[] lReportCollections = _myReportCollectionLocks;
            aContext.ProjectLocks.RemoveRange(aContext.ProjectLocks.Where(s => lProjects.Contains(s.LockID) && (s.Guid == lGuid || s.Guid == Guid.Empty)));
            aContext.FolderLocks.RemoveRange(aContext.FolderLocks.Where(s => lFolders.Contains(s.LockID) && (s.Guid == lGuid || s.Guid == Guid.Empty)));
            aContext.ReportCollectionLocks.RemoveRange(aContext.ReportCollectionLocks.Where(s => lReportCollections.Contains(s.LockID) && (s.Guid == lGuid || s.Guid == Guid.Empty)));
            aContext.SaveChanges();
        }

        /// <summary>
        /// Forgets my locks.
        /// </summary>
        public static void ClearLocks()
        {
            _myLocksGuid = Guid.Empty;
            _myProjectLocks = new int[0];
            _myFolderLocks = new int[0];
            _myReportCollectionLocks = new int[0];
        }

        private static Setting GetLockSetting(Entities aContext, string aKey, bool aCreateIfMissing)
        {
            Setting lSetting = aContext.Settings.FirstOrDefault(s => s.SettingKey == aKey);
            if (lSetting == null && aCreateIfMissing)
            {
                lSetting = new Setting { SettingKey = aKey, Value = "[]", CreationDate = DateTime.Now, LastModifiedDate = DateTime.Now };
                aContext.Settings.Add(lSetting);
            }
            return lSetting;
        }

        /// <summary>
        /// The IDs a lock list setting holds; none for a missing setting.
        /// </summary>
        internal static int[] ReadIds(Setting aSetting)
        {
            return aSetting == null ? new int[0] : JsonConvert.DeserializeObject<int[]>(aSetting.Value);
        }
    }
}
