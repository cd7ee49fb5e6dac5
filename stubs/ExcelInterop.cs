// Stand-in for Excel driven through COM interop (Microsoft.Office.Interop.Excel): only the members the
// library calls. A workbook holds one sheet of cell values in memory; SaveAs writes it as .xlsx through
// DocumentFormat.OpenXml.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Packaging = DocumentFormat.OpenXml.Packaging;
using S = DocumentFormat.OpenXml.Spreadsheet;
using SpreadsheetDocumentType = DocumentFormat.OpenXml.SpreadsheetDocumentType;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlFileFormat
    {
        xlOpenXMLWorkbook = 51
    }

    public enum XlSaveAsAccessMode
    {
        xlNoChange = 1
    }

    /// <summary>The Excel application; here nothing is started.</summary>
    public class Application
    {
        private readonly Workbooks _workbooks = new Workbooks();

        /// <summary>
        /// Only stored in this stub; no Excel window is shown or hidden.
        /// </summary>
        public bool Visible { get; set; }

        public bool UserControl { get; set; }

        public Workbooks Workbooks
        {
            get { return _workbooks; }
        }

        /// <summary>
        /// Does nothing in this stub, whereas the interop Quit closes the Excel instance.
        /// </summary>
        public void Quit()
        {
        }
    }

    public class ApplicationClass : Application
    {
    }

    public class Workbooks
    {
        /// <summary>Adds a new empty workbook with one sheet. Only an empty or missing template is handled.</summary>
        public Workbook Add(object Template)
        {
            // The interop Add creates a workbook based on the given template. This stub throws
            // NotSupportedException for any Template other than null, Type.Missing or an empty
            // string.
            if (Template != null && Template != Type.Missing && !(Template is string s && s.Length == 0))
            {
                throw new NotSupportedException("Workbooks.Add with a template is not handled by this stand-in.");
            }
            return new Workbook();
        }
    }

    public class Workbook
    {
        private readonly Worksheet _sheet = new Worksheet("Sheet1");

        /// <summary>The one worksheet, as object like the interop property.</summary>
        public object ActiveSheet
        {
            get { return _sheet; }
        }

        /// <summary>Writes the workbook as .xlsx to Filename. Only xlOpenXMLWorkbook is handled; the other arguments are ignored.</summary>
        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword, object ReadOnlyRecommended,
                           object CreateBackup, XlSaveAsAccessMode AccessMode, object ConflictResolution, object AddToMru,
                           object TextCodepage, object TextVisualLayout, object Local)
        {
            // The interop SaveAs writes many file formats and applies Password and
            // WriteResPassword. This stub throws for any format except xlOpenXMLWorkbook and
            // ignores every argument after FileFormat.
            if (FileFormat != null && FileFormat != Type.Missing && !(FileFormat is XlFileFormat format && format == XlFileFormat.xlOpenXMLWorkbook))
            {
                throw new NotSupportedException("Only XlFileFormat.xlOpenXMLWorkbook is handled by this stand-in.");
            }
            string path = Filename as string;
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("A file name is needed.", nameof(Filename));
            }
            XlsxWriter.Write(path, _sheet);
        }

        /// <summary>
        /// Ignores its arguments and does nothing, whereas the interop Close closes the workbook
        /// and first saves it when SaveChanges is true.
        /// </summary>
        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
        }
    }

    public class Worksheet
    {
        private readonly Range _cells = new Range();

        internal Worksheet(string name)
        {
            Name = name;
        }

        internal string Name { get; private set; }

        /// <summary>All cells; indexed [row, column], 1-based.</summary>
        public Range Cells
        {
            get { return _cells; }
        }
    }

    public class Range
    {
        internal readonly Dictionary<Tuple<int, int>, object> Values = new Dictionary<Tuple<int, int>, object>();

        /// <summary>Sets the value of the cell at [row, column], both 1-based. null or DBNull empties the cell.</summary>
        public object this[object RowIndex, object ColumnIndex]
        {
            // This stub has only a setter, so cell values cannot be read back through Cells[row,
            // column] as they can with the interop.
            set
            {
                int row = Convert.ToInt32(RowIndex, CultureInfo.InvariantCulture);
                int column = Convert.ToInt32(ColumnIndex, CultureInfo.InvariantCulture);
                if (row < 1 || column < 1 || row > 1048576 || column > 16384)
                {
                    throw new ArgumentOutOfRangeException(nameof(RowIndex), "Cell outside the sheet.");
                }
                Tuple<int, int> key = Tuple.Create(row, column);
                if (value == null || value is DBNull)
                {
                    Values.Remove(key);
                }
                else
                {
                    Values[key] = value;
                }
            }
        }
    }

    /// <summary>Writes one sheet of values as an .xlsx package.</summary>
    internal static class XlsxWriter
    {
        private const uint DateStyle = 1;
        private const uint DateTimeStyle = 2;

        public static void Write(string path, Worksheet sheet)
        {
            using (Packaging.SpreadsheetDocument document = Packaging.SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                Packaging.WorkbookPart workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new S.Workbook();

                Packaging.WorkbookStylesPart stylesPart = workbookPart.AddNewPart<Packaging.WorkbookStylesPart>();
                stylesPart.Stylesheet = Styles();
                stylesPart.Stylesheet.Save();

                List<string> sharedStrings = new List<string>();
                Dictionary<string, int> sharedIndex = new Dictionary<string, int>();

                S.SheetData data = new S.SheetData();
                foreach (IGrouping<int, KeyValuePair<Tuple<int, int>, object>> rowCells in sheet.Cells.Values.GroupBy(v => v.Key.Item1).OrderBy(g => g.Key))
                {
                    S.Row row = new S.Row { RowIndex = (uint)rowCells.Key };
                    foreach (KeyValuePair<Tuple<int, int>, object> cell in rowCells.OrderBy(c => c.Key.Item2))
                    {
                        row.AppendChild(Cell(ColumnName(cell.Key.Item2) + cell.Key.Item1.ToString(CultureInfo.InvariantCulture), cell.Value, sharedStrings, sharedIndex));
                    }
                    data.AppendChild(row);
                }

                Packaging.WorksheetPart worksheetPart = workbookPart.AddNewPart<Packaging.WorksheetPart>();
                worksheetPart.Worksheet = new S.Worksheet(data);
                worksheetPart.Worksheet.Save();

                Packaging.SharedStringTablePart stringsPart = workbookPart.AddNewPart<Packaging.SharedStringTablePart>();
                stringsPart.SharedStringTable = new S.SharedStringTable(sharedStrings.Select(s => new S.SharedStringItem(new S.Text(s) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve })))
                {
                    Count = (uint)sharedStrings.Count,
                    UniqueCount = (uint)sharedStrings.Count
                };
                stringsPart.SharedStringTable.Save();

                workbookPart.Workbook.AppendChild(new S.Sheets(new S.Sheet
                {
                    Id = workbookPart.GetIdOfPart(worksheetPart),
                    SheetId = 1,
                    Name = sheet.Name
                }));
                workbookPart.Workbook.Save();
            }
        }

        private static S.Cell Cell(string reference, object value, List<string> sharedStrings, Dictionary<string, int> sharedIndex)
        {
            S.Cell cell = new S.Cell { CellReference = reference };
            switch (value)
            {
                case bool b:
                    cell.DataType = S.CellValues.Boolean;
                    cell.CellValue = new S.CellValue(b ? "1" : "0");
                    return cell;
                case DateTime d:
                    cell.StyleIndex = d.TimeOfDay == TimeSpan.Zero ? DateStyle : DateTimeStyle;
                    cell.CellValue = new S.CellValue(d.ToOADate().ToString("R", CultureInfo.InvariantCulture));
                    return cell;
                case byte _:
                case sbyte _:
                case short _:
                case ushort _:
                case int _:
                case uint _:
                case long _:
                case ulong _:
                case decimal _:
                    cell.CellValue = new S.CellValue(Convert.ToString(value, CultureInfo.InvariantCulture));
                    return cell;
                case float _:
                case double _:
                    double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    if (!double.IsNaN(number) && !double.IsInfinity(number))
                    {
                        cell.CellValue = new S.CellValue(number.ToString("R", CultureInfo.InvariantCulture));
                        return cell;
                    }
                    break;
            }
            string text = Convert.ToString(value, CultureInfo.CurrentCulture) ?? "";
            int index;
            if (!sharedIndex.TryGetValue(text, out index))
            {
                index = sharedStrings.Count;
                sharedStrings.Add(text);
                sharedIndex[text] = index;
            }
            cell.DataType = S.CellValues.SharedString;
            cell.CellValue = new S.CellValue(index.ToString(CultureInfo.InvariantCulture));
            return cell;
        }

        // Cell formats: 0 default, 1 date (number format 14), 2 date and time (number format 22).
        private static S.Stylesheet Styles()
        {
            return new S.Stylesheet(
                new S.Fonts(new S.Font()) { Count = 1 },
                new S.Fills(
                    new S.Fill(new S.PatternFill { PatternType = S.PatternValues.None }),
                    new S.Fill(new S.PatternFill { PatternType = S.PatternValues.Gray125 })) { Count = 2 },
                new S.Borders(new S.Border()) { Count = 1 },
                new S.CellStyleFormats(new S.CellFormat { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0 }) { Count = 1 },
                new S.CellFormats(
                    new S.CellFormat { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0, FormatId = 0 },
                    new S.CellFormat { NumberFormatId = 14, FontId = 0, FillId = 0, BorderId = 0, FormatId = 0, ApplyNumberFormat = true },
                    new S.CellFormat { NumberFormatId = 22, FontId = 0, FillId = 0, BorderId = 0, FormatId = 0, ApplyNumberFormat = true }) { Count = 3 });
        }

        private static string ColumnName(int column)
        {
            string name = "";
            while (column > 0)
            {
                int rest = (column - 1) % 26;
                name = (char)('A' + rest) + name;
                column = (column - 1) / 26;
            }
            return name;
        }
    }
}
