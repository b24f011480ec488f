using DimensionsTableExport.Common;

namespace DimensionsTableExport.Exports
{
    /// <summary>
    /// The options of the cell values data file export (CVD).
    /// </summary>
    public class CellValuesToDataFileOptions : ExportOptions
    {
        /// <summary>
        /// Any string is accepted, including one of several characters. It also decides which
        /// fields get quoted.
        /// </summary>
        public string Delimiter { get; set; } = ",";
    }
}
