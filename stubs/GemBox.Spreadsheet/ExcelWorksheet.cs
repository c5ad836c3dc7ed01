// Stand-in for the commercial GemBox.Spreadsheet library: only the members the module calls, file I/O through NPOI; .ods not supported.
using System;
using System.Collections;
using System.Collections.Generic;

namespace GemBox.Spreadsheet
{
    public sealed class ExcelWorksheetCollection : IEnumerable<ExcelWorksheet>
    {
        private readonly List<ExcelWorksheet> items = new List<ExcelWorksheet>();
        private ExcelWorksheet active;

        internal ExcelWorksheetCollection() { }

        public int Count => items.Count;

        public ExcelWorksheet this[int index] => items[index];

        public ExcelWorksheet Add(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("A worksheet name must not be empty.", nameof(name));
            if (items.Exists(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("A worksheet named '" + name + "' already exists.", nameof(name));
            var sheet = new ExcelWorksheet(name);
            items.Add(sheet);
            return sheet;
        }

        /// <summary>Defaults to the first sheet; null when there are none.</summary>
        public ExcelWorksheet ActiveWorksheet
        {
            get => active ?? (items.Count > 0 ? items[0] : null);
            set
            {
                if (value == null || !items.Contains(value))
                    throw new ArgumentException("The worksheet is not part of this workbook.", nameof(value));
                active = value;
            }
        }

        public IEnumerator<ExcelWorksheet> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A sparse in-memory sheet: rows and cells exist once touched through an indexer or loaded from a file.</summary>
    public sealed class ExcelWorksheet
    {
        internal const int MaxRowIndex = 1048575;
        internal const int MaxColumnIndex = 16383;

        internal ExcelWorksheet(string name)
        {
            Name = name;
            Rows = new ExcelRowCollection();
            Cells = new CellRange(this, 0, 0, MaxRowIndex, MaxColumnIndex);
        }

        /// <summary>
        /// The name is fixed at creation here, whereas GemBox lets a worksheet be renamed through
        /// Name.
        /// </summary>
        public string Name { get; }

        public SheetType Type { get; internal set; }

        public CellRange Cells { get; }

        public ExcelRowCollection Rows { get; }

        public CellRange GetUsedCellRange(bool ignoreCellsWithoutValue)
        {
            int firstRow = int.MaxValue, firstColumn = int.MaxValue, lastRow = -1, lastColumn = -1;
            for (int r = 0; r < Rows.Count; r++)
            {
                ExcelRow row = Rows.GetAllocated(r);
                if (row == null)
                    continue;
                for (int c = 0; c < row.AllocatedCells.Count; c++)
                {
                    ExcelCell cell = row.AllocatedCells.GetAllocated(c);
                    if (cell == null || (ignoreCellsWithoutValue && cell.Value == null))
                        continue;
                    firstRow = Math.Min(firstRow, r);
                    lastRow = r;
                    firstColumn = Math.Min(firstColumn, c);
                    lastColumn = Math.Max(lastColumn, c);
                }
            }
            return lastRow < 0 ? null : new CellRange(this, firstRow, firstColumn, lastRow, lastColumn);
        }
    }

    public sealed class ExcelRowCollection
    {
        private readonly List<ExcelRow> items = new List<ExcelRow>();

        internal ExcelRowCollection() { }

        /// <summary>Last allocated row index + 1.</summary>
        public int Count => items.Count;

        public ExcelRow this[int index]
        {
            get
            {
                if (index < 0 || index > ExcelWorksheet.MaxRowIndex)
                    throw new ArgumentOutOfRangeException(nameof(index));
                while (items.Count <= index)
                    items.Add(null);
                return items[index] ?? (items[index] = new ExcelRow());
            }
        }

        internal ExcelRow GetAllocated(int index) => items[index];
    }

    public sealed class ExcelRow
    {
        internal ExcelRow() { }

        /// <summary>Cells from column 0 to this row's last allocated cell.</summary>
        public ExcelCellCollection AllocatedCells { get; } = new ExcelCellCollection();
    }

    public sealed class ExcelCellCollection
    {
        private readonly List<ExcelCell> items = new List<ExcelCell>();

        internal ExcelCellCollection() { }

        public int Count => items.Count;

        public ExcelCell this[int index]
        {
            get
            {
                if (index < 0 || index > ExcelWorksheet.MaxColumnIndex)
                    throw new ArgumentOutOfRangeException(nameof(index));
                while (items.Count <= index)
                    items.Add(null);
                return items[index] ?? (items[index] = new ExcelCell());
            }
        }

        internal ExcelCell GetAllocated(int index) => items[index];
    }

    /// <summary>
    /// Has no Formula property, unlike GemBox's ExcelCell.
    /// </summary>
    public sealed class ExcelCell
    {
        private CellStyle style;

        internal ExcelCell() { }

        /// <summary>Null means the cell has no value.</summary>
        public object Value { get; set; }

        public CellStyle Style => style ?? (style = new CellStyle());

        internal bool HasStyle => style != null;
    }

    /// <summary>
    /// Holds only font weight, italic and number format; GemBox's CellStyle also carries fill,
    /// borders, alignment and more.
    /// </summary>
    public sealed class CellStyle
    {
        private string numberFormat = "";

        internal CellStyle() { }

        public ExcelFont Font { get; } = new ExcelFont();

        /// <summary>Empty means General.</summary>
        public string NumberFormat
        {
            get => numberFormat;
            set => numberFormat = value ?? "";
        }
    }

    public sealed class ExcelFont
    {
        internal ExcelFont() { }

        /// <summary>400 is normal, 700 is bold.</summary>
        public int Weight { get; set; } = 400;

        public bool Italic { get; set; }
    }
}
