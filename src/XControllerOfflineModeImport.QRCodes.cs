/*
 * Copies QR codes and their attribute values that were created or changed in laptop mode from a
 * reading context into a writing context. On the way it rewrites foreign keys through static
 * old-to-new ID dictionaries. Import_LaptopMode_QRCodes remaps project and user IDs, inserts new
 * rows and updates changed ones in one SaveChanges, and then records each new QR code's old and
 * new ID in QRCodeMapping. Import_LaptopMode_QRCodeAttributeValues reads that mapping along with
 * the attribute, attribute option and user mappings, so it has to run after the QR code import for
 * values of new QR codes to be relinked. Both methods log a start entry, and on any exception they
 * log an error and rethrow it.
 */
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerOfflineModeImport
    {
        #region Members
        /// <summary>
        /// Keyed by an attribute ID as read from the reading context, with the ID to write as its
        /// value; an ID with no entry is written unchanged. Like the other mappings it is static
        /// and these methods never clear it, so entries last across calls.
        /// </summary>
        private static Dictionary<int, int> AttributeMapping = new Dictionary<int, int>();
        /// <summary>
        /// Maps option IDs held in list and formula values. When it is empty, NumberList values
        /// skip option handling entirely, while TextList and Formula values are still checked.
        /// </summary>
        private static Dictionary<int, int> AttributeOptionMapping = new Dictionary<int, int>();
        /// <summary>
        /// Used only for QRCode.ProjectID. For example, with an entry 3 to 41 a QR code with
        /// ProjectID 3 is written with 41, and ProjectID 9 with no entry stays 9.
        /// </summary>
        private static Dictionary<int, int> ProjectMapping = new Dictionary<int, int>();
        /// <summary>
        /// The only mapping filled in these methods, by Import_LaptopMode_QRCodes after its save.
        /// Dictionary.Add throws on a key that is already present, so importing the same old QR
        /// code ID twice in one process fails.
        /// </summary>
        private static Dictionary<int, int> QRCodeMapping = new Dictionary<int, int>();
        /// <summary>
        /// Applied to CreatedByID, LastModifiedByID and DeletedByID of both QR codes and attribute
        /// values; null user IDs stay null.
        /// </summary>
        private static Dictionary<int, int> UserMapping = new Dictionary<int, int>();
        #endregion

        #region Functions

        #region LaptopMode_QRCodeAttributeValues

        /// <summary>
        /// Import: Laptop Mode - QRCodeAttributeValues
        /// </summary>
        /// <param name="aEnvironment">Environment</param>
        /// <param name="aReadingContext">Reading Context</param>
        /// <param name="aWritingContext">Writing Context</param>
        private static void Import_LaptopMode_QRCodeAttributeValues(
            CurrentUserEnvironment aEnvironment,
            Entities aReadingContext,
            Entities aWritingContext)
        {
            // Any failure, including one in SaveChanges, is logged and then rethrown, so the
            // caller still receives the original exception.
            try
            {
                aEnvironment.Log(ErrorLogLevel.INFORMATION,
                    "GartetixXExport.Import_LaptopMode_QRCodeAttributeValues",
                    "Started",
                    null);

                // AsNoTracking keeps these objects out of the reading context's change tracker so
                // they can be handed to the writing context. Include loads Attribute in the same
                // query because its AttributeDataType is read below.
                var lQRCodeAttributeValuesNewInLaptopMode = aReadingContext.QRCodeAttributeValues
                .AsNoTracking()
                .Include(s => s.Attribute)
                .Where(x => x.CreatedInLaptopMode == true)
                .ToList();

                // Rows created in laptop mode are excluded here even if they were also changed, so
                // each row lands in only one of the two lists and is inserted rather than updated.
                var lQRCodeAttributeValuesChangedInLaptopMode = aReadingContext.QRCodeAttributeValues
                .AsNoTracking()
                .Include(s => s.Attribute)
                .Where(x => x.ChangedInLaptopMode == true && x.CreatedInLaptopMode == false)
                .ToList();

                // *************************************
                // QRCodeAttributeValues CreatedInLaptopMode
                // *************************************
                foreach (QRCodeAttributeValue lQRCodeAttributeValue in lQRCodeAttributeValuesNewInLaptopMode)
                {
                    // Map QRCodeID 
                    if (QRCodeMapping.Any() && QRCodeMapping.ContainsKey(lQRCodeAttributeValue.QRCodeID))
                    {
                        // A value whose QR code was new takes the ID that QR code got in the
                        // writing context; a value on a QR code with no entry keeps its ID.
                        lQRCodeAttributeValue.QRCodeID = QRCodeMapping[lQRCodeAttributeValue.QRCodeID];
                    }

                    // Map AttributeOptionID 
                    if (lQRCodeAttributeValue.Attribute.AttributeDataType == AttributeDataType.TextList || lQRCodeAttributeValue.Attribute.AttributeDataType == AttributeDataType.Formula ||( lQRCodeAttributeValue.Attribute.AttributeDataType == AttributeDataType.NumberList && AttributeOptionMapping.Any()))
                    {

                        // TextList and Formula values are always checked, NumberList values only
                        // when AttributeOptionMapping has entries. A null Value fails to parse and
                        // so has its AttributeOptionID cleared.
                        var lAttributeOptionID = 0;
                        // Value is treated as an option ID only when it parses as an integer with
                        // a known mapping, e.g. "17" mapped to 230 becomes Value "230" and
                        // AttributeOptionID 230. Any other value keeps its text; it loses its
                        // option link only when it does not parse.
                        if (Int32.TryParse(lQRCodeAttributeValue.Value, out lAttributeOptionID) && AttributeOptionMapping.ContainsKey(lAttributeOptionID))
                        {
                            lQRCodeAttributeValue.Value = AttributeOptionMapping[lAttributeOptionID].ToString();
                            lQRCodeAttributeValue.AttributeOptionID = AttributeOptionMapping[lAttributeOptionID];
                        }
                        else if (!Int32.TryParse(lQRCodeAttributeValue.Value, out lAttributeOptionID))
                        {
                            lQRCodeAttributeValue.AttributeOptionID = null;
                        }
                    }

                    // Map User
                    if (lQRCodeAttributeValue.CreatedByID != null && UserMapping.Any())
                    {
                        // The cast follows the null check above, so it never sees a null ID.
                        if (UserMapping.ContainsKey((int)lQRCodeAttributeValue.CreatedByID))
                        {
                            lQRCodeAttributeValue.CreatedByID = UserMapping[(int)lQRCodeAttributeValue.CreatedByID];
                        }
                    }
                    if (lQRCodeAttributeValue.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lQRCodeAttributeValue.LastModifiedByID))
                        {
                            lQRCodeAttributeValue.LastModifiedByID = UserMapping[(int)lQRCodeAttributeValue.LastModifiedByID];
                        }
                    }
                    if (lQRCodeAttributeValue.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lQRCodeAttributeValue.DeletedByID))
                        {
                            lQRCodeAttributeValue.DeletedByID = UserMapping[(int)lQRCodeAttributeValue.DeletedByID];
                        }
                    }

                    // Map Attribute
                    lQRCodeAttributeValue.Attribute = null;
                    // Attribute was cleared on the line above, after its data type was used, so
                    // the relation rests on the remapped AttributeID. Without that, DbSet.Add
                    // would also mark the loaded Attribute as added, and Attach would attach it.
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(lQRCodeAttributeValue.AttributeID))
                    {
                        lQRCodeAttributeValue.AttributeID = AttributeMapping[lQRCodeAttributeValue.AttributeID];
                    }

                    // Add
                    aWritingContext.QRCodeAttributeValues.Add(lQRCodeAttributeValue);
                    // Inserted rows wait for the single SaveChanges at the end, together with the
                    // updates from the second loop.
                    aWritingContext.Entry(lQRCodeAttributeValue).State = EntityState.Added;
                }

                // *************************************
                // QRCodeAttributeValues ChangedInLaptopMode
                // *************************************
                foreach (QRCodeAttributeValue lQRCodeAttributeValue in lQRCodeAttributeValuesChangedInLaptopMode)
                {
                    // Map QRCodeID 
                    if (QRCodeMapping.Any() && QRCodeMapping.ContainsKey(lQRCodeAttributeValue.QRCodeID))
                    {
                        // Same remapping as for new values, since a value that existed before can
                        // still belong to a QR code created in laptop mode.
                        lQRCodeAttributeValue.QRCodeID = QRCodeMapping[lQRCodeAttributeValue.QRCodeID];
                    }

                    // Map AttributeOptionID 
                    if (lQRCodeAttributeValue.Attribute.AttributeDataType == AttributeDataType.TextList || lQRCodeAttributeValue.Attribute.AttributeDataType == AttributeDataType.Formula || (lQRCodeAttributeValue.Attribute.AttributeDataType == AttributeDataType.NumberList && AttributeOptionMapping.Any()))
                    {
                        var lAttributeOptionID = 0;
                        // Same option rule as in the loop for new values: a mapped integer
                        // replaces both Value and AttributeOptionID, an unmapped integer changes
                        // nothing, and a non-integer clears the option link.
                        if (Int32.TryParse(lQRCodeAttributeValue.Value, out lAttributeOptionID) && AttributeOptionMapping.ContainsKey(lAttributeOptionID))
                        {
                            lQRCodeAttributeValue.Value = AttributeOptionMapping[lAttributeOptionID].ToString();
                            lQRCodeAttributeValue.AttributeOptionID = AttributeOptionMapping[lAttributeOptionID];
                        }
                        else if (!Int32.TryParse(lQRCodeAttributeValue.Value, out lAttributeOptionID))
                        {
                            lQRCodeAttributeValue.AttributeOptionID = null;
                        }
                    }

                    // Map User
                    if (lQRCodeAttributeValue.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lQRCodeAttributeValue.CreatedByID))
                        {
                            lQRCodeAttributeValue.CreatedByID = UserMapping[(int)lQRCodeAttributeValue.CreatedByID];
                        }
                    }
                    if (lQRCodeAttributeValue.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lQRCodeAttributeValue.LastModifiedByID))
                        {
                            lQRCodeAttributeValue.LastModifiedByID = UserMapping[(int)lQRCodeAttributeValue.LastModifiedByID];
                        }
                    }
                    if (lQRCodeAttributeValue.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lQRCodeAttributeValue.DeletedByID))
                        {
                            lQRCodeAttributeValue.DeletedByID = UserMapping[(int)lQRCodeAttributeValue.DeletedByID];
                        }
                    }

                    // Map Attribute
                    lQRCodeAttributeValue.Attribute = null;
                    // This has to follow the data type check above, which still needed the
                    // included Attribute.
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(lQRCodeAttributeValue.AttributeID))
                    {
                        lQRCodeAttributeValue.AttributeID = AttributeMapping[lQRCodeAttributeValue.AttributeID];
                    }

                    // Attach
                    aWritingContext.QRCodeAttributeValues.Attach(lQRCodeAttributeValue);
                    // Modified marks every property of the attached entity as changed, so the
                    // whole row from the reading context overwrites the stored row, not just the
                    // fields edited on the laptop.
                    aWritingContext.Entry(lQRCodeAttributeValue).State = EntityState.Modified;
                }

                // One save covers both inserts and updates. If it throws, the catch logs the error
                // and rethrows.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.ERROR,
                    "XControllerLaptopImport.Import_LaptopMode_QRCodeAttributeValues",
                    "Error while importing QRCodeAttributeValues.",
                    null);

                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }
        #endregion

        #region LaptopModeImport - QRCodes

        /// <summary>
        /// Import: Laptop Mode - QRCodes
        /// </summary>
        /// <param name="aEnvironment">Environment</param>
        /// <param name="aReadingContext">Reading Context</param>
        /// <param name="aWritingContext">Writing Context</param>
        private static void Import_LaptopMode_QRCodes(
            CurrentUserEnvironment aEnvironment,
            Entities aReadingContext,
            Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.INFORMATION,
                    "GartetixXExport.Import_LaptopMode_QRCodes",
                    "Started",
                    null);

                // No Include is needed here, since only scalar ID columns are remapped.
                var lQRCodesNewInLaptopMode = aReadingContext.QRCodes
                .AsNoTracking()
                .Where(x => x.CreatedInLaptopMode == true)
                .ToList();

                // As with attribute values, rows also created in laptop mode are left to the
                // insert list.
                var lQRCodesChangedInLaptopMode = aReadingContext.QRCodes
                .AsNoTracking()
                .Where(x => x.ChangedInLaptopMode == true && x.CreatedInLaptopMode == false)
                .ToList();

                // Old IDs are captured in list order before the save. After SaveChanges the same
                // objects are read again, so index i pairs an old ID with the ID the save left on
                // that object.
                int[] QRCodeIdsBeforeSave = lQRCodesNewInLaptopMode.Select(x => x.QRCodeID).ToArray();

                // *************************************
                // QRCodes CreatedInLaptopMode
                // *************************************
                foreach (QRCode lQRCode in lQRCodesNewInLaptopMode)
                {
                    // A project ID without an entry is written as it is.
                    if (ProjectMapping.Any() && ProjectMapping.ContainsKey(lQRCode.ProjectID))
                    {
                        lQRCode.ProjectID = ProjectMapping[lQRCode.ProjectID];
                    }

                    if (lQRCode.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lQRCode.CreatedByID))
                        {
                            lQRCode.CreatedByID = UserMapping[(int)lQRCode.CreatedByID];
                        }
                    }
                    if (lQRCode.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lQRCode.LastModifiedByID))
                        {
                            lQRCode.LastModifiedByID = UserMapping[(int)lQRCode.LastModifiedByID];
                        }
                    }
                    if (lQRCode.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lQRCode.DeletedByID))
                        {
                            lQRCode.DeletedByID = UserMapping[(int)lQRCode.DeletedByID];
                        }
                    }

                    // The instances from lQRCodesNewInLaptopMode themselves go into the writing
                    // context, which is what lets their new IDs be read back from that list after
                    // the save.
                    aWritingContext.QRCodes.Add(lQRCode);
                    aWritingContext.Entry(lQRCode).State = EntityState.Added;
                }

                // *************************************
                // QRCodes ChangedInLaptopMode
                // *************************************
                foreach (QRCode lQRCode in lQRCodesChangedInLaptopMode)
                {
                    if (ProjectMapping.Any() && ProjectMapping.ContainsKey(lQRCode.ProjectID))
                    {
                        lQRCode.ProjectID = ProjectMapping[lQRCode.ProjectID];
                    }

                    if (lQRCode.CreatedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lQRCode.CreatedByID))
                        {
                            lQRCode.CreatedByID = UserMapping[(int)lQRCode.CreatedByID];
                        }
                    }
                    if (lQRCode.LastModifiedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lQRCode.LastModifiedByID))
                        {
                            lQRCode.LastModifiedByID = UserMapping[(int)lQRCode.LastModifiedByID];
                        }
                    }
                    if (lQRCode.DeletedByID != null && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey((int)lQRCode.DeletedByID))
                        {
                            lQRCode.DeletedByID = UserMapping[(int)lQRCode.DeletedByID];
                        }
                    }

                    // Attach plus Modified updates every column of the existing row, found by its
                    // QRCodeID, which is not remapped for changed QR codes.
                    aWritingContext.QRCodes.Attach(lQRCode);
                    aWritingContext.Entry(lQRCode).State = EntityState.Modified;
                }

                // The mapping is built only after this save succeeds, so a failed save leaves
                // QRCodeMapping unchanged.
                aWritingContext.SaveChanges();

                // Example: old IDs [5, 6] before the save and [812, 813] after it give entries 5
                // to 812 and 6 to 813.
                int[] lQRCodeIdsAfterSave = lQRCodesNewInLaptopMode.Select(x => x.QRCodeID).ToArray();

                // Add IDs to QRCodeMapping
                for (int i = 0; i < QRCodeIdsBeforeSave.Length && i < lQRCodeIdsAfterSave.Length; i++)
                {
                    // Both arrays come from the same list, so the two length limits on the loop
                    // are equal.
                    QRCodeMapping.Add(QRCodeIdsBeforeSave[i], lQRCodeIdsAfterSave[i]);
                }
            }
            catch (Exception)
            {
                // The error entry carries no exception details; the rethrow passes the exception
                // itself to the caller.
                aEnvironment.Log(ErrorLogLevel.ERROR,
                    "XControllerLaptopImport.Import_LaptopMode_QRCodes",
                    "Error while importing QRCodes.",
                    null);

                throw;
            }
        }
        #endregion

        #endregion
    }
}
