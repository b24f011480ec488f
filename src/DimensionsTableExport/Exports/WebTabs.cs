/*
 * Builds a single HTML page in a StringBuilder. First comes a list of links to the anchors table1,
 * table2 and so on. Then, for each table, there is a heading carrying that anchor, the base text,
 * and an HTML table with the top labels as headers and one row per side line and cell item. Labels
 * and texts are HTML-encoded, and values go through the options' FormatValue, so a missing value
 * gives an empty cell. The page is written as UTF-8 without a byte order mark and the export is
 * logged.
 */
using System.IO;
using System.Net;
using System.Text;

using DimensionsTableExport.Common;
using DimensionsTableExport.MTDReading;

namespace DimensionsTableExport.Exports
{
    /// <summary>
    /// Exports the tables of an MTD as a WebTabs file (WTB): one HTML page with links
    /// to every table, then the tables laid out as in the Excel tables.
    /// </summary>
    public class WebTabs
    {
        public void ExportMTD(MTD mtd, WebTabsOptions options)
        {
            var html = new StringBuilder();
            html.AppendFormat("<!DOCTYPE html>\n<html>\n<head><meta charset=\"utf-8\"><title>{0}</title></head>\n<body>\n<ul>\n",
                              WebUtility.HtmlEncode(mtd.FileName));
            for (int n = 0; n < mtd.Tables.Count; n++)
            {
                // Anchors are numbered from 1 in table order, matching the heading ids written in
                // the second loop.
                html.AppendFormat("<li><a href=\"#table{0}\">{1}</a></li>\n", n + 1, WebUtility.HtmlEncode(mtd.Tables[n].Description));
            }

            html.Append("</ul>\n");

            for (int n = 0; n < mtd.Tables.Count; n++)
            {
                Table table = mtd.Tables[n];
                html.AppendFormat("<h2 id=\"table{0}\">{1}</h2>\n<p>{2}</p>\n<table border=\"1\">\n<tr><th></th>",
                                  n + 1, WebUtility.HtmlEncode(table.Description), WebUtility.HtmlEncode(table.BaseText));
                foreach (string label in table.TopLabels)
                {
                    html.AppendFormat("<th>{0}</th>", WebUtility.HtmlEncode(label));
                }

                for (int s = 0; s < table.SideLabels.Count; s++)
                {
                    for (int i = 0; i < table.CellItems.Count; i++)
                    {
                        // Each row closes the one before it, beginning with the header row left
                        // open above. Only the first cell item's row shows the side label, so a
                        // second cell item's row starts "<tr><th></th><td>".
                        html.AppendFormat("</tr>\n<tr><th>{0}</th>", i == 0 ? WebUtility.HtmlEncode(table.SideLabels[s]) : "");
                        for (int t = 0; t < table.TopLabels.Count; t++)
                        {
                            html.AppendFormat("<td>{0}</td>", options.FormatValue(table.Values[s, t, i], table.CellItems[i]));
                        }
                    }
                }

                // Closes the last row, which the loop leaves open.
                html.Append("</tr>\n</table>\n");
            }

            html.Append("</body>\n</html>\n");
            // UTF8Encoding(false) writes no byte order mark, matching the utf-8 meta charset in
            // the head.
            File.WriteAllText(options.SaveFileToLocation, html.ToString(), new UTF8Encoding(false));

            Log.LogMessage("EXPORT", Log.MessageType.INFORMATION,
                           string.Format("{0} tables written to {1}.", mtd.Tables.Count, options.SaveFileToLocation));
        }
    }
}
