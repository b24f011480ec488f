using System.Collections.Generic;

namespace DimensionsTableExport.MTDReading
{
    /// <summary>
    /// A table of a table document, as it is exported: its visible lines only.
    /// </summary>
    public class Table
    {
        /// <summary>
        /// The document's Name attribute. It fills the CVD Table field and is the source of the
        /// sheet name.
        /// </summary>
        public string Name { get; internal set; }

        public string Description { get; internal set; }

        /// <summary>
        /// The base text from the base title annotation; null if there is none.
        /// </summary>
        public string BaseText { get; internal set; }

        /// <summary>
        /// Only the shown lines, in document order, with nested labels joined by " / ". The index
        /// of a label is its first index in Values.
        /// </summary>
        public List<string> SideLabels { get; internal set; }

        /// <summary>
        /// Follows the same rules as SideLabels. The index of a label is the second index in
        /// Values.
        /// </summary>
        public List<string> TopLabels { get; internal set; }

        /// <summary>
        /// The types of the cell items (Count, ColPercent, ...).
        /// </summary>
        public List<string> CellItems { get; internal set; }

        /// <summary>
        /// The values by side line, top line and cell item; null where a cell has no value.
        /// </summary>
        public double?[,,] Values { get; internal set; }
    }
}
