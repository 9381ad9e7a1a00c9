/*
 * Runs the XlsToXml entry point end to end in a temporary folder. Mode 0 turns a workbook into
 * XML, and the tests check each sheet's values, cells, merges and alignment. Mode 1 builds an .xls
 * from XML, which is then read back with NPOI. Failures are checked through the success and
 * message attributes that the program still writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using Xunit;

namespace XlsToXml.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder; Dispose
        /// deletes that folder recursively.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("xlstoxml").FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // 与用户一样运行程序的Main
        private static void Run(params string[] args)
        {
            // Invokes Main with args passed as its single string[] argument; if Main throws, the
            // exception arrives wrapped in a TargetInvocationException.
            Assembly.Load("XlsToXml").EntryPoint.Invoke(null, new object[] { args });
        }

        private static string Attrs(XElement element, params string[] names)
        {
            // Joins the named attributes in order, and a missing attribute gives an empty part;
            // for example, column 1, row 3, text 左 gives "1,3,左".
            return string.Join(",", names.Select(name => (string)element.Attribute(name)));
        }

        [Fact]
        public void Mode0_WritesValuesAndCellsOfEverySheet()
        {
            IWorkbook book = new XSSFWorkbook();
            ISheet first = book.CreateSheet("数据");
            first.CreateRow(0).CreateCell(0).SetCellValue("标题");
            // Rows 1–2 and columns A–C form one region, so A1 is expected with mergecolumn 3 and
            // mergerow 2, and the covered cells do not appear.
            first.AddMergedRegion(new CellRangeAddress(0, 1, 0, 2));
            ICell left = first.CreateRow(2).CreateCell(0);
            left.SetCellValue("左");
            left.CellStyle = book.CreateCellStyle();
            left.CellStyle.Alignment = HorizontalAlignment.Left;
            // Column B of row 3 gets no value, so it is missing from values but still listed in
            // cells.
            first.GetRow(2).CreateCell(2).SetCellValue(42.5);
            book.CreateSheet("Other").CreateRow(1).CreateCell(1).SetCellValue(7);
            string xlsx = Path.Combine(dir, "in.xlsx");
            using (FileStream stream = File.Create(xlsx))
            {
                book.Write(stream);
            }

            string xml = Path.Combine(dir, "out.xml");
            Run("0", xlsx, xml);

            XElement root = XElement.Load(xml);
            Assert.Equal("True", (string)root.Attribute("success"));
            XElement[] sheets = root.Elements("sheet").ToArray();
            Assert.Equal(new[] { "数据", "Other" }, sheets.Select(sheet => (string)sheet.Attribute("name")));
            // Values are expected in row order with column first, so 左 in column 1, row 3 gives
            // "1,3,左", and 42.5 is written as the text "42.5".
            Assert.Equal(new[] { "1,1,标题", "1,3,左", "3,3,42.5" }, sheets[0].Element("values").Elements().Select(value => Attrs(value, "column", "row", "text")));
            // 数据不从A1开始的工作表保留原来的行列
            Assert.Equal(new[] { "2,2,7" }, sheets[1].Element("values").Elements().Select(value => Attrs(value, "column", "row", "text")));
            Assert.Equal(new[] { "2,2,1,1" }, sheets[1].Element("cells").Elements().Select(cell => Attrs(cell, "column", "row", "mergecolumn", "mergerow")));
            // 合并区域只输出左上角单元格
            Assert.Equal(new[] { "1,1,3,2,center", "1,3,1,1,left", "2,3,1,1,center", "3,3,1,1,center" },
                sheets[0].Element("cells").Elements().Select(cell => Attrs(cell, "column", "row", "mergecolumn", "mergerow", "horizontalalignment")));
        }

        [Fact]
        public void Mode1_BuildsXlsWithMergesValuesAndAlignment()
        {
            string xml = Path.Combine(dir, "in.xml");
            File.WriteAllText(xml,
                "<root><sheet name=\"Sheet1\"><values>" +
                "<value column=\"1\" row=\"1\" text=\"标题\" />" +
                "<value column=\"2\" row=\"3\" text=\"42.5\" horizontalalignment=\"right\" verticalalignment=\"top\" />" +
                "</values><cells><cell column=\"1\" row=\"1\" mergecolumn=\"3\" mergerow=\"2\" height=\"15\" width=\"48\" /></cells></sheet>" +
                "<sheet name=\"Sheet2\"><values><value column=\"27\" row=\"1\" text=\"宽\" /></values><cells>" +
                "<cell column=\"27\" row=\"1\" mergecolumn=\"2\" mergerow=\"1\" height=\"15\" width=\"48\" horizontalalignment=\"left\" verticalalignment=\"top\" /></cells></sheet></root>");
            string xls = Path.Combine(dir, "out.xls");

            Run("1", xml, xls);

            using (FileStream stream = File.OpenRead(xls))
            {
                HSSFWorkbook book = new HSSFWorkbook(stream);
                ISheet sheet = book.GetSheetAt(0);
                // The cell at column 1, row 1, spanning 3 columns and 2 rows, must become A1:C2;
                // with no horizontalalignment given, it is expected to read as centered.
                Assert.Equal("A1:C2", sheet.GetMergedRegion(0).FormatAsString());
                Assert.Equal("标题", sheet.GetRow(0).GetCell(0).StringCellValue);
                Assert.Equal(HorizontalAlignment.Center, sheet.GetRow(0).GetCell(0).CellStyle.Alignment);
                ICell cell = sheet.GetRow(2).GetCell(1);
                Assert.Equal("42.5", cell.StringCellValue);
                Assert.Equal(HorizontalAlignment.Right, cell.CellStyle.Alignment);
                Assert.Equal(VerticalAlignment.Top, cell.CellStyle.VerticalAlignment);
                // 第二个工作表在第一个之后；Z列以后的合并；对齐方式取自cell
                ISheet second = book.GetSheetAt(1);
                // Column 27 is AA, which is zero-based index 26, so a two-column merge ends at AB.
                Assert.Equal("AA1:AB1", second.GetMergedRegion(0).FormatAsString());
                ICell wide = second.GetRow(0).GetCell(26);
                Assert.Equal("宽", wide.StringCellValue);
                Assert.Equal(HorizontalAlignment.Left, wide.CellStyle.Alignment);
                Assert.Equal(VerticalAlignment.Top, wide.CellStyle.VerticalAlignment);
            }
        }

        [Fact]
        public void Mode0_WritesFailureForMissingWrongOrUnreadableFile()
        {
            File.WriteAllText(Path.Combine(dir, "in.txt"), "text");
            File.WriteAllText(Path.Combine(dir, "bad.xls"), "not a workbook");
            // The three cases are a path that does not exist, a wrong extension, and an .xls whose
            // content is not a workbook; each must still yield an XML file with success False.
            foreach ((string file, string message) in new[] { ("missing.xls", "文件不存在"), ("in.txt", "文件类型不正确"), ("bad.xls", "打开文档失败") })
            {
                string xml = Path.Combine(dir, file + ".xml");
                Run("0", Path.Combine(dir, file), xml);
                XElement root = XElement.Load(xml);
                Assert.Equal("False", (string)root.Attribute("success"));
                Assert.Equal("发生异常:" + message, (string)root.Attribute("message"));
            }
        }
    }
}
