/*
 * Runs one command-line job against the stationary database as a named user, and returns an exit
 * code: 2 for a usage or command error, 1 when the job throws and 0 otherwise. Main first points
 * the settings manager at the file in args[0], then opens a context just long enough to find or
 * create the user named in args[1]. It stores that user in RightsManager.UserEnvironment, which
 * outlives the context. It then dispatches on args[2] to one import or export controller and
 * passes each the same environment. The job's own arguments start at args[3].
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.DataIO;

namespace Gartetix.GartetixX.Example
{
    /// <summary>
    /// Does the desktop program's part: reads the settings file, signs the user in on the
    /// stationary database it names (creating both on first use) and runs the job named on the
    /// command line.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Three arguments are enough to get past this check. A command that then reads a
            // missing argument, such as "offline-import" given without a file, throws
            // IndexOutOfRangeException inside the try below and exits with 1 instead of 2.
            if (args.Length < 3)
            {
                Console.WriteLine("usage: Example.exe <settings.json> <user name> <command> [arguments]");
                Console.WriteLine("  offline-import <laptop.sdf>");
                Console.WriteLine("  project-import <export.sdf> <source project ID> <import type> [<target project ID>]");
                Console.WriteLine("  report-items <project ID> <items.xlsx> <sheet> <id-list.xlsx> <sheet>");
                Console.WriteLine("  site-inspection <report collection ID> <template.docx> <report.docx>");
                return 2;
            }

            // This is set before anything else runs, including the first call to
            // CurrentState.GetDefaultEntities.
            SettingsManager.SettingsFilePath = args[0];
            using (Entities lContext = CurrentState.GetDefaultEntities(true))
            {
                string lUserName = args[1];
                // The user is the first row whose UserName equals args[1] as the database compares
                // it. If several rows share a name, only one of them is used.
                User lUser = lContext.Users.FirstOrDefault(s => s.UserName == lUserName);
                if (lUser == null)
                {
                    lUser = new User { UserName = lUserName };
                    lContext.Users.Add(lUser);
                    // Saving at once gives the new user its key.
                    // CurrentUserEnvironment.CurrentUserId reads UserID later, after this context
                    // has been disposed.
                    lContext.SaveChanges();
                }
                // The environment keeps the User object after the using block ends. Later code
                // reads the object's loaded values and not a live context.
                RightsManager.UserEnvironment = new CurrentUserEnvironment(lUser);
            }
            CurrentUserEnvironment lEnvironment = RightsManager.UserEnvironment;

            // A job that throws ends the run with its message in one line.
            try
            {
                switch (args[2])
                {
                    case "offline-import":
                        // The laptop database path is made absolute against the current directory.
                        // The output is the result value followed by the returned IDs, or by
                        // nothing when Item2 is null, for example "Imported: 3, 7".
                        Tuple<OfflineModeImportReturnValue, int[]> lResult = XControllerOfflineModeImport.Import_OfflineMode_Start(lEnvironment, Path.GetFullPath(args[3]));
                        Console.WriteLine($"{lResult.Item1}: {string.Join(", ", lResult.Item2 ?? new int[0])}");
                        return 0;
                    case "project-import":
                        // Imports every folder, report collection and image collection of the source project.
                        int lSourceProjectId = int.Parse(args[4]);
                        // The lists start empty, so when Get_Import_Enitites returns null the
                        // import still runs, with no folders or collections selected.
                        List<int> lFolderIds = new List<int>(), lCollectionIds = new List<int>(), lImageCollectionIds = new List<int>();
                        // A null context is allowed here: a using statement skips Dispose for
                        // null, and the if below skips the queries.
                        using (Entities lExport = XControllerProjectImport.Get_Import_Enitites(args[3]))
                            if (lExport != null)
                            {
                                // The folders come from the export file, not the stationary
                                // database. For source project 5 with folders 10 and 11, the two
                                // queries below select the collections whose FolderID is 10 or 11.
                                lFolderIds = lExport.Folders.Where(s => s.ProjectID == lSourceProjectId).Select(s => s.FolderID).ToList();
                                lCollectionIds = lExport.ReportCollections.Where(s => lFolderIds.Contains(s.FolderID)).Select(s => s.ReportCollectionID).ToList();
                                lImageCollectionIds = lExport.ImageCollections.Where(s => lFolderIds.Contains(s.FolderID)).Select(s => s.ImageCollectionID).ToList();
                            }
                        // Enum.Parse accepts a member name such as "Update" or its number as text,
                        // and throws ArgumentException for anything else, which exits with 1. The
                        // target project ID is read only when a seventh argument is present, and
                        // null is passed otherwise.
                        bool lImported = XControllerProjectImport.Import_Project_Start(lEnvironment, lSourceProjectId, lFolderIds, lCollectionIds, lImageCollectionIds, args[3],
                            (ProjectImport_Type)Enum.Parse(typeof(ProjectImport_Type), args[5]), out int[] lProjectIds, args.Length > 6 ? int.Parse(args[6]) : (int?)null);
                        Console.WriteLine($"{lImported}: {string.Join(", ", lProjectIds ?? new int[0])}");
                        return 0;
                    case "report-items":
                        CustomReportItemImportFromExcel lImport = new CustomReportItemImportFromExcel();
                        // The arguments in order are the project ID, the items workbook and its
                        // sheet name, then the ID-list workbook and its sheet name.
                        bool lItemsImported = lImport.PerformReportItemImport(lEnvironment, int.Parse(args[3]), args[4], args[5], args[6], args[7]);
                        lImport.Dispose();
                        Console.WriteLine(lItemsImported ? "Imported" : "Not imported");
                        return 0;
                    case "site-inspection":
                        using (Entities lContext = CurrentState.GetDefaultEntities(false))
                        {
                            // The data is built for the report collection whose ID is in args[3].
                            // Only its MakroList is used, to fill the fields of the template
                            // args[4] into the output file args[5].
                            bool lWritten = XControllerOfficeExport.FillWordFields(args[4], SELRAZO_Reporting.GetSELRAZOSiteInspectionData(lEnvironment, lContext, int.Parse(args[3])).MakroList, args[5]);
                            Console.WriteLine(lWritten ? "written " + args[5] : "not written");
                        }
                        return 0;
                    default:
                        Console.WriteLine("unknown command " + args[2]);
                        // An unknown command gives the same exit code as too few arguments.
                        return 2;
                }
            }
            catch (Exception lEx)
            {
                // Only the exception message is printed; the stack trace and any inner exceptions
                // are not.
                Console.WriteLine(lEx.Message);
                return 1;
            }
        }
    }
}
