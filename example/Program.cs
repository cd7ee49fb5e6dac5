using System;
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
            if (args.Length < 3)
            {
                Console.WriteLine("usage: Example.exe <settings.json> <user name> <command> [arguments]");
                Console.WriteLine("  offline-import <laptop.sdf>");
                Console.WriteLine("  report-items <project ID> <items.xlsx> <sheet> <id-list.xlsx> <sheet>");
                return 2;
            }

            SettingsManager.SettingsFilePath = args[0];
            using (Entities lContext = CurrentState.GetDefaultEntities(true))
            {
                string lUserName = args[1];
                User lUser = lContext.Users.FirstOrDefault(s => s.UserName == lUserName);
                if (lUser == null)
                {
                    lUser = new User { UserName = args[1] };
                    lContext.Users.Add(lUser);
                    lContext.SaveChanges();
                }
                RightsManager.UserEnvironment = new CurrentUserEnvironment(lUser);
            }
            CurrentUserEnvironment lEnvironment = RightsManager.UserEnvironment;

            switch (args[2])
            {
                case "offline-import":
                    Tuple<OfflineModeImportReturnValue, int[]> lResult = XControllerOfflineModeImport.Import_OfflineMode_Start(lEnvironment, args[3]);
                    Console.WriteLine($"{lResult.Item1}: {string.Join(", ", lResult.Item2 ?? new int[0])}");
                    return 0;
                case "report-items":
                    CustomReportItemImportFromExcel lImport = new CustomReportItemImportFromExcel();
                    bool lImported = lImport.PerformReportItemImport(lEnvironment, int.Parse(args[3]), args[4], args[5], args[6], args[7]);
                    lImport.Dispose();
                    Console.WriteLine(lImported ? "Imported" : "Not imported");
                    return 0;
                default:
                    Console.WriteLine("unknown command " + args[2]);
                    return 2;
            }
        }
    }
}
