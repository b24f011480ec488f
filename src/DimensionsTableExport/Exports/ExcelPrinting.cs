/*
 * Writes each table of an MTD to its own worksheet of a new ClosedXML workbook. The description
 * goes in bold in A1 and the base text in A2, the top labels run across row 3 from column B, and
 * from row 4 there is one row per side line and cell item, with the side label only on the first
 * of those rows. Each value cell takes its cell item's number format from the options, so
 * SetFormatting must have run first. The workbook is saved to SaveFileToLocation and the export is
 * logged.
 */
using ClosedXML.Excel;

using DimensionsTableExport.Common;
using DimensionsTableExport.MTDReading;

namespace DimensionsTableExport.Exports
{
    /// <summary>
    /// Exports the tables of an MTD as Excel tables (XLP), a worksheet per table.
    /// </summary>
    public class ExcelPrinting
    {
        public void ExportMTD(MTD mtd, ExcelPrintingOptions options)
        {
            using (var workbook = new XLWorkbook())
            {
                foreach (Table table in mtd.Tables)
                {
                    // XLHelper makes the table name fit a sheet name. The tests show "T2:
                    // satisfaction and loyalty by region" becoming "T2  satisfaction and loyalty
                    // by": the colon is replaced and the name is cut to 31 characters.
                    IXLWorksheet sheet = workbook.AddWorksheet(XLHelper.CreateSafeSheetName(table.Name));
                    sheet.Style.Font.FontName = options.FontName;
                    sheet.Style.Font.FontSize = options.FontSize;
                    sheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
                    // Printing fits the sheet to one page wide and any number of pages tall.
                    sheet.PageSetup.FitToPages(1, 0);

                    sheet.Cell(1, 1).Value = table.Description;
                    sheet.Cell(1, 1).Style.Font.Bold = true;
                    sheet.Cell(2, 1).Value = table.BaseText;

                    // Heading row of top labels, then a row per side line and cell item.
                    for (int t = 0; t < table.TopLabels.Count; t++)
                    {
                        sheet.Cell(3, t + 2).Value = table.TopLabels[t];
                    }

                    int row = 4;
                    for (int s = 0; s < table.SideLabels.Count; s++)
                    {
                        sheet.Cell(row, 1).Value = table.SideLabels[s];
                        // Row moves down with each cell item. With two cell items, side line s
                        // uses rows 4+2s and 5+2s, so the fifth side line (s=4) fills rows 12 and
                        // 13.
                        for (int i = 0; i < table.CellItems.Count; i++, row++)
                        {
                            for (int t = 0; t < table.TopLabels.Count; t++)
                            {
                                IXLCell cell = sheet.Cell(row, t + 2);
                                cell.Value = table.Values[s, t, i];
                                cell.Style.NumberFormat.Format = options.NumberFormat(table.CellItems[i]);
                            }
                        }
                    }

                    sheet.Columns().AdjustToContents();
                }

                workbook.SaveAs(options.SaveFileToLocation);
            }

            Log.LogMessage("EXPORT", Log.MessageType.INFORMATION,
                           string.Format("{0} tables written to {1}.", mtd.Tables.Count, options.SaveFileToLocation));
        }
    }
}
