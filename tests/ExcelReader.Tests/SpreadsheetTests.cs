/*
 * Drives the spreadsheet module through raw pointers: mapping file extensions to spreadsheet
 * types, opening files, listing worksheets, writing cells and resolving assemblies. Input files
 * are built either with GemBox.Spreadsheet or as a hand-written OOXML zip, saved under a unique
 * temporary name, then opened through Module.OpenExcelFile. The reading and writing tests call
 * Module.Init first, and release worksheets and files through the counted Release calls before
 * deleting the temporary file. The helpers pin managed strings so their UTF-16 text can be passed
 * as ushort pointers.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using GemBox.Spreadsheet;
using e;
using ni.usi.easyImpl.ExcelReader;
using Xunit;

/// <summary>
/// The host's jobs through the module: file types, reading, writing and Init.
/// </summary>
public unsafe class SpreadsheetTests
{
    private static string TempPath(string extension)
    {
        // The GUID in N format (32 hex digits, no hyphens) keeps runs from sharing a file name;
        // the extension is appended unchanged so GetSpreadsheetType can read it.
        return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
    }

    private static ExcelFileC* Open(string path)
    {
        // fixed pins the string so its address stays valid during the call; char and ushort are
        // both 16 bits wide, so the cast passes the UTF-16 text as it is.
        fixed (char* text = path)
        {
            return Module.OpenExcelFile((ushort*)text);
        }
    }

    private static enumSpreadsheetType TypeOf(string path)
    {
        fixed (char* text = path)
        {
            return Module.GetSpreadsheetType((ushort*)text);
        }
    }

    private static ExcelWorksheet SheetOf(ExcelWorksheetC* worksheet)
    {
        // Moves the worksheet address by four bytes and reads it as an ExcelWorksheetHandle
        // pointer, which GetExcelWorksheet turns into the GemBox sheet so tests can check names,
        // values and styles directly.
        return Module.GetExcelWorksheet((ExcelWorksheetHandle*)((int)worksheet + 4));
    }

    [Fact]
    public void GetSpreadsheetTypeFollowsTheExtension()
    {
        // Case is ignored (B.XLSX), .xlsm counts as Xlsx, and both a name with no extension and a
        // .csv name give Unknown.
        Assert.Equal(enumSpreadsheetType.Xls, TypeOf("a.xls"));
        Assert.Equal(enumSpreadsheetType.Xlsx, TypeOf("B.XLSX"));
        Assert.Equal(enumSpreadsheetType.Xlsx, TypeOf("c.xlsm"));
        Assert.Equal(enumSpreadsheetType.Ods, TypeOf("d.ods"));
        Assert.Equal(enumSpreadsheetType.Unknown, TypeOf("noext"));
        Assert.Equal(enumSpreadsheetType.Unknown, TypeOf("e.csv"));
    }

    [Theory]
    [InlineData(".xlsx")]
    [InlineData(".xls")]
    public void ReadsTheWorksheetsOfAFile(string extension)
    {
        string path = TempPath(extension);
        ExcelFile workbook = new ExcelFile();
        ExcelWorksheet values = workbook.Worksheets.Add("Values");
        // GemBox cell indexes are zero-based, so [1, 1] is B2; the three cells cover a double, a
        // string and a DateTime.
        values.Cells[1, 1].Value = 2.5;
        values.Cells[1, 2].Value = "text";
        values.Cells[2, 1].Value = new DateTime(2024, 5, 6);
        // Formatted cells without a value stand around the values.
        values.Cells[0, 0].Style.Font.Weight = 700;
        values.Cells[4, 5].Style.Font.Italic = true;
        // The second sheet holds only a formatted cell, so it must report no used range at all.
        workbook.Worksheets.Add("Blank").Cells[3, 3].Style.Font.Weight = 700;
        workbook.Save(path);

        Module.Init();
        ExcelFileC* file = Open(path);
        // Both sheets count. The name lookup ignores case, so "BLANK" finds the sheet named Blank
        // at index 1, while an unknown name gives uint.MaxValue.
        Assert.Equal(2U, Module.GetWorksheetsCount(file));
        fixed (char* blank = "BLANK", missing = "Missing")
        {
            Assert.Equal(1U, Module.GetWorksheetIndex(file, (ushort*)blank));
            Assert.Equal(uint.MaxValue, Module.GetWorksheetIndex(file, (ushort*)missing));
        }
        // Index 2 is past the last of the two sheets, so GetWorksheet returns null.
        Assert.True(null == Module.GetWorksheet(file, 2));

        ExcelWorksheetC* worksheet = (ExcelWorksheetC*)Module.GetWorksheet(file, 0);
        Assert.Equal(0, Module.GetIndex(worksheet));
        // The bounds cover only cells with values, rows 1 to 2 and columns 1 to 2; the formatted
        // but empty cells at (0, 0) and (4, 5) do not widen them.
        Assert.Equal(new[] { 1, 1, 2, 2 }, new[] { Module.GetFirstRow(worksheet), Module.GetFirstColumn(worksheet), Module.GetLastRow(worksheet), Module.GetLastColumn(worksheet) });
        Assert.Equal(enumDataType.Double, Module.GetCellDataType(worksheet, 1, 1));
        Assert.Equal(enumDataType.String, Module.GetCellDataType(worksheet, 1, 2));
        Assert.Equal(enumDataType.DateTime, Module.GetCellDataType(worksheet, 2, 1));
        // (2, 2) lies inside the used range but has no value, so it reads as Empty.
        Assert.Equal(enumDataType.Empty, Module.GetCellDataType(worksheet, 2, 2));

        ExcelWorksheetC* blankWorksheet = (ExcelWorksheetC*)Module.GetWorksheet(file, 1);
        Assert.Equal(1, Module.GetIndex(blankWorksheet));
        // A sheet with no valued cells reports -1 for all four bounds.
        Assert.Equal(new[] { -1, -1, -1, -1 }, new[] { Module.GetFirstRow(blankWorksheet), Module.GetFirstColumn(blankWorksheet), Module.GetLastRow(blankWorksheet), Module.GetLastColumn(blankWorksheet) });

        // Release returns the count left: each handle from GetWorksheet starts at one, AddRef
        // lifts the first sheet to 2, and two Releases bring it to 0.
        Assert.Equal(0U, Module.Release(blankWorksheet));
        Assert.Equal(2U, Module.AddRef(worksheet));
        Assert.Equal(1U, Module.Release(worksheet));
        Assert.Equal(0U, Module.Release(worksheet));
        Assert.Equal(0U, Module.Release(file));
        File.Delete(path);
    }

    private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Prefix of the OOXML content types; the Override entries below complete it with
    /// sheet.main+xml, chartsheet+xml and worksheet+xml.
    /// </summary>
    private const string ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.";

    /// <summary>
    /// An .xlsx file whose first sheet is a chart sheet and whose second is a worksheet, Data.
    /// </summary>
    private static void WriteChartSheetFile(string path)
    {
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            // Pairs of entry name and XML text. The workbook lists Chart first, with rId1
            // resolving to the chartsheet part, and Data second, with rId2 resolving to the
            // worksheet part.
            string[] parts =
            {
                "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + $"<Override PartName=\"/xl/workbook.xml\" ContentType=\"{ContentType}sheet.main+xml\"/><Override PartName=\"/xl/chartsheets/sheet1.xml\" ContentType=\"{ContentType}chartsheet+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"{ContentType}worksheet+xml\"/></Types>",
                "_rels/.rels", $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{Relationships}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>",
                "xl/workbook.xml", $"<workbook xmlns=\"{Main}\" xmlns:r=\"{Relationships}\"><sheets><sheet name=\"Chart\" sheetId=\"1\" r:id=\"rId1\"/><sheet name=\"Data\" sheetId=\"2\" r:id=\"rId2\"/></sheets></workbook>",
                "xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{Relationships}/chartsheet\" Target=\"chartsheets/sheet1.xml\"/><Relationship Id=\"rId2\" Type=\"{Relationships}/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>",
                "xl/chartsheets/sheet1.xml", $"<chartsheet xmlns=\"{Main}\"><sheetViews><sheetView workbookViewId=\"0\"/></sheetViews></chartsheet>",
                "xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{Main}\"><sheetData/></worksheet>",
            };
            // Steps by two so parts[i] is the entry name and parts[i + 1] its text; disposing each
            // writer closes the entry before the next is created, since a ZipArchive in Create
            // mode allows one open entry at a time.
            for (int i = 0; i < parts.Length; i += 2)
            {
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry(parts[i]).Open()))
                {
                    writer.Write(parts[i + 1]);
                }
            }
        }
    }

    [Fact]
    public void AChartSheetIsNoWorksheet()
    {
        string path = TempPath(".xlsx");
        WriteChartSheetFile(path);
        Module.Init();
        ExcelFileC* file = Open(path);
        // Only Data counts, so worksheet indexes skip the chart sheet: Data is 0 although it is
        // the second sheet, and Chart is not found.
        Assert.Equal(1U, Module.GetWorksheetsCount(file));
        fixed (char* data = "Data", chart = "Chart")
        {
            Assert.Equal(0U, Module.GetWorksheetIndex(file, (ushort*)data));
            Assert.Equal(uint.MaxValue, Module.GetWorksheetIndex(file, (ushort*)chart));
        }
        ExcelWorksheetC* worksheet = (ExcelWorksheetC*)Module.GetWorksheet(file, 0);
        // Confirms the handle at index 0 wraps Data, not the chart sheet that comes first in the
        // workbook.
        Assert.Equal("Data", SheetOf(worksheet).Name);
        Assert.True(null == Module.GetWorksheet(file, 1));
        Module.Release(worksheet);
        Module.Release(file);
        File.Delete(path);
    }

    [Fact]
    public void PositionToRowColumnGivesZeroForANameItCannotParse()
    {
        int row, column;
        fixed (char* c5 = "C5", bad = "5C!")
        {
            // The name becomes a zero-based position: C5 gives row 4 and column 2, C being the
            // third column letter.
            Module.PositionToRowColumn(null, (ushort*)c5, &row, &column);
            Assert.Equal((4, 2), (row, column));
            // A name that cannot be parsed sets both outputs to 0 instead of failing.
            Module.PositionToRowColumn(null, (ushort*)bad, &row, &column);
            Assert.Equal((0, 0), (row, column));
        }
    }

    [Theory]
    [InlineData(".xlsx")]
    [InlineData(".xls")]
    public void WritesAFileTheReaderReadsBack(string extension)
    {
        string path = TempPath(extension);
        Module.Init();
        // The writer's format follows the temporary file's extension, so each theory case writes
        // .xlsx or .xls.
        ExcelFileWriteC* writer = Module.CreateExcelFileWrite(TypeOf(path));
        // Read back below, the first flag set gives 1.5 a font weight of 700 with no italic, and
        // the second flag set on "007" gives weight 400 with italic; that string cell also reads
        // back with the text number format "@".
        Assert.NotNull(Module.SetCell(writer, 0, 0, 1.5, true, false));
        Module.SetCell(writer, 0, 1, "007", false, true);
        Module.SetCell(writer, 1, 0, new DateTime(2024, 1, 2), false, false);
        fixed (char* text = path)
        {
            Module.Save(writer, (ushort*)text);
        }
        // Release returns 0, so the writer held a single reference once Save was done.
        Assert.Equal(0U, Module.Release(writer));

        ExcelFileC* file = Open(path);
        ExcelWorksheetC* worksheet = (ExcelWorksheetC*)Module.GetWorksheet(file, 0);
        Assert.Equal(enumDataType.Double, Module.GetCellDataType(worksheet, 0, 0));
        Assert.Equal(enumDataType.String, Module.GetCellDataType(worksheet, 0, 1));
        Assert.Equal(enumDataType.DateTime, Module.GetCellDataType(worksheet, 1, 0));
        // The GemBox sheet behind the handle shows that the value kinds, the font flags and the
        // number format survived the round trip.
        ExcelWorksheet sheet = SheetOf(worksheet);
        Assert.Equal(1.5, sheet.Cells[0, 0].Value);
        Assert.Equal((700, false), (sheet.Cells[0, 0].Style.Font.Weight, sheet.Cells[0, 0].Style.Font.Italic));
        Assert.Equal("007", sheet.Cells[0, 1].Value);
        Assert.Equal((400, true, "@"), (sheet.Cells[0, 1].Style.Font.Weight, sheet.Cells[0, 1].Style.Font.Italic, sheet.Cells[0, 1].Style.NumberFormat));
        Assert.Equal(new DateTime(2024, 1, 2), sheet.Cells[1, 0].Value);
        Module.Release(worksheet);
        Module.Release(file);
        File.Delete(path);
    }

    [Fact]
    public void SetCellKeepsInsideTheLimitsOfTheFileType()
    {
        ExcelFileWriteC* xls = Module.CreateExcelFileWrite(enumSpreadsheetType.Xls);
        // Reads the handle four bytes on from xls's address plus 20 and takes the active worksheet
        // of the GemBox file behind it, to see what SetCell really wrote.
        ExcelWorksheet sheet = Module.GetExcelFile((ExcelFileHandle*)((int)xls + 20)).Worksheets.ActiveWorksheet;
        // Xls keeps 65536 rows by 256 columns, so (65535, 255) is the last cell accepted and one
        // past it in either direction returns null.
        Assert.NotNull(Module.SetCell(xls, 65535, 255, 1.0, false, false));
        Assert.Null(Module.SetCell(xls, 65536, 0, 1.0, false, false));
        Assert.Null(Module.SetCell(xls, 0, 256, 1.0, false, false));
        // Writing row 65535 grows the row collection to 65536, while row 0, reached only by the
        // rejected call at column 256, gets no cell.
        Assert.Equal(65536, sheet.Rows.Count);
        Assert.Equal(0, sheet.Rows[0].AllocatedCells.Count);
        Module.Release(xls);

        ExcelFileWriteC* unknown = Module.CreateExcelFileWrite(enumSpreadsheetType.Unknown);
        // With an Unknown type only cell (0, 0) is accepted; any other row or column returns null.
        Assert.NotNull(Module.SetCell(unknown, 0, 0, "only", false, false));
        Assert.Null(Module.SetCell(unknown, 1, 0, "row", false, false));
        Assert.Null(Module.SetCell(unknown, 0, 1, "column", false, false));
        Module.Release(unknown);
    }

    [Fact]
    public void InitLetsAssembliesLoadFromTheModuleFolder()
    {
        Module.Init();
        string folder = Path.GetDirectoryName(typeof(Module).Assembly.Location);
        // Once Init has run, the handler maps the GemBox assembly name to the file of that name in
        // the folder of the Module assembly, and gives null for a name with no such file.
        Assembly gemBox = Module.AssemblyResolveHandler(null, new ResolveEventArgs(typeof(ExcelFile).Assembly.FullName));
        Assert.Equal(Path.Combine(folder, "GemBox.Spreadsheet.dll"), gemBox.Location);
        Assert.Null(Module.AssemblyResolveHandler(null, new ResolveEventArgs("No.Such.Assembly, Version=1.0.0.0")));
    }
}
