// Stand-in for the commercial GemBox.Spreadsheet library: only the members the module calls, file I/O through NPOI; .ods not supported.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace GemBox.Spreadsheet
{
    public sealed class ExcelFile
    {
        private const string DefaultDateFormat = "yyyy-mm-dd hh:mm:ss";

        public ExcelFile()
        {
            SpreadsheetInfo.EnsureLicensed();
        }

        public ExcelWorksheetCollection Worksheets { get; } = new ExcelWorksheetCollection();

        /// <summary>Reads .xlsx/.xlsm (XSSF) or .xls (HSSF).</summary>
        public static ExcelFile Load(string path)
        {
            SpreadsheetInfo.EnsureLicensed();
            string ext = GetFormat(path);
            IWorkbook wb;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                wb = ext == ".xls" ? (IWorkbook)new HSSFWorkbook(stream) : new XSSFWorkbook(stream);

            var file = new ExcelFile();
            for (int i = 0; i < wb.NumberOfSheets; i++)
            {
                ISheet source = wb.GetSheetAt(i);
                ExcelWorksheet sheet = file.Worksheets.Add(source.SheetName);
                if (source is XSSFChartSheet)
                    sheet.Type = SheetType.Chart;
                for (int r = source.FirstRowNum; r >= 0 && r <= source.LastRowNum; r++)
                {
                    IRow sourceRow = source.GetRow(r);
                    if (sourceRow == null)
                        continue;
                    ExcelRow row = sheet.Rows[r];
                    foreach (ICell sourceCell in sourceRow.Cells)
                        ReadCell(wb, sourceCell, row.AllocatedCells[sourceCell.ColumnIndex]);
                }
            }

            SpreadsheetInfo.CheckFreeLimit(file);
            return file;
        }

        /// <summary>Writes .xlsx/.xlsm (XSSF) or .xls (HSSF), creating or overwriting the file.</summary>
        public void Save(string path)
        {
            SpreadsheetInfo.EnsureLicensed();
            string ext = GetFormat(path);
            SpreadsheetInfo.CheckFreeLimit(this);

            IWorkbook wb = ext == ".xls" ? (IWorkbook)new HSSFWorkbook()
                : new XSSFWorkbook(ext == ".xlsm" ? XSSFWorkbookType.XLSM : XSSFWorkbookType.XLSX);
            var styles = new StyleCache(wb);
            foreach (ExcelWorksheet sheet in Worksheets)
            {
                ISheet target = wb.CreateSheet(sheet.Name);
                for (int r = 0; r < sheet.Rows.Count; r++)
                {
                    ExcelRow row = sheet.Rows.GetAllocated(r);
                    if (row == null)
                        continue;
                    IRow targetRow = target.CreateRow(r);
                    for (int c = 0; c < row.AllocatedCells.Count; c++)
                    {
                        ExcelCell cell = row.AllocatedCells.GetAllocated(c);
                        if (cell != null)
                            WriteCell(cell, targetRow.CreateCell(c), styles);
                    }
                }
            }

            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                wb.Write(stream);
        }

        /// <summary>
        /// Only these three extensions pass; GemBox itself also loads and saves other formats, such
        /// as CSV, which this stub refuses with NotSupportedException.
        /// </summary>
        private static string GetFormat(string path)
        {
            string ext = (Path.GetExtension(path ?? "") ?? "").ToLowerInvariant();
            if (ext == ".xlsx" || ext == ".xlsm" || ext == ".xls")
                return ext;
            if (ext == ".ods")
                throw new NotSupportedException("OpenDocument spreadsheets (.ods) are not supported.");
            throw new NotSupportedException("Unsupported spreadsheet file extension '" + ext + "'; use .xlsx, .xlsm or .xls.");
        }

        /// <summary>
        /// Keeps only the value, taking a formula's cached result, plus bold, italic and number
        /// format; GemBox also keeps the formula itself and the other formatting such as fills,
        /// borders and alignment.
        /// </summary>
        private static void ReadCell(IWorkbook wb, ICell source, ExcelCell cell)
        {
            CellType type = source.CellType == CellType.Formula ? source.CachedFormulaResultType : source.CellType;
            switch (type)
            {
                case CellType.Numeric:
                    cell.Value = DateUtil.IsCellDateFormatted(source) ? (object)source.DateCellValue : source.NumericCellValue;
                    break;
                case CellType.String:
                    cell.Value = source.StringCellValue;
                    break;
                case CellType.Boolean:
                    cell.Value = source.BooleanCellValue;
                    break;
                default:
                    cell.Value = null;
                    break;
            }

            ICellStyle style = source.CellStyle;
            if (style == null)
                return;
            IFont font = style.GetFont(wb);
            string format = style.GetDataFormatString() ?? "";
            if (string.Equals(format, "General", StringComparison.OrdinalIgnoreCase))
                format = "";
            if (font.IsBold || font.IsItalic || format.Length > 0)
            {
                cell.Style.Font.Weight = font.IsBold ? 700 : 400;
                cell.Style.Font.Italic = font.IsItalic;
                cell.Style.NumberFormat = format;
            }
        }

        /// <summary>
        /// Writes only the value, bold, italic and number format, so formulas and other formatting
        /// are not saved, whereas GemBox saves them.
        /// </summary>
        private static void WriteCell(ExcelCell cell, ICell target, StyleCache styles)
        {
            bool bold = cell.HasStyle && cell.Style.Font.Weight > 400;
            bool italic = cell.HasStyle && cell.Style.Font.Italic;
            string format = cell.HasStyle ? cell.Style.NumberFormat : "";

            object value = cell.Value;
            switch (value)
            {
                case null:
                    break;
                case string text:
                    target.SetCellValue(text);
                    break;
                case bool flag:
                    target.SetCellValue(flag);
                    break;
                case DateTime date:
                    target.SetCellValue(date);
                    if (format.Length == 0)
                        format = DefaultDateFormat;
                    break;
                default:
                    if (IsNumber(value))
                        target.SetCellValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    else
                        target.SetCellValue(Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
            }

            if (bold || italic || format.Length > 0)
                target.CellStyle = styles.Get(bold, italic, format);
        }

        private static bool IsNumber(object value)
        {
            if (value is Enum)
                return false;
            TypeCode code = Type.GetTypeCode(value.GetType());
            return code >= TypeCode.SByte && code <= TypeCode.Decimal;
        }

        /// <summary>One NPOI style per distinct (bold, italic, number format); .xls allows only about 4000.</summary>
        private sealed class StyleCache
        {
            private readonly IWorkbook wb;
            private readonly Dictionary<string, ICellStyle> styles = new Dictionary<string, ICellStyle>();
            private readonly Dictionary<string, IFont> fonts = new Dictionary<string, IFont>();

            public StyleCache(IWorkbook wb)
            {
                this.wb = wb;
            }

            public ICellStyle Get(bool bold, bool italic, string format)
            {
                string key = (bold ? "b" : "-") + (italic ? "i" : "-") + format;
                if (styles.TryGetValue(key, out ICellStyle style))
                    return style;
                style = wb.CreateCellStyle();
                if (bold || italic)
                    style.SetFont(GetFont(bold, italic));
                if (format.Length > 0)
                    style.DataFormat = wb.CreateDataFormat().GetFormat(format);
                styles.Add(key, style);
                return style;
            }

            private IFont GetFont(bool bold, bool italic)
            {
                string key = (bold ? "b" : "-") + (italic ? "i" : "-");
                if (fonts.TryGetValue(key, out IFont font))
                    return font;
                font = wb.CreateFont();
                font.IsBold = bold;
                font.IsItalic = italic;
                fonts.Add(key, font);
                return font;
            }
        }
    }
}
