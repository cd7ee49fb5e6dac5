using System;
using System.Linq;
using Gartetix.GartetixX.Data;
using Newtonsoft.Json;

namespace Gartetix.GartetixX.LicenceX
{
    public static class LicenceStaticTools
    {
        /// <summary>
        /// Settings key of the IDs of the projects whose licence is held in laptop mode.
        /// </summary>
        private const string LaptopModeProjectsKey = "LicenceLaptopModeProjects";

        /// <summary>
        /// Takes the project's licence back from laptop mode. The change goes through aContext
        /// only, so it is undone with the context's transaction; it is saved here only with
        /// aSaveChanges.
        /// </summary>
        public static void ChangeLicenceBackFromLaptopMode(Entities aContext, int aProjectID, bool aSaveChanges)
        {
            Setting lSetting = aContext.Settings.FirstOrDefault(s => s.SettingKey == LaptopModeProjectsKey);
            if (lSetting == null)
                return;
            lSetting.Value = JsonConvert.SerializeObject(JsonConvert.DeserializeObject<int[]>(lSetting.Value).Where(s => s != aProjectID).ToArray());
            lSetting.LastModifiedDate = DateTime.Now;
            if (aSaveChanges)
                aContext.SaveChanges();
        }
    }
}
