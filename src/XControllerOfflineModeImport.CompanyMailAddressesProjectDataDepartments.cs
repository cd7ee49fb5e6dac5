/*
 * Copies records created or changed in laptop mode from a reading context into a writing context:
 * company mail addresses, the department links of company project data, and project data mail
 * addresses. Each method rewrites foreign keys and user IDs through the class's shared mapping
 * dictionaries (CompanyMapping, UserMapping, CompanyProjectDataMapping, DepartmentMapping). The
 * methods read these mappings but do not fill them, so an ID is translated only if its key is
 * already present when the method runs. The two mail address methods stage entities in the writing
 * context and commit them with one SaveChanges call. The department method instead reads link rows
 * with raw SQL and replaces the links with direct DELETE and INSERT commands. Each method logs a
 * critical entry on any error and rethrows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.Linq;

using System.Transactions;


using Gartetix.GartetixX.Data;


namespace Gartetix.GartetixX.DataIO;

public static partial class XControllerOfflineModeImport
{
	/// <summary>
	/// Rows created offline become inserts and rows only changed offline become full updates. Both
	/// sets are committed by the single SaveChanges at the end, which EF6 runs in one transaction.
	/// </summary>
	private static void Import_LaptopMode_CompanyMailAddresses(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
	{
		try
		{
			aEnvironment.Log(Log.ErrorLogLevel.Verbose, "GartetixXExport.Import_LaptopMode_CompanyMailAddresses", "Started");

			// AsNoTracking keeps the instances free of the reading context, so they can be added
			// to or attached in the writing context; EF6 rejects an entity that two contexts
			// track.
			List<CompanyMailAddress> lCompanyMailAddresses_Created = aReadingContext.CompanyMailAddresses.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
			// The !CreatedInLaptopMode filter keeps a row that was created and then changed
			// offline out of this list, so it is inserted once and never also sent as an update.
			List<CompanyMailAddress> lCompanyMailAddresses_Changed = aReadingContext.CompanyMailAddresses.AsNoTracking().Where(x => (x.ChangedInLaptopMode && !x.CreatedInLaptopMode)).ToList();

			foreach (CompanyMailAddress lCompanyMailAddress in lCompanyMailAddresses_Created)
			{
				// A key found in the mapping is replaced and an unknown key is kept. For example,
				// CompanyID 4 with CompanyMapping {4→87} becomes 87, while CompanyID 6 with no
				// entry stays 6.
				if (CompanyMapping.Any() && CompanyMapping.ContainsKey(lCompanyMailAddress.CompanyID))
				{
					lCompanyMailAddress.CompanyID = CompanyMapping[lCompanyMailAddress.CompanyID];
				}
				// Null user references stay null; the int cast is reached only after the null
				// check.
				if (lCompanyMailAddress.CreatedByID is not null && UserMapping.Any())
				{
					if (UserMapping.ContainsKey((int)lCompanyMailAddress.CreatedByID))
					{
						lCompanyMailAddress.CreatedByID = UserMapping[(int)lCompanyMailAddress.CreatedByID];
					}
				}
				if (lCompanyMailAddress.LastModifiedByID is not null && UserMapping.Any())
				{
					if (UserMapping.ContainsKey((int)lCompanyMailAddress.LastModifiedByID))
					{
						lCompanyMailAddress.LastModifiedByID = UserMapping[(int)lCompanyMailAddress.LastModifiedByID];
					}
				}
				if (lCompanyMailAddress.DeletedByID is not null && UserMapping.Any())
				{
					if (UserMapping.ContainsKey((int)lCompanyMailAddress.DeletedByID))
					{
						lCompanyMailAddress.DeletedByID = UserMapping[(int)lCompanyMailAddress.DeletedByID];
					}
				}
				aWritingContext.CompanyMailAddresses.Add(lCompanyMailAddress);
				// Forcing the Added state makes EF issue an INSERT with the entity's full current
				// values, remapped IDs included.
				aWritingContext.Entry(lCompanyMailAddress).State = System.Data.Entity.EntityState.Added;
			}

			foreach (CompanyMailAddress lCompanyMailAddress in lCompanyMailAddresses_Changed)
			{
				if (CompanyMapping.Any() && CompanyMapping.ContainsKey(lCompanyMailAddress.CompanyID))
				{
					lCompanyMailAddress.CompanyID = CompanyMapping[lCompanyMailAddress.CompanyID];
				}
				if (lCompanyMailAddress.CreatedByID is not null && UserMapping.Any())
				{
					if (UserMapping.ContainsKey((int)lCompanyMailAddress.CreatedByID))
					{
						lCompanyMailAddress.CreatedByID = UserMapping[(int)lCompanyMailAddress.CreatedByID];
					}
				}
				if (lCompanyMailAddress.LastModifiedByID is not null && UserMapping.Any())
				{
					if (UserMapping.ContainsKey((int)lCompanyMailAddress.LastModifiedByID))
					{
						lCompanyMailAddress.LastModifiedByID = UserMapping[(int)lCompanyMailAddress.LastModifiedByID];
					}
				}
				if (lCompanyMailAddress.DeletedByID is not null && UserMapping.Any())
				{
					if (UserMapping.ContainsKey((int)lCompanyMailAddress.DeletedByID))
					{
						lCompanyMailAddress.DeletedByID = UserMapping[(int)lCompanyMailAddress.DeletedByID];
					}
				}
				// Attaching and then setting Modified marks every property as modified. The whole
				// laptop row therefore overwrites the row with the same key, not just the fields
				// that changed.
				aWritingContext.CompanyMailAddresses.Attach(lCompanyMailAddress);
				aWritingContext.Entry(lCompanyMailAddress).State = System.Data.Entity.EntityState.Modified;
			}

			aWritingContext.SaveChanges();
		}
		catch (Exception E)
		{
			aEnvironment.Log(Log.ErrorLogLevel.Critical, "XControllerLaptopImport.Import_LaptopMode_CompanyMailAddresses", "Error handling CompanyMailAddresses.");
			// The exception is rethrown unchanged after logging, so the caller sees the failure.
			throw;
		}
	}

	private static void Import_LaptopMode_CompanyProjectDataDepartments(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
	{
		SqlCeCommand lCommand = null;

		try
		{
			aEnvironment.Log(Log.ErrorLogLevel.Verbose, "GartetixXExport.Import_LaptopMode_CompanyProjectDataDepartments", "Started");

			// This lists IDs of every record created or changed offline, deleted ones included.
			// The SQL below skips IsDeleted rows, so a deleted record's links are removed and not
			// reinserted.
			List<int> lCompanyProjectDataIDs = aReadingContext.CompanyProjectData.AsNoTracking().Where(x => x.CreatedInLaptopMode || x.ChangedInLaptopMode).Select(x => x.CompanyProjectDataID).ToList();

			// - Get departments
			DbConnection lConnection = aReadingContext.Database.Connection;
			// The connection is opened only when it is closed, because the raw command needs an
			// open connection. The cast below requires the reading context to run on SQL Server
			// Compact.
			if (lConnection.State != ConnectionState.Open) { lConnection.Open(); }
			DataTable lTable = new DataTable();
			lCommand = new SqlCeCommand("", (SqlCeConnection)lConnection);
			lCommand.CommandText = "SELECT CompanyProjectData_CompanyProjectDataID, Department_DepartmentID FROM CompanyProjectDataDepartments WHERE CompanyProjectData_CompanyProjectDataID IN (SELECT CompanyProjectDataID FROM CompanyProjectDatas WHERE IsDeleted='FALSE' AND (CreatedInLaptopMode='TRUE' OR ChangedInLaptopMode='TRUE'))";
			// All link rows are loaded into memory before the connection closes, so the writing
			// loops below no longer need the reading connection.
			lTable.Load(lCommand.ExecuteReader());
			lConnection.Close();

			// Deletion also runs when no link row was read, so the central links of changed
			// records whose departments were all removed offline go too.
			if (lTable.Rows.Count > 0 || lCompanyProjectDataIDs.Any())
			{
				// Delete CompanyProjectDepartment with matching ID

				foreach (int lCompanyProjectDataID in lCompanyProjectDataIDs)
				{
					// Example: record 7 created offline with mapping {7→205} clears the links of
					// 205, while changed record 9 with no mapping entry clears the links of 9. EF6
					// passes the {0} value as a parameter.
					string lDeleteSQLStatement = "DELETE FROM CompanyProjectDataDepartments WHERE CompanyProjectData_CompanyProjectDataID = {0}";
					// All existing central links of each listed record are removed first, so the
					// inserts below rebuild the full set from the laptop rows rather than adding
					// to it. A record created offline is deleted by its mapped central ID.
					aWritingContext.Database.ExecuteSqlCommand(lDeleteSQLStatement, CompanyProjectDataMapping.ContainsKey(lCompanyProjectDataID) ? CompanyProjectDataMapping[lCompanyProjectDataID] : lCompanyProjectDataID);
				}

				// Add the relations again

				foreach (DataRow lRow in lTable.AsEnumerable())
				{
					if (lRow is not null)
					{
						// Column 0 holds the project data ID and column 1 the department ID, in
						// SELECT order. For example, row (5, 3) with CompanyProjectDataMapping
						// {5→120} and no department entry inserts (120, 3).
						if (CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey((int)lRow[0]))
						{
							lRow[0] = CompanyProjectDataMapping[(int)lRow[0]];
						}

						if (DepartmentMapping.Any() && DepartmentMapping.ContainsKey((int)lRow[1]))
						{
							lRow[1] = DepartmentMapping[(int)lRow[1]];
						}

						string lSQL = "INSERT INTO CompanyProjectDataDepartments (CompanyProjectData_CompanyProjectDataID, Department_DepartmentID) VALUES ({0}, {1})";
						// Each INSERT runs at once, one command per row, and is not deferred to
						// SaveChanges.
						aWritingContext.Database.ExecuteSqlCommand(lSQL, lRow[0], lRow[1]);
					}
				}

				// The DELETE and INSERT commands have already run, so this only commits whatever
				// else is staged in the writing context.
				aWritingContext.SaveChanges();
			}
			else
			{
				// This branch is reached only when no link rows were read and no record is flagged
				// as created or changed.
				aEnvironment.Log(Log.ErrorLogLevel.Verbose, "GartetixXExport.Import_LaptopMode_CompanyProjectDataDepartments", "");
			}

			lCommand.Dispose();
		}
		catch (Exception E)
		{
			// The logged text is the SELECT, the only command text held; "Could not create
			// command" appears when the failure came before the command existed.
			aEnvironment.Log(Log.ErrorLogLevel.Critical, "GartetixXExport.Import_LaptopMode_CompanyProjectDataDepartments", "Error while inserting CompanyProjectDataDepartment into Database. SQL: " + (lCommand is not null ? lCommand.CommandText : "Could not create command"));
			if (lCommand is not null) lCommand.Dispose();
			throw;
		}
	}

	/// <summary>
	/// This follows the same pattern as Import_LaptopMode_CompanyMailAddresses, but the parent key
	/// is remapped through CompanyProjectDataMapping instead of CompanyMapping.
	/// </summary>
	private static void Import_LaptopMode_CompanyProjectDataMailAddresses(CurrentUserEnvironment aEnvironment, Entities aReadingContext, Entities aWritingContext)
	{
		try
		{
			aEnvironment.Log(Log.ErrorLogLevel.Verbose, "GartetixXExport.Import_LaptopMode_CompanyProjectDataMailAddresses", "Started");

			List<CompanyProjectDataMailAddress> lCompanyProjectDataMailAddresses_Created = aReadingContext.CompanyProjectDataMailAddresses.AsNoTracking().Where(x => x.CreatedInLaptopMode).ToList();
			// Excluding created rows here again means a row created and then edited offline is
			// only inserted, never also updated.
			List<CompanyProjectDataMailAddress> lCompanyProjectDataMailAddresses_Changed = aReadingContext.CompanyProjectDataMailAddresses.AsNoTracking().Where(x => (x.ChangedInLaptopMode && !x.CreatedInLaptopMode)).ToList();

			foreach (CompanyProjectDataMailAddress lCompanyProjectDataMailAddress in lCompanyProjectDataMailAddresses_Created)
			{
				if (CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(lCompanyProjectDataMailAddress.CompanyProjectDataID))
				{
					lCompanyProjectDataMailAddress.CompanyProjectDataID = CompanyProjectDataMapping[lCompanyProjectDataMailAddress.CompanyProjectDataID];
				}
				if (lCompanyProjectDataMailAddress.CreatedByID is not null && UserMapping.Any())
				{
					if (UserMapping.ContainsKey((int)lCompanyProjectDataMailAddress.CreatedByID))
					{
						lCompanyProjectDataMailAddress.CreatedByID = UserMapping[(int)lCompanyProjectDataMailAddress.CreatedByID];
					}
				}
				if (lCompanyProjectDataMailAddress.LastModifiedByID is not null && UserMapping.Any())
				{
					if (UserMapping.ContainsKey((int)lCompanyProjectDataMailAddress.LastModifiedByID))
					{
						lCompanyProjectDataMailAddress.LastModifiedByID = UserMapping[(int)lCompanyProjectDataMailAddress.LastModifiedByID];
					}
				}
				if (lCompanyProjectDataMailAddress.DeletedByID is not null && UserMapping.Any())
				{
					if (UserMapping.ContainsKey((int)lCompanyProjectDataMailAddress.DeletedByID))
					{
						lCompanyProjectDataMailAddress.DeletedByID = UserMapping[(int)lCompanyProjectDataMailAddress.DeletedByID];
					}
				}
				aWritingContext.CompanyProjectDataMailAddresses.Add(lCompanyProjectDataMailAddress);
				aWritingContext.Entry(lCompanyProjectDataMailAddress).State = System.Data.Entity.EntityState.Added;
			}

			foreach (CompanyProjectDataMailAddress lCompanyProjectDataMailAddress in lCompanyProjectDataMailAddresses_Changed)
			{
				if (CompanyProjectDataMapping.Any() && CompanyProjectDataMapping.ContainsKey(lCompanyProjectDataMailAddress.CompanyProjectDataID))
				{
					lCompanyProjectDataMailAddress.CompanyProjectDataID = CompanyProjectDataMapping[lCompanyProjectDataMailAddress.CompanyProjectDataID];
				}
				if (lCompanyProjectDataMailAddress.CreatedByID is not null && UserMapping.Any())
				{
					if (UserMapping.ContainsKey((int)lCompanyProjectDataMailAddress.CreatedByID))
					{
						lCompanyProjectDataMailAddress.CreatedByID = UserMapping[(int)lCompanyProjectDataMailAddress.CreatedByID];
					}
				}
				if (lCompanyProjectDataMailAddress.LastModifiedByID is not null && UserMapping.Any())
				{
					if (UserMapping.ContainsKey((int)lCompanyProjectDataMailAddress.LastModifiedByID))
					{
						lCompanyProjectDataMailAddress.LastModifiedByID = UserMapping[(int)lCompanyProjectDataMailAddress.LastModifiedByID];
					}
				}
				if (lCompanyProjectDataMailAddress.DeletedByID is not null && UserMapping.Any())
				{
					if (UserMapping.ContainsKey((int)lCompanyProjectDataMailAddress.DeletedByID))
					{
						lCompanyProjectDataMailAddress.DeletedByID = UserMapping[(int)lCompanyProjectDataMailAddress.DeletedByID];
					}
				}
				// As with company mail addresses, the whole row is sent as modified, so every
				// column overwrites the matching row in the writing database.
				aWritingContext.CompanyProjectDataMailAddresses.Attach(lCompanyProjectDataMailAddress);
				aWritingContext.Entry(lCompanyProjectDataMailAddress).State = System.Data.Entity.EntityState.Modified;
			}

			aWritingContext.SaveChanges();
		}
		catch (Exception E)
		{
			aEnvironment.Log(Log.ErrorLogLevel.Critical, "XControllerLaptopImport.Import_LaptopMode_CompanyProjectDataMailAddresses", "Error handling CompanyProjectDataMailAddresses.");
			throw;
		}
	}
}
