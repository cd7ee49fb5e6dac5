/*
 * Copies agenda rows, default agenda and mail textblocks, and image collections from a reading
 * context into a writing context, limited to chosen source report collections or folders. Each
 * method loads one whole table untracked, filters it in memory by the given source IDs, and
 * rewrites foreign keys through the class's shared mapping dictionaries. It then stamps the
 * current user into the audit fields, saves once and detaches both contexts. Agendas and image
 * collections also record source-to-new key pairs in AgendaMapping and ImageCollectionMapping and
 * only then call their child imports, which read those pairs. Failures are logged as critical and
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Gartetix;
using Gartetix.GartetixX;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;
using Gartetix.GartetixX.Crypto;

namespace Gartetix.GartetixX.DataIO
{
    /// <summary>
    /// Implements the Gartetix.GartetixX->[XController] module in Gartetix.GartetixX.DataIO.
    /// </summary>
    public static partial class XControllerProjectImport
    {
		/// <summary>
		/// Imports AgendaDefaultTextblock data from another database.
		/// </summary>
		public static void Import_Project_AgendaDefaultTextblocks(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceReportCollectionIDs, Entities aReadingContext, Entities aWritingContext)

		{
			try
			{
				aEnvironment.Log(Gartetix.GartetixX.Log.ErrorLogLevel.Information, "GartetixXProjectImport", string.Format("Importing AgendaDefaultTextblocks."));

				// The table is read with AsNoTracking, so the reading context does not track these
				// objects, and they can be added to the writing context below as new rows.
				List<ReportCollectionDefaultAgendaTextblock> lAgendaDefaultTextblocks = aReadingContext.ReportCollectionDefaultAgendaTextblocks.AsNoTracking().ToList();

				// Rows whose ReportCollectionID is not among the selected source collections are
				// dropped. An empty ID set leaves nothing to add, and the save below then inserts
				// nothing.
				lAgendaDefaultTextblocks.RemoveAll(x => !aSourceReportCollectionIDs.Contains(x.ReportCollectionID));



				foreach (var lEntity in lAgendaDefaultTextblocks)
				{
					// A key with no mapping entry is kept as it is, so it keeps its source number
					// in the target. For example, with TextBlockTemplateMapping holding 5→42,
					// template 5 becomes 42 and template 7 stays 7.
					if (TextBlockTemplateMapping.Any() && TextBlockTemplateMapping.ContainsKey(lEntity.TextBlockTemplateID))
						lEntity.TextBlockTemplateID = TextBlockTemplateMapping[lEntity.TextBlockTemplateID];

					if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(lEntity.ReportCollectionID))
						lEntity.ReportCollectionID = ReportCollectionMapping[lEntity.ReportCollectionID];


					// Creator and modifier always become the importing user. DeletedByID is
					// replaced only when already set, so rows marked deleted stay marked and the
					// others stay null.
					lEntity.CreatedByID = aEnvironment.CurrentUser.UserID;
					lEntity.LastModifiedByID = aEnvironment.CurrentUser.UserID;
					if (lEntity.DeletedByID.HasValue)
						lEntity.DeletedByID = aEnvironment.CurrentUser.UserID;

					aWritingContext.ReportCollectionDefaultAgendaTextblocks.Add(lEntity);
				}

				// Changes are detected explicitly right before the single SaveChanges that inserts
				// every added row of this table.
				aWritingContext.ChangeTracker.DetectChanges();
				aWritingContext.SaveChanges();

				// Clearing both change trackers means the next table import starts with none of
				// this method's entities still attached.
				aWritingContext.DetachAll();
				aReadingContext.DetachAll();
			}
			catch (Exception) 
			{
				aEnvironment.Log(Gartetix.GartetixX.Log.ErrorLogLevel.Critical, "GartetixXProjectImport.Import_Project_AgendaDefaultTextblocks", "Error while importing AgendaDefaultTextblocks.", null);

				throw; 
			}
		} // End of method: Import_Project_AgendaDefaultTextblocks

		/// <summary>
		/// Imports Agenda data from another database.
		/// </summary>
		public static void Import_Project_Agendas(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceReportCollectionIDs, Entities aReadingContext, Entities aWritingContext)

		{
			try
			{
				aEnvironment.Log(Gartetix.GartetixX.Log.ErrorLogLevel.Information, "GartetixXProjectImport", string.Format("Importing Agendas."));

				List<Agenda> lAgendas = aReadingContext.Agendas.AsNoTracking().ToList();

				lAgendas.RemoveAll(x =>  !aSourceReportCollectionIDs.Contains(x.ReportCollectionID));

				// Source keys are captured before saving because the code reads AgendaID again
				// after SaveChanges, relying on the save to write each new target key back into
				// the same objects.
				int[] lSourceAgendaIDs = lAgendas.Select(x => x.AgendaID).ToArray();

			

				foreach (var lEntity in lAgendas)
				{
					if (ReportMapping.Any()  && lEntity.ReportID.HasValue && ReportMapping.ContainsKey(lEntity.ReportID.Value))
						lEntity.ReportID = ReportMapping[lEntity.ReportID.Value];

					if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(lEntity.ReportCollectionID))
						lEntity.ReportCollectionID = ReportCollectionMapping[lEntity.ReportCollectionID];

					// Unlike the other keys, an unmapped AgendaCompanyID is cleared rather than
					// kept. For example, company 12 with no entry in CompanyProjectDataMapping
					// leaves the agenda with a null company.
					if (CompanyProjectDataMapping.Any()  && lEntity.AgendaCompanyID.HasValue && CompanyProjectDataMapping.ContainsKey(lEntity.AgendaCompanyID.Value))
						lEntity.AgendaCompanyID = CompanyProjectDataMapping[lEntity.AgendaCompanyID.Value];
					else
						lEntity.AgendaCompanyID = null;

					lEntity.CreatedByID = aEnvironment.CurrentUser.UserID;
					lEntity.LastModifiedByID = aEnvironment.CurrentUser.UserID;
					if (lEntity.DeletedByID.HasValue)
						lEntity.DeletedByID = aEnvironment.CurrentUser.UserID;

					aWritingContext.Agendas.Add(lEntity);
				}

				aWritingContext.ChangeTracker.DetectChanges();
				aWritingContext.SaveChanges();

				aWritingContext.DetachAll();

				// This reads the same list in the same order after the save, so index i pairs a
				// source key with its new key. Source agendas [3, 8] saved as [101, 102] give
				// 3→101 and 8→102.
				int[] lNewAgendaIDs = lAgendas.Select(x => x.AgendaID).ToArray();

				//Add to the mapping dictionary
				for (int i = 0; i < lSourceAgendaIDs.Length && i < lNewAgendaIDs.Length; ++i)
				{
					// Dictionary.Add throws on a source key that is already mapped. The catch
					// below then logs the failure and rethrows.
					AgendaMapping.Add(lSourceAgendaIDs[i], lNewAgendaIDs[i]);
				}

				lAgendas = null;

				aReadingContext.DetachAll();

				// The child imports filter their rows by these source agenda IDs and translate
				// AgendaID through AgendaMapping, so they must run after the mapping loop above.
				Import_Project_AgendaProjectDatas(aEnvironment, aImportSourcePath, lSourceAgendaIDs, aReadingContext, aWritingContext);

				Import_Project_AgendaTextBlocks(aEnvironment, aImportSourcePath, lSourceAgendaIDs, aReadingContext, aWritingContext);
				
			}
			catch (Exception) 
			{
				aEnvironment.Log(Gartetix.GartetixX.Log.ErrorLogLevel.Critical, "GartetixXProjectImport.Import_Project_Agendas", "Error while importing Agendas.", null);

				throw; 
			}
		} // End of method: Import_Project_Agendas

		/// <summary>
		/// Imports AgendaProjectData data from another database.
		/// </summary>
		public static void Import_Project_AgendaProjectDatas(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceAgendaIDs, Entities aReadingContext, Entities aWritingContext)

		{
			try
			{
				aEnvironment.Log(Gartetix.GartetixX.Log.ErrorLogLevel.Information, "GartetixXProjectImport", string.Format("Importing AgendaProjectDatas."));

				List<AgendaProjectData> lAgendaProjectDatas = aReadingContext.AgendaProjectDatas.AsNoTracking().ToList();

				// Only project data rows belonging to agendas of this import remain, and they are
				// matched by their source AgendaID before it is remapped.
				lAgendaProjectDatas.RemoveAll(x => !aSourceAgendaIDs.Contains(x.AgendaID));



				foreach (var lEntity in lAgendaProjectDatas)
				{
					// Both keys of the link row are translated. The agenda side depends on
					// AgendaMapping, which Import_Project_Agendas fills before calling this
					// method.
					if (EmployeeProjectDataMapping.Any() && EmployeeProjectDataMapping.ContainsKey(lEntity.EmployeeProjectDataID))
						lEntity.EmployeeProjectDataID = EmployeeProjectDataMapping[lEntity.EmployeeProjectDataID];

					if (AgendaMapping.Any() && AgendaMapping.ContainsKey(lEntity.AgendaID))
						lEntity.AgendaID = AgendaMapping[lEntity.AgendaID];


					lEntity.CreatedByID = aEnvironment.CurrentUser.UserID;
					lEntity.LastModifiedByID = aEnvironment.CurrentUser.UserID;
					if (lEntity.DeletedByID.HasValue)
						lEntity.DeletedByID = aEnvironment.CurrentUser.UserID;

					aWritingContext.AgendaProjectDatas.Add(lEntity);
				}

				aWritingContext.ChangeTracker.DetectChanges();
				aWritingContext.SaveChanges();

				aWritingContext.DetachAll();
				aReadingContext.DetachAll();
			}
			catch (Exception) 
			{
				aEnvironment.Log(Gartetix.GartetixX.Log.ErrorLogLevel.Critical, "GartetixXProjectImport.Import_Project_AgendaProjectDatas", "Error while importing AgendaProjectDatas.", null);

				throw; 
			}
		} // End of method: Import_Project_AgendaProjectDatas

		/// <summary>
		/// Imports AgendaTextBlock data from another database.
		/// </summary>
		public static void Import_Project_AgendaTextBlocks(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceAgendaIDs, Entities aReadingContext, Entities aWritingContext)

		{
			try
			{
				aEnvironment.Log(Gartetix.GartetixX.Log.ErrorLogLevel.Information, "GartetixXProjectImport", string.Format("Importing AgendaTextBlocks."));

				List<AgendaTextBlock> lAgendaTextBlocks = aReadingContext.AgendaTextBlocks.AsNoTracking().ToList();

				// Text blocks are scoped by source agenda, as in the project data import. Their
				// template and agenda keys are remapped below.
				lAgendaTextBlocks.RemoveAll(x => !aSourceAgendaIDs.Contains(x.AgendaID));



				foreach (var lEntity in lAgendaTextBlocks)
				{
					if (TextBlockTemplateMapping.Any() && TextBlockTemplateMapping.ContainsKey(lEntity.TextBlockTemplateID))
						lEntity.TextBlockTemplateID = TextBlockTemplateMapping[lEntity.TextBlockTemplateID];

					// AgendaID is rewritten after the filter above, because the filter needs the
					// source key.
					if (AgendaMapping.Any() && AgendaMapping.ContainsKey(lEntity.AgendaID))
						lEntity.AgendaID = AgendaMapping[lEntity.AgendaID];


					lEntity.CreatedByID = aEnvironment.CurrentUser.UserID;
					lEntity.LastModifiedByID = aEnvironment.CurrentUser.UserID;
					if (lEntity.DeletedByID.HasValue)
						lEntity.DeletedByID = aEnvironment.CurrentUser.UserID;

					aWritingContext.AgendaTextBlocks.Add(lEntity);
				}

				aWritingContext.ChangeTracker.DetectChanges();
				aWritingContext.SaveChanges();

				aWritingContext.DetachAll();
				aReadingContext.DetachAll();
			}
			catch (Exception) 
			{
				aEnvironment.Log(Gartetix.GartetixX.Log.ErrorLogLevel.Critical, "GartetixXProjectImport.Import_Project_AgendaTextBlocks", "Error while importing AgendaTextBlocks.", null);

				throw; 
			}
		} // End of method: Import_Project_AgendaTextBlocks

		/// <summary>
		/// Imports ReportCollectionDefaultMailTextblock data from another database.
		/// </summary>
		public static void Import_Project_ReportCollectionDefaultMailTextblocks(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceReportCollectionIDs, Entities aReadingContext, Entities aWritingContext)

		{
			try
			{
				aEnvironment.Log(Gartetix.GartetixX.Log.ErrorLogLevel.Information, "GartetixXProjectImport", string.Format("Importing ReportCollectionDefaultMailTextblocks."));

				List<ReportCollectionDefaultMailTextblock> lMailTextblocks = aReadingContext.ReportCollectionDefaultMailTextblocks.AsNoTracking().ToList();

				// Mail textblocks follow the same pattern as the default agenda textblocks and are
				// scoped by source report collection.
				lMailTextblocks.RemoveAll(x => !aSourceReportCollectionIDs.Contains(x.ReportCollectionID));



				foreach (var lEntity in lMailTextblocks)
				{
					if (TextBlockTemplateMapping.Any() && TextBlockTemplateMapping.ContainsKey(lEntity.TextBlockTemplateID))
						lEntity.TextBlockTemplateID = TextBlockTemplateMapping[lEntity.TextBlockTemplateID];

					if (ReportCollectionMapping.Any() && ReportCollectionMapping.ContainsKey(lEntity.ReportCollectionID))
						lEntity.ReportCollectionID = ReportCollectionMapping[lEntity.ReportCollectionID];


					lEntity.CreatedByID = aEnvironment.CurrentUser.UserID;
					lEntity.LastModifiedByID = aEnvironment.CurrentUser.UserID;
					if (lEntity.DeletedByID.HasValue)
						lEntity.DeletedByID = aEnvironment.CurrentUser.UserID;

					aWritingContext.ReportCollectionDefaultMailTextblocks.Add(lEntity);
				}

				aWritingContext.ChangeTracker.DetectChanges();
				aWritingContext.SaveChanges();

				aWritingContext.DetachAll();
				aReadingContext.DetachAll();
			}
			catch (Exception) 
			{
				aEnvironment.Log(Gartetix.GartetixX.Log.ErrorLogLevel.Critical, "GartetixXProjectImport.Import_Project_ReportCollectionDefaultMailTextblocks", "Error while importing ReportCollectionDefaultMailTextblocks.", null);

				throw; 
			}
		} // End of method: Import_Project_ReportCollectionDefaultMailTextblocks


		/// <summary>
		/// Imports NewImageCollection data from another database.
		/// </summary>
		public static void Import_Project_NewImageCollections(CurrentUserEnvironment aEnvironment, string aImportSourcePath, IEnumerable<int> aSourceFolderIDs, ProjectImport_Type aProjectImportType, Entities aReadingContext, Entities aWritingContext)

		{
			try
			{
				aEnvironment.Log(Gartetix.GartetixX.Log.ErrorLogLevel.Information, "GartetixXProjectImport", string.Format("Creating new ImageCollection for Import."));

				List<ImageCollection> lImageCollections = aReadingContext.ImageCollections.AsNoTracking().ToList();

				// Image collections are selected by source folder rather than by report
				// collection.
				lImageCollections.RemoveAll(x => !aSourceFolderIDs.Contains(x.FolderID));

				// Source keys are captured before SaveChanges replaces them with the new target
				// keys, which are read back after the save.
				int[] lSourceImageCollectionIDs = lImageCollections.Select(x => x.ImageCollectionID).ToArray();

			


				foreach (var lCreatedImageCollection in lImageCollections)
				{
					
					

					// The folder key is remapped first, because the existing-name checks below
					// compare against target folders.
					if (FolderMapping.Any() && FolderMapping.ContainsKey(lCreatedImageCollection.FolderID))
						lCreatedImageCollection.FolderID = FolderMapping[lCreatedImageCollection.FolderID];



					
					// When overwriting, a target collection with the same folder and
					// CollectionShort is deleted through XControllerDelete before the imported one
					// is added in its place.
					if (aProjectImportType == ProjectImport_Type.OverwriteExisting)
					{
						ImageCollection lExistingRecord = aWritingContext.ImageCollections.FirstOrDefault(f => f.FolderID == lCreatedImageCollection.FolderID && f.CollectionShort == lCreatedImageCollection.CollectionShort);

						if (lExistingRecord != null)
						{
							XControllerDelete.DeleteEntity(aEnvironment, lExistingRecord, aWritingContext, true, true);
							lExistingRecord = null;
						}
					}
					else
					{
						// Otherwise CollectionShort is made unique within the target folder by a
						// numbered suffix. If "Plans" exists the name becomes "Plans_(1)", and if
						// that exists too, "Plans_(2)". The suffix is always built from the
						// original name, so suffixes do not pile up.
						int lIncrement = 1;
						string lOriginalCollectionShort = lCreatedImageCollection.CollectionShort;

						// The Any query goes to the database through the writing context on every
						// loop pass.
						while (aWritingContext.ImageCollections.Any(f => f.FolderID == lCreatedImageCollection.FolderID && f.CollectionShort == lCreatedImageCollection.CollectionShort))
						{
							lCreatedImageCollection.CollectionShort = lOriginalCollectionShort + "_(" + lIncrement.ToString() + ")";
							lIncrement++;
						}
					}


					lCreatedImageCollection.CreatedByID = aEnvironment.CurrentUser.UserID;
					lCreatedImageCollection.LastModifiedByID = aEnvironment.CurrentUser.UserID;
					if (lCreatedImageCollection.DeletedByID.HasValue)
						lCreatedImageCollection.DeletedByID = aEnvironment.CurrentUser.UserID;

					aWritingContext.ImageCollections.Add(lCreatedImageCollection);

					
				}

				aWritingContext.ChangeTracker.DetectChanges();
				aWritingContext.SaveChanges();

				aWritingContext.DetachAll();

				// The new keys come from the same list in the same order, so each index pairs a
				// source image collection with its new row.
				int[] lNewImageCollectionIDs = lImageCollections.Select(x => x.ImageCollectionID).ToArray();

				//Add to the mapping dictionary
				for (int i = 0; i < lSourceImageCollectionIDs.Length && i < lNewImageCollectionIDs.Length; ++i)
				{
					ImageCollectionMapping.Add(lSourceImageCollectionIDs[i], lNewImageCollectionIDs[i]);
				}

				lImageCollections = null;

				aReadingContext.DetachAll();


				// Attribute values and images are imported after ImageCollectionMapping is filled,
				// and they receive the source collection IDs for filtering.
				Import_Project_ImageCollectionAttributeValues(aEnvironment, aImportSourcePath, lSourceImageCollectionIDs, aReadingContext, aWritingContext);

				Import_Project_Images(aEnvironment, aImportSourcePath, lSourceImageCollectionIDs, aReadingContext, aWritingContext);
				
			}
			catch (Exception) 
			{
				// The bare throw rethrows the original exception, so the caller still sees the
				// failure after it has been logged here.
				aEnvironment.Log(Gartetix.GartetixX.Log.ErrorLogLevel.Critical, "GartetixXProjectImport.Import_Project_NewImageCollections", "Error while creating new ImageCollections for import.", null);

				throw; 
			}
		} // End of method: Import_Project_NewImageCollections



    } // End of partial static class: XControllerProjectImport

} // End of namespace: Gartetix.GartetixX.DataIO.
