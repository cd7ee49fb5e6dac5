/*
 * Copies company attribute values and company functions that belong to the chosen source project
 * data from a reading context into a writing context. Each method loads the source rows untracked
 * and rewrites their foreign keys through the class's shared mapping dictionaries for attribute
 * options, attributes, company project data and functions. It then either adds each row or updates
 * the matching row already in the target. These mappings are only read here, so whatever fills
 * them must run before either method. Each method writes its changes in a single SaveChanges call
 * and then calls DetachAll on both contexts; any failure is logged and rethrown.
 */
using Newtonsoft.Json;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace Gartetix.GartetixX.DataIO
{
    public static partial class XControllerProjectImport
    {
        /// <summary>
        /// Imports company attribute values.
        /// </summary>
        /// <param name="aEnvironment">The environment.</param>
        /// <param name="aImportSourcePath">The import source path.</param>
        /// <param name="aSourceCompanyProjectDataIDs">The source project ids.</param>
        /// <param name="aReplaceAddresses">if set to <c>true</c> [replace addresses].</param>
        /// <param name="aReadingContext">The reading context.</param>
        /// <param name="aWritingContext">The writing context.</param>
        public static void Import_Project_CompanyAttributeValues(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceCompanyProjectDataIDs, bool aReplaceAddresses,
            Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Info, "GartetixXProjectImport", $"Importing CompanyAttributeValues.");

                // Rows are loaded untracked and materialized with ToList before the loop, so the
                // reading query is finished before the writing context is used. Values of
                // EIDVerification attributes are never copied. Include loads Attribute so its data
                // type can be tested below.
                foreach (CompanyAttributeValue createdCompanyAttributeValue in aReadingContext.CompanyAttributeValues.AsNoTracking().Include(s => s.Attribute)
                    .Where(x => x.CompanyProjectDataID.HasValue && aSourceCompanyProjectDataIDs.Contains(x.CompanyProjectDataID.Value) && x.Attribute.AttributeDataType != AttributeDataType.EIDVerification).ToList())
                {
                    // transform the value if it is an attribute option
                    if ((createdCompanyAttributeValue.Attribute.AttributeDataType == AttributeDataType.String) || (createdCompanyAttributeValue.Attribute.AttributeDataType == AttributeDataType.List) || (createdCompanyAttributeValue.Attribute.AttributeDataType == AttributeDataType.ObjectReference && AttributeOptionMapping.Any()))
                    {
                        int previousAttributeOptionID = 0;
                        // String and List values always enter this branch, but ObjectReference
                        // values do so only when some option mapping exists. A value such as "17"
                        // with a mapping entry of 17 to 42 becomes "42", and its AttributeOptionID
                        // becomes 42.
                        if (int.TryParse(createdCompanyAttributeValue.Value, out previousAttributeOptionID))
                        {
                            // if the previous attribute optionID has been changed add the new one
                            if (AttributeOptionMapping.ContainsKey(previousAttributeOptionID))
                            {
                                createdCompanyAttributeValue.Value = AttributeOptionMapping[previousAttributeOptionID].ToString();
                                createdCompanyAttributeValue.AttributeOptionID = AttributeOptionMapping[previousAttributeOptionID];
                            }
                            else
                            {
                                // A numeric value without a mapping entry keeps its text but loses
                                // its option link. For example, "17" with no key 17 stays "17" and
                                // gets a null AttributeOptionID.
                                createdCompanyAttributeValue.AttributeOptionID = null;
                            }
                        }
                        else
                        {
                            // A non-numeric value such as "abc" keeps its text unchanged, and any
                            // option link it had is cleared.
                            createdCompanyAttributeValue.AttributeOptionID = null;
                        }
                    }

                    // The navigation is cleared before Add. Adding an entity in Entity Framework
                    // also marks its attached graph as Added, which would include the loaded
                    // Attribute.
                    createdCompanyAttributeValue.Attribute = null;

                    // remap the ID to the new AttributeID;
                    if (AttributeMapping.Any() && AttributeMapping.ContainsKey(createdCompanyAttributeValue.AttributeID))
                    {
                        // An ID without a mapping entry keeps its source value.
                        createdCompanyAttributeValue.AttributeID = AttributeMapping[createdCompanyAttributeValue.AttributeID];
                    }

                    // remap the ID to the new CompanyProjectDataID;
                    if (createdCompanyAttributeValue.CompanyProjectDataID.HasValue && CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(createdCompanyAttributeValue.CompanyProjectDataID.Value))
                    {
                        createdCompanyAttributeValue.CompanyProjectDataID = CompanyProjectDataMapping[createdCompanyAttributeValue.CompanyProjectDataID.Value];
                    }

                    // The target row is matched on the remapped attribute and project data pair.
                    // Both remappings above must therefore happen before this lookup.
                    if (!aWritingContext.CompanyAttributeValues.Any(s => s.AttributeID == createdCompanyAttributeValue.AttributeID && s.CompanyProjectDataID == createdCompanyAttributeValue.CompanyProjectDataID))
                    {
                        // The new row is linked only through its remapped CompanyProjectDataID,
                        // not to a company.
                        createdCompanyAttributeValue.CompanyID = null;
                        createdCompanyAttributeValue.CreatedByID = aEnvironment.CurrentUser.UserID;
                        createdCompanyAttributeValue.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                        // DeletedByID is replaced only when it is set. A deleted source row
                        // therefore stays marked deleted, but the deletion is attributed to the
                        // current user.
                        if (createdCompanyAttributeValue.DeletedByID.HasValue)
                        {
                            createdCompanyAttributeValue.DeletedByID = aEnvironment.CurrentUser.UserID;
                        }

                        aWritingContext.CompanyAttributeValues.Add(createdCompanyAttributeValue);
                    }
                    else
                    {
                        // Each matching row costs one query for Any and one for FirstOrDefault.
                        // The existing row keeps its CreatedByID; only the value, its option link,
                        // deletion state and modifier are overwritten.
                        CompanyAttributeValue dbCompanyAttributeValue = aWritingContext.CompanyAttributeValues.FirstOrDefault(s => s.AttributeID == createdCompanyAttributeValue.AttributeID && s.CompanyProjectDataID == createdCompanyAttributeValue.CompanyProjectDataID);
                        dbCompanyAttributeValue.Value = createdCompanyAttributeValue.Value;
                        dbCompanyAttributeValue.AttributeOptionID = createdCompanyAttributeValue.AttributeOptionID;
                        dbCompanyAttributeValue.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                        // The deletion flag is taken from the source, so importing can both delete
                        // and restore an existing value.
                        dbCompanyAttributeValue.IsDeleted = createdCompanyAttributeValue.IsDeleted;
                        if (createdCompanyAttributeValue.DeletedByID.HasValue)
                        {
                            dbCompanyAttributeValue.DeletedByID = aEnvironment.CurrentUser.UserID;
                        }

                        // Marking the whole entry as Modified makes the update write every column,
                        // not only the ones that changed.
                        aWritingContext.Entry(dbCompanyAttributeValue).State = EntityState.Modified;
                        createdCompanyAttributeValue.CompanyProjectDataID = dbCompanyAttributeValue.CompanyProjectDataID;
                    }
                }

                // All adds and updates from the loop are saved together after it ends. If the loop
                // throws part way through, nothing from this step has been written yet.
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();
                aReadingContext.DetachAll();
            }
            catch (Exception)
            {
                // The error is logged without the exception's details. The bare throw then
                // rethrows the exception with its original stack trace.
                aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_CompanyAttributeValues", "Error while importing CompanyAttributeValues.");
                throw;
            }
        }

        /// <summary>
        /// Import company functions
        /// </summary>
        /// <param name="aEnvironment">The environment.</param>
        /// <param name="aImportSourcePath">The import source path.</param>
        /// <param name="aSourceCompanyProjectDataIDs">The source project ids.</param>
        /// <param name="aReplaceAddresses">if set to <c>true</c> [replace addresses].</param>
        /// <param name="aReadingContext">The reading context.</param>
        /// <param name="aWritingContext">The writing context.</param>
        public static void Import_Project_CompanyFunctions(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceCompanyProjectDataIDs, bool aReplaceAddresses,
            Entities aReadingContext, Entities aWritingContext)
        {
            try
            {
                aEnvironment.Log(ErrorLogLevel.Info, "GartetixXProjectImport", $"Importing CompanyFunctions.");

                // Unlike the attribute values, no navigation is included, so there is nothing to
                // clear before Add.
                foreach (CompanyFunction createdCompanyFunction in aReadingContext.CompanyFunctions.AsNoTracking()
                    .Where(x => x.CompanyProjectDataID.HasValue && aSourceCompanyProjectDataIDs.Contains(x.CompanyProjectDataID.Value)).ToList())
                {
                    // remap the ID to the new CompanyProjectDataID;
                    if (createdCompanyFunction.CompanyProjectDataID.HasValue && CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(createdCompanyFunction.CompanyProjectDataID.Value))
                    {
                        createdCompanyFunction.CompanyProjectDataID = CompanyProjectDataMapping[createdCompanyFunction.CompanyProjectDataID.Value];
                    }

                    // remap the ID to the new FunctionID;
                    if (FunctionMapping.Any() && FunctionMapping.ContainsKey(createdCompanyFunction.FunctionID))
                    {
                        createdCompanyFunction.FunctionID = FunctionMapping[createdCompanyFunction.FunctionID];
                    }

                    // if the function already exists get it
                    if (aWritingContext.CompanyFunctions.Any(s => s.CompanyProjectDataID == createdCompanyFunction.CompanyProjectDataID && s.FunctionID == createdCompanyFunction.FunctionID))
                    {
                        CompanyFunction dbCompanyFunction = aWritingContext.CompanyFunctions.FirstOrDefault(s => s.CompanyProjectDataID == createdCompanyFunction.CompanyProjectDataID && s.FunctionID == createdCompanyFunction.FunctionID);
                        // The default flag is moved only when the source is default and the target
                        // is not. A non-default source never clears an existing default. For
                        // example, if project data 5 has A as default and the imported B is
                        // default, then A becomes false and B becomes true.
                        if (createdCompanyFunction.IsDefault && !dbCompanyFunction.IsDefault)
                        {
                            // set all other to default false
                            foreach (CompanyFunction dbAllOtherCompanyFunction in aWritingContext.CompanyFunctions.Where(s => s.CompanyProjectDataID == createdCompanyFunction.CompanyProjectDataID).ToList())
                            {
                                // This query also returns dbCompanyFunction itself. The context
                                // resolves both queries to the same tracked instance, so it is
                                // briefly set to false here and then set back to true below.
                                dbAllOtherCompanyFunction.IsDefault = false;
                                aWritingContext.Entry(dbAllOtherCompanyFunction).State = EntityState.Modified;
                            }

                            dbCompanyFunction.IsDefault = true;
                        }

                        // An existing function keeps its other fields. Only the modifier and, when
                        // the source was deleted, the deleter change. Unlike attribute values,
                        // IsDeleted is not copied.
                        dbCompanyFunction.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                        if (createdCompanyFunction.DeletedByID.HasValue)
                        {
                            dbCompanyFunction.DeletedByID = aEnvironment.CurrentUser.UserID;
                        }

                        aWritingContext.Entry(dbCompanyFunction).State = EntityState.Modified;
                        createdCompanyFunction.FunctionID = dbCompanyFunction.FunctionID;
                    }
                    else
                    {
                        createdCompanyFunction.CreatedByID = aEnvironment.CurrentUser.UserID;
                        createdCompanyFunction.LastModifiedByID = aEnvironment.CurrentUser.UserID;
                        if (createdCompanyFunction.DeletedByID.HasValue)
                        {
                            createdCompanyFunction.DeletedByID = aEnvironment.CurrentUser.UserID;
                        }

                        // As with attribute values, the new row is tied only to its remapped
                        // project data, and its IsDefault is taken from the source as is.
                        createdCompanyFunction.CompanyID = null;
                        aWritingContext.CompanyFunctions.Add(createdCompanyFunction);
                    }
                }

                // This step is saved in one batch, the same way as the attribute values above,
                // before both contexts are detached.
                aWritingContext.ChangeTracker.DetectChanges();
                aWritingContext.SaveChanges();
                aWritingContext.DetachAll();
                aReadingContext.DetachAll();
            }
            catch (Exception)
            {
                // The error is logged under this method's name and then rethrown to the caller.
                aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_CompanyFunctions", "Error while importing CompanyFunctions.");
                throw;
            }
        }
    }
}
