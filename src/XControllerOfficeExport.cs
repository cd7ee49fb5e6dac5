namespace Gartetix.GartetixX.DataIO {
    using DevExpress.XtraRichEdit;
    using DevExpress.XtraRichEdit.API.Native;
    using Gartetix.GartetixX.Log;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Static static collection of common operations as regards the external reading and writing of MS Word and Excel documents.
    /// </summary>
    public static class XControllerOfficeExport
    {
        #region PUBLIC.........................................................................................

        /// <summary>
        /// Replaces 'special' strings in Word documents (ie Mail-Merge fields,...) with alternative information
        /// Note: Ensure, that the file is not open in the office application!
        /// </summary>
        /// <param name="aTargetPath">Filepath and name of the target Word file.</param>
        /// <param name="aMakroList">Definition of source and target substitutions (Tuple(fieldCode(string), newContent(string))).</param>
        /// <param name="aNewFilePath">Optional: Filepath and name of the new, modified Word file.</param>
        /// <returns>success flag</returns>
        public static bool FillWordFields(string aTargetPath, List<Tuple<string, string>> aMakroList, string aNewFilePath = "") {
            bool lSuccess = true;

            // A missing source file is logged as a warning and returns false without creating any
            // output.
            if (File.Exists(aTargetPath)) {
                try {
                    // The server is disposed after saving even when an exception is thrown.
                    using (RichEditDocumentServer lWord = new RichEditDocumentServer()) {
                        lWord.LoadDocument(aTargetPath);
                        // Fields are walked last to first, so deleting and inserting text for one
                        // field leaves the ranges of the fields still to be visited, which lie
                        // earlier in the document, where they were.
                        foreach (DevExpress.XtraRichEdit.API.Native.Field lWordField in lWord.Document.Fields.Reverse()) {
                            // specified source field codes must be identical
                            string lFieldCode = lWord.Document.GetText(lWordField.CodeRange);
                            // Matching is exact and case-sensitive on the field code; with
                            // duplicate codes in the list only the first entry is used, and
                            // unmatched fields stay as they are.
                            Tuple<string, string> lTechRow = aMakroList.FirstOrDefault(s => s.Item1 == lFieldCode);
                            if (lTechRow != null) {
                                // trigger substitution of the field's content
                                DocumentPosition lPos = lWordField.Range.Start;
                                // The start position is taken before the delete so the replacement
                                // text lands where the field began.
                                lWord.Document.Delete(lWordField.Range);
                                lWord.Document.InsertText(lPos, lTechRow.Item2);
                            }
                        };

                        // rebuild document fields to show the substituted values
                        lWord.Document.Fields.Update();

                        // save word file to disk
                        lWord.SaveDocument((!string.IsNullOrWhiteSpace(aNewFilePath)) ? aNewFilePath : aTargetPath, DocumentFormat.OpenXml);
                    };
                } catch (Exception lEx) {
                    // Any failure while loading, substituting or saving is logged as critical and
                    // reported as false; a partly built output file may already exist.
                    ErrorLogger.StaticLogger.Log(ErrorLogLevel.Critical, "XControllerOfficeExport.FillWordFields", "An Error occured while handling Word-Document Fields", lEx);
                    lSuccess = false;
                }
            } else {
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Warning, "XControllerOfficeExport.FillWordFields", "The specified File does not exist " + aTargetPath, null);
                return false;
            }
            return lSuccess;
        }

        #endregion PUBLIC
    }
}
