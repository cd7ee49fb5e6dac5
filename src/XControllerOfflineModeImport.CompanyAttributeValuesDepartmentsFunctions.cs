/*
 * Copies company attribute values, company-department links and company functions from a
 * laptop-mode database (the reading context) into the main database (the writing context). For
 * attribute values and functions, rows created offline are added as new and rows only changed
 * offline are attached as modified. Before either, each foreign key is translated through the
 * shared ID dictionaries of the partial class (CompanyMapping, UserMapping, AttributeMapping and
 * others); an ID missing from its dictionary is written unchanged, so those dictionaries only help
 * once the imports that fill them have run. Department links are rewritten with raw SQL instead.
 * Each method logs a failure and rethrows it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.IO.Compression;
using System.Linq;
using Gartetix.GartetixX.Data;
using System.Xml.Serialization;
using Attribute = Gartetix.GartetixX.Data.Attribute;
using Gartetix.GartetixX.DataIO;

namespace Gartetix.GartetixX.DataIO
{
	public static partial class XControllerOfflineModeImport
	{
		#region CompanyAttributeValues
		/// <summary>
		/// Import CompanyAttributeValues from laptop mode.
		/// </summary>
		/// <param name="aEnvironment"></param>
		/// <param name="aReadingContext"></param>
		/// <param name="aWritingContext"></param>
		private static void Import_LaptopMode_CompanyAttributeValues(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
		{
			try
			{
				aEnvironment.Log(Log.ErrorLogLevel.INFO, "GartetixXExport.Import_LaptopMode_CompanyAttributeValues", "Started", null);

				// AsNoTracking gives detached objects that can be handed straight to the writing
				// context; Attribute is loaded because its AttributeDataType decides below whether
				// Value holds an option ID.
				List<CompanyAttributeValue> lNewListLaptopMode = aReadingContext.CompanyAttributeValues
					.AsNoTracking()
					.Include(s => s.Attribute)
					.Where(x => x.CreatedInLaptopMode)
					.Include(a => a.Attribute)
					.ToList();

				//Load all "active" (changed) CompanyAttributeValues
				List<CompanyAttributeValue> lExistingListLaptopMode = aReadingContext.CompanyAttributeValues
						.AsNoTracking()
						.Include(s => s.Attribute)
						.Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode)
						.Include(a => a.Attribute)
						.ToList();

				//Insert only new CompanyAttributeValues
				foreach (CompanyAttributeValue item in lNewListLaptopMode)
				{
					// A company ID found in CompanyMapping is replaced by its main-database ID,
					// e.g. laptop company 5 with mapping 5→120 becomes 120; otherwise the ID stays
					// as it is.
					if (item.CompanyID != null && CompanyMapping.Any() && CompanyMapping.ContainsKey(item.CompanyID.Value))
					{
						item.CompanyID = CompanyMapping[item.CompanyID.Value];
					}
					if (item.CompanyProjectDataID != null && CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(item.CompanyProjectDataID.Value))
					{
						item.CompanyProjectDataID = CompanyProjectDataMapping[item.CompanyProjectDataID.Value];
					}

					// Since Lookups are managed by IDs and will not be exported with options, all OptionIDs have to be switched with the OptionIds from the offline customer
					if ((item.Attribute.AttributeDataType == AttributeDataType.DataTypeDropDown || item.Attribute.AttributeDataType == AttributeDataType.DataTypeListBox) || ((item.Attribute.AttributeDataType == AttributeDataType.DataTypeCheckboxList && AttributeOptionMapping.Any())))
					{
						// For drop-down, list box and checkbox-list attributes, Value holds an
						// option ID as text. When it parses and is mapped, both Value and
						// AttributeOptionID get the main-database ID, e.g. Value "12" with mapping
						// 12→57 becomes "57". Otherwise Value is kept; AttributeOptionID is cleared
						// only when Value is not an ID, as an unmapped ID already exists centrally.
						int lAttributeOptionID = 0;
						if (int.TryParse(item.Value, out lAttributeOptionID) && AttributeOptionMapping.ContainsKey(lAttributeOptionID))
						{
							item.Value = AttributeOptionMapping[lAttributeOptionID].ToString();
							item.AttributeOptionID = AttributeOptionMapping[lAttributeOptionID];
						}
						else if (!int.TryParse(item.Value, out lAttributeOptionID))
						{
							item.AttributeOptionID = null;
						}
					}

					// The three user references are translated independently, so a row can end up
					// with some user IDs mapped and others kept.
					if (item.CreatedByID != null && UserMapping.Any() && UserMapping.ContainsKey(item.CreatedByID.Value))
					{
						item.CreatedByID = UserMapping[item.CreatedByID.Value];
					}
					if (item.LastModifiedByID != null && UserMapping.Any() && UserMapping.ContainsKey(item.LastModifiedByID.Value))
					{
						item.LastModifiedByID = UserMapping[item.LastModifiedByID.Value];
					}
					if (item.DeletedByID != null && UserMapping.Any() && UserMapping.ContainsKey(item.DeletedByID.Value))
					{
						item.DeletedByID = UserMapping[item.DeletedByID.Value];
					}
					// The loaded Attribute is cleared before Add, because adding an entity also
					// adds every object it references, which would insert the laptop's Attribute
					// as a new row; the link is carried by AttributeID alone.
					item.Attribute = null;
					if (AttributeMapping.Any() && AttributeMapping.ContainsKey(item.AttributeID))
					{
						item.AttributeID = AttributeMapping[item.AttributeID];
					}
					// Add marks the row Added, so SaveChanges inserts it; its key is whatever the
					// laptop row held, as it is not remapped here.
					aWritingContext.CompanyAttributeValues.Add(item);
					aWritingContext.Entry(item).State = EntityState.Added;
				}

				//Relink and update these
				foreach (CompanyAttributeValue mCompanyAttributeValue in lExistingListLaptopMode)
				{
					// Rows changed offline but created centrally get the same key translation as
					// new rows before they are written back.
					if (mCompanyAttributeValue.CompanyID != null && CompanyMapping.Any() && CompanyMapping.ContainsKey(mCompanyAttributeValue.CompanyID.Value))
					{
						mCompanyAttributeValue.CompanyID = CompanyMapping[mCompanyAttributeValue.CompanyID.Value];
					}
					if (mCompanyAttributeValue.CompanyProjectDataID != null && CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(mCompanyAttributeValue.CompanyProjectDataID.Value))
					{
						mCompanyAttributeValue.CompanyProjectDataID = CompanyProjectDataMapping[mCompanyAttributeValue.CompanyProjectDataID.Value];
					}

					// Since Lookups are managed by IDs and will not be exported with options, all OptionIDs have to be switched with the OptionIds from the offline customer
					if ((mCompanyAttributeValue.Attribute.AttributeDataType == AttributeDataType.DataTypeDropDown || mCompanyAttributeValue.Attribute.AttributeDataType == AttributeDataType.DataTypeListBox) || ((mCompanyAttributeValue.Attribute.AttributeDataType == AttributeDataType.DataTypeCheckboxList && AttributeOptionMapping.Any())))
					{
						// Same option rule as for new rows: a mapped option ID is replaced in both
						// Value and AttributeOptionID, a non-numeric Value clears
						// AttributeOptionID, and checkbox-list values are touched only when
						// AttributeOptionMapping has entries.
						int lAttributeOptionID = 0;
						if (int.TryParse(mCompanyAttributeValue.Value, out lAttributeOptionID) && AttributeOptionMapping.ContainsKey(lAttributeOptionID))
						{
							mCompanyAttributeValue.Value = AttributeOptionMapping[lAttributeOptionID].ToString();
							mCompanyAttributeValue.AttributeOptionID = AttributeOptionMapping[lAttributeOptionID];
						}
						else if (!int.TryParse(mCompanyAttributeValue.Value, out lAttributeOptionID))
						{
							mCompanyAttributeValue.AttributeOptionID = null;
						}
					}
					if (mCompanyAttributeValue.CreatedByID != null && UserMapping.Any() && UserMapping.ContainsKey(mCompanyAttributeValue.CreatedByID.Value))
					{
						mCompanyAttributeValue.CreatedByID = UserMapping[mCompanyAttributeValue.CreatedByID.Value];
					}
					if (mCompanyAttributeValue.LastModifiedByID != null && UserMapping.Any() && UserMapping.ContainsKey(mCompanyAttributeValue.LastModifiedByID.Value))
					{
						mCompanyAttributeValue.LastModifiedByID = UserMapping[mCompanyAttributeValue.LastModifiedByID.Value];
					}
					if (mCompanyAttributeValue.DeletedByID != null && UserMapping.Any() && UserMapping.ContainsKey(mCompanyAttributeValue.DeletedByID.Value))
					{
						mCompanyAttributeValue.DeletedByID = UserMapping[mCompanyAttributeValue.DeletedByID.Value];
					}
					// Cleared before Attach for the same reason as before Add: attaching would
					// also attach the laptop's Attribute object into the writing context.
					mCompanyAttributeValue.Attribute = null;
					if (AttributeMapping.Any() && AttributeMapping.ContainsKey(mCompanyAttributeValue.AttributeID))
					{
						mCompanyAttributeValue.AttributeID = AttributeMapping[mCompanyAttributeValue.AttributeID];
					}
					// Attach plus Modified makes SaveChanges issue an UPDATE of all scalar columns
					// keyed by the row's own, unmapped primary key, so every column is overwritten
					// with the laptop value and the row must already exist in the main database
					// under that key.
					aWritingContext.CompanyAttributeValues.Attach(mCompanyAttributeValue);
					aWritingContext.Entry(mCompanyAttributeValue).State = EntityState.Modified;
				}

				// One SaveChanges writes all inserts and updates of this method together; Entity
				// Framework runs them in one transaction, so a failing row leaves none of them
				// saved.
				aWritingContext.SaveChanges();
			}
			catch (Exception exc)
			{
				aEnvironment.Log(Log.ErrorLogLevel.ERROR, "XControllerLaptopImport.Import_LaptopMode_CompanyAttributeValues", "Error handling CompanyAttributeValues.", null);
				// A bare throw passes the original exception and stack trace on to the caller
				// after logging.
				throw;
			}
		}
		#endregion
		#region CompanyDepartments
		/// <summary>
		/// Import CompanyDepartments from laptop mode.
		/// </summary>
		/// <param name="aEnvironment"></param>
		/// <param name="aReadingContext"></param>
		/// <param name="aWritingContext"></param>
		private static void Import_LaptopMode_CompanyDepartments(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
		{
			// The writing context is used through its DbContext base to run raw SQL via
			// Database.ExecuteSqlCommand.
			DbContext tWritingDbContext = aWritingContext;
			// Declared outside the try so the catch block can read its CommandText and dispose it.
			System.Data.SqlServerCe.SqlCeCommand tCommand = null;
			try
			{
				aEnvironment.Log(Log.ErrorLogLevel.INFO, "GartetixXExport.Import_LaptopMode_CompanyDepartments", "Started", null);

				// These are laptop-side company IDs of companies created or changed offline; only
				// their department links are rewritten below.
				List<int> tCompanies = aReadingContext.Companies
					.Where(x => x.CreatedInLaptopMode || x.ChangedInLaptopMode)
					.AsNoTracking()
					.Select(x => x.CompanyID)
					.ToList();

				// The link table is read through the reading context's own connection, which is
				// opened if needed because the command below executes on it; it is not closed
				// here.
				System.Data.Common.DbConnection tReadingDbConnection = aReadingContext.Database.Connection;
				if (tReadingDbConnection.State != ConnectionState.Open)
				{
					tReadingDbConnection.Open();
				}

				DataTable tDataTable = new DataTable();
				// The as-cast expects the reading database to be SQL Server Compact; any other
				// connection type leaves the command without a connection.
				tCommand = new System.Data.SqlServerCe.SqlCeCommand("", tReadingDbConnection as System.Data.SqlServerCe.SqlCeConnection);
				tCommand.CommandText = "SELECT Company_CompanyID, Department_DepartmentID FROM CompanyDepartments";

				// Every link of every company is loaded; rows of unchanged companies are filtered
				// out in the insert loop.
				tDataTable.Load(tCommand.ExecuteReader());

				// Nothing is deleted or inserted when the laptop has neither links nor changed
				// companies; the else branch only logs.
				if (tDataTable.Rows.Count > 0 || tCompanies.Any())
				{
					// First delete all that won't be replaced
					foreach (int tCompanyID in tCompanies)
					{
						// All department links of every changed company are removed first, and
						// then the laptop's set is inserted, so links deleted offline go away too.
						// This runs also when the laptop table is empty.
						string SQLCommand = @"DELETE FROM CompanyDepartments WHERE Company_CompanyID = {0}";
						// The delete uses the main-database ID, the mapped one for a company
						// created offline, whose laptop ID names another company there.
						tWritingDbContext.Database.ExecuteSqlCommand(SQLCommand, CompanyMapping.ContainsKey(tCompanyID) ? CompanyMapping[tCompanyID] : tCompanyID);
					}

					// Example: laptop row (5, 9) for changed company 5, with CompanyMapping 5→120
					// and DepartmentMapping 9→33, is inserted as (120, 33).
					foreach (DataRow tDataRow in tDataTable.AsEnumerable())
					{
						// Rows are only inserted for changed companies, whose old links were just
						// deleted, so the delete-then-insert pair leaves no duplicates.
						if (tDataRow != null && tCompanies.Contains((int)tDataRow[0])) // Only update CompanyDepartments for changed Companies
						{
							// The DataRow is overwritten in place with the mapped IDs; an unmapped
							// department ID is inserted as it stands.
							if (CompanyMapping.Any() && CompanyMapping.ContainsKey((int)tDataRow[0]))
							{
								tDataRow[0] = CompanyMapping[(int)tDataRow[0]];
							}
							if (DepartmentMapping.Any() && DepartmentMapping.ContainsKey((int)tDataRow[1]))
							{
								tDataRow[1] = DepartmentMapping[(int)tDataRow[1]];
							}

							// ExecuteSqlCommand turns the {0} and {1} placeholders into command
							// parameters, so the values are not pasted into the SQL text; each
							// INSERT runs at once, outside SaveChanges.
							string SQLCommand = @"INSERT INTO CompanyDepartments (Company_CompanyID, Department_DepartmentID) VALUES ({0}, {1})";
							tWritingDbContext.Database.ExecuteSqlCommand(SQLCommand, tDataRow[0], tDataRow[1]);
						}
					}

					// The raw DELETE and INSERT commands have already run; SaveChanges only saves
					// whatever the writing context is tracking.
					aWritingContext.SaveChanges();
				}
				else
				{
					aEnvironment.Log(Log.ErrorLogLevel.INFO, "GartetixXExport.Export_CompanyDepartments", "No Departments found.", null);
				}

				// This is reached only on success; when an exception is thrown the catch below
				// disposes the command.
				tCommand.Dispose();
			}
			catch (Exception exc)
			{
				// The logged CommandText is the SELECT set above, since the DELETE and INSERT
				// statements run through the writing context, not through this command.
				aEnvironment.Log(Log.ErrorLogLevel.ERROR, "GartetixXExport.Export_CompanyDepartments", "Error while inserting CompanyDepartment into Database. SQL: " + (tCommand != null ? tCommand.CommandText : "Could not create command"), null);
				if (tCommand != null) tCommand.Dispose();
				throw;
			}
		}
		#endregion

		#region CompanyFunctions
		/// <summary>
		/// Import CompanyFunctions from laptopmode.
		/// </summary>
		/// <param name="aEnvironment"></param>
		/// <param name="aReadingContext"></param>
		/// <param name="aWritingContext"></param>
		private static void Import_LaptopMode_CompanyFunctions(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
		{
			try
			{
				aEnvironment.Log(Log.ErrorLogLevel.INFO, "GartetixXExport.Import_LaptopMode_CompanyFunctions", "Started", null);

				// Same two-list pattern as for attribute values; CompanyFunction has no navigation
				// property loaded here, so nothing has to be cleared before Add or Attach.
				List<CompanyFunction> lNewListLaptopMode = aReadingContext.CompanyFunctions
					.AsNoTracking()
					.Where(x => x.CreatedInLaptopMode)
					.ToList();

				//Load all "active" (changed) CompanyFunctions
				List<CompanyFunction> lExistingListLaptopMode = aReadingContext.CompanyFunctions
						.AsNoTracking()
						.Where(x => x.ChangedInLaptopMode && !x.CreatedInLaptopMode).ToList();

				//Insert only new CompanyFunctions
				foreach (CompanyFunction item in lNewListLaptopMode)
				{
					if (item.CompanyID != null && CompanyMapping.Any() && CompanyMapping.ContainsKey(item.CompanyID.Value))
					{
						item.CompanyID = CompanyMapping[item.CompanyID.Value];
					}
					if (item.CompanyProjectDataID != null && CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(item.CompanyProjectDataID.Value))
					{
						item.CompanyProjectDataID = CompanyProjectDataMapping[item.CompanyProjectDataID.Value];
					}
					// FunctionID is used without .Value, so it is always set and is translated
					// only when FunctionMapping holds it.
					if (FunctionMapping.Any() && FunctionMapping.ContainsKey(item.FunctionID))
					{
						item.FunctionID = FunctionMapping[item.FunctionID];
					}
					if (item.CreatedByID != null && UserMapping.Any() && UserMapping.ContainsKey(item.CreatedByID.Value))
					{
						item.CreatedByID = UserMapping[item.CreatedByID.Value];
					}
					if (item.LastModifiedByID != null && UserMapping.Any() && UserMapping.ContainsKey(item.LastModifiedByID.Value))
					{
						item.LastModifiedByID = UserMapping[item.LastModifiedByID.Value];
					}
					if (item.DeletedByID != null && UserMapping.Any() && UserMapping.ContainsKey(item.DeletedByID.Value))
					{
						item.DeletedByID = UserMapping[item.DeletedByID.Value];
					}
					// Inserted with its laptop primary key, as in the attribute-value import; only
					// the foreign keys were translated.
					aWritingContext.CompanyFunctions.Add(item);
					aWritingContext.Entry(item).State = EntityState.Added;
				}

				//Relink and update these
				foreach (CompanyFunction mCompanyFunction in lExistingListLaptopMode)
				{
					// Changed functions get the same company, project-data, function and user
					// translation as new ones before being written back.
					if (mCompanyFunction.CompanyID != null && CompanyMapping.Any() && CompanyMapping.ContainsKey(mCompanyFunction.CompanyID.Value))
					{
						mCompanyFunction.CompanyID = CompanyMapping[mCompanyFunction.CompanyID.Value];
					}
					if (mCompanyFunction.CompanyProjectDataID != null && CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(mCompanyFunction.CompanyProjectDataID.Value))
					{
						mCompanyFunction.CompanyProjectDataID = CompanyProjectDataMapping[mCompanyFunction.CompanyProjectDataID.Value];
					}
					if (FunctionMapping.Any() && FunctionMapping.ContainsKey(mCompanyFunction.FunctionID))
					{
						mCompanyFunction.FunctionID = FunctionMapping[mCompanyFunction.FunctionID];
					}
					if (mCompanyFunction.CreatedByID != null && UserMapping.Any() && UserMapping.ContainsKey(mCompanyFunction.CreatedByID.Value))
					{
						mCompanyFunction.CreatedByID = UserMapping[mCompanyFunction.CreatedByID.Value];
					}
					if (mCompanyFunction.LastModifiedByID != null && UserMapping.Any() && UserMapping.ContainsKey(mCompanyFunction.LastModifiedByID.Value))
					{
						mCompanyFunction.LastModifiedByID = UserMapping[mCompanyFunction.LastModifiedByID.Value];
					}
					if (mCompanyFunction.DeletedByID != null && UserMapping.Any() && UserMapping.ContainsKey(mCompanyFunction.DeletedByID.Value))
					{
						mCompanyFunction.DeletedByID = UserMapping[mCompanyFunction.DeletedByID.Value];
					}
					// Attach plus Modified writes every scalar column in an UPDATE keyed by the
					// unmapped primary key, overwriting the central values with the laptop ones.
					aWritingContext.CompanyFunctions.Attach(mCompanyFunction);
					aWritingContext.Entry(mCompanyFunction).State = EntityState.Modified;
				}

				// Inserts and updates of functions are saved together in one SaveChanges call, so
				// either all of them are stored or none.
				aWritingContext.SaveChanges();
			}
			catch (Exception exc)
			{
				// The error is logged under this method's name and rethrown so the calling import
				// sees the failure.
				aEnvironment.Log(Log.ErrorLogLevel.ERROR, "XControllerLaptopImport.Import_LaptopMode_CompanyFunctions", "Error handling CompanyFunctions.", null);
				throw;
			}
		}
		#endregion
	}
}
