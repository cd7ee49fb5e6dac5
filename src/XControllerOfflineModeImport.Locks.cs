using System;
using System.Linq;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        /// <summary>
        /// Imports the general settings, which releases this laptop's locks in the stationary
        /// database (Import_LaptopMode_Settings), inside the open transaction. Returns the central
        /// ID of the project the laptop-mode licence was taken for: the first locked project, else
        /// the project of the first locked folder, else that of the first locked report
        /// collection; 0 when the laptop locked none.
        /// </summary>
        private static Int32 RemoveLocks_FromStationaryDB(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Info, "GartetixXExport.RemoveLocks_FromStationaryDB", "Started");

                Import_LaptopMode_Settings(aEnvironment, aReadingContext, aWritingContext);

                int[] lProjectIds = Lock.ReadIds(Lock.GetProjectLocks(aReadingContext, false));
                int[] lFolderIds = Lock.ReadIds(Lock.GetFolderLocks(aReadingContext, false));
                int[] lReportCollectionIds = Lock.ReadIds(Lock.GetReportCollectionLocks(aReadingContext));
                int[] lFolderIdsOfCollections = aReadingContext.ReportCollections.Where(s => lReportCollectionIds.Contains(s.ReportCollectionID)).Select(s => s.FolderID).ToArray();

                int lProjectId = lProjectIds.FirstOrDefault();
                if (lProjectId == 0)
                    lProjectId = aReadingContext.Folders.Where(s => lFolderIds.Contains(s.FolderID)).Select(s => s.ProjectID).FirstOrDefault();
                if (lProjectId == 0)
                    lProjectId = aReadingContext.Folders.Where(s => lFolderIdsOfCollections.Contains(s.FolderID)).Select(s => s.ProjectID).FirstOrDefault();

                return ProjectMapping.ContainsKey(lProjectId) ? ProjectMapping[lProjectId] : lProjectId;
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.RemoveLocks_FromStationaryDB", "Error while removing the locks.");
                throw;
            }
        }
    }
}
