using System.IO;
using Newtonsoft.Json.Linq;

namespace Gartetix.GartetixX.Data
{
    /// <summary>
    /// Reads the program's settings from one JSON file: section, group and key, for example
    /// { "Database": { "Storing": { "StationaryDatabasePath": "..." } } }.
    /// </summary>
    public static class SettingsManager
    {
        /// <summary>
        /// The settings file; by default GartetixX.settings.json beside the program.
        /// </summary>
        public static string SettingsFilePath { get; set; } = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "GartetixX.settings.json");

        /// <summary>
        /// The stored value, or aDefault when the file or the value does not exist.
        /// </summary>
        public static string GetSettingsValueAsString(string aSection, string aGroup, string aKey, string aDefault)
        {
            if (!File.Exists(SettingsFilePath))
                return aDefault;
            JToken lValue = JObject.Parse(File.ReadAllText(SettingsFilePath))[aSection]?[aGroup]?[aKey];
            return lValue == null ? aDefault : (string)lValue;
        }
    }
}
