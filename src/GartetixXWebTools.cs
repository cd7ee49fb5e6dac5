/*
 * Provides two desktop helpers. One reads an Excel worksheet into a DataTable through OLE DB. The
 * other inserts a document's bytes into a web-side SQL Server table and puts a download link on
 * the clipboard. The DocumentBase overload checks the document, then delegates to the byte-array
 * overload. Both upload overloads report through a bool result plus a localized message in the out
 * parameter.
 */
using Microsoft.Data.SqlClient;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Crypto;
using Gartetix.GartetixX.Localization;
using Gartetix.GartetixX.Log;
using static Gartetix.GartetixX.Log.ErrorLogger;
using System;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Windows.Forms;

namespace Gartetix.GartetixX.DataIO
{
	public static class GartetixXWebTools
	{
		public static bool UploadBinaryToWeb(DocumentBase aDocumentBase, out string aReturnMessage)
		{
			aReturnMessage = string.Empty;
			bool lUploadedToWebServerDb = false;
			// Uploads only when the document is saved to the database and has binary content;
			// otherwise it logs the document ID and returns false.
			if (aDocumentBase.StoredInDatabase && null != aDocumentBase.BinaryDocument)
			{
				// Sends the modified bytes if present, else the original ones, under the name
				// including extension.
				lUploadedToWebServerDb = UploadBinaryToWeb(aDocumentBase.BinaryDocument.ModifiedOrOriginalDocument, aDocumentBase.DocumentNameWithExtension, out aReturnMessage);
			}
			else
			{
				StaticLogger.Log(ErrorLogLevel.High, "GartetixXWebTools.UploadBinaryToWeb", "DocumentBase does not possess Binary and/or is not saved to Database. DocumentBaseId: " + aDocumentBase.ID.ToString(), null);
				aReturnMessage = ProLocalization.resMan.GetString("DocumentNotStoredInDatabaseNoUpload");
			}
			return lUploadedToWebServerDb;
		}

		public static DataTable ExcelToDataTable(string aExcelFileAddress, string aWorksheetName)
		{
			DataTable loDataTable = new DataTable();
			// A path ending in "xls" (after trimming trailing whitespace, any case) uses Jet 4.0
			// with Excel 8.0. Anything else, such as ".xlsx", uses ACE 12.0 with HDR=YES, so the
			// first row becomes column names.
			using (OleDbConnection connection = new OleDbConnection(aExcelFileAddress.TrimEnd().ToLower().EndsWith("xls") ? ("provider=Microsoft.Jet.OLEDB.4.0;Data Source='" + aExcelFileAddress + "';Extended Properties=Excel 8.0;") : ("Provider=Microsoft.ACE.OLEDB.12.0;Data Source='" + aExcelFileAddress + "';Extended Properties='Excel 12.0 Xml;HDR=YES;'")))
			{
				try
				{
					connection.Open();
					// Doubling "]" keeps the sheet name inside the bracketed identifier, and "$"
					// addresses it as a worksheet. A null name yields "[$]".
					OleDbDataAdapter adapter = new OleDbDataAdapter("SELECT * FROM [" + aWorksheetName?.Replace("]", "]]") + "$] ", connection);
					adapter.Fill(loDataTable);
					return loDataTable;
				}
				catch (Exception)
				{
					// Any failure yields null instead of an empty table, so callers must check for
					// null.
					return null;
				}
				finally
				{
					connection.Close();
					connection.Dispose();
				}
			}
		}

		public static bool UploadBinaryToWeb(byte[] aBinary, string aFileNameAndExtension, out string aReturnMessage)
		{
			aReturnMessage = string.Empty;
			bool lUploadedToWebServerDb = false;
			try
			{
				string lMD5OfFileName = PasswordHash.CreateHash(aFileNameAndExtension);
				string lInsertSql = "insert into [StoredDocumentsDownload] ([ID], [BinaryDocument], [CreationDate], [FileName], [HashCode]) " +
				" output inserted.[ID]" +
				" values (newid(), @originalBinary, getdate(), @fileName, @hashCode);";

				// Both settings values are stored encrypted and are decrypted with the cipher
				// type's full name as the second argument.
				string lPath = StringCipher.Decrypt(SettingsManager.GetSettingsValueAsString("Database", "Storing", "ClipboardViaWebServerDataBasePath", ""), typeof(StringCipher).FullName);
				string lUrl = StringCipher.Decrypt(SettingsManager.GetSettingsValueAsString("Database", "Storing", "ClipboardViaWebServerBaseUrl", ""), typeof(StringCipher).FullName);

				using (SqlConnection conn = new SqlConnection(lPath))
				{
					using (SqlCommand insertCommand = new SqlCommand(lInsertSql, conn))
					{
						// Opens the connection only if it is not already open.
						if (insertCommand.Connection.State != ConnectionState.Open)
							insertCommand.Connection.Open();

						insertCommand.Parameters.Clear();
						insertCommand.Parameters.AddWithValue("@originalBinary", aBinary);
						insertCommand.Parameters.AddWithValue("@fileName", aFileNameAndExtension);
						insertCommand.Parameters.AddWithValue("@hashCode", lMD5OfFileName);

						// The OUTPUT clause returns the new row's ID, joined to the name hash with
						// "-" to form the link suffix.
						string lInsertedID = insertCommand.ExecuteScalar().ToString() + "-" + lMD5OfFileName;

						// Clipboard.SetText needs an STA thread; if it throws, the catch reports
						// failure even though the row was already inserted.
						Clipboard.SetText(lUrl + lInsertedID);
						aReturnMessage = ProLocalization.resMan.GetString("SavedStoredReportToWeb");
						lUploadedToWebServerDb = true;
					}
				}
			}
			catch (Exception e)
			{
				StaticLogger.Log(ErrorLogLevel.Normal, "GartetixXWebTools.UploadBinaryToWeb", "Error saving document to WebDB: " + aFileNameAndExtension, e);
				aReturnMessage = ProLocalization.resManError.GetString("CouldNotSaveToWeb");
				lUploadedToWebServerDb = false;
			}
			return lUploadedToWebServerDb;
		}
	}
}
