/*
 * Reads an .xlsx workbook with SpreadsheetLight and then either prints a cell range to standard
 * output or applies a text file of commands and saves the result under a new path. Main turns the
 * command-line arguments into key/value pairs and opens the source through Xlsx.openFile, which
 * also gathers the workbook's defined names. In --get-cells mode it prints Xlsx.getCells and exits
 * without saving. Otherwise each command line is split into a name and comma-separated arguments
 * and sent to the matching Xlsx method. The document's current worksheet carries over from one
 * command to the next, and saveFile runs once after the last command.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.IO.Compression;
using System.Globalization;
using System.Text.RegularExpressions;
using SpreadsheetLight;
using SpreadsheetLight.Drawing;

namespace dranonia
{
    /// <summary>
    /// One workbook defined name, kept as its sheet name and the top-left cell of its reference
    /// with any "$" removed.
    /// </summary>
    class XlsxDefinedName
    {
        public string name;
        public string sheet;
        public string cellname;

        public XlsxDefinedName(string name, string sheet, string cellname)
        {
            this.name = name;
            this.sheet = sheet;
            this.cellname = cellname;
        }
    }

    /// <summary>
    /// Wraps one SLDocument, and all of its methods act on it, so openFile must succeed before any
    /// other call.
    /// </summary>
    class Xlsx
    {
        /// <summary>
        /// Set only by openFile; Main checks it before it runs any command.
        /// </summary>
        private bool loaded;
        private SLDocument sl;
        /// <summary>
        /// Filled by openFile and searched by setName; entries are only ever added.
        /// </summary>
        private List<XlsxDefinedName> definedNames = new List<XlsxDefinedName>();

        public void openFile(string path)
        {
            // Opening again drops the earlier document with its unsaved changes.
            if (sl != null)
            {
                sl.CloseWithoutSaving();
            }

            try
            {
                // The source is opened read-only, and saving goes to a separate output path.
                FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
                sl = new SLDocument(fs);
                fs.Close();
                loaded = true;

                List<SLDefinedName> lnames = sl.GetDefinedNames();
                foreach (SLDefinedName ln in lnames)
                {
                    // This only checks that the text contains a "!", so names with no sheet part,
                    // such as constants, are skipped.
                    Regex regex = new Regex(@"^(.*)[\!](.*)$");
                    if (regex.IsMatch(ln.Text))
                    {
                        // Splitting at the first "!" keeps the sheet part whole; a quoted sheet
                        // name loses its quotes when it is stored below, as SelectWorksheet wants.
                        string[] parts = ln.Text.Split(new string[] { "!" }, 2, StringSplitOptions.None);
                        if (parts.Length == 2)
                        {
                            // For "'Q''s Data'!$B$3:$D$3" this stores sheet "Q's Data" and cell
                            // "B3"; a single-cell reference gives one part and is kept the same
                            // way.
                            string[] cells = parts[1].Replace("$", "").Split(new string[] { ":" }, 2, StringSplitOptions.None);
                            if (cells.Length == 1 || cells.Length == 2)
                            {
                                // We only want one cell as this can be used to fill
                                // many cols in one go.
                                definedNames.Add(new XlsxDefinedName(ln.Name, parts[0].Trim('\'').Replace("''", "'"), cells[0]));
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Any exception, including one thrown while reading names, leaves loaded false,
                // and Main then stops with exit code 1.
                Program.showError("Could not open " + path + ": " + e.Message);
                loaded = false;
            }
        }

        public bool isLoaded()
        {
            return loaded;
        }

        /// <summary>
        /// Reads from the current worksheet. A single cell comes back as its raw text, with no
        /// count prefix and no comma escaping.
        /// </summary>
        public string getCells(string cells)
        {
            if (!cells.Contains(":")) return sl.GetCellValueAsString(cells);
            String[] p = cells.Split(':');
            if (p.Length == 2)
            {
                int fromRow = -1;
                int fromCol = -1;
                int toRow = -1;
                int toCol = -1;
                if (!cellStringToRowColumn(p[0], out fromRow, out fromCol) || !cellStringToRowColumn(p[1], out toRow, out toCol))
                {
                    Program.showError("Invalid cell name " + p[0] + ":" + p[1]);
                    return "";
                }
                // With the swaps, "C3:B2" reads the same cells as "B2:C3".
                if (fromCol > toCol)
                {
                    int t = toCol;
                    toCol = fromCol;
                    fromCol = t;
                }
                if (fromRow > toRow)
                {
                    int t = toRow;
                    toRow = fromRow;
                    fromRow = t;
                }
                // For "B2:C3" this gives "2,B2,C2,B3,C3" (with the cell values in place of the
                // names): the column count, then the values row by row, so a caller can rebuild
                // the rows.
                int colsWritten = toCol - fromCol + 1;
                string res = colsWritten.ToString() + ",";
                for (int y = fromRow; y <= toRow; y++)
                {
                    for (int x = fromCol; x <= toCol; x++)
                    {
                        // Commas inside a value become {{comma}}, the same token Main turns back
                        // into a comma when it reads commands.
                        res += sl.GetCellValueAsString(y, x).Replace(",", "{{comma}}") + ",";
                    }
                }
                // Drops the trailing comma. At least one cell is always written, so there is
                // always one to drop.
                return res.Remove(res.Length - 1);
            }
            // Reached when the range has more than one colon.
            return "";
        }

        /// <summary>
        /// An empty sheet name writes to the current worksheet. A named sheet is selected first and
        /// stays current for every later command.
        /// </summary>
        public void setCell(string sheetname, string cellname, int cols, string[] values)
        {
            if (sheetname == "" || (sheetname != "" && sl.SelectWorksheet(sheetname)))
            {
                // A single value ignores cols and uses the cell-name overload, so an invalid name
                // is reported by the SetCellValue result.
                if (values.Length == 1)
                {
                    setValueCell(cellname, values[0]);
                    return;
                }

                int offsetRow = -1;
                int col = -1;
                if (!cellStringToRowColumn(cellname, out offsetRow, out col))
                {
                    Program.showError("Invalid cell name " + cellname);
                    return;
                }

                // With cell "B2", cols 2 and values 1,2,3, this writes B2=1, C2=2 and then B3=3,
                // because the column wraps back to B once it reaches D.
                int maxCol = col + cols;
                int currentRow = offsetRow;
                int currentCol = col;

                foreach (string value in values)
                {
                    setValueCell(currentCol, currentRow, value);

                    currentCol++;

                    // If cols is 0 or negative, the wrap happens after every value, so the values
                    // run down a single column.
                    if (currentCol >= maxCol)
                    {
                        currentRow++;
                        currentCol = col;
                    }
                }
            }
            else
            {
                Program.showError("Invalid sheet name: " + sheetname);
            }
        }

        /// <summary>
        /// Writes through a defined name by passing its stored sheet and top-left cell to setCell.
        /// </summary>
        public void setName(string name, int cols, string[] values)
        {
            foreach (XlsxDefinedName d in definedNames)
            {
                // The match is case-sensitive and the first entry found wins.
                if (d.name.Equals(name))
                {
                    // Pass along sheet name but use cell reference for setCell.
                    // This way if the spreadsheet only allows one cell to fill
                    // many cols in one go, we fill one row at a time.
                    setCell(d.sheet, d.cellname, cols, values);
                    return;
                }
            }
            Program.showError("Invalid cell defined name " + name);
        }

        /// <summary>
        /// Chooses the stored type from the text. Integer text is stored as int, other
        /// invariant-culture numbers as double, and anything else, including the literal "NaN", as
        /// a string.
        /// </summary>
        private void setValueCell(string cellname, string value)
        {
            int val;
            double dval;
            if (value != "NaN" && int.TryParse(value, out val))
            {
                if (!sl.SetCellValue(cellname, val))
                {
                    Program.showError("Invalid cell name " + cellname);
                }
            }
            else if (value != "NaN" && double.TryParse(value,
                NumberStyles.Number, CultureInfo.InvariantCulture, out dval))
            {
                // NumberStyles.Number accepts thousands separators, so "1,000.5" is stored as
                // 1000.5. In a command that comma has to be sent as {{comma}}.
                if (!sl.SetCellValue(cellname, dval))
                {
                    Program.showError("Invalid cell name " + cellname);
                }

            }
            else
            {
                if (!sl.SetCellValue(cellname, value))
                {
                    Program.showError("Invalid cell name " + cellname);
                }

            }
        }

        /// <summary>
        /// Same typing rules as the cell-name overload. Note that it takes column first, while
        /// SetCellValue takes row first.
        /// </summary>
        private void setValueCell(int col, int row, string value)
        {
            int val;
            double dval;
            if (value != "NaN" && int.TryParse(value, out val))
            {
                if (!sl.SetCellValue(row, col, val))
                {
                    Program.showError("Invalid cell pos");
                }
            }
            else if (value != "NaN" && double.TryParse(value,
                NumberStyles.Number, CultureInfo.InvariantCulture, out dval))
            {
                if (!sl.SetCellValue(row, col, dval))
                {
                    Program.showError("Invalid cell pos");
                }

            }
            else
            {
                if (!sl.SetCellValue(row, col, value))
                {
                    Program.showError("Invalid cell pos");
                }

            }
        }


        public void clearCells(string start, string end)
        {
            sl.ClearCellContent(start, end);
        }

        public void mergeCells(string start, string end)
        {
            sl.MergeWorksheetCells(start, end);
        }

        public void unmergeCells(string start, string end)
        {
            sl.UnmergeWorksheetCells(start, end);
        }

        public void setTitle(string title)
        {
            sl.DocumentProperties.Title = title;
        }

        public void setAuthor(string author)
        {
            sl.DocumentProperties.Creator = author;
        }

        public void setDescription(string desc)
        {
            sl.DocumentProperties.Description = desc;
        }

        public void addWorksheet(string name)
        {
            sl.AddWorksheet(name);
        }

        /// <summary>
        /// The copy runs while a temporary sheet is current. The target is then selected so the
        /// temporary sheet is no longer current when it is deleted, and the target stays selected
        /// for the commands that follow.
        /// </summary>
        public void copyWorksheet(string origin, string target)
        {
            sl.AddWorksheet("oblerex_temp_copy");
            sl.SelectWorksheet("oblerex_temp_copy");
            sl.CopyWorksheet(origin, target);
            sl.SelectWorksheet(target);
            sl.DeleteWorksheet("oblerex_temp_copy");
        }

        public void moveWorksheet(string origin, int position)
        {
            sl.MoveWorksheet(origin, position);
        }

        public void renameWorksheet(string oldname, string newname)
        {
            sl.RenameWorksheet(oldname, newname);
        }

        public void removeWorksheet(string target)
        {
            sl.DeleteWorksheet(target);
        }

        public void hideWorksheet(string target)
        {
            sl.HideWorksheet(target);
        }

        public void selectWorksheet(string target)
        {
            sl.SelectWorksheet(target);
        }

        public void addRows(int origin, int number)
        {
            sl.InsertRow(origin, number);
        }

        public void addColumns(string origin, int number)
        {
            sl.InsertColumn(origin, number);
        }

        /// <summary>
        /// Rows are 1-based. When start equals end the single-row overload is used; otherwise the
        /// whole block from start to end is copied to where.
        /// </summary>
        public void copyRows(int start, int end, int where)
        {
            if (start == end)
            {
                sl.CopyRow(start, where);
            }
            else
            {
                sl.CopyRow(start, end, where);
            }
        }

        /// <summary>
        /// Same as copyRows, with columns given as letters.
        /// </summary>
        public void copyColumns(string start, string end, string where)
        {
            if (start == end)
            {
                sl.CopyColumn(start, where);
            }
            else
            {
                sl.CopyColumn(start, end, where);
            }
        }

        public void removeRows(int origin, int number)
        {
            sl.DeleteRow(origin, number);
        }

        public void removeColumns(string origin, int number)
        {
            sl.DeleteColumn(origin, number);
        }

        /// <summary>
        /// Anchors the picture at the top-left of the given cell on the current worksheet.
        /// </summary>
        public void insertImage(string path, string cell)
        {
            int row = -1;
            int col = -1;
            if (!cellStringToRowColumn(cell, out row, out col))
            {
                Program.showError("Invalid cell name " + cell);
                return;
            }

            SLPicture pic = new SLPicture(path);
            // cellStringToRowColumn returns 1-based indices, so "C5" gives row 5 and column 3 and
            // is passed as 4, 2.
            pic.SetPosition(row - 1, col - 1);
            sl.InsertPicture(pic);
        }

        /// <summary>
        /// Refuses to overwrite an existing file that another process holds open, and otherwise
        /// saves the whole document to path.
        /// </summary>
        public void saveFile(string path)
        {
            // Check whether the Excel file can safely be written.
            FileInfo fi = new FileInfo(path);
            if (fi.Exists)
            {
                // SLDocument saves in WRITE mode, so the
                // lock must be the most complete one.
                FileStream fs = null;
                try
                {
                    // An exclusive read/write open fails with an IOException if the file is in
                    // use. The probe stream is closed in finally so it does not block SaveAs
                    // itself.
                    fs = fi.Open(FileMode.Open,
                        FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    Program.showError("Could not write to file. Is it already opened?");
                    // Nothing is saved in this case, but Main still exits with 0.
                    return;
                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Close();
                    }
                }
            }

            sl.SaveAs(path);
        }

        /// <summary>
        /// Turns a plain cell name into 1-based row and column numbers and returns false if the
        /// text does not match the pattern.
        /// </summary>
        private bool cellStringToRowColumn(string CellReference, out int RowIndex, out int ColumnIndex)
        {
            // [parameter] CellReference can be something like "AB45" or "A100" or "Z15".
            // Not case-sensitive.

            bool bReturn = true;

            RowIndex = -1; // initialize the row number
            ColumnIndex = -1; // initialize the column number

            int halfLoc = -1;

            // The pattern rejects "$" signs, sheet prefixes and ranges, so callers must strip
            // those first.
            if (System.Text.RegularExpressions.Regex.IsMatch(CellReference, @"^[a-zA-Z]{1,3}\d{1,7}$"))
            {
                // the cell reference is at least A1 but not more than ZZZ9999999.

                // Find the location in the string of the first number.
                halfLoc = CellReference.IndexOfAny(("0123456789").ToCharArray());

                // Get the digits from the Cell reference and assign it to RowIndex.
                if (!Int32.TryParse(CellReference.Substring(halfLoc), out RowIndex))
                // can't get row number
                {
                    bReturn = false;
                }
                else // RowIndex has been assigned successfully.
                {
                    // Get the alphabetical characters.
                    string strColumn = CellReference.Substring(0, halfLoc);
                    // For "AB45", halfLoc is 2, RowIndex is 45, and "AB" becomes column 28.
                    ColumnIndex = SLConvert.ToColumnIndex(strColumn);
                }
            }
            else // does not match the regex expression
            {
                bReturn = false;
            }


            return bReturn;
        }
    }

    /// <summary>
    /// Entry point; also reports errors for Xlsx.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Errors go to standard error, which keeps standard output free for --get-cells results.
        /// </summary>
        public static void showError(string msg)
        {
            Console.Error.WriteLine("Xlsx error: " + msg);
        }

        /// <summary>
        /// Returns 1 when the source, the code file or the output is missing or invalid, and 0
        /// otherwise.
        /// </summary>
        static int Main(string[] args)
        {
            // Parameters are --source filename.xlsx --code file --output filename.xlsx
            Xlsx xlsx = new Xlsx();
            List<string> argsl = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                argsl.Add(args[i].Trim());
            }

            Dictionary<string, string> dargs = new Dictionary<string, string>();
            string last = "";
            // Each argument after a key becomes that key's value, so "--source a.xlsx --output
            // b.xlsx" gives two pairs. A trailing argument with no value is ignored, and a
            // repeated key makes Add throw.
            for (int i = 0; i < argsl.Count; i++)
            {
                if (last.Length > 0)
                {
                    dargs.Add(last, argsl[i]);
                    last = "";

                }
                else last = argsl[i];
            }

            // The source is checked before anything else, because both modes need it.
            if (!dargs.ContainsKey("--source") || !File.Exists(dargs["--source"]))
            {
                showError("No excel file provided.");
                return 1;
            }

            xlsx.openFile(dargs["--source"]);
            if (!xlsx.isLoaded())
            {
                showError("Could not open the xlsx file.");
                return 1;
            }

            // Read-only mode. --worksheet selects the sheet to read, and the program returns
            // before any --code or --output check, so nothing is saved.
            if (dargs.ContainsKey("--get-cells"))
            {
                if (dargs.ContainsKey("--worksheet"))
                {
                    xlsx.selectWorksheet(dargs["--worksheet"]);
                }
                System.Console.WriteLine(xlsx.getCells(dargs["--get-cells"]));
                return 0;
            }

            if (!dargs.ContainsKey("--code") || !File.Exists(dargs["--code"]))
            {
                showError("No code file provided.");
                return 1;
            }

            if (!dargs.ContainsKey("--output"))
            {
                showError("No output file provided.");
                return 1;
            }


            // Read whole file.
            List<string> cmds = new List<string>();
            string line;
            // The whole command file is read before any command runs.
            StreamReader f = new StreamReader(dargs["--code"]);
            while ((line = f.ReadLine()) != null)
            {
                cmds.Add(line);
            }
            f.Close();

            foreach (string scmd in cmds)
            {
                if (scmd.Trim().Equals("")) continue;

                // The line is split at its first colon only, so argument values may contain
                // further colons.
                string[] cmd = scmd.Split(new string[] { ":" }, 2, StringSplitOptions.None);
                if (cmd.Length != 2)
                {
                    showError("Wrong function call.");
                    continue;
                }
                // The first character is dropped, whatever it is, so "=cell:B2,2,a,b" runs the
                // "cell" command.
                string what = cmd[0].Remove(0, 1);
                // Arguments are split on every comma, and {{comma}} is then turned into a literal
                // comma inside each argument.
                string[] cmdArgs = cmd[1].Split(new string[] { "," }, StringSplitOptions.None);
                var arglen = cmdArgs.Length;
                for (int i = 0; i < arglen; i++)
                {
                    cmdArgs[i] = cmdArgs[i].Replace("{{comma}}", ",");
                }

                /////////////////////////////////////////////////////////
                //                      PROCESS CMD                    //
                /////////////////////////////////////////////////////////
                if (what == "cell")
                {
                    // "cell" needs a cell name, a row width and at least one value.
                    if (arglen < 3)
                    {
                        showError("Bad setCell parameters.");
                        continue;
                    }
                    string[] values = new string[arglen - 2];
                    for (int i = 2; i < arglen; i++)
                    {
                        values[i - 2] = cmdArgs[i];
                    }
                    int width = 0;
                    if (int.TryParse(cmdArgs[1], out width))
                    {
                        // The empty sheet name means values go to the current worksheet, which may
                        // be one left selected by an earlier command.
                        xlsx.setCell("", cmdArgs[0], width, values);
                    }
                    else
                    {
                        showError("Bad setCell parameters.");
                    }
                }
                else if (what == "named")
                {
                    // With exactly two arguments, values is empty and setName writes nothing.
                    if (arglen < 2)
                    {
                        showError("Bad setName parameters.");
                        continue;
                    }
                    string[] values = new string[arglen - 2];
                    for (int i = 2; i < arglen; i++)
                    {
                        values[i - 2] = cmdArgs[i];
                    }
                    int width = 0;
                    if (int.TryParse(cmdArgs[1], out width))
                    {
                        xlsx.setName(cmdArgs[0], width, values);
                    }
                    else
                    {
                        showError("Bad setName parameters #2.");
                    }
                }
                else if (what == "clearCells" && arglen == 2)
                {
                    // A command name that matches nothing here, or the right name with the wrong
                    // argument count, is skipped without a message.
                    xlsx.clearCells(cmdArgs[0], cmdArgs[1]);
                }
                else if (what == "mergeCells" && arglen == 2)
                {
                    xlsx.mergeCells(cmdArgs[0], cmdArgs[1]);
                }
                else if (what == "unmergeCells" && arglen == 2)
                {
                    xlsx.unmergeCells(cmdArgs[0], cmdArgs[1]);
                }
                else if (what == "title" && arglen == 1)
                {
                    xlsx.setTitle(cmdArgs[0]);
                }
                else if (what == "author" && arglen == 1)
                {
                    xlsx.setAuthor(cmdArgs[0]);
                }
                else if (what == "description" && arglen == 1)
                {
                    xlsx.setDescription(cmdArgs[0]);
                }
                else if (what == "addWorksheet" && arglen == 1)
                {
                    xlsx.addWorksheet(cmdArgs[0]);
                }
                else if (what == "copyWorksheet" && arglen == 2)
                {
                    xlsx.copyWorksheet(cmdArgs[0], cmdArgs[1]);
                }
                else if (what == "moveWorksheet" && arglen == 2)
                {
                    // A non-numeric argument makes Int32.Parse throw. Nothing catches it, so the
                    // run ends before saving; the same holds for every Int32.Parse below.
                    xlsx.moveWorksheet(cmdArgs[0], Int32.Parse(cmdArgs[1]));
                }
                else if (what == "renameWorksheet" && arglen == 2)
                {
                    xlsx.renameWorksheet(cmdArgs[0], cmdArgs[1]);
                }
                else if (what == "removeWorksheet" && arglen == 1)
                {
                    xlsx.removeWorksheet(cmdArgs[0]);
                }
                else if (what == "hideWorksheet" && arglen == 1)
                {
                    xlsx.hideWorksheet(cmdArgs[0]);
                }
                else if (what == "selectWorksheet" && arglen == 1)
                {
                    xlsx.selectWorksheet(cmdArgs[0]);
                }
                else if (what == "addRows" && arglen == 2)
                {
                    xlsx.addRows(Int32.Parse(cmdArgs[0]), Int32.Parse(cmdArgs[1]));
                }
                else if (what == "addColumns" && arglen == 2)
                {
                    xlsx.addColumns(cmdArgs[0], Int32.Parse(cmdArgs[1]));
                }
                else if (what == "copyRows" && arglen == 3)
                {
                    xlsx.copyRows(Int32.Parse(cmdArgs[0]), Int32.Parse(cmdArgs[1]), Int32.Parse(cmdArgs[2]));
                }
                else if (what == "copyColumns" && arglen == 3)
                {
                    xlsx.copyColumns(cmdArgs[0], cmdArgs[1], cmdArgs[2]);
                }
                else if (what == "removeRows" && arglen == 2)
                {
                    xlsx.removeRows(Int32.Parse(cmdArgs[0]), Int32.Parse(cmdArgs[1]));
                }
                else if (what == "removeColumns" && arglen == 2)
                {
                    xlsx.removeColumns(cmdArgs[0], Int32.Parse(cmdArgs[1]));
                }
                else if (what == "insertImage" && arglen == 2)
                {
                    xlsx.insertImage(cmdArgs[0], cmdArgs[1]);
                }

            }

            // Save everything
            xlsx.saveFile(dargs["--output"]);

            // Exit code 0 is returned even when saveFile reported an error and saved nothing.
            return 0;
        }
    }
}
