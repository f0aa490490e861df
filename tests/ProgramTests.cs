using System;
using System.Diagnostics;
using System.IO;
using ClosedXML.Excel;
using Xunit;

public class ProgramTests : IDisposable
{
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
            book.DefinedNames.Add("Total", "Data!$B$2:$D$2");
            book.SaveAs(Path.Combine(dir, "in.xlsx"));
        }
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Job01_ReadCells()
    {
        Assert.Equal(("2,1,a{{comma}}b,2.5,", "", 0), run("--source", "in.xlsx", "--get-cells", "C3:B2"));
        Assert.Equal("1", run("--source", "in.xlsx", "--get-cells", "B2").output);
        Assert.Equal("other", run("--source", "in.xlsx", "--get-cells", "A1", "--worksheet", "Other").output);
    }

    private (string output, string errors, int exitCode) run(params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "oblerex-xlsx.dll"));
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        using (Process program = Process.Start(start))
        {
            System.Threading.Tasks.Task<string> errors = program.StandardError.ReadToEndAsync();
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            return (output.Trim(), errors.Result.Trim(), program.ExitCode);
        }
    }
}
