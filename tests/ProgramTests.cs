/*
 * End-to-end tests run the oblerex-xlsx program against a small fixture workbook. The constructor
 * builds that fixture. Its Data sheet has B2=1, C2="a,b" and B3=2.5, its Other sheet has
 * A1="other", and it holds two defined names. The script helper writes code.txt and turns in.xlsx
 * into out.xlsx. The cells, sheets and saved helpers then read out.xlsx back, so they only make
 * sense after a script run. Dispose removes the folder afterwards.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Xunit;

// Each test makes in.xlsx in a folder of its own, runs the built program there as a user does, and
// reads the result back through --get-cells or, for what that cannot show, through ClosedXML.
public class ProgramTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own fresh temporary folder
    /// and fixture.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("oblerex-").FullName;

    public ProgramTests()
    {
        using (XLWorkbook book = new XLWorkbook())
        {
            IXLWorksheet data = book.AddWorksheet("Data");
            data.Cell("B2").Value = 1;
            data.Cell("C2").Value = "a,b";
            data.Cell("B3").Value = 2.5;
            book.AddWorksheet("Other").Cell("A1").Value = "other";
            // Total spans Data!B2:D2, which the #named tests write through.
            book.DefinedNames.Add("Total", "Data!$B$2:$D$2");
            // Ghost points at a sheet that does not exist, which the "Invalid sheet name: Gone"
            // case relies on.
            book.DefinedNames.Add("Ghost", "Gone!$A$1");
            book.SaveAs(Path.Combine(dir, "in.xlsx"));
        }
    }

    public void Dispose()
    {
        // The delete is recursive, so out.xlsx, code.txt and any picture written by a test go with
        // the folder.
        Directory.Delete(dir, true);
    }

    [Fact]
    public void ReadCells()
    {
        // The reversed corners C3:B2 are read as B2:C3. The output is the width 2 followed by the
        // values row by row: B2=1, C2 with its comma escaped as {{comma}}, B3=2.5, and a blank C3
        // that leaves the trailing comma.
        Assert.Equal(("2,1,a{{comma}}b,2.5,", "", 0), run("--source", "in.xlsx", "--get-cells", "C3:B2"));
        Assert.Equal("1", run("--source", "in.xlsx", "--get-cells", "B2").output);
        Assert.Equal("other", run("--source", "in.xlsx", "--get-cells", "A1", "--worksheet", "Other").output);
        Assert.Equal("Xlsx error: Invalid cell name B2:Q", run("--source", "in.xlsx", "--get-cells", "B2:Q").errors);
    }

    [Fact]
    public void WriteCells()
    {
        // The second argument is the row width. The seven values with width 3 fill B2:D2, then
        // B3:D3, then B4 alone, which is why the read below ends with two blanks.
        Assert.Equal("", script("#cell:B2,3,1,2.5,text,4,5,6,7"));
        Assert.Equal("3,1,2.5,text,4,5,6,7,,", cells("B2:D4"));
    }

    [Fact]
    public void WriteThroughDefinedNameSelectsItsSheet()
    {
        // Other is selected when Total is written, yet the later A1 write lands on Data. After the
        // width 4, the read shows x at A1, four blanks (B1:D1 and A2), then 7, 8 and 9 in B2:D2.
        Assert.Equal("", script("#selectWorksheet:Other\n#named:Total,3,7,8,9\n#cell:A1,1,x"));
        Assert.Equal("4,x,,,,,7,8,9", cells("A1:D2"));
    }

    [Fact]
    public void ClearCells()
    {
        // Sixteen values with width 4 fill A1:D4 with a to p, and clearing B2:C3 removes f, g, j
        // and k.
        script("#cell:A1,4,a,b,c,d,e,f,g,h,i,j,k,l,m,n,o,p\n#clearCells:B2,C3");
        Assert.Equal("4,a,b,c,d,e,,,h,i,,,l,m,n,o,p", cells("A1:D4"));
    }

    [Fact]
    public void MergeAndUnmerge()
    {
        script("#mergeCells:A1,C1\n#mergeCells:A3,B3\n#unmergeCells:A3,B3");
        Assert.Equal("A1:C1", string.Join(" ", saved().Worksheet("Data").MergedRanges.Select(r => r.RangeAddress.ToString())));
    }

    [Fact]
    public void DocumentProperties()
    {
        script("#title:T\n#author:A\n#description:D");
        XLWorkbookProperties properties = saved().Properties;
        Assert.Equal(("T", "A", "D"), (properties.Title, properties.Author, properties.Comments));
    }

    [Fact]
    public void AddAndCopyWorksheets()
    {
        // The test expects the A1 write after the copy to go to Copy, not to Data.
        script("#addWorksheet:New\n#copyWorksheet:Data,Copy\n#cell:A1,1,x");
        Assert.Equal("Data Other New Copy", sheets());
        Assert.Equal("2,x,,,1", cells("A1:B2", "Copy"));
        Assert.Equal("", cells("A1"));
    }

    [Fact]
    public void MoveAndRenameWorksheets()
    {
        script("#addWorksheet:New\n#moveWorksheet:Other,1\n#renameWorksheet:New,Renamed");
        Assert.Equal("Other Data Renamed", sheets());
    }

    [Fact]
    public void RemoveAndHideWorksheets()
    {
        script("#addWorksheet:Secret\n#removeWorksheet:Other\n#hideWorksheet:Secret");
        Assert.Equal("Data Secret", sheets());
        Assert.Equal(XLWorksheetVisibility.Hidden, saved().Worksheet("Secret").Visibility);
    }

    [Fact]
    public void SelectWorksheet()
    {
        script("#selectWorksheet:Other\n#cell:B1,1,x");
        Assert.Equal("2,other,x", cells("A1:B1", "Other"));
    }

    [Fact]
    public void InsertRowsAndColumns()
    {
        // Three rows inserted above row 2 move rows 2 and 3 to 5 and 6. Two columns inserted
        // before B move B and C to D and E, so the original B2:C3 is now at D5:E6.
        script("#addRows:2,3\n#addColumns:B,2");
        Assert.Equal("2,1,a{{comma}}b,2.5,", cells("D5:E6"));
    }

    [Fact]
    public void CopyRowsAndColumns()
    {
        // Rows 2..3 copied to anchor 12 land on 12..13, and columns B..C copied to anchor H land
        // on H..I. Rows 11 and column G stay blank between the copies.
        script("#copyRows:2,2,10\n#copyRows:2,3,12\n#copyColumns:B,B,F\n#copyColumns:B,C,H");
        Assert.Equal("2,1,a{{comma}}b,,,1,a{{comma}}b,2.5,", cells("B10:C13"));
        Assert.Equal("4,1,,1,a{{comma}}b,2.5,,2.5,", cells("F2:I3"));
    }

    [Fact]
    public void DeleteRowsAndColumns()
    {
        // The 3x3 grid a..i loses row 2 (d, e, f) and then column B, leaving a and c over g and i.
        script("#cell:A1,3,a,b,c,d,e,f,g,h,i\n#removeRows:2,1\n#removeColumns:B,1");
        Assert.Equal("3,a,c,,g,i,", cells("A1:C2"));
    }

    [Fact]
    public void InsertImage()
    {
        // Writes a PNG for the script to insert.
        File.WriteAllBytes(Path.Combine(dir, "logo.png"), Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
        Assert.Equal("", script("#insertImage:logo.png,C3"));
        Assert.Equal("C3", saved().Worksheet("Data").Pictures.Single().TopLeftCell.Address.ToString());
    }

    [Fact]
    public void SaveIsRefusedWhileTheOutputIsHeldOpen()
    {
        string output = Path.Combine(dir, "out.xlsx");
        File.Copy(Path.Combine(dir, "in.xlsx"), output);
        byte[] before = File.ReadAllBytes(output);
        // FileShare.None keeps the program from opening out.xlsx. The test then checks that the
        // error is reported and that the file bytes are unchanged.
        using (new FileStream(output, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            Assert.Equal("Xlsx error: Could not write to file. Is it already opened?", script("#cell:A1,1,x"));
        }
        Assert.Equal(before, File.ReadAllBytes(output));
    }

    [Fact]
    public void SaveOverTheSourceWorkbook()
    {
        File.WriteAllText(Path.Combine(dir, "code.txt"), "#cell:A1,1,x");
        // The output path equals the source path, so the program must be able to overwrite the
        // workbook it read.
        Assert.Equal("", run("--source", "in.xlsx", "--code", "code.txt", "--output", "in.xlsx").errors);
        Assert.Equal("x", run("--source", "in.xlsx", "--get-cells", "A1").output);
    }

    [Theory]
    [InlineData("--code code.txt --output out.xlsx", "^Xlsx error: No excel file provided.$")]
    [InlineData("--source missing.xlsx --code code.txt --output out.xlsx", "^Xlsx error: No excel file provided.$")]
    [InlineData("--source code.txt --code code.txt --output out.xlsx", "^Xlsx error: Could not open code.txt: .+\nXlsx error: Could not open the xlsx file.$")]
    [InlineData("--source in.xlsx --output out.xlsx", "^Xlsx error: No code file provided.$")]
    [InlineData("--source in.xlsx --code code.txt", "^Xlsx error: No output file provided.$")]
    public void ArgumentErrorsEndTheRun(string args, string errors)
    {
        File.WriteAllText(Path.Combine(dir, "code.txt"), "#cell:A1,1,x");
        (string output, string errors, int exitCode) result = run(args.Split(' '));
        // A missing source file is reported just as an absent --source is. A source that is not a
        // workbook yields two lines, the second after a newline.
        Assert.Matches(errors, result.errors);
        Assert.Equal(1, result.exitCode);
        // Every failing case must exit with 1 and create no output.
        Assert.False(File.Exists(Path.Combine(dir, "out.xlsx")));
    }

    [Fact]
    public void LineWithoutColonIsReportedAndTheRunGoesOn()
    {
        // The malformed line is reported, and the next line still runs.
        Assert.Equal("Xlsx error: Wrong function call.", script("no colon\n#cell:A1,1,after"));
        Assert.Equal("after", cells("A1"));
    }

    [Theory]
    [InlineData("#cell:B2,3", "Bad setCell parameters.")]
    [InlineData("#cell:B2,x,1,2", "Bad setCell parameters.")]
    [InlineData("#cell:ZZZZ1,2,1,2", "Invalid cell name ZZZZ1")]
    [InlineData("#cell:1A,1,v", "Invalid cell name 1A")]
    [InlineData("#named:Total", "Bad setName parameters.")]
    [InlineData("#named:Total,x,1", "Bad setName parameters #2.")]
    [InlineData("#named:Nope,1,1", "Invalid cell defined name Nope")]
    [InlineData("#named:Ghost,1,1", "Invalid sheet name: Gone")]
    [InlineData("#insertImage:logo.png,9Z", "Invalid cell name 9Z")]
    public void BadScriptArgumentsAreReported(string line, string error)
    {
        Assert.Equal("Xlsx error: " + error, script(line));
    }

    [Fact]
    public void CellTypesWholeNumbersAndInvariantDecimalsAsNumbersTheRestAsText()
    {
        // A1 has width 1, and A2 starts a row of width 4. Only 7 and 2.5 are expected to become
        // numbers, while NaN stays text in both places.
        script("#cell:A1,1,NaN\n#cell:A2,4,7,2.5,NaN,text");
        IXLWorksheet data = saved().Worksheet("Data");
        Assert.Equal("Text:NaN Number:7 Number:2.5 Text:NaN Text:text", string.Join(" ", new[] { "A1", "A2", "B2", "C2", "D2" }
            .Select(c => data.Cell(c).DataType + ":" + data.Cell(c).Value.ToString(CultureInfo.InvariantCulture))));
    }

    [Fact]
    public void CellWidthZeroPutsOneValueARow()
    {
        // With width 0, each value goes in its own row, so p lands in A1 and q in A2.
        script("#cell:A1,0,p,q");
        Assert.Equal("1,p,q", cells("A1:A2"));
    }

    [Fact]
    public void CommaEscapeIsUndoneOnInputAndAppliedToRanges()
    {
        script("#cell:A1,1,x{{comma}}y");
        Assert.Equal("x,y", cells("A1"));
        // A single-cell read returns the raw value, while a range read escapes its commas.
        Assert.Equal("1,x{{comma}}y", cells("A1:A1"));
    }

    // Writes the script and runs it on in.xlsx into out.xlsx; returns what went to stderr.
    private string script(string lines)
    {
        File.WriteAllText(Path.Combine(dir, "code.txt"), lines);
        return run("--source", "in.xlsx", "--code", "code.txt", "--output", "out.xlsx").errors;
    }

    private string cells(string reference, string sheet = "Data")
    {
        // Reads out.xlsx, so a script call must come first. Data is the default sheet.
        return run("--source", "out.xlsx", "--get-cells", reference, "--worksheet", sheet).output;
    }

    private XLWorkbook saved()
    {
        // Opens the saved output with ClosedXML, for checks that --get-cells cannot express.
        return new XLWorkbook(Path.Combine(dir, "out.xlsx"));
    }

    private string sheets()
    {
        return string.Join(" ", saved().Worksheets.Select(s => s.Name));
    }

    private (string output, string errors, int exitCode) run(params string[] args)
    {
        // Runs the program with dotnet from the test build folder. The working directory is the
        // temporary folder, so relative names such as in.xlsx resolve there.
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "oblerex-xlsx.dll"));
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        using (Process program = Process.Start(start))
        {
            // Stderr is read asynchronously while stdout is read to the end. This keeps either
            // pipe from filling up and stalling the child process.
            System.Threading.Tasks.Task<string> errors = program.StandardError.ReadToEndAsync();
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            // Trimming drops trailing newlines, so the assertions compare only the text.
            return (output.Trim(), errors.Result.Trim(), program.ExitCode);
        }
    }
}
