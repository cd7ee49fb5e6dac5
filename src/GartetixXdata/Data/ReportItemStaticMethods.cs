using System.Linq;

namespace Gartetix.GartetixX.Data
{
    public static class ReportItemStaticMethods
    {
        /// <summary>
        /// The code for the next root item of report aReportID: one above the highest numeric code
        /// of the report's stored root items, padded with zeros to aNumberOfDigits. When the number
        /// needs more digits, aNumberOfDigitsUsed grows to fit it.
        /// </summary>
        public static string GenerateItemCode(CurrentUserEnvironment aEnvironment, int aReportID, int aReportCollectionID, Entities aContext, int aNumberOfDigits, out int aNumberOfDigitsUsed)
        {
            int lHighest = 0;
            foreach (string lCode in aContext.ReportItems.Where(s => s.ReportID == aReportID && s.IsRoot).Select(s => s.ReportItemCode).ToList())
            {
                if (int.TryParse(lCode, out int lNumber) && lNumber > lHighest)
                    lHighest = lNumber;
            }
            string lNext = (lHighest + 1).ToString();
            aNumberOfDigitsUsed = System.Math.Max(aNumberOfDigits, lNext.Length);
            return lNext.PadLeft(aNumberOfDigitsUsed, '0');
        }
    }
}
