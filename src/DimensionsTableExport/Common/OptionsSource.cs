namespace DimensionsTableExport.Common
{
    /// <summary>
    /// Where the export options come from: the built-in defaults, or an Excel options file
    /// (heading row, then option name in column A and value in column B).
    /// </summary>
    public enum OptionsSource
    {
        /// <summary>
        /// The options' property initializers. No file is read.
        /// </summary>
        DEFAULT,
        /// <summary>
        /// The first worksheet of an .xlsx file, read by ExportOptions.SetOptionValues.
        /// </summary>
        FILE
    }
}
