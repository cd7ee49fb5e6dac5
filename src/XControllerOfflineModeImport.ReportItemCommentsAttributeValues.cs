/*
 * Copies report item comments and report item attribute values that were created or changed in
 * laptop mode from a reading context into a writing context. Each method loads new rows and
 * changed rows in two untracked queries. It then rewrites their foreign keys through the class's
 * shared lookup tables ReportItemMapping, UserMapping, AttributeMapping and
 * AttributeOptionMapping, queues new rows as inserts and changed rows as full updates, and saves
 * once. Those lookup tables must already be filled for IDs to be translated, because an empty
 * table or a missing key leaves the laptop ID in place. Any exception is logged at Fatal level and
 * rethrown.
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
        #region Import Reportitem Comments

        /// <summary>
        /// Both contexts are supplied by the caller and are not disposed here; rows read from
        /// aReadingContext end up inserted or updated through aWritingContext.
        /// </summary>
        public static void Import_LaptopMode_ReportItemComments(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Info, "GartetixXExport.Import_LaptopMode_ReportItemComments", "Started", null);

                // AsNoTracking keeps these entities out of the reading context, so they can be
                // attached to the writing context, which Entity Framework refuses for an entity
                // tracked by another context.
                List<ReportItemComment> _AddedReportItemComment = aReadingContext.ReportItemComments
                    .AsNoTracking()
                    .Where(x => x.CreatedInLaptopMode == true)
                    .ToList();

                // Rows created in laptop mode are left out here even if they were also changed, so
                // each row is either inserted or updated, never both.
                List<ReportItemComment> _ChangedReportItemComment = aReadingContext.ReportItemComments
                    .AsNoTracking()
                    .Where(x => x.ChangedInLaptopMode == true && x.CreatedInLaptopMode == false)
                    .ToList();

                foreach (ReportItemComment _Added in _AddedReportItemComment)
                {
                    // Translates the laptop report item ID to the server ID, for example 7 becomes
                    // 1203 when the table maps 7 to 1203; with no entry the comment keeps 7.
                    if (ReportItemMapping.Any() && ReportItemMapping.ContainsKey(_Added.ReportItemID))
                    {
                        _Added.ReportItemID = ReportItemMapping[_Added.ReportItemID];
                    }

                    // Each user reference is nullable, so only set values are looked up; a null
                    // creator, modifier or deleter stays null.
                    if (_Added.CreatedByID.HasValue)
                    {
                        if (UserMapping.Any() && UserMapping.ContainsKey(_Added.CreatedByID.Value))
                        {
                            _Added.CreatedByID = UserMapping[_Added.CreatedByID.Value];
                        }
                    }

                    if (_Added.LastModifiedByID.HasValue)
                    {
                        if (UserMapping.Any() && UserMapping.ContainsKey(_Added.LastModifiedByID.Value))
                        {
                            _Added.LastModifiedByID = UserMapping[_Added.LastModifiedByID.Value];
                        }
                    }
                    if (_Added.DeletedByID.HasValue)
                    {
                        if (UserMapping.Any() && UserMapping.ContainsKey(_Added.DeletedByID.Value))
                        {
                            _Added.DeletedByID = UserMapping[_Added.DeletedByID.Value];
                        }
                    }

                    // The comment's own primary key is not remapped and goes into the insert as
                    // read from the laptop data.
                    aWritingContext.ReportItemComments.Add(_Added);
                    aWritingContext.Entry(_Added).State = EntityState.Added;
                }

                // Changed comments get the same key translation as added ones before being written
                // back.
                foreach (ReportItemComment _Changed in _ChangedReportItemComment)
                {
                    if (ReportItemMapping.Any() && ReportItemMapping.ContainsKey(_Changed.ReportItemID))
                    {
                        _Changed.ReportItemID = ReportItemMapping[_Changed.ReportItemID];
                    }

                    if (_Changed.CreatedByID.HasValue)
                    {
                        if (UserMapping.Any() && UserMapping.ContainsKey(_Changed.CreatedByID.Value))
                        {
                            _Changed.CreatedByID = UserMapping[_Changed.CreatedByID.Value];
                        }
                    }

                    if (_Changed.LastModifiedByID.HasValue)
                    {
                        if (UserMapping.Any() && UserMapping.ContainsKey(_Changed.LastModifiedByID.Value))
                        {
                            _Changed.LastModifiedByID = UserMapping[_Changed.LastModifiedByID.Value];
                        }
                    }
                    if (_Changed.DeletedByID.HasValue)
                    {
                        if (UserMapping.Any() && UserMapping.ContainsKey(_Changed.DeletedByID.Value))
                        {
                            _Changed.DeletedByID = UserMapping[_Changed.DeletedByID.Value];
                        }
                    }

                    // Attach plus Modified makes SaveChanges write every column of the row, found
                    // by its unchanged primary key, so the laptop values replace the stored ones
                    // in full.
                    aWritingContext.ReportItemComments.Attach(_Changed);
                    aWritingContext.Entry(_Changed).State = EntityState.Modified;
                }
                // One SaveChanges commits all inserts and updates of this method together; if it
                // throws, the catch below logs and rethrows.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                aEnvironment.Log(ErrorLogLevel.Fatal, "XControllerLaptopImport.Import_LaptopMode_ReportItemComments", "Error while importing ReportItemComments.", null);
                // A bare throw passes the original exception and stack trace on to the caller
                // after logging.
                throw;
            }
        }

        #endregion Import Reportitem Comments

        #region Import ReportItemAttributeValues

        private static void Import_LaptopMode_ReportItemAttributeValues(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Info, "GartetixXExport.Import_LaptopMode_ReportItemAttributeValues", "Started", null);

                // Include loads the Attribute in the same query, because the data type check
                // further down reads Attribute.AttributeDataType on each row.
                List<ReportItemAttributeValue> _AddedReportItemAttributeValues = aReadingContext.ReportItemAttributeValues
                    .AsNoTracking()
                    .Include(s => s.Attribute)
                    .Where(x => x.CreatedInLaptopMode == true)
                    .ToList();

                // As with comments, rows created in laptop mode are excluded so they are only
                // inserted, not updated.
                List<ReportItemAttributeValue> _ChangedReportItemAttributeValues = aReadingContext.ReportItemAttributeValues
                    .AsNoTracking()
                    .Include(s => s.Attribute)
                    .Where(x => x.ChangedInLaptopMode == true && x.CreatedInLaptopMode == false)
                    .ToList();

                foreach (ReportItemAttributeValue _Added in _AddedReportItemAttributeValues)
                {
                    if (ReportItemMapping.Any() && ReportItemMapping.ContainsKey(_Added.ReportItemID))
                    {
                        _Added.ReportItemID = ReportItemMapping[_Added.ReportItemID];
                    }
                    // The option rewrite runs for Decimal and Text values and for Option values
                    // when AttributeOptionMapping has entries; other data types keep Value and
                    // AttributeOptionID as read.
                    if (_Added.Attribute.AttributeDataType == AttributeDataType.Decimal || _Added.Attribute.AttributeDataType == AttributeDataType.Text || (_Added.Attribute.AttributeDataType == AttributeDataType.Option && AttributeOptionMapping.Any()))
                    {
                        int _OriginalAttributeOptionId = 0;
                        // int.TryParse returns false for a null, empty or non-integer Value such
                        // as "1.5", which leads to the else branch below.
                        bool _TryParsingAttributeOptionValue = int.TryParse(_Added.Value, out _OriginalAttributeOptionId);
                        // Example: Value "12" with the table mapping 12 to 40 gives Value "40" and
                        // AttributeOptionID 40; Value "12" with no key 12 changes nothing.
                        if (_TryParsingAttributeOptionValue && AttributeOptionMapping.ContainsKey(_OriginalAttributeOptionId))
                        {
                            _Added.Value = AttributeOptionMapping[_OriginalAttributeOptionId].ToString();
                            _Added.AttributeOptionID = AttributeOptionMapping[_OriginalAttributeOptionId];
                        }
                        else if (!_TryParsingAttributeOptionValue)
                        {
                            // If Value is not a whole number, the option link is cleared and Value
                            // stays as it is. An option with no mapping keeps its link.
                            _Added.AttributeOptionID = null;
                        }
                    }
                    // User references are translated the same way as for comments, skipping null
                    // IDs and unmapped keys.
                    if (_Added.CreatedByID.HasValue)
                    {
                        if (UserMapping.Any() && UserMapping.ContainsKey(_Added.CreatedByID.Value))
                        {
                            _Added.CreatedByID = UserMapping[_Added.CreatedByID.Value];
                        }
                    }
                    if (_Added.LastModifiedByID.HasValue)
                    {
                        if (UserMapping.Any() && UserMapping.ContainsKey(_Added.LastModifiedByID.Value))
                        {
                            _Added.LastModifiedByID = UserMapping[_Added.LastModifiedByID.Value];
                        }
                    }
                    if (_Added.DeletedByID.HasValue)
                    {
                        if (UserMapping.Any() && UserMapping.ContainsKey(_Added.DeletedByID.Value))
                        {
                            _Added.DeletedByID = UserMapping[_Added.DeletedByID.Value];
                        }
                    }
                    // The navigation property is cleared before Add because Add marks the whole
                    // object graph as Added, which would also insert the loaded Attribute; this
                    // must come after the data type check, which reads Attribute.
                    _Added.Attribute = null;
                    // Only the foreign key AttributeID is left to link the value to its attribute,
                    // translated from the laptop ID when the table has an entry.
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(_Added.AttributeID))
                    {
                        _Added.AttributeID = AttributeMapping[_Added.AttributeID];
                    }

                    // The value keeps the primary key it had in the laptop data; only its
                    // references are rewritten.
                    aWritingContext.ReportItemAttributeValues.Add(_Added);
                    aWritingContext.Entry(_Added).State = EntityState.Added;
                }

                // Changed values go through the same steps as added ones, ending in a full update
                // instead of an insert.
                foreach (ReportItemAttributeValue _Changed in _ChangedReportItemAttributeValues)
                {
                    if (ReportItemMapping.Any() && ReportItemMapping.ContainsKey(_Changed.ReportItemID))
                    {
                        _Changed.ReportItemID = ReportItemMapping[_Changed.ReportItemID];
                    }
                    // The same data type rule as for added values decides whether Value is treated
                    // as an option ID.
                    if (_Changed.Attribute.AttributeDataType == AttributeDataType.Decimal || _Changed.Attribute.AttributeDataType == AttributeDataType.Text || (_Changed.Attribute.AttributeDataType == AttributeDataType.Option && AttributeOptionMapping.Any()))
                    {
                        int _OriginalAttributeOptionId = 0;
                        bool _TryParsingAttributeOptionValue = int.TryParse(_Changed.Value, out _OriginalAttributeOptionId);
                        if (_TryParsingAttributeOptionValue && AttributeOptionMapping.ContainsKey(_OriginalAttributeOptionId))
                        {
                            _Changed.Value = AttributeOptionMapping[_OriginalAttributeOptionId].ToString();
                            _Changed.AttributeOptionID = AttributeOptionMapping[_OriginalAttributeOptionId];
                        }
                        else if (!_TryParsingAttributeOptionValue)
                        {
                            // Mirrors the added case: a Value that is not a whole number leaves
                            // Value as it is and removes the option link.
                            _Changed.AttributeOptionID = null;
                        }
                    }
                    if (_Changed.CreatedByID.HasValue)
                    {
                        if (UserMapping.Any() && UserMapping.ContainsKey(_Changed.CreatedByID.Value))
                        {
                            _Changed.CreatedByID = UserMapping[_Changed.CreatedByID.Value];
                        }
                    }

                    if (_Changed.LastModifiedByID.HasValue)
                    {
                        if (UserMapping.Any() && UserMapping.ContainsKey(_Changed.LastModifiedByID.Value))
                        {
                            _Changed.LastModifiedByID = UserMapping[_Changed.LastModifiedByID.Value];
                        }
                    }
                    if (_Changed.DeletedByID.HasValue)
                    {
                        if (UserMapping.Any() && UserMapping.ContainsKey(_Changed.DeletedByID.Value))
                        {
                            _Changed.DeletedByID = UserMapping[_Changed.DeletedByID.Value];
                        }
                    }
                    // Clearing Attribute keeps Attach from attaching the loaded Attribute entity
                    // as well, so only AttributeID links the row.
                    _Changed.Attribute = null;
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(_Changed.AttributeID))
                    {
                        _Changed.AttributeID = AttributeMapping[_Changed.AttributeID];
                    }
                    // Attach plus Modified writes all columns of the stored row, found by its
                    // primary key, with the remapped laptop values.
                    aWritingContext.ReportItemAttributeValues.Attach(_Changed);
                    aWritingContext.Entry(_Changed).State = EntityState.Modified;
                }

                // All inserts and updates for attribute values are saved in this single call.
                aWritingContext.SaveChanges();
            }
            catch (Exception)
            {
                // The log text names the method; the exception itself is rethrown unchanged on the
                // next line.
                aEnvironment.Log(ErrorLogLevel.Fatal, "XControllerLaptopImport.Import_LaptopMode_ReportItemAttributeValues", "Error while importing ReportItemAttributeValues.", null);
                throw;
            }
        }

        #endregion Import ReportItemAttributeValues
    }
}
