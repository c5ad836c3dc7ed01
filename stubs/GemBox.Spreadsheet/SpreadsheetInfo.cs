// Stand-in for the commercial GemBox.Spreadsheet library: only the members the module calls, file I/O through NPOI; .ods not supported.
using System;

namespace GemBox.Spreadsheet
{
    public enum SheetType
    {
        Worksheet,
        Chart
    }

    public class FreeLimitReachedException : Exception
    {
        public FreeLimitReachedException(string message) : base(message) { }
    }

    public static class SpreadsheetInfo
    {
        internal const string FreeKey = "FREE-LIMITED-KEY";
        internal const int FreeMaxSheets = 5;
        internal const int FreeMaxRows = 150;

        private static readonly object Gate = new object();
        private static string licenseKey;

        /// <summary>Keeps the first key given; later calls are ignored.</summary>
        public static void SetLicense(string key)
        {
            lock (Gate)
            {
                if (licenseKey == null)
                    licenseKey = key;
            }
        }

        // Only the free key can be verified here, so any other key is refused.
        internal static void EnsureLicensed()
        {
            string key = licenseKey;
            if (key == null)
                throw new InvalidOperationException("The licence key is not set. Call SpreadsheetInfo.SetLicense before using a workbook.");
            if (key != FreeKey)
                throw new InvalidOperationException("The licence key is not valid.");
        }

        internal static void CheckFreeLimit(ExcelFile file)
        {
            if (file.Worksheets.Count > FreeMaxSheets)
                throw new FreeLimitReachedException("Free mode is limited to " + FreeMaxSheets + " sheets per workbook.");
            foreach (ExcelWorksheet sheet in file.Worksheets)
            {
                if (sheet.Rows.Count > FreeMaxRows)
                    throw new FreeLimitReachedException("Free mode is limited to " + FreeMaxRows + " rows per sheet; sheet '" + sheet.Name + "' has " + sheet.Rows.Count + ".");
            }
        }
    }
}
