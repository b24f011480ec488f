/*
 * Each test works on a fresh copy of Example.mtd in a temporary folder of its own. Together they
 * cover the command line run under mono, MTD reading with and without base hiding, the contents of
 * the three export files, aborts on bad options, save-to paths or MTD files, the version check
 * message, usage events and the form. The helpers build options workbooks in the layout
 * SetOptionValues reads, and they run Program.DoExport after Log.CreateNew and return the log
 * text, so errors are checked by searching that text. The usage test needs the database named by
 * the "UsageDatabase" connection string.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;

using ClosedXML.Excel;
using Npgsql;
using Xunit;

using DimensionsTableExport.Common;
using DimensionsTableExport.MTDReading;
using DimensionsTableExportApp;

// DTE's exports and checks on a copy of Example.mtd; one class, so that the tests run one at a time (Program and Log are static).
public class DTETests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so the Guid gives every test a separate folder
    /// and no test sees another's files.
    /// </summary>
    private readonly string _Dir = Path.Combine(Path.GetTempPath(), "DTE.Tests", Guid.NewGuid().ToString("N"));
    private readonly string _Mtd;

    public DTETests()
    {
        Directory.CreateDirectory(_Dir);
        _Mtd = Path.Combine(_Dir, "Example.mtd");
        // The copy lets tests rewrite or delete the MTD without touching the one in the output
        // folder.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.mtd"), _Mtd);
    }

    private string export(string type, string options = null, string saveTo = null)
    {
        Log.CreateNew();
        Program.DoExport(type, _Mtd, options, saveTo);
        // Returns the text of the log written by this export, whose path Log.FullFileName holds
        // afterwards.
        return File.ReadAllText(Log.FullFileName);
    }

    private string optionsFile(params object[] namesAndValues)
    {
        string file = Path.Combine(_Dir, "Options.xlsx");
        using (var workbook = new XLWorkbook())
        {
            IXLWorksheet sheet = workbook.AddWorksheet("Options");
            sheet.Cell(1, 1).Value = "Option";
            for (int i = 0; i < namesAndValues.Length; i++)
            {
                // Arguments fill rows from 2 in name/value pairs: index i goes to row i/2+2 and
                // column i%2+1, so the fourth argument (i=3) lands in B3. Row 1 is the heading
                // that SetOptionValues skips. FromObject keeps numbers and booleans as typed
                // values.
                sheet.Cell(i / 2 + 2, i % 2 + 1).Value = XLCellValue.FromObject(namesAndValues[i]);
            }

            workbook.SaveAs(file);
        }

        return file;
    }

    private string run(string arguments)
    {
        // DTE.exe runs under mono with the test folder as working directory, so "-mtd=Example.mtd"
        // is resolved against _Dir.
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DTE.exe") + "\" " + arguments)
        {
            WorkingDirectory = _Dir, UseShellExecute = false, RedirectStandardOutput = true
        };
        // Only standard output is captured, and ReadToEnd waits until the process closes it.
        return Process.Start(start).StandardOutput.ReadToEnd();
    }

    [Fact]
    public void CommandLine_ShowsHelpAndVersion_ExportsBesideTheMtd_RefusesUnknownType()
    {
        Assert.Equal("DTE Version: 1.0.0.0", run("-v"));
        Assert.Contains("--saveas=VALUE", run("-h"));

        string output = run("-type=CVD -mtd=Example.mtd");
        // Single asserts that exactly one log file named after the MTD was written.
        string log = File.ReadAllText(Directory.GetFiles(_Dir, "DTE_Log_Example.mtd_*.txt").Single());
        foreach (string entry in new[] { "LOG FILE", "VERSION", "COMMAND", "STARTED", "FINISHED" })
        {
            Assert.Contains("INFORMATION " + entry + ":", log);
            Assert.Contains("INFORMATION " + entry + ":", output);
        }
        // Without -saveas, the CVD file is written beside the MTD with the type's default .csv
        // extension.
        Assert.True(File.Exists(Path.Combine(_Dir, "Example.csv")));

        Assert.Contains("Unknown export type 'XYZ'", run("-type=XYZ -mtd=Example.mtd"));
    }

    [Fact]
    public void MTD_ReadsVisibleLinesInOrderAndTheirValues()
    {
        var mtd = new MTD(_Mtd, false, "", "");
        Table t1 = mtd.Tables[0], t2 = mtd.Tables[1];

        Assert.Equal(new[] { "Base", "Under 35", "18-24", "25-34", "35+", "Mean age" }, t1.SideLabels);
        Assert.Equal(new[] { "Male / North", "Male / South", "Female / North", "Female / South" }, t1.TopLabels);
        Assert.Equal(new[] { "Count", "ColPercent" }, t1.CellItems);
        // Indices are positions among shown lines: [4,1,1] is side "35+", top "Male / South",
        // ColPercent.
        Assert.Equal(50.0, t1.Values[4, 1, 1]);
        Assert.Equal(0.0, t1.Values[2, 3, 0]);
        Assert.Equal(41.25, t1.Values[5, 1, 0]);
        // A cell with no value reads as null: here, Mean age has no ColPercent under Male / North.
        Assert.Null(t1.Values[5, 0, 1]);
        Assert.Null(t1.BaseText);

        Assert.Equal(new[] { "Total", "Male", "Female" }, t2.TopLabels);
        Assert.Equal(1250.0, t2.Values[0, 0, 0]);
        Assert.Equal(700.5, t2.Values[3, 0, 0]);
        Assert.Equal(350.0, t2.Values[3, 2, 0]);
    }

    [Fact]
    public void MTD_HidesBasesAndFindsTheBaseText()
    {
        var mtd = new MTD(_Mtd, true, "TitleFooter", @"Base: (.*)");
        // With base hiding on, the "Base" side line is dropped, so "Under 35" comes first.
        Assert.Equal("Under 35", mtd.Tables[0].SideLabels[0]);
        Assert.Equal("All respondents (n=100)", mtd.Tables[0].BaseText);
        Assert.Null(mtd.Tables[1].BaseText);

        Assert.Equal("n=100", new MTD(_Mtd, false, "TitleFooter", @"n=\d+").Tables[0].BaseText);
        Assert.Equal("Base: All respondents (n=100)", new MTD(_Mtd, false, "TitleFooter", "").Tables[0].BaseText);
        Assert.Null(new MTD(_Mtd, false, "TitleFooter", "Total").Tables[0].BaseText);
    }

    [Fact]
    public void XLP_WritesAWorksheetPerTableInTheOptionsFormats()
    {
        // A table name too long for a sheet name, with a character that sheet names can't hold.
        File.WriteAllText(_Mtd, File.ReadAllText(_Mtd).Replace("Name=\"T2\"", "Name=\"T2: satisfaction and loyalty by region\""));
        export("XLP", optionsFile("FontName", "Calibri", "PercentDecimals", 2));

        using (var workbook = new XLWorkbook(Path.Combine(_Dir, "Example.xlsx")))
        {
            Assert.Equal(new[] { "T1", "T2  satisfaction and loyalty by" }, workbook.Worksheets.Select(w => w.Name));
            IXLWorksheet sheet = workbook.Worksheet("T1");
            Assert.True(sheet.Cell("A1").Style.Font.Bold);
            Assert.Equal("Male / South", sheet.Cell("C3").GetString());
            Assert.Equal("35+", sheet.Cell("A12").GetString());
            // "35+" is the fifth side line, so it fills rows 12 and 13, and column C is "Male /
            // South". PercentDecimals 2 gives the "0.00" format on the ColPercent row.
            Assert.Equal(10.0, sheet.Cell("C12").GetDouble());
            Assert.Equal(50.0, sheet.Cell("C13").GetDouble());
            Assert.Equal("0.00", sheet.Cell("C13").Style.NumberFormat.Format);
            Assert.Equal("Calibri", sheet.Cell("C13").Style.Font.FontName);
        }
    }

    [Fact]
    public void CVD_WritesCellValuesWithTheDelimiterAndQuotes()
    {
        export("CVD", optionsFile("Delimiter", ";", "HideBaseElements", true, "CountDecimals", 1));

        string[] lines = File.ReadAllLines(Path.Combine(_Dir, "Example.csv"));
        Assert.Equal("Table;Row;Column;CellItem;Value", lines[0]);
        // CountDecimals 1 gives "12.0", and since the Base line is hidden, the first data line is
        // "Under 35".
        Assert.Equal("T1;Under 35;Male / North;Count;12.0", lines[1]);
        // The label holds quotes but no ";", yet it is still quoted, with its quotes doubled.
        Assert.Contains("T2;\"Yes, \"\"definitely\"\"\";Male;Count;", lines);
        Assert.Equal("T2;\"Yes, \"\"definitely\"\"\";Female;Count;350.0", lines.Last());
        Assert.DoesNotContain(lines, l => l.Contains(";Base;"));
    }

    [Fact]
    public void WTB_WritesOneEncodedPageWithEveryTable()
    {
        export("WTB");

        string html = File.ReadAllText(Path.Combine(_Dir, "Example.htm"));
        Assert.Contains("<title>Example.mtd</title>", html);
        Assert.Contains("<a href=\"#table2\">Satisfaction &amp; loyalty</a>", html);
        // The default CountDecimals of 0 formats 700.5 as "701", and a null value gives an empty
        // td.
        Assert.Contains("<tr><th>Yes, &quot;definitely&quot;</th><td>701</td><td></td><td>350</td></tr>", html);
        // The default PercentDecimals of 1 gives "100.0", and the row of the second cell item has
        // an empty side label.
        Assert.Contains("<tr><th></th><td>100.0</td>", html);
    }

    [Fact]
    public void Export_AbortsOnBadOptionsOrSaveToOrMtd_AndAddsTheDefaultExtension()
    {
        Assert.Contains("Unknown option 'Colour'", export("CVD", optionsFile("Colour", "red")));
        Assert.Contains("option 'CountDecimals' is not valid", export("CVD", optionsFile("CountDecimals", "many")));
        Assert.Contains("ABORT: Process aborted due to error: The extension of the 'Save to file' (.pdf) is not permitted",
                        export("CVD", null, Path.Combine(_Dir, "Out.pdf")));

        // A save-to path without an extension gets the type's default .csv, and the extension
        // check ignores case, so .TXT is accepted.
        export("CVD", null, Path.Combine(_Dir, "Out"));
        Assert.True(File.Exists(Path.Combine(_Dir, "Out.csv")));
        Assert.DoesNotContain("ABORT", export("CVD", null, Path.Combine(_Dir, "Out.TXT")));

        // The first file is valid XML with the wrong root; the deleted file cannot be loaded at
        // all. Both end in an abort.
        File.WriteAllText(_Mtd, "<Other />");
        Assert.Contains("is not a table document", export("CVD"));
        File.Delete(_Mtd);
        Assert.Contains("ABORT", export("CVD"));
    }

    [Fact]
    public void VersionCheck_LogsTheServicesMessageForANewerVersion()
    {
        DimensionsTableExportApp.Properties.Settings.Default.NextCheckForUpdate = DateTime.MinValue;
        Assert.Contains("Version check: A newer version of the Dimensions Table Exporter", export("CVD"));
    }

    [Fact]
    public void UsageEvent_IsWrittenForEachExport()
    {
        using (var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["UsageDatabase"].ConnectionString))
        {
            connection.Open();
            // Rows with an id above the current maximum are the ones these exports add; coalesce
            // gives 0 when the table is empty.
            object lastID = new NpgsqlCommand("SELECT coalesce(max(id), 0) FROM usage_event", connection).ExecuteScalar();

            export("WTB");
            export("WTB", null, Path.Combine(_Dir, "Out.pdf"));

            var aborts = new NpgsqlCommand("SELECT string_agg(caused_abort::text, ',' ORDER BY id) FROM usage_event WHERE id > " + lastID, connection);
            // One export completes and one aborts on the .pdf extension, so caused_abort reads
            // "false,true" in id order.
            Assert.Equal("false,true", aborts.ExecuteScalar());
        }
    }

    [Fact]
    public void UserForm_ExportsTheChosenMtd()
    {
        using (var form = new UserForm())
        {
            form.Show();
            // The type is picked by ID because the list holds ExportType objects.
            form.ExportTypeBox.SelectedItem = form.ExportTypeBox.Items.Cast<Library.ExportType>().Single(t => t.ID == "XLP");

            form.ExportButton.PerformClick();
            // With an empty MTD box the click returns before any export starts.
            Assert.Equal("Please choose the MTD file to export.", form.StatusLabel.Text);

            form.MtdBox.Text = _Mtd;
            form.ExportButton.PerformClick();
            // Because export is async void, PerformClick returns at the await. Pumping messages
            // lets the continuation run and enable the button again.
            while (!form.ExportButton.Enabled)
            {
                System.Windows.Forms.Application.DoEvents();
            }

            Assert.Equal("Exported to " + Path.Combine(_Dir, "Example.xlsx"), form.StatusLabel.Text);
            Assert.True(File.Exists(Path.Combine(_Dir, "Example.xlsx")));
        }
    }
}
