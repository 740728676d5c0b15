/*
 * Writes rows into a single sheet: the first row's keys become headers in row 1, each row's values
 * fill the rows below, and dates are formatted year-month-day. Every row must hold each header key
 * or the lookup throws; an empty list gives a workbook with an empty sheet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OfficeOpenXml;

namespace global.helper.Excel
{
    public class ExcelWriter
    {
        public static MemoryStream Write(List<Dictionary<string, object>> rows)
        {
            using (ExcelPackage package = new ExcelPackage())
            {
                ExcelWorksheet sheet = package.Workbook.Worksheets.Add("Hoja1");
                List<string> columns = rows.FirstOrDefault()?.Keys.ToList() ?? new List<string>();
                for (int c = 0; c < columns.Count; c++)
                {
                    // EPPlus cells are 1-based, so column c goes to c + 1 and data starts at row
                    // 2.
                    sheet.Cells[1, c + 1].Value = columns[c];
                    for (int r = 0; r < rows.Count; r++)
                    {
                        ExcelRange cell = sheet.Cells[r + 2, c + 1];
                        cell.Value = rows[r][columns[c]];
                        if (cell.Value is DateTime)
                        {
                            cell.Style.Numberformat.Format = "yyyy-mm-dd";
                        }
                    }
                }
                return new MemoryStream(package.GetAsByteArray());
            }
        }
    }
}
