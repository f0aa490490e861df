// Stand-in for SpreadsheetLight, which no registry here serves. It holds only the members that
// oblerex-xlsx calls and hands the work on to ClosedXML.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ClosedXML.Excel;
using SpreadsheetLight.Drawing;

namespace SpreadsheetLight
{
    public class SLDefinedName
    {
        public string Name { get; set; }

        // The reference as the workbook holds it, such as Data!$B$2:$D$2.
        public string Text { get; set; }
    }

    public class SLDocumentProperties
    {
        private readonly XLWorkbookProperties properties;

        internal SLDocumentProperties(XLWorkbookProperties properties)
        {
            this.properties = properties;
        }

        public string Title
        {
            get { return properties.Title; }
            set { properties.Title = value; }
        }

        public string Creator
        {
            get { return properties.Author; }
            set { properties.Author = value; }
        }

        // ClosedXML keeps the document's description under Comments.
        public string Description
        {
            get { return properties.Comments; }
            set { properties.Comments = value; }
        }
    }

    public static class SLConvert
    {
        public static int ToColumnIndex(string columnName)
        {
            return XLHelper.GetColumnNumberFromLetter(columnName);
        }
    }

    public class SLDocument
    {
        private readonly XLWorkbook workbook;
        // The sheet that cell, row and column calls work on: the first one after opening, changed
        // only by SelectWorksheet.
        private IXLWorksheet selected;

        // The workbook is read from a copy of the stream, so the caller may close it straight away.
        public SLDocument(Stream stream)
        {
            MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            workbook = new XLWorkbook(copy);
            selected = workbook.Worksheet(1);
            DocumentProperties = new SLDocumentProperties(workbook.Properties);
        }

        public SLDocumentProperties DocumentProperties { get; private set; }

        public void CloseWithoutSaving()
        {
            workbook.Dispose();
        }

        public void SaveAs(string path)
        {
            workbook.SaveAs(path);
        }

        public List<SLDefinedName> GetDefinedNames()
        {
            List<SLDefinedName> names = new List<SLDefinedName>();
            foreach (IXLDefinedName name in workbook.DefinedNames)
            {
                names.Add(new SLDefinedName { Name = name.Name, Text = name.RefersTo });
            }
            return names;
        }

        // A bad reference or position reads as "", a blank cell too; numbers read in invariant form.
        public string GetCellValueAsString(string cellReference)
        {
            return XLHelper.IsValidA1Address(cellReference) ? valueText(selected.Cell(cellReference)) : "";
        }

        public string GetCellValueAsString(int rowIndex, int columnIndex)
        {
            return isPosition(rowIndex, columnIndex) ? valueText(selected.Cell(rowIndex, columnIndex)) : "";
        }

        public bool SelectWorksheet(string worksheetName)
        {
            IXLWorksheet sheet;
            if (!workbook.TryGetWorksheet(worksheetName, out sheet))
            {
                return false;
            }
            selected = sheet;
            return true;
        }

        public bool SetCellValue(string cellReference, int data)
        {
            return setValue(cellReference, data);
        }

        public bool SetCellValue(string cellReference, double data)
        {
            return setValue(cellReference, data);
        }

        public bool SetCellValue(string cellReference, string data)
        {
            return setValue(cellReference, data);
        }

        public bool SetCellValue(int rowIndex, int columnIndex, int data)
        {
            return setValue(rowIndex, columnIndex, data);
        }

        public bool SetCellValue(int rowIndex, int columnIndex, double data)
        {
            return setValue(rowIndex, columnIndex, data);
        }

        public bool SetCellValue(int rowIndex, int columnIndex, string data)
        {
            return setValue(rowIndex, columnIndex, data);
        }

        public void ClearCellContent(string startCellReference, string endCellReference)
        {
            selected.Range(startCellReference, endCellReference).Clear(XLClearOptions.Contents);
        }

        public void MergeWorksheetCells(string startCellReference, string endCellReference)
        {
            selected.Range(startCellReference, endCellReference).Merge();
        }

        public void UnmergeWorksheetCells(string startCellReference, string endCellReference)
        {
            selected.Range(startCellReference, endCellReference).Unmerge();
        }

        public void AddWorksheet(string worksheetName)
        {
            workbook.AddWorksheet(worksheetName);
        }

        public void CopyWorksheet(string worksheetName, string newWorksheetName)
        {
            workbook.Worksheet(worksheetName).CopyTo(newWorksheetName);
        }

        // Positions count from 1.
        public void MoveWorksheet(string worksheetName, int position)
        {
            workbook.Worksheet(worksheetName).Position = position;
        }

        public void RenameWorksheet(string worksheetName, string newWorksheetName)
        {
            workbook.Worksheet(worksheetName).Name = newWorksheetName;
        }

        // Removing the selected sheet selects the first one left.
        public void DeleteWorksheet(string worksheetName)
        {
            IXLWorksheet sheet = workbook.Worksheet(worksheetName);
            sheet.Delete();
            if (sheet == selected)
            {
                selected = workbook.Worksheet(1);
            }
        }

        public void HideWorksheet(string worksheetName)
        {
            workbook.Worksheet(worksheetName).Hide();
        }

        public void InsertRow(int startRowIndex, int numberOfRows)
        {
            selected.Row(startRowIndex).InsertRowsAbove(numberOfRows);
        }

        public void InsertColumn(string startColumnName, int numberOfColumns)
        {
            selected.Column(startColumnName).InsertColumnsBefore(numberOfColumns);
        }

        public void CopyRow(int rowIndex, int anchorRowIndex)
        {
            CopyRow(rowIndex, rowIndex, anchorRowIndex);
        }

        public void CopyRow(int startRowIndex, int endRowIndex, int anchorRowIndex)
        {
            foreach (int offset in copyOrder(endRowIndex - startRowIndex, anchorRowIndex > startRowIndex))
            {
                selected.Row(startRowIndex + offset).CopyTo(selected.Row(anchorRowIndex + offset));
            }
        }

        public void CopyColumn(string columnName, string anchorColumnName)
        {
            CopyColumn(columnName, columnName, anchorColumnName);
        }

        public void CopyColumn(string startColumnName, string endColumnName, string anchorColumnName)
        {
            int start = SLConvert.ToColumnIndex(startColumnName);
            int anchor = SLConvert.ToColumnIndex(anchorColumnName);
            foreach (int offset in copyOrder(SLConvert.ToColumnIndex(endColumnName) - start, anchor > start))
            {
                selected.Column(start + offset).CopyTo(selected.Column(anchor + offset));
            }
        }

        public void DeleteRow(int startRowIndex, int numberOfRows)
        {
            selected.Rows(startRowIndex, startRowIndex + numberOfRows - 1).Delete();
        }

        public void DeleteColumn(string startColumnName, int numberOfColumns)
        {
            int start = SLConvert.ToColumnIndex(startColumnName);
            selected.Columns(start, start + numberOfColumns - 1).Delete();
        }

        public void InsertPicture(SLPicture picture)
        {
            // Unlike SpreadsheetLight, where a fractional top or left such as 2.5 places the
            // picture partway into a row or column, this stub casts both to int and so drops the
            // fraction, anchoring the picture at the whole cell. It also adds 1 because
            // SetPosition takes zero-based values while ClosedXML cells count from 1.
            selected.AddPicture(picture.path).MoveTo(selected.Cell((int)picture.top + 1, (int)picture.left + 1));
        }

        // Rows and columns are copied one at a time, the last first when the anchor lies past the
        // start, so that a target overlapping the source never overwrites a line before it is copied.
        private static IEnumerable<int> copyOrder(int lastOffset, bool lastFirst)
        {
            for (int i = 0; i <= lastOffset; i++)
            {
                yield return lastFirst ? lastOffset - i : i;
            }
        }

        private static string valueText(IXLCell cell)
        {
            return cell.Value.ToString(CultureInfo.InvariantCulture);
        }

        private static bool isPosition(int rowIndex, int columnIndex)
        {
            return rowIndex >= 1 && rowIndex <= XLHelper.MaxRowNumber && columnIndex >= 1 && columnIndex <= XLHelper.MaxColumnNumber;
        }

        private bool setValue(string cellReference, XLCellValue value)
        {
            if (!XLHelper.IsValidA1Address(cellReference))
            {
                return false;
            }
            selected.Cell(cellReference).Value = value;
            return true;
        }

        private bool setValue(int rowIndex, int columnIndex, XLCellValue value)
        {
            if (!isPosition(rowIndex, columnIndex))
            {
                return false;
            }
            selected.Cell(rowIndex, columnIndex).Value = value;
            return true;
        }
    }
}
