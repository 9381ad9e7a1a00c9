// Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel): Excel can't run here,
// so these classes work on the files themselves through NPOI, with only the members Program.cs calls.
// Excel互操作程序集的替身：不启动Excel，通过NPOI直接读写文件，只含Program.cs用到的成员。
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using NPOI.HSSF.UserModel;
using NPOI.SS;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Application keeps one Workbooks list, and each Workbook, Sheets, Worksheet and Range wraps
    /// an NPOI workbook, sheet or cell area, so values and styles are read and written directly on
    /// the NPOI objects.
    /// </summary>
    public enum XlPlatform { xlWindows = 2 }

    public enum XlFileFormat { xlExcel8 = 56 }

    public enum XlRangeValueDataType { xlRangeValueDefault = 10 }

    public enum XlVAlign { xlVAlignBottom = -4107, xlVAlignCenter = -4108, xlVAlignTop = -4160 }

    public enum XlHAlign { xlHAlignCenter = -4108, xlHAlignGeneral = 1, xlHAlignLeft = -4131, xlHAlignRight = -4152 }

    public enum XlSaveAsAccessMode { xlNoChange = 1 }

    public class Application
    {
        public bool Visible { get; set; }

        public Workbooks Workbooks { get; } = new Workbooks();

        public Workbook ActiveWorkbook
        {
            get { return Workbooks.Count == 0 ? null : Workbooks[Workbooks.Count]; }
        }

        // 没有Excel进程需要退出
        public void Quit()
        {
        }
    }

    public class Workbooks
    {
        private readonly List<Workbook> books = new List<Workbook>();

        public int Count
        {
            get { return books.Count; }
        }

        public Workbook this[int index]
        {
            get { return books[index - 1]; }
        }

        /// <summary>
        /// Only Filename is used; all other arguments, such as ReadOnly or Password, are ignored,
        /// whereas Excel applies them.
        /// </summary>
        public Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password, object WriteResPassword, object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable, object Notify, object Converter, object AddToMru, object Local, object CorruptLoad)
        {
            using (FileStream stream = File.OpenRead(Filename))
            {
                return Added(WorkbookFactory.Create(stream));
            }
        }

        public Workbook Add(object Template)
        {
            IWorkbook book = new HSSFWorkbook();
            book.CreateSheet("Sheet1");
            return Added(book);
        }

        private Workbook Added(IWorkbook book)
        {
            Workbook workbook = new Workbook(book);
            books.Add(workbook);
            return workbook;
        }
    }

    public class Workbook
    {
        private readonly IWorkbook book;

        internal Workbook(IWorkbook book)
        {
            this.book = book;
        }

        public Sheets Worksheets
        {
            get { return new Sheets(book); }
        }

        /// <summary>
        /// FileFormat is ignored and the NPOI workbook is written in its own format, so a book
        /// opened from .xlsx stays .xlsx, whereas Excel converts to the given format.
        /// </summary>
        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword, object ReadOnlyRecommended, object CreateBackup, XlSaveAsAccessMode AccessMode, object ConflictResolution, object AddToMru, object TextCodepage, object TextVisualLayout, object Local)
        {
            using (FileStream stream = File.Create((string)Filename))
            {
                book.Write(stream);
            }
        }

        /// <summary>
        /// SaveChanges is ignored and nothing is written, whereas Excel saves first when it is
        /// true.
        /// </summary>
        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
            book.Close();
        }
    }

    public class Sheets
    {
        private readonly IWorkbook book;

        internal Sheets(IWorkbook book)
        {
            this.book = book;
        }

        public int Count
        {
            get { return book.NumberOfSheets; }
        }

        [IndexerName("_Default")]
        public object this[object Index]
        {
            get { return get_Item(Index); }
        }

        public object get_Item(object Index)
        {
            return new Worksheet(book.GetSheetAt(Convert.ToInt32(Index) - 1));
        }

        // 新工作表放在After之后或Before之前，都缺省时放在活动工作表之前，并成为活动工作表
        public object Add(object Before, object After, object Count, object Type)
        {
            int index = After is Worksheet ? book.GetSheetIndex(((Worksheet)After).sheet) + 1
                : Before is Worksheet ? book.GetSheetIndex(((Worksheet)Before).sheet) : book.ActiveSheetIndex;
            // Count and Type are ignored, so exactly one worksheet is added, whereas Excel adds
            // Count sheets.
            ISheet sheet = book.CreateSheet("Sheet" + (book.NumberOfSheets + 1));
            book.SetSheetOrder(sheet.SheetName, index);
            book.SetActiveSheet(index);
            return new Worksheet(sheet);
        }
    }

    public class Worksheet
    {
        internal readonly ISheet sheet;

        internal Worksheet(ISheet sheet)
        {
            this.sheet = sheet;
        }

        public string Name
        {
            get { return sheet.SheetName; }
        }

        // 从第一个到最后一个有单元格的行和列，空表为A1
        public Range UsedRange
        {
            get
            {
                int firstRow = int.MaxValue;
                int firstColumn = int.MaxValue;
                int lastRow = 0;
                int lastColumn = 0;
                foreach (IRow row in sheet)
                {
                    if (row.LastCellNum > 0)
                    {
                        firstRow = Math.Min(firstRow, row.RowNum);
                        firstColumn = Math.Min(firstColumn, row.FirstCellNum);
                        lastRow = Math.Max(lastRow, row.RowNum);
                        lastColumn = Math.Max(lastColumn, row.LastCellNum - 1);
                    }
                }
                return firstRow == int.MaxValue ? new Range(sheet, 0, 0, 0, 0) : new Range(sheet, firstRow, firstColumn, lastRow, lastColumn);
            }
        }

        public Range Cells
        {
            get
            {
                SpreadsheetVersion version = sheet.Workbook.SpreadsheetVersion;
                return new Range(sheet, 0, 0, version.LastRowIndex, version.LastColumnIndex);
            }
        }

        public Range get_Range(object Cell1, object Cell2)
        {
            CellReference first = new CellReference((string)Cell1);
            CellReference last = new CellReference((string)Cell2);
            return new Range(sheet, Math.Min(first.Row, last.Row), Math.Min(first.Col, last.Col), Math.Max(first.Row, last.Row), Math.Max(first.Col, last.Col));
        }
    }

    /// <summary>
    /// 工作表上的一个矩形区域，行列从0开始
    /// </summary>
    public class Range
    {
        private readonly ISheet sheet;
        private readonly CellRangeAddress area;
        // Rows或Columns返回的区域按行或按列计数
        private readonly char countBy;

        internal Range(ISheet sheet, int firstRow, int firstColumn, int lastRow, int lastColumn, char countBy = ' ')
        {
            this.sheet = sheet;
            area = new CellRangeAddress(firstRow, lastRow, firstColumn, lastColumn);
            this.countBy = countBy;
        }

        public int Count
        {
            get
            {
                int rows = area.LastRow - area.FirstRow + 1;
                int columns = area.LastColumn - area.FirstColumn + 1;
                return countBy == 'R' ? rows : countBy == 'C' ? columns : rows * columns;
            }
        }

        // 第一个单元格的行号和列号，从1开始
        public int Row
        {
            get { return area.FirstRow + 1; }
        }

        public int Column
        {
            get { return area.FirstColumn + 1; }
        }

        public Range Rows
        {
            get { return new Range(sheet, area.FirstRow, area.FirstColumn, area.LastRow, area.LastColumn, 'R'); }
        }

        public Range Columns
        {
            get { return new Range(sheet, area.FirstRow, area.FirstColumn, area.LastRow, area.LastColumn, 'C'); }
        }

        // 行列从1开始，相对于区域左上角
        public object this[int row, int column]
        {
            get
            {
                int r = area.FirstRow + row - 1;
                int c = area.FirstColumn + column - 1;
                return new Range(sheet, r, c, r, c);
            }
        }

        public Range MergeArea
        {
            get
            {
                foreach (CellRangeAddress merged in sheet.MergedRegions)
                {
                    if (merged.IsInRange(area.FirstRow, area.FirstColumn))
                    {
                        return new Range(sheet, merged.FirstRow, merged.FirstColumn, merged.LastRow, merged.LastColumn);
                    }
                }
                return new Range(sheet, area.FirstRow, area.FirstColumn, area.FirstRow, area.FirstColumn);
            }
        }

        // 第一个单元格的行高(磅)
        public object Height
        {
            get
            {
                // Excel gives the summed height of all rows in the range; this stub gives only the
                // first row's height.
                IRow row = sheet.GetRow(area.FirstRow);
                return (double)(row == null ? sheet.DefaultRowHeightInPoints : row.HeightInPoints);
            }
        }

        // 第一个单元格的列宽(像素 × 0.75 = 磅)
        public object Width
        {
            get { return sheet.GetColumnWidthInPixels(area.FirstColumn) * 0.75; }
        }

        public object VerticalAlignment
        {
            get
            {
                switch (FirstStyle().VerticalAlignment)
                {
                    case NPOI.SS.UserModel.VerticalAlignment.Top:
                        return XlVAlign.xlVAlignTop;
                    case NPOI.SS.UserModel.VerticalAlignment.Bottom:
                        return XlVAlign.xlVAlignBottom;
                    // Justify, distributed and other NPOI values are reported as center, whereas
                    // Excel reports them with their own constants.
                    default:
                        return XlVAlign.xlVAlignCenter;
                }
            }
            set
            {
                XlVAlign align = (XlVAlign)value;
                NPOI.SS.UserModel.VerticalAlignment npoiAlign = align == XlVAlign.xlVAlignTop ? NPOI.SS.UserModel.VerticalAlignment.Top
                    : align == XlVAlign.xlVAlignBottom ? NPOI.SS.UserModel.VerticalAlignment.Bottom : NPOI.SS.UserModel.VerticalAlignment.Center;
                ForEachCell(cell => CellUtil.SetVerticalAlignment(cell, npoiAlign));
            }
        }

        public object HorizontalAlignment
        {
            get
            {
                switch (FirstStyle().Alignment)
                {
                    case NPOI.SS.UserModel.HorizontalAlignment.General:
                        return XlHAlign.xlHAlignGeneral;
                    case NPOI.SS.UserModel.HorizontalAlignment.Left:
                        return XlHAlign.xlHAlignLeft;
                    case NPOI.SS.UserModel.HorizontalAlignment.Right:
                        return XlHAlign.xlHAlignRight;
                    default:
                        return XlHAlign.xlHAlignCenter;
                }
            }
            set
            {
                XlHAlign align = (XlHAlign)value;
                NPOI.SS.UserModel.HorizontalAlignment npoiAlign = align == XlHAlign.xlHAlignLeft ? NPOI.SS.UserModel.HorizontalAlignment.Left
                    : align == XlHAlign.xlHAlignRight ? NPOI.SS.UserModel.HorizontalAlignment.Right
                    : align == XlHAlign.xlHAlignGeneral ? NPOI.SS.UserModel.HorizontalAlignment.General : NPOI.SS.UserModel.HorizontalAlignment.Center;
                ForEachCell(cell => CellUtil.SetAlignment(cell, npoiAlign));
            }
        }

        public void Merge(object Across)
        {
            // Across is ignored and the area always becomes one region, whereas Excel merges each
            // row separately when it is true.
            sheet.AddMergedRegion(area);
        }

        // 区域内所有值，下标从1开始；空单元格为null；只有一个单元格时返回它的值
        public object get_Value(object RangeValueDataType)
        {
            int rows = area.LastRow - area.FirstRow + 1;
            int columns = area.LastColumn - area.FirstColumn + 1;
            object[,] values = (object[,])Array.CreateInstance(typeof(object), new int[] { rows, columns }, new int[] { 1, 1 });
            for (int i = 1; i <= rows; i++)
            {
                IRow row = sheet.GetRow(area.FirstRow + i - 1);
                for (int j = 1; j <= columns && row != null; j++)
                {
                    ICell cell = row.GetCell(area.FirstColumn + j - 1);
                    if (cell != null)
                    {
                        values[i, j] = CellValue(cell, cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType);
                    }
                }
            }
            return values.Length == 1 ? values[1, 1] : values;
        }

        public void set_Value(object RangeValueDataType, object value)
        {
            // Each cell gets the value's text, so numbers are stored as strings, unlike Excel, and
            // an array is not spread over the cells.
            ForEachCell(cell => cell.SetCellValue(value == null ? null : value.ToString()));
        }

        private static object CellValue(ICell cell, CellType type)
        {
            switch (type)
            {
                case CellType.Numeric:
                    return DateUtil.IsCellDateFormatted(cell) ? (object)cell.DateCellValue : cell.NumericCellValue;
                case CellType.String:
                    return cell.StringCellValue;
                case CellType.Boolean:
                    return cell.BooleanCellValue;
                default:
                    return null;
            }
        }

        private ICellStyle FirstStyle()
        {
            IRow row = sheet.GetRow(area.FirstRow);
            ICell cell = row == null ? null : row.GetCell(area.FirstColumn);
            return cell == null ? sheet.Workbook.GetCellStyleAt(0) : cell.CellStyle;
        }

        // 逐个处理区域内的单元格，缺少的行和单元格会被创建
        private void ForEachCell(Action<ICell> action)
        {
            for (int r = area.FirstRow; r <= area.LastRow; r++)
            {
                IRow row = CellUtil.GetRow(r, sheet);
                for (int c = area.FirstColumn; c <= area.LastColumn; c++)
                {
                    action(CellUtil.GetCell(row, c));
                }
            }
        }
    }
}
