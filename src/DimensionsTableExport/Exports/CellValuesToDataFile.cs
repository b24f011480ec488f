using System.Collections.Generic;
using System.IO;
using System.Linq;

using DimensionsTableExport.Common;
using DimensionsTableExport.MTDReading;

namespace DimensionsTableExport.Exports
{
    /// <summary>
    /// Exports the cell values of an MTD's tables as a data file (CVD): a line per
    /// side line, top line and cell item.
    /// </summary>
    public class CellValuesToDataFile
    {
        public void ExportMTD(MTD mtd, CellValuesToDataFileOptions options)
        {
            // The heading line comes first and is left out of the count logged below.
            var lines = new List<string> { line(options.Delimiter, "Table", "Row", "Column", "CellItem", "Value") };

            foreach (Table table in mtd.Tables)
            {
                for (int s = 0; s < table.SideLabels.Count; s++)
                {
                    for (int t = 0; t < table.TopLabels.Count; t++)
                    {
                        for (int i = 0; i < table.CellItems.Count; i++)
                        {
                            // Lines are ordered by table, side line, top line and cell item, so
                            // the cell items of one cell sit on adjacent lines.
                            lines.Add(line(options.Delimiter, table.Name, table.SideLabels[s], table.TopLabels[t], table.CellItems[i],
                                           options.FormatValue(table.Values[s, t, i], table.CellItems[i])));
                        }
                    }
                }
            }

            // An existing file is overwritten.
            File.WriteAllLines(options.SaveFileToLocation, lines);

            Log.LogMessage("EXPORT", Log.MessageType.INFORMATION,
                           string.Format("{0} cell values of {1} tables written to {2}.", lines.Count - 1, mtd.Tables.Count, options.SaveFileToLocation));
        }

        /// <summary>
        /// The fields joined by the delimiter; a field holding the delimiter or a quote is quoted.
        /// </summary>
        private static string line(string delimiter, params string[] fields)
        {
            // With ";" as the delimiter, Yes, "definitely" has no ";" but holds quotes, so it is
            // written as "Yes, ""definitely""".
            return string.Join(delimiter, fields.Select(f => f.Contains(delimiter) || f.Contains("\"")
                                                             ? "\"" + f.Replace("\"", "\"\"") + "\""
                                                             : f));
        }
    }
}
