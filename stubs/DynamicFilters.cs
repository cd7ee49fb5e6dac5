// Stand-in for the EntityFramework.DynamicFilters package (not served here): the model registers no
// filter, so there is nothing to switch off.
namespace EntityFramework.DynamicFilters
{
    public static class DynamicFilterExtensions
    {
        public static void DisableAllFilters(this System.Data.Entity.DbContext context)
        {
        }
    }
}
