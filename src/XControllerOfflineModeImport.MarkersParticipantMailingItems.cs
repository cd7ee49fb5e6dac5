/*
 * Copies markers and participant mailing items that were touched in laptop mode from a reading
 * context into a writing context. Before writing, it rewrites their foreign keys through the
 * shared static ID mappings, and any ID not found in a mapping is kept as is. Records created in
 * laptop mode are inserted as new rows. Older records that were only changed in laptop mode are
 * attached as modified rows. Each method saves once after both of its loops, and only the marker
 * import records old-to-new IDs, in MarkerMapping.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Transactions;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Localization;
using Gartetix.GartetixX.Log;
using Newtonsoft.Json;

namespace Gartetix.GartetixX.DataIO
{
	public static partial class XControllerOfflineModeImport
	{
		/// <summary>
		/// Inserts laptop-created markers and updates laptop-changed older markers, then fills
		/// MarkerMapping from the keys the insert produced. Plan version and user references are
		/// translated through PlanVersionMapping and UserMapping, so these mappings must be filled
		/// before this method runs.
		/// </summary>
		private static void Import_LaptopMode_Markers(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
		{
			try
			{
				aEnvironment.Log(ErrorLogLevel.Info, $"GartetixXExport.Import_LaptopMode_Markers", "Started");

				// AsNoTracking leaves these objects untracked by the reading context, so they can
				// be added to or attached in the writing context without clashing with it.
				List<Marker> allLaptopModeMarkers = aReadingContext.Markers.AsNoTracking().Where(x => x.CreatedInLaptopMode == true).ToList();
				// Requiring CreatedInLaptopMode to be false keeps the two lists disjoint, so no
				// marker is both inserted and updated.
				List<Marker> allCompanyModeMarkers = aReadingContext.Markers.AsNoTracking().Where(x => x.ChangedInLaptopMode == true && x.CreatedInLaptopMode == false).ToList();

                // Captures the laptop-side IDs now, because SaveChanges writes the store-generated
                // keys back into these same objects.
                int[] markerIDsBeforeInsert = allLaptopModeMarkers.Select(x => x.MarkerID).ToArray();

                /// Import all Laptop Mode Markers
                foreach (Marker laptopModeMarker in allLaptopModeMarkers)
				{
					// Remaps through the dictionary only when the key is present. For example,
					// with a mapping of 5 to 12, PlanVersionID 5 becomes 12 and 7 stays 7. The
					// Any() check does not change the outcome.
					if (PlanVersionMapping.Any() && PlanVersionMapping.ContainsKey(laptopModeMarker.PlanVersionID))
						laptopModeMarker.PlanVersionID = PlanVersionMapping[laptopModeMarker.PlanVersionID];

                    // The user references are nullable, so each one is remapped only when it is
                    // set and present in UserMapping. A null value stays null.
                    if (laptopModeMarker.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(laptopModeMarker.CreatedByID.Value))
                            laptopModeMarker.CreatedByID = UserMapping[laptopModeMarker.CreatedByID.Value];
                    }

                    if (laptopModeMarker.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(laptopModeMarker.LastModifiedByID.Value))
                            laptopModeMarker.LastModifiedByID = UserMapping[laptopModeMarker.LastModifiedByID.Value];
                    }

                    if (laptopModeMarker.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(laptopModeMarker.DeletedByID.Value))
                            laptopModeMarker.DeletedByID = UserMapping[laptopModeMarker.DeletedByID.Value];
                    }

                    // The state is set explicitly to Added, so an INSERT is issued for the object
                    // even though it already carries a key.
                    aWritingContext.Markers.Add(laptopModeMarker);
					aWritingContext.Entry(laptopModeMarker).State = EntityState.Added;
				}

				/// Update all CompanyMode Markers
				foreach (Marker companyModeMarker in allCompanyModeMarkers)
				{
					if (PlanVersionMapping.Any() && PlanVersionMapping.ContainsKey(companyModeMarker.PlanVersionID))
						companyModeMarker.PlanVersionID = PlanVersionMapping[companyModeMarker.PlanVersionID];

                    if (companyModeMarker.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(companyModeMarker.CreatedByID.Value))
                            companyModeMarker.CreatedByID = UserMapping[companyModeMarker.CreatedByID.Value];
                    }

                    if (companyModeMarker.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(companyModeMarker.LastModifiedByID.Value))
                            companyModeMarker.LastModifiedByID = UserMapping[companyModeMarker.LastModifiedByID.Value];
                    }

                    if (companyModeMarker.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(companyModeMarker.DeletedByID.Value))
                            companyModeMarker.DeletedByID = UserMapping[companyModeMarker.DeletedByID.Value];
                    }

                    // Attaching and then marking the entity Modified produces an UPDATE of all
                    // columns, keyed by the existing MarkerID. These markers keep their IDs, so
                    // they get no MarkerMapping entry.
                    aWritingContext.Markers.Attach(companyModeMarker);
					aWritingContext.Entry(companyModeMarker).State = EntityState.Modified;
				}

                // SAVE CHANGES HERE
                aWritingContext.SaveChanges();

                // Pairs the old and new IDs by index. Both arrays come from the same list in the
                // same order. For example, old IDs [101, 102] and new IDs [5001, 5002] map 101 to
                // 5001 and 102 to 5002.
                int[] markerIDsAfterInsert = allLaptopModeMarkers.Select(x => x.MarkerID).ToArray();

                // ADD DATA TO MAPPING
                for (int i = 0; i < markerIDsBeforeInsert.Length && i < markerIDsAfterInsert.Length; i++)
                    MarkerMapping.Add(markerIDsBeforeInsert[i], markerIDsAfterInsert[i]);
            }
			catch (Exception)
			{
				// The bare throw rethrows the original exception with its stack trace after
				// logging, so the caller decides how to recover.
				aEnvironment.Log(ErrorLogLevel.Error, $"XControllerLaptopImport.Import_LaptopMode_Markers", "Error while correcting Markers.");
				throw;
			}
		}

		/// <summary>
		/// Inserts laptop-created participant mailing items and updates laptop-changed older ones
		/// in the same pattern as the marker import. Their employee project data, report and user
		/// references are translated through EmployeeProjectDataMapping, ReportMapping and
		/// UserMapping, so those mappings must be filled first. No mapping of new item IDs is
		/// recorded.
		/// </summary>
		private static void Import_LaptopMode_ParticipantMailingItems(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
		{
			try
			{
				aEnvironment.Log(ErrorLogLevel.Info, $"GartetixXExport.Import_LaptopMode_ParticipantMailingItems", "Started");

				// These objects are untracked, so the writing context can take ownership of them.
				List<ParticipantMailingItem> allLaptopModeParticipantMailingItems = aReadingContext.ParticipantMailingItems.AsNoTracking().Where(x => x.CreatedInLaptopMode == true).ToList();
				// This list excludes items created in laptop mode, so none is both inserted and
				// updated.
				List<ParticipantMailingItem> allCompanyModeParticipantMailingItems = aReadingContext.ParticipantMailingItems.AsNoTracking().Where(x => x.ChangedInLaptopMode == true && x.CreatedInLaptopMode == false).ToList();


				/// Import all Laptop Mode ParticipantMailingItems
				foreach (ParticipantMailingItem laptopModeItem in allLaptopModeParticipantMailingItems)
				{
					// EmployeeProjectDataID and ReportID are looked up directly, without a null
					// check, unlike the optional substitute and user references below.
					if (EmployeeProjectDataMapping.Any() && EmployeeProjectDataMapping.ContainsKey(laptopModeItem.EmployeeProjectDataID))
						laptopModeItem.EmployeeProjectDataID = EmployeeProjectDataMapping[laptopModeItem.EmployeeProjectDataID];

					if (ReportMapping.Any() && ReportMapping.ContainsKey(laptopModeItem.ReportID))
						laptopModeItem.ReportID = ReportMapping[laptopModeItem.ReportID];

					// The substitute reference uses the same EmployeeProjectDataMapping as the
					// main employee reference. It is remapped only when it has a value.
					if (laptopModeItem.SubstituteEmployeeProjectDataID.HasValue && EmployeeProjectDataMapping.Any())
					{
						if (EmployeeProjectDataMapping.ContainsKey(laptopModeItem.SubstituteEmployeeProjectDataID.Value))
							laptopModeItem.SubstituteEmployeeProjectDataID = EmployeeProjectDataMapping[laptopModeItem.SubstituteEmployeeProjectDataID.Value];
					}


                    if (laptopModeItem.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(laptopModeItem.CreatedByID.Value))
                            laptopModeItem.CreatedByID = UserMapping[laptopModeItem.CreatedByID.Value];
                    }

                    if (laptopModeItem.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(laptopModeItem.LastModifiedByID.Value))
                            laptopModeItem.LastModifiedByID = UserMapping[laptopModeItem.LastModifiedByID.Value];
                    }

                    if (laptopModeItem.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(laptopModeItem.DeletedByID.Value))
                            laptopModeItem.DeletedByID = UserMapping[laptopModeItem.DeletedByID.Value];
                    }

                    // The item is inserted as a new row. Its remapped foreign keys must point at
                    // rows that already exist in the writing store by the time SaveChanges runs.
                    aWritingContext.ParticipantMailingItems.Add(laptopModeItem);
					aWritingContext.Entry(laptopModeItem).State = EntityState.Added;
				}

				/// Update all CompanyMode ParticipantMailingItems
				foreach (ParticipantMailingItem companyModeItem in allCompanyModeParticipantMailingItems)
				{
					if (EmployeeProjectDataMapping.Any() && EmployeeProjectDataMapping.ContainsKey(companyModeItem.EmployeeProjectDataID))
						companyModeItem.EmployeeProjectDataID = EmployeeProjectDataMapping[companyModeItem.EmployeeProjectDataID];

					if (ReportMapping.Any() && ReportMapping.ContainsKey(companyModeItem.ReportID))
						companyModeItem.ReportID = ReportMapping[companyModeItem.ReportID];

					if (companyModeItem.SubstituteEmployeeProjectDataID.HasValue && EmployeeProjectDataMapping.Any())
					{
						if (EmployeeProjectDataMapping.ContainsKey(companyModeItem.SubstituteEmployeeProjectDataID.Value))
							companyModeItem.SubstituteEmployeeProjectDataID = EmployeeProjectDataMapping[companyModeItem.SubstituteEmployeeProjectDataID.Value];
					}

                    if (companyModeItem.CreatedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(companyModeItem.CreatedByID.Value))
                            companyModeItem.CreatedByID = UserMapping[companyModeItem.CreatedByID.Value];
                    }

                    if (companyModeItem.LastModifiedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(companyModeItem.LastModifiedByID.Value))
                            companyModeItem.LastModifiedByID = UserMapping[companyModeItem.LastModifiedByID.Value];
                    }

                    if (companyModeItem.DeletedByID.HasValue && UserMapping.Any())
                    {
                        if (UserMapping.ContainsKey(companyModeItem.DeletedByID.Value))
                            companyModeItem.DeletedByID = UserMapping[companyModeItem.DeletedByID.Value];
                    }

                    // The existing item is written back as an UPDATE of all its columns under its
                    // current key.
                    aWritingContext.ParticipantMailingItems.Attach(companyModeItem);
					aWritingContext.Entry(companyModeItem).State = EntityState.Modified;
				}

                // SAVE CHANGES HERE
                aWritingContext.SaveChanges();
            }
			catch (Exception)
			{
				// Logs under a different source name than the Started entry, then rethrows the
				// unchanged exception.
				aEnvironment.Log(ErrorLogLevel.Error, $"XControllerLaptopImport.Import_LaptopMode_ParticipantMailingItems", "Error while correcting ParticipantMailingItems.");
				throw;
			}
		}
	}
}
