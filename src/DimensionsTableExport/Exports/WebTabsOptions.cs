using DimensionsTableExport.Common;

namespace DimensionsTableExport.Exports
{
    /// <summary>
    /// The options of the WebTabs export (WTB): the common options only.
    /// </summary>
    public class WebTabsOptions : ExportOptions
    {
    }
}
