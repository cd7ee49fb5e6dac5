using System;
using Gartetix.GartetixX.Data;

namespace Gartetix.GartetixX.DataIO
{
    public static class XControllerDataLoad
    {
        /// <summary>
        /// Reads the site inspection settings from the settings file (section "Selrazo"). The
        /// export paths are full file names: Item1 for the candidate raw data, Item2 for the search
        /// areas without a candidate, Item3 for the candidate sheet.
        /// </summary>
        public static void LoadSelrazoSettings(CurrentUserEnvironment aEnvironment, Entities aContext, out Tuple<string, string> currentRights,
            out Tuple<string, string> currentEmployeeInfo, out Tuple<string, string> currentClaim, out int silent, out int admin, out int warnings,
            out DateTime lastAccessTime, out Tuple<string, string, string> exportPaths)
        {
            currentRights = Tuple.Create(Get("Rights", "Item1"), Get("Rights", "Item2"));
            currentEmployeeInfo = Tuple.Create(Get("EmployeeInfo", "Item1"), Get("EmployeeInfo", "Item2"));
            currentClaim = Tuple.Create(Get("Claim", "Item1"), Get("Claim", "Item2"));
            int.TryParse(Get("General", "Silent"), out silent);
            int.TryParse(Get("General", "Admin"), out admin);
            int.TryParse(Get("General", "Warnings"), out warnings);
            DateTime.TryParse(Get("General", "LastAccessTime"), out lastAccessTime);
            exportPaths = Tuple.Create(Get("ExportPaths", "Item1"), Get("ExportPaths", "Item2"), Get("ExportPaths", "Item3"));
        }

        private static string Get(string aGroup, string aKey)
        {
            return SettingsManager.GetSettingsValueAsString("Selrazo", aGroup, aKey, "");
        }
    }
}
