// Stand-in for the commercial GemBox.Spreadsheet library: only the members the module calls, file I/O through NPOI; .ods not supported.
using System;

namespace GemBox.Spreadsheet
{
    public sealed class CellRange
    {
        private readonly ExcelWorksheet sheet;

        internal CellRange(ExcelWorksheet sheet, int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            this.sheet = sheet;
            FirstRowIndex = firstRow;
            FirstColumnIndex = firstColumn;
            LastRowIndex = lastRow;
            LastColumnIndex = lastColumn;
        }

        public int FirstRowIndex { get; }

        public int FirstColumnIndex { get; }

        public int LastRowIndex { get; }

        public int LastColumnIndex { get; }

        /// <summary>The cell at (row, column) relative to the range's first row and column; allocates it in the sheet.</summary>
        public ExcelCell this[int row, int column]
        {
            get
            {
                if (row < 0 || row > LastRowIndex - FirstRowIndex)
                    throw new ArgumentOutOfRangeException(nameof(row));
                if (column < 0 || column > LastColumnIndex - FirstColumnIndex)
                    throw new ArgumentOutOfRangeException(nameof(column));
                return sheet.Rows[FirstRowIndex + row].AllocatedCells[FirstColumnIndex + column];
            }
        }

        public CellRange GetSubrangeAbsolute(int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            if (firstRow < 0 || lastRow < firstRow || lastRow > ExcelWorksheet.MaxRowIndex)
                throw new ArgumentOutOfRangeException(nameof(firstRow));
            if (firstColumn < 0 || lastColumn < firstColumn || lastColumn > ExcelWorksheet.MaxColumnIndex)
                throw new ArgumentOutOfRangeException(nameof(firstColumn));
            return new CellRange(sheet, firstRow, firstColumn, lastRow, lastColumn);
        }

        /// <summary>Converts a position such as "C5" to zero-based indexes (row 4, column 2).</summary>
        public static void PositionToRowColumn(string position, out int row, out int column)
        {
            string p = position ?? "";
            int i = 0, col = 0, r = 0;
            for (; i < p.Length && i < 3 && IsAsciiLetter(p[i]); i++)
                col = col * 26 + (char.ToUpperInvariant(p[i]) - 'A' + 1);
            int digits = p.Length - i;
            if (i == 0 || digits == 0 || digits > 7)
                throw InvalidPosition(position);
            for (; i < p.Length; i++)
            {
                if (p[i] < '0' || p[i] > '9')
                    throw InvalidPosition(position);
                r = r * 10 + (p[i] - '0');
            }
            if (r < 1 || r > ExcelWorksheet.MaxRowIndex + 1 || col > ExcelWorksheet.MaxColumnIndex + 1)
                throw InvalidPosition(position);
            row = r - 1;
            column = col - 1;
        }

        private static bool IsAsciiLetter(char c) => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');

        private static ArgumentException InvalidPosition(string position) =>
            new ArgumentException("'" + position + "' is not a cell position such as \"C5\".", nameof(position));
    }
}
