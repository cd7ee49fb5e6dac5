/*
 * Copies employee-related data (attribute values, function assignments, groups and group
 * memberships) from an export database, read through aReadingContext, into the target database
 * through aWritingContext during a project import. Each method loads the source rows without
 * tracking and replaces source IDs with target IDs from the class's shared mapping dictionaries.
 * It then inserts new rows, or updates matching ones, stamped with the current user, saves once
 * and detaches both contexts. The groups import adds entries to EmployeeProjectDataGroupMapping,
 * and the membership import indexes that dictionary, so groups must be imported before their
 * memberships. Every method logs its start, and on failure logs an error and rethrows.
 */
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SqlServerCe;
using System.Linq;

namespace Gartetix.GartetixX.DataIO
{
	public static partial class XControllerProjectImport
	{
		public static void Import_Project_EmployeeAttributeValues(CurrentUserEnvironment aEnvironment, String aImportSourcePath,
			IEnumerable<Int32> aSourceEmployeeProjectDataIDs, Boolean aReplaceAddresses, Entities aReadingContext, Entities aWritingContext)
		{
			try
			{
				aEnvironment.Log(ErrorLogLevel.Info, "GartetixXProjectImport",
					String.Format("Importing EmployeeAttributeValues."), null);

				// Retrieve EmployeeAttributeValues
				List<EmployeeAttributeValue> createdEmployeeAttributeValues = aReadingContext.EmployeeAttributeValues
					.Include(s => s.Attribute).AsNoTracking().Where(x => x.EmployeeProjectDataID != null && x.Attribute.AttributeDataType != AttributeDataType.CONTACT).ToList();

				// only imports the objects that are in the resource (project, report)
				createdEmployeeAttributeValues.RemoveAll(x => !aSourceEmployeeProjectDataIDs.Contains(x.EmployeeProjectDataID.Value));

				foreach (EmployeeAttributeValue createdEmployeeAttributeValue in createdEmployeeAttributeValues)
				{
					#region In case the value is an attribute option, the id must be mapped to the new context
					// For these types, Value holds an attribute option ID as text. For example,
					// Value "12" with mapping 12→57 becomes Value "57" with AttributeOptionID 57.
					// FILE_LINK values are remapped only when the option mapping has entries.
					if (createdEmployeeAttributeValue.Attribute.AttributeDataType == AttributeDataType.SELECTABLE
						|| createdEmployeeAttributeValue.Attribute.AttributeDataType == AttributeDataType.ENUMERATION
						|| (createdEmployeeAttributeValue.Attribute.AttributeDataType == AttributeDataType.FILE_LINK
						&& AttributeOptionMapping.Any()))
					{
						int value = 0;

						if (int.TryParse(createdEmployeeAttributeValue.Value, out value) && AttributeOptionMapping.ContainsKey(value))
						{
							createdEmployeeAttributeValue.Value = AttributeOptionMapping[value].ToString();
							createdEmployeeAttributeValue.AttributeOptionID = AttributeOptionMapping[value];
						}
						else
						{
							// A non-numeric or unmapped value keeps its text but loses its option
							// link.
							createdEmployeeAttributeValue.AttributeOptionID = null;
						}
					}
					#endregion						

					// The navigation is cleared so that Add does not also insert the Attribute
					// from the reading context as a new entity.
					createdEmployeeAttributeValue.Attribute = null;

					// An AttributeID with no mapping entry is kept unchanged, and so is an
					// EmployeeProjectDataID below.
					if (AttributeMapping.Any() && AttributeMapping.ContainsKey(createdEmployeeAttributeValue.AttributeID))
					{
						createdEmployeeAttributeValue.AttributeID = AttributeMapping[createdEmployeeAttributeValue.AttributeID];
					}

					if (createdEmployeeAttributeValue.EmployeeProjectDataID != null && EmployeeProjectDataMapping.Any())
					{
						if (EmployeeProjectDataMapping.ContainsKey(createdEmployeeAttributeValue.EmployeeProjectDataID.Value))
						{
							createdEmployeeAttributeValue.EmployeeProjectDataID = EmployeeProjectDataMapping[createdEmployeeAttributeValue.EmployeeProjectDataID.Value];
						}
					}

					// A target value matches on the pair of attribute and EmployeeProjectData. The
					// query goes to the database, so values added earlier in this loop but not yet
					// saved do not count as matches.
					bool createdEmployeeAttributeValueExists = aWritingContext.EmployeeAttributeValues
						.Any(s => s.AttributeID == createdEmployeeAttributeValue.AttributeID
						&& s.EmployeeProjectDataID == createdEmployeeAttributeValue.EmployeeProjectDataID);

					if (!createdEmployeeAttributeValueExists)
					{
						#region AttributeValue does not exist - new Value, TimeStamp for created by

						createdEmployeeAttributeValue.CreatedByID = aEnvironment.CurrentUser.UserID;
						createdEmployeeAttributeValue.LastModifiedByID = aEnvironment.CurrentUser.UserID;

						// A source deletion marker is kept but credited to the importing user.
						if (createdEmployeeAttributeValue.DeletedByID != null)
						{
							createdEmployeeAttributeValue.DeletedByID = aEnvironment.CurrentUser.UserID;
						}

						// The new value is tied to its employee only through EmployeeProjectData.
						createdEmployeeAttributeValue.EmployeeID = null;

						aWritingContext.EmployeeAttributeValues.Add(createdEmployeeAttributeValue);

						#endregion
					}
					else
					{
						#region AttributeValue exist - update AttributeValue, TimeStamp for last modified by

						EmployeeAttributeValue currentAttributeValue = aWritingContext.EmployeeAttributeValues
							.FirstOrDefault(s => s.AttributeID == createdEmployeeAttributeValue.AttributeID
							&& s.EmployeeProjectDataID == createdEmployeeAttributeValue.EmployeeProjectDataID);

						// An existing value takes the imported text, option and deletion flag. Its
						// creator stays unchanged.
						currentAttributeValue.Value = createdEmployeeAttributeValue.Value;
						currentAttributeValue.AttributeOptionID = createdEmployeeAttributeValue.AttributeOptionID;
						currentAttributeValue.LastModifiedByID = aEnvironment.CurrentUser.UserID;
						currentAttributeValue.IsDeleted = createdEmployeeAttributeValue.IsDeleted;

						if (createdEmployeeAttributeValue.DeletedByID != null)
						{
							currentAttributeValue.DeletedByID = aEnvironment.CurrentUser.UserID;
						}

						aWritingContext.Entry(currentAttributeValue).State = EntityState.Modified;

						createdEmployeeAttributeValue.EmployeeProjectDataID = currentAttributeValue.EmployeeProjectDataID;

						#endregion
					}
				}

				// Change detection runs once here, so the single SaveChanges writes every insert
				// and update from the loop together.
				aWritingContext.ChangeTracker.DetectChanges();
				aWritingContext.SaveChanges();

				aWritingContext.DetachAll(true);
				aReadingContext.DetachAll(true);
			}
			catch (Exception)
			{
				aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_EmployeeAttributeValues",
					"Error while importing EmployeeAttributeValues.", null);

				// A bare throw keeps the original exception and stack trace for the caller.
				throw;
			}
		}

		public static void Import_Project_EmployeeFunctions(CurrentUserEnvironment aEnvironment, String aImportSourcePath,
			IEnumerable<Int32> aSourceEmployeeProjectDataIDs, Boolean aReplaceAddresses, Entities aReadingContext, Entities aWritingContext)
		{
			try
			{
				aEnvironment.Log(ErrorLogLevel.Info, "GartetixXProjectImport",
					String.Format("Importing EmployeeFunctions."), null);

				// The same source filter applies as for attribute values: only functions whose
				// EmployeeProjectData is in the given list are imported.
				List<EmployeeFunction> createdEmployeeFunctions = aReadingContext.EmployeeFunctions.AsNoTracking()
					.Where(x => x.EmployeeProjectDataID != null).ToList();

				// only imports the objects that are in the resource (project, report)
				createdEmployeeFunctions.RemoveAll(x => !aSourceEmployeeProjectDataIDs.Contains(x.EmployeeProjectDataID.Value));

				foreach (EmployeeFunction createdEmployeeFunction in createdEmployeeFunctions)
				{
					if (createdEmployeeFunction.EmployeeProjectDataID != null && EmployeeProjectDataMapping.Any())
					{
						if (EmployeeProjectDataMapping.ContainsKey(createdEmployeeFunction.EmployeeProjectDataID.Value))
						{
							createdEmployeeFunction.EmployeeProjectDataID = EmployeeProjectDataMapping[createdEmployeeFunction.EmployeeProjectDataID.Value];
						}
					}

					if (FunctionMapping.Any())
					{
						if (FunctionMapping.ContainsKey(createdEmployeeFunction.FunctionID))
						{
							createdEmployeeFunction.FunctionID = FunctionMapping[createdEmployeeFunction.FunctionID];
						}
					}

					// A function assignment is identified by its EmployeeProjectData and
					// FunctionID, both already remapped.
					Boolean createdEmployeeFunctionExists = aWritingContext.EmployeeFunctions.Any(s => s.EmployeeProjectDataID == createdEmployeeFunction.EmployeeProjectDataID && s.FunctionID == createdEmployeeFunction.FunctionID);

					if (createdEmployeeFunctionExists)
					{
						#region EmployeeFunction exist - update values, TimeStamp for modified by

						EmployeeFunction currentEmployeeFunction = aWritingContext.EmployeeFunctions.FirstOrDefault(s => s.EmployeeProjectDataID == createdEmployeeFunction.EmployeeProjectDataID && s.FunctionID == createdEmployeeFunction.FunctionID);

						// Handling the IsDefault issue over here.
						if (createdEmployeeFunction.IsDefault && !currentEmployeeFunction.IsDefault)
						{
							// ToList loads the rows before the loop changes them.
							foreach (EmployeeFunction otherEmployeeFunction in aWritingContext.EmployeeFunctions.Where(s => s.EmployeeProjectDataID == createdEmployeeFunction.EmployeeProjectDataID).ToList())
							{
								otherEmployeeFunction.IsDefault = false;
								aWritingContext.Entry(otherEmployeeFunction).State = EntityState.Modified;
							}
							currentEmployeeFunction.IsDefault = true;
						}

						// For an existing assignment, only the default flag and the user stamps
						// change. Other imported fields are not copied.
						currentEmployeeFunction.LastModifiedByID = aEnvironment.CurrentUser.UserID;

						if (createdEmployeeFunction.DeletedByID != null)
						{
							currentEmployeeFunction.DeletedByID = aEnvironment.CurrentUser.UserID;
						}

						aWritingContext.Entry(currentEmployeeFunction).State = EntityState.Modified;

						createdEmployeeFunction.FunctionID = currentEmployeeFunction.FunctionID;

						#endregion
					}
					else
					{
						#region New Value, TimeStamp for created by

						// A new default function takes the default from the existing ones.
						if (createdEmployeeFunction.IsDefault)
						{
							foreach (EmployeeFunction otherEmployeeFunction in aWritingContext.EmployeeFunctions.Where(s => s.EmployeeProjectDataID == createdEmployeeFunction.EmployeeProjectDataID).ToList())
							{
								otherEmployeeFunction.IsDefault = false;
								aWritingContext.Entry(otherEmployeeFunction).State = EntityState.Modified;
							}
						}

						createdEmployeeFunction.CreatedByID = aEnvironment.CurrentUser.UserID;
						createdEmployeeFunction.LastModifiedByID = aEnvironment.CurrentUser.UserID;

						if (createdEmployeeFunction.DeletedByID != null)
						{
							createdEmployeeFunction.DeletedByID = aEnvironment.CurrentUser.UserID;
						}

						// The new row links to the employee only through EmployeeProjectData.
						createdEmployeeFunction.EmployeeID = null;

						aWritingContext.EmployeeFunctions.Add(createdEmployeeFunction);

						#endregion
					}
				}

				aWritingContext.ChangeTracker.DetectChanges();
				aWritingContext.SaveChanges();

				aWritingContext.DetachAll(true);
				aReadingContext.DetachAll(true);
			}
			catch (Exception)
			{
				aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_EmployeeFunctions",
					"Error while importing EmployeeFunctions.", null);

				throw;
			}
		}

		public static void Import_Project_EmployeeProjectDataGroups(CurrentUserEnvironment aEnvironment, String aImportSourcePath,
			Int32 aSourceProjectID, Int32 aTargetProjectID, IEnumerable<Int32> aSourceReportIDs, Entities aReadingContext, Entities aWritingContext)
		{
			try
			{
				aEnvironment.Log(ErrorLogLevel.Info, "GartetixXProjectImport",
					String.Format("Importing EmployeeProjectData-Groups."), null);

				// Retrieve EmployeeProjectDataGroups
				List<EmployeeProjectDataGroup> employeeProjectDataGroups = aReadingContext.EmployeeProjectDataGroups
					.Where(x => (x.ProjectID != null && x.ProjectID == aSourceProjectID)
					|| (x.ReportID != null && aSourceReportIDs.Contains((Int32)x.ReportID)))
					.AsNoTracking().ToList();

				// The source keys are captured now because saving the Added entities writes the
				// generated target keys back into these same objects.
				Int32[] readingContextIDCollection = employeeProjectDataGroups.Select(x => x.EmployeeProjectDataGroupID).ToArray();

				foreach (EmployeeProjectDataGroup employeeProjectDataGroup in employeeProjectDataGroups)
				{
					// Project groups move to the target project. Report groups keep their ReportID
					// when ReportMapping has no entry for it.
					if (employeeProjectDataGroup.ProjectID != null)
					{
						employeeProjectDataGroup.ProjectID = aTargetProjectID;
					}

					#region Reports
					if (employeeProjectDataGroup.ReportID != null && ReportMapping.Any())
					{
						if (ReportMapping.ContainsKey((Int32)employeeProjectDataGroup.ReportID))
						{
							employeeProjectDataGroup.ReportID = ReportMapping[(Int32)employeeProjectDataGroup.ReportID];
						}
					}
					#endregion

					#region TimeStamp
					// All inserted groups count as created by the importing user.
					employeeProjectDataGroup.CreatedByID = aEnvironment.CurrentUser.UserID;
					employeeProjectDataGroup.LastModifiedByID = aEnvironment.CurrentUser.UserID;

					if (employeeProjectDataGroup.DeletedByID != null)
					{
						employeeProjectDataGroup.DeletedByID = aEnvironment.CurrentUser.UserID;
					}
					#endregion

					aWritingContext.EmployeeProjectDataGroups.Add(employeeProjectDataGroup);
				}

				aWritingContext.ChangeTracker.DetectChanges();
				aWritingContext.SaveChanges();

				aWritingContext.DetachAll(true);

				// The list order is unchanged since the source IDs were taken. For example,
				// source IDs [5, 9] saved as [101, 102] map 5→101 and 9→102.
				Int32[] writingContextIDCollection = employeeProjectDataGroups.Select(x => x.EmployeeProjectDataGroupID).ToArray();

				// Pairs are taken by position, so a shorter array bounds the loop.
				for (Int32 i = 0; i < readingContextIDCollection.Length && i < writingContextIDCollection.Length; i++)
				{
					EmployeeProjectDataGroupMapping.Add(readingContextIDCollection[i], writingContextIDCollection[i]);
				}

				employeeProjectDataGroups = null;

				aReadingContext.DetachAll(true);
			}
			catch (Exception)
			{
				aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_EmployeeProjectDataGroups",
					"Error while importing EmployeeProjectData-Groups.", null);

				throw;
			}
		}

		public static void Import_Project_EmployeeProjectDataEmployeeProjectDataGroups(CurrentUserEnvironment aEnvironment, String aImportSourcePath,
			Int32 aSourceProjectID, Int32 aTargetProjectID, IEnumerable<Int32> aSourceReportIDs, Entities aReadingContext, Entities aWritingContext)
		{
			SqlCeCommand sqlCommand = null;

			try
			{
				aEnvironment.Log(ErrorLogLevel.Info, "GartetixXProjectImport",
					String.Format("Importing EmployeeProjectData-EmployeeProjectDataGroups."), null);

				// This is a deferred query. It runs against the reading context when the foreach
				// below enumerates it.
				var employeeProjectDataGroups = aReadingContext.EmployeeProjectDataGroups
					.Where(x => (x.ProjectID != null && x.ProjectID == aSourceProjectID)
						|| (x.ReportID != null && aSourceReportIDs.Contains((Int32)x.ReportID)))
						.AsNoTracking().Select(c => c.EmployeeProjectDataGroupID);

				// Create Database Connection to fill DataTable
				String connectionString = new SqlCeConnectionStringBuilder { Password = SqlConstants.ExportPassword, DataSource = aImportSourcePath }.ConnectionString;

				using SqlCeConnection sqlConnection = new SqlCeConnection(connectionString);
				DataTable resultsTable = new DataTable();

				sqlCommand = new SqlCeCommand("", sqlConnection);

				sqlConnection.Open();
				sqlCommand.CommandText = "SELECT EmployeeProjectData_EmployeeProjectDataID, EmployeeProjectDataGroup_EmployeeProjectDataGroupID FROM EmployeeProjectDataEmployeeProjectDataGroups";
				// The load takes every link row in the file, including links of other projects and
				// reports. These are filtered out below.
				resultsTable.Load(sqlCommand.ExecuteReader());
				sqlConnection.Close();

				// in case there are no items it is no use to continue.
				if (resultsTable.Rows.Count > 0)
				{
					// For each imported group, existing target links of its mapped group are
					// deleted before reinserting. This throws if the groups import has not run
					// first. EF turns {0} and {1} into command parameters.
					foreach (int idGrp in employeeProjectDataGroups)
					{
						String deleteSql = "DELETE FROM EmployeeProjectDataEmployeeProjectDataGroups WHERE EmployeeProjectData_EmployeeProjectDataID={0} OR EmployeeProjectDataGroup_EmployeeProjectDataGroupID={1}";
						aWritingContext.Database.ExecuteSqlCommand(deleteSql, 0, EmployeeProjectDataGroupMapping[idGrp]);
					}

					foreach (DataRow dr in resultsTable.AsEnumerable())
					{
						// A link whose employee or group was not imported belongs to another
						// project or report of the export file and is skipped.
						if (dr != null && EmployeeProjectDataMapping.ContainsKey((Int32)dr[0]) && EmployeeProjectDataGroupMapping.ContainsKey((Int32)dr[1]))
						{
							// Both link ends are remapped in place in the row.
							if (EmployeeProjectDataMapping.Any() && EmployeeProjectDataMapping.ContainsKey((Int32)dr[0]))
							{
								dr[0] = EmployeeProjectDataMapping[(Int32)dr[0]];
							}
							if (EmployeeProjectDataGroupMapping.Any() && EmployeeProjectDataGroupMapping.ContainsKey((Int32)dr[1]))
							{
								dr[1] = EmployeeProjectDataGroupMapping[(Int32)dr[1]];
							}

							String sql = "INSERT INTO EmployeeProjectDataEmployeeProjectDataGroups (EmployeeProjectData_EmployeeProjectDataID, EmployeeProjectDataGroup_EmployeeProjectDataGroupID) VALUES ({0}, {1})";
							// These deletes and inserts run immediately as SQL. They are not part
							// of the SaveChanges below.
							aWritingContext.Database.ExecuteSqlCommand(sql, dr[0], dr[1]);
						}
					}

					aWritingContext.ChangeTracker.DetectChanges();
					aWritingContext.SaveChanges();

					aWritingContext.DetachAll(true);
				}
				else
				{
					// An export file with no link rows leaves existing target links untouched and
					// only logs.
					aEnvironment.Log(ErrorLogLevel.Info, "GartetixXProjectImport.Import_Project_EmployeeProjectDataEmployeeProjectDataGroups", "", null);
				}

				aReadingContext.DetachAll(true);

				sqlCommand.Dispose();

			}
			catch (Exception)
			{
				// The logged text is the SELECT set on sqlCommand, because the deletes and inserts
				// go through the writing context. The text "Could not create command" appears when
				// the failure happened before the command existed.
				aEnvironment.Log(ErrorLogLevel.Error, "GartetixXProjectImport.Import_Project_EmployeeProjectDataEmployeeProjectDataGroups",
					"Error while inserting EmployeeProjectDataEmployeeProjectDataGroup into Database. SQL: " +
					(sqlCommand != null ? sqlCommand.CommandText : "Could not create command"), null);
				sqlCommand?.Dispose();

				throw;
			}
		}
	}
}
