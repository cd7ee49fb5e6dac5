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
                Console.WriteLine("  site-inspection <report collection ID> <template.docx> <report.docx>");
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
                case "site-inspection":
                    using (Entities lContext = CurrentState.GetDefaultEntities(false))
                    {
                        bool lWritten = XControllerOfficeExport.FillWordFields(args[4], SELRAZO_Reporting.GetSELRAZOSiteInspectionData(lEnvironment, lContext, int.Parse(args[3])).MakroList, args[5]);
                        Console.WriteLine(lWritten ? "written " + args[5] : "not written");
                    }
                    return 0;
                default:
                    Console.WriteLine("unknown command " + args[2]);
                    return 2;
            }
        }
    }
}
