/*
 * Copies folders, functions and folder attribute values recorded offline from a reading context
 * into a writing context, translating their foreign keys through the class's shared old-to-new ID
 * dictionaries. Each method loads untracked rows flagged as created offline, or as changed but not
 * created offline. It rewrites every project, user, folder, attribute and option ID that has a
 * mapping, inserts the created rows, overwrites the changed ones, then saves once. The folder and
 * function imports then record each created row's old key against its key after saving, in
 * FolderMapping or FunctionMapping. Import_LaptopMode_FolderAttributeValues reads FolderMapping,
 * so attribute values of folders created offline only get the new folder IDs if
 * Import_LaptopMode_Folders has run first.
 */
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;
using System;
using System.Data;
using System.Data.Entity;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Gartetix.GartetixX.DataIO
{
	public static partial class XControllerOfflineModeImport
	{
		/// <summary>
		/// Both loops apply the same remapping. Created values are inserted and changed values
		/// replace their existing rows, all in one SaveChanges call. Any exception is logged and
		/// rethrown.
		/// </summary>
		private static void Import_LaptopMode_FolderAttributeValues(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
		{
			try
			{
				aEnvironment.Log(ErrorLogLevel.DoTrace, "GartetixXExport.Import_LaptopMode_FolderAttributeValues", "Started");

				// Import 
				List<FolderAttributeValue> lCreatedStateValues = aReadingContext.FolderAttributeValues
																								.AsNoTracking()
																								.Include(s => s.Attribute)
																								.Where(x => x.CreatedInLaptopMode).ToList();
				// Both queries include Attribute because the data type test below reads it before
				// the navigation is cleared. The CreatedInLaptopMode == false test keeps a row
				// that was both created and changed offline out of this list, so it is only
				// inserted and never also updated.
				List<FolderAttributeValue> lChangedStateValues = aReadingContext.FolderAttributeValues
																								.AsNoTracking()
																								.Include(s => s.Attribute)
																								.Where(x => x.ChangedInLaptopMode && x.CreatedInLaptopMode == false).ToList();

				// Rows loaded with AsNoTracking are tracked by neither context, so they can be
				// edited in place and then handed to the writing context.
				foreach (var lFolderAttributeValue in lCreatedStateValues)
				{
					#region Change entries with new Foreign Keys

					if (FolderMapping.Any() && FolderMapping.ContainsKey(lFolderAttributeValue.FolderID))
					{
						lFolderAttributeValue.FolderID = FolderMapping[lFolderAttributeValue.FolderID];
					}

					// Single and Multiple values are always checked for an option ID; Hierarchical
					// ones only when some option has been remapped. With an empty option mapping,
					// a Hierarchical value therefore keeps its AttributeOptionID even if its Value
					// is not an integer. Other data types skip this block entirely.
					if ((lFolderAttributeValue.Attribute.AttributeDataType == AttributeDataType.Single)
						|| (lFolderAttributeValue.Attribute.AttributeDataType == AttributeDataType.Multiple)
						|| (lFolderAttributeValue.Attribute.AttributeDataType == AttributeDataType.Hierarchical && AttributeOptionMapping.Any()))
					{
						// Changed the ID of the AttributeOption in Value
						int lOldAttributeOptionID = 0;

						// Example: with a mapping of 17 to 42, a Value of "17" becomes "42" and
						// AttributeOptionID becomes 42. A Value that is not an integer keeps its
						// text but loses its AttributeOptionID; an option with no mapping already
						// exists centrally and keeps it.
						if (int.TryParse(lFolderAttributeValue.Value, out lOldAttributeOptionID) && AttributeOptionMapping.ContainsKey(lOldAttributeOptionID))
						{
							lFolderAttributeValue.Value = AttributeOptionMapping[lOldAttributeOptionID].ToString();
							lFolderAttributeValue.AttributeOptionID = AttributeOptionMapping[lOldAttributeOptionID];
						}
						else if (!int.TryParse(lFolderAttributeValue.Value, out lOldAttributeOptionID))
						{
							lFolderAttributeValue.AttributeOptionID = null;
						}
					}

					// A user ID is swapped only when it is set and mapped; a null or unmapped ID
					// is kept as it is. The same holds for every other mapping in these loops.
					if (lFolderAttributeValue.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lFolderAttributeValue.CreatedByID.Value))
					{
						lFolderAttributeValue.CreatedByID = UserMapping[lFolderAttributeValue.CreatedByID.Value];
					}
					if (lFolderAttributeValue.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lFolderAttributeValue.LastModifiedByID.Value))
					{
						lFolderAttributeValue.LastModifiedByID = UserMapping[lFolderAttributeValue.LastModifiedByID.Value];
					}
					if (lFolderAttributeValue.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lFolderAttributeValue.DeletedByID.Value))
					{
						lFolderAttributeValue.DeletedByID = UserMapping[lFolderAttributeValue.DeletedByID.Value];
					}
					lFolderAttributeValue.Attribute = null;  // important, because EF can try to save the parent entities as well.
					// An attribute created offline is given its central ID here. Without this step
					// the row would keep pointing at the laptop-side attribute key.
					if (AttributeMapping.Any() && AttributeMapping.ContainsKey(lFolderAttributeValue.AttributeID))
					{
						lFolderAttributeValue.AttributeID = AttributeMapping[lFolderAttributeValue.AttributeID];
					}
					#endregion

					// The value is inserted with the keys as remapped above.
					aWritingContext.FolderAttributeValues.Add(lFolderAttributeValue);
					aWritingContext.Entry(lFolderAttributeValue).State = EntityState.Added;
				}

				foreach (var lFolderAttributeValue in lChangedStateValues)
				{
					#region Change entries with new Foreign Keys

					if (FolderMapping.Any() && FolderMapping.ContainsKey(lFolderAttributeValue.FolderID))
					{
						lFolderAttributeValue.FolderID = FolderMapping[lFolderAttributeValue.FolderID];
					}

					if ((lFolderAttributeValue.Attribute.AttributeDataType == AttributeDataType.Single)
						|| (lFolderAttributeValue.Attribute.AttributeDataType == AttributeDataType.Multiple)
						|| (lFolderAttributeValue.Attribute.AttributeDataType == AttributeDataType.Hierarchical && AttributeOptionMapping.Any()))
					{
						// Changed the ID of the AttributeOption in Value
						int lOldAttributeOptionID = 0;

						if (int.TryParse(lFolderAttributeValue.Value, out lOldAttributeOptionID) && AttributeOptionMapping.ContainsKey(lOldAttributeOptionID))
						{
							lFolderAttributeValue.Value = AttributeOptionMapping[lOldAttributeOptionID].ToString();
							lFolderAttributeValue.AttributeOptionID = AttributeOptionMapping[lOldAttributeOptionID];
						}
						else if (!int.TryParse(lFolderAttributeValue.Value, out lOldAttributeOptionID))
						{
							lFolderAttributeValue.AttributeOptionID = null;
						}
					}

					if (lFolderAttributeValue.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lFolderAttributeValue.CreatedByID.Value))
					{
						lFolderAttributeValue.CreatedByID = UserMapping[lFolderAttributeValue.CreatedByID.Value];
					}
					if (lFolderAttributeValue.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lFolderAttributeValue.LastModifiedByID.Value))
					{
						lFolderAttributeValue.LastModifiedByID = UserMapping[lFolderAttributeValue.LastModifiedByID.Value];
					}
					if (lFolderAttributeValue.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lFolderAttributeValue.DeletedByID.Value))
					{
						lFolderAttributeValue.DeletedByID = UserMapping[lFolderAttributeValue.DeletedByID.Value];
					}
					lFolderAttributeValue.Attribute = null;  // important, because EF can try to save the parent entities as well.
					if (AttributeMapping.Any() && AttributeMapping.ContainsKey(lFolderAttributeValue.AttributeID))
					{
						lFolderAttributeValue.AttributeID = AttributeMapping[lFolderAttributeValue.AttributeID];
					}
					#endregion

					// Attach followed by Modified marks every scalar property as changed.
					// SaveChanges therefore writes the whole laptop row over the central row with
					// the same key, not only the fields edited offline.
					aWritingContext.FolderAttributeValues.Attach(lFolderAttributeValue);
					aWritingContext.Entry(lFolderAttributeValue).State = EntityState.Modified;
				}
				// A single SaveChanges covers both the inserts and the updates. If it throws, the
				// catch below logs the error and rethrows.
				aWritingContext.SaveChanges();
			}
			catch (Exception)
			{
				aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_FolderAttributeValues", "Error handling FolderAttributeValues.");
				// throw; keeps the original exception and its stack trace for the caller.
				throw;
			}
		}

		/// <summary>
		/// Folders go through the same steps as attribute values, remapping ProjectID and the user
		/// IDs. Afterwards FolderMapping is extended with the keys the created folders have once
		/// saved.
		/// </summary>
		private static void Import_LaptopMode_Folders(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
		{
			try
			{
				aEnvironment.Log(ErrorLogLevel.DoTrace, "GartetixXExport.Import_LaptopMode_Folders", "Started");

				// Import 
				List<Folder> lCreatedStateFolders = aReadingContext.Folders.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
				List<Folder> lChangedStateFolders = aReadingContext.Folders.AsNoTracking().Where(x => x.ChangedInLaptopMode && x.CreatedInLaptopMode == false).ToList();

				// Old keys are captured before SaveChanges, because the same Folder objects carry
				// their keys as saved afterwards.
				var lOldFolderIDs = lCreatedStateFolders.Select(x => x.FolderID).ToArray();
				foreach (var lFolder in lCreatedStateFolders)
				{
					#region Change entries with new Foreign Keys

					if (ProjectMapping.Any() && ProjectMapping.ContainsKey(lFolder.ProjectID))
					{
						lFolder.ProjectID = ProjectMapping[lFolder.ProjectID];
					}
					if (lFolder.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lFolder.CreatedByID.Value))
					{
						lFolder.CreatedByID = UserMapping[lFolder.CreatedByID.Value];
					}
					if (lFolder.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lFolder.LastModifiedByID.Value))
					{
						lFolder.LastModifiedByID = UserMapping[lFolder.LastModifiedByID.Value];
					}
					if (lFolder.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lFolder.DeletedByID.Value))
					{
						lFolder.DeletedByID = UserMapping[lFolder.DeletedByID.Value];
					}
					lFolder.Lock = null; // important, because EF can try to save the parent entities as well.

					#endregion

					aWritingContext.Folders.Add(lFolder);
					aWritingContext.Entry(lFolder).State = EntityState.Added;
				}

				foreach (var lFolder in lChangedStateFolders)
				{
					#region Change entries with new Foreign Keys

					if (ProjectMapping.Any() && ProjectMapping.ContainsKey(lFolder.ProjectID))
					{
						lFolder.ProjectID = ProjectMapping[lFolder.ProjectID];
					}
					if (lFolder.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lFolder.CreatedByID.Value))
					{
						lFolder.CreatedByID = UserMapping[lFolder.CreatedByID.Value];
					}
					if (lFolder.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lFolder.LastModifiedByID.Value))
					{
						lFolder.LastModifiedByID = UserMapping[lFolder.LastModifiedByID.Value];
					}
					if (lFolder.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lFolder.DeletedByID.Value))
					{
						lFolder.DeletedByID = UserMapping[lFolder.DeletedByID.Value];
					}
					lFolder.Lock = null; // important, because EF can try to save the parent entities as well.

					#endregion

					aWritingContext.Folders.Attach(lFolder);
					aWritingContext.Entry(lFolder).State = EntityState.Modified;
				}
				aWritingContext.SaveChanges();

				// Read after SaveChanges, by which point EF has written any store-generated keys
				// back into the inserted entities. Both arrays come from the same list in the same
				// order, so index i pairs one folder's old and new key. For example, old [5, 9]
				// and new [120, 121] give 5→120 and 9→121.
				var lNewFolderIDs = lCreatedStateFolders.Select(x => x.FolderID).ToArray();
				for (int lIndex = 0; lIndex < lOldFolderIDs.Length && lIndex < lNewFolderIDs.Length; lIndex++)
				{
					// Dictionary.Add throws if an old key is already mapped, for example if the
					// mapping still holds entries from an earlier run. That exception is logged
					// and rethrown like any other.
					FolderMapping.Add(lOldFolderIDs[lIndex], lNewFolderIDs[lIndex]);
				}
			}
			catch (Exception)
			{
				aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_Folders", "Error handling Folders.");
				throw;
			}
		}

		/// <summary>
		/// Functions follow the same steps as folders and record their new keys in FunctionMapping.
		/// ProjectID is nullable here, so a function with no project keeps a null ProjectID.
		/// </summary>
		private static void Import_LaptopMode_Functions(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
		{
			try
			{
				aEnvironment.Log(ErrorLogLevel.DoTrace, "GartetixXExport.Import_LaptopMode_Functions", "Started");

				// Import 
				List<Function> lCreatedStateFunctions = aReadingContext.Functions.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
				List<Function> lChangedStateFunctions = aReadingContext.Functions.AsNoTracking().Where(x => x.ChangedInLaptopMode && x.CreatedInLaptopMode == false).ToList();

				var lOldFunctionIDs = lCreatedStateFunctions.Select(x => x.FunctionID).ToArray();
				foreach (var lFunction in lCreatedStateFunctions)
				{
					#region Change entries with new Foreign Keys

					// A function created offline inside a project that was also created offline
					// gets that project's central ID here.
					if (lFunction.ProjectID.HasValue &&  ProjectMapping.Any() && ProjectMapping.ContainsKey(lFunction.ProjectID.Value))
					{
						lFunction.ProjectID = ProjectMapping[lFunction.ProjectID.Value];
					}
					if (lFunction.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lFunction.CreatedByID.Value))
					{
						lFunction.CreatedByID = UserMapping[lFunction.CreatedByID.Value];
					}
					if (lFunction.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lFunction.LastModifiedByID.Value))
					{
						lFunction.LastModifiedByID = UserMapping[lFunction.LastModifiedByID.Value];
					}
					if (lFunction.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lFunction.DeletedByID.Value))
					{
						lFunction.DeletedByID = UserMapping[lFunction.DeletedByID.Value];
					}
					#endregion

					aWritingContext.Functions.Add(lFunction);
					aWritingContext.Entry(lFunction).State = EntityState.Added;
				}

				foreach (var lFunction in lChangedStateFunctions)
				{
					#region Change entries with new Foreign Keys

					if (lFunction.ProjectID.HasValue && ProjectMapping.Any() && ProjectMapping.ContainsKey(lFunction.ProjectID.Value))
					{
						lFunction.ProjectID = ProjectMapping[lFunction.ProjectID.Value];
					}
					if (lFunction.CreatedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lFunction.CreatedByID.Value))
					{
						lFunction.CreatedByID = UserMapping[lFunction.CreatedByID.Value];
					}
					if (lFunction.LastModifiedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lFunction.LastModifiedByID.Value))
					{
						lFunction.LastModifiedByID = UserMapping[lFunction.LastModifiedByID.Value];
					}
					if (lFunction.DeletedByID.HasValue && UserMapping.Any() && UserMapping.ContainsKey(lFunction.DeletedByID.Value))
					{
						lFunction.DeletedByID = UserMapping[lFunction.DeletedByID.Value];
					}
					#endregion

					// As for attribute values, the whole function row replaces the central row
					// with the same key.
					aWritingContext.Functions.Attach(lFunction);
					aWritingContext.Entry(lFunction).State = EntityState.Modified;
				}

				aWritingContext.SaveChanges();

				// The pairing works as it does for folders. Add and SaveChanges leave the list
				// order unchanged, so position i in both arrays refers to the same function.
				var lNewFunctionIDs = lCreatedStateFunctions.Select(x => x.FunctionID).ToArray();
				for (int lIndex = 0; lIndex < lOldFunctionIDs.Length && lIndex < lNewFunctionIDs.Length; lIndex++)
				{
					FunctionMapping.Add(lOldFunctionIDs[lIndex], lNewFunctionIDs[lIndex]);
				}
			}
			catch (Exception)
			{
				aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_Functions", "Error handling Functions.");
				throw;
			}
		}
	}
}
