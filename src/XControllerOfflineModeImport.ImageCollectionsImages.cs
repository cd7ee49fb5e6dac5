/*
 * Copies image collections and images that were created or changed offline from a reading context
 * into a writing context, and rebuilds the collection-to-plan link table. Each method reads
 * untracked entities and rewrites their foreign keys through static old-to-new ID maps that the
 * partial class shares (folders, users, binary images, collections, plans), then saves. New rows
 * are added, and changed rows are attached as modified. After saving, the IDs of new rows go into
 * ImageCollectionMapping or ImageMapping, so collections must be imported before images and before
 * the link table, which also needs PlanMapping. Every method logs a failure and rethrows it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Linq;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX.DataIO
{
	public static partial class XControllerOfflineModeImport
	{
		#region Private Methods 
		/// <summary>
		/// Rebuilds the links between image collections and plans. It reads the links of records
		/// created or changed offline from the reading context and writes them into the writing
		/// context, with IDs remapped.
		/// ImageCollectionMapping and PlanMapping must already be filled, so this runs after those
		/// records are imported.
		/// </summary>
		private static void Import_LaptopMode_ImageCollectionPlans(CurrentUserEnvironment aEnvironment, Entities aReadingContext,
			Entities aWritingContext)
		{
			// Declared outside the try so the catch block can log its SQL text and dispose it.
			SqlCeCommand lCommand = null;
			try
			{
				aEnvironment.Log(ErrorLogLevel.Entry, "GartetixXExport.Import_LaptopMode_ImageCollectionPlans", "Started");

				// These IDs use the reading database's numbering, before any mapping. The delete
				// step maps those of records created offline before matching the writing database.
				int[] lImageCollectionIDs = aReadingContext.ImageCollections.AsNoTracking()
					.Where(p => p.CreatedInLaptopMode || p.ChangedInLaptopMode).Select(p => p.ImageCollectionID)
					.ToArray();
				int[] lPlanIDs = aReadingContext.Plans.AsNoTracking().Where(p => p.CreatedInLaptopMode || p.ChangedInLaptopMode)
					.Select(p => p.PlanID).ToArray();

				// The link table is read with a raw SqlCeCommand over the reading context's own
				// connection, which must be a SqlCeConnection for the cast below to succeed; it is
				// opened here if needed and closed as soon as the rows are in the DataTable.
				var lConnection = aReadingContext.Database.Connection;
				if (lConnection.State != System.Data.ConnectionState.Open)
				{
					lConnection.Open();
				}

				var lDataTable = new System.Data.DataTable();
				lCommand = new SqlCeCommand("", (SqlCeConnection)lConnection);
				// This reads all links, not only those touching laptop-mode records. Only the rows
				// touching them are inserted again below.
				lCommand.CommandText = "SELECT ImageCollection_ImageCollectionID, Plan_PlanID FROM ImageCollectionPlans";
				lDataTable.Load(lCommand.ExecuteReader());
				lConnection.Close();
				// With no links and no offline records there is nothing to replace, and only a log
				// line is written.
				if (lDataTable.Rows.Count > 0 || lImageCollectionIDs.Length > 0 || lPlanIDs.Length > 0)
				{
					// 1. delete all ImageCollectionPlans with the IDs of the imported ImageCollections/Plans
					for (int i = 0; i < Math.Max(lImageCollectionIDs.Length, lPlanIDs.Length); i++)
					{
						string lSQL =
							"DELETE FROM ImageCollectionPlans WHERE ImageCollection_ImageCollectionID={0} OR Plan_PlanID={1}";

						// ExecuteSqlCommand turns the {0} and {1} placeholders into command
						// parameters rather than splicing the values into the SQL text.
						aWritingContext.Database.ExecuteSqlCommand(lSQL,
							i < lImageCollectionIDs.Length ? (ImageCollectionMapping.ContainsKey(lImageCollectionIDs[i]) ? ImageCollectionMapping[lImageCollectionIDs[i]] : lImageCollectionIDs[i]) : 0,
							i < lPlanIDs.Length ? (PlanMapping.ContainsKey(lPlanIDs[i]) ? PlanMapping[lPlanIDs[i]] : lPlanIDs[i]) : 0);
					}

					foreach (System.Data.DataRow lRow in lDataTable.AsEnumerable())
					{
						// 2. insert the ImageCollectionPlans of the imported ImageCollections/Plans anew
						if (lRow != null && (lImageCollectionIDs.Contains((int)lRow[0]) || lPlanIDs.Contains((int)lRow[1])))
						{
							// Each side is remapped on its own, and an ID without a mapping entry
							// is written as it is. Example: row (5, 9), with collection 5 mapped
							// to 120 and plan 9 unmapped, is inserted as (120, 9).
							if (ImageCollectionMapping.Any() && ImageCollectionMapping.ContainsKey((int)lRow[0]))
							{
								lRow[0] = ImageCollectionMapping[(int)lRow[0]];
							}

							if (PlanMapping.Any() && PlanMapping.ContainsKey((int)lRow[1]))
							{
								lRow[1] = PlanMapping[(int)lRow[1]];
							}

							string lSQL =
								"INSERT INTO ImageCollectionPlans (ImageCollection_ImageCollectionID, Plan_PlanID) VALUES ({0}, {1})";
							aWritingContext.Database.ExecuteSqlCommand(lSQL, lRow[0], lRow[1]);
						}
					}

					aWritingContext.SaveChanges();
				}
				else
				{
					aEnvironment.Log(ErrorLogLevel.Entry, "GartetixXExport.Import_LaptopMode_ImageCollectionPlans",
						"No ImageCollectionPlans found.");
				}

				lCommand.Dispose();
			}
			catch (Exception)
			{
				aEnvironment.Log(ErrorLogLevel.Error, "GartetixXExport.Import_LaptopMode_ImageCollectionPlans",
					"Error while inserting ImageCollectionPlan into Database. SQL: " + (lCommand != null ? lCommand.CommandText : "Could not create command"));
				if (lCommand != null) lCommand.Dispose();

				// A bare throw passes the original exception and its stack trace on to the caller
				// after logging.
				throw;
			}
		}

		/// <summary>
		/// Inserts image collections created offline and overwrites those only changed offline,
		/// after remapping their folder and user IDs through FolderMapping and UserMapping, then
		/// records the old-to-new IDs of the new collections in ImageCollectionMapping.
		/// </summary>
		private static void Import_LaptopMode_ImageCollections(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
		{
			try
			{
				aEnvironment.Log(ErrorLogLevel.Entry, "GartetixXExport.Import_LaptopMode_ImageCollections", "Started");
				List<ImageCollection> lNewImageCollections = aReadingContext.ImageCollections.AsNoTracking()
					.Where(p => p.CreatedInLaptopMode).ToList();
				List<ImageCollection> lUpdateImageCollections = aReadingContext.ImageCollections.AsNoTracking()
					.Where(p => p.ChangedInLaptopMode && !p.CreatedInLaptopMode).ToList();

				// Reading-database IDs of the new collections, captured before SaveChanges can
				// replace them with the writing database's keys.
				int[] lOldIDs = lNewImageCollections.Select(x => x.ImageCollectionID).ToArray();
				foreach (ImageCollection lNew in lNewImageCollections)
				{
					// A folder ID missing from FolderMapping is kept unchanged.
					if (FolderMapping.Any() && FolderMapping.ContainsKey(lNew.FolderID))
					{
						lNew.FolderID = FolderMapping[lNew.FolderID];
					}

					// The user references are nullable, so each one is remapped only when it is
					// set and present in UserMapping.
					if (lNew.CreatedByID != null && UserMapping.Any() && UserMapping.ContainsKey(lNew.CreatedByID.Value))
					{
						lNew.CreatedByID = UserMapping[lNew.CreatedByID.Value];
					}

					if (lNew.LastModifiedByID != null && UserMapping.Any() && UserMapping.ContainsKey(lNew.LastModifiedByID.Value))
					{
						lNew.LastModifiedByID = UserMapping[lNew.LastModifiedByID.Value];
					}

					if (lNew.DeletedByID != null && UserMapping.Any() && UserMapping.ContainsKey(lNew.DeletedByID.Value))
					{
						lNew.DeletedByID = UserMapping[lNew.DeletedByID.Value];
					}

					aWritingContext.ImageCollections.Add(lNew);
					aWritingContext.Entry(lNew).State = System.Data.Entity.EntityState.Added;
				}

				// The query for this list leaves out collections created offline, so each record
				// takes exactly one of the two paths.
				foreach (ImageCollection lUpdateImageCollection in lUpdateImageCollections)
				{
					if (FolderMapping.Any() && FolderMapping.ContainsKey(lUpdateImageCollection.FolderID))
					{
						lUpdateImageCollection.FolderID = FolderMapping[lUpdateImageCollection.FolderID];
					}

					if (lUpdateImageCollection.CreatedByID != null && UserMapping.Any() &&
					    UserMapping.ContainsKey(lUpdateImageCollection.CreatedByID.Value))
					{
						lUpdateImageCollection.CreatedByID = UserMapping[lUpdateImageCollection.CreatedByID.Value];
					}

					if (lUpdateImageCollection.LastModifiedByID != null && UserMapping.Any() &&
					    UserMapping.ContainsKey(lUpdateImageCollection.LastModifiedByID.Value))
					{
						lUpdateImageCollection.LastModifiedByID = UserMapping[lUpdateImageCollection.LastModifiedByID.Value];
					}

					if (lUpdateImageCollection.DeletedByID != null && UserMapping.Any() &&
					    UserMapping.ContainsKey(lUpdateImageCollection.DeletedByID.Value))
					{
						lUpdateImageCollection.DeletedByID = UserMapping[lUpdateImageCollection.DeletedByID.Value];
					}

					// Attaching and then setting Modified marks every property as changed, so
					// SaveChanges overwrites the whole stored row with the offline values.
					aWritingContext.ImageCollections.Attach(lUpdateImageCollection);
					aWritingContext.Entry(lUpdateImageCollection).State = System.Data.Entity.EntityState.Modified;
				}

				aWritingContext.SaveChanges();

				// The IDs are read again from the same objects after saving; Entity Framework
				// writes store-generated keys back into them, so index i of both arrays refers to
				// the same collection. Example: old IDs [5, 6] and persisted IDs [120, 121] map 5
				// to 120 and 6 to 121.
				int[] lPersistedIDs = lNewImageCollections.Select(x => x.ImageCollectionID).ToArray();
				for (int i = 0; i < lOldIDs.Length && i < lPersistedIDs.Length; i++)
				{
					ImageCollectionMapping.Add(lOldIDs[i], lPersistedIDs[i]);
				}
			}
			catch (Exception)
			{
				aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_ImageCollections", "Error handling ImageCollections.");
				throw;
			}
		}

		/// <summary>
		/// Repeats the collection steps for images and also remaps BinaryImageID through
		/// BinaryImageMapping and ImageCollectionID through ImageCollectionMapping, so collections
		/// must already be imported; the old-to-new IDs of new images go into ImageMapping.
		/// </summary>
		private static void Import_LaptopMode_Images(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
		{
			try
			{
				aEnvironment.Log(ErrorLogLevel.Entry, "GartetixXExport.Import_LaptopMode_Images", "Started");
				List<Image> lNewImages = aReadingContext.Images.AsNoTracking().Where(p => p.CreatedInLaptopMode).ToList();
				List<Image> lUpdateImages = aReadingContext.Images.AsNoTracking().Where(p => p.ChangedInLaptopMode && !p.CreatedInLaptopMode).ToList();

				int[] lOldIDs = lNewImages.Select(x => x.ImageID).ToArray();
				foreach (Image lNew in lNewImages)
				{
					// BinaryImageID is nullable, so it is remapped only when set; an ID missing
					// from the map stays as it is.
					if (lNew.BinaryImageID != null && BinaryImageMapping.Any() && BinaryImageMapping.ContainsKey(lNew.BinaryImageID.Value))
					{
						lNew.BinaryImageID = BinaryImageMapping[lNew.BinaryImageID.Value];
					}

					if (ImageCollectionMapping.Any() && ImageCollectionMapping.ContainsKey(lNew.ImageCollectionID))
					{
						lNew.ImageCollectionID = ImageCollectionMapping[lNew.ImageCollectionID];
					}

					if (lNew.CreatedByID != null && UserMapping.Any() && UserMapping.ContainsKey(lNew.CreatedByID.Value))
					{
						lNew.CreatedByID = UserMapping[lNew.CreatedByID.Value];
					}

					if (lNew.LastModifiedByID != null && UserMapping.Any() && UserMapping.ContainsKey(lNew.LastModifiedByID.Value))
					{
						lNew.LastModifiedByID = UserMapping[lNew.LastModifiedByID.Value];
					}

					if (lNew.DeletedByID != null && UserMapping.Any() && UserMapping.ContainsKey(lNew.DeletedByID.Value))
					{
						lNew.DeletedByID = UserMapping[lNew.DeletedByID.Value];
					}

					aWritingContext.Images.Add(lNew);
					aWritingContext.Entry(lNew).State = System.Data.Entity.EntityState.Added;
				}

				foreach (Image lUpdateImage in lUpdateImages)
				{
					if (lUpdateImage.BinaryImageID != null && BinaryImageMapping.Any() &&
					    BinaryImageMapping.ContainsKey(lUpdateImage.BinaryImageID.Value))
					{
						lUpdateImage.BinaryImageID = BinaryImageMapping[lUpdateImage.BinaryImageID.Value];
					}

					// A changed image may now belong to a collection created offline, so its
					// collection ID is remapped as well.
					if (ImageCollectionMapping.Any() && ImageCollectionMapping.ContainsKey(lUpdateImage.ImageCollectionID))
					{
						lUpdateImage.ImageCollectionID = ImageCollectionMapping[lUpdateImage.ImageCollectionID];
					}

					if (lUpdateImage.CreatedByID != null && UserMapping.Any() && UserMapping.ContainsKey(lUpdateImage.CreatedByID.Value))
					{
						lUpdateImage.CreatedByID = UserMapping[lUpdateImage.CreatedByID.Value];
					}

					if (lUpdateImage.LastModifiedByID != null && UserMapping.Any() &&
					    UserMapping.ContainsKey(lUpdateImage.LastModifiedByID.Value))
					{
						lUpdateImage.LastModifiedByID = UserMapping[lUpdateImage.LastModifiedByID.Value];
					}

					if (lUpdateImage.DeletedByID != null && UserMapping.Any() && UserMapping.ContainsKey(lUpdateImage.DeletedByID.Value))
					{
						lUpdateImage.DeletedByID = UserMapping[lUpdateImage.DeletedByID.Value];
					}

					// As with collections, the whole stored row is overwritten with the offline
					// values.
					aWritingContext.Images.Attach(lUpdateImage);
					aWritingContext.Entry(lUpdateImage).State = System.Data.Entity.EntityState.Modified;
				}

				aWritingContext.SaveChanges();

				// Old and persisted IDs are paired by index, as for collections, and the pairs go
				// into ImageMapping.
				int[] lPersistedIDs = lNewImages.Select(x => x.ImageID).ToArray();
				for (int i = 0; i < lOldIDs.Length && i < lPersistedIDs.Length; i++)
				{
					ImageMapping.Add(lOldIDs[i], lPersistedIDs[i]);
				}
			}
			catch (Exception)
			{
				aEnvironment.Log(ErrorLogLevel.Error, "XControllerLaptopImport.Import_LaptopMode_Images", "Error handling Images.");
				throw;
			}
		}
		#endregion
	}
}
