/*
 * Copies the detail rows of report collections from a reading context into a writing context as
 * new rows owned by the current user: attribute values, header/footer images, settings and default
 * text blocks. Each method loads a whole table without tracking and keeps only the rows tied to
 * the given source IDs (settings are matched on their own key). It then rewrites foreign keys
 * through the partial class's shared old-to-new ID dictionaries, stamps audit fields, adds the
 * rows, saves, and calls DetachAll on both contexts. An ID missing from its dictionary mostly
 * stays at the source value, so the report collection, attribute, option, template and text block
 * template mappings must be filled before these methods run. Any failure is logged at Fatal level
 * and rethrown unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using Gartetix.GartetixX.Log;
using Gartetix.GartetixX.Data;
using Microsoft.Data.SqlClient;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerProjectImport
    {
        /// <summary>
        /// Values whose attribute is of type Report_Comment are never imported. For Report, Element
        /// and Attribute values the string Value can hold an option ID, which is rewritten together
        /// with AttributeOptionID.
        /// </summary>
        public static void Import_Project_ReportCollectionAttributeValues(CurrentUserEnvironment aEnvironment, String aImportSourcePath, IEnumerable<Int32> aSourceReportCollectionIDs, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Information, "GartetixXProjectImport", String.Format("Importing ReportCollectionAttributeValues."));
                // Include loads the Attribute so its data type can be tested in the loop. The
                // Report_Comment exclusion runs in the database query, while the source-ID filter
                // on the next line runs in memory over the full list.
                List<ReportCollectionAttributeValue> lReportCollectionAttributeValues = aReadingContext.ReportCollectionAttributeValues.AsNoTracking().Include(s => s.Attribute).Where(x => x.Attribute.AttributeDataType != AttributeDataType.Report_Comment).ToList();
                lReportCollectionAttributeValues.RemoveAll(x => !aSourceReportCollectionIDs.Contains(x.ReportCollectionID));
                foreach (ReportCollectionAttributeValue lCreatedReportCollectionAttributeValue in lReportCollectionAttributeValues)
                {
                    // A value whose report collection ID has no mapping entry keeps its source
                    // ReportCollectionID.
                    if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(lCreatedReportCollectionAttributeValue.ReportCollectionID))
                    {
                        lCreatedReportCollectionAttributeValue.ReportCollectionID = ReportCollectionMapping[lCreatedReportCollectionAttributeValue.ReportCollectionID];
                    }

                    // Report and Element values always enter this block; Attribute values enter
                    // only when AttributeOptionMapping has entries. Values of other data types
                    // keep Value and AttributeOptionID untouched.
                    if ((lCreatedReportCollectionAttributeValue.Attribute.AttributeDataType == AttributeDataType.Report) || (lCreatedReportCollectionAttributeValue.Attribute.AttributeDataType == AttributeDataType.Element) || (lCreatedReportCollectionAttributeValue.Attribute.AttributeDataType == AttributeDataType.Attribute && AttributeOptionMapping.Any()))
                    {
                        int iAutoIncrementResult = 0;
                        // Example: Value "17" with the mapping 17→342 sets Value to "342" and
                        // AttributeOptionID to 342. Value "abc", or a number with no mapping
                        // entry, leaves Value as it is but clears AttributeOptionID.
                        if (int.TryParse(lCreatedReportCollectionAttributeValue.Value, out iAutoIncrementResult) && AttributeOptionMapping.ContainsKey(iAutoIncrementResult))
                        {
                            lCreatedReportCollectionAttributeValue.Value = AttributeOptionMapping[iAutoIncrementResult].ToString();
                            lCreatedReportCollectionAttributeValue.AttributeOptionID = AttributeOptionMapping[iAutoIncrementResult];
                        }
                        else
                        {
                            lCreatedReportCollectionAttributeValue.AttributeOptionID = null;
                        }
                    }

                    // Every imported row is credited to the importing user as creator and last
                    // modifier, whoever did this in the source.
                    lCreatedReportCollectionAttributeValue.CreatedByID = aEnvironment.CurrentUser.UserID;
                    lCreatedReportCollectionAttributeValue.LastModifiedByID = aEnvironment.CurrentUser.UserID;

                    // Only a row that was already soft-deleted gets a deleter, so deleted rows
                    // stay deleted and live rows keep a null DeletedByID.
                    if (lCreatedReportCollectionAttributeValue.DeletedByID != null)
                    {
                        lCreatedReportCollectionAttributeValue.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }

                    // This must come after the data-type test above, which reads Attribute.
                    // DbSet.Add marks every untracked entity reachable from the row as Added, so
                    // keeping the navigation would insert the source attribute again. The link
                    // survives through AttributeID alone.
                    lCreatedReportCollectionAttributeValue.Attribute = null;

                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(lCreatedReportCollectionAttributeValue.AttributeID))
                    {
                        lCreatedReportCollectionAttributeValue.AttributeID = AttributeMapping[lCreatedReportCollectionAttributeValue.AttributeID];
                    }
                    aWritingContext.ReportCollectionAttributeValues.Add(lCreatedReportCollectionAttributeValue);
                }

                // All rows of this table are written in one SaveChanges, which Entity Framework
                // runs in a single transaction. One failing row aborts the whole batch and ends in
                // the catch below.
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();

                // This runs only after a successful save. When an exception is thrown, neither
                // context is detached before the catch rethrows.
                aWritingContext.DetachAll(true);
                aReadingContext.DetachAll(true);
            }
            catch (Exception)
            {
                // The bare throw hands the original exception and stack trace to the caller. The
                // log entry itself carries only a fixed message, not the exception details.
                aEnvironment.Log(ErrorLogLevel.Fatal, "GartetixXProjectImport.Import_Project_ReportCollectionAttributeValues", "Error while importing ReportCollectionAttributeValues.");
                throw;
            }
        }



        /// <summary>
        /// Before the rows themselves, this imports the binary images they refer to through
        /// Import_Project_BinaryImages.
        /// </summary>
        public static void Import_Project_ReportCollectionHeaderFooterImages(CurrentUserEnvironment aEnvironment, String aImportSourcePath, IEnumerable<Int32> aSourceReportCollectionIDs, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Information, "GartetixXProjectImport", String.Format("Importing ReportCollection-HeaderFooterImages."));
                List<ReportCollectionHeaderFooterImage> lReportCollectionHeaderFooterImages = aReadingContext.ReportCollectionHeaderFooterImages.AsNoTracking().ToList();
                lReportCollectionHeaderFooterImages.RemoveAll(x => !aSourceReportCollectionIDs.Contains(x.ReportCollectionID));
                // This is a deferred query over the filtered list. It is enumerated inside the
                // call below, before the loop rewrites any BinaryImageID, so it yields source
                // image IDs. Moving the call after the loop would pass already remapped IDs.
                var lImageIds = lReportCollectionHeaderFooterImages.Where(c => c.BinaryImageID != null).Select(c => c.BinaryImageID.Value);
                // This runs before the loop, which then reads BinaryImageMapping to point each row
                // at its imported image.
                Import_Project_BinaryImages(aEnvironment, aImportSourcePath, lImageIds, aReadingContext, aWritingContext);
                foreach (ReportCollectionHeaderFooterImage lCreatedReportCollectionHeaderFooterImage in lReportCollectionHeaderFooterImages)
                {
                    if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(lCreatedReportCollectionHeaderFooterImage.ReportCollectionID))
                    {
                        lCreatedReportCollectionHeaderFooterImage.ReportCollectionID = ReportCollectionMapping[lCreatedReportCollectionHeaderFooterImage.ReportCollectionID];
                    }

                    // Rows without an image keep a null BinaryImageID. An image ID missing from
                    // the mapping, or an empty mapping, leaves the source value in place.
                    if ((lCreatedReportCollectionHeaderFooterImage.BinaryImageID != null) && (BinaryImageMapping.Any()))
                    {
                        if (BinaryImageMapping.ContainsKey((int)lCreatedReportCollectionHeaderFooterImage.BinaryImageID))
                        {
                            lCreatedReportCollectionHeaderFooterImage.BinaryImageID = BinaryImageMapping[(int)lCreatedReportCollectionHeaderFooterImage.BinaryImageID];
                        }
                    }

                    lCreatedReportCollectionHeaderFooterImage.CreatedByID = aEnvironment.CurrentUser.UserID;
                    lCreatedReportCollectionHeaderFooterImage.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    // The audit rule is the same as for attribute values: only rows that were
                    // already deleted get the importing user as deleter.
                    if (lCreatedReportCollectionHeaderFooterImage.DeletedByID != null)
                    {
                        lCreatedReportCollectionHeaderFooterImage.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }

                    aWritingContext.ReportCollectionHeaderFooterImages.Add(lCreatedReportCollectionHeaderFooterImage);
                }

                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();

                aWritingContext.DetachAll(true);
                aReadingContext.DetachAll(true);
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Fatal, "GartetixXProjectImport.Import_Project_ReportCollectionHeaderFooterImages", "Error while importing ReportCollectionHeaderFooterImages.");
                throw;
            }
        }

        /// <summary>
        /// Settings are filtered and remapped by their own ReportCollectionSettingID against report
        /// collection IDs, so a setting's key is treated as its report collection's ID. Each of the
        /// five template references is remapped where possible. Otherwise it is replaced by a
        /// template that exists in the target when the current ID is not found there.
        /// </summary>
        public static void Import_Project_ReportCollectionSettings(CurrentUserEnvironment aEnvironment, String aImportSourcePath, IEnumerable<Int32> aSourceReportCollectionIDs, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Information, "GartetixXProjectImport", String.Format("Importing ReportCollectionSettings."));

                List<ReportCollectionSetting> lReportCollectionSettings = aReadingContext.ReportCollectionSettings.AsNoTracking().ToList();
                // A setting whose key is not among the source report collection IDs is dropped
                // here, whatever templates it references.
                lReportCollectionSettings.RemoveAll(x => !aSourceReportCollectionIDs.Contains(x.ReportCollectionSettingID));
                foreach (ReportCollectionSetting lCreatedReportCollectionSetting in lReportCollectionSettings)
                {

                    if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(lCreatedReportCollectionSetting.ReportCollectionSettingID))
                    {
                        lCreatedReportCollectionSetting.ReportCollectionSettingID = ReportCollectionMapping[lCreatedReportCollectionSetting.ReportCollectionSettingID];
                    }
                    // A mapped chapter ID wins. Otherwise, if the current ID is not found in the
                    // target and the target has chapters, the default chapter is used, else the
                    // first one returned; a null ID matches no row and so also falls back.
                    // Example: unmapped ID 5, with target chapters 1 and 3 and only 3 marked
                    // default, becomes 3.
                    if (TemplateChapterMapping.Any() && lCreatedReportCollectionSetting.TemplateChapterID != null && TemplateChapterMapping.ContainsKey((int)lCreatedReportCollectionSetting.TemplateChapterID))
                    {
                        lCreatedReportCollectionSetting.TemplateChapterID = TemplateChapterMapping[(int)lCreatedReportCollectionSetting.TemplateChapterID];
                    }
                    else
                    {
                        // An unmapped ID that happens to exist in the target is kept as it is.
                        // When the target has no chapters at all, the source value or null is
                        // kept. These checks query the target database for every setting.
                        if (!aWritingContext.TemplateChapters.Any(s => s.TemplateChapterID == lCreatedReportCollectionSetting.TemplateChapterID) && aWritingContext.TemplateChapters.Any())
                        {
                            TemplateChapter lTemplateChapter = aWritingContext.TemplateChapters.FirstOrDefault(s => s.DefaultTemplate) ?? aWritingContext.TemplateChapters.FirstOrDefault();
                            lCreatedReportCollectionSetting.TemplateChapterID = lTemplateChapter.TemplateChapterID;
                        }
                    }

                    // Participants use the same resolution: mapped ID first, then the target's
                    // default or first template when the current ID is unknown there.
                    if (TemplateParticipantsMapping.Any() && lCreatedReportCollectionSetting.TemplateParticipantsID != null && TemplateParticipantsMapping.ContainsKey((int)lCreatedReportCollectionSetting.TemplateParticipantsID))
                    {
                        lCreatedReportCollectionSetting.TemplateParticipantsID = TemplateParticipantsMapping[(int)lCreatedReportCollectionSetting.TemplateParticipantsID];
                    }
                    else
                    {
                        if (!aWritingContext.TemplateParticipants.Any(s => s.TemplateParticipantID == lCreatedReportCollectionSetting.TemplateParticipantsID) && aWritingContext.TemplateParticipants.Any())
                        {
                            TemplateParticipant lTemplateParticipant = aWritingContext.TemplateParticipants.FirstOrDefault(s => s.DefaultTemplate) ?? aWritingContext.TemplateParticipants.FirstOrDefault();
                            lCreatedReportCollectionSetting.TemplateParticipantsID = lTemplateParticipant.TemplateParticipantID;
                        }
                    }

                    // Report core data use the same mapped-then-default-then-first resolution as
                    // chapters and participants.
                    if (TemplateReportCoreDataMapping.Any() && lCreatedReportCollectionSetting.TemplateReportCoreDataID != null && TemplateReportCoreDataMapping.ContainsKey((int)lCreatedReportCollectionSetting.TemplateReportCoreDataID))
                    {
                        lCreatedReportCollectionSetting.TemplateReportCoreDataID = TemplateReportCoreDataMapping[(int)lCreatedReportCollectionSetting.TemplateReportCoreDataID];
                    }
                    else
                    {
                        if (!aWritingContext.TemplateReportCoreData.Any(s => s.TemplateReportCoreDataID == lCreatedReportCollectionSetting.TemplateReportCoreDataID) && aWritingContext.TemplateReportCoreData.Any())
                        {
                            TemplateReportCoreData lTemplateReportCoreData = aWritingContext.TemplateReportCoreData.FirstOrDefault(s => s.DefaultTemplate) ?? aWritingContext.TemplateReportCoreData.FirstOrDefault();
                            lCreatedReportCollectionSetting.TemplateReportCoreDataID = lTemplateReportCoreData.TemplateReportCoreDataID;
                        }
                    }

                    // Report item chains use the same resolution; with an empty target table the
                    // source ID is kept.
                    if (TemplateReportItemChainsMapping.Any() && lCreatedReportCollectionSetting.TemplateReportItemChainsID != null && TemplateReportItemChainsMapping.ContainsKey((int)lCreatedReportCollectionSetting.TemplateReportItemChainsID))
                    {
                        lCreatedReportCollectionSetting.TemplateReportItemChainsID = TemplateReportItemChainsMapping[(int)lCreatedReportCollectionSetting.TemplateReportItemChainsID];
                    }
                    else
                    {
                        if (!aWritingContext.TemplateReportItemChains.Any(s => s.TemplateReportItemChainID == lCreatedReportCollectionSetting.TemplateReportItemChainsID) && aWritingContext.TemplateReportItemChains.Any())
                        {
                            TemplateReportItemChain lTemplateReportItemChain = aWritingContext.TemplateReportItemChains.FirstOrDefault(s => s.DefaultTemplate) ?? aWritingContext.TemplateReportItemChains.FirstOrDefault();
                            lCreatedReportCollectionSetting.TemplateReportItemChainsID = lTemplateReportItemChain.TemplateReportItemChainID;
                        }
                    }

                    // Unlike the four blocks above, the header/footer fallback only takes a
                    // template marked DefaultTemplate. If the target has header/footers but none
                    // is the default, the unmatched source ID is kept.
                    if (TemplateHeaderFooterMapping.Any() && lCreatedReportCollectionSetting.TemplateHeaderFooterID != null && TemplateHeaderFooterMapping.ContainsKey((int)lCreatedReportCollectionSetting.TemplateHeaderFooterID))
                    {
                        lCreatedReportCollectionSetting.TemplateHeaderFooterID = TemplateHeaderFooterMapping[(int)lCreatedReportCollectionSetting.TemplateHeaderFooterID];
                    }
                    else
                    {
                        if (!aWritingContext.TemplateHeaderFooter.Any(s => s.TemplateHeaderFooterID == lCreatedReportCollectionSetting.TemplateHeaderFooterID) && aWritingContext.TemplateHeaderFooter.Any())
                        {
                            TemplateHeaderFooter lTemplateHeaderFooter = aWritingContext.TemplateHeaderFooter.FirstOrDefault(s => s.DefaultTemplate);
                            if (lTemplateHeaderFooter != null)
                            {
                                lCreatedReportCollectionSetting.TemplateHeaderFooterID = lTemplateHeaderFooter.TemplateHeaderFooterID;
                            }
                        }
                    }

                    // Audit fields follow the same rule as the other tables: creator and modifier
                    // become the importing user, and a deleter is set only on already deleted
                    // rows.
                    lCreatedReportCollectionSetting.CreatedByID = aEnvironment.CurrentUser.UserID;
                    lCreatedReportCollectionSetting.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (lCreatedReportCollectionSetting.DeletedByID != null)
                    {
                        lCreatedReportCollectionSetting.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }
                    // The settings are only added here; all of them are saved together after the
                    // loop.
                    aWritingContext.ReportCollectionSettings.Add(lCreatedReportCollectionSetting);
                }

                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();

                aWritingContext.DetachAll(true);
                aReadingContext.DetachAll(true);
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Fatal, "GartetixXProjectImport.Import_Project_ReportCollectionSettings", "Error while importing ReportCollectionSettings.");
                throw;
            }
        }

        /// <summary>
        /// For each default text block of the selected report collections, this remaps both the
        /// text block template and the report collection, then stamps the audit fields.
        /// </summary>
        public static void Import_Project_ReportCollectionDefaultTextblocks(CurrentUserEnvironment aEnvironment, String aImportSourcePath, IEnumerable<Int32> aSourceReportCollectionIDs, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Information, "GartetixXProjectImport", String.Format("Importing ReportCollectionDefaultTextblocks."));

                List<ReportCollectionDefaultTextblock> lReportCollectionDefaultTextblocks = aReadingContext.ReportCollectionDefaultTextblocks.AsNoTracking().ToList();
                lReportCollectionDefaultTextblocks.RemoveAll(x => !aSourceReportCollectionIDs.Contains(x.ReportCollectionID));
                foreach (ReportCollectionDefaultTextblock lCreatedReportCollectionDefaultTextblock in lReportCollectionDefaultTextblocks)
                {

                    // An unmapped TextBlockTemplateID keeps its source value. Unlike the settings
                    // templates, there is no fallback to a template in the target.
                    if (TextBlockTemplateMapping.Any() && TextBlockTemplateMapping.ContainsKey(lCreatedReportCollectionDefaultTextblock.TextBlockTemplateID))
                    {
                        lCreatedReportCollectionDefaultTextblock.TextBlockTemplateID = TextBlockTemplateMapping[lCreatedReportCollectionDefaultTextblock.TextBlockTemplateID];
                    }
                    if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(lCreatedReportCollectionDefaultTextblock.ReportCollectionID))
                    {
                        lCreatedReportCollectionDefaultTextblock.ReportCollectionID = ReportCollectionMapping[lCreatedReportCollectionDefaultTextblock.ReportCollectionID];
                    }

                    lCreatedReportCollectionDefaultTextblock.CreatedByID = aEnvironment.CurrentUser.UserID;
                    lCreatedReportCollectionDefaultTextblock.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                    if (lCreatedReportCollectionDefaultTextblock.DeletedByID != null)
                    {
                        lCreatedReportCollectionDefaultTextblock.DeletedByID = aEnvironment.CurrentUser.UserID;
                    }

                    // Text blocks are only added here; all of them are saved together after the
                    // loop.
                    aWritingContext.ReportCollectionDefaultTextblocks.Add(lCreatedReportCollectionDefaultTextblock);
                }

                // The whole batch is saved at once, and detaching follows only when the save
                // succeeds.
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();

                aWritingContext.DetachAll(true);
                aReadingContext.DetachAll(true);
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Fatal, "GartetixXProjectImport.Import_Project_ReportCollectionDefaultTextblocks", "Error while importing ReportCollectionDefaultTextblocks.");
                throw;
            }
        }
    }
}
