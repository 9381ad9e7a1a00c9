/*
 * Converts between Excel workbooks and an XML layout through Excel COM automation, with the
 * direction chosen by the first of exactly three command-line arguments. For xls to xml, each
 * worksheet's used range is read in two passes. ReadValues writes the non-empty cell texts and
 * records the furthest used row and column in the two static counters. ReadCells then walks only
 * up to those counters, writing one cell element per merge area with its span, size and alignment,
 * so it must run after ReadValues on the same range. For xml to xls, sheets are reused or added by
 * position, merges are applied from the cell elements, and then the values are written. Alignment
 * for each value comes from the value node or, failing that, the matching cell node. Failures in
 * the first direction become an XML file with success set to False; failures in the second go to
 * Trace.
 */
using System;
using System.IO;
using System.Runtime;
using System.Xml;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;

namespace XlsToXml
{
    class Program
    {
        /// <summary>
        /// Holds one parsed cell element: its 1-based sheet column and row, how many columns and
        /// rows its merge area spans, and its height and width as read from the XML.
        /// </summary>
        private struct XmlCellData
        {
            public int column;
            public int row;
            public int mergecolumn;
            public int mergerow;
            public double height;
            public double width;
        }

        /// <summary>
        /// Holds one parsed value element: its 1-based sheet column and row and the cell text to
        /// write.
        /// </summary>
        private struct XmlCellValue
        {
            public int column;
            public int row;
            public string text;
        }

        // 已使用的行数
        static int UsedRowCount = 0;
        // 已使用的列数
        static int UsedColumnCount = 0;

        #region Excel处理

        #region CreateDocument 创建Excel操作对象
        /// <summary>
        /// 创建Excel操作对象
        /// </summary>
        /// <param name="FileName">Excel文件名</param>
        /// <param name="wBook">返回一个操作对象引用</param>
        /// <param name="wApp">返回一个操作程序对象的引用</param>
        /// <returns>成功为真,否则为假</returns>
        public static bool CreateExcelDocument(string FileName, ref Microsoft.Office.Interop.Excel.Workbook wBook, ref Microsoft.Office.Interop.Excel.Application wApp)
        {
            // A null or empty name returns false before any Excel instance is started, leaving
            // both ref arguments unchanged.
            if (string.IsNullOrEmpty(FileName))
            {
                return false;
            }
            // wApp is assigned before the open attempt, so after a failed open it still refers to
            // the started Excel instance even though false is returned.
            wApp = new Microsoft.Office.Interop.Excel.Application();
            wApp.Visible = false;

            // 打开Excel文档
            try
            {
                // 打开Excel文档
                Console.Write("\r\n准备打开EXCEL，请稍等...");
                // Arguments are positional; the third, false, opens the workbook for editing
                // rather than read-only.
                wBook = wApp.Workbooks.Open(FileName, 1, false, 5, "", "", false, Microsoft.Office.Interop.Excel.XlPlatform.xlWindows, "", true, false, 0, true, false, false);
                return true;
            }
            catch
            {
                // Any exception raised while opening is turned into a false result.
                return false;
            }
        }
        #endregion
        #region 把Excel的数据读取到XML对象
        /// <summary>
        /// 把Excel的数据读取到XML对象
        /// </summary>
        /// <param name="lpValues">保存单元格值的XML节点</param>
        /// <param name="cells">Excel单元格区域</param>
        private static void ReadValues(XmlElement lpValues, Range cells)
        {
            // For a range of several cells this returns a 2-D object array whose indices start at
            // 1; for a single cell it returns the bare value, and for an empty single cell it
            // returns null.
            object objValues = cells.get_Value(Microsoft.Office.Interop.Excel.XlRangeValueDataType.xlRangeValueDefault);
            // A bare single-cell value is wrapped into a 1x1 array with lower bounds of 1, so the
            // loop below indexes it exactly like a multi-cell result.
            if (objValues != null && (objValues is object[,]) == false)
            {
                // 只有一个单元格时返回的不是数组
                object[,] lpOne = (object[,])Array.CreateInstance(typeof(object), new int[] { 1, 1 }, new int[] { 1, 1 });
                lpOne[1, 1] = objValues;
                objValues = lpOne;
            }
            // When objValues is null nothing below runs, and the two counters keep whatever values
            // they held before this call.
            if (objValues is object[,])
            {
                object[,] lpArray = objValues as object[,];
                int rowCount = lpArray.GetLength(0);
                // Resetting to -1 means that if no non-empty text is found, the loops in ReadCells
                // run zero times for this range.
                UsedRowCount = -1;
                int columnCount = lpArray.GetLength(1);
                UsedColumnCount = -1;
                // Columns are the outer loop, so value elements come out column by column, top to
                // bottom within each column.
                for (int j = 1; j <= columnCount; j++)
                {
                    for (int i = 1; i <= rowCount; i++)
                    {
                        object objValue = lpArray[i, j];
                        if (objValue != null)
                        {
                            // 保存该单元格的值
                            string value = objValue.ToString();
                            // Cells whose text is empty add no element and do not extend the
                            // counters.
                            if (string.IsNullOrEmpty(value) == false)
                            {
                                // The counters hold range-relative array indices, not sheet row
                                // and column numbers; ReadCells compares them against the same
                                // relative indices.
                                if (UsedRowCount < i)
                                {
                                    UsedRowCount = i;
                                }
                                if (UsedColumnCount < j)
                                {
                                    UsedColumnCount = j;
                                }
                                XmlElement lpValue = lpValues.OwnerDocument.CreateElement("value");
                                lpValues.AppendChild(lpValue);
                                // Converts relative indices to sheet coordinates. For a used range
                                // starting at C5 (Column 3, Row 5), j=2 and i=1 give column 4, row
                                // 5.
                                lpValue.SetAttribute("column", (cells.Column + j - 1).ToString());
                                lpValue.SetAttribute("row", (cells.Row + i - 1).ToString());
                                lpValue.SetAttribute("text", value);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Emits one cell element for each cell in the rectangle from the range's top-left corner
        /// up to UsedRowCount by UsedColumnCount, skipping cells already covered by a merge area
        /// recorded earlier. It visits rows in the outer loop.
        /// </summary>
        private static void ReadCells(XmlElement lpCells, Range cells)
        {
            int rowCount = cells.Rows.Count;
            int columnCount = cells.Columns.Count;
            // 过滤掉被合并的单元格
            List<string> filteredCells = new List<string>();
            // Both bounds apply, so trailing rows or columns with no text are never visited.
            for (int i = 1; i <= rowCount && i <= UsedRowCount; i++)
            {
                for (int j = 1; j <= columnCount && j <= UsedColumnCount; j++)
                {
                    Range cell = cells[i, j] as Range;
                    if (cell != null)
                    {
                        // Keys use range-relative indices in the form "row,column", which must
                        // match the format built for mergedKey below.
                        string key = string.Format("{0},{1}", i.ToString(), j.ToString());
                        // A cell already marked as covered by an earlier merge area produces no
                        // element of its own.
                        if (filteredCells.Contains(key) == false)
                        {
                            // For an unmerged cell, MergeArea is the cell itself, so height and
                            // width are 1 and nothing gets marked.
                            int height = cell.MergeArea.Rows.Count;
                            int width = cell.MergeArea.Columns.Count;
                            // Marks every cell of the span except the current one, taking the
                            // current cell as the span's top-left. For example, a cell at (2,3)
                            // spanning 2 rows and 3 columns marks (2,4), (2,5), (3,3), (3,4) and
                            // (3,5).
                            for (int m = 1; m <= height; m++)
                            {
                                for (int n = 1; n <= width; n++)
                                {
                                    if (m != 1 || n != 1)
                                    {
                                        string mergedKey = string.Concat((i + m - 1).ToString(), ",", (j + n - 1).ToString());
                                        // Contains on a List is a linear scan, so each check grows
                                        // with the number of covered cells marked so far.
                                        if (!filteredCells.Contains(mergedKey))
                                        {
                                            filteredCells.Add(mergedKey);
                                        }
                                    }
                                }
                            }
                            // 保存该单元格的值
                            XmlElement lpCell = lpCells.OwnerDocument.CreateElement("cell");
                            lpCells.AppendChild(lpCell);
                            lpCell.SetAttribute("column", (cells.Column + j - 1).ToString());
                            lpCell.SetAttribute("row", (cells.Row + i - 1).ToString());
                            // mergecolumn holds the span's width in columns and mergerow its
                            // height in rows; xmlToXls reads both back to rebuild the merge.
                            lpCell.SetAttribute("mergecolumn", width.ToString());
                            lpCell.SetAttribute("mergerow", height.ToString());
                            // Height and Width belong to this single cell, not to the whole merge
                            // area. They are formatted with the current culture and parsed back
                            // with double.Parse under the current culture.
                            lpCell.SetAttribute("height", cell.Height.ToString());
                            lpCell.SetAttribute("width", cell.Width.ToString());
                            // Any vertical alignment other than top or bottom, such as justify or
                            // distributed, is written as "center".
                            XlVAlign valign = (XlVAlign)cell.VerticalAlignment;
                            string verticalalignment = "center";
                            // 获取单元格对齐方式
                            if (valign == XlVAlign.xlVAlignTop)
                            {
                                verticalalignment = "top";
                            }
                            else if (valign == XlVAlign.xlVAlignBottom)
                            {
                                verticalalignment = "bottom";
                            }
                            lpCell.SetAttribute("verticalalignment", verticalalignment);
                            // Any horizontal alignment other than left or right, including
                            // general, is written as "center".
                            XlHAlign halign = (XlHAlign)cell.HorizontalAlignment;
                            string horizontalalignment = "center";
                            // 获取单元格对齐方式
                            if (halign == XlHAlign.xlHAlignLeft)
                            {
                                horizontalalignment = "left";
                            }
                            else if (halign == XlHAlign.xlHAlignRight)
                            {
                                horizontalalignment = "right";
                            }
                            lpCell.SetAttribute("horizontalalignment", horizontalalignment);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills one sheet element. The values pass must come before the cells pass because
        /// ReadCells is bounded by the counters that ReadValues sets.
        /// </summary>
        private static void xlsToXml(XmlElement lpSheet, Worksheet sheet)
        {
            lpSheet.SetAttribute("name", sheet.Name);
            // UsedRange can start below or right of A1, so both readers offset their output by its
            // Row and Column.
            Range usedRange = sheet.UsedRange;
            XmlElement lpValues = lpSheet.OwnerDocument.CreateElement("values");
            ReadValues(lpValues, usedRange);
            lpSheet.AppendChild(lpValues);
            XmlElement lpCells = lpSheet.OwnerDocument.CreateElement("cells");
            ReadCells(lpCells, usedRange);
            lpSheet.AppendChild(lpCells);
        }

        #endregion
        #region xlsToXml
        /// <summary>
        /// 把Excel转换为XML
        /// </summary>
        /// <param name="xlsFile">Excel文件</param>
        /// <param name="xmlFile">生成的XML文件</param>
        private static void xlsToXml(string xlsFile, string xmlFile)
        {
            // Throws before Excel is started; Main turns the message into an error XML file.
            if (File.Exists(xlsFile) == false)
            {
                throw new Exception("文件不存在");
            }
            string strEx = Path.GetExtension(xlsFile);
            strEx = strEx.ToLower();
            // The check is a substring test on the lowercased extension, so ".XLSX" becomes
            // ".xlsx" and passes, as do ".xls", ".xlsm" and ".xlsb".
            if (strEx.Contains("xls") == false)
            {
                throw new Exception("文件类型不正确");
            }
            // Excel对象
            Microsoft.Office.Interop.Excel.Application appXls = null;
            // 活动工作簿
            Workbook wbActive = null;
            // A failed open throws here, so the XML below is only built for a workbook that
            // actually opened.
            if (CreateExcelDocument(xlsFile, ref wbActive, ref appXls) == false)
            {
                throw new Exception("打开文档失败");
            }
            // 创建XML文档
            XmlDocument lpXmlDoc = new XmlDocument();
            // 创建xml头，
            // 参数1，Xml版本   参数2，字符编码    参数3，指定该文档是否独立，不依赖于外部脚本,null为默认,'yes'or'no'
            XmlDeclaration xmldecl = lpXmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
            lpXmlDoc.AppendChild(xmldecl);

            // 创建一个根节点
            XmlElement lpRoot = lpXmlDoc.CreateElement("root");
            lpXmlDoc.AppendChild(lpRoot);

            // Worksheets holds only worksheets, indexed from 1, and the sheet elements follow its
            // order. xmlToXls maps sheets back by that position.
            Sheets sheets = wbActive.Worksheets;
            int count = sheets.Count;
            for (int i = 1; i <= count; i++)
            {
                Worksheet sheet = sheets[i] as Worksheet;
                XmlElement lpSheet = lpXmlDoc.CreateElement("sheet");
                xlsToXml(lpSheet, sheet);
                lpRoot.AppendChild(lpSheet);
            }
            // success is set to True only after every sheet has converted without an exception;
            // otherwise Main writes a separate document with False.
            lpRoot.SetAttribute("success", "True");
            lpRoot.SetAttribute("message", "转换成功");
            // The XML is saved before Excel is closed, so it is already on disk if closing fails.
            lpXmlDoc.Save(xmlFile);
            // Each close is wrapped in its own try, so a failure on one workbook does not stop
            // Quit from being reached.
            int WorkbookCount = appXls.Workbooks.Count;
            for (int i = 1; i <= WorkbookCount; i++)
            {
                try
                {
                    Microsoft.Office.Interop.Excel.Workbook workbook = appXls.Workbooks[i];
                    #region "设置保存及退出参数"
                    // Closing without saving leaves the source workbook unmodified.
                    object SaveChanges = false;
                    object Filename = System.Reflection.Missing.Value;
                    object RouteWorkbook = System.Reflection.Missing.Value;
                    #endregion
                    //关闭工作簿
                    workbook.Close(SaveChanges, Filename, RouteWorkbook);
                }
                catch
                {

                }
            }
            //退出
            appXls.Quit();
        }

        #endregion
        #region 把坐标编号(第几列第几行)转换为Excel格式
        /// <summary>
        /// Turns a 1-based column and row into an A1-style reference, clamping values below 1 to 1.
        /// The loop works as bijective base 26: for column 28, (27 % 26) gives 'B' and the next
        /// value is 27 / 26 = 1, which gives 'A'. With row 3 the result is "AB3".
        /// </summary>
        private static string GetRange(int column, int row)
        {
            if (column < 1)
            {
                column = 1;
            }
            if (row < 1)
            {
                row = 1;
            }
            string letters = "";
            for (; column > 0; column = (column - 1) / 26)
            {
                letters = ((char)('A' + (column - 1) % 26)).ToString() + letters;
            }
            return letters + row.ToString();
        }
        #endregion
        #region xmlToXls
        /// <summary>
        /// 把XML转换为Excel
        /// </summary>
        /// <param name="xmlFile">XML文件</param>
        /// <param name="xlsFile">生成的Excel文件</param>
        private static void xmlToXls(string xmlFile, string xlsFile)
        {
            // Only the input XML must exist, while the extension check applies to the output path
            // and uses the same substring test as xlsToXml.
            if (File.Exists(xmlFile) == false)
            {
                throw new Exception("文件不存在");
            }
            string strEx = Path.GetExtension(xlsFile);
            strEx = strEx.ToLower();
            if (strEx.Contains("xls") == false)
            {
                throw new Exception("文件类型不正确");
            }
            // 创建Excel文档
            Microsoft.Office.Interop.Excel.Application appXls = new Microsoft.Office.Interop.Excel.Application();
            // The new workbook starts with Excel's default number of worksheets, which the loop
            // reuses before it adds more.
            appXls.Visible = false;
            object missing = System.Reflection.Missing.Value;
            Microsoft.Office.Interop.Excel.Workbook newBook = appXls.Workbooks.Add(missing);
            // 创建XML文档
            XmlDocument lpXmlDoc = new XmlDocument();
            // Malformed XML throws here; Main only traces the error and no workbook is saved.
            lpXmlDoc.Load(xmlFile);
            // 获取工作表数
            XmlNodeList sheetNodes = lpXmlDoc.DocumentElement.SelectNodes("sheet");
            for (int i = 0; i < sheetNodes.Count; i++)
            {
                XmlNode sheetNode = sheetNodes[i];
                Worksheet worksheet = null;
                // Sheet elements map to worksheets by position; once the default sheets run out,
                // each new sheet is added after the current last one.
                if (i < newBook.Worksheets.Count)
                {
                    worksheet = newBook.Worksheets.get_Item(i + 1) as Worksheet;
                }
                else
                {
                    // The arguments are Before, After, Count and Type, so exactly one sheet is
                    // inserted after the last existing one.
                    worksheet = newBook.Worksheets.Add(missing, newBook.Worksheets.get_Item(newBook.Worksheets.Count), 1, missing) as Worksheet;
                }
                // 设置单元格属性

                List<XmlCellData> cellDataList = new List<XmlCellData>();
                // Each sheet element is expected to contain both a cells and a values child.
                XmlNode cellsNode = sheetNode.SelectSingleNode("cells");
                foreach (XmlNode cellNode in cellsNode.SelectNodes("cell"))
                {
                    XmlCellData data = new XmlCellData();
                    // Every cell element must carry all six numeric attributes. A missing or
                    // unparsable attribute throws and aborts the conversion, and Main catches it.
                    data.column = int.Parse(cellNode.Attributes["column"].Value);
                    data.row = int.Parse(cellNode.Attributes["row"].Value);
                    data.mergecolumn = int.Parse(cellNode.Attributes["mergecolumn"].Value);
                    data.mergerow = int.Parse(cellNode.Attributes["mergerow"].Value);
                    data.height = double.Parse(cellNode.Attributes["height"].Value);
                    data.width = double.Parse(cellNode.Attributes["width"].Value);
                    // Only spans larger than one cell are merged. For column 2, row 3, mergecolumn
                    // 3 and mergerow 2, the range runs from GetRange(2,3) = "B3" to GetRange(4,4)
                    // = "D4".
                    if (data.mergecolumn > 1 || data.mergerow > 1)
                    {
                        Range range = worksheet.get_Range(GetRange(data.column, data.row), GetRange(data.column + data.mergecolumn - 1, data.row + data.mergerow - 1));
                        // Passing 0 (Across = false) merges the whole block into a single cell
                        // rather than merging row by row.
                        range.Merge(0);
                    }
                    cellDataList.Add(data);
                }
                // 添加单元格数据
                List<XmlCellValue> cellValueList = new List<XmlCellValue>();
                XmlNode valuesNode = sheetNode.SelectSingleNode("values");
                foreach (XmlNode valueNode in valuesNode.SelectNodes("value"))
                {
                    XmlCellValue data = new XmlCellValue();
                    data.column = int.Parse(valueNode.Attributes["column"].Value);
                    data.row = int.Parse(valueNode.Attributes["row"].Value);
                    data.text = valueNode.Attributes["text"].Value;
                    // Cells takes the row first and the column second, the reverse of the
                    // attribute order.
                    Microsoft.Office.Interop.Excel.Range cell = worksheet.Cells[data.row, data.column] as Microsoft.Office.Interop.Excel.Range;
                    // 对齐方式在value上没有时取同一位置的cell上的
                    XmlNode alignNode = cellsNode.SelectSingleNode(string.Format("cell[@column='{0}' and @row='{1}']", data.column, data.row));

                    // The text is written as a plain value, so Excel may reinterpret it as a
                    // number or date.
                    cell.set_Value(missing, data.text);

                    #region 设置对齐方式
                    string strVerticalAlign = "center";
                    try
                    {
                        // The value node's attribute is used first, then the matching cell node's.
                        // ReadValues writes no alignment on value elements, so for files made by
                        // this program the cell element supplies it. If there is no matching cell,
                        // the exception is swallowed and "center" is kept.
                        strVerticalAlign = (valueNode.Attributes["verticalalignment"] ?? alignNode.Attributes["verticalalignment"]).Value;
                    }
                    catch
                    { }
                    // The comparison ignores case, and any other text, including an empty string,
                    // gives center.
                    if (string.Compare(strVerticalAlign, "top", true) == 0)
                    {
                        cell.VerticalAlignment = Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignTop;
                    }
                    else if (string.Compare(strVerticalAlign, "bottom", true) == 0)
                    {
                        cell.VerticalAlignment = Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignBottom;
                    }
                    else
                    {
                        cell.VerticalAlignment = Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignCenter;
                    }
                    string strHAlign = "center";
                    try
                    {
                        // Uses the same lookup and fallback as the vertical alignment above.
                        strHAlign = (valueNode.Attributes["horizontalalignment"] ?? alignNode.Attributes["horizontalalignment"]).Value;
                    }
                    catch
                    { }
                    // The comparison ignores case, and any value other than left or right gives
                    // center.
                    if (string.Compare(strHAlign, "left", true) == 0)
                    {
                        cell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignLeft;
                    }
                    else if (string.Compare(strHAlign, "right", true) == 0)
                    {
                        cell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignRight;
                    }
                    else
                    {
                        cell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignCenter;
                    }
                    #endregion
                    cellValueList.Add(data);
                }
            }
            // xlExcel8 saves in the Excel 97-2003 binary format whatever extension xlsFile has.
            appXls.ActiveWorkbook.SaveAs(xlsFile, Microsoft.Office.Interop.Excel.XlFileFormat.xlExcel8, missing, missing, false, false, Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange, missing, missing, missing, missing, missing);
            {
                // The workbook is already saved, so each close below runs with SaveChanges set to
                // false.
                int WorkbookCount = appXls.Workbooks.Count;
                for (int i = 1; i <= WorkbookCount; i++)
                {
                    try
                    {
                        Microsoft.Office.Interop.Excel.Workbook workbook = appXls.Workbooks[i];
                        #region "设置保存及退出参数"
                        object SaveChanges = false;
                        object Filename = xlsFile;
                        object RouteWorkbook = System.Reflection.Missing.Value;
                        #endregion
                        //关闭工作簿
                        workbook.Close(SaveChanges, Filename, RouteWorkbook);
                    }
                    catch (Exception)
                    {

                    }
                }
                //退出
                appXls.Quit();
            }
        }

        #endregion
        #endregion

        #region Main
        /// <summary>
        /// Expects three arguments: the mode ("0" for xls to xml, "1" for xml to xls), the input
        /// path and the output path. Any other argument count exits silently.
        /// </summary>
        static void Main(string[] args)
        {
            // 0: xls转换为xml
            // 1: xml转换为xls
            if (args == null || args.Length != 3)
            {
                return;
            }
            if (string.Compare(args[0], "0", true) == 0)
            {
                try
                {
                    xlsToXml(args[1], args[2]);
                }
                catch (Exception ex)
                {
                    // On failure the output path still receives a document whose root has success
                    // False and the exception message, so a caller can always read a result file.
                    XmlDocument lpXmlDoc = new XmlDocument();
                    XmlDeclaration xmldecl = lpXmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
                    lpXmlDoc.AppendChild(xmldecl);
                    XmlElement lpRoot = lpXmlDoc.CreateElement("root");
                    lpRoot.SetAttribute("success", "False");
                    lpRoot.SetAttribute("message", "发生异常:" + ex.Message);
                    lpXmlDoc.AppendChild(lpRoot);
                    lpXmlDoc.Save(args[2]);
                }
            }
            else if (string.Compare(args[0], "1", true) == 0)
            {
                try
                {
                    xmlToXls(args[1], args[2]);
                }
                catch (Exception ex)
                {
                    // Failures here are reported only to Trace listeners, and no output file is
                    // written.
                    Trace.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
                }
            }
        }
        #endregion
    }
}
