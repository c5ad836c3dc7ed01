/*
 * Main checks its arguments and starts the module with Init before any other call. The opened file
 * gives worksheets by index, and each worksheet's bounds feed both the printout and the optional
 * copy. On the normal path each worksheet is released after its last use and the file after all of
 * them. Write reads cells through the worksheet's own handle and passes them one by one to a new
 * writer, which saves to the target path. Exit codes are 2 for no path, 1 for any exception and 0
 * otherwise.
 */
using System;
using e;
using ni.usi.easyImpl.ExcelReader;

/// <summary>
/// Does the host program's part: Init, open a spreadsheet, print each worksheet's index, used range
/// and the data type of its first used cell, and, given a second path, write the first worksheet's
/// used range there with the writer. It sets no licence key.
/// </summary>
internal static unsafe class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: mono Host.exe <spreadsheet> [<spreadsheet to write>]");
            return 2;
        }
        try
        {
            Module.Init();
            ExcelFileC* file;
            // Pinning keeps the characters in place during the call, and .NET strings end in a
            // null character, so the callee gets a terminated path.
            fixed (char* path = args[0])
            {
                file = Module.OpenExcelFile((ushort*)path);
            }
            uint count = Module.GetWorksheetsCount(file);
            for (uint index = 0; index < count; index++)
            {
                ExcelWorksheetC* worksheet = (ExcelWorksheetC*)Module.GetWorksheet(file, index);
                int firstRow = Module.GetFirstRow(worksheet);
                int firstColumn = Module.GetFirstColumn(worksheet);
                int lastRow = Module.GetLastRow(worksheet);
                int lastColumn = Module.GetLastColumn(worksheet);
                // A first row of -1 marks a worksheet with no used cell, so no cell type is read.
                string firstType = -1 == firstRow ? "none" : Module.GetCellDataType(worksheet, firstRow, firstColumn).ToString();
                Console.WriteLine($"worksheet {Module.GetIndex(worksheet)}: rows {firstRow} to {lastRow}, columns {firstColumn} to {lastColumn}, first used cell {firstType}");
                // Only worksheet 0 is copied, and only when a target path is given and the
                // worksheet has used cells.
                if (0 == index && 1 < args.Length && -1 != firstRow)
                {
                    Write(worksheet, args[1], firstRow, firstColumn, lastRow, lastColumn);
                }
                // Released only after Write, which still reads through this worksheet.
                Module.Release(worksheet);
            }
            Module.Release(file);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("error: " + ex.GetBaseException().Message);
            return 1;
        }
    }

    private static void Write(ExcelWorksheetC* worksheet, string target, int firstRow, int firstColumn, int lastRow, int lastColumn)
    {
        fixed (char* path = target)
        {
            // The writer's file type comes from the target path.
            ExcelFileWriteC* writer = Module.CreateExcelFileWrite(Module.GetSpreadsheetType((ushort*)path));
            for (int row = firstRow; row <= lastRow; row++)
            {
                for (int column = firstColumn; column <= lastColumn; column++)
                {
                    // Offset 4 in the worksheet object holds its worksheet's GCHandle.
                    object value = Module.GetExcelWorksheet((ExcelWorksheetHandle*)((int)worksheet + 4)).Cells[row, column].Value;
                    Module.SetCell(writer, (uint)row, (uint)column, value, false, false);
                }
            }
            Module.Save(writer, (ushort*)path);
            Module.Release(writer);
            Console.WriteLine($"wrote rows {firstRow} to {lastRow}, columns {firstColumn} to {lastColumn} to {target}");
        }
    }
}
