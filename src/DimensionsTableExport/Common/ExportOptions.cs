using System;
using System.Globalization;
using System.Linq;

using ClosedXML.Excel;

namespace DimensionsTableExport.Common
{
    /// <summary>
    /// The options of an export.  Each option is a property of the same name; an options
    /// file may set any of them but SaveFileToLocation.
    /// </summary>
    public abstract class ExportOptions
    {
        public string SaveFileToLocation { get; set; }

        public bool HideBaseElements { get; set; } = false;

        public string BaseTitleAnnotation { get; set; } = "";

        public string BaseTextRegEx { get; set; } = "";

        public int CountDecimals { get; set; } = 0;

        /// <summary>
        /// Decimals of the cell items whose type contains "Percent".
        /// </summary>
        public int PercentDecimals { get; set; } = 1;

        private string _CountFormat;
        private string _PercentFormat;

        /// <summary>
        /// Set the options from their defaults, or from the defaults overwritten by the options file.
        /// </summary>
        /// <exception cref="System.Exception">Thrown for an unknown option name or a value of the wrong kind.</exception>
        public void SetOptionValues(OptionsSource source, string optionsFileLocation = null)
        {
            // With DEFAULT the property initializers stand and optionsFileLocation is never read,
            // so it may be null.
            if (source != OptionsSource.FILE)
            {
                return;
            }

            using (var workbook = new XLWorkbook(optionsFileLocation))
            {
                // Row 1 is the heading row, so it is skipped. RowsUsed leaves out blank rows.
                foreach (IXLRow row in workbook.Worksheet(1).RowsUsed().Skip(1))
                {
                    string name = row.Cell(1).GetString().Trim();
                    // Read in the invariant culture to match the ChangeType below, so a number
                    // cell reads as "0.5" whatever the machine's culture.
                    string value = row.Cell(2).Value.ToString(CultureInfo.InvariantCulture);
                    var option = GetType().GetProperty(name);

                    // GetProperty matches case-sensitively. SaveFileToLocation is refused so that
                    // the save location comes only from the caller.
                    if (option == null || name == "SaveFileToLocation")
                    {
                        throw new Exception(string.Format("Unknown option '{0}' in the options file", name));
                    }

                    try
                    {
                        // A value that does not convert, such as "many" for an int option, ends up
                        // in the catch below.
                        option.SetValue(this, Convert.ChangeType(value, option.PropertyType, CultureInfo.InvariantCulture));
                    }
                    catch (Exception)
                    {
                        // The conversion's own exception is replaced so that the message names
                        // both the value and the option.
                        throw new Exception(string.Format("The value '{0}' of option '{1}' is not valid", value, name));
                    }
                }
            }
        }

        /// <summary>
        /// Turn the decimals into the number formats of the exports.
        /// </summary>
        public void SetFormatting()
        {
            // Must run after SetOptionValues and before NumberFormat or FormatValue. Until then
            // both formats are null.
            _CountFormat = decimalsFormat(CountDecimals);
            _PercentFormat = decimalsFormat(PercentDecimals);
        }

        /// <summary>
        /// The number format for the values of a cell item type.
        /// </summary>
        public string NumberFormat(string cellItemType)
        {
            // The match is case-sensitive, so "ColPercent" takes the percent format and any other
            // type the count format.
            return cellItemType.Contains("Percent") ? _PercentFormat : _CountFormat;
        }

        /// <summary>
        /// A value as text in the number format of its cell item type; empty where there is none.
        /// </summary>
        public string FormatValue(double? value, string cellItemType)
        {
            return value.HasValue ? value.Value.ToString(NumberFormat(cellItemType), CultureInfo.InvariantCulture) : "";
        }

        private static string decimalsFormat(int decimals)
        {
            // For example, 2 gives "0.00", and 0 or a negative number gives "0".
            return decimals > 0 ? "0." + new string('0', decimals) : "0";
        }
    }
}
