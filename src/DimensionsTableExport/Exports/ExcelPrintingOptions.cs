using DimensionsTableExport.Common;

namespace DimensionsTableExport.Exports
{
    /// <summary>
    /// The options of the Excel tables export (XLP).
    /// </summary>
    public class ExcelPrintingOptions : ExportOptions
    {
        public string FontName { get; set; } = "Arial";

        /// <summary>
        /// A double, so the options file may give a size such as 9.5.
        /// </summary>
        public double FontSize { get; set; } = 9;
    }
}
