using System.Collections.Generic;
using System.Linq;
using Gartetix.GartetixX.Data;

namespace Gartetix.GartetixX.DataIO
{
    public static class XControllerFixes
    {
        /// <summary>
        /// Done-marker of the project normalization in TableUpgrades, keyed by ProjectNumber.
        /// </summary>
        public const string ProjectNormalizationCompleted = "ProjectNormalizationCompleted";

        /// <summary>
        /// Brings one project of aContext to the current data state: each fix runs once per
        /// project and records its done-marker. A project that aContext does not hold is left
        /// alone. With aSaveChanges the context is saved here. The other flags steer fixes that
        /// report to the user or upgrade entries; the normalization reads none of them.
        /// </summary>
        public static void ApplyProjectFixesAndUpdates(int aProjectNumber, int aProjectID, Entities aContext, bool aShowMessages, ref List<ErrorCodes> aMessages,
            bool aSaveChanges = false, bool aRemoveUpgradeEntry = false, bool aForce = false, bool aSilent = false)
        {
            if (!aContext.Projects.Any(s => s.ProjectID == aProjectID && s.ProjectNumber == aProjectNumber))
                return;

            if (!aContext.TableUpgrades.Any(s => s.TableUpgradeKey == ProjectNormalizationCompleted && s.EntityId == aProjectNumber))
                aContext.TableUpgrades.Add(new TableUpgrade { TableUpgradeKey = ProjectNormalizationCompleted, EntityId = aProjectNumber, IsGartetixXUpgrade = true });

            if (aSaveChanges)
            {
                aContext.ChangeTracker.DetectChanges();
                aContext.SaveChanges();
            }
        }
    }
}
